using Tests.Fixtures;
using Tests.Shell;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Cockpit
{
    /// <summary>The cockpit's jobs in the Player's World scene on the fixtures' mission: the player's Timber Wolf with a
    /// wingman, an enemy 760 m off, the HUD driver on the local mech's camera, and the simulation running frame by frame.</summary>
    public class CockpitJobTests
    {
        /// <summary>The World scene on the mission, launched as the shell leaves it (mw2prm.cfg) with no sim command line,
        /// run until loaded: the load waits on a thread-pool task, so the frames give it real time.</summary>
        internal static Player.Player World()
        {
            Player.Player player = Tests.Sim.AiJobTests.Launched(MissionWriter.Mission);
            RunUntil(player, () => !SimLoop.Loading && Combat.Mechs.Count > 0);
            Run(player, 2);
            return player;
        }

        /// <summary>Keys pressed one after another, two frames apart.</summary>
        internal static void Press(Player.Player player, params string[] keys)
        {
            foreach (string key in keys)
            {
                player.Apply("key " + key);
                Run(player, 2);
            }
        }

        internal static HudPage Hud() => UnityEngine.Object.FindObjectOfType<HudPage>();

        internal static List<UIVertex> Drawn() => Hud().GetComponentsInChildren<HudBatch>().SelectMany(b => b.Vertices).ToList();

        /// <summary>The atlas pixels the HUD's images and glyphs were drawn from.</summary>
        private static int AtlasPixels() =>
            ((Texture2D)Hud().GetComponentsInChildren<HudBatch>().First().Source).GetPixels32().Count(p => p.a != 0);

        [Fact]
        public void TheWorldScenesHudDrawsTheMechsReadoutsAndTheEnemyOnTheRadar()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = World();
            HudPage hud = Hud();
            Assert.Equal((640, 480), (hud.Width, hud.Height));
            Assert.Same(Combat.LocalMech, global::Cockpit.Current.Mech.Pilot);
            Assert.True(CockpitCamera.InCockpitView);
            Assert.True(AtlasPixels() > 0);
            // The enemy's blip: one quad in the enemy colour; past the heat limit the heat bar takes the colour too.
            Color32 warning = HudArt.Palette[12];
            Assert.Equal(4, Drawn().Count(v => v.color.Equals(warning)));
            Combat.LocalMech.Heat = 80 << 16;
            Run(player, 1);
            Assert.Equal(8, Drawn().Count(v => v.color.Equals(warning)));
        }

        [Fact]
        public void TheBrightnessDialogAcceptedUnchangedKeepsTheLevelAndTheHudsPaletteFollowsIt()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = World();
            // The HUD's colour 12 at a level: the mission's palette (PAL 1) has it at 12, 6, 3 in six bits.
            Color32 Twelve(int level) => VfxImage.Vga(DisplayBrightness.Gamma(level, 12), DisplayBrightness.Gamma(level, 6), DisplayBrightness.Gamma(level, 3));
            Assert.Equal(Twelve(9), HudArt.Palette[12]);
            for (int i = 0; i < 3; i++)
            {
                // Esc, Monitor Brightness, its Accept, and the main menu closed.
                player.Apply("key Escape");
                Run(player, 12);
                Press(player, "DownArrow", "Enter", "DownArrow", "Enter", "Escape");
                Assert.Equal((9, 9), (DisplayBrightness.Level, SoundConfig.Saved.DisplayBrightness));
            }
            Assert.Equal(Twelve(9), HudArt.Palette[12]);

            // The slider at its top: the HUD at level 15.
            int nine = DisplayBrightness.GetFraction(0);
            DisplayBrightness.SetFraction(0, 1 << 16);
            Assert.Equal(Twelve(15), HudArt.Palette[12]);
            DisplayBrightness.SetFraction(0, nine);
        }

        [Fact]
        public void TheCommandComputerListsTheStarsPointsAndOrdersPointTwosWingmanIntoFormation()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = World();
            MechPilot wingman = Combat.MechOf(Tests.Sim.AiJobTests.Wingman);
            Assert.NotEqual(MechPilot.AiFollow, wingman.AiState);
            // F10, then the second row, Command Point 2, and its Join Formation (the third order).
            player.Apply("key F10");
            Run(player, 12);
            Press(player, "Digit2", "Digit3");
            Assert.Equal((MechPilot.AiFollow, Tests.Sim.AiJobTests.Pilot | 0x200), (wingman.AiState, wingman.AiGoal));
        }

        [Fact]
        public void InTheWorldSceneEscOpensTheMainMenuWhichStopsTheSimulationAndItsPagesSetTheirValuesOnAccept()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = World();
            Run(player, 12);
            int clock = SimClock.Current;
            Assert.True(clock > 0);

            player.Apply("key Escape");
            Run(player, 12);
            Assert.True(SimMenus.Paused);
            clock = SimClock.Current;
            Run(player, 12);
            Assert.Equal(clock, SimClock.Current);

            // Down to Combat Variables, into it, flip the object textmaps and accept.
            int textmaps = SoundConfig.Saved.ObjectTextmaps;
            Press(player, "DownArrow", "DownArrow", "DownArrow", "Enter", "Space");
            Assert.Equal(textmaps, SoundConfig.Saved.ObjectTextmaps);
            Press(player, "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Enter");
            Assert.Equal(1 - textmaps, SoundConfig.Saved.ObjectTextmaps);
            Assert.True(SimMenus.Paused);

            player.Apply("key Escape");
            Run(player, 12);
            Assert.False(SimMenus.Paused);
            Assert.True(SimClock.Current > clock);
        }

        [Fact]
        public void EscStillOpensTheMainMenuOnceTheConsoleHasBeenOpenedAndClosed()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = World();
            Press(player, "Backquote", "Backquote");
            Assert.False(DevConsole.Open);
            player.Apply("key Escape");
            Run(player, 12);
            Assert.True(SimMenus.Paused);
        }
    }
}
