/*
 * Support code that lets a dead player act as a ghost: poses for held items, an interaction
 * prompt, item use, ladder climbing, lamp flicker and landmine checks. GhostItemUse.TryUse decides
 * whether an item can act and writes a preset byte into a Packet, and Apply later plays that byte
 * back on the item. GhostLampFlicker.TryTarget picks a lit fixture; Show registers a timed packet
 * for that fixture's position, and Tick then dims and restores its lights until the packet's Until
 * time passes. GhostLadder moves a CharacterController once Toggle has attached it and Move is
 * called each frame. GhostHud and GhostMine work on their own and share no state with the other
 * types.
 */
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using TMPro;

namespace ZendeRen
{
    /// <summary>
    /// A held-item pose relative to the gameplay camera: Offset is in camera-local space, and
    /// Rotation is relative to the camera's rotation.
    /// </summary>
    internal readonly struct GhostGrip
    {
        public readonly Vector3 Offset;
        public readonly Quaternion Rotation;

        public GhostGrip(Vector3 offset, Quaternion rotation)
        {
            Offset = offset;
            Rotation = rotation;
        }

        /// <summary>
        /// Picks a built-in pose from the item's grabAnim string, and any other string gets
        /// Default. Capture uses this pose as the reference that a measured pose must stay close
        /// to.
        /// </summary>
        public static GhostGrip Native(Item item)
        {
            return item.grabAnim switch
            {
                "HoldLung" => HoldLung,
                "HoldForward" => HoldForward,
                _ => Default
            };
        }

        /// <summary>
        /// Records where a living player's held item actually sits, but only while the item is
        /// parented to localItemHolder. The pose is kept only if it stays within 0.3 units (0.09
        /// squared) and 35 degrees of the native pose. For example, an offset delta of (0.2, 0.2,
        /// 0) gives 0.08 and is kept, while (0.3, 0, 0.1) gives 0.1 and is dropped.
        /// </summary>
        public static void Capture(PlayerControllerB player, Dictionary<Item, GhostGrip> grips)
        {
            if (!player || !player.isPlayerControlled || player.isPlayerDead || !player.isHoldingObject ||
                !player.currentlyHeldObjectServer || !player.localItemHolder || !player.gameplayCamera)
                return;
            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held.parentObject != player.localItemHolder || !held.itemProperties)
                return;
            Transform camera = player.gameplayCamera.transform;
            Transform hand = player.localItemHolder;
            // Multiplying by the inverse camera rotation turns world-space position and rotation
            // into camera-relative values.
            Quaternion inverse = Quaternion.Inverse(camera.rotation);
            Vector3 offset = inverse * (hand.position - camera.position);
            Quaternion rotation = inverse * hand.rotation;
            GhostGrip native = Native(held.itemProperties);
            if (!Valid(offset) || (offset - native.Offset).sqrMagnitude > 0.09f ||
                Quaternion.Angle(rotation, native.Rotation) > 35f)
                return;
            // Keyed by Item asset, so the latest valid capture replaces any earlier one for the
            // same item type.
            grips[held.itemProperties] = new GhostGrip(offset, rotation);
        }

        /// <summary>
        /// Requires the point to be in front of the camera (z above 0.04) and no more than 1.5
        /// units from it (2.25 squared).
        /// </summary>
        public static bool Valid(Vector3 offset)
        {
            return offset.z > 0.04f && offset.sqrMagnitude <= 2.25f;
        }

        public static readonly GhostGrip Default = new GhostGrip(
            new Vector3(0.32f, -0.257f, 0.577f), new Quaternion(0.53485f, 0.46502f, 0.43689f, 0.55391f));
        private static readonly GhostGrip HoldLung = new GhostGrip(
            new Vector3(-0.079f, -0.551f, 0.527f), new Quaternion(0.2668f, 0.65066f, -0.24559f, 0.66719f));
        private static readonly GhostGrip HoldForward = new GhostGrip(
            new Vector3(-0.461f, -0.146f, 0.821f), new Quaternion(-0.03128f, 0.62073f, 0.04133f, 0.78231f));
    }

    /// <summary>
    /// Shows ghost prompts in a clone of the player's cursorTip text. The clone is made on first
    /// use and made again whenever the source text object changes.
    /// </summary>
    internal sealed class GhostHud : IDisposable
    {
        public void Show(PlayerControllerB player, string text, bool localized)
        {
            TextMeshProUGUI target = player ? player.cursorTip : null;
            // A different player, or a destroyed cursorTip, makes the old clone be destroyed
            // before a new one is built. A null target leaves no label at all.
            if (target != source)
            {
                Dispose();
                source = target;
                if (!source)
                    return;
                label = Object.Instantiate(source, source.transform.parent, false);
                label.name = "Ghost interaction";
                label.raycastTarget = false;
                // The source font is kept so that text which is not localized is drawn in the
                // game's own font.
                originalFont = source.font;
            }
            if (!label)
                return;
            label.font = localized ? WallText.FontFor(true) : originalFont;
            label.text = text;
            // Null or empty text hides the label instead of showing a blank box.
            label.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Returns the short display name of the first keyboard or mouse binding of the Interact
        /// action, so gamepad bindings are skipped. effectivePath takes any rebinding override into
        /// account. It falls back to "E" when there are no player actions or no usable binding.
        /// </summary>
        public static string InteractLabel(PlayerControllerB player)
        {
            if (player.playerActions != null)
            {
                PlayerActions.MovementActions movement = player.playerActions.Movement;
                foreach (InputBinding binding in movement.Interact.bindings)
                {
                    string path = binding.effectivePath;
                    if (!string.IsNullOrEmpty(path) && (path.StartsWith("<Keyboard>/") || path.StartsWith("<Mouse>/"))) {
                        string readable = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.UseShortNames);
                        if (!string.IsNullOrWhiteSpace(readable))
                            return readable;
                    }
                }
            }
            return "E";
        }

        public void Hide()
        {
            if (label)
                label.gameObject.SetActive(false);
        }

        /// <summary>
        /// Also called from Show when the source changes. Clearing every field makes the next Show
        /// clone the label again.
        /// </summary>
        public void Dispose()
        {
            Hide();
            if (label)
                Object.Destroy(label.gameObject);
            label = null;
            source = null;
            originalFont = null;
        }

        private TextMeshProUGUI label;
        private TextMeshProUGUI source;
        private TMP_FontAsset originalFont;
    }

    internal static class GhostItemUse
    {
        public const float Interval = 0.9f;

        /// <summary>
        /// Exactly five item types can be used by a ghost.
        /// </summary>
        public static bool Supports(GrabbableObject item)
        {
            return item is Shovel || item is NoisemakerProp || item is WhoopieCushionItem ||
                   item is FlashlightItem || item is BoomboxItem;
        }

        /// <summary>
        /// Returns false only for unsupported items, or for a flashlight or boombox that is off and
        /// has an empty battery. A shovel sets Preset to ActivateHit (7) on a strike or Activate (5) on
        /// a miss, and a strike also makes an audible noise at the eye. A flashlight or boombox that
        /// is off gets ActivateOn (6). One that is already on leaves Preset as the caller set it.
        /// Noisemakers and whoopie cushions return true without touching it.
        /// </summary>
        public static bool TryUse(GrabbableObject item, PlayerControllerB actor, StartOfRound round,
            Vector3 eye, Vector3 direction, Packet effect)
        {
            if (!Supports(item))
                return false;
            if (item is Shovel shovel) {
                bool strike = Strike(shovel, actor, round, eye, direction);
                effect.Preset = strike ? GhostCarry.ActivateHit : GhostCarry.Activate;
                if (strike && RoundManager.Instance)
                    RoundManager.Instance.PlayAudibleNoise(eye, 17f, .8f, 0);
            } else if (item is FlashlightItem or BoomboxItem) {
                if (!item.isBeingUsed) {
                    // A missing battery does not block use; only a present and empty one does.
                    if (item.insertedBattery != null && item.insertedBattery.empty)
                        return false;
                    effect.Preset = GhostCarry.ActivateOn;
                }
            }
            return true;
        }

        /// <summary>
        /// Plays an effect locally from the action byte. For a flashlight or boombox, ActivateOn (6)
        /// switches it on and any other value switches it off. For a shovel, ActivateHit (7) plays a hit clip chosen by
        /// sequence, so sequence 5 with 3 clips gives index 2, and any other action plays the swing
        /// clip.
        /// </summary>
        public static void Apply(GrabbableObject item, byte action, uint sequence)
        {
            switch (item) {
            case NoisemakerProp prop:
                if (prop.noiseAudio && prop.noiseSFX is { Length: > 0 }) prop.ItemActivate(true, true);
                break;
            case WhoopieCushionItem whoopie:
                if (whoopie.whoopieCushionAudio && whoopie.fartAudios is { Length: > 0 }) whoopie.Fart();
                break;
            case FlashlightItem flashlight:
                flashlight.ItemActivate(action == GhostCarry.ActivateOn, true);
                // The bulb and glow follow isBeingUsed after activation, so the visible light
                // matches the item's new state.
                if (flashlight.flashlightBulb)
                    flashlight.flashlightBulb.enabled = flashlight.isBeingUsed;
                if (flashlight.flashlightBulbGlow)
                    flashlight.flashlightBulbGlow.enabled = flashlight.isBeingUsed;
                break;
            case BoomboxItem boombox:
                boombox.ItemActivate(action == GhostCarry.ActivateOn, true);
                break;
            case Shovel shovel:
                if (shovel.shovelAudio) {
                    AudioClip clip = action == GhostCarry.ActivateHit && shovel.hitSFX is { Length: > 0 }
                        ? shovel.hitSFX[sequence % (uint)shovel.hitSFX.Length]
                        : shovel.swing;
                    if (clip) {
                        shovel.shovelAudio.PlayOneShot(clip);
                        // Sends the same clip out to walkie-talkies so it is heard over radio as
                        // well.
                        WalkieTalkie.TransmitOneShotAudio(shovel.shovelAudio, clip);
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Sphere-casts with radius 0.42 out to 1.8 units against the body mask, players and the
        /// Enemies layer, triggers included. Hits are sorted nearest-first because SphereCastAll
        /// does not order its results. The first enemy detector, player, or solid non-trigger body
        /// collider ends the search and returns true.
        /// </summary>
        private static bool Strike(Shovel shovel, PlayerControllerB actor, StartOfRound round, Vector3 eye, Vector3 direction)
        {
            int body = GhostMotor.CollisionMask(round);
            int mask = body | round.playersMask | LayerMask.GetMask("Enemies");
            const float radius = .42f;
            RaycastHit[] hits = Physics.SphereCastAll(eye, radius, direction, 1.8f, mask, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits) {
                Collider collider = hit.collider;
                // Zero-distance hits, meaning colliders already overlapping the start of the cast,
                // and the actor's own colliders are skipped.
                if (!collider || hit.distance <= 0 || collider.transform.IsChildOf(actor.transform))
                    continue;
                EnemyAICollisionDetect detector = collider.GetComponent<EnemyAICollisionDetect>();
                PlayerControllerB player = collider.GetComponentInParent<PlayerControllerB>();
                bool solid = !collider.isTrigger && (body & (1 << collider.gameObject.layer)) != 0;
                if (!detector && !player && !solid)
                    continue;
                // Body geometry between the eye and the hit point counts as striking that wall
                // instead, and no damage is dealt.
                if (Physics.Linecast(eye, hit.point, out RaycastHit wall, body, QueryTriggerInteraction.Ignore) && wall.collider != collider)
                    return true;
                // Damage goes only to a spawned, living enemy, or else to a controlled, living
                // player. Plain geometry still counts as a strike.
                if (detector && detector.mainScript && detector.mainScript.IsSpawned && !detector.mainScript.isEnemyDead)
                    detector.mainScript.HitEnemyServerRpc(shovel.shovelHitForce, -1, true, -1);
                else if (player && player.isPlayerControlled && !player.isPlayerDead)
                    ((IHittable) player).Hit(shovel.shovelHitForce, direction, actor, true, -1);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Drives a CharacterController up and down a ladder InteractTrigger. Attached stays true until
    /// Detach runs.
    /// </summary>
    internal sealed class GhostLadder
    {
        private const float Speed = 2.85f;
        private const float MountDistance = 2.4f;
        private const float Clearance = .1f;
        /// <summary>
        /// The margin used to decide when feet count as already at the top or bottom, which then
        /// picks the exit.
        /// </summary>
        private const float ExitHysteresis = .025f;
        public GhostLadder(CharacterController controller) { this.controller = controller; }
        public bool Attached => ladder != null;

        /// <summary>
        /// If already attached, this detaches. Otherwise it attaches only when the candidate is a
        /// valid ladder and the feet are within 2.4 units of the mount point. That point uses the
        /// feet height clamped between the bottom and the top plus Clearance. For example, with
        /// feet at y 0.5 and the bottom at y 1, the mount point is at y 1.
        /// </summary>
        public void Toggle(InteractTrigger candidate)
        {
            if (ladder) { Detach(); return; }
            if (!IsLadder(candidate)) return;
            Vector3 feet = Feet;
            Vector3 mount = candidate.ladderHorizontalPosition.position;
            mount.y = Mathf.Clamp(feet.y,
                candidate.bottomOfLadderPosition.position.y,
                candidate.topOfLadderPosition.position.y + Clearance);
            if ((mount - feet).sqrMagnitude <= MountDistance * MountDistance)
                ladder = candidate;
        }

        /// <summary>
        /// Call once per frame with vertical input. It returns false and detaches when the ladder
        /// is no longer valid. Once an exit is chosen it stays set until Detach, so reversing the
        /// input does not cancel it.
        /// </summary>
        public bool Move(float vertical, float deltaTime)
        {
            if (!IsLadder(ladder)) { Detach(); return false; }
            Vector3 feet = Feet;
            Transform top = ladder.topOfLadderPosition;
            Transform bottom = ladder.bottomOfLadderPosition;
            float topY = top.position.y + Clearance;
            if (vertical > 0 && feet.y >= topY - ExitHysteresis)
                exit = top;
            else if (vertical < 0 && feet.y <= bottom.position.y + ExitHysteresis)
                exit = bottom;

            Vector3 target = ladder.ladderHorizontalPosition.position;
            // With zero input the step is zero, so height holds while the horizontal position
            // still snaps to the ladder line.
            target.y = Mathf.MoveTowards(feet.y, vertical > 0 ? topY : bottom.position.y,
                Mathf.Abs(vertical) * Speed * deltaTime);
            Vector3 destination = exit ? exit.position + Vector3.up * Clearance : target;
            // Each frame's motion is capped at Speed times deltaTime, for example 2.85 times 0.02,
            // which is 0.057 units.
            Vector3 movement = Vector3.ClampMagnitude(destination - feet, Speed * deltaTime);
            controller.Move(movement);
            if (exit) {
                // Detaches on arrival within about 0.19 units of the exit (0.035 squared). It also
                // detaches when motion was asked for but the controller moved less than 0.001
                // units, so it cannot stick against an obstacle.
                float remaining = (Feet - destination).sqrMagnitude;
                if (remaining < .035f || movement.sqrMagnitude > .0001f &&
                    (Feet - feet).sqrMagnitude < 1e-6f)
                    Detach();
            }
            return true;
        }

        public void Detach() { ladder = null; exit = null; }
        /// <summary>
        /// The world-space bottom of the capsule: the transformed center minus half the height
        /// scaled by the world Y scale.
        /// </summary>
        private Vector3 Feet
        {
            get {
                Transform body = controller.transform;
                float height = controller.height * Mathf.Abs(body.lossyScale.y);
                return body.TransformPoint(controller.center) - Vector3.up * (height * .5f);
            }
        }

        /// <summary>
        /// Besides the flags and transforms, the ladder's top must be above its bottom, so the
        /// clamps in Toggle and Move have a valid range.
        /// </summary>
        private static bool IsLadder(InteractTrigger target)
        {
            return target && target.isActiveAndEnabled && target.isLadder && target.interactable &&
                   target.ladderHorizontalPosition && target.topOfLadderPosition && target.bottomOfLadderPosition &&
                   target.topOfLadderPosition.position.y > target.bottomOfLadderPosition.position.y;
        }

        private readonly CharacterController controller;
        private InteractTrigger ladder;
        private Transform exit;
    }

    internal sealed class GhostLampFlicker
    {
        public const float Duration = 5f;

        /// <summary>
        /// Among powered-on fixtures inside dungeon tiles, picks the one with the lowest aim score.
        /// It outputs that fixture's position, which later identifies the fixture in Show.
        /// </summary>
        public bool TryTarget(Vector3 eye, Vector3 direction, float range, int geometry, out Vector3 position)
        {
            position = default;
            RoundManager round = RoundManager.Instance;
            if (!round || round.allPoweredLightsAnimators == null)
                return false;
            Ray ray = new Ray(eye, direction);
            float best = float.PositiveInfinity;
            Animator target = null;
            foreach (Animator fixture in round.allPoweredLightsAnimators) {
                if (!IsFixture(fixture) || !fixture.GetBool(PoweredOn) ||
                    !TryAim(ray, range, geometry, fixture.transform, out float score))
                    continue;
                if (score >= best) continue;
                target = fixture;
                best = score;
            }
            if (!target)
                return false;
            position = target.transform.position;
            return true;
        }

        public void Show(Packet packet, double now)
        {
            // Accepts a packet only if its Until lies after now and no more than Duration plus 1
            // ahead.
            if (packet.Until <= now || packet.Until > now + Duration + 1)
                return;
            Vector3 position = GhostWorld.VectorOf(packet.Position);
            // At a position that is already flickering, an earlier or equal Until is ignored. A
            // later one restores the old lights first, then replaces the entry.
            if (active.TryGetValue(position, out Flicker existing)) {
                if (existing.Packet.Until >= packet.Until) return;
                existing.Restore();
            }
            active[position] = new Flicker(packet);
        }

        /// <summary>
        /// Enumerated lazily over the live dictionary, so it must be fully consumed before Show,
        /// Tick or Clear change the dictionary.
        /// </summary>
        public IEnumerable<Packet> ActiveEffects(double now)
        {
            foreach (Flicker flicker in active.Values)
                if (flicker.Packet.Until > now)
                    yield return flicker.Packet;
        }

        /// <summary>
        /// Expired entries are gathered into a reused list and removed after the loop, because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        public void Tick(double now)
        {
            expired.Clear();
            foreach (KeyValuePair<Vector3, Flicker> pair in active) {
                Flicker flicker = pair.Value;
                if (now >= flicker.Packet.Until) {
                    flicker.Restore();
                    expired.Add(pair.Key);
                    continue;
                }
                flicker.Update(pair.Key, now);
            }
            foreach (Vector3 key in expired)
                active.Remove(key);
        }

        public void Clear()
        {
            foreach (Flicker flicker in active.Values)
                flicker.Restore();
            active.Clear();
            expired.Clear();
        }

        /// <summary>
        /// Binds to its fixture lazily, retrying Resolve on every Update until a fixture is found
        /// near the stored position.
        /// </summary>
        private sealed class Flicker
        {
            public readonly Packet Packet;
            private Animator fixture;
            private LampOutput[] lamps;

            public Flicker(Packet packet) { Packet = packet; }
            public void Update(Vector3 position, double now)
            {
                if (!fixture) {
                    fixture = Resolve(position);
                    if (!fixture)
                        return;
                    Light[] owned = fixture.GetComponentsInChildren<Light>(true);
                    lamps = Array.ConvertAll(owned, light => new LampOutput(light));
                }
                // When power goes out the lights are restored, but the lamps stay bound, so
                // flickering resumes if power returns before Until.
                if (!fixture.GetBool(PoweredOn)) {
                    Restore();
                    return;
                }
                // age is the time since the flicker started, which is Until minus Duration. The
                // multiplier comes from the last pulse whose start is not after age, so an age of
                // 0.3 gives 0.12. A negative age, possible when Until is up to one extra second
                // ahead, keeps the multiplier at 1.
                double age = now - (Packet.Until - Duration);
                float multiplier = 1;
                foreach ((float start, float brightness) in Pulses) {
                    if (start > age) break;
                    multiplier = brightness;
                }
                foreach (LampOutput lamp in lamps)
                    lamp.Apply(multiplier);
            }
            public void Restore()
            {
                if (lamps == null) return;
                foreach (LampOutput lamp in lamps)
                    lamp.Restore();
            }
        }

        /// <summary>
        /// Scales a single Light and remembers its normal intensity. If something else changed the
        /// intensity since the last Apply, that new value becomes the normal.
        /// </summary>
        private sealed class LampOutput
        {
            private readonly Light light;
            private float normal;
            private float applied;
            private bool modified;

            public LampOutput(Light light) { this.light = light; }
            public void Apply(float multiplier)
            {
                if (!light)
                    return;
                if (!modified || !Mathf.Approximately(light.intensity, applied))
                    normal = light.intensity;
                light.intensity = normal * multiplier;
                applied = light.intensity;
                modified = true;
            }
            public void Restore()
            {
                // Writes the normal intensity back only if the light still shows the value set
                // here, so outside changes are not overwritten.
                if (modified && light && Mathf.Approximately(light.intensity, applied))
                    light.intensity = normal;
                modified = false;
            }
        }

        /// <summary>
        /// Only animated fixtures that sit under a DunGen Tile count as targets.
        /// </summary>
        private static bool IsFixture(Animator fixture)
        {
            return fixture && fixture.runtimeAnimatorController && fixture.GetComponentInParent<Tile>();
        }

        /// <summary>
        /// Scores a fixture by its squared distance from the ray plus 0.015 per unit along the ray.
        /// For example, a fixture 10 units ahead and 0.5 off scores 0.25 + 0.15 = 0.4. A direct hit
        /// on the fixture's own collider scores -1 plus 0.015 per unit, so it beats any near miss
        /// within about 66 units.
        /// </summary>
        private static bool TryAim(Ray ray, float range, int geometry, Transform fixture, out float score)
        {
            Vector3 target = fixture.position;
            Vector3 offset = target - ray.origin;
            float along = Vector3.Dot(ray.direction, offset);
            float miss = (offset - ray.direction * along).sqrMagnitude;
            score = miss + along * .015f;
            if (fixture.TryGetComponent(out Collider collider) && collider.Raycast(ray, out RaycastHit owned,
                range)) {
                target = owned.point;
                score = -1 + owned.distance * .015f;
            } else if (along <= 0 || offset.sqrMagnitude > range * range || miss > .49f)
                return false;
            // A blocker that is not part of the fixture still passes when it lies within 0.1 units
            // of the target point, such as the surface the fixture is mounted on.
            if (Physics.Linecast(ray.origin, target, out RaycastHit blocker, geometry, QueryTriggerInteraction.Ignore) &&
                !blocker.collider.transform.IsChildOf(fixture))
                return (blocker.point - target).sqrMagnitude < .01f;
            return true;
        }

        /// <summary>
        /// Finds the nearest fixture within 0.2 units (0.04 squared) of the stored position, or
        /// null if there is none.
        /// </summary>
        private static Animator Resolve(Vector3 position)
        {
            RoundManager round = RoundManager.Instance;
            if (!round || round.allPoweredLightsAnimators == null)
                return null;
            float best = .04f;
            Animator target = null;
            foreach (Animator fixture in round.allPoweredLightsAnimators) {
                if (!IsFixture(fixture)) continue;
                float distance = (fixture.transform.position - position).sqrMagnitude;
                if (distance >= best) continue;
                target = fixture;
                best = distance;
            }
            return target;
        }

        private static readonly int PoweredOn = Animator.StringToHash("on");
        /// <summary>
        /// Keys use Vector3 equality, so a packet merges with an existing flicker only when its
        /// decoded position matches exactly.
        /// </summary>
        private readonly Dictionary<Vector3, Flicker> active = new Dictionary<Vector3, Flicker>();
        private readonly List<Vector3> expired = new List<Vector3>();
        /// <summary>
        /// Brightness multipliers over time, sorted by start; the early break in Update depends on
        /// this order.
        /// </summary>
        private static readonly (float start, float brightness)[] Pulses = {
            (0, .035f), (.11f, 1), (.21f, .12f), (.38f, 1), (.63f, .04f), (.79f, .55f), (1.11f, .035f),
            (1.34f, 1), (1.82f, .08f), (2.24f, .72f), (2.39f, .04f), (2.56f, 1), (2.97f, .04f), (3.12f, .55f),
            (3.28f, .04f), (3.44f, 1), (3.93f, .045f), (4.22f, .72f), (4.4f, .08f), (4.64f, 1), (4.78f, .045f),
            (4.93f, .64f)
        };
    }

    internal static class GhostMine
    {
        /// <summary>
        /// Looks for the mine among the collider's parents first. If none is found, it searches the
        /// children of the owning NetworkObject, which covers colliders on sibling objects.
        /// </summary>
        public static Landmine Find(Collider collider)
        {
            if (!collider)
                return null;
            Landmine mine = collider.GetComponentInParent<Landmine>();
            if (!mine && collider.GetComponentInParent<NetworkObject>() is { } owner && owner)
                mine = owner.GetComponentInChildren<Landmine>();
            return mine;
        }

        public static bool Available(Landmine mine)
        {
            return mine && mine.IsSpawned && mine.isActiveAndEnabled && !mine.hasExploded;
        }

        /// <summary>
        /// A mine cannot be moved while the local player stands on it, while its press debounce is
        /// above zero, or while something occupies its spot.
        /// </summary>
        public static bool CanMove(Landmine mine)
        {
            return Available(mine) && !PlayerOnMine(mine) && PressDebounce(mine) <= 0 &&
                   !Occupied(mine.NetworkObject.transform.position);
        }

        /// <summary>
        /// Checks a sphere of radius 0.52, raised 0.15 units, across all layers with triggers
        /// ignored. A living player, an object tagged PhysicsProp, or a dead body counts as
        /// occupying the spot.
        /// </summary>
        public static bool Occupied(Vector3 position)
        {
            foreach (Collider collider in Physics.OverlapSphere(position + Vector3.up * .15f, .52f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore)) {
                PlayerControllerB player = collider.GetComponentInParent<PlayerControllerB>();
                if (player && player.isPlayerControlled && !player.isPlayerDead)
                    return true;
                GrabbableObject physicsProp = collider.GetComponentInParent<GrabbableObject>();
                if (physicsProp && physicsProp.CompareTag("PhysicsProp") ||
                    collider.GetComponentInParent<DeadBodyInfo>())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads private Landmine fields by name through Harmony; the accessors are built once and
        /// reused.
        /// </summary>
        private static readonly AccessTools.FieldRef<Landmine, float> PressDebounce =
            AccessTools.FieldRefAccess<Landmine, float>("pressMineDebounceTimer");
        private static readonly AccessTools.FieldRef<Landmine, bool> PlayerOnMine =
            AccessTools.FieldRefAccess<Landmine, bool>("localPlayerOnMine");
    }
}
