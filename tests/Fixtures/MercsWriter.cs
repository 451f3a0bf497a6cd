namespace Tests.Fixtures
{
    /// <summary>Mercenaries' campaign files as MercsGame.LoadCampaign and MercsContractText take them apart.</summary>
    public static class MercsWriter
    {
        /// <summary>A campaign BWD: CPGN (152 bytes: the number, the year and month, the scenario in 16 bytes, the pay for
        /// success at 92, the employer in 16 bytes at 136), SLST and FLST (the missions that follow a success, a failure:
        /// 16-byte names), SMHL (the unit's mechs: the .mek in 16 bytes, salvage, price, tech year) and CTNT (the contract's
        /// text).</summary>
        public static byte[] Campaign(string scenario, int pay, string[] missions, string[] mechs, string contract)
        {
            byte[] cpgn = new byte[152];
            GameData.Ints(1, 3057, 6).CopyTo(cpgn, 0);
            GameData.Text(scenario, 16).CopyTo(cpgn, 12);
            GameData.Ints(pay).CopyTo(cpgn, 92);
            byte[] names = GameData.Cat(missions.Select(m => GameData.Text(m, 16)).ToArray());
            return GameData.Bwd(
                ("CPGN", cpgn),
                ("SLST", names),
                ("FLST", names),
                ("SMHL", GameData.Cat(mechs.Select(m => GameData.Cat(GameData.Text(m, 16), GameData.Ints(0, 5500000, 3050))).ToArray())),
                ("CTNT", GameData.Text(contract, (contract.Length + 4) & ~3)));
        }

        /// <summary>A briefing's "XXXXBRF1" BWD (or a debriefing's) as MercsBriefing and the prototype's BWDOrdr read
        /// it: its ORDR text, NUL-ended, "\s" breaking the pages.</summary>
        public static byte[] Briefing(string text) => GameData.Bwd(("ORDR", GameData.Text(text, (text.Length + 4) & ~3)));
    }
}
