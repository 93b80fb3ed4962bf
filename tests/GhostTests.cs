/*
 * These tests cover the ghost's lifecycle and how the game treats the dead. NewLevel gives each
 * test its own temporary directory, named from a new GUID in its 32-digit form without hyphens,
 * plus optional config text. Plugin.Runtime.ControlsGhost is the probe: it must turn on with H
 * after death and off on H, revive, disconnect, the ship phase or destruction of the loader. Other
 * tests check enemy sight, the web trap, prompt language and the night-vision light.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ZendeRen.Tests
{
    public class GhostTests
    {
        internal static Level NewLevel(string config = null) =>
            new Level(Path.Combine(Path.GetTempPath(), "zenderen-" + Guid.NewGuid().ToString("N")), config);

        [Fact]
        public void DeathThenToggleKeyStartsGhostThatWalksUntilRevived()
        {
            using Level level = NewLevel();
            level.DieAndHaunt();
            Assert.True(Plugin.Runtime.ControlsGhost(level.Player));
            level.Player.playerActions.Movement.Move.SetValue(new Vector2(0f, 1f));
            level.Frames(50);
            // Fifty frames of forward input carry the ghost past z 4, and TeleportPlayer to the
            // origin leaves it there.
            Assert.True(level.Player.transform.position.z > 4f);
            level.Player.TeleportPlayer(Vector3.zero);
            Assert.True(level.Player.transform.position.z > 4f);
            level.Tap(UnityEngine.InputSystem.Key.H);
            Assert.False(Plugin.Runtime.ControlsGhost(level.Player));
            // Switching the ghost off with H moves the round's active camera away from the
            // player's gameplay camera.
            Assert.NotEqual(level.Player.gameplayCamera, level.Round.activeCamera);
            level.Tap(UnityEngine.InputSystem.Key.H);
            Assert.True(Plugin.Runtime.ControlsGhost(level.Player));
            level.Round.ReviveDeadPlayers();
            Assert.False(Plugin.Runtime.ControlsGhost(level.Player));
        }

        [Fact]
        public void DisconnectRoundEndAndShutdownEndTheGhost()
        {
            using Level level = NewLevel();
            level.DieAndHaunt();
            GameNetworkManager.Instance.Disconnect();
            Assert.False(Plugin.Runtime.ControlsGhost(level.Player));

            // The host is started again after the disconnect before H is tried.
            level.Network.StartHost();
            level.Tap(UnityEngine.InputSystem.Key.H);
            Assert.True(Plugin.Runtime.ControlsGhost(level.Player));
            level.Round.inShipPhase = true;
            level.Frames(1);
            Assert.False(Plugin.Runtime.ControlsGhost(level.Player));

            level.Round.inShipPhase = false;
            level.Tap(UnityEngine.InputSystem.Key.H);
            // The runtime is held in a local so that the check after the loader is destroyed still
            // asks the same object.
            RoundLifecycle runtime = Plugin.Runtime;
            Assert.True(runtime.ControlsGhost(level.Player));
            UnityEngine.Object.DestroyImmediate(level.Loader);
            Assert.False(runtime.ControlsGhost(level.Player));
        }

        [Fact]
        public void EnemiesNeitherSeeNorChaseTheDead()
        {
            using Level level = NewLevel();
            level.DieAndHaunt();
            EnemyAI enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            enemy.transform.position = new Vector3(-10f, 1f, 0f);
            enemy.transform.rotation = Quaternion.LookRotation(Vector3.right);
            // The enemy sits 10 m to the left, facing +x with a 180-degree view. The haunting
            // player is dead, so the closest player seen is the teammate. Once the teammate is
            // dead too, no one is seen and no target is taken.
            Assert.Same(level.Teammate, enemy.CheckLineOfSightForClosestPlayer(180f));
            level.Teammate.isPlayerDead = true;
            Assert.Null(enemy.CheckLineOfSightForPlayer(180f));
            enemy.SetMovingTowardsTargetPlayer(level.Teammate);
            Assert.Null(enemy.targetPlayer);
        }

        [Fact]
        public void TrapsSkipTheGhostButCatchTheLivingAndCorpses()
        {
            using Level level = NewLevel();
            level.DieAndHaunt();
            float speed = level.Player.movementSpeed;
            SandSpiderWebTrap web = new GameObject("Web").AddComponent<SandSpiderWebTrap>();
            // OnTriggerStay is private, so AccessTools finds it and each collider is passed in by
            // reflection. The ghost keeps its speed while the living teammate is slowed to 1.
            var stay = AccessTools.Method(typeof(SandSpiderWebTrap), "OnTriggerStay");
            stay.Invoke(web, new object[] { level.Player.thisController });
            Assert.Equal(speed, level.Player.movementSpeed);
            stay.Invoke(web, new object[] { level.Teammate.thisController });
            Assert.Equal(1f, level.Teammate.movementSpeed);
            GameObject body = new GameObject("Body", typeof(DeadBodyInfo), typeof(BoxCollider));
            // A body parented under the player's transform counts as that player's corpse, and
            // when it is caught, the player is slowed to 1.
            body.transform.SetParent(level.Player.transform, false);
            stay.Invoke(web, new object[] { body.GetComponent<BoxCollider>() });
            Assert.Equal(1f, level.Player.movementSpeed);
        }

        [Theory]
        [InlineData("en", "Open : [E]")]
        [InlineData("ru", "Открыть : [E]")]
        public void PromptsFollowTheLanguageSetting(string language, string prompt)
        {
            using Level level = NewLevel("[Localization]\nLanguage = " + language + "\n");
            level.Player.cursorTip = new GameObject("Tip").AddComponent<TMPro.TextMeshProUGUI>();
            level.DieAndHaunt();
            Abilities.Door(level);
            level.Frames(10);
            Assert.Equal(prompt, GameObject.Find("Ghost interaction").GetComponent<TMPro.TextMeshProUGUI>().text);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NightVisionLightsTheFacilityOnlyWhenConfigured(bool nightVision)
        {
            using Level level = NewLevel("[GhostView]\nNightVision = " + nightVision + "\n");
            level.DieAndHaunt();
            Transform light = level.Player.gameplayCamera.transform.Find("DeadButEmployed interior light");
            Assert.Equal(nightVision, light != null);
            level.Player.isInsideFactory = true;
            level.Frames(1);
            // With night vision off the light is null, so its state is checked only when
            // configured.
            if (nightVision) Assert.True(light.gameObject.activeSelf);
        }
    }
}
