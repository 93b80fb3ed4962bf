// Stand-in for Unity Netcode for GameObjects and Unity.Collections (not the real library): managers,
// named messages with real little-endian bytes, spawned-object registry, behaviours and RPC markers.
//
// In-process loopback (how a host program runs a host and a client in one process):
//   var host = new GameObject("Host").AddComponent<NetworkManager>();   // or new NetworkManager()
//   var client = new GameObject("Client").AddComponent<NetworkManager>();
//   host.StartHost();               // server + local client, LocalClientId 0
//   client.StartClient(host);       // joins host; gets LocalClientId 1, 2, ... (StartClient() joins the last started server)
//   NetworkManager.Singleton = client;   // or client.SetSingleton(): the manager the plug-in sees
//   ... SendNamedMessage queues a copy of the bytes in the receiver's inbox ...
//   NetworkManager.PumpAll();        // delivers queued messages of every manager until none are left
// Delivery: queued by default; each manager delivers its inbox in its Update() (so an engine frame
// driver that updates MonoBehaviours pumps it), in ProcessIncoming(), or in NetworkManager.PumpAll().
// Set NetworkManager.ImmediateDelivery = true to run receive handlers inside the send call instead.
// Disconnects: client.Shutdown() / host.DisconnectClient(id) / host.Shutdown() fire OnClientDisconnectCallback
// on the server (with the client's id) and on a client that the server dropped (with its own id).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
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

    /// <summary>Network time: seconds since the server started, at a fixed tick rate.</summary>
    public readonly struct NetworkTime
    {
        public uint TickRate { get; }
        public double Time { get; }
        public float TimeAsFloat => (float)Time;
        public int Tick => (int)(Time * TickRate);
        public double TickOffset => Time - Tick / (double)TickRate;
        public double FixedTime => Tick / (double)TickRate;
        public float FixedDeltaTime => 1f / TickRate;
        public NetworkTime(uint tickRate, double time) { TickRate = tickRate; Time = time; }
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
        public List<NetworkObject> OwnedObjects => NetworkObject.SpawnedById.Values.Where(o => o.OwnerClientId == ClientId).ToList();
    }

    /// <summary>The spawned-object registry; one table shared by every manager of the process (one world).</summary>
    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects => NetworkObject.SpawnedById;
        public HashSet<NetworkObject> SpawnedObjectsList => new HashSet<NetworkObject>(NetworkObject.SpawnedById.Values);
        public NetworkObject GetPlayerNetworkObject(ulong clientId) =>
            NetworkObject.SpawnedById.Values.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == clientId);
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        static readonly List<NetworkManager> listening = new List<NetworkManager>();
        static NetworkManager lastServer;

        /// <summary>The manager the game and plug-ins talk to. The host program may switch it freely.</summary>
        public static NetworkManager Singleton { get; set; }
        /// <summary>Run receive handlers inside SendNamedMessage instead of queueing (default false).</summary>
        public static bool ImmediateDelivery { get; set; }
        /// <summary>Tick rate reported by ServerTime/LocalTime.</summary>
        public uint TickRate { get; set; } = 30;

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
        public NetworkTime ServerTime => new NetworkTime(TickRate, IsListening ? Math.Max(0, Now - (server ?? this).startTime) : 0);
        public NetworkTime LocalTime => ServerTime;
        public NetworkClient LocalClient => IsServer ? (clients.TryGetValue(LocalClientId, out var c) ? c : null) : new NetworkClient { ClientId = LocalClientId };

        /// <summary>Server only (NotServerException on a client), like the real one.</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => ServerOnly(clients, nameof(ConnectedClients));
        public IReadOnlyList<ulong> ConnectedClientsIds => ServerOnly(clients.Keys.ToList(), nameof(ConnectedClientsIds));
        public IReadOnlyList<NetworkClient> ConnectedClientsList => ServerOnly(clients.Values.ToList(), nameof(ConnectedClientsList));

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

        public bool StartServer()
        {
            Listen(true, false);
            lastServer = this;
            OnServerStarted?.Invoke();
            return true;
        }

        /// <summary>Server plus local client with id 0.</summary>
        public bool StartHost()
        {
            Listen(true, true);
            lastServer = this;
            LocalClientId = ServerClientId;
            IsConnectedClient = true;
            clients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            peers[ServerClientId] = this;
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Joins the last server started in this process.</summary>
        public bool StartClient() => StartClient(lastServer);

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
            host.clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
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
            if (lastServer == this) lastServer = null;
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

        /// <summary>Number of messages waiting in this manager's inbox.</summary>
        public int PendingMessages => inbox.Count;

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
        public bool HasNamedMessageHandler(string name) => handlers.ContainsKey(name);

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

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);

        public void SendUnnamedMessage(ulong clientId, FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.Reliable) =>
            manager.Send(Unnamed, clientId, messageBuffer.ToArray());

        public void SendUnnamedMessageToAll(FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.Reliable)
        {
            byte[] bytes = messageBuffer.ToArray();
            foreach (ulong id in manager.ConnectedClientsIds) manager.Send(Unnamed, id, bytes);
        }

        internal void Deliver(ulong sender, string name, byte[] bytes)
        {
            using var reader = new FastBufferReader(bytes, Allocator.Temp);
            if (name == Unnamed) OnUnnamedMessage?.Invoke(sender, reader);
            else if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, reader);
        }
    }

    public interface INetworkSerializeByMemcpy { }

    /// <summary>Wraps an unmanaged value so that it is written as raw memory.</summary>
    public struct ForceNetworkSerializeByMemcpy<T> : INetworkSerializeByMemcpy, IEquatable<ForceNetworkSerializeByMemcpy<T>>
        where T : unmanaged, IEquatable<T>
    {
        public T Value;
        public ForceNetworkSerializeByMemcpy(T value) { Value = value; }
        public static implicit operator T(ForceNetworkSerializeByMemcpy<T> container) => container.Value;
        public static implicit operator ForceNetworkSerializeByMemcpy<T>(T underlyingValue) => new ForceNetworkSerializeByMemcpy<T>(underlyingValue);
        public bool Equals(ForceNetworkSerializeByMemcpy<T> other) => Value.Equals(other.Value);
        public override bool Equals(object obj) => obj is ForceNetworkSerializeByMemcpy<T> other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>Overload selectors, as in the real API.</summary>
    public struct ForEnums { }
    public struct ForStructs { }

    sealed class BufferState
    {
        public byte[] Data;
        public int Position, Length, MaxCapacity;
        public bool Disposed;
    }

    /// <summary>
    /// Byte writer (little-endian). A struct sharing one buffer between copies, like the real one.
    /// Grows up to maxSize (maxSize below size means fixed size); writing past it throws OverflowException.
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        BufferState state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            state = new BufferState { Data = new byte[Math.Max(0, size)], MaxCapacity = Math.Max(size, maxSize) };
        }

        public bool IsInitialized => state != null && !state.Disposed;
        public int Position => state?.Position ?? 0;
        public int Length => state == null ? 0 : Math.Max(state.Length, state.Position);
        public int Capacity => state?.Data.Length ?? 0;
        public int MaxCapacity => state?.MaxCapacity ?? 0;

        public void Dispose() { if (state != null) state.Disposed = true; }
        public void Seek(int where) { Live(); state.Length = Length; state.Position = Math.Clamp(where, 0, Math.Max(state.Length, 0)); }
        public void Truncate(int where = -1) { Live(); int to = where < 0 ? state.Position : where; state.Length = Math.Min(Length, to); state.Position = Math.Min(state.Position, state.Length); }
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

        public bool TryBeginWriteValue<T>(in T value) where T : unmanaged => TryBeginWrite(Marshal.SizeOf<T>());

        void Live() { if (state == null || state.Disposed) throw new InvalidOperationException("The FastBufferWriter is not initialized or already disposed."); }

        Span<byte> Take(int count)
        {
            if (!TryBeginWrite(count)) throw new OverflowException("Writing past the end of the buffer");
            var span = new Span<byte>(state.Data, state.Position, count);
            state.Position += count;
            if (state.Position > state.Length) state.Length = state.Position;
            return span;
        }

        public void WriteByteSafe(byte value) => Take(1)[0] = value;
        public void WriteByte(byte value) => WriteByteSafe(value);
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length - offset : size;
            new ReadOnlySpan<byte>(value, offset, count).CopyTo(Take(count));
        }
        public void WriteBytes(byte[] value, int size = -1, int offset = 0) => WriteBytesSafe(value, size, offset);

        public void WriteValueSafe(bool value) => WriteByteSafe(value ? (byte)1 : (byte)0);
        public void WriteValueSafe(byte value) => WriteByteSafe(value);
        public void WriteValueSafe(sbyte value) => WriteByteSafe((byte)value);
        public void WriteValueSafe(short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(char value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
        public void WriteValueSafe(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);
        public void WriteValueSafe(Vector2 value) { WriteValueSafe(value.x); WriteValueSafe(value.y); }
        public void WriteValueSafe(Vector3 value) { WriteValueSafe(value.x); WriteValueSafe(value.y); WriteValueSafe(value.z); }
        public void WriteValueSafe(Quaternion value) { WriteValueSafe(value.x); WriteValueSafe(value.y); WriteValueSafe(value.z); WriteValueSafe(value.w); }
        public void WriteValueSafe(Color value) { WriteValueSafe(value.r); WriteValueSafe(value.g); WriteValueSafe(value.b); WriteValueSafe(value.a); }

        /// <summary>uint character count, then UTF-16 code units (or one byte per char with oneByteChars).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            WriteValueSafe((uint)s.Length);
            foreach (char c in s) { if (oneByteChars) WriteByteSafe((byte)c); else WriteValueSafe(c); }
        }

        /// <summary>Enums: written as their underlying integer.</summary>
        public void WriteValueSafe<T>(in T value, ForEnums unused = default) where T : unmanaged, Enum
        {
            T copy = value;
            MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)).CopyTo(Take(Marshal.SizeOf(Enum.GetUnderlyingType(typeof(T)))));
        }

        /// <summary>Memcpy structs (INetworkSerializeByMemcpy): raw memory of the value.</summary>
        public void WriteValueSafe<T>(in T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
        {
            T copy = value;
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1));
            bytes.CopyTo(Take(bytes.Length));
        }

        /// <summary>Arrays of unmanaged values: int length, then the raw elements.</summary>
        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            WriteValueSafe(value?.Length ?? 0);
            if (value == null) return;
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(value));
            bytes.CopyTo(Take(bytes.Length));
        }

        public static int GetWriteSize(string s, bool oneByteChars = false) => 4 + (s?.Length ?? 0) * (oneByteChars ? 1 : 2);
        public static int GetWriteSize<T>(T[] array) where T : unmanaged => 4 + (array?.Length ?? 0) * Marshal.SizeOf<T>();
        public static int GetWriteSize<T>() where T : unmanaged => Marshal.SizeOf<T>();
    }

    /// <summary>Byte reader (little-endian), mirror of FastBufferWriter; reading past the end throws OverflowException.</summary>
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

        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(buffer.ToArray(), copyAllocator, length, offset) { }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        public bool IsInitialized => state != null && !state.Disposed;
        public int Position => state?.Position ?? 0;
        public int Length => state?.Length ?? 0;
        public void Dispose() { if (state != null) state.Disposed = true; }
        public void Seek(int where) { Live(); state.Position = Math.Clamp(where, 0, state.Length); }
        public byte[] ToArray() { Live(); return (byte[])state.Data.Clone(); }
        public bool TryBeginRead(int bytes) { Live(); return state.Position + bytes <= state.Length; }
        public bool TryBeginReadValue<T>(in T value) where T : unmanaged => TryBeginRead(Marshal.SizeOf<T>());

        void Live() { if (state == null || state.Disposed) throw new InvalidOperationException("The FastBufferReader is not initialized or already disposed."); }

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || !TryBeginRead(count)) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(state.Data, state.Position, count);
            state.Position += count;
            return span;
        }

        public void ReadByteSafe(out byte value) => value = Take(1)[0];
        public void ReadByte(out byte value) => ReadByteSafe(out value);
        /// <summary>Reads size bytes into value[offset..] (value is allocated when null).</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            value ??= new byte[offset + size];
            Take(size).CopyTo(new Span<byte>(value, offset, size));
        }
        public void ReadBytes(ref byte[] value, int size, int offset = 0) => ReadBytesSafe(ref value, size, offset);

        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out sbyte value) => value = (sbyte)Take(1)[0];
        public void ReadValueSafe(out short value) => value = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public void ReadValueSafe(out ushort value) => value = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void ReadValueSafe(out char value) => value = (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out uint value) => value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void ReadValueSafe(out long value) => value = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValueSafe(out float value) => value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public void ReadValueSafe(out double value) => value = BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public void ReadValueSafe(out Vector2 value) { ReadValueSafe(out float x); ReadValueSafe(out float y); value = new Vector2(x, y); }
        public void ReadValueSafe(out Vector3 value) { ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z); value = new Vector3(x, y, z); }
        public void ReadValueSafe(out Quaternion value) { ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z); ReadValueSafe(out float w); value = new Quaternion(x, y, z, w); }
        public void ReadValueSafe(out Color value) { ReadValueSafe(out float r); ReadValueSafe(out float g); ReadValueSafe(out float b); ReadValueSafe(out float a); value = new Color(r, g, b, a); }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (length > (uint)(Length - Position) / (oneByteChars ? 1u : 2u)) throw new OverflowException("Reading past the end of the buffer");
            var builder = new StringBuilder((int)length);
            for (uint i = 0; i < length; i++)
            {
                if (oneByteChars) { ReadByteSafe(out byte b); builder.Append((char)b); }
                else { ReadValueSafe(out char c); builder.Append(c); }
            }
            s = builder.ToString();
        }

        public void ReadValueSafe<T>(out T value, ForEnums unused = default) where T : unmanaged, Enum
        {
            value = default;
            Take(Marshal.SizeOf(Enum.GetUnderlyingType(typeof(T)))).CopyTo(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
        }

        public void ReadValueSafe<T>(out T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
        {
            value = default;
            Span<byte> target = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            Take(target.Length).CopyTo(target);
        }

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int count);
            int size = Marshal.SizeOf<T>();
            if (count < 0 || (long)count * size > Length - Position) throw new OverflowException("Reading past the end of the buffer");
            value = new T[count];
            Take(count * size).CopyTo(MemoryMarshal.AsBytes(new Span<T>(value)));
        }
    }

    /// <summary>
    /// A networked object. Spawn() gives it the next id (1, 2, ...) and puts it in the process-wide
    /// registry (NetworkObject.Find / SpawnManager.SpawnedObjects); Despawn removes it.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> SpawnedById = new Dictionary<ulong, NetworkObject>();
        static ulong nextId = 1;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; internal set; }
        public bool IsSceneObject { get; set; } = true;
        public bool DestroyWithScene { get; set; }
        public bool DontDestroyWithOwner { get; set; }
        public uint GlobalObjectIdHash { get; set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && NetworkManager.LocalClientId == OwnerClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        /// <summary>Finds a spawned object by id (null when there is none).</summary>
        public static NetworkObject Find(ulong networkObjectId) =>
            SpawnedById.TryGetValue(networkObjectId, out NetworkObject found) ? found : null;

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            if (NetworkObjectId == 0 || SpawnedById.ContainsKey(NetworkObjectId)) NetworkObjectId = nextId++;
            else nextId = Math.Max(nextId, NetworkObjectId + 1);
            OwnerClientId = clientId;
            DestroyWithScene = destroyWithScene;
            IsSpawned = true;
            SpawnedById[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkSpawn();
        }

        /// <summary>Spawns with a chosen id (host helper for deterministic ids).</summary>
        public void SpawnWithId(ulong networkObjectId, ulong ownerClientId = NetworkManager.ServerClientId)
        {
            if (SpawnedById.ContainsKey(networkObjectId)) throw new SpawnStateException("Id " + networkObjectId + " is taken");
            NetworkObjectId = networkObjectId;
            SpawnWithOwnership(ownerClientId);
        }

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            IsPlayerObject = true;
            SpawnWithOwnership(clientId, destroyWithScene);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            foreach (NetworkBehaviour behaviour in Behaviours()) behaviour.OnNetworkDespawn();
            IsSpawned = false;
            SpawnedById.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
        public void RemoveOwnership() => OwnerClientId = NetworkManager.ServerClientId;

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
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public ushort NetworkBehaviourId => NetworkObject ? (ushort)Array.IndexOf(NetworkObject.GetComponentsInChildren<NetworkBehaviour>(true), this) : (ushort)0;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public bool IsHost => NetworkManager && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
        public bool IsOwnedByServer => NetworkObject && NetworkObject.IsOwnedByServer;
        public bool IsLocalPlayer => NetworkObject && NetworkObject.IsLocalPlayer;
        public bool HasNetworkObject => NetworkObject;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase : IDisposable
    {
        public string Name { get; internal set; }
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        { ReadPerm = readPerm; WritePerm = writePerm; }
        public virtual void Dispose() { }
    }

    /// <summary>A plain value holder: setting Value raises OnValueChanged (no replication).</summary>
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        { this.value = value; }

        public virtual T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public NetworkDelivery Delivery = NetworkDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
        public ulong[] TargetClientIdsNativeArray;
    }
    public struct ClientRpcReceiveParams { }
    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
        public ClientRpcReceiveParams Receive;
    }

    public struct ServerRpcSendParams { }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams
    {
        public ServerRpcSendParams Send;
        public ServerRpcReceiveParams Receive;
    }

    /// <summary>Points at a spawned NetworkObject by id.</summary>
    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        public ulong NetworkObjectId { get; set; }
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject ? networkObject.NetworkObjectId : 0; }
        public NetworkObjectReference(GameObject gameObject) : this(gameObject ? gameObject.GetComponent<NetworkObject>() : null) { }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) => (networkObject = NetworkObject.Find(NetworkObjectId)) != null;
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => NetworkObject.Find(reference.NetworkObjectId);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public bool Equals(NetworkObjectReference other) => NetworkObjectId == other.NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => NetworkObjectId.GetHashCode();
    }
}
