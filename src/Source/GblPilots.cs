using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Ghost Bear's Legacy's roster: its pilots in roster order, read from the game's pilot roster file
/// (GameFiles.PilotRoster, in Ghost Bear's Legacy's own persistent folder) the first time they are asked for,
/// and written back whole by Save. The file is the pilots' records one after another, RecordSize bytes each,
/// little-endian:
/// 0 name (16 bytes, NUL-padded), 16 mission, 20 failed missions, 24 starmates, 28 whether a star follows,
/// 32 the star: formation, selected, size, count, tonnage, then three mechs of 36 bytes (chassis,
/// variant[16], pilot[16]).
/// </summary>
public static class GblPilots
{
    public const int RecordSize = 160;
    private const int NameLength = 16;
    private const int StarAt = 32;
    private const int MechsAt = StarAt + 20;
    private const int MechSize = 36;

    /// <summary>The pilot chosen on the roster; null until one is.</summary>
    public static GblPilot Current;

    private static List<GblPilot> all;

    public static List<GblPilot> All
    {
        get
        {
            if (all == null) all = Load();
            return all;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        all = null;
        Current = null;
    }

    private static List<GblPilot> Load()
    {
        List<GblPilot> pilots = new List<GblPilot>();
        byte[] data;
        try
        {
            string path = GameFiles.PilotRoster;
            if (!File.Exists(path)) return pilots;
            data = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("GblPilots: the roster could not be read: " + e.Message);
            return pilots;
        }
        for (int at = 0; at + RecordSize <= data.Length; at += RecordSize)
            pilots.Add(Read(data, at));
        return pilots;
    }

    public static void Save()
    {
        byte[] data = new byte[All.Count * RecordSize];
        for (int i = 0; i < All.Count; i++)
            Write(All[i], data, i * RecordSize);
        // a failed write is logged and the game goes on
        try
        {
            File.WriteAllBytes(GameFiles.PilotRoster, data);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("GblPilots: the roster could not be written: " + e.Message);
        }
    }

    private static GblPilot Read(byte[] data, int at)
    {
        GblPilot pilot = new GblPilot
        {
            Name = Text(data, at, NameLength),
            Mission = BitConverter.ToInt32(data, at + 16),
            FailedMissions = BitConverter.ToInt32(data, at + 20),
            Starmates = BitConverter.ToInt32(data, at + 24),
        };
        if (BitConverter.ToInt32(data, at + 28) == 0) return pilot;
        int star = at + StarAt;
        pilot.Star = new CustomStar
        {
            Formation = BitConverter.ToInt32(data, star),
            Selected = BitConverter.ToInt32(data, star + 4),
            Size = BitConverter.ToInt32(data, star + 8),
            Count = BitConverter.ToInt32(data, star + 12),
            Tonnage = BitConverter.ToInt32(data, star + 16),
            Mechs = new StarMech[3],
        };
        for (int i = 0; i < 3; i++)
        {
            int mech = at + MechsAt + i * MechSize;
            pilot.Star.Mechs[i] = new StarMech(BitConverter.ToInt32(data, mech),
                Text(data, mech + 4, 16), Text(data, mech + 20, 16));
        }
        return pilot;
    }

    private static void Write(GblPilot pilot, byte[] data, int at)
    {
        Put(data, at, NameLength, pilot.Name);
        Put(data, at + 16, pilot.Mission);
        Put(data, at + 20, pilot.FailedMissions);
        Put(data, at + 24, pilot.Starmates);
        CustomStar star = pilot.Star;
        if (star == null) return;
        Put(data, at + 28, 1);
        int[] values = { star.Formation, star.Selected, star.Size, star.Count, star.Tonnage };
        for (int i = 0; i < values.Length; i++) Put(data, at + StarAt + i * 4, values[i]);
        for (int i = 0; i < 3 && i < star.Mechs.Length; i++)
        {
            int mech = at + MechsAt + i * MechSize;
            Put(data, mech, star.Mechs[i].Chassis);
            Put(data, mech + 4, 16, star.Mechs[i].Variant);
            Put(data, mech + 20, 16, star.Mechs[i].Pilot);
        }
    }

    private static string Text(byte[] data, int at, int length)
    {
        int n = 0;
        while (n < length && data[at + n] != 0) n++;
        return Encoding.ASCII.GetString(data, at, n);
    }

    private static void Put(byte[] data, int at, int value)
    {
        BitConverter.GetBytes(value).CopyTo(data, at);
    }

    /// <summary>The text NUL-padded in its field, one byte kept for the NUL.</summary>
    private static void Put(byte[] data, int at, int length, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text ?? "");
        Array.Copy(bytes, 0, data, at, Math.Min(bytes.Length, length - 1));
    }
}
