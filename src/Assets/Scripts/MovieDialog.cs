using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

/// <summary>
/// The movie playback dialog of the window menu (MercsMenu.MoviePlayback in Mercenaries): a button for each SMK movie the
/// game's SMK folder holds, in a scrolled list.  The one picked plays alone over the panel through ShellVideo, the
/// screens and their music held until it ends or a click or a key cuts it short. The missions recorded as movies
/// (Lockstep.Movies) follow the SMK movies; the one picked plays back in the World scene.
/// </summary>
public static class MovieDialog
{
    private const int MovieBase = 100;
    private const float RowHeight = 14;
    private const float ViewHeight = 112;

    public static void Open()
    {
        List<string> movies = Movies();
        List<FileInfo> recorded = Lockstep.Movies();
        ShellDialog.Template box = new ShellDialog.Template { caption = "MOVIE PLAYBACK", x = 100, y = 40, width = 200, height = ViewHeight + 32 }
            .BeginScroll(8, ViewHeight);
        for (int i = 0; i < movies.Count; i++)
        {
            box.Button(MovieBase + i, movies[i], 10, i * RowHeight, 170, 12);
        }
        for (int i = 0; i < recorded.Count; i++)
        {
            box.Button(MovieBase + movies.Count + i, Path.GetFileNameWithoutExtension(recorded[i].Name), 10, (movies.Count + i) * RowHeight, 170, 12);
        }
        box.EndScroll().Button(ShellDialog.IdOk, "Close", 75, ViewHeight + 14, 50, 14, true);

        ShellDialog.Open(box, null, (dialog, id) =>
        {
            dialog.End(0);
            if (id >= MovieBase && id < MovieBase + movies.Count) Play(movies[id - MovieBase]);
            else if (id >= MovieBase + movies.Count && id < MovieBase + movies.Count + recorded.Count) PlayRecorded(recorded[id - MovieBase - movies.Count].FullName);
            return true;
        }, null);
    }

    /// <summary>The movies of the SMK folder, by name.</summary>
    private static List<string> Movies()
    {
        List<string> movies = new List<string>();
        string folder = GameFiles.Locate("SMK");
        if (folder == null || !GameFs.DirectoryExists(folder)) return movies;
        foreach (string file in GameFs.GetFiles(folder, "*.smk")) movies.Add(Path.GetFileNameWithoutExtension(file).ToLowerInvariant());
        movies.Sort(StringComparer.Ordinal);
        return movies;
    }

    /// <summary>A recorded mission played back in the World scene; what is wrong with the file is said instead.</summary>
    private static void PlayRecorded(string path)
    {
        if (Lockstep.LoadMovie(path, out string problem)) SceneManager.LoadScene("World");
        else ShellDialog.ShowMessage(problem);
    }

    /// <summary>Plays the movie over everything, running in the screens' place until it is over.</summary>
    private static void Play(string name)
    {
        ShellMain shell = ShellMain.Instance;
        int slot = ShellVideo.PlayInFreeSlot(name, 0, 0, ShellVideo.FullScreen);
        if (slot < 0) return;
        shell.HoldBackgroundMusic(true);
        Action<bool> watch = null;
        watch = running =>
        {
            if (running && ShellVideo.IsPlaying(slot) && !shell.Mouse.LeftPressed && ShellKeyboard.PollKey() == 0) return;
            ShellVideo.Close(slot);
            shell.UnregisterMenuFunction(watch);
            shell.HoldBackgroundMusic(false);
        };
        shell.RegisterMenuFunction(watch);
    }
}
