// Stand-in for Unity Netcode for GameObjects and Unity.Collections (not the real library): managers,
// named messages with real bytes, spawned-object registry and behaviours.
//
// In-process loopback (how a host program runs a host and a client in one process):
//   var host = new GameObject("Host").AddComponent<NetworkManager>();   // or new NetworkManager()
//   var client = new GameObject("Client").AddComponent<NetworkManager>();
//   host.StartHost();               // server + local client, LocalClientId 0
//   client.StartClient(host);       // joins host; gets LocalClientId 1, 2, ...
//   NetworkManager.Singleton = client;   // or client.SetSingleton(): the manager the plug-in sees
//   ... SendNamedMessage queues a copy of the bytes in the receiver's inbox ...
//   NetworkManager.PumpAll();        // delivers queued messages of every manager until none are left
// Delivery: queued by default; each manager delivers its inbox in its Update() (so an engine frame
// driver that updates MonoBehaviours pumps it), in ProcessIncoming(), or in NetworkManager.PumpAll().
// Set NetworkManager.ImmediateDelivery = true to run receive handlers inside the send call instead.
// Disconnects: client.Shutdown() / host.DisconnectClient(id) / host.Shutdown() fire OnClientDisconnectCallback
// on the server (with the client's id) and on a client that the server dropped (with its own id).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

    /// <summary>Network time: seconds since the server started.</summary>
    public readonly struct NetworkTime
    {
        public double Time { get; }
        public NetworkTime(double time) { Time = time; }
    }

    public class NetworkClient { }

    /// <summary>The spawned-object registry; one table shared by every manager of the process (one world).</summary>
    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects => NetworkObject.SpawnedById;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        static readonly List<NetworkManager> listening = new List<NetworkManager>();

        /// <summary>The manager the game and plug-ins talk to. The host program may switch it freely.</summary>
        public static NetworkManager Singleton { get; set; }
        /// <summary>Run receive handlers inside SendNamedMessage instead of queueing (default false).</summary>
        public static bool ImmediateDelivery { get; set; }

        readonly Dictionary<ulong, NetworkManager> peers = new Dictionary<ulong, NetworkManager>();
        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        readonly Queue<(ulong Sender, string Name, byte[] Bytes)> inbox = new Queue<(ulong, string, byte[])>();
        NetworkManager server;
        ulong nextClientId = 1;
        double startTime;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Math.Max(0, Now - (server ?? this).startTime) : 0);

        /// <summary>Server only (NotServerException on a client), like the real one.</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => ServerOnly(clients, nameof(ConnectedClients));
        public IReadOnlyList<ulong> ConnectedClientsIds => ServerOnly(clients.Keys.ToList(), nameof(ConnectedClientsIds));

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;

        static double Now => Time.realtimeSinceStartupAsDouble;

        T ServerOnly<T>(T value, string name)
        {
            if (!IsServer) throw new NotServerException(name + " should only be accessed on server.");
            return value;
        }

        public void SetSingleton() => Singleton = this;

        void Listen(bool server, bool client)
        {
            if (IsListening) throw new InvalidOperationException("This NetworkManager is already listening; call Shutdown first.");
            IsServer = server; IsClient = client; IsListening = true; ShutdownInProgress = false;
            CustomMessagingManager = new CustomMessagingManager(this);
            startTime = Now;
            if (!listening.Contains(this)) listening.Add(this);
            if (Singleton == null) Singleton = this;
        }

        /// <summary>Server plus local client with id 0.</summary>
        public bool StartHost()
        {
            Listen(true, true);
            LocalClientId = ServerClientId;
            IsConnectedClient = true;
            clients[ServerClientId] = new NetworkClient();
            peers[ServerClientId] = this;
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Joins the given in-process server (which must be listening as server or host).</summary>
        public bool StartClient(NetworkManager host)
        {
            if (host == null || !host.IsListening || !host.IsServer)
                throw new InvalidOperationException("No listening in-process server to connect to.");
            Listen(false, true);
            server = host;
            LocalClientId = host.nextClientId++;
            IsConnectedClient = true;
            peers[ServerClientId] = host;
            host.peers[LocalClientId] = this;
            host.clients[LocalClientId] = new NetworkClient();
            OnClientStarted?.Invoke();
            host.OnClientConnectedCallback?.Invoke(LocalClientId);
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        /// <summary>Server: drops a client (both sides get OnClientDisconnectCallback with its id).</summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!IsServer) throw new NotServerException("Only the server can disconnect clients.");
            if (clientId == LocalClientId && IsHost) return;
            if (!clients.Remove(clientId)) return;
            peers.TryGetValue(clientId, out NetworkManager remote);
            peers.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
            if (remote != null && remote != this) remote.Dropped();
        }

        void Dropped()
        {
            ulong id = LocalClientId;
            IsConnectedClient = false;
            OnClientDisconnectCallback?.Invoke(id);
            Stop(false);
        }

        /// <summary>Stops listening. A server drops all its clients first; a client leaves its server.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            if (IsServer)
            {
                foreach (ulong id in clients.Keys.ToList()) if (id != LocalClientId || !IsHost) DisconnectClient(id);
            }
            else if (server != null && server.clients.Remove(LocalClientId))
            {
                server.peers.Remove(LocalClientId);
                server.OnClientDisconnectCallback?.Invoke(LocalClientId);
            }
            Stop(IsHost);
        }

        void Stop(bool wasHost)
        {
            bool wasServer = IsServer, wasClient = IsClient;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            ShutdownInProgress = false;
            CustomMessagingManager = null;
            peers.Clear(); clients.Clear(); inbox.Clear();
            server = null; nextClientId = 1; LocalClientId = 0;
            listening.Remove(this);
            if (wasServer) OnServerStopped?.Invoke(wasHost);
            if (wasClient) OnClientStopped?.Invoke(wasHost);
        }

        internal void Send(string name, ulong target, byte[] bytes)
        {
            if (!IsListening) throw new NotListeningException("The NetworkManager is not listening; start a server, host or client first.");
            if (!IsServer && target != ServerClientId)
                throw new InvalidOperationException("A client can only send messages to the server (ServerClientId).");
            if (!peers.TryGetValue(target, out NetworkManager receiver)) return;   // unknown / gone: dropped
            receiver.inbox.Enqueue((LocalClientId, name, bytes));
            if (ImmediateDelivery) receiver.ProcessIncoming();
        }

        /// <summary>Delivers every queued message to its registered handler (unhandled names are dropped).</summary>
        public int ProcessIncoming()
        {
            int delivered = 0;
            while (inbox.Count > 0 && IsListening)
            {
                var (sender, name, bytes) = inbox.Dequeue();
                CustomMessagingManager?.Deliver(sender, name, bytes);
                delivered++;
            }
            return delivered;
        }

        /// <summary>Delivers queued messages of every listening manager, repeating while replies arrive (bounded).</summary>
        public static int PumpAll(int maxRounds = 64)
        {
            int total = 0;
            for (int round = 0; round < maxRounds; round++)
            {
                int delivered = 0;
                foreach (NetworkManager manager in listening.ToArray()) delivered += manager.ProcessIncoming();
                total += delivered;
                if (delivered == 0) break;
            }
            return total;
        }

        protected virtual void Update() => ProcessIncoming();
        protected virtual void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }
    }

    /// <summary>Named messages: handlers per name, sends carry a copy of the writer's bytes.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        public delegate void UnnamedMessageDelegate(ulong clientId, FastBufferReader reader);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        const string Unnamed = "\0unnamed";

        public event UnnamedMessageDelegate OnUnnamedMessage;

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            if (!manager.IsServer) throw new InvalidOperationException("Clients cannot send to a list of clients; send to ServerClientId.");
            byte[] bytes = messageStream.ToArray();
            foreach (ulong id in clientIds) manager.Send(messageName, id, bytes);
        }

        internal void Deliver(ulong sender, string name, byte[] bytes)
        {
            using var reader = new FastBufferReader(bytes, Allocator.Temp);
            if (name == Unnamed) OnUnnamedMessage?.Invoke(sender, reader);
            else if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, reader);
        }
    }

    sealed class BufferState
    {
        public byte[] Data;
        public int Position, Length, MaxCapacity;
        public bool Disposed;
    }

    /// <summary>
    /// Byte writer. A struct sharing one buffer between copies, like the real one.
    /// Grows up to maxSize (maxSize below size means fixed size); writing past it throws OverflowException.
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        BufferState state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            state = new BufferState { Data = new byte[Math.Max(0, size)], MaxCapacity = Math.Max(size, maxSize) };
        }

        public int Position => state?.Position ?? 0;
        public int Length => state == null ? 0 : Math.Max(state.Length, state.Position);

        public void Dispose() { if (state != null) state.Disposed = true; }
        public byte[] ToArray() { Live(); var copy = new byte[Length]; Array.Copy(state.Data, copy, copy.Length); return copy; }

        /// <summary>True when size more bytes fit (growing if allowed).</summary>
        public bool TryBeginWrite(int bytes)
        {
            Live();
            int need = state.Position + bytes;
            if (need <= state.Data.Length) return true;
            if (need > state.MaxCapacity) return false;
            Array.Resize(ref state.Data, Math.Min(state.MaxCapacity, Math.Max(need, state.Data.Length * 2)));
            return true;
        }

        void Live() { if (state == null || state.Disposed) throw new InvalidOperationException("The FastBufferWriter is not initialized or already disposed."); }

        Span<byte> Take(int count)
        {
            if (!TryBeginWrite(count)) throw new OverflowException("Writing past the end of the buffer");
            var span = new Span<byte>(state.Data, state.Position, count);
            state.Position += count;
            if (state.Position > state.Length) state.Length = state.Position;
            return span;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length - offset : size;
            new ReadOnlySpan<byte>(value, offset, count).CopyTo(Take(count));
        }
    }

    /// <summary>Byte reader, mirror of FastBufferWriter; reading past the end throws OverflowException.</summary>
    public struct FastBufferReader : IDisposable
    {
        BufferState state;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int count = length < 0 ? buffer.Length - offset : length;
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            state = new BufferState { Data = data, Length = count, MaxCapacity = count };
        }

        public int Position => state?.Position ?? 0;
        public int Length => state?.Length ?? 0;
        public void Dispose() { if (state != null) state.Disposed = true; }
        public bool TryBeginRead(int bytes) { Live(); return state.Position + bytes <= state.Length; }

        void Live() { if (state == null || state.Disposed) throw new InvalidOperationException("The FastBufferReader is not initialized or already disposed."); }

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || !TryBeginRead(count)) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(state.Data, state.Position, count);
            state.Position += count;
            return span;
        }

        /// <summary>Reads size bytes into value[offset..] (value is allocated when null).</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            value ??= new byte[offset + size];
            Take(size).CopyTo(new Span<byte>(value, offset, size));
        }
    }

    /// <summary>
    /// A networked object. Spawn() gives it the next id (1, 2, ...) and puts it in the process-wide
    /// registry (NetworkObject.Find / SpawnManager.SpawnedObjects); destroying it removes it.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> SpawnedById = new Dictionary<ulong, NetworkObject>();
        static ulong nextId = 1;

        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public bool DestroyWithScene { get; set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        /// <summary>Finds a spawned object by id (null when there is none).</summary>
        public static NetworkObject Find(ulong networkObjectId) =>
            SpawnedById.TryGetValue(networkObjectId, out NetworkObject found) ? found : null;

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            if (NetworkObjectId == 0 || SpawnedById.ContainsKey(NetworkObjectId)) NetworkObjectId = nextId++;
            else nextId = Math.Max(nextId, NetworkObjectId + 1);
            DestroyWithScene = destroyWithScene;
            IsSpawned = true;
            SpawnedById[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkSpawn();
        }

        NetworkBehaviour[] Behaviours() => gameObject ? gameObject.GetComponentsInChildren<NetworkBehaviour>(true) : Array.Empty<NetworkBehaviour>();

        private void OnDestroy() { if (IsSpawned && Find(NetworkObjectId) == this) { IsSpawned = false; SpawnedById.Remove(NetworkObjectId); } }
    }

    /// <summary>A MonoBehaviour tied to the NetworkObject on its object or a parent.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (!networkObject && gameObject) networkObject = GetComponentInParent<NetworkObject>();
                return networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnDestroy() { }
    }
}
