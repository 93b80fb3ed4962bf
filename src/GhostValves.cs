/*
 * Lets a ghost switch a steam valve between open (burst and unrepaired) and closed. The change is
 * carried as a WorldEffect packet whose Target is the valve's fix interaction network id, with
 * Preset 1 for open and 0 for closed. Toggle records the id and builds a packet asking for the
 * opposite state. Apply writes the valve's private flags through Harmony field references, then
 * either calls the game's fix routine or restarts the steam. ActiveEffects reports the current
 * state of every valve changed since the last Clear.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZendeRen
{
    // A ghost may reopen a burst valve or close it by calling the game's own valve fix handler.
    internal sealed class GhostValves
    {
        static readonly AccessTools.FieldRef<SteamValveHazard, bool> Burst =
            AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBurst");
        static readonly AccessTools.FieldRef<SteamValveHazard, bool> Cracked =
            AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasCracked");
        static readonly AccessTools.FieldRef<SteamValveHazard, bool> Repaired =
            AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBeenRepaired");
        /// <summary>
        /// Ids of valves a ghost has toggled. They are only dropped by Clear.
        /// </summary>
        readonly HashSet<ulong> changed = new();

        public static SteamValveHazard Find(Collider collider)
        {
            if (!collider)
            {
                return null;
            }

            var valve = collider.GetComponentInParent<SteamValveHazard>();
            // A collider under the fix interaction reaches the valve through its steamValveMain.
            if (!valve && collider.GetComponentInParent<SteamValveFixInteraction>() is { } interaction && interaction)
            {
                valve = interaction.steamValveMain;
            }

            // The collider must also lie under the valve's triggerScript transform, so hits
            // elsewhere on the valve are rejected.
            return Ready(valve) && collider.transform.IsChildOf(valve.triggerScript.transform) ? valve : null;
        }

        /// <summary>
        /// A valve that has never burst counts as closed.
        /// </summary>
        public static bool IsOpen(SteamValveHazard valve)
            => Burst(valve) && !Repaired(valve);

        public Packet Toggle(SteamValveHazard valve, uint round)
        {
            // The fix interaction's id is used because Apply and ActiveEffects resolve valves
            // through the fix interaction.
            var id = valve.fixInteract.NetworkObjectId;
            changed.Add(id);
            // The valve itself is not changed here. Only Apply changes it.
            return State(id, round, !IsOpen(valve));
        }

        public void Apply(Packet effect)
        {
            var interaction = GhostWorld.Resolve<SteamValveFixInteraction>(effect.Target);
            var valve = interaction ? interaction.steamValveMain : null;
            if (!Ready(valve))
            {
                return;
            }

            bool open = effect.Preset != 0;
            // Skips only a burst valve already in the requested state. A never-burst valve asked
            // to close still runs, and ends up burst and repaired.
            if (Burst(valve) && open == IsOpen(valve))
            {
                return;
            }

            // Mark the valve as burst and cracked, then close it through the game's fix handler or
            // reopen it by restarting its steam, sound and animation.
            Burst(valve) = Cracked(valve) = true;
            if (!open)
            {
                valve.FixValveLocalClient();
                return;
            }

            // Reopening clears the repaired flag, makes the valve interactable again and restarts
            // looping steam, the blow sound, the twist sound and the twist animation.
            Repaired(valve) = false;
            valve.triggerScript.interactable = true;
            // Setting loop through the main module changes the particle system itself.
            var main = valve.valveSteamParticle.main;
            main.loop = true;
            valve.valveSteamParticle.Play();
            if (valve.steamBlowSFX)
            {
                valve.valveAudio.clip = valve.steamBlowSFX;
                valve.valveAudio.Play();
            }
            if (valve.valveTwistSFX)
            {
                valve.valveAudio.PlayOneShot(valve.valveTwistSFX);
            }
            valve.valveAnimator.SetTrigger("TwistValve");
        }

        public IEnumerable<Packet> ActiveEffects(uint round)
        {
            foreach (var id in changed)
            {
                var interaction = GhostWorld.Resolve<SteamValveFixInteraction>(id);
                var valve = interaction ? interaction.steamValveMain : null;
                if (Ready(valve))
                {
                    yield return State(id, round, IsOpen(valve));
                }
            }
        }

        public void Clear()
        {
            changed.Clear();
        }

        static bool Ready(SteamValveHazard valve)
            => valve && valve.triggerScript && valve.fixInteract && valve.fixInteract.IsSpawned
                && valve.valveSteamParticle && valve.valveAudio && valve.valveAnimator
                && valve.pipeFlowingSFX is { Length: > 0 } && valve.valveTwistSFX;

        /// <summary>
        /// No Until is set, so the state packet has no expiry.
        /// </summary>
        static Packet State(ulong id, uint round, bool open)
            => new(){Type = Message.WorldEffect, Ability = Ability.Valve,
                Target = id, Round = round, Preset = (byte)(open ? 1 : 0)};
    }
}
