// The ghost's abilities scenes, run from Program while the local player is a ghost: a stand-in
// object is placed in front of the ghost's eye and the ghost presses Interact (or its wall key).
// The builders are shared with tests/AbilityTests.cs.
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Builds the objects each ghost ability acts on, always measured from the local player's camera,
/// and runs the scenes in Run one after another. Each scene builds its target, presses a key
/// through Level, prints the state it reads back, then destroys the target with Drop before the
/// next scene starts, so a later scene never aims at an earlier scene's leftovers.
/// </summary>
public static class Abilities
{
    /// <summary>
    /// Every builder that takes an ahead distance measures it along this transform's forward
    /// vector, so where an object lands depends on where the camera looks at the moment it is
    /// built.
    /// </summary>
    static Transform Eye(Level level) => level.Player.gameplayCamera.transform;

    // A spawned stand-in with a box collider, centred ahead of the ghost's eye.
    public static GameObject Place(Level level, string name, float ahead, Vector3 size)
    {
        // The object is centred at eye plus forward times ahead: with the eye at (0, 1.6, 0)
        // looking along +z and ahead 1.5, it sits at (0, 1.6, 1.5).
        GameObject thing = new GameObject(name);
        thing.transform.position = Eye(level).position + Eye(level).forward * ahead;
        // The collider's size is its full extent around the object's centre, so a size of (2, 3,
        // 0.2) reaches 1 m to each side and 1.5 m up and down from that point.
        thing.AddComponent<BoxCollider>().size = size;
        // Spawning comes last, after the collider is in place; callers then add their own
        // components to the returned object.
        thing.AddComponent<NetworkObject>().Spawn();
        return thing;
    }

    // A press trigger (an InteractTrigger on a trigger collider) ahead of the ghost, with an optional
    // animation that the game's button plays.
    static InteractTrigger Button(Level level, string name, float ahead, string animation = null)
    {
        // A 0.4 by 0.4 by 0.2 m plate, made a trigger so it does not block the ghost.
        GameObject thing = Place(level, name, ahead, new Vector3(0.4f, 0.4f, 0.2f));
        thing.GetComponent<Collider>().isTrigger = true;
        // Without an animation string there is no AnimatedObjectTrigger, so callers that fetch one
        // afterwards (ShipDoor and Closet) always pass an animation.
        if (animation != null)
        {
            AnimatedObjectTrigger animated = thing.AddComponent<AnimatedObjectTrigger>();
            animated.animationString = animation;
            // The animator sits on the same object as the trigger, so destroying the button's root
            // removes both.
            animated.triggerAnimator = thing.AddComponent<Animator>();
        }
        // The InteractTrigger is added last and returned; callers wire its onInteract, or fetch
        // the sibling AnimatedObjectTrigger with GetComponent.
        return thing.AddComponent<InteractTrigger>();
    }

    // Presses Interact for one frame, then lets the request reach the host and the answer return.
    public static void Interact(Level level)
    {
        level.Tap(level.Player.playerActions.Movement.Interact);
        // Every scene in Run reads its results right after this wait, so a round trip longer than
        // three frames would leave the printed state unchanged.
        level.Frames(3);
    }

    // A closed door; its animation flag is its open state.
    public static AnimatedObjectTrigger Door(Level level, float ahead = 1.5f)
    {
        // A 2 m wide, 3 m tall, 0.2 m thick slab standing across the view.
        GameObject doorway = Place(level, "Door", ahead, new Vector3(2f, 3f, 0.2f));
        // The DoorLock lets Run set isLocked between presses without building a second door.
        doorway.AddComponent<DoorLock>();
        // Run reads boolValue and the animator's "open" flag from this component after each press.
        AnimatedObjectTrigger hinge = doorway.AddComponent<AnimatedObjectTrigger>();
        hinge.triggerAnimator = doorway.AddComponent<Animator>();
        return hinge;
    }

    // A powered lamp in a dungeon tile, with one bulb of intensity 2.
    public static Light Lamp(Level level)
    {
        // The lamp is a bare Animator whose object is parented under a new object carrying
        // DunGen.Tile, so it sits inside a dungeon tile.
        Animator fixture = new GameObject("Lamp").AddComponent<Animator>();
        fixture.transform.SetParent(new GameObject("Tile", typeof(DunGen.Tile)).transform, false);
        // Parenting used worldPositionStays false and the world position is set afterwards,
        // putting the lamp 3 m along the camera's forward.
        fixture.transform.position = Eye(level).position + Eye(level).forward * 3f;
        // An empty controller is assigned before SetBool, and the "on" flag is set true for a lamp
        // that is powered.
        fixture.runtimeAnimatorController = new RuntimeAnimatorController();
        fixture.SetBool("on", true);
        // The bulb is a child at the lamp's own position; Run samples its intensity, which starts
        // at 2.
        Light bulb = new GameObject("Bulb").AddComponent<Light>();
        bulb.transform.SetParent(fixture.transform, false);
        bulb.intensity = 2f;
        // Adds the lamp to the round's powered-lights list; Run clears that list after the scene,
        // before the lamp is destroyed, so the list never holds a destroyed Animator.
        RoundManager.Instance.allPoweredLightsAnimators.Add(fixture);
        return bulb;
    }

    // The ghost presses the wall key (T), types the text and Enter (or Escape); returns the lettering drawn.
    public static TMPro.TextMeshPro Write(Level level, string text, Key end = Key.Enter)
    {
        // The key press, the typed text and the closing key are sent as separate input steps, in
        // this order.
        level.Tap(Key.T);
        Keyboard.current.Type(text);
        // Run passes Escape to leave without writing and uses the default Enter to commit the
        // text.
        level.Tap(end);
        level.Frames(3);
        // The lettering is found by its object name; when nothing was drawn, Find returns null and
        // the null-conditional returns null instead of throwing.
        return GameObject.Find("DeadButEmployed wall message")?.GetComponent<TMPro.TextMeshPro>();
    }

    /// <summary>
    /// The valve component, its animator, audio source and particle system live on an unplaced pipe
    /// object, while only the wheel is placed ahead and spawned; the wheel is then reparented under
    /// the pipe with worldPositionStays true, so it keeps its spot in front of the ghost and the
    /// pipe becomes the root that Drop destroys.
    /// </summary>
    public static SteamValveHazard Valve(Level level, float ahead = 2f)
    {
        GameObject pipe = new GameObject("Steam valve");
        SteamValveHazard valve = pipe.AddComponent<SteamValveHazard>();
        valve.triggerScript = Place(level, "Valve wheel", ahead, new Vector3(0.5f, 0.5f, 0.2f)).AddComponent<InteractTrigger>();
        valve.triggerScript.transform.SetParent(pipe.transform, true);
        // The wheel's box becomes a trigger after placement, as the plates built by Button do.
        valve.triggerScript.GetComponent<Collider>().isTrigger = true;
        // The fix interaction sits on the wheel and points back at the valve through
        // steamValveMain.
        valve.fixInteract = valve.triggerScript.gameObject.AddComponent<SteamValveFixInteraction>();
        valve.fixInteract.steamValveMain = valve;
        valve.valveAnimator = pipe.AddComponent<Animator>();
        valve.valveAudio = pipe.AddComponent<AudioSource>();
        valve.valveSteamParticle = pipe.AddComponent<ParticleSystem>();
        // One generated clip of 100 samples, one channel at 44100 Hz, serves as the blow, twist
        // and flowing sound, so every sound field is set.
        valve.steamBlowSFX = valve.valveTwistSFX = AudioClip.Create("Steam", 100, 1, 44100, false);
        valve.pipeFlowingSFX = new[] { valve.steamBlowSFX };
        return valve;
    }

    /// <summary>
    /// The turret is placed 2 m ahead and turned with LookRotation of the reversed camera forward,
    /// so its front faces back at the ghost; its animator's turretActive flag starts true, and Run
    /// reads that flag again after resetting the turret's mode.
    /// </summary>
    public static Turret Turret(Level level)
    {
        Turret turret = Place(level, "Turret", 2f, new Vector3(0.6f, 0.6f, 0.6f)).AddComponent<Turret>();
        turret.transform.rotation = Quaternion.LookRotation(-Eye(level).forward);
        turret.turretAnimator = turret.gameObject.AddComponent<Animator>();
        turret.turretAnimator.SetBool("turretActive", true);
        return turret;
    }

    // The round's mineshaft elevator, its cabin up at the top, and its bottom call button ahead.
    public static MineshaftElevatorController Elevator(Level level)
    {
        MineshaftElevatorController lift = new GameObject("Mineshaft elevator").AddComponent<MineshaftElevatorController>();
        // The elevator is spawned on the network before any of its points are built.
        lift.gameObject.AddComponent<NetworkObject>().Spawn();
        (lift.elevatorInsidePoint = new GameObject("Inside").transform).position = new Vector3(30f, 1f, 30f);
        // The inside point is at (30, 1, 30), the same spot as the bottom point below; the top is
        // at y 40, so the shaft spans 39 m.
        BoxCollider cabin = new GameObject("Cabin bounds").AddComponent<BoxCollider>();
        cabin.isTrigger = true;
        cabin.transform.SetParent(lift.elevatorInsidePoint, false);
        // The cabin bounds are a trigger box of the default 1 m size, a child of the inside point
        // at its origin.
        lift.elevatorBounds = cabin;
        (lift.elevatorTopPoint = new GameObject("Top").transform).position = new Vector3(30f, 40f, 30f);
        (lift.elevatorBottomPoint = new GameObject("Bottom").transform).position = new Vector3(30f, 1f, 30f);
        // Run sets this back to null before Drop destroys the elevator, so the round never keeps a
        // destroyed controller.
        RoundManager.Instance.currentMineshaftElevator = lift;
        // Pressing the call button invokes CallElevator on the controller through a persistent
        // listener on onInteract.
        Button(level, "Call button", 1.5f).onInteract.AddPersistentListener(lift, "CallElevator");
        return lift;
    }

    // The ship's hangar door with its open button ahead.
    public static HangarShipDoor ShipDoor(Level level)
    {
        HangarShipDoor hangar = new GameObject("Hangar door").AddComponent<HangarShipDoor>();
        // The same Animator is given to the door and to the round's shipDoorsAnimator, so both
        // read one set of flags; Run clears the round's reference after the ship scenes.
        hangar.shipDoorsAnimator = level.Round.shipDoorsAnimator = hangar.gameObject.AddComponent<Animator>();
        // The close button is created at the world origin and not placed ahead of the ghost; only
        // the open button is.
        hangar.triggerScript = new GameObject("Close button").AddComponent<InteractTrigger>();
        // The open button's AnimatedObjectTrigger plays "OpenDoor", and its onTriggerBool calls
        // PlayDoorAnimation on the door.
        Button(level, "Open button", 1.5f, "OpenDoor").GetComponent<AnimatedObjectTrigger>()
            .onTriggerBool.AddPersistentListener(hangar, "PlayDoorAnimation");
        return hangar;
    }

    // The ship's lights with their switch ahead.
    public static ShipLights ShipLights(Level level)
    {
        ShipLights lights = new GameObject("Ship lights").AddComponent<ShipLights>();
        // The lights are spawned; the switch below uses "on" as its animation and its onInteract
        // calls ToggleShipLights.
        lights.gameObject.AddComponent<NetworkObject>().Spawn();
        lights.shipLightsAnimator = lights.gameObject.AddComponent<Animator>();
        Button(level, "Light switch", 1.5f, "on").onInteract.AddPersistentListener(lights, "ToggleShipLights");
        return lights;
    }

    // The storage closet's door ahead; its animation flag is its open state.
    public static AnimatedObjectTrigger Closet(Level level)
    {
        // The closet door is the button itself, with "Open" as its animation.
        InteractTrigger door = Button(level, "Closet door", 1.5f, "Open");
        // Reparenting under a new StorageCloset object keeps the door's world position; that
        // parent becomes the root Drop destroys.
        door.transform.SetParent(new GameObject("StorageCloset").transform, true);
        // Pressing calls TriggerAnimation on the door's own AnimatedObjectTrigger, whose boolValue
        // Run prints.
        door.onInteract.AddPersistentListener(door.GetComponent<AnimatedObjectTrigger>(), "TriggerAnimation");
        return door.GetComponent<AnimatedObjectTrigger>();
    }

    // The facility's front door ahead (landing where the ghost stands) and its inside door at
    // (41.5, 2.6, 40), whose landing (40, 0, 40) faces it.
    public static EntranceTeleport[] Entrances(Level level)
    {
        // The inside door is built directly rather than through Place, so it stands at (41.5, 2.6,
        // 40) whatever the camera faces.
        GameObject back = new GameObject("Inside door");
        back.transform.position = new Vector3(41.5f, 2.6f, 40f);
        // Its box is thin along x (0.2 m), 3 m tall and 2 m wide along z.
        back.AddComponent<BoxCollider>().size = new Vector3(0.2f, 3f, 2f);
        back.AddComponent<NetworkObject>().Spawn();
        // The inside door's landing (40, 0, 40) is 1.5 m short of the door along x, and yaw 90
        // turns it toward +x, facing the door; the front door's landing is the player's position
        // when this runs.
        return new[] { Entrance(Place(level, "Front door", 1.5f, new Vector3(2f, 3f, 0.2f)), true, level.Player.transform.position, 0f),
            Entrance(back, false, new Vector3(40f, 0f, 40f), 90f) };
    }

    static EntranceTeleport Entrance(GameObject door, bool toBuilding, Vector3 point, float yaw)
    {
        EntranceTeleport entrance = door.AddComponent<EntranceTeleport>();
        // Both entrances get entranceId 1; they differ only in door, isEntranceToBuilding, point
        // and yaw.
        entrance.entranceId = 1;
        entrance.isEntranceToBuilding = toBuilding;
        entrance.entrancePoint = new GameObject(door.name + " point").transform;
        // The point is parented with worldPositionStays false and then given its world position
        // and rotation, so its local offset is whatever keeps it at that world point under the
        // door.
        entrance.entrancePoint.SetParent(door.transform, false);
        entrance.entrancePoint.position = point;
        entrance.entrancePoint.rotation = Quaternion.Euler(0f, yaw, 0f);
        return entrance;
    }

    /// <summary>
    /// Each part's root object is destroyed at once, not at frame end, so the next scene's
    /// GameObject.Find and aim never meet it. The parts must have distinct roots: reading transform
    /// from a component whose object an earlier part already destroyed throws.
    /// </summary>
    static void Drop(params Component[] parts)
    {
        foreach (Component part in parts) UnityEngine.Object.DestroyImmediate(part.transform.root.gameObject);
    }

    /// <summary>
    /// Scenes run in a fixed order; round references that builders set (the powered-lights list,
    /// the current elevator, the ship doors animator) are cleared within the scene that set them.
    /// </summary>
    public static void Run(Level level)
    {
        // Debug logging shows the host's refusals (InteractionResult failures) in the log.
        level.Loader.GetComponent<BepInEx.BaseUnityPlugin>().Config.Bind("Debug", "EnableDebugLogging", false).Value = true;
        Console.WriteLine($"== Abilities: the ghost's eye is at {Eye(level).position}, looking {Eye(level).forward}");

        Console.WriteLine("== Door: the ghost presses Interact at a closed door 1.5 m ahead, twice, then once more when it is locked");
        AnimatedObjectTrigger hinge = Door(level);
        Interact(level);
        // The door's state is printed after each press, the third press coming after the lock is
        // set.
        Console.WriteLine($"door open: {hinge.boolValue}, animator open: {hinge.triggerAnimator.GetBool("open")}");
        Interact(level);
        Console.WriteLine($"door open: {hinge.boolValue}");
        hinge.GetComponent<DoorLock>().isLocked = true;
        Interact(level);
        Console.WriteLine($"locked door open: {hinge.boolValue}");
        Drop(hinge);

        Console.WriteLine("== Light: the ghost presses Interact at a powered lamp in a dungeon tile 3 m ahead");
        Light bulb = Lamp(level);
        Interact(level);
        string seen = "";
        // Six samples five frames apart cover 30 frames; the file's timings count 50 frames a
        // second, so that is 0.6 s, and the 250 frames below are 5 s.
        for (int i = 0; i < 6; i++) { seen += $" {bulb.intensity:0.00}"; level.Frames(5); }
        Console.WriteLine($"bulb intensity every 0.1 s:{seen}");
        level.Frames(250);
        Console.WriteLine($"bulb intensity after 5 s: {bulb.intensity:0.00}");
        RoundManager.Instance.allPoweredLightsAnimators.Clear();
        Drop(bulb);

        Console.WriteLine("== Wall: the ghost faces a wall 2 m ahead, presses T, types and Escape, then T, a message and Enter");
        // A 6 by 6 m wall 2 m ahead fills the view, so the written text has a surface in front of
        // the ghost.
        GameObject wall = Place(level, "Wall", 2f, new Vector3(6f, 6f, 0.3f));
        // The returned lettering converts to bool through UnityEngine.Object's implicit
        // conversion, true only when the lettering object was found.
        bool drawn = Write(level, "boo", Key.Escape);
        // The cast on Find's result is the same conversion: true while an object with the editor's
        // name still exists.
        Console.WriteLine($"after Escape: wall editor open {(bool)GameObject.Find("DeadButEmployed wall editor")}, wall message drawn {drawn}, game menu open {level.Player.quickMenuManager.isMenuOpen}");
        TMPro.TextMeshPro lettering = Write(level, "get out");
        // The lettering's child count is printed as its drips.
        Console.WriteLine(lettering ? $"wall message \"{lettering.text}\" at {lettering.transform.position} in font {lettering.font?.name}, outline {lettering.outlineWidth}, {lettering.transform.childCount} drips" : "no wall message");
        // Drop takes components, so the wall's transform is passed for it.
        Drop(wall.transform);

        Console.WriteLine("== Valve: the ghost presses Interact at a steam valve 2 m ahead, twice");
        SteamValveHazard valve = Valve(level);
        Interact(level);
        Console.WriteLine($"valve steam on: {valve.valveSteamParticle.isPlaying}, wheel usable: {valve.triggerScript.interactable}");
        Interact(level);
        Console.WriteLine($"valve steam on: {valve.valveSteamParticle.isPlaying}, wheel usable: {valve.triggerScript.interactable}");
        // The valve's root is the pipe, since the wheel was reparented under it, so this removes
        // both.
        Drop(valve);

        Console.WriteLine("== Turret: the ghost presses Interact at a turret 2 m ahead");
        Turret turret = Turret(level);
        Interact(level);
        Console.WriteLine($"turret mode: {turret.turretMode}");
        Console.WriteLine("   the turret's berserk spell ends on the host");
        // Run sets the mode to Detection itself, waits three frames, then reads whether the turret
        // counts as an active hazard, its animator flag and what Hit returns.
        turret.turretMode = TurretMode.Detection;
        level.Frames(3);
        Console.WriteLine($"turret offline: active hazard {((IIndoorMapHazard)turret).IsActivated()}, animator active {turret.turretAnimator.GetBool("turretActive")}, takes hits {((IHittable)turret).Hit(1, Vector3.zero)}");
        // 500 frames is 10 s at 50 frames a second.
        level.Frames(500);
        Console.WriteLine($"after 10 s: active hazard {((IIndoorMapHazard)turret).IsActivated()}, animator active {turret.turretAnimator.GetBool("turretActive")}");
        Drop(turret);

        Console.WriteLine("== Elevator: the ghost presses Interact at the mineshaft elevator's call button at the bottom");
        MineshaftElevatorController lift = Elevator(level);
        Interact(level);
        Console.WriteLine($"elevator called: {lift.elevatorCalled}, moving down: {lift.elevatorMovingDown}");
        RoundManager.Instance.currentMineshaftElevator = null;
        // The inside, top and bottom points and the call button are each their own root, so each
        // is listed; the cabin bounds go with the inside point.
        Drop(lift, lift.elevatorInsidePoint, lift.elevatorTopPoint, lift.elevatorBottomPoint, GameObject.Find("Call button").transform);

        Console.WriteLine("== Ship: the ghost presses Interact at the ship's door-open button, then at its light switch");
        HangarShipDoor hangar = ShipDoor(level);
        // Printed before the press, so the two lines show what the press changed.
        Console.WriteLine($"ship doors closed: {level.Round.hangarDoorsClosed}");
        Interact(level);
        Console.WriteLine($"ship doors closed: {level.Round.hangarDoorsClosed}, door animator closed: {hangar.shipDoorsAnimator.GetBool("Closed")}");
        // The close button is its own root, so it is listed beside the door and the open button.
        Drop(hangar, hangar.triggerScript, GameObject.Find("Open button").transform);
        ShipLights lights = ShipLights(level);
        Interact(level);
        Console.WriteLine($"ship lights on: {lights.areLightsOn}");
        Drop(lights, GameObject.Find("Light switch").transform);
        // Cleared after both ship scenes, because ShipDoor set it on the round.
        level.Round.shipDoorsAnimator = null;

        Console.WriteLine("== Storage: the ghost presses Interact at the storage closet's door");
        AnimatedObjectTrigger closet = Closet(level);
        Interact(level);
        Console.WriteLine($"closet open: {closet.boolValue}");
        Drop(closet);

        Console.WriteLine("== Entrance: the ghost passes through the facility's front door and back out through the inside door");
        EntranceTeleport[] doors = Entrances(level);
        Interact(level);
        // 40 frames after each press let the move through the door finish before the position is
        // read.
        level.Frames(40);
        Console.WriteLine($"ghost inside at {level.Player.transform.position}, inside the facility: {level.Player.isInsideFactory}");
        Interact(level);
        level.Frames(40);
        Console.WriteLine($"ghost back outside at {level.Player.transform.position}, inside the facility: {level.Player.isInsideFactory}");
        // The two doors are separate roots; their landing points are children and go with them.
        Drop(doors);
        level.Frames(1);
    }
}
