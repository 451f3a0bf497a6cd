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
        /// <summary>The archive with PINK's briefing and debriefings and GREE's briefing (the next Clan Jade Falcon
        /// mission).</summary>
        internal static GameFolder Folder() => new GameFolder(GameFolder.Archive()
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

        [Fact]
        public void TheDebriefingShowsTheMissionsOutcomeAndLeadsToTheNextBriefing()
        {
            using var folder = Folder();
            Player.Player player = Boot(1, "--scene", "Briefing");
            BaseBWD manager = GameObject.Find("Manager").GetComponent<BaseBWD>();
            manager.deBriefSuffix = "DBFS.BWD";
            manager.missionStatus = "ALL TARGETS DOWN";
            SceneManager.LoadScene(5);
            Run(player, 2);
            Assert.Equal("Debriefing", SceneManager.GetActiveScene().name);
            Assert.Equal("WELL DONE ALL TARGETS DOWN", Text.text.TrimEnd('\0'));

            Click(player, 560, 20);             // LAUNCH: GREE's briefing
            Assert.Equal("Briefing", SceneManager.GetActiveScene().name);
            Assert.Equal("GREE", manager.baseBWD);
            Assert.Equal("GREE ORDERS", Text.text.TrimEnd('\0'));
        }
    }
}
