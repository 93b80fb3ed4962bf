/*
 * Carries this mod's packets over a named custom message channel on the active Unity Netcode
 * session. A handshake ensures that only peers answering with the matching text exchange game
 * packets. Tick, called repeatedly, follows NetworkManager.Singleton: when it changes, Tick tears
 * down the old registration and attaches to the new one. A client then repeats a handshake every
 * two seconds until the host replies. The host keeps the set of handshaken peers and a rate budget
 * for each sender. ToHost, ToClient and Broadcast deliver in-process when the target is this
 * machine, and otherwise encode with Wire and send.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ZendeRen
{
    internal sealed class NetworkHandler : IDisposable
    {
        private const string Channel = "ZendeRen.v7";
        private readonly GhostAbilities owner;
        /// <summary>
        /// Clients that have completed the handshake with this host. Only they receive broadcasts
        /// and have their packets passed to owner. The host itself is never added.
        /// </summary>
        private readonly HashSet<ulong> peers = new HashSet<ulong>();
        private readonly Dictionary<ulong, Budget> budgets = new Dictionary<ulong, Budget>();
        private CustomMessagingManager messaging;
        private NetworkManager manager;
        private double nextHello;
        private bool compatibleHost;

        public NetworkHandler(GhostAbilities owner) { this.owner = owner; }
        public bool Server => manager && manager.IsServer;
        public double ServerTime => manager ? manager.ServerTime.Time : 0;
        public ulong LocalId => manager ? manager.LocalClientId : ulong.MaxValue;
        public bool Online => manager && (manager.IsServer || manager.IsConnectedClient);

        public void Tick()
        {
            var active = NetworkManager.Singleton;
            // A manager that is not listening or has no messaging manager counts as no session, so
            // any earlier registration is disposed.
            if (!active || !active.IsListening || active.CustomMessagingManager == null) active = null;
            if (manager != active)
            {
                // When switching away from a previous manager, Dispose also resets the owner's
                // session.
                Dispose();
                if (active)
                {
                    manager = active;
                    messaging = manager.CustomMessagingManager;
                    messaging.RegisterNamedMessageHandler(Channel, Receive);
                    manager.OnClientDisconnectCallback += Disconnected;
                    owner.Debug("Registered " + Channel);
                }
            }
            // Only a connected client still waiting for the host's reply sends the handshake, at
            // most once every two seconds of unscaled time.
            if (!Online || Server || compatibleHost || Time.unscaledTimeAsDouble < nextHello) return;
            nextHello = Time.unscaledTimeAsDouble + 2;
            Send(0, new Packet { Type = Message.Handshake, Text = "1.5.4" }, false);
        }

        public bool AllReady
        {
            get
            {
                if (!Server) return false;
                // Stays false on the host while any other connected client, such as one without
                // the mod, has not handshaken.
                foreach (var id in manager.ConnectedClientsIds) if (id != LocalId && !peers.Contains(id)) return false;
                return true;
            }
        }

        public bool HostAcknowledged => Server || compatibleHost;
        public bool LoadedPeer(ulong id) => id == LocalId || peers.Contains(id);

        public void ToHost(Packet packet, bool sequenced = false)
        {
            if (!Online) return;
            // On the host, the packet goes straight to the host-side handler under the local id. A
            // client drops it until the host has replied.
            if (Server) owner.ReceiveFromClient(LocalId, packet);
            else if (compatibleHost) Send(0, packet, sequenced);
        }

        public void ToClient(ulong client, Packet packet, bool sequenced = false)
        {
            if (!Server || !LoadedPeer(client)) return;
            if (client == LocalId) owner.ReceiveFromHost(packet);
            else Send(client, packet, sequenced);
        }

        public void Broadcast(Packet packet, bool sequenced = false)
        {
            if (!Server) return;
            // Encodes once and reuses the bytes for every peer. The host's own copy is delivered
            // in-process first.
            var bytes = Wire.Encode(packet);
            owner.ReceiveFromHost(packet);
            foreach (var id in peers) SendBytes(id, bytes, sequenced);
        }

        private void Receive(ulong sender, FastBufferReader reader)
        {
            var length = reader.Length - reader.Position;
            // Six bytes is Wire's header of protocol, type and round. Anything shorter, or longer
            // than Wire.Maximum, is dropped before it is copied.
            if (length < 6 || length > Wire.Maximum) return;
            // The host checks connection and rate budget before decoding. Every message spends
            // budget, handshakes included.
            if (Server && (!manager.ConnectedClients.ContainsKey(sender) || !Allow(sender))) return;
            if (!Server && sender != NetworkManager.ServerClientId) return;
            var bytes = new byte[length];
            reader.ReadBytesSafe(ref bytes, length);
            if (!Wire.TryDecode(bytes, out var packet)) return;
            if (Server)
            {
                if (packet.Type == Message.Handshake)
                {
                    if (packet.Text != "1.5.4") return;
                    // A repeated handshake still gets a reply and another SyncPeer; only the first
                    // one is logged.
                    var added = peers.Add(sender);
                    Send(sender, new Packet { Type = Message.HandshakeResponse, Text = "1.5.4" }, false);
                    owner.SyncPeer(sender);
                    if (added) owner.Info("Compatible peer " + sender);
                }
                else if (peers.Contains(sender)) owner.ReceiveFromClient(sender, packet);
            }
            else
            {
                if (packet.Type == Message.HandshakeResponse && packet.Text == "1.5.4")
                {
                    if (!compatibleHost) owner.Info("Compatible host");
                    compatibleHost = true;
                    return;
                }
                // Everything else from the host is ignored until the handshake reply has arrived.
                if (compatibleHost) owner.ReceiveFromHost(packet);
            }
        }

        private bool Allow(ulong sender)
        {
            var now = Time.unscaledTimeAsDouble;
            // Each sender has a token bucket of up to 24 tokens, refilled at 18 per second, and
            // each message costs one token. For example, 0.5 tokens left and 0.1 s since the last
            // message gives 0.5 + 1.8 = 2.3, so the message passes and 1.3 tokens remain. A new
            // sender starts full. Budget is a struct, so the updated copy has to be stored back.
            if (!budgets.TryGetValue(sender, out var budget)) budget = new Budget { Tokens = 24, At = now };
            budget.Tokens = Math.Min(24, budget.Tokens + (now - budget.At) * 18);
            budget.At = now;
            var ok = budget.Tokens >= 1;
            if (ok) budget.Tokens -= 1;
            budgets[sender] = budget;
            return ok;
        }

        private void Send(ulong client, Packet packet, bool sequenced = false) => SendBytes(client, Wire.Encode(packet), sequenced);

        private void SendBytes(ulong client, byte[] bytes, bool sequenced)
        {
            using (var buffer = new FastBufferWriter(bytes.Length, Allocator.Temp, -1))
            {
                buffer.WriteBytesSafe(bytes);
                // With sequenced set to true, delivery is unreliable sequenced, which may drop
                // packets. The default is reliable sequenced.
                messaging.SendNamedMessage(Channel, client, buffer, sequenced ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced);
            }
        }

        private void Disconnected(ulong id)
        {
            peers.Remove(id);
            budgets.Remove(id);
            owner.Disconnected(id);
            // When the local client's own connection drops, the session is torn down at once
            // instead of waiting for Tick.
            if (id == LocalId) Dispose();
        }

        public void Dispose()
        {
            if (manager)
            {
                messaging?.UnregisterNamedMessageHandler(Channel);
                manager.OnClientDisconnectCallback -= Disconnected;
            }
            // Unregistering needs a live manager, but this cast tests the plain reference. So
            // ResetSession still runs when the previous manager has already been destroyed.
            if ((object)manager != null) owner.ResetSession();
            manager = null;
            messaging = null;
            compatibleHost = false;
            nextHello = 0;
            peers.Clear();
            budgets.Clear();
        }

        private struct Budget { public double Tokens, At; }
    }
}
