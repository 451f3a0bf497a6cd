using System.Linq;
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
        /// <summary>The archive with PINK's briefing, its mission (its map; TGT's block: a depot 10 m wide and 20 m high, a
        /// game thing of health 20 with its rubble, each of scale 1, the factor SceneLoad takes it for; the player's group in a Marauder of STM00STD.MEK, 81 kph, an ER
        /// medium laser and an LRM 15; objective 0 its start, objective 1 to destroy TGT, or the action given), its debriefings, and GREE's briefing (the
        /// next Clan Jade Falcon mission); MARY's failed debriefing and briefing (the last). Its cel is a 16-bit one, as the accelerated editions' are.
        /// With a lance, a computer's Marauder joins the player's group, and the group has a nav point.</summary>
        internal static GameFolder Folder(int objective = 2, bool lance = false) => new GameFolder(new PrjWriter()
            .Add("CEL", "SKY.CEL", GameData.Cel555(1, 1, 0x7FFF))
            .Add("PAL", "DAY.PAL", GameData.Pal())
            .Add("BWD", "PINKPAL1.BWD", GameData.Bwd(MissionWriter.Palg(1)))
            .Add("BWD", "PINKMAP1.BWD", MissionWriter.Map())
            .Add("POLY", "DEPOT.WTB", MissionWriter.Box("DEPOT", 500, 2000, 500))
            .Add("BWD", "TGT.BWD", GameData.Bwd(MissionWriter.Blk(0, 0, 0, 0, 0, 0), MissionWriter.Obj(1, -1, 0, 1, x: 5000, z: 9000, scale: 1),
                MissionWriter.Obj(0, -1, 0, 1, x: 5000, z: 9000, scale: 1), MissionWriter.Gt(0, 1, 0, 20, "DEPOT", "FUEL DEPOT")))
            .Add("BWD", "PINKSCN1.BWD", PrototypeWriter.Scenario(new[] { "PINKPAL1", "PINKMAP1", "TGT" }, new[] { MissionWriter.Star((1, 0, "")), PrototypeWriter.Group(0, 0, "", "") }
                    .Concat(lance ? new[] { PrototypeWriter.Group(0, 2, "marauder", "STM00STD"), MissionWriter.Navp(0, 0, -2000, 0, 0, "NAV ALPHA") } : new (string, byte[])[0]).ToArray(),
                (16, 79, "", "BEGIN"), (objective, 77, "TGT", "DESTROY THE DEPOT")))
            .Add("BWD", "MARAUDER.BWD", GameData.Bwd())
            .Add("SNDS", "BET73.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("SNDS", "MECXLOCK.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("SNDS", "MECGCLX1.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("SNDS", "MECHUDON.SFL", GameData.Sfl(GameFolder.Raw(8, 200)))
            .Add("MEK", "STM00STD.MEK", GameData.Mek(75, new[] { 9, 30, 40, 30, 20, 20, 30, 30 }, new[] { (2300, 1), (100, 2) }, "Stormcrow", 81))
            .Add("BWD", "PINKBRF1.BWD", MercsWriter.Briefing("PINK ORDERS\\sSITUATION REPORT"))
            .Add("BWD", "PINKDBFS.BWD", MercsWriter.Briefing("WELL DONE %q"))
            .Add("BWD", "PINKDBFF.BWD", MercsWriter.Briefing("FAILED"))
            .Add("BWD", "GREEBRF1.BWD", MercsWriter.Briefing("GREE ORDERS\\sGREE SITUATION"))
            .Add("BWD", "MARYDBFF.BWD", MercsWriter.Briefing("MARY FAILED"))
            .Add("BWD", "MARYBRF1.BWD", MercsWriter.Briefing("MARY ORDERS\\sMARY SITUATION")));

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

        /// <summary>The Player at the briefing, LAUNCH clicked and the mission's first frames run.</summary>
        private static Player.Player Launch()
        {
            Player.Player player = Boot(1, "--scene", "Briefing");
            Click(player, 560, 20);
            Run(player, 5);
            return player;
        }

        [Fact]
        public void TheMissionBuildsThePlayersMechCountsItsObjectivesAndTabSkipsToTheDebriefing()
        {
            using var folder = Folder();
            Player.Player player = Launch();
            Assert.Contains("0 of 1 mandatory objectives completes", Objectives.text);
            Assert.Contains("DESTROY THE DEPOT", Objectives.text);

            // TGT's block: the depot, a game thing the objective counts, and its rubble, put away until it falls.
            GameObject depot = GameObject.Find("DEPOT");
            Assert.Equal(("DEPOT", new Vector3(50, 0, 90)), (depot.GetComponent<GameThingParams>().Name, depot.transform.position));
            Assert.False(depot.GetComponent<GameThingParams>().AlternateReference.activeSelf);
            Assert.Equal(new[] { depot }, GameObject.Find("SceneLoader").GetComponent<MissionTracker>().entityRegistry["tgt.bwd"]);

            // The player's group: the mech under USERSTAR.BWD, its weapons from its MEK.
            PlayerControls mech = UnityEngine.Object.FindObjectOfType<PlayerControls>();
            Assert.Equal("Player / Clan_Jade_Falcon / marauder", mech.name);
            Assert.Equal("USERSTAR.BWD", mech.transform.parent.name);
            Assert.Equal(new[] { "ERMediumLaser", "LRM15" }, mech.GetComponent<WeaponManager>().weapons.Select(w => w.weaponName));

            // Tab: the target search boxes the depot the mech turned to, and the mission's skip takes the same key.
            Hold(player, "D", 20);
            TargetCornerReticleDrawer box = GameObject.Find("ReticleCorner").GetComponent<TargetCornerReticleDrawer>();
            player.Apply("key Tab");
            Run(player, 2);
            Assert.Same(depot.transform, box.target);
            Assert.Equal("Debriefing", SceneManager.GetActiveScene().name);
            Assert.Equal("FAILED", Text.text.TrimEnd('\0'));
        }

        /// <summary>A key held down for some frames, then let go.</summary>
        private static void Hold(Player.Player player, string key, int frames)
        {
            player.Apply("key " + key + " down");
            Run(player, frames);
            player.Apply("key " + key + " up");
            Run(player, 1);
        }

        [Fact]
        public void ThePlayersMechWalksTurnsTwistsTargetsTheDepotAndFiresUntilItFalls()
        {
            using var folder = Folder();
            Player.Player player = Launch();
            PlayerControls mech = UnityEngine.Object.FindObjectOfType<PlayerControls>();
            Transform torso = mech.GetComponent<WalkCycleTarget>().torso;
            GameObject depot = GameObject.Find("DEPOT");
            GameThingParams thing = depot.GetComponent<GameThingParams>();

            // D turns the mech 90 degrees a second; W walks it at its MEK's 81 kph, 22.5 m a second.
            Hold(player, "D", 20);
            Assert.Equal(30f, mech.transform.eulerAngles.y, 0.01f);
            Hold(player, "W", 60);
            Assert.InRange(Vector3.Distance(new Vector3(11.25f, 0, 19.486f), mech.transform.position), 0f, 0.01f);
            // The mouse twists the torso: 100 pixels, 15 degrees; and back.
            player.Apply("move 660 20");
            Run(player, 6);
            Assert.Equal(15f, torso.localEulerAngles.y, 0.01f);
            player.Apply("move 560 20");
            Run(player, 6);

            player.Apply("key T");              // the first target: the depot, in the target box
            Run(player, 1);
            Assert.Same(depot.transform, GameObject.Find("ReticleCorner").GetComponent<TargetCornerReticleDrawer>().target);

            // Held down, the ER medium laser fires straight ahead at the depot a volley of its row's 7 every 2 s.
            player.Apply("click 560 20 down");  // where the pointer is: a move would twist the torso
            Run(player, 2);
            Assert.Equal(13f, thing.Health);
            Run(player, 121);
            Assert.Equal(6f, thing.Health);
            Run(player, 121);
            Assert.True(depot == null);         // it fell to the third and left its rubble
            Assert.True(thing.AlternateReference.activeSelf);
            Run(player, 1);
            Assert.Contains("1 of 1 mandatory objectives completes", Objectives.text);
            Run(player, 2);
            Assert.Equal("Debriefing", SceneManager.GetActiveScene().name);
            Assert.StartsWith("WELL DONE", Text.text);
        }

        [Fact]
        public void AMissileWeaponLocksOnItsTargetAndItsVolleyHitsIt()
        {
            using var folder = Folder();
            Player.Player player = Launch();
            GameThingParams depot = GameObject.Find("DEPOT").GetComponent<GameThingParams>();

            // Turned 8 degrees short of the depot, within the lock's 22.5: the LRM 15 (Enter selects it) locks in 2 s.
            Hold(player, "D", 14);
            player.Apply("key Enter");
            player.Apply("key T");
            Run(player, 125);
            // The click fires it at the depot, fifteen missiles of its row's 1.
            Click(player, 560, 20);
            Assert.Equal(5f, depot.Health);
        }

        [Fact]
        public void ATargetPickedAgainMustBeLockedAgain()
        {
            using var folder = Folder();
            Player.Player player = Launch();
            GameThingParams depot = GameObject.Find("DEPOT").GetComponent<GameThingParams>();

            // Locked on the depot as above; T twice drops it and picks it again, so the volley at once flies unlocked, past it.
            Hold(player, "D", 14);
            player.Apply("key Enter");
            player.Apply("key T");
            Run(player, 125);
            Hold(player, "T", 1);
            Hold(player, "T", 1);
            Click(player, 560, 20);
            Assert.Equal(20f, depot.Health);
        }

        [Fact]
        public void AClickFiresTheSelectedWeaponOnly()
        {
            using var folder = Folder();
            Player.Player player = Launch();
            Hold(player, "D", 20);              // turned to the depot
            Hold(player, "Enter", 1);           // the LRM 15 selected, not locked
            Click(player, 560, 20);
            // Its volley alone goes straight ahead at the depot, 15 of its 20; the laser's 7 as well would fell it.
            Assert.Equal(5f, GameObject.Find("DEPOT").GetComponent<GameThingParams>().Health);
        }

        [Fact]
        public void ADestroyObjectiveWithNoTargetLeftSucceedsAndTheDebriefingLeadsToTheNextBriefing()
        {
            using var folder = Folder();
            Player.Player player = Launch();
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

        [Fact]
        public void EveryMechOfAGroupWithANavPointIsBuilt()
        {
            using var folder = Folder(lance: true);
            Launch();
            Assert.Equal(new[] { MWImporter.BWD.BWDGPS.ControlTypes.Player, MWImporter.BWD.BWDGPS.ControlTypes.CPU },
                UnityEngine.Object.FindObjectsOfType<GPSParams>().Select(g => g.control).OrderBy(c => c));
        }

        [Fact]
        public void TheLastMissionsDebriefingLaunchesItsBriefingAgain()
        {
            using var folder = Folder();
            Player.Player player = Launch();
            GameObject.Find("Manager").GetComponent<BaseBWD>().baseBWD = "MARY";   // the campaign at its last mission
            player.Apply("key Tab");
            Run(player, 2);
            Assert.Equal("MARY FAILED", Text.text.TrimEnd('\0'));
            Click(player, 560, 20);             // LAUNCH
            Assert.Equal("Briefing", SceneManager.GetActiveScene().name);
            Assert.Equal("MARY ORDERS", Text.text.TrimEnd('\0'));
        }

        [Fact]
        public void ADefendObjectiveFailsWhenItsTargetFalls()
        {
            using var folder = Folder(4);       // objective 1 defends TGT
            Player.Player player = Launch();
            GameObject depot = GameObject.Find("DEPOT");
            depot.GetComponent<GameThingDamageTracker>().Damage(depot.GetComponent<GameThingParams>().Health + 1, depot.transform.position, depot.transform, null);
            Run(player, 3);
            Assert.Equal("Debriefing", SceneManager.GetActiveScene().name);
            Assert.StartsWith("FAILED", Text.text);
        }
    }
}
