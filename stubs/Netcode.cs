// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and its allocator enum
// (Unity.Collections). One process: this machine is the host, or plays a client while IsServer is
// false; a named message sent to the server reaches the handler registered under its name here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public bool IsClient { get; set; }
        public ulong LocalClientId { get; set; }
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsHost = IsClient = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(prefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        readonly List<GameObject> _prefabs = new List<GameObject>();
        internal void Add(GameObject prefab) { if (!_prefabs.Contains(prefab)) _prefabs.Add(prefab); }
        public bool Contains(GameObject prefab) => _prefabs.Contains(prefab);
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager _manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        // Only the server's side is in this process, so only a message to it arrives.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == NetworkManager.ServerClientId && _handlers.TryGetValue(messageName, out var handler))
                handler(_manager.LocalClientId, new FastBufferReader(messageStream.ToArray()));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly List<byte> _bytes;

        /// <summary>
        /// The size, the allocator and maxSize are ignored, and the list grows without limit.
        /// Netcode's writer is bounded by its size, and its WriteValueSafe throws OverflowException
        /// past that.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { _bytes = new List<byte>(size); }

        public void WriteValueSafe<T>(in T value) where T : unmanaged =>
            _bytes.AddRange(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).ToArray());

        internal byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] _bytes;
        int _position;

        internal FastBufferReader(byte[] bytes) { _bytes = bytes; _position = 0; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (_position + size > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_bytes.AsSpan(_position, size));
            _position += size;
        }

        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong _nextId;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => IsSpawned && NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        // The server spawns it for every machine, owning it itself.
        public void Spawn(bool destroyWithScene = false)
        {
            // There is no check that the caller is the server, and destroyWithScene is ignored;
            // Netcode throws NotServerException when a client calls Spawn.
            NetworkObjectId = ++_nextId;
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public virtual void OnDestroy() { }
    }
}
