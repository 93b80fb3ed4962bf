// Does the host's part for the plug-in (see Level.cs) and tells what happens, one step at a time.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    static void Main()
    {
        Console.WriteLine("== BepInEx loads the plug-in; the game loads its scene, starts a host and lands");
        using Level level = new Level(AppContext.BaseDirectory);

        Console.WriteLine("== A hazard kills the local player");
        level.Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        level.Frames(3);

        Console.WriteLine("== The player presses the ghost key (H)");
        level.Tap(Key.H);
        level.Frames(3);

        Console.WriteLine("== The ghost walks forward for a second");
        Vector3 start = level.Player.transform.position;
        level.Player.playerActions.Movement.Move.SetValue(new Vector2(0f, 1f));
        level.Frames(50);
        level.Player.playerActions.Movement.Move.ClearValue();
        Console.WriteLine($"ghost moved from {start} to {level.Player.transform.position}");

        Abilities.Run(level);
        Carrying.Run(level);
        Between.Run(level);

        Console.WriteLine("== The round revives the dead");
        level.Round.ReviveDeadPlayers();
        level.Frames(3);

        Console.WriteLine("== The game closes");
    }
}
