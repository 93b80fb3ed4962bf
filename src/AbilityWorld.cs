/*
 * Works out what a ghost's view ray points at and acts on it in the world. Aim casts through both
 * the ghost collision mask and several interactable layers, and keeps the nearest hit that belongs
 * to a recognised device. FindDoor, FindLadder and FindBreakerControl then resolve that collider
 * to the component behind it. ToggleDoor and ToggleBreaker change the state and send the new bool
 * through the private animation ClientRpc, which is reached by reflection. AimWall picks
 * near-vertical surfaces, and SetItemPosition moves an item and marks it landed.
 */
using HarmonyLib;
using UnityEngine;

namespace ZendeRen;

internal static class AbilityWorld
{
    /// <summary>
    /// Only Aim adds these layers to GhostMotor's collision mask, so triggers on props, physics
    /// objects, railings and hazards can be aimed at there; AimWall never uses them.
    /// </summary>
    private static readonly int InteractableLayers = LayerMask.GetMask(
        "InteractableObject", "Props", "PhysicsObject", "Railing", "MapHazards");
    /// <summary>
    /// Harmony field references give read and write access to DoorLock's private obstacle and open
    /// flag, for use by ToggleDoor.
    /// </summary>
    private static readonly AccessTools.FieldRef<DoorLock, UnityEngine.AI.NavMeshObstacle> NavMesh =
        AccessTools.FieldRefAccess<DoorLock, UnityEngine.AI.NavMeshObstacle>("navMeshObstacle");
    private static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpened =
        AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");
    /// <summary>
    /// An open-instance delegate to the private UpdateAnimClientRpc: the first argument is the
    /// trigger itself and the second is the new bool value.
    /// </summary>
    private static readonly System.Action<AnimatedObjectTrigger, bool, bool, int> SyncAnimation =
        AccessTools.MethodDelegate<System.Action<AnimatedObjectTrigger, bool, bool, int>>(
            AccessTools.Method(typeof(AnimatedObjectTrigger), "UpdateAnimClientRpc",
                new[] { typeof(bool), typeof(bool), typeof(int) }));

    /// <summary>
    /// RaycastAll returns hits in no set order, so the loop keeps the nearest accepted hit by
    /// distance. Triggers are queried, but a trigger counts only if it belongs to a known device;
    /// any solid collider counts. With includeTraversal, entrances, ladders, elevator and ship
    /// buttons, breaker controls and storage controls also qualify. The method returns whether any
    /// hit was accepted, and hit stays default when none was.
    /// </summary>
    public static bool Aim(StartOfRound round, Vector3 origin, Vector3 direction, float range, out RaycastHit hit, bool includeTraversal = false)
    {
        int mask = GhostMotor.CollisionMask(round) | InteractableLayers;
        RaycastHit[] hits = Physics.RaycastAll(origin, direction, range, mask, QueryTriggerInteraction.Collide);
        hit = default;
        // Holds the nearest storage control on the ray, tracked even when a closer device already
        // leads.
        RaycastHit eventDevice = default;
        float best = float.PositiveInfinity;
        foreach (RaycastHit candidate in hits)
        {
            Collider collider = candidate.collider;
            bool eventControl = includeTraversal && GhostStorage.FindControl(collider);
            if (eventControl && (!eventDevice.collider || candidate.distance < eventDevice.distance))
                eventDevice = candidate;
            if (!collider || candidate.distance >= best)
                continue;
            bool device = (!collider.isTrigger || eventControl || IsHazard(collider)
                || FindDoor(collider) || collider.GetComponentInParent<GrabbableObject>()
                || GhostValves.Find(collider) || GhostTurrets.Find(collider)
                || includeTraversal && (collider.GetComponentInParent<EntranceTeleport>()
                || FindLadder(collider) || GhostElevator.IsButton(collider)
                || GhostShipControls.IsButton(round, collider) || FindBreakerControl(collider)));
            if (!device)
                continue;
            hit = candidate;
            best = candidate.distance;
        }
        // If the winner is another collider of the same storage cabinet, the control takes over.
        // For example, a cabinet body at 1.2 m and its control trigger at 1.4 m resolve to the
        // control.
        if (eventDevice.collider && hit.collider != eventDevice.collider &&
            GhostStorage.Cabinet(hit.collider) == GhostStorage.Cabinet(eventDevice.collider))
            hit = eventDevice;
        return hit.collider;
    }
    /// <summary>
    /// The nearest InteractTrigger above the collider decides alone: a trigger that is not a ladder
    /// returns null without checking siblings. Only when there is no trigger are the collider's
    /// siblings under the same parent searched, and the first ladder found wins.
    /// </summary>
    public static InteractTrigger FindLadder(Collider target)
    {
        if (!target) return null;
        InteractTrigger trigger = target.GetComponentInParent<InteractTrigger>();
        if (trigger) return trigger.isLadder ? trigger : null;
        Transform parent = target.transform.parent;
        if (parent)
            foreach (Transform child in parent)
                if (child.TryGetComponent(out trigger) && trigger.isLadder)
                    return trigger;
        return null;
    }
    /// <summary>
    /// A collider under a DoorLock maps to that DoorLock directly. Otherwise its InteractTrigger
    /// maps to a door only through persistent onInteract listeners, and only when that DoorLock
    /// names this trigger as doorTrigger or doorTriggerB.
    /// </summary>
    public static DoorLock FindDoor(Collider target)
    {
        DoorLock door = target.GetComponentInParent<DoorLock>();
        if (door) return door;
        InteractTrigger trigger = target.GetComponentInParent<InteractTrigger>();
        if (!trigger || trigger.onInteract == null) return null;
        for (int i = 0; i < trigger.onInteract.GetPersistentEventCount(); i++)
        {
            if (trigger.onInteract.GetPersistentTarget(i) is not DoorLock linked) continue;
            if (linked.doorTrigger == trigger || linked.doorTriggerB == trigger) return linked;
        }
        return null;
    }
    /// <summary>
    /// Accepts only an interactable trigger that has a spawned, bool-mode AnimatedObjectTrigger
    /// with an animator and a bool event, inside a spawned BreakerBox. An object named PowerBoxDoor
    /// qualifies directly; any other needs a persistent onTriggerBool listener that calls
    /// SwitchBreaker on that same box.
    /// </summary>
    public static AnimatedObjectTrigger FindBreakerControl(Collider target)
    {
        if (!target) return null;
        InteractTrigger trigger = target.GetComponentInParent<InteractTrigger>();
        if (!trigger || !trigger.interactable || !trigger.TryGetComponent(out AnimatedObjectTrigger animation)
            || !animation.IsSpawned || !animation.isBool || !animation.triggerAnimator
            || animation.onTriggerBool == null) return null;
        BreakerBox box = trigger.GetComponentInParent<BreakerBox>();
        if (!box || !box.IsSpawned) return null;
        if (animation.name == "PowerBoxDoor") return animation;
        var events = animation.onTriggerBool;
        for (int i = 0; i < events.GetPersistentEventCount(); i++)
            if (events.GetPersistentMethodName(i) == "SwitchBreaker" &&
                events.GetPersistentTarget(i) == box) return animation;
        return null;
    }
    /// <summary>
    /// A hit that is itself a breaker control wins. Otherwise, a hit anywhere on a spawned box
    /// falls back to the handle whose collider centre lies nearest the ray. Nothing is returned
    /// while any PowerBoxDoor handle reports boolValue false.
    /// </summary>
    public static AnimatedObjectTrigger AimBreaker(StartOfRound round, Vector3 eye, Vector3 direction, float range)
    {
        if (!Aim(round, eye, direction, range, out RaycastHit hit, true)) return null;
        AnimatedObjectTrigger animation = FindBreakerControl(hit.collider);
        if (animation) return animation;
        BreakerBox box = hit.collider.GetComponentInParent<BreakerBox>();
        if (!box || !box.IsSpawned) return null;
        InteractTrigger[] handles = box.GetComponentsInChildren<InteractTrigger>();
        foreach (InteractTrigger handle in handles)
            if (handle.name == "PowerBoxDoor" && handle.TryGetComponent(out AnimatedObjectTrigger cover)
                && !cover.boolValue) return null;
        const float pickRadius = 0.2f;
        float best = pickRadius * pickRadius;
        AnimatedObjectTrigger result = null;
        foreach (InteractTrigger handle in handles)
        {
            if (handle.name == "PowerBoxDoor" || !handle.TryGetComponent(out Collider collider) ||
                !collider.enabled) continue;
            // along is the distance of the centre along the ray, and aim is its squared distance
            // off the ray, which treats direction as unit length. A centre 1 m ahead and 0.15 m
            // aside gives aim 0.0225, under the 0.04 limit; 0.25 m aside gives 0.0625 and is
            // skipped. Centres behind the eye or past range are skipped too.
            Vector3 offset = collider.bounds.center - eye;
            float along = Vector3.Dot(offset, direction);
            float aim = (offset - direction * along).sqrMagnitude;
            if (along <= 0 || along > range || aim >= best) continue;
            AnimatedObjectTrigger candidate = FindBreakerControl(collider);
            if (!candidate) continue;
            best = aim;
            result = candidate;
        }
        return result;
    }
    public static void ToggleBreaker(AnimatedObjectTrigger animation)
    {
        // Sends the inverted bool without writing any local field first, unlike ToggleDoor.
        SyncAnimation(animation, !animation.boolValue, false, -1);
    }
    /// <summary>
    /// Returns false for hazards, for missing or unspawned doors, for locks or lock picking on the
    /// door or its twin, and for doors without a usable bool animation. No state is touched before
    /// all these checks pass.
    /// </summary>
    public static bool ToggleDoor(Collider target)
    {
        if (!target || IsHazard(target)) return false;
        DoorLock door = FindDoor(target);
        if (!door || !door.IsSpawned || IsDoorLocked(door)) return false;
        bool open = !IsDoorOpen(door);
        if (!door.TryGetComponent(out AnimatedObjectTrigger animation) || !animation.IsSpawned
            || !animation.isBool || !animation.triggerAnimator || animation.onTriggerBool == null)
            return false;
        // The new state goes to the animation flag, the animator and the door locally, and only
        // then is it broadcast.
        animation.boolValue = open;
        animation.triggerAnimator.SetBool(animation.animationString, open);
        // SetDoorAsOpen is used only when both the obstacle and doorTrigger exist; otherwise only
        // the private open flag is written.
        if (NavMesh(door) && door.doorTrigger) door.SetDoorAsOpen(open);
        else DoorOpened(door) = open;
        SyncAnimation(animation, open, false, -1);
        return true;
    }
    public static bool IsDoorLocked(DoorLock door) => door &&
        (door.isLocked || door.isPickingLock
         || (door.twinDoor && (door.twinDoor.isLocked || door.twinDoor.isPickingLock)));
    /// <summary>
    /// Open state is read from the animation bool, the same flag ToggleDoor writes, not from
    /// DoorLock's own field.
    /// </summary>
    public static bool IsDoorOpen(DoorLock door) => door && door.TryGetComponent(out AnimatedObjectTrigger anim)
        && anim.boolValue;
    /// <summary>
    /// Casts one ray on the ghost collision mask with triggers ignored. It rejects surfaces whose
    /// normal has an absolute y above 0.35 (about 20 degrees off vertical), moving rigidbodies,
    /// hazards, doors, entrances and items. When a surface is rejected, hit still holds it.
    /// </summary>
    public static bool AimWall(StartOfRound round, Vector3 eye, Vector3 direction, float range, out RaycastHit hit)
    {
        if (!Physics.Raycast(eye, direction, out hit, range,
            GhostMotor.CollisionMask(round), QueryTriggerInteraction.Ignore)) return false;
        Collider collider = hit.collider;
        if (Mathf.Abs(hit.normal.y) > .35f || collider.attachedRigidbody &&
            !collider.attachedRigidbody.isKinematic || IsHazard(collider) || FindDoor(collider)
            || collider.GetComponentInParent<EntranceTeleport>()
            || collider.GetComponentInParent<GrabbableObject>()) return false;
        return true;
    }
    private static bool IsHazard(Collider collider) => collider.GetComponentInParent<Landmine>() ||
        collider.GetComponentInParent<Turret>();

    /// <summary>
    /// The fall start and target are set to the new local position, with fallTime 1 and both landed
    /// flags true, so the fall state matches the new spot. SyncTransforms makes later physics
    /// queries see the move; pass sync false to batch several moves and sync once.
    /// </summary>
    internal static void SetItemPosition(GrabbableObject item, Vector3 destination, bool sync = true)
    {
        item.transform.position = destination;
        item.startFallingPosition = item.transform.localPosition;
        item.targetFloorPosition = item.transform.localPosition;
        item.fallTime = 1;
        item.hasHitGround = true;
        item.reachedFloorTarget = true;
        if (sync) Physics.SyncTransforms();
    }
}
