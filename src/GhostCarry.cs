/*
 * Ghost carrying runs as a reservation protocol: Take, Move, Use and Release only build packets
 * from the local view, and carry state changes only when Apply receives a packet, so each peer
 * runs the same acceptance checks. An accepted Reserve puts a Reservation into held under the
 * holder's id, which turns off the object's colliders and grab flags. Pose packets feed Tick,
 * which moves the object toward the latest pose each frame. A release moves the target into
 * dropped and either finishes it at once or parks it in flying, where Tick interpolates it to the
 * landing before Finish restores it. ActiveEffects replays this state to peers, Clear undoes it,
 * and GhostCarryClearance supplies mesh bounds and a hold offset that keeps large items off the
 * crosshair.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ZendeRen;

// Ghosts can carry and use facility items, but the shared simulation still has one lawful dispatcher and one tracked detonator.
internal sealed class GhostCarry {
	public const byte ThrowRequest = 1;
	public const byte UseRequest = 2;
	public const byte DropRequest = 3;
	/// <summary>
	/// Apply handles presets 8 and 9 first and then treats every preset of 5 or more as a use, so
	/// the use codes must stay between Activate and Unavailable.
	/// </summary>
	public const byte Activate = 5;
	public const byte ActivateOn = 6;
	public const byte ActivateHit = 7;
	/// <summary>
	/// Drop, Toss and Burst end a reservation; Burst is a toss whose egg detonates on landing.
	/// </summary>
	const byte Reserve = 1, Drop = 2, Toss = 3, Burst = 4;
	const byte Unavailable = 8, PlacedMine = 9;

	/// <summary>
	/// A Toss or Burst packet's Until is its send time plus this, and Tick interpolates the flight
	/// over it.
	/// </summary>
	const float FlightSeconds = 0.42f;
	const float SwingSeconds = 0.34f;
	/// <summary>
	/// Take draws each hold time uniformly between these bounds, and ShouldDrop turns true once it
	/// has passed.
	/// </summary>
	const double MinHoldSeconds = 10;
	const double MaxHoldSeconds = 15;
	/// <summary>
	/// Finish uses these private grenade members to detonate a Burst egg.
	/// </summary>
	static readonly AccessTools.FieldRef<StunGrenadeItem, bool> ExplodeOnThrow = AccessTools.FieldRefAccess<StunGrenadeItem, bool>("explodeOnThrow");
	static readonly Action<StunGrenadeItem, bool> Explode = AccessTools.MethodDelegate<Action<StunGrenadeItem, bool>>(AccessTools.Method(typeof(StunGrenadeItem), "ExplodeStunGrenade", [typeof(bool)]));
	/// <summary>
	/// held is keyed by holder id and flying by target NetworkObjectId; a target still in flying
	/// cannot be reserved again.
	/// </summary>
	readonly Dictionary<ulong, Reservation> held = new(), flying = new();
	/// <summary>
	/// Holds finished flight keys so Tick can remove them after it has enumerated flying.
	/// </summary>
	readonly List<ulong> arrived = [];
	/// <summary>
	/// Targets that cannot be taken again until Clear: released objects, items reported Unavailable
	/// and placed mines.
	/// </summary>
	readonly HashSet<NetworkBehaviour> dropped = [];
	/// <summary>
	/// Last placement packet per mine, replayed by ActiveEffects.
	/// </summary>
	readonly Dictionary<Landmine, Packet> placedMines = [];
	readonly System.Random holdRandom = new();
	/// <summary>
	/// Reservation number; every later packet for a hold must carry the same Number to match it.
	/// </summary>
	uint nextReservation;

	/// <summary>
	/// Live state of one carried object: the accepted packet, the latest pose, and the colliders
	/// and grab flags it switched off so Restore can switch them back.
	/// </summary>
	sealed class Reservation {
		public Packet Effect, Pose;
		public readonly bool StaysInside;
		public Vector3 SafeDrop;
		public uint PoseRevision, UseCount;
		public double NextUse, SwingUntil;
		public readonly Quaternion Rotation;
		public readonly GrabbableObject Item;
		public readonly Landmine Mine;
		public readonly NetworkBehaviour Target;
		public readonly Transform Transform;
		public readonly float ThrowRadius;
		public readonly Bounds MeshBounds;
		public readonly Vector3 Scale;
		readonly bool grabbable, enemyGrabbable;
		readonly List<Collider> colliders = [];
		public Reservation(Packet effect, GrabbableObject item, Landmine mine) {
			Effect = effect;
			// Ready is set by Take from whether the holder was in the facility, so containment
			// follows the pickup side.
			StaysInside = effect.Ready;
			// Starts at the pickup point; Move advances it to the last valid floor under the held
			// object.
			SafeDrop = GhostWorld.VectorOf(effect.Position);
			Item = item;
			Mine = mine;
			Target = item ? item : mine;
			Transform = item ? item.transform : mine.NetworkObject.transform;
			Rotation = Transform.rotation;
			Scale = Transform.lossyScale;
			if (item) MeshBounds = GhostCarryClearance.RendererBounds(Transform);
			if (item) {
				grabbable = item.grabbable; enemyGrabbable = item.grabbableToEnemies;
				item.grabbable = item.grabbableToEnemies = false;
			}
			// The radius grows to the smaller horizontal half-extent of the widest solid collider:
			// extents x .5, z .2 give .2. It is then capped at .42.
			float radius = mine ? 0.28f : 0.12f;
			// Only colliders enabled at pickup are recorded and disabled, so Restore re-enables
			// exactly those and no others.
			foreach (var collider in mine ? Transform.GetComponentsInChildren<Collider>() : item.propColliders ?? Array.Empty<Collider>())
				if (collider && collider.enabled) {
					if (!collider.isTrigger) { var extent = collider.bounds.extents; radius = Mathf.Max(radius, Mathf.Min(extent.x, extent.z)); }
					colliders.Add(collider); collider.enabled = false;
				}
			ThrowRadius = Mathf.Min(radius, .42f);
		}
		public void SetPosition(Vector3 point, bool sync = true) {
			// Items move through AbilityWorld; mines move their transform, and SyncTransforms lets
			// the next raycasts see the new spot.
			if (Item) AbilityWorld.SetItemPosition(Item, point, sync);
			else { Transform.position = point; if (sync) Physics.SyncTransforms(); }
		}
		public void Restore() {
			// When the object was taken by a player or enemy in the meantime, its rotation,
			// colliders and flags are left to the new holder.
			if (!Target || Item && !Available(Item) || Mine && !GhostMine.Available(Mine)) return;
			Transform.rotation = Rotation;
			foreach (var collider in colliders) if (collider) collider.enabled = true; // normal scrap then falls to the floor.
			if (Item) { Item.grabbable = grabbable; Item.grabbableToEnemies = enemyGrabbable; }
		}
	}

	public bool HasFacilityItem(ulong holder) => held.TryGetValue(holder, out var slot) && slot.StaysInside;
	public bool HasItem(ulong holder) => held.ContainsKey(holder);
	public Item HeldItemProperties(ulong holder) => held.TryGetValue(holder, out var slot) && slot.Item ? slot.Item.itemProperties : null;
	public bool CanThrowItem(ulong holder) => held.TryGetValue(holder, out var slot) && slot.Item;
	public bool CanUseItem(ulong holder) => held.TryGetValue(holder, out var slot) && GhostItemUse.Supports(slot.Item);
	public bool CanTake(Collider target) { return FindTarget(target) != null; }
	public bool IsCarryingMine(Landmine mine) { foreach (var slot in held.Values) if (slot.Mine == mine) return true; return false; }
	/// <summary>
	/// Prefers a grabbable item on the collider's parent chain, then a mine that is neither placed,
	/// carried, nor refused by GhostMine.CanMove.
	/// </summary>
	NetworkBehaviour FindTarget(Collider collider) {
		if (!collider) return null;
		var item = collider.GetComponentInParent<GrabbableObject>();
		if (CanTake(item)) return item;
		var mine = GhostMine.Find(collider);
		return mine && !dropped.Contains(mine) && !IsCarryingMine(mine) && GhostMine.CanMove(mine) ? mine : null;
	}
	/// <summary>
	/// Only builds a Reserve request. If two ghosts reach for one item, the first Reserve applied
	/// clears the item's grabbable flag and Apply rejects the second.
	/// </summary>
	public Packet Take(ulong holder, Collider target, uint round, bool inFacility, double now) {
		var item = FindTarget(target);
		if (!item || held.ContainsKey(holder)) return null;
		// Until is now plus 10 to 15 seconds: a random draw of .4 gives now + 12.
		return new Packet { Type = Message.WorldEffect, Ability = Ability.Carry, Preset = Reserve, Actor = holder, Target = item.NetworkObjectId, Round = round, Number = ++nextReservation, Until = now + MinHoldSeconds + (holdRandom.NextDouble() * (MaxHoldSeconds - MinHoldSeconds)), Ready = inFacility, Position = GhostWorld.PointOf(item is Landmine mine ? mine.NetworkObject.transform.position : item.transform.position) };
	}
	/// <summary>
	/// True only once a pose exists and a door lies between the eye and the last pose, with .06
	/// clearance.
	/// </summary>
	public bool SeparatedByDoor(ulong holder, StartOfRound round, Vector3 eye) { return held.TryGetValue(holder, out var slot) && slot.Pose != null && Available(slot) && GhostDoorway.BlocksItem(round, eye, LastPosition(slot), .06f); }
	/// <summary>
	/// Builds a CarryPose; receivers accept it only if revision exceeds the last one they applied.
	/// </summary>
	public Packet Move(ulong holder, StartOfRound round, Vector3 eye, Quaternion view, GhostGrip grip, GhostWorld world, uint revision) {
		if (!held.TryGetValue(holder, out var slot) || !Available(slot)) return null;
		Pose(slot, round, eye, view, grip, world, out var destination, out var rotation);
		// SafeDrop moves only when the pose shifted more than 5 cm (.0025 squared) and a valid
		// floor lies below.
		if ((destination - LastPosition(slot)).sqrMagnitude > .0025f && TryDropFloor(slot, round, destination, world, slot.StaysInside, out var floor)) slot.SafeDrop = floor;
		return new Packet { Type = Message.CarryPose, Round = slot.Effect.Round, Actor = holder, Target = slot.Effect.Target, Number = slot.Effect.Number, Motion = revision, Position = GhostWorld.PointOf(destination), Direction = GhostWorld.PointOf(rotation.eulerAngles) };
	}
	/// <summary>
	/// Items use the grip offset plus their own position and rotation offsets; mines sit at a fixed
	/// offset right, below and ahead of the view.
	/// </summary>
	static void Pose(Reservation slot, StartOfRound round, Vector3 eye, Quaternion view, GhostGrip grip, GhostWorld world, out Vector3 position, out Quaternion rotation) {
		var itemProperties = slot.Item ? slot.Item.itemProperties : null;
		var gripRotation = view * grip.Rotation;
		rotation = itemProperties ? gripRotation * Quaternion.Euler(itemProperties.rotationOffset) : view;
		var delta = itemProperties ? view * grip.Offset + gripRotation * itemProperties.positionOffset : view * new Vector3(.26f, -.47f, .82f);
		if (itemProperties) delta = GhostCarryClearance.KeepCrosshairClear(delta, rotation, view, slot.MeshBounds, slot.Scale);
		position = eye + delta;
		// A sphere cast of ThrowRadius from the eye stops the object 4 cm short of the first solid
		// surface.
		if (delta.sqrMagnitude > .0001f && Physics.SphereCast(eye, slot.ThrowRadius, delta, out var hit, delta.magnitude, GhostMotor.CollisionMask(round), QueryTriggerInteraction.Ignore)) position = eye + delta.normalized * Mathf.Max(0, hit.distance - .04f);
		var start = LastPosition(slot);
		if (GhostDoorway.BlocksItem(round, start, position, slot.ThrowRadius) || slot.StaysInside && !StaysInside(world, PickupPosition(slot), start, position)) position = start; // body door owns the item too.
	}
	public void Move(Packet pose) {
		// Poses from another reservation, or with an equal or older revision, are ignored, so
		// duplicates and reordering have no effect.
		if (!held.TryGetValue(pose.Actor, out var slot) || pose.Number != slot.Effect.Number || pose.Target != slot.Effect.Target || pose.Motion <= slot.PoseRevision) return;
		slot.PoseRevision = pose.Motion; slot.Pose = pose;
	}
	/// <summary>
	/// The .9 s cooldown is kept locally; GhostItemUse.TryUse fills the packet and decides whether
	/// a use happens.
	/// </summary>
	public Packet Use(ulong holder, PlayerControllerB player, StartOfRound round, Vector3 eye, Vector3 direction, double now) {
		if (!held.TryGetValue(holder, out var slot) || !Available(slot) || now < slot.NextUse) return null;
		var packet = new Packet { Type = Message.WorldEffect, Ability = Ability.Carry, Preset = Activate, Round = slot.Effect.Round, Number = slot.Effect.Number, Actor = holder, Target = slot.Effect.Target, Position = GhostWorld.PointOf(LastPosition(slot)), Until = slot.Effect.Until };
		if (!GhostItemUse.TryUse(slot.Item, player, round, eye, direction, packet)) return null;
		slot.NextUse = now + GhostItemUse.Interval;
		return packet;
	}
	/// <summary>
	/// Chooses toss or drop and the landing spot, returning a packet; Apply carries it out.
	/// </summary>
	public Packet Release(ulong holder, StartOfRound round, Vector3 position, Vector3 direction, GhostWorld world, double now, bool keepInside, bool useSafeDrop = false) {
		if (!held.TryGetValue(holder, out var slot)) return null;
		var item = slot.Item;
		var from = LastPosition(slot);
		var pickup = PickupPosition(slot);
		var floorSpot = slot.SafeDrop;
		var mask = GhostMotor.CollisionMask(round);
		// Mines are never tossed, and a direction far from unit length, such as zero, means a
		// plain drop.
		bool toss = !slot.Mine && direction.sqrMagnitude > .9f;
		bool contained = keepInside || slot.StaysInside;
		if (toss) {
			// Heavier items fly shorter: weight 4 gives 7 / 2 = 3.5 m, and weights below 1 still
			// give 7 m.
			float distance = 7f / Mathf.Sqrt(Mathf.Max(1, item ? item.itemProperties.weight : 1));
			var raw = position + direction * distance;
			if (Physics.SphereCast(position, slot.ThrowRadius, direction, out var wall, distance, mask, QueryTriggerInteraction.Ignore)) raw = position + direction * Mathf.Max(0, wall.distance - .14f);
			// A toss needs a floor within 28 m below, containment, the same ship side as the
			// pickup, at least about .39 m of travel, a clear line to 12 cm above the landing, and
			// no door; failing any, it becomes a drop.
			toss = TryDropFloor(slot, round, raw, world, contained, out var landing, 28f) && (!contained || StaysInside(world, pickup, from, landing)) && IsAboard(round, pickup) == IsAboard(round, landing) && (landing - from).sqrMagnitude >= .15f && !Physics.Linecast(from, landing + Vector3.up * .12f, mask, QueryTriggerInteraction.Ignore) && !GhostDoorway.BlocksItem(round, from, landing, slot.ThrowRadius);
			if (toss) floorSpot = landing;
		}
		if (!toss) {
			// Drop tries the floor under the given position, then under the last pose, then keeps
			// SafeDrop; useSafeDrop goes straight to SafeDrop.
			if (!useSafeDrop && TryDropFloor(slot, round, position, world, contained, out var spot) && (!contained || StaysInside(world, pickup, from, spot)) && !GhostDoorway.BlocksItem(round, from, spot, slot.ThrowRadius)) floorSpot = spot;
			else if (!useSafeDrop && TryDropFloor(slot, round, from, world, contained, out spot)) floorSpot = spot;
			if (slot.Mine && GhostMine.Occupied(floorSpot)) floorSpot = FindMineLanding(slot, round, world, contained, from, pickup);
		}
		byte preset = toss ? Toss : Drop;
		if (toss && IsEgg(item)) {
			var egg = (StunGrenadeItem)item;
			// Seeded from the map seed and the start's whole-unit x and z, so one throw spot
			// always rolls the same; the chosen preset travels in the packet.
			var random = new System.Random(round.randomMapSeed + 10 + (int)from.x + (int)from.z);
			if (random.Next(0, 100) <= egg.chanceToExplode) preset = Burst;
		}
		// Direction carries the flight start and Position the landing; a drop's Until is now, so
		// Apply finishes it at once.
		return new Packet { Type = Message.WorldEffect, Ability = Ability.Carry, Preset = preset, Actor = holder, Target = slot.Effect.Target, Round = slot.Effect.Round, Number = slot.Effect.Number, Until = now + (toss ? FlightSeconds : 0), Position = GhostWorld.PointOf(floorSpot), Direction = GhostWorld.PointOf(from) };
	}
	/// <summary>
	/// Branch order matters: PlacedMine and Unavailable must be handled before the preset
	/// comparison against Activate.
	/// </summary>
	public void Apply(Packet effect, double now) {
		if (effect.Preset == PlacedMine) {
			var placed = GhostWorld.Resolve<Landmine>(effect.Target);
			if (GhostMine.Available(placed)) {
				dropped.Add(placed);
				placedMines[placed] = effect;
				placed.NetworkObject.transform.position = GhostWorld.VectorOf(effect.Position);
				Physics.SyncTransforms();
			}
			return;
		}
		var item = GhostWorld.Resolve<GrabbableObject>(effect.Target);
		if (effect.Preset == Unavailable) { if (item) dropped.Add(item); return; } // actor disconnect withdraws their reservation.
		if (effect.Preset == Reserve) {
			var mine = item ? null : GhostWorld.Resolve<Landmine>(effect.Target);
			NetworkBehaviour target = item ? item : mine;
			if (!(item ? Available(item) && item.grabbable : GhostMine.Available(mine)) || dropped.Contains(target) || held.ContainsKey(effect.Actor) || flying.ContainsKey(effect.Target) || mine && IsCarryingMine(mine)) return; // duped acceptance must not create two simulations.
			held.Add(effect.Actor, new(effect, item, mine));
			return;
		}
		// Every later packet must match the holder's current reservation by both target and
		// number.
		if (!held.TryGetValue(effect.Actor, out var slot) || slot.Effect.Target != effect.Target || slot.Effect.Number != effect.Number) return;
		if (effect.Preset >= Activate) {
			// For a mine, item resolves to null and use packets do nothing.
			if (Available(item)) {
				AbilityWorld.SetItemPosition(item, GhostWorld.VectorOf(effect.Position), false);
				GhostItemUse.Apply(item, effect.Preset, ++slot.UseCount);
				if (item is Shovel) slot.SwingUntil = now + SwingSeconds;
			}
			return;
		}
		// Removed from held before the availability check, so even a denied release ends the
		// reservation.
		held.Remove(effect.Actor);
		if (!Available(slot)) { slot.Restore(); return; } // another ghost beat us to it; denial, never a second item.
		dropped.Add(slot.Target); // claim the item before withdrawing a possibly immediate pose/arrival packet.
		if (slot.Mine) placedMines[slot.Mine] = new Packet { Type = Message.WorldEffect, Ability = Ability.Carry, Round = effect.Round, Preset = PlacedMine, Target = effect.Target, Position = effect.Position };
		slot.Effect = effect; // late flight starts from the request's actual direction.
		// A drop, or a toss arriving after its flight time, finishes immediately; otherwise Tick
		// flies it.
		if (effect.Preset == Drop || effect.Until <= now) Finish(slot); else flying[effect.Target] = slot;
	}
	public bool ShouldDrop(ulong holder, double now) { return held.TryGetValue(holder, out var slot) && (now >= slot.Effect.Until || !Available(slot)); }
	/// <summary>
	/// Emits unavailable markers, then placements, then each reservation followed by its pose,
	/// which Move accepts only after the reservation exists.
	/// </summary>
	public IEnumerable<Packet> ActiveEffects(uint round) {
		foreach (var target in dropped) if (target is GrabbableObject item && item && target.IsSpawned) yield return new Packet { Type = Message.WorldEffect, Ability = Ability.Carry, Round = round, Preset = Unavailable, Target = target.NetworkObjectId }; // protect the footprint, never the inventory state.
		foreach (var placed in placedMines) if (GhostMine.Available(placed.Key)) yield return placed.Value; // preserve late placement independently of the reserve/flight packets.
		foreach (var slot in held.Values) { yield return slot.Effect; if (slot.Pose != null) yield return slot.Pose; }
	}
	public void Tick(double now, ulong localPlayer, PlayerControllerB player, GhostGrip grip, StartOfRound round, GhostWorld world) {
		// Frame-rate independent smoothing: at 60 fps, 1 − e^(−19/60) ≈ .27 of the remaining gap
		// per frame.
		float follow = 1 - Mathf.Exp(-19f * Time.unscaledDeltaTime);
		foreach (var slot in held.Values)
			if (slot.Pose != null && Available(slot)) {
				Vector3 at = GhostWorld.VectorOf(slot.Pose.Position);
				var rotation = Quaternion.Euler(GhostWorld.VectorOf(slot.Pose.Direction));
				var factor = follow;
				// The local holder recomputes the pose from the live camera and snaps with factor
				// 1 instead of trailing its own packets.
				if (slot.Effect.Actor == localPlayer && player && player.gameplayCamera && round) { var camera = player.gameplayCamera.transform; Pose(slot, round, camera.position, camera.rotation, grip, world, out at, out rotation); factor = 1; }
				var current = slot.Transform.position;
				// Gaps over 4 m (16 squared) snap; a door between the current spot and the target
				// keeps the object where it is.
				if (!round || !GhostDoorway.BlocksItem(round, current, at, slot.ThrowRadius)) slot.SetPosition((at - current).sqrMagnitude > 16 ? at : Vector3.Lerp(current, at, factor), false);
				// The swing tilt rises from 0 to 75 degrees halfway through the 0.34 s and back to
				// 0 at the end.
				float swing = now < slot.SwingUntil ? Mathf.Sin((1 - (float)(slot.SwingUntil - now) / SwingSeconds) * Mathf.PI) * 75 : 0;
				slot.Transform.rotation = Quaternion.Slerp(slot.Transform.rotation, rotation * Quaternion.Euler(swing, 0, 0), factor);
			}
		arrived.Clear();
		foreach (var pair in flying) {
			var slot = pair.Value; var effect = slot.Effect;
			if (!Available(slot) || now >= effect.Until) { Finish(slot); arrived.Add(pair.Key); continue; }
			// With .21 s left of .42, t = .5 and the object is halfway from start to landing.
			float t = Mathf.Clamp01((float)(1 - (effect.Until - now) / FlightSeconds));
			slot.SetPosition(Vector3.Lerp(GhostWorld.VectorOf(effect.Direction), GhostWorld.VectorOf(effect.Position), t));
		}
		// Removal waits until after the loop because flying cannot change while it is enumerated.
		foreach (var key in arrived) flying.Remove(key);
	}
	public void Clear() {
		// Held objects go back to their pickup point; flights finish without sound or detonation.
		foreach (var slot in held.Values) { if (Available(slot)) slot.SetPosition(GhostWorld.VectorOf(slot.Effect.Position)); slot.Restore(); }
		foreach (var slot in flying.Values) Finish(slot, false);
		held.Clear(); dropped.Clear(); placedMines.Clear(); flying.Clear();
	}
	/// <summary>
	/// Places the object at its final position and restores it; sound and egg detonation follow
	/// only if the object is still available and playLanding is set.
	/// </summary>
	static void Finish(Reservation slot, bool playLanding = true) {
		bool present = Available(slot);
		if (present) slot.SetPosition(GhostWorld.VectorOf(slot.Effect.Position));
		slot.Restore();
		if (!present || !slot.Item) return;
		if (playLanding && slot.Item.itemProperties.dropSFX && slot.Item.TryGetComponent<AudioSource>(out _) && RoundManager.Instance && StartOfRound.Instance) slot.Item.PlayDropSFX();
		if (playLanding && slot.Effect.Preset == Burst && IsEgg(slot.Item)) { var egg = (StunGrenadeItem)slot.Item; ExplodeOnThrow(egg) = true; Explode(egg, true); }
	}
	/// <summary>
	/// Items must have landed. Ragdolls and docked lungs are excluded, and so are grenades with
	/// their pin pulled or being pulled, unless they are eggs.
	/// </summary>
	bool CanTake(GrabbableObject item) { return Available(item) && !dropped.Contains(item) && item.grabbable && (item.reachedFloorTarget || item.hasHitGround) && item is not RagdollGrabbableObject && (item is not LungProp lung || !lung.isLungDocked && !lung.isLungDockedInElevator) && (item is not StunGrenadeItem grenade || IsEgg(grenade) || !grenade.pinPulled && !grenade.inPullingPinAnimation); }
	static bool Available(Reservation slot) => slot.Mine ? GhostMine.Available(slot.Mine) : Available(slot.Item);
	/// <summary>
	/// An item counts as available only while spawned, active, unparented, and not held, pocketed
	/// or carried by a player or enemy.
	/// </summary>
	static bool Available(GrabbableObject item) => item && item.IsSpawned && item.itemProperties && !item.deactivated && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy && !item.heldByPlayerOnServer && !item.playerHeldBy && !item.parentObject;
	static bool IsEgg(GrabbableObject item) { return item is StunGrenadeItem egg && item.itemProperties.isScrap && egg.explodeOnCollision && egg.dontRequirePullingPin && !egg.inPullingPinAnimation && !egg.hasExploded; }
	static Vector3 PickupPosition(Reservation slot) { return GhostWorld.VectorOf(slot.Effect.Position); }
	/// <summary>
	/// The last pose if one arrived, else the pickup point.
	/// </summary>
	static Vector3 LastPosition(Reservation slot) { return slot.Pose == null ? PickupPosition(slot) : GhostWorld.VectorOf(slot.Pose.Position); }
	/// <summary>
	/// Casts down from 15 cm above the point, 5 m by default, and accepts only floors whose
	/// normal.y is at least .55, about 57 degrees of slope at most.
	/// </summary>
	static bool TryDropFloor(Reservation slot, StartOfRound round, Vector3 point, GhostWorld world, bool keepInside, out Vector3 landing, float distance = 5) {
		landing = default;
		if (!Available(slot) || !Physics.Raycast(point + Vector3.up * .15f, Vector3.down, out var hit, distance, GhostMotor.CollisionMask(round), QueryTriggerInteraction.Ignore) || hit.normal.y < .55f) return false;
		// Items rest at their own verticalOffset above the hit, mines at 4 cm.
		landing = hit.point + Vector3.up * (slot.Item ? slot.Item.itemProperties.verticalOffset : .04f);
		return (!slot.Mine || !GhostMine.Occupied(landing)) && (!keepInside || StaysInside(world, PickupPosition(slot), point, landing)) && !GhostDoorway.BlocksItem(round, point, landing, slot.ThrowRadius);
	}
	/// <summary>
	/// Tries eight spokes 45 degrees apart on rings spaced .6 m around the pickup point and returns
	/// the first valid landing.
	/// </summary>
	static Vector3 FindMineLanding(Reservation slot, StartOfRound round, GhostWorld world, bool keepInside, Vector3 from, Vector3 origin) {
		for (int ring = 1; ring <= 3; ring++)
			for (int spoke = 0; spoke < 8; spoke++) {
				var candidate = origin + Quaternion.Euler(0, spoke * 45, 0) * Vector3.forward * (ring * .6f);
				if (TryDropFloor(slot, round, candidate, world, keepInside, out var landing) && !GhostDoorway.BlocksItem(round, from, landing, slot.ThrowRadius)) return landing;
			}
		return origin; // there is no lawful mine landing here; stale-slot denial, never overlap.
	}
	/// <summary>
	/// With an origin outside the facility, the move counts as inside only when origin, end and
	/// ground all lie below y = −70.
	/// </summary>
	static bool StaysInside(GhostWorld world, Vector3 origin, Vector3 end, Vector3 ground) {
		if (!world.InFacility(origin)) return origin.y < -70 && end.y < -70 && ground.y < -70;
		if (!world.InFacility(ground)) return false; // aboard in -> outside is denied, exactly as for bodies.
		// Samples 25, 50, 75 and 100 percent of the way from ground to end; any sample outside the
		// facility fails.
		for (int i = 1; i <= 4; i++) if (!world.InFacility(Vector3.Lerp(ground, end, i * .25f))) return false;
		return true;
	}
	/// <summary>
	/// False when the ship has no bounds.
	/// </summary>
	static bool IsAboard(StartOfRound round, Vector3 point) { return round.shipBounds && round.shipBounds.bounds.Contains(point); }
}

// Hold geometry must be existing gameplay state, not predicted motion: map either full orthogonal x/y/z mesh extent to screen.
internal static class GhostCarryClearance {
	/// <summary>
	/// Radius is the crosshair clearance, NearFaceDistance the minimum forward distance of the near
	/// face, and MaxDrop the largest downward shift.
	/// </summary>
	const float Radius = .075f, NearFaceDistance = .23f, MaxDrop = .6f;
	/// <summary>
	/// Returns the item-space box around the eight corners of each enabled mesh or skinned
	/// renderer; with no such renderer it is a zero-size box at the origin.
	/// </summary>
	public static Bounds RendererBounds(Transform item) {
		Bounds bounds = default;
		bool found = false;
		foreach (var renderer in item.GetComponentsInChildren<Renderer>()) if (renderer.enabled && renderer is MeshRenderer or SkinnedMeshRenderer) {
			var mesh = renderer.localBounds;
			var local = item.worldToLocalMatrix * renderer.localToWorldMatrix;
			for (int bit = 0; bit < 8; bit++) {
				var signed = new Vector3((bit & 1) == 0 ? -mesh.extents.x : mesh.extents.x, (bit & 2) == 0 ? -mesh.extents.y : mesh.extents.y, (bit & 4) == 0 ? -mesh.extents.z : mesh.extents.z);
				var point = local.MultiplyPoint3x4(mesh.center + signed);
				if (found) bounds.Encapsulate(point); else { bounds = new(point, Vector3.zero); found = true; }
			}
		}
		return bounds;
	}
	public static Vector3 KeepCrosshairClear(Vector3 delta, Quaternion rotation, Quaternion view, Bounds mesh, Vector3 scale) {
		var size = Vector3.Scale(mesh.size, scale);
		// Items whose largest scaled dimension is under .55 keep their offset unchanged.
		if (Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) < .55f) return delta;
		var cameraBasis = Quaternion.Inverse(view);
		var gripBasis = cameraBasis * rotation;
		// Works in camera space: point is the scaled mesh centre and reach its half-extents
		// projected onto the camera axes.
		var point = cameraBasis * delta + gripBasis * Vector3.Scale(mesh.center, scale);
		var reach = Abs(gripBasis * (Vector3.right * size.x * .5f)) + Abs(gripBasis * (Vector3.up * size.y * .5f)) + Abs(gripBasis * (Vector3.forward * size.z * .5f));
		// Pushes the item forward until its near face is .23 ahead of the camera, by 0 to .5 m.
		float distance = Mathf.Clamp(NearFaceDistance - point.z + reach.z, 0, 0.5f);
		float drop = 0;
		// An item centred at y −.1 with reach .2 covering the crosshair drops by −.1 + .2 + .075 =
		// .175, leaving its top .075 below the centre.
		if (Mathf.Abs(point.x) - reach.x < Radius && point.y - reach.y < Radius) drop = Mathf.Clamp(point.y + reach.y + Radius, 0, MaxDrop);
		return delta + view * new Vector3(0, -drop, distance);
	}
	static Vector3 Abs(Vector3 v) { return new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
}
