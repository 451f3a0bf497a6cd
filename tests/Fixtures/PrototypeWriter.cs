namespace Tests.Fixtures
{
    /// <summary>The prototype's mission BWDs as MWImporter's BWD tree takes them apart (BWDIncl, BWDPalg, BWDMtbl).</summary>
    public static class PrototypeWriter
    {
        /// <summary>A "xxxxPAL1" BWD: PALG, the archive's palette number (from 1) for each of the 20 lights.</summary>
        public static byte[] Palettes(short palette) => GameData.Bwd(("PALG", GameData.Shorts(Enumerable.Repeat(palette, 20).ToArray())));

        /// <summary>A "xxxxSCN1" BWD: INCL of each file (an id, then the name in 10 bytes), then MTBL: the star (0), no
        /// time limit and no sounds, then each objective in 151 bytes (the action, no type, no activation records, no
        /// time limit, primary, critical 77 mandatory or 79 optional, no sounds, the target BWD in 9 bytes, the
        /// description in 64).</summary>
        public static byte[] Scenario(string[] includes, params (int action, byte critical, string target, string description)[] objectives) =>
            Scenario(includes, new (string, byte[])[0], objectives);

        /// <summary>The same with other records (STAR, GPS) between the includes and the objectives.</summary>
        public static byte[] Scenario(string[] includes, (string tag, byte[] body)[] records, params (int action, byte critical, string target, string description)[] objectives)
        {
            byte[] NoSound() => GameData.Cat(GameData.Shorts(-1), new byte[9]);
            byte[] table = GameData.Cat(GameData.Ints(0, -1), NoSound(), NoSound());
            foreach (var (action, critical, target, description) in objectives)
                table = GameData.Cat(table, GameData.Ints(action), GameData.Shorts(0), GameData.Ints(0),
                    Enumerable.Repeat((byte)0xFF, 32).ToArray(), GameData.Ints(-1), new byte[] { 1, critical, 0, 0 },
                    GameData.Shorts(0), new byte[9], GameData.Shorts(0), new byte[9], GameData.Shorts(0), GameData.Text(target, 9),
                    GameData.Shorts(0, 0), GameData.Text(description, 64));
            return GameData.Bwd(includes.Select(i => ("INCL", GameData.Cat(GameData.Shorts(0), GameData.Text(i, 10))))
                .Concat(records).Append(("MTBL", table)).ToArray());
        }

        /// <summary>A BLK record, 24 bytes: the block's position and another vector, in centimetres (here none).</summary>
        public static (string, byte[]) Block() => ("BLK", new byte[24]);

        /// <summary>An OBJ record, 52 bytes: the object's id, its parent's (-1 the block), no collision, its scale, no
        /// rotation, its position in centimetres, no scrounge, no type, its mesh (the archive's POLY number, from 1).</summary>
        public static (string, byte[]) Object(short id, short parent, int mesh, int x, int z) =>
            ("OBJ", GameData.Cat(GameData.Shorts(id, parent, 0), GameData.Ints(1, 1, 1, 0, 0, 0, x, 0, z), GameData.Shorts(0), GameData.Ints(0, mesh)));

        /// <summary>A GT record, 68 bytes: the game thing's object, the object that stands in its place once it is
        /// destroyed, its health, and its name and description in 22 bytes each.</summary>
        public static (string, byte[]) Thing(short id, short alternate, short health, string name, string description) =>
            ("GT", GameData.Cat(GameData.Shorts(id, alternate), new byte[12], GameData.Shorts(health, 0), GameData.Ints(0),
                GameData.Text(name, 22), GameData.Text(description, 22)));

        /// <summary>A STAR record: each star's faction, its disposition (0 friendly) and its formation in 16 bytes.</summary>
        public static (string, byte[]) Stars(params int[] factions) =>
            ("STAR", GameData.Cat(factions.Select(f => GameData.Cat(GameData.Ints(f, 0), new byte[16])).ToArray()));

        /// <summary>A GPS record, 90 bytes: a group's mech (its star, its control: 0 the player, 2 the computer; the chassis
        /// and the configuration in 9 bytes each, then the target and content texts in 21).</summary>
        public static (string, byte[]) Group(byte star, short control, string chassis, string config) =>
            ("GPS", GameData.Cat(GameData.Ints(0), new byte[] { star, 1 }, GameData.Shorts(control, 5, 0, 0, 0, 5), GameData.Ints(0),
                GameData.Shorts(0, 0), new byte[] { 0, 20 }, GameData.Text(chassis, 9), GameData.Text(config, 9), new byte[42], GameData.Shorts(0)));
    }
}
