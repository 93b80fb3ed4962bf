// The host's part: loads the plug-in the way BepInEx does, raises the first scene, builds a small
// level on the stand-ins (a host, the round, a floor, the local player and a living teammate) and
// drives frames and keys. The tests build the same level.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZendeRen;

public sealed class Level : IDisposable
{
    // Runs queued host actions from inside a frame, where the input stand-in counts a key press.
    sealed class Hands : MonoBehaviour
    {
        public readonly Queue<Action> Next = new Queue<Action>();
        void Update() { while (Next.Count > 0) Next.Dequeue()(); }
    }

    public readonly GameObject Loader;
    public readonly NetworkManager Network;
    public readonly StartOfRound Round;
    public readonly PlayerControllerB Player, Teammate;
    readonly Hands hands;

    // Loads the plug-in with its config (a .cfg text, or none) under root, then builds the level.
    public Level(string root, string config = null)
    {
        Paths.GameRootPath = root;
        Paths.SetRoot(System.IO.Path.Combine(root, "BepInEx")); // a test may have pointed BepInEx elsewhere
        if (config != null)
        {
            System.IO.Directory.CreateDirectory(Paths.ConfigPath);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), config);
        }
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin>();

        // The first level of a process raises the first scene load; later ones (tests) play in it.
        if (!UnityEngine.SceneManagement.SceneManager.GetActiveScene().isLoaded)
            UnityEngine.SceneManagement.SceneManager.LoadScene("SampleSceneRelay");
        hands = new GameObject("Host hands").AddComponent<Hands>();
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.SetSingleton();
        Network.StartHost();
        GameObject game = new GameObject("GameNetworkManager");
        game.SetActive(false);
        game.AddComponent<GameNetworkManager>().gameVersionNum = 72;
        game.SetActive(true);

        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        Round.activeCamera = new GameObject("Ship camera").AddComponent<Camera>();
        Round.spectateCamera = new GameObject("Spectate camera").AddComponent<Camera>();
        GameObject floor = new GameObject("Floor");
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);

        Player = NewPlayer("Player", Vector3.zero);
        Teammate = NewPlayer("Teammate", new Vector3(6f, 0f, 6f));
        Round.allPlayerScripts = new[] { Player, Teammate };
        Round.localPlayerController = GameNetworkManager.Instance.localPlayerController = Player;
        Round.collidersAndRoomMaskAndDefault = 1;
        Round.playersMask = 1 << 3;
        Round.shipHasLanded = true;
        Round.inShipPhase = false;
        Frames(5);
    }

    // A further living player joins the round.
    public PlayerControllerB AddPlayer(string name, Vector3 position)
    {
        PlayerControllerB player = NewPlayer(name, position);
        Round.allPlayerScripts = Round.allPlayerScripts.Append(player).ToArray();
        return player;
    }

    static PlayerControllerB NewPlayer(string name, Vector3 position)
    {
        PlayerControllerB player = new GameObject(name).AddComponent<PlayerControllerB>();
        player.gameObject.layer = 3;
        player.gameObject.AddComponent<NetworkObject>().Spawn();
        player.isPlayerControlled = true;
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
        player.gameplayCamera = new GameObject(name + " camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(player.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.transform.position = position;
        return player;
    }

    // Runs frames of 20 ms; the action, if any, runs inside the first one.
    public void Frames(int count, Action during = null)
    {
        if (during != null) hands.Next.Enqueue(during);
        for (int i = 0; i < count; i++) EngineLoop.Frame(0.02f);
    }

    // Presses and releases a key within one frame. Escape is also the game's menu press, which the
    // input system hands to the local player before anything else of that frame sees the key.
    public void Tap(Key key)
    {
        Frames(1, () =>
        {
            Keyboard.current.Press(key);
            if (key == Key.Escape) Player.OpenMenu_performed(new InputAction.CallbackContext(Keyboard.current.escapeKey));
        });
        Keyboard.current.Release(key);
    }

    // Actuates an action (a button such as Interact) for one frame.
    public void Tap(InputAction action)
    {
        Frames(1, () => action.SetValue(1f));
        action.ClearValue();
    }

    // The local player dies and takes ghost mode with the toggle key (H).
    public void DieAndHaunt()
    {
        Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        Frames(3);
        Tap(Key.H);
        Frames(3);
    }

    // Closes the game: the plug-in shuts down and every object is dropped.
    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(Loader);
        Network.Shutdown();
        foreach (GameObject thing in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (thing) UnityEngine.Object.DestroyImmediate(thing);
        NetworkManager.Singleton = null;
    }
}
