/*
 * Drives SimpleHQ's tournament mode through StubWorld, one scenario per job or rule, and reads the
 * results back from the chat history, the ship's items, the unlockables and the round's state.
 * Each scenario starts with Fresh; then Crew or On seats the players before any kit is loaded.
 * Kits are built from Day, It and NewKit, encoded with KitCode and entered either as a chat
 * command through Load or at the terminal. PlayDay plays one landing, and many assertions compare
 * whole chat lines, so changing a message's wording breaks them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SimpleHQ.Core;
using SimpleHQ.Features;
using Xunit;

namespace SimpleHQ.Tests
{
    public class TournamentTests
    {
        // ---- helpers ---------------------------------------------------------------------------

        /// <summary>A fresh world. The stand-in's clock starts over with each world, the run's
        /// day-end and orbit debounce stamps are process-wide: they go back to a new process's.</summary>
        private static void Fresh()
        {
            // World.New builds the world and session; the two reflected statics are reset after it
            // so that the next day-end or orbit event is handled at once.
            World.New();
            // Setting both stamps to -100 puts them far in the past. If either field is renamed,
            // GetField returns null and SetValue throws a NullReferenceException, which fails
            // every scenario.
            foreach (var f in new[] { "_lastDayEnd", "_lastOrbit" })
                typeof(TournamentRun).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -100f);
        }

        /// <summary>Players join; those with the plugin play their machine once, so their hello reaches the host.</summary>
        private static void Crew(string[] withPlugin, params string[] without)
        {
            // StubWorld.Join returns null when the player gets in and a refusal message otherwise,
            // so every join must succeed; all players join before any session starts.
            foreach (var n in withPlugin.Concat(without)) Assert.Null(StubWorld.Join(n));
            // Only the players with the plugin start a client session; their hello is what marks
            // them as having SimpleHQ.
            foreach (var n in withPlugin) StubWorld.StartSession(false, n);
            // The host's session starts after the clients' sessions, and Deliver then flushes the
            // queued messages so the host has every hello before the next chat.
            StubWorld.StartSession(true);
            StubWorld.Deliver();
        }

        /// <summary>Tournament mode on, with these players (all with the plugin), staged at the Company.</summary>
        private static void On(params string[] players)
        {
            Crew(players);
            // The host proposes and agrees first; the mode turns on only once the last listed
            // player has agreed.
            StubWorld.Chat("/tournament start");
            StubWorld.Chat("/agree");
            foreach (var n in players) StubWorld.ChatAs(n, "/agree");
            Assert.True(TournamentInfo.Active);
            // Three seconds lets the ship be staged at Gordion, as the first scenario checks after
            // the same wait.
            StubWorld.Wait(3);
        }

        /// <summary>
        /// Every day built here has the same fixed seed, which the kit-loading scenario reads back
        /// from overrideSeedNumber.
        /// </summary>
        private static KitDay Day(string moon, string weather = "rainy", params KitItem[] items) =>
            new KitDay { moon = moon, weather = weather, seed = 636, items = items };

        /// <summary>
        /// Plain items keep shells at -1; only the kit's Shotgun passes 1, and a Shovel given 2 is
        /// what the refusal case uses.
        /// </summary>
        private static KitItem It(string item, int count = 1, int shells = -1) => new KitItem { item = item, count = count, shells = shells };

        /// <summary>
        /// Format "1o" reports as one-off in chat, "1q" and "2q" as quota runs, and "2c" as a
        /// circuit. Every day is Vow in rainy weather, and the two Shovels plus the Shotgun make
        /// the "3 tool(s)" in the load message.
        /// </summary>
        private static Kit NewKit(string format = "1o", int days = 1, params int[] quotas) => new Kit
        {
            name = "Cup", format = format, quotas = quotas,
            days = Enumerable.Range(0, days).Select(_ => Day("Vow")).ToArray(),
            items = new[] { It("Shovel", 2), It("Shotgun", 1, 1) },
        };

        private static void Load(Kit k)
        {
            // The kit travels as its encoded text after the load command, the same code that can
            // also be typed at the terminal.
            StubWorld.Chat("/tournament load " + KitCode.Encode(k));
            // The wait gives the kit time to be put on the ship and routed before anything is
            // asserted.
            StubWorld.Wait(3);
        }

        /// <summary>One day: land, bring scrap aboard, take off, and the ship gets back to orbit.</summary>
        private static void PlayDay(int scrap, Action whileLanded = null)
        {
            // Two seconds after the lever the ship must have landed; otherwise the assertion stops
            // the scenario there.
            StubWorld.PullLever();
            StubWorld.Wait(2);
            Assert.True(StubWorld.Round.shipHasLanded);
            // Spawn's second argument is the scrap value, so PlayDay(150) brings back one bar
            // worth $150; zero spawns nothing.
            if (scrap > 0) StubWorld.Spawn("Gold bar", scrap);
            // whileLanded runs before takeoff, which is where the deaths and wipes in the rule
            // scenarios happen.
            whileLanded?.Invoke();
            StubWorld.Takeoff();
            // Twelve seconds covers the trip back to orbit and the setup of the next day's kit,
            // which the circuit scenario shows is not ready right after takeoff.
            StubWorld.Wait(12);
        }

        /// <summary>
        /// Matches a fragment anywhere in any chat line, with colour and size tags already stripped
        /// by World.Chat.
        /// </summary>
        private static bool Said(string part) => World.Chat().Any(l => l.Contains(part));

        /// <summary>
        /// Names are sorted so item lists compare regardless of spawn order, e.g. Shotgun before
        /// Shovel.
        /// </summary>
        private static string[] Aboard() => StubWorld.Items().Select(g => g.itemProperties.itemName).OrderBy(n => n).ToArray();

        /// <summary>
        /// First throws if no unlockable has this name, which fails the scenario rather than
        /// returning null.
        /// </summary>
        private static UnlockableItem Unlockable(string name) => StubWorld.Round.unlockablesList.unlockables.First(u => u.unlockableName == name);

        /// <summary>
        /// Returns -1 when the name is missing, which would then simply never be a key of
        /// SpawnedShipUnlockables.
        /// </summary>
        private static int IndexOf(string name) => StubWorld.Round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == name);

        /// <summary>
        /// Read each time, so it finds the level object in the current round's list.
        /// </summary>
        private static SelectableLevel Vow => StubWorld.Round.levels.First(l => l.PlanetName.Contains("Vow"));

        // ---- one test per job ------------------------------------------------------------------

        [Fact]
        public void EveryoneAgreeingTurnsTheModeOn()
        {
            Fresh();
            Crew(new[] { "Bob" });
            // Two pending orders go in before the proposal so the start can be shown to cancel
            // them.
            StubWorld.Terminal.orderedItemsFromTerminal.AddRange(new[] { 9, 10 });
            StubWorld.Chat("/tournament start");
            StubWorld.Chat("/agree");
            // The host's agreement alone is not enough while Bob, who has the plugin, has not
            // agreed.
            Assert.False(TournamentInfo.Active);
            StubWorld.ChatAs("Bob", "/agree");

            Assert.True(TournamentInfo.Active);
            // The count in the message comes from the two orders added above.
            Assert.Contains("HQ: Tournament mode cancelled 2 ordered item(s).", World.Chat());
            Assert.False(StubWorld.Game.lobbyJoinable);
            Assert.Equal(0, StubWorld.Terminal.groupCredits);
            // After three seconds the ship has been staged at Gordion.
            StubWorld.Wait(3);
            Assert.Contains("Gordion", StubWorld.Round.currentLevel.PlanetName);
            // With no kit loaded the lever leaves the ship in the ship phase and shows the waiting
            // hover tip.
            StubWorld.PullLever();
            StubWorld.Wait(1);
            Assert.True(StubWorld.Round.inShipPhase);
            Assert.Equal("[ Waiting for the tournament code ]", StubWorld.Lever.triggerScript.hoverTip);
            Assert.Contains(StubWorld.Hud.Shown, s => s.Contains("waits at the Company until the host enters the tournament code"));
            // New joiners are refused with this message while the run is on.
            Assert.Equal("A tournament run is in progress.", StubWorld.Join("Carl"));
            StubWorld.ChatAs("Bob", "/tournament");
            Assert.Equal("HQ: Tournament mode ON, waiting at the Company for the code. Lobby locked, mod commands off.", World.LastChat());
            // Ending before any kit was played reopens the lobby; compare the scenario where the
            // game had started and the lobby stays closed.
            StubWorld.Chat("/tournament end");
            Assert.True(StubWorld.Game.lobbyJoinable);
        }

        [Fact]
        public void ACodeTypedAtTheTerminalOverTwoLinesLoadsTheKit()
        {
            Fresh();
            // AllSuits is switched on here, and World.New turns it off again for the next
            // scenario.
            ModConfig.AllSuits.Value = true;
            On("Bob");
            // Scrap already in the ship before the kit loads does not appear among the kit's items
            // afterwards, which contain only the three tools.
            StubWorld.Spawn("Gold bar", 100);
            var kit = NewKit();
            kit.decor = new[] { "Lamp" };
            kit.cruiser = true;
            string code = KitCode.Encode(kit);

            Assert.Contains("Type the organisers' kit code", StubWorld.Type("tournament"));
            Assert.Contains("Code so far: 13 characters.", StubWorld.Type(code.Substring(0, 15)));
            Assert.Contains("Kit loaded: Cup\nRouting to Vow.", StubWorld.Type(code.Substring(15)));
            // The counts come from NewKit plus the Lamp decoration and the cruiser set above.
            Assert.Contains("HQ: Tournament kit loaded: \"Cup\" · one-off · day 1 Vow · 0 credits · 3 tool(s) · cruiser yes · 1 decoration(s).", World.Chat());
            Assert.True(StubWorld.Hud.reachedProfitQuotaAnimator.GetBool("display"));
            Assert.Equal("TOURNAMENT: CUP", StubWorld.Hud.reachedProfitQuotaAnimator.GetComponentsInChildren<TMPro.TMP_Text>(true).First().text);
            StubWorld.Wait(3);

            // Three seconds later only the kit's three tools are aboard.
            Assert.Equal(new[] { "Shotgun", "Shovel", "Shovel" }, Aboard());
            // The shell count set with It(..., 1, 1) is loaded into the shotgun.
            Assert.Equal(1, StubWorld.Items().OfType<ShotgunItem>().Single().shellsLoaded);
            Assert.Same(Vow, StubWorld.Round.currentLevel);
            Assert.Equal(LevelWeatherType.Rainy, Vow.currentWeather);
            Assert.True(StubWorld.Round.overrideRandomSeed);
            Assert.Equal(636, StubWorld.Round.overrideSeedNumber);
            Assert.All(new[] { "Green suit", "Hazard suit", "Pajama suit", "Lamp" }, n => Assert.True(Unlockable(n).hasBeenUnlockedByPlayer, n));
            Assert.True(StubWorld.Round.SpawnedShipUnlockables.ContainsKey(IndexOf("Lamp")));
            Assert.Single(UnityEngine.Object.FindObjectsOfType<VehicleController>());
            Assert.Equal(3 * 1080 + 1, (int)StubWorld.Clock.timeUntilDeadline);

            // Another code in orbit restarts with that kit.
            var other = NewKit();
            // A second kit loaded while in orbit replaces the first.
            other.name = "Cup 2";
            other.days = new[] { Day("Offense", "foggy") };
            other.items = new[] { It("Flashlight", 3) };
            Load(other);
            Assert.Equal(new[] { "Flashlight", "Flashlight", "Flashlight" }, Aboard());
            Assert.Contains("Offense", StubWorld.Round.currentLevel.PlanetName);
            // The first kit's weather override on Vow is cleared once the run moves to Offense.
            Assert.False(Vow.overrideWeather);
            // This kit has no cruiser, so the first kit's cruiser is gone.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<VehicleController>());
            // With a kit loaded the lever now starts the landing, unlike in the waiting state.
            StubWorld.PullLever();
            Assert.False(StubWorld.Round.inShipPhase);
        }

        [Fact]
        public void TheLockedRunLandsOnTheKitsMoonAndScoresTheDay()
        {
            Fresh();
            On("Bob");
            Load(NewKit());
            // Routing to another moon is refused while the kit's route is locked.
            Assert.Contains("Routing is locked to Vow for this run.", StubWorld.Type("rend"));
            StubWorld.PullLever();
            StubWorld.Wait(2);
            // Landing itself posts nothing to chat.
            Assert.Empty(World.Chat());
            StubWorld.Spawn("Gold bar", 150);
            // Scrap spawned "outside" is not brought back: only the $150 bar counts, as 1 scrap.
            StubWorld.Spawn("Toy robot", 70, "outside");
            StubWorld.Takeoff();

            Assert.Contains("HQ: Day 1 over: 1 scrap brought back, $150. Run total: $150.", World.Chat());
            Assert.Contains("HQ: TOURNAMENT OVER: \"Cup\" (one-off). One-off complete.", World.Chat());
            // The two seconds waited between lever and takeoff show as a time of 0:02.
            Assert.True(Said("Scrap brought back: $150 over 1 day(s). Time: 0:02."));
            StubWorld.Chat("/tournament");
            Assert.StartsWith("HQ: Tournament mode ON: \"Cup\". Run over: one-off complete. Scrap brought back: $150.", World.LastChat());
            // After a one-off ends, the ship goes back to Gordion and the lever stays locked.
            StubWorld.Wait(3);
            Assert.Contains("Gordion", StubWorld.Round.currentLevel.PlanetName);
            Assert.True(TournamentApply.LeverLocked);
        }

        [Fact]
        public void ANewerBannerKeepsItsTextsWhenTheOlderOneHides()
        {
            Fresh();
            On("Bob");
            var popup = StubWorld.Hud.reachedProfitQuotaAnimator;
            Load(NewKit());
            var second = NewKit();
            second.name = "Final";
            // Each Load waits three seconds, so the first banner appeared three seconds before the
            // second.
            Load(second);
            // The wait ends 7.5 seconds after the first banner and 4.5 after the second.
            StubWorld.Wait(1.5f);   // past the first banner's six seconds, not the second's
            Assert.True(popup.GetBool("display"));
            Assert.Contains("TOURNAMENT: FINAL", popup.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text));
        }

        [Fact]
        public void EndingPostsTheSeriesAndPutsTheGameBack()
        {
            Fresh();
            On("Bob");
            var kit = NewKit();
            kit.suits = true;
            kit.cruiser = true;
            kit.decor = new[] { "Lamp", "Television" };
            Load(kit);
            // The run ends after one day, and loading the same kit again starts a second run in
            // the same series.
            PlayDay(150);
            Load(kit);
            // The two runs bring back $150 and $90, which makes the $240 series total.
            PlayDay(90);
            var cruiser = UnityEngine.Object.FindObjectOfType<VehicleController>();
            // Bob sitting in the kit's cruiser is what brings the request for him to get out.
            cruiser.currentDriver = StubWorld.Player("Bob");
            var onLamp = StubWorld.Spawn("Gold bar", 40);
            // A bar parented to the Lamp keeps that decoration from being removed until the bar is
            // gone.
            onLamp.transform.SetParent(StubWorld.Round.SpawnedShipUnlockables[IndexOf("Lamp")].transform, true);
            // The host's own cruiser, on the magnet and in the save, is no kit's.
            var own = UnityEngine.Object.Instantiate(StubWorld.Terminal.buyableVehicles[0].vehiclePrefab).GetComponent<VehicleController>();
            // This cruiser is spawned outside any kit and attached to the magnet, with a saved
            // vehicle id, so the end must leave it in place.
            own.NetworkObject.Spawn();
            StubWorld.Round.attachedVehicle = own;
            ES3.Save("AttachedVehicleID", 7, StubWorld.Game.currentSaveFileName);

            StubWorld.Chat("/tournament end");
            Assert.Contains("HQ: SERIES OVER: 2 run(s), $240 in total.", World.Chat());
            Assert.Contains("HQ: Tournament mode OFF (Cup). Mod commands are back.", World.Chat());
            Assert.False(TournamentInfo.Active);
            Assert.False(StubWorld.Game.lobbyJoinable);   // the game had started: the session stays closed
            Assert.False(Vow.overrideWeather);
            Assert.False(StubWorld.Round.overrideRandomSeed);
            Assert.False(TournamentApply.LeverLocked);

            // The cleanup messages come two seconds after the end.
            StubWorld.Wait(2);
            Assert.Contains("HQ: The cruiser is being removed (the tournament ended): Bob, get out of it and into the ship.", World.Chat());
            Assert.Contains("HQ: Take the items off Lamp (scrap on it) so the tournament's decorations can go back.", World.Chat());
            // The three suits are the ones the kit's suits flag added.
            Assert.Contains("HQ: The tournament's extra suits are back off the rack (3).", World.Chat());
            Assert.False(Unlockable("Green suit").hasBeenUnlockedByPlayer);
            // Television has nothing on it and is already removed.
            Assert.False(StubWorld.Round.SpawnedShipUnlockables.ContainsKey(IndexOf("Television")));
            // The Lamp stays while the bar is on it.
            Assert.True(StubWorld.Round.SpawnedShipUnlockables.ContainsKey(IndexOf("Lamp")));

            onLamp.NetworkObject.Despawn(true);
            // Once the bar is despawned, the next pass within twelve seconds removes the Lamp.
            StubWorld.Wait(12);
            Assert.False(StubWorld.Round.SpawnedShipUnlockables.ContainsKey(IndexOf("Lamp")));
            // Only the kit's cruiser is gone; the host's own is still the attached vehicle, on the
            // magnet, with its saved id unchanged.
            Assert.Same(own, Assert.Single(UnityEngine.Object.FindObjectsOfType<VehicleController>()));
            Assert.Same(own, StubWorld.Round.attachedVehicle);
            Assert.True(StubWorld.Round.isObjectAttachedToMagnet && StubWorld.Round.magnetOn);
            Assert.Equal(7, ES3.Load("AttachedVehicleID", StubWorld.Game.currentSaveFileName, -1));
            // The refusal from the run's lock is gone once the mode is off.
            Assert.Null(StubWorld.Join("Carl"));
        }

        // ---- the rules -------------------------------------------------------------------------

        [Fact]
        public void OnlyConnectedPlayersWithThePluginCountTowardTheAgreement()
        {
            Fresh();
            // The lobby is the host, Bob, Dan and Carl, which is the 4 in the counts below; Carl
            // has no plugin.
            Crew(new[] { "Bob", "Dan" }, "Carl");
            StubWorld.Chat("/tournament start");
            StubWorld.ChatAs("Carl", "/agree");
            // Carl's /agree is refused because he lacks SimpleHQ, so he adds nothing to the count.
            Assert.StartsWith("HQ: Carl needs SimpleHQ installed to play tournament mode", World.LastChat());
            StubWorld.ChatAs("Bob", "/agree");
            Assert.Equal("HQ: Bob agreed. (1/4 agreed, 1 without SimpleHQ)", World.LastChat());
            StubWorld.ChatAs("Bob", "/agree");
            Assert.Equal("HQ: Bob already agreed. (1/4 agreed, 1 without SimpleHQ)", World.LastChat());
            // After the host agrees, the count is 2 of 4.
            StubWorld.Chat("/agree");

            // With Bob gone, the host's agreement is left: 1 of 3.
            StubWorld.Leave("Bob");   // an agreement leaves with its player
            StubWorld.Chat("/tournament");
            Assert.Equal("HQ: Tournament mode proposed. (1/3 agreed, 1 without SimpleHQ) Type /agree to start.", World.LastChat());
            StubWorld.ChatAs("Dan", "/agree");
            // Dan makes 2 of 3; Carl still blocks the start.
            Assert.False(TournamentInfo.Active);
            StubWorld.Leave("Carl");  // the last one missing leaves: everyone still here has agreed
            // With Carl gone, the host and Dan are everyone left, so the mode starts without
            // another /agree.
            Assert.True(TournamentInfo.Active);
        }

        [Fact]
        public void ANewProposalOutlivesTheEarlierOnesTimer()
        {
            Fresh();
            Crew(new[] { "Bob" });
            StubWorld.Chat("/tournament start");
            // The second proposal comes 60 seconds after the first.
            StubWorld.Wait(60);
            StubWorld.Chat("/tournament start");
            StubWorld.Wait(70);
            // Still proposed 70 seconds after the second proposal.
            Assert.True(TournamentService.Proposed);
            Assert.False(Said("wasn't agreed"));
            StubWorld.Wait(60);
            // It lapses by 130 seconds after the second proposal. With the same timeout, the first
            // proposal's timer would have run out within the 130 seconds already waited, yet it
            // did not cancel the newer one.
            Assert.False(TournamentService.Proposed);
            Assert.Equal("HQ: Tournament mode wasn't agreed by everyone in time. The host can start it again.", World.LastChat());
        }

        [Theory]
        [InlineData("crew 1", "HQ: \"Cup\" is for 1 to 1 players; this lobby has 2. Tournament mode stays on")]
        [InlineData("crew 3+", "HQ: \"Cup\" needs at least 3 players; this lobby has 2.")]
        [InlineData("moon", "HQ: Kit code: day 1's moon isn't in this game.")]
        [InlineData("item", "HQ: Kit code: one of this kit's items isn't in this game.")]
        [InlineData("format", "HQ: Can't use \"Cup\": a 1 quota kit needs 3 day(s), this one has 1.")]
        [InlineData("shells", "HQ: Can't use \"Cup\": this kit's Shovel has shells, but it isn't a shotgun.")]
        public void AKitThisGameCantRunIsRefusedAndTheModeStaysOn(string what, string said)
        {
            Fresh();
            On("Bob");
            var kit = NewKit();
            // Each case breaks one requirement of an otherwise valid kit; the lobby here is the
            // host plus Bob.
            switch (what)
            {
                case "crew 1": kit.players = 1; break;
                case "crew 3+": kit.minPlayers = 3; break;
                case "moon": kit.days = new[] { Day("Atlantis") }; break;
                case "item": kit.items = new[] { It("Boombox") }; break;
                case "format": kit.format = "1q"; break;
                case "shells": kit.items = new[] { It("Shovel", 1, 2) }; break;
            }
            Load(kit);
            // The refusal must be the last chat line after the load.
            Assert.StartsWith(said, World.LastChat());
            Assert.True(TournamentInfo.Active);
            // No kit is taken; the ship stays locked at Gordion, waiting for a valid code.
            Assert.Null(TournamentService.ActiveKit);
            Assert.True(TournamentApply.LeverLocked);
            Assert.Contains("Gordion", StubWorld.Round.currentLevel.PlanetName);
        }

        [Fact]
        public void AQuotaKitSellsOnACompanyDayEveryThirdDayThenSetsTheKitsNextQuota()
        {
            Fresh();
            On("Bob");
            // Six days with quotas of $200 and $300; the first quota is set on the clock at load.
            Load(NewKit("2q", 6, 200, 300));
            Assert.Equal(200, StubWorld.Clock.profitQuota);
            // Three days of $100 bank $300, and the ship is then sent to the Company with the
            // banked bars back aboard.
            for (int d = 1; d <= 3; d++) PlayDay(100);
            Assert.Contains("HQ: Company day: sell to meet quota 1 ($200). Your banked scrap is back on the ship (3 item(s)).", World.Chat());
            Assert.Contains("Gordion", StubWorld.Round.currentLevel.PlanetName);
            Assert.Equal(3, StubWorld.Items().Count(g => g.itemProperties.itemName == "Gold bar"));

            // This is the Company day: selling the three bars meets quota 1, and day 4 is routed.
            PlayDay(0);
            Assert.Contains("HQ: Quota 1 met.", World.Chat());
            Assert.Contains("HQ: Day 4 of 6: routing to Vow (Rainy weather).", World.Chat());
            Assert.Equal(300, StubWorld.Clock.profitQuota);
            // The clock now holds the second quota with three days left.
            Assert.Equal(3, StubWorld.Clock.daysUntilDeadline);
            StubWorld.Chat("/tournament");
            Assert.Contains("2 quotas: day 4 of 6, quota 2 of 2. Run total $300.", World.LastChat());
        }

        [Fact]
        public void AHardcoreQuotaIsPaidFromTheBankedScrapAndAMissEndsTheRun()
        {
            Fresh();
            On("Bob");
            var kit = NewKit("2q", 6, 250, 400);
            kit.hardcore = true;
            Load(kit);
            // A hardcore quota counts banked scrap: $100 after day 1.
            PlayDay(100);
            Assert.Contains("HQ: Quota 1: $100 of $250 banked.", World.Chat());
            PlayDay(100);
            PlayDay(100);
            // Three days of $100 make $300 against $250, so $50 is over the quota.
            Assert.Contains("HQ: Quota 1 met: $300 of $250.", World.Chat());
            Assert.Equal(400, StubWorld.Clock.profitQuota);
            Assert.Equal(10, StubWorld.Terminal.groupCredits);   // a fifth of the $50 over
            // Days 4 to 6 bring $300 more, short of the $400 second quota.
            for (int d = 4; d <= 6; d++) PlayDay(100);
            Assert.Contains("HQ: TOURNAMENT OVER: \"Cup\" (2 quotas, hardcore). Quota 2 missed: $300 of $400 (hardcore).", World.Chat());
            Assert.True(Said("Quotas met: 1 of 2."));
        }

        [Fact]
        public void ACircuitRoutesEachDayWithItsOwnKit()
        {
            Fresh();
            On("Bob");
            var kit = NewKit("2c", 2);
            // Each circuit day carries its own items: one Shovel for Vow, two Flashlights for
            // Offense.
            kit.days = new[] { Day("Vow", "rainy", It("Shovel")), Day("Offense", "none", It("Flashlight", 2)) };
            kit.days[1].name = "Finale";
            Load(kit);
            Assert.Equal(new[] { "Shovel" }, Aboard());

            StubWorld.PullLever();
            StubWorld.Wait(2);
            StubWorld.Spawn("Gold bar", 100);
            StubWorld.Takeoff();
            // The lever is pulled right after takeoff, before the next day is ready, so the ship
            // stays in the ship phase.
            StubWorld.PullLever();   // the next day is still being set up
            Assert.True(StubWorld.Round.inShipPhase);
            Assert.Equal("HQ: Wait a moment: the next day's kit is still being put on the ship.", World.LastChat());
            Assert.Contains("HQ: Day 2 of 2: Finale. Routing to Offense (clear weather).", World.Chat());
            // Twelve seconds later day 2's items replace day 1's.
            StubWorld.Wait(12);
            Assert.Equal(new[] { "Flashlight", "Flashlight" }, Aboard());
            Assert.Contains("Offense", StubWorld.Round.currentLevel.PlanetName);

            PlayDay(80);
            Assert.Contains("HQ: TOURNAMENT OVER: \"Cup\" (2-day circuit). All 2 days played.", World.Chat());
            // Day 1 has no name, so "Day 1" is used as its name in the summary.
            Assert.Contains("HQ:   Day 1 Day 1 (Vow): $100 (1 scrap)", World.Chat());
            Assert.Contains("HQ:   Day 2 Finale (Offense): $80 (1 scrap)", World.Chat());
        }

        [Theory]
        [InlineData(false, "HQ: Day 1 of 2 (Day 1): the crew was wiped out. That day's scrap is lost; the run total stays $0.")]
        [InlineData(true, "HQ: Day 1 of 2 (Day 1): the crew was wiped out. That day's scrap is lost.")]
        public void AWipeVoidsTheDayAndEndsAHardcoreRun(bool hardcore, string said)
        {
            Fresh();
            On("Bob");
            var kit = NewKit("2c", 2);
            kit.hardcore = hardcore;
            // Two days are needed so that the non-hardcore wipe can be seen to go on to day 2.
            kit.days = new[] { Day("Vow", "rainy", It("Shovel")), Day("Vow", "rainy", It("Shovel")) };
            Load(kit);
            // The wipe happens after the bar is spawned, and the day's $100 is lost.
            PlayDay(100, () => StubWorld.Die("all"));
            Assert.Contains(said, World.Chat());
            Assert.Equal(hardcore, Said("TOURNAMENT OVER: \"Cup\" (2-day circuit, hardcore). The crew was wiped out (hardcore)."));
            // Only a non-hardcore run goes on to day 2.
            Assert.Equal(!hardcore, Said("Day 2 of 2"));
        }

        [Theory]
        [InlineData("death", "HQ: TOURNAMENT OVER: \"Cup\" (1 quota, no deaths). Bob died (this kit ends on any death).")]
        [InlineData("fired", "HQ: TOURNAMENT OVER: \"Cup\" (1 quota, no deaths). Quota 1 missed, the crew was fired.")]
        public void ADeathOnANoDeathsKitOrBeingFiredEndsTheRun(string how, string said)
        {
            Fresh();
            On("Bob");
            var kit = NewKit("1q", 3);
            kit.deathsEndRun = true;
            Load(kit);
            // Day 1 banks $100 before either way of ending.
            PlayDay(100);
            // The death comes on day 2, whose $50 is not counted, so the summary stays at $100
            // over 1 day.
            if (how == "death") PlayDay(50, () => StubWorld.Die("Bob"));
            else StubWorld.Fired();
            Assert.Contains(said, World.Chat());
            Assert.True(Said("Scrap brought back: $100 over 1 day(s)."));
        }

        [Fact]
        public void TheRouteLockPageOnlyAnswersRoutesDuringARun()
        {
            Fresh();
            // With the mode off, the game's normal route prompt answers.
            Assert.Contains("Route to 85 Rend?", StubWorld.Type("rend"));
            On("Bob");
            // Before a kit is loaded, the lock points at Gordion.
            Assert.Contains("Routing is locked to Gordion for this run.", StubWorld.Type("rend"));
            Load(NewKit());
            Assert.Contains("Routing is locked to Vow for this run.", StubWorld.Type("rend"));
            Assert.Contains("The ship is already routed to Vow,\nfree. No need to route.", StubWorld.Type("vow"));
            // Words that are not routes get the game's usual not-understood reply.
            Assert.Contains("is not understood", StubWorld.Type("xyzzy"));
            StubWorld.Chat("/tournament end");
            Assert.Contains("Route to 85 Rend?", StubWorld.Type("rend"));
        }

        [Fact]
        public void SavesLeaveTheRunsSuitsAndDecorationsOutAndPutThemBackEvenWhenTheSaveThrows()
        {
            Fresh();
            // The Record player is the crew's own and must survive in the save.
            StubWorld.Round.UnlockShipObject(IndexOf("Record player"));   // the crew's own
            On("Bob");
            var kit = NewKit();
            kit.suits = true;
            kit.decor = new[] { "Lamp" };
            Load(kit);
            string file = StubWorld.Game.currentSaveFileName;
            StubWorld.Save();
            // The saved unlock list holds only the crew's Record player, not the kit's suits or
            // Lamp.
            Assert.Equal(new[] { IndexOf("Record player") }, ES3.Load("UnlockedShipObjects", file, new int[0]));
            // After the save, the run's suits and decorations are unlocked in the game again.
            Assert.True(Unlockable("Green suit").hasBeenUnlockedByPlayer && Unlockable("Lamp").hasBeenUnlockedByPlayer);

            File.Delete(ES3.PathOf(file));
            // A directory at the save's path makes writing fail.
            Directory.CreateDirectory(ES3.PathOf(file));   // the save can't be written
            Assert.ThrowsAny<Exception>(() => StubWorld.Save());
            // Even when the save throws, the run's unlocks are put back.
            Assert.True(Unlockable("Green suit").hasBeenUnlockedByPlayer && Unlockable("Lamp").hasBeenUnlockedByPlayer);
        }

        [Fact]
        public void AFurnitureResetForgetsTheRunsDecorations()
        {
            Fresh();
            On("Bob");
            var kit = NewKit();
            kit.decor = new[] { "Lamp" };
            Load(kit);
            int lamp = IndexOf("Lamp");
            // The reset clears the kit's Lamp, so the run no longer owns one.
            StubWorld.Round.ResetShipFurniture();
            // A lamp bought after the reset belongs to the crew.
            StubWorld.Round.UnlockShipObject(lamp);   // the crew buys a lamp of its own
            StubWorld.Chat("/tournament end");
            StubWorld.Wait(3);
            Assert.True(StubWorld.Round.SpawnedShipUnlockables.ContainsKey(lamp));
            Assert.True(Unlockable("Lamp").hasBeenUnlockedByPlayer);
            // No decoration message is posted, and the crew's lamp stays after the end.
            Assert.False(Said("decorations are off the ship"));
        }
    }
}
