// A mech salvaged from an opponent.
[System.Serializable]
public sealed class MercsSalvageRecord
{
    /// <summary>
    /// Rolls has 97 entries; UsabilityRoll is its last index.
    /// </summary>
    public const int RollCount = 97;
    public const int UsabilityRoll = 96;

    public string Mek = "";           // the chassis/variant name
    public string Title = "";
    /// <summary>
    /// Eight entries, one per location.
    /// </summary>
    public int[] Front = new int[8];  // armor per location
    public int[] Rear = new int[8];
    public int[] Internal = new int[8];
    public int[] Rolls = new int[RollCount];
}

// The workspace for a salvaged mech: the copy under repair and the
// pristine reference for the repairing.
public sealed class MercsSalvageEntry
{
    public MercsMech Mech;
    public MercsMech Pristine;
    /// <summary>
    /// Eight locations by twelve critical slots.
    /// </summary>
    public readonly int[,] Status = new int[8, 12];
    public bool Usable;
    public bool Viewed;
}
