// Stand-in for the host game's hazard classes (not the real game): just enough for the plug-in to build and run outside the game.
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
public enum TurretMode { Detection, Charging, Firing, Berserk }
public interface IIndoorMapHazard { bool IsActivated(); }
public class Turret : NetworkBehaviour, IHittable, IIndoorMapHazard
{
    public TurretMode turretMode;
    TurretMode turretModeLastFrame;
    bool rotatingClockwise, wasTargetingPlayerLastFrame;
    public bool turretActive = true;
    public float rotationSpeed = 20f;
    public PlayerControllerB targetPlayerWithRotation;
    public Animator turretAnimator;
    public AudioSource mainAudio, berserkAudio, farAudio, bulletCollisionAudio;
    public AudioClip turretActivate, turretDeactivate;
    public ParticleSystem bulletParticles;
    // A living player within 30 units in front of the turret.
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player && player.isPlayerControlled && Vector3.Distance(player.transform.position, transform.position) <= 30f
                && Vector3.Angle(transform.forward, player.transform.position - transform.position) <= 60f) return player;
        return null;
    }
    /// <summary>
    /// A local assignment here with no RPC attribute, so nothing goes to other clients.
    /// </summary>
    public void SetToModeClientRpc(int mode) => turretMode = (TurretMode)mode;
    // Fires at a player in sight, 50 damage a frame.
    void Update()
    {
        turretModeLastFrame = turretMode;
        if (!turretActive) return;
        PlayerControllerB seen = CheckForPlayersInLineOfSight();
        wasTargetingPlayerLastFrame = seen;
        // Detection goes straight to Firing here and skips Charging, which the game's turret
        // passes through first.
        if (seen && turretMode != TurretMode.Berserk) turretMode = TurretMode.Firing;
        if (seen) seen.DamagePlayer(50);
    }
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        turretMode = TurretMode.Berserk;
        return true;
    }
    bool IIndoorMapHazard.IsActivated() => turretActive;
}
public class Landmine : NetworkBehaviour, IHittable
{
    public bool hasExploded;
    float pressMineDebounceTimer;
    bool localPlayerOnMine;
    // The local player steps on the mine and it blows when they step off.
    void OnTriggerEnter(Collider other)
    {
        if (hasExploded || pressMineDebounceTimer > 0f) return;
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player && player == GameNetworkManager.Instance.localPlayerController) localPlayerOnMine = true;
    }
    void OnTriggerExit(Collider other)
    {
        if (!hasExploded && localPlayerOnMine && other.GetComponentInParent<PlayerControllerB>()) Detonate();
    }
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        Detonate();
        return true;
    }
    void Detonate()
    {
        hasExploded = true;
        localPlayerOnMine = false;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player && Vector3.Distance(player.transform.position, transform.position) < 6f) player.KillPlayer(Vector3.up * 5f, true, CauseOfDeath.Blast);
    }
}
public class SteamValveHazard : NetworkBehaviour
{
    bool valveHasBurst, valveHasCracked, valveHasBeenRepaired;
    public InteractTrigger triggerScript;
    public SteamValveFixInteraction fixInteract;
    public Animator valveAnimator;
    public AudioSource valveAudio;
    public ParticleSystem valveSteamParticle;
    public AudioClip valveTwistSFX, steamBlowSFX;
    public AudioClip[] pipeFlowingSFX;
    public void FixValveLocalClient()
    {
        valveHasBeenRepaired = true;
        triggerScript.interactable = false;
        valveSteamParticle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        valveAudio.Stop();
    }
}
public class SteamValveFixInteraction : NetworkBehaviour { public SteamValveHazard steamValveMain; }
// Traps: a web slows, spikes hurt, quicksand sinks and a fall trigger kills the player in them.
public class SandSpiderWebTrap : MonoBehaviour
{
    void OnTriggerStay(Collider other) { PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>(); if (player) player.movementSpeed = 1f; }
}
public class SpikeRoofTrap : MonoBehaviour
{
    void OnTriggerStay(Collider other) { PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>(); if (player) player.DamagePlayer(100); }
}
public class QuicksandTrigger : MonoBehaviour
{
    void OnTriggerStay(Collider other) { PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>(); if (player) player.isSinking = true; }
    void OnTriggerExit(Collider other) { PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>(); if (player) player.isSinking = false; }
}
public class KillLocalPlayer : MonoBehaviour
{
    public CauseOfDeath causeOfDeath = CauseOfDeath.Gravity;
    public bool justDamage;
    /// <summary>
    /// justDamage is ignored here and the player is always killed, unlike the game, which only
    /// damages them when it is set.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player && player == GameNetworkManager.Instance.localPlayerController) player.KillPlayer(Vector3.zero, true, causeOfDeath);
    }
}
