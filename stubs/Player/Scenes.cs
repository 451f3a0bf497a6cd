// Part of the stand-in for Unity's player: its scenes, which Unity builds in the editor.
// The Player's scene table: what each scene the game loads contains, since the scenes themselves are not in
// the repository. "--scene TypeName" instead hosts one MonoBehaviour of the game on a fresh GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public static class Scenes
    {
        public const string Default = "MainMenu";

        /// <summary>The scenes in the build settings, by index.</summary>
        public static readonly string[] BuildIndex = { "MainMenu", "MainMenu", "Mission", "World", "Briefing", "Debriefing" };

        private static readonly Dictionary<string, Action> Table = new Dictionary<string, Action>
        {
            { "MainMenu", Shell },
            { "World", World },
            // The viewers read the archive themselves; they look at the world through the main camera.
            { "MechViewer", () => { Sun(); MainCamera(); Tool(typeof(MechViewer), false); } },
            { "WorldViewer", () => Tool(typeof(WorldViewer), false, ("environment", Environment()),
                ("freeCamera", MainCamera().AddComponent<FreeCamera>()), ("autoLoad", GameArgument("-world="))) },
            // The prototype's numbered scenes (PrototypeScenes).
            { "Briefing", PrototypeScenes.Briefing },
            { "Mission", PrototypeScenes.Mission },
            { "Debriefing", PrototypeScenes.Debriefing },
            // The tool scenes: each MonoBehaviour with the references it declares; MWOVisualizer opens
            // the archive for the tools that read it without opening it.
            { "TextureViewer", () => Tool(typeof(TextureViewer), false, ("quad", Quad()), ("text", Text())) },
            { "MeshPreview", MeshPreview },
            { "SoundAudition", () => Tool(typeof(SoundAudition), true, ("text", Text())) },
            { "TestMEK", () => Tool(typeof(TestMEK), true) },
            { "RadioVoiceDemo", RadioVoice },
        };

        public static void Build(string name, int index)
        {
            LegacyPrefabs();
            if (name == null && index >= 0 && index < BuildIndex.Length) name = BuildIndex[index];
            if (name != null && Table.TryGetValue(name, out Action build)) { build(); return; }
            Type type = name == null ? null : Player.Game.GetTypes().FirstOrDefault(t => t.Name == name && typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                Debug.LogError("Scene '" + (name ?? index.ToString()) + "' is not in the Player's scene table.");
                return;
            }
            Host(type);
        }

        /// <summary>A tool MonoBehaviour with its serialized fields filled before it wakes, after an
        /// MWOVisualizer when <paramref name="archive"/> is set.</summary>
        private static void Tool(Type type, bool archive, params (string field, object value)[] fields)
        {
            if (archive) Host(typeof(MWOVisualizer));
            GameObject go = new GameObject(type.Name);
            go.SetActive(false);
            Component tool = go.AddComponent(type);
            foreach (var (field, value) in fields)
                type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(tool, value);
            go.SetActive(true);
        }

        /// <summary>The shell: a screen-space canvas scaled to fit the 640x480 panel on the screen, its ShellView and
        /// ShellMain.</summary>
        private static void Shell()
        {
            GameObject shell = new GameObject("Shell", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            shell.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            UnityEngine.UI.CanvasScaler scaler = shell.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640, 480);
            scaler.screenMatchMode = UnityEngine.UI.CanvasScaler.ScreenMatchMode.Expand;
            shell.AddComponent<ShellView>();
            shell.AddComponent<ShellMain>();
        }

        /// <summary>The World scene: WorldScene with its environment and its free camera, which carries the
        /// cockpit camera the cockpit attaches to.</summary>
        private static void World()
        {
            GameObject camera = MainCamera();
            camera.AddComponent<CockpitCamera>();
            Tool(typeof(WorldScene), false, ("environment", Environment()), ("freeCamera", camera.AddComponent<FreeCamera>()));
        }

        /// <summary>The mesh preview: its meshes are MeshLoader parts (UseMesh loads each POLY by the object's name), with
        /// the scene manager's textures and palettes the archive's first world's, as the mech viewer loads them.</summary>
        private static void MeshPreview()
        {
            SceneLoad textures = MechViewer.CreateLegacyHolders();
            Tool(typeof(MeshPreview), true, ("text", Text()), ("meshPrefab", Resources.Load<GameObject>("Prefabs/MeshLoader")));
            MWImporter.PrjFile prj = MWImporter.MWArchive.Instance.Prj;
            foreach (KeyValuePair<string, int> world in SceneModel.ListScenarios(prj).Take(1))
                MechViewer.LoadScenarioTextures(prj, BwdStream.Includes(prj, world.Value), world.Key.Substring(0, 4), textures);
        }

        /// <summary>The legacy loaders' prefabs under Resources/Prefabs, once: MeshLoader (a part: ObjectParams
        /// and UseMesh) and MechLoader (a mech's root: MechLoad, making its parts from MeshLoader); the prototype's
        /// explosion, whose art is not here, a blank object; the soccer announcer's cues (Resources/Soccer), a second
        /// of silence each; the skies' and the caustics' shaders (Resources/Shaders), blank.</summary>
        private static void LegacyPrefabs()
        {
            if (Resources.Load<GameObject>("Prefabs/MechLoader") != null) return;
            GameObject mesh = GameObject.Asset("MeshLoader");
            mesh.AddComponent<ObjectParams>();
            // The part's template materials, blank HDRP/Lit ones: UseMesh copies them for the faces it textures, the first
            // face group's too (loadTexture) rather than take the renderer's.
            UseMesh part = mesh.AddComponent<UseMesh>();
            part.mats = Enumerable.Range(0, 9).Select(i => new Material(Shader.Find("HDRP/Lit")) { name = "MeshLoader " + i }).ToArray();
            part.loadTexture = true;
            GameObject mech = GameObject.Asset("MechLoader");
            MechLoad load = mech.AddComponent<MechLoad>();
            PrototypeScenes.Set(load, "prefab", mesh);
            Resources.Assets["Prefabs/MeshLoader"] = mesh;
            Resources.Assets["Prefabs/MechLoader"] = mech;
            Resources.Assets["Prefabs/Effects/BigExplosionEffect"] = GameObject.Asset("BigExplosionEffect");
            foreach (string cue in new[] { "GameBeginsIn", "1", "2", "3", "4", "5", "Begin", "Resetting", "TeamA_Scores", "TeamB_Scores" })
                Resources.Assets["Soccer/" + cue] = AudioClip.Create(cue, 22050, 1, 22050, false);
            // The skies' compute shaders (their one kernel) and the underwater caustics' shaders, blank placeholders.
            foreach (string sky in new[] { "PvrSky", "MatroxSky" }) Resources.Assets["Shaders/" + sky] = new ComputeShader("Compose") { name = sky };
            foreach (string shader in new[] { "UnderwaterCaustics", "WaterWaves" }) Resources.Assets["Shaders/" + shader] = Shader.Find(shader);
        }

        /// <summary>The radio voice demo, with the squelch samples it reads from the data folder's Resources/RadioVoice:
        /// their art is not here, so each one missing stands in blank, a silent WAV of one sample.</summary>
        private static void RadioVoice()
        {
            string folder = System.IO.Path.Combine(Application.dataPath, "Resources", "RadioVoice");
            System.IO.Directory.CreateDirectory(folder);
            var silent = new System.IO.MemoryStream();
            var wav = new System.IO.BinaryWriter(silent);
            wav.Write("RIFF"u8); wav.Write(38); wav.Write("WAVEfmt "u8); wav.Write(16);
            wav.Write((short)1); wav.Write((short)1); wav.Write(22050); wav.Write(44100); wav.Write((short)2); wav.Write((short)16);
            wav.Write("data"u8); wav.Write(2); wav.Write((short)0);
            foreach (string name in new[] { "RadioClick.wav", "Squelch.wav" })
                if (!System.IO.File.Exists(System.IO.Path.Combine(folder, name))) System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, name), silent.ToArray());
            Tool(typeof(RadioVoiceDemo), false);
        }

        /// <summary>The main camera, tagged as Unity's scenes tag it.</summary>
        private static GameObject MainCamera()
        {
            GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            return camera;
        }

        /// <summary>The world's environment as the game builds one at run time: its sky volume and its sun.</summary>
        private static WorldEnvironment Environment() => WorldEnvironment.CreateRuntime(Sun(), 10f);

        private static Light Sun()
        {
            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            return sun;
        }

        /// <summary>The value of a game argument given as NAME=value, or null.</summary>
        internal static string GameArgument(string prefix) =>
            System.Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);

        private static TextMesh Text() => new GameObject("Text").AddComponent<TextMesh>();

        private static MeshRenderer Quad()
        {
            MeshRenderer quad = new GameObject("Quad").AddComponent<MeshRenderer>();
            quad.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
            return quad;
        }

        /// <summary>A tool scene: the MonoBehaviour on a fresh GameObject named after it.</summary>
        public static MonoBehaviour Host(Type type)
        {
            GameObject go = new GameObject(type.Name);
            return (MonoBehaviour)go.AddComponent(type);
        }
    }
}
