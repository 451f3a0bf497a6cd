using System.Text;

namespace Tests.Fixtures
{
    /// <summary>Resources in the game's formats, as the readers in src/ take them apart.</summary>
    public static class GameData
    {
        /// <summary>An 8-bit cel: height, width, then the palette indices.</summary>
        public static byte[] Xel(int height, int width, params byte[] xels) =>
            Cat(BitConverter.GetBytes((short)height), BitConverter.GetBytes((short)width), xels);

        /// <summary>A 16-bit cel: width, height, then RGB 555 texels, rows from the top.</summary>
        public static byte[] Cel555(int width, int height, params ushort[] texels) =>
            Cat(BitConverter.GetBytes((short)width), BitConverter.GetBytes((short)height), texels.SelectMany(BitConverter.GetBytes).ToArray());

        /// <summary>256 VGA colours, 6 bits a component; entry i is (i, i/2, i/4) & 63.</summary>
        public static byte[] Pal() => Enumerable.Range(0, 256).SelectMany(i => new[] { (byte)(i & 63), (byte)(i / 2 & 63), (byte)(i / 4 & 63) }).ToArray();

        /// <summary>An SFLX sound of 8-sample frames: each frame a coding byte and its data.</summary>
        public static byte[] Sfl(params byte[][] frames)
        {
            byte[] body = frames.SelectMany(f => f).ToArray();
            return Cat(Encoding.ASCII.GetBytes("SFLX"), BitConverter.GetBytes(14 + body.Length), BitConverter.GetBytes(frames.Length), BitConverter.GetBytes((short)8), body);
        }

        /// <summary>A WTB shape in the compact layout: 32-byte header, 16-byte vertices, 12-byte faces.</summary>
        public static byte[] Wtb(string name, int[][] vertices, (ushort id, ushort[] indices)[] faces)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(Encoding.ASCII.GetBytes("WTBO")); w.Write(0);
            w.Write(Encoding.ASCII.GetBytes(name.PadRight(16, '\0')));
            w.Write((short)vertices.Length); w.Write((short)faces.Length); w.Write((short)0); w.Write((short)0);
            foreach (int[] v in vertices) { w.Write(v[0]); w.Write(v[1]); w.Write(v[2]); w.Write((short)0); w.Write((short)0); }
            foreach (var f in faces)
            {
                w.Write(f.id); w.Write((ushort)f.indices.Length);
                foreach (ushort i in f.indices) w.Write(i);
                w.Write(new byte[8 - f.indices.Length * 2]);
            }
            return s.ToArray();
        }

        /// <summary>A MEK: six counts (tons, speed in kph, no jump jets, ten heat sinks, weapons, ammo), eight 40-byte
        /// sections, weapons and ammo, a 50-byte description.</summary>
        public static byte[] Mek(int weight, int[] frontArmor, (int raw, int group)[] weapons, string description, int kph = 23)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(weight); w.Write(kph); w.Write(0); w.Write(10); w.Write(weapons.Length); w.Write(0);
            for (int i = 0; i < 8; i++)
            {
                w.Write(frontArmor[i]); w.Write(frontArmor[i] / 2); w.Write(frontArmor[i] / 3);
                for (int c = 0; c < 12; c++) w.Write((short)(i == 4 && c < weapons.Length ? weapons[c].raw : 0));
                w.Write((short)12); w.Write((short)0);
            }
            foreach (var (raw, group) in weapons) { w.Write(raw); w.Write(group); }
            w.Write(Encoding.ASCII.GetBytes(description.PadRight(50, '\0')));
            return s.ToArray();
        }

        /// <summary>A MEK as the mech lab keeps it: tons, speed (kph), jump jets, heat sinks; per location front,
        /// rear, internal, its slots (their number is the slot count) and flags; weapons (id, flags); ammo (id, weapon);
        /// the 30-byte name and five ints.</summary>
        public static byte[] Mek(int[] header, (int front, int rear, int inner, int[] slots, int flags)[] locations,
            (int id, int flags)[] weapons, (int ammo, int weapon)[] ammo, string name, params int[] trailer)
        {
            var w = new BinaryWriter(new MemoryStream());
            foreach (int value in header) w.Write(value);
            w.Write(weapons.Length); w.Write(ammo.Length);
            foreach (var l in locations)
            {
                w.Write(l.front); w.Write(l.rear); w.Write(l.inner);
                for (int c = 0; c < 12; c++) w.Write((ushort)(c < l.slots.Length ? l.slots[c] : 0));
                w.Write((short)l.slots.Length); w.Write((ushort)l.flags);
            }
            foreach (var (id, flags) in weapons) { w.Write(id); w.Write(flags); }
            foreach (var (a, weapon) in ammo) { w.Write(a); w.Write(weapon); }
            w.Write(Text(name, 30));
            foreach (int value in trailer) w.Write(value);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>A BWD: a 12-byte root record holding the whole file, then tag records.</summary>
        public static byte[] Bwd(params (string tag, byte[] body)[] records)
        {
            byte[] body = records.SelectMany(r => Cat(Encoding.ASCII.GetBytes(r.tag.PadRight(4, '\0')), BitConverter.GetBytes(8 + r.body.Length), r.body)).ToArray();
            return Cat(Encoding.ASCII.GetBytes("BWD\0"), BitConverter.GetBytes(12 + body.Length), new byte[4], body);
        }

        /// <summary>A 32-bit TGA, rows from the top.</summary>
        public static byte[] Tga(int width, int height, params uint[] argb)
        {
            var head = new byte[18];
            head[2] = 2; head[12] = (byte)width; head[14] = (byte)height; head[16] = 32; head[17] = 0x28;
            return Cat(head, argb.SelectMany(c => new[] { (byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)(c >> 24) }).ToArray());
        }

        public static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        public static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
        public static byte[] Shorts(params short[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
        public static byte[] Text(string text, int length) => Encoding.ASCII.GetBytes(text.PadRight(length, '\0'));
    }
}
