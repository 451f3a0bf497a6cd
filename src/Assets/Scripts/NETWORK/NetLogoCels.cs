using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Replaces the faction logo CELs with the match's pictures while a network match runs. Keyed by resource id.</summary>
public static class NetLogoCels
{
  /// <summary>The logo CELs that can be replaced, in the order Set takes its pictures.</summary>
  public static readonly int[] Ids = { 813, 812, 811, 790, 808, 791, 1086, 793 };

  private static readonly Dictionary<int, NetFactions.Picture> byId = new();

  /// <summary>Filled by Resolve from the install's PRJ, keyed by file name.</summary>
  private static Dictionary<string, NetFactions.Picture> byName;
  /// <summary>
  /// Each CEL can be asked for with a different flip, readability and logical size, so each
  /// combination gets its own texture. Clear destroys them all.
  /// </summary>
  private static readonly Dictionary<(string, bool, bool, Vector2Int), TextureMods.Replacement> made = new();

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics() => Clear();

  /// <summary>
  /// True only when Set received at least one non-null picture.
  /// </summary>
  public static bool Active => byId.Count > 0;

  /// <param name="pictures">In the order of Ids. Null entries keep the original CEL.</param>
  public static void Set(NetFactions.Picture[] pictures)
  {
    // Clearing first destroys the textures made for the previous pictures and drops byName, so
    // Resolve maps the new ids.
    Clear();
    for (int n = 0; n < Ids.Length && n < pictures.Length; n++)
    {
      if (pictures[n] != null)
        byId[Ids[n]] = pictures[n];
    }
  }

  /// <summary>Forgets the pictures and destroys the textures made from them.</summary>
  public static void Clear()
  {
    byId.Clear();
    byName = null;
    foreach (TextureMods.Replacement r in made.Values)
    {
      if (r.Opaque != null) UnityEngine.Object.Destroy(r.Opaque);
      if (r.Clear != null) UnityEngine.Object.Destroy(r.Clear);
    }
    made.Clear();
  }

  public static bool Covers(int id) => byId.ContainsKey(id);

  /// <summary>A replacement for the logo CEL with this file name, null if it is not one of the replaced set. Rows are
  /// written bottom-up; the picture's clear index becomes transparent.</summary>
  public static TextureMods.Replacement Load(string fileName, Vector2Int logical, bool flip, bool readable)
  {
    if (!Active || string.IsNullOrEmpty(fileName))
      return null;

    Resolve();
    // Both slash kinds are stripped before the extension, so "ART\LOGO.CEL" and "art/logo.cel"
    // both give a name that matches byName, which ignores case.
    string name = System.IO.Path.GetFileNameWithoutExtension(fileName.Substring(fileName.LastIndexOfAny(new[] { '/', '\\' }) + 1));
    if (byName == null || !byName.TryGetValue(name, out NetFactions.Picture picture))
      return null;
    var key = (name, flip, readable, logical);
    // A cached entry whose texture has since been destroyed compares as null, so it is built again
    // rather than returned.
    if (made.TryGetValue(key, out TextureMods.Replacement cached) && cached.Opaque != null)
      return cached;

    int w = picture.Width, h = picture.Height;
    Color32[] colours = new Color32[w * h];
    for (int row = 0; row < h; row++)
    for (int c = 0; c < w; c++)
    {
      int index = picture.Pixels[row * w + c];
      // Source row 0 goes to the last texture row. With h = 4, row 0 lands at row 3 and row 3 at
      // row 0.
      colours[(h - 1 - row) * w + c] = index == picture.Clear
        ? new Color32(0, 0, 0, 0)
        : new Color32(picture.Palette[index * 3], picture.Palette[index * 3 + 1], picture.Palette[index * 3 + 2], 255);
    }

    // A zero or negative logical size falls back to the picture's own size.
    Vector2Int logicalSize = logical.x > 0 && logical.y > 0 ? logical : new Vector2Int(w, h);
    TextureMods.Replacement r = TextureMods.FromPixels(colours, w, h, "MekNet logo " + name, logicalSize, flip, readable);
    NetLogoCels.made[key] = r;
    return r;
  }

  /// <summary>Names come from the install's PRJ; without it nothing is replaced.</summary>
  private static void Resolve()
  {
    // A null byName after a call means no PRJ was available yet, so the lookup is tried again on
    // the next Load.
    if (byName != null)
      return;

    MWImporter.PrjFile prj = MWImporter.MWArchive.Instance?.Prj;
    if (prj == null)
      return;

    byName = new Dictionary<string, NetFactions.Picture>(StringComparer.OrdinalIgnoreCase);
    foreach (KeyValuePair<int, NetFactions.Picture> pair in byId)
    {
      string name = prj.GetResourceName("CEL", pair.Key);
      if (!string.IsNullOrEmpty(name))
        byName[System.IO.Path.GetFileNameWithoutExtension(name)] = pair.Value;
    }

    Debug.Log($"NetLogoCels: {byName.Count} logo CELs replaced ({string.Join(", ", byName.Keys)})");
  }
}
