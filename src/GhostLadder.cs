/*
 * Attaches a character controller to a ladder trigger and steers its feet along the ladder's rung
 * line. Toggle mounts or dismounts, and Move is then called each frame with the vertical input.
 * Move snaps the feet toward the line and climbs between the ends. Once the input pushes past an
 * end, it carries the feet to that end's exit point and then detaches.
 */
using UnityEngine;

namespace ZendeRen;

// Lets the ghost mount a nearby ladder and move along its rung line,
// stepping off at the top or bottom exit point.
internal sealed class GhostLadder {
    private const float Speed = 2.85f;
    private const float MountDistance = 2.4f;
    private const float Clearance = 0.1f;
    private readonly CharacterController controller;
    private InteractTrigger ladder;
    private Transform exit;

    public GhostLadder(CharacterController controller) => this.controller = controller;

    public bool Toggle(InteractTrigger candidate) {
        // While attached, any toggle dismounts, whatever the candidate is.
        if (ladder) {
            Detach();
            return true;
        }
        if (!IsLadder(candidate)) return false;
        Vector3 feet = Feet;
        Vector3 anchor = candidate.ladderHorizontalPosition.position;
        // The mount point is the rung line at foot height, clamped to the ladder's span. Feet 0.5
        // below the bottom and level with the line are therefore 0.5 away, which is within the
        // limit.
        anchor.y = Mathf.Clamp(feet.y, candidate.bottomOfLadderPosition.position.y,
            candidate.topOfLadderPosition.position.y + Clearance);
        if ((anchor - feet).sqrMagnitude > MountDistance * MountDistance) return false;
        ladder = candidate;
        return true;
    }

    // Returns false once the ladder is no longer usable; the caller then
    // falls back to horizontal movement. When leaving at either end the
    // ghost is carried to that exit point.
    public bool Move(float vertical, float deltaTime) {
        if (!IsLadder(ladder)) {
            Detach();
            return false;
        }
        Vector3 start = Feet;
        Transform top = ladder.topOfLadderPosition;
        Transform bottom = ladder.bottomOfLadderPosition;
        float topRest = top.position.y + Clearance;

        // The exit is latched once the input pushes past an end. From then on the destination is
        // that exit point, whatever the input.
        if (vertical > 0f && start.y >= topRest - 0.025f) exit = top;
        else if (vertical < 0f && start.y <= bottom.position.y + 0.025f) exit = bottom;

        Vector3 target = ladder.ladderHorizontalPosition.position;
        target.y = Mathf.MoveTowards(start.y, vertical > 0f ? topRest : bottom.position.y,
            Mathf.Abs(vertical) * Speed * deltaTime);
        Vector3 destination = exit ? exit.position + Vector3.up * Clearance : target;

        // Clamping the whole step to Speed times deltaTime also limits the sideways snap onto the
        // rung line.
        Vector3 delta = Vector3.ClampMagnitude(destination - start, Speed * deltaTime);
        controller.Move(delta);
        // Detaches when the feet reach the exit, or when a real step left them in place, so a
        // blocked exit cannot hold the ghost. The call still returns true, and the next Move finds
        // no ladder and returns false.
        if (exit && ((Feet - destination).sqrMagnitude < 0.035f
            || (delta.sqrMagnitude > 0.0001f && (Feet - start).sqrMagnitude < 1e-6f)))
            Detach();
        return true;
    }

    public void Detach() {
        ladder = null;
        exit = null;
    }

    /// <summary>
    /// The bottom of the capsule in world space, scaled by the transform's vertical scale.
    /// </summary>
    private Vector3 Feet {
        get {
            Transform transform = controller.transform;
            return transform.TransformPoint(controller.center)
                - Vector3.up * (controller.height * Mathf.Abs(transform.lossyScale.y) * 0.5f);
        }
    }

    private static bool IsLadder(InteractTrigger target) =>
        target && target.isActiveAndEnabled && target.isLadder && target.interactable
        && target.ladderHorizontalPosition && target.topOfLadderPosition
        && target.bottomOfLadderPosition
        && target.topOfLadderPosition.position.y > target.bottomOfLadderPosition.position.y;
}
