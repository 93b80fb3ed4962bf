/*
 * Turns a dead player's own CharacterController into a hidden ghost body that walks, climbs and
 * falls against level geometry. Create picks a start point through TryResolveSpawn: the death
 * point, rings around it, or the main entrance after a pit fall. The constructor records the
 * controller's original parent, position, layer, tag, masks and flags. Enter hides the body and
 * moves the capsule to the entry point, FollowElevator then Move run each frame, and Restore puts
 * back the saved settings. The methods share lastGrounded, fallSpeed and the elevator anchor,
 * which each teleport or move re-tracks.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZendeRen
{
    /// <summary>
    /// The body of a dead ghost: the player's own CharacterController, hidden and moved
    /// on the ignore-raycast layer against level geometry only.
    /// </summary>
    internal sealed class GhostMotor
    {
        /// <summary>
        /// In Move, a ghost that drops more than 32 units below lastGrounded without landing is put
        /// back on lastGrounded.
        /// </summary>
        private const float MaxFall = 32f;
        /// <summary>
        /// Passed to Balance.Clamp in Move together with the 1 to 15 range for
        /// player.movementSpeed.
        /// </summary>
        private const float DefaultWalkSpeed = 4.6f;
        /// <summary>
        /// Scales only horizontal force: at a speed of 4.6, sprinting moves 8.28 units per second.
        /// </summary>
        private const float SprintMultiplier = 1.8f;
        /// <summary>
        /// Move turns this into a launch speed of sqrt(-2 * gravity.y * 1.25), which is about 4.95
        /// with gravity at -9.81.
        /// </summary>
        private const float JumpHeight = 1.25f;
        /// <summary>
        /// Added to CollisionMask so railings and miscellaneous level geometry also block the
        /// ghost.
        /// </summary>
        private static readonly int MetalGeometry =
            LayerMask.GetMask("Railing", "MiscLevelGeometry");
        /// <summary>
        /// TrySpawnPosition tries eight directions at each radius, so at most 24 ring candidates
        /// after the death point itself.
        /// </summary>
        private static readonly float[] DeathSearchRadii = { 0.45f, 0.9f, 1.35f };
        /// <summary>
        /// Reflection accessor for the player's positionOfDeath field, which DeathPosition reads.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, Vector3>
            PositionOfDeath = AccessTools.FieldRefAccess<PlayerControllerB, Vector3>(
                "positionOfDeath");

        private readonly PlayerControllerB player;
        private readonly CharacterController controller;
        private readonly GhostLadder ladder;
        private readonly Transform actor;
        private readonly Transform originalParent;
        private readonly Vector3 originalPosition;
        private readonly Vector3 entryPosition;
        private readonly int originalLayer;
        private readonly string originalTag;
        private readonly int geometry;
        private readonly bool originalEnabled;
        private readonly bool originalDetectCollisions;
        private readonly bool originalInsideFactory;
        private readonly bool spawnInsideFactory;
        /// <summary>
        /// Holds only colliders that Enter switched off, so Restore re-enables exactly those.
        /// </summary>
        private readonly List<Collider> disabledColliders = new List<Collider>();
        /// <summary>
        /// Holds only renderers that Hide switched off, so Restore leaves alone renderers that were
        /// already off.
        /// </summary>
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        private readonly LayerMask originalIncludeLayers;
        private readonly LayerMask originalExcludeLayers;
        /// <summary>
        /// Recovery point for long falls: set on entry and teleports, refreshed whenever Move
        /// touches ground, and shifted along with an elevator cabin.
        /// </summary>
        private Vector3 lastGrounded;
        /// <summary>
        /// Vertical speed in units per second. It is positive while rising and never drops below
        /// -30.
        /// </summary>
        private float fallSpeed;
        /// <summary>
        /// Re-tracked after every position change so FollowElevator can read the cabin's
        /// displacement since then.
        /// </summary>
        private GhostElevator.CabinAnchor platform;

        /// <summary>
        /// Private, so instances come from Create. It snapshots the controller before Enter changes
        /// anything.
        /// </summary>
        private GhostMotor(PlayerControllerB player, CharacterController controller,
            int geometry, Vector3 entryPosition, bool insideFactory)
        {
            this.player = player;
            this.controller = controller;
            ladder = new GhostLadder(controller);
            this.geometry = geometry;
            this.entryPosition = entryPosition;
            // Applied to player.isInsideFactory by Enter.
            spawnInsideFactory = insideFactory;
            actor = controller.transform;
            originalParent = actor.parent;
            originalPosition = actor.localPosition;
            originalLayer = actor.gameObject.layer;
            originalTag = actor.gameObject.tag;
            originalEnabled = controller.enabled;
            originalDetectCollisions = controller.detectCollisions;
            originalInsideFactory = player.isInsideFactory;
            originalIncludeLayers = controller.includeLayers;
            originalExcludeLayers = controller.excludeLayers;
        }

        public Vector3 EntryPosition { get { return entryPosition; } }

        public static Vector3 DeathPosition(PlayerControllerB player)
        {
            return PositionOfDeath(player);
        }

        public static int CollisionMask(StartOfRound round)
        {
            // Room, default, walkable and railing/misc geometry, never players.
            return (round.collidersAndRoomMaskAndDefault |
                    round.walkableSurfacesMask | MetalGeometry) & ~round.playersMask;
        }

        /// <summary>
        /// Returns null when no start point is found. Because of diedInside &amp;&amp; !fromPit, a
        /// ghost sent to the main entrance always starts with isInsideFactory false.
        /// </summary>
        public static GhostMotor Create(PlayerControllerB player, StartOfRound round,
            CauseOfDeath cause, bool diedInside)
        {
            Vector3 spawn;
            bool fromPit;
            if (!TryResolveSpawn(player, round, DeathPosition(player), cause,
                    out spawn, out fromPit))
                return null;
            return new GhostMotor(player, player.thisController,
                CollisionMask(round), spawn, diedInside && !fromPit);
        }

        /// <summary>
        /// Selects the ghost's starting position.
        /// </summary>
        /// <remarks>
        /// Only a fall into a pit falls back to the main entrance. Any other death keeps a
        /// standing spot at or beside the death point.
        /// </remarks>
        public static bool TryResolveSpawn(PlayerControllerB player, StartOfRound round,
            Vector3 death, CauseOfDeath cause, out Vector3 standing, out bool fromPit)
        {
            // Order: a missing controller fails, any death other than Gravity uses only the death
            // area, and a gravity death tries the death area unless it is a pit, then the main
            // entrance.
            fromPit = false;
            if (!player.thisController)
            {
                standing = default(Vector3);
                return false;
            }
            // A failure here returns false and never falls back to the entrance.
            if (cause != CauseOfDeath.Gravity)
                return TrySpawnPosition(player, round, death, out standing);
            if (!IsPit(death) && TrySpawnPosition(player, round, death, out standing))
                return true;
            // Also reached when a non-pit gravity death finds no standing spot nearby.
            fromPit = true;
            return GhostEntrance.TryMainEntrance(player, round, out standing);
        }

        /// <summary>
        /// Tells whether a death position lies in a pit.
        /// </summary>
        internal static bool IsPit(Vector3 death)
        {
            // Far below any level floor.
            if (death.y < -600f)
                return true;
            // Inside a lethal fall trigger.
            foreach (Collider target in Physics.OverlapSphere(
                         death + Vector3.up * 0.4f, 0.85f, ~0, QueryTriggerInteraction.Collide))
            {
                // GetComponentInParent also finds a trigger whose component sits on a parent of
                // the overlapped collider.
                KillLocalPlayer trigger =
                    target.GetComponentInParent<KillLocalPlayer>();
                // Only gravity triggers that kill, not those set to just damage, mark a pit.
                if (trigger != null &&
                    trigger.causeOfDeath == CauseOfDeath.Gravity &&
                    !trigger.justDamage)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds a safe standing capsule beside the death point.
        /// </summary>
        public static bool TrySpawnPosition(PlayerControllerB player, StartOfRound round,
            Vector3 death, out Vector3 standing)
        {
            standing = default(Vector3);
            CharacterController controller = player.thisController;
            int geometry = CollisionMask(round);
            // With a zero mask every ray and capsule check would miss, so there is nothing to
            // search.
            if (!controller || !controller.gameObject.activeInHierarchy ||
                geometry == 0)
                return false;
            // Casts from 0.32 above the point down 4.32 units, so ground up to 4 units below the
            // death point counts.
            if (TryStandingPosition(controller, death, geometry, out standing, 0.32f, 4.32f))
                return true;

            // Search in rings around the death point, skipping spots behind a wall.
            Vector3 eye = Vector3.up * 0.85f;
            foreach (float radius in DeathSearchRadii)
                for (int i = 0; i < 8; i++)
                {
                    // Steps of 45 degrees: at i = 2 the rotation turns forward (0,0,1) into
                    // (1,0,0), so the candidate is death + (radius, 0, 0).
                    Vector3 candidate = death + Quaternion.Euler(0f, i * 45f, 0f) *
                        Vector3.forward * radius;
                    // Both ends are lifted 0.85 so that low floor bumps do not block the sight
                    // line.
                    if (Physics.Linecast(death + eye, candidate + eye,
                            geometry, QueryTriggerInteraction.Ignore))
                        continue;
                    if (TryStandingPosition(controller, candidate, geometry,
                            out standing, 0.32f, 4.32f))
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Must run once after Create and before FollowElevator or Move, since it enables the
        /// controller that those methods check.
        /// </summary>
        public void Enter()
        {
            // Disable every other collider of the player and hide its renderers.
            foreach (Collider collider in player.GetComponentsInChildren<Collider>())
                if (collider != controller && collider.enabled)
                {
                    // Recorded before disabling so Restore only touches colliders that were
                    // enabled.
                    disabledColliders.Add(collider);
                    collider.enabled = false;
                }
            Hide(player.thisPlayerModel);
            Hide(player.thisPlayerModelLOD1);
            Hide(player.thisPlayerModelLOD2);
            Hide(player.thisPlayerModelArms);
            Hide(player.mapRadarDirectionIndicator);
            GameObject shell = GhostAvatar.ReplacementFor(player);
            // The replacement avatar's renderers are hidden too, through the same Hide
            // bookkeeping.
            if (shell)
                foreach (Renderer renderer in shell.GetComponentsInChildren<Renderer>())
                    Hide(renderer);
            if (player.movementAudio)
                player.movementAudio.Stop();

            // Put the capsule on the ignore-raycast layer, colliding only with level
            // geometry, and place it at the entry point.
            controller.enabled = false;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            actor.gameObject.layer = 2;
            actor.gameObject.tag = "Untagged";
            controller.includeLayers = geometry;
            // Excluding every layer outside geometry keeps the capsule from colliding with
            // anything but level surfaces.
            controller.excludeLayers = ~geometry;
            controller.detectCollisions = true;
            // lastGrounded starts at the entry point, so fall recovery has a target before the
            // first landing.
            actor.position = lastGrounded = entryPosition;
            player.isInsideFactory = spawnInsideFactory;
            controller.enabled = true;
            // Pushes the teleport to the physics scene so the next query or Move starts from the
            // new position.
            Physics.SyncTransforms();
            // Tracking from the entry position gives FollowElevator a fresh reference point.
            platform.Track(actor.position);
        }

        /// <summary>
        /// Moves the capsule by the elevator platform's displacement since the last
        /// frame, before this frame's input is applied.
        /// </summary>
        public void FollowElevator()
        {
            // Also does nothing after Restore has disabled the controller.
            if (!controller || !controller.enabled)
                return;
            Vector3 delta = platform.Displacement;
            if (delta != Vector3.zero)
            {
                // Teleport with the controller disabled so the shift is not swept.
                controller.enabled = false;
                actor.position += delta;
                // Only a recovery point that lay on the cabin moves with it, so a fall from a
                // moving cabin returns onto the cabin.
                if (platform.WasAboard(lastGrounded))
                    lastGrounded += delta;
                controller.enabled = true;
                Physics.SyncTransforms();
            }
            platform.Track(actor.position);
        }

        /// <summary>
        /// Delegates to the GhostLadder built around the same controller.
        /// </summary>
        public bool ToggleLadder(InteractTrigger target)
        {
            return ladder.Toggle(target);
        }

        /// <summary>
        /// Teleports the ghost through an entrance, leaving any ladder.
        /// </summary>
        public void PassEntrance(Vector3 destination, bool insideFactory)
        {
            // Leaves the ladder first, because ladder.Move would otherwise take over the next Move
            // call.
            ladder.Detach();
            controller.enabled = false;
            actor.position = lastGrounded = destination;
            player.isInsideFactory = insideFactory;
            controller.enabled = true;
            Physics.SyncTransforms();
            platform.Track(actor.position);
            // Clears vertical speed so a fall in progress does not carry through the teleport.
            fallSpeed = 0f;
        }

        /// <summary>
        /// Moves the capsule by walking input, sprint, jump and gravity, or along a ladder
        /// while one is held.
        /// </summary>
        public void Move(Vector2 input, Quaternion heading, bool sprint, bool jump,
            float deltaTime)
        {
            // One step per frame, bounded for long frames.
            float dt = Mathf.Min(deltaTime, 0.05f);
            // A frame of 0.2 s is stepped as 0.05 s, so the ghost moves slower instead of
            // tunnelling through geometry.
            if (dt <= 0f || !controller || !controller.enabled)
                return;

            // A jump leaves any ladder.
            if (jump)
                ladder.Detach();
            // While the ladder handles movement, walking and gravity are skipped and the fall
            // speed is cleared for when the climb ends.
            if (ladder.Move(input.y, dt))
            {
                platform.Track(actor.position);
                fallSpeed = 0f;
                return;
            }

            // Keeps the player's own speed within 1 to 15, with 4.6 as the default.
            float speed = Balance.Clamp(player.movementSpeed, 1f, 15f, DefaultWalkSpeed);
            // ClampMagnitude keeps diagonal input from being faster: (1,1) has length 1.414 and
            // becomes (0.707,0.707).
            Vector3 force = heading * Vector3.ClampMagnitude(
                new Vector3(input.x, 0f, input.y), 1f);
            force *= speed * (sprint ? SprintMultiplier : 1f);
            // While grounded and not rising, -2 keeps the capsule pressed onto the floor so
            // isGrounded stays true. In the air, gravity adds speed each step up to a cap of -30.
            if (controller.isGrounded && fallSpeed <= 0f)
                fallSpeed = jump
                    ? Mathf.Sqrt(-2f * Physics.gravity.y * JumpHeight)
                    : -2f;
            else
                fallSpeed = Mathf.Max(-30f,
                    fallSpeed + Physics.gravity.y * dt);
            CollisionFlags collision = controller.Move(
                (force + Vector3.up * fallSpeed) * dt);
            // Hitting a ceiling while rising ends the jump at once.
            if ((collision & CollisionFlags.Above) != 0 && fallSpeed > 0f)
                fallSpeed = 0f;

            // Example: with lastGrounded.y at 10, a ghost that falls below y = -22 without landing
            // is moved back.
            if ((collision & CollisionFlags.Below) != 0) lastGrounded = actor.position;
            else if (actor.position.y < lastGrounded.y - MaxFall)
            {
                // Return a ghost that fell too far to its last grounded spot.
                controller.enabled = false;
                actor.position = lastGrounded;
                controller.enabled = true;
                fallSpeed = 0f;
            }
            // Re-tracked after movement so the next FollowElevator sees only cabin motion.
            platform.Track(actor.position);
        }

        /// <summary>
        /// Undoes Enter. With stillDead false, the body keeps its current position and
        /// inside-factory flag.
        /// </summary>
        public void Restore(bool stillDead)
        {
            if (stillDead)
            {
                player.isInsideFactory = originalInsideFactory;
            }
            if (controller)
            {
                controller.enabled = false;
                // A still-dead body goes back to its original local position.
                if (stillDead && actor.parent == originalParent)
                    actor.localPosition = originalPosition;
                actor.gameObject.layer = originalLayer;
                actor.gameObject.tag = originalTag;
                controller.includeLayers = originalIncludeLayers;
                controller.excludeLayers = originalExcludeLayers;
                controller.detectCollisions = originalDetectCollisions;
                // Enabled state is restored last, after all settings are back in place.
                controller.enabled = originalEnabled;
            }
            // Colliders or renderers destroyed in the meantime are skipped.
            foreach (Collider collider in disabledColliders)
                if (collider)
                    collider.enabled = true;
            foreach (Renderer renderer in hiddenRenderers)
                if (renderer) renderer.forceRenderingOff = false;
        }

        private void Hide(Renderer renderer)
        {
            // A renderer that is already forced off is not recorded, so Restore will not turn it
            // back on.
            if (!renderer || renderer.forceRenderingOff)
                return;
            hiddenRenderers.Add(renderer);
            renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Places the CharacterController on the first walkable surface beneath a point,
        /// subtracting the body's own transformed center and local-scale radius.
        /// </summary>
        internal static bool TryStandingPosition(
            CharacterController controller, Vector3 near, int geometry, out Vector3 standing,
            float searchAbove = 1.5f, float searchDistance = 8f)
        {
            // Example with scale 1, radius 0.4, height 2.5 and center (0,1.25,0): halfHeight is
            // 1.25, contact is 1.33 above the hit, and the capsule spans from 0.08 above the
            // ground, so standing is 0.08 above the hit.
            standing = default(Vector3);
            RaycastHit hit;
            if (!Physics.Raycast(near + Vector3.up * searchAbove, Vector3.down, out hit,
                    searchDistance, geometry, QueryTriggerInteraction.Ignore) ||
                // Only ground within the controller's slope limit counts.
                Vector3.Angle(hit.normal, Vector3.up) > controller.slopeLimit)
                return false;
            Transform owner = controller.transform;
            Vector3 scale = owner.lossyScale;
            Vector3 transformedCenter = owner.TransformVector(controller.center);
            // Uses the larger horizontal scale so a non-uniform body is checked with its widest
            // radius.
            float radius = controller.radius *
                Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // halfHeight is at least radius, so capsuleOffset is never negative.
            float halfHeight = Mathf.Max(
                radius, controller.height * Mathf.Abs(scale.y) * 0.5f);
            Vector3 contact = hit.point + Vector3.up * (halfHeight + 0.08f);
            Vector3 capsuleOffset = Vector3.up * (halfHeight - radius);
            // Reject a spot where the standing capsule would overlap geometry.
            if (Physics.CheckCapsule(contact - capsuleOffset, contact + capsuleOffset,
                    radius, geometry, QueryTriggerInteraction.Ignore))
                return false;
            // Subtracting the transformed center places the controller's capsule, not its pivot,
            // at contact.
            standing = contact - transformedCenter;
            return true;
        }
    }
}
