using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using SimpleHQ.Patches;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core;

// Put banked items back aboard the ship, ready to grab.
//
// Only the server (the host) spawns grabbables. A spawned grabbable is set
// on the floor a couple of frames later, its value and position are sent
// to everyone, and the vanilla drop is replayed after that.
internal static class ItemSpawner
{
    // Marks an entry with no save data to load.
    internal const int FreshItem = -1;

    // The catalogue id of an item. -1 if it's not in there.
    internal static int IdOf(Item item)
    {
        var all = StartOfRound.Instance?.allItemsList?.itemsList;
        // A missing catalogue and an unlisted item both come out as -1, the same value Resolve
        // treats as "look it up by name".
        return all == null || item == null ? -1 : all.IndexOf(item);
    }

    // The game's save data for an item (0 where the item saves none, or it
    // couldn't be read).
    internal static int SaveDataOf(GrabbableObject o)
    {
        // Any exception from the item's own save hook is logged and read as 0, so one odd item
        // can't stop a whole bank pass.
        try
        {
            return o.itemProperties != null && o.itemProperties.saveItemVariable
                ? o.GetItemDataToSave()
                : 0;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Bank] couldn't read save data for {o.itemProperties?.itemName}: {e.Message}");
            return 0;
        }
    }

    // Which catalogue entry an item is: same slot as the stored one, or the
    // same name anywhere. The right slot can't be taken on faith.
    internal static Item Resolve(BankEntry e)
    {
        var all = StartOfRound.Instance?.allItemsList?.itemsList;
        if (all == null) return null;
        // The stored slot only counts when the name there still matches; otherwise another item
        // now sitting in that slot would be spawned in its place.
        if (e.ItemId >= 0 && e.ItemId < all.Count && all[e.ItemId] != null &&
            string.Equals(all[e.ItemId].itemName, e.Name, System.StringComparison.OrdinalIgnoreCase))
            return all[e.ItemId];
        // With no slot match, the first item in catalogue order whose name matches wins, ignoring
        // case.
        foreach (var item in all)
            if (item != null && string.Equals(item.itemName, e.Name, System.StringComparison.OrdinalIgnoreCase))
                return item;
        return null;
    }

    // Spawn each entry aboard, each at its own given position (cycled if
    // there are fewer than the items) or in a small grid near the player,
    // and return the ones that could be spawned.
    internal static List<BankEntry> SpawnOnShip(List<BankEntry> entries, PlayerControllerB near,
        List<NetworkObject> spawnedObjects = null, List<Vector3> positions = null)
    {
        var spawned = new List<BankEntry>();
        var objects = new List<GrabbableObject>();
        var start = StartOfRound.Instance;
        var elevator = start?.elevatorTransform;
        // With no ship transform nothing is spawned, and every entry is reported as not spawned.
        if (elevator == null) return spawned;

        // The player's own spot is used only while they are in the ship room; anywhere else the
        // first player spawn point is used.
        Vector3 spot = near != null && near.isInHangarShipRoom
            ? near.transform.position + near.transform.forward * 0.8f
            : start.playerSpawnPositions[0].position;

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var item = Resolve(entry);
            if (item?.spawnPrefab == null)
            {
                Plugin.Logger.LogWarning($"[Bank] no item called '{entry.Name}' in this game; left in the bank.");
                continue;
            }

            // Given positions are reused in turn, so 7 items over 3 positions land at
            // 0,1,2,0,1,2,0. Without them a 5x5 grid is laid out at 0.25 spacing, centred on the
            // spot: item 7 sits at x offset 0, z offset -0.25. From the 26th item on, the grid
            // starts over at the same places.
            Vector3 pos = positions != null && positions.Count > 0
                ? positions[i % positions.Count]
                : spot + new Vector3((i % 5 - 2) * 0.25f, 0.5f, ((i / 5) % 5 - 2) * 0.25f);
            var go = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity);
            var grab = go.GetComponent<GrabbableObject>();
            // A prefab with no grabbable is destroyed before it ever spawns, and its entry counts
            // as not spawned.
            if (grab == null) { UnityEngine.Object.Destroy(go); continue; }

            // Save data and scrap value are set before Spawn, so the object carries them from its
            // first network state.
            grab.fallTime = 0f;
            grab.scrapPersistedThroughRounds = true;
            // Stored items carry no radar icon.
            if (grab.radarIcon) UnityEngine.Object.Destroy(grab.radarIcon.gameObject);
            grab.isInElevator = true;  // the ship reclaims anything left outside at landing
            grab.isInShipRoom = true;

            if (item.isScrap) grab.SetScrapValue(entry.Value);
            // FreshItem means there is no saved state, so the prefab keeps its defaults. Save data
            // of 0 is still loaded.
            if (item.saveItemVariable && entry.Data != FreshItem) grab.LoadItemSaveData(entry.Data);

            grab.NetworkObject.Spawn(destroyWithScene: false);
            objects.Add(grab);
            spawned.Add(entry);
            spawnedObjects?.Add(grab.NetworkObject);
        }

        // A failure to start the follow-up is only logged. The items stay spawned and are still
        // returned as spawned.
        try
        {
            if (objects.Count > 0)
                CoroutineRunner.Instance.StartCoroutine(FinishNextFrame(objects));
        }
        catch (Exception e) { Plugin.Logger.LogError($"[ItemSpawner] couldn't start the sync step: {e}"); }
        return spawned;
    }

    static IEnumerator FinishNextFrame(List<GrabbableObject> objects)
    {
        yield return null;  // let the spawns register everywhere first
        yield return null;  // then the warp-in's own follow-up clears
        FinishPlacing(objects);
    }

    internal static void FinishPlacing(List<GrabbableObject> objects)
    {
        var placements = new List<ItemPlaceNet.Placement>();
        var netIds = new List<NetworkObjectReference>();
        var values = new List<int>();
        var placed = new List<GrabbableObject>();
        foreach (var obj in objects)
        {
            // Anything destroyed or despawned during the two frames of waiting is skipped and is
            // not part of any message.
            if (obj == null || obj.NetworkObject == null || !obj.NetworkObject.IsSpawned) continue;
            // Values are sent for every live scrap item, even one that PlaceHere turns down.
            if (obj.itemProperties != null && obj.itemProperties.isScrap)
            {
                netIds.Add(obj.NetworkObject);
                values.Add(obj.scrapValue);
            }
            // Snap down to the floor so nothing spawns clipped into a table.
            if (PlaceHere(obj, SnapToFloor(obj.transform.position)))
            {
                placed.Add(obj);
                placements.Add(new ItemPlaceNet.Placement(
                    obj.NetworkObject.NetworkObjectId, obj.targetFloorPosition, obj.floorYRot));
            }
        }

        // Everyone puts them where this says to.
        ItemPlaceNet.Broadcast(placements);

        try
        {
            if (netIds.Count > 0)
                RoundManager.Instance?.SyncScrapValuesClientRpc(netIds.ToArray(), ScrapSyncPatch.Tagged(values.ToArray(), netIds.Count));
        }
        catch (Exception e) { Plugin.Logger.LogError($"[ItemSpawner.SyncValues] {e}"); }

        // The vanilla drop, replayed a moment later for everything placed.
        if (placed.Count > 0) CoroutineRunner.Instance.StartCoroutine(VanillaDropLater(placed));

        // GunStateNet.AfterSpawn gets only the placed items, not every spawned one.
        GunStateNet.AfterSpawn(placed);
    }

    static IEnumerator VanillaDropLater(List<GrabbableObject> items)
    {
        // Real time is used, so the one-second wait still runs out when the game's time scale is
        // changed.
        yield return new WaitForSecondsRealtime(1f);

        var local = GameNetworkManager.Instance?.localPlayerController;
        var elevator = StartOfRound.Instance?.elevatorTransform;
        if (local == null || elevator == null) yield break;

        foreach (var obj in items)
        {
            try
            {
                // Items that are picked up, pocketed or moved off the ship in the meantime are
                // left as they are, so the replayed drop never pulls them from a player.
                if (obj == null || obj.NetworkObject == null || !obj.NetworkObject.IsSpawned
                    || obj.isHeld || obj.isPocketed || obj.heldByPlayerOnServer || obj.playerHeldBy != null
                    || obj.transform.parent != elevator) continue;
                // The drop goes out on the local player's controller, carrying the floor spot and
                // rotation that PlaceHere recorded.
                local.ThrowObjectClientRpc(true, true, obj.targetFloorPosition, obj.NetworkObject, obj.floorYRot);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ItemSpawner.VanillaDrop] {e}"); }
        }
    }

    // Put a spawned grabbable on the ship floor at worldPos: parented to the
    // elevator, in the ship room, already landed. False if the spot can't be
    // honoured.
    static bool PlaceHere(GrabbableObject obj, Vector3 worldPos)
    {
        try
        {
            var elevator = StartOfRound.Instance?.elevatorTransform;
            if (elevator == null || obj.isHeld || obj.heldByPlayerOnServer || obj.playerHeldBy != null)
                return false;
            // Everything below is kept in ship-local space so the item moves with the ship once it
            // is parented.
            Vector3 lp = elevator.InverseTransformPoint(worldPos);
            obj.parentObject = null;
            obj.transform.SetParent(elevator);
            obj.isInShipRoom = true;
            obj.isInElevator = true;
            // floorYRot is -1 here, the same value PlaceOnShipSynced passes to its drop call.
            obj.floorYRot = -1;
            obj.targetFloorPosition = lp;
            obj.startFallingPosition = lp;
            obj.transform.localPosition = lp;
            obj.fallTime = 1f;          // already at its spot — no re-settle
            obj.reachedFloorTarget = true;
            obj.hasHitGround = true;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[ItemSpawner.PlaceHere] {e}");
            return false;
        }
    }

    // Put a single, already-spawned item at worldPos on the ship and send the
    // drop to everyone.
    internal static void PlaceOnShipSynced(GrabbableObject obj, Vector3 worldPos)
    {
        try
        {
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || !PlaceHere(obj, worldPos)) return;
            local.ThrowObjectClientRpc(true, true, obj.targetFloorPosition, obj.NetworkObject, -1);
        }
        catch (Exception e) { Plugin.Logger.LogError($"[ItemSpawner.Place] {e}"); }
    }

    // Where to set items out: inside the ship, in rows stepping in from the
    // door node toward the middle of the ship, spread sideways in both
    // directions, on real floor only.
    internal static List<Vector3> DoorwaySpots(int count)
    {
        var spots = new List<Vector3>();
        // On any exception the list is cleared, so callers get either a full result or none, never
        // half of one.
        try
        {
            var start = StartOfRound.Instance;
            if (start == null || count <= 0 || start.shipDoorNode == null) return spots;

            var doorPos = start.shipDoorNode.position;
            bool haveBounds = start.shipInnerRoomBounds != null
                && start.shipInnerRoomBounds.bounds.size.x > 1f
                && start.shipInnerRoomBounds.bounds.size.z > 1f;
            var inner = haveBounds ? start.shipInnerRoomBounds.bounds : default;
            var roomPos = start.middleOfShipNode != null
                ? start.middleOfShipNode.position
                : haveBounds ? inner.center : start.elevatorTransform.position;

            var inward = roomPos - doorPos; inward.y = 0f;
            // When the door and the room point sit at almost the same place there is no inward
            // direction, and no spots are returned.
            if (inward.sqrMagnitude < 0.01f) return spots;  // no sane direction into the ship
            float along = inward.magnitude;
            inward /= along;
            var across = Vector3.Cross(Vector3.up, inward).normalized;
            int mask = start.collidersAndRoomMaskAndDefault;

            // The floor height is read under the first player spawn point
            // (or the door node when there is none).
            var floorFrom = start.playerSpawnPositions != null && start.playerSpawnPositions.Length > 0 && start.playerSpawnPositions[0] != null
                ? start.playerSpawnPositions[0].position
                : doorPos;
            // Each later floor check is measured against this height, so a table or shelf more
            // than 0.3 above it is refused.
            float floorY = Physics.Raycast(floorFrom + Vector3.up * 0.5f, Vector3.down, out var spawnHit, 3f, mask, QueryTriggerInteraction.Ignore)
                ? spawnHit.point.y
                : floorFrom.y;

            // The 0.35 margin keeps spots away from the room's walls. Without usable bounds every
            // point counts as inside.
            bool Inside(Vector3 p) => !haveBounds
                || (p.x > inner.min.x + 0.35f && p.x < inner.max.x - 0.35f
                    && p.z > inner.min.z + 0.35f && p.z < inner.max.z - 0.35f);

            // The floor under this spot, or false when there isn't one at the
            // floor's own height.
            bool Floor(Vector3 p, out float y)
            {
                y = 0f;
                var from = new Vector3(p.x, floorY + 2f, p.z);
                if (!Physics.Raycast(from, Vector3.down, out var floorHit, 4f, mask, QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(floorHit.point.y - floorY) > 0.3f) return false;
                y = floorHit.point.y;
                return true;
            }

            // Step in from the door until inside the room, then fill rows
            // toward the middle; later passes shift the grid a little.
            float step = 1f;
            // Stepping stops at the room point even if the room was never entered, so the rows can
            // then start outside the bounds.
            while (step < along && !Inside(doorPos + inward * step))
                step += 0.25f;
            // There are at most 4 passes of 9 rows by 11 lanes, 396 tries in all, so fewer spots
            // than count can come back.
            for (int ring = 0; ring < 4 && spots.Count < count; ring++)
            {
                float outward = ring % 2 == 1 ? 0.2f : 0f;
                float sideways = ring >= 2 ? 0.1f : 0f;
                for (int row = 0; row < 9 && spots.Count < count; row++)
                    for (int k = 0; k <= 10 && spots.Count < count; k++)
                    {
                        // k steps through lanes 0, -1, 1, -2, 2, and so on, reaching 5 on one side
                        // and -5 on the other, each 0.4 apart.
                        int lane = k % 2 == 0 ? k / 2 : -(k + 1) / 2;
                        var point = doorPos + inward * (step + row * 0.4f + outward + sideways) + across * (lane * 0.4f + outward);
                        if (Inside(point) && Floor(point, out float y))
                            spots.Add(new Vector3(point.x, y + 0.5f, point.z));
                    }
            }

            Plugin.Logger.LogInfo($"[ItemSpawner] {spots.Count} doorway spot(s) for {count} item(s); door {doorPos}, inward {inward}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[ItemSpawner.DoorwaySpots] {e}");
            spots.Clear();
        }
        return spots;
    }

    // The floor straight below pos (a little above it), or pos itself when
    // nothing is hit.
    internal static Vector3 SnapToFloor(Vector3 pos)
    {
        var from = pos + Vector3.up * 2f;
        // A mask of -1 hits every layer, which is used when there is no round.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        if (Physics.Raycast(from, Vector3.down, out var hit, 6f, mask, QueryTriggerInteraction.Ignore))
            return new Vector3(pos.x, hit.point.y + 0.05f, pos.z);
        return pos;
    }
}
