// Stand-in for Unity's player: the program's start. It does Unity's part and no more: runs the game's
// [RuntimeInitializeOnLoadMethod] methods in Unity's order, builds the first scene from the scene table, then
// runs frames at a fixed 1/60 s until Application.Quit or --frames N, feeding the input script. With --realtime the
// frames keep to the wall clock, sixty a second, as Unity's player does (two Players on a network keep time so).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public sealed class Player
    {
        /// <summary>The game's assembly, where the initialize methods and the scenes' MonoBehaviours are.</summary>
        public static readonly Assembly Game = typeof(MechWarriorGames).Assembly;

        private readonly SortedDictionary<int, List<string>> m_Script = new SortedDictionary<int, List<string>>();
        public int Frames { get; private set; } = -1;
        /// <summary>Frames paced to the wall clock, 1/60 s each, rather than run as fast as they go.</summary>
        public bool RealTime { get; private set; }
        public string Scene { get; private set; } = Scenes.Default;
        /// <summary>Arguments the Player did not take: the game's own options.</summary>
        public List<string> GameArguments { get; } = new List<string>();
        public int FrameNumber { get; private set; }
        public bool Quit => Engine.QuitRequested;
        public int ExitCode => Engine.ExitCode;

        /// <summary>Takes the Player's options out of the command line; the rest stay for the game.</summary>
        public static Player Parse(string[] args)
        {
            Player p = new Player();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--scene": p.Scene = args[++i]; break;
                    case "--frames": p.Frames = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--realtime": p.RealTime = true; break;
                    case "--input": p.LoadScript(File.ReadAllLines(args[++i])); break;
                    case "--screen":
                        string[] wh = args[++i].Split('x');
                        Screen.SetResolution(int.Parse(wh[0], CultureInfo.InvariantCulture), int.Parse(wh[1], CultureInfo.InvariantCulture), false);
                        break;
                    default: p.GameArguments.Add(args[i]); break;
                }
            }
            return p;
        }

        public void LoadScript(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int space = line.IndexOf(' ');
                int frame = int.Parse(space < 0 ? line : line.Substring(0, space), CultureInfo.InvariantCulture);
                if (!m_Script.TryGetValue(frame, out List<string> list)) m_Script[frame] = list = new List<string>();
                list.Add(space < 0 ? "" : line.Substring(space + 1));
            }
        }

        /// <summary>A fresh start: forgets every object, runs the initialize methods, builds the first scene.</summary>
        public void Boot()
        {
            Engine.Reset();
            PlayerPrefs.Forget();
            // The project's Logs folder beside the data folder, as the editor keeps one.
            Directory.CreateDirectory(Path.Combine(Application.dataPath, "..", "Logs"));
            Engine.SceneBuilder = Scenes.Build;
            UnityEngine.SceneManagement.SceneManager.BuildScenes = Scenes.BuildIndex;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            UnityEngine.SceneManagement.SceneManager.SetActive(Scene, -1);
            Scenes.Build(Scene, -1);
            UnityEngine.SceneManagement.SceneManager.RaiseLoaded();
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            FrameNumber = 0;
        }

        private static void RunInitializers(RuntimeInitializeLoadType when)
        {
            Type[] types;
            try { types = Game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || attr.loadType != when || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
        }

        /// <summary>One frame: the input script's lines for it, then the engine's frame.</summary>
        public void Frame()
        {
            FrameNumber++;
            if (m_Script.TryGetValue(FrameNumber, out List<string> lines))
                foreach (string line in lines) Apply(line);
            if (!Quit) Engine.Frame();
        }

        /// <summary>Runs frames until Application.Quit or the frame limit; gives the exit code.</summary>
        public int Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int first = FrameNumber;
            while (!Quit && (Frames < 0 || FrameNumber < Frames))
            {
                Frame();
                double ahead = (FrameNumber - first) * Time.Step - clock.Elapsed.TotalSeconds;
                if (RealTime && ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            return Quit ? ExitCode : 0;
        }

        public void Apply(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            switch (w[0])
            {
                case "key":
                    Key key = (Key)Enum.Parse(typeof(Key), w[1], true);
                    if (w.Length > 2 && w[2] == "down") InputState.KeyDown(key);
                    else if (w.Length > 2 && w[2] == "up") InputState.KeyUp(key);
                    else InputState.Press(key);
                    break;
                case "move": InputState.Move(F(w[1]), F(w[2])); break;
                case "click":
                    int button = w.Contains("right") ? 1 : 0;
                    InputState.Move(F(w[1]), F(w[2]));
                    if (w.Contains("down")) InputState.ButtonDown(button);
                    else if (w.Contains("up")) InputState.ButtonUp(button);
                    else InputState.Click(F(w[1]), F(w[2]), button);
                    break;
                case "type": InputState.Type(line.Substring(line.IndexOf("type", StringComparison.Ordinal) + 5)); break;
                case "shot": Screenshot.Write(line.Substring(line.IndexOf("shot", StringComparison.Ordinal) + 5).Trim()); break;
                case "quit": Application.Quit(); break;
                default: throw new FormatException("Unknown input line: " + line);
            }
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public static int Main(string[] args)
        {
            Player player = Parse(args);
            // The game reads only its own options from the command line: the Player's are taken off it.
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new[] { Environment.GetCommandLineArgs()[0] }.Concat(player.GameArguments).ToArray());
            player.Boot();
            return player.Run();
        }
    }
}
