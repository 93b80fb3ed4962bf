/*
 * These tests cover what the ghost can hold: picking items up, carrying them while walking, using,
 * throwing and dropping them, climbing a ladder and handling a landmine. The helpers build on each
 * other. Haunt kills the player, switches to the ghost, waits 20 frames and sets the pitch. Ahead
 * adds an item 1.5 m in front on the floor. Held then interacts and waits 5 frames. Click holds a
 * mouse button for one frame, releases it and waits. An item's grabbable flag is false while the
 * ghost holds it and true once it is let go, so most tests read it alongside the position.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ZendeRen.Tests
{
    public class CarryTests
    {
        // A ghost at (0,1,0) facing +z, looking down by the given degrees.
        static void Haunt(Level level, float down)
        {
            level.DieAndHaunt();
            level.Frames(20);
            Carrying.Look(level, down);
        }

        // The ghost looking 55 degrees down at a new item of type T 1.5 m ahead.
        static T Ahead<T>(Level level) where T : GrabbableObject
        {
            Haunt(level, 55f);
            return Carrying.NewItem<T>(typeof(T).Name, new Vector3(0f, 0f, 1.5f));
        }

        static T Held<T>(Level level) where T : GrabbableObject
        {
            T item = Ahead<T>(level);
            Carrying.Interact(level);
            level.Frames(5);
            return item;
        }

        static void Click(Level level, UnityEngine.InputSystem.Controls.ButtonControl button, int frames)
        {
            // The press is given through the one-frame Frames call and the release comes only
            // after it, so one press fires one use.
            level.Frames(1, () => button.Press());
            button.Release();
            level.Frames(frames);
        }

        [Fact]
        public void GhostTakesAnItemCarriesItAndDropsItWithG()
        {
            using Level level = GhostTests.NewLevel();
            PhysicsProp crate = Held<PhysicsProp>(level);
            Assert.False(crate.grabbable);
            Assert.True(crate.transform.position.y > 1.5f);
            Carrying.Walk(level, 25);
            // After 25 frames of walking, the crate stays within half a metre of the player along
            // z, so it travels with the ghost.
            Assert.InRange(crate.transform.position.z - level.Player.transform.position.z, -.5f, .5f);
            level.Tap(Key.G);
            level.Frames(2);
            Assert.True(crate.grabbable);
            // G drops the crate straight down beneath the player: x 0, floor height 0 and the
            // player's current z.
            Assert.Equal(new Vector3(0f, 0f, level.Player.transform.position.z), crate.transform.position);
        }

        [Fact]
        public void GhostThrowsTheHeldItemWithRightMouseShorterWhenHeavy()
        {
            using Level level = GhostTests.NewLevel();
            PhysicsProp box = Held<PhysicsProp>(level);
            // The weight is raised to 4 only after the pickup, and the view is then tilted 55
            // degrees up for the throw.
            box.itemProperties.weight = 4f;
            Carrying.Look(level, -55f);
            Click(level, Mouse.current.rightButton, 5);
            // Five frames after the click the box is in flight between 0.3 and 2.5 m high. Thirty
            // frames later it rests on the floor between 3.4 and 3.6 m ahead.
            Assert.InRange(box.transform.position.y, .3f, 2.5f);
            level.Frames(30);
            Assert.True(box.grabbable);
            Assert.Equal(0f, box.transform.position.y);
            Assert.InRange(box.transform.position.z, 3.4f, 3.6f);
        }

        [Fact]
        public void ThrownEggBurstsWhereItLands()
        {
            using Level level = GhostTests.NewLevel();
            StunGrenadeItem egg = Held<StunGrenadeItem>(level);
            // The egg is marked as scrap, set to burst on impact and needs no pin pulled. It stays
            // whole in flight and has burst once it lies on the floor.
            egg.itemProperties.isScrap = egg.explodeOnCollision = egg.dontRequirePullingPin = true;
            Carrying.Look(level, -45f);
            Click(level, Mouse.current.rightButton, 5);
            Assert.False(egg.hasExploded);
            level.Frames(30);
            Assert.True(egg.hasExploded);
            Assert.Equal(0f, egg.transform.position.y);
        }

        [Fact]
        public void NothingBeyondTheInventoryRangeIsTaken()
        {
            using Level level = GhostTests.NewLevel("[GhostInventory]\nRange = 2\n");
            PhysicsProp crate = Held<PhysicsProp>(level);
            Assert.True(crate.grabbable);
            Assert.Equal(new Vector3(0f, 0f, 1.5f), crate.transform.position);
        }

        [Fact]
        public void ReleasedItemCannotBeTakenAgainThisRound()
        {
            using Level level = GhostTests.NewLevel();
            PhysicsProp crate = Held<PhysicsProp>(level);
            level.Tap(Key.G);
            // The dropped crate is moved back to its starting spot, and SyncTransforms pushes that
            // position to physics so the Interact aims as the first one did. The crate stays
            // grabbable and unmoved.
            crate.transform.position = new Vector3(0f, 0f, 1.5f);
            Physics.SyncTransforms();
            Carrying.Interact(level);
            level.Frames(5);
            Assert.True(crate.grabbable);
            Assert.Equal(new Vector3(0f, 0f, 1.5f), crate.transform.position);
        }

        [Fact]
        public void ShovelSwingsAtAirThenHitsTheTeammateInFront()
        {
            using Level level = GhostTests.NewLevel();
            Shovel shovel = Held<Shovel>(level);
            // The test gives the spawned shovel an AudioSource and named clips, so lastPlayed
            // shows which sound was chosen.
            shovel.shovelAudio = shovel.gameObject.AddComponent<AudioSource>();
            shovel.swing = new AudioClip { name = "swing" };
            shovel.hitSFX = new[] { new AudioClip { name = "hit" } };
            // With no one ahead, the click plays the swing. With the teammate moved 1.2 m in front
            // at height 1, the next click plays a hit, and the test expects 99 health afterwards.
            Click(level, Mouse.current.leftButton, 50);
            Assert.Equal("swing", shovel.shovelAudio.lastPlayed.name);
            level.Teammate.transform.position = new Vector3(0f, 1f, 1.2f);
            Click(level, Mouse.current.leftButton, 5);
            Assert.Equal("hit", shovel.shovelAudio.lastPlayed.name);
            Assert.Equal(99, level.Teammate.health);
        }

        [Fact]
        public void NoisemakerSoundsWhenUsed()
        {
            using Level level = GhostTests.NewLevel();
            NoisemakerProp horn = Held<NoisemakerProp>(level);
            horn.noiseAudio = horn.gameObject.AddComponent<AudioSource>();
            horn.noiseSFX = new[] { new AudioClip { name = "honk" } };
            Click(level, Mouse.current.leftButton, 5);
            Assert.Equal("honk", horn.noiseAudio.lastPlayed.name);
        }

        [Fact]
        public void FlashlightSwitchesOnThenOffOncePerCooldown()
        {
            using Level level = GhostTests.NewLevel();
            FlashlightItem torch = Held<FlashlightItem>(level);
            torch.flashlightBulb = torch.gameObject.AddComponent<Light>();
            Click(level, Mouse.current.leftButton, 5);
            Assert.True(torch.isBeingUsed && torch.flashlightBulb.enabled);
            // This press comes 5 frames after the first and leaves the torch on, so it falls
            // within the cooldown. After the 40 frames that follow, the third press turns both the
            // torch and the bulb off.
            Click(level, Mouse.current.leftButton, 40);
            Assert.True(torch.isBeingUsed);
            Click(level, Mouse.current.leftButton, 5);
            Assert.False(torch.isBeingUsed || torch.flashlightBulb.enabled);
        }

        [Fact]
        public void FlashlightWithAnEmptyBatteryStaysOff()
        {
            using Level level = GhostTests.NewLevel();
            FlashlightItem torch = Held<FlashlightItem>(level);
            torch.insertedBattery = new Battery { empty = true };
            Click(level, Mouse.current.leftButton, 5);
            Assert.False(torch.isBeingUsed);
        }

        [Fact]
        public void HostDropsAnItemHeldLongerThanFifteenSeconds()
        {
            using Level level = GhostTests.NewLevel();
            PhysicsProp crate = Held<PhysicsProp>(level);
            // The crate is still held after 480 frames but is on the floor after 300 more, so the
            // test expects the fifteen-second limit to fall between those counts.
            level.Frames(480);
            Assert.False(crate.grabbable);
            level.Frames(300);
            Assert.True(crate.grabbable);
            Assert.Equal(0f, crate.transform.position.y);
        }

        // A ladder 1 m ahead of the ghost at (0,1,0), from the floor up to a ledge at the given height.
        static void Ladder(Level level, float top)
        {
            Haunt(level, 0f);
            // The ladder stands 1 m ahead. The 4 by 1 by 4 box, centred at top - 0.5 and z 3.1,
            // gives a ledge whose surface is at the ladder's top and whose near edge is at z 1.1,
            // just past the ladder.
            Carrying.NewLadder(new Vector3(0f, 0f, 1f), 0f, top);
            GameObject ledge = new GameObject("Ledge");
            ledge.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
            ledge.transform.position = new Vector3(0f, top - .5f, 3.1f);
            Carrying.Interact(level);
        }

        [Fact]
        public void GhostTakesALadderClimbsAndLetsGo()
        {
            using Level level = GhostTests.NewLevel();
            Ladder(level, 6f);
            Carrying.Walk(level, 25);
            // 25 frames of forward input raise the player to between 1.8 and 2.5 m, held at z
            // 0.55, which is 0.45 m short of the ladder. After letting go, 50 frames bring it back
            // to the starting height of 1.
            Assert.InRange(level.Player.transform.position.y, 1.8f, 2.5f);
            Assert.Equal(.55f, level.Player.transform.position.z, 2);
            Carrying.Interact(level);
            level.Frames(50);
            Assert.Equal(1f, level.Player.transform.position.y, 2);
        }

        [Fact]
        public void ClimbingPastTheTopStepsOffOntoTheLedge()
        {
            using Level level = GhostTests.NewLevel();
            Ladder(level, 2f);
            Carrying.Walk(level, 60);
            level.Frames(20);
            // With the top at 2, the player ends between 3 and 3.2 m high. That is the same 1 m
            // above the ledge surface that it stood above the floor at the start. It also ends
            // beyond the ledge's near edge at 1.1.
            Assert.InRange(level.Player.transform.position.y, 3f, 3.2f);
            Assert.True(level.Player.transform.position.z > 1.2f);
        }

        [Fact]
        public void CarriedMineIgnoresHitsAndDetonatesOnlyOncePlaced()
        {
            using Level level = GhostTests.NewLevel();
            Haunt(level, 55f);
            Landmine mine = Carrying.NewMine(new Vector3(0f, 0f, 1.5f));
            Carrying.Interact(level);
            level.Frames(5);
            Assert.False(((IHittable)mine).Hit(1, Vector3.forward, level.Teammate));
            // While the mine is carried, a teammate's hit returns false. Setting the private flag
            // and invoking OnTriggerExit by reflection stands for the teammate stepping off, which
            // still does not set it off.
            AccessTools.FieldRefAccess<Landmine, bool>("localPlayerOnMine")(mine) = true;
            AccessTools.Method(typeof(Landmine), "OnTriggerExit").Invoke(mine, new object[] { level.Teammate.thisController });
            Assert.False(mine.hasExploded);
            Assert.True(mine.transform.position.y > 1f);
            level.Tap(Key.G);
            level.Frames(2);
            // Dropped with no walking, the mine rests under the player at z 0, 0.04 above the
            // floor. The ghost's own hit is still refused, but the teammate's detonates it.
            Assert.Equal(new Vector3(0f, .04f, 0f), mine.transform.position);
            Assert.False(((IHittable)mine).Hit(1, Vector3.forward, level.Player));
            Assert.False(mine.hasExploded);
            Assert.True(((IHittable)mine).Hit(1, Vector3.forward, level.Teammate));
            Assert.True(mine.hasExploded);
        }

        [Fact]
        public void MineStillSettlingFromAPressIsNotTaken()
        {
            using Level level = GhostTests.NewLevel();
            Haunt(level, 55f);
            Landmine mine = Carrying.NewMine(new Vector3(0f, 0f, 1.5f));
            // A positive press debounce timer, set by reflection, makes the Interact leave the
            // mine where it was spawned.
            AccessTools.FieldRefAccess<Landmine, float>("pressMineDebounceTimer")(mine) = 1f;
            Carrying.Interact(level);
            level.Frames(5);
            Assert.Equal(new Vector3(0f, 0f, 1.5f), mine.transform.position);
        }
    }
}
