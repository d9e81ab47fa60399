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
                var sor = StartOfRound.Instance;
                if (sor == null || !TournamentNet.ActiveHere) return;
                // Only a cruiser already magneted while in orbit is attached; others are left as
                // they are.
                if (!sor.inShipPhase || !__instance.magnetedToShip) return;
                sor.isObjectAttachedToMagnet = true;
                sor.attachedVehicle = __instance;
                sor.magnetOn = true;
                if (sor.magnetLever != null)
                {
                    sor.magnetLever.initialBoolState = true;
                    sor.magnetLever.setInitialState = true;
                    // The lever is set through its initial-state path so it shows the on position.
                    sor.magnetLever.SetInitialState();
                }
                Plugin.Logger.LogInfo("[Tournament] kit cruiser on the magnet; magnet switched on.");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[MagnetStatePatch] {ex}"); }
        }
    }
}
