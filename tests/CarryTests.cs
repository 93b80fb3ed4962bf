using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ZendeRen.Tests
{
    public class CarryTests
    {
        // A ghost at (0,1,0) looking 55 degrees down at a new item of type T 1.5 m ahead.
        static T Ahead<T>(Level level, float weight = 1f) where T : GrabbableObject
        {
            level.DieAndHaunt();
            level.Frames(20);
            Carrying.Look(level, 55f);
            T item = Carrying.NewItem<T>(typeof(T).Name, new Vector3(0f, 0f, 1.5f));
            item.itemProperties.weight = weight;
            return item;
        }

        [Fact]
        public void GhostTakesAnItemCarriesItAndDropsItWithG()
        {
            using Level level = GhostTests.NewLevel();
            PhysicsProp crate = Ahead<PhysicsProp>(level);
            Carrying.Interact(level);
            level.Frames(5);
            Assert.False(crate.grabbable);
            Assert.True(crate.transform.position.y > 1.5f);
            Carrying.Walk(level, 25);
            Assert.InRange(crate.transform.position.z - level.Player.transform.position.z, -.5f, .5f);
            level.Tap(Key.G);
            level.Frames(2);
            Assert.True(crate.grabbable);
            Assert.Equal(0f, crate.transform.position.y, 3);
        }
    }
}
