using Tests.Fixtures;
using Tests.Shell;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Cockpit
{
    /// <summary>The cockpit's jobs on a mission: the player's mech and an enemy attached as WorldScene attaches them, the
    /// HUD driver on the local mech's camera, and the simulation running frame by frame.</summary>
    public class CockpitJobTests
    {
        /// <summary>The mission's archive with the HUD's fonts for the two smaller page sizes.</summary>
        internal static PrjWriter Archive() => MissionWriter.Archive()
            .Add("FONT", "HUD320.FNT", ShellData.Font(8, 6))
            .Add("FONT", "HUD640.FNT", ShellData.Font(12, 9));

        /// <summary>The player's Timber Wolf and an enemy's, 780 m away, in a mission with its menus, under the HUD driver.</summary>
        internal static (Player.Player, MechPilot local, MechPilot enemy) Mission()
        {
            Player.Player player = Tests.Data.ToolSceneTests.Boot("--scene", "FreeCamera");
            MWImporter.MWArchive.Instance.Open(GameFiles.Prj);
            SceneModel world = new GameObject("World").AddComponent<SceneModel>();
            SceneModel.Player Mech(int index, int team, int ai, Vector3Int at) => new SceneModel.Player
            {
                Index = index, Team = team, Ai = ai, Name = "Mech " + index, Chassis = "TIMBRWLF", Config = "TBR00STD",
                MekId = 1, Position = at, Model = new GameObject("Mech " + index),
            };
            world.Players.Add(Mech(0, 0, 0, new Vector3Int(1000, 0, 2000)));
            world.Players.Add(Mech(1, 1, 2, new Vector3Int(50000, 0, 60000)));
            world.TeamSides.AddRange(new[] { 0, 1 });
            SimClock.Restart();
            Combat.Begin(world);
            InputMap.Load();
            SimMenus.FirstMenu();
            MechPilot local = MechPilot.Attach(world, world.Players[0], null);
            MechPilot enemy = MechPilot.Attach(world, world.Players[1], null);
            SimLoop.Ensure();
            Camera eye = new GameObject("Eye").AddComponent<Camera>();
            Transform mech = world.Players[0].Model.transform;
            CockpitDriver.Attach(world, local, CockpitCamera.Attach(eye, mech, mech, null, null, 0));
            Run(player, 2);
            return (player, local, enemy);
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
        public void TheHudDrawsTheMechsReadoutsAndTheEnemyOnTheRadar()
        {
            using var folder = new GameFolder(Archive());
            (Player.Player player, MechPilot local, _) = Mission();
            HudPage hud = Hud();
            Assert.Equal((640, 480), (hud.Width, hud.Height));
            Assert.NotNull(local.Config);
            Assert.True(AtlasPixels() > 0);
            // The enemy's blip: one quad in the enemy colour; past the heat limit the heat bar takes the colour too.
            Color32 warning = HudArt.Palette[12];
            Assert.Equal(4, Drawn().Count(v => v.color.Equals(warning)));
            local.Heat = 80 << 16;
            Run(player, 1);
            Assert.Equal(8, Drawn().Count(v => v.color.Equals(warning)));
        }

        [Fact]
        public void EscOpensTheMainMenuWhichStopsTheSimulationAndItsPagesSetTheirValuesOnAccept()
        {
            using var folder = new GameFolder(Archive());
            (Player.Player player, _, _) = Mission();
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
    }
}
