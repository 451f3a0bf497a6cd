using System.Text;

namespace Tests.Fixtures
{
    /// <summary>The shell's files as its readers take them apart: DATABASE.MW2 item archives (MW2Database), PCX
    /// pictures (VfxPcx), WAV sounds (WavUtility), bitmap fonts (VfxFont), shapes (VfxShape) and SMK movie headers
    /// (Smacker).</summary>
    public static class ShellData
    {
        /// <summary>The fixture's palette: 0 black, 1-15 the shell chrome's greys with 1 white, then shades of blue.</summary>
        public static (byte, byte, byte) Colour(int i) =>
            i == 1 ? ((byte)255, (byte)255, (byte)255) : i < 16 ? ((byte)(i * 16), (byte)(i * 16), (byte)(i * 16)) : ((byte)(i / 4), (byte)(i / 2), (byte)i);

        /// <summary>The DATABASE.MW2 items the classic main menu reads: the background (1, a grid of colours 16-31), the
        /// pointer (25), the title and the button/body fonts (27, 32), the menu music (74, two seconds) and the intro
        /// chime (104, a fifth of a second).</summary>
        public static byte[] MainMenu() => Database(MainMenuItems());

        private static Dictionary<int, byte[]> MainMenuItems() => new Dictionary<int, byte[]>
        {
            [1] = Pcx(640, 480, (x, y) => (byte)(16 + (x / 40 + y / 40) % 16), Colour),
            [25] = Shape(6, 6, 15),
            [27] = Font(12, 9),
            [32] = Font(8, 6),
            [74] = Wav(22050),
            [104] = Wav(2205),
        };

        /// <summary>The classic screens' DATABASE.MW2: the main menu's items, the screens' backgrounds (items 9-24, each a
        /// 4x4 picture whose colour 2 is four times its item in red, so a test sees which is up) and their sounds (76-82,
        /// 100, 103, 105: a fifth of a second each).</summary>
        public static byte[] Classic()
        {
            Dictionary<int, byte[]> items = MainMenuItems();
            for (int item = 9; item <= 24; item++)
            {
                int red = item * 4;
                items[item] = Pcx(4, 4, (x, y) => 16, i => i == 2 ? ((byte)red, (byte)0, (byte)0) : Colour(i));
            }
            foreach (int item in new[] { 76, 77, 78, 79, 81, 82, 100, 103, 105 }) items[item] = Wav(2205);
            return Database(items);
        }

        /// <summary>MW2REG.CFG: twenty 60-byte pilot records, ten Clan Wolf then ten Jade Falcon: in use, active, clan,
        /// mission, rank, honor, four counters, then the callsign in 16 bytes (PilotRecord).</summary>
        public static byte[] Roster(params (int slot, string callsign, int mission)[] pilots)
        {
            var data = new byte[20 * 60];
            for (int i = 10; i < 20; i++) data[i * 60 + 8] = 1;
            foreach (var (slot, callsign, mission) in pilots)
                GameData.Cat(GameData.Ints(1, 1, slot / 10, mission, 1, 1500, 0, 0, 0, 0), GameData.Text(callsign, 16)).CopyTo(data, slot * 60);
            return data;
        }

        /// <summary>A mission's "xxxxbrf2" BWD as the shell reads it: SUPS (the mission's name), PDSC (the briefing
        /// movie's number, then its lines, each ended by a byte under 32), and an SDSC per star (0: the enemy's difficulty;
        /// then the tonnage, the count, the size and the three 16-byte variants).</summary>
        public static byte[] Brf2(string name, (int tons, string[] mechs) player, (int difficulty, int tons, string[] mechs) enemy) => GameData.Bwd(
            ("SUPS", GameData.Text(name, 16)),
            ("PDSC", GameData.Cat(GameData.Ints(2), Padded(name + "\n" + "Objective\n"))),
            ("SDSC", Star(0, player.tons, player.mechs)),
            ("SDSC", Star(enemy.difficulty, enemy.tons, enemy.mechs)));

        private static byte[] Star(int difficulty, int tons, string[] mechs) =>
            GameData.Cat(GameData.Ints(difficulty, tons, mechs.Length, 3), GameData.Cat(Enumerable.Range(0, 3).Select(i => GameData.Text(i < mechs.Length ? mechs[i] : "", 16)).ToArray()));

        /// <summary>A briefing's "XXXXBRF1" BWD: its HTXT, NUL-ended.</summary>
        public static byte[] Brf1(string text) => GameData.Bwd(("HTXT", Padded(text)));

        /// <summary>ASCII, NUL-ended and padded to whole ints, as BWD records are.</summary>
        private static byte[] Padded(string text) => GameData.Text(text, (text.Length + 4) & ~3);

        /// <summary>The commands of an archive chapter (an item of ARCHWO.MW2 / ARCHJF.MW2), a short each: 256 the title,
        /// 512 text (lines each ended by '\n', then a 0), 768 a picture (its item in a byte, then one skipped), 1024 a topic
        /// (its chapter's item, then a name), -256 the end.</summary>
        public static class Chapter
        {
            public static byte[] Title(string title) => GameData.Cat(GameData.Shorts(256), GameData.Text(title, title.Length + 1));
            public static byte[] Text(params string[] lines) => GameData.Cat(GameData.Shorts(512), Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\n"))), new byte[1]);
            public static byte[] Picture(int item) => GameData.Cat(GameData.Shorts(768), new[] { (byte)item, (byte)0 });
            public static byte[] Topic(int item, string name) => GameData.Cat(GameData.Shorts(1024, (short)item), GameData.Text(name, name.Length + 1));
            public static readonly byte[] End = GameData.Shorts(-256);
        }

        /// <summary>The DATABASE.MW2 items Ghost Bear's Legacy's shell reads: the rooms' backgrounds, each a PCX filled
        /// with its own item number (the title 1, the combat simulator 9 and its mech lab 10, the main-menu rooms 11-13,
        /// the mission computer 14, the mech lab 16, the roster 18), the pointer (27), the title and the button/body
        /// fonts (29, 34) and the rooms' sounds (79-81, 121-126, a fifth of a second each).</summary>
        public static byte[] Gbl()
        {
            var items = new Dictionary<int, byte[]> { [27] = Shape(6, 6, 15), [29] = Font(12, 9), [34] = Font(8, 6) };
            foreach (int background in new[] { 1, 9, 10, 11, 12, 13, 14, 16, 18 }) items[background] = Pcx(640, 480, (x, y) => (byte)background, Colour);
            foreach (int sound in new[] { 79, 80, 81, 121, 122, 123, 124, 126 }) items[sound] = Wav(2205);
            return Database(items);
        }

        /// <summary>The DATABASE.MW2 items Mercenaries' shell reads first: the pointer (4), the title, button and body fonts
        /// (6, 7, 11) and the main menu's background (14, filled with its item number).</summary>
        public static byte[] Mercs() => Database(new Dictionary<int, byte[]>
        {
            [4] = Shape(6, 6, 15), [6] = Font(12, 9), [7] = Font(8, 6), [11] = Font(8, 6), [14] = Pcx(640, 480, (x, y) => 14, Colour),
        });

        /// <summary>A pilot of Ghost Bear's Legacy's roster file (GblPilots), 160 bytes: the name in 16 bytes, the
        /// mission, the failed missions, the starmates, whether a star follows, then the star (formation, selected,
        /// size, count, tonnage) and its three 36-byte mechs (chassis, variant[16], pilot[16]).</summary>
        public static byte[] GblPilot(string name, int mission, int failed = 0, int starmates = 0, params (int chassis, string variant, string pilot)[] mechs)
        {
            byte[] star = mechs.Length == 0 ? new byte[132] : GameData.Cat(GameData.Ints(1, 0, 0, 3, mechs.Length, 100),
                GameData.Cat(Enumerable.Range(0, 3).Select(i => i < mechs.Length
                    ? GameData.Cat(GameData.Ints(mechs[i].chassis), GameData.Text(mechs[i].variant, 16), GameData.Text(mechs[i].pilot, 16))
                    : new byte[36]).ToArray()));
            return GameData.Cat(GameData.Text(name, 16), GameData.Ints(mission, failed, starmates), star);
        }

        /// <summary>An item archive: the count, each item's absolute offset, the items; ids start at 1.</summary>
        public static byte[] Database(params byte[][] items)
        {
            int at = 4 + 4 * items.Length;
            var offsets = new int[items.Length];
            for (int i = 0; i < items.Length; i++) { offsets[i] = at; at += items[i].Length; }
            return GameData.Cat(BitConverter.GetBytes(items.Length), GameData.Ints(offsets), GameData.Cat(items));
        }

        /// <summary>Items at their ids, the ids between them empty.</summary>
        public static byte[] Database(IDictionary<int, byte[]> items)
        {
            var all = new byte[items.Keys.Max()][];
            for (int id = 1; id <= all.Length; id++) all[id - 1] = items.TryGetValue(id, out byte[] item) ? item : new byte[0];
            return Database(all);
        }

        /// <summary>An 8-bit, one-plane PCX: the 128-byte header, the rows run-length coded, then 0x0C and the
        /// 256-colour palette as 8-bit guns.</summary>
        public static byte[] Pcx(int width, int height, Func<int, int, byte> pixel, Func<int, (byte r, byte g, byte b)> colour)
        {
            var head = new byte[128];
            head[0] = 0x0A; head[1] = 5; head[2] = 1; head[3] = 8;
            BitConverter.GetBytes((short)(width - 1)).CopyTo(head, 8);
            BitConverter.GetBytes((short)(height - 1)).CopyTo(head, 10);
            head[65] = 1;
            BitConverter.GetBytes((short)width).CopyTo(head, 66);
            var body = new List<byte>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width;)
                {
                    byte value = pixel(x, y);
                    int run = 1;
                    while (x + run < width && run < 63 && pixel(x + run, y) == value) run++;
                    if (run > 1 || (value & 0xC0) == 0xC0) body.Add((byte)(0xC0 | run));
                    body.Add(value);
                    x += run;
                }
            body.Add(0x0C);
            for (int i = 0; i < 256; i++) { var (r, g, b) = colour(i); body.Add(r); body.Add(g); body.Add(b); }
            return GameData.Cat(head, body.ToArray());
        }

        /// <summary>A RIFF/WAVE file of 8-bit mono PCM at 11025 Hz.</summary>
        public static byte[] Wav(int samples)
        {
            byte[] data = Enumerable.Range(0, samples).Select(i => (byte)(128 + (i % 16 < 8 ? 20 : -20))).ToArray();
            return GameData.Cat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes(36 + data.Length), Encoding.ASCII.GetBytes("WAVEfmt "),
                GameData.Ints(16), GameData.Shorts(1, 1), GameData.Ints(11025, 11025), GameData.Shorts(1, 8),
                Encoding.ASCII.GetBytes("data"), BitConverter.GetBytes(data.Length), data);
        }

        /// <summary>A bitmap font: the height at byte 8, 256 glyph pointers from byte 16, each glyph its width and
        /// its rows. The printable characters are drawn as boxes of colour 1 on 0, <paramref name="width"/> wide
        /// (a space half as wide); the others have no glyph.</summary>
        public static byte[] Font(int height, int width)
        {
            var glyphs = new List<byte>();
            var pointers = new int[256];
            int at = 16 + 256 * 4;
            for (int c = 32; c < 127; c++)
            {
                int w = c == ' ' ? width / 2 : width;
                pointers[c] = at + glyphs.Count;
                glyphs.AddRange(BitConverter.GetBytes(w));
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < w; x++)
                        glyphs.Add((byte)(c != ' ' && x > 0 && x < w - 1 && y > 0 && y < height - 1 ? 1 : 0));
            }
            return GameData.Cat(GameData.Ints(0, 0, height, 0), GameData.Ints(pointers), glyphs.ToArray());
        }

        /// <summary>A one-frame shape: the frame count at 4, the frame's entry at 8, its bounds at 8-23 of the frame,
        /// then per row runs of one colour (spec count*2) ended by 0.</summary>
        public static byte[] Shape(int width, int height, byte colour)
        {
            var rows = new List<byte>();
            for (int y = 0; y < height; y++) { rows.Add((byte)(width * 2)); rows.Add(colour); rows.Add(0); }
            return GameData.Cat(GameData.Ints(0, 1, 16, 0), GameData.Ints(0, 0, 0, 0, width - 1, height - 1), rows.ToArray());
        }

        /// <summary>A Smacker header: signature, size, frame count, the frame time in milliseconds, no flags, the
        /// rest of the 104 bytes empty.</summary>
        public static byte[] Smk(int width, int height, int frames, int milliseconds) =>
            GameData.Cat(Encoding.ASCII.GetBytes("SMK2"), GameData.Ints(width, height, frames, milliseconds), new byte[84]);
    }
}
