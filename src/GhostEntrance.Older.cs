/*
 * Finds entrance doors for the ghost and computes where it arrives after passing one. FindTarget
 * first takes an entrance hit directly by the aim ray; failing that it scans every available
 * entrance with an enabled collider and keeps the one whose collider passes closest to the ray,
 * under 0.33 units and with clear line of sight. TryPass resolves the exit, uses TryArrival to
 * find a standing spot near it, and packs exit id, position, direction flag and exit yaw into a
 * packet for GhostController.PassEntrance. Animate plays the main entrance's open animation and
 * closes it again 0.65 seconds later.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ZendeRen;

internal static class GhostEntrance
{
    public static EntranceTeleport FindTarget(StartOfRound round, Vector3 eye, Vector3 direction, float range)
    {
        RaycastHit hit;
        if (AbilityWorld.Aim(round, eye, direction, range, out hit, true))
        {
            EntranceTeleport entrance = hit.collider.GetComponentInParent<EntranceTeleport>();
            if (entrance != null) return entrance;
        }

        // Starts at 0.33 so only entrances passing within that distance qualify, and tightens with
        // each accepted entrance.
        float best = 0.33f;
        EntranceTeleport nearest = null;
        foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>())
        {
            Collider collider;
            if (!Available(entrance) || !entrance.TryGetComponent<Collider>(out collider) || !collider.enabled) continue;
            // Projection of the collider centre onto the view ray; an entrance behind the eye or
            // beyond range is skipped, e.g. a centre 5 units ahead with range 3.
            float along = Vector3.Dot(collider.bounds.center - eye, direction);
            if (along < 0f || along > range) continue;
            Vector3 pathPoint = eye + direction * along;
            Vector3 nearby = collider.ClosestPoint(pathPoint);
            float offset = Vector3.Distance(nearby, pathPoint);
            if (offset >= best) continue;
            Vector3 delta = nearby - eye;
            // Line-of-sight check: a ray to the closest point, extended 0.1 so it reaches the
            // surface, must hit this same entrance.
            if (delta.sqrMagnitude < 0.0001f ||
                !AbilityWorld.Aim(round, eye, delta.normalized, delta.magnitude + 0.1f, out hit, true) ||
                hit.collider.GetComponentInParent<EntranceTeleport>() != entrance) continue;
            best = offset;
            nearest = entrance;
        }

        return nearest;
    }

    public static bool TryMainEntrance(PlayerControllerB player, StartOfRound round, out Vector3 position)
    {
        position = Vector3.zero;
        // Accepts only entranceId 0 doors that lead into the building; the first with a free
        // arrival spot wins.
        foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>())
            if (entrance.entranceId == 0 && entrance.isEntranceToBuilding && Available(entrance) &&
                TryArrival(player, round, entrance, out position)) return true;
        return false;
    }

    private static bool Available(EntranceTeleport entrance) =>
        entrance && entrance.isActiveAndEnabled && entrance.IsSpawned && entrance.entrancePoint;

    private static bool TryArrival(PlayerControllerB player, StartOfRound round, EntranceTeleport entrance,
        out Vector3 position)
    {
        Transform point = entrance.entrancePoint;
        int mask = GhostMotor.CollisionMask(round);
        CharacterController body = player.thisController;
        // Tries five spots in order (the point itself, 0.65 and 1.2 forward, then 0.65 forward
        // offset 0.55 right and left) and stops at the first success.
        return GhostMotor.TryStandingPosition(body, point.position, mask, out position, 0.6f, 3f) ||
            GhostMotor.TryStandingPosition(body, point.position + point.forward * 0.65f, mask, out position,
                0.6f, 3f) ||
            GhostMotor.TryStandingPosition(body, point.position + point.forward * 1.2f, mask, out position,
                0.9f, 3f) ||
            GhostMotor.TryStandingPosition(body, point.position + point.forward * 0.65f + point.right *
                0.55f, mask, out position, 0.75f, 3f) ||
            GhostMotor.TryStandingPosition(body, point.position + point.forward * 0.65f - point.right *
                0.55f, mask, out position, 0.75f, 3f);
    }

    public static void Animate(EntranceTeleport entrance)
    {
        StartOfRound round = StartOfRound.Instance;
        // Only the main entrance (id 0) is animated, and only with its audio sources, its exit,
        // metal creak clips present, and the door not already open.
        if (entrance.entranceId != 0 || !round || !RoundManager.Instance ||
            !entrance.entrancePointAudio || !entrance.exitScript ||
            !entrance.exitScript.entrancePointAudio ||
            round.creakOpenDoorMetal == null || round.creakOpenDoorMetal.Length == 0 ||
            (entrance.thisEntranceAnimator && entrance.thisEntranceAnimator.GetBool("Open"))) return;

        AudioClip[] metal = round.creakOpenDoorMetal;
        AudioClip[] wooden = round.creakOpenDoorWooden;
        // For dungeon type 1 the wooden clip array must be at least as long as the metal one,
        // otherwise nothing happens.
        if (RoundManager.Instance.currentDungeonType == 1)
        {
            if (wooden == null || wooden.Length < metal.Length) return;
        }
        entrance.StartOpeningEntrance();
        // The close coroutine starts only if the animator reports the door open after starting.
        if (entrance.thisEntranceAnimator && entrance.thisEntranceAnimator.GetBool("Open"))
            entrance.StartCoroutine(Close(entrance));
    }

    private static IEnumerator Close(EntranceTeleport entrance)
    {
        yield return new WaitForSeconds(0.65f);
        // Finishes only if the entrance still exists, is spawned and has its exit after the wait.
        if (entrance && entrance.IsSpawned && entrance.exitScript)
            entrance.FinishOpeningEntrance(true);
    }

    public static bool TryPass(PlayerControllerB player, StartOfRound round, EntranceTeleport entrance,
        out Packet passage)
    {
        passage = null;
        // Fails when the entrance is unavailable, the ship is leaving, or the player has no
        // controller.
        if (!Available(entrance) || round.shipIsLeaving || !player.thisController) return false;
        if (!entrance.FindExitPoint() || !Available(entrance.exitScript)) return false;
        EntranceTeleport exit = entrance.exitScript;
        Transform point = exit.entrancePoint;
        Vector3 position;
        if (!TryArrival(player, round, exit, out position)) return false;
        // Flag records whether the entered door led into the building; Value is the exit point's
        // yaw, later applied to the view.
        passage = new Packet
        {
            Type = Message.GhostEntrance,
            Target = exit.NetworkObjectId,
            Position = GhostWorld.PointOf(position),
            Flag = entrance.isEntranceToBuilding,
            Value = point.eulerAngles.y
        };
        return true;
    }
}
