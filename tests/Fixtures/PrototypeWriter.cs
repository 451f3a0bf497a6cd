namespace Tests.Fixtures
{
    /// <summary>The prototype's scenario BWD and its groups as MWImporter's BWD tree takes them apart (BWDIncl, BWDMtbl,
    /// BWDGPS); its other records are <see cref="MissionWriter"/>'s.</summary>
    public static class PrototypeWriter
    {
        /// <summary>A "xxxxSCN1" BWD: INCL of each file (an id, then the name in 10 bytes), the other records (STAR, GPS),
        /// then MTBL: the star (0), no time limit and no sounds, then each objective in 151 bytes (the action, no type, no
        /// activation records, no time limit, primary, critical 77 mandatory or 79 optional, no sounds, the target BWD in
        /// 9 bytes, the description in 64).</summary>
        public static byte[] Scenario(string[] includes, (string tag, byte[] body)[] records, params (int action, byte critical, string target, string description)[] objectives)
        {
            byte[] NoSound() => GameData.Cat(GameData.Shorts(-1), new byte[9]);
            byte[] table = GameData.Cat(GameData.Ints(0, -1), NoSound(), NoSound());
            foreach (var (action, critical, target, description) in objectives)
                table = GameData.Cat(table, GameData.Ints(action), GameData.Shorts(0), GameData.Ints(0),
                    Enumerable.Repeat((byte)0xFF, 32).ToArray(), GameData.Ints(-1), new byte[] { 1, critical, 0, 0 },
                    GameData.Shorts(0), new byte[9], GameData.Shorts(0), new byte[9], GameData.Shorts(0), GameData.Text(target, 9),
                    GameData.Shorts(0, 0), GameData.Text(description, 64));
            return GameData.Bwd(includes.Select(i => MissionWriter.Incl(0, i))
                .Concat(records).Append(("MTBL", table)).ToArray());
        }

        /// <summary>A GPS record, 90 bytes: a group's mech (its star, its control: 0 the player, 2 the computer; the chassis
        /// and the configuration in 9 bytes each, then the target and content texts in 21).</summary>
        public static (string, byte[]) Group(byte star, short control, string chassis, string config) =>
            ("GPS", GameData.Cat(GameData.Ints(0), new byte[] { star, 1 }, GameData.Shorts(control, 5, 0, 0, 0, 5), GameData.Ints(0),
                GameData.Shorts(0, 0), new byte[] { 0, 20 }, GameData.Text(chassis, 9), GameData.Text(config, 9), new byte[42], GameData.Shorts(0)));
    }
}
