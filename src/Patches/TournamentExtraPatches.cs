/*
 * Hooks tournament state into the game's networking, terminal, lever and round flow. During an
 * active tournament the host refuses outside joins, routing pages are replaced with lock notices,
 * and the lever and StartGame are blocked while the code is awaited or the next day is still being
 * set up. Day end, landings and player deaths are passed to TournamentRun. StartGame has one
 * guarding prefix and two postfixes. Harmony runs postfixes even when a prefix skips the method,
 * so each postfix checks beganLoadingNewLevel to act only on a real landing.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleHQ.Core;
using SimpleHQ.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Patches
{
    /// <summary>
    /// While a tournament is active, joins from anyone but the host
    /// itself are refused.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
    internal static class TournamentApprovalPatch
    {
        /// <summary>
        /// Runs after the game's own approval and only turns approvals into refusals, so a request
        /// the game already refused stays refused.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Unity.Netcode.NetworkManager.ConnectionApprovalRequest request, Unity.Netcode.NetworkManager.ConnectionApprovalResponse response)
        {
            try
            {
                if (response == null || !response.Approved || !TournamentInfo.Active) return;
                ulong clientId = request.ClientNetworkId;
                // The local client's own request is let through, so the host can still connect to
                // its own game.
                if (clientId == NetworkManager.Singleton?.LocalClientId) return;
                response.Approved = false;
                response.Reason = "A tournament run is in progress.";
                Plugin.Logger.LogInfo("[Tournament] refused a join: run in progress.");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentApprovalPatch] {ex}"); }
        }
    }

    /// <summary>When a player leaves, the host's tournament is told the players changed.</summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Singleton_OnClientDisconnectCallback")]
    internal static class TournamentDisconnectPatch
    {
        /// <summary>
        /// The patched method is private and is named by string. Only the host tells the tournament
        /// that the players changed.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsHost) TournamentService.OnPlayersChanged();
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentDisconnectPatch] {ex}"); }
        }
    }

    /// <summary>Route typed from the ship says the route is locked, not "not enough credits".</summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    internal static class TournamentRouteLockPatch
    {
        private static TerminalNode _node;

        /// <summary>
        /// Runs after the game has chosen a node for the typed line, on the same method whose
        /// prefix handles the bank and tournament commands.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref TerminalNode __result)
        {
            try
            {
                int lockedLevelId = TournamentApply.LockedLevelId;
                if (__result == null || lockedLevelId < 0 || !TournamentNet.ActiveHere) return;
                // A node with buyRerouteToMoon set is a route confirmation for that level. With -2
                // the level is read from displayPlanetInfo. Any other node gives -1 and its page
                // is kept.
                int target = __result.buyRerouteToMoon >= 0 ? __result.buyRerouteToMoon
                    : (__result.buyRerouteToMoon == -2 ? __result.displayPlanetInfo : -1);
                if (target < 0) return;

                if (_node == null)
                {
                    _node = ScriptableObject.CreateInstance<TerminalNode>();
                    _node.clearPreviousText = true;
                    // The node and its 25-character limit are set once and reused.
                    _node.maxCharactersToType = 25;
                }
                var levels = StartOfRound.Instance?.levels;
                // If the locked id is outside the level list, the page says "the kit's moon"
                // instead of a name.
                string where = levels != null && lockedLevelId < levels.Length ? TournamentApply.ShortName(levels[lockedLevelId].PlanetName) : "the kit's moon";
                // Routing to the locked moon itself gets a different message: the ship is already
                // there.
                _node.displayText = target == lockedLevelId
                    ? "\n\n\nTOURNAMENT\n\nThe ship is already routed to " + where + ",\nfree. No need to route.\n\n"
                    : "\n\n\nTOURNAMENT\n\nRouting is locked to " + where + " for this run.\n\n";
                __result = _node;
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentRouteLockPatch] {ex}"); }
        }
    }

    /// <summary>
    /// The ship does not land until the host has entered a tournament code:
    /// the lever does nothing, and says what it's waiting for.
    /// </summary>
    [HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.LeverAnimation))]
    internal static class TournamentLeverLockPatch
    {
        internal const string Tip = "[ Waiting for the tournament code ]";

        /// <summary>
        /// Locked only while in ship phase, so the lever works as usual once landed.
        /// </summary>
        internal static bool Locked(StartMatchLever lever) =>
            TournamentApply.LeverLocked && TournamentNet.ActiveHere && lever?.playersManager != null && lever.playersManager.inShipPhase;

        [HarmonyPrefix]
        private static bool Prefix(StartMatchLever __instance)
        {
            try
            {
                // Returning false skips the lever animation, so the pull does nothing beyond
                // showing the tip.
                if (!Locked(__instance)) return true;
                HUDManager.Instance?.DisplayTip("Tournament", "The ship waits at the Company until the host enters the tournament code.", false, false, "LC_Tip1");
                return false;
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentLeverLockPatch] {ex}"); return true; }
        }
    }

    /// <summary>Hovering the locked lever says the same.</summary>
    [HarmonyPatch(typeof(StartMatchLever), "Update")]
    internal static class TournamentLeverTipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartMatchLever __instance)
        {
            // Update runs every frame, so the tip is set again each frame while the lever stays
            // locked.
            if (__instance.triggerScript != null && TournamentLeverLockPatch.Locked(__instance))
                __instance.triggerScript.hoverTip = TournamentLeverLockPatch.Tip;
        }
    }

    /// <summary>
    /// Stops the landing itself, however it was started, while the lever is
    /// locked or while the next circuit day is still being set up.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class TournamentStartGameGuardPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(StartOfRound __instance)
        {
            try
            {
                // Stops StartGame only with a tournament active, in ship phase, and while either
                // the lever is locked or a day is being set up. Otherwise the game runs as usual.
                if (!TournamentInfo.Active || (!TournamentApply.LeverLocked && !TournamentApply.SettingUpDay) || !__instance.inShipPhase) return true;
                // Cancels the start on the lever found in the scene, if there is one.
                UnityEngine.Object.FindObjectOfType<StartMatchLever>()?.CancelStartGameClientRpc();
                if (TournamentApply.SettingUpDay) ChatUtil.Send("Wait a moment: the next day's kit is still being put on the ship.", true);
                Plugin.Logger.LogInfo(TournamentApply.SettingUpDay ? "[Tournament] landing refused: circuit day still being set up." : "[Tournament] landing refused: waiting for the code.");
                return false;
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentStartGameGuardPatch] {ex}"); return true; }
        }
    }

    /// <summary>Tells the tournament run when a day is ending and when it has passed.</summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.PassTimeToNextDay))]
    internal static class TournamentDayEndPatch
    {
        /// <summary>
        /// The prefix reports before the game moves to the next day and the postfix after, so
        /// OnDayEnding always comes before OnDayPassed.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() => TournamentRun.OnDayEnding();

        [HarmonyPostfix]
        private static void Postfix() => TournamentRun.OnDayPassed();
    }

    /// <summary>Tells the tournament run when a landing has begun loading.</summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class TournamentTimerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            // When the guard prefix blocks StartGame, this postfix still runs, and the flag keeps
            // a refused landing from counting.
            if (!__instance.beganLoadingNewLevel) return;
            TournamentRun.OnLanding();
        }
    }

    /// <summary>Tells the tournament run when a player dies.</summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), nameof(GameNetcodeStuff.PlayerControllerB.KillPlayerClientRpc))]
    internal static class TournamentDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(int playerId)
        {
            try
            {
                var start = StartOfRound.Instance;
                // A player id outside the player list passes a null name.
                string name = start != null && playerId >= 0 && playerId < start.allPlayerScripts.Length ? start.allPlayerScripts[playerId]?.playerUsername : null;
                TournamentRun.OnPlayerDied(name);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentDeathPatch] {ex}"); }
        }
    }

    /// <summary>On the host, clears everyone's chat when a tournament landing begins, if configured.</summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class TournamentChatClearPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                // Only the host clears chat, and only for a tournament with ClearChatOnLaunch on
                // and a landing that really began loading.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return;
                if (!TournamentNet.ActiveHere || !ModConfig.ClearChatOnLaunch.Value) return;
                if (!__instance.beganLoadingNewLevel) return;
                ChatClear.Everyone();
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentChatClearPatch] {ex}"); }
        }
    }
}
