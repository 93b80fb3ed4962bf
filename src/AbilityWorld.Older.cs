/*
 * Helper routines that let the ghost aim at, identify and act on world objects. Aim and AimWall
 * cast rays against the mask from GhostMotor.CollisionMask plus interactable layers, and filter
 * hits down to the kinds of target the ghost may use. FindDoor, FindLadder and IsHazard map a hit
 * collider to the game component behind it; Aim, AimWall and ToggleDoor rely on them. ToggleDoor
 * flips a door through its AnimatedObjectTrigger and reaches private game members through Harmony
 * accessors. SetItemPosition moves an item and marks its fall as already finished.
 */
using System;
using HarmonyLib;

using UnityEngine;

using GameNetcodeStuff;
using Unity.Netcode;
namespace ZendeRen {
    internal static class AbilityWorld {
        /// <summary>
        /// Added to the collision mask in Aim so that trigger volumes on these layers can be hit at
        /// all.
        /// </summary>
        private static readonly int InteractableLayers = LayerMask.GetMask("InteractableObject", "Props", "PhysicsObject", "Railing", "MapHazards");
        /// <summary>
        /// Private game members are reached through Harmony accessors built once: two field refs
        /// read and write DoorLock state, and a delegate calls the animator's UpdateAnimClientRpc.
        /// </summary>
        private static readonly AccessTools.FieldRef<DoorLock, UnityEngine.AI.NavMeshObstacle> NavMesh = AccessTools.FieldRefAccess<DoorLock, UnityEngine.AI.NavMeshObstacle>("navMeshObstacle");
        private static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpened = AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");
        private static readonly Action<AnimatedObjectTrigger, bool, bool, int> AnimateDoor = AccessTools.MethodDelegate<Action<AnimatedObjectTrigger, bool, bool, int>>(AccessTools.Method(typeof(AnimatedObjectTrigger), "UpdateAnimClientRpc", new[] { typeof(bool), typeof(bool), typeof(int) }));
        public static bool Aim(StartOfRound round, Vector3 origin, Vector3 direction, float range, out RaycastHit hit, bool includeTraversal = false) {
            var mask = GhostMotor.CollisionMask(round) | InteractableLayers;
            // RaycastAll returns hits in no guaranteed order and includes triggers, so the loop
            // below keeps the nearest accepted hit by distance.
            var hits = Physics.RaycastAll(origin, direction, range, mask, QueryTriggerInteraction.Collide);
            hit = default;
            float nearest = float.PositiveInfinity;
            foreach (var candidate in hits) {
                var collider = candidate.collider;
                if (!collider || candidate.distance >= nearest) continue;
                // Solid colliders always qualify. Trigger colliders are skipped unless they belong
                // to a hazard, door or grabbable item, or, with includeTraversal, an entrance,
                // ladder, elevator button or ship button.
                if (collider.isTrigger && !IsHazard(collider) && !FindDoor(collider) &&
                    !collider.GetComponentInParent<GrabbableObject>() && (!includeTraversal ||
                    !collider.GetComponentInParent<EntranceTeleport>() && !FindLadder(collider) &&
                    !GhostElevator.IsButton(collider) && !GhostShipControls.IsButton(round, collider))) continue;
                hit = candidate; nearest = candidate.distance;
            }
            // The out hit stays default, with a null collider, when nothing was accepted, so this
            // returns false.
            return hit.collider;
        }
        /// <summary>
        /// If the collider's parents have an InteractTrigger, that trigger alone decides: a
        /// non-ladder gives null without checking siblings. Otherwise the collider's siblings are
        /// searched for a ladder trigger.
        /// </summary>
        public static InteractTrigger FindLadder(Collider target) {
            if (!target) return null;
            var direct = target.GetComponentInParent<InteractTrigger>();
            if (direct) return direct.isLadder ? direct : null;
            var parent = target.transform.parent;
            if (parent) foreach (Transform child in parent) if (child.TryGetComponent(out InteractTrigger trigger) && trigger.isLadder) return trigger;
            return null;
        }
        /// <summary>
        /// The target must be non-null. A DoorLock in the parents wins. Otherwise a parent
        /// InteractTrigger counts only if a DoorLock listed as a persistent onInteract target names
        /// that trigger as doorTrigger or doorTriggerB.
        /// </summary>
        public static DoorLock FindDoor(Collider target) {
            var door = target.GetComponentInParent<DoorLock>();
            if (door) return door;
            var trigger = target.GetComponentInParent<InteractTrigger>();
            if (!trigger || trigger.onInteract == null) return null;
            for (int i = 0; i < trigger.onInteract.GetPersistentEventCount(); i++)
                if (trigger.onInteract.GetPersistentTarget(i) is DoorLock candidate && (candidate.doorTrigger == trigger || candidate.doorTriggerB == trigger)) return candidate;
            return null;
        }
        /// <summary>
        /// Returns false and changes nothing for null targets, hazards, missing, unspawned or
        /// locked doors, or an animator that is not bool-driven or lacks its animator or event.
        /// </summary>
        public static bool ToggleDoor(Collider target) {
            if (!target || IsHazard(target)) return false;
            var door = FindDoor(target);
            if (!door || !door.IsSpawned || IsDoorLocked(door)) return false;
            var animator = door.GetComponent<AnimatedObjectTrigger>();
            if (!animator || !animator.IsSpawned || !animator.isBool || !animator.triggerAnimator || animator.onTriggerBool == null) return false;
            // The animator's boolValue is treated as the door's open state, which IsDoorOpen also
            // reads, so the new state is simply its inverse.
            bool opened = !animator.boolValue;
            animator.boolValue = opened;
            animator.triggerAnimator.SetBool(animator.animationString, opened);
            // Doors with a nav mesh obstacle and a doorTrigger go through SetDoorAsOpen. Others
            // only get the private isDoorOpened field written.
            if (NavMesh(door) && door.doorTrigger) door.SetDoorAsOpen(opened);
            else DoorOpened(door) = opened;
            AnimateDoor(animator, opened, false, -1);
            return true;
        }
        /// <summary>
        /// A door counts as locked if it, or its twin door, is locked or having its lock picked.
        /// </summary>
        public static bool IsDoorLocked(DoorLock door) => door && (door.isLocked || door.isPickingLock || door.twinDoor && (door.twinDoor.isLocked || door.twinDoor.isPickingLock));
        public static bool IsDoorOpen(DoorLock door) => door && door.TryGetComponent<AnimatedObjectTrigger>(out var animator) && animator.boolValue;
        public static bool AimWall(StartOfRound round, Vector3 eye, Vector3 direction, float range, out RaycastHit hit) {
            // Only solid geometry counts here, because triggers are ignored.
            if (!Physics.Raycast(eye, direction, out hit, range, GhostMotor.CollisionMask(round), QueryTriggerInteraction.Ignore)) return false;
            var collider = hit.collider;
            // Accepted only when |normal.y| <= 0.35, meaning a near-vertical surface: a wall with
            // normal y 0 passes, a floor with y 1 fails. The collider also needs no body or a
            // kinematic one, and must not be a hazard, door, entrance or item.
            return Mathf.Abs(hit.normal.y) <= .35f && (!collider.attachedRigidbody || collider.attachedRigidbody.isKinematic) && !IsHazard(collider) && !FindDoor(collider) && !collider.GetComponentInParent<EntranceTeleport>() && !collider.GetComponentInParent<GrabbableObject>();
        }
        private static bool IsHazard(Collider collider) => collider.GetComponentInParent<Landmine>() || collider.GetComponentInParent<Turret>();
        /// <summary>
        /// The fall fields are set to the new local position and flagged as landed, so the item's
        /// own fall logic does not pull it elsewhere. With sync set, SyncTransforms makes physics
        /// queries see the move at once.
        /// </summary>
        internal static void SetItemPosition(GrabbableObject item, Vector3 destination, bool sync = true) {
            item.transform.position = destination;
            item.startFallingPosition = item.transform.localPosition;
            item.targetFloorPosition = item.transform.localPosition;
            item.fallTime = 1;
            item.hasHitGround = true;
            item.reachedFloorTarget = true;
            if (sync) Physics.SyncTransforms();
        }
    }
}
