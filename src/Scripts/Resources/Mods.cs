using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MWImporter;
using UnityEngine;

/// <summary>
/// Replacement game files, in folders the player drops into the mods folder.
/// Every folder there is one mod, a load order file says which are on and in what order,
/// and `mod.txt` says what the launcher calls it (first line) and what it does (the rest).
/// <para>
/// Replacement files are laid out where the originals live (<c>DATABASE.MW2/&lt;id&gt;</c>,
/// <c>MW2.PRJ/...</c>), and only the extensions the caller accepts can replace a file.
/// </para>
/// </summary>
public static class Mods
{
    /// <summary>The folder of replaceable database items.</summary>
    public const string DatabaseRoot = "DATABASE.MW2";
    /// <summary>The folder of replaceable project resources.</summary>
    public const string PrjRoot = "MW2.PRJ";

    /// <summary>
    /// One installed mod, as the menu shows it.
    /// </summary>
    public sealed class Mod
    {
        /// <summary>The folder name under the mods folder: the load order file's key.</summary>
        public string Folder;
        /// <summary>The folder on disk.</summary>
        public string Path;
        /// <summary>The first line of <c>mod.txt</c>, or the folder name when there is none.</summary>
        public string Title;
        /// <summary>The rest of <c>mod.txt</c> (may be empty).</summary>
        public string Message;
    }

    private const string LoadOrderFile = "loadorder.txt";
    private const string InfoFile = "mod.txt";

    private static List<Mod> installed;
    private static List<string> loadOrder;

    /// <summary>Static state survives entering Play Mode without a domain reload; clearing it makes
    /// the next access rescan the mods folder.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        installed = null;
        loadOrder = null;
    }

    /// <summary>Every mod folder that is installed, sorted by folder name.</summary>
    public static IReadOnlyList<Mod> Installed
    {
        get
        {
            if (installed == null) Scan();
            return installed;
        }
    }

    /// <summary>The enabled mods' folder names, in load order.</summary>
    public static IReadOnlyList<string> LoadOrder
    {
        get
        {
            // Both lists are filled together by Scan, so either getter triggers it.
            if (installed == null) Scan();
            return loadOrder;
        }
    }

    /// <summary>Whether one of the installed mods is enabled.</summary>
    public static bool IsEnabled(Mod mod)
    {
        return IndexOf(mod.Folder) >= 0;
    }

    /// <summary>
    /// Reads the mods folder: every folder in it and the load order file; enabled names that have
    /// no folder are skipped.
    /// </summary>
    public static void Scan()
    {
        // The lists are replaced before anything can fail. A failed scan therefore leaves them
        // empty, not null, and the next access does not rescan.
        installed = new List<Mod>();
        loadOrder = new List<string>();
        string folder = GameFiles.ModsFolder;
        try
        {
            if (Directory.Exists(folder))
            {
                List<string> folders = new List<string>(Directory.GetDirectories(folder));
                // Sorted case-insensitively, so the menu order does not depend on how the file
                // system lists folders.
                folders.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string candidate in folders) installed.Add(ReadMod(candidate));
            }
            string order = Path.Combine(folder, LoadOrderFile);
            if (File.Exists(order))
            {
                foreach (string line in File.ReadAllLines(order))
                {
                    // Only installed, not-already-listed names make the list.
                    string name = line.Trim();
                    // Lines naming a folder that is not installed, and repeats, are dropped. They
                    // are also dropped from the file at the next Save.
                    if (name.Length == 0 || Find(name) == null || IndexOf(name) >= 0) continue;
                    loadOrder.Add(Find(name).Folder);   // the folder's own spelling, not the file's
                }
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
            || exception is System.Security.SecurityException)
        {
            // No usable mods folder means no mods; not worth stopping the game for.
            Debug.LogWarning("Mods: " + folder + ": " + exception.Message);
        }
    }

    private static Mod ReadMod(string folder)
    {
        Mod mod = new Mod { Folder = Path.GetFileName(folder), Path = folder, Message = string.Empty };
        mod.Title = mod.Folder;
        string info = Path.Combine(folder, InfoFile);
        try
        {
            if (File.Exists(info))
            {
                // Line endings are normalized first so the title keeps no '\r'.
                string all = File.ReadAllText(info).Replace("\r\n", "\n").Replace('\r', '\n');
                int split = all.IndexOf('\n');
                string title = (split < 0 ? all : all.Substring(0, split)).Trim();
                if (title.Length > 0) mod.Title = title;
                // Only blank lines at the ends are dropped; inner lines and spacing stay.
                if (split >= 0) mod.Message = all.Substring(split + 1).Trim('\n');
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            // A mod whose description cannot be read is still a mod; the folder name stands for it.
        }
        return mod;
    }

    private static Mod Find(string folder)
    {
        foreach (Mod mod in installed)
            if (string.Equals(mod.Folder, folder, StringComparison.OrdinalIgnoreCase)) return mod;
        return null;
    }

    private static int IndexOf(string folder)
    {
        return loadOrder.FindIndex(name => string.Equals(name, folder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Turns a mod on or off. A turned-on mod joins the end of the load order; a
    /// turned-off one leaves it.</summary>
    public static void SetEnabled(Mod mod, bool enabled)
    {
        int at = IndexOf(mod.Folder);
        // A mod already in the requested state changes nothing, and nothing is written.
        if (enabled == (at >= 0)) return;
        if (enabled) loadOrder.Add(mod.Folder);
        else loadOrder.RemoveAt(at);
        Save();
    }

    /// <summary>Moves an enabled mod by <paramref name="by"/> places in the load order. A disabled
    /// mod, or a move past either end, does nothing.</summary>
    public static void Move(Mod mod, int by)
    {
        int at = IndexOf(mod.Folder);
        int to = at + by;
        if (at < 0 || to < 0 || to >= loadOrder.Count) return;
        loadOrder.RemoveAt(at);
        loadOrder.Insert(to, mod.Folder);
        Save();
    }

    /// <summary>
    /// A failed write is only logged; the in-memory order stands and the file stays behind until
    /// the next successful save.
    /// </summary>
    private static void Save()
    {
        string folder = GameFiles.ModsFolder;
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, LoadOrderFile), loadOrder);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
            || exception is System.Security.SecurityException)
        {
            Debug.LogWarning("Mods: " + LoadOrderFile + " not saved: " + exception.Message);
        }
    }

    /// <summary>
    /// The replacement file of one database item: see <see cref="Replacement(string,string,IReadOnlyList{string})"/>;
    /// <c>null</c> when no mod has one and the game's own archive stands.
    /// </summary>
    public static string DatabaseItem(int id, IReadOnlyList<string> extensions)
    {
        string companion;
        // An empty suffix turns the companion lookup off.
        return DatabaseItem(id, extensions, string.Empty, out companion);
    }

    /// <summary>
    /// <see cref="DatabaseItem(int,IReadOnlyList{string})"/> that also looks for a companion file
    /// beside the replacement: <paramref name="companion"/> is the suffix appended to the item's
    /// name; the companion's path comes back through <paramref name="r_companion"/>, <c>null</c>
    /// when the mod that supplied the item has no such file.
    /// </summary>
    public static string DatabaseItem(int id, IReadOnlyList<string> extensions, string companion,
        out string r_companion)
    {
        // Ids are plain digits, so item 32 is looked for as DATABASE.MW2/32.* in each mod.
        return Replacement(DatabaseRoot, id.ToString(CultureInfo.InvariantCulture), extensions, companion, out
            r_companion);
    }

    /// <summary>
    /// The replacement of one resource: searching the load order from its end, the first mod that has,
    /// under <paramref name="archive"/>, a file named <paramref name="name"/> plus one of
    /// <paramref name="extensions"/>, or a pointer file of that exact name; or <c>null</c>.
    /// </summary>
    public static string Replacement(string archive, string name, IReadOnlyList<string> extensions)
    {
        string companion;
        return Replacement(archive, name, extensions, string.Empty, out companion);
    }

    /// <summary>
    /// <see cref="Replacement(string,string,IReadOnlyList{string})"/> plus the companion lookup (see
    /// <see cref="DatabaseItem(int,IReadOnlyList{string},string,out string)"/>).
    /// </summary>
    private static string Replacement(string archive, string name, IReadOnlyList<string> extensions,
        string companion, out string r_companion)
    {
        r_companion = null;
        IReadOnlyList<string> order = LoadOrder;
        // Searched from the end, so a mod later in the load order wins over earlier ones.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            Mod mod = Find(order[i]);
            string found = mod == null ? null : Replacement(mod, archive, name, extensions);
            if (found != null)
            {
                // The companion counts only from the same mod that supplied the file.
                if (companion.Length > 0)
                {
                    // The companion is looked for beside the item's name, not beside a pointer's
                    // target.
                    string side = Path.Combine(mod.Path, archive, name + companion);
                    if (File.Exists(side)) r_companion = side;
                }
                return found;
            }
        }
        return null;
    }

    private static string Replacement(Mod mod, string archive, string name, IReadOnlyList<string> extensions)
    {
        // The name may hold a sub-folder; the files are looked for in that folder.
        string want = Path.Combine(mod.Path, archive, name);
        string folder = Path.GetDirectoryName(want);
        string prefix = Path.GetFileName(want);
        try
        {
            if (!Directory.Exists(folder)) return null;
            foreach (string candidate in Directory.GetFiles(folder, prefix + "*"))
            {
                string fileName = Path.GetFileName(candidate);
                // A file with exactly the item's name and no extension is a pointer.
                if (string.Equals(fileName, prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // A pointer: the replacement is the path written inside the file, relative to
                    // the pointer's folder.
                    string target = FollowPointer(mod, candidate, extensions);
                    // A bad pointer moves on to this mod's other files, not to the next mod.
                    if (target == null) continue;   // a bad pointer is not the file
                    return target;
                }

                // Otherwise exactly one extension after the name ("32.LUA").
                if (fileName.Length <= prefix.Length || fileName[prefix.Length] != '.'
                    || fileName.IndexOf('.', prefix.Length + 1) >= 0) continue;
                // A wrong extension is logged and skipped. If this mod has nothing else, earlier
                // mods in the order are searched.
                if (!Allowed(candidate, extensions))
                {
                    Debug.LogWarning("Mods: " + candidate + ": not a format that can replace " + archive
                        + "/" + name);
                    continue;
                }
                // Directory.GetFiles returns no fixed order, so with two accepted files the one
                // returned can differ between systems.
                return candidate;
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
            || exception is System.Security.SecurityException)
        {
            Debug.LogWarning("Mods: " + folder + ": " + exception.Message);
        }
        return null;
    }

    /// <summary>
    /// The path a pointer file holds, checked: a pointer names a file inside the mod's folder that
    /// exists and has an accepted extension, or it is not a replacement at all.
    /// </summary>
    private static string FollowPointer(Mod mod, string pointer, IReadOnlyList<string> extensions)
    {
        // A BOM, quotes, NULs and line breaks are trimmed so hand-written pointer files work. A
        // read failure here reaches the caller's catch and ends the search in this mod.
        string text = File.ReadAllText(pointer).Trim('\uFEFF', ' ', '\t', '\r', '\n', '\0', '"');
        // The trailing separator stops a folder "A" from admitting a path inside a sibling "AB".
        string root = Path.GetFullPath(mod.Path).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string target;
        try { target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pointer), text)); }
        catch (Exception exception) when (exception is ArgumentException
            || exception is NotSupportedException || exception is PathTooLongException)
        {
            Debug.LogWarning("Mods: " + pointer + ": not a path (" + exception.Message + ")");
            return null;
        }
        // GetFullPath has already resolved "..", so a pointer leading out of the mod fails this
        // check. Empty text would resolve to the pointer's own folder, so it is rejected too.
        if (text.Length == 0 || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarning("Mods: " + pointer + ": must point to a file inside " + mod.Folder);
            return null;
        }
        if (!File.Exists(target))
        {
            Debug.LogWarning("Mods: " + pointer + ": " + target + " is missing");
            return null;
        }
        // The target may have any name, but it must pass the same extension rule as a direct
        // replacement.
        if (!Allowed(target, extensions))
        {
            Debug.LogWarning("Mods: " + pointer + ": " + target + " is not a format that can replace it");
            return null;
        }
        return target;
    }

    private static bool Allowed(string file, IReadOnlyList<string> extensions)
    {
        string extension = Path.GetExtension(file);
        foreach (string allowed in extensions)
            if (string.Equals(extension, allowed, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
