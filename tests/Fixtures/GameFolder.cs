namespace Tests.Fixtures
{
    /// <summary>
    /// A temporary Player data folder ($MW2RT_DATA, with gamefolder.txt naming the game folder) and a
    /// game folder an Original edition start accepts: KEATING\, MEK\, SMK\, MW2.PRJ (1 MiB),
    /// DATABASE.MW2, ARCHWO.MW2, ARCHJF.MW2. Mods and dumps go beside the data folder, as GameFiles puts them.
    /// </summary>
    public sealed class GameFolder : IDisposable
    {
        private readonly string previous = Environment.GetEnvironmentVariable("MW2RT_DATA");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "mw2rt-" + Guid.NewGuid().ToString("N"));
        public string Data => Path.Combine(Root, "data");
        public string Game => Path.Combine(Root, "game");

        /// <summary>The game folder holds <paramref name="prj"/>; gamefolder.txt names <paramref name="chosen"/>
        /// (the game folder by default).</summary>
        public GameFolder(PrjWriter prj, string chosen = null)
        {
            Directory.CreateDirectory(Data);
            foreach (string dir in new[] { "KEATING", "MEK", "SMK" }) Directory.CreateDirectory(Path.Combine(Game, dir));
            foreach (string file in new[] { "DATABASE.MW2", "ARCHWO.MW2", "ARCHJF.MW2" })
                File.WriteAllBytes(Path.Combine(Game, file), GameData.Ints(0));
            prj.Write(Path.Combine(Game, "MW2.PRJ"));
            File.WriteAllText(Path.Combine(Data, "gamefolder.txt"), (chosen ?? Game) + "\n");
            Environment.SetEnvironmentVariable("MW2RT_DATA", Data);
            // A fresh start plays the classic game until the shell chooses another: files written before the Player
            // boots go in its folder (GameFiles.PersistentFolder), not in the folder of the game a previous test chose.
            MechWarriorGames.Current = MechWarriorGame.ThirtyFirstCentury;
        }

        /// <summary>The archive most tests read: two 8-bit cels, two shapes, two sounds, the MEK TestMEK
        /// loads, a palette, and the sounds' name table.</summary>
        public static PrjWriter Archive() => new PrjWriter()
            .Add("CEL", "GRID.XEL", GameData.Xel(2, 3, 0, 1, 2, 3, 4, 255))
            .Add("CEL", "LOGO.XEL", GameData.Xel(1, 1, 7))
            .Add("POLY", "TRI.WTB", GameData.Wtb("TRI", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 0, 100, 0 } }, new[] { ((ushort)0x0110, new ushort[] { 0, 1, 2 }) }))
            .Add("POLY", "QUAD.WTB", GameData.Wtb("QUAD", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 100, 100, 0 }, new[] { 0, 100, 0 } }, new[] { ((ushort)0x0110, new ushort[] { 0, 1, 2, 3 }) }))
            .Add("SNDS", "BEEP.SFL", GameData.Sfl(Raw(8, 200), new byte[] { 0 }))
            .Add("SNDS", "HUM.SFL", GameData.Sfl(Raw(8, 100)))
            .Add("MEK", "TBR00STD.MEK", GameData.Mek(75, new[] { 9, 30, 40, 30, 20, 20, 30, 30 }, new[] { (2300, 1) }, "Timber Wolf"))
            .Add("PAL", "DAY.PAL", GameData.Pal())
            .Table(11, ("BEEP", 1), ("HUM", 2));

        /// <summary>Makes the folder Ghost Bear's Legacy's too (GameFilesManifest's GBL folders and files beside the
        /// classic ones, DATABASE.MW2 with its shell's items) and keeps GBL in gamefolder.txt as the last game.</summary>
        public GameFolder Gbl()
        {
            foreach (string dir in new[] { "VFX", "LAUNCH", "GIDDI" }) Directory.CreateDirectory(Path.Combine(Game, dir));
            foreach (string file in new[] { "DBSOUND.MW2", "INPUT.MAP", "GAMEKEY.MAP", "MW2DIF.CFG", "MW2SND.CFG" })
                File.WriteAllBytes(Path.Combine(Game, file), GameData.Ints(0));
            Write("DATABASE.MW2", ShellData.Gbl());
            File.WriteAllText(Path.Combine(Data, "gamefolder.txt"), "last=Original\r\nlastgame=GBL\r\n[GBL:Original]\r\npath=" + Game + "\r\n");
            return this;
        }

        /// <summary>Makes the folder Mercenaries' too (its folders and MW2DIF.CFG beside the classic ones, DATABASE.MW2
        /// with its shell's items) and keeps Mercenaries in gamefolder.txt as the last game.</summary>
        public GameFolder Mercs()
        {
            foreach (string dir in new[] { "RMG", "MISSIONS", "GIDDI" }) Directory.CreateDirectory(Path.Combine(Game, dir));
            File.WriteAllBytes(Path.Combine(Game, "MW2DIF.CFG"), GameData.Ints(0));
            Write("DATABASE.MW2", ShellData.Mercs());
            File.WriteAllText(Path.Combine(Data, "gamefolder.txt"), "last=Original\r\nlastgame=Mercenaries\r\n[Mercenaries:Original]\r\npath=" + Game + "\r\n");
            return this;
        }

        /// <summary>Writes a file under the game folder.</summary>
        public void Write(string relative, byte[] data) => File.WriteAllBytes(Path.Combine(Game, relative), data);

        /// <summary>A raw sound frame: coding 5 and <paramref name="count"/> samples of one value.</summary>
        public static byte[] Raw(int count, byte value) => new byte[] { 5 }.Concat(Enumerable.Repeat(value, count)).ToArray();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MW2RT_DATA", previous);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
