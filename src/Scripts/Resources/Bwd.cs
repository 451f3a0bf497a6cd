using System;
using System.Collections.Generic;
using System.Text;
using MWImporter;

/// <summary>
/// One record of a <c>.bwd</c> stream: its type name, the bytes it lives in, where it starts
/// and how long it is.
/// </summary>
public readonly struct BwdRecord
{
    /// <summary>The bytes, in full.</summary>
    public readonly byte[] Data;
    /// <summary>Where the record starts in <see cref="Data"/>.</summary>
    public readonly int Offset;
    /// <summary>Its length, counting the eight-byte header.</summary>
    public readonly int Size;

    /// <summary>The four-character type name at bytes 0-3.</summary>
    public readonly string Tag;

    /// <summary>
    /// A record, at <paramref name="offset"/> of <paramref name="data"/> and <paramref name="size"/> bytes
    /// long.
    /// </summary>
    public BwdRecord(string tag, byte[] data, int offset, int size)
    {
        Tag = tag;
        Data = data;
        Offset = offset;
        Size = size;
    }

    /// <summary>
    /// A signed 16-bit value at <paramref name="at"/>, relative to the record's start.
    /// </summary>
    public short S16(int at)
    {
        // Reads through BitConverter in the machine's byte order. "at" is checked only against the
        // array, not against Size.
        return BitConverter.ToInt16(Data, Offset + at);
    }
    /// <summary> One signed 32-bit value.</summary>
    public int S32(int at)
    {
        return BitConverter.ToInt32(Data, Offset + at);
    }
    /// <summary> One ASCII string.</summary>
    public string Text(int at)
    {
        // The text runs up to its zero terminator or the record's end.
        int at0 = Offset + at;
        // The scan stops at the record's end, so a missing terminator cannot run into the next
        // record.
        int end = Offset + Size;
        int length = at0;
        while (length < end && Data[length] != 0) length++;

        return Encoding.ASCII.GetString(Data, at0, length - at0);
    }

    /// <summary>A resource reference at <paramref name="at"/>: a 16-bit id, then the
    /// zero-terminated name stored beside it. Id -1 means the resource is found by name
    /// (see <see cref="BwdResourceRef.Resolve"/>).
    /// </summary>
    public BwdResourceRef Ref(int at)
    {
        // The name begins right after the two-byte id.
        return new BwdResourceRef(S16(at), Text(at + 2));
    }
}

/// <summary>One resource as a BWD record names it: the numbered id, and the name stored beside it.
/// </summary>
public readonly struct BwdResourceRef
{
    /// <summary>The resource id; -1 when it is named only.</summary>
    public readonly int Id;
    /// <summary>The resource name.</summary>
    public readonly string Name;

    /// <summary>A resource reference.</summary>
    public BwdResourceRef(int id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>
    /// The resource id this names in <paramref name="prj"/>: the stored id, or, when that is -1,
    /// the id found by name in <paramref name="table"/> (<see cref="PrjCache" />).
    /// </summary>
    public int Resolve(PrjFile prj, int table)
    {
        // Only -1 is looked up by name; any other id is returned as stored, whatever the name
        // says.
        if (Id == -1) return PrjCache.FindResourceIdByName(prj, table, Name);
        return Id;
    }
}

/// <summary>Reads the records of BWD streams.</summary>
public static class BwdStream
{
    private const int FirstRecord = 12;

    /// <summary>
    /// A .bwd stream: a 12-byte header, then records, each with its byte length at bytes 4-7;
    /// the type name at 0-3 may be NUL-padded. A length below eight or past the stream's end
    /// ends the parse.
    /// </summary>
    public static List<BwdRecord> Read(byte[] bwd)
    {
        List<BwdRecord> records = new List<BwdRecord>();
        if (bwd == null) return records;

        int cursor = FirstRecord;
        // A record's eight-byte header must fit before its length can be read.
        while (cursor + 8 <= bwd.Length)
        {
            int size = BitConverter.ToInt32(bwd, cursor + 4);
            // A length below eight would leave the cursor stuck or overlapping its own header, so
            // the parse stops and keeps what it has.
            if (size < 8 || cursor + size > bwd.Length) break;

            // A tag padded with NUL compares equal to the plain string.
            records.Add(new BwdRecord(Encoding.ASCII.GetString(bwd, cursor, 4).TrimEnd('\0'), bwd, cursor, size));
            cursor += size;
        }
        return records;
    }

    /// <summary>
    /// The records of resource <paramref name="id"/>, through <see cref="PrjCache" />.
    /// </summary>
    public static List<BwdRecord> Read(PrjFile prj, int id)
    {
        return PrjCache.Bwd(prj, id);
    }

    /// <summary>
    /// The build, then every build it includes through its INCL records, in declared order,
    /// each once.
    /// </summary>
    public static List<int> Includes(PrjFile prj, int p_bwd)
    {
        List<int> order = new List<int>();
        AddIncludes(prj, p_bwd, order);
        return order;
    }

    /// <summary>
    /// One step of <see cref="Includes(PrjFile,int)"/>: the build first, then its INCLs'
    /// closures.
    /// </summary>
    private static void AddIncludes(PrjFile prj, int p_bwd, List<int> p_order)
    {
        // Contains stops include cycles and repeats. A negative id, from a name that did not
        // resolve, is skipped.
        if (p_bwd < 0 || p_order.Contains(p_bwd)) return;
        p_order.Add(p_bwd);

        foreach (BwdRecord record in Read(prj, p_bwd))
            if (record.Tag == "INCL") AddIncludes(prj, record.Ref(8).Resolve(prj, 14), p_order);
    }

    /// <summary>
    /// Whether record type <paramref name="p_tag"/> occurs in build <paramref name="p_bwd"/> or
    /// anything it includes.
    /// </summary>
    public static bool Has(PrjFile prj, int p_bwd, string p_tag)
    {
        return PrjCache.BwdHas(prj, p_bwd, p_tag);
    }
}
