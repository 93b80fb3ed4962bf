// The ghost's carrying scenes, run from Program while the local player is a ghost.
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
public static class Carrying
{
    public static void Run(Level level)
    {
        Console.WriteLine("== The ghost looks down at a crate 1.5 m ahead and presses Interact");
        Look(level, 55f);
        PhysicsProp crate = NewItem<PhysicsProp>("Crate", level.Player.transform.position + new Vector3(0f, -1f, 1.5f));
        Interact(level);
        level.Frames(10);
        Console.WriteLine($"crate at {crate.transform.position}, grabbable {crate.grabbable}");
        Walk(level, 25);
        Console.WriteLine($"after half a second of walking the ghost is at {level.Player.transform.position}, the crate at {crate.transform.position}");
        Console.WriteLine("== The ghost drops the crate (G)");
        level.Tap(Key.G);
        level.Frames(5);
        Console.WriteLine($"crate at {crate.transform.position}, grabbable {crate.grabbable}");
        Console.WriteLine("== Interact on the dropped crate: released items stay on the floor for the round");
        Interact(level);
        level.Frames(5);
        Console.WriteLine($"crate at {crate.transform.position}, grabbable {crate.grabbable}");
        Console.WriteLine("== The ghost takes a box, looks up and throws it (right mouse)");
        PhysicsProp box = NewItem<PhysicsProp>("Box", level.Player.transform.position + new Vector3(0f, -1f, 1.5f));
        Interact(level);
        level.Frames(5);
        Console.WriteLine($"box held at {box.transform.position}");
        Look(level, -45f);
        level.Frames(1, () => Mouse.current.rightButton.Press());
        Mouse.current.rightButton.Release();
        level.Frames(10);
        Console.WriteLine($"box in flight at {box.transform.position}");
        level.Frames(30);
        Console.WriteLine($"box landed at {box.transform.position}, grabbable {box.grabbable}");
    }

    // Turns the ghost's view down by the given degrees (the view turns .13 degrees a unit).
    public static void Look(Level level, float degrees)
    {
        level.Frames(1, () => level.Player.playerActions.Movement.Look.SetValue(new Vector2(0f, -degrees / .13f)));
        level.Player.playerActions.Movement.Look.ClearValue();
    }

    public static void Walk(Level level, int frames)
    {
        level.Player.playerActions.Movement.Move.SetValue(new Vector2(0f, 1f));
        level.Frames(frames);
        level.Player.playerActions.Movement.Move.ClearValue();
    }

    public static void Interact(Level level)
    {
        level.Frames(1, () => level.Player.playerActions.Movement.Interact.SetValue(1f));
        level.Player.playerActions.Movement.Interact.ClearValue();
    }

    // A spawned item of type T resting on the floor at the point, with a .4 m box the aim can hit.
    public static T NewItem<T>(string name, Vector3 at) where T : GrabbableObject
    {
        GameObject thing = new GameObject(name);
        thing.transform.position = at;
        BoxCollider box = thing.AddComponent<BoxCollider>();
        box.size = Vector3.one * .4f;
        box.center = Vector3.up * .2f;
        T item = thing.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        item.propColliders = new Collider[] { box };
        item.reachedFloorTarget = item.hasHitGround = true;
        thing.AddComponent<NetworkObject>().Spawn();
        return item;
    }
}
