/*
 * Copies the career record and mission results from SimHandoff into fixed-size buffers and decodes
 * fields by byte offset. Take must run first, or the getters read whatever the buffers already
 * hold.
 */
using System;

/// <summary>Typed view over the career record (80 bytes) and the mission results
/// (header 20 bytes + MaxObjectives x ObjectiveSize) handed back after a mission.</summary>
public sealed class MercsMissionRecord
{
    public const int CareerSize = 80;
    /// <summary>
    /// This works out to 48 × 52 + 20 = 2516 bytes, so objective 47, starting at 2464, ends exactly
    /// at the buffer's end.
    /// </summary>
    public const int ResultsSize = MaxObjectives * ObjectiveSize + 20;
    public const int ObjectivesAt = 20;
    public const int ObjectiveSize = 52;
    public const int MaxObjectives = 48;
    public readonly byte[] Career = new byte[CareerSize];
    public readonly byte[] Results = new byte[ResultsSize];

    public int PlayerStatus { get { return Career[29]; } }
    /// <summary>
    /// Adds two little-endian 16-bit counts, stored at bytes 30–31 and 74–75.
    /// </summary>
    public int Kills { get { return (Career[30] | (Career[31] << 8)) + (Career[74] | (Career[75] << 8)); } }
    public int ObjectiveCount
    {
        // The count is clamped to 0..48, so a stored 60 gives 48 and −3 gives 0.
        get { return Math.Max(0, Math.Min(BitConverter.ToInt32(Results, 4), MaxObjectives)); }
    }
    public int Outcome { get { return BitConverter.ToInt32(Results, 16); } }
    /// <summary>(Status, CurCount, Limit, Name) of one objective.</summary>
    public (int Status, int CurCount, int Limit, string Name) Objective(int i)
    {
        // i is not checked; for example, i = 1 starts at byte 72.
        int o = ObjectivesAt + i * ObjectiveSize;
        return (BitConverter.ToInt32(Results, o), BitConverter.ToInt32(Results, o + 4),
            BitConverter.ToInt32(Results, o + 12), MercsGame.Str(Results, o + 20, 32));
    }

    public void Take()
    {
        // At most the buffer size is copied, and a shorter source leaves the tail bytes unchanged.
        if (SimHandoff.CareerRecord != null)
            Array.Copy(SimHandoff.CareerRecord, Career, Math.Min(SimHandoff.CareerRecord.Length, CareerSize));
        if (SimHandoff.MissionResults != null)
            Array.Copy(SimHandoff.MissionResults, Results, Math.Min(SimHandoff.MissionResults.Length, ResultsSize));
    }
}
