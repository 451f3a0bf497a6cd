using System.Text;

namespace Tests.Fixtures
{
    /// <summary>Writes a PROJ archive as PrjFile reads it: the 12-byte file header, the header block with
    /// the type table, then per type its records (a 0x3E-byte record header with the name at 0x2E, then
    /// the resource) and its index (a 0x16-byte header, then {record offset, record length} per id).</summary>
    public sealed class PrjWriter
    {
        private const int RecordHeader = 0x3E;
        private readonly List<(string tag, SortedDictionary<int, (string name, byte[] data)> items)> types = new();

        /// <summary>A resource under the next id of its tag (ids start at 1).</summary>
        public PrjWriter Add(string tag, string name, byte[] data)
        {
            var items = Items(tag);
            items[items.Count == 0 ? 1 : items.Keys.Max() + 1] = (name, data);
            return this;
        }

        /// <summary>Name table <paramref name="slot"/> (TABL resource of that id): names with each byte negated.</summary>
        public PrjWriter Table(int slot, params (string name, int id)[] records)
        {
            var t = new byte[0x0C + records.Length * 12];
            BitConverter.GetBytes((short)records.Length).CopyTo(t, 0x08);
            for (int i = 0; i < records.Length; i++)
            {
                byte[] n = Encoding.ASCII.GetBytes(records[i].name);
                for (int j = 0; j < n.Length; j++) t[0x0C + i * 12 + j] = (byte)(256 - n[j]);
                BitConverter.GetBytes((short)records[i].id).CopyTo(t, 0x0C + i * 12 + 10);
            }
            Items("TABL")[slot] = ("TABL" + slot, t);
            return this;
        }

        private SortedDictionary<int, (string, byte[])> Items(string tag)
        {
            foreach (var t in types) if (t.tag == tag) return t.items;
            var items = new SortedDictionary<int, (string, byte[])>();
            types.Add((tag, items));
            return items;
        }

        public byte[] Build()
        {
            int block = 0x0E + types.Count * 0x18;
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            w.Write(Encoding.ASCII.GetBytes("PROJ"));
            w.Write(new byte[8 + block]);
            Patch(file, 0x10, block - 8);
            Patch(file, 0x18, (short)types.Count);
            for (int t = 0; t < types.Count; t++)
            {
                var (tag, items) = types[t];
                int count = items.Keys.Max() + 1;
                var entries = new (int offset, int end)[count];
                foreach (var (id, (name, data)) in items)
                {
                    entries[id] = ((int)file.Position, RecordHeader + data.Length);
                    var head = new byte[RecordHeader];
                    Encoding.ASCII.GetBytes(name).CopyTo(head, 0x2E);
                    w.Write(head);
                    w.Write(data);
                }
                int index = (int)file.Position;
                w.Write(new byte[0x16]);
                foreach (var e in entries) { w.Write(e.offset); w.Write(e.end); }
                int at = 0x1A + t * 0x18;
                Encoding.ASCII.GetBytes(tag.PadRight(4, '\0')).CopyTo(file.GetBuffer(), at);
                Patch(file, at + 4, index);
                Patch(file, at + 8, (int)file.Position - index);
                Patch(file, at + 0x14, (short)RecordHeader);
            }
            return file.ToArray();
        }

        /// <summary>Writes the archive, padded to 1 MiB: GameFiles takes a smaller MW2.PRJ for a placeholder.</summary>
        public void Write(string path)
        {
            using var f = File.Create(path);
            f.Write(Build());
            if (f.Length < 1 << 20) f.SetLength(1 << 20);
        }

        private static void Patch(MemoryStream s, int at, int value) => BitConverter.GetBytes(value).CopyTo(s.GetBuffer(), at);
        private static void Patch(MemoryStream s, int at, short value) => BitConverter.GetBytes(value).CopyTo(s.GetBuffer(), at);
    }
}
