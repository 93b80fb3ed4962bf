// Stand-in for the Unity engine (not the real one): just enough for the plug-in to build and run outside the game.
// Rendering: cameras, lights, renderers, materials, textures, animators, particles. Nothing is drawn; each keeps its settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour { }
    public class Light : Behaviour
    {
        public float intensity = 1f;
        public LightShadows shadows;
        public LightType type = LightType.Point;
    }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Bounds localBounds;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock set)) properties.CopyFrom(set);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public bool updateWhenOffscreen;
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Mesh : Object { public int blendShapeCount; }
    public class Avatar : Object { }
    // A shader's property names map to ids; a material holds its values under those ids.
    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; m_name = source.m_name;
            foreach (KeyValuePair<int, object> value in source.values) values[value.Key] = value.Value;
            keywords.UnionWith(source.keywords);
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This is true only once a value has been set under the id, where Unity answers from the
        /// properties its shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        T Get<T>(int nameID) => values.TryGetValue(nameID, out object value) && value is T typed ? typed : default;
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public float GetFloat(int nameID) => Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Vector2 GetTextureOffset(int nameID) => Get<Vector2>(Shader.PropertyToID("offset:" + nameID));
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public void SetTextureOffset(int nameID, Vector2 value) => values[Shader.PropertyToID("offset:" + nameID)] = value;
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public Vector2 GetTextureScale(int nameID) => values.TryGetValue(Shader.PropertyToID("scale:" + nameID), out object value) ? (Vector2)value : Vector2.one;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public void SetTextureScale(int nameID, Vector2 value) => values[Shader.PropertyToID("scale:" + nameID)] = value;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        /// <summary>
        /// Never null: any name gives a new shader, where Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }
    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (KeyValuePair<int, object> value in other.values) values[value.Key] = value.Value; }
        public bool HasColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Color;
        public Color GetColor(int nameID) => HasColor(nameID) ? (Color)values[nameID] : default;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public bool HasTexture(int nameID) => values.TryGetValue(nameID, out object value) && value is Texture;
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object value) ? value as Texture : null;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }
    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { this.width = width; this.height = height; }
        /// <summary>
        /// Pixel data is dropped and Apply does nothing, so the texture keeps only its size.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }
        public void Apply(bool updateMipmaps) { }
    }
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    // Holds the parameters its controller's states read; playing an animation is not simulated.
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        public bool applyRootMotion = true, fireEvents = true;
        public Avatar avatar;
        public AnimatorCullingMode cullingMode;
        public RuntimeAnimatorController runtimeAnimatorController;
        /// <summary>
        /// Unlike Unity's name hash, this takes an id from the shader id table under a prefixed
        /// name, so the value depends on the order of first requests.
        /// </summary>
        public static int StringToHash(string name) => Shader.PropertyToID("animator:" + name);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out object value) && value is bool on && on;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => parameters[id] = value;
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void Rebind() => parameters.Clear();
        public void Update(float deltaTime) { }
    }
    public class RuntimeAnimatorController : Object { }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
        // The stand-in has no fonts installed.
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
    }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public class ParticleSystem : Component
    {
        public bool isPlaying, loop;
        public MainModule main => new MainModule { system = this };
        // Settings made through the module change the system itself.
        public struct MainModule { internal ParticleSystem system; public bool loop { get => system.loop; set => system.loop = value; } }
        /// <summary>
        /// Only the flag changes here, and withChildren and stopBehavior are ignored, since no
        /// particles exist.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen = 0, Candela = 1, Lux = 2 }
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float lightDimmer = 1f;
        public bool affectSpecular = true;
        // Sets the intensity of the Light beside it.
        public void SetIntensity(float intensity, LightUnit unit) { if (TryGetComponent(out Light light)) light.intensity = intensity; }
    }
    public static class HDMaterial
    {
        // Transparent surfaces draw in the transparent queue.
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
        public static void ValidateMaterial(Material material) { if (material.GetFloat("_SurfaceType") > 0f) material.renderQueue = 3000; }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour { }
}
