// Stand-in for Unity's runtime services as the game calls them: Time, Debug, Application (folders under the
// Player's data folder), Screen, PlayerPrefs (kept in a file), Resources, TextAsset, the script attributes, and
// SceneManager (the Player builds each scene the game loads).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)]
    public class MinAttribute : Attribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field)]
    public class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { this.order = order; } public int order { get; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public static class Time
    {
        public const float Step = 1f / 60f;
        private static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();
        private static double s_Time, s_Unscaled;

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        private static double s_LevelStart;

        internal static void ResetClock()
        {
            s_Time = s_Unscaled = 0; frameCount = 0; fixedTime = 0; timeScale = 1f; deltaTime = unscaledDeltaTime = 0;
        }

        /// <summary>The Player runs at a fixed 1/60 s a frame.</summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            deltaTime = Step * timeScale;
            s_Unscaled += Step;
            s_Time += deltaTime;
        }

        internal static void LevelLoaded() { s_LevelStart = s_Time; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }

        internal static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ") + text);
            Application.RaiseLog(text, message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        /// <summary>The Player's data folder: MW2RT_DATA, else MW2RT_Data beside the Player.</summary>
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("MW2RT_DATA");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(AppContext.BaseDirectory, "MW2RT_Data");
                return Path.GetFullPath(root);
            }
        }

        private static string Folder(params string[] parts)
        {
            string path = Path.Combine(new[] { Root }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path.Replace('\\', '/');
        }

        public static string dataPath => Folder("Data");
        public static string persistentDataPath => Folder("Persistent");
        public static string streamingAssetsPath => Folder("Data", "StreamingAssets");
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static string version => "1.0";
        public static string productName => "MW2RT";
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (Engine.QuitRequested) return;
            Engine.QuitRequested = true;
            Engine.ExitCode = exitCode;
            quitting?.Invoke();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct DisplayInfo
    {
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 640;
        public static int height { get; internal set; } = 480;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = width, height = height, refreshRate = currentResolution.refreshRateRatio, workArea = new RectInt(0, 0, width, height), name = "Player" };
    }

    /// <summary>PlayerPrefs, kept in PlayerPrefs.txt in the data folder: a line per key, "key=type:value".</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> s_Values;
        private static string FilePath => Path.Combine(Application.Root, "PlayerPrefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) s_Values[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
                    }
                return s_Values;
            }
        }

        internal static void Forget() { s_Values = null; }

        private static void Set(string key, string value) { Values[key] = value; Save(); }
        public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s:" + value);
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out string v) && v.StartsWith("i:") && int.TryParse(v.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out string v) && v.StartsWith("s:") ? v.Substring(2) : defaultValue;
        public static void Save()
        {
            Directory.CreateDirectory(Application.Root);
            File.WriteAllLines(FilePath, Values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(m_Bytes);
        public override string ToString() => text;
    }

    /// <summary>Resources: the project's prefabs the Player's scene table holds (Assets), then a file under the data
    /// folder's Resources/ answers Load for a TextAsset; anything else, or a path with nothing there, gives null,
    /// as in Unity.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        private static string Find(string path)
        {
            string dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            string file = Path.GetFileName(path);
            return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == file);
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (Assets.TryGetValue(path, out Object asset) && type.IsInstanceOfType(asset)) return asset;
            string file = Find(path);
            if (file == null) return null;
            if (type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public string name => SceneManager.NameOf(m_Handle);
        public int buildIndex => SceneManager.IndexOf(m_Handle);
        public bool IsValid() => m_Handle != 0;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        private static readonly List<(string name, int index)> s_Loaded = new List<(string, int)> { ("", -1) };
        internal static int ActiveHandle { get; private set; }
        /// <summary>The scenes in the build, by index; set by the Player.</summary>
        internal static string[] BuildScenes = new string[0];

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static string NameOf(int handle) => handle > 0 && handle < s_Loaded.Count ? s_Loaded[handle].name : "";
        internal static int IndexOf(int handle) => handle > 0 && handle < s_Loaded.Count ? s_Loaded[handle].index : -1;

        internal static void SetActive(string name, int index)
        {
            Scene old = GetActiveScene();
            if (name == null && index >= 0 && index < BuildScenes.Length) name = BuildScenes[index];
            if (index < 0 && name != null) index = Array.IndexOf(BuildScenes, name);
            s_Loaded.Add((name ?? index.ToString(), index));
            ActiveHandle = s_Loaded.Count - 1;
            if (old.IsValid()) Raise(sceneUnloaded, old);
            Raise(activeSceneChanged, old, GetActiveScene());
            Time.LevelLoaded();
        }

        internal static void RaiseLoaded() => Raise(sceneLoaded, GetActiveScene(), LoadSceneMode.Single);

        /// <summary>Runs each handler of a scene event; one that throws is logged, as Unity logs it, and the others run.</summary>
        private static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { handler.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        /// <summary>A fresh start of the player: no handlers from the last one.</summary>
        internal static void ForgetHandlers()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Engine.PendingScene = sceneName; Engine.PendingSceneIndex = -1; }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { Engine.PendingScene = null; Engine.PendingSceneIndex = sceneBuildIndex; }
    }
}
