/*
 * Lets a dead player press the ship's door and light buttons without using the game's player
 * interaction. IsButton only recognises those buttons. CanUse also requires a landed ship that is
 * not leaving, applies each button's own rules and picks a Control. TryUse runs the same checks,
 * then plays the button's animation and applies the lights or door change. All three find their
 * targets through Linked, which reads the listeners wired onto a button's UnityEvents.
 */
using UnityEngine;

namespace ZendeRen
{
    internal static class GhostShipControls
    {
        /// <summary>
        /// Identification only: it does not check whether the ship has landed or the trigger is
        /// interactable, so use CanUse before acting. A door button counts only if its door drives
        /// this round's shipDoorsAnimator, while any trigger wired to ToggleShipLights counts.
        /// </summary>
        public static bool IsButton(StartOfRound round, Collider target)
        {
            if (!target)
            {
                return false;
            }

            var trigger = target.GetComponentInParent<InteractTrigger>();
            if (!trigger || !trigger.TryGetComponent<AnimatedObjectTrigger>(out var animation))
            {
                return false;
            }

            var door = Linked<HangarShipDoor>(animation.onTriggerBool, "PlayDoorAnimation");
            return door && door.shipDoorsAnimator == round.shipDoorsAnimator
                || Linked<ShipLights>(trigger.onInteract, "ToggleShipLights");
        }

        public static bool CanUse(StartOfRound round, Collider target, out Control control)
            => CanUse(round, target, out control, out _, out _, out _);

        /// <summary>
        /// This overload hands back the components it found, so TryUse does not search for them
        /// again. When it returns false, control is left at Open and the unused outputs stay null.
        /// </summary>
        static bool CanUse(StartOfRound round, Collider target, out Control control,
            out AnimatedObjectTrigger animation, out HangarShipDoor door, out ShipLights lights)
        {
            control = Control.Open;
            animation = null;
            door = null;
            lights = null;
            if (!round.shipHasLanded || round.shipIsLeaving || !target)
            {
                return false;
            }

            var trigger = target.GetComponentInParent<InteractTrigger>();
            if (!trigger || !trigger.interactable || trigger.isLadder || trigger.specialCharacterAnimation
                || !trigger.TryGetComponent(out animation) || !animation.IsSpawned || !animation.triggerAnimator)
            {
                return false;
            }

            // Lights are checked before the door, so a trigger wired to both acts as a light
            // switch.
            lights = Linked<ShipLights>(trigger.onInteract, "ToggleShipLights");
            if (lights && lights.IsSpawned && lights.shipLightsAnimator)
            {
                control = Control.Lights;
                return true;
            }

            door = Linked<HangarShipDoor>(animation.onTriggerBool, "PlayDoorAnimation");
            if (!door || !door.buttonsEnabled || !door.shipDoorsAnimator || door.shipDoorsAnimator != round.shipDoorsAnimator)
            {
                return false;
            }

            // The door's own triggerScript is the close button and any other linked trigger is the
            // open button. For example, if hangarDoorsClosed is already true, pressing close gives
            // close = true and the last test fails, so the press is refused. Being overheated
            // blocks closing but not opening.
            bool close = trigger == door.triggerScript && animation.animationString == "CloseDoor";
            bool open = trigger != door.triggerScript && animation.animationString == "OpenDoor";
            control = close ? Control.Close : Control.Open;
            return (close || open) && (!close || !door.overheated) && round.hangarDoorsClosed != close;
        }

        public static bool TryUse(StartOfRound round, Collider target)
        {
            if (!CanUse(round, target, out var control, out var animation, out var door, out var lights))
            {
                return false;
            }

            // The button's animation is triggered first, through the non-player path, so the
            // button moves whichever action follows.
            animation.TriggerAnimationNonPlayer(false, false, false);
            if (control == Control.Lights)
            {
                lights.ToggleShipLights();
            }
            else
            {
                bool close = control == Control.Close;
                // The door animation plays, then the round's closed state is set locally, then the
                // same state goes out through the client RPC.
                door.PlayDoorAnimation(close);
                round.SetShipDoorsClosed(close);
                round.SetDoorsClosedClientRpc(close);
            }
            return true;
        }

        /// <summary>
        /// Returns the first persistent (inspector-wired) listener whose method name matches
        /// exactly and whose target is a T. Listeners added at runtime are not persistent and are
        /// not seen. Null callbacks or no match give null.
        /// </summary>
        static T Linked<T>(UnityEngine.Events.UnityEventBase callbacks, string method) where T : MonoBehaviour
        {
            if (callbacks is { })
            {
                for (var i = 0; i < callbacks.GetPersistentEventCount(); i++)
                {
                    if (callbacks.GetPersistentMethodName(i) == method && callbacks.GetPersistentTarget(i) is T match)
                    {
                        return match;
                    }
                }
            }
            return null;
        }

        internal enum Control
        {
            Open,
            Close,
            Lights
        }
    }
}
