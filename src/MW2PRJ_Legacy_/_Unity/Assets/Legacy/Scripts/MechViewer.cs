/*
 * A developer viewer that opens a PRJ game archive, lists its level files and animated mech
 * models, and shows one of three things: a single mech, one scene model of the selected level, or
 * the whole built level. Every path runs OpenArchive, then LoadWorld (scenario textures and scene
 * list), then LoadCurrent, which dispatches on the scene mode. The prj, the shared SceneLoad
 * texture holder, the model root and the wholeWorld root are shared by all loaders. Each
 * single-model load first calls LeaveWholeWorld so the fly camera, ground, sun and clip planes are
 * back in orbit-view state. An IMGUI panel drives every selection, while Update feeds throttle and
 * reverse to the mech's motion player and places the orbit camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MWImporter;
using MWImporter.BWD;

/// <summary>
/// Developer tool to spawn a mech (or a scene .BWD) in the initial scene and play it.
/// </summary>
public sealed class MechViewer : MonoBehaviour
{
    /// <summary>
    /// Used only on the first open, as a case-insensitive prefix of a level file name.
    /// </summary>
    [SerializeField] private string startWorld = "AMY_";
    /// <summary>
    /// Used only on the first open, matched case-insensitively against the whole mech name.
    /// </summary>
    [SerializeField] private string startMech = "TIMBRWLF.BWD";
    [SerializeField] private Material groundMaterial;

    /// <summary>
    /// The second archive the switch button alternates with GameFiles.Prj.
    /// </summary>
    private const string DosPrj = @"D:/UnityProjects/MW2/MSDOS/MECH2/MW2.PRJ";
    private PrjFile prj;
    /// <summary>
    /// True while the archive at DosPrj is open; flipped only after a switch succeeds.
    /// </summary>
    private bool dos;
    /// <summary>
    /// Level files (*SCN1.BWD) of the open archive, sorted by name.
    /// </summary>
    private List<KeyValuePair<string, int>> worlds;
    private List<KeyValuePair<string, int>> mechs;
    /// <summary>
    /// Indexes into worlds and mechs; OpenArchive clamps a failed lookup to 0 and Step wraps them,
    /// so they stay in range whenever the lists are non-empty.
    /// </summary>
    private int world = 0;
    private int mech = 0;
    /// <summary>
    /// Faction given to the loaded model, 0 to 9.
    /// </summary>
    private int faction;
    /// <summary>
    /// Same value as the whole-level mode of scene below.
    /// </summary>
    private const int WholeWorld = -2;
    /// <summary>
    /// Name and id pairs from SceneModel.ListScenes for the current level's include tree; rebuilt
    /// by every LoadWorld.
    /// </summary>
    private List<KeyValuePair<string, int>> scenes = new List<KeyValuePair<string, int>>();
    /// <summary>
    /// scene = -1: only the selected mech model;
    /// scene = -2: the whole level;
    /// scene >= 0: index of the selected scene.
    /// </summary>
    private int scene = -1;
    /// <summary>
    /// Created once in Start and emptied by each ResetLegacyState; while it holds no textures,
    /// LoadScene and LoadMech load nothing.
    /// </summary>
    private SceneLoad textures;
    /// <summary>
    /// Root of the single mech or scene model; destroyed before any other load replaces it.
    /// </summary>
    private GameObject model;
    /// <summary>
    /// Slider value from 0 to 1, turned into a motion-player throttle in Update.
    /// </summary>
    private float throttle;
    private bool reverse;
    private string error;
    /// <summary>
    /// Why the last archive switch failed; cleared when an archive opens.
    /// </summary>
    private string notice;
    // Frame the camera on a newly loaded model once its renderers exist.
    private bool framed;
    /// <summary>
    /// Orbit camera state: Update puts the camera distance units back from target along the yaw and
    /// pitch rotation.
    /// </summary>
    private float yaw = 210f;
    private float pitch = 15f;
    private float distance = 25f;
    private Vector3 target = new Vector3(0f, 6f, 0f);
    private readonly SantaHatAuthoring santaHat = new SantaHatAuthoring();
    private Vector2 listScroll;
    private Vector2 sceneScroll;
    private Vector2 gotoScroll;
    private Vector2 worldScroll;
    private bool worldListOpen;
    /// <summary>
    /// Non-null only while the whole level is built.
    /// </summary>
    private SceneModel wholeWorld;
    /// <summary>
    /// Created on the first whole-world load and then kept; LeaveWholeWorld only hides it.
    /// </summary>
    private WorldEnvironment worldLook;
    private FreeCamera freeCamera;
    private GameObject ground;
    private Light sun;
    /// <summary>
    /// Orbit-view sun and clip-plane values, captured when the fly camera turns on and restored
    /// when it turns off.
    /// </summary>
    private Quaternion sunRotation;
    private float sunIntensity;
    private float nearPlane;
    private float farPlane;
    private Color sunColor;
    /// <summary>
    /// -1 keeps the level's own time of day; 0 to 4 index WorldEnvironment.PhaseNames.
    /// </summary>
    private int worldPhase = -1;

    private void Start()
    {
        // With no game folder the viewer stops here, and OnGUI shows only this error.
        if (!GameFiles.Valid) { error = "No game folder (gamefolder.txt)."; return; }
        SimLoop.Ensure();
        textures = CreateLegacyHolders();
        MakeGround();
        if (Camera.main != null)
        {
            // Added disabled; only whole-world mode turns it on.
            freeCamera = Camera.main.gameObject.AddComponent<FreeCamera>();
            freeCamera.enabled = false;
        }
        // worlds and mechs are still null, so OpenArchive takes the names from startWorld and
        // startMech.
        OpenArchive(GameFiles.Prj);
    }

    /// <summary>
    /// Open a PRJ archive and rebuild both rosters, reselecting the current world and mech by name.
    /// On the very first open the names come from the serialized fields.
    /// </summary>
    private bool OpenArchive(string p_path)
    {
        // Captured before the new archive replaces the rosters, so the same world and mech are
        // selected again in it.
        string worldName = worlds != null && worlds.Count > 0 ? worlds[world].Key : startWorld;
        string mechName = mechs != null && mechs.Count > 0 ? mechs[mech].Key : startMech;
        try
        {
            // A missing file is reported in notice and returns false before any viewer state is
            // touched.
            if (!GameFs.FileExists(p_path)) throw new System.IO.FileNotFoundException("not found");
            MWArchive.Instance.Open(p_path);
        }
        catch (Exception exc) { notice = "Couldn't open " + p_path + ": " + exc.Message; return false; }
        notice = null;
        // The old archive's scene belongs to it: tear both down before the state is reset.
        LeaveWholeWorld(false);
        if (model != null) Destroy(model);
        model = null;
        // Scene indices belong to the old archive's level, so the viewer falls back to mech mode.
        scene = -1;
        prj = ResetLegacyState(textures);
        worlds = new List<KeyValuePair<string, int>>();
        // Only BWD resources whose names end in SCN1.BWD count as levels, stored in upper case.
        foreach (int id in prj.GetResourceIds("BWD"))
        {
            string name = prj.GetResourceName("BWD", id);
            if (name != null && name.EndsWith("SCN1.BWD", StringComparison.OrdinalIgnoreCase))
                worlds.Add(new KeyValuePair<string, int>(name.ToUpper(), id));
        }
        // Ordinal sort keeps the roster order independent of culture.
        worlds.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        mechs = MechModel.ListAnimated(prj);
        // FindIndex gives -1 when no name matches and Max turns that into 0; for example
        // startWorld "AMY_" selects the first level whose name starts with it, or else the first
        // level.
        world = Mathf.Max(0, worlds.FindIndex(w => w.Key.StartsWith(worldName, StringComparison.OrdinalIgnoreCase)));
        mech = Mathf.Max(0, mechs.FindIndex(m => string.Equals(m.Key, mechName, StringComparison.OrdinalIgnoreCase)));
        LoadWorld();
        return true;
    }

    /// <summary>
    /// Loads the selected level's scenario textures and scene list, then reloads whatever mode
    /// scene selects.
    /// </summary>
    private void LoadWorld()
    {
        if (worlds.Count == 0) return;
        List<int> tree = BwdStream.Includes(prj, worlds[world].Value);
        // The first four characters of the level name are passed as the scenario prefix; names end
        // in SCN1.BWD, so they always have at least eight.
        LoadScenarioTextures(prj, tree, worlds[world].Key.Substring(0, 4), textures);
        scenes = SceneModel.ListScenes(prj, tree);
        // A scene index past the new level's list falls back to mech mode; -2 is never reset here.
        if (scene >= scenes.Count) scene = -1;
        LoadCurrent();
    }

    /// <summary>
    /// Public and static so other code can load a level's textures into a SceneLoad; the palette
    /// defaults to the standard day palette.
    /// </summary>
    public static void LoadScenarioTextures(
        PrjFile p_prj, List<int> p_tree, string p_prefix, SceneLoad p_textures,
        MWImporter.BWD.BWDPalg.PaletteID p_palette = MWImporter.BWD.BWDPalg.PaletteID.DAY_STANDARD)
    {
        // The load is a stepped enumerator; run it to the end here.
        LoadSteps.Drain(ScenarioTextures.Load(p_prj, p_tree, p_prefix, p_textures, p_palette, null));
    }

    /// <summary>
    /// For every loose .BWD the tree includes, point each #BMID slot it names at the already-loaded
    /// texture whose first frame is the bitmap named just before it.
    /// </summary>
    public static void ApplyLooseBitmaps(PrjFile p_prj, List<int> p_tree, BWDTextureContainer p_container)
    {
        // Walks every include of the tree and looks only at INCL records whose 16-bit value at
        // offset 8 is -2, whose text at offset 10 names a loose .BWD.
        foreach (int di in p_tree)
            foreach (BwdRecord record in BwdStream.Read(p_prj, di))
            {
                if (record.Tag != "INCL" || record.S16(8) != -2) continue;
                byte[] bwd = SceneModel.ReadLooseBwd(record.Text(10));
                // A loose file that cannot be read is skipped.
                if (bwd == null) continue;
                string bmp = null;
                // Inside the loose file, a BMPJ record sets the pending bitmap name, and the next
                // BMID record consumes it.
                foreach (BwdRecord r in BwdStream.Read(bwd))
                    if (r.Tag == "BMPJ") bmp = r.Text(10);
                    else if (r.Tag == "BMID" && bmp != null)
                    {
                        // The first texture whose first frame has that bitmap name wins; if none
                        // matches, the slot is left as it was.
                        foreach (var texture in p_container.Textures.Values)
                            if (texture.Frames != null && texture.Frames.Count > 0
                                    && string.Equals(texture.Frames[0].TextureName, bmp, StringComparison.OrdinalIgnoreCase))
                            {
                                // The record's 16-bit slot number is turned into a container key
                                // for the archive's edition. Breaking right after the write stops
                                // the enumeration of Values over a dictionary that has just been
                                // changed.
                                p_container.Textures[BWDTextureContainer.RecordSlot(r.S16(8), AssetSource.Of(p_prj).Edition)] = texture;
                                break;
                            }
                        // Cleared whether or not a texture matched, so a BMID with no preceding
                        // BMPJ is ignored.
                        bmp = null;
                    }
            }
    }

    /// <summary>
    /// Dispatches on scene: -2 builds the whole level, 0 or more loads that scene, and -1 loads the
    /// selected mech.
    /// </summary>
    private void LoadCurrent()
    {
        if (scene == -2) LoadWholeWorld();
        else if (scene >= 0) LoadScene();
        else LoadMech();
    }

    /// <summary>
    /// Build the whole level and switch to the fly camera.
    /// </summary>
    private void LoadWholeWorld()
    {
        // Both the single model and any earlier world are destroyed, so a time-of-day change
        // rebuilds the level from scratch.
        if (model != null) Destroy(model);
        model = null;
        if (wholeWorld != null) Destroy(wholeWorld.gameObject);
        // With no levels the viewer is left with nothing loaded.
        if (worlds.Count == 0) return;
        if (worldLook == null)
        {
            sun = FindDirectionalLight();
            worldLook = WorldEnvironment.CreateRuntime(sun, 10f);
        }
        // Values are saved only when switching from orbit view to fly view; a rebuild with the fly
        // camera already on must not overwrite them with the level's own lighting.
        if (freeCamera != null && !freeCamera.enabled)
        {
            // Remember the single-model sun and clip planes so LeaveWholeWorld can restore them.
            if (sun != null)
            {
                sunRotation = sun.transform.rotation;
                sunIntensity = sun.intensity;
                sunColor = sun.color;
            }
            Camera cam = freeCamera.GetComponent<Camera>();
            nearPlane = cam.nearClipPlane;
            farPlane = WorldFarPlane.Get(cam);
            freeCamera.enabled = true;
        }
        // Hidden rather than destroyed, since LeaveWholeWorld gets it back afterwards.
        if (ground != null) ground.SetActive(false);
        // worldPhase -1 lets the builder use the level's own time of day.
        wholeWorld = WorldBuilder.Build(worlds[world].Key, worldPhase, textures, worldLook);
        WorldScene.PlaceAtStart(wholeWorld, freeCamera);
    }

    /// <summary>
    /// If the whole world is currently loaded, put the single-model state back: fly camera off,
    /// ground, sun and clip planes restored; and optionally reload the single-model textures.
    /// </summary>
    private void LeaveWholeWorld(bool p_reloadTextures)
    {
        // Returns at once unless a world is built or the fly camera is on, so every single-model
        // load can call it without cost.
        if (wholeWorld == null && (freeCamera == null || !freeCamera.enabled)) return;
        if (wholeWorld != null) Destroy(wholeWorld.gameObject);
        wholeWorld = null;
        // Detached sim-loop tasks are dropped along with the world.
        SimLoop.DetachedTasks.Clear();
        if (worldLook != null) worldLook.Show(false);
        if (ground != null) ground.SetActive(true);
        if (sun != null)
        {
            sun.transform.rotation = sunRotation;
            sun.intensity = sunIntensity;
            sun.color = sunColor;
        }
        if (freeCamera != null && freeCamera.enabled)
        {
            freeCamera.enabled = false;
            Camera cam = freeCamera.GetComponent<Camera>();
            cam.nearClipPlane = nearPlane;
            WorldFarPlane.Set(cam, farPlane);
        }
        // When asked, the archive state is reset and the level's scenario textures are loaded
        // again, the same steps LoadWorld takes. OpenArchive passes false because it resets the
        // state itself right afterwards.
        if (p_reloadTextures && worlds.Count > 0)
        {
            prj = ResetLegacyState(textures);
            LoadScenarioTextures(prj, BwdStream.Includes(prj, worlds[world].Value), worlds[world].Key.Substring(0, 4), textures);
        }
    }

    private static Light FindDirectionalLight()
    {
        // The first directional light found, in no defined order, or null.
        foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (light.type == LightType.Directional) return light;
        return null;
    }

    private void LoadScene()
    {
        LeaveWholeWorld(true);
        if (model != null) Destroy(model);
        model = null;
        // An out-of-range scene or an empty texture holder leaves nothing loaded.
        if (scene < 0 || scene >= scenes.Count || textures.textures.Count == 0) return;
        framed = false;
        // The material dump is scheduled two seconds after the load.
        dumpAt = Time.time + 2f;
        model = new GameObject("player " + scenes[scene].Key);
        // The faction index 0 to 9 is cast straight to the importer's faction enum.
        model.AddComponent<GPSParams>().faction = (MWImporter.BWD.BWDStar.Star.Faction)faction;
        SceneModel.Create(prj, scenes[scene].Value, model);
    }

    private MotionPlayer CurrentPlayer()
    {
        // Only mechs carry LegacyMechAnimation, so scene models and an empty view give null.
        return model != null && model.TryGetComponent(out LegacyMechAnimation idle) ? idle.Player : null;
    }

    private void LoadMech()
    {
        LeaveWholeWorld(true);
        if (model != null) Destroy(model);
        model = null;
        // Nothing is spawned without mechs or loaded textures; model stays null.
        if (mechs.Count == 0 || textures.textures.Count == 0) return;
        string bwd = mechs[mech].Key.ToUpper();
        framed = false;
        dumpAt = Time.time + 2f;
        model = SpawnMech(bwd, (MWImporter.BWD.BWDStar.Star.Faction)faction);
        model.AddComponent<LegacyMechAnimation>();
        santaHat.OnMechLoaded(model, bwd);
    }

    /// <summary>
    /// Turns off mesh overrides globally, creates the tagged SceneManager holder with its SceneLoad
    /// disabled, and adds a GraphicsOptions manager object.
    /// </summary>
    public static SceneLoad CreateLegacyHolders()
    {
        UseMesh.UseMeshOverrides = false;
        SceneLoad textures = new GameObject("SceneManager") { tag = "SceneManager" }.AddComponent<SceneLoad>();
        textures.enabled = false;
        new GameObject("Manager").AddComponent<GraphicsOptions>();
        return textures;
    }

    /// <summary>
    /// Clear the resource cache and the loaded mission and texture state so the current archive is
    /// read afresh.
    /// </summary>
    public static PrjFile ResetLegacyState(SceneLoad p_textures)
    {
        // Clears the resource cache, reels, mission data, BWD containers and texture list, in that
        // order, then returns the archive's current PRJ.
        MWArchive.Instance.ClearResourceCache();
        Reels.Reset();
        MissionData.Reset();
        MissionData.bwdContainer = new Dictionary<string, MissionData.BWDContainer>();
        p_textures.textures = new List<BWDTextureContainer>();
        return MWArchive.Instance.Prj;
    }

    public static GameObject SpawnMech(string p_bwdName, MWImporter.BWD.BWDStar.Star.Faction p_faction)
    {
        // Keys in bwdContainer are upper case, so the name is normalised first.
        string bwd = p_bwdName.ToUpper();
        // An empty block under key 0 is added only when no blocks exist yet.
        if (MissionData.blocks.Count == 0) MissionData.blocks.Add(0, new BWDBlk());
        // The .BWD is read from the archive only when it is not already in bwdContainer.
        if (!MissionData.bwdContainer.ContainsKey(bwd)) MWArchive.Instance.Load<MWBWDFile>("BWD/" + bwd);
        GameObject mechObject = Instantiate(Resources.Load<GameObject>("Prefabs/MechLoader"));
        mechObject.name = "player " + bwd;
        AssetScope.Mark(mechObject, AssetSource.Local);
        mechObject.GetComponent<MechLoad>().Load(bwd);
        mechObject.AddComponent<GPSParams>().faction = p_faction;
        return mechObject;
    }

    /// <summary>
    /// Add the cockpit object of a loaded mech .BWD to its model, under the part it names as parent,
    /// and log where it ended up.
    /// </summary>
    public static Transform AddCockpit(GameObject p_model, string p_bwdName)
    {
        // Returns null when the .BWD was never loaded or has no objects.
        if (!MissionData.bwdContainer.TryGetValue(p_bwdName.ToUpper(), out MissionData.BWDContainer container) || container.obj == null)
            return null;
        BWDObj cockpit = null;
        foreach (BWDObj obj in container.obj.Values)
            if ((obj.ObjectType & 0xF0) == 0xA0) { cockpit = obj; break; }
        if (cockpit == null) return null;
        Transform parent = p_model.transform;
        // Only a positive parent id is looked up among the model's parts, including inactive ones;
        // any other id, or an id with no match, keeps the model root as parent.
        if (cockpit.ParentId > 0)
            foreach (ObjectParams part in p_model.GetComponentsInChildren<ObjectParams>(true))
                if (part.transform != p_model.transform && part.objID == cockpit.ParentId) { parent = part.transform; break; }
        GameObject meshObject = Instantiate(Resources.Load<GameObject>("Prefabs/MeshLoader"));
        meshObject.name = cockpit.Mesh;
        meshObject.transform.parent = parent;
        // Parent id -2 places the cockpit in world coordinates; every other id uses coordinates
        // local to the chosen parent.
        if (cockpit.ParentId == -2)
        {
            meshObject.transform.position = cockpit.Position;
            meshObject.transform.eulerAngles = cockpit.Rotation;
        }
        else
        {
            meshObject.transform.localPosition = cockpit.Position;
            meshObject.transform.localEulerAngles = cockpit.Rotation;
        }
        ObjectParams param = meshObject.GetComponent<ObjectParams>();
        param.bwdFile = cockpit.bwdFile;
        param.objID = cockpit.ObjectId;
        param.parentID = cockpit.ParentId;
        param.objPos = cockpit.Position;
        param.blkxPos = Vector3.zero;
        param.ownLocalPos = meshObject.transform.localPosition;
        param.parentBWD = "";
        param.scrounge = cockpit.Scrounge;
        meshObject.GetComponent<UseMesh>().LitColorFaces = true;
        // A part with the cockpit's own id already in the model takes it over in place.
        foreach (ObjectParams part in p_model.GetComponentsInChildren<ObjectParams>(true))
            if (part != param && part.transform != p_model.transform && part.objID == cockpit.ObjectId)
            {
                meshObject.transform.SetParent(part.transform, false);
                meshObject.transform.localPosition = Vector3.zero;
                meshObject.transform.localRotation = Quaternion.identity;
                param.ownLocalPos = Vector3.zero;
                break;
            }
        // The combined bounds serve only the log line; right after instantiation there may be no
        // renderers yet, which is logged as "none yet".
        Bounds bounds = default;
        bool has = false;
        foreach (Renderer renderer in meshObject.GetComponentsInChildren<Renderer>(true))
        {
            if (!has) { bounds = renderer.bounds; has = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        Debug.Log($"COCKPITDIAG {p_bwdName} mesh={cockpit.Mesh} scale={cockpit.Scale} pos={cockpit.Position} rot={cockpit.Rotation} "
            + $"parent={cockpit.ParentId} id={cockpit.ObjectId} scrounge={cockpit.Scrounge} type=0x{cockpit.ObjectType:x} "
            + $"lossy={meshObject.transform.lossyScale} worldBounds={(has ? bounds.size.ToString() : "none yet (built in Start)")} "
            + $"modelScale={p_model.transform.lossyScale}");
        return meshObject.transform;
    }

    private void Update()
    {
        MotionPlayer player = CurrentPlayer();
        if (player != null)
        {
            // Slider 0 gives 1024 and 1 gives 2048; for example 0.5 gives 1024 + 512 = 1536.
            player.Throttle = 1024 + Mathf.RoundToInt(throttle * 1024);
            player.Reverse = reverse;
        }
        // Renderers may appear after the first frame, so keep trying to frame until some exist.
        if (model != null)
        {
            if (!framed) Frame();
            // dumpAt goes back to -1 before the dump, so each load writes the file only once.
            if (dumpAt > 0f && Time.time >= dumpAt)
            {
                dumpAt = -1f;
                DumpMaterials();
            }
        }
        Camera cam = Camera.main;
        if (cam == null || scene == -2) return;   // the whole world's own fly camera owns it there
        Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
        // With yaw 210, pitch 15 and distance 25, the camera sits 25 units from target opposite
        // its view direction, looking at target.
        cam.transform.SetPositionAndRotation(target - rot * Vector3.forward * distance, rot);
    }

    /// <summary>
    /// Screen rectangle of the control panel; OnGUI stretches its height to the screen.
    /// </summary>
    private Rect panel = new Rect(10, 10, 260, 720);

    private void OnGUI()
    {
        Event e = Event.current;
        // At least 720 pixels tall, otherwise the screen height less a 20-pixel margin.
        panel.height = Mathf.Max(720, Screen.height - 20);
        // The fly camera ignores mouse input over the panel.
        if (freeCamera != null) freeCamera.IgnoreRect = panel;
        // Orbit input is read only outside the panel and never in whole-world mode.
        if (scene != -2 && !panel.Contains(e.mousePosition))
        {
            if (e.type == EventType.MouseDrag && e.button == 1)
            {
                yaw += e.delta.x * 0.3f;
                // Yaw is unbounded, while pitch stays between -10 and 85 degrees.
                pitch = Mathf.Clamp(pitch + e.delta.y * 0.3f, -10f, 85f);
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel)
            {
                // Zoom is multiplicative: a wheel delta of 1 scales distance by 1.05, kept between
                // 4 and 200.
                distance = Mathf.Clamp(distance * (1f + e.delta.y * 0.05f), 4f, 200f);
                e.Use();
            }
        }
        GUILayout.BeginArea(panel, GUI.skin.box);
        if (error != null) { GUILayout.Label(error); GUILayout.EndArea(); return; }
        // Archive version 0 is labelled as the 8-bit edition and any other version as the 3D-card
        // edition.
        string edition = (int)MWArchive.Instance.Version == 0 ? "8-bit (XEL)" : "3D card";
        if (GUILayout.Button((dos ? "DOS PRJ" : "Install PRJ") + ": " + edition + "  (switch)"))
            if (OpenArchive(dos ? GameFiles.Prj : DosPrj)) dos = !dos;
        if (notice != null) GUILayout.Label(notice);

        GUILayout.BeginHorizontal();
        // Steps wrap around both ends of the list and reload the level.
        if (GUILayout.Button("<", GUILayout.Width(30f))) Step(ref world, worlds.Count, -1, LoadWorld);
        // The world picker works like a combobox: [+] opens the list underneath.
        if (GUILayout.Button((worldListOpen ? "[-] " : "[+] ") + (worlds.Count > 0 ? WorldTitle(worlds[world].Key) : "-")))
            worldListOpen = !worldListOpen;
        if (GUILayout.Button(">", GUILayout.Width(30f))) Step(ref world, worlds.Count, 1, LoadWorld);
        GUILayout.EndHorizontal();
        if (worldListOpen)
        {
            worldScroll = GUILayout.BeginScrollView(worldScroll, GUILayout.Height(240f));
            for (int i = 0; i < worlds.Count; i++)
                if (GUILayout.Toggle(i == world, WorldTitle(worlds[i].Key), GUI.skin.button) && i != world)
                {
                    world = i;
                    worldListOpen = false;
                    LoadWorld();
                }
            GUILayout.EndScrollView();
        }

        GUILayout.BeginHorizontal();
        // Faction stays within 0 to 9. In whole-world mode the value changes, but nothing is
        // reloaded.
        if (GUILayout.Button("<", GUILayout.Width(30f)) && faction > 0) { faction--; if (scene != -2) LoadCurrent(); }
        GUILayout.Label("Faction " + (MWImporter.BWD.BWDStar.Star.Faction)faction);
        if (GUILayout.Button(">", GUILayout.Width(30f)) && faction < 9) { faction++; if (scene != -2) LoadCurrent(); }
        GUILayout.EndHorizontal();
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(220f));
        for (int i = 0; i < mechs.Count; i++)
            // Only lit while the mech itself is the one loaded, not a scene or the whole world.
            if (GUILayout.Toggle(scene == -1 && i == mech, mechs[i].Key, GUI.skin.button) && (scene != -1 || i != mech))
            {
                mech = i;
                scene = -1;
                LoadMech();
            }
        GUILayout.EndScrollView();

        GUILayout.Label(scenes.Count > 0 ? "Scenes" : "No scenes");
        sceneScroll = GUILayout.BeginScrollView(sceneScroll, GUILayout.Height(160f));
        // The whole-world entry appears only when the archive has levels.
        if (worlds.Count > 0 && GUILayout.Toggle(scene == -2, "Whole world", GUI.skin.button) && scene != -2)
        {
            scene = -2;
            LoadWholeWorld();
        }
        for (int i = 0; i < scenes.Count; i++)
            if (GUILayout.Toggle(i == scene, scenes[i].Key, GUI.skin.button) && i != scene)
            {
                scene = i;
                LoadScene();
            }
        GUILayout.EndScrollView();
        // Mode-specific controls: whole-world settings or the santa-hat tools for a single mech.
        if (scene == -2) WholeWorldPanel();
        if (scene == -1) santaHat.Gui();
        GUILayout.Label($"Throttle {throttle * 100f:0}%");
        throttle = GUILayout.HorizontalSlider(throttle, 0f, 1f);
        reverse = GUILayout.Toggle(reverse, "Reverse");
        MotionPlayer cur = CurrentPlayer();
        if (cur != null)
        {
            // Motion controls and readouts appear only while a mech with an animation player is
            // loaded.
            if (GUILayout.Button("Reset motion")) GPAnim.ResetMotion(cur);
            GUILayout.Label($"Motion state {cur.MotionState} -> {cur.NextMotionState}");
            GUILayout.Label($"Speed level {cur.SpeedLevel}  rate {cur.AnimRate}");
            GUILayout.Label($"Anim flags 0x{cur.AnimFlags:x2}");
        }
        GUILayout.EndArea();
    }

    /// <summary>
    /// The whole-world controls: the level's time of day, a fly camera under it (there is no framing
    /// or orbiting around a whole world), and one button per player and per nav point, which drop
    /// the camera at them.
    /// </summary>
    private void WholeWorldPanel()
    {
        GUILayout.BeginHorizontal();
        // Phase cycles through -1 to 4 and wraps at both ends, rebuilding the world each time;
        // going back from -1 gives 4, and going forward from 4 gives -1.
        if (GUILayout.Button("<", GUILayout.Width(30f))) { worldPhase = worldPhase <= -1 ? 4 : worldPhase - 1; LoadWholeWorld(); }
        GUILayout.Label("Time " + (worldPhase < 0 ? "(world's)" : WorldEnvironment.PhaseNames[worldPhase]));
        if (GUILayout.Button(">", GUILayout.Width(30f))) { worldPhase = worldPhase >= 4 ? -1 : worldPhase + 1; LoadWholeWorld(); }
        GUILayout.EndHorizontal();
        // A rebuild with no levels leaves wholeWorld null, so no world details follow.
        if (wholeWorld == null) return;
        GUILayout.Label($"{wholeWorld.Statics.Count} statics, {wholeWorld.Players.Count} players, {wholeWorld.Navs.Count} navs");
        if (freeCamera != null)
            GUILayout.Label($"Fly: right-drag, WASD/QE, wheel {freeCamera.Speed:0} m/s");
        gotoScroll = GUILayout.BeginScrollView(gotoScroll, GUILayout.Height(140f));
        if (GUILayout.Button("Start view"))
            WorldScene.PlaceAtStart(wholeWorld, freeCamera);
        foreach (SceneModel.Player player in wholeWorld.Players)
            if (player.Model != null && GUILayout.Button($"Player {player.Index}: {player.Name}"))
                freeCamera.PlaceBehind(player.Model.transform.position, player.Heading / 65536f);
        for (int i = 0; i < wholeWorld.Navs.Count; i++)
        {
            SceneModel.NavPoint nav = wholeWorld.Navs[i];
            if (GUILayout.Button($"Nav {i}: {nav.Name}"))
                freeCamera.PlaceBehind(wholeWorld.transform.TransformPoint((Vector3)nav.Position / 100f), nav.Heading / 65536f);
        }
        foreach (string problem in wholeWorld.Problems) GUILayout.Label(problem);
        GUILayout.EndScrollView();
    }

    private void Frame()
    {
        // Renderers with zero-size bounds are skipped. If none are left, framed stays false and
        // Update tries again next frame.
        bool has = false;
        Bounds b = default;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
        {
            if (renderer.bounds.size == Vector3.zero) continue;
            if (!has) { b = renderer.bounds; has = true; }
            else b.Encapsulate(renderer.bounds);
        }
        if (!has) return;
        target = b.center;
        // For example, extents (3, 4, 0) have magnitude 5, which gives a distance of 12.5, kept
        // between 4 and 200.
        distance = Mathf.Clamp(b.extents.magnitude * 2.5f, 4f, 200f);
        framed = true;
    }

    /// <summary>
    /// Material/shader/mesh of every renderer to Logs/MechViewerMaterials.txt, after a few seconds so
    /// animated parts (the weapons) have spawned.
    /// </summary>
    private float dumpAt = -1f;

    private void DumpMaterials()
    {
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        // Inactive renderers are included. Each line gives the renderer's path, mesh and submesh
        // count, followed by one line per material.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            text.AppendLine($"{GetPath(renderer.transform)}  mesh={(mesh != null ? $"{mesh.name} sub={mesh.subMeshCount}" : "none")}  enabled={renderer.enabled}");
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) { text.AppendLine("    (null material)"); continue; }
                text.Append($"    {material.name} [{material.shader.name}]");
                foreach (string map in new[] { "_MainTex", "_BaseColorMap" })
                {
                    // A texture map is listed only when the material's shader declares that
                    // property.
                    if (material.shader.FindPropertyIndex(map) < 0) continue;
                    Texture texture = material.GetTexture(map);
                    text.Append($"  {map}={(texture != null ? $"{texture.name} {texture.width}x{texture.height}" : "null")} scale={material.GetTextureScale(map)}");
                }
                if (material.HasProperty("_BaseColor")) text.Append($"  _BaseColor={material.GetColor("_BaseColor")}");
                text.AppendLine();
            }
        }
        // The Logs folder sits beside Assets, and each dump overwrites the file.
        string file = System.IO.Path.Combine(Application.dataPath, "../Logs/MechViewerMaterials.txt");
        System.IO.File.WriteAllText(file, text.ToString());
        Debug.Log("MechViewer: wrote " + file);
    }

    private string GetPath(Transform part)
    {
        string path = part.name;
        // Builds a path relative to the model root, such as Torso/Arm/Gun; the root's own name is
        // never added.
        while (part.parent != null && part.parent != model.transform)
        {
            part = part.parent;
            path = part.name + "/" + path;
        }
        return path;
    }

    /// <summary>
    /// A level file's name without .BWD, followed by its campaign mission title when it has one.
    /// </summary>
    private static string WorldTitle(string p_key)
    {
        // The replace is case-sensitive, which works because level keys are stored in upper case;
        // the first campaign mission whose scenario matches supplies the title.
        string name = p_key.Replace(".BWD", "");
        foreach (PilotRoster.Mission[] missions in PilotRoster.CampaignMissions)
            foreach (PilotRoster.Mission mission in missions)
                if (string.Equals(mission.Scenario, name, StringComparison.OrdinalIgnoreCase))
                    return name + "  " + mission.Title.Trim();
        return name;
    }

    private static void Step(ref int p_index, int p_count, int p_by, Action p_then)
    {
        if (p_count == 0) return;
        // Adding p_count before the modulo keeps the result non-negative; for example index 0
        // stepped by -1 in 5 items gives (0 - 1 + 5) % 5 = 4.
        p_index = (p_index + p_by + p_count) % p_count;
        p_then();
    }

    private void MakeGround()
    {
        // The primitive plane is 10 units across, so the 20x scale makes a 200-unit ground;
        // LoadWholeWorld hides it and LeaveWholeWorld shows it again.
        ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Ground";
        ground.transform.localScale = new Vector3(20f, 1f, 20f);
        if (groundMaterial != null) ground.GetComponent<MeshRenderer>().sharedMaterial = groundMaterial;
    }
}
