/*
 * Tests the plug-in's host and client networking end to end. Peer wraps a client NetworkManager
 * that listens on the plug-in's named message channel. It encodes outgoing Packets with
 * Wire.Encode and keeps every incoming frame that decodes. Each test builds a Level through
 * GhostTests.NewLevel, attaches Peers, and steps level.Frames so queued messages are delivered and
 * handled. A Peer must call Hello before the host answers it. Haunt must succeed before poses or
 * interaction requests, since those carry the round from the latest RoundStateSync and need the
 * ghost the host accepted.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ZendeRen.Tests
{
    public class NetworkTests
    {
        // A client over the netcode stand-in that sends and reads frames with the plug-in's Wire.
        sealed class Peer
        {
            public readonly NetworkManager Manager = new GameObject("Client").AddComponent<NetworkManager>();
            /// <summary>
            /// Host packets in arrival order; frames that fail Wire.TryDecode are dropped, so Round
            /// and Last only ever see valid packets.
            /// </summary>
            public readonly List<Packet> Got = new List<Packet>();
            /// <summary>
            /// Counts position updates: Pose pre-increments it, so the first Motion sent is 1, and
            /// Use reuses the same value as the Motion and Target of its request.
            /// </summary>
            uint pose;

            public Peer(Level level)
            {
                Manager.StartClient(level.Network);
                Manager.CustomMessagingManager.RegisterNamedMessageHandler("ZendeRen.v14", (sender, reader) =>
                {
                    // The buffer is sized from the reader's length so the whole payload is copied
                    // out for decoding.
                    byte[] bytes = new byte[reader.Length];
                    reader.ReadBytesSafe(ref bytes, bytes.Length);
                    if (Wire.TryDecode(bytes, out Packet packet)) Got.Add(packet);
                });
            }

            /// <summary>
            /// Enumerable.Last with a predicate throws when no RoundStateSync has arrived, so this
            /// is only usable after Hello.
            /// </summary>
            public uint Round => Got.Last(p => p.Type == Message.RoundStateSync).Round;
            /// <summary>
            /// Yields default when no packet of that type has arrived, which lets tests assert that
            /// none was sent.
            /// </summary>
            public Packet Last(Message type) => Got.LastOrDefault(p => p.Type == type);

            public void Send(Packet packet)
            {
                byte[] bytes = Wire.Encode(packet);
                using FastBufferWriter writer = new FastBufferWriter(bytes.Length, Allocator.Temp);
                writer.WriteBytesSafe(bytes);
                // Client id 0 is the server in Netcode, so this addresses the host;
                // ReliableSequenced keeps the frames in send order.
                Manager.CustomMessagingManager.SendNamedMessage("ZendeRen.v14", 0ul, writer, NetworkDelivery.ReliableSequenced);
            }

            /// <summary>
            /// Three frames give the host time to answer with HandshakeResponse, ConfigSync and
            /// RoundStateSync before the caller reads them.
            /// </summary>
            public void Hello(Level level) { Send(new Packet { Type = Message.Handshake, Text = "1.7.3" }); level.Frames(3); }

            // The client's player (the teammate) dies and its ghost registers with the host.
            public void Haunt(Level level, PlayerControllerB player, bool voice = true)
            {
                // Ties the player to this peer's client id, so the Toggle below comes from the
                // client that owns the dead player.
                player.actualClientId = Manager.LocalClientId;
                // The voice source set here is the one the voice tests later read back from this
                // player.
                player.currentVoiceChatAudioSource = new GameObject("Voice").AddComponent<AudioSource>();
                player.thisPlayerModel = new GameObject("Suit").AddComponent<SkinnedMeshRenderer>();
                player.thisPlayerModel.sharedMesh = new Mesh();
                player.playerBodyAnimator = new GameObject("Body").AddComponent<Animator>();
                player.KillPlayer(Vector3.zero);
                // The ghost enrols at the body's position in wire Point form; the same point is
                // also sent as Direction.
                Point at = GhostWorld.PointOf(player.transform.position);
                Send(new Packet { Type = Message.Toggle, Round = Round, Number = 1, Flag = true, Ready = voice, Position = at, Direction = at });
                level.Frames(3);
                // Fails the calling test at once if the host refused to enrol the ghost.
                Assert.True(Last(Message.GhostModeResult).Flag);
            }

            /// <summary>
            /// Direction is a fixed 1.55-unit upward offset and Flag carries the voice key; five
            /// frames let the host send any correction or voice packets back.
            /// </summary>
            public void Pose(Level level, Vector3 position, bool voice = false, uint passage = 0)
            {
                Send(new Packet { Type = Message.GhostPositionUpdate, Round = Round, Number = 1, Motion = ++pose, Passage = passage,
                    Position = GhostWorld.PointOf(position), Direction = GhostWorld.PointOf(Vector3.up * 1.55f), Flag = voice });
                level.Frames(5);
            }

            /// <summary>
            /// Poses at the spot first so the ghost is there. It aims from 1.55 units above it,
            /// facing forward, then returns the Failure of the latest InteractionResult.
            /// </summary>
            public Failure Use(Level level, Ability ability, Vector3 position)
            {
                Pose(level, position);
                Send(new Packet { Type = Message.InteractionRequest, Round = Round, Number = 1, Motion = pose, Ability = ability, Target = pose,
                    Position = GhostWorld.PointOf(position + Vector3.up * 1.55f), Direction = GhostWorld.PointOf(Vector3.forward) });
                level.Frames(3);
                return Last(Message.InteractionResult).Failure;
            }
        }

        [Fact]
        public void HandshakeGetsTheAnswerConfigAndRoundStateAndOtherVersionsNone()
        {
            using Level level = GhostTests.NewLevel("[Economy]\nMaxRewardPerRound = 40\nRewardAtRoundEnd = false\n");
            Peer other = new Peer(level);
            // A handshake with a different version gets no reply of any kind.
            other.Send(new Packet { Type = Message.Handshake, Text = "1.7.2" });
            level.Frames(3);
            Assert.Empty(other.Got);

            Peer peer = new Peer(level);
            peer.Hello(level);
            Assert.Equal("1.7.3", peer.Last(Message.HandshakeResponse).Text);
            Balance rules = peer.Last(Message.ConfigSync).Balance;
            // Cap 40 and Deferred false come from the config text; Contracts stays true because it
            // is not set.
            Assert.Equal((40, false, true), (rules.Cap, rules.Deferred, rules.Contracts));
            Packet state = peer.Last(Message.RoundStateSync);
            Assert.True(state.Flag);
            // Ready stays false while the other connected client has no completed handshake and
            // turns true once that client disconnects.
            Assert.False(state.Ready);
            other.Manager.Shutdown();
            level.Frames(3);
            Assert.True(peer.Last(Message.RoundStateSync).Ready);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AClientWithoutThePluginStopsAbilitiesOrOnlyLeavesDoors(bool requireAll)
        {
            using Level level = GhostTests.NewLevel("[Compatibility]\nRequireAllClients = " + requireAll + "\n");
            // The bare peer never says hello, so the host treats it as a client without the
            // plug-in.
            Peer peer = new Peer(level), bare = new Peer(level);
            peer.Hello(level);
            peer.Haunt(level, level.Teammate);
            Vector3 at = level.Teammate.transform.position;
            Assert.Equal(Failure.Unavailable, peer.Use(level, Ability.Light, at));
            // Door is blocked by the bare client only under RequireAllClients; otherwise it gets
            // past that gate and fails as Target here.
            Assert.Equal(requireAll ? Failure.Unavailable : Failure.Target, peer.Use(level, Ability.Door, at));
            bare.Manager.Shutdown();
            level.Frames(3);
            // With the bare client gone, Light also passes the gate and fails on the target
            // instead.
            Assert.Equal(Failure.Target, peer.Use(level, Ability.Light, at));
        }

        [Fact]
        public void AsAClientThePluginRetriesItsHelloAndTakesHostPacketsOnlyAfterTheAnswer()
        {
            using Level level = GhostTests.NewLevel();
            // The level's own plug-in is the client here; a second host records what it hears, and
            // Singleton points the plug-in at the client manager.
            level.DieAndHaunt();
            NetworkManager host = new GameObject("Other host").AddComponent<NetworkManager>();
            host.StartHost();
            List<Packet> heard = new List<Packet>();
            host.CustomMessagingManager.RegisterNamedMessageHandler("ZendeRen.v14", (sender, reader) =>
            {
                byte[] bytes = new byte[reader.Length];
                reader.ReadBytesSafe(ref bytes, bytes.Length);
                if (Wire.TryDecode(bytes, out Packet packet)) heard.Add(packet);
            });
            NetworkManager client = new GameObject("Plug-in client").AddComponent<NetworkManager>();
            client.StartClient(host);
            NetworkManager.Singleton = client;
            void Tell(params Packet[] packets)
            {
                foreach (Packet packet in packets)
                {
                    byte[] bytes = Wire.Encode(packet);
                    using FastBufferWriter writer = new FastBufferWriter(bytes.Length, Allocator.Temp);
                    writer.WriteBytesSafe(bytes);
                    host.CustomMessagingManager.SendNamedMessage("ZendeRen.v14", client.LocalClientId, writer, NetworkDelivery.ReliableSequenced);
                }
                level.Frames(5);
            }
            level.Frames(150);
            // With no answer in 150 frames, the hello is sent twice, one retry.
            Assert.Equal(2, heard.Count(p => p.Type == Message.Handshake));
            Packet config = new Packet { Type = Message.ConfigSync, Balance = new ModConfig(new BepInEx.Configuration.ConfigFile(System.IO.Path.GetTempFileName(), false)).Snapshot() };
            Packet state = new Packet { Type = Message.RoundStateSync, Round = 5, Flag = true, Ready = true };
            // Config and round state sent before any HandshakeResponse are ignored, so the dead
            // local player does not enrol yet.
            Tell(config, state);
            Assert.DoesNotContain(heard, p => p.Type == Message.Toggle);
            Tell(new Packet { Type = Message.HandshakeResponse, Text = "1.7.3" }, config, state);
            Packet entry = heard.Last(p => p.Type == Message.Toggle);
            // After the answer, the same packets are accepted and the ghost enrols for round 5
            // with Number 1 and Flag true.
            Assert.Equal((5u, 1u, true), (entry.Round, entry.Number, entry.Flag));
            level.Frames(150);
            // Once answered, no further hello is sent in the next 150 frames.
            Assert.Equal(2, heard.Count(p => p.Type == Message.Handshake));
        }

        [Fact]
        public void PosesWithinReachAreKeptAndAJumpIsSentBack()
        {
            using Level level = GhostTests.NewLevel();
            Peer peer = new Peer(level);
            peer.Hello(level);
            peer.Haunt(level, level.Teammate);
            Vector3 at = level.Teammate.transform.position;
            // Ten steps of 0.3 units each stay within reach and end at a z offset of 3.
            for (int i = 1; i <= 10; i++) peer.Pose(level, at + new Vector3(0f, 0f, 0.3f * i));
            Assert.Null(peer.Last(Message.GhostPositionCorrection));
            // A 30-unit jump is refused; the correction returns the last kept pose (z offset 3)
            // with Passage 1.
            peer.Pose(level, at + new Vector3(30f, 0f, 0f));
            Packet back = peer.Last(Message.GhostPositionCorrection);
            Assert.Equal(at + new Vector3(0f, 0f, 3f), GhostWorld.VectorOf(back.Position));
            Assert.Equal(1u, back.Passage);
        }

        [Fact]
        public void RevealedGhostsAreShownToEachOtherAtThePositionRate()
        {
            using Level level = GhostTests.NewLevel("[Networking]\nLocalPositionRate = 5\n");
            // A living player is added so the local ghost has someone to be revealed to.
            level.AddPlayer("Living", new Vector3(-6f, 0f, -6f));
            level.DieAndHaunt();
            Peer peer = new Peer(level);
            peer.Hello(level);
            peer.Haunt(level, level.Teammate);
            GameObject figure = null;
            int moves = 0;
            float way = -1f;
            // Up to 110 rounds of 50 frames, stopping once both the silhouette and a moving remote
            // figure have been seen.
            for (int i = 0; i < 110 && (figure == null || moves == 0); i++)
            {
                int seen = peer.Got.Count;
                bool revealed = peer.Got.Any(p => p.Type == Message.GhostStateSync && p.Target == 0);
                // Until the local ghost is revealed (a GhostStateSync with Target 0 reaches the
                // peer), the walking direction flips every ten rounds.
                if (i % 10 == 0 && !revealed) way = -way;
                level.Player.playerActions.Movement.Move.SetValue(new Vector2(way, 0f));
                level.Frames(50);
                if (revealed && moves == 0)
                    moves = peer.Got.Skip(seen).Where(p => p.Type == Message.GhostStateSync && p.Target == 0).Select(p => p.Position.X).Distinct().Count();
                if (figure == null && GameObject.Find("DeadButEmployed ghost silhouette") is GameObject shown && shown.activeSelf)
                    figure = shown;
            }
            Assert.NotNull(figure);
            // The host's silhouette for the teammate's ghost sits at the teammate's position.
            Assert.Equal(level.Teammate.transform.position, figure.transform.position);
            Assert.InRange(moves, 4, 6);
        }

        [Fact]
        public void HoldingTheVoiceKeyLetsTheLivingHostHearTheGhostWithItsEffect()
        {
            using Level level = GhostTests.NewLevel();
            Peer peer = new Peer(level);
            peer.Hello(level);
            peer.Haunt(level, level.Teammate);
            Vector3 at = level.Teammate.transform.position;
            // Holding the voice key makes the host send a voice cue and a voice window describing
            // the effect.
            peer.Pose(level, at, true);
            Assert.NotNull(peer.Last(Message.GhostVoiceCue));
            Packet window = peer.Last(Message.GhostVoiceWindow);
            AudioSource voice = level.Teammate.currentVoiceChatAudioSource;
            Assert.True(voice.GetComponent<GhostVoiceFilter>().Active);
            // The ghost's voice becomes fully 3D at volume 0.85, placed 1.55 units above the
            // ghost.
            Assert.Equal((1f, 0.85f, at + Vector3.up * 1.55f), (voice.spatialBlend, voice.volume, voice.transform.position));
            // The 650 Hz low-pass cutoff is used exactly when the window's preset is Muffled.
            Assert.Equal(window.Preset == (byte)GhostVoiceEffect.Muffled, voice.GetComponent<AudioLowPassFilter>().cutoffFrequency == 650f);
            peer.Pose(level, at, false);
            Assert.False(voice.GetComponent<GhostVoiceFilter>().Active);
        }

        [Fact]
        public void ADeadListenerHearsTheLivingFlat()
        {
            using Level level = GhostTests.NewLevel();
            // The living teammate's voice starts fully 3D so the test can see it flattened.
            AudioSource voice = level.Teammate.currentVoiceChatAudioSource = new GameObject("Voice").AddComponent<AudioSource>();
            level.Teammate.currentVoiceChatIngameSettings = voice.gameObject.AddComponent<PlayerVoiceIngameSettings>();
            voice.spatialBlend = 1f;
            level.DieAndHaunt();
            // After the local player dies and haunts, updating voice effects makes living voices
            // 2D.
            level.Round.UpdatePlayerVoiceEffects();
            Assert.Equal(0f, voice.spatialBlend);
            Assert.True(level.Teammate.currentVoiceChatIngameSettings.set2D);
        }

        [Fact]
        public void AbsentOtherPluginsGetNoCompatibilityPatches()
        {
            // Only this plug-in is started, so none of the other plug-ins is present.
            Plugin plugin = StartTests.Start();
            string[] hooks = { "RimUpdate", "GetLocalPlayerCamera", "IsLocalPlayerCameraInsideInterior", "SendClip" };
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => hooks.Contains(m.Name));
            // Destroying the plug-in removes its patches before other tests run.
            Object.DestroyImmediate(plugin.gameObject);
        }

        [Fact]
        public void HostAnswersOnlyEnrolledClientsAndThrottlesHellos()
        {
            using Level level = GhostTests.NewLevel();
            Peer peer = new Peer(level);
            level.Teammate.actualClientId = peer.Manager.LocalClientId;
            // The peer's player is dead, so only the missing handshake keeps the Toggle from being
            // accepted.
            level.Teammate.KillPlayer(Vector3.zero);
            peer.Send(new Packet { Type = Message.Toggle, Round = 1, Number = 1, Flag = true });
            level.Frames(3);
            Assert.Empty(peer.Got);
            // Nine hellos against the seven tokens left: two go unanswered.
            for (int i = 0; i < 9; i++) peer.Send(new Packet { Type = Message.Handshake, Text = "1.7.3" });
            NetworkManager.PumpAll();
            // The refused Toggle took one of the eight control tokens that hellos share.
            Assert.Equal(7, peer.Got.Count(p => p.Type == Message.HandshakeResponse));
        }

        [Fact]
        public void ConfigSyncCarriesTheEconomyAndClampsIt()
        {
            // Cap 20000 clamps to 10000 on decode, and a NaN Speed is replaced by 7.
            Balance sent = new Balance { Contracts = true, Deferred = true, Cap = 20000, Speed = float.NaN };
            Assert.True(Wire.TryDecode(Wire.Encode(new Packet { Type = Message.ConfigSync, Balance = sent }), out Packet got));
            Assert.Equal((true, true, 10000, 7f), (got.Balance.Contracts, got.Balance.Deferred, got.Balance.Cap, got.Balance.Speed));
        }
    }
}
