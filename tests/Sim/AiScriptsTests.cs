using Tests.Shell;
using Xunit;

namespace Tests.Sim
{
    /// <summary>The AI scripts' text, parsed into the words and rules MechPilot reads.</summary>
    public class AiScriptsTests
    {
        private static (int, int, int, int, int, int) Fields(MechPilot.AiRule rule) =>
            (rule.Message, rule.Target, rule.Arg, rule.Transition, rule.NewState, rule.NewTarget);

        [Fact]
        public void StatesCountThenPairsThenTwelveByteRulesInStateOrder()
        {
            AiScripts.Script script = AiScripts.Parse(
                "IDLE\n  TARGETABLE ENEMY ALERT PUSH TARGET %\n\nTARGET\n\tDESTROY @ 0 POP STAY *\r\n  PROX 513 -3 GOTO ATTACK 12\n");
            Assert.Equal(new[] { 2, 0, 1, 2, 2 }, Enumerable.Range(0, 5).Select(script.Word));
            int rules = script.Word(0) * 4 + 2;
            Assert.Equal((7, MechPilot.TargetEnemy, -2, 2, MechPilot.AiTargetState, 37), Fields(script.RuleAt(rules)));
            Assert.Equal((6, 64, 0, 3, -1, 42), Fields(script.RuleAt(rules + 12)));
            Assert.Equal((1, 513, -3, 0, MechPilot.AiAttack, 12), Fields(script.RuleAt(rules + 24)));
            Assert.Null(script.RuleAt(rules + 36));
            Assert.Equal(0, script.Word(100));
        }

        [Theory]
        [InlineData("PROX ENEMY 5 GOTO IDLE 0", "line 1 'PROX ENEMY 5 GOTO IDLE 0': a rule before any state")]
        [InlineData("IDLE\nPROX ENEMY 5 GOTO IDLE", "line 2 'PROX ENEMY 5 GOTO IDLE': a rule is message, target, argument, transition, state, target")]
        [InlineData("IDLE\nPROX ENEMY 5 LEAP IDLE 0", "line 2 'PROX ENEMY 5 LEAP IDLE 0': 'LEAP' is none of GOTO, CLEAR, PUSH, POP, NOTIFY")]
        [InlineData("IDLE\n1 ENEMY 5 GOTO IDLE 0", "line 2 '1 ENEMY 5 GOTO IDLE 0': '1' is none of PROX, DIST, REACH, ALWAYS, DESTROY, TARGETABLE")]
        [InlineData("IDLE\nPROX ENEMY 40000 GOTO IDLE 0", "'40000' is none of RANGE, REST, ALERT, ANY, LEASH")]
        [InlineData("SLEEP", "line 1 'SLEEP': 'SLEEP' is none of STAY,")]
        public void AWrongLineIsNamedWithWhatItShouldHoldInstead(string text, string problem)
        {
            var error = Assert.Throws<FormatException>(() => AiScripts.Parse(text));
            Assert.Contains(problem, error.Message);
        }

        [Fact]
        public void EveryScriptParsesAndWingmenTakeEveryStateTheStarsOrdersSet()
        {
            List<string> logged = ShellStartTests.Logged(AiScripts.Load);
            Assert.Empty(logged);
            foreach (int type in new[] { 1, 2 })
            {
                AiScripts.Script leader = AiScripts.Get(AiScripts.ScriptFor(type, 0, 0));
                AiScripts.Script wingman = AiScripts.Get(AiScripts.ScriptFor(type, 0, 1));
                Assert.NotSame(leader, wingman);
                List<int> states = Enumerable.Range(0, wingman.Word(0)).Select(i => wingman.Word(1 + i * 2)).ToList();
                Assert.Superset(new HashSet<int> { MechPilot.AiIdle, 2, 5, 7, 8, 11 }, states.ToHashSet());
            }
            // Mechs maneuver in the attack state; the other units only close in.
            Assert.Equal(8, AiScripts.Get(AiScripts.ScriptFor(1, 0, 0)).Word(0));
            Assert.Equal(7, AiScripts.Get(AiScripts.ScriptFor(2, 0, 0)).Word(0));
            Assert.Null(AiScripts.Get(AiScripts.ScriptFor(1, 1, 0)));
            Assert.Null(AiScripts.Get(AiScripts.ScriptFor(1, 0, 2)));
        }
    }
}
