/*
 * Detects and presses the ship's door and light buttons for a ghost. Both methods find the
 * InteractTrigger above the collider and its AnimatedObjectTrigger, then use Linked with the
 * trigger's events to find the ShipLights or HangarShipDoor they call. TryUse checks the lights
 * first, then the door, and changes the door only when the press would change its state.
 */
using UnityEngine;
using HarmonyLib;
using Unity.Netcode;

namespace ZendeRen
{
    // Lets a ghost press the ship's door and light buttons.
    internal static partial class GhostShipControls
    {
        public static bool IsButton(StartOfRound round, Collider target)
        {
            if (!target) return false;
            InteractTrigger trigger = target.GetComponentInParent<InteractTrigger>();
            AnimatedObjectTrigger animated;
            if (!trigger || !trigger.TryGetComponent(out animated)) return false;
            HangarShipDoor door = Linked<HangarShipDoor>(
                animated.onTriggerBool, "PlayDoorAnimation");
            // && binds tighter than ||: a door whose animator belongs to this round, or any lights
            // link.
            return door && door.shipDoorsAnimator == round.shipDoorsAnimator ||
                Linked<ShipLights>(trigger.onInteract, "ToggleShipLights");
        }

        public static bool TryUse(StartOfRound round, Collider target)
        {
            // Buttons only work while the ship has landed and is not leaving.
            if (!round.shipHasLanded || round.shipIsLeaving || !target) return false;
            InteractTrigger trigger = target.GetComponentInParent<InteractTrigger>();
            AnimatedObjectTrigger animated;
            // Ladders, triggers with special animations and unspawned or animator-less triggers
            // are never pressed.
            if (!trigger || !trigger.interactable || trigger.isLadder ||
                trigger.specialCharacterAnimation ||
                !trigger.TryGetComponent(out animated) || !animated.IsSpawned ||
                !animated.triggerAnimator)
                return false;
            ShipLights lights = Linked<ShipLights>(
                trigger.onInteract, "ToggleShipLights");
            // The lights path is tried first and succeeds without any door checks.
            if (lights && lights.IsSpawned && lights.shipLightsAnimator)
            {
                animated.TriggerAnimationNonPlayer(false, false);
                lights.ToggleShipLights();
                return true;
            }
            HangarShipDoor door = Linked<HangarShipDoor>(
                animated.onTriggerBool, "PlayDoorAnimation");
            if (!door || !door.buttonsEnabled || !door.shipDoorsAnimator ||
                door.shipDoorsAnimator != round.shipDoorsAnimator)
                return false;
            // The close button is the door's own triggerScript with the CloseDoor animation. The
            // open button is any other trigger with OpenDoor.
            bool close = trigger == door.triggerScript &&
                animated.animationString == "CloseDoor";
            bool open = trigger != door.triggerScript &&
                animated.animationString == "OpenDoor";
            // Rejects a close while overheated and any press that would not change the state, such
            // as close when hangarDoorsClosed is already true.
            if (!close && !open || close && door.overheated ||
                round.hangarDoorsClosed == close)
                return false;
            // Play the button animation and the door, then set the doors' state.
            animated.TriggerAnimationNonPlayer();
            door.PlayDoorAnimation(close);
            round.SetShipDoorsClosed(close);
            // The state is set locally first and then sent to clients through the RPC.
            round.SetDoorsClosedClientRpc(close);
            return true;
        }
    }
}
