using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SimpleHQ.Features;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core;

/// <summary>
/// Position-only item sync.
///
/// The host sends a batch of NetworkObject ids, each with its local position
/// and floor rotation on the ship. Every client sets those items down there,
/// retrying for a while, and acknowledges which ones arrived. Items a client
/// keeps reporting missing are re-sent, and finally respawned.
/// </summary>
internal static class ItemPlaceNet
{
    internal const string PlaceMsg = "SimpleHQ.Place";
    internal const string AckMsg = "SimpleHQ.PlaceAck";

    /// <summary>
    /// YRot -1 means the client keeps the item's current yaw.
    /// </summary>
    internal readonly struct Placement
    {
        internal readonly ulong Id;
        internal readonly Vector3 Local;
        /// <summary>
        /// Floor rotation in whole degrees.
        /// </summary>
        internal readonly int YRot;

        internal Placement(ulong id, Vector3 local, int yRot)
        {
            Id = id;
            Local = local;
            YRot = yRot;
        }
    }

    private sealed class Tracked
    {
        public GrabbableObject Item;
        public Vector3 Local;
        public int YRot;
        public float Since;
        /// <summary>
        /// Client ids that acknowledged this item; Repeat skips them.
        /// </summary>
        public readonly HashSet<ulong> Confirmed = new();
        /// <summary>
        /// Resends so far, per client id; compared with MaxResends.
        /// </summary>
        public readonly Dictionary<ulong, int> Resends = new();
    }

    private enum Result
    {
        Missing,
        Placed,
        Held,
        /// <summary>
        /// The id is spawned but carries no GrabbableObject, or placing it threw.
        /// </summary>
        NotOurs
    }

    // How long each client keeps trying to place a batch.
    private const float ClientRetrySeconds = 20f;

    // Host side. Every placed item, kept until it is picked up, whether or not
    // someone has confirmed it: a repair (or a joiner) can need it much later.
    private static readonly Dictionary<ulong, Tracked> _tracked = new();

    // How long an entry is kept at most. An item glitched off the ship, or
    // left behind for good, would otherwise be re-sent forever.
    private const float TrackSeconds = 180f;

    // Resends per client of an item it reports missing; past that the item
    // is respawned instead.
    private const int MaxResends = 3;

    // One per batch, so a late ack from a repeat can be matched to its batch.
    private static int _seq;

    internal static void Register()
    {
        try
        {
            // Cleared on every registration, so entries from a previous session are dropped.
            _tracked.Clear();   // a stale entry must not repair a later round's batch

            NetworkManager manager = NetworkManager.Singleton;
            if (manager?.CustomMessagingManager == null)
            {
                // No local netcode session - nothing to register.
                return;
            }

            // The host only receives acks and a client only receives placements; each side
            // registers just its own handler.
            if (manager.IsHost)
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(AckMsg, OnAck);
            }
            else
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(PlaceMsg, OnPlace);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[ItemPlaceNet.Register] {e}");
        }
    }

    // Still where we put it: not held, still on the ship, and close to the
    // recorded spot.
    private static bool StillPlaced(Tracked t)
    {
        GrabbableObject item = t.Item;
        Transform elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;

        if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned || elevator == null)
        {
            return false;
        }

        if (item.isHeld || item.isPocketed || item.heldByPlayerOnServer || item.playerHeldBy != null ||
            item.isHeldByEnemy || item.parentObject != null || item.transform.parent != elevator)
        {
            return false;   // someone is using it now
        }

        // Either check may match: the item can still be falling toward its target floor position.
        return Vector3.Distance(item.transform.localPosition, t.Local) <= 0.5f ||
               Vector3.Distance(item.targetFloorPosition, t.Local) <= 0.5f;
    }

    private static List<Placement> Live(IEnumerable<ulong> ids)
    {
        var list = new List<Placement>();
        float now = Time.realtimeSinceStartup;

        // Snapshot the ids first: the loop removes from _tracked, and that would break enumeration
        // if the ids came straight from its keys.
        foreach (ulong id in ids.ToList())
        {
            if (!_tracked.TryGetValue(id, out Tracked t))
            {
                continue;
            }

            // Sending also prunes: expired or moved entries are dropped here, not on a timer.
            if (now - t.Since > TrackSeconds || !StillPlaced(t))
            {
                _tracked.Remove(id);
                continue;
            }
            // Sends where the item rests now, which StillPlaced keeps within 0.5 of the recorded
            // spot.
            list.Add(new Placement(id, t.Item.targetFloorPosition, t.Item.floorYRot));
        }

        return list;
    }

    // Host side. Record the items and send them.
    internal static void Broadcast(List<Placement> placements)
    {
        if (placements == null || placements.Count == 0)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;

        if (manager?.SpawnManager == null || !manager.IsHost)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;

        foreach (Placement p in placements)
        {
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(p.Id, out NetworkObject network) || network == null)
            {
                continue;
            }

            GrabbableObject item = network.GetComponent<GrabbableObject>();
            if (item == null)
            {
                continue;
            }

            _tracked[p.Id] = new Tracked
            {
                Item = item,
                Local = p.Local,
                YRot = p.YRot,
                Since = now
            };
        }

        int batch = ++_seq;
        // Every id is passed, but ids that were not spawned above were never tracked, so Live
        // leaves them out.
        SendTo(null, placements.Select(p => p.Id), batch, "");
        CoroutineRunner.Instance.StartCoroutine(Repeat(placements.Select(p => p.Id).ToList(), batch));
    }

    // Send the same batch to whoever still lacks it - three passes. An overlap
    // is harmless: the client's guard makes an already-placed item a no-op.
    private static IEnumerator Repeat(List<ulong> ids, int seq)
    {
        // Passes at 3, 10 and 25 seconds after the broadcast; the last comes after a client's 20 s
        // retry window has closed.
        float[] delays = { 3f, 7f, 15f };

        foreach (float delay in delays)
        {
            yield return new WaitForSecondsRealtime(delay);

            NetworkManager manager = NetworkManager.Singleton;

            if (manager == null || !manager.IsHost)
            {
                // No longer the host, or shut down entirely.
                yield break;
            }

            foreach (ulong client in manager.ConnectedClientsIds)
            {
                // The host places nothing itself, and clients without SimpleHQ have no handler for
                // the message.
                if (client == manager.LocalClientId || !TournamentNet.HasSimpleHQ(client))
                {
                    continue;
                }

                // Re-read every pass: only what this client has not
                // confirmed yet.
                List<ulong> missing = ids.Where(id =>
                    _tracked.TryGetValue(id, out Tracked t) && !t.Confirmed.Contains(client)).ToList();

                if (missing.Count > 0)
                {
                    SendTo(client, missing, seq, "again");
                }
            }
        }
    }

    // Everything still placed, re-sent when a new player joins: a client who
    // was not there for the original batch would otherwise miss it.
    internal static void Resend()
    {
        NetworkManager manager = NetworkManager.Singleton;

        if (manager == null || !manager.IsHost || _tracked.Count == 0)
        {
            return;
        }

        // A new batch number, and no Repeat passes follow it; only acks and Repair react.
        SendTo(null, _tracked.Keys.ToList(), ++_seq, "for a joiner");
    }

    private static void SendTo(ulong? client, IEnumerable<ulong> ids, int seq, string note)
    {
        try
        {
            NetworkManager manager = NetworkManager.Singleton;

            if (manager?.CustomMessagingManager == null || !manager.IsHost)
            {
                return;
            }

            List<Placement> placements = Live(ids);

            // One connected id means the host alone.
            if (placements.Count == 0 || manager.ConnectedClientsIds.Count <= 1)
            {
                // Either everything is gone, or there is no joiner to tell.
                return;
            }

            // Sized for the payload: two ints (count and batch number) plus 24 bytes per item (8
            // id, 12 position, 4 rotation); 10 items make 248 bytes.
            using var writer = new FastBufferWriter(8 + placements.Count * 24, Allocator.Temp);

            writer.WriteValueSafe(placements.Count);
            foreach (Placement p in placements)
            {
                writer.WriteValueSafe(in p.Id);
                writer.WriteValueSafe(in p.Local);
                writer.WriteValueSafe(in p.YRot);
            }

            // The batch number, last, so the ack can tell batches apart.
            writer.WriteValueSafe(in seq);

            if (client.HasValue)
            {
                manager.CustomMessagingManager.SendNamedMessage(PlaceMsg, client.Value, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            else
            {
                manager.CustomMessagingManager.SendNamedMessageToAll(PlaceMsg, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }

            Plugin.Logger.LogInfo(
                $"[ItemPlaceNet] batch #{seq}{(note.Length > 0 ? $" ({note})" : "")}: told " +
                (client.HasValue ? $"client {client.Value}" : $"{manager.ConnectedClientsIds.Count - 1} client(s)") +
                $" where {placements.Count} item(s) rest: {string.Join(", ", placements.Select(p => p.Id))}");
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[ItemPlaceNet.Send] {e}");
        }
    }

    private static void OnAck(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out int placed);
            reader.ReadValueSafe(out int missingCount);

            // Old payloads end here - no flag, no batch number, no ids.
            if (reader.TryBeginRead(sizeof(bool))) reader.ReadValue(out bool extended);

            int seq = -1;
            int held = 0;
            var missing = new List<ulong>();
            var ok = new List<ulong>();

            // Batch number, held count and missing-list length are 12 bytes. Without them, seq
            // stays -1 and the lists stay empty, so nothing is confirmed or repaired.
            if (reader.TryBeginRead(12))
            {
                reader.ReadValue(out seq);
                reader.ReadValue(out held);
                reader.ReadValue(out int miss);
                for (int i = 0; i < miss; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    missing.Add(id);
                }

                // Which items arrived, sent after the missing list.
                reader.ReadValueSafe(out int okCount);
                for (int i = 0; i < okCount; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    ok.Add(id);
                }
            }

            foreach (ulong id in ok)
            {
                if (_tracked.TryGetValue(id, out Tracked known))
                {
                    known.Confirmed.Add(sender);
                }
            }

            if (missingCount == 0)
            {
                Plugin.Logger.LogInfo(
                    $"[ItemPlaceNet] client {sender} has batch #{seq}: {placed} placed" +
                    (held > 0 ? $", {held} already in someone's hands (left alone)" : "") + ".");
                return;
            }

            Plugin.Logger.LogWarning(
                $"[ItemPlaceNet] client {sender} is MISSING {missingCount} item(s) from batch #{seq}" +
                (missing.Count > 0 ? ": " + string.Join(", ", missing) : " (old SimpleHQ: no ids)") +
                $"; placed {placed}.");

            // A report without the item ids is from a client on an older
            // version: there is nothing to repair by id.
            if (missing.Count > 0)
            {
                CoroutineRunner.Instance.StartCoroutine(Repair(sender, missing));
            }
            else
            {
                ChatUtil.Send(
                    $"{missingCount} item(s) didn't reach a player (their SimpleHQ is older than 0.4.12, so it can't be repaired). Tell Valvivo.",
                    false);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[ItemPlaceNet.OnAck] {e}");
        }
    }

    // What the client reports missing gets re-sent, up to MaxResends times;
    // past that it is respawned.
    private static IEnumerator Repair(ulong client, List<ulong> ids)
    {
        // Let the passes above land first.
        yield return new WaitForSecondsRealtime(2f);

        NetworkManager manager = NetworkManager.Singleton;

        // The client may have left during the wait; then nothing is repaired for it.
        if (manager == null || !manager.IsHost || !manager.ConnectedClientsIds.Contains(client))
        {
            yield break;
        }

        var again = new List<ulong>();
        var gone = new List<Tracked>();

        foreach (ulong id in ids)
        {
            if (!_tracked.TryGetValue(id, out Tracked t) || !StillPlaced(t))
            {
                continue;   // picked up, or tracking gave up
            }

            // Zero if this client never needed a resend of the item.
            t.Resends.TryGetValue(client, out int used);

            // Three resends per client (counts 0, 1 and 2); the fourth missing report respawns the
            // item.
            if (used < MaxResends)
            {
                t.Resends[client] = used + 1;
                again.Add(id);
            }
            else
            {
                gone.Add(t);
            }
        }

        if (again.Count > 0)
        {
            Plugin.Logger.LogInfo(
                $"[ItemPlaceNet] re-sending {again.Count} item(s) to client {client} " +
                $"(attempt {again.Max(id => _tracked[id].Resends[client])}/{MaxResends}).");
            SendTo(client, again, ++_seq, "repair");
        }

        if (gone.Count > 0)
        {
            Respawn(gone, client);
        }
    }

    // Destroy an item the client never set down and put an identical one in
    // its place, with the same scrap value and save data. Logged per item:
    // this is the exception path.
    private static void Respawn(List<Tracked> items, ulong forClient)
    {
        var spawned = new List<GrabbableObject>();

        foreach (Tracked t in items)
        {
            try
            {
                GrabbableObject old = t.Item;
                Item properties = old.itemProperties;

                if (properties?.spawnPrefab == null)
                {
                    continue;   // not something we can make again
                }

                int scrap = old.scrapValue;
                int saved = ItemSpawner.SaveDataOf(old);
                bool savesData = properties.saveItemVariable;
                Vector3 at = old.transform.position;
                ulong retiring = old.NetworkObjectId;

                // The original goes first, so there are never two of it.
                _tracked.Remove(retiring);
                old.NetworkObject.Despawn(true);

                // Lifted a touch and dropped where it was, so it does not
                // clip through the floor.
                GameObject made = Object.Instantiate(properties.spawnPrefab, at + Vector3.up * 0.3f, Quaternion.identity);
                GrabbableObject clone = made.GetComponent<GrabbableObject>();

                clone.fallTime = 0f;
                clone.scrapPersistedThroughRounds = true;

                // No radar blip for the replacement.
                if (clone.radarIcon != null)
                {
                    Object.Destroy(clone.radarIcon.gameObject);
                }

                // On the ship, like the item it replaces.
                clone.isInElevator = true;
                clone.isInShipRoom = true;

                if (properties.isScrap)
                {
                    clone.SetScrapValue(scrap);
                }

                if (savesData)
                {
                    clone.LoadItemSaveData(saved);
                }

                clone.NetworkObject.Spawn(destroyWithScene: false);

                // The same item now has a new id: carry its identity over.
                TournamentCleanup.TransferIdentity(retiring, clone.NetworkObjectId);

                spawned.Add(clone);
                Plugin.Logger.LogWarning(
                    $"[ItemPlaceNet] client {forClient} never got {properties.itemName} #{retiring}; " +
                    $"respawned as #{clone.NetworkObjectId}.");
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"[ItemPlaceNet.Respawn] {e}");
            }
        }

        // Let them settle where they belong.
        if (spawned.Count > 0)
        {
            ItemSpawner.FinishPlacing(spawned);
        }
    }

    // Client side. Tell the host how many items landed, which are still
    // missing and which arrived.
    private static void Ack(int seq, int placed, int held, List<ulong> missing, List<ulong> ok)
    {
        try
        {
            NetworkManager manager = NetworkManager.Singleton;

            if (manager?.CustomMessagingManager == null || manager.IsHost)
            {
                return;
            }

            // At most 25 bytes of header (six ints and a bool) plus 8 per id; 3 missing and 7 ok
            // make 112 bytes.
            using var writer = new FastBufferWriter(32 + (missing.Count + ok.Count) * 8, Allocator.Temp);

            // Placed or held, then the missing count: what older hosts read.
            writer.WriteValueSafe(placed + held);
            writer.WriteValueSafe(missing.Count);

            // Everything from here on is the extended part.
            bool hasMissingList = true;
            writer.WriteValueSafe(in hasMissingList);
            writer.WriteValueSafe(in seq);
            writer.WriteValueSafe(in held);
            // The missing count again: an older host stops reading after the first copy, while a
            // newer one reads this copy as the length of the id list.
            writer.WriteValueSafe(missing.Count);
            foreach (ulong id in missing)
            {
                writer.WriteValueSafe(in id);
            }
            // Which items arrived, so the host stops repeating them.
            writer.WriteValueSafe(ok.Count);
            foreach (ulong id in ok)
            {
                writer.WriteValueSafe(in id);
            }

            manager.CustomMessagingManager.SendNamedMessage(AckMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[ItemPlaceNet.Ack] {e}");
        }
    }

    private static void OnPlace(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out int count);

            var placements = new List<Placement>(count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out Vector3 local);
                reader.ReadValueSafe(out int yRot);
                placements.Add(new Placement(id, local, yRot));
            }

            // From here on is NEW: older hosts simply stop writing here.
            int seq = -1;
            if (reader.TryBeginRead(sizeof(int)))
            {
                reader.ReadValue(out seq);
            }

            CoroutineRunner.Instance.StartCoroutine(Apply(placements, seq));
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[ItemPlaceNet.OnPlace] {e}");
        }
    }

    private static IEnumerator Apply(List<Placement> placements, int seq)
    {
        float until = Time.realtimeSinceStartup + ClientRetrySeconds;
        var todo = new List<Placement>(placements);
        var ok = new List<ulong>();
        int placed = 0;
        int held = 0;

        while (todo.Count > 0 && Time.realtimeSinceStartup < until)
        {
            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = todo.Count - 1; i >= 0; i--)
            {
                Result result = Place(todo[i]);

                if (result != Result.Missing)
                {
                    if (result == Result.Placed)
                    {
                        placed++;
                    }
                    if (result == Result.Held)
                    {
                        held++;
                    }

                    ok.Add(todo[i].Id);
                    todo.RemoveAt(i);
                }
            }

            if (todo.Count > 0)
            {
                // A quarter second between passes, so about 80 passes fit in the retry window.
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        // What never turned up here in time.
        List<ulong> missing = todo.ConvertAll(p => p.Id);

        if (missing.Count == 0)
        {
            Plugin.Logger.LogInfo(
                $"[ItemPlaceNet] batch #{seq}: placed {placed} item(s) on the ship" +
                (held > 0 ? $", {held} already in someone's hands (left alone)" : "") + ".");
        }
        else
        {
            Plugin.Logger.LogWarning(
                $"[ItemPlaceNet] batch #{seq}: placed {placed}; {missing.Count} never arrived after " +
                $"{ClientRetrySeconds:F0} s ({string.Join(", ", missing)}).");
        }

        // ACK EVERY TIME, even when everything was already placed: the host
        // needs to know the batch landed to stop repeating it.
        Ack(seq, placed, held, missing, ok);
    }

    private static Result Place(Placement p)
    {
        try
        {
            NetworkManager manager = NetworkManager.Singleton;
            StartOfRound round = StartOfRound.Instance;
            Transform elevator = round != null ? round.elevatorTransform : null;

            if (manager?.SpawnManager == null || elevator == null)
            {
                return Result.Missing;
            }

            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(p.Id, out NetworkObject network) || network == null)
            {
                return Result.Missing;
            }

            GrabbableObject item = network.GetComponent<GrabbableObject>();
            if (item == null)
            {
                return Result.NotOurs;
            }

            if (item.isHeld || item.isPocketed || item.playerHeldBy != null || item.heldByPlayerOnServer ||
                item.isHeldByEnemy || item.parentObject != null)
            {
                return Result.Held;
            }

            // Already there: nothing to do.
            if (item.transform.parent == elevator && item.reachedFloorTarget &&
                Vector3.Distance(item.transform.localPosition, p.Local) < 0.05f &&
                Vector3.Distance(item.targetFloorPosition, p.Local) < 0.05f)
            {
                return Result.Placed;
            }

            item.transform.SetParent(elevator, true);
            item.isInShipRoom = true;
            item.isInElevator = true;
            item.floorYRot = p.YRot;
            item.targetFloorPosition = p.Local;
            item.startFallingPosition = p.Local;
            item.transform.localPosition = p.Local;

            if (item.itemProperties != null)
            {
                item.transform.rotation = Quaternion.Euler(
                    item.itemProperties.restingRotation.x,
                    p.YRot == -1 ? item.transform.eulerAngles.y : p.YRot + item.itemProperties.floorYOffset + 90f,
                    item.itemProperties.restingRotation.z);
            }

            // Marks the fall as finished, so the item stays at the set position instead of
            // dropping from it.
            item.fallTime = 1f;
            item.reachedFloorTarget = true;
            item.hasHitGround = true;
            item.EnablePhysics(true);
            item.EnableItemMeshes(true);
            return Result.Placed;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[ItemPlaceNet.Place] {e}");
            // A failure counts as NotOurs, so the item is not retried and is reported as arrived.
            return Result.NotOurs;
        }
    }
}
