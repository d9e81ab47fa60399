using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SimpleHQ.Tests
{
    /// <summary>The bank kept beside each save (BankStore): written with the game's save, loaded at the
    /// next session only into its own run, followed to another slot, lost with the crew.</summary>
    public class BankStoreTests
    {
        private const string Save1 = "LCSaveFile1", Save2 = "LCSaveFile2";

        private static string Folder => Path.Combine(World.Data, "SimpleHQ");
        private static string BankFile(string save = Save1) => Path.Combine(Folder, save + ".bank.txt");
        private static string SaveFile(string save = Save1) => Path.Combine(World.Data, save);
        private static string[] ItemLines(string file) => File.ReadAllLines(file).Where(l => l.StartsWith("item=")).ToArray();
        private static int Id(string name) => StubWorld.Round.allItemsList.itemsList.IndexOf(StubWorld.FindItem(name));

        /// <summary>Spawns scrap aboard, "Name value" each.</summary>
        private static void Spawn(params string[] scrap)
        {
            foreach (var s in scrap)
            {
                int sp = s.LastIndexOf(' ');
                StubWorld.Spawn(s.Substring(0, sp), int.Parse(s.Substring(sp + 1)));
            }
        }

        private static void Deposit(params string[] scrap)
        {
            Spawn(scrap);
            StubWorld.Chat("/bank deposit all");
            Assert.StartsWith("HQ: Deposited", World.LastChat());
        }

        private static string BankLine()
        {
            StubWorld.Chat("/bank");
            return World.LastChat();
        }

        /// <summary>Item lines "Name value" in the bank file's form value|itemId|data|name.</summary>
        private static string[] Items(string spec) => spec.Split(", ").Select(s =>
        {
            int sp = s.LastIndexOf(' ');
            string name = s.Substring(0, sp);
            return $"item={s.Substring(sp + 1)}|{Id(name)}|0|{name}";
        }).ToArray();

        /// <summary>The bank file as another build wrote it: the plugin's stamps kept, these item lines,
        /// the writer line only when asked.</summary>
        private static void Rewrite(string file, bool writer, params string[] itemLines)
        {
            var stamps = File.ReadAllLines(file).Where(l => !l.StartsWith("item=") && (writer || !l.StartsWith("writer=")));
            File.WriteAllLines(file, stamps.Concat(itemLines));
        }

        // ---- job 1: kept with the save ---------------------------------------------------------

        [Fact]
        public void TakeoffSavesTheBankBesideTheSaveAndTheNextSessionLoadsIt()
        {
            World.New();
            Deposit("Gold bar 150", "Airhorn 52");
            StubWorld.Takeoff(); // the day passes, in orbit, the game saves

            string id = ES3.Load<string>("SimpleHQ_BankId", Save1, null);
            Assert.False(string.IsNullOrEmpty(id));
            Assert.Equal(new[]
            {
                "SimpleHQ bank v1", "seed=1234", "days=1", "ship=0|0|60", "id=" + id, "writer=SimpleHQ 0.4.20",
                $"item=150|{Id("Gold bar")}|0|Gold bar", $"item=52|{Id("Airhorn")}|0|Airhorn"
            }, File.ReadAllLines(BankFile()));
            Assert.Equal(new[] { Save1 + ".bank.txt" }, Directory.GetFiles(Folder).Select(Path.GetFileName));

            World.New(keepData: true);
            Assert.StartsWith("HQ: 2 item(s), $202.", BankLine());
            StubWorld.Chat("/bank list");
            Assert.Equal("HQ: Gold bar x1 $150, Airhorn x1 $52", World.LastChat());
        }

        [Theory]
        [InlineData("challenge")]
        [InlineData("arena")]
        public void NoBankIsWrittenWithAChallengeOrArenaSave(string how)
        {
            World.New();
            Deposit("Gold bar 150");
            if (how == "challenge") StubWorld.Round.isChallengeFile = true;
            if (how == "arena")
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, Save1 + ".arena.txt"), "");
                World.New(keepData: true); // the marker is read when the session starts
            }
            StubWorld.Save();
            Assert.False(File.Exists(BankFile()));
            Assert.False(ES3.KeyExists("SimpleHQ_BankId", Save1));
        }

        // ---- job 2: only its own run -------------------------------------------------------

        [Fact]
        public void RolledBackSaveKeepsItsBankOutSaysSoAndKeepsTheFileAside()
        {
            World.New();
            Spawn("Gold bar 150", "Airhorn 52");
            StubWorld.Save();
            File.Copy(SaveFile(), SaveFile() + ".copy");
            StubWorld.Chat("/bank deposit all");
            StubWorld.Save();
            File.Copy(SaveFile() + ".copy", SaveFile(), true); // the save goes back, the bank doesn't

            World.New(keepData: true);
            Assert.Equal(2, StubWorld.Items().Count); // the scrap is aboard again
            Assert.Equal("HQ: The bank is empty. /bank deposit <amount|all> stores scrap.", BankLine());
            Assert.DoesNotContain(World.Chat(), l => l.Contains("rolled back"));
            StubWorld.Wait(5);
            Assert.StartsWith("HQ: This save was rolled back since the bank was written, so the bank is NOT loaded", World.LastChat());
            Assert.Equal(2, ItemLines(BankFile()).Length);

            // The next save doesn't overwrite the bank it didn't load: it is kept aside.
            StubWorld.Save();
            Assert.Empty(ItemLines(BankFile()));
            var aside = Directory.GetFiles(Folder, Save1 + ".*.bank.txt").Single();
            Assert.Matches(@"^LCSaveFile1\.\d{8}-\d{6}\.bank\.txt$", Path.GetFileName(aside));
            Assert.Equal(2, ItemLines(aside).Length);
        }

        [Fact]
        public void LegacyDoubleCountIsTakenOutOfTheBankAndTheChatSaysSo()
        {
            World.New();
            Spawn("Gold bar 150", "Airhorn 52", "Brass bell 60");
            StubWorld.Save();
            // 0.4.16 saved the ship before the deposit was gone: the last three banked are still aboard.
            Rewrite(BankFile(), false, Items("Toy robot 70, Gold bar 150, Airhorn 52, Brass bell 60"));

            World.New(keepData: true);
            Assert.Equal(3, StubWorld.Items().Count);
            Assert.StartsWith("HQ: 1 item(s), $70.", BankLine());
            StubWorld.Wait(5);
            Assert.StartsWith("HQ: 3 item(s) ($262) from the last end-of-day deposit were still on the ship", World.LastChat());
            Assert.EndsWith("Bank: 1 item(s), $70.", World.LastChat());
        }

        [Theory]
        [InlineData("seed", "RandomSeed", 999)]
        [InlineData("days", "Stats_DaysSpent", 3)]
        [InlineData("bank id", "SimpleHQ_BankId", 0)]
        [InlineData("ship", "GroupCredits", 999)]
        public void EachStampRefusesABankFromAnotherStateOfTheSave(string stamp, string key, int value)
        {
            World.New();
            Deposit("Gold bar 150");
            StubWorld.Save();
            if (stamp == "bank id") ES3.Save(key, "another-run", Save1);
            else ES3.Save(key, value, Save1);

            World.New(keepData: true);
            Assert.Equal(0, BankInfo.Count);
            StubWorld.Wait(5);
            Assert.Equal(stamp == "ship", World.Chat().Any(l => l.Contains("rolled back")));
            Assert.Single(ItemLines(BankFile())); // never deleted
        }

        [Theory]
        [InlineData(true, "", true)]             // past day 0, stamps match: the bank follows the save
        [InlineData(false, "", false)]           // a fresh save (day 0) adopts nothing
        [InlineData(true, "no ship", false)]     // adoption needs a ship stamp
        [InlineData(true, "no id", false)]       // a save with a bank id adopts only a bank that carries one
        [InlineData(true, "empty", false)]       // an empty bank is never moved
        [InlineData(true, "kept aside", true)]   // a bank kept aside is adopted when its stamps match
        public void BankOfAnotherSlotIsAdoptedOnlyWhenItsStampsSayItIsThisRun(bool dayPassed, string edit, bool adopted)
        {
            World.New();
            if (edit != "empty") Deposit("Gold bar 150");
            if (dayPassed) StubWorld.Takeoff(); else StubWorld.Save();
            string from = BankFile();
            if (edit == "no ship" || edit == "no id")
                File.WriteAllLines(from, File.ReadAllLines(from).Where(l => !l.StartsWith(edit == "no ship" ? "ship=" : "id=")));
            if (edit == "kept aside")
            {
                from = Path.Combine(Folder, Save1 + ".20250101-120000.bank.txt");
                File.Move(BankFile(), from);
            }
            File.Copy(SaveFile(), SaveFile(Save2)); // the save copied under another slot's name

            World.New(Save2, keepData: true);
            Assert.Equal(adopted, File.Exists(BankFile(Save2)));
            Assert.Equal(!adopted, File.Exists(from));
            Assert.Equal(adopted ? 1 : 0, BankInfo.Count);
            if (adopted) Assert.StartsWith("HQ: 1 item(s), $150.", BankLine());
        }

        [Theory]
        [InlineData("Toy robot 70, Gold bar 150, Airhorn 52, Brass bell 60", false, 3)] // newest three aboard
        [InlineData("Gold bar 150, Toy robot 70, Airhorn 52, Brass bell 60", false, 0)] // the newest run is only two
        [InlineData("Toy robot 70, Airhorn 52, Brass bell 60", false, 0)]               // two are under three
        [InlineData("Toy robot 70, Gold bar 150, Airhorn 52, Brass bell 60", true, 0)]  // this build wrote it
        public void LegacyHealTakesOnlyAnUnbrokenNewestRunOfThreeOrMore(string bank, bool writer, int healed)
        {
            World.New();
            Spawn("Gold bar 150", "Airhorn 52", "Brass bell 60");
            StubWorld.Save();
            var lines = Items(bank);
            Rewrite(BankFile(), writer, lines);

            World.New(keepData: true);
            Assert.Equal(lines.Length - healed, BankInfo.Count);
            StubWorld.Wait(5);
            Assert.Equal(healed > 0, World.Chat().Any(l => l.Contains("still on the ship")));
        }

        [Fact]
        public void OldValueNameItemLinesAreStillRead()
        {
            World.New();
            StubWorld.Save();
            Rewrite(BankFile(), true, "item=75|Gold bar", "item=40|Toy robot");

            World.New(keepData: true);
            Assert.StartsWith("HQ: 2 item(s), $115.", BankLine());
            StubWorld.Chat("/bank list");
            Assert.Contains("Gold bar x1 $75", World.LastChat());
        }

        // ---- job 3: lost with the crew -----------------------------------------------------

        [Theory]
        [InlineData("die all", true)]
        [InlineData("despawn all", true)]
        [InlineData("tournament", false)]
        public void CrewWipedOutEmptiesTheBankAndTellsEveryone(string how, bool lost)
        {
            World.New();
            Deposit("Gold bar 150", "Airhorn 52");
            if (how == "tournament") TournamentInfo.Active = true;
            if (how == "despawn all") StubWorld.Rounds.DespawnPropsAtEndOfRound(true);
            else { StubWorld.Die("all"); StubWorld.Takeoff(); }

            Assert.Equal(lost ? 0 : 2, BankInfo.Count);
            Assert.Equal(lost, World.Chat().Contains("HQ: The crew was wiped out. The bank lost 2 item(s), $202."));
            if (how == "die all") Assert.Empty(ItemLines(BankFile())); // the takeoff's save wrote it empty
        }

        [Fact]
        public void FiredEmptiesTheBankAndWritesTheEmptyBankAtOnce()
        {
            World.New();
            Deposit("Gold bar 150", "Airhorn 52");
            StubWorld.Takeoff();
            Assert.Equal(2, ItemLines(BankFile()).Length);

            StubWorld.Fired();
            Assert.Equal(0, BankInfo.Count);
            Assert.Empty(ItemLines(BankFile()));
            Assert.Contains("days=0", File.ReadAllLines(BankFile()));

            World.New(keepData: true); // the reset save still owns its (empty) bank
            Assert.Equal(0, BankInfo.Count);
            StubWorld.Wait(5);
            Assert.DoesNotContain(World.Chat(), l => l.Contains("rolled back"));
        }
    }
}
