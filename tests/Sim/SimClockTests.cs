using Xunit;

namespace Tests.Sim
{
    public class SimClockTests
    {
        [Fact]
        public void StepsAt181TicksASecondDropsBacklogAndFloorsJumps()
        {
            SimClock.EndNet();
            SimClock.Restart();
            SimClock.Advance(10.0);                 // the first call sets the origin
            Assert.False(SimClock.StepDue);
            SimClock.Advance(10.0 + 36.0 / 181);    // two steps' worth of ticks
            Assert.Equal(36, SimClock.FrameTicks);
            int steps = 0;
            while (SimClock.StepDue) { SimClock.Step(); steps++; }
            Assert.Equal(2, steps);
            Assert.Equal(36, SimClock.Current);

            SimClock.Advance(10.0 + 100.0 / 181);   // 64 ticks behind: three whole steps are dropped
            SimClock.DropBacklog();
            Assert.False(SimClock.StepDue);
            Assert.Equal(36, SimClock.Current);
            Assert.Equal(10f / 18, SimClock.Alpha, 3);

            SimClock.JumpTo(-5);
            Assert.Equal(-18, SimClock.Current);
        }
    }
}
