// Stand-in for the Unity engine (not the real one): just enough for the plug-in to build and run outside the game.
// Audio: sources, clips, the listener and the filters, holding their settings. Nothing is heard.

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        // Nothing is heard, so the samples are not kept.
        public bool SetData(float[] data, int offsetSamples) => true;
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool mute, playOnAwake = true, isPlaying;
        public float volume = 1f, panStereo, spatialBlend;
        // The last clip started, one-shot or not.
        public AudioClip lastPlayed;
        public void Play() { isPlaying = clip; lastPlayed = clip; }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) => lastPlayed = clip;
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastPlayed = clip;
    }
    public class AudioListener : Behaviour { }
    public enum AudioReverbPreset { Off = 0, Generic = 1, StoneCorridor = 11, User = 27 }
    public class AudioReverbFilter : Behaviour { public AudioReverbPreset reverbPreset = AudioReverbPreset.User; }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency = 5000f; }
    public class AudioEchoFilter : Behaviour { public float delay = 500f, decayRatio = 0.5f, wetMix = 1f, dryMix = 1f; }
    public class AudioDistortionFilter : Behaviour { public float distortionLevel = 0.5f; }
}
