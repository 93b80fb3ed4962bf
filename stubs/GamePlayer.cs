// Stand-in for the host game's player classes (not the real game): just enough for the plug-in to build and run outside the game.
using Dissonance;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong actualClientId;
        public int health = 100, currentSuitID, sourcesCausingSinking;
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, isInHangarShipRoom, setPositionOfDeadPlayer, isHoldingObject,
            disableLookInput, disableMoveInput, inSpecialMenu, inTerminalMenu, isTypingChat, isUnderwater, isSinking;
        public float movementSpeed = 4.6f, sinkingValue, isInGameOverAnimation;
        public CauseOfDeath causeOfDeath;
        public Vector3 positionOfDeath, placeOfDeath;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;
        public Renderer mapRadarDirectionIndicator;
        public Animator playerBodyAnimator;
        public Transform upperSpine, localItemHolder;
        public AudioSource movementAudio, currentVoiceChatAudioSource;
        public AudioListener activeAudioListener;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public VoicePlayerState voicePlayerState;
        public GrabbableObject currentlyHeldObjectServer;
        public TextMeshProUGUI cursorTip;
        public Collider underwaterCollider;
        public PlayerControllerB spectatedPlayerScript;
        public QuickMenuManager quickMenuManager;
        public PlayerActions playerActions = new PlayerActions();

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { DamagePlayer(force); return true; }
        /// <summary>
        /// hasDamageSFX, callRPC and fallDamage are ignored here, so there is no sound or network
        /// message as in the game.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(force, true, causeOfDeath, deathAnimation, default, false);
        }
        /// <summary>
        /// No ragdoll is spawned and bodyVelocity is ignored here, unlike the game, which spawns a
        /// body when spawnBody is set.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (!isPlayerDead) MarkDead(causeOfDeath);
        }
        /// <summary>
        /// A plain local call with no RPC attribute in this stub.
        /// </summary>
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset, bool setOverrideDropItems)
        {
            PlayerControllerB p = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts[playerId] : this;
            if (!p.isPlayerDead) p.MarkDead((CauseOfDeath)causeOfDeath);
        }
        void MarkDead(CauseOfDeath cause)
        {
            isPlayerDead = true; isPlayerControlled = false; health = 0; causeOfDeath = cause; setPositionOfDeadPlayer = true;
            positionOfDeath = placeOfDeath = transform.position;
            StartOfRound round = StartOfRound.Instance;
            if (!round || round.allPlayerScripts == null) return;
            round.allPlayersDead = true;
            foreach (PlayerControllerB p in round.allPlayerScripts) if (p && p.isPlayerControlled && !p.isPlayerDead) round.allPlayersDead = false;
        }
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }
        public void ChangeAudioListenerToObject(GameObject addToObject)
        {
            activeAudioListener.transform.SetParent(addToObject.transform, false);
            activeAudioListener.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }
        public void SetFaceUnderwaterFilters() { }
        /// <summary>
        /// Empty here; the game moves the spectator camera to another living player.
        /// </summary>
        public void SpectateNextPlayer(bool getClosestPlayer = false) { }
        public void SetWhoToSpectate() { }
        /// <summary>
        /// Empty here, so mouse look does nothing, unlike the game.
        /// </summary>
        public void PlayerLookInput() { }
        public void OpenMenu_performed(InputAction.CallbackContext context) { if (quickMenuManager) quickMenuManager.isMenuOpen = true; }
        /// <summary>
        /// The footstep methods are empty here; the game plays footstep sounds in them.
        /// </summary>
        void PlayFootstepLocal() { }
        void PlayFootstepServer() { }
        void PlayFootstepSound() { }
        // A dead player is parked where they died.
        void Update() { if (isPlayerDead && setPositionOfDeadPlayer) transform.position = positionOfDeath; }
        void LateUpdate() { }
    }
}
// The player's input actions (Movement map).
public class PlayerActions
{
    public MovementActions Movement = new MovementActions();
    public class MovementActions
    {
        public InputAction Move = new InputAction("Move"), Look = new InputAction("Look"), Jump = new InputAction("Jump"),
            Sprint = new InputAction("Sprint"), Crouch = new InputAction("Crouch"), Interact = new InputAction("Interact");
    }
}
public enum CauseOfDeath { Unknown, Gravity, Blast }
public interface IHittable { bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1); }
public class DeadBodyInfo : MonoBehaviour {}
public class PlayerVoiceIngameSettings : MonoBehaviour { public bool set2D; }
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public Settings settings = new Settings();
    public bool flipCamera;
    void Awake() { Instance = this; }
    public class Settings { public int lookSensitivity = 10; public bool invertYAxis; }
}
