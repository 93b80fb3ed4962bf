/*
 * Tracks two ghost effects on turrets, identified by network object id: berserk mode, started by
 * TryTrigger, and a timed outage that follows it. AdvanceBerserk watches the turrets a ghost sent
 * berserk. Once one is no longer berserk or active, it broadcasts an Offline effect ending
 * OfflineSeconds of server time later. Apply handles received effects: Berserk sets the mode where
 * CanTrigger allows it, and Offline records an outage and stops the turret. PauseUpdate keeps an
 * offline turret stopped, Tick ends outages and restores the animator, ActiveEffects lists what is
 * still running and Clear restores everything.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ZendeRen
{
    // Turret.Update advances only on its server. Berserk mode and its short outage are authoritative
    // shared presentation; ordinary proximity targeting still resumes from the game's normal state.
    sealed class GhostTurrets
    {
        /// <summary>
        /// Values carried in the packet's Preset to tell the two effects apart.
        /// </summary>
        const byte Berserk = 0;
        const byte Offline = 1;
        const double OfflineSeconds = 10;

        static readonly int ActiveAnimation = Animator.StringToHash("turretActive");
        static readonly int ModeAnimation = Animator.StringToHash("TurretMode");
        /// <summary>
        /// Harmony references to private Turret fields, which Stop resets.
        /// </summary>
        static readonly AccessTools.FieldRef<Turret, TurretMode> PreviousMode = AccessTools.FieldRefAccess<Turret, TurretMode>("turretModeLastFrame");
        static readonly AccessTools.FieldRef<Turret, bool> RotatingClockwise = AccessTools.FieldRefAccess<Turret, bool>("rotatingClockwise");
        static readonly AccessTools.FieldRef<Turret, bool> WasTargeting = AccessTools.FieldRefAccess<Turret, bool>("wasTargetingPlayerLastFrame");
        /// <summary>
        /// A set, so a turret already sent berserk by a ghost cannot be triggered again while
        /// tracked.
        /// </summary>
        readonly HashSet<Turret> berserkTurrets = new();
        /// <summary>
        /// The latest outage packet per turret id. Its Until decides when Tick restores the turret.
        /// </summary>
        readonly Dictionary<ulong, Packet> outages = new();
        readonly List<ulong> expired = new();

        public static Turret Find(Collider collider)
        {
            if (!collider)
            {
                return null;
            }

            // If no Turret is found above the collider, the search falls back to the nearest
            // NetworkObject and looks down its children.
            var turret = collider.GetComponentInParent<Turret>();
            if (!turret && collider.GetComponentInParent<NetworkObject>() is { } network && network)
            {
                turret = network.GetComponentInChildren<Turret>();
            }
            return Ready(turret) ? turret : null;
        }

        public bool IsOffline(Turret turret)
            => turret && turret.IsSpawned && outages.ContainsKey(turret.NetworkObjectId);

        /// <summary>
        /// Only an active, ready, non-offline turret that is in Detection or Charging can be sent
        /// berserk.
        /// </summary>
        public bool CanTrigger(Turret turret)
            => Ready(turret) && turret.turretActive && !IsOffline(turret) && turret.turretMode is TurretMode.Detection or TurretMode.Charging;

        public bool TryTrigger(Turret turret)
        {
            if (!CanTrigger(turret) || !berserkTurrets.Add(turret))
            {
                return false;
            }

            // The mode is set here, then pushed to clients through the RPC.
            turret.turretMode = TurretMode.Berserk;
            turret.SetToModeClientRpc((int)TurretMode.Berserk);
            return true;
        }

        public void AdvanceBerserk(uint round, NetworkHandler network)
        {
            if (berserkTurrets.Count == 0)
            {
                return;
            }

            // Returning true removes the turret. Turrets that are no longer ready are dropped
            // silently. Ones still active and berserk are kept. The rest broadcast an outage, e.g.
            // ServerTime 120 gives Until 130.
            berserkTurrets.RemoveWhere(turret =>
            {
                if (!Ready(turret))
                {
                    return true;
                }
                if (turret.turretActive && turret.turretMode == TurretMode.Berserk)
                {
                    return false;
                }

                network.Broadcast(Effect(turret, round, Offline, network.ServerTime + OfflineSeconds), false);
                return true;
            });
        }

        public void Apply(Packet effect, double now)
        {
            // Resolve may find nothing. CanTrigger and Ready both handle a missing turret.
            var turret = GhostWorld.Resolve<Turret>(effect.Target);
            if (effect.Preset == Berserk)
            {
                if (CanTrigger(turret))
                {
                    turret.turretMode = TurretMode.Berserk;
                }
                return;
            }
            // Expired outages are ignored, and so is a shorter one: with Until 130 stored, an
            // incoming 128 is ignored and 135 replaces it.
            if (effect.Preset != Offline || effect.Until <= now
                || outages.TryGetValue(effect.Target, out var current) && current.Until >= effect.Until)
            {
                return;
            }

            // The outage is kept even if the turret is not ready here, so IsOffline still reports
            // it. The turret is only stopped when ready.
            outages[effect.Target] = effect;
            if (Ready(turret))
            {
                Stop(turret);
                Play(turret, turret.turretDeactivate);
            }
        }

        public bool PauseUpdate(Turret turret)
        {
            if (!IsOffline(turret))
            {
                return false;
            }

            // Keep the turret from reacquiring a target or reactivating its animation while it is offline.
            if (turret.turretMode != TurretMode.Detection || turret.turretAnimator.GetBool(ActiveAnimation))
            {
                Stop(turret);
            }
            return true;
        }

        /// <summary>
        /// Ended outages are collected first and removed after the loop, each restored with its
        /// activation sound.
        /// </summary>
        public void Tick(double now)
        {
            foreach (var entry in outages)
            {
                if (entry.Value.Until <= now)
                {
                    expired.Add(entry.Key);
                }
            }
            foreach (var id in expired)
            {
                outages.Remove(id);
                Restore(id, true);
            }
            expired.Clear();
        }

        /// <summary>
        /// Lazily enumerated, so berserkTurrets and outages must not change while a caller
        /// iterates. Berserk entries carry Until 0.
        /// </summary>
        public IEnumerable<Packet> ActiveEffects(uint round, double now)
        {
            foreach (var turret in berserkTurrets)
            {
                if (Ready(turret) && turret.turretActive && turret.turretMode == TurretMode.Berserk)
                {
                    yield return Effect(turret, round, Berserk, 0);
                }
            }
            foreach (var outage in outages.Values)
            {
                if (outage.Until > now)
                {
                    yield return outage;
                }
            }
        }

        /// <summary>
        /// Turrets are restored without sound before the records are dropped.
        /// </summary>
        public void Clear()
        {
            foreach (var id in outages.Keys)
            {
                Restore(id, false);
            }
            outages.Clear();
            berserkTurrets.Clear();
        }

        static bool Ready(Turret turret)
            => turret && turret.IsSpawned && turret.isActiveAndEnabled && turret.turretAnimator;

        static Packet Effect(Turret turret, uint round, byte phase, double until)
            => new(){Type = Message.WorldEffect, Ability = Ability.Turret, Round = round,
                Target = turret.NetworkObjectId, Preset = phase, Until = until};

        static void Stop(Turret turret)
        {
            // Sets both the current and the last-frame mode to Detection and clears the rotation
            // direction, targeting flag and rotation target.
            turret.turretMode = PreviousMode(turret) = TurretMode.Detection;
            RotatingClockwise(turret) = WasTargeting(turret) = false;
            turret.targetPlayerWithRotation = null;
            turret.rotationSpeed = 28;
            turret.turretAnimator.SetBool(ActiveAnimation, false);
            turret.turretAnimator.SetInteger(ModeAnimation, (int)TurretMode.Detection);
            if (turret.mainAudio)
            {
                turret.mainAudio.Stop();
            }
            if (turret.farAudio)
            {
                turret.farAudio.Stop();
            }
            if (turret.berserkAudio)
            {
                turret.berserkAudio.Stop();
            }
            if (turret.bulletCollisionAudio)
            {
                turret.bulletCollisionAudio.Stop();
            }
            if (turret.bulletParticles)
            {
                // Stops emission and clears particles already in flight.
                turret.bulletParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// The turret is looked up again by id and skipped if it is gone or not ready.
        /// </summary>
        static void Restore(ulong id, bool playAudio)
        {
            var turret = GhostWorld.Resolve<Turret>(id);
            if (!Ready(turret))
            {
                return;
            }

            // Bring the animator back in line with the turret's own active state.
            turret.turretAnimator.SetBool(ActiveAnimation, turret.turretActive);
            if (playAudio && turret.turretActive)
            {
                Play(turret, turret.turretActivate);
            }
        }

        /// <summary>
        /// Does nothing without an audio source or clip.
        /// </summary>
        static void Play(Turret turret, AudioClip clip)
        {
            if (turret.mainAudio && clip)
            {
                turret.mainAudio.PlayOneShot(clip);
            }
        }
    }
}
