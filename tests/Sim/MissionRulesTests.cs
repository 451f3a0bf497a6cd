using MWImporter;
using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Fixtures.MissionWriter;

namespace Tests.Sim
{
    /// <summary>The rules the mission model's jobs rest on: the sim command line, the records' decoding, the
    /// collision shapes and the ground, the objectives and the results handed back.</summary>
    public class MissionRulesTests
    {
        /// <summary>The world of <paramref name="p_mission"/> from <paramref name="p_prj"/>, built as the viewers build it.</summary>
        private static SceneModel Build(GameFolder p_folder, string p_mission, string p_playerFormation = null)
        {
            MissionJobTests.Boot("--scene", "WorldViewer");
            SceneModel world = null;
            LoadSteps.Drain(WorldBuilder.BuildSteps(p_mission, -1, MechViewer.CreateLegacyHolders(), null,
                p_world => world = p_world, null, p_playerFormation, null));
            return world;
        }

        /// <summary>The sim clock at a mission second.</summary>
        private static void At(int p_second) => SimClock.JumpTo(p_second * SimClock.TicksPerSecond + 17);

        [Fact]
        public void CommandLineGivesTheMissionItsFormationsAndItsBarrier()
        {
            WorldBuilder.ParseCommandLine("AMY_SCN1 -b=launch.scr,go -of=wedge -x=1 -oe=vform", out string mission,
                out string player, out string other, out string barrier, out string button);
            Assert.Equal(("AMY_SCN1", "wedge", "vform", "launch.scr", "go"), (mission, player, other, barrier, button));

            WorldBuilder.ParseCommandLine("AMY_SCN1 -b=launch.scr", out mission, out player, out other, out barrier, out button);
            Assert.Equal(("AMY_SCN1", null, null, "launch.scr", null), (mission, player, other, barrier, button));
            WorldBuilder.ParseCommandLine("", out mission, out player, out other, out barrier, out button);
            Assert.Null(mission);

            Assert.Equal((4, 0, 0), (WorldBuilder.FormationOf("vform"), WorldBuilder.FormationOf("echelonl"), WorldBuilder.FormationOf("spiral")));
        }

        [Fact]
        public void MilitaryTimeGivesTheClockAndThePhase()
        {
            Assert.Equal(14 * 3600 + 30 * 60, WorldBuilder.ClockSeconds(1430));
            Assert.Equal(new[] { 3, 0, 1, 2, 3, -1 }, new[] { 400, 600, 1200, 1800, 2300, -1 }.Select(WorldBuilder.PhaseOf));
        }

        [Fact]
        public void WingmenTakeTheirPlacesInTheStarsFormationBehindTheLeader()
        {
            using var folder = new GameFolder(Archive());
            SceneModel world = Build(folder, Mission);
            // The wedge's first wingman: two spacings back and one to the left of a leader facing +x.
            Vector3Int wingman = world.Players[1].Position;
            Assert.InRange(wingman.x, -5010, -4990);
            Assert.InRange(wingman.z, 4990, 5010);
            Assert.Equal(world.Players[0].Heading, world.Players[1].Heading);

            // The shell's formation stands in for the star's own: line astern, one spacing straight back.
            world = Build(folder, Mission, "lineastern");
            Assert.Equal(3, world.GetTeamFormation(0));
            Assert.InRange(world.Players[1].Position.x, -2010, -1990);
            Assert.InRange(world.Players[1].Position.z, 1990, 2010);

            // A fallen leader hands the star to the next living mech; a chosen one leads while it lives.
            world.Players[0].Flags |= SceneModel.PlayerDead;
            Assert.Equal(1, world.TeamLeader(0));
            world.Players[0].Flags = 0;
            world.SetTeamLeader(0, 1);
            Assert.Equal(1, world.TeamLeader(0));
            Assert.False(world.GetTeamSlotPosition(1, out _, out _, out _));
        }

        [Fact]
        public void AStarFileLooseInTheSimFolderIsReadInPlaceOfTheArchives()
        {
            using var folder = new GameFolder(With("LOOSSCN1", GameData.Bwd(
                Star((0, 0, "wedge")),
                Navp(0, 0, 0, 0, 0, "HOME"),
                Incl(-2, "userstar"))));
            MissionJobTests.Boot("--scene", "WorldViewer");   // the sim folder follows the game the Player starts on
            File.WriteAllBytes(GameFiles.SimFile("userstar.bwd"), GameData.Bwd(
                Gps(0, true, 0, "TIMBRWLF", "TBR00STD", "Loose", 1, 2)));
            SceneModel world = Build(folder, "LOOSSCN1");
            Assert.Empty(world.Problems);
            Assert.Equal("Loose", world.Players.Single().Name);
        }

        [Fact]
        public void MissingFilesAndNamesAreTheMissionsProblemsNotThrown()
        {
            using var folder = new GameFolder(With("BADSCN1", GameData.Bwd(
                Star((0, 0, "wedge")),
                Incl(-2, "nosuch"),
                Blkx(0, 0, 0, 0), Blk(0, 0, 0, 100, 100, 100), Obj(1, -1, 0, 40), Endb(),
                Gps(0, true, 0, "NOCHASS", "TBR00STD", "Lost", 1, -1),
                Mtbl(0, -1, new Objective(1 << 8, 0x100, "NOWHERE", "Reach nowhere")))));
            SceneModel world = Build(folder, "BADSCN1");
            Assert.Equal(4, world.Problems.Count);
            Assert.Contains(world.Problems, p => p.Contains("nosuch"));
            Assert.Contains(world.Problems, p => p.Contains("POLY 40"));
            Assert.Contains(world.Problems, p => p.Contains("NOCHASS"));
            Assert.Contains(world.Problems, p => p.Contains("NOWHERE"));
            Assert.Null(world.Players.Single().Model);

            world = Build(folder, "GONESCN1");
            Assert.Contains("GONESCN1", world.Problems.Single());
            Assert.Empty(world.Players);
        }

        [Fact]
        public void ACollisionShapeStandsWhereItsObjectIsAndSegmentsStopAtIt()
        {
            using var folder = new GameFolder(Archive());
            SceneModel world = Build(folder, Mission);
            CollisionShape depot = world.ThingShape(0);
            Assert.True(depot.Box(out FixVec lo, out FixVec hi));
            Assert.Equal((9000, 0, 9000), ((int)(lo.X >> 16), (int)(lo.Y >> 16), (int)(lo.Z >> 16)));
            Assert.Equal((11000, 2000, 11000), ((int)(hi.X >> 16), (int)(hi.Y >> 16), (int)(hi.Z >> 16)));
            Assert.Equal(new Vector3(0, 1, 0), CollisionShape.FaceNormal(depot.ModelVertices, depot.Faces[1]));

            CollisionRay ray = CollisionRay.FromSegment(FixVec.FromUnits(0, 1000, 10000), FixVec.FromUnits(20000, 1000, 10000));
            Assert.True(ShapeCollision.TestSegmentCollision(ref ray, out CollisionShape hit, -1));
            Assert.Same(depot, hit);
            Assert.InRange(ray.End.X >> 16, 8990, 9010);

            // A shape that no longer collides lets the segment through; the ground lies below it.
            ShapeCollision.Disable(depot);
            ray = CollisionRay.FromSegment(FixVec.FromUnits(0, 1000, 10000), FixVec.FromUnits(20000, 1000, 10000));
            Assert.False(ShapeCollision.TestSegmentCollision(ref ray, out hit, -1));

            // A moving shape, as a mech's part has, follows its object; a still one stays where it was placed.
            GameObject part = new GameObject("part");
            part.transform.SetParent(world.transform, false);
            var moving = new CollisionShape(part.transform, WtbShape.Read(Box("PART", 100, 200, 100), false), true);
            Assert.True(moving.Box(out lo, out _));
            Assert.Equal(-100, (int)(lo.X >> 16));
            part.transform.localPosition = new Vector3(10f, 0f, 0f);
            world.ThingObject(0).localPosition += new Vector3(10f, 0f, 0f);
            SimNodes.Reset();
            Assert.True(moving.Box(out lo, out _));
            Assert.Equal(900, (int)(lo.X >> 16));
            Assert.True(depot.Box(out lo, out _));
            Assert.Equal(9000, (int)(lo.X >> 16));
        }

        [Fact]
        public void ASceneryRayStopsAtTheNearerOfTwoShapes()
        {
            // A wall far down the ray, whose bounding sphere reaches nearer than the depot in front of it.
            using var folder = new GameFolder(With("WALLSCN1", GameData.Bwd(Blkx(0, 0, 0, 0), Blk(-100000, -1000, -100000, 200000, 20000, 200000),
                Obj(1, -1, 0, 8, 0, 20000, 0, 0), Obj(2, -1, 0, 4, 0, 5000, 0, 0), Endb())).Add("POLY", "WALL.WTB", Box("WALL", 10000, 20000, 10000)));
            Build(folder, "WALLSCN1");
            CollisionRay ray = CollisionRay.FromSegment(FixVec.FromUnits(0, 1000, 0), FixVec.FromUnits(40000, 1000, 0));
            Assert.True(ShapeCollision.TestSceneryCollision(ref ray, out _));
            Assert.InRange(ray.End.X >> 16, 3990, 4010);
        }

        [Fact]
        public void TheGroundsHeightIsReadUnderAPoint()
        {
            using var folder = new GameFolder(With("HILLSCN1", GameData.Bwd(
                Blkx(0, 0, 700, 0), Blk(-1000, -1000, -1000, 2000, 2000, 2000), Obj(1, -1, 5, 3), Endb())));
            SceneModel world = Build(folder, "HILLSCN1");
            TerrainHeight terrain = new TerrainHeight(world);
            Assert.Equal(1, terrain.ShapeCount);
            Assert.Equal(700f, terrain.GetTerrainHeight(new Vector3(500f, 2000f, -300f)), 1f);
        }

        [Fact]
        public void ObjectivesAreSettledInTurnAndTheMissionSucceedsWithItsCriticalOnes()
        {
            using var folder = new GameFolder(Archive());
            SceneModel world = Build(folder, Mission);
            MissionEnd.Begin();
            At(0);
            world.UpdateObjectives();
            Assert.Equal(0, world.CurrentObjective(0));

            world.Navs[2].TeamsReached |= 1 << 0;
            At(1);
            world.UpdateObjectives();
            Assert.Equal("Destroy the enemy", world.CurrentObjectiveOf(0).Description);
            Assert.Equal(1, world.CurrentObjective(0));

            world.Players[2].Flags |= SceneModel.PlayerDead;
            world.UpdateObjectives();
            Assert.False(MissionEnd.Resolved);    // settled once a mission second

            At(2);
            world.UpdateObjectives();
            Assert.Equal(2, world.CurrentObjective(0));   // the depot is a bonus: open, and not needed
            Assert.Equal(SceneModel.OutcomeSuccess, world.Outcome);
            Assert.True(MissionEnd.Resolved);
        }

        [Fact]
        public void ALostDefenceFailsTheMissionAndATimeLimitFailsItsObjective()
        {
            using var folder = new GameFolder(With("DEFSCN1", GameData.Bwd(
                Star((0, 0, "wedge"), (1, 1, "wedge")),
                Navp(0, 0, 0, 0, 0, "HOME"), Navp(90000, 0, 0, 0, -1, "FAR"),
                Blkx(0, 0, 0, 0), Blk(-100000, -1000, -100000, 200000, 20000, 200000),
                Obj(2, -1, 0, 4, 0x50, 10000, 0, 10000), Obj(3, -1, 4, 4, 0, 10000, 0, 10000), Endb(),
                Gt(2, 3, 0, 5, "DEPOT"),
                Gps(0, true, 0, "TIMBRWLF", "TBR00STD", "Player", 1, 2),
                Mtbl(0, -1,
                    new Objective(1 << 2, 0x400, "DEPOT", "Defend the depot"),
                    new Objective(1 << 8, 0x100, "FAR", "Reach the far nav", Time: 10, Critical: false)))));
            SceneModel world = Build(folder, "DEFSCN1");
            Combat.Begin(world);
            MissionEnd.Begin();

            At(1);
            world.DamageGameThing(Combat.LocalPlayerId, world.ThingShape(0), 4 << 16, FixVec.Zero);
            world.UpdateObjectives();
            Assert.Equal(0, world.CurrentObjective(0));

            At(2);
            world.DamageGameThing(Combat.LocalPlayerId, world.ThingShape(0), 1 << 16, FixVec.Zero);
            Assert.False(world.ThingStanding(0, out _));
            Assert.False(world.ThingObject(0).gameObject.activeSelf);
            Assert.True(world.Statics[1].Node.gameObject.activeSelf);   // the wreck stands in its place
            Assert.Equal(1, Combat.Career.DirectFriendlyThingKills);
            world.UpdateObjectives();
            Assert.Equal(-1, world.MissionOf(0).Objectives[0].Status);
            Assert.Equal(SceneModel.OutcomeFailure, world.Outcome);

            world = Build(folder, "DEFSCN1");
            At(10);
            world.UpdateObjectives();
            Assert.Equal(-1, world.MissionOf(0).Objectives[1].Status);
            Assert.Equal(SceneModel.OutcomeNone, world.Outcome);
        }

        [Fact]
        public void TheMissionsResultIsHandedBackInTheLayoutTheShellReads()
        {
            using var folder = new GameFolder(Archive());
            SceneModel world = Build(folder, Mission);
            MissionEnd.Begin();
            world.Navs[2].TeamsReached |= 1;
            world.Players[2].Flags |= SceneModel.PlayerDead;
            At(3);
            world.UpdateObjectives();
            world.WriteMissionResult();

            var record = new MercsMissionRecord();
            record.Take();
            Assert.Equal(3, record.ObjectiveCount);
            Assert.Equal(2, record.Outcome);
            Assert.Equal((1, 1, 3, "Reach nav Charlie"), record.Objective(0));
            Assert.Equal((1, 1, 3, "Destroy the enemy"), record.Objective(1));
            // Not done by the end: failed, as the debriefing reads it.
            Assert.Equal((0, 2, -1, "Destroy the depot"), record.Objective(2));
        }

        [Fact]
        public void EachMekKindReadsItsSectionsArmourAsItsGameWritesIt()
        {
            // Front 30, rear 15, internal 10 in every section: as whole numbers (MW2, Titanium's own and
            // Mercenaries' stock MEKs), or as floats (a Titanium or Mercenaries player's MEK).
            byte[] whole = GameData.Mek(75, new[] { 30, 30, 30, 30, 30, 30, 30, 30 }, new[] { (2300, 1) }, "Timber Wolf");
            byte[] floats = (byte[])whole.Clone();
            for (int at = 24; at < 24 + 8 * 40; at += 40)
                for (int k = 0; k < 3; k++)
                    BitConverter.GetBytes((float)BitConverter.ToInt32(whole, at + k * 4)).CopyTo(floats, at + k * 4);

            // The damage levels: (front + internal) / 5 and (rear + internal) / 5.
            const int levels = 8 | 5 << 4;
            Assert.Equal(levels, MechConfig.Parse(whole, true, 0, 1).Sections[2].Flags & 0xFF);
            Assert.Equal(levels, MechConfig.ParseTitanium(whole, true, 0, 1, 25, false).Sections[2].Flags & 0xFF);
            Assert.Equal(levels, MechConfig.ParseTitanium(floats, true, 0, 1, 25, true).Sections[2].Flags & 0xFF);
            try
            {
                MechConfig mercs = MechConfig.ParseMercs(floats, true, 0, 1, 25, "TBR00USR", true, true);
                Assert.Equal(levels, mercs.Sections[2].Flags & 0xFF);
                Assert.Equal("TBR00USR", mercs.ConfigName);
                Assert.False(MechConfig.SaveConfigsAtEnd);   // a user's MEK is not written back
            }
            finally { MechConfig.SaveConfigsAtEnd = true; }
            Assert.Null(MechConfig.Parse(new byte[343], true, 0, 1));
        }
    }
}
