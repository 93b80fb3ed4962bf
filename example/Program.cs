// Does the host's part for the plug-in: loads it the way BepInEx does, raises the first scene,
// builds a small level with a local player on the stand-ins, and drives frames and keys.
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZendeRen;

static class Program
{
    // Runs the queued host actions from inside a frame, where the input stand-in counts a key press.
    sealed class Hands : MonoBehaviour
    {
        public static readonly Queue<Action> Next = new Queue<Action>();
        void Update() { while (Next.Count > 0) Next.Dequeue()(); }
    }

    static void Frames(int count, Action during = null)
    {
        if (during != null) Hands.Next.Enqueue(during);
        for (int i = 0; i < count; i++) EngineLoop.Frame(0.02f);
    }

    static PlayerControllerB Player(string name, Vector3 position)
    {
        PlayerControllerB player = new GameObject(name).AddComponent<PlayerControllerB>();
        player.gameObject.AddComponent<NetworkObject>().Spawn();
        player.isPlayerControlled = true;
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.gameplayCamera = new GameObject(name + " camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.transform.position = position;
        return player;
    }

    static void Main()
    {
        Paths.GameRootPath = AppContext.BaseDirectory;
        Console.WriteLine("== BepInEx loads the plug-in");
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();

        Console.WriteLine("== The game loads its scene and starts a host");
        UnityEngine.SceneManagement.SceneManager.LoadScene("SampleSceneRelay");
        new GameObject("Host hands").AddComponent<Hands>();
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.SetSingleton();
        network.StartHost();
        GameObject game = new GameObject("GameNetworkManager");
        game.SetActive(false);
        game.AddComponent<GameNetworkManager>().gameVersionNum = 72;
        game.SetActive(true);

        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        round.activeCamera = new GameObject("Ship camera").AddComponent<Camera>();
        round.spectateCamera = new GameObject("Spectate camera").AddComponent<Camera>();
        GameObject floor = new GameObject("Floor");
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);

        PlayerControllerB player = Player("Player", new Vector3(0f, 0f, 0f));
        PlayerControllerB teammate = Player("Teammate", new Vector3(6f, 0f, 6f));
        round.allPlayerScripts = new[] { player, teammate };
        round.localPlayerController = GameNetworkManager.Instance.localPlayerController = player;
        round.shipHasLanded = true;
        round.inShipPhase = false;
        Frames(5);

        Console.WriteLine("== A hazard kills the local player");
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Frames(3);

        Console.WriteLine("== The player presses the ghost key (H)");
        Frames(3, () => Keyboard.current.Press(Key.H));
        Keyboard.current.Release(Key.H);

        Console.WriteLine("== The round revives the dead");
        round.ReviveDeadPlayers();
        Frames(3);

        Console.WriteLine("== The game closes");
        UnityEngine.Object.DestroyImmediate(loader);
    }
}
