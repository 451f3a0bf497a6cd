using Tests.Fixtures;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Prototype
{
    /// <summary>The older GameObject prototype's numbered scenes as the Player's table builds them: the briefing, the
    /// mission and the debriefing, on a fixture archive.</summary>
    public class PrototypeSceneTests
    {
        /// <summary>The archive with PINK's briefing, its mission (TGT's block: a depot, a game thing with its rubble; the
        /// player's group in a Marauder of STM00STD.MEK; objective 0 its start, objective 1 to destroy TGT), its
        /// debriefings, and GREE's briefing (the next Clan Jade Falcon mission). Its cel is a 16-bit one, as the
        /// accelerated editions' are.</summary>
        internal static GameFolder Folder() => new GameFolder(new PrjWriter()
            .Add("CEL", "SKY.CEL", GameData.Cel555(1, 1, 0x7FFF))
            .Add("PAL", "DAY.PAL", GameData.Pal())
            .Add("BWD", "PINKPAL1.BWD", GameData.Bwd(MissionWriter.Palg(1)))
            .Add("POLY", "DEPOT.WTB", GameData.Wtb("DEPOT", new int[0][], new (ushort, ushort[])[0]))
            .Add("BWD", "TGT.BWD", GameData.Bwd(MissionWriter.Blk(0, 0, 0, 0, 0, 0), MissionWriter.Obj(1, -1, 0, 1, x: 5000, z: 9000),
                MissionWriter.Obj(0, -1, 0, 1, x: 5000, z: 9000), MissionWriter.Gt(0, 1, 0, 100, "DEPOT", "FUEL DEPOT")))
            .Add("BWD", "PINKSCN1.BWD", PrototypeWriter.Scenario(new[] { "PINKPAL1", "TGT" }, new[] { MissionWriter.Star((1, 0, "")), PrototypeWriter.Group(0, 0, "", "") },
                (16, 79, "", "BEGIN"), (2, 77, "TGT", "DESTROY THE DEPOT")))
            .Add("BWD", "MARAUDER.BWD", GameData.Bwd())
            .Add("SNDS", "BET73.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("SNDS", "MECXLOCK.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("SNDS", "MECGCLX1.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("SNDS", "MECHUDON.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("MEK", "STM00STD.MEK", GameData.Mek(75, new[] { 9, 30, 40, 30, 20, 20, 30, 30 }, new[] { (2300, 1) }, "Stormcrow"))
            .Add("BWD", "PINKBRF1.BWD", MercsWriter.Briefing("PINK ORDERS\\sSITUATION REPORT"))
            .Add("BWD", "PINKDBFS.BWD", MercsWriter.Briefing("WELL DONE %q"))
            .Add("BWD", "PINKDBFF.BWD", MercsWriter.Briefing("FAILED"))
            .Add("BWD", "GREEBRF1.BWD", MercsWriter.Briefing("GREE ORDERS\\sGREE SITUATION")));

        private static TMP_Text Text => GameObject.Find("Briefing (TMP)").GetComponent<TMP_Text>();

        private static void Click(Player.Player player, int x, int y)
        {
            player.Apply("click " + x + " " + y);
            Run(player, 2);
        }

        [Fact]
        public void TheBriefingTypesItsOrdersAndLaunchLoadsTheMission()
        {
            using var folder = Folder();
            Player.Player player = Boot(1, "--scene", "Briefing");
            Assert.Equal("PINK", GameObject.Find("Manager").GetComponent<BaseBWD>().baseBWD);
            Assert.Equal("PINK ORDERS", Text.text);
            Run(player, 5);
            Assert.InRange(Text.maxVisibleCharacters, 0, 3);
            Run(player, 60);
            Assert.Equal(11, Text.maxVisibleCharacters);

            Click(player, 60, 20);              // SITUATION
            Assert.Equal("SITUATION REPORT", Text.text.TrimEnd('\0'));
            Click(player, 560, 20);             // LAUNCH: scene 2, the mission, the Manager kept
            Assert.Equal(("Mission", 2), (SceneManager.GetActiveScene().name, SceneManager.GetActiveScene().buildIndex));
            Assert.NotNull(GameObject.Find("Manager"));
        }

        private static TMP_Text Objectives => GameObject.Find("Objectives").GetComponent<TMP_Text>();

        [Fact]
        public void TheMissionBuildsThePlayersMechCountsItsObjectivesAndTabSkipsToTheDebriefing()
        {
            using var folder = Folder();
            Player.Player player = Boot(1, "--scene", "Briefing");
            Click(player, 560, 20);             // LAUNCH
            Run(player, 5);
            Assert.Contains("0 of 1 mandatory objectives completes", Objectives.text);
            Assert.Contains("DESTROY THE DEPOT", Objectives.text);

            // TGT's block: the depot, a game thing the objective counts, and its rubble, put away until it falls.
            GameObject depot = GameObject.Find("DEPOT");
            Assert.Equal(("DEPOT", new Vector3(50, 0, 90)), (depot.GetComponent<GameThingParams>().Name, depot.transform.position));
            Assert.False(depot.GetComponent<GameThingParams>().AlternateReference.activeSelf);
            Assert.Equal(new[] { depot }, GameObject.Find("SceneLoader").GetComponent<MissionTracker>().entityRegistry["tgt.bwd"]);

            // The player's group: the mech under USERSTAR.BWD, its weapons from its MEK, driven by the keys and the mouse.
            PlayerControls mech = UnityEngine.Object.FindObjectOfType<PlayerControls>();
            Assert.Equal("Player / Clan_Jade_Falcon / marauder", mech.name);
            Assert.Equal("USERSTAR.BWD", mech.transform.parent.name);
            WeaponManager weapons = mech.GetComponent<WeaponManager>();
            Assert.NotEmpty(weapons.weapons);
            player.Apply("key W down");
            Run(player, 1);
            Assert.Equal(1f, mech.GetComponent<WalkCycleTarget>().mechControls.throttleInput);
            player.Apply("key W up");
            player.Apply("click 320 240");
            Run(player, 1);
            Assert.True(weapons.weapons[0].firing);
            Run(player, 1);
            Assert.False(weapons.weapons[0].firing);

            player.Apply("key Tab");
            Run(player, 2);
            Assert.Equal("Debriefing", SceneManager.GetActiveScene().name);
            Assert.Equal("FAILED", Text.text.TrimEnd('\0'));
        }

        [Fact]
        public void ADestroyObjectiveWithNoTargetLeftSucceedsAndTheDebriefingLeadsToTheNextBriefing()
        {
            using var folder = Folder();
            Player.Player player = Boot(1, "--scene", "Briefing");
            Click(player, 560, 20);
            Run(player, 5);
            // The depot destroyed through its damage tracker: it leaves the tracker's registry.
            GameObject depot = GameObject.Find("DEPOT");
            depot.GetComponent<GameThingDamageTracker>().Damage(depot.GetComponent<GameThingParams>().Health + 1, depot.transform.position, depot.transform, null);
            Run(player, 3);
            Assert.Equal("Debriefing", SceneManager.GetActiveScene().name);
            Assert.Equal("WELL DONE <color=green>BEGIN</color>\n<color=green>DESTROY THE DEPOT</color>\n", Text.text.TrimEnd('\0'));

            Click(player, 560, 20);             // LAUNCH: GREE's briefing
            Assert.Equal("Briefing", SceneManager.GetActiveScene().name);
            Assert.Equal("GREE", GameObject.Find("Manager").GetComponent<BaseBWD>().baseBWD);
            Assert.Equal("GREE ORDERS", Text.text.TrimEnd('\0'));
        }
    }
}
