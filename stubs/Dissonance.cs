// Stand-in for the Dissonance voice chat (not the real library): plain values only, no audio or network.
// A VoicePlayerState carries a player's name, speaking flag and volume; a VoicePlayback is a component
// whose position the voice system sets through the explicit IVoicePlaybackInternal.SetTransform, which
// moves its transform, as the real one does for positional audio.
using System;
using UnityEngine;

namespace Dissonance
{
    /// <summary>One player as the voice system sees it.</summary>
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
        /// <summary>Playback volume, 0..1 (clamped).</summary>
        public float Volume { get => volume; set => volume = Math.Clamp(value, 0f, 1f); }
        float volume = 1f;

        public VoicePlayerState(string name) { Name = name; }

        public override string ToString() => $"VoicePlayerState({Name}, speaking={IsSpeaking}, volume={Volume})";
    }
}

namespace Dissonance.Audio.Playback
{
    internal interface IVoicePlaybackInternal
    {
        /// <summary>Where the voice system puts the speaker (moves the playback's transform).</summary>
        void SetTransform(Vector3 position, Quaternion rotation);
    }

    /// <summary>The component that plays one remote player's voice; plain values here.</summary>
    public class VoicePlayback : MonoBehaviour, IVoicePlaybackInternal
    {
        public bool AllowPositionalPlayback { get; set; } = true;

        void IVoicePlaybackInternal.SetTransform(Vector3 position, Quaternion rotation)
        {
            if (AllowPositionalPlayback && transform)
            {
                transform.position = position;
                transform.rotation = rotation;
            }
        }
    }
}
