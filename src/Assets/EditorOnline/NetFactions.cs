using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Faction emblems, which do not ship with the game: they are downloaded once,
/// on first need, and kept in a local cache. Until its file is here a faction has no
/// emblem.</summary>
public static class NetFactions
{
  /// <summary>
  /// The emblem setting below overrides this address when it is set.
  /// </summary>
  private const string DownloadUrl = "https://emblems.example/mekengine/factions";
  /// <summary>The emblem server's address is a setting, as the lobby server's is: the address above unless changed.</summary>
  private const string EmblemsKey = "NetMek.Emblems";

  /// <summary>The indices of the factions that have an emblem.</summary>
  public static readonly int[] Selectable = FindSelectable();

  private static string CacheFolder { get { return Path.Combine(Application.persistentDataPath, "Factions"); } }

  /// <summary>
  /// A faction stays in this set after its request ends, whether or not it succeeded. Each faction
  /// is requested at most once until ClearCache or ResetStatics empties the set.
  /// </summary>
  private static readonly HashSet<int> downloading = new HashSet<int>();
  private static readonly Dictionary<int, Picture> pictures = new Dictionary<int, Picture>();
  /// <summary>Fires once per downloaded emblem, as the main thread handles it.</summary>
  public static event Action<int> Downloaded;

  /// <summary>
  /// Runs before the first scene loads, so statics from an earlier play session in the editor do
  /// not carry over when domain reload is off.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics()
  {
    pictures.Clear();
    downloading.Clear();
    Downloaded = null;
  }

  public static bool Available { get { return Selectable.Length > 0; } }
  /// <summary>
  /// Index gives -1 for an unknown name, and Selectable never holds -1. With no faction selectable
  /// the result is 255, which FindSelectable never takes as an index.
  /// </summary>
  public static int Default { get { return Index("Clan Wolf") is int wolf && Array.IndexOf(Selectable, wolf) >= 0 ? wolf : (Selectable.Length > 0 ? Selectable[0] : 255); } }

  public static bool IsSelectable(int faction) { return Array.IndexOf(Selectable, faction) >= 0; }

  private static int Index(string name) { return Array.FindIndex(Factions.All, f => f.Name == name); }
  private static int[] FindSelectable()
  {
    List<int> indices = new List<int>();
    // Indices stop at 254, which keeps 255 free as Default's value for none.
    for (int i = 0; i < Factions.All.Length && i < 255; i++)
      if (Factions.All[i].Emblem != null) indices.Add(i);
    return indices.ToArray();
  }

  /// <summary>Deletes the downloaded emblems, in memory and on disk.</summary>
  public static void ClearCache()
  {
    pictures.Clear();
    downloading.Clear();
    try
    {
      if (Directory.Exists(CacheFolder)) Directory.Delete(CacheFolder, true);
      Debug.Log("NetFactions: emblem cache cleared");
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
    { Debug.LogWarning("NetFactions: could not clear " + CacheFolder + ": " + e.Message); }
  }

  /// <summary>Forgets the emblems held in memory for a new session.</summary>
  public static void Use(NetCatalog catalog) { pictures.Clear(); }

  /// <summary>The decal a faction has, downloading it on first need. Null while it
  /// is not here yet.</summary>
  public static Picture Decal(int faction) { return Logo(faction); }

  /// <summary>A faction's logo, from memory or the disk cache, downloading it when
  /// neither has it. Null while it is not here yet.</summary>
  public static Picture Logo(int faction)
  {
    if (!IsSelectable(faction)) return null;
    // A disk miss stores null here. Until the download lands, every call answers from memory
    // without reading the disk again.
    if (pictures.TryGetValue(faction, out Picture cached)) return cached;
    Picture found = Cached(faction);
    // The request completes later and then replaces the null stored below.
    if (found == null) Download(faction);
    return pictures[faction] = found;
  }

  private static Picture Cached(int faction)
  {
    string path = Path.Combine(CacheFolder, Factions.All[faction].Emblem + ".png");
    if (!File.Exists(path)) return null;
    try { return FromPng(File.ReadAllBytes(path)); }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
    { Debug.LogWarning("NetFactions: could not read " + path + ": " + e.Message); return null; }
  }

  private static void Download(int faction)
  {
    if (!downloading.Add(faction)) return;
    string emblem = Factions.All[faction].Emblem;
    string url = PlayerPrefs.GetString(EmblemsKey, DownloadUrl);
    UnityWebRequest request = UnityWebRequest.Get(url + "/" + emblem + ".png");
    request.SendWebRequest().completed += _ =>
    {
      // The bytes are taken before Dispose releases the request and its handler.
      byte[] data = request.result == UnityWebRequest.Result.Success ? request.downloadHandler.data : null;
      request.Dispose();
      // Decoding comes before the write, so only a file that passes FromPng is cached. Cached runs
      // the same check again on each read.
      Picture picture = data != null ? FromPng(data) : null;
      if (picture == null)
      {
        Debug.LogWarning("NetFactions: no " + emblem + ".png for " + Factions.All[faction].Name + " on " + url);
        return;
      }
      try
      {
        Directory.CreateDirectory(CacheFolder);
        File.WriteAllBytes(Path.Combine(CacheFolder, emblem + ".png"), data);
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      { Debug.LogWarning("NetFactions: could not cache " + emblem + ": " + e.Message); }
      // Kept in memory even when the cache write failed, so the emblem still shows this session.
      pictures[faction] = picture;
      Downloaded?.Invoke(faction);
    };
  }

  /// <summary>The PNG, at most 255 pixels a side, quantised to 255 colours.</summary>
  private static Picture FromPng(byte[] data)
  {
    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    try
    {
      // Larger images are refused rather than scaled, and they read as a failed decode.
      if (!texture.LoadImage(data) || texture.width > 255 || texture.height > 255) return null;
      Color32[] texels = texture.GetPixels32();
      return Quantize(texels, texture.width, texture.height);
    }
    finally { UnityEngine.Object.Destroy(texture); }
  }

  private static Picture Quantize(Color32[] texels, int width, int height)
  {
    // Coarser shifts until the colours fit: median cut would fit a palette better,
    // but this leaves a flat decal the same.
    for (int shift = 0; shift < 8; shift++)
    {
      Dictionary<int, byte> colours = new Dictionary<int, byte>();
      byte[] palette = new byte[256 * 3];
      byte[] pixels = new byte[width * height];
      bool fits = true;
      for (int y = 0; y < height && fits; y++)
        for (int x = 0; x < width; x++)
        {
          // Unity's texel rows run bottom up and Picture rows run top down; ToTexture flips them
          // back.
          Color32 c = texels[(height - 1 - y) * width + x];
          // Alpha below 128 becomes index 255, which is why at most 255 colours are kept.
          if (c.a < 128) { pixels[y * width + x] = 255; continue; }
          // Each shift halves the levels per channel: at shift 2, a red of 201 keys as 50.
          int key = (c.r >> shift) << 16 | (c.g >> shift) << 8 | c.b >> shift;
          if (!colours.TryGetValue(key, out byte index))
          {
            if (colours.Count == 255) { fits = false; break; }
            index = (byte)colours.Count;
            colours[key] = index;
            // A palette entry is the middle of its bucket: at shift 3, a red of 203 gives 200 + 4
            // = 204.
            int half = shift > 0 ? 1 << (shift - 1) : 0;
            palette[index * 3] = (byte)Math.Min(255, (c.r >> shift << shift) + half);
            palette[index * 3 + 1] = (byte)Math.Min(255, (c.g >> shift << shift) + half);
            palette[index * 3 + 2] = (byte)Math.Min(255, (c.b >> shift << shift) + half);
          }
          pixels[y * width + x] = index;
        }
      if (fits) return new Picture { Width = width, Height = height, Clear = 255, Palette = palette, Pixels = pixels };
    }
    // Shift 7 leaves at most 8 colours, which always fit, so the loop has returned by then.
    return null;
  }

  /// <summary>
  /// Pixels hold one palette index per pixel, rows top down. Palette holds red, green and blue
  /// bytes per index. Index Clear is transparent.
  /// </summary>
  public sealed class Picture
  {
    public int Width, Height;
    public int Clear = 255;
    public byte[] Palette;
    public byte[] Pixels;

    public Texture2D ToTexture()
    {
      Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
      // Point filtering keeps the palette's hard edges when the texture is scaled.
      texture.filterMode = FilterMode.Point;
      texture.wrapMode = TextureWrapMode.Clamp;
      Color32[] texels = new Color32[Width * Height];
      for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
          byte p = Pixels[y * Width + x];
          texels[(Height - 1 - y) * Width + x] = p == Clear ? new Color32(0, 0, 0, 0)
            : new Color32(Palette[p * 3], Palette[p * 3 + 1], Palette[p * 3 + 2], 255);
        }
      texture.SetPixels32(texels);
      // Makes the texture no longer readable by dropping its CPU-side copy, so reading its pixels
      // afterwards fails.
      texture.Apply(false, true);
      return texture;
    }
  }
}
