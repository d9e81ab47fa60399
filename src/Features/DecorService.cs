using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    /// <summary>
    /// A ranked kit's decorations, added to the ship for the tournament and taken back when it ends. Each
    /// of a kit's decorations goes on the ship unless the crew already has it: a decoration that's
    /// already the crew's (bought, stored, or already on the ship) stays as the crew left it.
    ///
    /// Taking one back waits until the ship is in orbit. Anything with scrap on it, or someone using
    /// it right then, waits until it's free; a message says so once, and it's retried every 5s until
    /// it goes back.
    ///
    /// While the tournament's decorations are in place, their flags are kept out of the save file.
    ///
    /// When the game resets the ship furniture, whatever the reset cleared comes out of this
    /// service's books: a removal later chases nothing the game already removed.
    /// </summary>
    internal static class DecorService
    {
        internal const string Msg = "SimpleHQ.Decor";
        private static readonly List<int> _added = new();
        /// <summary>
        /// Instance ids of the grabbables a decoration had when it spawned. Removal ignores these
        /// so that only things put on it afterwards count as scrap.
        /// </summary>
        private static readonly Dictionary<int, HashSet<int>> _builtIn = new();
        /// <summary>
        /// Generation counter. Each revert coroutine captures its value at start and quits as soon
        /// as it no longer matches, so only the newest revert, reset or furniture wipe has effect.
        /// </summary>
        private static int _gen;
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        internal static bool Granted => _added.Count > 0;
        internal static IReadOnlyList<int> Added => _added;

        internal static void Register()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only clients listen. The host changes its own state directly and is the one
                // sending.
                if (nm?.CustomMessagingManager == null || nm.IsHost) return;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnMessage);
            }
            catch (Exception e) { Plugin.Logger.LogError("[DecorService.Register] " + e); }
        }

        internal static void ResetSession()
        {
            _added.Clear();
            _builtIn.Clear();
            // Bumping the generation stops any revert still running from the previous session.
            _gen++;
        }

        internal static void Apply(Kit kit)
        {
            // The books are kept on the host only. Clients learn of removals through messages.
            if (!IsHost) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.unlockablesList?.unlockables == null) return;
            try
            {
                HashSet<int> want = Wanted(kit);
                // Bumping the generation before anything else makes every revert loop already
                // running stop at its next check, so an older revert can't take back a decoration
                // this kit is about to keep.
                _gen++;
                // A decoration still on the ship that this kit no longer has is taken back (it
                // retries until it's off the ship and free of loot)
                List<int> dropped = _added.Where(i => !want.Contains(i)).ToList();
                Grant(sor, want);
                if (dropped.Count > 0)
                    CoroutineRunner.Instance.StartCoroutine(RevertInOrbit(_gen = _gen + 1, dropped,
                        "the new kit doesn't include them"));
            }
            catch (Exception e) { Plugin.Logger.LogError("[DecorService.Apply] " + e); }
        }

        internal static void Revert(string why)
        {
            if (!IsHost || !Granted) return;
            // A copy of _added. RemoveOne removes ids from _added while the loop runs, and this
            // fixes which ids this revert handles.
            CoroutineRunner.Instance.StartCoroutine(RevertInOrbit(_gen = _gen + 1, _added.ToList(), why));
        }

        // The decorations we want: all: every decoration in the game (the game's own list); otherwise
        // just the kit's names (unknown names are logged and skipped rather than failing the run).
        private static HashSet<int> Wanted(Kit kit)
        {
            var want = new HashSet<int>();
            // A null kit or one without decorations wants nothing, so Apply then takes back
            // everything granted before.
            if (kit == null || !kit.HasDecor) return want;
            if (kit.decorAll)
            {
                foreach (KeyValuePair<int, UnlockableItem> kv in DecorCatalog.All()) want.Add(kv.Key);
                return want;
            }
            foreach (string name in kit.decor)
            {
                int idx = DecorCatalog.IndexOf(name);
                if (idx >= 0) want.Add(idx);
                else Plugin.Logger.LogWarning("[DecorService] the kit's decoration \"" + name +
                                              "\" isn't in this game; skipped.");
            }
            return want;
        }

        // A decoration the crew already has (bought, stored, or already on the ship): such a one is
        // never the tournament's, so it's never taken back.
        private static bool Owned(StartOfRound sor, UnlockableItem u, int i, HashSet<int> inScene)
        {
            // Any of these means the crew has it, so Grant never spawns it and it never enters the
            // books.
            return u.alreadyUnlocked || u.hasBeenUnlockedByPlayer || u.inStorage
                   || sor.SpawnedShipUnlockables.ContainsKey(i) || inScene.Contains(i);
        }

        private static void Grant(StartOfRound sor, HashSet<int> want)
        {
            List<UnlockableItem> items = sor.unlockablesList.unlockables;
            // one pass over the scene to learn what's already up there, instead of one per item
            var inScene = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>()
                .Where(p => p != null).Select(p => p.unlockableID));
            var placed = new List<string>();
            int skipped = 0;
            // Sorted ids give the same spawn order and log order every time.
            foreach (int id in want.OrderBy(x => x))
            {
                // Ids already granted or outside the game's list are skipped without counting as
                // the crew's.
                if (_added.Contains(id) || id < 0 || id >= items.Count) continue;
                UnlockableItem u = items[id];
                if (Owned(sor, u, id, inScene)) { skipped++; continue; }
                try
                {
                    // The item is unlocked at the default spot before it spawns. If the spawn
                    // doesn't produce an object, the unlock flag is rolled back so the item isn't
                    // left marked as bought.
                    u.placedPosition = Vector3.zero; u.placedRotation = Vector3.zero;
                    u.hasBeenMoved = false; u.inStorage = false; u.hasBeenUnlockedByPlayer = true;
                    sor.SpawnUnlockable(id, false);
                    if (sor.SpawnedShipUnlockables.TryGetValue(id, out GameObject go) && go != null)
                    {
                        _added.Add(id);
                        _builtIn[id] = new HashSet<int>(
                            go.GetComponentsInChildren<GrabbableObject>(true).Select(g => g.GetInstanceID()));
                        placed.Add(u.unlockableName);
                    }
                    else
                    {
                        u.hasBeenUnlockedByPlayer = false;
                        Plugin.Logger.LogWarning("[DecorService] " + u.unlockableName + " didn't spawn; left out.");
                    }
                }
                catch (Exception e)
                {
                    u.hasBeenUnlockedByPlayer = false;
                    Plugin.Logger.LogError($"[DecorService] spawning {u.unlockableName}: {e}");
                }
            }
            if (placed.Count > 0 || skipped > 0)
                Plugin.Logger.LogInfo($"[DecorService] added {placed.Count} decoration(s) for the run: " +
                                      string.Join(", ", placed) +
                                      (skipped > 0 ? $" ({skipped} already the crew's, left as they are)" : ""));
            if (placed.Count > 0)
                ChatUtil.Send(placed.Count == 1
                    ? placed[0] + " is on the ship for this tournament (it goes back when it ends)."
                    : $"{placed.Count} decorations are on the ship for this tournament (they go back when it ends).",
                    broadcast: true);
        }

        // Run when the tournament ends. Waits until the ship's in orbit, then goes decoration by
        // decoration (by id): anything with scrap on it or someone using it at that moment stays
        // where it is, with one warning, and is retried every 5s until it goes back.
        private static IEnumerator RevertInOrbit(int gen, List<int> ids, string why)
        {
            StartOfRound sor = StartOfRound.Instance;
            bool told = false, warned = false;
            while (true)
            {
                // While the ship is landed or travelling, it checks again every second. A missing
                // StartOfRound skips the wait and ends the loop below.
                if (sor != null && (!sor.inShipPhase || sor.travellingToNewLevel))
                {
                    yield return new WaitForSecondsRealtime(1f);
                    if (gen != _gen) yield break;
                    continue;
                }
                if (gen != _gen || sor == null) yield break;
                // Only ids still in the books remain. Anything a furniture reset or an earlier
                // pass already cleared drops out, and when none are left the loop ends.
                List<int> pending = ids.Where(_added.Contains).ToList();
                if (pending.Count == 0) yield break;
                if (!told)
                {
                    // Clients get phase 0 first and then the host cancels its own build mode. The
                    // 0.3s wait gives everyone time to leave placement before the object is
                    // despawned.
                    Send(0, pending);          // stop build mode on a decoration that's going back
                    CancelBuild(pending);
                    told = true;
                    yield return new WaitForSecondsRealtime(0.3f);
                    if (gen != _gen) yield break;
                }
                var removed = new List<int>();
                var needStorageClear = new List<int>();
                var blocked = new List<string>();
                foreach (int id in pending)
                {
                    try
                    {
                        string reason = RemoveOne(sor, id, out bool wasStored);
                        if (reason != null) { blocked.Add(reason); continue; }
                        removed.Add(id);
                        if (wasStored) needStorageClear.Add(id);
                    }
                    catch (Exception e)
                    {
                        Plugin.Logger.LogError($"[DecorService.Revert] #{id}: {e}");
                        // Dropping the id from the books means the loop won't retry it every 5s.
                        // The decoration stays where it is and is no longer tracked.
                        _added.Remove(id);   // never retry something actively broken
                    }
                }
                if (removed.Count > 0)
                {
                    Send(1, removed);
                    foreach (int id in needStorageClear)
                    {
                        // A decoration that was stored is also taken out of storage on the
                        // clients.
                        try { sor.ReturnUnlockableFromStorageClientRpc(id); }
                        catch (Exception e) { Plugin.Logger.LogWarning($"[DecorService] storage clear #{id}: {e.Message}"); }
                    }
                    Plugin.Logger.LogInfo($"[DecorService] took back {removed.Count} decoration(s) ({why}): " +
                                          string.Join(", ", removed.Select(i => sor.unlockablesList.unlockables[i].unlockableName)));
                    ChatUtil.Send($"The tournament's decorations are off the ship ({removed.Count}).", broadcast: true);
                }
                // With nothing blocked the revert is done. Otherwise it warns once and then
                // retries every 5s until the generation changes.
                if (blocked.Count == 0) yield break;
                if (!warned)
                {
                    warned = true;
                    Plugin.Logger.LogInfo("[DecorService] waiting: " + string.Join("; ", blocked));
                    // Only the first three blocked decorations are named, so with 5 blocked the
                    // chat line lists 3.
                    ChatUtil.Send($"Take the items off " + string.Join(", ", blocked.Take(3)) +
                                  " so the tournament's decorations can go back.", broadcast: true);
                }
                yield return new WaitForSecondsRealtime(5f);
                if (gen != _gen) yield break;
            }
        }

        // Taken back only when nothing suggests anyone's using it: nothing with scrap on it, nothing someone's
        // mid-interaction on. Returns why it's blocked, or null when it's done (or was already gone).
        private static string RemoveOne(StartOfRound sor, int i, out bool wasStored)
        {
            UnlockableItem u = sor.unlockablesList.unlockables[i];
            wasStored = u.inStorage;
            GameObject go = sor.SpawnedShipUnlockables.TryGetValue(i, out GameObject g) ? g : null;
            if (go == null)
                go = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>()   // fallback: look it up in the scene
                    .FirstOrDefault(p => p != null && p.unlockableID == i)?.parentObject?.gameObject;
            if (go != null)
            {
                HashSet<int> own = _builtIn.TryGetValue(i, out HashSet<int> b) ? b : new HashSet<int>();
                // Any grabbable in the decoration's active children that wasn't there at spawn
                // counts as scrap on it.
                if (go.GetComponentsInChildren<GrabbableObject>().Any(x => x != null && !own.Contains(x.GetInstanceID())))
                    return u.unlockableName + " (scrap on it)";
                // A controlled player whose current animation trigger sits under this decoration
                // is using it, so it waits.
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && p.currentTriggerInAnimationWith != null &&
                        p.currentTriggerInAnimationWith.transform.IsChildOf(go.transform))
                        return u.unlockableName + " (" + p.playerUsername + " is using it)";
            }
            // The entry leaves the game's spawned table before the despawn, so nothing finds it
            // there while it's being destroyed.
            sor.SpawnedShipUnlockables.Remove(i);
            NetworkObject netObj = go != null ? (go.GetComponent<NetworkObject>() ?? go.GetComponentInParent<NetworkObject>()) : null;
            // The host despawns it with destroy set, and the network object's removal reaches
            // every client.
            if (netObj != null && netObj.IsSpawned) netObj.Despawn(true);   // replicated; for everyone
            // Wipe all state the run changed, so the crew's save never restores a position or flag
            // the tournament set
            u.hasBeenUnlockedByPlayer = false;
            u.inStorage = false;
            u.hasBeenMoved = false;
            u.placedPosition = Vector3.zero;
            u.placedRotation = Vector3.zero;
            // Every entry for this id is removed, so the game's quota-start furniture list won't
            // bring it back.
            TimeOfDay.Instance?.furniturePlacedAtQuotaStart?.RemoveAll(x => x == i);
            _added.Remove(i);
            _builtIn.Remove(i);
            return null;
        }

        // If the local player is in build mode placing one of these decorations, cancel it, so it
        // isn't left mid-placement when it goes back.
        private static void CancelBuild(List<int> ids)
        {
            try
            {
                ShipBuildModeManager bm = ShipBuildModeManager.Instance;
                if (bm != null && bm.InBuildMode && bm.placingObject != null &&
                    ids.Contains(bm.placingObject.unlockableID))
                {
                    bm.CancelBuildMode(true);
                    Plugin.Logger.LogInfo("[DecorService] build mode cancelled: that decoration is going back.");
                }
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[DecorService] cancel build: " + e.Message); }
        }

        // The game reset the ship furniture, so the tournament's decorations are already gone: forget
        // the books instead of chasing removals.
        internal static void OnShipFurnitureReset()
        {
            if (_added.Count == 0) return;
            Plugin.Logger.LogInfo($"[DecorService] the ship's furniture was reset by the game; {_added.Count} tournament decoration(s) already gone.");
            _added.Clear();
            _builtIn.Clear();
            // Same as a session reset: the books empty and running reverts stop.
            _gen++;
        }

        // phase 0: close build mode for these; 1: removed, forget them
        internal static void Send(byte phase, List<int> ids)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Nothing is sent when the host is the only one connected or there are no ids.
                if (nm?.CustomMessagingManager == null || !nm.IsHost || ids.Count == 0 ||
                    nm.ConnectedClientsIds.Count <= 1) return;
                // Room for the payload: 1 byte for the phase, 4 for the count and 4 per id. For 3
                // ids that is 17 bytes written into a 20-byte buffer.
                using var w = new FastBufferWriter(8 + ids.Count * 4, Unity.Collections.Allocator.Temp);
                w.WriteValueSafe(phase);
                w.WriteValueSafe(ids.Count);
                foreach (int i in ids) w.WriteValueSafe(i);
                // Sequenced delivery keeps a phase 0 message ahead of the phase 1 that follows it
                // for the same ids.
                nm.CustomMessagingManager.SendNamedMessageToAll(Msg, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e) { Plugin.Logger.LogError("[DecorService.Send] " + e); }
        }

        private static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte phase);
                reader.ReadValueSafe(out int n);
                var ids = new List<int>();
                for (int i = 0; i < n; i++) { reader.ReadValueSafe(out int id); ids.Add(id); }
                // Phase 0 only closes build mode. The object itself goes away through the network
                // despawn.
                if (phase == 0) { CancelBuild(ids); return; }
                List<UnlockableItem> items = StartOfRound.Instance?.unlockablesList?.unlockables;
                if (items == null) return;
                foreach (int i in ids)
                {
                    if (i < 0 || i >= items.Count || items[i] == null) continue;
                    items[i].hasBeenUnlockedByPlayer = false;
                    // Only type 1 items carry a placement. Others just lose the unlock flag.
                    if (items[i].unlockableType == 1)
                    {
                        items[i].inStorage = false;
                        items[i].hasBeenMoved = false;
                        items[i].placedPosition = Vector3.zero;
                        items[i].placedRotation = Vector3.zero;
                    }
                }
            }
            catch (Exception e) { Plugin.Logger.LogError("[DecorService.OnMessage] " + e); }
        }

        /// <summary>State of the decorations taken out of the ship state while a save is written; see
        /// <see cref="HideForSave"/>. Opaque outside this service.</summary>
        internal sealed class Hidden
        {
            /// <summary>
            /// The flags as they were before the save, so the restore afterwards puts back exactly
            /// those values.
            /// </summary>
            internal readonly List<(int id, bool unlocked, bool moved, bool stored)> Flags = new();
            internal readonly List<int> Lucky = new();
        }

        /// <summary>While any tournament decorations are in place, take what they wrote into the ship
        /// state out of it, before the save file is written, and hand it back exactly as it was right
        /// after.</summary>
        internal static Hidden HideForSave()
        {
            // Null means nothing was hidden. RestoreAfterSave does nothing for null.
            if (!Granted) return null;
            List<UnlockableItem> items = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (items == null) return null;
            var h = new Hidden();
            foreach (int id in _added)
            {
                if (id < 0 || id >= items.Count) continue;
                UnlockableItem u = items[id];
                h.Flags.Add((id, u.hasBeenUnlockedByPlayer, u.hasBeenMoved, u.inStorage));
                u.hasBeenUnlockedByPlayer = false;
                u.hasBeenMoved = false;
                u.inStorage = false;
            }
            List<int> lucky = TimeOfDay.Instance?.furniturePlacedAtQuotaStart;
            if (lucky != null)
            {
                // Ours are copied before they are taken out of the game's list, so they can be
                // added back after the save.
                h.Lucky.AddRange(lucky.Where(x => _added.Contains(x)));
                lucky.RemoveAll(x => _added.Contains(x));
            }
            return h;
        }

        internal static void RestoreAfterSave(Hidden h)
        {
            if (h == null) return;
            List<UnlockableItem> items = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (items == null) return;
            foreach ((int id, bool unlocked, bool moved, bool stored) in h.Flags)
            {
                // A decoration taken back while the save ran keeps its cleared flags.
                if (!_added.Contains(id)) continue;   // decoration gone already: nothing to restore
                items[id].hasBeenUnlockedByPlayer = unlocked;
                items[id].hasBeenMoved = moved;
                items[id].inStorage = stored;
            }
            List<int> lucky = TimeOfDay.Instance?.furniturePlacedAtQuotaStart;
            if (lucky != null) lucky.AddRange(h.Lucky.Where(x => _added.Contains(x)));
        }
    }

    /// <summary>
    /// Keep the tournament's decorations out of the save file: their flags are cleared while
    /// SaveGameValues runs and restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    internal static class DecorSaveGuardPatch
    {
        /// <summary>
        /// Runs before other prefixes, so the save and any other patch already see the flags
        /// cleared.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(out DecorService.Hidden __state)
        {
            __state = null;
            try
            {
                __state = DecorService.HideForSave();
                if (__state != null && __state.Flags.Count > 0)
                    Plugin.Logger.LogInfo($"[DecorService] save: {__state.Flags.Count} tournament decoration(s) kept out of the file.");
            }
            catch (Exception e) { Plugin.Logger.LogError("[DecorSaveGuardPatch] " + e); }
        }

        /// <summary>
        /// The finalizer also runs when the save throws, so the flags always come back. Returning
        /// the exception passes the original failure on unchanged.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, DecorService.Hidden __state)
        {
            try { DecorService.RestoreAfterSave(__state); }
            catch (Exception e) { Plugin.Logger.LogError("[DecorSaveGuardPatch.Finalizer] " + e); }
            return __exception;
        }
    }

    /// <summary>Forget the books when the game resets the ship furniture, so nothing later tries to
    /// take back something it already removed.</summary>
    [HarmonyPatch(typeof(StartOfRound), "ResetShipFurniture")]
    internal static class DecorFurnitureResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            // Only the server keeps the books, so only it needs to forget them.
            try { if (__instance.IsServer) DecorService.OnShipFurnitureReset(); }
            catch (Exception e) { Plugin.Logger.LogError("[DecorFurnitureResetPatch] " + e); }
        }
    }
}
