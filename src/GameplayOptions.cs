/// <summary>
/// The game's switches the shell and the simulation read.
/// </summary>
public static class GameplayOptions
{
    /// <summary>The Moon Bunny edition's rules: the mech lab offers the SLDF field damper.</summary>
    public static bool MoonBunnyEdition;
}
