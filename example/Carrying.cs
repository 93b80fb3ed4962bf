// The ghost's carrying scenes, run from Program while the local player is a ghost.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
/// <summary>
/// Runs the carrying scenes, moving the ghost through Level's input actions and checking the items
/// NewItem, NewMine and NewLadder build; every object those build goes into made and is destroyed
/// when Run ends.
/// </summary>
public static class Carrying
{
    static readonly List<GameObject> made = new List<GameObject>();

    public static void Run(Level level)
    {
        Console.WriteLine("== The ghost looks down and presses Interact; the crate lies 4 m ahead, out of reach");
        // Looking 55 degrees down keeps floor items in view; Ahead ignores the pitch, so distances
        // stay along the floor.
        Look(level, 55f);
        PhysicsProp crate = NewItem<PhysicsProp>("Crate", Ahead(level, 4.1f, -1f));
        Interact(level);
        level.Frames(5);
        Console.WriteLine($"crate still at {crate.transform.position}, grabbable {crate.grabbable}");
        Console.WriteLine("== The ghost walks up to it and presses Interact again");
        // 25 frames forward bring the crate within reach.
        Walk(level, 25);
        Interact(level);
        level.Frames(10);
        Console.WriteLine($"crate taken, held at {crate.transform.position}, grabbable {crate.grabbable}");
        Walk(level, 25);
        Console.WriteLine($"walking on, the ghost is at {level.Player.transform.position}, the crate at {crate.transform.position}");
        Console.WriteLine("== The ghost drops the crate (G)");
        level.Tap(Key.G);
        level.Frames(5);
        Console.WriteLine($"crate dropped at {crate.transform.position}, grabbable {crate.grabbable}");
        Console.WriteLine("== The ghost takes a box, looks up and throws it (right mouse)");
        PhysicsProp box = NewItem<PhysicsProp>("Box", Ahead(level, 1.5f, -1f));
        Interact(level);
        level.Frames(5);
        Console.WriteLine($"box held at {box.transform.position}");
        Look(level, -45f);
        // The right button is pressed during one frame and released after it: a single click.
        level.Frames(1, () => Mouse.current.rightButton.Press());
        Mouse.current.rightButton.Release();
        level.Frames(10);
        Console.WriteLine($"box in flight at {box.transform.position}");
        level.Frames(30);
        Console.WriteLine($"box landed at {box.transform.position}, grabbable {box.grabbable}");
        // Net turn: 55 down, 45 up, 45 down again, back to 55 degrees down.
        Look(level, 45f);

        Console.WriteLine("== The ghost takes a shovel and swings it (left mouse) at the teammate in front");
        // Take walks 10 frames, places the item 1.5 m ahead and presses Interact.
        Shovel shovel = Take<Shovel>(level, "Shovel");
        shovel.shovelAudio = shovel.gameObject.AddComponent<AudioSource>();
        shovel.swing = new AudioClip { name = "swing" };
        // Distinct clip names let the printed name show which clip played.
        shovel.hitSFX = new[] { new AudioClip { name = "hit 0" }, new AudioClip { name = "hit 1" } };
        Vector3 stand = level.Teammate.transform.position;
        // The teammate is moved 1.2 m ahead at body height (drop 0) for the swing, then put back.
        level.Teammate.transform.position = Ahead(level, 1.2f, 0f);
        Use(level);
        Console.WriteLine($"shovel played '{shovel.shovelAudio.lastPlayed?.name}', teammate health {level.Teammate.health}");
        level.Teammate.transform.position = stand;
        level.Tap(Key.G);

        Console.WriteLine("== The ghost takes a noisemaker and squeezes it");
        NoisemakerProp horn = Take<NoisemakerProp>(level, "Noisemaker");
        horn.noiseAudio = horn.gameObject.AddComponent<AudioSource>();
        horn.noiseSFX = new[] { new AudioClip { name = "honk" } };
        Use(level);
        Console.WriteLine($"noisemaker played '{horn.noiseAudio.lastPlayed?.name}'");
        level.Tap(Key.G);

        Console.WriteLine("== The ghost takes a flashlight and clicks it on, then off");
        FlashlightItem torch = Take<FlashlightItem>(level, "Flashlight");
        torch.flashlightBulb = torch.gameObject.AddComponent<Light>();
        // The bulb starts off, so the first click's change shows.
        torch.flashlightBulb.enabled = false;
        Use(level);
        Console.WriteLine($"flashlight on {torch.isBeingUsed}, bulb lit {torch.flashlightBulb.enabled}");
        Use(level);
        Console.WriteLine($"flashlight on {torch.isBeingUsed}, bulb lit {torch.flashlightBulb.enabled}");
        level.Tap(Key.G);

        Console.WriteLine("== The ghost takes a landmine; a living teammate hits the carried mine");
        Walk(level, 10);
        Landmine mine = NewMine(Ahead(level, 1.5f, -1f));
        Interact(level);
        level.Frames(5);
        // The teammate is passed as the one hitting; the returned bool is printed.
        bool struck = ((IHittable)mine).Hit(1, Vector3.forward, level.Teammate);
        Console.WriteLine($"mine held at {mine.transform.position}, hit took effect {struck}, exploded {mine.hasExploded}");
        Console.WriteLine("== The ghost puts the mine down (G); the ghost's own hit does nothing either");
        level.Tap(Key.G);
        level.Frames(5);
        // The same hit, with the ghost's own player passed as the one hitting.
        struck = ((IHittable)mine).Hit(1, Vector3.forward, level.Player);
        Console.WriteLine($"mine placed at {mine.transform.position}, hit took effect {struck}, exploded {mine.hasExploded}");

        Console.WriteLine("== The ghost looks up at a ladder 1 m ahead, takes it (Interact), climbs for half a second, then lets go");
        // 55 down minus 55 leaves the view level.
        Look(level, -55f);
        // The ladder takes the camera's yaw, so it faces the ghost's heading and its local −z
        // side, where the bottom mark is, points back at the ghost.
        NewLadder(Ahead(level, 1f, -1f), level.Player.gameplayCamera.transform.eulerAngles.y, 6f);
        Interact(level);
        // Walking forward for 25 frames while on the ladder climbs it.
        Walk(level, 25);
        Console.WriteLine($"on the ladder at {level.Player.transform.position}");
        Interact(level);
        // 50 frames, 1 s at 50 frames a second, to come back down.
        level.Frames(50);
        Console.WriteLine($"let go, back on the floor at {level.Player.transform.position}");
        // Destroy takes effect at the end of the frame, so one more frame runs before Run returns;
        // the list is cleared so it holds no destroyed objects for a later call.
        foreach (GameObject thing in made) UnityEngine.Object.Destroy(thing);
        made.Clear();
        level.Frames(1);
    }

    // The floor (drop -1) or body-height (drop 0) point the given metres ahead of the ghost's facing.
    public static Vector3 Ahead(Level level, float metres, float drop)
    {
        // Projecting onto the horizontal plane and normalizing drops the pitch: looking 55 degrees
        // down, forward (0, -0.82, 0.57) becomes (0, 0, 1), so 4.1 m ahead stays 4.1 m along the
        // floor. Looking straight up or down projects to zero, and the point falls at the player's
        // own spot.
        Vector3 forward = Vector3.ProjectOnPlane(level.Player.gameplayCamera.transform.forward, Vector3.up).normalized;
        // A drop of -1 puts the point 1 m below the player's transform.
        return level.Player.transform.position + forward * metres + Vector3.up * drop;
    }

    // A spawned landmine on the floor at the point, with a pressure plate the aim can hit.
    public static Landmine NewMine(Vector3 at)
    {
        GameObject thing = new GameObject("Landmine");
        made.Add(thing);
        thing.transform.position = at;
        BoxCollider plate = thing.AddComponent<BoxCollider>();
        plate.isTrigger = true;
        // A .6 by .4 by .6 box centred .2 m up spans from the point to .4 m above it.
        plate.size = new Vector3(.6f, .4f, .6f);
        plate.center = Vector3.up * .2f;
        Landmine mine = thing.AddComponent<Landmine>();
        // Spawned after the Landmine component is on the object.
        thing.AddComponent<NetworkObject>().Spawn();
        return mine;
    }

    // A ladder standing at foot, facing the heading, from the floor up to the given height.
    public static InteractTrigger NewLadder(Vector3 foot, float heading, float top)
    {
        InteractTrigger ladder = new GameObject("Ladder").AddComponent<InteractTrigger>();
        made.Add(ladder.gameObject);
        ladder.isLadder = true;
        ladder.transform.SetPositionAndRotation(foot, Quaternion.Euler(0f, heading, 0f));
        BoxCollider rungs = ladder.gameObject.AddComponent<BoxCollider>();
        rungs.isTrigger = true;
        // A 1 by 3 by .2 box centred 1.5 m up covers 0 to 3 m above the foot, whatever top is.
        rungs.size = new Vector3(1f, 3f, .2f);
        rungs.center = Vector3.up * 1.5f;
        // Local −z is toward the ghost: the bottom mark is .5 m that way, the top mark at height
        // top and .8 m beyond the ladder, the horizontal mark .45 m toward the ghost.
        ladder.bottomOfLadderPosition = Mark(ladder, new Vector3(0f, 0f, -.5f));
        ladder.topOfLadderPosition = Mark(ladder, new Vector3(0f, top, .8f));
        ladder.ladderHorizontalPosition = Mark(ladder, new Vector3(0f, 0f, -.45f));
        return ladder;
    }

    static Transform Mark(Component parent, Vector3 local)
    {
        Transform mark = new GameObject("Mark").transform;
        // Parented with worldPositionStays false, so the given offset is in the ladder's rotated
        // frame.
        mark.SetParent(parent.transform, false);
        mark.localPosition = local;
        return mark;
    }

    // Turns the ghost's view down by the given degrees (the view turns .13 degrees a unit).
    public static void Look(Level level, float degrees)
    {
        // For 55 degrees the look input is about -423 units for one frame; negative y turns the
        // view down, and clearing afterwards stops the turn.
        level.Frames(1, () => level.Player.playerActions.Movement.Look.SetValue(new Vector2(0f, -degrees / .13f)));
        level.Player.playerActions.Movement.Look.ClearValue();
    }

    public static void Walk(Level level, int frames)
    {
        // Full forward input, held for the given frames and then cleared.
        level.Player.playerActions.Movement.Move.SetValue(new Vector2(0f, 1f));
        level.Frames(frames);
        level.Player.playerActions.Movement.Move.ClearValue();
    }

    // Walks on a little, puts a new item on the floor 1.5 m ahead of the ghost (looking 55 degrees down) and takes it.
    public static T Take<T>(Level level, string name) where T : GrabbableObject
    {
        // Each take walks 10 frames first, so the new item is placed ahead of where the previous
        // one was dropped.
        Walk(level, 10);
        T item = NewItem<T>(name, Ahead(level, 1.5f, -1f));
        Interact(level);
        level.Frames(5);
        return item;
    }

    // Clicks the left mouse button and waits out the 0.9 s use cooldown.
    public static void Use(Level level)
    {
        level.Frames(1, () => Mouse.current.leftButton.Press());
        Mouse.current.leftButton.Release();
        // 50 frames is 1 s, longer than the 0.9 s cooldown.
        level.Frames(50);
    }

    /// <summary>
    /// No wait follows the tap; callers add their own frames.
    /// </summary>
    public static void Interact(Level level) => level.Tap(level.Player.playerActions.Movement.Interact);

    // A spawned item of type T resting on the floor at the point, with a .4 m box the aim can hit.
    public static T NewItem<T>(string name, Vector3 at) where T : GrabbableObject
    {
        GameObject thing = new GameObject(name);
        made.Add(thing);
        thing.transform.position = at;
        BoxCollider box = thing.AddComponent<BoxCollider>();
        // A .4 m box centred .2 m up rests on the point.
        box.size = Vector3.one * .4f;
        box.center = Vector3.up * .2f;
        T item = thing.AddComponent<T>();
        // Each item gets its own new Item asset carrying its name.
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        item.propColliders = new Collider[] { box };
        // Both flags start true, so the item counts as already lying on the floor.
        item.reachedFloorTarget = item.hasHitGround = true;
        // Spawned last, once its components and properties are set.
        thing.AddComponent<NetworkObject>().Spawn();
        return item;
    }
}
