using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ZendeRen;

/// <summary>
/// Owns one hidden GameObject tree and the material clones it renders with, and releases both in
/// Dispose.
/// </summary>
internal sealed class GhostAvatar : System.IDisposable
{
    /// <summary>
    /// Target alpha fraction passed to GhostMaterialPolicy.Alpha and used to scale alpha cutoffs,
    /// so a cutoff of 0.5 becomes 0.28.
    /// </summary>
    private const float Opacity = 0.56f;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int UnlitColor = Shader.PropertyToID("_UnlitColor");
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int SurfaceType = Shader.PropertyToID("_SurfaceType");
    private static readonly int AlphaCutoff = Shader.PropertyToID("_AlphaCutoff");
    private static readonly int AlphaCutoffEnable = Shader.PropertyToID("_AlphaCutoffEnable");
    private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
    private static readonly int UnlitColorMap = Shader.PropertyToID("_UnlitColorMap");
    private static readonly string[] BaseMaps = ["_BaseColorMap", "_UnlitColorMap", "_BaseMap", "_MainTex"];
    private static readonly string[] NormalMaps = ["_NormalMap", "_BumpMap"];
    /// <summary>
    /// Reflection handles into the replacement API. TryReplacement resolves them once per process,
    /// and all instances share them. Any of them stays null when its type or member is absent.
    /// </summary>
    private static MethodInfo? replacementLookup;
    private static MethodInfo? updaterLookup;
    private static MethodInfo? boneLookup;
    private static MethodInfo? playerBoneLookup;
    private static FieldInfo? replacementModel, replacementOffset, rotationOffset;
    private static System.Type? offsetType;
    /// <summary>
    /// Set before the lookup runs, so a failed resolution is not retried.
    /// </summary>
    private static bool replacementChecked;
    private readonly GameObject root;
    private readonly Animator animator;
    private readonly Transform? spine, replacementSpine, replacementRoot, nativeSpine, nativeBody;
    /// <summary>
    /// Pairs of native and replacement bones, each with the replacement bone's rotation offset,
    /// applied on every Animate.
    /// </summary>
    private readonly List<BoneLink> boneLinks = [];
    /// <summary>
    /// Root position offset read from the updater and applied in the native spine's local axes.
    /// </summary>
    private readonly Vector3 rootOffset;
    /// <summary>
    /// Every material clone made by CopyRenderer. This object destroys them in Dispose, and a
    /// non-empty list after the replacement pass is what marks the replacement as used.
    /// </summary>
    private readonly List<Material> materials = [];
    /// <summary>
    /// Previous call's ladder and crouch states, so the EnterLadder and startCrouching triggers
    /// fire only on the rising edge.
    /// </summary>
    private bool wasOnLadder, wasCrouching, usingReplacement;

    public string Description { get; private set; }

    private readonly struct BoneLink(Transform source, Transform target, Quaternion offset)
    {
        public readonly Transform Source = source;
        public readonly Transform Target = target;
        public readonly Quaternion Offset = offset;
    }

    /// <summary>
    /// Uses replacement only together with updater, which TryReplacement returns only after
    /// resolving the bone and offset members. Any failure destroys what was built and rethrows.
    /// </summary>
    private GhostAvatar(PlayerControllerB player, GameObject? replacement, object? updater)
    {
        root = new GameObject("DeadButEmployed ghost silhouette");
        // Kept inactive so nothing renders until the first Animate places it.
        root.SetActive(false);
        // Rig expresses copies in the player's space without its scale, so the root carries the
        // player's world scale instead.
        root.transform.localScale = player.transform.lossyScale;
        try
        {
            var rig = new Rig(player.transform, root.transform);
            var body = player.playerBodyAnimator;
            // Mirrors the whole animated body hierarchy so the new Animator finds the same bone
            // paths. The copy is forced active because Copy keeps each source's own active flag.
            var bodyRoot = rig.CopyTree(body.transform);
            bodyRoot.gameObject.SetActive(true);
            animator = bodyRoot.gameObject.AddComponent<Animator>();
            var round = StartOfRound.Instance;
            // Falls back to the round's local-client controller when the body has none, and stays
            // null if neither exists.
            animator.runtimeAnimatorController = body.runtimeAnimatorController != null
                ? body.runtimeAnimatorController
                : round != null ? round.localClientAnimatorController : null;
            animator.avatar = body.avatar;
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps the pose updating even when the copy is off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.enabled = true;
            animator.fireEvents = false;
            spine = player.upperSpine != null ? rig.Copy(player.upperSpine) : null;
            var nativeMesh = player.thisPlayerModel;
            // Anchor that the replacement root is snapped to on each Animate.
            nativeBody = rig.Copy(nativeMesh.transform);
            if (replacement != null && updater != null)
            {
                replacementRoot = rig.CopyTree(replacement.transform);
                replacementRoot.gameObject.SetActive(true);
                // replacementOffset is non-null here because TryReplacement only hands out an
                // updater after resolving it.
                rootOffset = replacementOffset!.GetValue(updater) is Vector3 offsetValue ? offsetValue : Vector3.zero;
                var avatarSpine = AvatarBone(updater, "spine");
                var playerSpine = PlayerBone(updater, "spine");
                replacementSpine = avatarSpine != null ? rig.Copy(avatarSpine) : null;
                nativeSpine = playerSpine != null ? rig.Copy(playerSpine) : null;
                foreach (var source in nativeMesh.bones)
                {
                    if (source == null) continue;
                    var target = AvatarBone(updater, source.name);
                    // Skips bones the updater maps outside the replacement model, so only the
                    // replacement's own bones get retargeted.
                    if (target == null || !target.IsChildOf(replacement.transform)) continue;
                    var component = offsetType == null ? null : target.GetComponent(offsetType);
                    // Uses the value of the bone's offset component when there is one, otherwise
                    // identity.
                    var offset = component != null && rotationOffset != null && rotationOffset.GetValue(component) is Quaternion quaternion
                        ? quaternion : Quaternion.identity;
                    boneLinks.Add(new BoneLink(rig.Copy(source), rig.Copy(target), offset));
                }
                // Renderers are copied only when retargeting has links and both spines to work
                // with. Shadow-only renderers are skipped.
                if (boneLinks.Count > 0 && replacementSpine != null && nativeSpine != null)
                    foreach (var renderer in replacement.GetComponentsInChildren<Renderer>(true))
                        if (renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly) CopyRenderer(rig, renderer);
            }
            // If nothing from the replacement produced a material, the native suit mesh is copied
            // instead.
            usingReplacement = materials.Count > 0;
            if (!usingReplacement) CopyRenderer(rig, nativeMesh);
            Description = usingReplacement ? $"model {replacement!.name}, {boneLinks.Count} retargeted bones" : $"original suit {player.currentSuitID}";
        }
        catch
        {
            // Destroys the root and any materials cloned so far before rethrowing.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Folds the suit id, the replacement model and the suit's material instances into one int, so
    /// a change in any of them changes the key in most cases. Each step multiplies by 397 and then
    /// XORs, because * binds tighter than ^. Suit 2 with no replacement gives 2*397^0 = 794 before
    /// the materials are folded in.
    /// </summary>
    public static int AppearanceKey(PlayerControllerB player)
    {
        int key = player.currentSuitID;
        var model = ReplacementFor(player);
        key = key * 397 ^ (model != null ? model.GetInstanceID() : 0);
        if (player.thisPlayerModel != null)
            foreach (var material in player.thisPlayerModel.sharedMaterials)
                key = key * 397 ^ (material != null ? material.GetInstanceID() : 0);
        return key;
    }

    /// <summary>
    /// Only the model is needed here, so the updater is discarded.
    /// </summary>
    public static GameObject? ReplacementFor(PlayerControllerB player) => TryReplacement(player, out var model, out _) ? model : null;

    /// <summary>
    /// Returns true only with a non-null replacement model. updater is set only when both bone
    /// lookups and the root offset field resolved, which the constructor relies on. Invocation
    /// errors give false, while other exceptions propagate.
    /// </summary>
    private static bool TryReplacement(PlayerControllerB player, out GameObject? replacement, out object? updater)
    {
        replacement = null;
        updater = null;
        if (!replacementChecked)
        {
            replacementChecked = true;
            var api = AccessTools.TypeByName("ModelReplacement.ModelReplacementAPI");
            var body = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
            var avatar = AccessTools.TypeByName("ModelReplacement.AvatarBodyUpdater.AvatarUpdater");
            offsetType = AccessTools.TypeByName("ModelReplacement.AvatarBodyUpdater.RotationOffset");
            if (offsetType != null)
                rotationOffset = AccessTools.Field(offsetType, "offset");
            if (api != null && body != null && avatar != null)
            {
                // The API's second parameter is by-ref, so the signature uses the by-ref body type
                // and the result comes back through the parameters array.
                replacementLookup = AccessTools.Method(api, "GetPlayerModelReplacement", [typeof(PlayerControllerB), body.MakeByRefType()]);
                replacementModel = AccessTools.Field(body, "replacementModel");
                updaterLookup = AccessTools.PropertyGetter(body, "avatar");
                boneLookup = AccessTools.Method(avatar, "GetAvatarTransformFromBoneName");
                playerBoneLookup = AccessTools.Method(avatar, "GetPlayerTransformFromBoneName");
                replacementOffset = AccessTools.Field(avatar, "rootPositionOffset");
            }
        }
        if (replacementLookup == null || replacementModel == null) return false;
        // Slot 1 receives the out value after Invoke.
        var parameters = new object?[] { player, null };
        try
        {
            // Unity's overloaded != also rejects a destroyed component.
            if (replacementLookup.Invoke(null, parameters) is bool found && found && parameters[1] is Component source && source != null)
            {
                replacement = replacementModel.GetValue(source) as GameObject;
                if (boneLookup != null && playerBoneLookup != null && replacementOffset != null)
                    updater = updaterLookup?.Invoke(source, null);
            }
        }
        catch (TargetInvocationException) { return false; }
        return replacement != null;
    }

    private static Transform? AvatarBone(object updater, string name)
    {
        try { return boneLookup!.Invoke(updater, [name]) as Transform; }
        catch (TargetInvocationException) { return null; }
    }

    private static Transform? PlayerBone(object updater, string name)
    {
        try { return playerBoneLookup?.Invoke(updater, [name]) as Transform; }
        catch (TargetInvocationException) { return null; }
    }

    public static GhostAvatar? Capture(PlayerControllerB player, System.Action<string>? warning = null)
    {
        if (player.thisPlayerModel == null || player.thisPlayerModel.sharedMesh == null || player.playerBodyAnimator == null) return null;
        TryReplacement(player, out var replacement, out var updater);
        // Without an updater the replacement cannot be retargeted, and the constructor then
        // ignores it.
        if (replacement != null && updater == null) warning?.Invoke("The active model replacement has no compatible bone updater; using the original suit mesh.");
        try
        {
            var avatar = new GhostAvatar(player, replacement, updater);
            // The replacement was attempted but gave no renderer materials, for example because
            // spine bones or bone links were missing.
            if (replacement != null && updater != null && !avatar.usingReplacement)
                warning?.Invoke($"The active model {replacement.name} has no usable hips/bone mapping; using the original suit mesh.");
            return avatar;
        }
        catch (System.Exception exception) when (replacement != null)
        {
            warning?.Invoke($"Could not copy the active model replacement: {exception.Message}. Using the original suit mesh.");
            return new GhostAvatar(player, null, null);
        }
    }

    public void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    public void Animate(Vector3 position, Quaternion heading, GhostMotion motion, float pitch, bool holding, float blend)
    {
        // An inactive root means first use or a prior Hide, so the pose is reset rather than
        // blended.
        bool started = !root.activeSelf;
        var transform = root.transform;
        // Moves of more than 3 units (a squared distance above 9) snap instead of lerping by
        // blend.
        transform.SetPositionAndRotation(started || (transform.position - position).sqrMagnitude > 9f ? position : Vector3.Lerp(transform.position, position, blend),
            started ? heading : Quaternion.Slerp(transform.rotation, heading, blend));
        if (started)
        {
            root.SetActive(true);
            // Rebind resets the animator's state, so parameters from an earlier showing don't
            // carry over.
            animator.Rebind();
            // Cleared so that a ladder or crouch state on the first call still fires its trigger.
            wasOnLadder = wasCrouching = false;
        }
        bool ladder = (motion & GhostMotion.Ladder) != 0;
        bool crouching = (motion & GhostMotion.Crouching) != 0;
        animator.SetBool("Walking", (motion & GhostMotion.Walking) != 0);
        animator.SetBool("Sprinting", (motion & GhostMotion.Sprinting) != 0);
        animator.SetBool("Sideways", (motion & GhostMotion.Sideways) != 0);
        animator.SetBool("crouching", crouching);
        animator.SetBool("Jumping", (motion & GhostMotion.Jumping) != 0);
        animator.SetBool("FallNoJump", (motion & GhostMotion.Falling) != 0);
        animator.SetBool("ClimbingLadder", ladder);
        animator.SetBool("Grab", holding);
        animator.SetBool("GrabValidated", holding);
        // Freezes the climbing animation while on a ladder without LadderMoving.
        animator.SetFloat("animationSpeed", ladder && (motion & GhostMotion.LadderMoving) == 0 ? 0f : 1f);
        if (ladder && !wasOnLadder) animator.SetTrigger("EnterLadder");
        if (crouching && !wasCrouching) animator.SetTrigger("startCrouching");
        wasOnLadder = ladder;
        wasCrouching = crouching;
        // One manual step right after activation so the pose reflects the new parameters at once.
        if (started) animator.Update(0.06f);
        if (holding && spine != null && !ladder)
            spine.rotation = Quaternion.AngleAxis(pitch * 0.45f, transform.right) * spine.rotation;
        // Requires the replacement root, both spines and at least one bone link, so a replacement
        // is driven only when it was built with links.
        if (replacementRoot != null && replacementSpine != null && nativeSpine != null && boneLinks.Count > 0)
        {
            // Snaps the replacement root to the copied native mesh, puts its spine at the native
            // spine plus the offset in that spine's axes, then copies rotations bone by bone.
            replacementRoot.SetPositionAndRotation(nativeBody!.position, nativeBody.rotation);
            replacementSpine.position = nativeSpine.position + nativeSpine.TransformVector(rootOffset);
            // Target rotation is the source's world rotation followed by the stored offset.
            foreach (var link in boneLinks) link.Target.rotation = link.Source.rotation * link.Offset;
        }
    }

    /// <summary>
    /// Recreates source as a renderer on its mirrored transform, with faded material clones and the
    /// source's per-material property overrides. Renderers that are neither a skinned mesh with
    /// bones nor a mesh renderer with a mesh are skipped without adding materials.
    /// </summary>
    private void CopyRenderer(Rig rig, Renderer source)
    {
        var renderedObject = rig.Copy(source.transform).gameObject;
        Renderer renderer;
        if (source is SkinnedMeshRenderer sourceRenderer && sourceRenderer.sharedMesh != null && sourceRenderer.bones.Length > 0)
        {
            var copy = renderedObject.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = sourceRenderer.sharedMesh;
            // A missing root bone falls back to the copy's own transform, and null bones fall back
            // to that root, so the bone array keeps the mesh's bone indices.
            copy.rootBone = sourceRenderer.rootBone ? rig.Copy(sourceRenderer.rootBone) : copy.transform;
            copy.bones = System.Array.ConvertAll(sourceRenderer.bones, bone => bone ? rig.Copy(bone) : copy.rootBone);
            copy.localBounds = sourceRenderer.localBounds;
            // Makes Unity recompute bounds from the current pose, so retargeted bones are not
            // culled by the stored bounds.
            copy.updateWhenOffscreen = true;
            // Blend shape weights are copied once, at capture.
            for (int i = 0; i < sourceRenderer.sharedMesh.blendShapeCount; i++)
                copy.SetBlendShapeWeight(i, sourceRenderer.GetBlendShapeWeight(i));
            renderer = copy;
        }
        else if (source is MeshRenderer && source.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
        {
            renderedObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            renderer = renderedObject.AddComponent<MeshRenderer>();
        }
        else return;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        var originals = source.sharedMaterials;
        var copies = System.Array.ConvertAll(originals, Transparent);
        renderer.sharedMaterials = copies;
        // Recorded so Dispose can destroy them and the constructor can tell whether any were made.
        materials.AddRange(copies);
        var sharedProperties = new MaterialPropertyBlock();
        var materialProperties = new MaterialPropertyBlock();
        // The renderer-wide block is used for slots that have no overrides of their own.
        source.GetPropertyBlock(sharedProperties);
        for (int i = 0; i < copies.Length; i++)
        {
            if (copies[i] == null) continue;
            source.GetPropertyBlock(materialProperties, i);
            if (materialProperties.isEmpty && !sharedProperties.isEmpty) source.GetPropertyBlock(materialProperties);
            // Slots without overrides keep the clone's own faded values.
            if (materialProperties.isEmpty) continue;
            FadeOverrides(materialProperties, originals[i], copies[i]);
            renderer.SetPropertyBlock(materialProperties, i);
        }
    }

    /// <summary>
    /// Clones the material, copies its tint with faded alpha, scales any active alpha cutoff by
    /// Opacity and switches it to alpha blending. Materials with _SurfaceType go through HDRP's
    /// helpers, and others get the usual blend properties and render queue.
    /// </summary>
    private static Material? Transparent(Material? original)
    {
        if (original == null) return null;
        var material = new Material(original);
        material.shader = CompatibleShader(original.shader);
        material.name = original.name + " (Ghost)";
        // Tint properties are picked separately because the shader may change: the colour is read
        // from the original and written to the clone's tint.
        int sourceTint = Tint(original);
        int targetTint = Tint(material);
        var color = original.HasProperty(sourceTint) ? original.GetColor(sourceTint) : Color.white;
        if (material.HasProperty(targetTint)) material.SetColor(targetTint, Fade(color, UsesAlpha(original)));
        if (material.HasProperty(AlphaCutoffEnable) && material.GetFloat(AlphaCutoffEnable) > 0f && material.HasProperty(AlphaCutoff))
            material.SetFloat(AlphaCutoff, material.GetFloat(AlphaCutoff) * Opacity);
        if (material.HasProperty("_EnableBlendModePreserveSpecularLighting"))
            material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
        if (material.HasProperty(SurfaceType))
        {
            material.SetFloat("_BlendMode", 0f);
            // SetSurfaceType(true) marks the material transparent, and ValidateMaterial rebuilds
            // its keywords and passes from the new values.
            HDMaterial.SetSurfaceType(material, true);
            HDMaterial.ValidateMaterial(material);
        }
        else
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3f);
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = 3000;
        }
        return material;
    }

    private static Shader? CompatibleShader(Shader? source)
    {
        // Only HDRP/Lit is swapped. When a live player's suit uses a shader of that name, that
        // instance is reused, and otherwise the source is returned.
        if (source == null || source.name != "HDRP/Lit") return source;
        var round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
            foreach (var player in round.allPlayerScripts)
            {
                var model = player != null ? player.thisPlayerModel : null;
                var material = model != null ? model.sharedMaterial : null;
                if (material != null && material.shader != null && material.shader.name == source.name) return material.shader;
            }
        return source;
    }

    /// <summary>
    /// Falls back to _Color even when the material lacks it, so callers check before reading or
    /// writing.
    /// </summary>
    private static int Tint(Material material) => material.HasProperty(BaseColor) ? BaseColor : material.HasProperty(UnlitColor) ? UnlitColor : ColorProperty;

    /// <summary>
    /// Passes each surface setting to GhostMaterialPolicy, or null where the material lacks that
    /// property.
    /// </summary>
    private static bool UsesAlpha(Material material) =>
        GhostMaterialPolicy.IsTransparent(
            material.HasProperty(SurfaceType) ? material.GetFloat(SurfaceType) : null,
            material.HasProperty("_Surface") ? material.GetFloat("_Surface") : null,
            material.HasProperty("_Mode") ? material.GetFloat("_Mode") : null);

    private static void CopyTexture(Material original, Material copy, string destination, string[] candidates)
    {
        foreach (string candidate in candidates)
            if (original.HasProperty(candidate) && original.GetTexture(candidate))
            {
                copy.SetTexture(destination, original.GetTexture(candidate));
                copy.SetTextureScale(destination, original.GetTextureScale(candidate));
                copy.SetTextureOffset(destination, original.GetTextureOffset(candidate));
                return;
            }
    }

    /// <summary>
    /// Fades a colour override read under the original's tint name and writes it under the clone's.
    /// When the shader instance differs, the matching colour map override is copied to
    /// _BaseColorMap.
    /// </summary>
    private static void FadeOverrides(MaterialPropertyBlock properties, Material original, Material copy)
    {
        int sourceTint = Tint(original), targetTint = Tint(copy);
        if (properties.HasColor(sourceTint)) properties.SetColor(targetTint, Fade(properties.GetColor(sourceTint), UsesAlpha(original)));
        if (original.shader != copy.shader)
        {
            int sourceMap = sourceTint == UnlitColor ? UnlitColorMap : BaseColorMap;
            if (properties.HasTexture(sourceMap)) properties.SetTexture(BaseColorMap, properties.GetTexture(sourceMap));
        }
    }

    private static Color Fade(Color color, bool usesAlpha)
    {
        color.a = GhostMaterialPolicy.Alpha(color.a, usesAlpha, Opacity);
        return color;
    }

    /// <summary>
    /// Destroying the root also removes every copied transform and renderer beneath it. Material
    /// clones are separate objects and need their own Destroy.
    /// </summary>
    public void Dispose()
    {
        Hide();
        if (root != null) Object.Destroy(root);
        foreach (var material in materials) if (material != null) Object.Destroy(material);
    }

    /// <summary>
    /// Mirrors source transforms into copies under root, keyed by source, so each transform is
    /// copied once and parents are shared. The player's own transform maps straight to root.
    /// </summary>
    private sealed class Rig(Transform original, Transform root)
    {
        private readonly Dictionary<Transform, Transform> copies = new() { { original, root } };

        public Transform CopyTree(Transform source)
        {
            var copy = Copy(source);
            // Recursion reaches every descendant, inactive ones included.
            foreach (Transform child in source) CopyTree(child);
            return copy;
        }

        public Transform Copy(Transform source)
        {
            if (copies.TryGetValue(source, out var copy)) return copy;
            copy = new GameObject(source.name).transform;
            copy.gameObject.SetActive(source.gameObject.activeSelf);
            copies.Add(source, copy);
            // Transforms under the player, and those whose parent is already copied, keep their
            // local pose and recreate their parent chain first, so the hierarchy and animation
            // paths match.
            if (source.parent != null && (source.IsChildOf(original) || copies.ContainsKey(source.parent)))
            {
                copy.SetParent(Copy(source.parent), false);
                copy.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
                copy.localScale = source.localScale;
            }
            else
            {
                // Tops of trees outside the player, such as a replacement model, hang directly
                // under root. Their world pose is expressed in the player's space and their scale
                // divided by the player's, so world scale 2 under a player of scale 2 becomes
                // local scale 1, and root's scale restores it.
                copy.SetParent(root, false);
                copy.SetLocalPositionAndRotation(original.InverseTransformPoint(source.position),
                    Quaternion.Inverse(original.rotation) * source.rotation);
                var playerScale = original.lossyScale;
                var scale = source.lossyScale;
                copy.localScale = new Vector3(scale.x / playerScale.x, scale.y / playerScale.y, scale.z / playerScale.z);
            }
            return copy;
        }
    }
}
