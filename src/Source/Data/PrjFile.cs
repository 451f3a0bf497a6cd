using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MWImporter
{
    /// <summary>
    /// Reader for PrjFile (PROJ) archives. PROJ is a flat, single-file container: a header, a type table
    /// mapping tags ("POLY", "PAL", "CEL", "SNDS", "CPIT", ...) to per-type entry indexes, and the
    /// resource data. Each index entry holds a 32-bit offset and a 32-bit end value; a resource's
    /// null-padded ASCII name sits 0x2E bytes into its record. The archive is read from a file or from
    /// an in-memory image, and resources are returned as raw bytes for the caller to decode.
    /// </summary>
    public class PrjFile
    {
        /// <summary>
        /// For an image opened from memory this is the name passed to Open. It is used only in
        /// messages and is never opened.
        /// </summary>
        public string Path { get; private set; }
        /// <summary>Byte 8 of the 12-byte file header.</summary>
        public byte WriteLock { get; private set; }
        public List<PrjType> Types { get; private set; }

        const int PROJ_TAG_OFFSET = 0x00;   // "PROJ"
        const int HEADER_OFFSET = 0x0C;     // 12-byte file header
        const int HEADER_SIZE_OFFSET = 0x10;
        const int TYPE_COUNT_OFFSET = 0x0C;
        const int TYPES_OFFSET = 0x0E;
        const int TYPE_SIZE = 0x18;
        const int INDEX_ENTRIES_OFFSET = 0x16;
        const int INDEX_ENTRY_SIZE = 0x08;
        const int RECORD_NAME_OFFSET = 0x2E;
        const int RECORD_NAME_SIZE = 0x10;
        const int TABL_COUNT_OFFSET = 0x08; // TABL type: resource records follow the 12-byte header, not at the type start
        const int TABL_ENTRIES_OFFSET = 0x0C;
        const int TABL_ENTRY_SIZE = 0x0C;   // char[10] name (byte-wise encoded) + 2-byte resource id
        const int TABL_NAME_SIZE = 0x0A;

        /// <summary>Tag of the type holding the name tables.</summary>
        public const string TableTag = "TABL";

        private byte[] image;               // null = read from the file at Path
        /// <summary>The file's 12-byte header plus the header block that follows it, byte-for-byte; BuildSubset
        /// starts its output from it.</summary>
        private byte[] head;

        /// <summary>Physical table chosen for each table slot.</summary>
        private Dictionary<int, int> tableMap;
        /// <summary>True once a map has been given explicitly through SetTableMap, so PhysicalTable uses it as it stands.</summary>
        private bool tableMapGiven;

        private PrjFile() { }

        /// <summary>
        /// A readable stream over the PrjFile data: the whole file for a standalone container, or the
        /// in-memory image otherwise.
        /// </summary>
        public Stream OpenStream()
        {
            // Every call opens a fresh stream that the caller must dispose. The memory view is
            // read-only, so it cannot change the image.
            return image == null ? GameFs.OpenRead(Path) : new MemoryStream(image, false);
        }

        public static PrjFile Open(string path) { return Open(path, null); }

        /// <summary>
        /// Opens a PrjFile held in memory; <paramref name="p_name"/> serves as its path.
        /// </summary>
        public static PrjFile Open(byte[] p_image, string p_name) { return Open(p_name, p_image); }

        /// <summary>
        /// The BinaryReader disposes the stream, so nothing stays open after loading. Only the
        /// individual reads reopen the source.
        /// </summary>
        static PrjFile Open(string path, byte[] p_image)
        {
            PrjFile p_prj = new PrjFile();
            p_prj.Path = path;
            p_prj.image = p_image;
            using (BinaryReader br = new BinaryReader(p_prj.OpenStream()))
            {
                byte[] header = br.ReadBytes(HEADER_OFFSET);
                // The tag check ignores case. A file shorter than 12 bytes fails here instead of
                // at a later read.
                if (header.Length < HEADER_OFFSET || !string.Equals(Encoding.ASCII.GetString(header, 0, 4), "PROJ", StringComparison.OrdinalIgnoreCase))
                    throw new MWArchiveLoadException(string.Format("Unable to load {0} -- invalid file header.", path));
                p_prj.WriteLock = header[8];

                br.BaseStream.Seek(HEADER_SIZE_OFFSET, SeekOrigin.Begin);
                // The dword at 0x10 counts the bytes that follow it, and the +8 adds the four
                // bytes before it and the field itself. For example, a value of 0x100 reads 0x108
                // bytes from 0x0C, so the block ends at 0x114.
                int size = br.ReadInt32() + 8;
                br.BaseStream.Seek(HEADER_OFFSET, SeekOrigin.Begin);
                byte[] data = br.ReadBytes(size);
                if (data.Length != size)
                    throw new MWArchiveLoadException(string.Format("Unable to load {0} -- truncated header.", path));

                // The 12-byte file header plus the header block that follows it, verbatim.
                p_prj.head = new byte[HEADER_OFFSET + size];
                Array.Copy(header, p_prj.head, HEADER_OFFSET);
                Array.Copy(data, 0, p_prj.head, HEADER_OFFSET, size);

                // Offsets into data are relative to 0x0C, so the count sits at file offset 0x18.
                // Type i starts at 0x0E + i*0x18 in data; for example, type 2 is at 0x3E.
                ushort typeCount = BitConverter.ToUInt16(data, TYPE_COUNT_OFFSET);
                p_prj.Types = new List<PrjType>(typeCount);

                for (int i = 0; i < typeCount; i++)
                {
                    int offset = TYPES_OFFSET + i * TYPE_SIZE;
                    p_prj.Types.Add(new PrjType
                    {
                        Tag = Encoding.ASCII.GetString(data, offset, 4).TrimEnd('\0'),
                        IndexOffset = BitConverter.ToInt32(data, offset + 0x04),
                        IndexSize = BitConverter.ToUInt32(data, offset + 0x08),
                        SymbolOffset = BitConverter.ToInt32(data, offset + 0x0C),
                        SymbolSize = BitConverter.ToUInt32(data, offset + 0x10),
                        IndexBase = BitConverter.ToUInt16(data, offset + 0x14),   // offset base for this type's entries
                        Unk0x16 = BitConverter.ToUInt16(data, offset + 0x16),
                    });
                }

                p_prj.LoadPrjIndexes(br);
            }

            return p_prj;
        }

        void LoadPrjIndexes(BinaryReader br)
        {
            foreach (PrjType p_type in Types)
            {
                // A type whose IndexOffset is 0 keeps Index and Names null. Every lookup treats
                // that as "no resources".
                if (p_type.IndexOffset == 0) continue;

                br.BaseStream.Seek(p_type.IndexOffset, SeekOrigin.Begin);
                byte[] table = br.ReadBytes((int)p_type.IndexSize);
                if (table.Length != p_type.IndexSize)
                    throw new MWArchiveLoadException(string.Format("Unable to load index table for {0} -- truncated.", p_type.Tag));

                // This is always exactly 0x16 bytes, zero-filled if the table is shorter.
                // BuildSubset writes it back unchanged ahead of the entries.
                p_type.IndexHeader = new byte[INDEX_ENTRIES_OFFSET];
                Array.Copy(table, p_type.IndexHeader, Math.Min(table.Length, INDEX_ENTRIES_OFFSET));

                // For example, IndexSize 0x46 gives (0x46-0x16)/8 = 6 entries. A trailing partial
                // entry is ignored, and a table shorter than its header yields 0.
                int count = Math.Max(0, (table.Length - INDEX_ENTRIES_OFFSET) / INDEX_ENTRY_SIZE);
                p_type.Index = new PrjIndexEntry[count];
                for (int i = 0; i < count; i++)
                {
                    int offset = INDEX_ENTRIES_OFFSET + i * INDEX_ENTRY_SIZE;
                    p_type.Index[i].Offset = BitConverter.ToInt32(table, offset);
                    p_type.Index[i].End = BitConverter.ToInt32(table, offset + 0x04);
                }
            }

            // resource names, read as a separate pass once every index is loaded
            foreach (PrjType p_type in Types)
            {
                if (p_type.Index == null) continue;

                p_type.Names = new string[p_type.Index.Length];
                for (int i = 0; i < p_type.Index.Length; i++)
                {
                    // Offset 0 marks an empty slot, and its name stays null.
                    if (p_type.Index[i].Offset == 0) continue;
                    // The name is read at the raw entry offset, without IndexBase. A short read
                    // near the end of the stream gives a shorter name, not an error.
                    br.BaseStream.Seek(p_type.Index[i].Offset + RECORD_NAME_OFFSET, SeekOrigin.Begin);
                    byte[] name = br.ReadBytes(RECORD_NAME_SIZE);
                    int nameEnd = Array.IndexOf(name, (byte)0);
                    p_type.Names[i] = Encoding.ASCII.GetString(name, 0, nameEnd < 0 ? name.Length : nameEnd);
                }
            }
        }

        /// <summary>
        /// Returns the index of the type with the given tag (matched exactly), or -1.
        /// </summary>
        public int FindPrjType(string tag)
        {
            if (tag == null) return -1;

            // Tags are stored as 4 bytes with trailing NULs trimmed, so the query is cut the same
            // way. The comparison that follows is case-sensitive.
            int nul = tag.IndexOf('\0');
            if (nul >= 0) tag = tag.Substring(0, nul);
            if (tag.Length > 4) tag = tag.Substring(0, 4);

            for (int i = 0; i < Types.Count; i++)
                if (string.CompareOrdinal(Types[i].Tag, tag) == 0) return i;

            return -1;
        }

        /// <summary>
        /// Returns the type with the given tag (matched exactly), or null.
        /// </summary>
        public PrjType FindType(string tag)
        {
            int index = FindPrjType(tag);
            return index >= 0 ? Types[index] : null;
        }

        /// <summary>
        /// Resolves a resource index entry, or returns false if the ID is out of range.
        /// </summary>
        public bool TryGetEntry(string tag, int id, out PrjType type, out PrjIndexEntry entry)
        {
            entry = default(PrjIndexEntry);
            type = FindType(tag);
            // The id is a direct index into Index, so id 0 is a valid slot here.
            if (type == null || type.Index == null || id < 0 || id >= type.Index.Length)
                return false;

            entry = type.Index[id];
            return true;
        }

        public bool HasResource(string tag, int id)
        {
            // Loose resources are checked first, so they answer even for tags absent from the type
            // table.
            if (looseResources.ContainsKey(new ValueTuple<string, int>(tag, id))) return true;

            PrjType type; PrjIndexEntry entry;
            return TryGetEntry(tag, id, out type, out entry) && entry.Offset != 0;
        }

        public IEnumerable<int> GetResourceIds(string tag)
        {
            PrjType type = FindType(tag);
            if (type == null || type.Index == null) yield break;

            for (int id = 0; id < type.Index.Length; id++)
                if (type.Index[id].Offset != 0) yield return id;
        }

        public int GetPrjResourceSize(string tag, int id)
        {
            if (id == 0) return -1;
            ValueTuple<string, byte[]> loose;
            if (looseResources.TryGetValue(new ValueTuple<string, int>(tag, id), out loose)) return loose.Item2.Length;

            PrjType type;
            PrjIndexEntry entry;
            if (!TryGetEntry(tag, id, out type, out entry)) return -1;

            // Size is End minus the type's IndexBase, clamped at 0. For example, End 0x120 with
            // IndexBase 0x20 gives 0x100.
            int size = entry.End - type.IndexBase;
            return size < 0 ? 0 : size;
        }

        /// <summary>
        /// The file offset of a resource's data (the type's index base + the entry's offset), or 0 if it has none.
        /// </summary>
        public int GetPrjResourceOffset(string tag, int id)
        {
            PrjType type;
            PrjIndexEntry entry;
            return TryGetEntry(tag, id, out type, out entry) ? type.IndexBase + entry.Offset : 0;
        }

        /// <summary>
        /// The offset of a resource's record as recorded in its index entry (its name lives 0x2E into the
        /// record). Unlike GetPrjResourceOffset, the type's index base is not added.
        /// </summary>
        public int GetRecordOffset(string tag, int id)
        {
            PrjType type;
            PrjIndexEntry entry;
            return TryGetEntry(tag, id, out type, out entry) ? entry.Offset : 0;
        }

        // Resources injected in memory, keyed by tag and a synthetic resource id above the type's real
        // range. A loose resource lives only in RAM — it is never written back to the file — but ids,
        // names, and reads all resolve through it.
        readonly Dictionary<ValueTuple<string, int>, ValueTuple<string, byte[]>> looseResources = new Dictionary<ValueTuple<string, int>, ValueTuple<string, byte[]>>();

        /// <summary>
        /// Registers an in-memory resource under the given tag and name, with an id above the type's indexed range.
        /// Returns the loose id (repeat adds of a name return the existing id).
        /// </summary>
        public int AddLooseResource(string tag, string name, byte[] data)
        {
            // A repeated name returns the first id and keeps the first data; the new bytes are not
            // stored.
            int existing = FindLooseResource(tag, name);
            if (existing >= 0) return existing;

            PrjType type = FindType(tag);
            // The count covers loose resources of every tag, so ids are not contiguous per tag.
            // They stay distinct and above the indexed range while entries are only added. For
            // example, 40 indexed entries with 3 loose already gives id 44.
            int id = (type != null && type.Index != null ? type.Index.Length : 0) + looseResources.Count + 1;
            looseResources[new ValueTuple<string, int>(tag, id)] = new ValueTuple<string, byte[]>(name, data);
            return id;
        }

        /// <summary>
        /// Looks up a loose resource by name (matching either the recorded name or its name with the
        /// extension dropped, case-insensitively). Returns the resource id, or -1.
        /// </summary>
        public int FindLooseResource(string tag, string name)
        {
            if (name == null) return -1;
            foreach (KeyValuePair<ValueTuple<string, int>, ValueTuple<string, byte[]>> pair in looseResources)
            {
                // The tag must match exactly, while the name match below ignores case.
                if (pair.Key.Item1 != tag) continue;
                string loose = pair.Value.Item1;
                // LastIndexOf drops only the final extension, and dot > 0 gives a name starting
                // with '.' no base name. For example, "COCKPIT.PAL" matches both "COCKPIT.PAL" and
                // "cockpit".
                int dot = loose.LastIndexOf('.');
                if (string.Equals(loose, name, StringComparison.OrdinalIgnoreCase)
                    || (dot > 0 && string.Equals(loose.Substring(0, dot), name, StringComparison.OrdinalIgnoreCase)))
                    return pair.Key.Item2;
            }
            return -1;
        }

        /// <summary>
        /// Reads a resource's data; returns null unless exactly the indexed size could be read.
        /// </summary>
        public byte[] ReadPrjResource(string tag, int id)
        {
            ValueTuple<string, byte[]> loose;
            if (looseResources.TryGetValue(new ValueTuple<string, int>(tag, id), out loose)) return loose.Item2;

            PrjType type;
            PrjIndexEntry entry;
            if (!TryGetEntry(tag, id, out type, out entry)) return null;

            // The data offset adds IndexBase, and the length subtracts it, matching
            // GetPrjResourceSize.
            int offset = type.IndexBase + entry.Offset;
            int size = entry.End - type.IndexBase;
            if (size < 0) return null;

            using (BinaryReader br = new BinaryReader(OpenStream()))
            {
                br.BaseStream.Seek(offset, SeekOrigin.Begin);
                byte[] data = br.ReadBytes(size);
                return data.Length == size ? data : null;
            }
        }

        /// <summary>
        /// Builds a cropped copy: the header block is kept, but only resources for which the given
        /// predicate returns true are carried along. Each type's index keeps its entry count, so ids stay
        /// stable; dropped entries are zeroed. Each type's data is followed by its rewritten index.
        /// </summary>
        public byte[] BuildSubset(Func<string, int, bool> p_keep)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            // The header block, verbatim — each type's index offset and size are patched into it as it is written.
            byte[] image = (byte[])head.Clone();
            // The header goes first as a placeholder so that every data offset written after it is
            // final. The patched copy overwrites it at the end.
            bw.Write(image);

            using (BinaryReader br = new BinaryReader(OpenStream()))
            {
                for (int t = 0; t < Types.Count; t++)
                {
                    PrjType type = Types[t];
                    // The file offset of type t's record is 0x1A + t*0x18; for example, t=1 gives
                    // 0x32. Field +0x04 is the index offset, +0x08 the index size and +0x0C the
                    // symbol offset and size.
                    int typeBase = HEADER_OFFSET + TYPES_OFFSET + t * TYPE_SIZE;

                    // The symbol block isn't carried over.
                    Array.Clear(image, typeBase + 0x0C, 8);
                    if (type.Index == null)
                    {
                        // A zeroed IndexOffset makes Open skip this type when the output is read
                        // back.
                        Array.Clear(image, typeBase + 0x04, 8);
                        continue;
                    }

                    // Entries that are not copied stay {0,0}, which readers treat as empty slots.
                    // The entry count therefore never changes.
                    PrjIndexEntry[] entries = new PrjIndexEntry[type.Index.Length];
                    for (int i = 0; i < type.Index.Length; i++)
                    {
                        PrjIndexEntry entry = type.Index[i];
                        if (entry.Offset == 0 || entry.End <= 0) continue;
                        if (!p_keep(type.Tag, i)) continue;

                        br.BaseStream.Seek(entry.Offset, SeekOrigin.Begin);
                        byte[] data = br.ReadBytes(entry.End);
                        // An entry whose data cannot be read in full is dropped like an unkept
                        // one.
                        if (data.Length != entry.End) continue;

                        // The new Offset is the absolute position in the output.
                        entries[i] = new PrjIndexEntry { Offset = (int)ms.Position, End = entry.End };
                        bw.Write(data);
                    }

                    // Each type's index follows its own data. The size written is 0x16 + 8*count,
                    // which matches the entry count Open derives from it.
                    int indexPos = (int)ms.Position;
                    bw.Write(type.IndexHeader);
                    foreach (PrjIndexEntry e in entries)
                    {
                        bw.Write(e.Offset);
                        bw.Write(e.End);
                    }

                    Buffer.BlockCopy(BitConverter.GetBytes(indexPos), 0, image, typeBase + 0x04, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)(ms.Position - indexPos)), 0, image, typeBase + 0x08, 4);
                }
            }
            bw.Flush();

            // Copy the patched header block back over the start of the output
            byte[] result = ms.ToArray();
            // The result is never shorter than image, because image was the first thing written.
            Array.Copy(image, result, image.Length);
            return result;
        }

        /// <summary>
        /// The name recorded in a resource's entry (typically including its extension, e.g. "COCKPIT.PAL"),
        /// or the name a loose resource was added under.
        /// </summary>
        public string GetResourceName(string tag, int id)
        {
            ValueTuple<string, byte[]> loose;
            if (looseResources.TryGetValue(new ValueTuple<string, int>(tag, id), out loose)) return loose.Item1;

            PrjType type;
            PrjIndexEntry entry;
            // This is null for an empty slot, since Names is filled only where the entry offset is
            // non-zero.
            return TryGetEntry(tag, id, out type, out entry) ? type.Names[id] : null;
        }

        /// <summary>
        /// Resource id bound to a name table slot by its entry name (matched case-insensitively).
        /// Returns -1 if absent.
        /// </summary>
        public int FindResourceIdByName(int table, string name)
        {
            // The slot is translated to a physical table first. The first record whose name
            // matches wins.
            byte[] tabl = ReadPrjResource(TableTag, PhysicalTable(table));
            if (tabl == null || tabl.Length < TABL_ENTRIES_OFFSET || name == null) return -1;

            // The count is signed, so a negative value yields no records. Records cut off by the
            // end of the data are not read.
            short count = BitConverter.ToInt16(tabl, TABL_COUNT_OFFSET);
            for (int i = 0; i < count; i++)
            {
                int entry = TABL_ENTRIES_OFFSET + i * TABL_ENTRY_SIZE;
                if (entry + TABL_ENTRY_SIZE > tabl.Length) break;
                if (string.Equals(DecodeTableName(tabl, entry), name, StringComparison.OrdinalIgnoreCase))
                    return BitConverter.ToInt16(tabl, entry + TABL_NAME_SIZE);
            }
            return -1;
        }

        /// <summary>
        /// Parses a name table: name + resource id per record. Records are 12 bytes: a 10-byte encoded
        /// name followed by a 16-bit resource id.
        /// </summary>
        public List<KeyValuePair<string, int>> ReadTable(int table)
        {
            return ReadPhysicalTable(PhysicalTable(table));
        }

        /// <summary>For each physical name table, finds the resource type whose resource names match most of its
        /// records and maps that type's table id to the physical table; the best-matching table wins per id.</summary>
        Dictionary<int, int> BuildTableMap()
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            Dictionary<int, int> mapped = new Dictionary<int, int>();
            PrjType typ = FindType(TableTag);
            if (typ == null || typ.Index == null) return map;

            for (int p = 0; p < typ.Index.Length; p++)
            {
                if (typ.Index[p].Offset == 0) continue;
                List<KeyValuePair<string, int>> names = ReadPhysicalTable(p);

                // Count, per resource type, the records whose id names a resource of that type with the same
                // base name (extension dropped).
                Dictionary<string, int> rankWins = new Dictionary<string, int>();
                foreach (PrjType chunk in Types)
                {
                    // TABL itself is excluded, since its own names would otherwise compete.
                    if (chunk.Names == null || chunk.Tag == TableTag) continue;
                    int wins = 0;
                    foreach (KeyValuePair<string, int> r in names)
                    {
                        // A record's id indexes the candidate type's Names directly. Ids outside
                        // the range and empty slots score nothing.
                        if (r.Value < 0 || r.Value >= chunk.Names.Length || chunk.Names[r.Value] == null) continue;
                        string cn = chunk.Names[r.Value];
                        // IndexOf drops everything after the first dot, unlike FindLooseResource,
                        // which drops only the last extension.
                        int dot = cn.IndexOf('.');
                        if (string.Equals(dot < 0 ? cn : cn.Substring(0, dot), r.Key, StringComparison.OrdinalIgnoreCase)) wins++;
                    }
                    if (wins > 0) rankWins[chunk.Tag] = wins;
                }
                // Best resource type for this table = most matching records.
                string bestTag = null;
                int best = 0;
                foreach (KeyValuePair<string, int> w in rankWins)
                    if (w.Value > best) { best = w.Value; bestTag = w.Key; }

                // A best type with no PrjTable id leaves this physical table unmapped.
                int tableType = bestTag == null ? -1 : PrjTable.ForTag(bestTag);
                if (tableType < 0) continue;
                int prevBest;
                // A later physical table takes a slot only with strictly more matches, so on a tie
                // the lower-numbered table stays.
                if (!mapped.TryGetValue(tableType, out prevBest) || prevBest < best) { mapped[tableType] = best; map[tableType] = p; }
            }
            return map;
        }

        /// <summary>
        /// The physical table that holds name table slot <paramref name="table"/>: the map given through
        /// SetTableMap if any, a map built from the names for Titanium, Battle Pack and Mercenaries data,
        /// and the slot itself otherwise or where the map has no entry.
        /// </summary>
        public int PhysicalTable(int table)
        {
            if (tableMapGiven)
            {
                int given;
                // A given map applies whatever the edition.
                return tableMap.TryGetValue(table, out given) ? given : table;
            }

            AssetSource src = AssetSource.Of(this);
            bool pack =
                GameEditions.IsTitanium(src.Edition) || src.Edition == GameEdition.BattlePack
                || src.Game == MechWarriorGame.Mercenaries;
            // For other editions a slot number is its physical table.
            if (!pack) return table;

            // The map is built once on first use and cached. Later changes to the names do not
            // rebuild it.
            if (tableMap == null) tableMap = BuildTableMap();
            int target;
            return tableMap.TryGetValue(table, out target) ? target : table;
        }

        /// <summary>Supplies the physical-table map explicitly; slots the map leaves out resolve to themselves.</summary>
        public void SetTableMap(Dictionary<int, int> p_map) { tableMap = new Dictionary<int, int>(p_map); tableMapGiven = true; }

        List<KeyValuePair<string, int>> ReadPhysicalTable(int table)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            byte[] tabl = ReadPrjResource(TableTag, table);
            if (tabl == null || tabl.Length < TABL_ENTRIES_OFFSET) return list;

            short count = BitConverter.ToInt16(tabl, TABL_COUNT_OFFSET);
            for (int i = 0; i < count; i++)
            {
                int entry = TABL_ENTRIES_OFFSET + i * TABL_ENTRY_SIZE;
                if (entry + TABL_ENTRY_SIZE > tabl.Length) break;
                list.Add(new KeyValuePair<string, int>(DecodeTableName(tabl, entry), BitConverter.ToInt16(tabl, entry + TABL_NAME_SIZE)));
            }
            return list;
        }

        /// <summary>A TABL record name is stored with each byte negated (mod 256), zero padded.</summary>
        static string DecodeTableName(byte[] tabl, int offset)
        {
            StringBuilder name = new StringBuilder(TABL_NAME_SIZE);
            for (int i = 0; i < TABL_NAME_SIZE; i++)
            {
                // Each stored byte b decodes to (256 - b) & 0xFF; for example, 0xBF gives 0x41. A
                // stored 0 decodes to 0 and ends the name.
                char c = (char)((256 - tabl[offset + i]) & 0xFF);
                if (c == '\0') break;
                name.Append(c);
            }
            return name.ToString();
        }

        public class PrjType
        {
            public string Tag { get; internal set; }
            public int IndexOffset { get; internal set; }
            public uint IndexSize { get; internal set; }
            public int SymbolOffset { get; internal set; }
            public uint SymbolSize { get; internal set; }
            public ushort IndexBase { get; internal set; }
            public ushort Unk0x16 { get; internal set; }
            public byte[] IndexHeader { get; internal set; }
            public PrjIndexEntry[] Index { get; internal set; }
            /// <summary>
            /// Names is null exactly when Index is null, and it has one slot per index entry.
            /// </summary>
            internal string[] Names;
        }

        /// <summary>
        /// Offset 0 marks an empty slot. Copies are by value, so editing a returned entry does not
        /// change the index.
        /// </summary>
        public struct PrjIndexEntry
        {
            public int Offset;
            public int End;
        }
    }

    /// <summary>Table ids for the resource-type tags of a PrjFile's type table.</summary>
    public static class PrjTable
    {
        public const int Poly = 1, Anim = 2, Cpit = 3, Hud = 4, Mgeo = 5, Mek = 6, Pal = 7, Cel = 8;
        /// <summary>
        /// The numbering starts at 1 and skips 15.
        /// </summary>
        public const int Xyc = 9, Shp = 10, Snds = 11, Mus = 12, Luma = 13, Bwd = 14, Ntxt = 16, Mtab = 17;

        /// <summary>Maps a POLY/PAL/CEL/SNDS/... tag to its table id, or -1.</summary>
        public static int ForTag(string tag)
        {
            // The match is case-sensitive and exact. Any other tag, including a lowercase one,
            // gives -1.
            switch (tag)
            {
                case "POLY": return Poly;
                case "ANIM": return Anim;
                case "CPIT": return Cpit;
                case "HUD": return Hud;
                case "MGEO": return Mgeo;
                case "MEK": return Mek;
                case "PAL": return Pal;
                case "CEL": return Cel;
                case "XYC": return Xyc;
                case "SHP": return Shp;
                case "SNDS": return Snds;
                case "MUS": return Mus;
                case "LUMA": return Luma;
                case "BWD": return Bwd;
                case "NTXT": return Ntxt;
                case "MTAB": return Mtab;
                default: return -1;
            }
        }
    }
}
