using System.Text;

namespace Tests.Fixtures
{
    /// <summary>
    /// Mission data in the layouts the readers take: a scenario's SCN1 BWD records (STAR, GPS, NAVP, BLKX, BLK,
    /// OBJ, ENDB, GT, MTBL, INCL, MUSI as BWDStar, BWDGPS, BWDNavP, BWDBlockTransform, BWDBlk, BWDObj, BWDGt,
    /// BWDMtbl and WorldBuilder read them), a chassis BWD's records (THNG, EYEO, POFO, OBJL, GP, MGDF as
    /// MechPilot.First reads them), an MGEO and an ANIM resource, and a small archive holding one mission.
    /// </summary>
    public static class MissionWriter
    {
        /// <summary>The palette group: the archive's palette number (from 1) for each of the 20 lights.</summary>
        public static (string tag, byte[] body) Palg(short palette) => ("PALG", GameData.Shorts(Enumerable.Repeat(palette, 20).ToArray()));

        public static (string tag, byte[] body) Star(params (int faction, int disposition, string formation)[] stars) =>
            ("STAR", GameData.Cat(stars.Select(s => GameData.Cat(GameData.Ints(s.faction, s.disposition), GameData.Text(s.formation, 16))).ToArray()));

        /// <summary>A mech of star <paramref name="team"/>; control 0 is the player, 1 a remote player, 2 the computer.
        /// The eight AI words follow the control: gunnery, leash, rest alert and alert ranges, piloting, three more.</summary>
        public static (string tag, byte[] body) Gps(int team, bool leader, int control, string chassis, string variant,
            string callsign, int mekId = -1, int chassisId = -1, params short[] ai)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write((short)mekId); w.Write((short)chassisId);
            w.Write((byte)team); w.Write((byte)(leader ? 1 : 0)); w.Write((short)control);
            for (int i = 0; i < 8; i++) w.Write(i < ai.Length ? ai[i] : (short)0);
            w.Write((short)6); w.Write((short)0x400);
            w.Write(GameData.Text(chassis, 9)); w.Write(GameData.Text(variant, 9));
            w.Write(GameData.Text(callsign, 21)); w.Write(GameData.Text("", 21)); w.Write((short)0);
            return ("GPS", ((MemoryStream)w.BaseStream).ToArray());
        }

        /// <summary>A nav point at (x, y, z) units, facing <paramref name="degrees"/>, for star <paramref name="group"/>,
        /// its radius in metres.</summary>
        public static (string tag, byte[] body) Navp(int x, int y, int z, double degrees, int group, string text, int radius = 50, int flags = 0) =>
            ("NAVP", GameData.Cat(GameData.Ints(x, y, z),
                GameData.Shorts(0, (short)Math.Round(-degrees * 65.535), 0, (short)flags, 0, (short)group, (short)radius, 0),
                GameData.Text(text, 20), GameData.Shorts(0)));

        /// <summary>The transform of the blocks and mechs after it: its heading in degrees and its place in units.</summary>
        public static (string tag, byte[] body) Blkx(int degrees, int x, int y, int z) =>
            ("BLKX", GameData.Cat(GameData.Ints(65536, 65536, 65536), GameData.Shorts(0, 0, (short)degrees, 0, 0, 0), GameData.Ints(x, y, z)));

        public static (string tag, byte[] body) Blk(int x, int y, int z, int sizeX, int sizeY, int sizeZ) =>
            ("BLK", GameData.Ints(x, y, z, sizeX, sizeY, sizeZ));

        public static (string tag, byte[] body) Endb() => ("ENDB", new byte[0]);

        /// <summary>An object: its id and parent, collision type (0 box, 2 faces, 4 none, 5 terrain, 6 sphere), its POLY
        /// resource, kind flags, place in units, heading in degrees and scale.</summary>
        public static (string tag, byte[] body) Obj(int id, int parent, int collision, int poly, int kind = 0,
            int x = 0, int y = 0, int z = 0, int degrees = 0, int scale = 65536) =>
            ("OBJ", GameData.Cat(GameData.Shorts((short)id, (short)parent, (short)collision),
                GameData.Ints(scale, scale, scale, 0, degrees * 65536, 0, x, y, z), GameData.Shorts(0), GameData.Ints(kind, poly)));

        /// <summary>A game thing: its object, the wreck shown once it is destroyed, its star (-1 for none), its health, name
        /// and description.</summary>
        public static (string tag, byte[] body) Gt(int obj, int wreck, int team, int health, string name, string description = "") =>
            ("GT", GameData.Cat(GameData.Shorts((short)obj, (short)wreck, (short)team), new byte[10],
                GameData.Shorts((short)health, 0), GameData.Ints(0), GameData.Text(name, 22), GameData.Text(description, 22)));

        /// <summary>A shot's shape (booyow thing): the object holding it and the shot type its slot serves; slots go in
        /// record order.</summary>
        public static (string tag, byte[] body) Bthg(int obj, int shotType) => ("BTHG", GameData.Shorts((short)obj, (short)shotType));

        /// <summary>An explosion's shape: the object holding it, its animation (-1 for none) and its effect type.</summary>
        public static (string tag, byte[] body) Xplo(int obj, int animation, int effectType) =>
            ("XPLO", GameData.Shorts((short)obj, (short)animation, (short)effectType));

        /// <summary>The shapes of shots and explosions of the given types: each an object of its own (from id 100, the
        /// triangle, without collision) and its BTHG or XPLO record.</summary>
        public static (string tag, byte[] body)[] Booyows(int[] shotTypes, int[] effectTypes) =>
            shotTypes.SelectMany((t, i) => new[] { Obj(100 + i, -1, 4, 1), Bthg(100 + i, t) })
                .Concat(effectTypes.SelectMany((t, i) => new[] { Obj(200 + i, -1, 4, 1), Xplo(200 + i, -1, t) })).ToArray();

        /// <summary>One objective of an MTBL: its action bits (BWDMtbl.Actions), its target's class (0x100 a nav, 0x200 a mech, 0x400 a thing, 0 any), the name of its target,
        /// its description, the mission second it must be done by (-1 for none), its priority and whether it is critical.</summary>
        public sealed record Objective(int Action, int Type, string Target, string Description, int Time = -1, int Priority = 1, bool Critical = true);

        public static (string tag, byte[] body) Mtbl(int team, int time, params Objective[] objectives)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(team); w.Write(time);
            w.Write((short)-1); w.Write(new byte[9]); w.Write((short)-1); w.Write(new byte[9]);
            foreach (Objective o in objectives)
            {
                w.Write(o.Action); w.Write((short)o.Type); w.Write(0); w.Write(new byte[32]);
                w.Write(o.Time); w.Write((byte)o.Priority); w.Write((byte)(o.Critical ? 1 : 0)); w.Write((byte)1); w.Write((byte)0);
                w.Write((short)-1); w.Write(new byte[9]); w.Write((short)-1); w.Write(new byte[9]);
                w.Write((short)-1); w.Write(GameData.Text(o.Target, 9)); w.Write((short)0); w.Write((short)1);
                w.Write(GameData.Text(o.Description, 64));
            }
            return ("MTBL", ((MemoryStream)w.BaseStream).ToArray());
        }

        /// <summary>An include: a BWD of the archive by id, -1 by name, or -2 loose in the game's folders.</summary>
        public static (string tag, byte[] body) Incl(int id, string name) => ("INCL", GameData.Cat(GameData.Shorts((short)id), GameData.Text(name, 10)));

        public static (string tag, byte[] body) Musi(int id, string name) => ("MUSI", GameData.Cat(GameData.Shorts((short)id), GameData.Text(name, 10)));

        // A chassis BWD's records.
        public static (string tag, byte[] body) Thng(int obj) => ("THNG", GameData.Shorts((short)obj, 0));
        public static (string tag, byte[] body) Eyeo(int obj) => ("EYEO", GameData.Shorts((short)obj, 0));
        public static (string tag, byte[] body) Pofo(int obj, int section) => ("POFO", GameData.Shorts((short)obj, (short)section));
        public static (string tag, byte[] body) Objl(int obj, int part) => ("OBJL", GameData.Shorts((short)obj, (short)part));
        public static (string tag, byte[] body) Gp(int obj, int type) => ("GP", GameData.Shorts((short)obj, (short)type));
        public static (string tag, byte[] body) Mgdf(int mgeo, string name) => ("MGDF", GameData.Cat(GameData.Shorts((short)mgeo), GameData.Text(name, 10)));
        public static (string tag, byte[] body) Anim(int anim, string name) => ("ANIM", GameData.Cat(GameData.Shorts((short)anim), GameData.Text(name, 10)));

        /// <summary>A reel-motion task: object id, rate, enabled and reel number as ReelMotionTask parses them.</summary>
        public static (string tag, byte[] body) ReelTask(int obj, int rate, int enabled, int reel) =>
            ("TSK", GameData.Cat(GameData.Shorts(3), GameData.Ints(0), Encoding.ASCII.GetBytes($"{obj};{rate},{enabled},{reel}\0")));

        /// <summary>An MGEO resource: the mech's height and cockpit height, its torso twist and its radius, in units.</summary>
        public static byte[] Mgeo(int height, int cockpitHeight, int maxTwist, int radius) =>
            GameData.Ints(height, cockpitHeight, 0, 0, 0, maxTwist, radius);

        /// <summary>An ANIM resource: per reel its kind and per frame the amount, event flags and four event values.</summary>
        public static byte[] AnimFile(params (int kind, (int amount, uint flags, sbyte[] values)[] frames)[] reels)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(reels.Length);
            foreach (var (kind, frames) in reels)
            {
                w.Write(kind); w.Write(frames.Length);
                foreach (var (amount, flags, values) in frames)
                {
                    w.Write(amount); w.Write(flags);
                    for (int v = 0; v < 4; v++) w.Write(v < values.Length ? values[v] : (sbyte)-1);
                }
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>A box WTB of the given half sizes in units, standing on its base: eight vertices, six faces
        /// wound as the game's shapes wind their outer faces (the other way round from Unity's).</summary>
        public static byte[] Box(string name, int halfX, int height, int halfZ)
        {
            int[][] v =
            {
                new[] { -halfX, 0, -halfZ }, new[] { halfX, 0, -halfZ }, new[] { halfX, 0, halfZ }, new[] { -halfX, 0, halfZ },
                new[] { -halfX, height, -halfZ }, new[] { halfX, height, -halfZ }, new[] { halfX, height, halfZ }, new[] { -halfX, height, halfZ },
            };
            ushort[][] faces =
            {
                new ushort[] { 3, 2, 1, 0 }, new ushort[] { 5, 6, 7, 4 }, new ushort[] { 1, 5, 4, 0 },
                new ushort[] { 2, 6, 5, 1 }, new ushort[] { 3, 7, 6, 2 }, new ushort[] { 0, 4, 7, 3 },
            };
            return GameData.Wtb(name, v, faces.Select(f => ((ushort)0x0110, f)).ToArray());
        }

        /// <summary>Flat ground: one upward quad of the given half size at height 0.</summary>
        public static byte[] Ground(string name, int half) =>
            GameData.Wtb(name, new[] { new[] { -half, 0, -half }, new[] { -half, 0, half }, new[] { half, 0, half }, new[] { half, 0, -half } },
                new[] { ((ushort)0x0110, new ushort[] { 3, 2, 1, 0 }) });

        /// <summary>The scenario's map: one bitmap, CEL 1, in texture slot 257.</summary>
        public static byte[] Map() => GameData.Bwd(
            ("BMPJ", GameData.Cat(GameData.Shorts(1), GameData.Text("GRID", 10))),
            ("BMID", GameData.Cat(GameData.Shorts(257), GameData.Text("GRID", 10))));

        public const string Mission = "TESTSCN1";
        public const string Chassis = "TIMBRWLF.BWD";

        /// <summary>
        /// The mission's SCN1 BWD: its palette group (every phase the archive's palette 1), its map, two stars (the player's, friendly, in a wedge; the enemy's, hostile), a start nav
        /// for each and a third to reach, a block holding the ground and a building that is a game thing, the
        /// player's Timber Wolf with a wingman and an enemy, and the player's star's mission: reach nav C, then
        /// destroy the enemy.
        /// </summary>
        public static byte[] Scenario() => GameData.Bwd(
            Palg(1),
            Incl(-1, "TESTMAP1"),
            Star((0, 0, "wedge"), (1, 1, "lineabreast")),
            Navp(1000, 0, 2000, 90, 0, "ALPHA"),
            Navp(50000, 0, 60000, 270, 1, "BRAVO"),
            Navp(20000, 0, 30000, 0, -1, "CHARLIE", 100),
            Musi(3, "MUSIC3"),
            Blkx(0, 0, 0, 0),
            Blk(-100000, -1000, -100000, 200000, 20000, 200000),
            Obj(1, -1, 5, 3),
            Obj(2, -1, 0, 4, 0x50, 10000, 0, 10000),
            Obj(3, -1, 4, 4, 0, 10000, 0, 10000),
            Endb(),
            Gt(2, 3, 1, 5, "DEPOT"),
            Gps(0, true, 0, "TIMBRWLF", "TBR00STD", "Player", 1, 2, 3, 800, 1, 800, 2),
            Gps(0, false, 2, "TIMBRWLF", "TBR00STD", "Wingman", 1, 2, 3, 800, 1, 800, 2, 0, 0, 5),
            Gps(1, true, 2, "TIMBRWLF", "TBR00STD", "Enemy", 1, 2, 1, 600, 1, 600, 1),
            Mtbl(0, -1,
                new Objective(1 << 8, 0x100, "CHARLIE", "Reach nav Charlie"),
                new Objective(1 << 1, 0x200, "Enemy", "Destroy the enemy", Critical: true),
                new Objective(1 << 1, 0x400, "DEPOT", "Destroy the depot", Priority: 2, Critical: false)));

        /// <summary>The Timber Wolf's chassis: a body (object 1, the torso's pivot) with a torso (2) holding the eye (3);
        /// its parts' shapes, hit sections, game piece and geometry, and a reel turning the torso.</summary>
        public static byte[] ChassisBwd() => GameData.Bwd(
            Obj(1, -1, 6, 5, 0, 0, 100, 0),
            Obj(2, 1, 6, 6, 0, 0, 300, 0),
            Obj(3, 2, 4, 7, 0xA0, 0, 100, 100),
            Thng(2),
            Eyeo(3),
            Pofo(1, 1),
            Pofo(2, 2),
            Objl(1, 1),
            Objl(2, 2),
            Gp(1, 1),
            Mgdf(1, "TBRGEO"),
            Anim(1, "TBRANIM"),
            ReelTask(2, 10, 1, 0));

        /// <summary>The archive with the mission: the scenario (the one given, else the fixture's), chassis and map BWDs, the map's bitmap, the ground, building and mech part shapes,
        /// the Timber Wolf's MEK and geometry, and the name tables the builders look names up in.</summary>
        public static PrjWriter Archive(byte[] p_scenario = null) => new PrjWriter()
            .Add("BWD", Mission + ".BWD", p_scenario ?? Scenario())
            .Add("BWD", Chassis, ChassisBwd())
            .Add("BWD", "TESTMAP1.BWD", Map())
            .Add("CEL", "GRID.XEL", GameData.Xel(2, 3, 0, 1, 2, 3, 4, 255))
            .Add("POLY", "TRI.WTB", GameData.Wtb("TRI", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 0, 100, 0 } }, new[] { ((ushort)0x0110, new ushort[] { 0, 1, 2 }) }))
            .Add("POLY", "QUAD.WTB", GameData.Wtb("QUAD", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 100, 100, 0 }, new[] { 0, 100, 0 } }, new[] { ((ushort)0x0110, new ushort[] { 0, 1, 2, 3 }) }))
            .Add("POLY", "GROUND.WTB", Ground("GROUND", 100000))
            .Add("POLY", "DEPOT.WTB", Box("DEPOT", 1000, 2000, 1000))
            .Add("POLY", "TB1BODY.WTB", Box("TB1BODY", 200, 300, 200))
            .Add("POLY", "TB1TORSO.WTB", Box("TB1TORSO", 300, 300, 200))
            .Add("POLY", "TB1EYE.WTB", Box("TB1EYE", 50, 50, 50))
            .Add("MEK", "TBR00STD.MEK", GameData.Mek(75, new[] { 9, 30, 40, 30, 20, 20, 30, 30 }, new[] { (2300, 1) }, "Timber Wolf"))
            .Add("MGEO", "TBRGEO.MGO", Mgeo(900, 800, 60 << 16, 500))
            .Add("PAL", "DAY.PAL", GameData.Pal())
            .Add("ANIM", "TBRANIM.ANM", AnimFile((4, new[] { (1 << 16, 0u, new sbyte[0]), (-(1 << 16), 0u, new sbyte[0]) })))
            .Table(2, ("TBRANIM", 1))
            .Table(1, ("TRI", 1), ("QUAD", 2), ("GROUND", 3), ("DEPOT", 4), ("TB1BODY", 5), ("TB1TORSO", 6), ("TB1EYE", 7))
            .Table(5, ("TBRGEO", 1))
            .Table(6, ("TBR00STD", 1))
            .Table(8, ("GRID", 1))
            .Table(14, (Mission, 1), ("TIMBRWLF", 2), ("TESTMAP1", 3));

        /// <summary>The archive (with the scenario given, else the fixture's) and the HUD's fonts for the two smaller page
        /// sizes: the cockpit draws its menus, and runs their items, with them.</summary>
        public static PrjWriter WithHud(byte[] p_scenario = null) => Archive(p_scenario)
            .Add("FONT", "HUD320.FNT", ShellData.Font(8, 6))
            .Add("FONT", "HUD640.FNT", ShellData.Font(12, 9));

        /// <summary>The archive with one more scenario.</summary>
        public static PrjWriter With(string p_name, byte[] p_bwd) => Archive()
            .Add("BWD", p_name + ".BWD", p_bwd)
            .Table(14, (Mission, 1), ("TIMBRWLF", 2), ("TESTMAP1", 3), (p_name, 4));
    }
}
