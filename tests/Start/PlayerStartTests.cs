using UnityEngine;
using Xunit;

namespace Tests.Start
{
    /// <summary>The program's start: the Player's boot runs the game's initialize methods and frames its MonoBehaviours.</summary>
    public class PlayerStartTests
    {
        [Fact]
        public void BootResetsTheGameAndFramesATimedDestroyUntilTheFrameLimit()
        {
            MechWarriorGames.Current = MechWarriorGame.GhostBearsLegacy;
            Player.Player player = Player.Player.Parse(new[] { "--scene", "DestroyInTime", "--frames", "300" });
            player.Boot();
            Assert.Equal(MechWarriorGame.ThirtyFirstCentury, MechWarriorGames.Current);

            DestroyInTime host = UnityEngine.Object.FindObjectOfType<DestroyInTime>();
            Assert.NotNull(host);
            // Start schedules the destroy four seconds out: 240 frames at 1/60 s.
            for (int i = 0; i < 239; i++) player.Frame();
            Assert.True(host != null);
            player.Frame(); player.Frame();
            Assert.True(host == null);

            Assert.Equal(0, player.Run());
            Assert.Equal(300, player.FrameNumber);
        }
    }
}
