using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MWImporter {
  /// <summary>
  /// An open game archive: its .prj, and the loose files beside it. A file is asked for as
  /// "TAG/NAME" ("CEL/COCKPIT.XEL", "BWD/ARC1SCN1.BWD") or by its tag and resource id, and comes
  /// back decoded by the MWFileBase subclass asked for. A name the .prj does not hold is read as a
  /// loose file; one that is in neither throws MWArchiveLoadException. A resource id the .prj does not
  /// hold gives null (EffectSound.Clip and MissionSpeech test for it). Decoded files are kept until
  /// ClearResourceCache.
  /// </summary>
  public class MWArchive {
    /// <summary>Which renderer the archive's art was made for: the software renderer's 8-bit XELs,
    /// or a 3D card's 16-bit cels.</summary>
    public enum ArchiveVersion {
      MW_DOS,
      MW_3DFX,
    }

    /// <summary>The name tables of the resource kinds, by table id.</summary>
    public enum ResourceType {
      Polygon = PrjTable.Poly,
      Sprite = PrjTable.Cel,
      Sound = PrjTable.Snds,
      Luma = PrjTable.Luma,
      BWDFile = PrjTable.Bwd,
    }

    /// <summary>The running installation's archive; its Prj is null until it is opened.</summary>
    public static MWArchive Instance { get; private set; } = new MWArchive();

    /// <summary>The archive whose Load is decoding a file, for decoders that need its version or .prj.</summary>
    public static MWArchive Loading { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() {
      Instance = new MWArchive();
      Loading = null;
    }

    public PrjFile Prj { get; private set; }

    public ArchiveVersion Version { get; private set; }

    Func<string, byte[]> readLoose;
    readonly Dictionary<string, MWFileBase> cache = new Dictionary<string, MWFileBase>();
    readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();

    public void Open(string path) {
      Open(PrjFile.Open(path), null, null);
    }

    /// <summary>
    /// Reads from <paramref name="prj"/>. Without a version, the archive's first cel tells: 16 bits a
    /// texel is a card archive. Without a reader, loose files come from the folders beside the .prj.
    /// </summary>
    public void Open(PrjFile prj, ArchiveVersion? version, Func<string, byte[]> readFile) {
      Prj = prj;
      Version = version ?? CelVersion(prj);
      readLoose = readFile ?? ReadBeside;
      cache.Clear();
      ids.Clear();
    }

    public void ClearResourceCache() {
      cache.Clear();
    }

    /// <summary>The names of a tag's resources, resource id - 1 for index; empty for a tag the
    /// archive lacks.</summary>
    public string[] ListDirectory(string tag) {
      PrjFile.PrjType type = Prj.FindType(tag);
      if(type == null || type.Index == null || type.Index.Length == 0) {
        return new string[0];
      }
      string[] names = new string[type.Index.Length - 1];
      for(int id = 1; id < type.Index.Length; id++) {
        names[id - 1] = Prj.GetResourceName(tag, id);
      }
      return names;
    }

    /// <summary>Every resource of the archive, as "TAG/NAME".</summary>
    public List<string> GetFileList() {
      List<string> files = new List<string>();
      foreach(PrjFile.PrjType type in Prj.Types) {
        foreach(int id in Prj.GetResourceIds(type.Tag)) {
          files.Add(type.Tag + "/" + Prj.GetResourceName(type.Tag, id));
        }
      }
      return files;
    }

    public T Load<T>(string path) where T : MWFileBase, new() {
      int slash = path.IndexOf('/');
      string tag = path.Substring(0, slash);
      string name = path.Substring(slash + 1);

      int id = Find(tag, name);
      if(id > 0) {
        return Load<T>(tag, id);
      }
      string key = typeof(T).Name + ":" + path.ToUpperInvariant();
      MWFileBase cached;
      if(cache.TryGetValue(key, out cached)) {
        return (T)cached;
      }
      byte[] data = readLoose(name);
      if(data == null) {
        throw new MWArchiveLoadException(string.Format("{0} is neither in {1} nor beside it.", path, Prj.Path));
      }
      return Decode<T>(key, name, data);
    }

    public T Load<T>(string tag, int id) where T : MWFileBase, new() {
      string key = typeof(T).Name + ":" + tag + "#" + id;
      MWFileBase cached;
      if(cache.TryGetValue(key, out cached)) {
        return (T)cached;
      }
      byte[] data = Prj.ReadPrjResource(tag, id);
      if(data == null) {
        return null;
      }
      return Decode<T>(key, Prj.GetResourceName(tag, id), data);
    }

    T Decode<T>(string key, string name, byte[] data) where T : MWFileBase, new() {
      T file = new T();
      file.SetName(name);
      MWArchive outer = Loading;
      Loading = this;
      try {
        using(BinaryReader br = new BinaryReader(new MemoryStream(data, false))) {
          file.Load(br);
        }
      }
      finally {
        Loading = outer;
      }
      cache[key] = file;
      return file;
    }

    /// <summary>The resource id a name has under a tag (matched ignoring case), or -1.</summary>
    internal int Find(string tag, string name) {
      Dictionary<string, int> names;
      if(!ids.TryGetValue(tag, out names)) {
        names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach(int id in Prj.GetResourceIds(tag)) {
          string resource = Prj.GetResourceName(tag, id);
          if(resource != null && !names.ContainsKey(resource)) {
            names[resource] = id;
          }
        }
        ids[tag] = names;
      }
      int found;
      return names.TryGetValue(name, out found) ? found : -1;
    }

    /// <summary>A loose file from the folders the archive's loose files are kept in, or null.</summary>
    byte[] ReadBeside(string name) {
      foreach(string folder in GameFiles.LooseFolders(Prj.Path)) {
        string file = Path.Combine(folder, name);
        if(GameFs.FileExists(file)) {
          return GameFs.ReadAllBytes(file);
        }
      }
      return null;
    }

    /// <summary>A cel is a 16-bit height and width, then its texels: one byte each in the
    /// software renderer's archives, two in a card's.</summary>
    static ArchiveVersion CelVersion(PrjFile prj) {
      foreach(int id in prj.GetResourceIds("CEL")) {
        byte[] cel = prj.ReadPrjResource("CEL", id);
        if(cel == null || cel.Length < 4) {
          continue;
        }
        int texels = BitConverter.ToUInt16(cel, 0) * BitConverter.ToUInt16(cel, 2);
        return texels > 0 && cel.Length >= 4 + texels * 2 ? ArchiveVersion.MW_3DFX : ArchiveVersion.MW_DOS;
      }
      return ArchiveVersion.MW_DOS;
    }
  }
}
