/*
 * Drives the crew bank end to end through the stub world's chat, then pins down the rules those
 * jobs rest on. Each test starts with World.New(), spawns scrap with a value and a place, sends
 * chat commands as the host or a joined player, and reads the reply from World.LastChat(). Tests
 * also check what is left in the world (ItemsAboard), the static BankStore and BankInfo totals,
 * credits and the save files. Helpers here only wait, land and write bank entries directly; the
 * ship's item limit, the deposit set choice and the gate order come from the code under test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleHQ.Core;
using Xunit;

namespace SimpleHQ.Tests
{
    /// <summary>The bank from the chat: one test per job as the example drives it, then the rules they rest on.</summary>
    public class BankTests
    {
        /// <summary>
        /// Lets queued spawns, placements and phase changes settle; two seconds of stub time is the
        /// default that every wait in this file uses.
        /// </summary>
        private static void Frames(float seconds = 2f) => StubWorld.Wait(seconds);

        /// <summary>
        /// Describes each item in the world as "name value place" so one list comparison checks
        /// both what stayed and where it sits.
        /// </summary>
        private static List<string> ItemsAboard() =>
            StubWorld.Items().Select(g => $"{g.itemProperties.itemName} {g.scrapValue} {StubWorld.Where(g)}").ToList();

        /// <summary>
        /// Routes to the Company moon and pulls the lever, waiting after each step so the ship has
        /// landed before a sell command runs.
        /// </summary>
        private static void LandAtCompany()
        {
            StubWorld.Route("gordion");
            Frames();
            StubWorld.PullLever();
            Frames();
        }

        /// <summary>
        /// Writes entries straight into BankStore without spawning or depositing, which lets a test
        /// bank items the ship could never hold (50 axles) or the world cannot spawn.
        /// </summary>
        private static void Bank(params (string name, int value)[] entries)
        {
            // ItemId is the item's index in the round's item list; a name that FindItem cannot
            // resolve still gets an entry, which the spawn-failure test relies on.
            foreach (var (name, value) in entries)
                BankStore.Items.Add(new BankEntry { Name = name, Value = value, ItemId = StubWorld.Round.allItemsList.itemsList.IndexOf(StubWorld.FindItem(name)) });
        }

        // ---- the jobs, through the chat --------------------------------------------------

        [Fact]
        public void ReadoutsGiveTotalListLargestFirstOverRowsAndInfo()
        {
            World.New();
            // Values rise by 10 per kind: Gold bar 100 up to Jar of pickles 180, so the nine kinds
            // sum to 1260.
            int n = 0;
            foreach (var kind in new[] { "Gold bar", "Brass bell", "Large axle", "Cash register", "Airhorn", "Toy robot", "Magnifying glass", "Fire axe", "Jar of pickles" })
                StubWorld.Spawn(kind, 100 + 10 * n++);
            // A second, cheap Gold bar makes the list group by name: "Gold bar x2 $105" has the
            // smallest group total and must come last.
            StubWorld.Spawn("Gold bar", 5);
            StubWorld.Chat("/bank d all");
            // Counting chat lines before the command isolates the rows that /bank list alone
            // wrote.
            int before = World.Chat().Length;
            StubWorld.Chat("/bank list");
            var rows = World.Chat().Skip(before).ToArray();
            // At least two rows means the list spans several chat lines; joining them with ", "
            // after stripping "HQ: " rebuilds one list, largest group first.
            Assert.True(rows.Length >= 2);
            var listed = string.Join(", ", rows.Select(r => r.Substring("HQ: ".Length)));
            Assert.StartsWith("Jar of pickles x1 $180, Fire axe x1 $170,", listed);
            Assert.EndsWith("Gold bar x2 $105", listed);

            StubWorld.Chat("/bank");
            // 1260 + 5 = 1265 over 10 items; auto deposit is off by default in a fresh world.
            Assert.Equal("HQ: 10 item(s), $1265. Auto deposit OFF. /bank list, or type bank in the terminal.", World.LastChat());
            Assert.Equal((1265, 10), (BankInfo.Total, BankInfo.Count));
            before = World.Chat().Length;
            StubWorld.Chat("/bank info");
            // /bank info answers in exactly two lines, the last naming the withdraw syntax.
            Assert.Equal(2, World.Chat().Length - before);
            Assert.Contains("/bank withdraw <item>", World.LastChat());
        }

        [Fact]
        public void DepositBanksCheapestSetByAmountThenByNameThenAllLeavingHeldAndBagged()
        {
            World.New();
            // Depositable aboard: 150, 120, 60, 40 and 55. The held robot and the bagged register
            // are not, and the Shotgun is answered elsewhere as a KeepOnShip item.
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Spawn("Gold bar", 120);
            StubWorld.Spawn("Brass bell", 60);
            StubWorld.Spawn("Large axle", 40);
            StubWorld.Spawn("Airhorn", 55);
            StubWorld.Spawn("Toy robot", 70, "held");
            StubWorld.Spawn("Cash register", 100, "bag");
            StubWorld.Spawn("Shotgun", 50);

            // Cheapest set reaching $100: 60 + 40 is exactly 100, beating 60 + 55 = 115; 55 + 40 =
            // 95 falls short.
            StubWorld.Chat("/bank deposit 100");
            Assert.Equal("HQ: Deposited 2 item(s), $100. Bank: 2 item(s), $100.", World.LastChat());
            Assert.DoesNotContain("Brass bell 60 ship", ItemsAboard());
            // A name with a count takes that many of the kind: 150 + 120 = 270, so the bank holds
            // 4 items, $370.
            StubWorld.Chat("/bank deposit gold bar 2");
            Assert.Equal("HQ: Deposited 2 item(s), $270. Bank: 4 item(s), $370.", World.LastChat());
            // Only the Airhorn is left to take, adding $55 for 5 items, $425.
            StubWorld.Chat("/bank d all");
            Assert.Equal("HQ: Deposited 1 item(s), $55. Bank: 5 item(s), $425.", World.LastChat());
            // What deposit all leaves behind, in world order: the held and bagged items, a Belt
            // bag worth 0 on the ship and the kept Shotgun.
            Assert.Equal(new[] { "Toy robot 70 held", "Cash register 100 bag", "Belt bag 0 ship", "Shotgun 50 ship" }, ItemsAboard());
            // A bare deposit with no argument answers with the usage line rather than depositing
            // anything.
            StubWorld.Chat("/bank deposit");
            Assert.Equal("HQ: Usage: /bank deposit <amount> | all | <item> [count|all]", World.LastChat());
        }

        [Fact]
        public void WithdrawReturnsTheBestOneByThePlayerAndAllByTheDoor()
        {
            World.New();
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Spawn("Gold bar", 120);
            StubWorld.Spawn("Brass bell", 60);
            StubWorld.Chat("/bank d all");

            // A part of a name withdraws one item of the matching kind, the most valuable first:
            // the 150 bar, leaving 120 + 60 = 180.
            StubWorld.Chat("/bank withdraw gold");
            Assert.Equal("HQ: Withdrew 1 Gold bar ($150). Bank: 2 item(s), $180.", World.LastChat());
            Frames();
            var bar = Assert.Single(StubWorld.Items());
            Assert.Equal((150, "ship"), (bar.scrapValue, StubWorld.Where(bar)));
            // A single withdrawal is set down on the ship within 1.5 units of the local player.
            Assert.True((bar.transform.position - StubWorld.LocalPlayer.transform.position).magnitude < 1.5f);

            // Withdraw all puts everything by the door instead, and the reply says the bank is now
            // empty.
            StubWorld.Chat("/bank w all");
            Assert.Equal("HQ: Withdrew all 2 item(s) ($180) onto the ship floor by the door. The bank is empty.", World.LastChat());
            Frames();
            var back = StubWorld.Items().Where(g => g != bar).ToList();
            // The two come back in the order 120 then 60, largest first.
            Assert.Equal(new[] { 120, 60 }, back.Select(g => g.scrapValue));
            // Items placed by the door must count as in the ship room and be parented to the
            // elevator transform, so they ride with the ship.
            Assert.All(back, g => Assert.True(StubWorld.FromDoor(g) < 2f && g.isInShipRoom && g.transform.parent == StubWorld.Round.elevatorTransform));
            Assert.Equal(0, BankInfo.Count);
        }

        [Fact]
        public void SellFromTheBankAtTheCompanyRaisesCreditsByWhatTheChatSays()
        {
            World.New();
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Spawn("Brass bell", 60);
            StubWorld.Spawn("Large axle", 40);
            StubWorld.Chat("/bank d all");
            // Away from the Company there is no sell desk, so the sale is refused before anything
            // leaves the bank.
            StubWorld.Chat("/sell bank 50");
            Assert.Equal("HQ: No sell desk here. Land at the Company first.", World.LastChat());

            LandAtCompany();
            int credits = StubWorld.Terminal.groupCredits;
            // Smallest set worth at least $50 is the 60 bell alone (40 is too little); at this
            // rate it pays $60, leaving 150 + 40 = 190.
            StubWorld.Chat("/sell bank 50");
            Assert.Equal("HQ: Sold 1 banked item(s) ($60) for $60. Bank: 2 item(s), $190.", World.LastChat());
            Assert.Equal(credits + 60, StubWorld.Terminal.groupCredits);
            // The sale also counts toward the quota, not only the credits.
            Assert.Equal(60, StubWorld.Clock.quotaFulfilled);
            StubWorld.Chat("/bank sell all");
            // /bank sell all sells the remaining 190, bringing the total gain to 60 + 190 = 250.
            Assert.Equal(credits + 250, StubWorld.Terminal.groupCredits);
            Assert.Equal(0, BankInfo.Count);
        }

        [Fact]
        public void AutoDepositBanksTheDaysScrapBeforeTheSave()
        {
            World.New();
            StubWorld.Chat("/bank auto on");
            Assert.StartsWith("HQ: Auto deposit ON", World.LastChat());
            // Toggling auto deposit writes the setting to the plugin's config file, so it persists
            // across sessions.
            Assert.Contains("AutoDeposit = true", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
            StubWorld.Spawn("Airhorn", 55);
            StubWorld.Spawn("Toy robot", 70);
            StubWorld.Spawn("Fire axe", 45, "held");
            // Takeoff ends the day; auto deposit runs before the game saves the ship's scrap.
            StubWorld.Takeoff();

            // The Airhorn and Toy robot are banked (55 + 70 = 125); the held Fire axe is not.
            Assert.Equal("HQ: End of day: deposited 2 item(s), $125. Bank: 2 item(s), $125.", World.LastChat());
            // The game's own save now lists only the held 45, proving the deposit happened before
            // the save was written.
            Assert.Equal(new[] { 45 }, ES3.Load("shipScrapValues", "LCSaveFile1", new int[0]));
            // The bank is stored per save slot as its own text file, one "item=" line per banked
            // item.
            var bankFile = File.ReadAllLines(Path.Combine(World.Data, "SimpleHQ", "LCSaveFile1.bank.txt"));
            Assert.Equal(2, bankFile.Count(l => l.StartsWith("item=")));

            StubWorld.Chat("/bank auto off");
            StubWorld.Spawn("Airhorn", 30);
            StubWorld.Takeoff();
            // With auto deposit off the 30 Airhorn stays aboard and the bank keeps its 2 items.
            Assert.Equal(2, BankInfo.Count);

            // An arena save keeps no bank: the day's scrap stays on the ship.
            File.WriteAllText(Path.Combine(World.Data, "SimpleHQ", "LCSaveFile1.arena.txt"), "");
            // keepData keeps the data folder, so the arena marker just written is still there for
            // the new world.
            World.New(keepData: true);
            // Turned on directly through the config entry; the arena rule must win over it.
            ModConfig.AutoDeposit.Value = true;
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Takeoff();
            // No end-of-day line at all, and the 150 bar is saved with the ship instead.
            Assert.DoesNotContain(World.Chat(), l => l.Contains("End of day"));
            Assert.Contains(150, ES3.Load("shipScrapValues", "LCSaveFile1", new int[0]));
        }

        [Fact]
        public void JoinedPlayerSeesTheTotalButBanksOnlyOnceWhitelistedAndNotInAPublicLobby()
        {
            World.New();
            StubWorld.Join("Alice");
            StubWorld.Spawn("Airhorn", 55);
            // Anyone may read the total, even a player who cannot change the bank.
            StubWorld.ChatAs("Alice", "/bank");
            Assert.Equal("HQ: The bank is empty. /bank deposit <amount|all> stores scrap.", World.LastChat());
            StubWorld.ChatAs("Alice", "/bank deposit all");
            // A player who is neither host nor whitelisted is refused by name and pointed at the
            // read-only command.
            Assert.Equal("HQ: Only the host and whitelisted players can use bank commands (Alice). /bank shows the total.", World.LastChat());
            Assert.Equal(0, BankInfo.Count);

            // The whitelist is keyed by Steam id, not by player name.
            SimpleSell.WhitelistInfo.Ids.Add(StubWorld.Player("Alice").playerSteamId);
            StubWorld.ChatAs("Alice", "/bank deposit all");
            // A whitelisted joiner's deposit is announced with their name.
            Assert.Equal("HQ: Alice deposited 1 item(s), $55. Bank: 1 item(s), $55.", World.LastChat());

            StubWorld.SetLobbyPublic(true);
            StubWorld.ChatAs("Alice", "/bank withdraw airhorn");
            Assert.StartsWith("HQ: The bank is locked in public lobbies", World.LastChat());
            StubWorld.Chat("/bank");
            // In a public lobby even the host's plain /bank is answered with the lock; [^2] is
            // read because another line follows it.
            Assert.StartsWith("HQ: The bank is locked in public lobbies", World.Chat()[^2]);
            Assert.Equal(1, BankInfo.Count);
        }

        // ---- the rules the jobs rest on ------------------------------------------------------

        [Theory]
        [InlineData(new[] { 30, 50, 20, 70 }, 100, new[] { 30, 50, 20 })]   // exact
        [InlineData(new[] { 60, 45, 70 }, 100, new[] { 60, 45 })]           // overshoot by the least
        [InlineData(new[] { 10, 20 }, 31, new int[0])]                      // unreachable
        [InlineData(new[] { 10, 0, 20 }, 0, new int[0])]                    // nothing asked
        public void BankSelectPicksTheSmallestSumAtOrAboveTheTarget(int[] values, int target, int[] expected)
        {
            // Values go through a selector so the same chooser works on any entry type; the
            // result's order is not fixed, hence both sides are sorted.
            var chosen = BankSelect.ClosestAtOrAbove(values, v => v, target);
            Assert.Equal(expected.OrderBy(v => v), chosen.OrderBy(v => v));
        }

        [Theory]
        [InlineData("ship", true, true)]
        [InlineData("cruiser", true, true)]
        [InlineData("cruiser", false, false)]
        [InlineData("held", true, false)]
        [InlineData("pocket", true, false)]
        [InlineData("bag", true, false)]
        [InlineData("outside", true, false)]
        public void OnlyScrapSittingAboardIsDepositable(string where, bool includeCruiser, bool banked)
        {
            World.New();
            // The cruiser only counts as aboard while IncludeCruiser is on; every other place
            // besides the ship never does.
            ModConfig.IncludeCruiser.Value = includeCruiser;
            StubWorld.Spawn("Brass bell", 60, where);
            // Neither the Body nor the Shotgun is ever banked, and with only them aboard the reply
            // says there is no scrap to deposit.
            StubWorld.Spawn("Body", 5);
            StubWorld.Spawn("Shotgun", 50);
            StubWorld.Chat("/bank deposit all");
            Assert.Equal(banked ? new[] { "Brass bell" } : new string[0], BankStore.Items.Select(e => e.Name));
            Assert.Equal(banked ? "HQ: Deposited 1 item(s), $60. Bank: 1 item(s), $60." : "HQ: No scrap on the ship to deposit.", World.LastChat());
        }

        [Theory]
        [InlineData("0", "HQ: Amount must be above 0.")]
        [InlineData("500", "HQ: Only $210 of scrap on the ship, not $500.")]
        [InlineData("pickles", "HQ: No scrap on the ship matching \"pickles\".")]
        [InlineData("shotgun", "HQ: shotgun is on the KeepOnShip list and is never deposited.")]
        [InlineData("GOLDBAR 1", "HQ: Deposited 1 item(s), $60. Bank: 1 item(s), $60.")]
        [InlineData("$210", "HQ: Deposited 3 item(s), $210. Bank: 3 item(s), $210.")]
        public void DepositAnswersEachKindOfRequest(string arg, string answer)
        {
            World.New();
            // Depositable total is 90 + 60 + 60 = 210; the 50 Shotgun is kept. "GOLDBAR 1" matches
            // across case and the missing space and takes the cheaper 60 bar; "$210" accepts a
            // dollar sign and needs all three.
            StubWorld.Spawn("Gold bar", 90);
            StubWorld.Spawn("Gold bar", 60);
            StubWorld.Spawn("Brass bell", 60);
            StubWorld.Spawn("Shotgun", 50);
            StubWorld.Chat("/bank deposit " + arg);
            Assert.Equal(answer, World.LastChat());
        }

        [Theory]
        [InlineData("flashlight", "HQ: Withdrew 1 Flashlight ($0). Bank: 4 item(s), $0.")]
        [InlineData("flash", "HQ: \"flash\" matches Pro-flashlight, Flashlight. Be more specific.")]
        [InlineData("Pro-Flash all", "HQ: Withdrew 2 Pro-flashlight ($0). Bank: 3 item(s), $0.")]
        [InlineData("lamp", "HQ: Nothing in the bank matching \"lamp\". /bank list shows what's there.")]
        public void WithdrawMatchesAnExactNameBeforeAPartAndOneKindOnly(string arg, string answer)
        {
            World.New();
            // Two Pro-flashlights and three Flashlights: an exact name wins over a part, a part
            // that fits two kinds is refused, and matching ignores case.
            Bank(("Pro-flashlight", 0), ("Flashlight", 0), ("Pro-flashlight", 0), ("Flashlight", 0), ("Flashlight", 0));
            StubWorld.Chat("/bank withdraw " + arg);
            Assert.Equal(answer, World.LastChat());
        }

        [Fact]
        public void WithdrawTakesTheMostValuableWithTheirShellsAndKeepsWhatCannotSpawn()
        {
            World.New();
            // Emptying KeepOnShip lets shotguns be deposited at all.
            ModConfig.KeepOnShip.Value = "";
            var gun = (ShotgunItem)StubWorld.Spawn("Shotgun", 70);
            // One shell is set on the 70 gun before banking so its return shows ammo is kept with
            // the entry.
            gun.shellsLoaded = 1;
            StubWorld.Spawn("Shotgun", 40);
            StubWorld.Spawn("Shotgun", 90);
            StubWorld.Chat("/bank d shotgun");
            // An entry added straight to the store that the world cannot spawn; total banked is
            // 200 + 500 = 700.
            Bank(("Mystery box", 500));

            // The two most valuable shotguns, 90 + 70 = 160, leaving the 40 gun and the box: 540.
            StubWorld.Chat("/bank withdraw shotgun 2");
            Assert.Equal("HQ: Withdrew 2 Shotgun ($160). Bank: 2 item(s), $540.", World.LastChat());
            Frames();
            var guns = StubWorld.Items().Cast<ShotgunItem>().ToList();
            // Each gun comes back with its value and shell count; the 70 gun still holds its
            // single shell.
            Assert.Equal(new[] { (90, 2), (70, 1) }, guns.Select(g => (g.scrapValue, g.shellsLoaded)));

            StubWorld.Chat("/bank withdraw mystery");
            // A failed spawn leaves the entry in the bank, so the count stays at 2.
            Assert.Equal("HQ: Couldn't spawn Mystery box. It stays in the bank.", World.LastChat());
            Assert.Equal(2, BankInfo.Count);
        }

        [Fact]
        public void WithdrawAllStopsAtTheShipsCapacityAndPlacesBatchesOnSeparateDoorwaySpots()
        {
            World.New();
            // Three items already aboard leave room for 42 under the 45-item limit the reply
            // names.
            for (int i = 0; i < 3; i++) StubWorld.Spawn("Airhorn", 50);
            // 50 axles valued 100 to 149, so the total is 6225.
            for (int i = 0; i < 50; i++) Bank(("Large axle", 100 + i));
            StubWorld.Chat("/bank withdraw all");
            var chat = World.Chat();
            // The 42 most valuable (108 to 149) come out: 6225 − 828 = 5397; 100 to 107 stay, 8
            // items summing to 828.
            Assert.Equal("HQ: Withdrew all 42 item(s) ($5397) onto the ship floor by the door. Still banked: 8 item(s), $828.", chat[^2]);
            Assert.Equal("HQ: 8 item(s) stayed in the bank: the game only saves 45 items on the ship. Sell or deposit some, then withdraw again.", chat[^1]);
            Assert.Equal(Enumerable.Range(100, 8), BankStore.Items.Select(e => e.Value).OrderBy(v => v));
            Frames();
            var placed = StubWorld.Items().Where(g => g.itemProperties.itemName == "Large axle").ToList();
            Assert.Equal(42, placed.Count);
            // Every axle gets its own x/z spot, so batches don't stack on one point by the door.
            Assert.Equal(42, placed.Select(g => (g.transform.position.x, g.transform.position.z)).Distinct().Count());
            // All within 5 units of the door and on the floor (y near 0).
            Assert.All(placed, g => Assert.True(StubWorld.FromDoor(g) < 5f && System.Math.Abs(g.transform.position.y) < 0.1f));

            StubWorld.Chat("/bank withdraw all");
            // With the ship full a second withdraw is refused outright.
            Assert.StartsWith("HQ: The ship already holds 45 items", World.LastChat());
        }

        [Theory]
        [InlineData("50", 0.5f, "HQ: Sold 2 banked item(s) ($105) for $52. Bank: 1 item(s), $70.")]
        [InlineData("quota", 0.6f, "HQ: Sold 3 banked item(s) ($175) for $105. Bank: 0 item(s), $0.")]
        [InlineData("200", 0.5f, "HQ: The bank only has $175 of scrap ($87 at today's rate). /sell bank all sells it all.")]
        public void SellMeetsTheGoalAtTodaysRate(string arg, float rate, string answer)
        {
            World.New();
            // Banked 60 + 45 + 70 = 175. The goal is in credits, so at rate 0.5 "50" needs $100 of
            // scrap: 60 + 45 = 105 pays 52 (52.5 cut down), leaving the 70.
            Bank(("Brass bell", 60), ("Fire axe", 45), ("Toy robot", 70));
            LandAtCompany();
            StubWorld.Round.companyBuyingRate = rate;
            StubWorld.Clock.profitQuota = 130;
            // Quota left is 130 − 30 = 100 credits; at 0.6 that needs about $167, so only all
            // three ($175, paying 105) reach it.
            StubWorld.Clock.quotaFulfilled = 30;
            int credits = StubWorld.Terminal.groupCredits;
            StubWorld.Chat("/sell bank " + arg);
            Assert.Equal(answer, World.LastChat());
            // The credits paid are read back out of the reply; a refusal has no " for $" and pays
            // 0.
            int paid = answer.Contains(" for $") ? int.Parse(answer.Split(" for $")[1].Split('.')[0]) : 0;
            Assert.Equal(credits + paid, StubWorld.Terminal.groupCredits);
        }

        [Theory]
        [InlineData("busy", "HQ: The Company is busy. Wait for the current sale to finish.")]
        [InlineData("counter", "HQ: Items are on the counter. Sell or take them back first.")]
        public void SellWaitsForAFreeDeskAndAnEmptyCounter(string desk, string answer)
        {
            World.New();
            Bank(("Brass bell", 60));
            LandAtCompany();
            var d = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            // Either a sale already in progress or an item already on the desk's counter must
            // block the bank sale.
            if (desk == "busy") d.inSellingItemsAnimation = true;
            else StubWorld.Spawn("Airhorn", 20).transform.SetParent(d.deskObjectsContainer.transform);
            StubWorld.Chat("/sell bank all");
            Assert.Equal(answer, World.LastChat());
            // A refused sale leaves the banked item in place.
            Assert.Equal(1, BankInfo.Count);
        }

        [Theory]
        [InlineData("arena tournament public", "host", "deposit all", "HQ: This save is marked as a PVP arena: the crew bank is off here.")]
        [InlineData("tournament public", "host", "deposit all", "HQ: Tournament mode: the bank is off until the run ends.")]
        [InlineData("public challenge", "Alice", "deposit all", "HQ: Only the host and whitelisted players")]
        [InlineData("public challenge", "host", "deposit all", "HQ: The bank is off on challenge moons.")]
        [InlineData("public", "host", "withdraw airhorn", "HQ: The bank is locked in public lobbies")]
        [InlineData("landing", "host", "deposit", "HQ: The bank only takes deposits in orbit or at the Company.")]
        [InlineData("landing", "host", "withdraw airhorn", "HQ: The bank only hands scrap back in orbit or once the ship has landed")]
        [InlineData("landed", "host", "deposit all", "HQ: The bank only takes deposits in orbit or at the Company.")]
        [InlineData("landed", "host", "withdraw airhorn", "HQ: Withdrew 1 Airhorn ($30).")]
        [InlineData("landed leaving", "host", "withdraw airhorn", "HQ: The bank only hands scrap back in orbit or once the ship has landed")]
        [InlineData("landed", "host", "sell all", "HQ: No sell desk here. Land at the Company first.")]
        public void GatesAnswerInTheirOrder(string setup, string who, string command, string answer)
        {
            World.New();
            StubWorld.Join("Alice");
            Bank(("Airhorn", 30));
            StubWorld.Spawn("Brass bell", 60);
            // Each word in setup switches on one condition; the cases check which refusal answers
            // first when several hold.
            if (setup.Contains("arena"))
            {
                Directory.CreateDirectory(Path.Combine(World.Data, "SimpleHQ"));
                File.WriteAllText(Path.Combine(World.Data, "SimpleHQ", "LCSaveFile1.arena.txt"), "");
                // The host session restarts after the marker is written so the save is read as an
                // arena.
                StubWorld.StartSession(true);
            }
            if (setup.Contains("tournament")) TournamentInfo.Active = true;
            if (setup.Contains("public")) StubWorld.SetLobbyPublic(true);
            if (setup.Contains("challenge")) StubWorld.Round.isChallengeFile = true;
            // Pulling the lever alone leaves the ship landing; the wait below lets it finish
            // landing.
            if (setup.Contains("land")) StubWorld.PullLever();
            if (setup.Contains("landed")) Frames();
            if (setup.Contains("leaving")) StubWorld.Round.shipIsLeaving = true;
            // A bare "deposit" still gets the landing refusal, showing the phase gate comes before
            // the usage line.
            string line = ("/bank " + command).Trim();
            if (who == "host") StubWorld.Chat(line); else StubWorld.ChatAs(who, line);
            Assert.StartsWith(answer, World.LastChat());
            // Tournament state is static, so it is switched off again to keep it from reaching
            // later tests.
            TournamentInfo.Active = false;
        }
    }
}
