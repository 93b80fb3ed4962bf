/*
 * Plays a timed flicker on the level's powered light fixtures. TryTarget picks a fixture along an
 * aim ray and returns its position. Show records an effect packet keyed by that position. Tick
 * runs each effect's brightness from the Pulses table until the packet's Until time, then restores
 * the lights and drops the effect. Effects are keyed by exact world position, and each fixture's
 * Animator and lights are found lazily from that position.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace ZendeRen;

internal sealed class GhostLampFlicker {
    public const float Duration = 5f;
    private static readonly int PoweredOn = Animator.StringToHash("on");

    private readonly Dictionary<Vector3, Flicker> active = new();
    private readonly List<Vector3> expired = new();

    // Brightness steps of the flicker over the effect's duration.
    private static readonly (float Offset, float Light)[] Pulses = {
        (0.00f, 0.035f), (0.11f, 1.00f), (0.21f, 0.12f), (0.38f, 1.00f),
        (0.63f, 0.040f), (0.79f, 0.55f), (1.11f, 0.035f), (1.34f, 1.00f),
        (1.82f, 0.080f), (2.24f, 0.72f), (2.39f, 0.040f), (2.56f, 1.00f),
        (2.97f, 0.040f), (3.12f, 0.55f), (3.28f, 0.040f), (3.44f, 1.00f),
        (3.93f, 0.045f), (4.22f, 0.72f), (4.40f, 0.080f), (4.64f, 1.00f),
        (4.78f, 0.045f), (4.93f, 0.64f)
    };

    private sealed class Flicker {
        public readonly Packet Packet;
        private Animator fixture;
        private LampOutput[] lamps;

        public Flicker(Packet packet) => Packet = packet;

        public void Update(Vector3 position, double now) {
            // The fixture is looked up once from the position. If none is found yet, the next tick
            // tries again.
            if (!fixture) {
                fixture = Resolve(position);
                if (!fixture) return;
                var lights = fixture.GetComponentsInChildren<Light>(true);
                lamps = System.Array.ConvertAll(lights, light => new LampOutput(light));
            }
            // While the fixture's on flag is clear, the lamps keep or regain their normal
            // intensity, but the effect stays active.
            if (!fixture.GetBool(PoweredOn)) {
                Restore();
                return;
            }
            // Until minus Duration is the start time. At age 0.5 s the loop passes offsets 0.00,
            // 0.11, 0.21 and 0.38, stops at 0.63, and gives 1.00. Before the start the multiplier
            // stays 1.
            double age = now - (Packet.Until - Duration);
            float multiplier = 1f;
            foreach (var (offset, light) in Pulses) {
                if (offset > age) break;
                multiplier = light;
            }
            foreach (LampOutput lamp in lamps) lamp.Apply(multiplier);
        }

        public void Restore() {
            if (lamps == null) return;
            foreach (LampOutput lamp in lamps) lamp.Restore();
        }
    }

    private sealed class LampOutput {
        private readonly Light light;
        private float normal;
        private float applied;
        private bool modified;

        public LampOutput(Light light) => this.light = light;

        public void Apply(float multiplier) {
            if (!light) return;
            // The baseline is taken again whenever the intensity no longer matches what was last
            // applied, so a change made elsewhere becomes the new normal instead of being
            // overwritten.
            if (!modified || !Mathf.Approximately(light.intensity, applied))
                normal = light.intensity;
            light.intensity = normal * multiplier;
            applied = light.intensity;
            modified = true;
        }

        public void Restore() {
            // Intensity is put back only if nothing else has changed it since it was last applied.
            if (modified && light && Mathf.Approximately(light.intensity, applied))
                light.intensity = normal;
            modified = false;
        }
    }

    // Picks the powered fixture closest to the aim ray that is not
    // blocked by geometry.
    public bool TryTarget(Vector3 eye, Vector3 direction, float range, int geometry,
        double now, out Vector3 position) {
        position = default;
        RoundManager manager = RoundManager.Instance;
        if (!manager || manager.allPoweredLightsAnimators == null) return false;

        Ray ray = new(eye, direction);
        float bestScore = float.PositiveInfinity;
        Animator best = null;
        foreach (Animator animator in manager.allPoweredLightsAnimators) {
            if (!IsFixture(animator) || !animator.GetBool(PoweredOn)) continue;
            if (!TryAim(ray, range, geometry, animator.transform, out float score)) continue;
            if (score >= bestScore) continue;
            best = animator;
            bestScore = score;
        }
        if (!best) return false;
        position = best.transform.position;
        // The position is set even when this returns false because an effect there is still
        // running.
        return !active.TryGetValue(position, out Flicker current) || now >= current.Packet.Until;
    }

    public void Show(Packet packet, double now) {
        // Packets that are already over, or that end more than Duration plus one second ahead, are
        // ignored.
        if (packet.Until <= now || packet.Until > now + Duration + 1.0) return;
        Vector3 position = GhostWorld.VectorOf(packet.Position);
        if (active.TryGetValue(position, out Flicker current)) {
            // A packet that ends no later than the running one is dropped. A packet that ends
            // later replaces it after the lamps are restored.
            if (current.Packet.Until >= packet.Until) return;
            current.Restore();
        }
        active[position] = new Flicker(packet);
    }

    public IEnumerable<Packet> ActiveEffects(double now) {
        foreach (Flicker flicker in active.Values)
            if (flicker.Packet.Until > now) yield return flicker.Packet;
    }

    public void Tick(double now) {
        expired.Clear();
        // Keys are gathered in expired and removed after the loop, because the dictionary cannot
        // change during enumeration.
        foreach (var entry in active) {
            Flicker flicker = entry.Value;
            if (now >= flicker.Packet.Until) {
                flicker.Restore();
                expired.Add(entry.Key);
            } else {
                flicker.Update(entry.Key, now);
            }
        }
        foreach (Vector3 position in expired) active.Remove(position);
    }

    // Restores every fixture before forgetting the effects.
    public void Clear() {
        foreach (Flicker flicker in active.Values) flicker.Restore();
        active.Clear();
        expired.Clear();
    }

    /// <summary>
    /// Only animators that have a controller and sit inside a DunGen Tile count as fixtures.
    /// </summary>
    private static bool IsFixture(Animator fixture) =>
        fixture && fixture.runtimeAnimatorController && fixture.GetComponentInParent<Tile>();

    private static bool TryAim(Ray ray, float range, int geometry, Transform fixture,
        out float score) {
        Vector3 center = fixture.position;
        Vector3 offset = center - ray.origin;
        float distance = Vector3.Dot(ray.direction, offset);
        float lateral = (offset - ray.direction * distance).sqrMagnitude;
        // Without a collider hit, the score is the squared distance from the ray plus a small
        // distance term. Fixtures behind the eye, beyond range, or more than 0.7 units off the ray
        // (0.49 squared) are rejected.
        score = lateral + distance * 0.015f;

        if (fixture.TryGetComponent(out Collider collider) && collider.Raycast(ray, out RaycastHit visual, range)) {
            center = visual.point;
            // A hit on the fixture's own collider scores from minus one. A direct hit at 10 units
            // (-0.85) therefore beats a near miss 0.2 off the ray at 5 units (0.04 + 0.075 =
            // 0.115).
            score = -1f + visual.distance * 0.015f;
        } else if (distance <= 0f || offset.sqrMagnitude > range * range || lateral > 0.49f) {
            return false;
        }
        // The fixture counts as visible if nothing blocks the line, if the blocker is part of the
        // fixture, or if the block lies within 0.1 units of the aim point.
        return !Physics.Linecast(ray.origin, center, out RaycastHit wall, geometry,
                   QueryTriggerInteraction.Ignore)
            || wall.collider.transform.IsChildOf(fixture)
            || (wall.point - center).sqrMagnitude < 0.01f;
    }

    private static Animator Resolve(Vector3 position) {
        RoundManager manager = RoundManager.Instance;
        if (!manager || manager.allPoweredLightsAnimators == null) return null;
        // Starting best at 0.04 accepts only fixtures within 0.2 units of the stored position, and
        // the nearest of these wins.
        float best = 0.04f;
        Animator match = null;
        foreach (Animator fixture in manager.allPoweredLightsAnimators) {
            if (!IsFixture(fixture)) continue;
            float distance = (fixture.transform.position - position).sqrMagnitude;
            if (distance >= best) continue;
            match = fixture;
            best = distance;
        }
        return match;
    }
}
