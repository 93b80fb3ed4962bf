/*
 * Builds a translucent, static copy of a player's current body that can be attached under another
 * transform. Capture first tries a body swapped in by an optional model-replacement library, which
 * ReplacementFor finds through reflection. Otherwise it tries the player's own skinned renderers
 * in order and keeps the first set that passes the size checks. Each accepted renderer becomes a
 * Part holding a mesh (baked to the current pose when skinned), its placement in the player's body
 * frame, and faded copies of its property blocks. Attach instantiates the parts and returns the
 * new transparent materials; Dispose destroys only the meshes the parts baked themselves.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ZendeRen;

internal sealed class GhostAvatar : IDisposable
{
    /// <summary>
    /// Alpha written into every faded colour by Fade; the red, green and blue channels are kept.
    /// </summary>
    private const float Opacity = 0.76f;

    /// <summary>
    /// Colour property IDs resolved once; Transparent and FadeOverrides check them in the order
    /// unlit, base, then generic colour.
    /// </summary>
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int UnlitColor = Shader.PropertyToID("_UnlitColor");
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");

    /// <summary>
    /// Reflection handles for the optional replacement API; AccessTools.TypeByName returns null
    /// when its types are absent, which leaves both handles null.
    /// </summary>
    private static MethodInfo replacementLookup;
    private static FieldInfo replacementModel;
    /// <summary>
    /// Set on the first ReplacementFor call, so the type lookup runs only once even when it finds
    /// nothing.
    /// </summary>
    private static bool replacementChecked;

    private readonly List<Part> parts;
    /// <summary>
    /// Added to every part's position on Attach, so the combined bounds are centred horizontally on
    /// the root and their lowest point sits at the character controller's bottom.
    /// </summary>
    private readonly Vector3 offset;

    private GhostAvatar(List<Part> parts, Vector3 offset)
    {
        this.parts = parts;
        this.offset = offset;
    }

    /// <summary>
    /// Calls GetPlayerModelReplacement(player, out body) through reflection, and the out value
    /// comes back in arguments[1]. The body's replacementModel is returned only when the call
    /// reports true and the body component still exists; any other outcome, including an exception
    /// thrown inside the call, gives null.
    /// </summary>
    public static GameObject ReplacementFor(PlayerControllerB player)
    {
        if (!replacementChecked)
        {
            replacementChecked = true;
            var api = AccessTools.TypeByName("ModelReplacement.ModelReplacementAPI");
            var bodyBase = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
            if (api != null && bodyBase != null)
            {
                replacementLookup = AccessTools.Method(api, "GetPlayerModelReplacement", new[] { typeof(PlayerControllerB), bodyBase.MakeByRefType() });
                replacementModel = AccessTools.Field(bodyBase, "replacementModel");
            }
        }

        if (replacementLookup == null || replacementModel == null)
            return null;

        var arguments = new object[] { player, null };
        try
        {
            if (replacementLookup.Invoke(null, arguments) is bool found && found
                && arguments[1] is Component replacement && replacement)
                return replacementModel.GetValue(replacement) as GameObject;
        }
        catch (TargetInvocationException)
        {
        }
        return null;
    }

    /// <summary>
    /// Returns null when neither the replacement nor any of the three player renderers yields an
    /// acceptable avatar; a returned avatar holds baked meshes until Dispose.
    /// </summary>
    public static GhostAvatar Capture(PlayerControllerB player)
    {
        var replacement = ReplacementFor(player);
        if (replacement)
        {
            // Accept the replacement only when the whole assembled set resembles a human body.
            var assembled = Capture(player, replacement.GetComponentsInChildren<Renderer>(false), 2.5f, true);
            if (assembled != null)
                return assembled;
        }

        // Each renderer is tried alone with the tighter 1.65 half-height limit, and the first that
        // passes wins, so lower-detail models are used only when the main one is missing or
        // rejected.
        foreach (var renderer in new SkinnedMeshRenderer[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2 })
        {
            var prototype = Capture(player, new Renderer[] { renderer }, 1.65f);
            if (prototype != null) return prototype;
        }
        return null;
    }

    /// <summary>
    /// Drops any single part whose half-height exceeds maxHalfHeight or whose extents are longer
    /// than 5 (squared length 25), and merges the rest into one body-frame box. The set is kept
    /// only when that box's half-height lies between .25 and maxHalfHeight; otherwise every part
    /// made here is disposed and null is returned.
    /// </summary>
    private static GhostAvatar Capture(PlayerControllerB player, Renderer[] renderers, float maxHalfHeight, bool fitToRenderedBounds = false)
    {
        var captured = new List<Part>();
        var bounds = new Bounds();
        foreach (var renderer in renderers)
        {
            if (!renderer) continue;
            var part = Part.Create(player, renderer, fitToRenderedBounds);
            if (part == null) continue;
            var partBounds = part.CalculateBounds();
            if (partBounds.extents.y > maxHalfHeight || partBounds.extents.sqrMagnitude > 25f)
            {
                part.Dispose();
                continue;
            }
            // The first part replaces the default bounds instead of being encapsulated, so the
            // body-frame origin is not pulled into the box.
            if (captured.Count == 0) bounds = partBounds;
            else bounds.Encapsulate(partBounds);
            captured.Add(part);
        }

        if (captured.Count > 0 && bounds.extents.y >= .25f && bounds.extents.y <= maxHalfHeight)
        {
            var controller = player.thisController;
            // Controller bottom in body space: with center.y 1, height 2 and scale 1 it is 0, and
            // with bounds min.y -.1 the offset lifts the model by .1. A missing controller puts
            // the bottom at the player's origin.
            var controllerBottom = controller
                ? (controller.center.y - controller.height * .5f) * controller.transform.lossyScale.y
                : 0f;
            var offset = new Vector3(-bounds.center.x, controllerBottom - bounds.min.y, -bounds.center.z);
            return new GhostAvatar(captured, offset);
        }
        foreach (var part in captured) part.Dispose();
        return null;
    }

    /// <summary>
    /// Creates one child per part under root and returns every new ghost material, with null
    /// entries where an original slot had no material.
    /// </summary>
    public Material[] Attach(Transform root)
    {
        var allMaterials = new List<Material>();
        foreach (var part in parts) part.Attach(root, offset, allMaterials);
        return allMaterials.ToArray();
    }

    public void Dispose()
    {
        foreach (var part in parts) part.Dispose();
    }

    /// <summary>
    /// One renderer's snapshot, stored relative to the player's position and rotation at capture
    /// time.
    /// </summary>
    private sealed class Part : IDisposable
    {
        private readonly Mesh mesh;
        /// <summary>
        /// True only for baked meshes, which this part destroys on Dispose; shared meshes are never
        /// destroyed here.
        /// </summary>
        private readonly bool ownsMesh;
        private readonly Vector3 position;
        private readonly Vector3 scale;
        private readonly Quaternion rotation;
        private readonly Material[] originals;
        /// <summary>
        /// Per-slot property blocks, null where the renderer had none; sharedOverrides holds the
        /// renderer-wide block.
        /// </summary>
        private readonly MaterialPropertyBlock[] overrides;
        private readonly MaterialPropertyBlock sharedOverrides;

        private Part(PlayerControllerB player, Renderer renderer, Mesh mesh, bool ownsMesh, bool fitToRenderedBounds)
        {
            this.mesh = mesh;
            this.ownsMesh = ownsMesh;
            // Undoing the player's rotation puts the offsets in the body frame, so Attach
            // reproduces the pose under any root whichever way the player faced.
            var inverseBody = Quaternion.Inverse(player.transform.rotation);
            position = inverseBody * (renderer.transform.position - player.transform.position);
            rotation = inverseBody * renderer.transform.rotation;
            scale = renderer.transform.lossyScale;
            // A baked mesh can differ in height from what the renderer draws, so its scale is
            // matched to renderer.bounds; for example, a baked height of 1.0 against a rendered
            // 1.8 multiplies scale by 1.8. The mesh's centre is then placed at the rendered
            // centre. Heights under .001 skip this to avoid dividing by near zero.
            if (ownsMesh && fitToRenderedBounds)
            {
                var rendered = renderer.bounds;
                // CalculateBounds reads mesh, scale, rotation and position, so they must be
                // assigned before this call.
                var sampledHeight = CalculateBounds().size.y;
                if (sampledHeight > .001f && rendered.size.y > .001f)
                {
                    scale *= rendered.size.y / sampledHeight;
                    position = inverseBody * (rendered.center - player.transform.position)
                        - rotation * Vector3.Scale(mesh.bounds.center, scale);
                }
            }
            originals = renderer.sharedMaterials;
            overrides = new MaterialPropertyBlock[originals.Length];
            var shared = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(shared);
            // Empty blocks are skipped so Attach sets only overrides that existed.
            if (!shared.isEmpty)
            {
                FadeOverrides(shared);
                sharedOverrides = shared;
            }
            for (var index = 0; index < overrides.Length; index++)
            {
                var property = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(property, index);
                if (!property.isEmpty)
                {
                    FadeOverrides(property);
                    overrides[index] = property;
                }
            }
        }

        /// <summary>
        /// Returns null for anything other than a skinned renderer with vertices or a mesh renderer
        /// with a filtered mesh. Skinned renderers without bones use their shared mesh as is;
        /// otherwise the current pose is baked, falling back to the unfitted shared mesh when
        /// baking yields no vertices.
        /// </summary>
        public static Part Create(PlayerControllerB player, Renderer renderer, bool fitToRenderedBounds)
        {
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh && skinned.sharedMesh.vertexCount > 0)
            {
                if (skinned.bones.Length == 0)
                    return new Part(player, renderer, skinned.sharedMesh, false, false);
                var baked = new Mesh();
                baked.name = "DeadButEmployed player pose";
                skinned.BakeMesh(baked);
                if (baked.vertexCount > 0)
                    return new Part(player, renderer, baked, true, fitToRenderedBounds);
                UnityEngine.Object.Destroy(baked);
                return new Part(player, renderer, skinned.sharedMesh, false, false);
            }
            return renderer is MeshRenderer && renderer.TryGetComponent<MeshFilter>(out var filter) && filter.sharedMesh
                ? new Part(player, renderer, filter.sharedMesh, false, false) : null;
        }

        /// <summary>
        /// Turns the mesh's scaled, rotated local box into an axis-aligned box in the body frame,
        /// where each half-size is the sum of the absolute projections of the three rotated
        /// half-axes. Half-extents (1,2,1) turned 90° about Z give (2,1,1).
        /// </summary>
        public Bounds CalculateBounds()
        {
            var meshBounds = mesh.bounds;
            var extents = Vector3.Scale(meshBounds.extents, scale);
            var axisX = rotation * Vector3.right * extents.x;
            var axisY = rotation * Vector3.up * extents.y;
            var axisZ = rotation * Vector3.forward * extents.z;
            var rotatedExtents = new Vector3(
                Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
                Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
                Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z));
            return new Bounds(
                position + rotation * Vector3.Scale(meshBounds.center, scale),
                2f * rotatedExtents);
        }

        /// <summary>
        /// The child uses this part's mesh directly, so disposing the part destroys a baked mesh
        /// that attached children still show.
        /// </summary>
        public void Attach(Transform root, Vector3 offset, List<Material> allMaterials)
        {
            var child = new GameObject("Ghost player model");
            var transform = child.transform;
            transform.SetParent(root, false);
            transform.SetLocalPositionAndRotation(position + offset, rotation);
            transform.localScale = scale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var materials = new Material[originals.Length];
            for (var index = 0; index < materials.Length; index++) materials[index] = Transparent(originals[index]);
            renderer.sharedMaterials = materials;
            allMaterials.AddRange(materials);
            // The renderer-wide block goes on before the per-slot ones, matching the order in
            // which they were read.
            if (sharedOverrides != null) renderer.SetPropertyBlock(sharedOverrides);
            for (var index = 0; index < overrides.Length; index++)
                if (overrides[index] != null) renderer.SetPropertyBlock(overrides[index], index);
        }

        public void Dispose()
        {
            if (ownsMesh && mesh) UnityEngine.Object.Destroy(mesh);
        }
    }

    /// <summary>
    /// Prefers HDRP/Unlit and clones the original when that shader isn't found. The colour comes
    /// from the first present of unlit, base or generic colour, else white, and its alpha is set to
    /// Opacity. A missing original returns null, leaving that slot empty.
    /// </summary>
    private static Material Transparent(Material original)
    {
        if (!original) return null;
        var hdUnlit = Shader.Find("HDRP/Unlit");
        var material = hdUnlit ? new Material(hdUnlit) : new Material(original);
        material.name = original.name + " (Ghost)";
        var source = original.HasProperty(UnlitColor) ? original.GetColor(UnlitColor)
            : original.HasProperty(BaseColor) ? original.GetColor(BaseColor)
            : original.HasProperty(ColorProperty) ? original.GetColor(ColorProperty) : Color.white;
        var colorProperty = material.HasProperty(UnlitColor) ? UnlitColor : BaseColor;
        if (material.HasProperty(colorProperty)) material.SetColor(colorProperty, Fade(source));
        if (hdUnlit)
        {
            // With the unlit shader, the first non-null texture among these names is copied into
            // the unlit map along with its tiling and offset; later names are ignored.
            foreach (var property in new[] { "_UnlitColorMap", "_BaseColorMap", "_BaseMap", "_MainTex" })
            {
                if (!original.HasProperty(property) || !original.GetTexture(property)) continue;
                material.SetTexture("_UnlitColorMap", original.GetTexture(property));
                material.SetTextureScale("_UnlitColorMap", original.GetTextureScale(property));
                material.SetTextureOffset("_UnlitColorMap", original.GetTextureOffset(property));
                break;
            }
        }
        // SetSurfaceType(material, true) switches the material to transparent, and
        // ValidateMaterial reapplies its keywords so the faded alpha is drawn.
        if (material.HasProperty("_SurfaceType"))
        {
            material.SetFloat("_BlendMode", 0f);
            HDMaterial.SetSurfaceType(material, true);
            HDMaterial.ValidateMaterial(material);
        }
        return material;
    }

    /// <summary>
    /// Fades the first colour present in priority order; a base or generic colour is also copied
    /// into _UnlitColor so the unlit ghost shader reads it. A base colour map is mirrored into the
    /// unlit map, and a block without colours keeps its colours.
    /// </summary>
    private static void FadeOverrides(MaterialPropertyBlock properties)
    {
        if (properties.HasColor(UnlitColor))
            properties.SetColor(UnlitColor, Fade(properties.GetColor(UnlitColor)));
        else if (properties.HasColor(BaseColor))
        {
            var color = Fade(properties.GetColor(BaseColor));
            properties.SetColor(BaseColor, color);
            properties.SetColor(UnlitColor, color);
        }
        else if (properties.HasColor(ColorProperty))
        {
            var color = Fade(properties.GetColor(ColorProperty));
            properties.SetColor(ColorProperty, color);
            properties.SetColor(UnlitColor, color);
        }

        var baseMap = Shader.PropertyToID("_BaseColorMap");
        if (properties.HasTexture(baseMap))
            properties.SetTexture(Shader.PropertyToID("_UnlitColorMap"), properties.GetTexture(baseMap));
    }

    /// <summary>
    /// Color is a value type, so the caller's colour is unchanged.
    /// </summary>
    private static Color Fade(Color color)
    {
        color.a = Opacity;
        return color;
    }
}
