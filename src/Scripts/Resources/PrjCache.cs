using System.Collections.Generic;
using MWImporter;

/// <summary>
/// Resource bytes, name lookups and parsed BWD streams of the open .prj files, each read once.
/// Keyed by the <see cref="PrjFile"/>, so archives opened side by side keep their own; locked,
/// since the texture decoders read from worker threads.
/// </summary>
public static class PrjCache
{
    private static readonly object Gate = new object();
    private static readonly Dictionary<(PrjFile, string, int), byte[]> Resources = new Dictionary<(PrjFile, string, int), byte[]>();
    private static readonly Dictionary<(PrjFile, int, string), int> Names = new Dictionary<(PrjFile, int, string), int>();
    private static readonly Dictionary<(PrjFile, int), List<BwdRecord>> Bwds = new Dictionary<(PrjFile, int), List<BwdRecord>>();
    private static readonly Dictionary<(PrjFile, int, string), bool> Tags = new Dictionary<(PrjFile, int, string), bool>();

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        lock (Gate)
        {
            Resources.Clear();
            Names.Clear();
            Bwds.Clear();
            Tags.Clear();
        }
    }

    /// <summary>A resource's bytes (<see cref="PrjFile.ReadPrjResource"/>); null when it cannot be read.</summary>
    public static byte[] Resource(PrjFile prj, string tag, int id)
    {
        lock (Gate)
        {
            if (!Resources.TryGetValue((prj, tag, id), out byte[] data))
                Resources[(prj, tag, id)] = data = prj.ReadPrjResource(tag, id);
            return data;
        }
    }

    /// <summary>The resource id name table <paramref name="table"/> binds to <paramref name="name"/>
    /// (<see cref="PrjFile.FindResourceIdByName"/>), or -1.</summary>
    public static int FindResourceIdByName(PrjFile prj, int table, string name)
    {
        lock (Gate)
        {
            if (!Names.TryGetValue((prj, table, name), out int id))
                Names[(prj, table, name)] = id = prj.FindResourceIdByName(table, name);
            return id;
        }
    }

    /// <summary>The records of BWD resource <paramref name="id"/>; empty when it cannot be read.</summary>
    public static List<BwdRecord> Bwd(PrjFile prj, int id)
    {
        lock (Gate)
        {
            if (!Bwds.TryGetValue((prj, id), out List<BwdRecord> records))
                Bwds[(prj, id)] = records = BwdStream.Read(Resource(prj, "BWD", id));
            return records;
        }
    }

    /// <summary>Whether record type <paramref name="tag"/> occurs in build <paramref name="id"/> or
    /// any build it includes.</summary>
    public static bool BwdHas(PrjFile prj, int id, string tag)
    {
        lock (Gate)
        {
            if (Tags.TryGetValue((prj, id, tag), out bool has)) return has;
            foreach (int build in BwdStream.Includes(prj, id))
                foreach (BwdRecord record in Bwd(prj, build))
                    has |= record.Tag == tag;
            Tags[(prj, id, tag)] = has;
            return has;
        }
    }
}
