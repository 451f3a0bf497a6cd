using static Tests.Fixtures.MissionWriter;

namespace Tests.Fixtures
{
    /// <summary>
    /// The World scene's missions: a duel the shells launch under their own scenario names (the Trials' Cheddar, the
    /// first cadet training scenario, Ghost Bear's Legacy's and Mercenaries' first missions), in the mission archive
    /// beside the briefings the shells read.
    /// </summary>
    public static class WorldWriter
    {
        /// <summary>The scenario names the shells launch the duel under.</summary>
        public static readonly string[] Names = { "CHEDSCN1", "TNW1SCN1", "CLAISCN1", "CON1SCN1" };

        /// <summary>
        /// A duel on flat ground: the player's Timber Wolf on nav Alpha facing the enemy's, 120 m off on nav Bravo,
        /// and the player's one objective, to destroy it; the shapes of the lasers' shots (type 2), their impacts (2) and
        /// a mech's wreck blast (13).
        /// </summary>
        public static byte[] Duel() => GameData.Bwd(DuelRecords(Gps(0, true, 0, "TIMBRWLF", "TBR00STD", "Player", 1, 2, 3, 800, 1, 800, 2)));

        /// <summary>The duel with the player's star from the star file the Mercenaries shell writes (userstar.bwd).</summary>
        public static byte[] UserStarDuel() => GameData.Bwd(DuelRecords(Incl(-2, "USERSTAR")));

        private static (string tag, byte[] body)[] DuelRecords((string tag, byte[] body) p_player) => new[] {
            Palg(1),
            Incl(-1, "TESTMAP1"),
            Star((0, 0, "wedge"), (1, 1, "wedge")),
            Navp(1000, 0, 2000, 0, 0, "ALPHA"),
            Navp(1000, 0, 14000, 180, 1, "BRAVO"),
            Blkx(0, 0, 0, 0),
            Blk(-100000, -1000, -100000, 200000, 20000, 200000),
            Obj(1, -1, 5, 3),
            Endb(),
            p_player,
            Gps(1, true, 2, "TIMBRWLF", "TBR00STD", "Enemy", 1, 2, 1, 600, 1, 600, 1),
            Mtbl(0, -1, new Objective(1 << 1, 0x200, "Enemy", "Destroy the enemy")) }
            .Concat(Booyows(new[] { 2 }, new[] { 2, 13 })).ToArray();

        /// <summary>The mission archive with the duel under its own name and the shells' names, the Trials' briefing
        /// for Cheddar, and the shell's own BWDs given.</summary>
        public static PrjWriter Archive(params (string name, byte[] data)[] p_bwds)
        {
            p_bwds = p_bwds.Prepend(("chedbrf2", ShellData.Brf2("Cheddar", (100, new[] { "tbr00std" }), (4, 100, new[] { "tbr00std" })))).ToArray();
            PrjWriter prj = WithHud(Duel());
            foreach (var (name, data) in p_bwds) prj.Add("BWD", name.ToUpperInvariant() + ".BWD", data);
            return prj.Table(14, new[] { (Mission, 1), ("TIMBRWLF", 2), ("TESTMAP1", 3) }
                .Concat(p_bwds.Select((b, i) => (b.name, i + 4))).Concat(Names.Select(n => (n, 1))).ToArray());
        }
    }
}
