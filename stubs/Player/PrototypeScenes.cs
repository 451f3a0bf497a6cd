// Part of the stand-in for Unity's player: the prototype's scenes, which Unity builds in the editor.
// The Player's table entries for the older GameObject prototype's numbered scenes, since the scenes themselves are
// not in the repository: the briefing (build index 4), the mission (2) and the debriefing (5), each with the objects
// its scripts look up by name, and the "Manager" whose BaseBWD names the mission, kept across them. The scenes'
// uGUI buttons are stood in for by SceneButton: a screen rectangle that runs the screen's button method on a click.
using System;
using UnityEngine;

namespace Player
{
    public static class PrototypeScenes
    {
        /// <summary>The mission without -mission=NAME: the first of DebriefingScreen's Clan Jade Falcon missions.</summary>
        private const string FirstMission = "PINK";

        /// <summary>BriefingScreen with its text and sound, SITUATION and LAUNCH along the bottom.</summary>
        public static void Briefing()
        {
            Manager();
            BriefingScreen screen = (BriefingScreen)Screen(typeof(BriefingScreen));
            SceneButton.Add("SITUATION", new RectInt(20, 10, 120, 30), screen.SituationButton);
            SceneButton.Add("LAUNCH", new RectInt(500, 10, 120, 30), screen.LaunchButton);
        }

        /// <summary>DebriefingScreen with its text and sound, and LAUNCH (the next mission's briefing).</summary>
        public static void Debriefing()
        {
            Manager();
            DebriefingScreen screen = (DebriefingScreen)Screen(typeof(DebriefingScreen));
            SceneButton.Add("LAUNCH", new RectInt(500, 10, 120, 30), screen.LaunchButton);
        }

        /// <summary>The mission: SceneLoad, MissionTracker and TargetManager on "SceneLoader" (tagged as UseMesh finds it),
        /// with the objects SceneLoad declares (its nav mesh surface, prefabs, ground and escape menu) and those the
        /// mission's scripts look up by name or tag (the target camera and texts, the reticle, the main camera). They
        /// wake together, as a scene's objects do, under one root.</summary>
        public static void Mission()
        {
            Manager();
            GameObject scene = new GameObject("Mission");
            scene.SetActive(false);
            GameObject prefabs = Child("Prefabs", scene);
            prefabs.SetActive(false);
            Child("Main Camera", scene, typeof(Camera)).tag = "MainCamera";
            Child("TargetCamera", scene, typeof(Camera));
            Child("Target Name", scene, typeof(TMPro.TextMeshPro));
            Child("Target Description", scene, typeof(TMPro.TextMeshPro));
            Child("ReticleCorner", scene, typeof(TargetCornerReticleDrawer)).tag = "Target Box";

            GameObject loader = Child("SceneLoader", scene, typeof(AudioSource));
            loader.tag = "SceneManager";
            SceneLoad load = loader.AddComponent<SceneLoad>();
            load.navMeshSurface = loader.AddComponent<UnityEngine.AI.NavMeshSurface>();
            // A world object or a mech's part: the legacy loaders' MeshLoader, whose UseMesh gives it its shape and
            // the shape to its MeshCollider, which the target search and the weapons' shots meet.
            GameObject part = Resources.Load<GameObject>("Prefabs/MeshLoader");
            Set(load, "prefab", part);
            Set(load, "rootPrefab", Child("Root", prefabs, typeof(ObjectParams)));
            load.groundPrefab = Child("Ground", prefabs);
            // A mech without a prefab of its own: its parts loaded from the chassis BWD, its torso and eye point.
            load.mechLoader = Child("Mech Loader", prefabs, typeof(AudioSource), typeof(WalkCycleTarget), typeof(MechLoad));
            Set(load.mechLoader.GetComponent<MechLoad>(), "prefab", part);
            WalkCycleTarget walker = load.mechLoader.GetComponent<WalkCycleTarget>();
            walker.torso = Child("Torso", load.mechLoader).transform;
            walker.firstPersonCam = Child("Eye", walker.torso.gameObject).transform;
            load.escapeMenuObj = Child("Escape Menu", scene);
            load.escapeMenuObj.SetActive(false);
            loader.AddComponent<MissionTracker>().descriptionDisplay = Child("Objectives", scene, typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            loader.AddComponent<TargetManager>();
            scene.SetActive(true);
        }

        /// <summary>An object of the scene, its components added once it is under the scene's root.</summary>
        private static GameObject Child(string name, GameObject parent, params Type[] components)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            foreach (Type component in components) go.AddComponent(component);
            return go;
        }

        /// <summary>A [SerializeField] private field, as the scene sets it.</summary>
        internal static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>The "Manager" with BaseBWD, made once and kept across scenes: -mission=NAME names its mission.</summary>
        private static void Manager()
        {
            if (GameObject.Find("Manager") != null) return;
            GameObject manager = new GameObject("Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<BaseBWD>().baseBWD = Scenes.GameArgument("-mission=")?.ToUpperInvariant() ?? FirstMission;
        }

        /// <summary>A briefing or debriefing screen: its text on "Briefing (TMP)", set before it wakes, and its sound.</summary>
        private static MonoBehaviour Screen(Type type)
        {
            TMPro.TextMeshProUGUI text = new GameObject("Briefing (TMP)", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            GameObject go = new GameObject(type.Name);
            go.SetActive(false);
            go.AddComponent<AudioSource>();
            MonoBehaviour screen = (MonoBehaviour)go.AddComponent(type);
            type.GetField("briefingText").SetValue(screen, text);
            go.SetActive(true);
            return screen;
        }
    }

    /// <summary>Stands in for a scene's uGUI Button: a click inside its screen rectangle (pixels from the bottom-left)
    /// runs its method.</summary>
    public sealed class SceneButton : MonoBehaviour
    {
        private RectInt m_Area;
        private Action m_Click;

        public static void Add(string name, RectInt area, Action click)
        {
            SceneButton button = new GameObject(name).AddComponent<SceneButton>();
            button.m_Area = area;
            button.m_Click = click;
        }

        private void Update()
        {
            Vector3 pointer = Input.mousePosition;
            if (Input.GetMouseButtonDown(0) && m_Area.Contains(new Vector2Int((int)pointer.x, (int)pointer.y))) m_Click();
        }
    }
}
