/*
 * Tracks one indoor flag and acts only when it changes. On going inside, it stops the ambience
 * source if that source is playing one of the level's outdoor clips. It also mutes every audio
 * source under each weather effect's objects, inactive ones included, recording each source's
 * prior mute state. On going outside, or on Restore, those recorded states are written back and
 * the record is cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZendeRen
{
    // Silences outdoor ambience and weather sounds while the ghost is inside
    // the facility, and restores the weather sounds when it leaves.
    internal sealed class GhostOutdoorAudio
    {
        /// <summary>
        /// Maps each source to its mute state before this class muted it. The ContainsKey check in
        /// MuteWeather keeps a second pass from overwriting that state with true.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> weatherMutes = new Dictionary<AudioSource, bool>();
        private bool inside;

        public void Follow(bool inFacility, TimeOfDay time)
        {
            if (inFacility == inside) return;
            inside = inFacility;
            if (!inFacility) { RestoreWeather(); return; }

            // Stop the ambience source if it is playing one of the level's
            // outdoor clips.
            SoundManager sound = SoundManager.Instance;
            if (sound && sound.ambienceAudio && IsOutdoorClip(sound.currentLevelAmbience, sound.ambienceAudio.clip))
                sound.ambienceAudio.Stop();

            if (!time || time.effects == null) return;
            foreach (WeatherEffect effect in time.effects)
            {
                if (effect == null) continue;
                MuteWeather(effect.effectObject);
                MuteWeather(effect.effectPermanentObject);
            }
        }

        private void MuteWeather(GameObject effect)
        {
            if (!effect) return;
            foreach (AudioSource source in effect.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source || weatherMutes.ContainsKey(source)) continue;
                weatherMutes.Add(source, source.mute);
                source.mute = true;
            }
        }

        public void Restore()
        {
            inside = false;
            RestoreWeather();
        }

        private void RestoreWeather()
        {
            foreach (KeyValuePair<AudioSource, bool> mute in weatherMutes)
                if (mute.Key) mute.Key.mute = mute.Value;
            weatherMutes.Clear();
        }

        private static bool IsOutdoorClip(LevelAmbienceLibrary library, AudioClip clip)
        {
            if (!library || !clip) return false;
            if (library.outsideAmbience != null)
                foreach (AudioClip outside in library.outsideAmbience) if (outside == clip) return true;
            // Insanity clips are wrapped in RandomAudioClip entries, so their audioClip is
            // compared, with null entries tolerated.
            if (library.outsideAmbienceInsanity != null)
                foreach (RandomAudioClip outside in library.outsideAmbienceInsanity)
                    if (outside?.audioClip == clip) return true;
            return false;
        }
    }
}
