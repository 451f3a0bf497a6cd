using System.IO.Compression;
using System.Text;

namespace Tests.Fixtures
{
    /// <summary>Writes single-part scanline OpenEXR files as ExrReader reads them: the magic and version, the
    /// header's channels, compression and dataWindow attributes, the chunk offsets, then per chunk its first line
    /// and packed size and, line by line, each channel's values in name order (half, float or uint). RLE, ZIPS
    /// and ZIP chunks are split into even and odd bytes, delta coded, then packed; a chunk that would not
    /// shrink is stored plain.</summary>
    public static class ExrWriter
    {
        public const int Uint = 0, Half = 1, Float = 2;
        public const int None = 0, Rle = 1, Zips = 2, Zip = 3, Piz = 4;

        /// <summary>An image whose channel <c>c</c> at column x of line y (from the top) is value(c, x, y).</summary>
        public static byte[] Scanline(int width, int height, string channels, int type, int compression, Func<char, int, int, float> value, bool tiled = false)
        {
            char[] names = channels.OrderBy(c => c).ToArray();
            var w = new BinaryWriter(new MemoryStream());
            w.Write(20000630);
            w.Write(2 | (tiled ? 0x200 : 0));
            var list = new MemoryStream();
            foreach (char c in names)
            {
                list.WriteByte((byte)c); list.WriteByte(0);
                list.Write(BitConverter.GetBytes(type)); list.Write(new byte[4]); list.Write(BitConverter.GetBytes(1)); list.Write(BitConverter.GetBytes(1));
            }
            list.WriteByte(0);
            Attribute(w, "channels", "chlist", list.ToArray());
            Attribute(w, "compression", "compression", new[] { (byte)compression });
            Attribute(w, "dataWindow", "box2i", GameData.Ints(0, 0, width - 1, height - 1));
            Attribute(w, "lineOrder", "lineOrder", new byte[] { 0 });
            w.Write((byte)0);

            int lines = compression == Zip ? 16 : 1;
            int size = type == Half ? 2 : 4;
            var chunks = new List<byte[]>();
            for (int first = 0; first < height; first += lines)
            {
                var raw = new MemoryStream();
                for (int y = first; y < Math.Min(height, first + lines); y++)
                    foreach (char c in names)
                        for (int x = 0; x < width; x++)
                            raw.Write(type == Half ? BitConverter.GetBytes(BitConverter.HalfToUInt16Bits((Half)value(c, x, y)))
                                    : type == Float ? BitConverter.GetBytes(value(c, x, y)) : BitConverter.GetBytes((uint)value(c, x, y)));
                byte[] packed = Pack(raw.ToArray(), compression);
                chunks.Add(GameData.Cat(BitConverter.GetBytes(first), BitConverter.GetBytes(packed.Length), packed));
            }
            long at = w.BaseStream.Position + 8L * chunks.Count;
            foreach (byte[] chunk in chunks) { w.Write(at); at += chunk.Length; }
            foreach (byte[] chunk in chunks) w.Write(chunk);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void Attribute(BinaryWriter w, string name, string type, byte[] value)
        {
            w.Write(Encoding.ASCII.GetBytes(name + "\0" + type + "\0"));
            w.Write(value.Length);
            w.Write(value);
        }

        private static byte[] Pack(byte[] raw, int compression)
        {
            if (compression == None) return raw;
            var split = new byte[raw.Length];
            int half = (raw.Length + 1) / 2;
            for (int i = 0; i < raw.Length; i++) split[(i & 1) == 0 ? i / 2 : half + i / 2] = raw[i];
            for (int i = split.Length - 1; i > 0; i--) split[i] = (byte)(split[i] - split[i - 1] + 128);
            byte[] packed;
            if (compression == Rle) packed = RunLength(split);
            else
            {
                var s = new MemoryStream();
                using (var z = new ZLibStream(s, CompressionLevel.Optimal, true)) z.Write(split);
                packed = s.ToArray();
            }
            return packed.Length < raw.Length ? packed : raw;
        }

        /// <summary>Runs of three or more as (count-1, byte); the rest as (-length, bytes).</summary>
        private static byte[] RunLength(byte[] data)
        {
            var o = new MemoryStream();
            int i = 0;
            while (i < data.Length)
            {
                int run = 1;
                while (i + run < data.Length && data[i + run] == data[i] && run < 128) run++;
                if (run >= 3) { o.WriteByte((byte)(run - 1)); o.WriteByte(data[i]); i += run; continue; }
                int start = i;
                while (i < data.Length && i - start < 127 && !(i + 2 < data.Length && data[i] == data[i + 1] && data[i] == data[i + 2])) i++;
                o.WriteByte((byte)(sbyte)-(i - start));
                o.Write(data, start, i - start);
            }
            return o.ToArray();
        }
    }
}
