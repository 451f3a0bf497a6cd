using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>Where the game's data files live.
///
/// The data lives in a CD folder, an extracted one, or a plain one, and which is down to the
/// player; <see cref="GameFolderLayout"/> owns that shape, so a path only says which file, not what
/// lies around it. The folder is chosen rather than found.
/// The choice is kept (<c>gamefolder.txt</c> beside the game), per edition, with its last one.
///
/// Everything that reads game data goes through <see cref="Root"/>. The pilot roster, the difficulty
/// settings and other profile files are kept outside that folder, in <see cref="PersistentFolder"/>:
/// the game routinely sits under Program Files, and Windows does not let an ordinary program write
/// there.
/// Two resolvers serve two callers. <see cref="Find"/> locates a file by its own exact name.
/// <see cref="Locate"/> resolves under a folder, for the files a startup check must see: its answer
/// may not exist yet, and the check's whole purpose is to name it.</summary>
public static class GameFiles
{
    private static string root;         // the game's data folder, once a valid one is adopted
    private static bool? valid;         // does root hold the required folders and files
    private static bool mekFolderChecked; // have persistent mek files been filled from the disc, this session
    private static GameEdition? edition;
    private static Dictionary<string, string> paths;
    private static GameEdition? lastEdition;
    private static MechWarriorGame? lastGame;
    private static Dictionary<string, string> redbookFolders;

    /// <summary>Has an edition been chosen this session, as opposed to taken from the saved settings.</summary>
    public static bool EditionChosen { get; private set; }

    /// <summary>
    /// Only the flag is cleared; the edition and its folder stay current.
    /// </summary>
    public static void ForgetEdition() => EditionChosen = false;

    // Static members survive across PlayMode tests within one domain load, and every getter below
    // is lazy, so they are reset before each run.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        root = null;
        valid = null;
        mekFolderChecked = false;
        edition = null;
        paths = null;
        lastEdition = null;
        lastGame = null;
        redbookFolders = null;
        EditionChosen = false;
        // nameIndexes is readonly, so it is emptied rather than replaced.
        nameIndexes.Clear();
    }

    /// <summary>Which edition's folder <see cref="Root"/> holds: whatever was chosen this session or
    /// the last one.</summary>
    public static GameEdition Edition
    {
        get
        {
            if (edition == null)
            {
                LoadSettings();
                // With no last edition saved, this falls back to the enum's default value.
                edition = lastEdition.GetValueOrDefault();
            }
            return (GameEdition)edition;
        }
    }

    /// <summary>The edition chosen last time, or <c>null</c> if nothing has been chosen yet.</summary>
    public static GameEdition? LastEdition
    {
        get
        {
            LoadSettings();
            return lastEdition;
        }
    }

    /// <summary>The game played last time, or <c>null</c> if gamefolder.txt names none.</summary>
    public static MechWarriorGame? LastGame
    {
        get
        {
            LoadSettings();
            return lastGame;
        }
    }

    /// <summary>The folder kept for that edition of the current game (empty if none) -- not necessarily
    /// a valid one; the startup check decides that.</summary>
    public static string SavedPath(GameEdition e) => SavedPath(MechWarriorGames.Current, e);

    /// <summary>The folder kept for one game's one edition.</summary>
    public static string SavedPath(MechWarriorGame game, GameEdition e)
    {
        LoadSettings();
        return paths.TryGetValue(PathKey(game, e), out string p) ? p : string.Empty;
    }

    /// <summary>Every game and edition that has a kept folder, whether or not that folder still checks out.</summary>
    public static List<(MechWarriorGame game, GameEdition edition, string folder)> SavedInstalls()
    {
        List<(MechWarriorGame, GameEdition, string)> found = new List<(MechWarriorGame, GameEdition, string)>();
        foreach (MechWarriorGame g in MechWarriorGames.All)
            foreach (GameEdition e in GameEditions.All)
            {
                string folder = SavedPath(g, e);
                // A folder is only reported for an edition its game is on.
                if (folder.Length > 0 && MechWarriorGames.OnEdition(g, e))
                    found.Add((g, e, folder));
            }
        return found;
    }

    /// <summary>Where an edition's file or folder lives under <paramref name="folder"/>, or <c>null</c>
    /// if the folder is not there or the entry is not found in it.</summary>
    public static string LocateIn(string folder, GameEdition e, string relative)
    {
        if (string.IsNullOrEmpty(folder) || !GameFs.DirectoryExists(folder)) return null;
        // MW2.PRJ is looked for by its exact name only.
        if (relative.Equals("MW2.PRJ", StringComparison.OrdinalIgnoreCase)) return Find(folder, relative, e);
        string located = Locate(folder, relative, e);
        // Locate can return a path that does not exist, so the answer is kept only for an existing
        // directory or a present file.
        return GameFs.DirectoryExists(located) || Present(located) ? located : null;
    }

    /// <summary>The settings key of a game's edition: the bare edition key for the default game (so its
    /// folders stay where they were), prefixed with the game's key otherwise.</summary>
    private static string PathKey(MechWarriorGame game, GameEdition e) =>
        game == MechWarriorGame.MechWarrior2 ? GameEditions.Key(e) : GameKey(game) + ":" + GameEditions.Key(e);

    /// <summary>The key a game's folders are kept under; read back by <c>ParseGame</c>.</summary>
    private static string GameKey(MechWarriorGame game) => game == MechWarriorGame.GhostBearsLegacy ? "GBL" : game.ToString();

    /// <summary>Forget the folder kept for an edition (and the same folder kept for the editions on
    /// the same disc), so the picker asks again. Only those paths change.</summary>
    public static void ClearPath(GameEdition e)
    {
        LoadSettings();
        MechWarriorGame game = MechWarriorGames.Current;
        if (!paths.TryGetValue(PathKey(game, e), out string folder)) return;
        // A folder kept for both editions of a disc goes for both; a different folder kept for the
        // other edition stays.
        List<GameEdition> cleared = new List<GameEdition> { e };
        // For a Titanium edition, the other bitness is cleared too, but only where it holds
        // exactly the same folder, compared case-insensitively.
        foreach (GameEdition other in GameFolderLayout.SameDisc(e))
            if (paths.TryGetValue(PathKey(game, other), out string otherFolder)
                && string.Equals(otherFolder, folder, StringComparison.OrdinalIgnoreCase))
                cleared.Add(other);
        foreach (GameEdition g in cleared)
        {
            paths.Remove(PathKey(game, g));
            // Set to empty rather than null, so Root does not re-read the saved path. Valid then
            // reports false until a folder is chosen again.
            if (edition == g) { root = string.Empty; valid = null; mekFolderChecked = false; }
        }
        SaveSettings();
    }

    /// <summary>Choose the edition to play this session and make it current. Remembered, so the next
    /// start comes up on it without asking. The folder is the one saved for it.</summary>
    public static void SelectEdition(GameEdition e)
    {
        LoadSettings();
        edition = e;
        lastEdition = e;
        lastGame = MechWarriorGames.Current;
        EditionChosen = true;
        root = SavedPath(e);
        valid = null;
        mekFolderChecked = false;
        SaveSettings();
    }

    /// <summary>The optional folder ripped audio lives in, for this game -- empty if none has been set.
    /// Kept per game; the default game's folder is kept under the bare <c>redbook</c> key.</summary>
    public static string RedbookFolder
    {
        get
        {
            LoadSettings();
            return redbookFolders.TryGetValue(RedbookKey(MechWarriorGames.Current), out string folder) ? folder : string.Empty;
        }
        set
        {
            // Loading first matters because SaveSettings rewrites the whole file from the
            // in-memory dictionaries.
            LoadSettings();
            if (string.IsNullOrEmpty(value)) redbookFolders.Remove(RedbookKey(MechWarriorGames.Current));
            else redbookFolders[RedbookKey(MechWarriorGames.Current)] = value;
            SaveSettings();
        }
    }

    /// <summary>The audio folder one game kept, whatever the game that is running.</summary>
    public static string RedbookFolderOf(MechWarriorGame p_game)
    {
        LoadSettings();
        return redbookFolders.TryGetValue(RedbookKey(p_game), out string folder) ? folder : string.Empty;
    }

    private static string RedbookKey(MechWarriorGame game) =>
        game == MechWarriorGame.MechWarrior2 ? "redbook" : "redbook." + GameKey(game);

    /// <summary>The game's data folder.</summary>
    public static string Root
    {
        get
        {
            if (root == null) root = SavedPath(Edition);
            return root;
        }
    }

    /// <summary>True if a folder has been chosen and it holds the game's folders and files.</summary>
    public static bool Valid
    {
        get
        {
            // Cached after the first check; SelectEdition, ClearPath and SetRoot reset it. An
            // empty Root is never checked, so it is simply invalid.
            if (valid == null) valid = Root.Length > 0 && Check(Root).Count == 0;
            return (bool)valid;
        }
    }

    /// <summary>Everything <paramref name="folder"/> is missing for a normal start (for the error dialog).</summary>
    public static List<string> Check(string folder) => Check(folder, Edition);

    /// <summary>Everything <paramref name="folder"/> is missing for <paramref name="e"/>, which need
    /// not be the <see cref="Edition"/> being played (the chooser checks a folder before it is chosen).</summary>
    public static List<string> Check(string folder, GameEdition e)
    {
        List<string> missing = new List<string>();
        // A folder that is absent is the only entry reported, and that entry may be null or empty.
        if (string.IsNullOrEmpty(folder) || !GameFs.DirectoryExists(folder)) { missing.Add(folder); return missing; }
        // The cached index is dropped so this check walks the folder again and sees files added
        // since the last walk.
        nameIndexes.Remove(folder);
        foreach (string dir in GameFolderLayout.RequiredFolders(e))
        {
            var alternatives = dir.Split('|');
            // Any one alternative satisfies the requirement. The first name is reported with a
            // trailing backslash, so a missing GIDDIWIN|GIDDI shows as GIDDIWIN\.
            if (!alternatives.Any(name => GameFs.DirectoryExists(Locate(folder, name, e))))
                missing.Add(alternatives[0] + "\\");
        }
        foreach (string file in GameFilesManifest.FilesFor(e))
            if (Find(folder, file, e) == null) missing.Add(file.Split('|')[0].Replace('/', '\\'));
        return missing;
    }

    /// <summary>Adopt <paramref name="folder"/> as the current game's data folder, for this edition and
    /// every edition on the same disc that the folder also checks out for. Callers validate with
    /// <see cref="Check"/> first.</summary>
    public static void SetRoot(string folder)
    {
        LoadSettings();
        root = folder;
        // Trusted as valid without running Check, which is why callers are expected to check
        // first.
        valid = true;
        mekFolderChecked = false;
        MechWarriorGame game = MechWarriorGames.Current;
        // The current edition takes the folder without a check. Editions on the same disc take it
        // only if it passes Check for them.
        paths[PathKey(game, Edition)] = folder;
        foreach (GameEdition other in GameFolderLayout.SameDisc(Edition))
            if (Check(folder, other).Count == 0)
                paths[PathKey(game, other)] = folder;
        SaveSettings();
    }

    /// <summary>The folder containing the game's executable -- where the settings file sits.</summary>
    public static string AppFolder => Directory.GetParent(Application.dataPath).FullName;
    private static string SettingPath => Path.Combine(AppFolder, "gamefolder.txt");

    /// <summary>The folder modded game assets are loaded from, next to the install folder.</summary>
    public static string ModsFolder => Path.GetFullPath(Path.Combine(AppFolder, "..", "Mods"));

    /// <summary>Where the texture and mesh dumps write: next to the install folder.</summary>
    public static string TextureDumpFolder => Path.GetFullPath(Path.Combine(AppFolder, "..", "TextureDump"));
    public static string MeshDumpFolder => Path.GetFullPath(Path.Combine(AppFolder, "..", "MeshDump"));

    /// <summary>
    /// A kept folder per edition, last edition and game, and per-game Red Book folder, all from gamefolder.txt.
    /// A file that names none of those is a single-folder path and is read as the original edition's.
    /// </summary>
    private static void LoadSettings()
    {
        // Loaded once per session; a non-null paths marks it loaded, and ResetStatics clears it.
        if (paths != null) return;
        paths = new Dictionary<string, string>();
        // The paths dictionary uses the default ordinal comparer. That works because every key put
        // in it comes from PathKey, never straight from the file's text.
        redbookFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] lines;
        // The settings path may not be readable; fall back to no settings rather than failing every
        // caller that asks.
        try { lines = File.Exists(SettingPath) ? File.ReadAllLines(SettingPath) : new string[0]; }
        catch (IOException) { lines = new string[0]; }
        catch (UnauthorizedAccessException) { lines = new string[0]; }
        // A file with sections, a last edition or a redbook folder keeps its shape; one without reads
        // as a single-folder path.
        bool sectioned = false;
        // Any line opening with "[", "last=" or "redbook" makes the file sectioned. A file holding
        // only a line like C:\Games\MW2 takes the single-folder branch below.
        foreach (string line in lines) if (line.Trim().StartsWith("[") || line.Trim().StartsWith("last=", StringComparison.OrdinalIgnoreCase) || line.Trim().StartsWith("redbook", StringComparison.OrdinalIgnoreCase)) sectioned = true;
        if (!sectioned)
        {
            foreach (string line in lines)
                if (line.Trim().Length > 0)
                { paths[GameEditions.Key(GameEdition.Original)] = line.Trim(); lastEdition = GameEdition.Original; break; }
            return;
        }
        string section = null;       // the active section's path key; null if it names nothing known
        bool inRedbook = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = ParseSection(line.Substring(1, line.Length - 2).Trim());
                // Set at the first section header and never cleared, so last=, lastgame= and
                // redbook lines count only above the first section. SaveSettings writes them there
                // for that reason.
                inRedbook = true;   // past the first section, only path lines are read
            }
            else
            {
                int at = line.IndexOf('=');
                if (at < 0) continue;
                string key = line.Substring(0, at).Trim(), val = line.Substring(at + 1).Trim();
                if (!inRedbook && key.Equals("last", StringComparison.OrdinalIgnoreCase)) lastEdition = ParseEdition(val);
                else if (!inRedbook && key.Equals("lastgame", StringComparison.OrdinalIgnoreCase)) lastGame = ParseGame(val);
                else if (!inRedbook && key.StartsWith("redbook", StringComparison.OrdinalIgnoreCase)) { if (val.Length > 0) redbookFolders[key] = val; }
                else if (section != null && key.Equals("path", StringComparison.OrdinalIgnoreCase)) paths[section] = val;
            }
        }
    }

    /// <summary>The path key a section names: an edition key for the default game, or a game's key and
    /// an edition key joined by a colon; <c>null</c> for a section that names neither.</summary>
    private static string ParseSection(string name)
    {
        // This section name is read as Ghost Bear's Legacy's Original edition.
        if (name.Equals("GhostBearsLegacyDos", StringComparison.OrdinalIgnoreCase))
            return PathKey(MechWarriorGame.GhostBearsLegacy, GameEdition.Original);
        int colon = name.IndexOf(':');
        // A section without a colon names an edition of the default game.
        if (colon < 0) return ParseEdition(name) is GameEdition only ? GameEditions.Key(only) : null;
        MechWarriorGame? game = ParseGame(name.Substring(0, colon));
        GameEdition? e = ParseEdition(name.Substring(colon + 1));
        return game == null || e == null ? null : PathKey(game.Value, e.Value);
    }

    /// <summary>A game section name, print/parse with <see cref="GameKey"/> (matched case-insensitively
    /// like the editions').</summary>
    private static MechWarriorGame? ParseGame(string key)
    {
        if (key.Equals("GBL", StringComparison.OrdinalIgnoreCase))
            return MechWarriorGame.GhostBearsLegacy;
        foreach (MechWarriorGame g in MechWarriorGames.All)
            if (g.ToString().Equals(key, StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }

    /// <summary>An edition key, matched case-insensitively; a bare "Titanium" is read as the 16-bit
    /// edition.</summary>
    private static GameEdition? ParseEdition(string key)
    {
        // Checked before the key loop, so a bare Titanium never reaches it and always maps to
        // Titanium16.
        if (key.Equals("Titanium", StringComparison.OrdinalIgnoreCase)) return GameEdition.Titanium16;
        foreach (GameEdition e in GameEditions.All)
            if (GameEditions.Key(e).Equals(key, StringComparison.OrdinalIgnoreCase)) return e;
        return null;
    }

    private static void SaveSettings()
    {
        StringBuilder text = new StringBuilder();
        // last= and lastgame= go first, and the redbook lines after them, all before any section:
        // LoadSettings ignores these keys once it has passed a section header.
        if (lastEdition != null) text.Append("last=").Append(GameEditions.Key((GameEdition)lastEdition)).Append("\r\n");
        if (lastGame != null) text.Append("lastgame=").Append(GameKey((MechWarriorGame)lastGame)).Append("\r\n");
        // Redbook folders on their own lines, before the path sections.
        foreach (MechWarriorGame g in MechWarriorGames.All)
            if (redbookFolders.TryGetValue(RedbookKey(g), out string rb)) text.Append(RedbookKey(g)).Append('=').Append(rb).Append("\r\n");
        // A section for every kept path, and for every edition an implemented game is on.
        foreach (MechWarriorGame g in MechWarriorGames.All)
            foreach (GameEdition e in GameEditions.All)
            {
                string k = PathKey(g, e);
                // A section is written even with no kept path when an implemented game is on that
                // edition, giving an empty path= line. It reads back as an empty entry, which
                // SavedPath and SavedInstalls treat as no folder.
                if (!paths.ContainsKey(k) && !(MechWarriorGames.Implemented(g) && MechWarriorGames.OnEdition(g, e)))
                    continue;
                text.Append("\r\n[").Append(k).Append("]\r\n");
                text.Append("path=").Append(paths.TryGetValue(k, out string p) ? p : string.Empty).Append("\r\n");
            }
        // A read-only install folder must not throw in the UI path.
        try { File.WriteAllText(SettingPath, text.ToString()); }
        catch (IOException e) { Debug.LogWarning("GameFiles: could not write " + SettingPath + ": " + e.Message); }
        catch (UnauthorizedAccessException e) { Debug.LogWarning("GameFiles: could not write " + SettingPath + ": " + e.Message); }
    }

    /// <summary>The smallest MW2.PRJ taken for a real one; a smaller file, such as an empty placeholder,
    /// does not count as present.</summary>
    private const long MinPrjBytes = 1 << 20;

    public static bool Present(string path)
    {
        long size = GameFs.Length(path);
        // Zero-length files never count. MW2.PRJ must also reach MinPrjBytes, which is 1 << 20 =
        // 1,048,576 bytes, so a 500 KB MW2.PRJ is absent while a 1-byte DATABASE.MW2 is present.
        return size > 0 && (!Path.GetFileName(path).Equals("MW2.PRJ", StringComparison.OrdinalIgnoreCase) || size >= MinPrjBytes);
    }

    /// <summary>The file <paramref name="entry"/> names under <paramref name="folder"/>, wherever the
    /// current edition's layout puts it, or <c>null</c> if the folder has none of those names.</summary>
    private static string Find(string folder, string entry) => Find(folder, entry, Edition);

    /// <summary>The file for <paramref name="e"/>; <paramref name="entry"/> may list alternative
    /// names separated by '|'.</summary>
    private static string Find(string folder, string entry, GameEdition e)
    {
        foreach (string name in entry.Split('|'))
        {
            // An extracted edition's file is found by name; a CD edition's files sit in fixed folders.
            if (GameFolderLayout.ByName(e))
            {
                string found = ByName(folder, name);
                if (found != null && Present(found)) return found;
            }
            else foreach (string sub in GameFolderLayout.SearchFolders(e))
            {
                string copy = Path.Combine(folder, sub, name.Replace('\\', '/'));
                if (Present(copy)) return copy;
            }
        }
        return null;
    }

    public static string Locate(string relative) => Locate(Root, relative, Edition);

    /// <summary>Where edition <paramref name="e"/>'s copy of the file sits under its kept folder, or
    /// <c>null</c> if that edition's folder is not set or the file is not there.</summary>
    public static string LocateIn(GameEdition e, string relative)
    {
        string folder = SavedPath(e);
        if (string.IsNullOrEmpty(folder)) return null;
        string located = Locate(folder, relative, e);
        // This overload accepts files only: an existing directory yields null, unlike
        // LocateIn(folder, e, relative).
        return Present(located) ? located : null;
    }

    /// <summary>Where <paramref name="relative"/> lives under <paramref name="folder"/>: found by name
    /// for an extracted edition, in the edition's own directories otherwise.</summary>
    private static string Locate(string folder, string relative, GameEdition e)
    {
        // If the name is not found, the plain path under the folder is returned. It may not exist.
        if (GameFolderLayout.ByName(e)) return ByName(folder, relative) ?? Path.Combine(folder, relative.Replace('\\', '/'));
        // The first folder that actually has the file, or the first of the list when none does.
        string[] folders = GameFolderLayout.SearchFolders(e);
        foreach (string sub in folders)
        {
            string under = Path.Combine(folder, sub, relative.Replace('\\', '/'));
            if (GameFs.Exists(under)) return under;
        }
        // When no search folder has the entry, the first one's path is returned even though
        // nothing exists there. Callers test existence, and Check uses that path to name what is
        // missing.
        return Path.Combine(folder, folders[0], relative.Replace('\\', '/'));
    }

    /// <summary>Each entry the walker reaches under a folder, by its own name upper-cased: a lookup is
    /// a table read after the single walk that built it. Keyed by the folder, and kept small.</summary>
    private static readonly Dictionary<string, Dictionary<string, List<string>>> nameIndexes
        = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, List<string>> NameIndex(string folder)
    {
        if (nameIndexes.TryGetValue(folder, out Dictionary<string, List<string>> built)) return built;
        // At most eight folders are indexed at once; a ninth clears them all, and each folder is
        // walked again the next time it is asked for.
        if (nameIndexes.Count >= 8) nameIndexes.Clear();
        built = new Dictionary<string, List<string>>();
        foreach ((string path, _, _) in GameFs.Walk(folder, 3, 20000))
        {
            string key = Path.GetFileName(path).ToUpperInvariant();
            if (!built.TryGetValue(key, out List<string> at)) built[key] = at = new List<string>();
            at.Add(path);
        }
        nameIndexes[folder] = built;
        return built;
    }

    /// <summary>A file or directory under <paramref name="folder"/> named as <paramref name="relative"/>'s
    /// last part, case-insensitively: the first whose directories also end as <paramref name="relative"/>'s
    /// do, else the first found; or <c>null</c>.</summary>
    private static string ByName(string folder, string relative)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        string[] seek = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // A relative path with no parts, such as "" or "\", names the folder itself.
        if (seek.Length == 0) return folder;
        if (!NameIndex(folder).TryGetValue(seek[seek.Length - 1].ToUpperInvariant(), out List<string> paths)) return null;
        string first = null;
        foreach (string path in paths)
        {
            // Entries that are neither a directory nor present are skipped, so an empty file or an
            // undersized MW2.PRJ never wins over a real one further down the list.
            if (!GameFs.DirectoryExists(path) && !Present(path)) continue;
            // A match on trailing folders wins at once. For SMK\INTRO.SMK, a path ending in
            // SMK\INTRO.SMK beats an earlier-walked path ending in INTRO.SMK alone.
            if (InFolders(path, seek)) return path;
            if (first == null) first = path;
        }
        return first;
    }

    /// <summary>Does <paramref name="path"/> end as <paramref name="parts"/>, compared part by part.</summary>
    private static bool InFolders(string path, string[] parts)
    {
        string[] at = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (at.Length < parts.Length) return false;
        // Compared from the last part backwards. For example, C:\G\SMK\X.SMK against [SMK, X.SMK]
        // checks X.SMK, then SMK, and matches.
        for (int i = 1; i <= parts.Length; i++)
            if (!string.Equals(at[at.Length - i], parts[parts.Length - i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>The folders an archive's loose files are looked for in: for the current CD edition's
    /// own MW2.PRJ, the edition's search folders under <see cref="Root"/> that exist; otherwise the
    /// archive's own folder.</summary>
    /// <param name="archivePath">The archive itself.</param>
    public static List<string> LooseFolders(string archivePath)
    {
        // Both paths are compared as full paths, ignoring case, so a relative archive path still
        // matches the found MW2.PRJ.
        string archive = Path.GetDirectoryName(Path.GetFullPath(archivePath));
        List<string> folders = new List<string>();
        string project = Root.Length > 0 ? Find(Root, "MW2.PRJ") : null;
        if (project != null && !GameFolderLayout.ByName(Edition)
            && string.Equals(Path.GetFullPath(archivePath), Path.GetFullPath(project), StringComparison.OrdinalIgnoreCase))
            foreach (string sub in GameFolderLayout.SearchFolders(Edition))
            {
                string folder = Path.GetFullPath(Path.Combine(Root, sub));
                // For Titanium8 the result is Root\Install\8bit, then Root\Install\data, then Root
                // itself, which comes from the empty search entry. Only folders that exist are
                // included, and each appears once.
                if (GameFs.DirectoryExists(folder) && !folders.Contains(folder)) folders.Add(folder);
            }
        // When no search folder applies or none exists, the archive's own folder is used, so the
        // list is never empty.
        if (folders.Count == 0) folders.Add(archive);
        return folders;
    }

    /// <summary>The game's MW2.PRJ; logs an error first if no valid game folder has been chosen.</summary>
    public static string Prj
    {
        get
        {
            if (!Valid) Debug.LogError("GameFiles: no valid game folder in " + SettingPath + "; start from the MainMenu scene to choose one.");
            // If no present MW2.PRJ is found, a path where it would sit is still returned, so
            // callers receive a path that may not exist.
            return Find(Root, "MW2.PRJ") ?? Locate("MW2.PRJ".Split('|')[0]);
        }
    }

    /// <summary>The game's database, found by its exact name, else where the search would put it.</summary>
    public static string Database => Find(Root, "DATABASE.MW2") ?? Locate("DATABASE.MW2");

    /// <summary>The pilot roster, under the persistent folder on every edition.</summary>
    public static string PilotRoster => Persistent("MW2REG.CFG");

    /// <summary>The pilot roster in the game's data folder.</summary>
    public static string InstallPilotRoster => Locate("MW2REG.CFG");

    /// <summary>A file the simulation keeps across sessions, under the persistent folder.</summary>
    public static string SimFile(string name) => Persistent(name);

    public static string DifficultyConfig => Persistent("MW2DIF.CFG");
    public static string InstallDifficultyConfig => Locate("MW2DIF.CFG");

    /// <summary>A file in the <c>giddi</c> folder under the persistent folder.</summary>
    public static string Giddi(string name) => Persistent(Path.Combine("giddi", name));

    /// <summary>A file under <see cref="PersistentFolder"/>. Its folder is created, and a copy still
    /// beside the game is copied across if the persistent one does not exist yet.</summary>
    private static string Persistent(string relative)
    {
        string path = Path.Combine(PersistentFolder, relative);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string old = Path.Combine(AppFolder, relative);
            // An existing persistent file is never overwritten; the copy beside the game is only
            // ever taken once.
            if (!File.Exists(path) && File.Exists(old)) File.Copy(old, path);
        }
        catch (IOException e) { Debug.LogWarning("GameFiles: could not prepare " + path + ": " + e.Message); }
        catch (UnauthorizedAccessException e) { Debug.LogWarning("GameFiles: could not prepare " + path + ": " + e.Message); }
        return path;
    }

    /// <summary>A file in the game data's <c>GIDDI</c> folder.</summary>
    public static string InstallGiddi(string name) => Path.Combine(Locate("GIDDI"), name);

    /// A movie or its picture animation, in the game data's SMK folder.
    public static string Video(string name) => Locate(Path.Combine("SMK", name + ".smk"));
    public static string Shp(string name) => Locate(Path.Combine("SMK", name + ".shp"));

    /// <summary>The folder the engine's <c>.mek</c> frame files are read from, under
    /// <see cref="PersistentFolder"/>. The first time it is asked for in a session and the folder does
    /// not exist yet, it is created and filled: from the <c>mek</c> folder beside the game on the
    /// non-Titanium editions where that exists, otherwise from the game data's <c>MEK</c> folder.</summary>
    public static string MekFolder
    {
        get
        {
            string dir = Path.Combine(PersistentFolder, "mek");
            // The flag is set before the work, so a failed fill is not retried this session.
            // SelectEdition, SetRoot and ClearPath reset it.
            if (!mekFolderChecked)
            {
                mekFolderChecked = true;
                string oldDir = Path.Combine(AppFolder, "mek");
                string general = Locate("MEK");
                try
                {
                    // Only a missing folder is filled. An existing one is left alone, even if it
                    // is empty or a failed copy left it partly filled.
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                        // On non-Titanium editions, an old mek folder beside the game takes
                        // precedence over the game data's MEK folder.
                        if (!GameEditions.IsTitanium(Edition) && Directory.Exists(oldDir))
                        {
                            foreach (string file in Directory.GetFiles(oldDir, "*.mek"))
                                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                        }
                        else if (GameFs.DirectoryExists(general))
                        {
                            foreach (string file in GameFs.GetFiles(general, "*.mek"))
                                File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(file)), GameFs.ReadAllBytes(file));
                        }
                    }
                }
                catch (IOException e) { Debug.LogWarning("GameFiles: could not fill " + dir + ": " + e.Message); }
                catch (UnauthorizedAccessException e) { Debug.LogWarning("GameFiles: could not fill " + dir + ": " + e.Message); }
            }
            return dir;
        }
    }

    /// <summary>The folder the engine keeps its own files in, under the platform's persistent data
    /// path: one per game, and one for the Titanium editions apart from the others.</summary>
    public static string PersistentFolder => Path.Combine(Application.persistentDataPath, MechWarriorGames.Current == MechWarriorGame.Mercenaries ? GameEditions.IsTitanium(Edition) ? "MercsTitanium" : "Mercs" : MechWarriorGames.IsGhostBearsLegacy ? "GBL" : GameEditions.IsTitanium(Edition) ? "Titanium" : "Classic");
}

/// <summary>What each game loads from a recognised data folder, by edition -- which folders and
/// files to require on a normal start (<see cref="GameFiles.Check(string)"/>).</summary>
public static class GameFilesManifest
{
    /// <summary>MW2's PRJ, database and archives.</summary>
    public const string Prj = "MW2.PRJ";
    public const string Database = "DATABASE.MW2";
    public const string WolfArchive = "ARCHWO.MW2";
    public const string JadeFalconArchive = "ARCHJF.MW2";

    /// <summary>Ghost Bear's Legacy's sound database.</summary>
    public const string GblSoundDatabase = "DBSOUND.MW2";

    /// <summary>The files the current game's data folder must hold for a normal start, for that edition.</summary>
    public static string[] FilesFor(GameEdition edition)
    {
        if (MechWarriorGames.Current == MechWarriorGame.Mercenaries) return MercsFiles;
        // GblTitaniumFiles is built from GblFiles in a static initializer, which runs in
        // declaration order, so it must stay declared below GblFiles.
        if (MechWarriorGames.IsGhostBearsLegacy) return GameEditions.IsTitanium(edition) ? GblTitaniumFiles : GblFiles;
        return Files;
    }

    /// <summary>Subfolders the startup check requires for the default game; see
    /// <see cref="GameFolderLayout.RequiredFolders"/> for what each edition requires.</summary>
    public static readonly string[] Folders = { "KEATING", "MEK", "SMK" };

    /// <summary>The startup check's required files for the default game.</summary>
    public static readonly string[] Files =
    {
        Prj,
        Database,
        WolfArchive,
        JadeFalconArchive,
    };

    /// <summary>Ghost Bear's Legacy's required folders; '|' separates alternative names.</summary>
    public static readonly string[] GblFolders = { "MEK", "SMK", "VFX", "LAUNCH", "GIDDIWIN|GIDDI" };

    /// <summary>Ghost Bear's Legacy's required folders on the Titanium editions.</summary>
    public static readonly string[] GblTitaniumFolders = { "SMK", "LAUNCH", "GIDDIWIN|GIDDI" };

    /// <summary>Ghost Bear's Legacy's required files; '|' separates alternative names.</summary>
    public static readonly string[] GblFiles =
    {
        Prj,
        Database,
        "DBSOUND.MW2",
        "INPUTW.MAP|INPUT.MAP",
        "GAMEKEY.MAP",
        "MW2DIF.CFG",
        "MW2SND.CFG",
    };

    /// <summary>Ghost Bear's Legacy's required files on the Titanium editions: the same, and SKYGND.PAR.</summary>
    private static readonly string[] GblTitaniumFiles =
        GblFiles.Append("SKYGND.PAR").ToArray();

    /// <summary>Mercenaries' required folders.</summary>
    public static readonly string[] MercsFolders =
        { "MEK", "SMK", "RMG", "MISSIONS", "GIDDIWIN|GIDDI" };

    /// <summary>Mercenaries' required files.</summary>
    public static readonly string[] MercsFiles =
        { Prj, Database, "MW2DIF.CFG" };
}

/// <summary>Where an edition keeps its game's data: the 8- and 16-bit Titanium CD editions keep it in
/// the disc's folders; the other editions are searched by name under the folder the player picks.</summary>
public static class GameFolderLayout
{
    private static readonly string[] Flat = { "" };
    /// <summary>
    /// Searched in this order: the bitness folder, then the shared data folder, then the picked
    /// folder itself.
    /// </summary>
    private static readonly string[] Titanium8Cd = { @"Install\8bit", @"Install\data", "" };
    private static readonly string[] Titanium16Cd = { @"Install\16bit", @"Install\data", "" };

    /// <summary>How many folders deep an edition's files are located by name.</summary>
    public const int ByNameDepth = 3;

    /// <summary>Whether an edition's files are sought by name under the folder the player picks. The
    /// Titanium editions' files sit in fixed folders, so they are searched there and nowhere else.</summary>
    public static bool ByName(GameEdition edition) => !GameEditions.IsTitanium(edition);

    /// <summary>The folders under an edition's folder that one of its data files may be in, in the
    /// order they are searched.</summary>
    public static string[] SearchFolders(GameEdition edition) => edition switch
    {
        GameEdition.Titanium8 => Titanium8Cd,
        GameEdition.Titanium16 => Titanium16Cd,
        _ => Flat,
    };

    /// <summary>The other editions on the same disc as an edition: the 8-bit and 16-bit Titanium
    /// editions share one.</summary>
    public static GameEdition[] SameDisc(GameEdition edition) => edition switch
    {
        GameEdition.Titanium8 => new[] { GameEdition.Titanium16 },
        GameEdition.Titanium16 => new[] { GameEdition.Titanium8 },
        _ => System.Array.Empty<GameEdition>(),
    };

    /// <summary>The folders the startup check requires under the folder the player picked, by game
    /// and edition.</summary>
    public static string[] RequiredFolders(GameEdition edition) =>
        MechWarriorGames.Current == MechWarriorGame.Mercenaries ? GameFilesManifest.MercsFolders
        : edition is GameEdition.Titanium8 or GameEdition.Titanium16
            ? (MechWarriorGames.IsGhostBearsLegacy ? GameFilesManifest.GblTitaniumFolders
                : new[] { "KEATING", "SMK" })
        : (MechWarriorGames.IsGhostBearsLegacy ? GameFilesManifest.GblFolders
            : GameFilesManifest.Folders);
}
