/*
 * Runs one local player's ghost session. Each frame, Tick checks whether ghost mode may stay
 * active, keeps the motor riding the elevator and the view's environment current, and turns the
 * toggle key and movement actions into motor moves and view turns. Enter builds a GhostMotor and
 * GhostView and commits them only once both exist. Stop clears all shared fields before restoring
 * either one, so player, round, motor and view are set or null as a group. RecordDeath must run
 * before Enter, because the motor is placed using the death cause and whether the death happened
 * inside the factory.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;
using UI = UnityEngine.UI;

namespace ZendeRen;

internal sealed class GhostController
{
    private readonly ModConfig config;
    private readonly ManualLogSource log;
    private PlayerControllerB player;
    private StartOfRound round;
    private GhostMotor motor;
    private GhostView view;
    private CauseOfDeath deathCause;
    private bool diedInside;

    public GhostController(ModConfig config, ManualLogSource log)
    {
        this.config = config;
        this.log = log;
    }

    public bool Controls(PlayerControllerB candidate)
    {
        // The candidate must still be dead, so a revived player stops counting as controlled even
        // before Stop runs.
        return player != null && player == candidate && candidate.isPlayerDead;
    }

    public bool CanUseInput(PlayerControllerB candidate)
    {
        return Controls(candidate) && !IsGameUiOpen(candidate);
    }

    /// <summary>
    /// While no session exists, these accessors return neutral values: a zero vector, not on a
    /// ladder, no motion and heading 0.
    /// </summary>
    public Vector3 EntryPosition => motor != null ? motor.EntryPosition : Vector3.zero;
    public bool OnLadder => motor?.OnLadder ?? false;
    public GhostMotion Motion => motor?.Motion ?? GhostMotion.None;
    public void ToggleLadder(InteractTrigger target) => motor?.ToggleLadder(target);
    public float Heading => view != null ? view.Heading.eulerAngles.y : 0f;
    public CauseOfDeath DeathCause => deathCause;
    public void RecordDeath(CauseOfDeath cause, bool insideFactory)
    {
        deathCause = cause;
        diedInside = insideFactory;
    }

    public void Tick(PlayerControllerB local, bool allowInput, bool confirmed)
    {
        StartOfRound currentRound = StartOfRound.Instance;
        // Ghost mode is allowed only after the ship has landed, during a round that still has a
        // survivor and is not loading a new game; leaving any of these states ends the session on
        // the next tick.
        bool active = config.Enabled && local.isPlayerDead && currentRound != null
            && currentRound.shipHasLanded && !currentRound.inShipPhase
            && !currentRound.allPlayersDead && !currentRound.newGameIsLoading;
        // The session also stops when the local player, the round instance or the view's own
        // IsCurrent check changes, so it never outlives the objects it was built on.
        if (motor != null && (!active || player != local || round != currentRound || !view.IsCurrent)) Stop();

        // These run before the input gate, so the ghost keeps moving with the cabin and the
        // lighting stays right while a menu or chat is open.
        motor?.FollowElevator();
        view?.UpdateEnvironment();
        if (!active || !allowInput || IsGameUiOpen(local)) return;

        Keyboard keyboard = Keyboard.current;
        Key toggle = config.Toggle.Value;
        // The configured key is range-checked before it indexes Keyboard.current. A press ends a
        // running session or starts a new one, and consumes the frame.
        if (keyboard != null && toggle > Key.None && (int)toggle < 106 && keyboard[toggle].wasPressedThisFrame)
        {
            if (motor != null) Stop();
            else if (!currentRound.overrideSpectateCamera && local.isInGameOverAnimation <= 0f) Enter(local, currentRound);
            return;
        }

        // Movement waits until the caller passes confirmed; before that, the toggle works but the
        // ghost stays put.
        if (motor == null || !confirmed || local.playerActions == null) return;
        PlayerActions.MovementActions movement = local.playerActions.Movement;
        if (!local.disableLookInput) view.Look(movement.Look.ReadValue<Vector2>());
        // Disabled move input zeroes the direction and suppresses jump and crouch. Look input is
        // gated separately by disableLookInput.
        Vector2 keys = local.disableMoveInput ? Vector2.zero : movement.Move.ReadValue<Vector2>();
        bool jump = !local.disableMoveInput && movement.Jump.WasPressedThisFrame();
        motor.Move(keys, view.Heading, movement.Sprint.IsPressed(), jump,
            !local.disableMoveInput && movement.Crouch.IsPressed(), Time.deltaTime);
        // Crouch follows the motor's resulting motion flags rather than the key, so the view shows
        // what the motor actually did.
        view.SetCrouched((motor.Motion & GhostMotion.Crouching) != 0);
    }

    public void SynchronizePosition(Vector3 position, bool fromPit = false)
    {
        // Targets within 1 cm of the controller (squared distance 0.0001) are ignored. A pit
        // return always counts as outside the factory, whatever the player's current flag says.
        if (motor == null || (player.thisController.transform.position - position).sqrMagnitude < 0.0001f) return;
        // Leaving or entering the factory changes where bodiless movement may go.
        motor.PassEntrance(position, !fromPit && player.isInsideFactory);
        view.UpdateEnvironment();
    }

    // Move back to a corrected legal near side without the passage fade.
    public void CorrectPosition(Vector3 position, bool insideFactory)
    {
        if (motor == null) return;
        motor.PassEntrance(position, insideFactory);
        view.UpdateEnvironment();
    }

    public void HideSpectator() => view?.HideSpectator();
    public void PlayVoiceCue() => view?.PlayVoiceCue();

    /// <summary>
    /// Applies a received passage. The motor moves to the packet's landing, Flag gives the
    /// inside-factory state, Value turns the view to the exit's yaw, and the fade plays.
    /// </summary>
    public void PassEntrance(Packet passage)
    {
        motor.PassEntrance(GhostWorld.VectorOf(passage.Position), passage.Flag);
        view.FaceEntrance(passage.Value);
        view.FadePassage();
        EntranceTeleport arrival = GhostWorld.Resolve<EntranceTeleport>(passage.Target);
        if (arrival)
        {
            // The outdoor camera repositions itself each frame; snap it through its occluder.
            if (arrival.entranceId == 0 && round.occlusionCuller
                && round.occlusionCuller.enabled)
            {
                round.occlusionCuller.SetToStartTile();
            }
            // Reverb is switched to the arrival side's preset after the move.
            GhostEntrance.ApplyArrivalAudio(player, arrival);
        }
        view.UpdateEnvironment();
    }

    private void Enter(PlayerControllerB local, StartOfRound currentRound)
    {
        // Enter returns without a message unless both cameras exist, the first-person camera is
        // active and the round has an active camera.
        Camera firstPerson = local.gameplayCamera;
        Camera observer = currentRound.spectateCamera;
        if (firstPerson == null || !firstPerson.gameObject.activeInHierarchy
            || observer == null || currentRound.activeCamera == null) return;

        // A null motor means no standing spot was found. The player gets a tip and no field
        // changes.
        GhostMotor nextMotor = GhostMotor.Create(local, currentRound, deathCause, diedInside);
        if (nextMotor == null)
        {
            log.LogWarning("Ghost Mode: no safe standing position near the place of death.");
            if (HUDManager.Instance) HUDManager.Instance.DisplayTip("Ghost Mode",
                "There is no safe spot near where you died.", false, false, "LC_Tip1");
            return;
        }

        GhostView nextView = new GhostView(local, currentRound, config.NightVision.Value);

        // Fields are assigned only after both parts are built, so a failed Enter leaves the
        // controller idle.
        player = local;
        round = currentRound;
        motor = nextMotor;
        view = nextView;
        motor.Enter();
        view.Enter();
        local.isUnderwater = false;     // remove the drowning water filter for the afterlife
        local.underwaterCollider = null;
        local.isSinking = false;
        local.sourcesCausingSinking = 0;
        local.sinkingValue = 0f;
        if (HUDManager.Instance) HUDManager.Instance.setUnderwaterFilter = false;

        // Enemies that target the player are released once, on entry.
        StopEnemiesFollowing(local);
        log.LogInfo("Entered Ghost Mode.");
    }

    public void Stop()
    {
        if (motor == null) return;
        // Fields are cleared before restoring, so Tick never sees a half-stopped session. The
        // finally block still restores the view if the motor's Restore throws.
        GhostMotor currentMotor = motor;
        GhostView currentView = view;
        // This is false when the player was revived; both Restore calls receive the same value.
        bool restoreCorpse = player != null && player.isPlayerDead;
        motor = null;
        view = null;
        player = null;
        round = null;
        try { currentMotor.Restore(restoreCorpse); }
        finally { currentView.Restore(restoreCorpse); }
        log.LogInfo("Exited Ghost Mode.");
    }

    // Enemies pick and keep a wandering target-turned-chase; a wisp is not one.
    internal static void StopEnemiesFollowing(PlayerControllerB local)
    {
        RoundManager manager = RoundManager.Instance;
        if (!manager || manager.SpawnedEnemies == null) return;
        // Clears both the target and the chase flag on every spawned enemy aimed at this player;
        // other enemies are untouched.
        foreach (EnemyAI enemy in manager.SpawnedEnemies)
            if (enemy && enemy.targetPlayer == local)
            {
                enemy.targetPlayer = null;
                enemy.movingTowardsTargetPlayer = false;
            }
    }

    private static bool IsGameUiOpen(PlayerControllerB local)
    {
        // An unfocused window, chat, terminal, special menu or open quick menu all count as open
        // UI. So does a focused TextMeshPro or legacy input field selected in the event system.
        if (!Application.isFocused || local.isTypingChat || local.inTerminalMenu
            || local.inSpecialMenu || (local.quickMenuManager && local.quickMenuManager.isMenuOpen)) return true;
        GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        return selected && ((selected.TryGetComponent<TMP_InputField>(out var input) && input.isFocused)
            || (selected.TryGetComponent<UI.InputField>(out var legacyInput) && legacyInput.isFocused));
    }
}
