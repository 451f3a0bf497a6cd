using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

/// <summary>
/// The mission a lobby host is playing, shipped to joiners: the host's PRJ cut down to the resources the mission's BWD trees reach, plus the
/// loose files the host's search path found for it, gzipped, and read back on the joiner's side as an AssetSource over an in-memory PRJ image.
/// </summary>
public static class MapPack
{
    /// <summary>
    /// Written with BinaryWriter's length prefix. Read rejects a stream whose first string differs,
    /// so changing it breaks packs made by other builds.
    /// </summary>
    const string Magic = "MEKMAP1";

    /// <summary>Cuts the PRJ down to the battle and gzips it for the wire, or null when the host's world has no mission.</summary>
    public static byte[] Build(AssetSource p_source, string p_code)
    {
        MWImporter.PrjFile prj  = p_source.Prj;
        string             code = p_code + "SCN1";
        List<int> roots = WorldBuilder.Tree(prj, code, p_source.Game);
        if (roots.Count == 0) return null;

        // keep = the (tag, id) pairs the cut PRJ holds. A BWD beyond the PRJ's own index is a loose file and rides in the loose list
        // under its resource name.
        HashSet<(string tag, int id)> keep = new HashSet<(string tag, int id)>();
        Dictionary<string, byte[]>    loose = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        MWImporter.PrjFile.PrjType bwd   = prj.FindType("BWD");
        // BWD ids at or above the length of the PRJ's BWD index aren't in that index and travel as
        // loose files. With no BWD type or index, cut is 0, so every root is loose.
        int                        cut   = bwd?.Index != null ? bwd.Index.Length : 0;
        // The music resource type differs by game and is passed to Resolve as the type.
        int                        music = p_source.Game == MechWarriorGame.Mercenaries ? 15 : 12;
        List<List<BwdRecord>>      trees = new List<List<BwdRecord>>();
        foreach (int id in roots)
        {
            if (id >= cut)
            {
                string name = prj.GetResourceName("BWD", id);
                byte[] blob = prj.ReadPrjResource("BWD", id);
                if (name != null && blob != null) loose[name] = blob;
            }
            else keep.Add(("BWD", id));
            // Every root's tree is scanned, whether it is kept in the PRJ or shipped loose.
            trees.Add(BwdStream.Read(prj, id));
        }

        // Every tree's records: an INCL the PRJ doesn't hold is read as a loose BWD and its tree scanned too, and the resources the
        // records name (polygons, cels, palettes, luma, music, sounds) are kept.
        for (int t = 0; t < trees.Count; t++)
        {
            foreach (BwdRecord record in trees[t])
            {
                switch (record.Tag)
                {
                    case "INCL":
                        int    id   = record.S16(8);
                        string path = record.Text(10);
                        // Skipped when the include has a non-negative id, no path, a path starting
                        // with '^', or an id of -1 whose name the PRJ resolves.
                        if (id >= 0 || string.IsNullOrEmpty(path) || path.StartsWith("^") ||
                            (id == -1 && PrjCache.FindResourceIdByName(prj, (int) MWImporter.MWArchive.ResourceType.BWDFile, path) >= 0)) break;
                        // Normalised so one file has one key, e.g. "x" -> "X.BWD". A second INCL
                        // of the same file neither re-reads nor re-scans it, which also stops
                        // include cycles.
                        string name = (path.EndsWith(".BWD", StringComparison.OrdinalIgnoreCase) ? path : path + ".BWD").ToUpperInvariant();
                        if (!loose.ContainsKey(name))
                        {
                            byte[] bytes = SceneModel.ReadLooseBwd(path, p_source);
                            // An include that can't be read is dropped without error.
                            if (bytes == null) break;
                            loose[name] = bytes;
                            trees.Add(BwdStream.Read(bytes));
                        }
                        break;
                    case "OBJ":
                        int poly = record.S16(56);
                        // A poly of -1 with a name after offset 58 is looked up by the part before
                        // the first dot, e.g. "A.B" -> "A".
                        if (poly == -1 && record.Size > 58)
                        {
                            string file = record.Text(58);
                            int    dot  = file.IndexOf('.');
                            poly = PrjCache.FindResourceIdByName(prj, (int) MWImporter.MWArchive.ResourceType.Polygon, dot < 0 ? file : file.Substring(0, dot));
                        }
                        // Ids of 0 and below, including a failed lookup, are never kept.
                        if (poly > 0) keep.Add(("POLY", poly));
                        break;
                    case "BMPJ":
                        BwdResourceRef movie = record.Ref(8);
                        int            cel   = movie.Resolve(prj, (int) MWImporter.MWArchive.ResourceType.Sprite);
                        if (cel <= 0) break;
                        keep.Add(("CEL", cel));
                        // Both the resolved cel and the one Prefer picks are kept. The set absorbs
                        // them being equal.
                        keep.Add(("CEL", TitaniumCels.Prefer(prj, cel, record.Ref(8).Name)));
                        break;
                    case "PALG":
                        // PALG holds 20 16-bit palette ids from offset 8 through offset 46.
                        for (int pal = 0; pal < 20; pal++)
                        {
                            int palId = record.S16(8 + pal * 2);
                            if (palId > 0) keep.Add(("PAL", palId));
                        }
                        break;
                    case "LUMA":
                        Add(keep, "LUMA", record.Ref(8).Resolve(prj, (int) MWImporter.MWArchive.ResourceType.Luma));
                        break;
                    case "MUSI":
                        Add(keep, "MUS", record.Ref(8).Resolve(prj, music));
                        break;
                    case "TSK":
                        // Only task kind 4 carries a sound. Its name is the second comma-separated
                        // field after ';', e.g. "t;a,b" -> "b".
                        if (record.S16(8) != 4) break;
                        string   text  = record.Text(14);
                        int      semi  = text.IndexOf(';');
                        string[] sound = semi >= 0 ? text.Substring(semi + 1).Split(',') : Array.Empty<string>();
                        if (sound.Length > 1) Add(keep, "SNDS", PrjCache.FindResourceIdByName(prj, (int) MWImporter.MWArchive.ResourceType.Sound, sound[1]));
                        break;
                }
            }
        }

        // The terrain tables, every one.
        foreach (int terrain in prj.GetResourceIds("TABL")) keep.Add(("TABL", terrain));

        // The sky's file, when the host has it.
        byte[] sky = p_source.ReadFile("SKYGND.PAR");
        if (sky != null) loose["SKYGND.PAR"] = sky;

        byte[] cutPrj = prj.BuildSubset((tag, id) => keep.Contains((tag, id)));

        MemoryStream wire = new MemoryStream();
        // leaveOpen keeps wire usable after gz is disposed.
        using (GZipStream gz = new GZipStream(wire, CompressionLevel.Optimal, leaveOpen: true))
        using (BinaryWriter w = new BinaryWriter(gz))
        {
            // The field order here is the format, and Read takes the fields back in exactly this
            // order.
            w.Write(Magic);
            w.Write((byte) p_source.Game);
            w.Write((byte) p_source.Edition);
            w.Write((byte) p_source.Version);
            w.Write(System.IO.Path.GetFileName(prj.Path) ?? "MW2.PRJ");
            // The table count goes out as a byte. Read reads that many Int16 values into indices
            // 0..count-1.
            w.Write((byte) 18);
            for (int i = 0; i < 18; i++) w.Write((short) prj.PhysicalTable(i));
            w.Write(cutPrj.Length);
            w.Write(cutPrj);
            w.Write(loose.Count);
            foreach (KeyValuePair<string, byte[]> item in loose)
            {
                // Keys are already unique regardless of case, because loose compares
                // case-insensitively.
                w.Write(item.Key.ToUpperInvariant());
                w.Write(item.Value.Length);
                w.Write(item.Value);
            }
        }
        // Taken only after the using blocks close, so the gzip stream has been flushed and
        // finished.
        byte[] pack = wire.ToArray();
        Debug.Log($"MapPack: {code} from {p_source.Game} {p_source.Edition}: {keep.Count} resources, {loose.Count} loose files, " +
                  $"{cutPrj.Length} bytes, {pack.Length} gzipped");
        return pack;
    }

    static void Add(HashSet<(string tag, int id)> p_keep, string p_tag, int p_id)
    {
        // Ids of 0 or below count as not found.
        if (p_id > 0) p_keep.Add((p_tag, p_id));
    }

    /// <summary>Reads a pack back into an AssetSource over an in-memory PRJ image. Null when it isn't a pack.</summary>
    public static AssetSource Read(byte[] p_pack)
    {
        // Only the listed exception types turn into null. Any other exception reaches the caller.
        try
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(p_pack), CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(gz))
            {
                if (r.ReadString() != Magic) throw new InvalidDataException("not a map pack");
                // The header bytes are cast to their enums without a range check.
                MechWarriorGame game    = (MechWarriorGame) r.ReadByte();
                GameEdition     edition = (GameEdition) r.ReadByte();
                MWImporter.MWArchive.ArchiveVersion version = (MWImporter.MWArchive.ArchiveVersion) r.ReadByte();
                string name = r.ReadString();
                Dictionary<int, int> tables = new Dictionary<int, int>();
                int count = r.ReadByte();
                for (int i = 0; i < count; i++) tables[i] = r.ReadInt16();
                byte[] prj   = ReadBlock(r);
                Dictionary<string, byte[]> dropped = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                int files = r.ReadInt32();
                for (int i = 0; i < files; i++)
                {
                    string fileName = r.ReadString();
                    // A repeated name keeps the later block.
                    dropped[fileName] = ReadBlock(r);
                }
                Debug.Log($"MapPack: read {game} {edition}'s map, {prj.Length} bytes, {dropped.Count} loose files");
                return AssetSource.FromImage(prj, "mekmap:" + name, game, edition, version, tables, dropped);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is MWImporter.MWArchiveLoadException || ex is ArgumentException)
        {
            Debug.LogError("MapPack: the host's map didn't read: " + ex.Message);
            return null;
        }
    }

    /// <summary>A length-prefixed block, read in pieces so the buffer only grows with the bytes that actually arrive.</summary>
    static byte[] ReadBlock(BinaryReader p_reader)
    {
        int length = p_reader.ReadInt32();
        if (length < 0) throw new InvalidDataException("negative block length");
        // The initial capacity is capped at one piece, so a large declared length costs memory
        // only as bytes actually arrive.
        const int Piece = 81920;
        using (MemoryStream block = new MemoryStream(Math.Min(length, Piece)))
        {
            while (block.Length < length)
            {
                byte[] part = p_reader.ReadBytes((int) Math.Min(Piece, length - block.Length));
                // ReadBytes returns nothing at the end of the stream. The block then comes back
                // shorter than declared.
                if (part.Length == 0) break;
                block.Write(part, 0, part.Length);
            }
            return block.ToArray();
        }
    }
}
