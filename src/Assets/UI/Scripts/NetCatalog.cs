using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>What the online host may pick from: the local game's 'mechs and missions,
/// built from its own files. A pick is sent as the game's own id - a 'mech's archive
/// name or filename, a mission's id - and an id that cannot be mapped back is simply
/// not taken.</summary>
public sealed class NetCatalog
{
  public sealed class Variant
  {
    public MechWarriorGame Game;
    public string File;
    /// <summary>Shown on the host's TEST BED row.</summary>
    public string Label;
    /// <summary>A player's own 'mech file rather than a set's standard build.</summary>
    public bool User;
    /// <summary>The edition these files came from.</summary>
    public GameEdition Edition;
    /// <summary>Where a player's own file lives.</summary>
    public string Path;
  }

  public sealed class Chassis
  {
    public string Prefix;
    public string Name;
    public int Tons;
    public readonly List<Variant> Variants = new List<Variant>();
    /// <summary>
    /// The key folds case and spacing: " Timber  wolf" gives "TIMBER WOLF".
    /// </summary>
    public string Key { get { return ChassisKey(Name); } }
  }

  public sealed class Mission
  {
    public MechWarriorGame Game;
    public string Id;
    public string Name;
    /// <summary>Whether the map is for teams; null where the files say nothing.</summary>
    public bool? Team;
    /// <summary>The mission's scenario text; the host reads its objectives from it.</summary>
    public string Briefing;
    /// <summary>The edition the mission came from.</summary>
    public GameEdition Edition;
    /// <summary>The archive the mission came from, for naming where it was found.</summary>
    public string From;
    public string Key { get { return MissionKey(Game, Id); } }
  }

  public readonly List<Chassis> AllChassis = new List<Chassis>();
  public readonly List<Mission> Missions = new List<Mission>();
  /// <summary>A chassis name in one spelling: upper case, single spaces.</summary>
  public static string ChassisKey(string name) { return string.Join(" ", (name ?? "").Trim().ToUpperInvariant().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)); }
  /// <summary>
  /// The game takes no part in the key. The same id from two games is one mission, and the first
  /// one added keeps its game and edition.
  /// </summary>
  public static string MissionKey(MechWarriorGame game, string id) { return id.ToUpperInvariant(); }

  public static string GameTag(MechWarriorGame game)
  {
    switch (game)
    {
      case MechWarriorGame.GhostBearsLegacy: return "GBL";
      case MechWarriorGame.Mercenaries: return "Mercs";
      // Any game not listed here is tagged 31CC.
      default: return "31CC";
    }
  }

  public static string EditionTag(GameEdition edition)
  {
    switch (edition)
    {
      case GameEdition.ThreeDfx: return "3DFX";
      case GameEdition.S3Virge: return "S3V";
      case GameEdition.AtiRage: return "ATI";
      case GameEdition.MatroxMystique: return "MATR";
      case GameEdition.PowerVR: return "PVR";
      case GameEdition.BattlePack: return "BTLP";
      case GameEdition.Titanium8: return "Ti8";
      case GameEdition.Titanium16: return "Ti16";
      case GameEdition.Mercs3DEnhanced: return "ENH";
      // Any edition not listed here is tagged DOS.
      default: return "DOS";
    }
  }

  /// <summary>
  /// For example, a map named Arena from Mercenaries on Titanium8 reads "Arena (Mercs Ti8)".
  /// </summary>
  public static string MapLabel(string name, MechWarriorGame game, GameEdition edition) { return name + " (" + GameTag(game) + " " + EditionTag(edition) + ")"; }

  public HashSet<string> ChassisKeys()
  {
    HashSet<string> keys = new HashSet<string>();
    foreach (Chassis chassis in AllChassis) keys.Add(chassis.Key);
    return keys;
  }
  public HashSet<string> MissionKeys()
  {
    HashSet<string> keys = new HashSet<string>();
    foreach (Mission mission in Missions) keys.Add(mission.Key);
    return keys;
  }

  /// <summary>
  /// Holds at most one entry per game: the install whose 'mechs were listed. ReadConfig reads
  /// standard builds from it.
  /// </summary>
  public readonly List<(MechWarriorGame Game, GameEdition Edition, MWImporter.PrjFile Prj)> Prjs = new List<(MechWarriorGame, GameEdition, MWImporter.PrjFile)>();

  /// <summary>Filled to the end at once.</summary>
  public static NetCatalog Build(GameEdition chosen)
  {
    NetCatalog catalog = new NetCatalog();
    // Draining the steps runs the whole fill; the status lines are dropped.
    foreach (string _ in catalog.Fill(chosen)) { }
    return catalog;
  }
  /// <summary>Filled one step at a time, yielding a status line before each. Installs
  /// are read per game, the edition closest to the chosen one first.</summary>
  public IEnumerable<string> Fill(GameEdition chosen)
  {
    List<(MechWarriorGame Game, GameEdition Edition, string Folder)> installs = GameFiles.SavedInstalls();
    // Sorted by game, then by ascending Closeness to the chosen edition, with ties broken by
    // edition. The first install of each game that opens is the one its 'mechs come from.
    installs.Sort((a, b) => a.Game != b.Game ? a.Game.CompareTo(b.Game) :
      GameEditions.Closeness(chosen, a.Edition) != GameEditions.Closeness(chosen, b.Edition) ?
        GameEditions.Closeness(chosen, a.Edition).CompareTo(GameEditions.Closeness(chosen, b.Edition)) : a.Edition.CompareTo(b.Edition));
    // A player's file is listed once, however many installs hold it.
    HashSet<string> seenUsr = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    HashSet<MechWarriorGame> read = new HashSet<MechWarriorGame>();
    foreach ((MechWarriorGame game, GameEdition edition, string folder) in installs)
    {
      string prjPath = GameFiles.LocateIn(folder, edition, "MW2.PRJ");
      if (prjPath == null) continue;
      string where = MechWarriorGames.Name(game) + " (" + GameEditions.Name(edition) + ")";
      yield return "Scanning " + where + " MW2.PRJ...";
      MWImporter.PrjFile prj;
      // A file that fails to open is skipped before read is marked, so the game's next install can
      // still supply its 'mechs.
      try { prj = MWImporter.PrjFile.Open(prjPath); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is MWImporter.MWArchiveLoadException)
      { Debug.LogWarning("NetCatalog: could not open " + prjPath + ": " + e.Message); continue; }
      // Only the first install of a game that opens lists chassis, its MEK folder and a Prjs
      // entry. Later installs of that game add only missions.
      if (read.Add(game))
      {
        Prjs.Add((game, edition, prj)); yield return "Listing " + where + " 'Mechs..."; AddChassis(game, edition, folder, prj, seenUsr);
      }
      // Each install's own missions too.
      yield return "Listing " + where + " missions..."; AddMissions(game, edition, folder, prj);
      AddNetPrj(game, edition, folder);
    }
    yield return "Listing your 'Mechs...";
    // The running game's MEK folder comes last. seenUsr drops any file an install's MEK folder
    // already listed for that game.
    AddUserFolder(MechWarriorGames.Current, GameFiles.Edition, GameFiles.MekFolder, seenUsr);
    AllChassis.RemoveAll(c => c.Variants.Count == 0);
    // Pruning runs after every find, so a placeholder name that a later source replaced is judged
    // by its final name.
    PruneMissions();
    Debug.Log("NetCatalog: missions " + string.Join(", ", Missions.ConvertAll(m => string.Format("{0}={1} ({2} {3}{4})", m.Key, m.Name, m.Game, m.Edition, string.IsNullOrEmpty(m.Briefing) ? ", no briefing" : ""))));
  }

  // Drops missions whose name is only a lower-case four-letter code.
  private void PruneMissions()
  {
    // "abcd" is dropped; "ABCD", "abc1" and longer names are kept.
    Missions.RemoveAll(m => m.Name != null && m.Name.Length == 4 && Array.TrueForAll(m.Name.ToCharArray(), ch => ch >= 'a' && ch <= 'z'));
  }

  /// <summary>
  /// Fills missions only, from this one install, with no chassis and no Prjs entry.
  /// </summary>
  public static NetCatalog MissionsOf(MechWarriorGame game, GameEdition edition, string folder)
  {
    NetCatalog c = new NetCatalog();
    // The game's own missions, then those of its NET.PRJ.
    string prjPath = GameFiles.LocateIn(folder, edition, "MW2.PRJ");
    if (prjPath != null)
    {
      try { c.AddMissions(game, edition, folder, MWImporter.PrjFile.Open(prjPath)); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is MWImporter.MWArchiveLoadException)
      { Debug.LogWarning("NetCatalog: could not open " + prjPath + ": " + e.Message); }
    }
    c.AddNetPrj(game, edition, folder);
    c.PruneMissions();
    return c;
  }

  /// <summary>NET.PRJ - maps the player made for this setup, listed beside the game's own.</summary>
  private void AddNetPrj(MechWarriorGame game, GameEdition edition, string folder)
  {
    string path = NetMaps.NetPrjIn(folder, edition);
    if (path == null) return;
    MWImporter.PrjFile prj;
    try { prj = MWImporter.PrjFile.Open(path); }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is MWImporter.MWArchiveLoadException)
    { Debug.LogWarning("NetCatalog: could not open " + path + ": " + e.Message); return; }
    // NET.PRJ maps share keys with the game's own maps. A map whose id is taken only fills in what
    // the earlier find lacked.
    foreach (NetMaps.Map map in NetMaps.Load(prj))
      AddMission(game, edition, map.Code, map.Name, null, map.Briefing, "NET.PRJ");
  }

  private Chassis Find(StarState.Chassis c)
  {
    string key = ChassisKey(c.Name);
    // Matching is by name alone, so chassis of the same name from different games share one entry
    // and its variants.
    return AllChassis.Find(x => x.Key == key);
  }

  private void AddChassis(MechWarriorGame game, GameEdition edition, string folder, MWImporter.PrjFile prj, HashSet<string> seenUsr)
  {
    foreach (StarState.Chassis c in StarState.ChassisOf(game))
    {
      List<string> files = new List<string>();
      for (int i = 0; i < 100; i++)
      {
        // The name is the prefix, two digits and std, such as "abc07std"; every number from 00 to
        // 99 is probed.
        string file = string.Format("{0}{1:00}std", c.Prefix, i);
        // ReadConfig looks the name up under the same resource type.
        if (prj.FindResourceIdByName(6, file) >= 0) files.Add(file);
      }
      if (files.Count == 0) continue;
      Chassis chassis = Find(c);
      // The first game to list a chassis sets its prefix, name and tonnage.
      if (chassis == null) AllChassis.Add(chassis = new Chassis { Prefix = c.Prefix.ToLowerInvariant(), Name = c.Name.Trim(), Tons = c.Tonnage });
      foreach (string file in files)
        if (!chassis.Variants.Exists(v => v.Game == game && !v.User && string.Equals(v.File, file, StringComparison.OrdinalIgnoreCase)))
          chassis.Variants.Add(new Variant { Game = game, File = file, Label = Label(game, "STD", file), Edition = edition });
    }
    // Player files in the install's MEK folder too.
    string usr = GameFiles.LocateIn(folder, edition, "MEK");
    if (usr != null) AddUserFolder(game, edition, usr, seenUsr);
  }

  /// <summary>The bytes a variant serialises from - the game's own PRJ bin or the
  /// player's own file - or null where neither is to be had.</summary>
  public byte[] ReadConfig(Variant variant)
  {
    if (variant == null) return null;
    try
    {
      if (variant.User)
        return variant.Path != null && GameFs.FileExists(variant.Path) ? GameFs.ReadAllBytes(variant.Path) : null;
      // Prjs holds at most one entry per game, so the first match is the only one. A game with no
      // entry gives null.
      foreach ((MechWarriorGame game, GameEdition _, MWImporter.PrjFile prj) in Prjs)
      {
        if (game != variant.Game) continue;
        int id = prj.FindResourceIdByName(6, variant.File);
        return id >= 0 ? PrjCache.Resource(prj, "MEK", id) : null;
      }
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is MWImporter.MWArchiveLoadException)
    { Debug.LogWarning("NetCatalog: could not read " + variant.File + ": " + e.Message); }
    return null;
  }

  /// <summary>A folder of players' own 'mech files, named by chassis prefix, two digits and USR.MEK.</summary>
  private void AddUserFolder(MechWarriorGame game, GameEdition edition, string folder, HashSet<string> seenUsr)
  {
    if (string.IsNullOrEmpty(folder) || !GameFs.DirectoryExists(folder)) return;
    string[] files;
    try { files = GameFs.GetFiles(folder, "*.mek"); }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return; }
    foreach (string path in files)
    {
      string file = Path.GetFileName(path).ToUpperInvariant();
      // The name must be twelve characters: a three-character prefix, two digits and USR.MEK, as
      // in "ABC07USR.MEK".
      if (file.Length != 12 || !file.EndsWith("USR.MEK") || !char.IsDigit(file[3]) || !char.IsDigit(file[4])) continue;
      // One per game and file.
      if (!seenUsr.Add(GameTag(game) + ":" + file)) continue;
      string prefix = file.Substring(0, 3);
      foreach (StarState.Chassis c in StarState.ChassisOf(game))
      {
        if (!string.Equals(c.Prefix, prefix, StringComparison.OrdinalIgnoreCase)) continue;
        Chassis chassis = Find(c);
        // A player's file counts only for a chassis that a standard build already listed.
        if (chassis == null) continue;
        // File keeps the first eight characters, such as "ABC07USR", and the label gains the pilot
        // name.
        chassis.Variants.Add(new Variant { Game = game, File = file.Substring(0, 8), Label = Label(game, "USR", file) + UserName(path), User = true, Edition = edition, Path = path });
      }
    }
  }

  /// <summary>What a 'mech build carries, from its own data: mass, heat sinks, jump jets
  /// and each weapon with its location and ammunition.</summary>
  public static string BuildText(byte[] data)
  {
    if (!HasBuild(data)) return "No build";
    // Header fields: mass at 0, jump jets at 8, the heat-sink field at 12, weapon count at 16 and
    // ammunition count at 20.
    int burn = BitConverter.ToInt32(data, 0), jumps = BitConverter.ToInt32(data, 8), ndxt = BitConverter.ToInt32(data, 12);
    // At most 14 weapons are read, whatever the count says.
    int count = Math.Min(BitConverter.ToInt32(data, 16), 14);
    int ammoCount = BitConverter.ToInt32(data, 20);
    const int weaponsOff = 344;
    // Ammunition entries follow the weapon entries, 8 bytes each, with the weapon id at offset 4.
    int ammoOff = weaponsOff + count * 8;
    // Shown halved, with the raw value beside it: 21 reads as "10 (21)".
    int exchangers = ndxt / 2;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    sb.Append(string.Format("Mass<pos=40%>{0} T\nHeat sinks<pos=40%>{1} ({2})\nJump jets<pos=40%>{3}\n\n", burn, exchangers, ndxt, jumps));
    sb.Append("<b>Weapon<pos=55%>Location<pos=75%>Ammo</b>\n");
    for (int i = 0; i < count && weaponsOff + i * 8 + 8 <= data.Length; i++)
    {
      int uid = BitConverter.ToInt32(data, weaponsOff + i * 8);
      // Dividing a weapon id by 100 gives its type: 3502 is type 35.
      int type = uid / 100;
      int slot = -1;
      // Eight sections of 40 bytes start at offset 24, each holding twelve 16-bit ids from its own
      // offset 12. The first section holding the id names the location; with none, the location is
      // left blank.
      for (int s = 0; s < 8 && slot < 0; s++)
        for (int pair = 0; pair < 12; pair++)
          if (BitConverter.ToUInt16(data, 24 + s * 40 + 12 + pair * 2) == uid) { slot = s; break; }
      int ammo = 0;
      for (int j = 0; j < ammoCount && ammoOff + j * 8 + 8 <= data.Length; j++)
        if (BitConverter.ToInt32(data, ammoOff + j * 8 + 4) / 100 == type) ammo++;
      WeaponDef def = WeaponCatalog.Def(type);
      string tech = type < 35 ? "C" : "IS";
      sb.Append(def.Name + " (" + tech + ")<pos=55%>" + (slot < 0 ? "" : SectionNames[slot]));
      // Rounds are volley times volleys per bin times tons: 2, 10 and 3 give 60.
      if (ammo > 0) sb.Append(string.Format("<pos=75%>{0} T ({1})", ammo, def.Volley * def.VolleysPerBin * ammo));
      sb.Append('\n');
    }
    return sb.ToString();
  }

  /// <summary>
  /// 344 is where the weapon list starts, so the header and all eight sections are in range.
  /// </summary>
  private static bool HasBuild(byte[] data) { return data != null && data.Length >= 344; }
  private static readonly string[] SectionNames = { "HD", "RT", "CT", "LT", "RA", "LA", "RL", "LL" };

  /// <summary>The weapon types a build carries, in the file's own order.</summary>
  public static List<int> WeaponTypes(byte[] data)
  {
    // Gives null when there is no build, and an empty list when the build has no weapons.
    if (!HasBuild(data)) return null;
    int weaponCount = Math.Min(BitConverter.ToInt32(data, 16), 14);
    const int weaponsOff = 344;
    List<int> types = new List<int>();
    for (int i = 0; i < weaponCount && weaponsOff + i * 8 + 8 <= data.Length; i++)
      types.Add(BitConverter.ToInt32(data, weaponsOff + i * 8) / 100);
    return types;
  }

  /// <summary>The pilot name 50 bytes from the end of a player's file, when one is there.</summary>
  private static string UserName(string path)
  {
    try
    {
      byte[] data = GameFs.ReadAllBytes(path);
      // Files shorter than 50 bytes give no name. The name runs to the first zero byte, at most 30
      // bytes.
      int start = data.Length - 50;
      if (start < 0) return "";
      int end = start;
      while (end < start + 30 && data[end] != 0) end++;
      string name = System.Text.Encoding.ASCII.GetString(data, start, end - start).Trim();
      return name.Length > 0 ? " - " + name : "";
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return ""; }
  }

  /// <summary>What a variant reads as: its kind and number, plus the game's tag when it
  /// is not the running one.</summary>
  private static string Label(MechWarriorGame game, string kind, string file)
  {
    int n;
    // Characters 3 and 4 give the number, with any leading zero dropped: "abc07std" as STD gives
    // "STD7", or "GBL STD7" from another game.
    string body = kind + (int.TryParse(file.Substring(3, 2), out n) ? n : 0);
    return game == MechWarriorGames.Current ? body : GameTag(game) + " " + body;
  }

  /// <summary>The game's own missions, and for Mercenaries, the Battle Pack and the
  /// Titanium editions those of the mission packs in its MISSIONS folder.</summary>
  private void AddMissions(MechWarriorGame game, GameEdition edition, string folder, MWImporter.PrjFile prj)
  {
    foreach (NetMaps.Map map in NetMaps.Load(prj))
      AddMission(game, edition, map.Code, map.Name, null, map.Briefing, "MW2.PRJ");
    // Only Mercenaries, the Battle Pack and the Titanium editions go on to read mission packs.
    if (game != MechWarriorGame.Mercenaries && edition != GameEdition.BattlePack && !GameEditions.IsTitanium(edition)) return;
    string missions = GameFiles.LocateIn(folder, edition, "MISSIONS");
    string[] packs = Array.Empty<string>();
    if (missions != null)
    {
      try { packs = GameFs.GetFiles(missions, "*.MWM"); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      { Debug.LogWarning("NetCatalog: " + missions + ": " + e.Message); }
    }
    Debug.Log(string.Format("NetCatalog: {0} {1} MISSIONS={2}, {3} packs", game, edition, missions ?? "not found", packs.Length));
    // Sorted so the same pack wins each time two packs hold one mission id, since the first
    // mission added keeps its place.
    Array.Sort(packs, StringComparer.OrdinalIgnoreCase);
    foreach (string pack in packs)
    {
      // Twelve characters: a four-character id and one of the three suffixes, as in
      // "ABCDNAME.TXT".
      Dictionary<string, byte[]> entries = MwmArchive.ReadPack(pack, n => n.Length == 12 && (n.EndsWith("NAME.TXT") || n.EndsWith("LIM0.TXT") || n.EndsWith("BRF0.TXT")));
      foreach (KeyValuePair<string, byte[]> entry in entries)
      {
        if (!entry.Key.EndsWith("NAME.TXT")) continue;
        string id = entry.Key.Substring(0, 4);
        string name = Text(entry.Value).Trim();
        bool? team = null;
        if (entries.TryGetValue(id + "LIM0.TXT", out byte[] limits))
        {
          string rules = Text(limits).ToUpperInvariant();
          // TEAM is checked first, so rules naming both count as a team map.
          if (rules.Contains("TEAM")) team = true;
          else if (rules.Contains("FREE")) team = false;
        }
        string briefing = entries.TryGetValue(id + "BRF0.TXT", out byte[] brief) ? Briefing(brief) : null;
        // An empty name falls back to the id.
        AddMission(game, edition, id, name.Length > 0 ? name : id, team, briefing, Path.GetFileName(pack).ToUpperInvariant());
      }
    }
  }

  /// <summary>Adds a mission, or fills in what an earlier find of it lacked.</summary>
  private void AddMission(MechWarriorGame game, GameEdition edition, string id, string name, bool? team, string briefing, string from)
  {
    string key = MissionKey(game, id);
    Mission known = Missions.Find(m => m.Key == key);
    if (known != null)
    {
      // A name is replaced only while it is still the id itself, the placeholder an empty name
      // falls back to.
      if (string.Equals(known.Name, known.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(name)) known.Name = name;
      if (!known.Team.HasValue) known.Team = team;
      if (string.IsNullOrEmpty(known.Briefing)) known.Briefing = briefing;
      return;
    }
    // Id is stored upper case, matching the key.
    Missions.Add(new Mission { Game = game, Edition = edition, Id = id.ToUpperInvariant(), Name = name, Team = team, Briefing = briefing, From = from });
  }

  /// <summary>
  /// A briefing keeps every line, whereas Text keeps only the first.
  /// </summary>
  private static string Briefing(byte[] data) { return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0'); }

  private static string Text(byte[] data)
  {
    string text = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');
    // Text stops at the first "&X", then at the first line break.
    int amp = text.IndexOf("&X");
    if (amp >= 0) text = text.Substring(0, amp);
    int end = text.IndexOfAny(new[] { '\r', '\n' });
    return end < 0 ? text : text.Substring(0, end);
  }
}
