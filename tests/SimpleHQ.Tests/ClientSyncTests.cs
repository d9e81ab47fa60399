/*
 * Checks that clients follow the host's tournament state, banner, withdrawn item placement,
 * shotgun state and scrap value sync. The stub world switches one process between the host and
 * Bob's machine with StartSession, while StubNetwork.Outbox queues messages until Deliver hands
 * them to the side now active. Tests therefore act as one role, switch, deliver, then read the
 * other role's state, log lines (caught by Logged) or chat. Several cases cut bytes off a queued
 * message or replay an old one to show how each reader copes with older or shorter forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SimpleHQ.Core;
using SimpleHQ.Features;
using SimpleHQ.Patches;
using Unity.Netcode;
using Xunit;

namespace SimpleHQ.Tests
{
    /// <summary>Clients follow the host: tournament state, banner, item placement, guns, scrap values.
    /// Each message is written by the plugin in one role and read by it in the other.</summary>
    public class ClientSyncTests
    {
        // ---- helpers ---------------------------------------------------------------------------

        /// <summary>A kit on Vow in the rain: shotguns with one shell and a gold bar.</summary>
        private static string Code(bool quota = false, int shotguns = 1, bool cruiser = false) => KitCode.Encode(new Kit
        {
            name = "Cup", format = quota ? "1q" : "1o", cruiser = cruiser, quotas = quota ? new[] { 500 } : null,
            days = Enumerable.Range(0, quota ? 3 : 1).Select(_ => new KitDay { moon = "Vow", weather = "Rainy", seed = 42 }).ToArray(),
            items = new[] { new KitItem { item = "Shotgun", count = shotguns, shells = 1 }, new KitItem { item = "Gold bar", count = 1 } },
        });

        /// <summary>The host with Bob joined; Bob's machine started, its hellos not yet delivered.</summary>
        private static void Joined()
        {
            // Bob joins from the host side, then the session switches to Bob so his machine's
            // startup and hellos run and queue.
            World.New();
            Assert.Null(StubWorld.Join("Bob"));
            AsClient();
        }

        /// <summary>The host with Bob joined and his hellos delivered.</summary>
        private static void Lobby()
        {
            // Switching back to the host before delivering hands Bob's queued hellos to the host.
            Joined();
            AsHost();
            StubWorld.Deliver();
        }

        private static void AsClient() => StubWorld.StartSession(false, "Bob");
        private static void AsHost() => StubWorld.StartSession(true);

        private static void TournamentOn()
        {
            // The tournament starts only once both players agree; five seconds lets the vote
            // close.
            StubWorld.Chat("/tournament start");
            StubWorld.Chat("/agree");
            StubWorld.ChatAs("Bob", "/agree");
            StubWorld.Wait(5);
            Assert.True(TournamentInfo.Active);
        }

        private static void Load(string code)
        {
            StubWorld.Chat("/tournament load " + code);
            // Twenty seconds covers loading the kit and spawning its items.
            StubWorld.Wait(20);
        }

        /// <summary>
        /// Collects every log line written while the action runs; the finally unhooks the handler
        /// even if an assert inside fails, so it never keeps catching other tests' lines.
        /// </summary>
        private static List<string> Logged(Action act)
        {
            var lines = new List<string>();
            Action<string> keep = lines.Add;
            ManualLogSource.LineWritten += keep;
            try { act(); }
            finally { ManualLogSource.LineWritten -= keep; }
            return lines;
        }

        /// <summary>The batch the host's log says it sent ("batch #N").</summary>
        private static string Batch(List<string> hostLog) =>
            System.Text.RegularExpressions.Regex.Match(string.Join("\n", hostLog), @"batch #\d+(?=: told)").Value;

        /// <summary>
        /// Outbox filter by message name and direction; items stay queued until Deliver.
        /// </summary>
        private static List<StubMessage> Sent(string name, bool fromHost) =>
            StubNetwork.Outbox.Where(m => m.Name == name && m.FromHost == fromHost).ToList();

        private static List<ShotgunItem> Guns() => StubWorld.Items().OfType<ShotgunItem>().ToList();
        /// <summary>
        /// Index 2 of the round's levels is the moon the kit names.
        /// </summary>
        private static SelectableLevel Vow => StubWorld.Round.levels[2];

        // ---- one test per job ------------------------------------------------------------------

        [Fact]
        public void ClientTakesTheHostsModeLocksItsLeverAndGrabsBeforeStart()
        {
            Lobby();
            TournamentOn();
            AsClient();
            var shovel = StubWorld.Spawn("Shovel");
            // The hello count before delivery shows the client says hello again once it learns the
            // mode.
            int hellos = Sent(TournamentNet.HelloMsg, false).Count;
            Assert.False(TournamentNet.ActiveHere);

            StubWorld.Deliver();

            Assert.True(TournamentNet.ActiveHere);
            Assert.True(Sent(TournamentNet.HelloMsg, false).Count > hellos);
            // On the client the lever does not start the day: the ship stays in phase and no level
            // starts loading.
            StubWorld.PullLever();
            Assert.True(StubWorld.Round.inShipPhase);
            Assert.False(StubWorld.Round.beganLoadingNewLevel);
            Assert.Contains(StubWorld.Hud.Shown, s => s.Contains("waits at the Company until the host enters the tournament code"));
            StubWorld.Wait(0.1f);
            // The lock's hover tip is set a moment later, so 0.1 seconds pass first.
            Assert.Equal(TournamentLeverLockPatch.Tip, StubWorld.Lever.triggerScript.hoverTip);

            // Grabbing still works before the game starts.
            Assert.Equal("Grab Shovel: [E]", StubWorld.Grab(shovel));
            Assert.True(shovel.isHeld);
            Assert.False(StubWorld.Game.gameHasStarted);
        }

        [Fact]
        public void ClientFixesTheKitsWeatherAndGivesItBackWhenTheRunEnds()
        {
            Lobby();
            TournamentOn();
            Load(Code(cruiser: true));
            // The kit's cruiser starts on the magnet in orbit: attached, magnet on.
            Assert.NotNull(StubWorld.Round.attachedVehicle);
            // Both the magnet flag and the lever's bool must be on for the cruiser to stay
            // attached in orbit.
            Assert.True(StubWorld.Round.magnetOn);
            Assert.True(StubWorld.Round.magnetLever.boolValue);
            // The end goes out after the state, so one delivery gives the client the whole run.
            StubWorld.Chat("/tournament end");

            AsClient();
            Vow.overrideWeather = false;
            // A roll different from the kit's weather makes the fix and its undoing both visible.
            Vow.currentWeather = LevelWeatherType.Foggy;   // this machine's own roll
            var log = Logged(() => StubWorld.Deliver());

            // The log shows the weather was fixed during the run; afterwards the override is
            // cleared and this machine's own roll comes back.
            Assert.Contains(log, l => l.Contains("56 Vow weather fixed to Rainy"));
            Assert.False(TournamentNet.ActiveHere);
            Assert.False(Vow.overrideWeather);
            Assert.Equal(LevelWeatherType.Foggy, Vow.currentWeather);
        }

        [Fact]
        public void BannerShowsOnTheClientAndThePopupsTextsComeBack()
        {
            Lobby();
            TournamentOn();
            Load(Code());
            AsClient();
            var popup = StubWorld.Hud.reachedProfitQuotaAnimator;
            // Reads all text under the quota popup, inactive children included, so the texts can
            // be compared before, during and after.
            string Texts() => string.Join(" | ", popup.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text));
            string own = Texts();
            Assert.False(popup.GetBool("display"));

            StubWorld.Deliver();

            Assert.True(popup.GetBool("display"));
            // The popup shows the kit name and format in place of the game's own text.
            Assert.Equal("TOURNAMENT: CUP | 1 DAY | ONE-OFF", Texts());
            StubWorld.Wait(10);
            Assert.False(popup.GetBool("display"));
            // After ten seconds the popup hides and every original text is put back.
            Assert.Equal(own, Texts());
        }

        [Fact]
        public void WithdrawnItemsArePlacedAndAcknowledgedAndAJoinerGetsThem()
        {
            Lobby();
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Chat("/bank deposit all");
            var hostLog = Logged(() =>
            {
                StubWorld.Chat("/bank withdraw all");
                StubWorld.Wait(1);
                // A player joining right after the withdrawal must still be told where the items
                // rest.
                Assert.Null(StubWorld.Join("Carol"));
            });
            var gold = StubWorld.Items().Single(g => g.itemProperties.itemName == "Gold bar");
            string batch = Batch(hostLog);
            // The send line names the batch, how many clients and items, and each item's network
            // id.
            Assert.Contains(hostLog, l => l.Contains($"{batch}: told 1 client(s) where 1 item(s) rest: {gold.NetworkObjectId}"));
            // The joiner gets its own send, now to two clients.
            Assert.Contains(hostLog, l => l.Contains("(for a joiner): told 2 client(s)"));
            // The plugin's tagged value sync keeps the day's totals.
            Assert.Equal(150, gold.scrapValue);
            // A value sync without the tag would reset this day total; it stays 0.
            Assert.Equal(0, StubWorld.Rounds.totalScrapValueInLevel);

            AsClient();
            var clientLog = Logged(() => StubWorld.Deliver());
            StubWorld.Wait(1);
            Assert.Contains(clientLog, l => l.Contains(batch + ": placed 1 item(s) on the ship."));
            // Having placed the items, the client answers the host with an ack.
            Assert.NotEmpty(Sent(ItemPlaceNet.AckMsg, false));

            AsHost();
            hostLog = Logged(() => StubWorld.Deliver());
            Assert.Contains(hostLog, l => l.Contains("client 1 has " + batch + ": 1 placed."));
        }

        [Fact]
        public void ShotgunsStartSafeAndTheirStateReachesTheClientButNotAHeldGunsShells()
        {
            Lobby();
            TournamentOn();
            Load(Code(shotguns: 2));
            var guns = Guns();
            Assert.Equal(2, guns.Count);
            // The kit turns each gun's safety on after spawning.
            Assert.All(guns, g => Assert.True(g.safetyOn));   // the prefab has it off

            AsClient();
            // What this machine shows before the host tells it: the game never syncs these.
            foreach (var g in guns) { g.shellsLoaded = 0; g.safetyOn = false; }
            var held = guns[1];
            held.isHeld = true;
            held.playerHeldBy = StubWorld.LocalPlayer;
            StubWorld.Deliver();

            Assert.Equal(1, guns[0].shellsLoaded);
            Assert.True(guns[0].safetyOn);
            // The held gun's shells are not overwritten, but its safety still follows the host.
            Assert.Equal(0, held.shellsLoaded);
            Assert.True(held.safetyOn);
        }

        // ---- the rules the jobs rest on --------------------------------------------------------

        [Theory]
        [InlineData(0, true, true)]      // the whole message
        [InlineData(8, true, false)]     // no quota fields
        [InlineData(12, false, false)]   // the level, weather and lever fields cut short
        [InlineData(17, false, false)]   // only the flag and the kit name
        public void StateMessageWithoutItsTailKeepsTheClientsOwnValues(int cut, bool weatherFixed, bool quotaTaken)
        {
            // The state message is cut from its end: 8 bytes drop the quota fields, 12 also the
            // level, weather and lever fields, 17 leave only the flag and kit name. Missing fields
            // keep the client's own values while the mode is still taken.
            Lobby();
            TournamentOn();
            Load(Code(quota: true));
            Assert.Equal(500, StubWorld.Clock.profitQuota);
            AsClient();
            var state = Sent(TournamentNet.Prefix + "SimpleHQ", true).Last();
            // Only the last state message is kept and delivered, so older ones cannot supply the
            // cut fields.
            foreach (var m in Sent(TournamentNet.Prefix + "SimpleHQ", true).Where(m => m != state)) StubNetwork.Outbox.Remove(m);
            state.Bytes = state.Bytes.Take(state.Bytes.Length - cut).ToArray();
            Vow.overrideWeather = false;
            Vow.currentWeather = LevelWeatherType.Foggy;
            StubWorld.Clock.profitQuota = 130;

            StubWorld.Deliver();

            Assert.True(TournamentNet.ActiveHere);
            Assert.Equal(weatherFixed ? LevelWeatherType.Rainy : LevelWeatherType.Foggy, Vow.currentWeather);
            Assert.Equal(weatherFixed, Vow.overrideWeather);
            Assert.Equal(quotaTaken ? 500 : 130, StubWorld.Clock.profitQuota);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnOldHelloNeverLowersAClientsProtocol(bool fullHelloFirst)
        {
            Joined();
            // Bob's machine said hello twice (its start, then after the unlockables sync); the
            // later one, or both, are cut to the old form without the protocol byte.
            var hellos = Sent(TournamentNet.HelloMsg, false);
            Assert.True(hellos.Count >= 2);
            // Either only the later hello is emptied, or every one.
            foreach (var m in fullHelloFirst ? hellos.Skip(hellos.Count - 1) : hellos) m.Bytes = new byte[0];
            AsHost();
            StubWorld.Deliver();
            TournamentOn();

            Load(Code());

            // If one full hello got through, the host keeps the client's protocol and the gun
            // starts safe; if none did, it starts with the safety off and the chat warns.
            Assert.Equal(fullHelloFirst, Guns().Single().safetyOn);
            Assert.Equal(!fullHelloFirst, World.Chat().Any(l => l.Contains("Shotguns start with the safety OFF")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HostReadsTheAckInItsOldAndNewForms(bool oldForm)
        {
            Lobby();
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Chat("/bank deposit all");
            var hostLog = Logged(() =>
            {
                StubWorld.Chat("/bank withdraw all");
                StubWorld.Wait(1);
            });
            // An old ack has no batch id, so the host names it batch #-1.
            string expected = oldForm ? "from batch #-1 (old SimpleHQ: no ids)" : "from " + Batch(hostLog) + ": ";
            ulong id = StubWorld.Items().Single(g => g.itemProperties.itemName == "Gold bar").NetworkObjectId;
            // Depositing again removes the item before the client can place it, so the ack reports
            // it missing.
            StubWorld.Chat("/bank deposit all");   // gone before the client could set it down
            AsClient();
            StubWorld.Deliver();
            // 21 seconds let the client give up on the item and send its ack.
            StubWorld.Wait(21);
            var ack = Sent(ItemPlaceNet.AckMsg, false).Single();
            // The first 8 bytes hold the two counts older hosts read; the ids after them are
            // dropped.
            if (oldForm) ack.Bytes = ack.Bytes.Take(8).ToArray();   // the two counts older hosts read
            AsHost();

            var log = Logged(() => StubWorld.Deliver());

            Assert.Contains(log, l => l.Contains("client 1 is MISSING 1 item(s) " + expected));
            // Only the new form lists the missing id with its placed count; the old form warns in
            // chat instead.
            Assert.Equal(!oldForm, log.Any(l => l.Contains(": " + id + "; placed 0")));
            Assert.Equal(oldForm, World.Chat().Any(l => l.Contains("1 item(s) didn't reach a player")));
        }

        [Theory]
        [InlineData(2, true, true)]     // the plugin's own sync, tagged for its two items
        [InlineData(1, true, false)]    // the same values over fewer items
        [InlineData(3, true, false)]    // ... and over more
        [InlineData(2, false, false)]   // the game's own sync
        public void OnlyATaggedValueSyncKeepsTheDaysScrapTotals(int refs, bool tagged, bool kept)
        {
            World.New();
            var a = StubWorld.Spawn("Gold bar", 100);
            var b = StubWorld.Spawn("Brass bell", 50);
            // refs takes 1, 2 or 3 of [a, b, a], so the item count either matches the tag's 2 or
            // does not.
            var items = new[] { a, b, a }.Take(refs).Select(g => new NetworkObjectReference(g.NetworkObject)).ToArray();
            int[] values = { 120, 60 };
            var rounds = StubWorld.Rounds;
            rounds.totalScrapValueInLevel = 400;
            rounds.valueOfFoundScrapItems = 300;

            // Tagged marks the values with the item count 2; an untagged array is the game's own
            // sync.
            rounds.SyncScrapValuesClientRpc(items, tagged ? ScrapSyncPatch.Tagged(values, 2) : values);

            // The totals are kept only when the tag is present and its count equals the items
            // sent.
            Assert.Equal(kept, rounds.totalScrapValueInLevel == 400f);
            Assert.Equal(kept, rounds.valueOfFoundScrapItems == 300);
        }

        [Fact]
        public void AForcedGunResyncOverridesAnAppliedGunOnlyWhenForced()
        {
            Lobby();
            TournamentOn();
            Load(Code());
            // Bob's machine starts again: after the unlockables sync it asks for the gun state.
            AsClient();
            AsHost();
            StubWorld.Deliver();
            var state = Sent(GunStateNet.Msg, true);
            // Four gun-state messages: three after the spawn, then a forced one for Bob's restart.
            Assert.Equal(4, state.Count);   // three after the spawn, then the forced one for Bob
            var later = state.Skip(1).ToList();
            // All but the first are held back so each can be replayed alone.
            foreach (var m in later) StubNetwork.Outbox.Remove(m);
            AsClient();
            var gun = Guns().Single();
            StubWorld.Deliver();
            Assert.Equal(1, gun.shellsLoaded);
            // This machine's own state moves on (a shot, the safety off).
            gun.shellsLoaded = 0;
            gun.safetyOn = false;

            // A repeat from spawn time must not undo the client's own changes to a gun it has
            // already applied.
            StubNetwork.Outbox.Add(later[0]);   // a repeat after the spawn
            StubWorld.Deliver();
            Assert.Equal(0, gun.shellsLoaded);
            Assert.False(gun.safetyOn);

            // The forced resync overrides them, bringing back one shell and the safety.
            StubNetwork.Outbox.Add(later[2]);   // the forced resync
            StubWorld.Deliver();
            Assert.Equal(1, gun.shellsLoaded);
            Assert.True(gun.safetyOn);
        }
    }
}
