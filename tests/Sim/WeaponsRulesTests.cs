using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Sim
{
    /// <summary>The rules the weapons' jobs rest on: shots' flight, lifetime and impacts, the effects they leave, and the
    /// weapon definitions' figures per edition.</summary>
    public class WeaponsRulesTests : IDisposable
    {
        /// <summary>The steps the missions run by hand end with the test: the loop runs its own again.</summary>
        public void Dispose() => SimLoop.Loading = false;

        /// <summary>A fresh sim with one shot shape of <paramref name="p_shotType"/> and one effect shape of each
        /// <paramref name="p_effectTypes"/>.</summary>
        internal static Player.Player Start(int p_shotType, params int[] p_effectTypes)
        {
            Player.Player player = Tests.Data.ToolSceneTests.Boot("--scene", "WorldViewer");
            Combat.End();   // no mission: as WorldScene leaves the combat state when one ends
            Combat.Terrain = null;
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

        /// <summary>One simulation step of the shots, effects and debris, as SimLoop.Step runs them.</summary>
        internal static void Step()
        {
            SimClock.Step();
            Shots.UpdateAllShots();
            Effects.UpdateEffects();
            Debris.UpdateDebris();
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

        [Fact]
        public void DamageTakesASectionsArmourThenItsInternalStructureAndRearHitsTheRearArmour()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            WeaponsJobTests.Mission(folder, WeaponsWriter.Mek(30, 20, new WeaponsWriter.Weapon(23, 1, 4)), new int[0]);
            MechPilot enemy = Combat.MechOf(2);
            MechSection torso = enemy.Config.Sections[1];   // the right torso: no critical slots to roll
            MechSection arm = enemy.Config.Sections[4];
            int armor = torso.Armor[0], rear = torso.Armor[1], structure = torso.Internal;

            enemy.ApplyDamage(0, armor / 2, 2);
            Assert.Equal((armor - armor / 2, structure), (torso.Armor[0], torso.Internal));
            enemy.ApplyDamage(0, armor - armor / 2 + 65536, 2);
            Assert.Equal((0, structure - 65536), (torso.Armor[0], torso.Internal));
            enemy.ApplyDamage(0, 65536, 2 | 0x8000);
            Assert.Equal((rear - 65536, structure - 65536), (torso.Armor[1], torso.Internal));

            // A torso destroyed takes its arm with it; the mech stands.
            enemy.ApplyDamage(0, structure, 2);
            Assert.Equal((0, 0), (torso.Internal, arm.Internal));
            Assert.Equal(-1, enemy.Config.Weapons[0].State);
            Assert.Equal(2, enemy.PowerState);
        }

        [Fact]
        public void AMechDestroyedWithAmmunitionAboardCooksItOffBeforeItDies()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Player.Player player = WeaponsJobTests.Mission(folder, WeaponsWriter.Mek(30, 20,
                new WeaponsWriter.Weapon(1, 2, 1, AmmoTons: 2)), new int[0], 7, 13).Item1;
            MechPilot enemy = Combat.MechOf(2);
            WeaponSlot lrm = enemy.Config.Weapons[0];
            MechSection torso = enemy.Config.Sections[1];
            Assert.Equal(240, lrm.Ammo);   // an LRM 15: two tons of eight volleys

            enemy.DestroyMech(0);
            Assert.InRange(lrm.Ammo, 0, 120);
            Assert.Equal(0, enemy.Config.AmmoBins[0].Shots);
            Assert.Equal(0, torso.Internal);   // 120 missiles' damage is more than the torso holds
            Assert.Single(Effects.g_effects, e => e.Active && e.Type == 7);
            Assert.Equal(2, enemy.PowerState);

            for (int i = 0; i < 3 && enemy.PowerState == 2; i++)
            {
                enemy.DestroyMech(0);
            }

            Assert.Equal(4, enemy.PowerState);
            Assert.True(lrm.Ammo <= 0);
        }

        [Fact]
        public void EveryShotOfAVolleyHeatsTheMechThatFiresIt()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Player.Player player = WeaponsJobTests.Mission(folder, WeaponsWriter.Mek(30, 20,
                new WeaponsWriter.Weapon(0, 2, 3, AmmoTons: 1)), new[] { 3 }).Item1;
            MechPilot mech = Combat.LocalMech;
            mech.Cooling = 0;
            WeaponsJobTests.Step(player, "key Enter down");
            WeaponsJobTests.Step(player, "key Enter up");
            for (int i = 0; i < 10; i++)
            {
                WeaponsJobTests.Step(player);
            }

            Assert.Equal(100, mech.Config.Weapons[0].Ammo);
            Assert.Equal(20 * WeaponDef.Of(0).HeatFx, mech.Heat);
            // An anti-missile system's (29) burst of ten rounds heats by the table's heat once, not ten times.
            WeaponDef ams = WeaponDef.Of(29);
            Assert.InRange(ams.Volley * ams.HeatFx, (int)(ams.Heat * 65536) - ams.Volley, (int)(ams.Heat * 65536));
        }

        [Fact]
        public void RadiusDamageHitsEverySectionOfTheMechsItReachesAndNoOther()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            WeaponsJobTests.Mission(folder, WeaponsWriter.Mek(30, 20, new WeaponsWriter.Weapon(23, 1, 4)), new int[0]);
            MechPilot enemy = Combat.MechOf(2), wingman = Combat.MechOf(1);
            int[] armor = enemy.Config.Sections.Select(x => x.Armor[0]).ToArray();
            int wingmanBefore = WeaponsJobTests.Structure(wingman);

            // A blast of no radius of its own reaches a mech standing in it, by the mech's radius.
            MechPilot.DamageMechsInRadius(-1, FixVec.FromUnits(enemy.ObjectPosition), 0, 256);
            // The head takes a quarter; a hit on the centre torso may land on either side torso instead.
            int hit = 256 * SimClock.Delta;
            Assert.Equal(armor[0] - hit / 4, enemy.Config.Sections[0].Armor[0]);
            Assert.Equal(armor.Sum() - hit / 4 - 7 * hit, enemy.Config.Sections.Sum(x => x.Armor[0]));
            for (int section = 4; section < 8; section++)
            {
                Assert.Equal(armor[section] - hit, enemy.Config.Sections[section].Armor[0]);
            }

            Assert.Equal(wingmanBefore, WeaponsJobTests.Structure(wingman));
        }

        [Fact]
        public void ANukesBlastGrowsFromWhereItGoesOffAndReachesFartherMechsLater()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            // With no nuke shape of its own to measure, the blast grows to the table's 4 km.
            Player.Player player = WeaponsJobTests.Mission(folder, WeaponsWriter.Mek(30, 20, new WeaponsWriter.Weapon(23, 1, 4)), new int[0]).Item1;
            MechPilot enemy = Combat.MechOf(2), local = Combat.LocalMech;
            int enemyBefore = WeaponsJobTests.Structure(enemy), localBefore = WeaponsJobTests.Structure(local);

            Effects.StartNuke(enemy.ObjectPosition);
            WeaponsJobTests.Step(player);
            Assert.True(WeaponsJobTests.Structure(enemy) < enemyBefore);
            Assert.Equal(localBefore, WeaponsJobTests.Structure(local));

            // The player stands some 760 metres off: the blast, growing 2 metres a tick, is there within 500 ticks.
            int steps = 1;
            while (WeaponsJobTests.Structure(local) == localBefore && steps < 60)
            {
                WeaponsJobTests.Step(player);
                steps++;
            }

            Assert.InRange(steps * SimClock.StepTicks, 300, 500);
        }

        [Fact]
        public void AnExplosionsDebrisFliesUpFallsBackToTheGroundAndIsGone()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Start(3, 11, 11, 11, 11);
            Vector3 at = new Vector3(0, 0, 0);

            // Effect 11 with the mech-hit bit throws four pieces.
            Effects.SpawnEffect(0, 11 | Effects.c_impactMech, at, at);
            Effects.Effect[] pieces = Effects.g_effects.Where(e => e.Active && e.Type == 11).ToArray();
            Assert.Equal(4, pieces.Length);
            Assert.Equal(4, Debris.g_debrisCount);

            Step();
            Assert.All(pieces, p => Assert.True(p.Object.Position.y > 0));
            float highest = pieces.Max(p => p.Object.Position.y);
            int steps = 1;
            while (Debris.g_debrisCount > 0 && steps < 200)
            {
                Step();
                highest = Math.Max(highest, pieces.Max(p => p.Object.Position.y));
                steps++;
            }

            Assert.Equal(0, Debris.g_debrisCount);
            Assert.All(pieces, p => Assert.True(p.Object.Position.y < highest));
        }

        [Fact]
        public void AShotDamagesTheSectionOfThePartItStrikesAndItsRearArmourFromBehind()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Player.Player player = WeaponsJobTests.Mission(folder, WeaponsWriter.Mek(30, 20, new WeaponsWriter.Weapon(23, 1, 4)), new[] { 3 }).Item1;
            MechPilot enemy = Combat.MechOf(2);
            MechSection torso = enemy.Config.Sections[1];   // the chassis' part 2, the torso
            int front = torso.Armor[0], rear = torso.Armor[1];
            int damage = WeaponDef.Of(0).DamageFx;

            // The enemy faces -x: a missile flying -x strikes its back, one flying +x its front, both at its torso.
            CollisionShape part = ShapeCollision.AllShapes.Single(x => (x.Kind & CollisionShape.KindBit256) != 0 && x.Owner == 2 && x.PartId == 2);
            Vector3 at = part.FxCenter.ToFloat();
            foreach (float side in new[] { 3000f, -3000f })
            {
                Shot shot = Launch(0, at + new Vector3(side, 0, 0), new Vector3(-Math.Sign(side) * WeaponDef.Of(0).Speed, 0, 0));
                for (int i = 0; i < 10 && shot.Flags != 0; i++)
                {
                    WeaponsJobTests.Step(player);
                }
            }

            Assert.Equal((front - damage, rear - damage), (torso.Armor[0], torso.Armor[1]));
        }

        [Fact]
        public void ABuildsWeaponsAreNamedFromTheFullTableWhicheverGameRuns()
        {
            // The classic game knows only the Clan weapons; an Inner Sphere build from the lobby still reads by name.
            MechWarriorGames.Current = MechWarriorGame.ThirtyFirstCentury;
            Assert.Null(WeaponDef.Of(35).Name);
            string text = NetCatalog.BuildText(WeaponsWriter.Mek(30, 20,
                new WeaponsWriter.Weapon(23, 1, 4), new WeaponsWriter.Weapon(35, 2, 3, AmmoTons: 1)));
            Assert.Contains("ER MLaser (C)<pos=55%>RA\n", text);
            Assert.Contains("LRM 20 (IS)<pos=55%>LT<pos=75%>1 T (120)\n", text);
        }
    }
}
