using Tests.Data;
using Tests.Fixtures;
using Xunit;

namespace Tests.Net
{
    /// <summary>A soccer map's field data: SoccerFieldEditable saves it as the map's file, which makes the map a soccer
    /// map and which SoccerField loads back; a map without one is none and gets the default field.</summary>
    public class SoccerFieldTests
    {
        [Fact]
        public void TheEditorSavesAFieldThatMakesTheMapASoccerMap()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            Assert.False(SoccerField.IsSoccerMap("AZTE"));
            Assert.Equal(0f, SoccerField.Load("AZTE").radius);

            var editor = new UnityEngine.GameObject("Field").AddComponent<SoccerFieldEditable>();
            editor.mapCode = "AZTE";
            editor.field.radius = 250f;
            editor.field.wallMinX = -5000f;
            editor.field.goals = new[]
            {
                new SoccerField.Goal { line = -4800f, OnX = true, center = 100f, width = 1200f, Crossbar = 600f, defendingTeam = 0 },
                new SoccerField.Goal { line = 4800f, OnX = true, width = 1200f, defendingTeam = 1 },
            };
            editor.Save();

            Assert.True(SoccerField.IsSoccerMap("azte"));
            Assert.StartsWith(UnityEngine.Application.streamingAssetsPath, SoccerField.PathOf("AZTE"));
            SoccerField read = SoccerField.Load("AZTE");
            Assert.Equal((250f, -5000f, 100000f), (read.radius, read.wallMinX, read.wallMaxX));
            Assert.Equal(2, read.goals.Length);
            Assert.Equal((-4800f, true, 100f, 1200f, 600f, 0), (read.goals[0].line, read.goals[0].OnX, read.goals[0].center,
                read.goals[0].width, read.goals[0].Crossbar, read.goals[0].defendingTeam));
            Assert.Equal(1, read.goals[1].defendingTeam);
        }

        [Fact]
        public void AFieldFileThatDoesNotParseLeavesTheDefaults()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            string path = SoccerField.PathOf("BAD1");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{ radius: ");
            SoccerField field = SoccerField.Load("BAD1");
            Assert.Equal((0f, 981f), (field.radius, field.gravity));
            Assert.Empty(field.goals);
        }
    }
}
