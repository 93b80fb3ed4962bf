/*
 * Each ability is driven end to end. A fresh level from GhostTests.NewLevel, optionally given
 * config text, has its player killed and switched to the ghost. An Abilities helper places one
 * target, and Interact or Write fires the ghost's input. The checks read the target's own state,
 * such as boolValue, intensity or isPlaying, and timed effects are followed by advancing
 * Level.Frames. The last tests pass [Doors] settings to show that a rule's Range and Enabled keys
 * gate the same door interaction.
 */
using UnityEngine;
using Xunit;

namespace ZendeRen.Tests
{
    // Each ability through the ghost's own input (Interact or the wall key), the host's checks and
    // the effect it sends back, on the stand-ins the example builds.
    public class AbilityTests
    {
        /// <summary>
        /// The config text, or null, goes unchanged to NewLevel, and the level comes back already
        /// haunting, so each test starts at the ghost's first input.
        /// </summary>
        static Level Haunted(string config = null)
        {
            Level level = GhostTests.NewLevel(config);
            level.DieAndHaunt();
            return level;
        }

        [Fact]
        public void DoorOpensAndCloses()
        {
            using Level level = Haunted();
            AnimatedObjectTrigger door = Abilities.Door(level);
            Abilities.Interact(level);
            Assert.True(door.boolValue);
            // A second Interact on the same door closes it, so the ability toggles rather than
            // only opening.
            Abilities.Interact(level);
            Assert.False(door.boolValue);
        }

        [Fact]
        public void LampFlickersForItsDurationThenRestores()
        {
            using Level level = Haunted();
            Light bulb = Abilities.Lamp(level);
            Abilities.Interact(level);
            Assert.True(bulb.intensity < 0.2f);
            // The drop below 0.2 is seen with no frames advanced. The test expects 260 frames to
            // outlast the flicker and the intensity of 2 to come back.
            level.Frames(260);
            Assert.Equal(2f, bulb.intensity);
        }

        [Fact]
        public void WallMessageIsWrittenInBloodLettering()
        {
            using Level level = Haunted();
            // A wall is placed first so that Write has a surface to letter.
            Abilities.Place(level, "Wall", 2f, new Vector3(6f, 6f, 0.3f));
            TMPro.TextMeshPro lettering = Abilities.Write(level, "get  out");
            // The double space typed in "get  out" comes back as one, so runs of spaces are
            // collapsed in the written text.
            Assert.Equal("get out", lettering.text);
            Assert.Equal("Tsap-Tsarap SDF", lettering.font.name);
            Assert.True(lettering.transform.childCount > 0);
        }

        [Fact]
        public void EscapeCancelsTheWallEditorAndOnlyALivingPlayerOpensTheGameMenu()
        {
            using Level level = GhostTests.NewLevel();
            // While the player is alive, Escape opens the game's quick menu. The flag is then
            // cleared by hand so the final check sees only what the ghost's Escape does.
            level.Tap(UnityEngine.InputSystem.Key.Escape);
            Assert.True(level.Player.quickMenuManager.isMenuOpen);
            level.Player.quickMenuManager.isMenuOpen = false;
            level.DieAndHaunt();
            Abilities.Place(level, "Wall", 2f, new Vector3(6f, 6f, 0.3f));
            // Ending the message with Escape makes Write return null. The editor object is gone
            // and, unlike in the living case, the quick menu stays shut.
            Assert.Null(Abilities.Write(level, "boo", UnityEngine.InputSystem.Key.Escape));
            Assert.Null(GameObject.Find("DeadButEmployed wall editor"));
            Assert.False(level.Player.quickMenuManager.isMenuOpen);
        }

        [Fact]
        public void ValveOpensThenCloses()
        {
            using Level level = Haunted();
            SteamValveHazard valve = Abilities.Valve(level);
            Abilities.Interact(level);
            Assert.True(valve.valveSteamParticle.isPlaying);
            Abilities.Interact(level);
            Assert.False(valve.valveSteamParticle.isPlaying);
            Assert.False(valve.triggerScript.interactable);
        }

        [Fact]
        public void TurretGoesBerserkThenOfflineForTenSeconds()
        {
            using Level level = Haunted();
            Turret turret = Abilities.Turret(level);
            Abilities.Interact(level);
            Assert.Equal(TurretMode.Berserk, turret.turretMode);
            // The test sets the mode back to Detection itself. IsActivated is then false after 3
            // frames and true again after 500 more, a span the test expects to cover the ten
            // seconds offline.
            turret.turretMode = TurretMode.Detection;
            level.Frames(3);
            Assert.False(((IIndoorMapHazard)turret).IsActivated());
            level.Frames(500);
            Assert.True(((IIndoorMapHazard)turret).IsActivated());
        }

        [Fact]
        public void ElevatorIsCalledDown()
        {
            using Level level = Haunted();
            MineshaftElevatorController lift = Abilities.Elevator(level);
            Abilities.Interact(level);
            Assert.True(lift.elevatorCalled && lift.elevatorMovingDown);
        }

        [Fact]
        public void ShipDoorOpensAndLightsToggle()
        {
            using Level level = Haunted();
            Abilities.ShipDoor(level);
            Abilities.Interact(level);
            Assert.False(level.Round.hangarDoorsClosed);
            // The open button is destroyed before the lights switch is placed, so the second
            // Interact cannot land on it again.
            Object.DestroyImmediate(GameObject.Find("Open button"));
            ShipLights lights = Abilities.ShipLights(level);
            Abilities.Interact(level);
            Assert.False(lights.areLightsOn);
        }

        [Fact]
        public void StorageClosetOpens()
        {
            using Level level = Haunted();
            AnimatedObjectTrigger closet = Abilities.Closet(level);
            Abilities.Interact(level);
            Assert.True(closet.boolValue);
        }

        [Fact]
        public void EntranceLeadsInAndBackOut()
        {
            using Level level = Haunted();
            Vector3 start = level.Player.transform.position;
            Abilities.Entrances(level);
            Abilities.Interact(level);
            level.Frames(40);
            // The third argument is decimal precision: after 40 frames the player's x must round
            // to 40.0, and the player counts as inside the facility.
            Assert.Equal(40f, level.Player.transform.position.x, 1);
            Assert.True(level.Player.isInsideFactory);
            Abilities.Interact(level);
            level.Frames(40);
            // The way back is checked on z against the starting position, also to one decimal
            // place.
            Assert.Equal(start.z, level.Player.transform.position.z, 1);
            Assert.False(level.Player.isInsideFactory);
        }

        // A locked door, or an unlocked one whose twin is locked, stays shut.
        [Fact]
        public void LockedDoorOrLockedTwinIsRefused()
        {
            using Level level = Haunted();
            AnimatedObjectTrigger door = Abilities.Door(level);
            door.GetComponent<DoorLock>().isLocked = true;
            Abilities.Interact(level);
            Assert.False(door.boolValue);
            door.GetComponent<DoorLock>().isLocked = false;
            // The twin is a separate new object, and only its lock is set, yet that alone keeps
            // this door shut.
            door.GetComponent<DoorLock>().twinDoor = new GameObject("Twin").AddComponent<DoorLock>();
            door.GetComponent<DoorLock>().twinDoor.isLocked = true;
            Abilities.Interact(level);
            Assert.False(door.boolValue);
        }

        // The rule's range bounds the aim: a door 1.5 m ahead, in the default 5 m, is out of 1 m.
        [Fact]
        public void DoorBeyondItsRuleRangeIsNotReached()
        {
            using Level level = Haunted("[Doors]\nRange = 1\n");
            AnimatedObjectTrigger door = Abilities.Door(level);
            Abilities.Interact(level);
            Assert.False(door.boolValue);
        }

        [Fact]
        public void DisabledAbilityDoesNothing()
        {
            using Level level = Haunted("[Doors]\nEnabled = false\n");
            AnimatedObjectTrigger door = Abilities.Door(level);
            Abilities.Interact(level);
            Assert.False(door.boolValue);
        }
    }
}
