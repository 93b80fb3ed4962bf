/*
 * Runs a free-roaming ghost for the dead local player. Tick is called each frame: it checks
 * whether ghost mode is still allowed (config enabled, player dead, ship landed, not in ship
 * phase, not all dead, no new game loading) and calls Stop when that or the session's player,
 * round or view no longer match. It then reads the toggle key to Enter or Stop, and, once the
 * caller passes confirmed, forwards night-vision, look, ladder and movement input to the motor and
 * view. The fields player, round, motor and view are set together in Enter and cleared together in
 * Stop, and a non-null motor is what marks the mode as active. RecordDeath should run before
 * Enter, because Enter passes the stored cause and inside flag to GhostMotor.Create.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TMPro;

namespace ZendeRen;

internal sealed class GhostController
{
    private readonly ModConfig config;
    private readonly ManualLogSource log;
    private PlayerControllerB player;
    private StartOfRound round;
    private GhostMotor motor;
    private GhostView view;
    private GhostNightVision nightVision;
    /// <summary>
    /// Kept across sessions: written only by RecordDeath and read by every later Enter, so
    /// re-entering after Stop reuses the same death data.
    /// </summary>
    private CauseOfDeath deathCause;
    private bool diedInside;

    public GhostController(ModConfig config, ManualLogSource log)
    {
        this.config = config;
        this.log = log;
    }

    /// <summary>
    /// The isPlayerDead check means a revived player stops counting as controlled at once, before
    /// the next Tick gets to call Stop.
    /// </summary>
    public bool Controls(PlayerControllerB candidate) =>
        player != null && player == candidate && candidate.isPlayerDead;

    public bool CanUseInput(PlayerControllerB candidate) => Controls(candidate) && !IsGameUiOpen(candidate);

    public Vector3 EntryPosition => motor?.EntryPosition ?? Vector3.zero;
    public bool UsedLadderThisFrame { get; private set; }
    /// <summary>
    /// Yaw of the view in degrees, or 0 while no session is active.
    /// </summary>
    public float Heading => view?.Heading.eulerAngles.y ?? 0f;
    public CauseOfDeath DeathCause => deathCause;

    public void RecordDeath(CauseOfDeath cause, bool insideFactory)
    {
        deathCause = cause;
        diedInside = insideFactory;
    }

    public void Tick(PlayerControllerB local, bool allowInput, bool confirmed)
    {
        // Cleared first on every call, so the flag is true only on the frame where interact
        // actually toggled a ladder.
        UsedLadderThisFrame = false;
        StartOfRound activeRound = StartOfRound.Instance;
        bool eligible = config.Enabled && local.isPlayerDead && activeRound != null &&
            activeRound.shipHasLanded && !activeRound.inShipPhase && !activeRound.allPlayersDead &&
            !activeRound.newGameIsLoading;
        // Ends the session when eligibility lapses, a different local player is passed,
        // StartOfRound.Instance was replaced, or the view reports it is no longer current.
        if (motor != null && (!eligible || player != local || round != activeRound || !view.IsCurrent))
        {
            Stop();
        }

        // Runs even when input is blocked below (chat open, allowInput false), so elevator
        // following and environment updates continue while the player types; after Stop both are
        // null and are skipped.
        motor?.FollowElevator();
        view?.UpdateEnvironment();
        if (!eligible || !allowInput || IsGameUiOpen(local)) return;

        Keyboard keyboard = Keyboard.current;
        Key toggleKey = config.Toggle.Value;
        // Only keys strictly between Key.None and Key.OEM1 in enum order are accepted; any other
        // binding leaves the toggle inert.
        if (keyboard != null && toggleKey > Key.None && toggleKey < Key.OEM1 && keyboard[toggleKey].wasPressedThisFrame)
        {
            // Stops an active session, or enters only when no spectate-camera override is set and
            // the game-over animation timer is not running; the return keeps the toggle frame from
            // also moving.
            if (motor != null) Stop();
            else if (!activeRound.overrideSpectateCamera && local.isInGameOverAnimation <= 0f)
                Enter(local, activeRound);
            return;
        }

        // Night vision, look, ladder and movement all wait for confirmed and for the input actions
        // to exist, while the toggle above does not.
        if (motor == null || !confirmed || local.playerActions == null) return;
        Key nightVisionKey = config.NightVision.Value;
        if (keyboard != null && nightVisionKey > Key.None && nightVisionKey < Key.OEM1 && keyboard[nightVisionKey].wasPressedThisFrame)
            nightVision?.Toggle();
        PlayerActions.MovementActions actions = local.playerActions.Movement;
        if (!local.disableLookInput) view.Look(actions.Look.ReadValue<Vector2>());
        if (!local.disableMoveInput && actions.Interact.WasPressedThisFrame())
        {
            Transform camera = local.gameplayCamera.transform;
            RaycastHit hit;
            // Casts 3 units along the camera's forward; the ladder found on the hit collider goes
            // to ToggleLadder, whose result becomes UsedLadderThisFrame.
            AbilityWorld.Aim(activeRound, camera.position, camera.forward, 3f, out hit, true);
            UsedLadderThisFrame = motor.ToggleLadder(AbilityWorld.FindLadder(hit.collider));
        }

        // With move input disabled, movement is zero and jump false, but sprint is still read and
        // Move still receives the frame time.
        Vector2 movement = local.disableMoveInput ? Vector2.zero : actions.Move.ReadValue<Vector2>();
        bool jump = !local.disableMoveInput && actions.Jump.WasPressedThisFrame();
        motor.Move(movement, view.Heading, actions.Sprint.IsPressed(), jump, Time.deltaTime);
    }

    public void SynchronizePosition(Vector3 position, bool fromPit = false)
    {
        // Ignored with no active session or when the target is within 0.01 units (0.0001 is 0.01
        // squared); e.g. an offset of 0.005 gives 0.000025 and is skipped.
        if (motor == null || (player.thisController.transform.position - position).sqrMagnitude < 0.0001f) return;
        // fromPit forces the outside flag; otherwise the player's current factory flag is kept.
        motor.PassEntrance(position, !fromPit && player.isInsideFactory);
        view.UpdateEnvironment();
    }

    /// <summary>
    /// Expects an active session, since motor, view and round are used without checks; passage
    /// comes from GhostEntrance.TryPass, where Flag means the entered door led into the building
    /// and Value is the exit point's yaw.
    /// </summary>
    public void PassEntrance(Packet passage)
    {
        motor.PassEntrance(GhostWorld.VectorOf(passage.Position), passage.Flag);
        view.Face(passage.Value);
        EntranceTeleport exit = GhostWorld.Resolve<EntranceTeleport>(passage.Target);
        // Going inside through the exit with entranceId 0 resets an enabled occlusion culler to
        // its start tile.
        if (passage.Flag && exit && exit.entranceId == 0 && round.occlusionCuller &&
            round.occlusionCuller.enabled)
            round.occlusionCuller.SetToStartTile();
        view.UpdateEnvironment();
    }

    private void Enter(PlayerControllerB local, StartOfRound currentRound)
    {
        Camera gameplay = local.gameplayCamera;
        Camera observer = currentRound.spectateCamera;
        // Needs an active gameplay camera, a spectate camera and some active camera; otherwise
        // nothing changes.
        if (gameplay == null || !gameplay.gameObject.activeInHierarchy || observer == null || currentRound.activeCamera == null)
            return;
        GhostMotor nextMotor = GhostMotor.Create(local, currentRound, deathCause, diedInside);
        // Create returns null when no standing spot is found; the player gets a log entry and a
        // HUD tip, and no field is touched.
        if (nextMotor == null)
        {
            log.LogWarning("Ghost Mode: no safe standing position near the place of death.");
            if (HUDManager.Instance)
                HUDManager.Instance.DisplayTip("Ghost Mode", "There is no safe spot near where you died.", false, false, "LC_Tip1");
            return;
        }

        // Fields are assigned only after the motor exists, so a failed Enter leaves the controller
        // inactive.
        GhostView nextView = new GhostView(local, currentRound);
        player = local;
        round = currentRound;
        motor = nextMotor;
        view = nextView;
        // Motor is entered before the view; night vision is created only after both.
        motor.Enter();
        view.Enter();
        nightVision = new GhostNightVision(local);
        StopEnemiesFollowing(local);
        log.LogInfo("Entered Ghost Mode.");
    }

    public void Stop()
    {
        // Takes local copies and clears the fields before restoring, so the controller reads as
        // inactive during restoration and stays reset even if a restore call throws.
        if (motor == null) return;
        GhostMotor activeMotor = motor;
        GhostView activeView = view;
        GhostNightVision activeNightVision = nightVision;
        nightVision = null;
        // Read before player is cleared; the same value goes to both motor and view restores.
        bool restoreCorpse = player && player.isPlayerDead;
        motor = null;
        view = null;
        player = null;
        round = null;
        try
        {
            activeNightVision?.Dispose();
            activeMotor.Restore(restoreCorpse);
        }
        finally
        {
            // In finally so the view is restored even when disposing night vision or restoring the
            // motor throws.
            activeView.Restore(restoreCorpse);
        }
        log.LogInfo("Exited Ghost Mode.");
    }

    /// <summary>
    /// Clears targeting only on spawned enemies whose targetPlayer is the local player; others keep
    /// their targets.
    /// </summary>
    private static void StopEnemiesFollowing(PlayerControllerB local)
    {
        RoundManager manager = RoundManager.Instance;
        if (manager == null || manager.SpawnedEnemies == null) return;
        foreach (EnemyAI enemy in manager.SpawnedEnemies)
            if (enemy && enemy.targetPlayer == local)
            {
                enemy.targetPlayer = null;
                enemy.movingTowardsTargetPlayer = false;
            }
    }

    /// <summary>
    /// Input counts as blocked when the window is unfocused, chat, terminal, special or quick menu
    /// is open, or a text field has focus.
    /// </summary>
    private static bool IsGameUiOpen(PlayerControllerB local) =>
        !Application.isFocused || local.isTypingChat || local.inTerminalMenu || local.inSpecialMenu ||
        (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen) ||
        IsTypingUi(EventSystem.current ? EventSystem.current.currentSelectedGameObject : null);

    /// <summary>
    /// Either a TextMeshPro or a legacy UI input field on the selected object must be focused.
    /// </summary>
    private static bool IsTypingUi(GameObject selected) =>
        selected != null && ((selected.TryGetComponent<TMP_InputField>(out TMP_InputField input) && input.isFocused) ||
                             (selected.TryGetComponent<InputField>(out InputField legacy) && legacy.isFocused));
}
