using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Sim
{
    /// <summary>The rules the mechs' jobs rest on: speed from throttle and engine, heat and shutdown, collisions.</summary>
    public class MechRulesTests
    {
        /// <summary>A scenario with the player's Timber Wolf on nav ALPHA facing +x across flat ground, and p_records
        /// after it.</summary>
        private static PrjWriter Ahead(params (string tag, byte[] body)[] p_records) => MissionWriter.Archive(GameData.Bwd(
            new[]
            {
                MissionWriter.Star((0, 0, "wedge"), (1, 1, "wedge")),
                MissionWriter.Navp(1000, 0, 2000, 90, 0, "ALPHA"),
                MissionWriter.Navp(4000, 0, 2000, 270, 1, "BRAVO"),
                MissionWriter.Blkx(0, 0, 0, 0),
                MissionWriter.Blk(-100000, -1000, -100000, 200000, 20000, 200000),
                MissionWriter.Obj(1, -1, 5, 3),
                MissionWriter.Gps(0, true, 0, "TIMBRWLF", "TBR00STD", "Player", 1, 2),
            }.Concat(p_records).ToArray()));

        [Fact]
        public void FullThrottleWalksTheMeksTopSpeedWhichTheHudReadsAndBackingOffSlowsTheMech()
        {
            using var flight = new MechFlight(p_mek: MechFlight.Mek(86, 0, 10));
            MechPilot mech = flight.Mech;
            flight.Steps(60, "key W down");
            // The throttle sink's full 1082 over idle (1024).
            Assert.InRange(mech.Throttle, 2100, 2106);
            // The MEK's 86 kph, a little less at the mission's gravity: 23.7 m/s, some 23.5 m in 10 steps (180 ticks),
            // and the HUD reads it.
            Vector3Int at = mech.Position;
            flight.Steps(10);
            Assert.InRange(Vector3.Distance(mech.Position, at), 2300, 2400);
            Assert.Equal(85, global::Cockpit.Current.SpeedKph);

            int fast = mech.SpeedValue;
            flight.Steps(60, "key W up", "key S down");
            Assert.True(mech.Throttle < 1024);
            Assert.True(mech.SpeedValue < fast);
        }

        [Fact]
        public void HeatAboveEightyShutsTheMechDownUnlessOverriddenAndItRestartsOnceCool()
        {
            using (var flight = new MechFlight(p_difficulty: MechFlight.Difficulty()))
            {
                MechPilot mech = flight.Mech;
                mech.Heat = 90 << 16;
                flight.Steps(1);
                Assert.NotEqual(0, mech.Flags & 4);
                // The warning runs 1086 ticks (60 steps) before the reactor trips.
                flight.Steps(55);
                Assert.Equal(2, mech.PowerState);
                flight.Steps(8);
                Assert.Equal(3, mech.PowerState);
                // Shut down it cools twice as fast; at 65 or less, 724 ticks on, it powers up again.
                flight.Until(() => mech.PowerState == 0 || mech.PowerState == 1, 1500);
                Assert.True(mech.Heat >> 16 <= 65);
                Assert.Equal(0, mech.Flags & 4);
            }
            using (var flight = new MechFlight(p_difficulty: MechFlight.Difficulty()))
            {
                MechPilot mech = flight.Mech;
                mech.Heat = 90 << 16;
                flight.Steps(1);
                flight.Steps(2, "key O");
                Assert.NotEqual(0, mech.Flags & 8);
                flight.Steps(70);
                Assert.Equal(2, mech.PowerState);
            }
            // Without heat tracking the pilot's mech keeps no heat at all.
            using (var flight = new MechFlight(p_difficulty: MechFlight.Difficulty(p_heat: false)))
            {
                flight.Mech.Heat = 90 << 16;
                flight.Steps(1);
                Assert.Equal(0, flight.Mech.Heat);
            }
        }

        [Fact]
        public void AMechWalkingIntoABuildingOrAnotherMechIsStoppedAtItsSideAndKnocksAWreckOver()
        {
            using (var flight = new MechFlight(Ahead(MissionWriter.Obj(2, -1, 0, 4, 0, 4000, 0, 2000), MissionWriter.Endb()),
                MechFlight.Mek(86, 0, 10), MechFlight.Difficulty(p_collisionDamage: false)))
            {
                flight.Steps(80, "key W down");
                // The depot's face is at x 3000.
                Assert.InRange(flight.Mech.Position.x, 2000, 3000);
                Assert.NotEqual(0, flight.Mech.CollisionTicks);
            }
            using (var flight = new MechFlight(Ahead(MissionWriter.Endb(), MissionWriter.Gps(1, true, 1, "TIMBRWLF", "TBR00STD", "Other", 1, 2)),
                MechFlight.Mek(86, 0, 10), MechFlight.Difficulty(p_collisionDamage: false)))
            {
                MechPilot other = Combat.MechOf(1);
                Assert.Equal(4000, other.Position.x);
                flight.Steps(80, "key W down");
                Assert.True(other.Position.x - flight.Mech.Position.x >= flight.Mech.Radius + other.Radius - 10);
                Assert.Equal(2, other.PowerState);

                // A destroyed mech in the way is knocked over, and walked through.
                other.EjectPlayer(false);
                Assert.Equal(4, other.PowerState);
                flight.Steps(20);
                Assert.NotEqual(0, other.Flags & MechPilot.TargetNav);
                Assert.True(flight.Mech.Position.x > other.Position.x);
            }
        }

        [Fact]
        public void TheCheatsTakeEffectWhereTheSimulationReadsThem()
        {
            using var flight = new MechFlight(p_mek: MechFlight.Mek(86, 5, 10), p_difficulty: MechFlight.Difficulty());
            // The codes flip switches that outlive a mission: they start off here.
            MechPilot.InfiniteJumpFuel = MechPilot.LairdoCheat = MechPilot.ZombieCheat = false;
            try
            {
                Assert.Equal("Unlimited jump fuel on", CheatCodes.Run("mightymouse", null));
                flight.Steps(10, "key J down");
                Assert.Equal(1810, flight.Mech.JumpFuel);

                // Heat tracking off: the mech runs cold.
                Assert.Equal("Heat tracking off", CheatCodes.Run("lairdo", null));
                flight.Steps(2);
                Assert.Equal(0, flight.Mech.Heat);

                // Zombie enemies stand still.
                Assert.Equal("Zombie enemies on", CheatCodes.Run("zombie", null));
                MechPilot enemy = Combat.MechOf(2);
                UnityEngine.Vector3Int at = enemy.Position;
                flight.Steps(20);
                Assert.Equal(0, enemy.SpeedValue);
                Assert.Equal(at, enemy.Position);
            }
            finally
            {
                MechPilot.InfiniteJumpFuel = MechPilot.LairdoCheat = MechPilot.ZombieCheat = false;
            }
        }
    }
}
