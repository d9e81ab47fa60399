using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SimpleHQ.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Features;

// Making the cruiser go away: a kit cruiser whose run ended, the host's own cruiser, or every
// cruiser at once. While anyone is still driving or inside it, they are told to get out and the
// host waits a short while before taking it away.
//
// A cruiser's physics bodies do not all live under its own transform, so simply destroying the
// outer object can leave them behind. DestroyBodies takes care of those.
internal static class CruiserService
{
    // Bumped each pass, so a wait that outlived a reset can see it has been beaten.
    private static int _gen;

    internal static bool Busy { get; private set; }

    internal static void NoteKitExtra(NetworkObject no)
    {
        if (no != null) _kitExtras.Add(no);
    }

    internal static void NoteKitCruiser(NetworkObject no)
    {
        if (no != null) _kitCruisers.Add(no.NetworkObjectId);
    }

    internal static bool IsHost =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

    internal static List<VehicleController> All() =>
        UnityEngine.Object.FindObjectsByType<VehicleController>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(v => v != null)
            .ToList();

    internal static int CountLive() => All().Count(v => v.NetworkObject != null && v.NetworkObject.IsSpawned);

    // kitOnly: the kit's ones only (the ones it spawned for a tournament), leaving the host's own.
    // returnItems: take what is in there out and put it on the ship first, so a tool a driver left
    // on the seat is not taken away with the cruiser.
    internal static void Remove(string why, bool kitOnly, bool returnItems)
    {
        if (!IsHost) return;
        // Bumping _gen here is what makes any older removal or orbit wait stand down.
        int gen = ++_gen;
        Busy = true;
        // Busy stays true until this pass finishes or a newer one replaces it.
        CoroutineRunner.Instance.StartCoroutine(RemoveRoutine(gen, why, kitOnly, returnItems));
    }

    private static IEnumerator RemoveRoutine(int gen, string why, bool kitOnly, bool returnItems)
    {
        try
        {
            // Told once, and only if there is someone in it.
            float until = Time.realtimeSinceStartup + WaitSeconds;
            bool told = false;
            while (Time.realtimeSinceStartup < until)
            {
                // Distinct because one player can count for more than one target cruiser, and
                // should be named once.
                var here = Targets(kitOnly).SelectMany(Riders).Distinct().ToList();
                if (here.Count == 0) break;

                if (!told)
                {
                    told = true;
                    ChatUtil.Send("The cruiser is being removed (" + why + "): " +
                        string.Join(", ", here.Select(r => r.playerUsername)) +
                        ", get out of it and into the ship.", broadcast: true);
                }
                yield return new WaitForSecondsRealtime(CheckEvery);
                // A newer Remove, a tournament-end wait or a reset has bumped _gen, so this pass
                // gives up without removing anything.
                if (gen != _gen) yield break;
            }
            // Also reached after a timeout or when nobody is inside. A pass superseded in the same
            // frame must still not remove.
            if (gen != _gen) yield break;

            RemoveNow(why, kitOnly, returnItems);
        }
        finally
        {
            // Only the pass that is still current clears the flag.
            if (gen == _gen) Busy = false;
        }
    }

    private static IEnumerable<VehicleController> Targets(bool kitOnly) =>
        All().Where(v => !kitOnly ||
            (v.NetworkObject != null && _kitCruisers.Contains(v.NetworkObject.NetworkObjectId)));

    // Whoever drives it, sits in it, or is standing on something that belongs to it.
    private static IEnumerable<PlayerControllerB> Riders(VehicleController v)
    {
        var sor = StartOfRound.Instance;
        if (sor?.allPlayerScripts == null) yield break;
        foreach (var p in sor.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
            // The override parent wins when set, so a player riding something attached to the
            // cruiser still counts.
            var under = p.overridePhysicsParent != null ? p.overridePhysicsParent : p.physicsParent;
            if (p == v.currentDriver || p == v.currentPassenger ||
                (under != null && under.IsChildOf(v.transform)))
                yield return p;
        }
    }

    internal static int RemoveNow(string why, bool kitOnly, bool returnItems)
    {
        int despawned = 0, destroyed = 0, returned = 0;
        var sor = StartOfRound.Instance;
        try
        {
            // Taken as a list up front, since despawning changes what All() would find mid-loop.
            foreach (var v in Targets(kitOnly).ToList())
            {
                var no = v.NetworkObject;
                // Items are moved out before the cruiser goes. Otherwise, as children of its
                // transform, they would leave with it.
                if (returnItems) returned += ReturnBedItems(v);

                if (no != null && no.IsSpawned)
                {
                    // The id is dropped before despawn, so the set never holds ids of cruisers
                    // that are gone.
                    _kitCruisers.Remove(no.NetworkObjectId);
                    no.Despawn();
                    despawned++;
                }
                else
                {
                    // Never networked, or already despawned: this copy is not part of the session.
                    UnityEngine.Object.Destroy(v.gameObject);
                    destroyed++;
                }

                DestroyBodies(v);

                if (sor != null && sor.attachedVehicle == v) sor.attachedVehicle = null;
            }

            // What the kit spawned along with its cruisers. Anything whose item is still held or
            // already in the ship stays.
            foreach (var no in _kitExtras.ToList())
            {
                // Entries that are null or already despawned are pruned instead of being despawned
                // again.
                if (no == null || !no.IsSpawned) { _kitExtras.Remove(no); continue; }
                var g = no.GetComponentInChildren<GrabbableObject>();
                // An extra with no item on it is always despawned. An item goes only if nobody
                // holds it and it is not in the ship.
                if (g == null || (!g.isHeld && !g.heldByPlayerOnServer && !g.isInShipRoom))
                {
                    no.Despawn(true);
                    _kitExtras.Remove(no);
                }
            }

            if (despawned + destroyed > 0 && sor != null)
            {
                // A kit-only pass leaves the host's own cruiser on the magnet, attached and saved;
                // otherwise the magnet state and the save's mark are cleared.
                if (!kitOnly || sor.attachedVehicle == null)
                {
                    sor.attachedVehicle = null;
                    sor.isObjectAttachedToMagnet = false;
                    ClearSavedVehicle();
                }
                // A kit-only pass may leave the host's own cruiser on the magnet, so the magnet is
                // only switched off when no live cruiser is left.
                if (!kitOnly || CountLive() == 0) CoroutineRunner.Instance.StartCoroutine(MagnetOffSoon(sor));

                Plugin.Logger.LogInfo(
                    $"[Cruiser] removed {despawned} vehicle(s)" +
                    (destroyed > 0 ? $" and {destroyed} leftover copy(ies)" : "") +
                    (returned > 0 ? $", {returned} item(s) from the bed put on the ship" : "") +
                    $" ({why}).");
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[CruiserService.RemoveNow] {e}"); }
        // Counts vehicles handled before any exception, so a failure partway can still return a
        // number above zero.
        return despawned + destroyed;
    }

    // Loose items inside the cruiser that nobody holds: put on the ship, spread in a small spiral
    // around the middle of the ship's room, and synced to everyone.
    private static int ReturnBedItems(VehicleController v)
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return 0;
        var all = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
        var inside = all.Where(o => o != null && o.NetworkObject != null && o.NetworkObject.IsSpawned
            && !o.isHeld && !o.isHeldByEnemy && !o.heldByPlayerOnServer
            && o.transform.IsChildOf(v.transform)).ToList();
        if (inside.Count == 0) return 0;

        // Falls back to the elevator position when the room bounds are missing.
        var basePos = sor.shipInnerRoomBounds != null
            ? sor.shipInnerRoomBounds.bounds.center : sor.elevatorTransform.position;
        var placed = new List<ItemPlaceNet.Placement>();
        int n = 0;
        foreach (var g in inside)
        {
            // Spiral spread: each item turns about 2.4 rad further, and its radius is 0.3·√n. n is
            // bumped before the root, so the first item sits at angle 0 and radius 0.3, and the
            // second at 2.4 rad and about 0.42.
            float a = (n++) * 2.39996f;   // golden angle
            float r = 0.3f * UnityEngine.Mathf.Sqrt(n);
            var pos = ItemSpawner.SnapToFloor(basePos + new Vector3(
                UnityEngine.Mathf.Cos(a) * r, 0f, UnityEngine.Mathf.Sin(a) * r));
            ItemSpawner.PlaceOnShipSynced(g, pos);
            placed.Add(new ItemPlaceNet.Placement(g.NetworkObjectId,
                g.targetFloorPosition, g.floorYRot));
        }
        // One broadcast for all items, after each is placed on the host.
        ItemPlaceNet.Broadcast(placed);
        return inside.Count;
    }

    internal static void DestroyBodies(VehicleController v)
    {
        if (v == null)
            return;

        Rigidbody[] bodies =
        {
            v.ragdollPhysicsBody,
            v.windwiperPhysicsBody1,
            v.windwiperPhysicsBody2,
        };

        foreach (var body in bodies)
        {
            if (body == null)
                continue;

            // Bodies still under the vehicle's transform go with the vehicle's own object. Only
            // bodies parented elsewhere would be left behind, so only those are destroyed here.
            if (body.transform.parent == v.transform)
                continue;

            // Covers bodies nested deeper than a direct child, which the parent check above
            // misses.
            if (body.transform.IsChildOf(v.transform))
                continue;

            UnityEngine.Object.Destroy(body.gameObject);
        }
    }

    private static IEnumerator MagnetOffSoon(StartOfRound sor)
    {
        // Despawn and Destroy do not take effect at once, so the count is checked again after half
        // a second before the magnet goes off.
        yield return new WaitForSecondsRealtime(0.5f);
        if (sor != null && CountLive() == 0) MagnetOffEverywhere(sor);
    }

    private static void MagnetOffEverywhere(StartOfRound sor)
    {
        sor.attachedVehicle = null;
        sor.isObjectAttachedToMagnet = false;
        if (sor.magnetLever != null)
        {
            sor.magnetLever.initialBoolState = false;
            sor.magnetLever.setInitialState = true;
            sor.magnetLever.SetInitialState();
            sor.magnetLever.UpdateAnimClientRpc(false, false, -1);
        }
        sor.magnetOn = false;
        sor.SetMagnetOnClientRpc(false);
    }

    // The save file remembers the attached vehicle's id; once the cruiser is gone that mark is
    // dropped. Challenge files are left alone.
    private static void ClearSavedVehicle()
    {
        try
        {
            var gnm = GameNetworkManager.Instance;
            var sor = StartOfRound.Instance;
            // Without a save file name there is nothing to clear. Challenge files are skipped on
            // purpose.
            if (gnm == null || sor == null || sor.isChallengeFile || string.IsNullOrEmpty(gnm.currentSaveFileName))
                return;
            if (ES3.KeyExists("AttachedVehicleID", gnm.currentSaveFileName) &&
                ES3.Load("AttachedVehicleID", gnm.currentSaveFileName, -1) != -1)
            {
                ES3.Save("AttachedVehicleID", -1, gnm.currentSaveFileName);
                Plugin.Logger.LogInfo("[Cruiser] save no longer has an attached vehicle.");
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[CruiserService.ClearSavedVehicle] {e}"); }
    }

    // A tournament's cruisers go once the ship is back in orbit.
    internal static void OnTournamentEnd()
    {
        // Nothing to do unless the kit spawned cruisers. Clients never run this.
        if (!IsHost || _kitCruisers.Count == 0) return;
        int gen = ++_gen;
        // A removal this bump stops never clears Busy itself, and waiting for orbit is no removal.
        Busy = false;
        CoroutineRunner.Instance.StartCoroutine(WhenInOrbit(gen));
    }

    private static IEnumerator WhenInOrbit(int gen)
    {
        var sor = StartOfRound.Instance;
        while (sor != null && (!sor.inShipPhase || sor.travellingToNewLevel))
        {
            yield return new WaitForSecondsRealtime(1f);
            // Another pass started, or a new tournament is running.
            if (gen != _gen || TournamentInfo.Active) yield break;
        }
        // Checked again because the loop may not run at all, for example when already in orbit or
        // when sor is null.
        if (gen == _gen && !TournamentInfo.Active)
            Remove("the tournament ended", true, true);
    }

    internal static void ResetSession()
    {
        _kitCruisers.Clear();
        _kitExtras.Clear();
        // Running waits see the change and stop. They then leave Busy alone, which is why it is
        // cleared here.
        _gen++;
        Busy = false;
    }

    private const float CheckEvery = 0.5f;
    private const float WaitSeconds = 10f;

    // networkObjectIds, and not a list of objects: an id is what the vehicle is still known by
    // once it has gone.
    private static readonly HashSet<ulong> _kitCruisers = new HashSet<ulong>();

    // What the kit spawned for a round besides its cruisers.
    private static readonly List<NetworkObject> _kitExtras = new List<NetworkObject>();
}

[HarmonyLib.HarmonyPatch(typeof(VehicleController), "OnDisable")]
internal static class VehicleBodiesPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(VehicleController __instance)
    {
        try
        {
            if (__instance != null &&
                (__instance.NetworkObject == null || !__instance.NetworkObject.IsSpawned))
            {
                // Runs only for copies that are not spawned, which Despawn never reaches. It
                // catches their stray bodies whenever the object is disabled, including by a plain
                // Destroy.
                CruiserService.DestroyBodies(__instance);
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[VehicleBodiesPatch] {e}"); }
    }
}
