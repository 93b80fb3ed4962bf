/*
 * Moves a dead player's own CharacterController as an invisible ghost body. Create picks a spawn
 * point from the death position, or from the main entrance after a pit fall, and snapshots the
 * controller and transform. Enter then hides the models, switches off the other colliders,
 * re-layers the body and teleports it. Move and FollowElevator advance it each step, PassEntrance
 * teleports it, and Restore writes the snapshot back. The ladder, doorway and elevator helpers act
 * on the same controller. Each teleport disables the controller, writes the position, re-enables
 * it, syncs physics and re-anchors the cabin tracker; lastGrounded is the safe point that fall
 * recovery returns to.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZendeRen
{
    // Ghost body: capsule sweeps, gravity, ladders, doors, elevator.
    internal sealed class GhostMotor
    {
        // Railings and miscellaneous level geometry count as solid for the ghost.
        private static readonly int MetalGeometry = LayerMask.GetMask("Railing", "MiscLevelGeometry");
        /// <summary>
        /// Speeds are in units per second. If the clamped player speed is 4.6, the ghost walks at
        /// 4.6 × 1.12 ≈ 5.15, sprints at ≈ 9.27 and crouches at ≈ 2.83.
        /// </summary>
        private const float MaxFall = 32f, DefaultWalkSpeed = 4.6f, WalkMultiplier = 1.12f,
                            SprintMultiplier = 1.8f, JumpHeight = 1.5f;
        /// <summary>
        /// Seconds on the unscaled clock. A jump press is remembered for 0.15 s before touching
        /// ground, and ground contact still counts for 0.1 s after leaving an edge, so a slightly
        /// early or late press still jumps.
        /// </summary>
        private const double JumpBuffer = 0.15, GroundGrace = 0.1;
        /// <summary>
        /// Reads the player's private positionOfDeath field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, Vector3>
            PositionOfDeath = AccessTools.FieldRefAccess<PlayerControllerB, Vector3>("positionOfDeath");
        /// <summary>
        /// Three rings of eight directions give 24 candidate points, tried innermost first.
        /// </summary>
        private static readonly float[] DeathSearchRadii = { .45f, .9f, 1.35f };

        /// <summary>
        /// Only what this motor itself switched off or hid is recorded, so Restore turns back on
        /// exactly those.
        /// </summary>
        private readonly List<Collider> disabledColliders = new List<Collider>();
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        private readonly PlayerControllerB player;
        private readonly CharacterController controller;
        private readonly GhostLadder ladder;
        private readonly GhostDoorway doors;
        private readonly Transform actor;
        private readonly Transform originalParent, playersContainer;
        private readonly Vector3 originalPosition, entryPosition;
        private readonly int originalLayer;
        private readonly int geometry;
        private readonly string originalTag;
        private readonly float standingHeight;
        private readonly Vector3 standingCenter;
        private bool jumped;
        private readonly bool originalEnabled;
        private readonly bool originalDetectCollisions;
        private readonly bool originalInsideFactory;
        /// <summary>
        /// Whether the ghost starts flagged as inside the facility; it is false after a
        /// main-entrance spawn.
        /// </summary>
        private readonly bool spawnInsideFactory;
        private readonly LayerMask originalIncludeLayers;
        private readonly LayerMask originalExcludeLayers;
        /// <summary>
        /// The last position where a Move ended with ground below; Enter and PassEntrance seed it,
        /// and fall recovery returns here.
        /// </summary>
        private Vector3 lastGrounded;
        /// <summary>
        /// Vertical speed, positive upward. It is -2 while grounded and is floored at -30 while
        /// falling.
        /// </summary>
        private float fallSpeed;
        private double jumpUntil, groundedUntil;

        public Vector3 EntryPosition => entryPosition;
        private GhostElevator.CabinAnchor platform;

        private GhostMotor(PlayerControllerB player, CharacterController controller, StartOfRound round,
            Vector3 entryPosition, bool insideFactory)
        {
            // The constructor only snapshots state; nothing on the player changes until Enter.
            this.player = player;
            this.controller = controller;
            ladder = new GhostLadder(controller);
            doors = new GhostDoorway(controller, round);
            geometry = CollisionMask(round);
            standingHeight = controller.height;
            standingCenter = controller.center;
            this.entryPosition = entryPosition;
            spawnInsideFactory = insideFactory;
            actor = controller.transform;
            originalParent = actor.parent;
            playersContainer = round.playersContainer;
            originalPosition = actor.localPosition;
            originalLayer = actor.gameObject.layer;
            originalTag = actor.gameObject.tag;
            originalEnabled = controller.enabled;
            originalDetectCollisions = controller.detectCollisions;
            originalInsideFactory = player.isInsideFactory;
            originalIncludeLayers = controller.includeLayers;
            originalExcludeLayers = controller.excludeLayers;
        }

        public static Vector3 DeathPosition(PlayerControllerB player)
        {
            return PositionOfDeath(player);
        }

        private static float WalkSpeed(PlayerControllerB player)
        {
            // Balance.Clamp receives the player's speed with bounds 1 and 15 and a fallback of
            // 4.6; its result is scaled by 1.12.
            return Balance.Clamp(player.movementSpeed, 1f, 15f, DefaultWalkSpeed) * WalkMultiplier;
        }

        public static float SprintSpeed(PlayerControllerB player)
        {
            return WalkSpeed(player) * SprintMultiplier;
        }

        public static int CollisionMask(StartOfRound round)
        {
            // Level colliders, walkable surfaces, railings and misc geometry, minus the players
            // layer, so that player bodies never count as solid for the ghost.
            return (round.collidersAndRoomMaskAndDefault | round.walkableSurfacesMask | MetalGeometry) & ~round.playersMask;
        }

        public static GhostMotor Create(PlayerControllerB player, StartOfRound round, CauseOfDeath cause, bool diedInside)
        {
            if (!TryResolveSpawn(player, round, DeathPosition(player), cause,
                out Vector3 entry, out bool fromPit)) return null;
            // A pit spawn at the main entrance starts flagged as outside, even when the death was
            // indoors.
            return new GhostMotor(player, player.thisController, round, entry, diedInside && !fromPit);
        }

        // A fall death in a pit, or one with no free ground nearby, spawns the
        // ghost at the main entrance instead.
        public static bool TryResolveSpawn(PlayerControllerB player, StartOfRound round, Vector3 death,
            CauseOfDeath cause, out Vector3 standing, out bool fromPit)
        {
            fromPit = false;
            if (!player.thisController)
            {
                standing = default;
                return false;
            }
            if (cause == CauseOfDeath.Gravity)
            {
                // A gravity death falls back to the main entrance when the point is a pit or has
                // no free ground; any other cause simply fails when nothing fits.
                if (IsPit(death) || !TrySpawnPosition(player, round, death, out standing))
                {
                    fromPit = true;
                    return GhostEntrance.TryMainEntrance(player, round, out standing);
                }
                return true;
            }
            return TrySpawnPosition(player, round, death, out standing);
        }

        // A long drop below safe ground, or a shorter one that ends inside a
        // fatal fall trigger.
        internal static bool CanRecover(Vector3 current, Vector3 safeGround)
        {
            // Example: with safe ground at y = 10, y = -18 recovers on depth alone. At y = 7 it
            // recovers only if a fatal trigger covers y = 5.5.
            return current.y < safeGround.y - 27f || (current.y < safeGround.y - 2f &&
                IsInsideFallHazard(current - Vector3.up * JumpHeight));
        }

        private static bool IsInsideFallHazard(Vector3 position)
        {
            // The query covers all layers (-1) and includes triggers.
            foreach (Collider other in Physics.OverlapSphere(position, 0.12f, -1,
                QueryTriggerInteraction.Collide))
            {
                if (!other.isTrigger) continue;
                KillLocalPlayer trigger = other.GetComponentInParent<KillLocalPlayer>();
                // justDamage triggers only hurt. ClosestPoint returns the query point itself when
                // that point is inside the collider, so a gap under 1 cm means the point is inside
                // or touching the trigger.
                if (trigger != null && trigger.causeOfDeath == CauseOfDeath.Gravity && !trigger.justDamage &&
                    (other.ClosestPoint(position) - position).sqrMagnitude <= 0.0001f) return true;
            }
            return false;
        }

        internal static bool IsPit(Vector3 death)
        {
            // Deaths below y = -600 count as pits without any physics query.
            if (death.y < -600f) return true;
            // A 0.85-radius sphere centred 0.4 above the death point, with triggers included.
            foreach (Collider hit in Physics.OverlapSphere(death + Vector3.up * 0.4f, 0.85f, -1,
                QueryTriggerInteraction.Collide))
            {
                KillLocalPlayer trigger = hit.GetComponentInParent<KillLocalPlayer>();
                if (trigger != null && trigger.causeOfDeath == CauseOfDeath.Gravity && !trigger.justDamage) return true;
            }
            return false;
        }

        // Free ground at `death` the body's capsule fits on, else on rings of
        // points around it that are reachable in a straight line.
        public static bool TrySpawnPosition(PlayerControllerB player, StartOfRound round, Vector3 death, out Vector3 standing)
        {
            standing = default;
            CharacterController controller = player.thisController;
            int mask = CollisionMask(round);
            if (!controller || !controller.gameObject.activeInHierarchy || mask == 0) return false;
            // The ray starts 0.32 above the point and is 4.32 long, so ground up to 4 units below
            // the death point qualifies.
            if (TryStandingPosition(controller, death, mask, out standing, 0.32f, 4.32f))
                return true;
            // Line of sight is tested 0.85 above ground level, so a candidate behind a wall is
            // skipped even when it has floor.
            Vector3 sightOffset = Vector3.up * 0.85f;
            foreach (float radius in DeathSearchRadii)
            {
                for (int side = 0; side < 8; side++)
                {
                    // Example: side 2 yaws forward by 90°, giving death + (radius, 0, 0).
                    Vector3 target = death + Quaternion.Euler(0f, side * 45f, 0f) * Vector3.forward * radius;
                    if (!Physics.Linecast(death + sightOffset, target + sightOffset, mask,
                            QueryTriggerInteraction.Ignore) &&
                        TryStandingPosition(controller, target, mask, out standing, 0.32f, 4.32f))
                        return true;
                }
            }
            return false;
        }

        public void Enter()
        {
            // Every enabled collider under the player, except the controller itself, is switched
            // off and recorded.
            foreach (Collider collider in player.GetComponentsInChildren<Collider>())
            {
                if (collider == controller || !collider.enabled) continue;
                disabledColliders.Add(collider);
                collider.enabled = false;
            }

            Hide(player.thisPlayerModel);
            Hide(player.thisPlayerModelLOD1);
            Hide(player.thisPlayerModelLOD2);
            Hide(player.thisPlayerModelArms);
            Hide(player.mapRadarDirectionIndicator);

            // A replacement avatar, when GhostAvatar supplies one, has all its renderers hidden as
            // well.
            GameObject replacement = GhostAvatar.ReplacementFor(player);
            if (replacement)
            {
                foreach (Renderer renderer in replacement.GetComponentsInChildren<Renderer>())
                    Hide(renderer);
            }
            if (player.movementAudio) player.movementAudio.Stop();

            // The controller stays disabled while its layers, parent and
            // position are rewritten.
            controller.enabled = false;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            actor.gameObject.layer = 2;
            actor.gameObject.tag = "Untagged";
            // Together with the exclude mask, the controller collides with the geometry mask and
            // nothing else.
            controller.includeLayers = geometry;
            controller.excludeLayers = ~geometry;
            controller.detectCollisions = true;

            // worldPositionStays keeps the world pose while the parent changes.
            if (playersContainer) actor.SetParent(playersContainer, true);
            actor.position = lastGrounded = entryPosition;
            player.isInsideFactory = spawnInsideFactory;
            controller.enabled = true;
            // Pushes the teleport into the physics scene so that queries made in the same frame
            // see the new position.
            Physics.SyncTransforms();
            platform.Track(actor.position);
        }

        public void FollowElevator()
        {
            if (!controller || !controller.enabled) return;

            // Carry the ghost along with the moving platform.
            Vector3 displacement = platform.Displacement;
            if (displacement != Vector3.zero)
            {
                // The doorway helper is reset before the shift, as it is before every height or
                // position change.
                doors.Reset();
                controller.enabled = false;
                actor.position += displacement;
                // lastGrounded is carried along only when platform.WasAboard accepts it, so a
                // recovery point on the cabin keeps pace while one elsewhere stays put.
                if (platform.WasAboard(lastGrounded)) lastGrounded += displacement;
                controller.enabled = true;
                Physics.SyncTransforms();
            }

            // The tracker is re-anchored even when nothing moved.
            platform.Track(actor.position);
        }

        public bool OnLadder => ladder.Attached;
        public void ToggleLadder(InteractTrigger target)
        {
            ladder.Toggle(target);
        }

        public void PassEntrance(Vector3 destination, bool insideFactory)
        {
            // Ladder, jump timers, vertical speed and motion flags are all cleared, so nothing
            // from before the teleport carries over. Fall recovery in Move reuses this path.
            ladder.Detach();
            jumpUntil = groundedUntil = 0d;
            doors.Reset();
            controller.enabled = false;
            actor.position = lastGrounded = destination;
            player.isInsideFactory = insideFactory;
            controller.enabled = true;
            Physics.SyncTransforms();
            platform.Track(actor.position);
            fallSpeed = 0f;
            jumped = false;
            Motion = GhostMotion.None;
        }

        public GhostMotion Motion { get; private set; }

        public void Move(Vector2 input, Quaternion heading, bool sprint, bool jump, bool crouch, float deltaTime)
        {
            // The step is capped, so a 0.2 s hitch still moves only 0.05 s worth.
            float dt = Mathf.Min(deltaTime, 0.05f);
            if (dt <= 0f || !controller || !controller.enabled) return;

            double now = Time.unscaledTimeAsDouble;
            if (jump)
            {
                // Jumping off a ladder grants ground grace, so the same press also jumps.
                if (ladder.Attached) groundedUntil = now + GroundGrace;
                ladder.Detach();
                jumpUntil = now + JumpBuffer;
            }

            if (ladder.Attached)
            {
                doors.Prepare(geometry, Vector3.zero);
            }
            SetCrouch(crouch && !ladder.Attached);
            // Crouch is re-read from the actual height because SetCrouch refuses to stand up under
            // a ceiling.
            crouch = controller.height < standingHeight;
            Motion = crouch ? GhostMotion.Crouching : GhostMotion.None;
            // While ladder.Move reports climbing, gravity, jumping and walking are skipped for
            // this step.
            if (ladder.Move(input.y, dt))
            {
                Motion = GhostMotion.Ladder;
                if (Mathf.Abs(input.y) > 0.1f) Motion |= GhostMotion.LadderMoving;
                jumped = false;
                jumpUntil = groundedUntil = 0d;
                platform.Track(actor.position);
                fallSpeed = 0f;
                return;
            }

            float walkSpeed = WalkSpeed(player);
            // ClampMagnitude keeps diagonals from being faster: input (1, 1) has length 1.414 and
            // is cut to 1.
            Vector3 desired = heading * Vector3.ClampMagnitude(new Vector3(input.x, 0f, input.y), 1f);
            sprint = sprint && !crouch;
            Vector3 flat = desired * (walkSpeed * (crouch ? 0.55f : sprint ? SprintMultiplier : 1f));
            Vector3 before = actor.position;
            // fallSpeed <= 0 stops a rising jump from counting as grounded. HasFloor backs up
            // isGrounded, which reflects only the previous Move.
            bool grounded = fallSpeed <= 0f && (controller.isGrounded || HasFloor());
            if (grounded) groundedUntil = now + GroundGrace;
            if (!crouch && jumpUntil > now && groundedUntil > now)
            {
                jumpUntil = groundedUntil = 0d;
                jumped = true;
                // With gravity at -9.81, sqrt(2 × 9.81 × 1.5) ≈ 5.42 upward, which peaks at 1.5
                // units.
                fallSpeed = Mathf.Sqrt(2f * -Physics.gravity.y * JumpHeight);
            }
            else if (grounded)
            {
                jumped = false;
                // A small downward speed keeps the capsule pressed to the floor, so the next Move
                // still reports ground below.
                fallSpeed = -2f;
            }
            else
            {
                // Example: starting from 0, one second of 0.05 s steps reaches -9.81; the -30
                // floor is hit after about 3.06 s.
                fallSpeed = Mathf.Max(-30f, fallSpeed + Physics.gravity.y * dt);
            }

            Vector3 sweep = (flat + Vector3.up * fallSpeed) * dt;
            doors.Prepare(geometry, sweep);
            CollisionFlags flags = controller.Move(sweep);
            // Only report real horizontal progress.
            Vector3 moved = actor.position - before;
            // This compares squared horizontal distance against (0.1·dt)², i.e. speed above 0.1
            // per second; at dt = 0.02 the step must exceed 0.002.
            if (moved.x * moved.x + moved.z * moved.z > 0.01f * dt * dt)
            {
                Motion |= sprint ? GhostMotion.Sprinting : GhostMotion.Walking;
                // Sideways is flagged only when walking and the strafe input outweighs the forward
                // input.
                if (!sprint && Mathf.Abs(input.x) > Mathf.Abs(input.y)) Motion |= GhostMotion.Sideways;
            }
            if ((flags & CollisionFlags.Below) == 0) Motion |= jumped ? GhostMotion.Jumping : GhostMotion.Falling;

            // Hitting a ceiling ends the ascent at once.
            if ((flags & CollisionFlags.Above) != 0 && fallSpeed > 0f) fallSpeed = 0f;

            // Back to the last ground after dropping into a fatal fall trigger,
            // or after a long drop with no floor anywhere below.
            float drop = lastGrounded.y - actor.position.y;
            // Checked 0.2 above the transform position, and only once more than 2 units below the
            // last ground.
            bool inHazard = drop > 2f && IsInsideFallHazard(actor.position + Vector3.up * 0.2f);
            // The drop must exceed 32 with no ground contact, and a 96-unit ray from 0.25 above
            // must find no geometry.
            bool lostFloor = drop > MaxFall && (flags & CollisionFlags.Below) == 0 &&
                !Physics.Raycast(actor.position + Vector3.up * 0.25f, Vector3.down,
                    MaxFall + 64f, geometry, QueryTriggerInteraction.Ignore);
            if (inHazard || lostFloor)
            {
                PassEntrance(lastGrounded, player.isInsideFactory);
                return;
            }

            // lastGrounded advances only on steps that touched ground below.
            if ((flags & CollisionFlags.Below) != 0) lastGrounded = actor.position;
            platform.Track(actor.position);
        }

        // A short sphere cast just below the capsule. Upward-facing normals only.
        private bool HasFloor()
        {
            Bounds bounds = controller.bounds;
            // Example: horizontal extents of 0.4 give a 0.3 radius. The cast starts 0.07 above the
            // lowest sphere and travels 0.19, reaching 0.12 below the capsule; a normal y of at
            // least 0.55 accepts slopes up to about 56.6°.
            float radius = Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.75f;
            Vector3 origin = new Vector3(bounds.center.x, bounds.min.y + radius + 0.07f, bounds.center.z);
            return radius > 0.01f &&
                Physics.SphereCast(origin, radius, Vector3.down, out RaycastHit hit, 0.19f,
                    geometry, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.55f;
        }

        private void SetCrouch(bool crouch)
        {
            // Example: standing height 2.5 and radius 0.4 give max(0.8, 1.625) = 1.625, and the
            // centre drops by 0.4375 so the bottom stays put.
            float height = crouch ? Mathf.Max(2f * controller.radius, standingHeight * 0.65f) : standingHeight;
            if (Mathf.Approximately(height, controller.height)) return;
            Vector3 center = standingCenter - Vector3.up * ((standingHeight - height) * 0.5f);
            if (!crouch)
            {
                // Feet stay planted, so standing up just needs the taller span
                // to come up clear.
                Vector3 bottom = actor.TransformPoint(standingCenter - Vector3.up * standingHeight * 0.5f);
                Vector3 scale = actor.lossyScale;
                // The radius is shrunk by 0.025 so walls that already touch the capsule do not
                // count as blocking.
                float radius = controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) - 0.025f;
                float standingTop = height * Mathf.Abs(scale.y) - radius;
                float currentTop = controller.height * Mathf.Abs(scale.y) - radius;
                // Only the band between the current top sphere and the standing top sphere is
                // tested. If it is blocked, the ghost stays crouched.
                if (Physics.CheckCapsule(bottom + Vector3.up * currentTop, bottom + Vector3.up * standingTop,
                        radius, geometry, QueryTriggerInteraction.Ignore)) return;
            }
            // The height and centre are changed between a doorway Reset and Prepare.
            doors.Reset();
            controller.height = height;
            controller.center = center;
            doors.Prepare(geometry, Vector3.zero);
        }

        public void Restore(bool stillDead)
        {
            // When the player is no longer dead, the indoor flag, parent and local position are
            // left as they are.
            if (stillDead) player.isInsideFactory = originalInsideFactory;
            if (controller)
            {
                doors.Reset();
                controller.enabled = false;
                controller.height = standingHeight;
                controller.center = standingCenter;
                if (stillDead)
                {
                    if (actor.parent != originalParent) actor.SetParent(originalParent, true);
                    actor.localPosition = originalPosition;
                }

                actor.gameObject.layer = originalLayer;
                actor.gameObject.tag = originalTag;
                controller.includeLayers = originalIncludeLayers;
                controller.excludeLayers = originalExcludeLayers;
                controller.detectCollisions = originalDetectCollisions;
                controller.enabled = originalEnabled;
            }
            // Destroyed colliders and renderers are skipped.
            foreach (Collider disabled in disabledColliders) if (disabled) disabled.enabled = true;
            foreach (Renderer renderer in hiddenRenderers) if (renderer) renderer.forceRenderingOff = false;
        }

        private void Hide(Renderer renderer)
        {
            // Renderers that were already forced off are not recorded, so Restore will not reveal
            // them.
            if (!renderer || renderer.forceRenderingOff) return;
            hiddenRenderers.Add(renderer);
            renderer.forceRenderingOff = true;
        }

        // Standing position on the ground below `near` that the capsule fits on:
        // walkable slope, capsule lifted 0.08 above the surface and free of
        // geometry. The caller's collider is never touched.
        internal static bool TryStandingPosition(CharacterController controller, Vector3 near, int geometry,
            out Vector3 standing, float searchAbove = 1.5f, float searchDistance = 8f)
        {
            standing = default;
            // Walkable slopes only.
            if (!Physics.Raycast(near + Vector3.up * searchAbove, Vector3.down, out RaycastHit ground, searchDistance,
                    geometry, QueryTriggerInteraction.Ignore) ||
                Vector3.Angle(ground.normal, Vector3.up) > controller.slopeLimit) return false;

            Transform transform = controller.transform;
            Vector3 scale = transform.lossyScale;
            Vector3 worldCenter = transform.TransformVector(controller.center);
            float radius = controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // halfHeight is at least the radius, so the capsule never degenerates.
            float halfHeight = Mathf.Max(radius, controller.height * Mathf.Abs(scale.y) * 0.5f);
            // Example: radius 0.4, height 2.5 and unit scale give a half height of 1.25 and a span
            // of 0.85, with the capsule centre 1.33 above the ground point.
            Vector3 capsuleCenter = ground.point + Vector3.up * (halfHeight + 0.08f);
            Vector3 halfSpan = Vector3.up * (halfHeight - radius);
            if (Physics.CheckCapsule(capsuleCenter - halfSpan, capsuleCenter + halfSpan, radius,
                    geometry, QueryTriggerInteraction.Ignore)) return false;

            // Subtracting the world-space centre offset places the transform so that the capsule
            // centre lands on capsuleCenter.
            standing = capsuleCenter - worldCenter;
            return true;
        }
    }
}
