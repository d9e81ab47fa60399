/*
 * Runs tournament mode as host-side state that moves from off, to proposed, to on and waiting for
 * a code, to on with a loaded kit. Start opens a proposal and starts a timer tagged with the
 * current proposal id. Each Agree adds a client id to the agreed set and calls TryActivate, which
 * OnPlayersChanged also calls. When every connected player has agreed, TryActivate turns the mode
 * on, locks the lobby and stages. Load then decodes a code into the active kit, and End reverts
 * everything and reopens the lobby. The proposed flag, the agreed set, the proposal id and
 * TournamentInfo are shared by all of these paths.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Features
{
    // Tournament mode, host-controlled. /tournament turns it on, telling everyone to /agree. Once
    // the whole lobby has agreed and is in orbit, the lobby locks and the ship heads to the Company
    // building to wait. Then the host enters a tournament code at the terminal / /tournament load,
    // which applies the kit (tournament tool set, item loadout, moon). An orbiting lobby that loads a
    // new tournament code switches to that kit.
    internal static class TournamentService
    {
        /// <summary>
        /// The announcement converts this to whole minutes with integer division: 120 / 60 gives
        /// "within 2 minutes", but a value such as 90 would announce 1 minute.
        /// </summary>
        private const float AgreeWindowSeconds = 120f;

        /// <summary>
        /// Set by Start and cleared by TryActivate, by ExpireProposal and by Reset; Start refuses
        /// while the mode is active.
        /// </summary>
        private static bool _proposed;
        /// <summary>
        /// Null while the mode is off and while it is on but still waiting for a code; only a Load
        /// that passes every check assigns it.
        /// </summary>
        private static Core.Kit _active;
        private static int _proposalId; // invalidates a proposal's expiry timer once it activates, cancels or times out

        internal static Core.Kit ActiveKit { get { return _active; } }

        /// <summary>
        /// Bumping the proposal id here makes any pending ExpireProposal coroutine see a mismatch
        /// and exit without posting its timeout message.
        /// </summary>
        internal static void Reset()
        {
            _proposed = false;
            _active = null;
            _agreed.Clear();
            _proposalId++;
            TournamentInfo.Active = false;
            TournamentInfo.KitName = null;
            TournamentApply.Reset();       // puts anything staged or applied back
            TournamentRun.ResetAll();      // drop this lobby's circuit progress
        }

        internal static void Status()
        {
            if (TournamentInfo.Active)
            {
                // Active with no kit means everyone agreed but no code has been entered yet.
                ChatUtil.Send(_active != null ? "Tournament mode ON: \"" + _active.name + "\". " + TournamentRun.StatusLine() : "Tournament mode ON, waiting at the Company for the code. Lobby locked, mod commands off.");
            }
            else if (_proposed)
            {
                ChatUtil.Send("Tournament mode proposed. " + AgreedLine() + " Type /agree to start.");
            }
            else
            {
                ChatUtil.Send("Tournament mode is off. The host starts it with /tournament start (or tournament at the terminal), then enters the organisers' kit code.");
            }
        }

        /// <summary>
        /// Checks the same states in the same order as Status, but returns multi-line text for the
        /// terminal instead of posting to chat.
        /// </summary>
        internal static string TerminalStatus()
        {
            if (TournamentInfo.Active && _active != null) return "ACTIVE: " + _active.name + "\n" + TournamentRun.StatusLine() + "\nLobby locked, mod commands off.\nAnother code in orbit restarts with that kit.";
            if (TournamentInfo.Active) return "ON: waiting at the Company.\nLobby locked, mod commands off.";
            if (_proposed) return "Proposed. " + AgreedLine() + "\nPlayers type /agree in chat.";
            return "Tournament mode is off.";
        }

        internal static bool Proposed { get { return _proposed; } }

        /// <summary>
        /// Calling Start again while a proposal is open restarts it: the agreed set is emptied and
        /// a new id abandons the earlier timer.
        /// </summary>
        internal static void Start()
        {
            try
            {
                if (TournamentInfo.Active)
                {
                    ChatUtil.Send("Tournament mode is already on. Enter the code at the terminal (tournament) or /tournament load <code>.");
                    return;
                }
                if (!InOrbit())
                {
                    ChatUtil.Send("Start tournament mode while the ship is in orbit.");
                    return;
                }
                _proposed = true;
                _agreed.Clear();
                // For example, the id goes from 4 to 5 and the coroutine holds 5; a later Start,
                // TryActivate or Reset moves it on, so that coroutine's check fails.
                int id = ++_proposalId;
                Plugin.Logger.LogInfo("[Tournament] mode proposed.");
                ChatUtil.Send("Tournament mode proposed. Everyone type /agree within " + ((int)(AgreeWindowSeconds / 60f)) + " minutes. Every player needs SimpleHQ.", broadcast: true);
                ChatUtil.Send("Then the lobby locks, mod commands switch off, and the ship waits at the Company for the tournament code. The code clears everything off the ship: use a spare save.", broadcast: true);
                Core.CoroutineRunner.Instance.StartCoroutine(ExpireProposal(id));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[TournamentService.Start] " + e);
            }
        }

        // True when the pasted text is a tournament code that decodes into a kit. The terminal hook
        // uses this to tell a code from a moon name.
        internal static bool CanDecode(string code)
        {
            // The refusal reason is discarded; only whether a kit came back matters here.
            return Core.KitCode.Decode(code, TournamentApply.MoonNameByKey, TournamentApply.ItemNameByKey, Core.DecorCatalog.NameByKey, out _) != null;
        }

        /// <summary>
        /// The checks run in order: mode on, code present, in orbit, decodes, crew size fits, then
        /// TournamentApply.Problem. Any refusal returns before _active changes, so a kit already
        /// loaded stays in place.
        /// </summary>
        internal static void Load(string code)
        {
            try
            {
                if (!TournamentInfo.Active)
                {
                    ChatUtil.Send(_proposed ? "Everyone has to /agree first. Then enter the code." : "Start tournament mode first: tournament at the terminal, or /tournament start.");
                    return;
                }
                if (string.IsNullOrWhiteSpace(code))
                {
                    ChatUtil.Send("Usage: /tournament load <code>");
                    return;
                }
                if (!InOrbit())
                {
                    ChatUtil.Send("Enter the tournament code while the ship is in orbit.");
                    return;
                }

                string why;
                Core.Kit kit = Core.KitCode.Decode(code, TournamentApply.MoonNameByKey, TournamentApply.ItemNameByKey, Core.DecorCatalog.NameByKey, out why);
                if (kit == null)
                {
                    ChatUtil.Send("Kit code: " + why);
                    Plugin.Logger.LogInfo("[Tournament] code refused: " + why);
                    return;
                }
                // The crew is counted from the same ClientPlayerList keys that agreement uses.
                int players = ConnectedClientIds().Count;
                string mismatch = kit.CrewProblem(players);
                if (mismatch != null)
                {
                    ChatUtil.Send("\"" + kit.name + "\" " + mismatch + "; this lobby has " + players + ". " +
                                  "Tournament mode stays on; get the right crew and enter the code again.", broadcast: true);
                    Plugin.Logger.LogInfo("[Tournament] load refused: kit " + mismatch + ", lobby has " + players + ".");
                    return;
                }
                string problem = TournamentApply.Problem(kit);
                if (problem != null)
                {
                    ChatUtil.Send("Can't use \"" + kit.name + "\": " + problem);
                    Plugin.Logger.LogWarning("[Tournament] load refused: " + problem);
                    return;
                }
                // The kit, its name and the run are all set before TournamentNet.Publish and the
                // announcements.
                _active = kit;
                TournamentInfo.KitName = kit.name;
                TournamentRun.Begin(kit);
                Core.TournamentNet.Publish();
                // The banner subtitle depends on the kit: a one-off shows "1 DAY", a circuit with
                // 3 days needed shows "3 DAYS", and any other kit shows its first quota as a
                // dollar amount.
                TournamentBanner.Show("TOURNAMENT: " + kit.name.ToUpperInvariant(),
                    kit.OneOff ? "1 DAY" : kit.Circuit ? kit.DaysNeeded + " DAYS" : "$" + TournamentApply.FirstQuota(kit),
                    kit.FormatName.ToUpperInvariant());
                ChatUtil.Send("Tournament kit loaded: " + Describe(kit) + ".", broadcast: true);
                if (kit.Circuit)
                {
                    ChatUtil.Send("A circuit: " + kit.DaysNeeded + " one-off days back to back, each with its own kit. Every day's scrap " +
                                  "is banked onto the run total; the day's gear goes when it ends. " +
                                  (kit.hardcore ? "Hardcore: a wipe ends the run." : "A wipe only loses that day."), broadcast: true);
                    // A circuit announces day 1 by its own day name, and CircuitKitLine(0) gives
                    // that day's kit.
                    ChatUtil.Send("Day 1 of " + kit.DaysNeeded + ": " + kit.DayName(0) + ". Routing to " + kit.days[0].moon + ". " +
                                  "Pull the lever when you're ready to land. Good luck.", broadcast: true);
                    ChatUtil.Send(TournamentRun.CircuitKitLine(0), broadcast: true);
                }
                else
                {
                    ChatUtil.Send("Day 1 of " + kit.DaysNeeded + ": routing to " + kit.days[0].moon + ". Pull the lever when you're ready to land. Good luck.", broadcast: true);
                }
                // A null quotas array becomes an empty one, so the log shows "quotas=" with
                // nothing after it instead of throwing.
                Plugin.Logger.LogInfo("[Tournament] kit '" + kit.name + "' from code: format=" + kit.format + " hardcore=" + kit.hardcore + " " +
                    "players=" + kit.players + " days=" + string.Join(" | ", kit.days.Select(d => d.moon + "/" + d.seed + "/" + d.weather).ToArray()) + " " +
                    "quotas=" + string.Join(",", kit.quotas ?? new int[0]) + " credits=" + kit.credits + " " +
                    "cruiser=" + kit.cruiser + " items=" + (kit.items != null ? kit.items.Length : 0) +
                    (kit.Circuit ? " circuit=" + string.Join(" | ", kit.days.Select((d, i) =>
                        kit.DayName(i) + ": " + kit.ItemsFor(i).Length + " item kind(s), cruiser=" + d.cruiser + ", $" + d.credits).ToArray()) : "") + ".");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[TournamentService.Load] " + e);
            }
        }

        // One player agreeing. Everyone must have SimpleHQ (Core.TournamentNet), and when the whole
        // lobby agrees and is in orbit, the lobby locks. The requester is the client who typed
        // /agree; with none given, the host is the one agreeing.
        internal static void Agree(string who, PlayerControllerB requester)
        {
            if (!_proposed)
            {
                ChatUtil.Send(TournamentInfo.Active ? "Tournament mode is already on." : "Nothing to agree to right now.");
                return;
            }
            // With no requester, the local client id is used, which on the host is the host
            // itself.
            ulong clientId = requester != null ? requester.actualClientId : NetworkManager.Singleton.LocalClientId;
            // This check comes before the add, so a player without the mod is never counted as
            // agreed.
            if (!Core.TournamentNet.HasSimpleHQ(clientId))
            {
                ChatUtil.Send((who ?? "Host") + " needs SimpleHQ installed to play tournament mode (it sets the kit's weather on every player). Install it and rejoin.", broadcast: true);
                return;
            }
            // HashSet.Add returns false for an id already present, so a repeated /agree only
            // reports the tally without broadcasting it.
            if (!_agreed.Add(clientId))
            {
                ChatUtil.Send((who ?? "Host") + " already agreed. " + AgreedLine());
                return;
            }
            ChatUtil.Send((who ?? "Host") + " agreed. " + AgreedLine(), broadcast: true);
            TryActivate();
        }

        /// <summary>
        /// End works from either the proposed state or the active state.
        /// </summary>
        internal static void End()
        {
            if (!TournamentInfo.Active && !_proposed)
            {
                ChatUtil.Send("Tournament mode is already off.");
                return;
            }
            // The kit name is captured here because Reset nulls _active.
            string was = _active != null ? _active.name : null;
            TournamentRun.PostSeries();          // the series summary
            TournamentApply.Revert();            // drop the kit's seed, weather and locks
            Features.SuitService.Revert("the tournament ended");
            Features.DecorService.Revert("the tournament ended");
            Reset();
            // After Reset: its orbit wait runs at once and only removes once the mode is off.
            Features.CruiserService.OnTournamentEnd();
            Core.TournamentNet.Publish();
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // The lobby is made joinable again only if the game hasn't started.
            if (gnm != null && !gnm.gameHasStarted) gnm.SetLobbyJoinable(true);
            ChatUtil.Send("Tournament mode OFF" + (was != null ? " (" + was + ")" : "") + ". Mod commands are back.", broadcast: true);
            Plugin.Logger.LogInfo("[Tournament] ended.");
        }

        // A player joined or left: keep the agreed set to people actually connected, and see if the
        // required agreement is complete.
        internal static void OnPlayersChanged()
        {
            // Publish runs on every player change, whether or not a proposal is open.
            if (_proposed) TryActivate();
            Core.TournamentNet.Publish();
        }

        /// <summary>
        /// Agreed ids of players who left are dropped first, then every connected id must be in the
        /// set. For example, with a, b and c connected and {a, b} agreed it returns; if c then
        /// leaves, {a, b} covers everyone and the mode activates. An empty player list never
        /// activates.
        /// </summary>
        private static void TryActivate()
        {
            if (!_proposed) return;
            List<ulong> needed = ConnectedClientIds();
            _agreed.RemoveWhere(id => !needed.Contains(id));
            if (needed.Count == 0 || needed.Any(id => !_agreed.Contains(id))) return;

            // The proposal is used up before the orbit check, so full agreement reached outside
            // orbit cancels it and the host has to Start again.
            _proposed = false;
            _agreed.Clear();
            _proposalId++;
            if (!InOrbit())
            {
                ChatUtil.Send("Everyone agreed, but the ship has left orbit. The host starts it again in orbit.", broadcast: true);
                return;
            }
            // No kit loaded yet. Tournament mode is on: lock the lobby, head to the Company to
            // wait for the code.
            _active = null;
            TournamentInfo.Active = true;
            TournamentInfo.KitName = null;
            GameNetworkManager.Instance?.SetLobbyJoinable(false);
            // A staging exception is logged, but the mode stays on and the rest of activation
            // still runs.
            try { TournamentApply.Stage(); }
            catch (Exception e) { Plugin.Logger.LogError("[Tournament] staging failed: " + e); }
            Core.TournamentNet.Publish();
            ChatUtil.Send("Tournament mode ON. Lobby locked, mod commands off. Heading to the Company to wait for the tournament code.", broadcast: true);
            Plugin.Logger.LogInfo("[Tournament] ACTIVE, staging at the Company.");
        }

        private static System.Collections.IEnumerator ExpireProposal(int id)
        {
            // WaitForSecondsRealtime counts unscaled time, so a changed timeScale doesn't stretch
            // or shrink the agreement window.
            yield return new WaitForSecondsRealtime(AgreeWindowSeconds);
            if (id != _proposalId || !_proposed) yield break; // already activated, cancelled, or superseded
            _proposed = false;
            _agreed.Clear();
            ChatUtil.Send("Tournament mode wasn't agreed by everyone in time. The host can start it again.", broadcast: true);
        }

        /// <summary>
        /// Returns an empty list when StartOfRound or its player list is missing, which leaves
        /// TryActivate unable to activate.
        /// </summary>
        private static List<ulong> ConnectedClientIds()
        {
            var ids = new List<ulong>();
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.ClientPlayerList != null) ids.AddRange(sor.ClientPlayerList.Keys);
            return ids;
        }

        /// <summary>
        /// Produces text such as "(2/4 agreed, 1 without SimpleHQ)"; the second part appears only
        /// when at least one connected player lacks the mod.
        /// </summary>
        private static string AgreedLine()
        {
            List<ulong> needed = ConnectedClientIds();
            int unmodded = needed.Count(id => !Core.TournamentNet.HasSimpleHQ(id));
            return "(" + _agreed.Count + "/" + needed.Count + " agreed" + (unmodded > 0 ? ", " + unmodded + " without SimpleHQ" : "") + ")";
        }

        /// <summary>
        /// Holds the client ids that have agreed to the open proposal; it is emptied whenever a
        /// proposal starts, activates, expires or is reset.
        /// </summary>
        private static readonly HashSet<ulong> _agreed = new HashSet<ulong>();

        private static string Describe(Core.Kit k)
        {
            // A circuit is summarised by its day names and the number of days whose CruiserFor is
            // true, instead of by a single day's credits and tools.
            if (k.Circuit)
            {
                int cruiserDays = 0;
                for (int d = 0; d < k.DaysNeeded; d++) if (k.CruiserFor(d)) cruiserDays++;
                return "\"" + k.name + "\" · " + k.FormatName + " · " + string.Join(", ", Enumerable.Range(0, k.DaysNeeded).Select(k.DayName).ToArray()) +
                       " · cruiser on " + cruiserDays + " day(s)" + (k.suits ? " · all suits" : "") +
                       (k.HasDecor ? (k.decorAll ? " · all decorations" : " · " + k.decor.Length + " decoration(s)") : "");
            }
            // Sums the item counts, so entries with counts 2 and 3 report "5 tool(s)"; a kit
            // without items reports 0.
            int count = k.items?.Sum(i => i.count) ?? 0;
            // Shows "?" when the kit has no days.
            string moon = k.days != null && k.days.Length > 0 ? k.days[0].moon : "?";
            return "\"" + k.name + "\" · " + k.FormatName + " · day 1 " + moon + " · " +
                   k.credits + " credits · " + count + " tool(s) · cruiser " + (k.cruiser ? "yes" : "no") +
                   (k.suits ? " · all suits" : "") +
                   (k.HasDecor ? (k.decorAll ? " · all decorations" : " · " + k.decor.Length + " decoration(s)") : "");
        }

        /// <summary>
        /// Uses the same test as BankGate.CanMoveScrap's orbit case: in the ship phase and not
        /// already loading a level.
        /// </summary>
        private static bool InOrbit()
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && sor.inShipPhase && !sor.beganLoadingNewLevel;
        }
    }
}
