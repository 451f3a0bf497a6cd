using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Sim
{
    /// <summary>The rules the weapons' jobs rest on: shots' flight, lifetime and impacts, the effects they leave, and the
    /// weapon definitions' figures per edition.</summary>
    public class WeaponsRulesTests
    {
        /// <summary>A fresh sim with one shot shape of <paramref name="p_shotType"/> and one effect shape of each
        /// <paramref name="p_effectTypes"/>.</summary>
        internal static Player.Player Start(int p_shotType, params int[] p_effectTypes)
        {
            Player.Player player = Player.Player.Parse(new string[0]);
            player.Boot();
            SimClock.Restart();
            Register(new[] { p_shotType }, p_effectTypes);
            return player;
        }

        /// <summary>Shot and effect shapes of the given types, registered and built as the world's loader does it.</summary>
        internal static void Register(int[] p_shotTypes, int[] p_effectTypes)
        {
            Shots.FirstShots();
            Effects.FirstEffects();
            foreach (int type in p_shotTypes)
            {
                Shots.AddBooyowThing(Shape("shot " + type).transform, null, Vector3.one, Vector3.zero, type);
            }

            foreach (int type in p_effectTypes)
            {
                Effects.AddXplode(Shape("effect " + type).transform, null, Vector3.one, Vector3.zero, -1, type);
            }

            Shots.BuildPendingShapes();
            Effects.BuildPendingShapes();
        }

        private static GameObject Shape(string p_name)
        {
            GameObject node = new GameObject(p_name);
            node.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            node.AddComponent<MeshRenderer>();
            return node;
        }

        /// <summary>A shot of <paramref name="p_weapon"/> launched from <paramref name="p_at"/> at a velocity in units a tick,
        /// filled in as MechPilot.SpawnShot fills it.</summary>
        internal static Shot Launch(int p_weapon, Vector3 p_at, Vector3 p_velocity)
        {
            WeaponDef def = WeaponDef.Of(p_weapon);
            int slot = Shots.FindFree(def.ShotType);
            Assert.True(slot >= 0);
            Shot shot = Shots.g_shots[slot];
            shot.Age = 0;
            shot.Lifetime = def.Lifetime;
            shot.Impact = def.Impact;
            shot.Damage = def.DamageFx;
            shot.Heat = def.ShotHeatFx;
            shot.Flags = 1;
            shot.Shooter = 0;
            shot.Weapon = p_weapon;
            shot.Position = FixVec.FromFloat(p_at);
            shot.Velocity = FixVec.FromFloat(p_velocity);
            shot.Object.Show(true);
            return shot;
        }

        /// <summary>One simulation step of the shots and effects, as SimLoop.Step runs them.</summary>
        internal static void Step()
        {
            SimClock.Step();
            Shots.UpdateAllShots();
            Effects.UpdateEffects();
        }

        [Fact]
        public void AShotFliesItsVelocityEachTickAndBurnsOutAtTheEndOfItsLifetime()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Start(3);
            Shot shot = Launch(0, new Vector3(0, 500, 0), new Vector3(100, 0, 0));   // an LRM 20's missile
            Assert.Equal(3, shot.Type);

            Step();
            Assert.Equal(new Vector3(100 * SimClock.StepTicks, 500, 0), shot.Position.ToFloat());
            Assert.Equal(shot.Position.ToFloat(), shot.Object.Position);
            Assert.Equal(SimClock.StepTicks, shot.Age);

            int steps = 1;
            while (shot.Flags != 0)
            {
                Step();
                steps++;
            }

            // It flew its whole lifetime, then its slot was freed without an impact.
            Assert.Equal((WeaponDef.Of(0).Lifetime + SimClock.StepTicks - 1) / SimClock.StepTicks, steps);
            Assert.False(shot.Object.Shown);
            Assert.DoesNotContain(Effects.g_effects, e => e.Active);
            Assert.Equal(-1, shot.Impact);
        }

        [Fact]
        public void AShotThatReachesTheGroundBurstsThereWithTheGroundImpactOfItsKind()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Start(2, 9);
            Launch(24, new Vector3(0, 500, 0), new Vector3(0, -40, 0));   // an ER small laser, aimed down

            Step();
            Effects.Effect burst = Assert.Single(Effects.g_effects, e => e.Active);
            Assert.Equal(9, burst.Type);   // a laser's ground hit
            Assert.Equal(0, burst.Position.ToFloat().y);
            Assert.True(burst.Object.Shown);

            // The effect lives its table's duration, then its slot is freed and its shape hidden.
            int ticks = 0;
            while (burst.Active)
            {
                Step();
                ticks += SimClock.StepTicks;
            }

            Assert.InRange(ticks, Effects.Info[9].Duration, Effects.Info[9].Duration + SimClock.StepTicks);
            Assert.False(burst.Object.Shown);
        }
    }
}
