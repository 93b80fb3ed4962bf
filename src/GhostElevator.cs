/*
 * Lets the ghost work the mineshaft elevator buttons and ride its cabin. Current returns the
 * round's elevator only when it is active, spawned and has its inside point and bounds, and every
 * check goes through it. FindButton classifies a collider by which elevator method its interact
 * trigger's persistent events call. TryUse, on the server only, presses the cabin button or calls
 * the cabin from a hall button. CabinAnchor records whether a position started inside the cabin
 * and how far the cabin has moved since then.
 */
using UnityEngine;

namespace ZendeRen;

// Descent-elevator controls, routed through the game's own public methods.
internal static class GhostElevator
{
    /// <summary>
    /// Cabin is the in-cabin button; Top and Bottom are hall buttons, classified by height.
    /// </summary>
    private enum Button { None, Cabin, Top, Bottom }

    // Vector3.zero while the cabin stays put.
    public struct CabinAnchor
    {
        private MineshaftElevatorController lift;
        private Vector3 anchor;

        /// <summary>
        /// If the tracked lift is no longer the valid current one, the displacement is zero.
        /// </summary>
        public Vector3 Displacement => lift && lift == Current ? lift.elevatorInsidePoint.position - anchor : Vector3.zero;

        /// <summary>
        /// The position is shifted by the cabin's movement before testing, so a passenger recorded
        /// at the start still counts as inside while the cabin moves.
        /// </summary>
        public bool WasAboard(Vector3 position) =>
            lift && lift == Current && Contains(lift, position + Displacement);

        public void Track(Vector3 position)
        {
            MineshaftElevatorController current = Current;
            // Track forgets the lift unless the position is inside it now; the anchor is the
            // inside point's position at that moment.
            lift = current && Contains(current, position) ? current : null;
            anchor = lift ? lift.elevatorInsidePoint.position : Vector3.zero;
        }
    }

    private static MineshaftElevatorController Current
    {
        get
        {
            MineshaftElevatorController lift = RoundManager.Instance
                ? RoundManager.Instance.currentMineshaftElevator : null;
            if (!lift || !lift.isActiveAndEnabled || !lift.IsSpawned || !lift.elevatorInsidePoint || !lift.elevatorBounds) return null;
            return lift;
        }
    }

    public static bool IsButton(Collider collider) => FindButton(collider, Current) != Button.None;

    public static bool TryUse(Collider collider, Vector3 passenger)
    {
        MineshaftElevatorController lift = Current;
        // On a client this returns false, so the server-side elevator methods are called only on
        // the server.
        if (!lift || !lift.IsServer) return false;
        Button button = FindButton(collider, lift);
        if (button == Button.Cabin)
        {
            // Only the button you were riding: pressing it from outside would pull the
            // cabin away and slam a responsive passenger through the floor.
            if (!Contains(lift, passenger) || !lift.elevatorFinishedMoving) return false;
            lift.PressElevatorButtonOnServer(false);
            return true;
        }
        // Choose a hall button and the ride you requested.
        if (button == Button.None || lift.elevatorCalled || lift.elevatorMovingDown == (button == Button.Bottom)) return false;
        lift.CallElevatorOnServer(button == Button.Bottom);
        return true;
    }

    private static Button FindButton(Collider collider, MineshaftElevatorController lift)
    {
        if (!collider || !lift) return Button.None;
        InteractTrigger trigger = collider.GetComponentInParent<InteractTrigger>();
        if (!trigger || !trigger.interactable || trigger.onInteract == null) return Button.None;

        // Only persistent listeners that target this lift are examined, and the first match
        // decides.
        for (int i = 0; i < trigger.onInteract.GetPersistentEventCount(); i++)
        {
            if (trigger.onInteract.GetPersistentTarget(i) != lift) continue;
            string method = trigger.onInteract.GetPersistentMethodName(i);
            if (method == "PressElevatorButton") return Button.Cabin;
            if (method == "CallElevator" && lift.elevatorTopPoint && lift.elevatorBottomPoint)
            {
                float height = trigger.transform.position.y;
                // The nearer end wins: a trigger at y 2 with the bottom at 0 and the top at 10 is
                // Bottom.
                return Mathf.Abs(height - lift.elevatorBottomPoint.position.y) < Mathf.Abs(height - lift.elevatorTopPoint.position.y)
                    ? Button.Bottom : Button.Top;
            }
        }
        return Button.None;
    }

    // A feet position tells which level within the cabin's column.
    private static bool Contains(MineshaftElevatorController lift, Vector3 feet)
    {
        // The eyes sit 0.8 m above the feet. They must be within 1.75 m of the inside point
        // vertically and within 0.1 m of the bounds collider.
        Vector3 eyes = feet + Vector3.up * 0.8f;
        if (Mathf.Abs(eyes.y - lift.elevatorInsidePoint.position.y) > 1.75f) return false;
        return (lift.elevatorBounds.ClosestPoint(eyes) - eyes).sqrMagnitude <= 0.01f;
    }
}
