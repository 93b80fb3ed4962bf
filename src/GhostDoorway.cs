/*
 * Lets the ghost's character controller pass through door panels while walls stay solid. Before a
 * move, Prepare finds colliders within reach of the move and turns off collision with each panel
 * among them, remembering those in ignored. It turns collision back on for panels that left the
 * region or were disabled, and Reset undoes all of them. The static checks use IsPanel to decide
 * whether a straight move hits a non-panel and whether an aim touches a panel. A panel is a
 * collider with a DoorLock, a named big door under a big-door terminal object, or a named part
 * under the ship door animator.
 */
using UnityEngine;

namespace ZendeRen;

internal sealed class GhostDoorway
{
    /// <summary>
    /// Door colliders on the interactable layer; only item aiming adds this mask.
    /// </summary>
    static readonly int InteractableDoors = LayerMask.GetMask("InteractableObject");
    private readonly CharacterController controller;
    private readonly StartOfRound round;
    private readonly System.Collections.Generic.HashSet<Collider> ignored = new();
    /// <summary>
    /// A fixed buffer of 32, reused on every Prepare so the common case does not allocate.
    /// </summary>
    private readonly Collider[] nearby = new Collider[32];

    public GhostDoorway(CharacterController controller, StartOfRound round)
    {
        this.controller = controller;
        this.round = round;
    }

    // Only a panel close enough to matter may be skipped; walls stay solid.
    public void Prepare(int mask, Vector3 delta)
    {
        Bounds region = controller.bounds;
        // Bounds.Expand grows the total size, so each side moves out by the move length plus 0.15;
        // a 0.2 m move widens every side by 0.35 m.
        region.Expand(2f * (delta.magnitude + 0.15f));
        int count = Physics.OverlapBoxNonAlloc(region.center, region.extents, nearby, Quaternion.identity,
            mask, QueryTriggerInteraction.Ignore);
        // A full buffer may mean results were cut off, so the allocating overlap repeats the query
        // to catch every collider.
        if (count == nearby.Length)
            foreach (Collider found in Physics.OverlapBox(region.center, region.extents, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                Ignore(found);
        else for (int i = 0; i < count; i++) Ignore(nearby[i]);
        // Panels that are out of range, disabled or inactive get collision back and are dropped;
        // destroyed ones are only dropped.
        ignored.RemoveWhere(other =>
        {
            if (!other) return true;
            if (other.enabled && other.gameObject.activeInHierarchy && region.Intersects(other.bounds)) return false;
            Physics.IgnoreCollision(controller, other, false);
            return true;
        });
    }

    private void Ignore(Collider other)
    {
        // Non-panels are skipped, and so are pairs already ignored elsewhere, so Reset re-enables
        // only the pairs this instance disabled.
        if (!IsPanel(round, other) || Physics.GetIgnoreCollision(controller, other)) return;
        Physics.IgnoreCollision(controller, other);
        ignored.Add(other);
    }

    public void Reset()
    {
        foreach (Collider other in ignored) if (controller && other) Physics.IgnoreCollision(controller, other, false);
        ignored.Clear();
    }

    public static bool BlocksMovement(StartOfRound round, Vector3 from, Vector3 to, int mask)
    {
        Vector3 delta = to - from;
        // No hit means the move is free, and a first hit on a non-panel means it is blocked.
        if (!Physics.Raycast(from, delta, out RaycastHit hit, delta.magnitude, mask, QueryTriggerInteraction.Ignore))
            return false;
        if (!IsPanel(round, hit.collider)) return true;
        // A panel edge can answer first while the real wall is behind it.
        foreach (RaycastHit covered in Physics.RaycastAll(from, delta, delta.magnitude, mask, QueryTriggerInteraction.Ignore))
            if (!IsPanel(round, covered.collider)) return true;
        return false;
    }

    // Aiming should reach a panel you may move through.
    public static bool BlocksItem(StartOfRound round, Vector3 from, Vector3 to, float radius)
    {
        Vector3 delta = to - from;
        if (delta.sqrMagnitude < 0.000001f) return false;
        int mask = GhostMotor.CollisionMask(round) | InteractableDoors;
        // Here true means the sweep or the end point touches a panel, the opposite sense from
        // BlocksMovement; a zero-length aim returns false.
        foreach (RaycastHit hit in Physics.SphereCastAll(from, radius, delta, delta.magnitude, mask, QueryTriggerInteraction.Ignore))
            if (IsPanel(round, hit.collider)) return true;
        foreach (Collider hit in Physics.OverlapSphere(to, radius, mask, QueryTriggerInteraction.Ignore))
            if (IsPanel(round, hit)) return true;
        return false;
    }

    public static bool IsPanel(StartOfRound round, Collider collider)
    {
        if (!collider || collider.isTrigger) return false;
        if (collider.TryGetComponent<DoorLock>(out _)) return true;
        Transform parent = collider.transform.parent;
        if (!parent) return false;
        if ((collider.name == "BigDoorLeft" || collider.name == "BigDoorRight")
            && parent.TryGetComponent(out TerminalAccessibleObject dungeonDoor) && dungeonDoor.isBigDoor)
            return true;
        Transform ship = round && round.shipDoorsAnimator ? round.shipDoorsAnimator.transform : null;
        return parent == ship && (collider.name == "HangarDoorLeft (1)"
            || collider.name == "HangarDoorRight (1)" || collider.name == "Cube" || collider.name == "NavMeshObstacle");
    }
}
