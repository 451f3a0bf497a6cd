using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Cockpit
{
    /// <summary>The dev console: opened with the backquote, a line typed and run with Enter.</summary>
    public class DevConsoleTests
    {
        private static void Enter(Player.Player player, string line)
        {
            player.Apply("type " + line);
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 1);
        }

        private static Player.Player Opened()
        {
            Player.Player player = Boot(2);
            player.Apply("key Backquote");
            Run(player, 2);
            Assert.True(DevConsole.Open);
            return player;
        }

        [Fact]
        public void TheConsoleOpensRunsACheatCodeAndCloses()
        {
            using var folder = Folder();
            Player.Player player = Opened();
            bool invulnerable = Combat.Difficulty.Invulnerable;
            Enter(player, "blorb");
            Assert.Equal(!invulnerable, Combat.Difficulty.Invulnerable);

            player.Apply("key Backquote");
            Run(player, 1);
            Assert.False(DevConsole.Open);
        }

        [Fact]
        public void CodesAreTakenInAnyCaseAndFlipBackUnknownWordsRunNothing()
        {
            using var folder = Folder();
            Player.Player player = Opened();
            bool ammo = Combat.Difficulty.UnlimitedAmmo, fuel = MechPilot.InfiniteJumpFuel, lairdo = MechPilot.LairdoCheat;
            Enter(player, "EnemaEnema");
            Assert.Equal(!ammo, Combat.Difficulty.UnlimitedAmmo);
            Enter(player, "enemaenema");
            Assert.Equal(ammo, Combat.Difficulty.UnlimitedAmmo);

            Enter(player, "mightymice");
            Enter(player, "lairdo");
            Assert.Equal(fuel, MechPilot.InfiniteJumpFuel);
            Assert.Equal(!lairdo, MechPilot.LairdoCheat);
            Assert.Equal(lairdo, Combat.Difficulty.HeatTracking);
            Enter(player, "lairdo");
            Assert.Equal(lairdo, MechPilot.LairdoCheat);

            // Dorcs starts the credits interlude.
            Enter(player, "dorcs");
            Assert.True(Dorcs.Active);
        }

        [Fact]
        public void GlitchNeedsACockpitAndTakesOnlyAPositiveNumberOfSeconds()
        {
            using var folder = Folder();
            Player.Player player = Opened();
            Enter(player, "glitch 2");
            Assert.Null(global::Cockpit.Current);

            CockpitDriver.Attach(null, null, null);
            Enter(player, "glitch -1");
            Enter(player, "glitch 2 3");
            Assert.False(global::Cockpit.Current.Glitching);
            Enter(player, "glitch 2");
            Assert.True(global::Cockpit.Current.Glitching);
            Enter(player, "glitch 0");
            Assert.False(global::Cockpit.Current.Glitching);
        }
    }
}
