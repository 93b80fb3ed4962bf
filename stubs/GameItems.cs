// Stand-in for the host game's item classes (not the real game): just enough for the plug-in to build and run outside the game.
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, deactivated, isHeld, isPocketed, isHeldByEnemy, heldByPlayerOnServer,
        isBeingUsed, hasHitGround, reachedFloorTarget;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public Collider[] propColliders;
    public Battery insertedBattery;
    public virtual void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used;
    public void PlayDropSFX() { if (TryGetComponent(out AudioSource audio)) audio.PlayOneShot(itemProperties.dropSFX); }
}
public class Battery { public bool empty; }
public class Item : ScriptableObject
{
    public string itemName, grabAnim;
    public bool isScrap;
    public float weight = 1f, verticalOffset;
    public Vector3 positionOffset, rotationOffset;
    public AudioClip dropSFX;
}
public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip swing;
    public AudioClip[] hitSFX;
}
public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb, flashlightBulbGlow;
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
        if (flashlightBulb) flashlightBulb.enabled = used;
        if (flashlightBulbGlow) flashlightBulbGlow.enabled = used;
    }
}
public class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio;
    public AudioClip[] noiseSFX;
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        // Always the first clip here, where the game picks one at random.
        noiseAudio.PlayOneShot(noiseSFX[0]);
        if (RoundManager.Instance) RoundManager.Instance.PlayAudibleNoise(transform.position, 65f, 0.8f);
    }
}
public class WhoopieCushionItem : GrabbableObject
{
    public AudioSource whoopieCushionAudio;
    public AudioClip[] fartAudios;
    /// <summary>
    /// Only the first clip here, unlike the game's random pick.
    /// </summary>
    public void Fart() => whoopieCushionAudio.PlayOneShot(fartAudios[0]);
}
public class BoomboxItem : GrabbableObject { }
public class StunGrenadeItem : GrabbableObject
{
    public bool explodeOnCollision, dontRequirePullingPin, inPullingPinAnimation, pinPulled, hasExploded;
    public float chanceToExplode = 100f;
    bool explodeOnThrow;
    /// <summary>
    /// Only sets the flag here; the game's grenade also stuns and flashes those nearby.
    /// </summary>
    void ExplodeStunGrenade(bool destroy = false) => hasExploded = true;
}
public class LungProp : GrabbableObject { public bool isLungDocked, isLungDockedInElevator; }
public class RagdollGrabbableObject : GrabbableObject {}
public class PhysicsProp : GrabbableObject {}
public class WalkieTalkie : GrabbableObject
{
    // Plays the clip on the source; no walkie-talkie carries it further in the stand-in.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) => audioSource.PlayOneShot(clip, vol);
}
