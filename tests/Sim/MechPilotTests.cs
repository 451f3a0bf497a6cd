using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Sim
{
    /// <summary>The mechs' jobs in the simulation, flown from the Player's World scene on the fixture mission.</summary>
    public class MechPilotTests
    {
        [Fact]
        public void AttachMakesEachMechFromItsPlayerRecord()
        {
            using var flight = new MechFlight(p_powerUp: false);
            SceneModel world = Combat.World;

            Assert.Equal(world.Players.Count, Combat.Mechs.Count);
            foreach (SceneModel.Player player in world.Players)
            {
                MechPilot mech = player.Mech;
                Assert.Same(mech, player.Model.GetComponent<MechPilot>());
                Assert.Same(mech, Combat.MechOf(player.Index));
                Assert.Equal(75, mech.Config.Tons);
                // The chassis geometry (MGEO): height, radius and torso twist.
                Assert.Equal((900, 500, 60 << 16), (mech.Height, mech.Radius, mech.MaxTorsoTwist));
                Assert.Equal(3, mech.EyeObj.GetComponent<ObjectParams>().objID);
                Assert.NotNull(mech.RootShape);
                Assert.Equal(player.Position, mech.Position);
                Assert.Equal(player.Heading, mech.HeadingFixed);
            }
            Assert.True(Combat.LocalMech.IsLocal && Combat.LocalMech.IsPilot);
            Assert.False(Combat.MechOf(2).IsLocal);
        }

        [Fact]
        public void TheDefaultKeysThrottleTurnAndTwistTheLocalMechOverTheGround()
        {
            using var flight = new MechFlight();
            MechPilot mech = flight.Mech;
            Vector3Int start = mech.Position;
            int heading = mech.HeadingFixed;

            flight.Steps(30, "key W down");
            Assert.True(mech.Throttle > 1024);
            Assert.True(mech.SpeedValue > 0);
            // Heading 90 degrees walks towards +x, on the ground.
            Assert.True(mech.Position.x > start.x);
            Assert.InRange(mech.Position.z, start.z - 2, start.z + 2);
            Assert.Equal(0, mech.GroundHeight);
            Assert.Equal(0, mech.Position.y);

            flight.Steps(10, "key W up", "key D down");
            Assert.NotEqual(heading, mech.HeadingFixed);

            // The twist eases towards the pan and stops at the chassis' limit.
            flight.Steps(60, "key D up", "key RightArrow down");
            Assert.InRange(mech.TorsoTwist, 59 << 16, 60 << 16);
            Assert.Equal(60 << 16, InputMap.Get("torso_pan"));
            flight.Steps(2, "key RightArrow up", "key C");
            flight.Steps(20);
            Assert.InRange(mech.TorsoTwist, -(1 << 16), 1 << 16);
        }
        [Fact]
        public void ThePowerKeyShutsTheMechDownAndStartsItAgain()
        {
            using var flight = new MechFlight();
            MechPilot mech = flight.Mech;

            flight.Steps(2, "key P");
            Assert.Equal(3, mech.PowerState);
            Assert.NotEqual(0, mech.PlayerFlags & 16);
            // Shut down, the throttle does nothing.
            flight.Steps(10, "key W down");
            Assert.Equal(0, mech.SpeedValue);

            flight.Steps(2, "key W up", "key P");
            Assert.Equal(1, mech.PowerState);
            Assert.Equal(0, mech.PlayerFlags & 16);
            flight.Until(() => mech.PowerState == 2, 1200);
        }

        [Fact]
        public void TheJumpJetsLiftTheMechBurnFuelAndHeatItAndItsSinksCoolItAfter()
        {
            // An 86 kph MEK (5.3 walking MP) with five jump jets.
            using var flight = new MechFlight(p_mek: MechFlight.Mek(86, 5, 10), p_difficulty: MechFlight.Difficulty());
            MechPilot mech = flight.Mech;
            Assert.Equal(1810, mech.JumpFuel);

            flight.Steps(10, "key J down");
            Assert.Equal(1810 - 10 * 18, mech.JumpFuel);
            Assert.True(mech.Position.y > 0);
            int heat = mech.Heat;
            Assert.True(heat > 0);

            flight.Steps(60, "key J up");
            Assert.True(mech.Heat < heat);
            flight.Until(() => mech.Position.y == 0, 1200);
            Assert.Equal(2, mech.PowerState);
            Assert.True(mech.JumpFuel > 1810 - 10 * 18);
        }

        [Fact]
        public void MascEngagesOnlyOnAMechThatCarriesIt()
        {
            using (var flight = new MechFlight())
            {
                flight.Steps(2, "key M");
                Assert.False(MechPilot.MascEngaged);
            }
            using (var flight = new MechFlight(p_mek: MechFlight.Mek(5, 0, 10, p_masc: true)))
            {
                flight.Steps(2, "key M");
                Assert.True(MechPilot.MascEngaged);
                flight.Steps(2, "key M");
                Assert.False(MechPilot.MascEngaged);
            }
        }

        [Fact]
        public void EjectingAndSelfDestructingEndTheLocalMech()
        {
            using (var flight = new MechFlight())
            {
                flight.Steps(2, "key LeftCtrl down", "key E");
                Assert.Equal(5, flight.Mech.PowerState);
                Assert.True(Combat.EjectStarted);
                flight.Until(() => Debris.LocalMechLost, 900);
            }
            using (var flight = new MechFlight())
            {
                flight.Steps(2, "key LeftCtrl down", "key D");
                Assert.Equal(7, flight.Mech.PowerState);
                // The charge goes off once the grace time is up: the mech is destroyed, its pilot not ejected.
                flight.Until(() => flight.Mech.PowerState == 4, 300);
                flight.Until(() => Debris.LocalMechLost, 60);
            }
        }
    }
}
