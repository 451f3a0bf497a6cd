using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Fixtures.WeaponsWriter;

namespace Tests.Sim
{
    /// <summary>The weapons' jobs on the fixture mission, its mechs carrying the loadout the test writes, stepped as
    /// SimLoop steps the simulation: firing, shots flying and hitting, damage, and the effects they leave.</summary>
    public class WeaponsJobTests : IDisposable
    {
        /// <summary>The steps the missions run by hand end with the test: the loop runs its own again.</summary>
        public void Dispose() => SimLoop.Loading = false;

        /// <summary>The difficulty switches with heat tracking and splash damage on (MechConfig.LoadDifficulty's bytes).</summary>
        internal static readonly byte[] HeatAndSplash = { 0, 0, 1, 1, 1, 1 };

        /// <summary>The fixture mission with every mech carrying <paramref name="p_mek"/>, started as WorldScene starts a
        /// mission with a cockpit, with the shapes of the given shot and effect types; every mech powered up.</summary>
        internal static (Player.Player, SceneModel) Mission(GameFolder p_folder, byte[] p_mek, int[] p_shotTypes, params int[] p_effectTypes) =>
            Mission(p_folder, MechWarriorGame.ThirtyFirstCentury, p_mek, p_shotTypes, p_effectTypes);

        /// <summary>The same, in <paramref name="p_game"/>, its folder chosen as the shell chooses it.</summary>
        internal static (Player.Player, SceneModel) Mission(GameFolder p_folder, MechWarriorGame p_game, byte[] p_mek, int[] p_shotTypes, params int[] p_effectTypes)
        {
            p_folder.Write("MEK/TBR00STD.MEK", p_mek);
            p_folder.Write("MW2DIF.CFG", HeatAndSplash);
            Player.Player player = Tests.Data.ToolSceneTests.Boot("--scene", "WorldViewer");
            MechWarriorGames.Current = p_game;
            GameFiles.SelectEdition(GameFiles.Edition);
            SceneModel world = WorldBuilder.Build(MissionWriter.Mission, -1, MechViewer.CreateLegacyHolders(), null);
            SimLoop.Loading = true;   // steps are run here, one by one
            SimClock.Restart();
            foreach (SceneModel.Player mech in world.Players)
            {
                mech.Model.AddComponent<LegacyMechAnimation>();
            }

            SimNodes.Reset();
            TerrainHeight terrain = new TerrainHeight(world);
            InputMap.Load();
            Combat.Begin(world);
            Combat.Terrain = terrain;
            SimRandom.InitRandom(0);   // the same rolls whatever ran before, as a recorded match has them
            PlayerSteering.Local = new PlayerSteering(true);
            MissionEnd.Begin();
            AiScripts.Load();
            foreach (SceneModel.Player mech in world.Players)
            {
                MechPilot.Attach(world, mech, terrain);
            }

            StarOrders.FirstAI();
            SimNodes.Build(world.transform, world.Players.Select(p => p.Model.transform).ToList());
            WeaponsRulesTests.Register(p_shotTypes, p_effectTypes);
            while (Combat.Mechs.Any(m => m.PowerState != 2))
            {
                Step(player);
            }

            return (player, world);
        }

        /// <summary>One step: the Player's input lines, the frame's devices polled, SimLoop's step, the frame.</summary>
        internal static void Step(Player.Player p_player, params string[] p_lines)
        {
            foreach (string line in p_lines)
            {
                p_player.Apply(line);
            }

            InputMap.PollFrame();
            SimLoop.RunStep(null);
            p_player.Frame();
        }

        private static Shot[] InFlight(int p_shooter, int p_weapon) =>
            Shots.g_shots.Where(s => s != null && s.Flags != 0 && s.Shooter == p_shooter && s.Weapon == p_weapon).ToArray();

        [Fact]
        public void TheFireKeysFireTheSelectedWeaponAndTheGroupWhichRecycleSpendAmmunitionAndHeatTheMech()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            (Player.Player player, SceneModel world) = Mission(folder,
                Mek(30, 20, new Weapon(23, 1, 4), new Weapon(0, 2, 3, AmmoTons: 2)), new[] { 2, 3 });
            MechPilot mech = Combat.LocalMech;
            WeaponSlot laser = mech.Config.Weapons[0], lrm = mech.Config.Weapons[1];
            Assert.Equal((23, 1, -1), (laser.Type, laser.State, laser.Ammo));
            Assert.Equal((0, 1, 2 * 6 * 20), (lrm.Type, lrm.State, lrm.Ammo));
            Assert.Equal(0, mech.SelectedWeapon);

            // The fire key fires the selected laser alone; releasing it moves the selection on to the group's next weapon.
            Step(player, "key Enter down");
            Assert.Single(InFlight(0, 23));
            Assert.Empty(InFlight(0, 0));
            Step(player, "key Enter up");
            Assert.Equal(0, laser.State);   // recycling
            Assert.Equal(1, mech.SelectedWeapon);
            Assert.True(mech.Heat > 0);

            // The launcher's volley leaves a missile every interval and spends a round of its bin for each.
            Step(player, "key Enter down");
            Step(player, "key Enter up");
            for (int i = 0; i < 10; i++)
            {
                Step(player);
            }

            Assert.Equal(220, lrm.Ammo);
            Assert.Equal(100, mech.Config.AmmoBins[lrm.Bin].Shots);
            Assert.Equal(20, InFlight(0, 0).Length);

            // Both are ready again after their recycle times, and the group key fires them together.
            for (int ticks = 0; ticks < WeaponDef.Of(0).Recycle; ticks += SimClock.StepTicks)
            {
                Step(player);
            }

            Assert.Equal((1, 1), (laser.State, lrm.State));
            Step(player, "key Digit1 down");
            Step(player, "key Digit1 up");
            Assert.Single(InFlight(0, 23));
            Assert.True(lrm.Ammo < 220);
        }

        [Fact]
        public void ShiftAndAGroupKeyPutTheSelectedWeaponInThatGroupWhoseKeyThenFiresIt()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            (Player.Player player, SceneModel world) = Mission(folder, Mek(30, 20, new Weapon(23, 1, 4), new Weapon(23, 1, 4)), new[] { 2, 3 });
            MechPilot mech = Combat.LocalMech;
            Assert.Equal((0, 0), (mech.Config.Weapons[0].Group, mech.Config.Weapons[1].Group));
            // The second laser selected, Shift-2 puts it in group 2, whose key fires it alone.
            Step(player, "key Backspace down");
            Step(player, "key Backspace up");
            Assert.Equal(1, mech.SelectedWeapon);
            Step(player, "key LeftShift down", "key Digit2");
            Step(player, "key LeftShift up");
            Assert.Equal((0, 1), (mech.Config.Weapons[0].Group, mech.Config.Weapons[1].Group));
            Assert.Empty(InFlight(0, 23));
            Step(player, "key Digit2 down");
            Assert.Single(InFlight(0, 23));
            Step(player, "key Digit2 up");
            Assert.Equal((1, 0), (mech.Config.Weapons[0].State, mech.Config.Weapons[1].State));
        }

        /// <summary>Armour and internal structure left on all of a mech's sections.</summary>
        internal static int Structure(MechPilot p_mech) => p_mech.Config.Sections.Sum(x => x.Armor[0] + x.Armor[1] + x.Internal);

        [Fact]
        public void AGuidedMissileSteersToTheMechItIsLockedOnAndBurstsOnIt()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            (Player.Player player, SceneModel world) = Mission(folder, Mek(30, 20, new Weapon(0, 2, 3, AmmoTons: 1)), new[] { 3 }, 3, 11);
            MechPilot enemy = Combat.MechOf(2);
            int before = Structure(enemy);

            // Launched beside the enemy and flying past it, it turns in and strikes.
            Vector3 at = enemy.ObjectPosition;
            Shot shot = WeaponsRulesTests.Launch(0, at + new Vector3(-1500, 600, 0), new Vector3(60, 0, 60));
            shot.Target = 2;
            shot.TargetKind = Shots.TargetPlayer;
            Vector3 heading = shot.Velocity.ToFloat();
            for (int i = 0; i < 20 && shot.Flags != 0; i++)
            {
                Step(player);
                if (shot.Flags != 0)
                {
                    heading = shot.Velocity.ToFloat();
                }
            }

            Assert.Equal(0, shot.Flags);
            Assert.True(Vector3.Angle(new Vector3(60, 0, 60), heading) > 45f);
            Assert.True(before - Structure(enemy) >= WeaponDef.Of(0).DamageFx);
            Assert.Equal(1, Combat.Career.Hits);
            Effects.Effect burst = Assert.Single(Effects.g_effects, e => e.Active && e.Type == 3);
            Assert.InRange(Vector3.Distance(burst.Position.ToFloat(), at), 0f, 2000f);
        }

        [Fact]
        public void ADestroyedSectionLosesItsWeaponsAndADestroyedMechDiesAndExplodes()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            (Player.Player player, SceneModel world) = Mission(folder,
                Mek(30, 20, new Weapon(23, 1, 4), new Weapon(24, 1, 4), new Weapon(0, 2, 3, AmmoTons: 1)), new int[0], 13);
            MechPilot enemy = Combat.MechOf(2);
            MechSection arm = enemy.Config.Sections[4];
            enemy.ApplyDamage(0, arm.Armor[0] + arm.Internal + 65536, 5);
            Assert.Equal((0, 0), (arm.Armor[0], arm.Internal));
            Assert.Equal(new[] { -1, -1, 1 }, enemy.Config.Weapons.Take(3).Select(w => w.State));

            MechSection head = enemy.Config.Sections[0];
            enemy.ApplyDamage(0, head.Armor[0] + head.Internal + 65536, 1);
            Assert.Equal(4, enemy.PowerState);
            Assert.Equal(6, enemy.PlayerFlags & 6);
            Assert.Equal(1, Combat.Career.DirectMechKills);

            Step(player);
            Effects.Effect blast = Assert.Single(Effects.g_effects, e => e.Active && e.Type == 13);
            Assert.Equal(enemy.ObjectPosition, Vector3Int.RoundToInt(blast.Position.ToFloat()));
        }

        [Fact]
        public void AnAntiMissileSystemShootsDownAMissileClosingOnItsMech()
        {
            using var folder = new GameFolder(MissionWriter.Archive()).Gbl();
            (Player.Player player, SceneModel world) = Mission(folder, MechWarriorGame.GhostBearsLegacy,
                Mek(30, 20, new Weapon(29, 1, 4, AmmoTons: 1), new Weapon(0, 2, 3, AmmoTons: 1)), new[] { 3 }, 3);
            Assert.True(MechWarriorGames.IsGhostBearsLegacy);
            MechPilot local = Combat.LocalMech;
            WeaponSlot ams = local.Config.Weapons[0];
            int before = Structure(local);
            int ammo = ams.Ammo;

            // An enemy missile 150 metres off, flying straight at the mech.
            Vector3 at = local.ObjectPosition + new Vector3Int(0, 300, 0);
            Shot shot = WeaponsRulesTests.Launch(0, at + new Vector3(15000, 0, 0), new Vector3(-WeaponDef.Of(0).Speed, 0, 0));
            shot.Shooter = 2;
            for (int i = 0; i < 40 && shot.Flags != 0; i++)
            {
                Step(player);
            }

            // It bursts short of the mech, which takes no damage.
            Assert.Equal(0, shot.Flags);
            Assert.True(shot.Position.ToFloat().x > at.x);
            Assert.True(ams.Ammo < ammo);
            Assert.Equal(before, Structure(local));
        }

        [Fact]
        public void ShotsThatStrikeABuildingWearItDownUntilItFalls()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            (Player.Player player, SceneModel world) = Mission(folder, Mek(30, 20, new Weapon(23, 1, 4)), new[] { 3 }, 3, 19);
            SceneModel.GameThing depot = world.GameThings.Single();
            int health = depot.Health;

            // LRM missiles, a point each, flown into the depot's wall from the west.
            for (int i = 0; i < health; i++)
            {
                Shot shot = WeaponsRulesTests.Launch(0, new Vector3(7000, 1000, 10000), new Vector3(WeaponDef.Of(0).Speed, 0, 0));
                for (int step = 0; step < 10 && shot.Flags != 0; step++)
                {
                    Step(player);
                }

                Assert.Equal(0, shot.Flags);
                Assert.Equal(health - i - 1, Math.Max(depot.Health, 0));
            }

            Assert.NotEqual(0, depot.Flags & SceneModel.ThingDestroyed);
            Assert.Contains(Effects.g_effects, e => e.Active && e.Type == 19);   // a missile's burst on a thing
        }

        [Fact]
        public void InTheWorldSceneTheFireKeyFiresTheLocalMechsWeaponWhichRecyclesAndHeatsTheMech()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("MEK/TBR00STD.MEK", Mek(30, 20, new Weapon(23, 1, 4)));
            folder.Write("MW2DIF.CFG", HeatAndSplash);
            AiJobTests.Mission();
            Player.Player player = AiJobTests.Player;
            MechPilot mech = Combat.LocalMech;
            for (int i = 0; i < 1000 && mech.PowerState != 2; i++)
            {
                player.Frame();
            }

            WeaponSlot laser = mech.Config.Weapons[0];
            Assert.Equal(1, laser.State);
            player.Apply("key Enter down");
            for (int i = 0; i < 12; i++)
            {
                player.Frame();
            }

            player.Apply("key Enter up");
            player.Frame();
            Assert.Equal(0, laser.State);   // fired, and recycling
            Assert.True(mech.Heat > 0);

            // A step every six frames at 60 frames a second: twice the frames the recycle time takes.
            for (int i = 0; i < 12 * WeaponDef.Of(23).Recycle / SimClock.StepTicks && laser.State != 1; i++)
            {
                player.Frame();
            }

            Assert.Equal(1, laser.State);
        }
    }
}
