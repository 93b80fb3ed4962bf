/*
 * Runs the add-on's named-message channel over Netcode. NetworkHandler follows
 * NetworkManager.Singleton from Tick and registers a receive handler on it. A client retries a
 * text handshake every two seconds until the host answers. The host takes handshakes from any
 * connected client but passes other packets on only from clients it has answered, metering every
 * sender with a TrafficBudget of token buckets before handing packets to GhostAbilities. Wire
 * turns a Packet into a protocol byte, a type byte, a round number and a per-type payload, and on
 * decode rejects frames whose size, trailing bytes, coordinates or enum bytes fall outside fixed
 * bounds. The last class rewrites one multi-recipient send in another add-on so that clients
 * forward its voice clips only to the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ZendeRen
{
    /// <summary>
    /// Owns the binding to the current NetworkManager and all per-session state. The owner must
    /// call Tick regularly, because registration, rebinding after a manager change and client
    /// handshake retries all happen there.
    /// </summary>
    internal sealed class NetworkHandler : IDisposable
    {
        /// <summary>
        /// Name of the named message used in both directions, so host and client must use the same
        /// string; registration, unregistration and every send go through this constant.
        /// </summary>
        private const string Channel = "ZendeRen.v14";
        private readonly GhostAbilities owner;
        /// <summary>
        /// Host-side set of client ids that sent a Handshake with matching text. Broadcast sends to
        /// these ids and ToClient refuses any other.
        /// </summary>
        private readonly HashSet<ulong> peers = new HashSet<ulong>();
        /// <summary>
        /// Host-side rate limiters keyed by sender id. Allow creates them lazily and Disconnected
        /// drops them, so an id that reconnects starts with full buckets.
        /// </summary>
        private readonly Dictionary<ulong, TrafficBudget> budgets = new Dictionary<ulong, TrafficBudget>();
        private CustomMessagingManager messaging;
        private NetworkManager manager;
        /// <summary>
        /// Unscaled time before which Tick will not resend the client handshake.
        /// </summary>
        private double nextHello;
        /// <summary>
        /// Client-side flag set by a matching HandshakeResponse. Until it is set, ToHost drops
        /// packets and Receive ignores host traffic.
        /// </summary>
        private bool compatibleHost;

        /// <summary>
        /// Like the properties below, this tests manager with Unity's implicit bool, so a null or
        /// destroyed manager yields the fallback (false, 0 or ulong.MaxValue) instead of throwing.
        /// </summary>
        public bool Server
        {
            get { return manager && manager.IsServer; }
        }

        public double ServerTime
        {
            get { return manager ? manager.ServerTime.Time : 0d; }
        }

        public ulong LocalId
        {
            // ulong.MaxValue stands for "no id" while unbound, which LoadedPeer and AllReady then
            // compare against.
            get { return manager ? manager.LocalClientId : ulong.MaxValue; }
        }

        public bool Online
        {
            get { return manager && (manager.IsServer || manager.IsConnectedClient); }
        }

        /// <summary>
        /// True on the host without any exchange; on a client, true only after the handshake reply
        /// arrives.
        /// </summary>
        public bool HostAcknowledged
        {
            get { return Server || compatibleHost; }
        }

        public NetworkHandler(GhostAbilities owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Detects when NetworkManager.Singleton appears, changes or stops listening, rebinds the
        /// channel to it and drives the client handshake, so it has to run continuously.
        /// </summary>
        public void Tick()
        {
            NetworkManager next = NetworkManager.Singleton;
            // A manager that is not listening or has no messaging manager counts the same as none,
            // so leaving a session unbinds the channel.
            if (!next || !next.IsListening || next.CustomMessagingManager == null) next = null;
            // ReferenceEquals compares identity without Unity's destroyed-object check, so
            // switching to a new manager instance also triggers a rebind.
            if (!ReferenceEquals(manager, next))
            {
                // Unregisters from the old manager, calls the owner's session reset if one was
                // bound, and clears peers, budgets and host compatibility before binding the new
                // one, so no state carries across sessions.
                Dispose();
                if (next)
                {
                    manager = next;
                    messaging = manager.CustomMessagingManager;
                    messaging.RegisterNamedMessageHandler(Channel, Receive);
                    // Paired with the removal in Dispose; without it, the peers and budgets of
                    // departed clients would stay behind.
                    manager.OnClientDisconnectCallback += Disconnected;
                    owner.Debug("Registered ZendeRen.v14");
                }
            }

            // Only an online client with no host answer yet sends hellos, at most once per two
            // seconds of unscaled time: if the first goes out at t=10.0, the next can go at 12.0.
            if (!Online || Server || compatibleHost || Time.unscaledTimeAsDouble < nextHello) return;
            nextHello = Time.unscaledTimeAsDouble + 2d;
            // ServerClientId is the server's client id in Netcode. The text must equal the host's
            // Plugin.Version exactly, or the host ignores the hello without replying.
            Send(NetworkManager.ServerClientId, new Packet { Type = Message.Handshake, Text = Plugin.Version }, false);
        }

        /// <summary>
        /// Resends the handshake after the host has already answered. The host replies and calls
        /// owner.SyncPeer on every matching handshake, not just the first, so this asks the host to
        /// run its sync for this client again.
        /// </summary>
        public void RefreshWorld()
        {
            if (!Server && Online && compatibleHost)
                Send(NetworkManager.ServerClientId, new Packet { Type = Message.Handshake, Text = Plugin.Version }, false);
        }

        /// <summary>
        /// On a client this is always false. On the host it is true when every connected id other
        /// than the host's own has handshaked, which includes the case of no other clients.
        /// </summary>
        public bool AllReady
        {
            get
            {
                if (!Server) return false;
                foreach (ulong id in manager.ConnectedClientsIds)
                    if (id != LocalId && !peers.Contains(id)) return false;
                return true;
            }
        }

        /// <summary>
        /// The local id counts as loaded because it never handshakes with itself.
        /// </summary>
        public bool LoadedPeer(ulong id)
        {
            return id == LocalId || peers.Contains(id);
        }

        /// <summary>
        /// On the host, its own packets skip the network but still draw on the LocalId budget, so
        /// types without a bucket are dropped here too. A client sends only after the host has
        /// answered.
        /// </summary>
        public void ToHost(Packet packet, bool sequenced = false)
        {
            if (!Online) return;
            if (Server) { if (Allow(LocalId, packet.Type)) owner.ReceiveFromClient(LocalId, packet); }
            else if (compatibleHost) Send(NetworkManager.ServerClientId, packet, sequenced);
        }

        /// <summary>
        /// Works only on the host. A target that has not handshaked gets nothing, and the host's
        /// own id is delivered in-process.
        /// </summary>
        public void ToClient(ulong client, Packet packet, bool sequenced = false)
        {
            if (!Server || !LoadedPeer(client)) return;
            if (client == LocalId) owner.ReceiveFromHost(packet);
            else Send(client, packet, sequenced);
        }

        /// <summary>
        /// Encodes once and reuses the same bytes for every peer. The host applies the packet to
        /// itself first, and clients that have not handshaked are left out.
        /// </summary>
        public void Broadcast(Packet packet, bool sequenced = false)
        {
            if (!Server) return;
            byte[] bytes = Wire.Encode(packet);
            owner.ReceiveFromHost(packet);
            foreach (ulong id in peers) SendBytes(id, bytes, sequenced);
        }

        /// <summary>
        /// Handles every frame on the channel, checking in this order: size, sender, decode, then
        /// rate limit and handshake state.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            int count = reader.Length - reader.Position;
            // Six bytes is the fixed header Wire writes: a protocol byte, a type byte and a
            // four-byte round number. Anything above Wire.Maximum is refused before any copy is
            // made.
            if (count < 6 || count > Wire.Maximum) return;
            // The host accepts only ids currently in ConnectedClients; a client accepts only
            // frames from server id 0.
            if (Server) { if (!manager.ConnectedClients.ContainsKey(sender)) return; }
            else if (sender != NetworkManager.ServerClientId) return;

            byte[] bytes = new byte[count];
            reader.ReadBytesSafe(ref bytes, count, 0);
            Packet packet;
            if (!Wire.TryDecode(bytes, out packet)) return;

            // Host path: once the budget allows it, a Handshake with matching text enrols the
            // sender, and any other type reaches the owner only if the sender has already
            // enrolled.
            if (Server)
            {
                // The budget is charged before the handshake check, so handshake floods are
                // throttled too. The control bucket holds 8 tokens and refills at 4 per second, so
                // a ninth handshake in the same instant is dropped.
                if (!Allow(sender, packet.Type)) return;
                if (packet.Type == Message.Handshake)
                {
                    if (packet.Text != Plugin.Version) return;
                    // HashSet.Add returns false for a repeat, so the reply and SyncPeer run on
                    // every handshake while the log line appears once per id.
                    bool first = peers.Add(sender);
                    Send(sender, new Packet { Type = Message.HandshakeResponse, Text = Plugin.Version }, false);
                    owner.SyncPeer(sender);
                    if (first) owner.Info("Compatible peer " + sender);
                }
                else if (peers.Contains(sender)) owner.ReceiveFromClient(sender, packet);
            }
            else
            {
                // Only a reply with the exact text marks the host compatible; before that, every
                // other host packet is discarded.
                if (packet.Type == Message.HandshakeResponse && packet.Text == Plugin.Version)
                {
                    if (!compatibleHost) owner.Info("Compatible host");
                    compatibleHost = true;
                }
                else if (compatibleHost) owner.ReceiveFromHost(packet);
            }
        }

        /// <summary>
        /// Lazily creates one TrafficBudget per sender. The assignment inside Add both stores the
        /// new instance and hands it to the Allow call below.
        /// </summary>
        private bool Allow(ulong sender, Message type)
        {
            TrafficBudget budget;
            if (!budgets.TryGetValue(sender, out budget)) budgets.Add(sender, budget = new TrafficBudget());
            return budget.Allow(type, Time.unscaledTimeAsDouble);
        }

        private void Send(ulong client, Packet packet, bool sequenced = false)
        {
            SendBytes(client, Wire.Encode(packet), sequenced);
        }

        /// <summary>
        /// Copies the encoded bytes into a temporary Netcode writer, which the using block disposes
        /// after the send. Passing sequenced as true selects UnreliableSequenced; the default false
        /// selects ReliableSequenced.
        /// </summary>
        private void SendBytes(ulong client, byte[] bytes, bool sequenced)
        {
            using (FastBufferWriter writer = new FastBufferWriter(bytes.Length, Allocator.Temp))
            {
                writer.WriteBytesSafe(bytes);
                messaging.SendNamedMessage(
                    Channel, client, writer,
                    sequenced ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Runs for each client disconnect the manager reports. The host forgets that id's
        /// handshake and budget, and when the reported id is this process's own, the whole binding
        /// is torn down.
        /// </summary>
        private void Disconnected(ulong id)
        {
            peers.Remove(id);
            budgets.Remove(id);
            owner.Disconnected(id);
            if (id == LocalId) Dispose();
        }

        /// <summary>
        /// Also the reset path for Tick and Disconnected. Calling it while unbound only clears the
        /// fields and collections.
        /// </summary>
        public void Dispose()
        {
            // Unity's bool test skips unregistering when the manager object is already destroyed.
            if (manager)
            {
                if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel);
                manager.OnClientDisconnectCallback -= Disconnected;
            }
            // ReferenceEquals ignores Unity's destroyed check, so the owner's session reset still
            // runs when the old manager was destroyed, and it runs only when a manager had been
            // bound.
            if (!ReferenceEquals(manager, null)) owner.ResetSession();
            manager = null;
            messaging = null;
            compatibleHost = false;
            // Zeroing nextHello lets the next session send its first handshake at once.
            nextHello = 0d;
            peers.Clear();
            budgets.Clear();
        }
    }

    /// <summary>
    /// Keeps three token buckets per sender, one per traffic class. A packet passes only if its
    /// class's bucket holds a whole token, and any type not listed in Allow has no bucket and is
    /// refused.
    /// </summary>
    internal sealed class TrafficBudget
    {
        /// <summary>
        /// These fields are not readonly because Bucket is a mutable struct: Take on a readonly
        /// field would change a defensive copy and never spend tokens. Capacity 40 refilling at 30
        /// per second means a burst of 40 position updates empties it, and 0.1 s later 3 more pass.
        /// </summary>
        private Bucket poses = new Bucket(40d, 30d);
        private Bucket actions = new Bucket(18d, 12d);
        /// <summary>
        /// Handshake and Toggle share this bucket, so repeated handshakes use up Toggle allowance.
        /// </summary>
        private Bucket control = new Bucket(8d, 4d);

        /// <summary>
        /// now is the caller's unscaled time in seconds, and it drives the refill.
        /// </summary>
        public bool Allow(Message type, double now)
        {
            switch (type)
            {
                case Message.GhostPositionUpdate: return poses.Take(now);
                case Message.InteractionRequest: return actions.Take(now);
                case Message.Handshake:
                case Message.Toggle: return control.Take(now);
                default: return false;
            }
        }

        private struct Bucket
        {
            private readonly double capacity;
            private readonly double rate;
            private double tokens;
            private double updated;

            public Bucket(double capacity, double rate)
            {
                // Buckets start full. Because updated starts at 0, the first Take adds refill for
                // the whole span since time 0, which the capacity cap absorbs.
                this.capacity = tokens = capacity;
                this.rate = rate;
                updated = 0d;
            }

            public bool Take(double now)
            {
                // Non-finite time would poison tokens and updated, so such calls are refused
                // without touching state.
                if (double.IsNaN(now) || double.IsInfinity(now)) return false;
                // Refill is elapsed time times rate, capped at capacity, and a clock that moves
                // backwards adds nothing. Example: 0.5 tokens plus 0.2 s at rate 4 gives 1.3, so
                // the call passes and leaves 0.3.
                tokens = Math.Min(capacity, tokens + Math.Max(0d, now - updated) * rate);
                // updated never moves backwards, so an earlier timestamp arriving late cannot
                // grant the same interval twice.
                updated = Math.Max(updated, now);
                if (tokens < 1d) return false;
                tokens -= 1d;
                return true;
            }
        }
    }

    /// <summary>
    /// A plain three-float value for positions, directions and grip data in packets. TryDecode
    /// rejects a packet if any of its points fails Valid.
    /// </summary>
    internal readonly struct Point
    {
        public readonly float X, Y, Z;
        public Point(float x, float y, float z) { X = x; Y = y; Z = z; }
        public bool Valid
        {
            get
            {
                // Each coordinate must pass Balance.Finite and lie within ±50000. A default Point
                // (0,0,0) passes, so point fields a message does not carry never fail decoding.
                return Balance.Finite(X) && Balance.Finite(Y) && Balance.Finite(Z) &&
                    Math.Abs(X) <= 50000f && Math.Abs(Y) <= 50000f && Math.Abs(Z) <= 50000f;
            }
        }
    }

    /// <summary>
    /// One shape for every message: each Message type writes and reads only its own subset of
    /// fields, and the rest stay at their defaults through encode and decode.
    /// </summary>
    internal sealed class Packet
    {
        public Message Type;
        public uint Round, Number, Motion, Passage;
        public bool Flag, Ready;
        public Ability Ability;
        public Failure Failure;
        public ContractKind Kind;
        public ContractStatus Status;
        public ulong Target, Actor;
        public Point Position, Direction;
        public Point GripOffset;
        public Point GripRotation;
        public float Pitch;
        public byte Preset, Progress, Goal;
        public ushort Credits;
        public float Value;
        public double Until;
        public Balance Balance;
        /// <summary>
        /// Defaults to empty, so a text-carrying message encodes a zero-length string when Text is
        /// unset.
        /// </summary>
        public string Text = "";
    }

    /// <summary>
    /// A frame is a protocol byte, a type byte, a UInt32 round, then a type-specific payload in the
    /// order Payload writes and ReadPayload reads. BinaryWriter and BinaryReader use little-endian
    /// byte order.
    /// </summary>
    internal static class Wire
    {
        /// <summary>
        /// TryDecode refuses frames whose first byte differs, so both sides must share this value.
        /// </summary>
        public const byte Protocol = 14;
        public const int Maximum = 400;
        /// <summary>
        /// Text is capped at TextLength*4 = 240 UTF-8 bytes, which still fits the single length
        /// byte.
        /// </summary>
        public const int TextLength = 60;
        /// <summary>
        /// Writes no byte-order mark. Invalid byte sequences throw DecoderFallbackException instead
        /// of being replaced, and TryDecode turns that into a rejection.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 =
            new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// Text longer than 240 bytes makes WriteText throw InvalidDataException, which Encode does
        /// not catch. A Handshake carrying "1.7.3" encodes to 6 header bytes, 1 length byte and 5
        /// text bytes, 12 in all.
        /// </summary>
        public static byte[] Encode(Packet packet)
        {
            using (MemoryStream stream = new MemoryStream(96))
            using (BinaryWriter writer = new BinaryWriter(stream, Utf8))
            {
                writer.Write(Protocol);
                writer.Write((byte)packet.Type);
                writer.Write(packet.Round);
                Payload(writer, packet);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns false instead of throwing for any size outside 6..400, wrong protocol, unknown
        /// type, truncation, bad UTF-8, leftover bytes or out-of-range values.
        /// </summary>
        public static bool TryDecode(byte[] bytes, out Packet packet)
        {
            packet = null;
            if (bytes == null || bytes.Length < 6 || bytes.Length > Maximum) return false;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, Utf8))
                {
                    if (reader.ReadByte() != Protocol) return false;
                    byte type = reader.ReadByte();
                    // GhostPositionCorrection is the highest Message value, so any byte above it is
                    // refused as unknown.
                    if (type > (byte)Message.GhostPositionCorrection) return false;
                    Packet value = new Packet { Type = (Message)type, Round = reader.ReadUInt32() };
                    ReadPayload(reader, value);
                    // Requiring the stream to be fully consumed rejects payloads longer than their
                    // type's layout. The enum checks use the named members as upper bounds on the
                    // raw bytes.
                    if (stream.Position != stream.Length || !value.Position.Valid ||
                        !value.Direction.Valid || !value.GripOffset.Valid ||
                        !value.GripRotation.Valid ||
                        !Balance.Finite(value.Pitch) || !Balance.Finite(value.Value) ||
                        double.IsNaN(value.Until) || double.IsInfinity(value.Until) ||
                        (byte)value.Ability > (byte)Ability.Turret ||
                        (byte)value.Failure > (byte)Failure.Locked ||
                        (byte)value.Kind > (byte)ContractKind.Correspondence ||
                        (byte)value.Status > (byte)ContractStatus.Rewarded)
                        return false;
                    packet = value;
                    return true;
                }
            }
            catch (Exception exception)
            {
                // EndOfStreamException, raised by BinaryReader on truncation and by ReadText, is
                // an IOException and lands here; other exception types propagate.
                if (exception is IOException || exception is InvalidDataException ||
                    exception is System.Text.DecoderFallbackException) return false;
                throw;
            }
        }

        /// <summary>
        /// Each case must match its ReadPayload case field for field and in the same order. A
        /// mismatch shifts every later field and fails the full-consumption check or yields wrong
        /// values.
        /// </summary>
        private static void Payload(BinaryWriter writer, Packet p)
        {
            switch (p.Type)
            {
                case Message.Handshake:
                case Message.HandshakeResponse:
                    WriteText(writer, p.Text); break;
                case Message.ConfigSync:
                    WriteBalance(writer, p.Balance); break;
                case Message.RoundStateSync:
                    writer.Write(p.Flag); writer.Write(p.Ready); break;
                case Message.Toggle:
                    writer.Write(p.Number); writer.Write(p.Flag); writer.Write(p.Ready);
                    PointOut(writer, p.Position); PointOut(writer, p.Direction); writer.Write(p.Value); break;
                case Message.GhostModeResult:
                    writer.Write(p.Number); writer.Write(p.Motion); writer.Write(p.Flag); writer.Write(p.Ready);
                    PointOut(writer, p.Position); writer.Write(p.Passage); break;
                case Message.GhostPositionCorrection:
                    writer.Write(p.Number); writer.Write(p.Motion); writer.Write(p.Passage);
                    PointOut(writer, p.Position); writer.Write(p.Flag); break;
                case Message.GhostVoiceWindow:
                    writer.Write(p.Target); writer.Write(p.Motion); PointOut(writer, p.Position);
                    writer.Write(p.Until); writer.Write(p.Flag); writer.Write(p.Preset); break;
                case Message.GhostVoiceCue:
                    writer.Write(p.Number); writer.Write(p.Until); break;
                case Message.TerminalReceipt:
                    writer.Write(p.Number); break;
                case Message.GhostEntrance:
                    writer.Write(p.Number); writer.Write(p.Target); PointOut(writer, p.Position);
                    writer.Write(p.Value); writer.Write(p.Flag); writer.Write(p.Passage); break;
                case Message.GhostStateSync:
                    writer.Write(p.Flag); writer.Write(p.Number); writer.Write(p.Motion);
                    writer.Write(p.Target); PointOut(writer, p.Position); writer.Write(p.Value);
                    writer.Write(p.Until); writer.Write(p.Progress); writer.Write(p.Pitch); writer.Write(p.Ready); break;
                case Message.CarryPose:
                    writer.Write(p.Actor); writer.Write(p.Target); writer.Write(p.Number);
                    writer.Write(p.Motion); PointOut(writer, p.Position); PointOut(writer, p.Direction); break;
                case Message.GhostPositionUpdate:
                    writer.Write(p.Number); writer.Write(p.Motion); PointOut(writer, p.Position);
                    writer.Write(p.Value); writer.Write(p.Flag); writer.Write(p.Progress);
                    writer.Write(p.Pitch); PointOut(writer, p.Direction);
                    PointOut(writer, p.GripOffset); PointOut(writer, p.GripRotation);
                    writer.Write(p.Passage); break;
                case Message.InteractionRequest:
                    writer.Write(p.Number); writer.Write(p.Motion); writer.Write((byte)p.Ability);
                    writer.Write(p.Target); PointOut(writer, p.Position); PointOut(writer, p.Direction);
                    writer.Write(p.Preset); WriteText(writer, p.Text); writer.Write(p.Passage); break;
                case Message.InteractionResult:
                    writer.Write((byte)p.Ability); writer.Write((byte)p.Failure); writer.Write(p.Value); break;
                case Message.EnergySync:
                    writer.Write(p.Value); break;
                case Message.CooldownSync:
                    writer.Write((byte)p.Ability); writer.Write(p.Value); break;
                // Both contract messages share one layout: number, kind, status, progress, goal
                // and credits.
                case Message.ContractSync:
                case Message.ContractProgress:
                    writer.Write(p.Number); writer.Write((byte)p.Kind); writer.Write((byte)p.Status);
                    writer.Write(p.Progress); writer.Write(p.Goal); writer.Write(p.Credits); break;
                case Message.RewardNotification:
                    writer.Write(p.Credits); writer.Write(p.Flag); break;
                case Message.WorldEffect:
                    writer.Write((byte)p.Ability); writer.Write(p.Number); writer.Write(p.Target);
                    PointOut(writer, p.Position); PointOut(writer, p.Direction); writer.Write(p.Until);
                    writer.Write(p.Preset); WriteText(writer, p.Text);
                    // Actor and Ready are sent only for Carry effects. ReadPayload applies the
                    // same test to the decoded Ability, so both sides must change together.
                    if (p.Ability == Ability.Carry) { writer.Write(p.Actor); writer.Write(p.Ready); }
                    break;
            }
        }

        /// <summary>
        /// Reads in exactly the order Payload wrote. Enum bytes are cast without checks here, and
        /// TryDecode bounds them afterwards.
        /// </summary>
        private static void ReadPayload(BinaryReader r, Packet p)
        {
            switch (p.Type)
            {
                case Message.Handshake:
                case Message.HandshakeResponse:
                    p.Text = ReadText(r); break;
                case Message.ConfigSync:
                    p.Balance = ReadBalance(r); break;
                case Message.RoundStateSync:
                    p.Flag = r.ReadBoolean(); p.Ready = r.ReadBoolean(); break;
                case Message.Toggle:
                    p.Number = r.ReadUInt32(); p.Flag = r.ReadBoolean(); p.Ready = r.ReadBoolean();
                    p.Position = PointIn(r); p.Direction = PointIn(r); p.Value = r.ReadSingle(); break;
                case Message.GhostModeResult:
                    p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Flag = r.ReadBoolean();
                    p.Ready = r.ReadBoolean(); p.Position = PointIn(r); p.Passage = r.ReadUInt32(); break;
                case Message.GhostPositionCorrection:
                    p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Passage = r.ReadUInt32();
                    p.Position = PointIn(r); p.Flag = r.ReadBoolean(); break;
                case Message.GhostVoiceWindow:
                    p.Target = r.ReadUInt64(); p.Motion = r.ReadUInt32(); p.Position = PointIn(r);
                    p.Until = r.ReadDouble(); p.Flag = r.ReadBoolean(); p.Preset = r.ReadByte(); break;
                case Message.GhostVoiceCue:
                    p.Number = r.ReadUInt32(); p.Until = r.ReadDouble(); break;
                case Message.TerminalReceipt:
                    p.Number = r.ReadUInt32(); break;
                case Message.GhostEntrance:
                    p.Number = r.ReadUInt32(); p.Target = r.ReadUInt64(); p.Position = PointIn(r);
                    p.Value = r.ReadSingle(); p.Flag = r.ReadBoolean(); p.Passage = r.ReadUInt32(); break;
                case Message.GhostStateSync:
                    p.Flag = r.ReadBoolean(); p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32();
                    p.Target = r.ReadUInt64(); p.Position = PointIn(r); p.Value = r.ReadSingle();
                    p.Until = r.ReadDouble(); p.Progress = r.ReadByte(); p.Pitch = r.ReadSingle();
                    p.Ready = r.ReadBoolean(); break;
                case Message.CarryPose:
                    p.Actor = r.ReadUInt64(); p.Target = r.ReadUInt64(); p.Number = r.ReadUInt32();
                    p.Motion = r.ReadUInt32(); p.Position = PointIn(r); p.Direction = PointIn(r); break;
                case Message.GhostPositionUpdate:
                    p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Position = PointIn(r);
                    p.Value = r.ReadSingle(); p.Flag = r.ReadBoolean(); p.Progress = r.ReadByte();
                    p.Pitch = r.ReadSingle(); p.Direction = PointIn(r);
                    p.GripOffset = PointIn(r); p.GripRotation = PointIn(r); p.Passage = r.ReadUInt32(); break;
                case Message.InteractionRequest:
                    p.Number = r.ReadUInt32(); p.Motion = r.ReadUInt32(); p.Ability = (Ability)r.ReadByte();
                    p.Target = r.ReadUInt64(); p.Position = PointIn(r); p.Direction = PointIn(r);
                    p.Preset = r.ReadByte(); p.Text = ReadText(r); p.Passage = r.ReadUInt32(); break;
                case Message.InteractionResult:
                    p.Ability = (Ability)r.ReadByte(); p.Failure = (Failure)r.ReadByte(); p.Value = r.ReadSingle(); break;
                case Message.EnergySync:
                    p.Value = r.ReadSingle(); break;
                case Message.CooldownSync:
                    p.Ability = (Ability)r.ReadByte(); p.Value = r.ReadSingle(); break;
                case Message.ContractSync:
                case Message.ContractProgress:
                    p.Number = r.ReadUInt32(); p.Kind = (ContractKind)r.ReadByte();
                    p.Status = (ContractStatus)r.ReadByte(); p.Progress = r.ReadByte();
                    p.Goal = r.ReadByte(); p.Credits = r.ReadUInt16(); break;
                case Message.RewardNotification:
                    p.Credits = r.ReadUInt16(); p.Flag = r.ReadBoolean(); break;
                case Message.WorldEffect:
                    p.Ability = (Ability)r.ReadByte(); p.Number = r.ReadUInt32(); p.Target = r.ReadUInt64();
                    p.Position = PointIn(r); p.Direction = PointIn(r); p.Until = r.ReadDouble();
                    p.Preset = r.ReadByte(); p.Text = ReadText(r);
                    if (p.Ability == Ability.Carry) { p.Actor = r.ReadUInt64(); p.Ready = r.ReadBoolean(); }
                    break;
            }
        }

        /// <summary>
        /// Null is written as an empty string. The length prefix is a single byte, so the 240-byte
        /// cap keeps the cast from wrapping.
        /// </summary>
        private static void WriteText(BinaryWriter w, string s)
        {
            byte[] bytes = Utf8.GetBytes(s ?? "");
            if (bytes.Length > TextLength * 4) throw new InvalidDataException();
            w.Write((byte)bytes.Length);
            w.Write(bytes);
        }

        /// <summary>
        /// Both an over-cap length and a short read throw EndOfStreamException, so TryDecode treats
        /// them as ordinary truncation.
        /// </summary>
        private static string ReadText(BinaryReader r)
        {
            int count = r.ReadByte();
            if (count > TextLength * 4) throw new EndOfStreamException();
            byte[] bytes = r.ReadBytes(count);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, hence
            // the explicit check.
            if (bytes.Length != count) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }

        private static Point PointIn(BinaryReader r)
        {
            return new Point(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Writes X, Y and Z as three singles, 12 bytes, in the order PointIn reads them back.
        /// </summary>
        private static void PointOut(BinaryWriter w, Point p)
        {
            w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
        }

        /// <summary>
        /// The layout is six bools, six floats, an Int32 Cap, then four values per rule. The rule
        /// count is not written, so both sides must have the same Rules length.
        /// </summary>
        private static void WriteBalance(BinaryWriter w, Balance b)
        {
            w.Write(b.Enabled); w.Write(b.RequireAll); w.Write(b.Noise);
            w.Write(b.CustomTerminal); w.Write(b.Contracts); w.Write(b.Deferred);
            w.Write(b.Speed); w.Write(b.Boost); w.Write(b.MaxEnergy); w.Write(b.Regeneration);
            w.Write(b.Recovery); w.Write(b.LightSeconds); w.Write(b.Cap);
            foreach (AbilityRule r in b.Rules) { w.Write(r.Enabled); w.Write(r.Cost); w.Write(r.Cooldown); w.Write(r.Range); }
        }

        /// <summary>
        /// Loops over the fresh Balance's own Rules length, which relies on that count matching the
        /// sender's. Each float passes through Balance.Clamp with its own arguments, Cap is held to
        /// 0..10000 directly, and rule values are taken as sent.
        /// </summary>
        private static Balance ReadBalance(BinaryReader r)
        {
            Balance b = new Balance();
            b.Enabled = r.ReadBoolean(); b.RequireAll = r.ReadBoolean(); b.Noise = r.ReadBoolean();
            b.CustomTerminal = r.ReadBoolean(); b.Contracts = r.ReadBoolean(); b.Deferred = r.ReadBoolean();
            b.Speed = Balance.Clamp(r.ReadSingle(), 1f, 22f, 7f);
            b.Boost = Balance.Clamp(r.ReadSingle(), 1f, 3f, 1.8f);
            b.MaxEnergy = Balance.Clamp(r.ReadSingle(), 1f, 500f, 100f);
            b.Regeneration = Balance.Clamp(r.ReadSingle(), 0f, 30f, 2f);
            b.Recovery = Balance.Clamp(r.ReadSingle(), 0f, 60f, 3f);
            b.LightSeconds = Balance.Clamp(r.ReadSingle(), .5f, 5f, 5f);
            b.Cap = Math.Max(0, Math.Min(10000, r.ReadInt32()));
            for (int i = 0; i < b.Rules.Length; i++)
                b.Rules[i] = new AbilityRule(r.ReadBoolean(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return b;
        }
    }

    /// <summary>
    /// Makes another add-on's voice-clip send go through the host by redirecting its one
    /// multi-recipient SendNamedMessage call to SendVoiceClip.
    /// </summary>
    internal static class Apollo11Compatibility
    {
        public const string PluginId = "rfgames.apollo11mod";
        /// <summary>
        /// Resolved once by reflection: the overload that takes a list of client ids, which the
        /// transpiler compares against call operands.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Multiple =
            typeof(CustomMessagingManager).GetMethod(
                "SendNamedMessage", new Type[] {
                    typeof(string), typeof(IReadOnlyList<ulong>),
                    typeof(FastBufferWriter), typeof(NetworkDelivery) });

        public static void Register(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            // Looks the target up by name, so this add-on loads without the other one. If the type
            // or SendClip is absent, nothing is patched and nothing is logged.
            Type type = HarmonyLib.AccessTools.TypeByName("Apollo11Mod.Enemies.DoppelVoice");
            var method = type == null ? null : HarmonyLib.AccessTools.Method(type, "SendClip");
            if (method == null) return;
            try
            {
                // Harmony finds Transpiler by name, and Transpiler finds SendVoiceClip by name, so
                // both must keep their names even though nothing calls them directly.
                harmony.Patch(method, transpiler: new HarmonyLib.HarmonyMethod(
                    typeof(Apollo11Compatibility), "Transpiler"));
                log.LogInfo("Applied Apollo 11 voice-clip host-relay compatibility.");
            }
            catch (Exception exception)
            {
                // Any Patch failure, including an exception thrown by the transpiler, ends here as
                // a warning, and the other add-on keeps its original sender.
                log.LogWarning("Could not apply Apollo 11 voice compatibility: " + exception.Message);
            }
        }

        /// <summary>
        /// Swaps the instance call for a static call with the same stack layout: the messaging
        /// instance that was the call's receiver becomes SendVoiceClip's first argument, followed
        /// by the original four.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction>
            Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var result = new List<HarmonyLib.CodeInstruction>(instructions);
            int replaced = 0;
            foreach (var instruction in result)
            {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call ||
                    instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                {
                    if (Equals(instruction.operand, Multiple))
                    {
                        // Callvirt becomes Call because the replacement method is static.
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = typeof(Apollo11Compatibility).GetMethod(
                            "SendVoiceClip",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Static);
                        replaced++;
                    }
                }
            }
            // Any count other than exactly one match means the method's shape differs, so the
            // patch is refused rather than applied partly.
            if (replaced != 1) throw new InvalidOperationException(
                "The installed Apollo 11 voice sender differs from the supported call site.");
            return result;
        }

        /// <summary>
        /// The host forwards the send unchanged. A client forwards only when the sole recipient is
        /// server id 0, using the single-target overload; every other client send, and any call
        /// while not listening, is dropped.
        /// </summary>
        private static void SendVoiceClip(
            CustomMessagingManager messaging, string channel,
            IReadOnlyList<ulong> clients,
            FastBufferWriter writer, NetworkDelivery delivery)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!manager || !manager.IsListening) return;
            if (manager.IsServer)
                messaging.SendNamedMessage(channel, clients, writer, delivery);
            else if (clients != null && clients.Count == 1 &&
                clients[0] == NetworkManager.ServerClientId)
                messaging.SendNamedMessage(channel, NetworkManager.ServerClientId, writer, delivery);
        }
    }
}
