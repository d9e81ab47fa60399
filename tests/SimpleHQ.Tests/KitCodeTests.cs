/*
 * Drives the kit builder and kit editor through the stub terminal one typed line at a time, and
 * checks the pages, the terminal's character limit and the saved kits file. It also encodes kits,
 * decodes them and compares every field as text. Helpers read the code alphabet and, for the
 * version 4 case, private encoder methods by reflection, so a renamed private member breaks these
 * tests at run time. The flows are static state, so each test starts with both flows cancelled and
 * the tournament off, and ends the same way. Every test first calls World.New().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SimpleHQ.Core;
using SimpleHQ.Features;
using Xunit;

namespace SimpleHQ.Tests
{
    /// <summary>Kit codes: the builder and the editor at the terminal, and the codes themselves.</summary>
    public class KitCodeTests : IDisposable
    {
        // The flows are the plugin's static state: none is left open for the next test.
        public KitCodeTests() => Dispose();

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, and the constructor
        /// calls this too. A flow left open by a failed test is therefore closed both after it and
        /// before the next test.
        /// </summary>
        public void Dispose()
        {
            KitBuilder.Cancel();
            KitEditor.Cancel();
            TournamentInfo.Active = false;
        }

        // The code's own alphabet, from the encoder.
        static readonly string Alphabet = (string)typeof(KitCode).GetField("Alphabet", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        /// <summary>
        /// Types one line at the stub terminal and returns the page it leaves; every builder and
        /// editor step in this file goes through it.
        /// </summary>
        static string Term(string line) => StubWorld.Type(line);

        /// <summary>
        /// This is where a finished builder or editor writes the kit; the tests look for the kit's
        /// name and its code, each on a line indented two spaces.
        /// </summary>
        static string KitsFile => Path.Combine(World.Data, "BepInEx", "config", "SimpleHQ", "kits.txt");

        /// <summary>
        /// The tests expect 35 when no flow is open and 0 while the builder or editor waits for an
        /// answer.
        /// </summary>
        static int Limit => StubWorld.Terminal.screenText.characterLimit;

        /// <summary>The code on a finished builder or editor page.</summary>
        static string CodeOn(string page) => page.Split('\n').Select(l => l.Trim())
            .Single(l => l.Length > 8 && l.All(c => c == '-' || Alphabet.IndexOf(c) >= 0));

        /// <summary>
        /// Decodes with the game's moon, item and decoration name tables. On failure it returns
        /// null and sets problem to the sentence a player reads, which several tests compare word
        /// for word.
        /// </summary>
        static Kit Decode(string code, out string problem) =>
            KitCode.Decode(code, TournamentApply.MoonNameByKey, TournamentApply.ItemNameByKey, DecorCatalog.NameByKey, out problem);

        static Kit Decode(string code)
        {
            var kit = Decode(code, out var problem);
            // Passing problem as the message makes a failed decode report its reason rather than a
            // bare false.
            Assert.True(kit != null, problem);
            return kit;
        }

        /// <summary>
        /// Each character holds five bits and the code begins with a four-bit version, so the first
        /// character's alphabet index shifted right by one is the version: index 10 gives 5.
        /// </summary>
        static int VersionOf(string code) => Alphabet.IndexOf(code[0]) >> 1;

        /// <summary>
        /// Treats null as an empty list so Describe can print kits and days that never set items.
        /// </summary>
        static string Items(KitItem[] items) => string.Join(", ", (items ?? new KitItem[0]).Select(i => i.Label));

        /// <summary>Every field a code carries, in words, to compare a kit with what reads back.</summary>
        static string Describe(Kit k) =>
            $"{k.name} | {k.format} hc={k.hardcore} de={k.deathsEndRun} crew {k.minPlayers}-{k.maxPlayers} " +
            $"cruiser={k.cruiser} suits={k.suits} ${k.credits} decorAll={k.decorAll} decor=[{string.Join(", ", k.decor ?? new string[0])}] " +
            $"items=[{Items(k.items)}] quotas=[{string.Join(",", k.quotas ?? new int[0])}] days=" +
            string.Join(" / ", k.days.Select(d => $"{d.moon} {d.seed} '{d.weather}' '{d.name}' {d.cruiser} ${d.credits} [{Items(d.items)}]"));

        /// <summary>
        /// Shells left at -1 is how these tests write an item with no shell count; such items label
        /// as "Shovel x2" with no shells part.
        /// </summary>
        static KitItem It(string item, int count, int shells = -1) => new KitItem { item = item, count = count, shells = shells };

        /// <summary>
        /// A day with no items and no name; Describe prints the unset name as ''.
        /// </summary>
        static KitDay Day(string moon, int seed, string weather) => new KitDay { moon = moon, seed = seed, weather = weather, items = new KitItem[0] };

        // ---- the flows at the terminal ------------------------------------------------------

        [Fact]
        public void BuilderAtTheTerminalAsksAgainOnBadAnswersThenShowsAndSavesTheCode()
        {
            // Walks the builder's seven steps. An unknown moon and a non-numeric seed each re-ask
            // the same step with the reason, and the last answer shows the kit's summary and code.
            World.New();
            Assert.Equal(35, Limit);
            Assert.Contains("1/7  Name it?", Term("tournament builder"));
            // While the builder waits for answers, the limit reads 0.
            Assert.Equal(0, Limit);
            Assert.Contains("2/7  Which moon?", Term("Test Cup"));
            var page = Term("Nowhere");
            Assert.Contains("No moon called \"Nowhere\".", page);
            Assert.Contains("2/7  Which moon?", page);
            Assert.Contains("Moon: Rend", Term("Rend"));
            page = Term("abc");
            Assert.Contains("A seed is a number from 0 to 134217727.", page);
            Assert.Contains("3/7  Which seed?", page);
            // Seed, weather and player count follow.
            Term("636");
            Term("foggy");
            Term("2");
            // The bare word suits turns on all suits, and shotgun@2 1 means one shotgun loaded
            // with two shells.
            Assert.Contains("Items: Shovel x2, Shotgun x1 (2 shells), all suits", Term("shovel 2 shotgun@2 1 suits"));
            page = Term("1-off");
            Assert.Contains("Test Cup  (Rend, seed 636, foggy, 2 player(s))", page);
            // The format answer finishes the flow, and the limit is back at 35.
            Assert.Equal(35, Limit);

            // The code is read off the page, looked for in the kits file and decoded. The empty
            // quotas and the day's empty name show what the builder leaves unset for a one-off.
            var code = CodeOn(page);
            var file = File.ReadAllText(KitsFile);
            Assert.Contains("  Test Cup", file);
            Assert.Contains("  " + code, file);
            var back = Decode(code);
            Assert.Equal("Test Cup | 1o hc=False de=False crew 2-2 cruiser=False suits=True $0 decorAll=False decor=[] " +
                         "items=[Shovel x2, Shotgun x1 (2 shells)] quotas=[] days=Rend 636 'foggy' '' False $0 []", Describe(back));
        }

        [Fact]
        public void EditorAtTheTerminalTakesASplitCodeAppliesEditsAndGivesANewCode()
        {
            World.New();
            // The starting code comes straight from the encoder, not from the builder.
            var old = KitCode.Encode(new Kit
            {
                name = "Test Cup", format = "1o", players = 2, suits = true, quotas = new int[0],
                items = new[] { It("Shovel", 2), It("Shotgun", 1, 2) }, days = new[] { Day("Rend", 636, "foggy") },
            });
            Assert.Contains("Paste the code", Term("tournament edit"));
            Assert.Equal(0, Limit);
            // The code is pasted in two pieces. After the first 23 characters the editor reports a
            // partial code and waits, and the rest completes it and shows the kit.
            Assert.Contains("Code so far: 20 characters.", Term(old.Substring(0, 23)));
            Assert.Contains("items: Shovel x2, Shotgun x1 (2 shells), all suits", Term(old.Substring(23)));
            // In the editor a count for an item already present replaces it: Shovel x2 becomes x4,
            // not x6 as a repeat in the builder's item line would give.
            Assert.Contains("items: Shovel x4, Shotgun x1 (2 shells)", Term("shovel 4"));
            Assert.Contains("Removed Shotgun x1 (2 shells).", Term("remove shotgun"));
            // With no day number the edit goes to the kit's only day.
            var page = Term("weather rainy");
            Assert.Contains("day 1: Rend, seed 636, rainy", page);
            Assert.Contains("items: Shovel x4, all suits", page);
            // code ends the flow, restores the limit and saves a code that differs from the old
            // one.
            page = Term("code");
            Assert.Equal(35, Limit);
            var code = CodeOn(page);
            Assert.NotEqual(old, code);
            Assert.Contains("  " + code, File.ReadAllText(KitsFile));

            // The new code, fed to the editor again, shows the edited kit; cancel leaves it be.
            Term("edit code");
            // The new code is accepted in lowercase, and the kit it shows carries both edits.
            page = Term(code.ToLowerInvariant());
            Assert.Contains("Test Cup  (one-off)\n  day 1: Rend, seed 636, rainy\n  crew 2-2 players, $0\n  items: Shovel x4, all suits", page);
            // cancel closes the flow without saving: the next item line is not understood, and the
            // kits file still holds a single Test Cup line.
            Assert.Contains("Cancelled.", Term("cancel"));
            Assert.Equal(35, Limit);
            Assert.Contains("not understood", Term("shovel 2"));
            Assert.Single(File.ReadAllLines(KitsFile), l => l.Contains("Test Cup"));
        }

        [Fact]
        public void EditorRefusesACircuitCodeWithTheReason()
        {
            World.New();
            // A 2c kit with two days. The editor names it a circuit and ends at once, restoring
            // the limit, so a following item line finds no flow.
            var circuit = KitCode.Encode(new Kit
            {
                name = "Loop", format = "2c", days = new[] { Day("Rend", 1, ""), Day("Vow", 2, "") },
            });
            Term("tournament edit");
            var page = Term(circuit);
            Assert.Contains("\"Loop\" is a circuit (2 days, each with its\nown kit).", page);
            Assert.Equal(35, Limit);
            Assert.Contains("not understood", Term("shovel 2"));
        }

        [Theory]
        [InlineData("tournament builder", "Not during a run: build codes between tournaments.")]
        [InlineData("tournament edit", "EDIT A KIT CODE\n\nNot during a run.")]
        public void NeitherFlowStartsDuringARun(string command, string answer)
        {
            World.New();
            TournamentInfo.Active = true;
            // finally clears the flag even when an assertion throws, before Dispose runs.
            try
            {
                Assert.Contains(answer, Term(command));
                Assert.Equal(35, Limit);
                // Both flows must stay Off, not merely refuse their first page.
                Assert.Equal(KitBuilder.Step.Off, KitBuilder.Current);
                Assert.Equal(KitEditor.Step.Off, KitEditor.Current);
            }
            finally { TournamentInfo.Active = false; }
        }

        // ---- the codes ------------------------------------------------------------------------

        static Kit KitOfVersion(int version)
        {
            // Each case builds a kit the encoder must write as exactly that version, which the
            // round-trip test checks. Any number besides 5 and 6 gives the circuit.
            switch (version)
            {
                // Two shotgun entries differ only in shells (0 and 2). The seeds include 0 and
                // 134217727, the ends of the range the builder states, and one day has empty
                // weather.
                case 5: // suits, shells, quotas over three days
                    return new Kit
                    {
                        name = "Quota Cup", format = "1q", hardcore = true, minPlayers = 2, maxPlayers = 4,
                        cruiser = true, suits = true, credits = 900, quotas = new[] { 1200 },
                        items = new[] { It("Shotgun", 1, 0), It("Shotgun", 2, 2), It("Ammo", 3), It("Brass bell", 8) },
                        days = new[] { Day("Rend", 636, "foggy"), Day("Gordion", 0, ""), Day("Titan", 134217727, "eclipsed") },
                    };
                // decor#77 stands in the list beside catalog names and must read back exactly as
                // written.
                case 6: // a list of decorations
                    return new Kit
                    {
                        name = "Decor Cup", format = "1o", minPlayers = 1, maxPlayers = 1, deathsEndRun = true,
                        decor = new[] { "Record player", "Goldfish", "decor#77" }, quotas = new int[0],
                        items = new[] { It("Shovel", 1) }, days = new[] { Day("Vow", 42, "rainy") },
                    };
                // Each day carries its own name, cruiser, credits and items, while the kit's own
                // items are empty and decorAll is set.
                default: // a circuit: each day its own kit
                    var one = Day("Rend", 10, "stormy");
                    one.name = "Opening"; one.cruiser = true; one.credits = 300;
                    one.items = new[] { It("Jetpack", 1), It("Shotgun", 1, 1) };
                    var two = Day("Dine", 20, "");
                    two.items = new[] { It("Kitchen knife", 2) };
                    return new Kit
                    {
                        name = "Circuit Cup", format = "2c", minPlayers = 3, maxPlayers = 3, suits = true,
                        decorAll = true, items = new KitItem[0], quotas = new int[0], days = new[] { one, two },
                    };
            }
        }

        [Theory]
        [InlineData(5)]
        [InlineData(6)]
        [InlineData(7)]
        public void ACodeReadsBackAsTheKitThatWasEncoded(int version)
        {
            World.New();
            var kit = KitOfVersion(version);
            var code = KitCode.Encode(kit);
            // The encoder chooses the version from the kit's contents; this pins it to the case
            // number.
            Assert.Equal(version, VersionOf(code));
            Assert.Equal(Describe(kit), Describe(Decode(code)));
            // A kit with no days reads back with none, and what follows them whole.
            kit.days = new KitDay[0];
            // The no-days round trip runs for versions 5 and 6 only, not for the circuit.
            if (version < 7) Assert.Equal(Describe(kit), Describe(Decode(KitCode.Encode(kit))));
        }

        /// <summary>The encoder writes version 5 at the oldest; a version 4 code is that code
        /// without the suits bit and the items' shells, with the encoder's own checksum.</summary>
        static string AsVersion4(string v5code, int nameLength, int days, int items, int quotas)
        {
            // Every character except the dashes is unpacked to five bits, most significant first,
            // so bit n sits in character n / 5.
            var bits = v5code.Where(c => c != '-').SelectMany(c => Enumerable.Range(0, 5)
                .Select(i => ((Alphabet.IndexOf(c) >> (4 - i)) & 1) != 0)).ToList();
            // The bits 0100 replace the first four bits, so the code reads as version 4.
            var v4 = new List<bool> { false, true, false, false };
            v4.AddRange(bits.Skip(4).Take(16));                  // quotas count .. cruiser; bit 20 = suits
            // itemsAt is where the items begin. For the test's kit (a 3-letter name, 3 days) it is
            // 21+14+5+21+5+123+4 = 193, and everything from bit 21 up to there is copied
            // unchanged.
            int at = 21, itemsAt = at + 14 + 5 + 7 * nameLength + 5 + 41 * days + 4;
            v4.AddRange(bits.Skip(at).Take(itemsAt - at));
            // Each version 5 item takes 19 bits; the first 17 are kept and the last two, the
            // shells, are dropped.
            for (int i = 0; i < items; i++) v4.AddRange(bits.Skip(itemsAt + 19 * i).Take(17));
            // Then 3 bits plus 18 per quota are copied; with 2 items and 1 quota these are bits
            // 231 to 251.
            v4.AddRange(bits.Skip(itemsAt + 19 * items).Take(3 + 18 * quotas));
            var kc = typeof(KitCode);
            // Invokes a private static one-argument method of KitCode by name.
            T Call<T>(string name, object arg) => (T)kc.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { arg });
            int check = Call<int>("Check", v4);
            // The checksum over the rebuilt bits is appended as ten bits, most significant first.
            for (int i = 9; i >= 0; i--) v4.Add(((check >> i) & 1) != 0);
            return Call<string>("Group", Call<string>("ToBase32", v4));
        }

        [Fact]
        public void AVersion4CodeReadsWithoutSuitsAndShells()
        {
            World.New();
            var kit = new Kit
            {
                name = "Old", format = "1q", minPlayers = 2, maxPlayers = 2, cruiser = true, credits = 50,
                quotas = new[] { 400 }, items = new[] { It("Shovel", 3), It("Jetpack", 1) },
                days = new[] { Day("Rend", 1, "none"), Day("Vow", 2, ""), Day("March", 3, "flooded") },
            };
            // The counts passed match this kit: a 3-letter name, 3 days, 2 items and 1 quota. Its
            // items have no shells and suits is false, so the dropped fields change nothing in
            // Describe.
            var v4 = AsVersion4(KitCode.Encode(kit), 3, 3, 2, 1);
            Assert.Equal(4, VersionOf(v4));
            Assert.Equal(Describe(kit), Describe(Decode(v4)));
        }

        [Theory]
        [InlineData("1o")]
        [InlineData("1c")]
        public void AWrongCharacterFailsTheChecksum(string format)
        {
            World.New();
            var kit = new Kit { name = "Cup", format = format, quotas = new int[0], items = new KitItem[0], days = new[] { Day("Rend", 100005, "") } };
            // Character 16 holds bits 80 to 84, all of them the seed's in both layouts, so the
            // layout stays whole and only the checksum can tell.
            var chars = KitCode.Encode(kit).Replace("-", "").ToCharArray();
            // Stepping to the next alphabet character, and wrapping from the last to the first,
            // always changes that character's bits.
            chars[16] = Alphabet[(Alphabet.IndexOf(chars[16]) + 1) % 32];
            Assert.Null(Decode(new string(chars), out var problem));
            Assert.Equal("that code didn't check out; a character is wrong.", problem);
        }

        [Fact]
        public void CaseDashesAndLookAlikeLettersDoNotMatter()
        {
            World.New();
            var kit = new Kit { name = "Cup", format = "1o", quotas = new int[0], items = new[] { It("Shovel", 1) }, days = new[] { Day("Rend", 100005, "") } };
            var code = KitCode.Encode(kit);
            // With the dashes removed, the code must contain both 0 and 1, or the look-alike swaps
            // below would test nothing.
            var plain = code.Replace("-", "");
            Assert.Contains('0', plain);
            Assert.Contains('1', plain);
            // Lowercase, spaces every four characters, O for 0 and l for 1 must all decode to the
            // same kit, which is shown by re-encoding it to the original code.
            var typed = string.Join(" ", plain.ToLowerInvariant().Chunk(4).Select(c => new string(c)))
                .Replace('0', 'O').Replace('1', 'l');
            Assert.Equal(code, KitCode.Encode(Decode(typed)));
            Assert.Equal(code, KitCode.Encode(Decode(plain.Replace('1', 'I'))));
        }

        [Theory]
        [InlineData('G', "that code is version 8; this SimpleHQ reads up to version 7. Update SimpleHQ.")]
        [InlineData('Z', "that code is version 15; this SimpleHQ reads up to version 7. Update SimpleHQ.")]
        public void ACodeFromANewerVersionIsRefusedWithItsVersion(char first, string problem)
        {
            World.New();
            var code = KitCode.Encode(KitOfVersion(5));
            // Only the first character, which holds the version, is replaced; the message must
            // name the version read from it.
            Assert.Null(Decode(first + code.Substring(1), out var why));
            Assert.Equal(problem, why);
        }

        [Theory]
        [InlineData("moon", 5, "day 1's moon isn't in this game.")]
        [InlineData("item", 5, "one of this kit's items isn't in this game.")]
        [InlineData("item", 7, "one of day 1's items isn't in this game.")]
        [InlineData("moon", 7, "day 1's moon isn't in this game.")]
        public void AMoonOrItemThisGameLacksIsNamed(string lacking, int version, string problem)
        {
            World.New();
            var code = KitCode.Encode(KitOfVersion(version));
            // After encoding, the stub game renames Rend or the shotgun, so the code names
            // something this game lacks. The message says where: the kit's items for version 5, or
            // day 1's for the circuit.
            if (lacking == "moon") StubWorld.Round.levels.Single(l => l.PlanetName == "85 Rend").PlanetName = "85 Elsewhere";
            else StubWorld.FindItem("Shotgun").itemName = "Rifle";
            Assert.Null(Decode(code, out var why));
            Assert.Equal(problem, why);
        }

        // ---- the builder's item line -------------------------------------------------------------

        static string ItemsLine(string line)
        {
            // Answering the name, moon, seed 1, and any for weather and for players brings the
            // builder to step 6, the item line.
            foreach (var answer in new[] { "tournament builder", "Cup", "Rend", "1", "any", "any" }) Term(answer);
            return Term(line);
        }

        /// <summary>
        /// In these lines a word with no count gets 1 and a count belongs to the word before it:
        /// "jet axe 3" gives Jetpack x1 and Fire axe x3, and a repeated shovel adds up, 1 + 5 = 6.
        /// </summary>
        [Theory]
        [InlineData("brass bell 2", "Items: Brass bell x2\n")]
        [InlineData("jet axe 3", "Items: Jetpack x1, Fire axe x3\n")]
        [InlineData("shovel flashlight 2 shovel 5 shotgun@0 shotgun @ 1 2", "Items: Shovel x6, Flashlight x2, Shotgun x1 (0 shells), Shotgun x2 (1 shell)\n")]
        [InlineData("suits 1 decor cruiser 1", "Items: Company Cruiser, all suits, all decorations\n")]
        [InlineData("shovel 2 3", "\"3\" has no item in front of it.")]
        [InlineData("shovel@1 1", "Shovel has no shells to load; @ is for the shotgun.")]
        [InlineData("shovel 9", "shovel: a count from 1 to 8 (a code carries no more).")]
        [InlineData("gold bar 1 brass 1 axle 1 register 1 airhorn 1 robot 1 magnifying 1 fire 1 pickles 1 " +
                    "shovel 1 flashlight 1 pro 1 walkie 1 jetpack 1 ladder 1", "Items: Gold bar x1, Brass bell x1, Large axle x1, Cash register x1")]
        [InlineData("gold bar 1 brass 1 axle 1 register 1 airhorn 1 robot 1 magnifying 1 fire 1 pickles 1 " +
                    "shovel 1 flashlight 1 pro 1 walkie 1 jetpack 1 ladder 1 belt 1", "A code carries up to 15 different items.")]
        public void TheBuilderReadsAnItemLine(string line, string answer)
        {
            World.New();
            var page = ItemsLine(line);
            Assert.Contains(answer, page);
            // An accepted line moves on to step 7; a refused line stays on step 6 with its reason.
            Assert.Contains(answer.StartsWith("Items:") ? "7/7  Format?" : "6/7  Starting items?", page);
        }

        // ---- the editor's edits ------------------------------------------------------------------

        static void EditCode(Kit kit)
        {
            Term("tournament edit");
            Assert.Contains("EDIT A KIT CODE", Term(KitCode.Encode(kit)));
            Assert.Equal(KitEditor.Step.Editing, KitEditor.Current);
        }

        [Fact]
        public void DayNAimsAnEditAtOneDayOfAMultiDayKit()
        {
            World.New();
            // Kit 5 has three days: Rend 636, Gordion 0 and Titan 134217727.
            EditCode(KitOfVersion(5));
            // "day N" in front of an edit aims it at that day; changing day 3's moon keeps its
            // seed.
            Assert.Contains("Day 2 seed: 4242", Term("day 2 seed 4242"));
            Assert.Contains("day 3: Rend, seed 134217727", Term("day 3 moon rend"));
            // A day past the last one, or a bare day number, is refused with the day count and an
            // example.
            Assert.Contains("This kit has 3 day(s): try \"day 1 seed 636\".", Term("day 4 seed 1"));
            Assert.Contains("This kit has 3 day(s)", Term("day 2"));
            // With no day number the edit goes to day 1, and any clears its weather, which reads
            // back as ''.
            Assert.Contains("Day 1 weather: the moon's own", Term("weather any"));
            var back = Decode(CodeOn(Term("code")));
            Assert.Equal("Rend 636 '' / Gordion 4242 '' / Rend 134217727 'eclipsed'",
                string.Join(" / ", back.days.Select(d => $"{d.moon} {d.seed} '{d.weather}'")));

            // Kit 6 has one day, so day 2 is refused and the show page leaves out the day-N hint.
            EditCode(KitOfVersion(6));
            Assert.Contains("This kit has 1 day(s)", Term("day 2 seed 5"));
            Assert.DoesNotContain("day 2 seed 4242   aim an edit at one day", Term("show"));
        }

        [Theory]
        [InlineData("flash", "Removed Flashlight x2.")]
        [InlineData("light", "Removed Pro-flashlight x1.")]
        [InlineData("gun", "Removed Shotgun x1 (1 shell).")]
        [InlineData("shotgun @ 2", "Removed Shotgun x1 (2 shells).")]
        [InlineData("goldfish", "Removed Goldfish.")]
        [InlineData("ladder", "This kit has no \"ladder\".")]
        public void RemoveTakesOutTheRightEntry(string query, string answer)
        {
            World.New();
            // Pro-flashlight comes before Flashlight, and the two shotguns differ only in shells.
            // Per the answers, flash removes Flashlight, light removes Pro-flashlight, gun removes
            // the first shotgun, and @ 2 chooses by shells.
            EditCode(new Kit
            {
                name = "Cup", format = "1o", quotas = new int[0], decor = new[] { "Goldfish" }, days = new[] { Day("Rend", 1, "") },
                items = new[] { It("Pro-flashlight", 1), It("Flashlight", 2), It("Shotgun", 1, 1), It("Shotgun", 1, 2) },
            });
            var page = Term("remove " + query);
            Assert.Contains(answer, page);
            // The expected items line is every entry except the removed one, followed by the decor
            // entry unless that was removed; when nothing matches, everything stays.
            var left = new[] { "Pro-flashlight x1", "Flashlight x2", "Shotgun x1 (1 shell)", "Shotgun x1 (2 shells)" }
                .Where(l => answer != "Removed " + l + ".")
                .Concat(answer == "Removed Goldfish." ? new string[0] : new[] { "decor: Goldfish" });
            Assert.Contains("items: " + string.Join(", ", left) + "\n", page);
        }
    }
}
