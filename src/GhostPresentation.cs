/*
 * Holds ghost-only screen and sound effects around one camera. Tick is the per-frame driver: it
 * re-hides the spectator HUD elements and eases out the shade that FadePassage starts.
 * PlayVoiceCue creates its audio source and synthesised clip on its first call. Dispose puts the
 * spectator elements back to their snapshot and destroys whatever was created.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeRen
{
    // Ghost-only UI and cues; nothing here touches game state.
    internal sealed class GhostPresentation : IDisposable
    {
        // Synthesized once on first use.
        private const int VoiceCueRate = 24000;
        /// <summary>
        /// 1320 samples at 24000 Hz make a 55 ms clip.
        /// </summary>
        private const int VoiceCueSamples = 1320;

        private readonly Camera camera;
        // Snapshot, disable while the ghost owns the screen, put back the same
        // objects when done.
        private HUDManager spectatorHud;
        /// <summary>
        /// Parallel arrays: the HUD elements and whether each was enabled when it was snapshotted.
        /// </summary>
        private Behaviour[] spectatorElements;
        private bool[] spectatorVisibility;
        private Image passageShade;
        private float passageStarted;
        private AudioSource voiceCueSource;
        private AudioClip voiceCue;

        public GhostPresentation(Camera camera) { this.camera = camera; }

        public void HideSpectator()
        {
            HUDManager hud = HUDManager.Instance;
            // A new HUD instance first has the old one's elements restored, then its own enabled
            // states snapshotted.
            if (spectatorHud != hud)
            {
                RestoreSpectator();
                spectatorHud = hud;
                if (hud)
                {
                    spectatorElements = new Behaviour[] { hud.spectatingPlayerText, hud.spectatorTipText,
                        hud.holdButtonToEndGameEarlyText, hud.holdButtonToEndGameEarlyVotesText,
                        hud.holdButtonToEndGameEarlyMeter };
                    spectatorVisibility = new bool[spectatorElements.Length];
                    for (int i = 0; i < spectatorElements.Length; i++)
                        spectatorVisibility[i] = spectatorElements[i] && spectatorElements[i].enabled;
                }
            }
            if (spectatorElements == null) return;
            // Elements are disabled again on every call, so any the game re-enables are hidden
            // once more.
            foreach (Behaviour element in spectatorElements)
                if (element && element.enabled) element.enabled = false;
        }

        public void Tick()
        {
            HideSpectator();
            if (!passageShade || !passageShade.enabled) return;
            // Example: 0.08 s after FadePassage, fade is 0.5 and alpha is 0.275. From 0.16 s on,
            // the shade is disabled and Tick stops early.
            float fade = 1f - (Time.unscaledTime - passageStarted) / 0.16f;
            passageShade.enabled = fade > 0f;
            passageShade.color = new Color(0f, 0f, 0f, 0.55f * Mathf.Clamp01(fade));
        }

        // Entrance transition: black that eases out, ghost-only and unscaled.
        public void FadePassage()
        {
            if (!passageShade)
            {
                GameObject canvasObject = new GameObject("DeadButEmployed entrance fade", typeof(RectTransform), typeof(Canvas));
                Canvas canvas = canvasObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The overlay canvas draws above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 150;
                GameObject shadeObject = new GameObject("Shade", typeof(RectTransform), typeof(Image));
                shadeObject.transform.SetParent(canvasObject.transform, false);
                RectTransform fit = (RectTransform)shadeObject.transform;
                fit.anchorMin = Vector2.zero; fit.anchorMax = Vector2.one;
                fit.offsetMin = fit.offsetMax = Vector2.zero;
                passageShade = shadeObject.GetComponent<Image>();
                // The shade ignores raycasts, so it never blocks UI clicks.
                passageShade.raycastTarget = false;
            }
            passageStarted = Time.unscaledTime;
            passageShade.color = new Color(0f, 0f, 0f, 0.55f);
            passageShade.enabled = true;
        }

        public void PlayVoiceCue()
        {
            if (!camera) return;
            if (!voiceCueSource)
            {
                GameObject cueObject = new GameObject("DeadButEmployed voice cue");
                cueObject.transform.SetParent(camera.transform, false);
                voiceCueSource = cueObject.AddComponent<AudioSource>();
                voiceCueSource.playOnAwake = false;
                // A spatial blend of 0 makes the cue plain 2D, independent of position.
                voiceCueSource.spatialBlend = 0f;
                voiceCueSource.volume = 0.18f;
            }
            if (!voiceCue)
            {
                float[] buffer = new float[VoiceCueSamples];
                for (int i = 0; i < VoiceCueSamples; i++)
                {
                    float t = (float)i / VoiceCueRate;
                    // A linear attack reaches 1 after 1.25 ms, then exp(-90t) decays to about
                    // 0.007 by the end at 55 ms.
                    float envelope = Mathf.Min(1f, t * 800f) * Mathf.Exp(-90f * t);
                    // The peak stays at or below 0.42 × 1.28 ≈ 0.54.
                    buffer[i] = 0.42f * envelope *
                        (Mathf.Sin(t * 2f * Mathf.PI * 920f) + 0.28f * Mathf.Sin(t * 2f * Mathf.PI * 1460f));
                }
                // A mono, non-streamed clip at 24000 Hz.
                voiceCue = AudioClip.Create("Ghost voice opened", VoiceCueSamples, 1, VoiceCueRate, false);
                voiceCue.SetData(buffer, 0);
            }
            voiceCueSource.PlayOneShot(voiceCue);
        }

        private void RestoreSpectator()
        {
            if (spectatorElements != null)
                for (int i = 0; i < spectatorElements.Length; i++)
                    if (spectatorElements[i]) spectatorElements[i].enabled = spectatorVisibility[i];
            spectatorElements = null;
            spectatorVisibility = null;
        }

        public void Dispose()
        {
            RestoreSpectator();
            if (passageShade)
            {
                passageShade.enabled = false;
                // The shade's parent is the canvas object, so the whole fade canvas goes.
                UnityEngine.Object.Destroy(passageShade.transform.parent.gameObject);
            }
            if (voiceCueSource)
            {
                voiceCueSource.Stop();
                UnityEngine.Object.Destroy(voiceCueSource.gameObject);
            }
            if (voiceCue) UnityEngine.Object.Destroy(voiceCue);
        }
    }
}
