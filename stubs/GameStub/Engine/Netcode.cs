// Stand-in for Unity Netcode for GameObjects (see README): NetworkManager (one machine's role: host or
// client, its client id, the connected ids), the spawned-object table shared by the world, NetworkObject
// (Spawn gives the next id, Despawn takes it out), NetworkBehaviour, NetworkObjectReference,
// and NetworkVariable. No real network; messages go through StubNetwork.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0UL;

        /// <summary>This machine's network manager; the host's part sets it (Awake also sets it when empty).</summary>
        public static NetworkManager Singleton { get; set; }

        // The world's spawned objects: one table for every role, since the world stays across a
        // role switch.
        internal static readonly Dictionary<ulong, NetworkObject> _spawned = new Dictionary<ulong, NetworkObject>();
        internal static ulong _nextObjectId = 1;

        private readonly List<ulong> _clientIds = new List<ulong>();

        public bool IsHost { get; set; }
        public bool IsServer { get; set; }
        public bool IsClient { get; set; }
        public ulong LocalClientId { get; set; }

        /// <summary>The host plus the joined players. An IReadOnlyList in Netcode; a List here so the
        /// host's part can Add / Remove ids.</summary>
        public List<ulong> ConnectedClientsIds => _clientIds;

        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        internal static void StubReset()
        {
            Singleton = null;
            _spawned.Clear();
            _nextObjectId = 1;
        }

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
        }
    }

    public class NetworkSpawnManager
    {
        /// <summary>Every spawned object by id (one table for the whole world).</summary>
        public Dictionary<ulong, NetworkObject> SpawnedObjects => NetworkManager._spawned;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        [StubNoClone] private bool _isSpawned;
        [StubNoClone] private ulong _id;

        public ulong NetworkObjectId => _id;
        public bool IsSpawned => _isSpawned && !_destroyed;

        /// <summary>Gives the next network id and enters the world's spawned table.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned)
            {
                StubEngine.Report("NetworkObject.Spawn", new InvalidOperationException($"{name} is already spawned."));
                return;
            }
            _id = NetworkManager._nextObjectId++;
            _isSpawned = true;
            NetworkManager._spawned[_id] = this;
        }

        /// <summary>Leaves the spawned table; destroys the GameObject when asked.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                StubEngine.Report("NetworkObject.Despawn", new InvalidOperationException($"{name} is not spawned."));
                return;
            }
            StubLeaveTable();
            if (destroy) UnityEngine.Object.Destroy(gameObject);
        }

        private void StubLeaveTable()
        {
            if (!_isSpawned) return;
            _isSpawned = false;
            if (NetworkManager._spawned.TryGetValue(_id, out var o) && ReferenceEquals(o, this)) NetworkManager._spawned.Remove(_id);
        }

        internal override void StubOnDestroyed() => StubLeaveTable();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public struct NetworkObjectReference
    {
        private ulong _networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            _networkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = NetworkManager._spawned.TryGetValue(_networkObjectId, out var o) && o != null ? o : null;
            return networkObject != null;
        }
    }

    public class NetworkVariable<T> : IStubFieldClone
    {
        private T _value;

        public NetworkVariable(T value = default)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set => _value = value;
        }

        object IStubFieldClone.StubCloneField() => new NetworkVariable<T>(_value);
    }
}
