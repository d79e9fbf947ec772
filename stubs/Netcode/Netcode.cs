// Stand-in for Unity.Netcode and Unity.Collections: managers in one process pass named messages to each other
// synchronously; a host takes client id 0, each client that connects to it the next id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory,
        ClearMemory,
    }

    public partial struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            // The options argument is ignored and the array always starts zeroed, whereas Unity
            // leaves the contents undefined for UninitializedMemory.
            _items = new T[length];
        }

        public bool IsCreated => _items != null;
        public int Length => _items?.Length ?? 0;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private readonly List<NetworkManager> _peers = new List<NetworkManager>();
        private NetworkManager _server;
        private ulong _nextClientId = 1;

        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds =>
            IsServer ? new[] { LocalClientId }.Concat(_peers.Select(p => p.LocalClientId)).ToList() : (IReadOnlyList<ulong>)Array.Empty<ulong>();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        public bool StartHost()
        {
            IsServer = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Connects this manager, as a client, to a host manager of this process.</summary>
        public bool StartClient(NetworkManager host)
        {
            IsClient = IsListening = true;
            IsServer = false;
            CustomMessagingManager = new CustomMessagingManager(this);
            _server = host;
            LocalClientId = host._nextClientId++;
            host._peers.Add(this);
            IsConnectedClient = true;
            host.OnClientConnectedCallback?.Invoke(LocalClientId);
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown()
        {
            // Teardown, callbacks included, happens within this call, whereas Unity Netcode
            // finishes a shutdown later in the frame.
            if (_server != null)
            {
                _server._peers.Remove(this);
                _server.OnClientDisconnectCallback?.Invoke(LocalClientId);
                _server = null;
            }

            foreach (NetworkManager peer in _peers.ToArray())
            {
                peer.Shutdown();
                peer.OnClientDisconnectCallback?.Invoke(peer.LocalClientId);
            }

            IsServer = IsClient = IsListening = IsConnectedClient = false;
            CustomMessagingManager = null;
        }

        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        /// <summary>The host drops one client: the client is shut down with the reason.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            NetworkManager peer = _peers.FirstOrDefault(p => p.LocalClientId == clientId);
            DisconnectReason = reason;
            if (peer != null)
            {
                peer.DisconnectReason = reason;
                peer.Shutdown();
            }
        }

        public string DisconnectReason { get; private set; }

        internal IEnumerable<NetworkManager> Session()
        {
            NetworkManager server = _server ?? this;
            yield return server;
            foreach (NetworkManager peer in server._peers)
            {
                yield return peer;
            }
        }
    }

    public partial class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // Delivery happens synchronously within this call, and the networkDelivery argument is
            // ignored; in Unity Netcode messages go over the transport and arrive on a later
            // network update.
            foreach (NetworkManager target in _owner.Session().Where(m => m.LocalClientId == clientId).ToArray())
            {
                target.CustomMessagingManager?.Deliver(messageName, _owner.LocalClientId, messageStream.ToArray());
            }
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (NetworkManager target in _owner.Session().ToArray())
            {
                target.CustomMessagingManager?.Deliver(messageName, _owner.LocalClientId, messageStream.ToArray());
            }
        }

        private void Deliver(string messageName, ulong sender, byte[] payload)
        {
            if (_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(sender, new FastBufferReader(payload));
            }
        }
    }

    public partial struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives
        {
        }

        private List<byte> _bytes;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _bytes = new List<byte>(size);
            _maxSize = maxSize < size ? size : maxSize;
        }

        public int Length => _bytes?.Count ?? 0;

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged
        {
            T copy = value;
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray());
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            Write(value.Skip(offset).Take(size < 0 ? value.Length - offset : size).ToArray());
        }

        private void Write(byte[] data)
        {
            if (_bytes.Count + data.Length > _maxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }

            _bytes.AddRange(data);
        }

        public byte[] ToArray() => _bytes?.ToArray() ?? Array.Empty<byte>();

        public void Dispose() => _bytes = null;
    }

    public partial struct FastBufferReader : IDisposable
    {
        private readonly byte[] _bytes;

        public FastBufferReader(byte[] bytes)
        {
            _bytes = bytes;
            Position = 0;
        }

        public int Length => _bytes.Length;
        public int Position { get; private set; }

        public bool TryBeginRead(int bytes) => Position + bytes <= _bytes.Length;

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (typeof(T) == typeof(bool))
            {
                size = 1;
            }

            if (Position + size > _bytes.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }

            value = MemoryMarshal.Read<T>(_bytes.AsSpan(Position, size));
            Position += size;
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (Position + size > _bytes.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }

            Array.Copy(_bytes, Position, value, offset, size);
            Position += size;
        }

        public void Dispose()
        {
        }
    }
}

namespace Unity.Netcode
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        /// <summary>
        /// Unlike Unity Netcode, where IsOwner is true only when the local client owns this
        /// NetworkObject, this stub equates ownership with being the server, so a client never owns
        /// anything.
        /// </summary>
        public bool IsOwner => IsServer;
    }

    public partial class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public partial class NetworkObject : MonoBehaviour
    {
        private static ulong _nextId = 1;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            // No server check is made here and ids come from one counter shared by the whole
            // process, whereas Unity Netcode refuses a spawn on a client.
            NetworkObjectId = _nextId++;
            IsSpawned = true;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }
}
