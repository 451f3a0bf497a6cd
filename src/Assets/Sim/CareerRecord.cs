using System;
using System.IO;

/// <summary>
/// The mission's tally in its 214-byte legacy record form: counters gathered from the live
/// simulation, written little-endian after a 7-byte preamble.
/// </summary>
public sealed class CareerRecord
{
    /// <summary>The record's size in bytes.</summary>
    public const int c_size = 214;

    /// <summary>Counts per side: players friendly / hostile / neutral, then things in the same order.</summary>
    public readonly int[] SideCounts = new int[6];

    /// <summary><c>[pilot colour, stricken colour]</c> shot-down tallies.</summary>
    public readonly int[,] Kills = new int[8, 8];
    public int DirectMechKills, DirectNeutralMechKills, DirectFriendlyMechKills;
    public int DirectThingKills, DirectNeutralThingKills, DirectFriendlyThingKills;
    public int ShotsFired, Hits, NeutralHits, FriendlyHits, HitsTaken;
    public int Outcome;
    public int MechKills, NeutralMechKills, FriendlyMechKills;
    public int TeamThingKills, TeamNeutralThingKills, TeamFriendlyThingKills;
    public int TeamShotsFired, TeamFriendlyHits, TeamNeutralHits, TeamHits, TeamHitsTaken;
    public int WingmenLost, WingmenEjected;
    public int DirectVehicleKills, DirectNeutralVehicleKills, DirectFriendlyVehicleKills;
    public int VehicleKills, NeutralVehicleKills, FriendlyVehicleKills;
    public int PlayerCount;
    /// <summary>Winning colour (§mp09).</summary>
    public int Winner;

    /// <summary>The record's 214-byte on-disk form, little-endian.</summary>
    public byte[] ToBytes()
    {
        // Offsets 0 to 6 are never written here, so the preamble is always zero bytes in this
        // form.
        var b = new byte[c_size];
        U16(b, 7, DirectMechKills); U16(b, 9, DirectNeutralMechKills); U16(b, 11, DirectFriendlyMechKills);
        U16(b, 13, DirectThingKills); U16(b, 15, DirectNeutralThingKills); U16(b, 17, DirectFriendlyThingKills);
        U16(b, 19, ShotsFired); U16(b, 21, Hits); U16(b, 23, NeutralHits); U16(b, 25, FriendlyHits);
        U16(b, 27, HitsTaken); b[29] = (byte)Outcome;
        U16(b, 30, MechKills); U16(b, 32, NeutralMechKills); U16(b, 34, FriendlyMechKills);
        U16(b, 36, TeamThingKills); U16(b, 38, TeamNeutralThingKills); U16(b, 40, TeamFriendlyThingKills);
        U16(b, 42, TeamShotsFired); U16(b, 44, TeamFriendlyHits); U16(b, 46, TeamNeutralHits);
        U16(b, 48, TeamHits); U16(b, 50, TeamHitsTaken); U16(b, 52, WingmenLost); U16(b, 54, WingmenEjected);
        // The six side counts take 12 bytes at offsets 56 to 67, in SideCounts order.
        for (int s = 0; s < 6; s++) U16(b, 56 + s * 2, SideCounts[s]);
        U16(b, 68, DirectVehicleKills); U16(b, 70, DirectNeutralVehicleKills);
        U16(b, 72, DirectFriendlyVehicleKills);
        U16(b, 74, VehicleKills); U16(b, 76, NeutralVehicleKills); U16(b, 78, FriendlyVehicleKills);
        U16(b, 80, PlayerCount);
        // The kill table is stored row by row, by pilot colour, at 82 + (p * 8 + s) * 2. For
        // example, p = 1 and s = 2 lands at 102. The last cell, p = 7 and s = 7, lands at 208, so
        // the table ends at 209, just before Winner.
        for (int p = 0; p < 8; p++)
            for (int s = 0; s < 8; s++) U16(b, 82 + (p * 8 + s) * 2, Kills[p, s]);
        // Winner takes the last four bytes, 210 to 213, which fills the record to 214 bytes. A
        // Winner of -1 is stored as four 0xFF bytes.
        BitConverter.GetBytes(Winner).CopyTo(b, 210);
        return b;
    }

    private static void U16(byte[] p_data, int p_at, int p_value)
    {
        // Only the low 16 bits survive. For example, 70000 is stored as 4464, and -1 is stored as
        // 0xFF 0xFF.
        p_data[p_at] = (byte)p_value;
        p_data[p_at + 1] = (byte)(p_value >> 8);
    }

    /// <summary>Stores the record in the sim handoff and writes it to the result file in
    /// <see cref="SimCommandLine.ResultFile"/>'s directory. Returns 0 on success, -1 on a disk error.</summary>
    public int Save()
    {
        // The handoff receives the bytes before the disk write, so it holds the record even when
        // Save returns -1.
        SimHandoff.CareerRecord = ToBytes();
        try
        {
            // OpenOrCreate does not truncate the file. Only the first 214 bytes are overwritten,
            // and anything after them in a longer existing file stays as it was.
            using (var stream = new FileStream(SimCommandLine.ResultFile("MW2CAR.CFG"), FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Write(SimHandoff.CareerRecord, 0, c_size);
            }
            return 0;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Only I/O and access errors map to -1; any other exception propagates to the caller.
            return -1;
        }
    }
}
