/*
 * Hooks the game's session, join, save, end-of-day, despawn and firing events to drive the bank,
 * the arena marker and tournament mode. When a round object starts, every machine resets and
 * registers the network helpers. Only the host then loads the bank for the current save and
 * publishes it, and it skips both in an arena save. Later hooks republish for joiners, commit the
 * bank after the game writes its values in orbit, and deposit scrap before the ship is set ready
 * to land. They also let the tournament run and the bank see despawns and firings.
 */
using GameNetcodeStuff;
using HarmonyLib;
using SimpleHQ.Core;
using SimpleHQ.Features;
using System;
using System.Collections;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Patches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class SessionStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Everything up to the host check runs on clients as well as the host, so each
                // machine has its handlers registered whichever role it holds.
                BankNet.Reset();
                BankNet.Register();
                // Arena first: in a PVP save the shared bank is neither loaded nor published.
                ArenaMarker.Refresh();
                Features.TournamentService.Reset();
                TournamentNet.Register();
                ItemPlaceNet.Register();
                GunStateNet.Register();
                Features.DecorService.Register();
                ChatClear.Register();
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsHost)
                {
                    if (ArenaMarker.Active)
                    {
                        Plugin.Logger.LogInfo("[Arena] PVP save: the shared bank stays out of this lobby.");
                    }
                    else
                    {
                        // Publish follows the load so the totals sent out are the ones for this
                        // save. A rolled-back save takes precedence, so at most one of the two
                        // notices is posted.
                        BankStore.LoadForCurrentSave();
                        BankNet.Publish();
                        if (BankStore.RolledBack)
                            CoroutineRunner.Instance.StartCoroutine(AnnounceRollback());
                        else if (BankStore.HealedCount > 0)
                            CoroutineRunner.Instance.StartCoroutine(AnnounceHealed(
                                BankStore.HealedCount,
                                BankStore.HealedValue));
                    }
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[SessionStartPatch] {ex}"); }
        }

        /// <summary>
        /// The count and value are captured when the session starts, but the bank's item count and
        /// total are read only after the four-second wait. The message is broadcast so every player
        /// sees it.
        /// </summary>
        private static IEnumerator AnnounceHealed(int n, int value)
        {
            yield return new WaitForSeconds(4f);
            ChatUtil.Send($"{n} item(s) (${value}) from the last end-of-day deposit were still on the ship in this save " +
                          "(an old SimpleHQ bug). They stay on the ship and are out of the bank, so nothing counts twice. " +
                          $"Bank: {BankStore.Items.Count} item(s), ${BankStore.Total}.", broadcast: true);
        }

        private static IEnumerator AnnounceRollback()
        {
            yield return new WaitForSeconds(4f);
            ChatUtil.Send("This save was rolled back since the bank was written, so the bank is NOT loaded (it would have duplicated the scrap). The old bank file is kept in LocalLow/ZeekerssRBLX/Lethal Company/SimpleHQ.", broadcast: true);
        }
    }

    /// <summary>
    /// Runs after the game's connect handling. It republishes the bank totals, resends pending
    /// placements and tells tournament mode the player set changed, in that order.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
    internal static class PlayerJoinedPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // A player joining mid-session needs the bank totals.
                BankNet.Publish();
                // Re-send pending item placements so the new player sees them too.
                ItemPlaceNet.Resend();
                Features.TournamentService.OnPlayersChanged();
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[PlayerJoinedPatch] {ex}"); }
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
    internal static class SaveCommitPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameNetworkManager __instance)
        {
            try
            {
                var r = StartOfRound.Instance;
                // Commits only on the hosting machine, outside challenge files, while the ship is
                // in orbit, and never in an arena save. As a postfix, it follows the game's own
                // write of its saved values.
                if (!__instance.isHostingGame || r == null || r.isChallengeFile || !r.inShipPhase) return;
                if (ArenaMarker.Active) return;
                BankStore.Commit();
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[SaveCommitPatch] {ex}"); }
        }
    }

    /// <summary>End of day: deposit scrap, then the game saves. Begin the kit when the ship is in orbit.</summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
    internal static class AutoDepositPatch
    {
        /// <summary>
        /// A prefix, so the end-of-day deposit happens before the game's own SetShipReadyToLand
        /// body runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            BankService.AutoDepositEndOfDay();
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            // A postfix, so the tournament run reacts only after the game has finished putting the
            // ship in orbit.
            TournamentRun.OnShipInOrbit();
        }
    }

    /// <summary>
    /// Before the end-of-round despawn, let the tournament run and the bank note which items are about to go.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
    internal static class WipePatch
    {
        /// <summary>
        /// Runs before the despawn, while the items still exist. The tournament run notes the wipe
        /// before the bank is told, and both receive the same flag.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(bool despawnAllItems)
        {
            Features.TournamentRun.NoteWipe();
            Features.TournamentRun.BeforeMassDespawn(despawnAllItems);
            BankService.OnPropsDespawning(despawnAllItems);
        }
    }

    /// <summary>When the saved game values are reset (crew fired), the tournament run and the bank react too.</summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    internal static class FiredPatch
    {
        /// <summary>
        /// A postfix, so the tournament run and then the bank react only after the game has reset
        /// its saved values.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            Features.TournamentRun.OnFired();
            BankService.OnFired();
        }
    }
}
