using System;
using System.IO;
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
            Assert.True(level.Player.transform.position.z > 4f);
            level.Round.ReviveDeadPlayers();
            Assert.False(Plugin.Runtime.ControlsGhost(level.Player));
        }
    }
}
