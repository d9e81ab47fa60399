// Stand-in for Unity Netcode for GameObjects (see README): NetworkManager (one machine's role: host or
// client, its client id, the connected ids), the spawned-object table shared by the world, NetworkObject
// (Spawn gives the next id, Despawn takes it out), NetworkBehaviour, NetworkObjectReference,
// NetworkVariable and the RPC attributes. No real network; messages go through StubNetwork.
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
        public bool IsListening { get; set; }
        public bool IsConnectedClient { get; set; }
        public bool ShutdownInProgress { get; set; }
        public ulong LocalClientId { get; set; }

        /// <summary>The host plus the joined players. An IReadOnlyList in Netcode; a List here so the
        /// host's part can Add / Remove ids (or use StubAddClient / StubRemoveClient).</summary>
        public List<ulong> ConnectedClientsIds => _clientIds;

        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        /// <summary>Stand-in control: plays the role of the host (client id 0, itself connected).</summary>
        public void StubStartHost()
        {
            IsHost = IsServer = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            if (!_clientIds.Contains(ServerClientId)) _clientIds.Insert(0, ServerClientId);
        }

        /// <summary>Stand-in control: plays a joined client's machine with that client id.</summary>
        public void StubStartClient(ulong clientId)
        {
            IsHost = IsServer = false;
            IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = clientId;
            if (!_clientIds.Contains(ServerClientId)) _clientIds.Insert(0, ServerClientId);
            if (!_clientIds.Contains(clientId)) _clientIds.Add(clientId);
        }

        /// <summary>Stand-in control: a client id joins the connected list (no callback is raised).</summary>
        public void StubAddClient(ulong clientId)
        {
            if (!_clientIds.Contains(clientId)) _clientIds.Add(clientId);
        }

        /// <summary>Stand-in control: a client id leaves the connected list (no callback is raised).</summary>
        public bool StubRemoveClient(ulong clientId) => _clientIds.Remove(clientId);

        /// <summary>Stand-in control: raise OnClientConnectedCallback.</summary>
        public void StubRaiseClientConnected(ulong clientId) => OnClientConnectedCallback?.Invoke(clientId);

        /// <summary>Stand-in control: raise OnClientDisconnectCallback.</summary>
        public void StubRaiseClientDisconnected(ulong clientId) => OnClientDisconnectCallback?.Invoke(clientId);

        /// <summary>Stand-in control: raise OnServerStarted.</summary>
        public void StubRaiseServerStarted() => OnServerStarted?.Invoke();

        public bool StartHost() { StubStartHost(); OnServerStarted?.Invoke(); return true; }
        public bool StartClient() { IsClient = true; IsListening = true; return true; }
        public void Shutdown(bool discardMessageQueue = false)
        {
            IsHost = IsServer = IsClient = IsListening = IsConnectedClient = false;
            _clientIds.Clear();
        }

        internal static void StubReset()
        {
            Singleton = null;
            _spawned.Clear();
            _nextObjectId = 1;
        }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public uint? PlayerPrefabHash;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }
    }

    public class NetworkSpawnManager
    {
        /// <summary>Every spawned object by id (one table for the whole world).</summary>
        public Dictionary<ulong, NetworkObject> SpawnedObjects => NetworkManager._spawned;
        public HashSet<NetworkObject> SpawnedObjectsList => new HashSet<NetworkObject>(NetworkManager._spawned.Values);
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        [StubNoClone] private bool _isSpawned;
        [StubNoClone] private ulong _id;

        public ulong NetworkObjectId => _id;
        public bool IsSpawned => _isSpawned && !_destroyed;
        public ulong OwnerClientId { get; set; }
        public bool DestroyWithScene { get; set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsPlayerObject { get; set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        /// <summary>Gives the next network id and enters the world's spawned table.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned)
            {
                StubEngine.Report("NetworkObject.Spawn", new InvalidOperationException($"{name} is already spawned."));
                return;
            }
            DestroyWithScene = destroyWithScene;
            _id = NetworkManager._nextObjectId++;
            _isSpawned = true;
            NetworkManager._spawned[_id] = this;
            foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                try { nb.OnNetworkSpawn(); }
                catch (Exception e) { StubEngine.Report($"OnNetworkSpawn of {nb}", e); }
            }
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            OwnerClientId = clientId;
            Spawn(destroyWithScene);
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
        public void RemoveOwnership() => OwnerClientId = NetworkManager.ServerClientId;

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
            foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                try { nb.OnNetworkDespawn(); }
                catch (Exception e) { StubEngine.Report($"OnNetworkDespawn of {nb}", e); }
            }
        }

        internal override void StubOnDestroyed() => StubLeaveTable();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => NetworkObject != null ? NetworkObject.IsOwner : IsServer;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool HasNetworkObject => NetworkObject != null;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        private ulong _networkObjectId;

        public ulong NetworkObjectId
        {
            get => _networkObjectId;
            internal set => _networkObjectId = value;
        }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            _networkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject == null ? null : gameObject.GetComponent<NetworkObject>()) { }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = NetworkManager._spawned.TryGetValue(_networkObjectId, out var o) && o != null ? o : null;
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);

        public static implicit operator NetworkObject(NetworkObjectReference reference)
            => reference.TryGet(out var o) ? o : null;

        public static implicit operator GameObject(NetworkObjectReference reference)
            => reference.TryGet(out var o) ? o.gameObject : null;

        public bool Equals(NetworkObjectReference other) => _networkObjectId == other._networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && Equals(r);
        public override int GetHashCode() => _networkObjectId.GetHashCode();
    }

    public enum NetworkVariableReadPermission { Everyone = 0, Owner = 1 }
    public enum NetworkVariableWritePermission { Server = 0, Owner = 1 }

    public class NetworkVariable<T> : IStubFieldClone
    {
        private T _value;

        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        object IStubFieldClone.StubCloneField() => new NetworkVariable<T>(_value);
    }

    public enum RpcDelivery { Reliable = 0, Unreliable = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcSendParams { }
    public struct ServerRpcParams
    {
        public ServerRpcSendParams Send;
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }
    public struct ClientRpcReceiveParams { }
    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
        public ClientRpcReceiveParams Receive;
    }
}
