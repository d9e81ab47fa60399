using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleHQ.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Features
{
    /// <summary>
    /// Host-only: puts every unowned suit of the catalogue on the rack for the length
    /// of a tournament through StartOfRound.UnlockShipObject(). When the tournament
    /// ends (or the new kit no longer wants them) the extras are taken back once the
    /// ship is in orbit: players wearing one go back to the suit they wore before,
    /// the spawned suits are despawned and the rack is resynced. Saves written in the
    /// meantime leave the extra suits and the added luck furniture out.
    /// </summary>
    internal static class SuitService
    {
        // Indices UnlockShipObject spawned for the current run; never owned suits.
        private static readonly List<int> _added = new List<int>();
        // Indices the grant added to furniturePlacedAtQuotaStart (the luck list) during the current run.
        private static readonly List<int> _luckAdded = new List<int>();
        // Suit each player wore before the grant, used to dress them back on revert.
        private static readonly Dictionary<ulong, int> _before = new Dictionary<ulong, int>();
        // Run generation: bumped on every grant, revert and session reset, so a
        // pending revert coroutine from an earlier run aborts.
        private static int _gen;
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        internal static bool Granted => _added.Count > 0;
        internal static IReadOnlyList<int> Added => _added;

        internal static void Apply(bool want)
        {
            if (!IsHost) return;
            if (want) Grant();
            else if (Granted) Revert("the new kit doesn't include them");
        }

        private static void Grant()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.unlockablesList?.unlockables == null) return;

            // Bumped even when already granted, so a revert queued before this call aborts and the
            // suits stay.
            _gen++;
            if (Granted) return; // already on the rack

            try
            {
                // Record who wears what before we spawn anything, so Revert() can
                // dress players back in their own suit.
                _before.Clear();
                // Stored before any spawn; a player joining later has no entry and goes to suit 0
                // on revert.
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                    if (p != null) _before[p.playerClientId] = p.currentSuitID;

                // What's already placed, to know which items are newly part of this run.
                List<int> lucky = TimeOfDay.Instance?.furniturePlacedAtQuotaStart != null
                    ? new List<int>(TimeOfDay.Instance.furniturePlacedAtQuotaStart) : null;

                // Suits already spawned somewhere — don't double-spawn.
                HashSet<int> already = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<UnlockableSuit>()
                                                              .Select(s => s.syncedSuitID.Value));

                List<UnlockableItem> items = sor.unlockablesList.unlockables;
                for (int i = 0; i < items.Count; i++)
                {
                    UnlockableItem it = items[i];
                    // Checked before the owned tests so the material check only ever sees suits.
                    if (it == null || it.unlockableType != 0) continue; // 0 = suit
                    // Skip anything already owned or spawned.
                    if (it.alreadyUnlocked || it.hasBeenUnlockedByPlayer
                        || sor.SpawnedShipUnlockables.ContainsKey(i) || already.Contains(i)) continue;
                    // Suits without a material can't be worn; leave them out.
                    if (it.suitMaterial == null) continue;

                    sor.UnlockShipObject(i);

                    // Track only what actually spawned.
                    if (sor.SpawnedShipUnlockables.ContainsKey(i)) _added.Add(i);
                    else it.hasBeenUnlockedByPlayer = false; // nothing spawned; nothing to revert
                }

                _luckAdded.Clear();
                if (lucky != null)
                    _luckAdded.AddRange(TimeOfDay.Instance.furniturePlacedAtQuotaStart.Where(x => !lucky.Contains(x)));
                Plugin.Logger.LogInfo($"[SuitService] added {_added.Count} suit(s) for the run: " +
                                      string.Join(", ", _added.Select(i => items[i].unlockableName)));
                if (_added.Count > 0)
                    ChatUtil.Send($"Every suit is on the rack for this tournament ({_added.Count} added; they go back when it ends).", true);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[SuitService.Grant] {e}"); }
        }

        internal static void Revert(string why)
        {
            if (!IsHost || !Granted) return;
            // The generation is bumped here, before the coroutine starts, so an earlier pending
            // revert aborts and only this one proceeds.
            CoroutineRunner.Instance.StartCoroutine(RevertInOrbit(++_gen, why));
        }

        // Waits until the ship sits in orbit, then takes the extra suits back.
        private static IEnumerator RevertInOrbit(int gen, string why)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Loops while the ship is landed or routing to a new moon; taking suits back mid-round
            // would pull them from under players, so it waits in real-time seconds that ignore
            // timescale.
            while (sor != null && (!sor.inShipPhase || sor.travellingToNewLevel))
            {
                yield return new WaitForSecondsRealtime(1f);
                // A grant, another revert or a session reset since this coroutine started bumps
                // _gen; stop without touching the new run's state.
                if (gen != _gen) yield break;
            }
            if (gen != _gen || sor == null) yield break;

            bool someoneWore = false;
            int removed = 0;
            try
            {
                List<UnlockableItem> items = sor.unlockablesList.unlockables;
                HashSet<int> extras = new HashSet<int>(_added);

                // Dress anyone wearing an extra back in their earlier suit (or the default one).
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    if (p == null || !extras.Contains(p.currentSuitID)) continue;
                    // Falls back to suit 0 when the earlier suit is unknown, out of range, is
                    // itself an extra, or is not a suit.
                    int back = _before.TryGetValue(p.playerClientId, out int prev) && prev >= 0 && prev < items.Count
                               && !extras.Contains(prev) && items[prev].unlockableType == 0 ? prev : 0;
                    UnlockableSuit.SwitchSuitForPlayer(p, back, false);
                    someoneWore = true;
                    Plugin.Logger.LogInfo($"[SuitService] {p.playerUsername} back to {items[back].unlockableName}.");
                }

                UnlockableSuit[] suits = UnityEngine.Object.FindObjectsOfType<UnlockableSuit>();
                foreach (int i in _added)
                {
                    GameObject go = sor.SpawnedShipUnlockables.TryGetValue(i, out GameObject spawned) ? spawned : null;
                    // Removed from the map before despawning so the entry never points at a
                    // destroyed object.
                    sor.SpawnedShipUnlockables.Remove(i);
                    if (go == null)
                        go = suits.FirstOrDefault(s => s != null && s.syncedSuitID.Value == i)?.gameObject;
                    NetworkObject netObj = go != null ? go.GetComponent<NetworkObject>() : null;
                    if (netObj != null && netObj.IsSpawned)
                    {
                        netObj.Despawn(true);
                        removed++;
                    }
                    // Cleared even when nothing was despawned, so the suit is never left marked as
                    // bought.
                    items[i].hasBeenUnlockedByPlayer = false;
                }

                // Clamped at zero; e.g. suitsPlaced 3 with 5 removed gives 0, not -2.
                sor.suitsPlaced = Mathf.Max(0, sor.suitsPlaced - removed);
                DecorService.Send(1, _added.ToList());
                if (TimeOfDay.Instance?.furniturePlacedAtQuotaStart != null && _luckAdded.Count > 0)
                {
                    TimeOfDay.Instance.furniturePlacedAtQuotaStart.RemoveAll(x => _luckAdded.Contains(x));
                    TimeOfDay.Instance.CalculateLuckValue();
                }
                Plugin.Logger.LogInfo($"[SuitService] took back {removed} suit(s) ({why}).");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[SuitService.Revert] {e}"); }

            // Cleared outside the try so a failed revert still ends the run and Granted becomes
            // false.
            _added.Clear();
            _luckAdded.Clear();
            _before.Clear();

            // Half a second between the despawns and the rack sync, so the RPCs run after the
            // despawns are processed.
            yield return new WaitForSecondsRealtime(0.5f);
            try
            {
                sor.SyncSuitsServerRpc();
                // Only resynced when someone was dressed back, as their suit changed too.
                if (someoneWore) sor.SyncShipUnlockablesServerRpc();
            }
            catch (Exception e) { Plugin.Logger.LogError($"[SuitService] rack sync: {e}"); }

            if (removed > 0)
                ChatUtil.Send($"The tournament's extra suits are back off the rack ({removed}).", true);
        }

        internal static void ResetSession()
        {
            _added.Clear();
            _luckAdded.Clear();
            _before.Clear();
            _gen++;              // stale Revert coroutines abort
        }

        // Marks the extra suits as not bought and drops the added luck furniture, so
        // the save file never carries them. Returns the indices to restore afterwards.
        internal static List<int> HideForSave()
        {
            // Returns null, not an empty list, when nothing was granted; RestoreAfterSave then
            // does nothing.
            if (!Granted) return null;
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.unlockablesList?.unlockables == null) return null;

            List<int> hidden = new List<int>();
            foreach (int i in _added)
            {
                // Only indices still marked as bought are hidden, so restore sets back just those.
                if (i >= 0 && i < sor.unlockablesList.unlockables.Count && sor.unlockablesList.unlockables[i].hasBeenUnlockedByPlayer)
                {
                    sor.unlockablesList.unlockables[i].hasBeenUnlockedByPlayer = false;
                    hidden.Add(i);
                }
            }
            if (TimeOfDay.Instance?.furniturePlacedAtQuotaStart != null && _luckAdded.Count > 0)
                TimeOfDay.Instance.furniturePlacedAtQuotaStart.RemoveAll(x => _luckAdded.Contains(x));
            return hidden;
        }

        internal static void RestoreAfterSave(List<int> hidden)
        {
            if (hidden == null) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.unlockablesList?.unlockables == null) return;

            foreach (int i in hidden)
                if (_added.Contains(i)) sor.unlockablesList.unlockables[i].hasBeenUnlockedByPlayer = true;

            if (TimeOfDay.Instance?.furniturePlacedAtQuotaStart != null)
            {
                foreach (int x in _luckAdded)
                    if (!TimeOfDay.Instance.furniturePlacedAtQuotaStart.Contains(x))
                        TimeOfDay.Instance.furniturePlacedAtQuotaStart.Add(x);
            }
        }
    }

    // Hides the extra suits before the save is written and puts them back afterwards,
    // also when the save body throws.
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    internal static class SuitSaveGuardPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(out List<int> __state)
        {
            // Set before the try so the finalizer gets null, not an undefined state, if hiding
            // throws.
            __state = null;
            try
            {
                __state = SuitService.HideForSave();
                if (__state != null && __state.Count > 0)
                    Plugin.Logger.LogInfo($"[SuitService] save: {__state.Count} tournament suit(s) kept out of the file.");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[SuitSaveGuardPatch] {e}"); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, List<int> __state)
        {
            try
            {
                SuitService.RestoreAfterSave(__state);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[SuitSaveGuardPatch.Finalizer] {e}"); }
            return __exception;
        }
    }
}
