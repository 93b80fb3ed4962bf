/*
 * Resolves a ghost's use of a held item and replays its feedback. TryUse runs on the acting side:
 * it rejects unsupported items, performs any shovel strike, and writes the chosen action into the
 * packet's Preset. Apply then takes that action byte and a sequence number and plays the item's
 * own behaviour or sound, so every receiver of the same packet does the same thing.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ZendeRen;

// Ghost item actions are performed in place; each item plays its own
// native feedback.
internal static class GhostItemUse {
    public const float Interval = 0.9f;

    /// <summary>
    /// Only these five item types are handled, and TryUse and Apply both work on this same set.
    /// </summary>
    public static bool Supports(GrabbableObject item) =>
        item is Shovel or NoisemakerProp or WhoopieCushionItem
            or FlashlightItem or BoomboxItem;

    public static bool TryUse(GrabbableObject item, PlayerControllerB actor,
        StartOfRound round, Vector3 eye, Vector3 direction, Packet effect) {
        if (!Supports(item)) return false;
        if (item is Shovel shovel) {
            bool hit = Strike(shovel, actor, round, eye, direction);
            // Strike also returns true for a wall or a blocked line of sight, so the hit preset
            // and noise can occur with no damage done.
            effect.Preset = (byte)(hit ? UseAction.ShovelHit : UseAction.ShovelSwing);
            if (hit && RoundManager.Instance)
                RoundManager.Instance.PlayAudibleNoise(eye, 17f, 0.8f, 0);
        } else if (item is FlashlightItem or BoomboxItem) {
            // Only switching on is checked. An item already in use leaves Preset untouched, and an
            // item that is off with an empty battery refuses the use.
            if (!item.isBeingUsed) {
                if (item.insertedBattery?.empty == true) return false;
                effect.Preset = (byte)UseAction.ActivateOn;
            }
        }
        return true;
    }

    public static void Apply(GrabbableObject item, byte action, uint sequence) {
        switch (item) {
            case NoisemakerProp noisemaker:
                // The checks on the audio source and clip array keep items that lack them from
                // being activated.
                if (noisemaker.noiseAudio && noisemaker.noiseSFX is { Length: > 0 }) noisemaker.ItemActivate(true);
                break;
            case WhoopieCushionItem cushion:
                if (cushion.whoopieCushionAudio && cushion.fartAudios is { Length: > 0 }) cushion.Fart();
                break;
            case FlashlightItem light:
                // The bulb and glow are set from isBeingUsed after activation, so the visuals
                // follow the item's resulting state.
                light.ItemActivate(action == (byte)UseAction.ActivateOn);
                if (light.flashlightBulb) light.flashlightBulb.enabled = light.isBeingUsed;
                if (light.flashlightBulbGlow) light.flashlightBulbGlow.enabled = light.isBeingUsed;
                break;
            case BoomboxItem box:
                box.ItemActivate(action == (byte)UseAction.ActivateOn);
                break;
            case Shovel shovel:
                if (shovel.shovelAudio) {
                    // The sequence picks the hit clip the same way on every receiver: sequence 7
                    // with three clips plays index 1. A swing, or a shovel with no hit clips,
                    // plays the swing clip.
                    AudioClip clip = action == (byte)UseAction.ShovelHit && shovel.hitSFX is { Length: > 0 }
                        ? shovel.hitSFX[sequence % shovel.hitSFX.Length] : shovel.swing;
                    if (clip) {
                        shovel.shovelAudio.PlayOneShot(clip);
                        WalkieTalkie.TransmitOneShotAudio(shovel.shovelAudio, clip, 1f);
                    }
                }
                break;
        }
    }

    // Sweeps in front of the ghost, then routes damage through the same
    // networked calls as living combat.
    private static bool Strike(Shovel shovel, PlayerControllerB actor,
        StartOfRound round, Vector3 eye, Vector3 direction) {
        int geometry = GhostMotor.CollisionMask(round);
        int mask = geometry | round.playersMask | LayerMask.GetMask("Enemies");
        RaycastHit[] hits = Physics.SphereCastAll(eye, 0.42f, direction, 1.8f, mask,
            QueryTriggerInteraction.Collide);
        // SphereCastAll returns hits in no particular order, so they are sorted and the nearest
        // eligible collider decides the outcome.
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits) {
            var collider = hit.collider;
            // Hits at distance zero are shapes already overlapping the sphere at its start.
            // Colliders on the ghost itself are also skipped.
            if (!collider || hit.distance <= 0f
                || collider.transform.IsChildOf(actor.transform)) continue;
            var enemy = collider.GetComponent<EnemyAICollisionDetect>();
            var player = collider.GetComponentInParent<PlayerControllerB>();
            bool wall = !collider.isTrigger
                && (geometry & (1 << collider.gameObject.layer)) != 0;
            if (!enemy && !player && !wall) continue;
            // If other geometry lies between the eye and the hit point, the swing ends there as a
            // hit with no damage.
            if (Physics.Linecast(eye, hit.point, out RaycastHit wallHit, geometry,
                    QueryTriggerInteraction.Ignore) && wallHit.collider != collider)
                return true;
            if (enemy && enemy.mainScript && enemy.mainScript.IsSpawned
                && !enemy.mainScript.isEnemyDead)
                enemy.mainScript.HitEnemyServerRpc(shovel.shovelHitForce, -1, playHitSFX: true);
            else if (player && player.isPlayerControlled && !player.isPlayerDead)
                ((IHittable)player).Hit(shovel.shovelHitForce, direction, actor, playHitSFX: true);
            // The first enemy, player or wall ends the sweep with true, even when nothing was
            // damaged.
            return true;
        }
        return false;
    }
}
