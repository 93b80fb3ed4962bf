// The ghost's abilities scenes, run from Program while the local player is a ghost: a stand-in
// object is placed in front of the ghost's eye and the ghost presses Interact (or its wall key).
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

static class Abilities
{
    // A spawned stand-in with a box collider, centred ahead of the ghost's eye.
    static GameObject Place(Level level, string name, float ahead, Vector3 size)
    {
        Transform eye = level.Player.gameplayCamera.transform;
        GameObject thing = new GameObject(name);
        thing.transform.position = eye.position + eye.forward * ahead;
        thing.AddComponent<BoxCollider>().size = size;
        thing.AddComponent<NetworkObject>().Spawn();
        return thing;
    }

    // Presses Interact for one frame, then lets the request reach the host and the answer return.
    static void Interact(Level level)
    {
        InputAction interact = level.Player.playerActions.Movement.Interact;
        level.Frames(1, () => interact.SetValue(1f));
        interact.ClearValue();
        level.Frames(3);
    }

    // A press trigger (an InteractTrigger on a trigger collider) ahead of the ghost, with an optional
    // animation that the game's button plays.
    static InteractTrigger Button(Level level, string name, float ahead, string animation = null)
    {
        GameObject thing = Place(level, name, ahead, new Vector3(0.4f, 0.4f, 0.2f));
        thing.GetComponent<Collider>().isTrigger = true;
        if (animation != null)
        {
            AnimatedObjectTrigger animated = thing.AddComponent<AnimatedObjectTrigger>();
            animated.animationString = animation;
            animated.triggerAnimator = thing.AddComponent<Animator>();
        }
        return thing.AddComponent<InteractTrigger>();
    }

    public static void Run(Level level)
    {
        Transform eye = level.Player.gameplayCamera.transform;
        // Debug logging shows the host's refusals (InteractionResult failures) in the log.
        level.Loader.GetComponent<BepInEx.BaseUnityPlugin>().Config.Bind("Debug", "EnableDebugLogging", false).Value = true;
        Console.WriteLine($"== Abilities: the ghost's eye is at {eye.position}, looking {eye.forward}");

        Console.WriteLine("== Door: the ghost presses Interact at a closed door 1.5 m ahead, twice");
        GameObject doorway = Place(level, "Door", 1.5f, new Vector3(2f, 3f, 0.2f));
        DoorLock door = doorway.AddComponent<DoorLock>();
        AnimatedObjectTrigger hinge = doorway.AddComponent<AnimatedObjectTrigger>();
        hinge.triggerAnimator = doorway.AddComponent<Animator>();
        Interact(level);
        Console.WriteLine($"door open: {hinge.boolValue}, animator open: {hinge.triggerAnimator.GetBool("open")}");
        Interact(level);
        Console.WriteLine($"door open: {hinge.boolValue}");
        door.isLocked = true;
        Interact(level);
        Console.WriteLine($"locked door open: {hinge.boolValue}");
        UnityEngine.Object.DestroyImmediate(doorway);

        Console.WriteLine("== Light: the ghost presses Interact at a powered lamp in a dungeon tile 3 m ahead");
        GameObject tile = new GameObject("Tile", typeof(DunGen.Tile));
        Animator fixture = new GameObject("Lamp").AddComponent<Animator>();
        fixture.transform.SetParent(tile.transform, false);
        fixture.transform.position = eye.position + eye.forward * 3f;
        fixture.runtimeAnimatorController = new RuntimeAnimatorController();
        fixture.SetBool("on", true);
        Light bulb = new GameObject("Bulb").AddComponent<Light>();
        bulb.transform.SetParent(fixture.transform, false);
        bulb.intensity = 2f;
        RoundManager.Instance.allPoweredLightsAnimators.Add(fixture);
        Interact(level);
        string seen = "";
        for (int i = 0; i < 6; i++) { seen += $" {bulb.intensity:0.00}"; level.Frames(5); }
        Console.WriteLine($"bulb intensity every 0.1 s:{seen}");
        level.Frames(250);
        Console.WriteLine($"bulb intensity after 5 s: {bulb.intensity:0.00}");
        RoundManager.Instance.allPoweredLightsAnimators.Remove(fixture);
        UnityEngine.Object.DestroyImmediate(tile);

        Console.WriteLine("== Wall: the ghost faces a wall 2 m ahead, presses T, types a message and Enter");
        GameObject wall = Place(level, "Wall", 2f, new Vector3(6f, 6f, 0.3f));
        level.Tap(Key.T);
        Keyboard.current.Type("get out");
        level.Tap(Key.Enter);
        level.Frames(3);
        TMPro.TextMeshPro lettering = GameObject.Find("DeadButEmployed wall message")?.GetComponent<TMPro.TextMeshPro>();
        Console.WriteLine(lettering ? $"wall message \"{lettering.text}\" at {lettering.transform.position} in font {lettering.font?.name}, outline {lettering.outlineWidth}, {lettering.transform.childCount} drips" : "no wall message");
        UnityEngine.Object.DestroyImmediate(wall);

        Console.WriteLine("== Valve: the ghost presses Interact at a steam valve 2 m ahead, twice");
        GameObject pipe = new GameObject("Steam valve");
        SteamValveHazard valve = pipe.AddComponent<SteamValveHazard>();
        valve.triggerScript = Place(level, "Valve wheel", 2f, new Vector3(0.5f, 0.5f, 0.2f)).AddComponent<InteractTrigger>();
        valve.triggerScript.transform.SetParent(pipe.transform, true);
        valve.triggerScript.GetComponent<Collider>().isTrigger = true;
        valve.fixInteract = valve.triggerScript.gameObject.AddComponent<SteamValveFixInteraction>();
        valve.fixInteract.steamValveMain = valve;
        valve.valveAnimator = pipe.AddComponent<Animator>();
        valve.valveAudio = pipe.AddComponent<AudioSource>();
        valve.valveSteamParticle = pipe.AddComponent<ParticleSystem>();
        valve.steamBlowSFX = valve.valveTwistSFX = AudioClip.Create("Steam", 100, 1, 44100, false);
        valve.pipeFlowingSFX = new[] { valve.steamBlowSFX };
        Interact(level);
        Console.WriteLine($"valve steam on: {valve.valveSteamParticle.isPlaying}, wheel usable: {valve.triggerScript.interactable}");
        Interact(level);
        Console.WriteLine($"valve steam on: {valve.valveSteamParticle.isPlaying}, wheel usable: {valve.triggerScript.interactable}");
        UnityEngine.Object.DestroyImmediate(pipe);

        Console.WriteLine("== Turret: the ghost presses Interact at a turret 2 m ahead");
        Turret turret = Place(level, "Turret", 2f, new Vector3(0.6f, 0.6f, 0.6f)).AddComponent<Turret>();
        turret.turretAnimator = turret.gameObject.AddComponent<Animator>();
        turret.turretAnimator.SetBool("turretActive", true);
        Interact(level);
        Console.WriteLine($"turret mode: {turret.turretMode}");
        Console.WriteLine("   the turret's berserk spell ends on the host");
        turret.turretMode = TurretMode.Detection;
        level.Frames(3);
        Console.WriteLine($"turret offline: active hazard {((IIndoorMapHazard)turret).IsActivated()}, animator active {turret.turretAnimator.GetBool("turretActive")}, takes hits {((IHittable)turret).Hit(1, Vector3.zero)}");
        level.Frames(500);
        Console.WriteLine($"after 10 s: active hazard {((IIndoorMapHazard)turret).IsActivated()}, animator active {turret.turretAnimator.GetBool("turretActive")}");
        UnityEngine.Object.DestroyImmediate(turret.gameObject);

        Console.WriteLine("== Elevator: the ghost presses Interact at the mineshaft elevator's call button at the bottom");
        MineshaftElevatorController lift = new GameObject("Mineshaft elevator").AddComponent<MineshaftElevatorController>();
        lift.gameObject.AddComponent<NetworkObject>().Spawn();
        lift.elevatorInsidePoint = new GameObject("Inside").transform;
        lift.elevatorInsidePoint.position = new Vector3(30f, 1f, 30f);
        BoxCollider cabin = new GameObject("Cabin bounds").AddComponent<BoxCollider>();
        cabin.isTrigger = true;
        cabin.transform.position = lift.elevatorInsidePoint.position;
        lift.elevatorBounds = cabin;
        (lift.elevatorTopPoint = new GameObject("Top").transform).position = new Vector3(30f, 40f, 30f);
        (lift.elevatorBottomPoint = new GameObject("Bottom").transform).position = new Vector3(30f, 1f, 30f);
        RoundManager.Instance.currentMineshaftElevator = lift;
        InteractTrigger call = Button(level, "Call button", 1.5f);
        call.onInteract.AddPersistentListener(lift, "CallElevator");
        Interact(level);
        Console.WriteLine($"elevator called: {lift.elevatorCalled}, moving down: {lift.elevatorMovingDown}");
        RoundManager.Instance.currentMineshaftElevator = null;
        foreach (Component part in new Component[] { lift, cabin, call, lift.elevatorTopPoint, lift.elevatorBottomPoint, lift.elevatorInsidePoint })
            UnityEngine.Object.DestroyImmediate(part.gameObject);

        Console.WriteLine("== Ship: the ghost presses Interact at the ship's door-open button, then at its light switch");
        HangarShipDoor hangar = new GameObject("Hangar door").AddComponent<HangarShipDoor>();
        hangar.shipDoorsAnimator = level.Round.shipDoorsAnimator = hangar.gameObject.AddComponent<Animator>();
        hangar.triggerScript = new GameObject("Close button").AddComponent<InteractTrigger>();
        InteractTrigger opener = Button(level, "Open button", 1.5f, "OpenDoor");
        opener.GetComponent<AnimatedObjectTrigger>().onTriggerBool.AddPersistentListener(hangar, "PlayDoorAnimation");
        Console.WriteLine($"ship doors closed: {level.Round.hangarDoorsClosed}");
        Interact(level);
        Console.WriteLine($"ship doors closed: {level.Round.hangarDoorsClosed}, door animator closed: {hangar.shipDoorsAnimator.GetBool("Closed")}");
        UnityEngine.Object.DestroyImmediate(opener.gameObject);
        ShipLights lights = new GameObject("Ship lights").AddComponent<ShipLights>();
        lights.gameObject.AddComponent<NetworkObject>().Spawn();
        lights.shipLightsAnimator = lights.gameObject.AddComponent<Animator>();
        InteractTrigger lightSwitch = Button(level, "Light switch", 1.5f, "on");
        lightSwitch.onInteract.AddPersistentListener(lights, "ToggleShipLights");
        Interact(level);
        Console.WriteLine($"ship lights on: {lights.areLightsOn}");
        foreach (Component part in new Component[] { hangar, hangar.triggerScript, lightSwitch, lights })
            UnityEngine.Object.DestroyImmediate(part.gameObject);
        level.Round.shipDoorsAnimator = null;

        Console.WriteLine("== Storage: the ghost presses Interact at the storage closet's door");
        GameObject closet = new GameObject("StorageCloset");
        InteractTrigger closetDoor = Button(level, "Closet door", 1.5f, "Open");
        closetDoor.transform.SetParent(closet.transform, true);
        closetDoor.onInteract.AddPersistentListener(closetDoor.GetComponent<AnimatedObjectTrigger>(), "TriggerAnimation");
        Interact(level);
        Console.WriteLine($"closet open: {closetDoor.GetComponent<AnimatedObjectTrigger>().boolValue}");
        UnityEngine.Object.DestroyImmediate(closet);

        Console.WriteLine("== Entrance: the ghost passes through the facility's front door and back out through the inside door");
        Vector3 start = level.Player.transform.position;
        EntranceTeleport front = Entrance(Place(level, "Front door", 1.5f, new Vector3(2f, 3f, 0.2f)), true, start, 0f);
        GameObject back = new GameObject("Inside door");
        back.transform.position = new Vector3(41.5f, 2.6f, 40f);
        back.AddComponent<BoxCollider>().size = new Vector3(0.2f, 3f, 2f);
        back.AddComponent<NetworkObject>().Spawn();
        EntranceTeleport inside = Entrance(back, false, new Vector3(40f, 0f, 40f), 90f);
        Interact(level);
        level.Frames(40);
        Console.WriteLine($"ghost inside at {level.Player.transform.position}, inside the facility: {level.Player.isInsideFactory}");
        Interact(level);
        level.Frames(40);
        Console.WriteLine($"ghost back outside at {level.Player.transform.position}, inside the facility: {level.Player.isInsideFactory}");
        UnityEngine.Object.DestroyImmediate(front.gameObject);
        UnityEngine.Object.DestroyImmediate(inside.gameObject);
        level.Frames(1);
    }

    // An entrance of id 1 whose ghost landing point stands at point, turned to yaw.
    static EntranceTeleport Entrance(GameObject door, bool toBuilding, Vector3 point, float yaw)
    {
        EntranceTeleport entrance = door.AddComponent<EntranceTeleport>();
        entrance.entranceId = 1;
        entrance.isEntranceToBuilding = toBuilding;
        entrance.entrancePoint = new GameObject(door.name + " point").transform;
        entrance.entrancePoint.SetParent(door.transform, false);
        entrance.entrancePoint.position = point;
        entrance.entrancePoint.rotation = Quaternion.Euler(0f, yaw, 0f);
        return entrance;
    }
}
