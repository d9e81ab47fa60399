using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using SimpleHQ.Core;

namespace SimpleHQ.Features
{
    internal static class TournamentCleanup
    {
        // Items aboard that do not score for the new day; unless they are kit items,
        // they are still counted.
        private static readonly HashSet<ulong> _noScore = new HashSet<ulong>();

        // Kit items handed out for the current day.
        private static readonly HashSet<ulong> _kitOnly = new HashSet<ulong>();

        /// <summary>
        /// Only the non-scoring set is cleared; kit ids stay until ClearShip, RemoveKitGear or
        /// Remove drops them.
        /// </summary>
        internal static void Reset() => _noScore.Clear();

        /// <summary>
        /// Kit items handed out here are only marked non-scoring, not kit-only, so CollectScrap
        /// still counts them.
        /// </summary>
        internal static void RememberKitItems(IEnumerable<NetworkObject> objects) => NoScore(objects);

        internal static void NoScore(IEnumerable<NetworkObject> objects)
        {
            foreach (var no in objects)
                if (no != null) _noScore.Add(no.NetworkObjectId);
        }

        /// <summary>
        /// Splits the scrap aboard into what scores for the new day and what is only counted;
        /// kit items go into neither.
        /// </summary>
        internal static void CollectScrap(List<GrabbableObject> aboard,
                                          out List<BankEntry> scoring, out List<BankEntry> counted)
        {
            scoring = new List<BankEntry>();
            counted = new List<BankEntry>();
            foreach (var g in aboard)
            {
                // Non-scrap and zero-value items go into neither list.
                if (!g.itemProperties.isScrap || g.scrapValue <= 0) continue;
                BankEntry entry = new BankEntry
                {
                    Name = g.itemProperties.itemName, Value = g.scrapValue,
                    ItemId = ItemSpawner.IdOf(g.itemProperties),
                    Data = ItemSpawner.SaveDataOf(g),
                };
                if (_noScore.Contains(g.NetworkObjectId))
                {
                    // Non-scoring items are counted unless they are also kit-only; everything not
                    // marked non-scoring scores.
                    if (!IsKitItem(g)) counted.Add(entry);   // kit items count toward neither
                }
                else
                    scoring.Add(entry);
            }
        }

        private static bool IsKitItem(GrabbableObject o) => _kitOnly.Contains(o.NetworkObjectId);

        internal static bool IsWeapon(GrabbableObject o)
            => o is ShotgunItem || o is KnifeItem || o is GunAmmo;

        /// <summary>Scrap that is a weapon or ammunition and not marked as non-scoring.</summary>
        internal static bool Keepable(GrabbableObject o)
        {
            // Marked items are excluded, so kit weapons and items that do not score are never
            // kept.
            return o != null && o.itemProperties != null && o.itemProperties.isScrap && o.scrapValue > 0
                && IsWeapon(o)
                && o.NetworkObject != null && !_noScore.Contains(o.NetworkObjectId);
        }

        /// <summary>
        /// An item that now answers to a new network object: carry its roles over to that object
        /// rather than leave a stale id behind.
        /// </summary>
        internal static void TransferIdentity(ulong oldId, ulong newId)
        {
            // Each role moves only if the old id held it, so a transfer never adds a role the item
            // lacked.
            if (_kitOnly.Remove(oldId)) _kitOnly.Add(newId);
            if (_noScore.Remove(oldId)) _noScore.Add(newId);
            TournamentRun.TransferKept(oldId, newId);
        }

        internal static void RememberKitOnly(IEnumerable<NetworkObject> objects)
        {
            foreach (var no in objects)
                if (no != null) { _kitOnly.Add(no.NetworkObjectId); _noScore.Add(no.NetworkObjectId); }
        }

        /// <summary>
        /// Removes everything aboard the ship — loose items, carried gear and what sits in a
        /// cruiser — and forgets all tracked items.
        /// </summary>
        internal static int ClearShip()
        {
            try
            {
                // The sets are cleared only after removal; Remove also drops each removed id, and
                // the Clear calls forget ids that could not be removed.
                int n = Remove(Aboard());
                _noScore.Clear();
                _kitOnly.Clear();
                if (n > 0) Plugin.Logger.LogInfo($"[Tournament] cleared {n} item(s) off the ship for the kit.");
                return n;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentCleanup.ClearShip] {e}"); return 0; }
        }

        /// <summary>
        /// Removes every kit item that is still spawned, whether or not someone is holding it;
        /// ids that are no longer spawned are forgotten.
        /// </summary>
        internal static int RemoveKitGear()
        {
            try
            {
                // Ids that are no longer spawned are dropped from the set, so it does not keep
                // dead ids.
                if (_kitOnly.Count == 0) return 0;
                var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
                if (spawned == null) return 0;
                var items = new List<GrabbableObject>();
                foreach (ulong id in _kitOnly.ToList())
                {
                    if (spawned.TryGetValue(id, out var no) && no != null && no.IsSpawned)
                    {
                        var g = no.GetComponent<GrabbableObject>();
                        if (g != null) items.Add(g);
                    }
                    else _kitOnly.Remove(id);
                }
                int n = Remove(items);
                if (n > 0) Plugin.Logger.LogInfo($"[Tournament] circuit: {n} kit item(s) from the last day removed (not aboard at its end).");
                return n;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[TournamentCleanup.RemoveKitGear] {e}"); return 0; }
        }

        internal static int RemoveVehicles()
        {
            // The count is taken before removal, since CruiserService.All would be empty
            // afterwards.
            int n = CruiserService.All().Count;
            CruiserService.Remove("a new kit was loaded", false, false);
            return n;
        }

        /// <summary>Everything physically on the ship right now — including what is packed in a belt bag.</summary>
        internal static List<GrabbableObject> Aboard()
        {
            var vehicles = UnityEngine.Object.FindObjectsByType<VehicleController>(FindObjectsSortMode.None)
                .Where(v => v != null && v.magnetedToShip).ToList();
            var all = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                .Where(o => o != null && o.itemProperties != null && o.NetworkObject != null && o.NetworkObject.IsSpawned)
                .Where(o => !(o is RagdollGrabbableObject) && !IsShipFixture(o))
                .ToList();
            // An item counts as aboard when it is in the ship room or elevator, held or pocketed,
            // or parented under a cruiser magneted to the ship.
            var set = new HashSet<GrabbableObject>(all.Where(o =>
                o.isInShipRoom || o.isInElevator || o.isHeld || o.isPocketed || o.heldByPlayerOnServer
                || vehicles.Any(v => o.transform.IsChildOf(v.transform))));
            // Bagged items are added only when their bag is itself aboard; a bag out on the map
            // keeps its contents.
            foreach (var bag in all.OfType<BeltBagItem>())
                if (set.Contains(bag) && bag.objectsInBag != null)
                    foreach (var x in bag.objectsInBag)
                        if (x != null && x.NetworkObject != null && x.NetworkObject.IsSpawned) set.Add(x);
            return set.ToList();
        }

        private static bool IsShipFixture(GrabbableObject o)
        {
            // Items whose name contains "clipboard" or "sticky" are kept out of Aboard, so
            // ClearShip leaves them.
            string n = (o.itemProperties.itemName ?? "").ToLowerInvariant();
            return n.Contains("clipboard") || n.Contains("sticky");
        }

        internal static int Remove(List<GrabbableObject> items)
        {
            // Holders drop everything first and only once each, even when they carry several
            // listed items.
            var holders = new HashSet<PlayerControllerB>();
            foreach (var g in items)
                if (g.isHeld && g.playerHeldBy != null) holders.Add(g.playerHeldBy);
            foreach (var h in holders)
            {
                try { h.DropAllHeldItemsAndSyncNonexact(); }
                catch (Exception e) { Plugin.Logger.LogWarning($"[Tournament] couldn't make {h.playerUsername} drop: {e.Message}"); }
            }

            int removed = 0;
            foreach (var g in items)
            {
                try
                {
                    // Items already despawned, possibly by an earlier entry, are skipped and not
                    // counted.
                    if (g == null || g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
                    _noScore.Remove(g.NetworkObjectId);
                    _kitOnly.Remove(g.NetworkObjectId);
                    // The bank is told before the despawn, while the object and its id still
                    // exist.
                    BankService.MarkGone(g);
                    g.NetworkObject.Despawn(true);
                    removed++;
                }
                catch (Exception e) { Plugin.Logger.LogWarning($"[Tournament] couldn't remove {g?.itemProperties?.itemName}: {e.Message}"); }
            }
            return removed;
        }
    }
}
