// Does the host's part for the plug-in (see Level.cs) and tells what happens, one step at a time.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Plays one scripted session of the plug-in on a Level and prints what each step leaves behind:
/// death and the ghost key, walking, looking and sprinting, crouch and jump, an enemy's sight and
/// chase, a teleport, a vote, a door prompt, toggling, revival, haunting inside the facility, a
/// disconnect and a ship departure. Main changes game state directly and moves time only through
/// Level.Frames or Tap, so each print reads state after the frames that follow the change. Each
/// step runs on what the earlier ones left. Disposing the Level at the end of Main closes the
/// plug-in and drops every object.
/// </summary>
static class Program
{
    /// <summary>
    /// Holds look, sprint and move for the given frames, then prints the camera's yaw and the
    /// straight-line distance covered. The first call below only turns for one frame; the second
    /// sprints forward for 50 frames of 20 ms, one second.
    /// </summary>
    static void Walk(Level level, Vector2 look, bool sprint, int frames, Vector2 move)
    {
        var movement = level.Player.playerActions.Movement;
        Vector3 from = level.Player.transform.position;
        movement.Look.SetValue(look);
        movement.Sprint.SetValue(sprint ? 1f : 0f);
        movement.Move.SetValue(move);
        level.Frames(frames);
        // Clearing only after the frames keeps the input held for the whole stretch; without these
        // three lines the actions would stay actuated into the steps that follow.
        movement.Look.ClearValue();
        movement.Sprint.ClearValue();
        movement.Move.ClearValue();
        Console.WriteLine($"heading {level.Player.gameplayCamera.transform.eulerAngles.y:F0} degrees, moved {Vector3.Distance(from, level.Player.transform.position):F2} m to {level.Player.transform.position}");
    }

    static void Main()
    {
        Console.WriteLine("== BepInEx loads the plug-in; the game loads its scene, starts a host and lands");
        using Level level = new Level(AppContext.BaseDirectory);
        // The moon has rain: an outdoor sun and a weather effect with its own sound.
        TimeOfDay time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        time.sunDirect = new GameObject("Sun").AddComponent<Light>();
        GameObject rain = new GameObject("Rain");
        AudioSource rainSound = rain.AddComponent<AudioSource>();
        // currentLevelWeather 1 selects the rain entry, which starts enabled; index 0 is a blank
        // effect.
        time.effects = new[] { new WeatherEffect(), new WeatherEffect { effectObject = rain, effectEnabled = true } };
        time.currentLevelWeather = 1;
        // The spectator text and cursor tip give the later reads, such as the HUD check after the
        // vote, objects to look at.
        HUDManager.Instance.spectatingPlayerText = new GameObject("Spectating").AddComponent<TMPro.TextMeshProUGUI>();
        level.Player.cursorTip = new GameObject("Cursor tip").AddComponent<TMPro.TextMeshProUGUI>();

        Console.WriteLine("== A hazard kills the local player");
        level.Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        // Three frames let the death settle before the key press.
        level.Frames(3);

        Console.WriteLine("== The player presses the ghost key (H)");
        level.Tap(Key.H);
        level.Frames(3);

        Console.WriteLine("== The ghost walks forward for a second");
        Vector3 start = level.Player.transform.position;
        level.Player.playerActions.Movement.Move.SetValue(new Vector2(0f, 1f));
        // 50 frames of 20 ms is one second of walking.
        level.Frames(50);
        level.Player.playerActions.Movement.Move.ClearValue();
        Console.WriteLine($"ghost moved from {start} to {level.Player.transform.position}");
        Console.WriteLine($"the view is the ghost's own camera: {level.Round.activeCamera == level.Player.gameplayCamera}");
        // Find returns null when the light child is absent, so the conditional access prints an
        // empty value instead of throwing.
        Console.WriteLine($"outside: night vision {level.Player.gameplayCamera.transform.Find("DeadButEmployed interior light")?.gameObject.activeSelf}, " +
            $"sun {time.sunDirect.enabled}, rain {time.effects[1].effectEnabled}, rain sound muted {rainSound.mute}");

        Console.WriteLine("== Mouse look turns the ghost right; sprinting forward covers more ground");
        Walk(level, new Vector2(300f, 0f), sprint: false, frames: 1, move: Vector2.zero);
        Walk(level, Vector2.zero, sprint: true, frames: 50, move: new Vector2(0f, 1f));

        Console.WriteLine("== It crouches, then jumps");
        level.Player.playerActions.Movement.Crouch.SetValue(1f);
        level.Frames(10);
        Console.WriteLine($"crouched camera height: {level.Player.gameplayCamera.transform.localPosition.y:F2}");
        level.Player.playerActions.Movement.Crouch.ClearValue();
        // Setting Jump inside the frame's action and clearing it right after makes a press that
        // lasts exactly one frame.
        level.Frames(1, () => level.Player.playerActions.Movement.Jump.SetValue(1f));
        level.Player.playerActions.Movement.Jump.ClearValue();
        level.Frames(10);
        Console.WriteLine($"height during the jump: {level.Player.transform.position.y:F2}");
        // 60 more frames, 1.2 s, before the landing height is read.
        level.Frames(60);
        Console.WriteLine($"height after landing: {level.Player.transform.position.y:F2}");

        Console.WriteLine("== An enemy looks for players and tries to chase the ghost");
        EnemyAI enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
        enemy.transform.position = new Vector3(-20f, 1f, 20f);
        // At (-20, 1, 20) facing +x; the 180 passed below is the view width.
        enemy.transform.rotation = Quaternion.LookRotation(Vector3.right);
        Console.WriteLine($"sees: {enemy.CheckLineOfSightForPlayer(180f)?.name ?? "nobody"}, closest seen: {enemy.CheckLineOfSightForClosestPlayer(180f)?.name ?? "nobody"}");
        enemy.SetMovingTowardsTargetPlayer(level.Player);
        Console.WriteLine($"chasing: {enemy.targetPlayer?.name ?? "nobody"}");

        Console.WriteLine("== The game teleports the dead player to the ship; the ghost stays where it is");
        Vector3 before = level.Player.transform.position;
        // The comparison below uses Unity's Vector3 equality, which tolerates tiny float
        // differences.
        level.Player.TeleportPlayer(new Vector3(0f, 0f, -30f));
        Console.WriteLine($"ghost at {level.Player.transform.position}, unmoved: {level.Player.transform.position == before}");

        Console.WriteLine("== The ghost tries to vote for leaving early");
        time.VoteShipToLeaveEarly();
        Console.WriteLine($"votes: {time.votesForShipToLeaveEarly}, spectator HUD shown: {HUDManager.Instance.spectatingPlayerText.enabled}");

        Console.WriteLine("== The ghost faces a door: the HUD prompts it (Localization/Language = en)");
        GameObject door = Abilities.Door(level).gameObject;
        level.Frames(10);
        Console.WriteLine($"prompt: {GameObject.Find("Ghost interaction")?.GetComponent<TMPro.TextMeshProUGUI>().text}");
        // The door is removed right after the prompt is read, so it does not linger into later
        // steps.
        UnityEngine.Object.DestroyImmediate(door);

        Console.WriteLine("== H leaves ghost mode, H again comes back");
        level.Tap(Key.H);
        Console.WriteLine($"the view is the ghost's own camera: {level.Round.activeCamera == level.Player.gameplayCamera}, spectator HUD shown: {HUDManager.Instance.spectatingPlayerText.enabled}");
        level.Tap(Key.H);
        level.Frames(3);

        Abilities.Run(level);
        Carrying.Run(level);
        Between.Run(level);

        Console.WriteLine("== The round revives the dead");
        level.Round.ReviveDeadPlayers();
        level.Frames(3);

        Console.WriteLine("== Dying again, inside the facility, and haunting there; then the game disconnects");
        // Set before dying so the haunt starts inside; it is reset after the disconnect.
        level.Player.isInsideFactory = true;
        level.DieAndHaunt();
        Console.WriteLine($"inside: night vision {level.Player.gameplayCamera.transform.Find("DeadButEmployed interior light")?.gameObject.activeSelf}, " +
            $"sun {time.sunDirect.enabled}, rain {time.effects[1].effectEnabled}, rain sound muted {rainSound.mute}");
        GameNetworkManager.Instance.Disconnect();
        Console.WriteLine($"after: sun {time.sunDirect.enabled}, rain {time.effects[1].effectEnabled}, rain sound muted {rainSound.mute}");
        level.Player.isInsideFactory = false;

        Console.WriteLine("== Haunting once more; the ship leaves and the round ends");
        // Shutdown, SetSingleton and StartHost, in the same order as the Level constructor, give a
        // running host again before the last haunt.
        level.Network.Shutdown();
        level.Network.SetSingleton();
        level.Network.StartHost();
        level.DieAndHaunt();
        // Marking the ship phase and running two frames lets the end of the round be seen while
        // the player haunts.
        level.Round.inShipPhase = true;
        level.Frames(2);

        Console.WriteLine("== The game closes");
    }
}
