using System.Diagnostics;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Shell
{
    /// <summary>The shell's start: ShellMain as the Player's MainMenu scene runs it, on a game folder a fixture writes.</summary>
    public class ShellStartTests
    {
        /// <summary>A game folder with the main menu's database items and its logo movie.</summary>
        internal static GameFolder Folder()
        {
            var folder = new GameFolder(GameFolder.Archive());
            folder.Write("DATABASE.MW2", ShellData.MainMenu());
            folder.Write("SMK/amwlogo1.smk", ShellData.Smk(320, 100, 10, 100));
            return folder;
        }

        /// <summary>The Player booted on its default scene and run for some frames.</summary>
        internal static Player.Player Boot(int frames, params string[] args)
        {
            Player.Player player = Player.Player.Parse(args);
            player.Boot();
            Run(player, frames);
            return player;
        }

        internal static void Run(Player.Player player, int frames)
        {
            for (int i = 0; i < frames; i++) player.Frame();
        }

        /// <summary>Frames until <paramref name="done"/> holds, for a minute at most: a scene's load budgets wall-clock
        /// time per frame and waits on thread-pool tasks, and the network on other threads, while the Player's frames
        /// take no time of their own. <paramref name="between"/> runs after each frame.</summary>
        internal static void RunUntil(Player.Player player, Func<bool> done, Action between = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(1);
                player.Frame();
                between?.Invoke();
            }
        }

        /// <summary>The messages logged while it runs.</summary>
        internal static List<string> Logged(Action run)
        {
            var logged = new List<string>();
            Application.LogCallback log = (text, stack, type) => logged.Add(type + ": " + text);
            Application.logMessageReceived += log;
            try { run(); }
            finally { Application.logMessageReceived -= log; }
            return logged;
        }

        [Fact]
        public void MainMenuComesUpOnAGoodFolder()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            ShellMain shell = ShellMain.Instance;
            Assert.False(player.Quit);
            // The background's palette is the PCX's, taken to six bits a gun.
            Assert.Equal(new Color32(255, 255, 255, 255), shell.View.Palette[1]);
            Assert.True(ShellVideo.IsPlaying(0));
            Assert.NotNull(GameObject.Find("v1.0"));
            Assert.NotNull(GameObject.Find("Net lobby button"));
            AudioSource intro = Assert.Single(shell.GetComponents<AudioSource>());
            Assert.True(intro.isPlaying && !intro.loop);
            Assert.Equal(120 / 127f, intro.volume, 3);

            // The intro chime (0.2 s) plays through, then the music loops, fading in.
            Run(player, 20);
            AudioSource music = shell.GetComponents<AudioSource>()[1];
            Assert.True(music.isPlaying && music.loop);
            Run(player, 60);
            Assert.Equal(30 / 127f, music.volume, 3);

            // The pointer over a button brings up its caption.
            player.Apply("move 320 130");
            Run(player, 1);
            Assert.NotNull(GameObject.Find("TRIALS OF GRIEVANCE"));

            string shot = Path.Combine(folder.Root, "menu.png");
            player.Apply("shot " + shot);
            var png = new Texture2D(2, 2);
            Assert.True(png.LoadImage(File.ReadAllBytes(shot)));
            // The grid's top-left square is colour 16; the logo movie at (111, 33) is blank, colour 0.
            Assert.Equal(new Color32(4, 8, 16, 255), (Color32)png.GetPixel(5, 474));
            Assert.Equal(new Color32(0, 0, 0, 255), (Color32)png.GetPixel(200, 400));
        }

        [Fact]
        public void AFolderMissingFilesIsRefusedWithEveryProblemItLacks()
        {
            using var folder = Folder();
            File.Delete(Path.Combine(folder.Game, "ARCHJF.MW2"));
            Directory.Delete(Path.Combine(folder.Game, "SMK"), true);
            Player.Player player = null;
            List<string> logged = Logged(() => player = Boot(3));
            Assert.True(player.Quit);
            Assert.Equal(new[] { "Error: ShellMain: the game folder '" + folder.Game + "' lacks SMK\\", "Error: ShellMain: the game folder '" + folder.Game + "' lacks ARCHJF.MW2" },
                logged.Where(l => l.Contains("ShellMain")));
            Assert.DoesNotContain(logged, l => l.StartsWith("Exception") && !l.Contains("user32"));
        }

        [Fact]
        public void TheCommandLineChoosesTheGameTheEditionAndTheFolder()
        {
            using var folder = Folder();
            File.Delete(Path.Combine(folder.Data, "gamefolder.txt"));
            var (code, errors) = RunPlayer(folder, "--frames", "5", "-edition=Pentium", "-gamefolder=" + folder.Game);
            Assert.Equal(0, code);
            Assert.DoesNotContain("ShellMain", errors);
            string kept = File.ReadAllText(Path.Combine(folder.Data, "gamefolder.txt"));
            Assert.Contains("last=Pentium", kept);
            Assert.Contains("[Pentium]\r\npath=" + folder.Game, kept);

            // Ghost Bear's Legacy asks for files the classic folder lacks; the start ends by itself.
            (code, errors) = RunPlayer(folder, "--frames", "100000", "-game=GBL", "-gamefolder=" + folder.Game);
            Assert.Equal(0, code);
            Assert.Contains("lacks DBSOUND.MW2", errors);
            Assert.Contains("lacks GAMEKEY.MAP", errors);
        }

        /// <summary>The Player run as the program, on the fixture's data folder.</summary>
        internal static (int code, string errors) RunPlayer(GameFolder folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Player.Player).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["MW2RT_DATA"] = folder.Data;
            using Process process = Process.Start(start);
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            output.Wait();
            return (process.ExitCode, errors);
        }
    }
}
