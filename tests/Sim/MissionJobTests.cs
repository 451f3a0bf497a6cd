using System.Reflection;
using MWImporter;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Sim
{
    /// <summary>The mission model's jobs, from the Player, on a game folder whose mission the fixtures write.</summary>
    public class MissionJobTests
    {
        /// <summary>Boots the Player with its game arguments on the process's command line, as the game reads them.</summary>
        internal static Player.Player Boot(params string[] args) =>
            WithCommandLine(Player.Player.Parse(args).GameArguments, () => Tests.Data.ToolSceneTests.Boot(args));

        /// <summary>Runs <paramref name="p_run"/> with <paramref name="p_arguments"/> on the process's command line, as the
        /// game reads it, the test host's own arguments left out.</summary>
        internal static T WithCommandLine<T>(IEnumerable<string> p_arguments, Func<T> p_run)
        {
            FieldInfo line = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
            object before = line.GetValue(null);
            line.SetValue(null, new[] { "Player" }.Concat(p_arguments).ToArray());
            try { return p_run(); }
            finally { line.SetValue(null, before); }
        }

        [Fact]
        public void WorldViewerBuildsTheMissionsWorld()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Boot("--scene", "WorldViewer", "-world=" + MissionWriter.Mission);

            SceneModel world = UnityEngine.Object.FindObjectOfType<SceneModel>();
            Assert.NotNull(world);
            Assert.Empty(world.Problems);
            Assert.Equal(new[] { "GROUND", "DEPOT", "DEPOT" }, world.Statics.Select(s => s.Mesh.name));
            Assert.Equal(new[] { "ALPHA", "BRAVO", "CHARLIE" }, world.Navs.Select(n => n.Name));
            Assert.Equal(new[] { "Player", "Wingman", "Enemy" }, world.Players.Select(p => p.Name));
            Assert.All(world.Players, p => Assert.NotNull(p.Model));
            Assert.Equal("DEPOT", world.GameThings.Single().Name);
            Assert.Contains(world.GroundShapes(), g => g.Mesh.name == "GROUND" && g.Kind == 5);
        }

        [Fact]
        public void WorldViewerNamesTheObjectUnderAClick()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Player.Player player = Boot("--scene", "WorldViewer", "-world=" + MissionWriter.Mission);
            SceneModel.StaticEntry depot = UnityEngine.Object.FindObjectOfType<SceneModel>().Statics.First(s => s.Mesh.name == "DEPOT");
            UnityEngine.Object.FindObjectOfType<FreeCamera>().Place(new Vector3(100, 10, 60), 0f, 0f);

            // The depot is 40 m ahead, past the ground it stands on: the click names it, its shape and its record.
            Vector3 spot = Camera.main.WorldToScreenPoint(depot.Mesh.position + Vector3.up * 10);
            player.Apply(FormattableString.Invariant($"click {spot.x} {spot.y}"));
            player.Frame();
            string shown = (string)typeof(WorldViewer).GetField("hoverText", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindObjectOfType<WorldViewer>());
            Assert.StartsWith("DEPOT.WTB  DEPOT  POLY " + depot.Resource + "\nkind 0  shape kind 0x50  block 0  parent -1  thing 0", shown);
        }

        [Fact]
        public void MechViewerSpawnsTheAnimatedMechAndDumpsItsMaterials()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Player.Player player = Boot("--scene", "MechViewer");
            for (int i = 0; i < 150; i++) player.Frame();

            GameObject mech = GameObject.Find("player " + MissionWriter.Chassis);
            Assert.NotNull(mech);
            Assert.Equal(new[] { 1, 2, 3 }, mech.GetComponentsInChildren<ObjectParams>(true).Select(p => p.objID).Where(id => id > 0).Order());
            Assert.NotNull(mech.GetComponent<LegacyMechAnimation>().Player);
            string dump = Path.Combine(Application.dataPath, "..", "Logs", "MechViewerMaterials.txt");
            Assert.Contains("TB1BODY", File.ReadAllText(dump));
        }

        [Fact]
        public void MissionLoadGivesTheMissionsPlayersNavsObjectivesAndSettings()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Boot("--scene", "WorldViewer");
            SceneModel world = null;
            var stages = new List<string>();
            LoadSteps.Drain(WorldBuilder.BuildSteps(MissionWriter.Mission, -1, MechViewer.CreateLegacyHolders(), null,
                p_world => world = p_world, stages.Add, null, null));

            Assert.Equal(new[] { "Reading TESTSCN1", "Placing the world", "Building mechs" }, stages);
            SceneModel.Player player = world.Players[0];
            Assert.Equal(("TIMBRWLF.BWD", "TBR00STD", 1, 0, 0, true), (player.Chassis, player.Config, player.MekId, player.Team, player.Ai, player.Leader));
            Assert.Equal(new[] { 3, 800, 1, 800, 2, 0, 0, 0 }, player.AiParams);
            // The leader stands on its star's start nav, facing its way.
            Assert.Equal(new Vector3Int(1000, 0, 2000), player.Position);
            Assert.InRange(player.Heading, (90 << 16) - 256, (90 << 16) + 256);
            Assert.Equal((1, 2, 1), (world.Players[2].Team, world.Players[2].Ai, world.PlayerSide(2)));
            Assert.Equal(world.Navs[1].Position, world.Players[2].Position);

            SceneModel.NavPoint charlie = world.Navs[2];
            Assert.Equal((new Vector3Int(20000, 0, 30000), 10000, -1, 1), (charlie.Position, charlie.Radius, charlie.Team, charlie.Used));

            SceneModel.StarMission mission = world.MissionOf(0);
            Assert.Equal(new[] { "Reach nav Charlie", "Destroy the enemy", "Destroy the depot" }, mission.Objectives.Select(o => o.Description));
            Assert.Equal(new[] { 0x102 }, mission.Objectives[0].Targets);
            Assert.Equal(new[] { 0x202 }, mission.Objectives[1].Targets);
            Assert.Equal(new[] { 0x400 }, mission.Objectives[2].Targets);
            Assert.Equal(0, world.CurrentObjective(0));

            Assert.Equal(3, world.Settings.MusicResource);
            Assert.True(world.Settings.HasStart);
            Assert.Equal(new Vector3(1000, 1000, 2000), world.Settings.StartPosition);
        }

        [Fact]
        public void MechConfigReadsTheMissionsMekAndTheDifficultySwitches()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("MW2DIF.CFG", new byte[] { 1, 0, 1, 1, 0, 2 });
            Boot("--scene", "WorldViewer");
            SceneModel world = WorldBuilder.Build(MissionWriter.Mission, -1, MechViewer.CreateLegacyHolders(), null);

            MechConfig config = MechConfig.Load(world.Players[0], true, world.PlayerSide(0));
            Assert.Equal(75, config.Tons);
            Assert.Equal(1, config.WeaponCount);

            DifficultyCfg rules = MechConfig.LoadDifficulty();
            Assert.Equal((true, false, true, true, false, 2), (rules.UnlimitedAmmo, rules.Invulnerable, rules.SplashDamage,
                rules.CollisionDamage, rules.HeatTracking, rules.EnemySkill));
        }
    }
}
