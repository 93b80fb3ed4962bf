// Stand-in for the host game's doors, triggers, entrances, elevator and ship controls (not the real game): just enough for the plug-in to build and run outside the game.
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Unity.Netcode;
using GameNetcodeStuff;
public class DoorLock : NetworkBehaviour
{
    NavMeshObstacle navMeshObstacle;
    bool isDoorOpened;
    public bool isLocked, isPickingLock;
    public DoorLock twinDoor;
    public InteractTrigger doorTrigger, doorTriggerB;
    public void SetDoorAsOpen(bool isOpen)
    {
        isDoorOpened = isOpen;
        if (navMeshObstacle) navMeshObstacle.enabled = !isOpen;
    }
}
[System.Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }
[System.Serializable] public class BooleanEvent : UnityEvent<bool> { }
public class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true, holdInteraction, isLadder, specialCharacterAnimation;
    public Transform topOfLadderPosition, bottomOfLadderPosition, ladderHorizontalPosition;
    public InteractEvent onInteract = new InteractEvent();
}
public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public bool isBool = true, boolValue;
    public string animationString = "open";
    public BooleanEvent onTriggerBool = new BooleanEvent();
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) => TriggerAnimationNonPlayer(false, false, false);
    // Flips the animated bool and tells the listeners wired to onTriggerBool.
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = !boolValue;
        UpdateAnimClientRpc(boolValue, playSecondaryAudios, -1);
        // Only persistent listeners whose target has a public method of that name taking one bool
        // are reached here; listeners added at run time with AddListener are skipped, though
        // UnityEvent.Invoke would call them too.
        for (int i = 0; i < onTriggerBool.GetPersistentEventCount(); i++)
            onTriggerBool.GetPersistentTarget(i).GetType().GetMethod(onTriggerBool.GetPersistentMethodName(i), new[] { typeof(bool) })
                ?.Invoke(onTriggerBool.GetPersistentTarget(i), new object[] { boolValue });
    }
    void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        boolValue = setBool;
        if (triggerAnimator) triggerAnimator.SetBool(animationString, setBool);
    }
}
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId, audioReverbPreset = -1;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public AudioSource entrancePointAudio;
    public Animator thisEntranceAnimator;
    public EntranceTeleport exitScript;
    // The exit is the entrance with the same id on the other side of the building wall.
    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
            if (other != this && other.entranceId == entranceId && other.isEntranceToBuilding != isEntranceToBuilding) exitScript = other;
        return exitScript;
    }
    public void StartOpeningEntrance() { if (thisEntranceAnimator) thisEntranceAnimator.SetBool("Open", true); }
    public void FinishOpeningEntrance(bool playAudio = true) { if (thisEntranceAnimator) thisEntranceAnimator.SetBool("Open", false); }
}
public class MineshaftElevatorController : NetworkBehaviour
{
    public Transform elevatorTopPoint, elevatorBottomPoint, elevatorInsidePoint;
    public Collider elevatorBounds;
    public bool elevatorCalled, elevatorMovingDown, elevatorFinishedMoving = true;
    // The cabin button sends the elevator the other way; a call button brings it to that floor.
    public void PressElevatorButtonOnServer(bool requireFinishedMoving = false)
    {
        if (requireFinishedMoving && !elevatorFinishedMoving) return;
        elevatorMovingDown = !elevatorMovingDown;
        elevatorFinishedMoving = false;
    }
    public void CallElevatorOnServer(bool callDown)
    {
        elevatorCalled = true;
        elevatorMovingDown = callDown;
        elevatorFinishedMoving = false;
    }
}
public class ShipLights : NetworkBehaviour
{
    public Animator shipLightsAnimator;
    public bool areLightsOn = true;
    public void ToggleShipLights()
    {
        areLightsOn = !areLightsOn;
        if (shipLightsAnimator) shipLightsAnimator.SetBool("lightsOn", areLightsOn);
    }
}
public class HangarShipDoor : NetworkBehaviour
{
    public bool buttonsEnabled = true, overheated;
    public Animator shipDoorsAnimator;
    public InteractTrigger triggerScript;
    public void PlayDoorAnimation(bool closed)
    {
        if (shipDoorsAnimator) shipDoorsAnimator.SetBool("Closed", closed);
        StartOfRound.Instance.SetShipDoorsClosed(closed);
    }
}
public class TerminalAccessibleObject : NetworkBehaviour { public bool isBigDoor; }
public class BreakerBox : NetworkBehaviour {}
