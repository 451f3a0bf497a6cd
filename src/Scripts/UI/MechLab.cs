using System;

/// <summary>
/// The mech lab's model of 'mech variants. What the star files need of it: whether a variant is one of the
/// game's standard builds, named by chassis prefix, two digits and "std" (tbr00std).
/// </summary>
public static class MechLab
{
    public static bool IsStandard(string variant)
    {
        return variant != null && variant.Length >= 8
            && string.Equals(variant.Substring(5, 3), "std", StringComparison.OrdinalIgnoreCase);
    }
}
