/*
 * Lets the ghost use and ride the mineshaft elevator. Current yields the round's elevator only
 * when it is active, spawned and has an inside point and bounds collider. FindButton classifies a
 * collider by reading the persistent listeners of its InteractTrigger, and TryUse turns that into
 * a server-side press or call, so it acts only on the host. CabinAnchor remembers the elevator's
 * inside point when Track is called so later calls can measure how far the cabin has moved.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace ZendeRen;

internal static class GhostElevator
{
    private static MineshaftElevatorController Current
    {
        get
        {
            RoundManager manager = RoundManager.Instance;
            MineshaftElevatorController elevator = manager ? manager.currentMineshaftElevator : null;
            return elevator != null && elevator.isActiveAndEnabled && elevator.IsSpawned &&
                elevator.elevatorInsidePoint && elevator.elevatorBounds ? elevator : null;
        }
    }

    public static bool IsButton(Collider collider) => FindButton(collider, Current) != Button.None;

    public static bool TryUse(Collider collider, Vector3 passenger)
    {
        MineshaftElevatorController elevator = Current;
        // Clients always get false; the press and call methods used below are the server variants.
        if (!elevator || !elevator.IsServer) return false;
        Button button = FindButton(collider, elevator);
        if (button == Button.Cabin)
        {
            // The cabin button works only when the passenger is inside the cabin and the elevator
            // has finished moving.
            if (!Contains(elevator, passenger) || !elevator.elevatorFinishedMoving) return false;
            elevator.PressElevatorButtonOnServer(false);
            return true;
        }
        // A call is dropped if one is pending or the elevator already heads that way: the bottom
        // button while elevatorMovingDown is true gives true == true and returns false.
        if (button == Button.None || elevator.elevatorCalled || elevator.elevatorMovingDown == (button == Button.Bottom)) return false;
        elevator.CallElevatorOnServer(button == Button.Bottom);
        return true;
    }

    private static Button FindButton(Collider collider, MineshaftElevatorController elevator)
    {
        if (!collider || !elevator) return Button.None;
        InteractTrigger trigger = collider.GetComponentInParent<InteractTrigger>();
        if (!trigger || !trigger.interactable || trigger.onInteract == null) return Button.None;
        // The first persistent listener that targets this elevator with a known method name
        // decides the result.
        for (int index = 0; index < trigger.onInteract.GetPersistentEventCount(); index++)
        {
            if (trigger.onInteract.GetPersistentTarget(index) != elevator) continue;
            string method = trigger.onInteract.GetPersistentMethodName(index);
            if (method == "PressElevatorButton") return Button.Cabin;
            if (method == "CallElevator" && elevator.elevatorTopPoint && elevator.elevatorBottomPoint)
            {
                // The nearer end wins: a trigger at y -10 with bottom at -12 and top at 5 gives 2
                // against 15, so Bottom.
                float height = trigger.transform.position.y;
                return Mathf.Abs(height - elevator.elevatorBottomPoint.position.y) <
                    Mathf.Abs(height - elevator.elevatorTopPoint.position.y) ? Button.Bottom : Button.Top;
            }
        }
        return Button.None;
    }

    private static bool Contains(MineshaftElevatorController elevator, Vector3 feet)
    {
        // Tests a point 0.8 above the feet: it must be within 1.75 vertically of the inside point,
        // and ClosestPoint must return it within 0.1 units (0.01 squared), meaning it lies in or
        // on the bounds.
        Vector3 center = feet + Vector3.up * 0.8f;
        return Mathf.Abs(center.y - elevator.elevatorInsidePoint.position.y) <= 1.75f &&
            (elevator.elevatorBounds.ClosestPoint(center) - center).sqrMagnitude <= 0.01f;
    }

    /// <summary>
    /// Value type holding a tracked elevator and its inside point at Track time; until Track finds
    /// the position inside a cabin, Displacement stays zero and WasAboard false.
    /// </summary>
    public struct CabinAnchor
    {
        private MineshaftElevatorController lift;
        private Vector3 anchor;

        public Vector3 Displacement
        {
            get
            {
                // Zero once the tracked elevator is no longer the current one.
                return lift && lift == Current
                    ? lift.elevatorInsidePoint.position - anchor
                    : Vector3.zero;
            }
        }

        public bool WasAboard(Vector3 position)
        {
            // Shifts the tracked position by how far the cabin moved, so a passenger who stood
            // inside still tests as aboard after it travels.
            return lift && lift == Current && Contains(lift, position + Displacement);
        }

        public void Track(Vector3 position)
        {
            MineshaftElevatorController current = Current;
            // Keeps the elevator only if the position is inside it right now.
            lift = current && Contains(current, position) ? current : null;
            anchor = lift ? lift.elevatorInsidePoint.position : Vector3.zero;
        }
    }

    private enum Button { None, Cabin, Top, Bottom }
}
