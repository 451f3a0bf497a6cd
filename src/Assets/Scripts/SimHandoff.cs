using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// What the shell hands the single-player simulation for a mission and takes back after it: the simulation's
/// command line, and the two stars as they were when the shell left, so the shell comes back to them.
/// <para>mw2prm.cfg, as MercsHandoff writes it for Mercenaries: 836 bytes; the message the shell comes back to
/// at 0, the player-star-selected flag at 12, the player's star at 16 and the enemy's at 292 (276 bytes each: five
/// ints, formation, selected, size, count, tonnage, then four 64-byte mechs: the chassis, -1 for none, the variant
/// at +4, the pilot at +20), and the command line at 576, NUL-ended.</para>
/// </summary>
public static class SimHandoff
{
    public const int Size = 836;
    private const int StarAt = 16;
    private const int StarSize = 20 + 64 * 4;
    private const int CmdLineAt = 576;
    private const string FileName = "mw2prm.cfg";

    /// <summary>The simulation's command line; the star files add their formation options to it.</summary>
    public static string CmdLine = "";

    public static CustomStar PlayerStar;
    public static CustomStar EnemyStar;

    /// <summary>Whether the player's star was the one selected, rather than the enemy's.</summary>
    public static bool PlayerStarSelected = true;

    /// <summary>The simulation's tally of the mission (MW2CAR.CFG's 214 bytes) and its results, for the debriefing.</summary>
    public static byte[] CareerRecord;
    public static byte[] MissionResults;

    /// <summary>Whether the results say the mission was won: its outcome at 16, 2 a success.</summary>
    public static bool MissionWon => MissionResults != null && MissionResults.Length >= 20 && BitConverter.ToInt32(MissionResults, 16) == 2;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        CmdLine = "";
        PlayerStar = null;
        EnemyStar = null;
        PlayerStarSelected = true;
        CareerRecord = null;
        MissionResults = null;
    }

    /// <summary>Writes mw2prm.cfg in the simulation's folder; a failed write is logged.</summary>
    public static void Write(ShellMessage message)
    {
        byte[] data = new byte[Size];
        BitConverter.GetBytes((int)message).CopyTo(data, 0);
        BitConverter.GetBytes(PlayerStarSelected ? 1 : 0).CopyTo(data, 12);
        MercsHandoff.WriteStar(data, StarAt, PlayerStar);
        MercsHandoff.WriteStar(data, StarAt + StarSize, EnemyStar);
        byte[] line = Encoding.ASCII.GetBytes(CmdLine ?? "");
        Array.Copy(line, 0, data, CmdLineAt, Math.Min(line.Length, 259));
        string file = GameFiles.SimFile(FileName);
        try { File.WriteAllBytes(file, data); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("SimHandoff: could not write " + file + ": " + ex.Message);
        }
    }

    /// <summary>Takes the command line and the stars from a hand-off file's bytes; false when it is too short.</summary>
    public static bool Parse(byte[] data)
    {
        if (data == null || data.Length < Size)
        {
            return false;
        }
        PlayerStarSelected = BitConverter.ToInt32(data, 12) != 0;
        PlayerStar = ReadStar(data, StarAt);
        EnemyStar = ReadStar(data, StarAt + StarSize);
        CmdLine = Text(data, CmdLineAt, Size - CmdLineAt);
        return true;
    }

    /// <summary>A star of the file: the shell's stars hold three mechs.</summary>
    private static CustomStar ReadStar(byte[] data, int at)
    {
        CustomStar star = new CustomStar
        {
            Formation = BitConverter.ToInt32(data, at),
            Selected = BitConverter.ToInt32(data, at + 4),
            Size = BitConverter.ToInt32(data, at + 8),
            Count = BitConverter.ToInt32(data, at + 12),
            Tonnage = BitConverter.ToInt32(data, at + 16),
            Mechs = new StarMech[3],
        };
        for (int i = 0; i < star.Mechs.Length; i++)
        {
            int m = at + 20 + i * 64;
            star.Mechs[i] = new StarMech(BitConverter.ToInt32(data, m), Text(data, m + 4, 15), Text(data, m + 20, 21));
        }
        return star;
    }

    private static string Text(byte[] data, int at, int max)
    {
        int end = at;
        while (end < at + max && data[end] != 0)
        {
            end++;
        }
        return Encoding.ASCII.GetString(data, at, end - at);
    }
}
