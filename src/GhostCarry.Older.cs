/*
 * Lets a holder, keyed by a ulong id, carry a loose world item without picking it up: the item
 * stays in the world while a reservation moves it each frame, and the reservation ends by dropping
 * or throwing it. Take, Move, Use and Release only build Packets; state changes when a packet
 * comes back through Apply or Move(Packet). A reservation in held switches off the item's grabbing
 * and colliders until Restore, and a thrown item moves to flying until its flight time runs out.
 * Tick must run every frame to animate both, and Clear ends everything.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZendeRen;

// The host reserves an item logically, then moves it along with its holder's pose.
internal sealed class GhostCarry
{
    /// <summary>
    /// Reservation lifetime in seconds; once it passes, ShouldDrop reports true.
    /// </summary>
    public const float HoldSeconds = 10f;
    /// <summary>
    /// Preset codes; Apply treats Activate and every value above it as a use of the held item
    /// rather than a release.
    /// </summary>
    public const byte ThrowRequest = 1, UseRequest = 2, Activate = 5, ActivateOn = 6, ActivateHit = 7;
    /// <summary>
    /// Reserve starts a hold, and Drop, Toss and Burst end it; Burst is a toss that makes an egg
    /// explode when it lands.
    /// </summary>
    private const byte Reserve = 1, Drop = 2, Toss = 3, Burst = 4;
    /// <summary>
    /// Throw flight length and shovel swing length, in seconds.
    /// </summary>
    private const float FlightSeconds = .42f, SwingSeconds = .34f;
    /// <summary>
    /// Reflection accessors for private grenade members, used by Finish to detonate an egg.
    /// </summary>
    private static readonly AccessTools.FieldRef<StunGrenadeItem, bool> ExplodeOnThrow = AccessTools.FieldRefAccess<StunGrenadeItem, bool>("explodeOnThrow");
    private static readonly Action<StunGrenadeItem, bool> Explode = AccessTools.MethodDelegate<Action<StunGrenadeItem, bool>>(AccessTools.Method(typeof(StunGrenadeItem), "ExplodeStunGrenade", new[] { typeof(bool) }));

    /// <summary>
    /// Active reservations keyed by holder id, so each holder has at most one item.
    /// </summary>
    private readonly Dictionary<ulong, Reservation> held = new();
    /// <summary>
    /// Released items still in the air, keyed by item network id; Apply refuses to reserve an item
    /// found here.
    /// </summary>
    private readonly Dictionary<ulong, Reservation> flying = new();
    /// <summary>
    /// Scratch list that Tick reuses to remove finished flights after enumerating, since a
    /// dictionary cannot change while it is being enumerated.
    /// </summary>
    private readonly List<ulong> arrived = new();

    /// <summary>
    /// Incremented by each Take so every reservation gets its own Number; packets whose Number
    /// differs from the current reservation's are rejected.
    /// </summary>
    private uint nextReservation;
    public bool HasItem(ulong holder) => held.ContainsKey(holder);
    public bool CanUseItem(ulong holder) => held.TryGetValue(holder, out var slot) && GhostItemUse.Supports(slot.Item);
    /// <summary>
    /// Seconds left on the reservation, clamped to 0, and also 0 when nothing is held.
    /// </summary>
    public double Remaining(ulong holder, double now)
        => held.TryGetValue(holder, out var slot) ? Math.Max(0d, slot.Effect.Until - now) : 0d;

    public static bool CanTake(Collider target)
        => target && CanTake(target.GetComponentInParent<GrabbableObject>());

    /// <summary>
    /// Builds only the request, and nothing is reserved until the packet passes through Apply.
    /// Returns null when the item can't be taken or this holder already has one. Position records
    /// where the item was taken, which Release later uses as the fallback spot.
    /// </summary>
    public Packet Take(ulong holder, Collider target, uint round, double now)
    {
        var item = target ? target.GetComponentInParent<GrabbableObject>() : null;
        if (!CanTake(item) || held.ContainsKey(holder)) return null;
        var effect = new Packet
        {
            Type = Message.WorldEffect, Ability = Ability.Carry, Preset = Reserve,
            Actor = holder, Target = item.NetworkObjectId, Number = ++nextReservation,
            Round = round, Until = now + HoldSeconds,
        };
        effect.Position = GhostWorld.PointOf(item.transform.position);
        return effect;
    }

    public void Move(Packet pose)
    {
        // The pose must match the current reservation and carry a higher revision than the last
        // accepted one, so a reordered older pose can't move the item back. PoseRevision starts at
        // 0, so the first accepted revision must be above 0.
        if (!held.TryGetValue(pose.Actor, out var slot)
            || pose.Number != slot.Effect.Number || pose.Target != slot.Effect.Target
            || pose.Motion <= slot.PoseRevision)
            return;
        slot.PoseRevision = pose.Motion;
        slot.Pose = pose;
    }

    public Packet Move(ulong holder, StartOfRound round, Vector3 position, float heading, uint revision)
    {
        if (!held.TryGetValue(holder, out var slot)) return null;
        // Hold the prop in front of the holder, stopping short of any obstacle.
        var origin = position + Vector3.up * 1.14f;
        // heading is a yaw in degrees.
        var direction = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
        // Probes as wide as the item's ThrowRadius up to .85 ahead, and a hit stops the point .04
        // short: a hit at .5 gives .46.
        var distance = Physics.SphereCast(origin, slot.ThrowRadius, direction, out var hit, .85f,
            GhostMotor.CollisionMask(round), QueryTriggerInteraction.Ignore)
            ? Mathf.Max(0f, hit.distance - .04f) : .85f;
        // Motion carries the caller's revision, which Move(Packet) requires to rise.
        return new Packet
        {
            Type = Message.CarryPose, Round = slot.Effect.Round, Actor = holder,
            Target = slot.Effect.Target, Number = slot.Effect.Number, Motion = revision,
            Position = GhostWorld.PointOf(origin + direction * distance), Value = heading,
        };
    }

    public Packet Use(ulong holder, PlayerControllerB player, StartOfRound round, Vector3 eye,
        Vector3 direction, double now)
    {
        // Needs a live reservation, an available item, time left and an expired cooldown; NextUse
        // advances by GhostItemUse.Interval only when TryUse succeeds.
        if (!held.TryGetValue(holder, out var slot) || !Available(slot.Item)
            || slot.Effect.Until <= now || now < slot.NextUse)
            return null;
        var effect = new Packet
        {
            Type = Message.WorldEffect, Ability = Ability.Carry, Preset = Activate,
            Round = slot.Effect.Round, Number = slot.Effect.Number, Actor = holder,
            Target = slot.Effect.Target, Position = GhostWorld.PointOf(slot.Item.transform.position),
            Until = slot.Effect.Until,
        };
        if (!GhostItemUse.TryUse(slot.Item, player, round, eye, direction, effect)) return null;
        slot.NextUse = now + GhostItemUse.Interval;
        return effect;
    }

    /// <summary>
    /// Computes, but doesn't apply, how a held item leaves its holder. A direction with squared
    /// length above .9 means a throw; otherwise it is a drop near position. In the returned packet,
    /// Position is the landing point and Direction holds the start point, which Tick interpolates
    /// from during flight.
    /// </summary>
    public Packet Release(ulong holder, StartOfRound round, Vector3 position, Vector3 direction, double now)
    {
        if (!held.TryGetValue(holder, out var slot)) return null;
        var item = slot.Item;
        // The spot where the item was reserved; it stays the result whenever no valid landing is
        // found.
        var origin = GhostWorld.VectorOf(slot.Effect.Position);
        var result = origin;
        // A throw starts from the last received carry pose when there is one, otherwise from the
        // caller's position.
        var motionStart = item && slot.Pose != null ? GhostWorld.VectorOf(slot.Pose.Position) : position;
        var mask = GhostMotor.CollisionMask(round);
        var directional = direction.sqrMagnitude > .9f;
        if (directional)
        {
            // Heavier items are thrown a shorter distance.
            var maxDistance = 7f / Mathf.Sqrt(Mathf.Max(1f, item ? item.itemProperties.weight : 1f));
            // A weight of 4 gives 7/√4 = 3.5, and any weight up to 1 gives the full 7. A hit stops
            // the throw .14 before the obstacle.
            var distance = Physics.SphereCast(position, slot.ThrowRadius, direction, out var hit, maxDistance, mask, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(0f, hit.distance - .14f) : maxDistance;
            position += direction * distance;
        }
        // Items land only on fairly level ground on the same side of the ship's bounds as where they were taken.
        if (Available(item) && Physics.Raycast(position + Vector3.up * .12f, Vector3.down, out var drop, 28f, mask, QueryTriggerInteraction.Ignore)
            && drop.normal.y >= .55f && IsAboard(round, origin) == IsAboard(round, drop.point))
            result = drop.point + Vector3.up * item.itemProperties.verticalOffset;
        // A throw becomes a plain drop when no landing spot was found, when it would move less
        // than about .39 (squared .15), or when its straight path is blocked; a blocked throw
        // returns the item to where it was taken instead of past the obstacle.
        if (directional && (result == origin || (result - motionStart).sqrMagnitude < .15f))
            directional = false;
        else if (directional && Physics.Linecast(motionStart, result + Vector3.up * .12f, mask, QueryTriggerInteraction.Ignore))
        {
            directional = false;
            result = origin;
        }
        var method = directional ? Toss : Drop;
        if (directional && IsEgg(item))
        {
            var egg = (StunGrenadeItem)item;
            // The seed comes from the map seed plus the truncated start coordinates, so the roll
            // repeats for the same map and start point. Next(0,100) returns 0 to 99, so a
            // chanceToExplode of 30 bursts on 31 of 100 rolls.
            var random = new System.Random(round.randomMapSeed + 10 + (int)motionStart.x + (int)motionStart.z);
            if (random.Next(0, 100) <= egg.chanceToExplode) method = Burst;
        }
        // Until is now plus FlightSeconds for a throw and now itself for a drop, which Apply then
        // finishes immediately.
        return new Packet
        {
            Type = Message.WorldEffect, Ability = Ability.Carry, Preset = method,
            Actor = holder, Target = slot.Effect.Target, Round = slot.Effect.Round,
            Number = slot.Effect.Number, Until = now + (directional ? FlightSeconds : 0f),
            Position = GhostWorld.PointOf(result), Direction = GhostWorld.PointOf(motionStart),
        };
    }

    /// <summary>
    /// An item name is returned only for an accepted reservation. A reservation is refused when
    /// expired, unavailable or not grabbable (another holder's reservation clears the flag),
    /// already held by this holder, or in flight.
    /// </summary>
    public string Apply(Packet effect, double now)
    {
        var item = GhostWorld.Resolve<GrabbableObject>(effect.Target);
        if (effect.Preset == Reserve)
        {
            if (effect.Until <= now || !Available(item) || !item.grabbable || held.ContainsKey(effect.Actor) || flying.ContainsKey(effect.Target))
                return null;
            var slot = new Reservation(effect, item);
            held.Add(effect.Actor, slot);
            return item.itemProperties.itemName;
        }
        // Every other preset must belong to the holder's current reservation, by both item and
        // Number.
        if (!held.TryGetValue(effect.Actor, out var current) || current.Effect.Target != effect.Target
            || current.Effect.Number != effect.Number)
            return null;
        // Use presets keep the reservation: the item snaps to the use position, UseCount rises by
        // one per use, and a shovel starts a swing that Tick animates.
        if (effect.Preset >= Activate)
        {
            if (Available(item))
            {
                AbilityWorld.SetItemPosition(item, GhostWorld.VectorOf(effect.Position), false);
                GhostItemUse.Apply(item, effect.Preset, ++current.UseCount);
                if (item is Shovel) current.SwingUntil = now + SwingSeconds;
            }
            return null;
        }
        // Release presets end the hold first; an item that became unavailable only gets its flags
        // and colliders restored and is not moved.
        held.Remove(effect.Actor);
        if (!Available(item))
        {
            current.Restore();
            return null;
        }
        current.Effect = effect;
        // A drop or an already expired throw lands at once; otherwise the reservation moves to
        // flying and lands in Tick.
        if (effect.Preset == Drop || effect.Until <= now) Finish(current);
        else flying[effect.Target] = current;
        return null;
    }

    /// <summary>
    /// Also true when the item has been picked up or otherwise made unavailable while reserved.
    /// </summary>
    public bool ShouldDrop(ulong holder, double now)
        => held.TryGetValue(holder, out var slot) && (slot.Effect.Until <= now || !Available(slot.Item));

    /// <summary>
    /// Yields each held reservation's packet followed by its latest pose, if any; flying items are
    /// not included.
    /// </summary>
    public IEnumerable<Packet> ActiveEffects()
    {
        foreach (var slot in held.Values)
        {
            yield return slot.Effect;
            if (slot.Pose != null) yield return slot.Pose;
        }
    }

    public void Tick(double now)
    {
        // Frame-rate independent blend factor: at 60 fps, 1 − e^(−19/60) ≈ .27 of the remaining
        // gap closes each frame.
        var smoothing = 1f - Mathf.Exp(-19f * Time.unscaledDeltaTime);
        foreach (var slot in held.Values)
        {
            if (slot.Pose == null || !Available(slot.Item)) continue;
            var target = GhostWorld.VectorOf(slot.Pose.Position);
            // Bob of ±.065 at one cycle per second; taking now modulo 10 keeps the float argument
            // small.
            target.y += Mathf.Sin((float)(now % 10d) * 6.283185f) * .065f;
            var current = slot.Item.transform.position;
            AbilityWorld.SetItemPosition(slot.Item,
                (target - current).sqrMagnitude > 16f ? target : Vector3.Lerp(current, target, smoothing), false);
            var heading = Quaternion.Euler(0f, slot.Pose.Value, 0f);
            // The swing pitch rises from 0 to 75 degrees at the halfway point of SwingSeconds and
            // falls back to 0.
            var swing = now < slot.SwingUntil
                ? Mathf.Sin((1f - (float)(slot.SwingUntil - now) / SwingSeconds) * Mathf.PI) * 75f : 0f;
            // The rotation recorded at reservation is turned by the swing pitch, then by the
            // holder's yaw.
            var desired = heading * Quaternion.Euler(swing, 0f, 0f) * slot.Rotation;
            slot.Item.transform.rotation = Quaternion.Slerp(slot.Item.transform.rotation, desired, smoothing);
        }
        arrived.Clear();
        foreach (var pair in flying)
        {
            var slot = pair.Value;
            var effect = slot.Effect;
            // A flight ends when its time is up or the item becomes unavailable, and Finish places
            // it at the landing point.
            if (!Available(slot.Item) || now >= effect.Until) { Finish(slot); arrived.Add(pair.Key); continue; }
            // Progress runs from 0 to 1 over FlightSeconds: .21 s left of .42 gives .5, halfway
            // along the straight line from start to landing.
            var progress = Mathf.Clamp01(1f - (float)(effect.Until - now) / FlightSeconds);
            AbilityWorld.SetItemPosition(slot.Item,
                Vector3.Lerp(GhostWorld.VectorOf(effect.Direction), GhostWorld.VectorOf(effect.Position), progress), true);
        }
        foreach (var key in arrived) flying.Remove(key);
    }

    /// <summary>
    /// Held items return to where they were reserved, and flights land at their target without
    /// bursting eggs.
    /// </summary>
    public void Clear()
    {
        foreach (var slot in held.Values)
        {
            slot.Restore();
            if (Available(slot.Item)) AbilityWorld.SetItemPosition(slot.Item, GhostWorld.VectorOf(slot.Effect.Position), true);
        }
        foreach (var slot in flying.Values) Finish(slot, false);
        held.Clear();
        flying.Clear();
    }

    /// <summary>
    /// Restore runs first and touches only available items, and placement plus any egg explosion
    /// also need the item available. The explosion sets the private explodeOnThrow flag before
    /// calling the grenade's explode method.
    /// </summary>
    private static void Finish(Reservation slot, bool allowBurst = true)
    {
        slot.Restore();
        if (!Available(slot.Item)) return;
        AbilityWorld.SetItemPosition(slot.Item, GhostWorld.VectorOf(slot.Effect.Position), true);
        if (allowBurst && slot.Effect.Preset == Burst && IsEgg(slot.Item))
        {
            var egg = (StunGrenadeItem)slot.Item;
            ExplodeOnThrow(egg) = true;
            Explode(egg, true);
        }
    }

    /// <summary>
    /// Remembers an item's rotation, grab flags and the colliders it switched off, so Restore can
    /// undo them.
    /// </summary>
    private sealed class Reservation
    {
        public Packet Effect;
        public Packet Pose;
        public uint PoseRevision;
        public uint UseCount;
        public double NextUse, SwingUntil;
        public readonly Quaternion Rotation;
        public readonly GrabbableObject Item;
        public readonly float ThrowRadius;
        private readonly bool grabbable, enemyGrabbable;
        private readonly List<Collider> colliders = new();

        public Reservation(Packet effect, GrabbableObject item)
        {
            Effect = effect;
            Item = item;
            Rotation = item.transform.rotation;
            grabbable = item.grabbable;
            enemyGrabbable = item.grabbableToEnemies;
            item.grabbable = item.grabbableToEnemies = false;
            // Throw radius is the largest horizontal half-size (the smaller of the x and z
            // extents) among solid enabled colliders, at least .12 and at most .42. Trigger
            // colliders are switched off too but don't affect the radius.
            var radius = .12f;
            foreach (var collider in item.propColliders ?? Array.Empty<Collider>())
            {
                if (!collider || !collider.enabled) continue;
                var extents = collider.bounds.extents;
                if (!collider.isTrigger) radius = Mathf.Max(radius, Mathf.Min(extents.x, extents.z));
                colliders.Add(collider);
                collider.enabled = false;
            }
            ThrowRadius = Mathf.Min(radius, .42f);
        }

        public void Restore()
        {
            if (!Available(Item)) return;
            Item.transform.rotation = Rotation;
            // Re-enables only the colliders this reservation disabled, skipping any that were
            // destroyed.
            foreach (var collider in colliders) if (collider) collider.enabled = true;
            Item.grabbable = grabbable;
            Item.grabbableToEnemies = enemyGrabbable;
        }
    }

    /// <summary>
    /// Takeable items are available, grabbable and settled on the ground; bodies, docked lung props
    /// and grenades with a pulled or pulling pin are excluded, though eggs pass.
    /// </summary>
    private static bool CanTake(GrabbableObject item)
        => Available(item) && item.grabbable && (item.reachedFloorTarget || item.hasHitGround)
        && item is not RagdollGrabbableObject
        && (item is not LungProp lung || (!lung.isLungDocked && !lung.isLungDockedInElevator))
        && (item is not StunGrenadeItem grenade || IsEgg(grenade) || (!grenade.pinPulled && !grenade.inPullingPinAnimation));
    /// <summary>
    /// False for destroyed, unspawned or deactivated items, and for any item held, pocketed or
    /// parented by a player or enemy.
    /// </summary>
    private static bool Available(GrabbableObject item)
        => item && item.IsSpawned && item.itemProperties && !item.deactivated && !item.isHeld
        && !item.isPocketed && !item.isHeldByEnemy && !item.heldByPlayerOnServer
        && !item.playerHeldBy && !item.parentObject;
    /// <summary>
    /// An egg is a scrap stun grenade that explodes on collision, needs no pin pulled, is not in
    /// the pin animation and hasn't exploded yet.
    /// </summary>
    private static bool IsEgg(GrabbableObject item)
        => item is StunGrenadeItem grenade && item.itemProperties.isScrap && grenade.explodeOnCollision
        && grenade.dontRequirePullingPin && !grenade.inPullingPinAnimation && !grenade.hasExploded;
    /// <summary>
    /// False when the round has no ship bounds, so both sides of the comparison in Release then
    /// match.
    /// </summary>
    private static bool IsAboard(StartOfRound round, Vector3 point)
        => round.shipBounds && round.shipBounds.bounds.Contains(point);
}
