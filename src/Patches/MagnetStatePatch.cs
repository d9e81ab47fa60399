using HarmonyLib;
using SimpleHQ.Core;
using System;

namespace SimpleHQ.Patches
{
    /// <summary>
    /// In tournament mode, a cruiser that starts on the magnet while the ship is in orbit is attached
    /// to the ship and the magnet lever is switched on.
    /// </summary>
    [HarmonyPatch(typeof(VehicleController), "Start")]
    internal static class MagnetStatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(VehicleController __instance)
        {
            try
            {
                var sp = StartOfRound.Instance;
                if (sp == null || !TournamentNet.ActiveHere) return;
                // Only a cruiser already magneted while in orbit is attached; others are left as
                // they are.
                if (!sp.inShipPhase || !__instance.magnetedToShip) return;
                sp.isObjectAttachedToMagnet = true;
                sp.attachedVehicle = __instance;
                sp.magnetOn = true;
                if (sp.magnetLever != null)
                {
                    sp.magnetLever.initialBoolState = true;
                    sp.magnetLever.setInitialState = true;
                    // The lever is set through its initial-state path so it shows the on position.
                    sp.magnetLever.SetInitialState();
                }
                Plugin.Logger.LogInfo("[Tournament] kit cruiser on the magnet; magnet switched on.");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[MagnetStatePatch] {ex}"); }
        }
    }
}
