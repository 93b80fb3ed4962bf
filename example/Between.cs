// The ghost's between scenes, run from Program while the local player is a ghost. Second players
// join the host over the netcode stand-in as clients: they write their frames in the layout the
// plug-in's Wire reads (protocol, type, round, payload) and print the host's frames as they arrive.
// Last, the plug-in itself joins another host as a client, which answers with the frames kept above.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Plays second players against the host: Send writes a frame of protocol byte 14, a type byte and
/// the round, then the payload, and Received parses frames coming back, keeps the last of each type
/// and updates round and passage from them. The counters pose, action and generation number
/// outgoing frames, so each scene's frames continue the numbering of the scene before.
/// </summary>
static class Between
{
    /// <summary>
    /// Every frame, sent or received, goes over this one named message channel.
    /// </summary>
    const string Channel = "ZendeRen.v14";
    /// <summary>
    /// Indexed by a frame's type byte, 0 to 21; Received prints Kinds[type], so a type of 22 or
    /// more throws.
    /// </summary>
    static readonly string[] Kinds = { "Handshake", "HandshakeResponse", "ConfigSync", "RoundStateSync", "Toggle", "GhostStateSync",
        "GhostPositionUpdate", "InteractionRequest", "InteractionResult", "EnergySync", "CooldownSync", "ContractSync", "ContractProgress",
        "RewardNotification", "WorldEffect", "TerminalReceipt", "GhostEntrance", "GhostVoiceWindow", "GhostModeResult", "CarryPose",
        "GhostVoiceCue", "GhostPositionCorrection" };
    /// <summary>
    /// Indexed by the ability byte of an InteractionResult; Failures is indexed by its failure
    /// byte.
    /// </summary>
    static readonly string[] Abilities = { "Door", "Knock", "Light", "Wall", "Terminal", "Teleport", "Carry", "Valve", "Turret" };
    static readonly string[] Failures = { "None", "Unavailable", "Target", "Energy", "Cooldown", "Position", "Limit", "Locked" };
    /// <summary>
    /// Indexed by the effect byte modulo 4, so any byte maps to an entry.
    /// </summary>
    static readonly string[] Effects = { "none", "Muffled", "Crackle", "Metallic" };
    /// <summary>
    /// round is copied from each RoundStateSync and written into every outgoing header, so frames
    /// sent before one arrives carry 0; passage comes from GhostPositionCorrection and is echoed in
    /// poses and requests; pose and action count up per frame; generation names the current ghost
    /// and starts at 1.
    /// </summary>
    static uint round, passage, pose, action, generation = 1;
    /// <summary>
    /// When set, Received skips printing GhostStateSync frames, which arrive many times a second
    /// during the walking loop.
    /// </summary>
    static bool quiet;
    /// <summary>
    /// The last raw frame of each type, header included, replayed to the plug-in at the end of Run.
    /// </summary>
    static readonly Dictionary<byte, byte[]> kept = new Dictionary<byte, byte[]>();
    /// <summary>
    /// hostPresence counts GhostStateSync frames about client 0; hostPositions counts those whose
    /// position differs from the one before.
    /// </summary>
    static int hostPresence, hostPositions;
    static Vector3 lastHostPosition;

    public static void Run(Level level)
    {
        Console.WriteLine("== Other plug-ins: none is installed, so the camera and Apollo 11 registrations patched nothing");
        // For each name, true when Harmony holds a patch on any method of that name.
        Console.WriteLine("patched: " + string.Join(", ", new[] { "RimUpdate", "GetLocalPlayerCamera", "IsLocalPlayerCameraInsideInterior", "SendClip" }
            .Select(name => name + "=" + Harmony.GetAllPatchedMethods().Any(m => m.Name == name))));

        Console.WriteLine("== A second player joins as a client and sends the hello");
        NetworkManager client = Join(level, "Client");
        // Every frame the host sends this client is printed, tagged "client".
        client.CustomMessagingManager.RegisterNamedMessageHandler(Channel, (sender, reader) => Received("client", reader));
        PlayerControllerB mate = level.Teammate, watcher = Cast(level);
        // The teammate takes the new client's id, so it is the player behind this client's frames.
        mate.actualClientId = client.LocalClientId;
        // Type 0 is Handshake; its payload is a single one-byte-length string.
        Send(client, 0, w => Text(w, "1.7.3"));
        level.Frames(3);

        Console.WriteLine("== A third player joins without the plug-in; its hello has a trailing byte and is refused");
        NetworkManager bare = Join(level, "Bare client");
        watcher.actualClientId = bare.LocalClientId;
        // The same hello followed by one extra zero byte.
        Send(bare, 0, w => { Text(w, "1.7.3"); w.Write((byte)0); });
        level.Frames(3);

        Console.WriteLine("== The client's player dies; its ghost registers and is placed by the host");
        mate.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Vector3 spot = mate.transform.position;
        // Type 4 is Toggle: generation 1, two true flags, the spot twice and a zero float.
        Send(client, 4, w => { w.Write(1u); w.Write(true); w.Write(true); Point(w, spot); Point(w, spot); w.Write(0f); });
        level.Frames(3);
        Console.WriteLine("== While a client lacks the plug-in, RequireAllClients refuses the ghost's abilities");
        // The same request is sent with the bare client connected and again after it shuts down
        // three frames later.
        Act(level, client, spot);
        bare.Shutdown();
        level.Frames(3);
        Act(level, client, spot);

        Console.WriteLine("== The client's ghost walks at LocalPositionRate (10/s), then jumps 30 m");
        // Ten poses 0.3 m apart along z, five frames each: at 50 frames a second that is 10 poses
        // a second, ending 3 m from the start; then one jump of 30 m along x.
        for (int i = 1; i <= 10; i++) { Pose(client, spot + new Vector3(0f, 0f, 0.3f * i), false); level.Frames(5); }
        Pose(client, spot + new Vector3(30f, 0f, 0f), false);
        level.Frames(3);
        // The spot follows the walk's last pose, 3 m along z.
        spot += new Vector3(0f, 0f, 3f);

        Console.WriteLine("== Both ghosts wait for their reveals while the host's ghost walks to and fro");
        quiet = true;
        GameObject figure = null;
        bool counted = false;
        // Each pass is one second (50 frames) with the host's move input reversed every pass; the
        // loop stops once the silhouette has been seen and the count printed, or after 240 passes.
        for (int second = 0; second < 240 && (figure == null || !counted); second++)
        {
            int before = hostPresence, moved = hostPositions;
            level.Player.playerActions.Movement.Move.SetValue(new Vector2(0f, second % 2 == 0 ? 1f : -1f));
            Pose(client, spot, false);
            level.Frames(50);
            // The assignment inside the condition is always true, so the line prints once, on the
            // first pass that starts with at least one GhostStateSync already counted; its numbers
            // cover only that pass.
            if (before > 0 && !counted && (counted = true))
                Console.WriteLine($"client <- GhostStateSync x{hostPresence - before} in 1 s of client 0's ghost (its poses, at most LocalPositionRate 10/s, and a resync each 0.5 s): {hostPositions - moved} new positions, last {lastHostPosition}");
            GameObject shown = GameObject.Find("DeadButEmployed ghost silhouette");
            // figure is captured the first time an object with the silhouette's name exists and is
            // active.
            if (figure == null && shown != null && shown.activeSelf)
                Console.WriteLine($"host shows client 1's ghost as a silhouette at {(figure = shown).transform.position}");
        }
        level.Player.playerActions.Movement.Move.ClearValue();
        quiet = false;

        Console.WriteLine("== The dead host hears the living bare player flat (voice patch); the client's ghost holds V");
        // The blend is forced to fully 3D before UpdatePlayerVoiceEffects, so the print shows what
        // the update left.
        watcher.currentVoiceChatAudioSource.spatialBlend = 1f;
        level.Round.UpdatePlayerVoiceEffects();
        Console.WriteLine($"watcher voice: spatialBlend {watcher.currentVoiceChatAudioSource.spatialBlend}, 2D {watcher.currentVoiceChatIngameSettings.set2D}");
        Pose(client, spot, true);
        level.Frames(3);

        Console.WriteLine("== The host's player is revived and stands by the client's ghost, which holds V again");
        level.Round.ReviveDeadPlayers();
        level.Frames(3);
        mate.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        // The second ghost's Toggle carries generation 2.
        Send(client, 4, w => { w.Write(2u); w.Write(true); w.Write(true); Point(w, spot); Point(w, spot); w.Write(0f); });
        level.Frames(3);
        // The counters restart and generation becomes 2, so later poses belong to the new ghost.
        pose = 0; passage = 0; generation = 2;
        Pose(client, spot, false);
        level.Frames(2);
        Pose(client, spot, true);
        level.Frames(2);
        AudioSource voice = mate.currentVoiceChatAudioSource;
        AudioLowPassFilter low = voice.GetComponent<AudioLowPassFilter>();
        Console.WriteLine($"host hears client 1's ghost at {voice.transform.position}: spatialBlend {voice.spatialBlend}, volume {voice.volume}, " +
            $"low-pass {(low && low.enabled ? low.cutoffFrequency : 0f)} Hz, distortion {voice.GetComponent<AudioDistortionFilter>()?.enabled == true}, " +
            $"echo {voice.GetComponent<AudioEchoFilter>()?.enabled == true}");
        client.Shutdown();
        level.Frames(3);

        Console.WriteLine("== The plug-in joins another host as a client: hellos every 2 s until the host answers with the frames above");
        NetworkManager other = new GameObject("Other host").AddComponent<NetworkManager>();
        other.StartHost();
        // Frames the plug-in sends this separate host are printed, tagged "other host".
        other.CustomMessagingManager.RegisterNamedMessageHandler(Channel, (sender, reader) => Received("other host", reader));
        NetworkManager us = Join(level, "Plug-in client", other);
        // Singleton now points at the joining manager, so code that reads the singleton uses it.
        NetworkManager.Singleton = us;
        // 150 frames is 3 s, long enough for the hellos every 2 s to start.
        level.Frames(150);
        level.Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        level.Frames(3);
        level.Tap(Key.H);
        level.Frames(3);
        Console.WriteLine("(no ghost entry before the answer)");
        // Types 1, 2 and 3 are HandshakeResponse, ConfigSync and RoundStateSync, replayed byte for
        // byte from the first host; kept throws if one of them never arrived.
        foreach (byte type in new byte[] { 1, 2, 3 })
        {
            using FastBufferWriter frame = new FastBufferWriter(kept[type].Length, Allocator.Temp);
            frame.WriteBytesSafe(kept[type]);
            other.CustomMessagingManager.SendNamedMessage(Channel, us.LocalClientId, frame, NetworkDelivery.ReliableSequenced);
        }
        level.Frames(5);
    }

    static NetworkManager Join(Level level, string name, NetworkManager host = null)
    {
        NetworkManager manager = new GameObject(name).AddComponent<NetworkManager>();
        // Without a host argument the client joins the level's network.
        manager.StartClient(host ?? level.Network);
        return manager;
    }

    // Adds a living watcher (the bare client's player) and gives it and the teammate a voice; the
    // teammate also gets the suit and body its silhouette is copied from.
    static PlayerControllerB Cast(Level level)
    {
        // The watcher stands at (-6, 0, 6).
        PlayerControllerB player = level.AddPlayer("Watcher", new Vector3(-6f, 0f, 6f));
        foreach (PlayerControllerB someone in new[] { player, level.Teammate })
        {
            someone.currentVoiceChatAudioSource = new GameObject(someone.name + " voice").AddComponent<AudioSource>();
            someone.currentVoiceChatIngameSettings = someone.currentVoiceChatAudioSource.gameObject.AddComponent<PlayerVoiceIngameSettings>();
            // Both players get an audio source, its in-game voice settings and a voice state named
            // after them.
            someone.voicePlayerState = new VoicePlayerState(someone.name);
        }
        PlayerControllerB mate = level.Teammate;
        mate.thisPlayerModel = new GameObject("Teammate suit").AddComponent<SkinnedMeshRenderer>();
        mate.thisPlayerModel.sharedMesh = new Mesh();
        mate.thisPlayerModel.transform.SetParent(mate.transform, false);
        mate.playerBodyAnimator = new GameObject("Teammate body").AddComponent<Animator>();
        mate.playerBodyAnimator.transform.SetParent(mate.transform, false);
        return player;
    }

    static void Act(Level level, NetworkManager client, Vector3 spot)
    {
        // A fresh pose goes first, so the InteractionRequest (type 7) quotes the pose just sent;
        // its eye is 1.55 m above the spot, looking along +z, and it ends with the current
        // passage.
        Pose(client, spot, false);
        Send(client, 7, w =>
        {
            // ++action gives each request its own number.
            w.Write(1u); w.Write(++action); w.Write((byte)2); w.Write((ulong)pose); Point(w, spot + Vector3.up * 1.55f);
            Point(w, Vector3.forward); w.Write((byte)0); Text(w, ""); w.Write(passage);
        });
        level.Frames(2);
    }

    /// <summary>
    /// Type 6; ++pose numbers each pose, and the fields include the eye offset 1.55 m up and the
    /// passage from the last correction.
    /// </summary>
    static void Pose(NetworkManager client, Vector3 position, bool voice) => Send(client, 6, w =>
    {
        w.Write(generation); w.Write(++pose); Point(w, position); w.Write(0f); w.Write(voice); w.Write((byte)0);
        w.Write(0f); Point(w, Vector3.up * 1.55f); Point(w, Vector3.zero); Point(w, Vector3.zero); w.Write(passage);
    });

    static void Send(NetworkManager from, byte type, Action<BinaryWriter> payload)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        // The header is byte 14, the type, then round as four little-endian bytes: six bytes
        // before the payload.
        writer.Write((byte)14); writer.Write(type); writer.Write(round);
        payload(writer);
        byte[] bytes = stream.ToArray();
        using FastBufferWriter frame = new FastBufferWriter(bytes.Length, Allocator.Temp);
        frame.WriteBytesSafe(bytes);
        // Client id 0 is the server, so every frame goes to the host.
        from.CustomMessagingManager.SendNamedMessage(Channel, 0ul, frame, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// One length byte, then the UTF-8 bytes; an empty string is a single zero byte, and the length
    /// byte holds at most 255.
    /// </summary>
    static void Text(BinaryWriter w, string text) { byte[] b = System.Text.Encoding.UTF8.GetBytes(text); w.Write((byte)b.Length); w.Write(b); }
    /// <summary>
    /// Three floats, 12 bytes, in x, y, z order; the reader below reads them in the same order.
    /// </summary>
    static void Point(BinaryWriter w, Vector3 p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
    static Vector3 Point(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    // Prints one frame from the host with the fields its type carries.
    static void Received(string who, FastBufferReader reader)
    {
        // Everything unread is copied into one array so the frame can be both kept and parsed.
        byte[] bytes = new byte[reader.Length - reader.Position];
        reader.ReadBytesSafe(ref bytes, bytes.Length);
        BinaryReader r = new BinaryReader(new MemoryStream(bytes));
        // The protocol byte is skipped.
        r.ReadByte();
        byte type = r.ReadByte();
        uint frameRound = r.ReadUInt32();
        // Kept before parsing, so frames of types the switch does not print are recorded too.
        kept[type] = bytes;
        string text;
        switch (type)
        {
            case 4: text = $"generation {r.ReadUInt32()} enter {r.ReadBoolean()} voice {r.ReadBoolean()} at {Point(r)}"; break;
            case 0:
            case 1: text = "\"" + System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte())) + "\""; break;
            case 2:
                // Six flags are read and only those at 1, 4 and 5 printed; after the speed, 20
                // bytes are skipped before MaxRewardPerRound.
                bool[] flags = Enumerable.Range(0, 6).Select(_ => r.ReadBoolean()).ToArray();
                float speed = r.ReadSingle(); r.ReadBytes(20);
                text = $"RequireAllClients {flags[1]}, EnableContracts {flags[4]}, RewardAtRoundEnd {flags[5]}, speed {speed}, MaxRewardPerRound {r.ReadInt32()}"; break;
            // Stores the host's round so every later outgoing header carries it.
            case 3: round = frameRound; text = $"round {frameRound}, playing {r.ReadBoolean()}, all clients ready {r.ReadBoolean()}"; break;
            case 5:
                bool active = r.ReadBoolean(); r.ReadUInt32(); r.ReadUInt32(); ulong target = r.ReadUInt64(); Vector3 at = Point(r);
                // Only frames about client 0 count: frames at A, A, B, with lastHostPosition
                // starting elsewhere, add 3 to hostPresence and 2 to hostPositions.
                if (target == 0) { hostPresence++; if (at != lastHostPosition) hostPositions++; lastHostPosition = at; }
                text = $"client {target}'s ghost active {active} at {at}"; break;
            case 8: text = $"ability {Abilities[r.ReadByte()]}, failure {Failures[r.ReadByte()]}, energy {r.ReadSingle()}"; break;
            case 17:
                // The modulo keeps the index in range: byte 5 gives 1, Muffled.
                text = $"client {r.ReadUInt64()}'s ghost, revision {r.ReadUInt32()} eye {Point(r)} until {r.ReadDouble():0.00} inside {r.ReadBoolean()}, effect {Effects[r.ReadByte() % 4]}"; break;
            case 18:
                uint number = r.ReadUInt32(); r.ReadUInt32();
                text = $"generation {number} accepted {r.ReadBoolean()} pit {r.ReadBoolean()} at {Point(r)}"; break;
            case 20: text = $"generation {r.ReadUInt32()} until {r.ReadDouble():0.00}"; break;
            case 21:
                // Sets passage, so later poses and requests echo it back.
                r.ReadUInt32(); r.ReadUInt32(); passage = r.ReadUInt32();
                text = $"back to {Point(r)}, passage {passage}"; break;
            default: text = ""; break;
        }
        // quiet hides only GhostStateSync lines; all other types always print.
        if (!quiet || type != 5) Console.WriteLine($"{who} <- {Kinds[type]} ({bytes.Length} bytes) {text}");
    }
}
