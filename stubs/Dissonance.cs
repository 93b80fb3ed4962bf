// Stand-in for the Dissonance voice chat (not the real library): plain values only, no audio or network.
// DissonanceComms holds the player list; a VoicePlayerState carries a player's name, speaking flag,
// amplitude, volume and its VoicePlayback; a VoicePlayback is a component whose position the voice
// system sets through the explicit IVoicePlaybackInternal.SetTransform (host: playback.ApplyTransform),
// which moves its transform, as the real one does for positional audio.
// Host driving: comms.AddPlayer("Alice") returns the state (with a playback when given one);
// state.IsSpeaking / Amplitude are plain settable values; playback.ApplyTransform(position, rotation).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dissonance.Audio.Playback;
using UnityEngine;

namespace Dissonance
{
    public enum NetworkPlayerType { Unknown, Local, Remote }

    /// <summary>Something the voice system tracks for positional audio.</summary>
    public interface IDissonancePlayer
    {
        string PlayerId { get; }
        Vector3 Position { get; }
        Quaternion Rotation { get; }
        NetworkPlayerType Type { get; }
        bool IsTracking { get; }
    }

    /// <summary>One player as the voice system sees it.</summary>
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsLocalPlayer { get; set; }
        public bool IsConnected { get; set; } = true;
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
        /// <summary>Playback volume, 0..1 (clamped).</summary>
        public float Volume { get => volume; set => volume = Math.Clamp(value, 0f, 1f); }
        public bool IsLocallyMuted { get; set; }
        public IVoicePlayback Playback { get; set; }
        public IDissonancePlayer Tracker { get; set; }
        public List<string> Rooms { get; } = new List<string>();
        float volume = 1f;

        public event Action<VoicePlayerState> OnStartedSpeaking;
        public event Action<VoicePlayerState> OnStoppedSpeaking;

        public VoicePlayerState(string name) { Name = name; }

        /// <summary>Host: sets IsSpeaking and raises the matching event when it changes.</summary>
        public void SetSpeaking(bool speaking, float amplitude = 0.5f)
        {
            bool changed = speaking != IsSpeaking;
            IsSpeaking = speaking;
            Amplitude = speaking ? amplitude : 0f;
            if (!changed) return;
            if (speaking) OnStartedSpeaking?.Invoke(this); else OnStoppedSpeaking?.Invoke(this);
        }

        public override string ToString() => $"VoicePlayerState({Name}, speaking={IsSpeaking}, volume={Volume})";
    }

    /// <summary>The voice chat hub: local player and the list of known players.</summary>
    public class DissonanceComms : MonoBehaviour
    {
        readonly List<VoicePlayerState> players = new List<VoicePlayerState>();

        public string LocalPlayerName { get; set; } = "Local";
        public bool IsMuted { get; set; }
        public bool IsDeafened { get; set; }
        public bool IsNetworkInitialized { get; set; } = true;
        public bool IsStarted { get; set; } = true;
        /// <summary>Volume of all remote voices, 0..1.</summary>
        public float RemoteVoiceVolume { get; set; } = 1f;
        public ReadOnlyCollection<VoicePlayerState> Players => players.AsReadOnly();

        public event Action<VoicePlayerState> OnPlayerJoinedSession;
        public event Action<VoicePlayerState> OnPlayerLeftSession;

        public VoicePlayerState FindPlayer(string playerId) => players.FirstOrDefault(p => p.Name == playerId);

        /// <summary>Host: adds (or returns) a player; a given playback is linked both ways.</summary>
        public VoicePlayerState AddPlayer(string name, VoicePlayback playback = null, bool isLocal = false)
        {
            VoicePlayerState state = FindPlayer(name);
            if (state == null)
            {
                state = new VoicePlayerState(name) { IsLocalPlayer = isLocal };
                players.Add(state);
                OnPlayerJoinedSession?.Invoke(state);
            }
            if (playback != null) { state.Playback = playback; playback.PlayerName = name; playback.State = state; }
            return state;
        }

        /// <summary>Host: removes a player.</summary>
        public bool RemovePlayer(string name)
        {
            VoicePlayerState state = FindPlayer(name);
            if (state == null) return false;
            players.Remove(state);
            state.IsConnected = false;
            OnPlayerLeftSession?.Invoke(state);
            return true;
        }

        public void TrackPlayerPosition(IDissonancePlayer player)
        {
            VoicePlayerState state = FindPlayer(player.PlayerId) ?? AddPlayer(player.PlayerId);
            state.Tracker = player;
        }

        public void StopTracking(IDissonancePlayer player)
        {
            VoicePlayerState state = FindPlayer(player.PlayerId);
            if (state != null && state.Tracker == player) state.Tracker = null;
        }
    }
}

namespace Dissonance.Audio.Playback
{
    public interface IVoicePlayback
    {
        string PlayerName { get; }
        bool IsActive { get; }
        bool IsSpeaking { get; }
        float Amplitude { get; }
        bool AllowPositionalPlayback { get; set; }
    }

    internal interface IVoicePlaybackInternal : IVoicePlayback
    {
        /// <summary>Where the voice system puts the speaker (moves the playback's transform).</summary>
        void SetTransform(Vector3 position, Quaternion rotation);
    }

    /// <summary>The component that plays one remote player's voice; plain values here.</summary>
    public class VoicePlayback : MonoBehaviour, IVoicePlaybackInternal
    {
        public string PlayerName { get; set; }
        public VoicePlayerState State { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsSpeaking => State != null && State.IsSpeaking;
        public float Amplitude => State?.Amplitude ?? 0f;
        public bool AllowPositionalPlayback { get; set; } = true;
        public float Volume { get => State?.Volume ?? 1f; set { if (State != null) State.Volume = value; } }
        /// <summary>The last position/rotation applied through SetTransform.</summary>
        public Vector3 Position { get; private set; }
        public Quaternion Rotation { get; private set; } = Quaternion.identity;
        public int SetTransformCount { get; private set; }

        void IVoicePlaybackInternal.SetTransform(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
            SetTransformCount++;
            if (AllowPositionalPlayback && transform)
            {
                transform.position = position;
                transform.rotation = rotation;
            }
        }

        /// <summary>Host: applies a speaker position the way the voice system does (through the explicit interface method).</summary>
        public void ApplyTransform(Vector3 position, Quaternion rotation) => ((IVoicePlaybackInternal)this).SetTransform(position, rotation);

        /// <summary>Host: applies the tracked player's position, if the state has a tracker.</summary>
        public void ApplyTracking() { if (State?.Tracker != null) ApplyTransform(State.Tracker.Position, State.Tracker.Rotation); }
    }
}
