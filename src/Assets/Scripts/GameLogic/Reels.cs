using System;
using System.Collections.Generic;
using MWImporter;

/// <summary>
/// Every reel the loaded ANIM files hold, numbered in load order. A reel-motion task names its reel
/// relative to <see cref="AnimBase"/>, the first reel of the file loaded last.
/// <para>An ANIM resource: a 32-bit reel count, then per reel its kind and frame count (32 bits each)
/// and per frame the amount (32 bits), the event flags (32 bits) and four signed event bytes.</para>
/// </summary>
public static class Reels
{
    public static readonly List<Reel> All = new List<Reel>();
    public static int AnimBase;
    public static int MaxAnimNumber;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Reset()
    {
        All.Clear();
        AnimBase = 0;
        MaxAnimNumber = 0;
    }

    /// <summary>Loads an ANIM file's reels after those loaded before; the number loaded, 0 when the file is missing or short.</summary>
    public static int LoadAnimFile(PrjFile p_prj, BwdResourceRef p_file)
    {
        int id = p_file.Resolve(p_prj, PrjTable.Anim);
        byte[] data = id >= 0 ? PrjCache.Resource(p_prj, "ANIM", id) : null;
        if (data == null || data.Length < 4)
        {
            return 0;
        }
        int count = BitConverter.ToInt32(data, 0);
        var reels = new List<Reel>();
        int at = 4;
        for (int r = 0; r < count; r++)
        {
            if (at + 8 > data.Length)
            {
                return 0;
            }
            int kind = BitConverter.ToInt32(data, at);
            int frames = BitConverter.ToInt32(data, at + 4);
            at += 8;
            if (frames < 0 || at + frames * 12L > data.Length)
            {
                return 0;
            }
            var amounts = new int[frames];
            var flags = new uint[frames];
            var values = new sbyte[frames * 4];
            for (int f = 0; f < frames; f++, at += 12)
            {
                amounts[f] = BitConverter.ToInt32(data, at);
                flags[f] = BitConverter.ToUInt32(data, at + 4);
                for (int v = 0; v < 4; v++)
                {
                    values[f * 4 + v] = unchecked((sbyte)data[at + 8 + v]);
                }
            }
            reels.Add(new Reel(kind, amounts, flags, values));
        }
        AnimBase = All.Count;
        All.AddRange(reels);
        return reels.Count;
    }
}
