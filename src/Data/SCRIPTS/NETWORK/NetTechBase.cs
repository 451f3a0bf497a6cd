/*
 * Decides whether a chassis counts as Inner Sphere (true) or Clan (false). It tries, in order, a
 * normalized-name match in MercsData.Chassis skipping omni entries, then the Canon table, then a
 * match of the chassis code against the given prefix. If none match, the result is Clan, with one
 * warning per normalized name. IsInnerSphereTech is a separate test on a mech's weapon types read
 * through NetCatalog.
 */
using System;
using System.Collections.Generic;

/// <summary>Tells Inner Sphere from Clan mechs: by the chassis table first, then a fixed list of chassis names, then the
/// chassis code.</summary>
public static class NetTechBase
{
  private const int InnerSphereType = 1;
  private const int OmniType = 2;

  /// <summary>
  /// Keys are already in Norm form so a normalized lookup finds them; true means Inner Sphere.
  /// </summary>
  private static readonly Dictionary<string, bool> Canon = new Dictionary<string, bool>
  {
    ["BATTLEMASTERIIC"] = false,
    ["DIREWOLF"] = false,
    ["ELEMENTAL"] = false,
    ["EXECUTIONER"] = false,
    ["FIREMOTH"] = false,
    ["GARGOYLE"] = false,
    ["GRIZZLY"] = false,
    ["HELLBRINGER"] = false,
    ["HORNEDOWL"] = false,
    ["INCUBUS"] = false,
    ["JENNERIIC"] = false,
    ["KITFOX"] = false,
    ["KODIAK"] = false,
    ["LINEBACKER"] = false,
    ["MADDOG"] = false,
    ["MARAUDERIIC"] = false,
    ["NAGA"] = false,
    ["NOVA"] = false,
    ["PHANTOM"] = false,
    ["RIFLEMANIIC"] = false,
    ["STONERHINO"] = false,
    ["STORMCROW"] = false,
    ["SUMMONER"] = false,
    ["TIMBERWOLF"] = false,
    ["WARHAMMERIIC"] = false,
    ["WARHAWK"] = false,
    ["ANIHILATOR"] = true,
    ["ATLAS"] = true,
    ["HATAMOTOCHI"] = true,
    ["RAVEN"] = true,
    ["TARANTULA"] = true,
    ["VICTOR"] = true,
    ["WARHAMMER"] = true,
  };

  /// <summary>
  /// Holds normalized names already warned about so each unknown chassis is logged once; it is
  /// never cleared.
  /// </summary>
  private static readonly HashSet<string> warned = new HashSet<string>();

  /// <summary>Uppercase letters and digits only.</summary>
  private static string Norm(string name)
  {
    // For example, "Mad Dog" becomes "MADDOG", and null becomes "".
    var sb = new System.Text.StringBuilder();
    string n = name ?? "";
    for (int i = 0; i < n.Length; i++)
    {
      char c = n[i];
      if (char.IsLetterOrDigit(c))
        sb.Append(char.ToUpperInvariant(c));
    }
    return sb.ToString();
  }

  public static bool IsInnerSphere(string name, string prefix = null)
  {
    string norm = Norm(name);
    foreach (MercsChassis c in MercsData.Chassis)
    {
      if (c.Type != OmniType && Norm(c.Name) == norm)
        return c.Type == InnerSphereType;
    }
    if (Canon.TryGetValue(norm, out bool known))
      return known;
    if (!string.IsNullOrEmpty(prefix))
    {
      foreach (MercsChassis c in MercsData.Chassis)
      {
        if (c.Type != OmniType && string.Equals(c.Code, prefix, StringComparison.OrdinalIgnoreCase))
          return c.Type == InnerSphereType;
      }
    }
    if (warned.Add(norm))
      UnityEngine.Debug.LogWarning($"NetTechBase: unknown chassis {name} ({prefix ?? "no prefix"}), counted as Clan");
    return false;
  }

  /// <summary>True only if every weapon type of the mech is 35 or above; false if the types cannot be read.</summary>
  public static bool IsInnerSphereTech(byte[] config)
  {
    // An empty list returns true, since there is no type below 35; for types {40, 12} the 12 makes
    // it false.
    List<int> types = NetCatalog.WeaponTypes(config);
    if (types == null)
      return false;

    foreach (int type in types)
    {
      if (type < 35)
        return false;
    }
    return true;
  }
}
