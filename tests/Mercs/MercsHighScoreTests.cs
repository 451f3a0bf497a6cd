using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Mercs
{
    /// <summary>Mercenaries' high scores, mw2high.cfg: the defaults, a record kept and read back.</summary>
    public class MercsHighScoreTests
    {
        internal static MercsGame Unit(string pilot, string unit, int funds)
        {
            var game = new MercsGame { UnitName = unit, Funds = funds };
            game.Pilots.Add(new MercsPilot { Name = pilot, IsPlayer = true });
            return game;
        }

        [Fact]
        public void AUnitWorthMoreThanTheLowestTakesItsPlaceNewAndOneWorthLessChangesNothing()
        {
            using var folder = Folder().Mercs();
            Boot(1);
            Assert.Equal("Captain David Wilson", MercsHighScores.Load()[9].Pilot);

            MercsHighScores.Record(Unit("ACE", "HAMMERS", 6000000));
            List<MercsHighScores.Entry> scores = MercsHighScores.Load();
            Assert.Equal(10, scores.Count);
            Assert.Equal(("ACE", "HAMMERS", 6000000, true), (scores[9].Pilot, scores[9].Unit, scores[9].Funds, scores[9].New));
            Assert.Equal(("Redjack Ryan", false), (scores[8].Pilot, scores[8].New));
            Assert.DoesNotContain(scores, s => s.Pilot == "Captain David Wilson");

            MercsHighScores.Record(Unit("DEUCE", "NAILS", 1000000));
            Assert.Equal(("ACE", true), (MercsHighScores.Load()[9].Pilot, MercsHighScores.Load()[9].New));
        }
    }
}
