/// <summary>
/// The releases of MechWarrior 2, each with its own art format (see GameEditions). Stored as a byte in map packs
/// and the net lobby, so the order stays.
/// </summary>
public enum GameEdition
{
    Original,
    Pentium,
    ThreeDfx,
    S3Virge,
    AtiRage,
    MatroxMystique,
    PowerVR,
    Gold,
    BattlePack,
    Titanium8,
    Titanium16,
    Mercs3DEnhanced,
    Carbon,
}
