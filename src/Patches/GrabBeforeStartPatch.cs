using GameNetcodeStuff;
using HarmonyLib;
using SimpleHQ.Core;
using System;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Patches
{
    /// <summary>
    /// While tournament mode is active and the game has not started yet, the grab and the hover tip
    /// run as if it had: the started flag is set for the duration of each call and put back afterwards.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class GrabBeforeStartPatch
    {
        // Set gameHasStarted for the duration of the call on THIS client only; true when it was changed.
        private static bool Hide()
        {
            try
            {
                // Only this client's flag is changed; it is not synced, and only in tournament
                // mode.
                if (!TournamentNet.ActiveHere) return false;
                var gnm = GameNetworkManager.Instance;
                // The flag is never reset if the game had really started, since Hide then returns
                // false.
                if (gnm == null || gnm.gameHasStarted) return false;
                gnm.gameHasStarted = true;
                return true;
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GrabBeforeStartPatch.Hide] {ex}"); return false; }
        }

        private static void Restore(bool hidden)
        {
            // The finalizer runs even when the original method throws, so the flag always goes
            // back.
            if (!hidden || GameNetworkManager.Instance == null) return;
            GameNetworkManager.Instance.gameHasStarted = false;
        }

        [HarmonyPatch("BeginGrabObject")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void GrabPrefix(out bool __state) { __state = Hide(); }
        [HarmonyPatch("BeginGrabObject")]
        [HarmonyFinalizer]
        private static void GrabFinalizer(bool __state) { Restore(__state); }

        [HarmonyPatch("SetHoverTipAndCurrentInteractTrigger")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void TipPrefix(out bool __state) { __state = Hide(); }
        [HarmonyPatch("SetHoverTipAndCurrentInteractTrigger")]
        [HarmonyFinalizer]
        private static void TipFinalizer(bool __state) { Restore(__state); }
    }
}
