/*
 * Cabinet walks up from a collider to the nearest object named as a storage closet or shelf
 * container. FindControl accepts only a plain, interactable press trigger whose spawned
 * AnimatedObjectTrigger is a bool "Open" animation inside such a cabinet and is wired as the
 * trigger's own TriggerAnimation listener. TryUse fires that control.
 */
using UnityEngine;

namespace ZendeRen
{
    // Operates a storage cabinet's door through its own networked animation trigger.
    internal static class GhostStorage
    {
        public static Transform Cabinet(Collider collider)
        {
            // The search starts at the collider's own transform. A null collider starts at null,
            // so the result is null.
            for (var transform = collider ? collider.transform : null; transform; transform = transform.parent)
            {
                if (transform.name is "StorageCloset" or "StorageShelfContainer" or "StorageShelfContainer(Clone)")
                {
                    return transform;
                }
            }
            return null;
        }

        public static AnimatedObjectTrigger FindControl(Collider collider)
        {
            var trigger = collider ? collider.GetComponentInParent<InteractTrigger>() : null;
            // Hold-to-use and special-animation triggers are excluded, as is any control outside a
            // cabinet.
            if (!trigger || !trigger.interactable || trigger.holdInteraction || trigger.specialCharacterAnimation
                || !trigger.TryGetComponent<AnimatedObjectTrigger>(out var control)
                || !control.IsSpawned || !control.isBool || !control.triggerAnimator || control.animationString != "Open"
                || !Cabinet(collider))
            {
                return null;
            }

            var callbacks = trigger.onInteract;
            if (callbacks is { })
            {
                for (var i = 0; i < callbacks.GetPersistentEventCount(); i++)
                {
                    // The control must be the one the trigger itself calls through a persistent
                    // TriggerAnimation listener. A matching component that is not wired that way
                    // is rejected.
                    if (callbacks.GetPersistentTarget(i) == control && callbacks.GetPersistentMethodName(i) == "TriggerAnimation")
                    {
                        return control;
                    }
                }
            }
            return null;
        }

        public static bool TryUse(Collider collider)
        {
            var control = FindControl(collider);
            if (!control)
            {
                return false;
            }

            // This is ordinary, networked game state.
            control.TriggerAnimationNonPlayer(false, false, false);
            return true;
        }
    }
}
