using System.IO;
using UnityEngine;

/// <summary>
/// The campaign files the LZR prj's wrapper reads — and how to find
/// their bytes, whether they sit in the original game's folders on
/// disk or are embedded in the prj itself.
/// </summary>
public static class MercsFiles
{
    /// <summary>
    /// Returns null when neither the prj nor either loose location has the file. A loose file that
    /// cannot be read is skipped rather than thrown.
    /// </summary>
    public static byte[] Bwd(string name)
    {
        // The LZR prj's own chunks are authoritative — a stale loose
        // .bwd left in the data folder must not shadow what the prj carries.
        ShellMain shell = ShellMain.Instance;
        // Without a running shell there is no prj to read, so only the loose files count.
        byte[] prj = shell != null ? ShellBwd.GetResource(shell.Prj, name, 14) : null;
        if (prj != null) return prj;
        // The sim folder is tried before the general search, so a copy there wins over any other.
        foreach (string path in new[]
        {
            GameFiles.SimFile(name + ".BWD"),
            GameFiles.Locate(name + ".BWD"),
        })
            try
            {
                if (GameFs.FileExists(path)) return GameFs.ReadAllBytes(path);
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        return null;
    }

    /// <summary>
    /// The same two loose-file places <see cref="Bwd"/> reads, without
    /// the LZR prj chunk that shadows them.
    /// </summary>
    public static byte[] LooseBwd(string name)
    {
        foreach (string path in new[]
        {
            GameFiles.SimFile(name + ".BWD"),
            GameFiles.Locate(name + ".BWD"),
        })
            try
            {
                if (GameFs.FileExists(path)) return GameFs.ReadAllBytes(path);
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        return null;
    }

    /// <summary>
    /// Removes the files an old game generated: the renumbered mer.mek
    /// copies, the star directory's .bwd files and its mw2logo*.cel files.
    /// </summary>
    public static void DeleteGeneratedFiles()
    {
        // One failure ends the whole sweep: files after the one that failed are left in place, and
        // only a warning is logged.
        try
        {
            string dir = GameFiles.MekFolder;
            // The five-'?' pattern matches names of five characters followed by mer.mek, the shape
            // MerName and Renumber produce.
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "?????mer.mek"))
                    File.Delete(file);
            // The star directory is the folder that holds userstar.bwd. Every .bwd in it is
            // removed, userstar.bwd included.
            string mw2 = Path.GetDirectoryName(GameFiles.SimFile("userstar.bwd"));
            foreach (string file in Directory.GetFiles(mw2, "*.bwd")) File.Delete(file);
            // Only mw2logo0.cel through mw2logo9.cel are looked for.
            for (int i = 0; i < 10; i++)
            {
                string logo = Path.Combine(mw2, "mw2logo" + i + ".cel");
                if (File.Exists(logo)) File.Delete(logo);
            }
        }
        catch (IOException ex)
        {
            UnityEngine.Debug.LogWarning("MercsFiles: could not delete an old game's files: " + ex.Message);
        }
        catch (System.UnauthorizedAccessException ex)
        {
            UnityEngine.Debug.LogWarning("MercsFiles: could not delete an old game's files: " + ex.Message);
        }
    }
}
