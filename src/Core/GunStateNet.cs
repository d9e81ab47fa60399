using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core
{
    // The in-world state of the shotguns: how many shells are loaded and whether the
    // safety is on. The game tracks both, but never tells the clients (only local
    // scripts mutate them), so a pickup shows shells that do not exist and prompts
    // that cannot work. The host broadcasts the state whenever it draws in.
    internal static class GunStateNet
    {
        internal const string Msg = "SimpleHQ.GunSafety";

        private static readonly HashSet<ulong> _applied = new HashSet<ulong>();

        // The prefab's own safety setting, per item name.
        private static readonly Dictionary<string, bool> _prefabSafety = new Dictionary<string, bool>();

        internal static void Register()
        {
            try
            {
                // Clearing on each register means a new session applies every gun again.
                _applied.Clear();
                NetworkManager nm = NetworkManager.Singleton;
                // Only clients listen. The host is the one that sends the state and never applies
                // it.
                if (nm?.CustomMessagingManager == null || nm.IsHost) return;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnState);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GunStateNet.Register] {ex}"); }
        }

        // Host only: the shotguns start with the safety on when every client has the
        // plugin, otherwise as the prefab has it, so a gun reads the same everywhere.
        internal static void AfterSpawn(List<GrabbableObject> items)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return;

            List<ShotgunItem> guns = items.OfType<ShotgunItem>().Where(g => g != null).ToList();
            if (guns.Count == 0) return;

            bool everyone = TournamentNet.AllClientsHave(HelloProto);
            foreach (ShotgunItem gun in guns)
            {
                // When not everyone has the plugin, the prefab's setting is used so that clients
                // without it, which never receive the message, see the same safety.
                bool want = everyone || PrefabSafety(gun);
                if (gun.safetyOn != want) gun.safetyOn = want;
            }

            if (!everyone)
            {
                Plugin.Logger.LogWarning($"[GunState] {guns.Count} shotgun(s) start with the safety as the prefab has it " +
                    "(a player without SimpleHQ 0.4.14 can't be told otherwise, and a gun must read the same everywhere).");
                if (TournamentInfo.Active)
                    ChatUtil.Send(
                        "Shotguns start with the safety OFF this time (not everyone has SimpleHQ 0.4.14): pick them up and press Q.",
                        broadcast: true);
            }
            CoroutineRunner.Instance.StartCoroutine(SendAfterSpawn(guns));
        }

        // Resent a few times: the items settle and the clients draw in at different times.
        private static System.Collections.IEnumerator SendAfterSpawn(List<ShotgunItem> guns)
        {
            // The sends go out at about 1.2 s, 4.2 s and 14.2 s after spawn, in real time. Each
            // send re-filters to guns that are still spawned.
            foreach (float wait in new[] { 1.2f, 3f, 10f })
            {
                yield return new WaitForSecondsRealtime(wait);
                Send(guns.Where(g => g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned).ToList());
            }
        }

        // A client asked for the gun state: sent to it alone, forced.
        internal static void OnClientAsked(ulong client)
        {
            try
            {
                List<ShotgunItem> guns = UnityEngine.Object.FindObjectsByType<ShotgunItem>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                    .Where(g => g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned).ToList();
                // This reply goes to the asking client alone and is forced, so ids that client
                // already applied are sent again.
                if (guns.Count > 0) Send(guns, force: true, to: client);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GunState.OnClientAsked] {ex}"); }
        }

        private static bool PrefabSafety(ShotgunItem g)
        {
            var ip = g.itemProperties;
            if (ip?.spawnPrefab == null) return false;
            // The cache is keyed by item name, so each prefab is looked up only once. A gun
            // without a spawn prefab reads as safety off and is not cached.
            if (!_prefabSafety.TryGetValue(ip.itemName, out bool safe))
            {
                ShotgunItem prefab = ip.spawnPrefab.GetComponent<ShotgunItem>();
                safe = prefab != null && prefab.safetyOn;
                _prefabSafety[ip.itemName] = safe;
            }
            return safe;
        }

        // Message: force (resync for one client), count, then [objectId:u64, shells:i32, safety:bool] per gun.
        // Without force, a client applies each gun only once.
        private static void Send(List<ShotgunItem> guns, bool force = false, ulong? to = null)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm?.CustomMessagingManager == null || !nm.IsHost || guns.Count == 0) return;
                // With only the host connected there is nobody to tell, so nothing is built or
                // sent.
                if (nm.ConnectedClientsIds.Count <= 1) return;

                // Initial size: force, count and slack fit in 16 bytes, and each gun needs 8 + 4 +
                // 1 = 13 bytes, rounded to 16. With 3 guns that is 64 bytes.
                using (var w = new FastBufferWriter(16 + guns.Count * 16, Allocator.Temp))
                {
                    w.WriteValueSafe(force);
                    w.WriteValueSafe(guns.Count);
                    foreach (ShotgunItem g in guns)
                    {
                        w.WriteValueSafe(g.NetworkObjectId);
                        // Shells are clamped to 0..2 before sending, and again on receipt, so a
                        // bad value never reaches a gun.
                        w.WriteValueSafe(Mathf.Clamp(g.shellsLoaded, 0, 2));
                        w.WriteValueSafe(g.safetyOn);
                    }
                    if (to.HasValue) nm.CustomMessagingManager.SendNamedMessage(Msg, to.Value, w);
                    else nm.CustomMessagingManager.SendNamedMessageToAll(Msg, w);
                    Plugin.Logger.LogInfo("[GunState] " + (force ? $"resync for client {to}" : "spawn") + ": " +
                        string.Join(", ", guns.Select(g => $"#{g.NetworkObjectId}={g.shellsLoaded}/{(g.safetyOn ? "safe" : "OFF")}")));
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GunState.Send] {ex}"); }
        }

        internal const byte HelloProto = 14;     // the hello's protocol byte
        /// <summary>
        /// This value is sent in the hello byte. It must match what the host's hello handler routes
        /// to OnClientAsked.
        /// </summary>
        internal const byte HelloAskGuns = 114;  // a client is asking for the gun state

        // A client (not the host) asks the host for the gun state.
        internal static void AfterVanillaItemSync()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Pure clients only. The host already has the state.
            if (nm == null || nm.IsHost || !nm.IsClient) return;
            TournamentNet.SendHello(HelloAskGuns);
        }

        private static void OnState(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out bool force);
                reader.ReadValueSafe(out int count);
                Dictionary<ulong, NetworkObject> spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    reader.ReadValueSafe(out int shells);
                    reader.ReadValueSafe(out bool safety);
                    // Ids this client has not spawned yet are skipped, but their fields are still
                    // read so the reader stays aligned on the next gun.
                    if (spawned == null || !spawned.TryGetValue(id, out NetworkObject no) || no == null) continue;
                    ShotgunItem g = no.GetComponent<ShotgunItem>();
                    if (g == null) continue;
                    // Without force, a gun id already applied is skipped, so the repeated spawn
                    // sends never override a client's later state. A forced resync ignores this
                    // and re-applies every gun.
                    if (!force && _applied.Contains(id)) continue;
                    _applied.Add(id);
                    // Shell count is left alone while the gun reloads or while the local player
                    // holds it, since the local script owns the count then and an older value
                    // would undo a shot or a reload.
                    if (!g.isReloading && (local == null || g.playerHeldBy != local))
                        g.shellsLoaded = Mathf.Clamp(shells, 0, 2);
                    if (g.safetyOn != safety)
                    {
                        // Show the button prompt too (the script tells it when the
                        // player changes the safety themselves).
                        g.safetyOn = safety;
                        // The prompt is refreshed only when the local player holds this gun as the
                        // current item.
                        if (local != null && g.playerHeldBy == local && local.currentlyHeldObjectServer == g)
                            g.SetControlTipsForItem();
                    }
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GunState.OnState] {ex}"); }
        }
    }

    // After the vanilla unlockables sync, a client asks the host for the gun state.
    [HarmonyPatch(typeof(StartOfRound), "SyncShipUnlockablesClientRpc")]
    internal static class GunJoinSyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { GunStateNet.AfterVanillaItemSync(); }
            catch (Exception ex) { Plugin.Logger.LogError($"[GunJoinSyncPatch] {ex}"); }
        }
    }
}
