/*
 * Adds a local light to the ghost's gameplay camera. The light copies the player's night vision
 * light where one exists and otherwise uses fixed values. The constructor builds the light while
 * its object is inactive and switches it on at the end. Toggle flips it and Dispose destroys it.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZendeRen
{
    /// <summary>
    /// A local-only light on the ghost's camera, shaped after the player's night vision
    /// light. It is on when created and can be toggled.
    /// </summary>
    internal sealed class GhostNightVision : IDisposable
    {
        private readonly GameObject lightObject;

        public GhostNightVision(PlayerControllerB player)
        {
            Light source = player.nightVision;
            lightObject = new GameObject("DeadButEmployed night vision");
            // Kept inactive until the Light and its HDRP data are fully set up.
            lightObject.SetActive(false);
            lightObject.transform.SetParent(player.gameplayCamera.transform, false);
            Light light = lightObject.AddComponent<Light>();
            // Match the source light's shape and colour.
            light.type = source && source.type == LightType.Spot ? LightType.Spot : LightType.Point;
            // This colour is used only when the player has no night vision light.
            light.color = source ? source.color : new Color(0.74f, 0.96f, 0.84f);
            if (source)
            {
                light.cullingMask = source.cullingMask;
                light.spotAngle = source.spotAngle;
            }
            HDAdditionalLightData data = lightObject.AddComponent<HDAdditionalLightData>();
            HDAdditionalLightData original = source
                ? source.GetComponent<HDAdditionalLightData>() : null;
            // HDRP settings are copied only from a lit source; otherwise a fixed 850 lumen is
            // used.
            if (original && original.intensity > 0f)
            {
                // Copy the source light's HDRP settings.
                original.CopyTo(data);
            }
            else
            {
                data.SetIntensity(850f, LightUnit.Lumen);
            }
            // Set after any CopyTo so the range is at least 18 even when the source's range is
            // shorter.
            data.SetRange(source ? Mathf.Max(18f, source.range) : 18f);
            light.shadows = LightShadows.None;
            lightObject.SetActive(true);
        }

        public void Toggle()
        {
            if (lightObject)
                lightObject.SetActive(!lightObject.activeSelf);
        }

        public void Dispose()
        {
            // Nothing happens if the light is already destroyed, so Dispose can be called more
            // than once.
            if (!lightObject) return;
            lightObject.SetActive(false);
            UnityEngine.Object.Destroy(lightObject);
        }
    }
}
