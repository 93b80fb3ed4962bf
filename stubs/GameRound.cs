// Stand-in for the host game's round, level, sound and network-manager classes (not the real game): just enough for the plug-in to build and run outside the game.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public bool shipHasLanded, inShipPhase = true, allPlayersDead, newGameIsLoading, shipIsLeaving, hangarDoorsClosed = true, overrideSpectateCamera;
    public int randomMapSeed, collidersAndRoomMaskAndDefault, walkableSurfacesMask, playersMask;
    public Camera activeCamera, spectateCamera;
    public Transform playersContainer;
    public Animator shipDoorsAnimator;
    public Collider shipBounds, shipInnerRoomBounds;
    public AudioClip[] creakOpenDoorMetal, creakOpenDoorWooden;
    public RuntimeAnimatorController localClientAnimatorController;
    public OcclusionCuller occlusionCuller;
    void Awake() { Instance = this; }
    void OnDisable() { }
    public void UpdatePlayerVoiceEffects() { }
    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        if (allPlayerScripts == null) return;
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p && p.isPlayerDead) { p.isPlayerDead = false; p.isPlayerControlled = true; p.health = 100; p.setPositionOfDeadPlayer = false; }
    }
    public void SwitchCamera(Camera newCamera)
    {
        if (activeCamera && activeCamera != newCamera) activeCamera.enabled = false;
        activeCamera = newCamera;
        if (newCamera) newCamera.enabled = true;
    }
    public void SetOcclusionCullerToPosition(Vector3 position) { if (occlusionCuller) occlusionCuller.transform.position = position; }
    public void SetShipDoorsClosed(bool closed) { hangarDoorsClosed = closed; }
    /// <summary>
    /// A plain local setter here; the game's version is a Netcode ClientRpc that the server runs on
    /// every client.
    /// </summary>
    public void SetDoorsClosedClientRpc(bool closed) { hangarDoorsClosed = closed; }
}
// Culls the dungeon's rooms around a position.
public class OcclusionCuller : MonoBehaviour { public void SetToStartTile() { } }
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public int currentDungeonType;
    public MineshaftElevatorController currentMineshaftElevator;
    void Awake() { Instance = this; }
    /// <summary>
    /// Empty here, so nothing hears the noise; the game's version passes it to the noise listeners
    /// within noiseRange of the position.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0) { }
}
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public int gameVersionNum;
    public PlayerControllerB localPlayerController;
    public void Awake() { Instance = this; }
    public void Disconnect() { if (NetworkManager.Singleton) NetworkManager.Singleton.Shutdown(); }
}
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public bool insideLighting;
    public Light sunDirect, sunIndirect;
    public WeatherEffect[] effects;
    public int currentLevelWeather = -1;
    void Awake() { Instance = this; }
    public int votesForShipToLeaveEarly;
    public void VoteShipToLeaveEarly() => votesForShipToLeaveEarly++;
}
public class WeatherEffect { public GameObject effectObject, effectPermanentObject; public bool effectEnabled; }
public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public AudioSource ambienceAudio;
    public LevelAmbienceLibrary currentLevelAmbience;
    void Awake() { Instance = this; }
    public void PlayAmbienceClipLocal(int soundType) { }
}
public class LevelAmbienceLibrary : ScriptableObject { public AudioClip[] outsideAmbience; public RandomAudioClip[] outsideAmbienceInsanity; }
public class RandomAudioClip { public AudioClip audioClip; }
// The level's reverb presets; each entry applies its reverb to a player.
public class AudioReverbPresets : MonoBehaviour { public ReverbZone[] audioPresets; }
public class ReverbZone : MonoBehaviour { public void ChangeAudioReverbForPlayer(PlayerControllerB player) { } }
