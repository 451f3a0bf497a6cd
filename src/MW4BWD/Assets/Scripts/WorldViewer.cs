/*
 * Loads one BWD world by name and overlays diagnostic views on it: block boxes, object pivots and
 * axes, nav points, tints by collision kind and hover names. Start checks the game folder, opens
 * the archive once, picks which install an auto-loaded map reads from, fills the grouped name
 * lists and loads the map. Load replaces the world and schedules the overlays; Update builds them
 * half a second later, fires effects on F and raycasts for hover text. OnGUI draws the panel,
 * whose toggles rebuild the overlays or re-tint at once. The panel rect is shared: Update hands it
 * to the free camera and uses it to ignore clicks and hovers over the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using MWImporter;

/// <summary>
/// Opens any BWD world by name and shows it with its block boxes, object pivots, nav points and
/// collision kinds laid bare. Hover anything for the name.
/// </summary>
public sealed class WorldViewer : MonoBehaviour
{
    /// <summary>
    /// Handed to WorldBuilder.Build on every load.
    /// </summary>
    [SerializeField]
    private WorldEnvironment environment;

    /// <summary>
    /// May be unassigned; each use checks for null first.
    /// </summary>
    [SerializeField]
    private FreeCamera freeCamera;

    /// <summary>
    /// Template copied once per line color; when unassigned, LineMaterial falls back to the
    /// HDRP/Unlit shader.
    /// </summary>
    [SerializeField]
    private Material lineMaterial;

    /// <summary>
    /// When set, Start loads this world, and OnGUI hides the whole panel unless an error is set.
    /// </summary>
    [SerializeField]
    private string autoLoad;

    /// <summary>Reads autoLoad from a saved Ghost Bear's Legacy install of autoEdition.</summary>
    [SerializeField]
    private bool autoGblEdition;

    /// <summary>
    /// Read only when autoGblEdition is set.
    /// </summary>
    [SerializeField]
    private GameEdition autoEdition;

    /// <summary>
    /// The install the auto-loaded map reads from. It stays null when the local install holds the
    /// map or GblInstall finds the current install is already the right one.
    /// </summary>
    private AssetSource autoSource;

    /// <summary>
    /// Texture holders created once in Start and reused by every Build.
    /// </summary>
    private SceneLoad textures;
    private SceneModel world;
    private string current;
    /// <summary>
    /// When set, Start has returned early, so world stays null and OnGUI shows only this text.
    /// </summary>
    private string error;

    /// <summary>
    /// Filled once by BuildLists; OnGUI only flips each group's Open flag.
    /// </summary>
    private readonly List<Group> groups = new();
    /// <summary>
    /// -1 keeps the world's own time, and 0 to 4 index WorldEnvironment.PhaseNames. A change takes
    /// effect only on the next Load, for example through Reload.
    /// </summary>
    private int phase = -1;
    private bool showBlocks;
    private bool showPivots;
    private bool showNavs = true;
    private bool tintKinds;
    private bool hover = true;
    /// <summary>
    /// Renderers that got a kind tint through a property block, so that ApplyTints can strip them
    /// again. The stored blocks are never read back.
    /// </summary>
    private readonly Dictionary<Renderer, MaterialPropertyBlock> tinted = new();
    private Vector2 listScroll;
    private Vector2 gotoScroll;
    private Vector2 problemScroll;
    private string filter = string.Empty;
    /// <summary>
    /// Kept in GUI coordinates, with the origin at the top left. OnGUI resets its height every
    /// frame and zeroes it when the panel is hidden.
    /// </summary>
    private Rect panel = new(10, 10, 300, 900);
    private GameObject overlays;
    private string hoverText;
    /// <summary>
    /// Cache filled by LineMaterial and never cleared.
    /// </summary>
    private readonly Dictionary<Color, Material> lineMaterials = new();
    /// <summary>
    /// Set by Load together with overlayAt; Update builds the overlays once, when the time is
    /// reached.
    /// </summary>
    private bool overlayDirty;
    private float overlayAt;
    /// <summary>
    /// Pointer and camera pose at the last hover raycast; the raycast is skipped while all three
    /// are unchanged.
    /// </summary>
    private Vector2 hoverPointer;
    private Vector3 hoverEye;
    private Quaternion hoverEyeRotation;

    // The effect the panel fires, with its impact flags.
    private int effectType = 3;
    /// <summary>
    /// OR'd into effectType as 0x400, 0x100 and 0x200. effectType stays in 0 to 31, so the flags
    /// never overlap the type bits.
    /// </summary>
    private bool impactGround;
    private bool impactMech;
    private bool impactThing;

    /// <summary>
    /// Indexed by Kind &amp; 7, so kinds wrap: kind 9 gets index 1, the orange.
    /// </summary>
    private static readonly Color[] KindColors =
    {
        new(1f, 0.4f, 0.4f), new(1f, 0.7f, 0.3f), new(1f, 1f, 0.4f), new(0.5f, 1f, 0.5f),
        new(0.7f, 0.7f, 0.7f), new(0.4f, 0.8f, 1f), new(0.6f, 0.5f, 1f), new(1f, 0.5f, 1f)
    };

    private void Start()
    {
        // Without a game folder, nothing else can be read, so only the error is set.
        if (!GameFiles.Valid)
        {
            error = "No game folder (gamefolder.txt): start from the MainMenu scene once.";
            return;
        }

        // The archive is a shared instance; it is opened only if no PRJ is loaded yet.
        if (MWArchive.Instance.Prj == null)
        {
            MWArchive.Instance.Open(GameFiles.Prj);
        }

        // GblInstall returns null when the current install is already that edition, which leaves
        // the local-install check below to run.
        if (!string.IsNullOrEmpty(autoLoad) && autoGblEdition)
        {
            autoSource = GblInstall(autoEdition, autoLoad);
        }

        // The map is searched for in other saved installs only when no source is chosen yet and
        // the local install lacks it.
        if (!string.IsNullOrEmpty(autoLoad) && autoSource == null && !Holds(AssetSource.Local, autoLoad))
        {
            autoSource = InstallWith(autoLoad);
            if (autoSource == null)
            {
                // Returning here skips the lists and the load, so OnGUI shows only this message.
                error = autoLoad
                    + " isn't in this install. Its map is Ghost Bear's Legacy's (Mech Soccer's AZTE,"
                    + " the underwater strike's PETE): pick a Ghost Bear's Legacy install once in the"
                    + " MainMenu scene, then Play again.";
                return;
            }
        }

        // Created before any Load, because every Build takes them.
        textures = MechViewer.CreateLegacyHolders();
        // The lists always come from the current install's PRJ, never from autoSource.
        BuildLists(MWArchive.Instance.Prj);
        if (!string.IsNullOrEmpty(autoLoad))
        {
            Load(autoLoad);
        }
    }

    /// <summary>The archive or the sim stream by this name: a BWD is a world regardless of game.</summary>
    private static bool Holds(AssetSource p_source, string p_mission)
    {
        // Counts as held when the archive lookup gives a non-negative id, or when a loose BWD read
        // by that name returns a world.
        return PrjCache.FindResourceIdByName(p_source.Prj, 14, p_mission) >= 0
            || SceneModel.ReadLooseBwd(p_mission, p_source) != null;
    }

    /// <summary>
    /// A saved Ghost Bear's Legacy install of this edition that holds the mission, or null when the
    /// current install is that one.
    /// </summary>
    private static AssetSource GblInstall(GameEdition p_edition, string p_mission)
    {
        // Null here tells Start to go on with the local install.
        if (MechWarriorGames.Current == MechWarriorGame.GhostBearsLegacy && GameFiles.Edition == p_edition)
        {
            return null;
        }

        // The first matching saved install in SavedInstalls order wins; when none matches, a
        // warning is logged and null is returned.
        foreach ((MechWarriorGame game, GameEdition edition, string folder) in GameFiles.SavedInstalls())
        {
            if (game == MechWarriorGame.GhostBearsLegacy && edition == p_edition)
            {
                AssetSource source = AssetSource.FromInstall(game, edition, folder);
                if (source != null && Holds(source, p_mission))
                {
                    Debug.Log($"WorldViewer: {p_mission} from {game} {edition} ({folder})");
                    return source;
                }
            }
        }

        Debug.LogWarning($"WorldViewer: no saved Ghost Bear's Legacy {p_edition} install with {p_mission}");
        return null;
    }

    /// <summary>
    /// Another saved install that holds the mission, Ghost Bear's Legacy installs first.
    /// </summary>
    private static AssetSource InstallWith(string p_mission)
    {
        List<(MechWarriorGame Game, GameEdition Edition, string Folder)> saved = GameFiles.SavedInstalls();
        // Sorts Ghost Bear's Legacy installs first: with a from that game and b not,
        // false.CompareTo(true) is -1, so a comes before b. List.Sort isn't stable, so order
        // within each half may shift.
        saved.Sort((a, b) => (b.Game == MechWarriorGame.GhostBearsLegacy).CompareTo(a.Game == MechWarriorGame.GhostBearsLegacy));
        foreach ((MechWarriorGame game, GameEdition edition, string folder) in saved)
        {
            // Skips the running install, because the caller has already checked the local source.
            if (game == MechWarriorGames.Current && edition == GameFiles.Edition)
            {
                continue;
            }

            AssetSource source = AssetSource.FromInstall(game, edition, folder);
            if (source != null && Holds(source, p_mission))
            {
                Debug.Log($"WorldViewer: {p_mission} from {game} {edition} ({folder})");
                return source;
            }
        }

        return null;
    }

    /// <summary>
    /// Gathers worlds from every source: campaigns, training, trials, scenarios, BWD streams and
    /// loose files.
    /// </summary>
    private void BuildLists(PrjFile p_prj)
    {
        string[] campaigns = { "Wolf campaign", "Jade Falcon campaign" };
        for (int c = 0; c < PilotRoster.CampaignMissions.Length; c++)
        {
            // Only the first campaign starts unfolded; missions without a scenario are left out.
            Group group = new() { Title = campaigns[c], Open = c == 0 };
            foreach (PilotRoster.Mission mission in PilotRoster.CampaignMissions[c])
            {
                if (mission.Scenario != null)
                {
                    group.Names.Add(mission.Scenario);
                }
            }

            groups.Add(group);
        }

        Group training = new() { Title = "Training" };
        foreach (string[] session in CadetTrainingScreen.TrainingScenarios)
        {
            // Sessions are flattened in order, and names repeated across sessions stay repeated.
            training.Names.AddRange(session);
        }

        groups.Add(training);

        Group trials = new() { Title = "Trials of Grievance" };
        // The list ends at the first null entry; anything after it is ignored.
        foreach (string name in MissionBriefingScreen.BriefingScenarios)
        {
            if (name == null)
            {
                break;
            }

            trials.Names.Add(name);
        }

        groups.Add(trials);

        Group scenarios = new() { Title = "Every *SCN1 scenario" };
        foreach (KeyValuePair<string, int> scenario in SceneModel.ListScenarios(p_prj))
        {
            // Scenario keys are stripped of everything from the first dot on, like the BWD names.
            scenarios.Names.Add(Strip(scenario.Key));
        }

        groups.Add(scenarios);

        Group archive = new() { Title = "Every BWD stream" };
        foreach (int id in p_prj.GetResourceIds("BWD"))
        {
            string name = p_prj.GetResourceName("BWD", id);
            if (name != null)
            {
                archive.Names.Add(Strip(name));
            }
        }

        // Only this group is sorted, case-insensitively; the others keep their source order.
        archive.Names.Sort(StringComparer.OrdinalIgnoreCase);
        groups.Add(archive);

        Group loose = new() { Title = "Loose .BWD files" };
        // Two folders are scanned: the directory of the sim files (the "x" file name only serves
        // to get its folder) and the game root. A name found in both is listed once.
        foreach (string dir in new[] { Path.GetDirectoryName(GameFiles.SimFile("x")), GameFiles.Root })
        {
            if (!GameFs.DirectoryExists(dir))
            {
                continue;
            }
            foreach (string path in GameFs.GetFiles(dir, "*.BWD"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                if (!loose.Names.Contains(name))
                {
                    loose.Names.Add(name);
                }
            }
        }

        // BWDs inside the MWM archive join the loose files, once per name.
        foreach (string name in MwmArchive.Names)
        {
            // The extension test ignores case, but Contains is case-sensitive, so stems differing
            // only by case are both kept.
            if (name.EndsWith(".BWD", StringComparison.OrdinalIgnoreCase))
            {
                string stem = Path.GetFileNameWithoutExtension(name);
                if (!loose.Names.Contains(stem))
                {
                    loose.Names.Add(stem);
                }
            }
        }

        groups.Add(loose);
    }

    private static string Strip(string p_name)
    {
        // Cuts at the first dot: "AZTE.BWD" becomes "AZTE", and "a.b.c" becomes "a".
        int dot = p_name.IndexOf('.');
        return dot >= 0 ? p_name.Substring(0, dot) : p_name;
    }

    private void Load(string p_mission)
    {
        // Set first so that the list highlight and Reload follow the new world even if the build
        // fails.
        current = p_mission;
        if (world != null)
        {
            Destroy(world.gameObject);
        }

        if (overlays != null)
        {
            Destroy(overlays);
        }

        // These renderers belonged to the world being destroyed.
        tinted.Clear();
        // Only the auto-loaded map reads from its own install; any other world reads the local one.
        if (autoSource != null)
        {
            // UseMap is called only when an auto source exists; passing null sends every other
            // world back to the local install.
            AssetSource.UseMap(p_mission == autoLoad ? autoSource : null);
        }

        world = WorldBuilder.Build(p_mission, phase, textures, environment);
        WorldScene.PlaceAtStart(world, freeCamera);
        overlayDirty = true;
        // Overlays and tints are built in Update on the first frame at least half a second after
        // the load, not here.
        overlayAt = Time.time + 0.5f;
    }

    private void Update()
    {
        if (freeCamera != null)
        {
            // Refreshed every frame because OnGUI resizes the panel and zeroes it when hidden.
            freeCamera.IgnoreRect = panel;
        }

        if (world == null)
        {
            return;
        }

        // Cleared before building, so this runs once per load.
        if (overlayDirty && Time.time >= overlayAt)
        {
            overlayDirty = false;
            BuildOverlays();
            ApplyTints();
        }

        // The Input System gives screen positions with the origin at the bottom left, so y is
        // flipped before testing the GUI rect. At a screen height of 1080, a pointer at y 1000
        // tests as 80, near the top.
        if (CheatCodes.GameKeyboard != null && CheatCodes.GameKeyboard.fKey.wasPressedThisFrame
            && Mouse.current != null)
        {
            Vector2 spot = Mouse.current.position.ReadValue();
            if (!panel.Contains(new Vector2(spot.x, Screen.height - spot.y)))
            {
                FireEffect(spot);
            }
        }

        // Clearing the text here hides the box as soon as hover is off or there's no mouse or
        // camera.
        if (!hover || Mouse.current == null || Camera.main == null)
        {
            hoverText = null;
            return;
        }

        // Flying needs each frame's raycast; only an idle camera (or pointer) keeps the last hit.
        Vector2 pointer = Mouse.current.position.ReadValue();
        Transform eye = Camera.main.transform;
        // Unity's == on vectors and quaternions is approximate, so tiny jitter counts as unchanged
        // and the last text stays.
        if (pointer == hoverPointer && eye.position == hoverEye && eye.rotation == hoverEyeRotation)
        {
            return;
        }

        hoverPointer = pointer;
        hoverEye = eye.position;
        hoverEyeRotation = eye.rotation;

        // Cleared before the panel test, so the box disappears over the panel.
        hoverText = null;
        if (panel.Contains(new Vector2(pointer.x, Screen.height - pointer.y)))
        {
            return;
        }

        if (Physics.Raycast(Camera.main.ScreenPointToRay(pointer), out RaycastHit hit, 100000f))
        {
            // Describe needs a loaded world; Update has already returned when there is none.
            hoverText = Describe(hit.collider.transform);
        }
    }

    private string Describe(Transform p_hit)
    {
        // Linear search: a hit matches a static when it is the static's mesh or any descendant of
        // it.
        foreach (SceneModel.StaticEntry entry in world.Statics)
        {
            if (entry.Mesh == p_hit || (entry.Mesh != null && p_hit.IsChildOf(entry.Mesh)))
            {
                // Xform as read here: 0 to 2 are scale, 3 to 5 are angles shown divided by 65536
                // (5898240 shows as 90), and 6 to 8 are position.
                return $"{entry.Node.name}  {p_hit.name}  POLY {entry.Resource}"
                    + $"\nkind {entry.Kind}  shape kind 0x{entry.ShapeKind:x}  "
                    + $"block {entry.Block}  parent {entry.Parent}"
                    + (entry.Thing != -1 ? $"  thing {entry.Thing}" : string.Empty)
                    + $"\nangles {entry.Xform[3] / 65536f:0.##} {entry.Xform[4] / 65536f:0.##} {entry.Xform[5] / 65536f:0.##}  "
                    + $"pos {entry.Xform[6]} {entry.Xform[7]} {entry.Xform[8]}  scale {entry.Xform[0]} {entry.Xform[1]} {entry.Xform[2]}";
            }
        }

        // If no static matched, walks up to the nearest ancestor named "class " or "player ", or
        // else to the root, and shows its name with the hit's name.
        Transform t = p_hit;
        while (t != null && t.parent != null && !t.name.StartsWith("class ") && !t.name.StartsWith("player "))
        {
            t = t.parent;
        }

        return t != null ? t.name + "  " + p_hit.name : p_hit.name;
    }

    /// <summary>Line overlays for block boxes, object pivots and nav points.</summary>
    private void BuildOverlays()
    {
        if (overlays != null)
        {
            Destroy(overlays);
        }

        // Not parented to the world. Lines hold world-space points computed now, so a rebuild is
        // the only way they follow any change.
        overlays = new GameObject("Overlays");
        Transform root = world.transform;

        if (showBlocks)
        {
            foreach (SceneModel.Block block in world.Blocks)
            {
                DrawBox(block, root);
            }
        }

        if (showPivots)
        {
            foreach (SceneModel.StaticEntry entry in world.Statics)
            {
                if (entry.Node != null && entry.Node.gameObject.activeInHierarchy)
                {
                    DrawAxes(entry.Node);
                }
            }

            foreach (Transform obj in world.ClassObjects)
            {
                if (obj != null && obj.gameObject.activeInHierarchy)
                {
                    DrawAxes(obj);
                }
            }

            foreach (SceneModel.Player player in world.Players)
            {
                if (player.Model != null)
                {
                    DrawAxes(player.Model.transform, 4f);
                }
            }
        }

        if (showNavs)
        {
            foreach (SceneModel.NavPoint nav in world.Navs)
            {
                // Nav positions are divided by 100 into the world's local units before the world
                // transform: (1000, 0, 2000) becomes (10, 0, 20).
                Vector3 at = root.TransformPoint((Vector3)nav.Position / 100f);
                Line(at, at + Vector3.up * 60f, Color.cyan);
                // The heading divided by 65536 is used as degrees of yaw: 5898240 gives 90, which
                // turns forward into +X, drawn 15 long.
                Vector3 facing = Quaternion.Euler(0f, nav.Heading / 65536f, 0f) * Vector3.forward * 15f;
                Line(at + Vector3.up * 2f, at + Vector3.up * 2f + facing, Color.cyan);
            }
        }
    }

    /// <summary>A block's box, placed through the block's own matrix.</summary>
    private void DrawBox(SceneModel.Block p_block, Transform p_root)
    {
        Vector3 lo = p_block.Min;
        Vector3 hi = p_block.Max;
        Vector3[] corner = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // Bits of i choose lo or hi per axis (bit 0 x, bit 1 y, bit 2 z): i = 5 gives (hi.x,
            // lo.y, hi.z).
            Vector3 local = new(((i & 1) != 0 ? hi.x : lo.x), ((i & 2) != 0 ? hi.y : lo.y), ((i & 4) != 0 ? hi.z : lo.z));
            // The block's own matrix first, then the same /100 scale as the nav points, then the
            // world root.
            corner[i] = p_root.TransformPoint(p_block.Matrix.MultiplyPoint3x4(local) / 100f);
        }

        // Each pair differs in exactly one bit: the first four edges run along x, the next four
        // along y, and the last four along z.
        int[,] edge = { { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 }, { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 }, { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 } };
        for (int i = 0; i < 12; i++)
        {
            Line(corner[edge[i, 0]], corner[edge[i, 1]], Color.yellow);
        }
    }

    private void DrawAxes(Transform p_obj, float p_length = 2f)
    {
        Vector3 at = p_obj.position;
        // Red, green and blue are the object's x, y and z axes; players get 4-long axes and
        // everything else 2.
        Line(at, at + p_obj.right * p_length, Color.red);
        Line(at, at + p_obj.up * p_length, Color.green);
        Line(at, at + p_obj.forward * p_length, Color.blue);
    }

    private void Line(Vector3 p_from, Vector3 p_to, Color p_color)
    {
        // Each segment is its own GameObject under overlays, so destroying overlays removes them
        // all.
        LineRenderer line = new GameObject("line", typeof(LineRenderer)).GetComponent<LineRenderer>();
        line.transform.SetParent(overlays.transform, false);
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, p_from);
        line.SetPosition(1, p_to);
        line.widthMultiplier = 0.08f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.sharedMaterial = LineMaterial(p_color);
    }

    /// <summary>
    /// One material per color, shared by every line and kept for the viewer's lifetime.
    /// </summary>
    private Material LineMaterial(Color p_color)
    {
        // Keyed by the exact Color, so only the few fixed colors used here are ever created.
        if (lineMaterials.TryGetValue(p_color, out Material cached))
        {
            return cached;
        }

        // A copy, so that setting the color leaves the template or shader default untouched.
        Material material = lineMaterial != null
            ? new Material(lineMaterial)
            : new Material(Shader.Find("HDRP/Unlit"));
        material.SetColor("_UnlitColor", p_color);
        lineMaterials[p_color] = material;
        return material;
    }

    private void ApplyTints()
    {
        // Setting a null block removes the earlier kind tint; destroyed renderers are skipped.
        foreach (KeyValuePair<Renderer, MaterialPropertyBlock> old in tinted)
        {
            if (old.Key != null)
            {
                old.Key.SetPropertyBlock(null);
            }
        }

        // Statics drawn as entities are tinted through the WorldEntities component; the rest
        // through property blocks.
        if (world.TryGetComponent<WorldEntities>(out WorldEntities wsc))
        {
            foreach (Renderer renderer in wsc.Entities.Keys)
            {
                wsc.SetTint(renderer, null);
            }
        }

        tinted.Clear();
        // With tinting off, the method stops after clearing, which is how the toggle turns tints
        // off.
        if (!tintKinds)
        {
            return;
        }

        foreach (SceneModel.StaticEntry entry in world.Statics)
        {
            if (entry.Mesh == null)
            {
                continue;
            }

            // true includes inactive children, so hidden parts are also tinted when they appear.
            foreach (Renderer renderer in entry.Mesh.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers drawn as entities are tinted through the component; property blocks on
                // them are not used.
                if (wsc != null && wsc.Entities.ContainsKey(renderer))
                {
                    wsc.SetTint(renderer, KindColors[entry.Kind & 7]);
                    continue;
                }

                MaterialPropertyBlock block = new();
                block.SetColor("_BaseColor", KindColors[entry.Kind & 7]);
                renderer.SetPropertyBlock(block);
                tinted[renderer] = block;
            }
        }
    }

    /// <summary>
    /// Spawns the chosen effect where the ray through the screen point hits, or else where it meets
    /// the world's ground plane, with the impact flags set in the panel.
    /// </summary>
    private void FireEffect(Vector2 p_pointer)
    {
        Camera camera = Camera.main;
        if (camera == null || world == null)
        {
            return;
        }

        Ray ray = camera.ScreenPointToRay(p_pointer);
        Vector3 at;
        // A physics hit wins. Otherwise the plane through the world origin along its up axis is
        // used, and a ray that is parallel to it or points away from it fires nothing.
        if (Physics.Raycast(ray, out RaycastHit hit, 100000f))
        {
            at = hit.point;
        }
        else if (new Plane(world.transform.up, world.transform.position).Raycast(ray, out float flat))
        {
            at = ray.GetPoint(flat);
        }
        else
        {
            return;
        }

        // Back to the world's local frame and scaled by 100, the inverse of the /100 used for the
        // overlays.
        Vector3 point = world.transform.InverseTransformPoint(at) * 100f;
        Vector3 eye = world.transform.InverseTransformPoint(camera.transform.position) * 100f;
        Effects.SpawnEffect(
            -2,
            effectType | (impactGround ? 0x400 : 0) | (impactMech ? 0x100 : 0) | (impactThing ? 0x200 : 0),
            point,
            eye,
            null);
    }

    /// <summary>
    /// Counts live effects of a type that still have an object, for the panel label.
    /// </summary>
    private static int SlotsOfType(int p_type)
    {
        int count = 0;
        foreach (Effects.Effect slot in Effects.g_effects)
        {
            if (slot != null && slot.Type == p_type && slot.Object != null)
            {
                count++;
            }
        }

        return count;
    }

    private void OnGUI()
    {
        // With autoLoad and no error, the panel is hidden. Rect.zero contains no point, so the
        // camera and the hover and F tests ignore nothing.
        if (!string.IsNullOrEmpty(autoLoad) && error == null)
        {
            panel = Rect.zero;
            return;
        }

        panel.height = Screen.height - 20;
        GUILayout.BeginArea(panel, GUI.skin.box);
        if (error != null)
        {
            GUILayout.Label(error);
            GUILayout.EndArea();
            return;
        }

        GUILayout.Label(current != null ? "World: " + current : "Pick a world");

        GUILayout.BeginHorizontal();
        GUILayout.Label("Time", GUILayout.Width(40f));
        string[] times = WorldEnvironment.PhaseNames;
        // phase cycles through -1 to 4: '<' from -1 goes to 4, and '>' from 4 goes to -1.
        string name = phase < 0 ? "World's own" : times[phase];
        if (GUILayout.Button("<", GUILayout.Width(26f)))
        {
            phase = phase <= -1 ? 4 : phase - 1;
        }

        GUILayout.Label(name, GUILayout.Width(90f));
        if (GUILayout.Button(">", GUILayout.Width(26f)))
        {
            phase = phase >= 4 ? -1 : phase + 1;
        }

        if (current != null && GUILayout.Button("Reload"))
        {
            Load(current);
        }

        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Filter", GUILayout.Width(40f));
        filter = GUILayout.TextField(filter);
        GUILayout.EndHorizontal();

        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(Mathf.Max(200f, panel.height * 0.4f)));
        foreach (Group group in groups)
        {
            // A toggle styled as a label acts as a fold header; the count includes names the
            // filter hides.
            group.Open = GUILayout.Toggle(group.Open, (group.Open ? "- " : "+ ") + group.Title + $" ({group.Names.Count})", GUI.skin.label);
            if (!group.Open)
            {
                continue;
            }

            foreach (string mission in group.Names)
            {
                // Case-insensitive substring filter; an empty filter shows everything.
                if (filter.Length > 0 && mission.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // The toggle reports true every frame for the selected world, so the inequality
                // keeps that world from loading again.
                if (GUILayout.Toggle(mission == current, mission, GUI.skin.button) && mission != current)
                {
                    Load(mission);
                }
            }
        }

        GUILayout.EndScrollView();

        bool blocks = GUILayout.Toggle(showBlocks, "Block boxes");
        bool pivots = GUILayout.Toggle(showPivots, "Object pivots and axes");
        bool navs = GUILayout.Toggle(showNavs, "Nav points");
        bool kinds = GUILayout.Toggle(tintKinds, "Tint by collision kind");
        // The setting is static, so it carries over to later worlds. Switching moves renderers
        // between the entity and property-block paths, so tints are reapplied.
        bool asEntities = GUILayout.Toggle(WorldEntities.StaticsAsEntities, "Statics as entities");
        if (asEntities != WorldEntities.StaticsAsEntities)
        {
            WorldEntities.StaticsAsEntities = asEntities;
            if (world != null && world.TryGetComponent(out WorldEntities host))
            {
                host.SetStatics(asEntities);
                ApplyTints();
            }
        }
        hover = GUILayout.Toggle(hover, "Names under the mouse");
        // Unlike after Load, the overlays are rebuilt at once here.
        if (blocks != showBlocks || pivots != showPivots || navs != showNavs)
        {
            showBlocks = blocks;
            showPivots = pivots;
            showNavs = navs;
            if (world != null)
            {
                BuildOverlays();
            }
        }

        if (kinds != tintKinds)
        {
            tintKinds = kinds;
            if (world != null)
            {
                ApplyTints();
            }
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Effect", GUILayout.Width(40f));
        if (GUILayout.Button("<", GUILayout.Width(26f)))
        {
            // Adding 31 modulo 32 steps back with wrap: 0 becomes 31.
            effectType = (effectType + 31) % 32;
        }

        GUILayout.Label($"0x{effectType:x2} ({SlotsOfType(effectType)} slots)", GUILayout.Width(110f));
        if (GUILayout.Button(">", GUILayout.Width(26f)))
        {
            effectType = (effectType + 1) % 32;
        }

        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        impactGround = GUILayout.Toggle(impactGround, "ground");
        impactMech = GUILayout.Toggle(impactMech, "mech");
        impactThing = GUILayout.Toggle(impactThing, "thing");
        GUILayout.EndHorizontal();
        if (GUILayout.Button("Fire at screen center (F: at mouse)"))
        {
            // Same path as the F key, but aimed at the screen center.
            FireEffect(new Vector2(Screen.width / 2f, Screen.height / 2f));
        }

        if (world != null)
        {
            GUILayout.Label($"{world.Statics.Count} statics, {world.ClassObjects.Count} classes, {world.Blocks.Count} blocks, "
                + $"{world.Players.Count} players, {world.Navs.Count} navs");
            if (freeCamera != null)
            {
                GUILayout.Label($"Camera speed {freeCamera.Speed:0} m/s (wheel)");
            }

            gotoScroll = GUILayout.BeginScrollView(gotoScroll, GUILayout.Height(150f));
            if (GUILayout.Button("Start view"))
            {
                WorldScene.PlaceAtStart(world, freeCamera);
            }

            foreach (SceneModel.Player player in world.Players)
            {
                if (player.Model != null && GUILayout.Button($"Player {player.Index}: {player.Name} (team {player.Team})"))
                {
                    // The player's heading uses the same /65536 degrees as the nav arrows.
                    LookAt(player.Model.transform.position, player.Heading / 65536f);
                }
            }

            for (int i = 0; i < world.Navs.Count; i++)
            {
                SceneModel.NavPoint nav = world.Navs[i];
                if (GUILayout.Button($"Nav {i}: {nav.Name}"))
                {
                    // The same /100 and world transform as the nav overlay, so the camera lands
                    // where the cyan line stands.
                    LookAt(world.transform.TransformPoint((Vector3)nav.Position / 100f), nav.Heading / 65536f);
                }
            }

            GUILayout.EndScrollView();
            if (world.Problems.Count > 0)
            {
                GUILayout.Label($"{world.Problems.Count} problems:");
                problemScroll = GUILayout.BeginScrollView(problemScroll, GUILayout.Height(90f));
                foreach (string problem in world.Problems)
                {
                    GUILayout.Label(problem);
                }

                GUILayout.EndScrollView();
            }
        }

        GUILayout.EndArea();

        // Drawn after EndArea at the GUI mouse position (origin at the top left), offset 16 so it
        // doesn't sit under the cursor.
        if (hoverText != null)
        {
            Vector2 spot = Event.current.mousePosition;
            GUI.Box(new Rect(spot.x + 16, spot.y + 16, 520, 60), hoverText);
        }
    }

    /// <summary>
    /// Does nothing when no free camera is assigned.
    /// </summary>
    private void LookAt(Vector3 p_target, float p_heading)
    {
        if (freeCamera != null)
        {
            freeCamera.PlaceBehind(p_target, p_heading);
        }
    }

    /// <summary>
    /// One foldable section of the world list; Names keeps insertion order unless sorted in
    /// BuildLists.
    /// </summary>
    private sealed class Group
    {
        public string Title;
        public bool Open;
        public readonly List<string> Names = new();
    }
}
