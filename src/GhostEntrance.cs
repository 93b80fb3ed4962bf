/*
 * Finds and uses the round's entrance teleporters for a ghost. FindTarget picks the entrance the
 * eye aims at. TryPass finds a standing spot beside the linked exit and packs it into a Packet,
 * which GhostController.PassEntrance later applies. TryMainEntrance finds a standing spot at an
 * id-0 building entrance, and both share TryArrival's landing search and Available's readiness
 * check. Animate and Close open the outdoor door and finish it shortly after, and
 * ApplyArrivalAudio switches reverb to the exit side.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen;

// Same entrance objects as ghost-realm gates; passage against the host copy is authoritative.
internal static class GhostEntrance
{
    // Bodiless aiming reaches and selects a real teleporter; fixtures may be nearby.
    public static EntranceTeleport FindTarget(StartOfRound round, Vector3 eye, Vector3 direction, float range)
    {
        // A direct aim at a teleporter's collider wins; otherwise every ready entrance is scored
        // by how closely the ray passes it.
        if (AbilityWorld.Aim(round, eye, direction, range, out RaycastHit hit, true)
            && hit.collider.GetComponentInParent<EntranceTeleport>() is EntranceTeleport direct) return direct;

        // Candidates more than 0.33 m from the aim ray are never chosen, and each accepted one
        // lowers the bar, so the closest wins.
        float bestError = 0.33f;
        EntranceTeleport best = null;
        foreach (EntranceTeleport candidate in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (!Available(candidate) || !candidate.TryGetComponent(out Collider bounds) || !bounds.enabled) continue;
            // This is the depth along the ray level with the collider's centre; candidates behind
            // the eye or beyond range are skipped.
            float distance = Vector3.Dot(bounds.bounds.center - eye, direction);
            if (distance < 0f || distance > range) continue;
            Vector3 point = eye + direction * distance;
            Vector3 nearby = bounds.ClosestPoint(point);
            // The error is the gap between the ray and the collider at that depth. A frame passed
            // at 0.2 m is taken, then replaced by one at 0.1 m.
            float error = Vector3.Distance(nearby, point);
            if (error >= bestError) continue;
            // A wall between lock and teleporter owns the raycast; keep that target.
            Vector3 toward = nearby - eye;
            // The candidate must also be the first thing hit on a line to its nearest point,
            // extended by 0.1 m.
            if (toward.sqrMagnitude < 0.0001f
                || !AbilityWorld.Aim(round, eye, toward.normalized, toward.magnitude + 0.1f, out RaycastHit seen, true)
                || seen.collider.GetComponentInParent<EntranceTeleport>() != candidate) continue;
            bestError = error;
            best = candidate;
        }
        return best;
    }

    // Ordinary "head outside". Any passable entrance is a valid return.
    public static bool TryMainEntrance(
        PlayerControllerB player, StartOfRound round, out Vector3 position)
    {
        position = default;
        foreach (EntranceTeleport target in Object.FindObjectsOfType<EntranceTeleport>())
        {
            // The first id-0 building entrance with a landing is used, in whatever order
            // FindObjectsOfType returns.
            if (target.entranceId != 0 || !target.isEntranceToBuilding
                || !Available(target) || !TryArrival(player, round, target, out position)) continue;
            return true;
        }
        return false;
    }

    private static bool Available(EntranceTeleport entrance) =>
        entrance && entrance.isActiveAndEnabled && entrance.IsSpawned && entrance.entrancePoint;

    private static bool TryArrival(
        PlayerControllerB player, StartOfRound round, EntranceTeleport entrance, out Vector3 position)
    {
        Transform point = entrance.entrancePoint;
        int mask = GhostMotor.CollisionMask(round);
        CharacterController controller = player.thisController;
        // Tries the entrance point, then 0.65 m and 1.2 m in front of it, then 0.65 m forward
        // shifted 0.55 m right and left; the first success wins.
        return GhostMotor.TryStandingPosition(controller, point.position, mask, out position, 0.6f, 3f)
            || GhostMotor.TryStandingPosition(controller, point.position + point.forward * 0.65f, mask, out position, 0.6f, 3f)
            || GhostMotor.TryStandingPosition(controller, point.position + point.forward * 1.2f, mask, out position, 0.9f, 3f)
            || GhostMotor.TryStandingPosition(controller, point.position + point.forward * 0.65f + point.right * 0.55f, mask, out position, 0.75f, 3f)
            || GhostMotor.TryStandingPosition(controller, point.position + point.forward * 0.65f - point.right * 0.55f, mask, out position, 0.75f, 3f);
    }

    // Keep the warning sound; restore the outdoor door only after it closes.
    public static void Animate(EntranceTeleport entrance)
    {
        StartOfRound round = StartOfRound.Instance;
        // Only entrance 0 is animated. Both sides need audio sources, the round needs metal creak
        // clips, and the door must not already be open.
        if (entrance.entranceId != 0 || !round || !RoundManager.Instance
            || !entrance.entrancePointAudio || !entrance.exitScript
            || !entrance.exitScript.entrancePointAudio
            || round.creakOpenDoorMetal == null || round.creakOpenDoorMetal.Length == 0
            || (entrance.thisEntranceAnimator && entrance.thisEntranceAnimator.GetBool("Open"))) return;

        AudioClip[] metal = round.creakOpenDoorMetal;
        AudioClip[] wood = round.creakOpenDoorWooden;
        // In dungeon type 1, the wooden clips must be at least as many as the metal ones, or
        // nothing plays.
        if (RoundManager.Instance.currentDungeonType == 1 && (wood == null || wood.Length < metal.Length)) return;

        entrance.StartOpeningEntrance();
        // Close is scheduled only if starting actually opened the animator.
        if (entrance.thisEntranceAnimator && entrance.thisEntranceAnimator.GetBool("Open"))
            entrance.StartCoroutine(Close(entrance));
    }

    private static IEnumerator Close(EntranceTeleport entrance)
    {
        // After 0.65 s, opening is finished only if the entrance still exists, is spawned and has
        // an exit.
        yield return new WaitForSeconds(0.65f);
        if (entrance && entrance.IsSpawned && entrance.exitScript) entrance.FinishOpeningEntrance(true);
    }

    public static void ApplyArrivalAudio(PlayerControllerB player, EntranceTeleport exit)
    {
        if (!exit.FindExitPoint() || !exit.exitScript) return;
        // A negative preset leaves reverb alone, and so does a missing or out-of-range entry.
        int preset = exit.exitScript.audioReverbPreset;
        if (preset < 0) return;

        AudioReverbPresets presets = Object.FindObjectOfType<AudioReverbPresets>();
        if (presets && presets.audioPresets != null && preset < presets.audioPresets.Length
            && presets.audioPresets[preset])
            presets.audioPresets[preset].ChangeAudioReverbForPlayer(player);
    }

    // Reserve a far landing. The bodiless side takes the exit's own transform.
    public static bool TryPass(PlayerControllerB player, StartOfRound round, EntranceTeleport entrance, out Packet passage)
    {
        // Fails, with passage left null, while the ship is leaving, when either side is not ready,
        // or when no standing spot exists at the exit.
        passage = null;
        if (!Available(entrance) || round.shipIsLeaving || !player.thisController
            || !entrance.FindExitPoint() || !Available(entrance.exitScript)) return false;

        EntranceTeleport exit = entrance.exitScript;
        Transform point = exit.entrancePoint;
        if (!TryArrival(player, round, exit, out Vector3 position)) return false;

        // Flag is whether this entrance leads into the building, which the receiver uses as the
        // landing's inside-factory state; Value is the exit point's yaw.
        passage = new Packet {
            Type = Message.GhostEntrance, Target = exit.NetworkObjectId,
            Position = GhostWorld.PointOf(position), Flag = entrance.isEntranceToBuilding, Value = point.eulerAngles.y
        };
        return true;
    }
}
