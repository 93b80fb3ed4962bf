/*
 * Lets living players hear a ghost for short voice windows. On the host, GhostVoiceWindow keeps one
 * ghost's window: a fresh press of the voice key opens a window of 3 to 6 s with a random effect,
 * and voice is relayed only while the key stays held inside it. On each peer, GhostVoice applies
 * the host's window packets: it drops stale revisions, puts a GhostVoiceFilter on the speaking dead
 * player's voice playback object and closes it when the window ends, the local player dies or the
 * round is cleared. The filter moves the voice to the ghost's eye, makes it positional and colours
 * it with the window's effect, plus reverb inside the facility, then puts every setting back.
 */
using System;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen
{
    /// <summary>
    /// Host record of one ghost's voice window. A struct, so GhostPeer's field needs no setup; Until
    /// is 0 until the first window opens and after End.
    /// </summary>
    internal struct GhostVoiceWindow
    {
        /// <summary>
        /// A window lasts MinimumSeconds plus a random 0 to ExtraSeconds: 3 to 6 s.
        /// </summary>
        private const double MinimumSeconds = 3d;
        private const double ExtraSeconds = 3d;

        /// <summary>
        /// Server time the current or last window ends; it only moves later when a window opens.
        /// </summary>
        public double Until;
        /// <summary>
        /// Effect drawn when the current window opened.
        /// </summary>
        public GhostVoiceEffect Effect;
        /// <summary>
        /// Key state at the last update, so a window opens only on a press, not on a held key.
        /// </summary>
        private bool held;

        public bool IsOpen(double now)
        {
            return Until > now;
        }

        /// <summary>
        /// Records the key and returns whether voice should be relayed now: the key is held inside
        /// an open window. A press with no window open starts one with a random length and effect;
        /// a key held past the end must be released and pressed again. Example: a press at 100 may
        /// open a window to 104.2, and a press at 102 after a release continues it.
        /// </summary>
        public bool UpdateKey(bool held, double now, System.Random random)
        {
            bool pressed = held && !this.held;
            this.held = held;
            if (pressed && !IsOpen(now))
            {
                Until = now + MinimumSeconds + random.NextDouble() * ExtraSeconds;
                Effect = (GhostVoiceEffect)random.Next((int)GhostVoiceEffect.Muffled, (int)GhostVoiceEffect.Metallic + 1);
            }
            return held && IsOpen(now);
        }

        /// <summary>
        /// Closes the window and forgets the key, so the next window needs a new press.
        /// </summary>
        public void End()
        {
            Until = 0d;
            held = false;
        }
    }

    /// <summary>
    /// Listener side: applies GhostVoiceWindow packets to the speaking ghosts' voice playback.
    /// </summary>
    internal sealed class GhostVoice
    {
        /// <summary>
        /// An open window: the dead player, the filter on its playback object and the end time.
        /// </summary>
        private sealed class Speaker
        {
            public PlayerControllerB Player;
            public GhostVoiceFilter Filter;
            public double Until;
        }

        /// <summary>
        /// Open windows keyed by the packet's Target, the ghost's client id.
        /// </summary>
        private readonly Dictionary<ulong, Speaker> speakers = new Dictionary<ulong, Speaker>();
        /// <summary>
        /// Highest Motion accepted per target; it outlives a closed window, so a late open packet
        /// cannot reopen it. Only Clear resets it.
        /// </summary>
        private readonly Dictionary<ulong, uint> revisions = new Dictionary<ulong, uint>();
        private readonly List<ulong> expired = new List<ulong>();
        /// <summary>
        /// Server time of the last Tick; Apply treats windows ending by then as closed.
        /// </summary>
        private double now;

        /// <summary>
        /// Closes windows that ended or whose speaker is gone, revived or moved to another playback
        /// object, and reapplies the rest each frame over the game's own voice pass. Everything is
        /// closed once the local player is not alive.
        /// </summary>
        public void Tick(double now)
        {
            this.now = now;
            if (speakers.Count == 0)
                return;

            if (!GhostAbilities.LocalAlive())
            {
                Clear();
                return;
            }

            foreach (KeyValuePair<ulong, Speaker> entry in speakers)
            {
                if (entry.Value.Until <= now || !Speaking(entry.Value))
                    expired.Add(entry.Key);
                else
                    entry.Value.Filter.Refresh();
            }
            foreach (ulong target in expired)
                Close(target);
            if (expired.Count > 0)
                RefreshGameVoices();
            expired.Clear();
        }

        /// <summary>
        /// Opens, moves or closes (Until not after now) one ghost's window. Packets whose Motion is
        /// not newer than the last accepted one are dropped: with 7 seen, 7 is dropped and 8 taken.
        /// </summary>
        public void Apply(Packet message)
        {
            ulong target = message.Target;
            if (revisions.TryGetValue(target, out uint seen) && message.Motion <= seen)
                return;
            revisions[target] = message.Motion;

            PlayerControllerB player = message.Until > now ? FindDeadPlayer(target) : null;
            AudioSource source = player != null ? player.currentVoiceChatAudioSource : null;
            Speaker speaker;
            speakers.TryGetValue(target, out speaker);
            if (source == null || speaker != null && (speaker.Filter == null || speaker.Filter.gameObject != source.gameObject))
            {
                if (Close(target))
                    RefreshGameVoices();
                if (source == null)
                    return;
                speaker = null;
            }

            if (speaker == null)
            {
                GhostVoiceFilter filter;
                if (!source.TryGetComponent(out filter))
                    filter = source.gameObject.AddComponent<GhostVoiceFilter>();
                speaker = new Speaker { Filter = filter };
                speakers[target] = speaker;
            }
            speaker.Player = player;
            speaker.Until = message.Until;
            speaker.Filter.Open(player, GhostWorld.VectorOf(message.Position), message.Flag, EffectOf(message.Preset));
        }

        /// <summary>
        /// Closes every window and forgets all revisions.
        /// </summary>
        public void Clear()
        {
            bool closed = speakers.Count > 0;
            foreach (Speaker speaker in speakers.Values)
            {
                if (speaker.Filter != null)
                    speaker.Filter.Restore();
            }
            speakers.Clear();
            revisions.Clear();
            expired.Clear();
            if (closed)
                RefreshGameVoices();
        }

        private bool Close(ulong target)
        {
            Speaker speaker;
            if (!speakers.TryGetValue(target, out speaker))
                return false;
            speakers.Remove(target);
            if (speaker.Filter != null)
                speaker.Filter.Restore();
            return true;
        }

        /// <summary>
        /// True while the speaker is still dead and still uses the playback object holding its filter.
        /// </summary>
        private static bool Speaking(Speaker speaker)
        {
            if (speaker.Filter == null || speaker.Player == null || !speaker.Player.isPlayerDead)
                return false;
            AudioSource source = speaker.Player.currentVoiceChatAudioSource;
            return source != null && source.gameObject == speaker.Filter.gameObject;
        }

        /// <summary>
        /// Unknown bytes fall back to Muffled, since Preset is not bounded on decode.
        /// </summary>
        private static GhostVoiceEffect EffectOf(byte preset)
        {
            GhostVoiceEffect effect = (GhostVoiceEffect)preset;
            return effect == GhostVoiceEffect.Crackle || effect == GhostVoiceEffect.Metallic ? effect : GhostVoiceEffect.Muffled;
        }

        /// <summary>
        /// Lets the game redo its own voice settings after filters were restored.
        /// </summary>
        private static void RefreshGameVoices()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
                round.UpdatePlayerVoiceEffects();
        }

        private static PlayerControllerB FindDeadPlayer(ulong target)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
                return null;

            foreach (PlayerControllerB candidate in round.allPlayerScripts)
            {
                if (candidate != null && candidate.isPlayerDead && candidate.actualClientId == target)
                    return candidate;
            }
            return null;
        }
    }

    /// <summary>
    /// Sits on a dead player's voice playback object. While Active, GhostVoicePlaybackPatch uses
    /// Position in place of the tracked one, and Refresh keeps the voice positional, audible and
    /// coloured by the effect. Audio filters it adds stay on the object, disabled, for later windows.
    /// </summary>
    internal sealed class GhostVoiceFilter : MonoBehaviour
    {
        /// <summary>
        /// Share of full volume, so a ghost is heard a little under the living.
        /// </summary>
        private const float Volume = 0.85f;

        public bool Active { get; private set; }
        /// <summary>
        /// The ghost's eye in world space.
        /// </summary>
        public Vector3 Position { get; private set; }

        private GhostVoiceEffect effect;
        private bool inFacility;
        private AudioSource source;
        private PlayerVoiceIngameSettings settings;
        private VoicePlayerState state;
        private AudioLowPassFilter lowPass;
        private AudioHighPassFilter highPass;
        private AudioDistortionFilter distortion;
        private AudioEchoFilter echo;
        private AudioReverbFilter reverb;
        /// <summary>
        /// Filters this component added; Restore only disables these.
        /// </summary>
        private readonly HashSet<Behaviour> added = new HashSet<Behaviour>();
        /// <summary>
        /// Steps that put back what Open changed, run in reverse by Restore.
        /// </summary>
        private readonly List<Action> undo = new List<Action>();

        /// <summary>
        /// Starts or updates the window. The first call records the settings that Restore puts back.
        /// </summary>
        public void Open(PlayerControllerB speaker, Vector3 position, bool inFacility, GhostVoiceEffect effect)
        {
            if (!Active)
            {
                Remember(speaker);
                Active = true;
            }
            Position = position;
            this.inFacility = inFacility;
            this.effect = effect;
            Refresh();
        }

        /// <summary>
        /// Muffled is a low-pass at 650 Hz; Crackle a 320 to 3200 Hz band with distortion; Metallic
        /// a short echo that rings. Reverb is added inside the facility.
        /// </summary>
        public void Refresh()
        {
            if (!Active)
                return;

            transform.position = Position;
            if (source != null)
            {
                source.spatialBlend = 1f;
                source.volume = Volume;
            }
            if (settings != null)
                settings.set2D = false;
            if (state != null)
                state.Volume = 1f;

            bool muffled = effect == GhostVoiceEffect.Muffled;
            bool crackle = effect == GhostVoiceEffect.Crackle;
            if (lowPass != null)
            {
                lowPass.enabled = true;
                lowPass.cutoffFrequency = muffled ? 650f : crackle ? 3200f : 5000f;
            }
            if (highPass != null)
            {
                highPass.enabled = !muffled;
                highPass.cutoffFrequency = crackle ? 320f : 220f;
            }
            if (distortion != null)
            {
                distortion.enabled = crackle;
                distortion.distortionLevel = 0.55f;
            }
            if (echo != null)
            {
                echo.enabled = effect == GhostVoiceEffect.Metallic;
                echo.delay = 24f;
                echo.decayRatio = 0.55f;
                echo.wetMix = 0.6f;
                echo.dryMix = 1f;
            }
            if (reverb != null)
            {
                reverb.enabled = inFacility;
                reverb.reverbPreset = AudioReverbPreset.StoneCorridor;
            }
        }

        /// <summary>
        /// Puts back every recorded setting and disables the added filters.
        /// </summary>
        public void Restore()
        {
            if (!Active)
                return;
            Active = false;
            for (int i = undo.Count - 1; i >= 0; i--)
                undo[i]();
            undo.Clear();
            source = null;
            settings = null;
            state = null;
        }

        private void Remember(PlayerControllerB speaker)
        {
            source = speaker.currentVoiceChatAudioSource;
            settings = speaker.currentVoiceChatIngameSettings;
            state = speaker.voicePlayerState;
            AudioSource rememberedSource = source;
            float volume = source.volume, spatialBlend = source.spatialBlend;
            undo.Add(() =>
            {
                if (rememberedSource == null)
                    return;
                rememberedSource.volume = volume;
                rememberedSource.spatialBlend = spatialBlend;
            });
            if (settings != null)
            {
                PlayerVoiceIngameSettings rememberedSettings = settings;
                bool flat = settings.set2D;
                undo.Add(() => { if (rememberedSettings != null) rememberedSettings.set2D = flat; });
            }
            if (state != null)
            {
                VoicePlayerState rememberedState = state;
                float playerVolume = state.Volume;
                undo.Add(() => rememberedState.Volume = playerVolume);
            }

            lowPass = Borrow(lowPass, filter =>
            {
                float cutoff = filter.cutoffFrequency;
                return () => filter.cutoffFrequency = cutoff;
            });
            highPass = Borrow(highPass, filter =>
            {
                float cutoff = filter.cutoffFrequency;
                return () => filter.cutoffFrequency = cutoff;
            });
            distortion = Borrow(distortion, filter =>
            {
                float level = filter.distortionLevel;
                return () => filter.distortionLevel = level;
            });
            echo = Borrow(echo, filter =>
            {
                float delay = filter.delay, decay = filter.decayRatio, wet = filter.wetMix, dry = filter.dryMix;
                return () =>
                {
                    filter.delay = delay;
                    filter.decayRatio = decay;
                    filter.wetMix = wet;
                    filter.dryMix = dry;
                };
            });
            reverb = Borrow(reverb, filter =>
            {
                AudioReverbPreset preset = filter.reverbPreset;
                return () => filter.reverbPreset = preset;
            });
        }

        /// <summary>
        /// Returns the object's filter of type T, adding one if it has none. A filter found on the
        /// object gets its enabled state and the values from remember put back; an added one is
        /// only disabled.
        /// </summary>
        private T Borrow<T>(T filter, Func<T, Action> remember) where T : Behaviour
        {
            if (filter == null && !TryGetComponent(out filter))
            {
                filter = gameObject.AddComponent<T>();
                filter.enabled = false;
                added.Add(filter);
            }

            T borrowed = filter;
            if (added.Contains(borrowed))
            {
                undo.Add(() => { if (borrowed != null) borrowed.enabled = false; });
                return borrowed;
            }

            bool enabled = borrowed.enabled;
            Action reset = remember(borrowed);
            undo.Add(() =>
            {
                if (borrowed == null)
                    return;
                reset();
                borrowed.enabled = enabled;
            });
            return borrowed;
        }
    }
}
