/*
 * Builds an inactive child object under the camera that holds three shadowless directional lights,
 * which turn with the view. One points straight ahead at 72 lux, and two at 44 lux are angled
 * down-left and up-right. SetInside changes activation only when the state differs, and Dispose
 * deactivates and then destroys the whole group.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZendeRen
{
    // Camera-parented directional fill lights, switched on while the ghost is
    // inside the facility.
    internal sealed class GhostNightVision : System.IDisposable
    {
        private readonly GameObject lighting;

        public GhostNightVision(Camera camera)
        {
            lighting = new GameObject("DeadButEmployed interior light");
            lighting.SetActive(false);
            lighting.transform.SetParent(camera.transform, false);
            AddFill("Forward fill", Quaternion.identity, 72f);
            AddFill("Floor fill", Quaternion.Euler(58f, -32f, 0f), 44f);
            AddFill("Ceiling fill", Quaternion.Euler(-58f, 32f, 0f), 44f);
        }

        public void SetInside(bool inside)
        {
            if (lighting && lighting.activeSelf != inside) lighting.SetActive(inside);
        }

        private void AddFill(string name, Quaternion rotation, float lux)
        {
            GameObject beam = new GameObject(name);
            beam.transform.SetParent(lighting.transform, false);
            beam.transform.localRotation = rotation;
            Light source = beam.AddComponent<Light>();
            source.type = LightType.Directional;
            source.shadows = LightShadows.None;
            HDAdditionalLightData hd = beam.AddComponent<HDAdditionalLightData>();
            // Specular is off, so the fill brightens surfaces without adding highlights.
            hd.affectSpecular = false;
            hd.SetIntensity(lux, LightUnit.Lux);
        }

        public void Dispose()
        {
            if (!lighting) return;
            // It is deactivated first because Destroy takes effect only at the end of the frame.
            lighting.SetActive(false);
            Object.Destroy(lighting);
        }
    }
}
