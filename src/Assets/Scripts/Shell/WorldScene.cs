using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MWImporter;
using UnityEngine;

/// <summary>
/// The World scene: reads the launch command line, builds the inhabitants, and puts the
/// camera in the local player's cockpit when there is one to sit in (PlaceAtEye), at the
/// mission's suggested start otherwise.
/// </summary>
public sealed class WorldScene : MonoBehaviour
{
    public const string Scene = "World";

    [SerializeField]
    WorldEnvironment environment;
    [SerializeField]
    FreeCamera freeCamera;

    /// <summary>How long a mission that can't be played shows its error before the scene goes back.</summary>
    const float ErrorSeconds = 3f;

    SceneLoad textures;
    SceneModel world;
    string mission;
    string error;
    bool loaded;
    bool cockpit;

    // One coroutine pumps the whole build, a frame or two per step, so the loading
    // screen keeps drawing while the inhabitants stream in.
    IEnumerator Start()
    {
        Cursor.visible = true;

        if (!GameFiles.Valid)
        {
            error = "No game folder (gamefolder.txt): start from the MainMenu scene.";
            yield break;
        }

        // Command line sources in order of precedence: a replay overrides everything, then a net
        // match, then the sim command line, and last mw2prm.cfg.
        string cmd = NetMatch.Active ? NetMatch.CmdLine : null;
        if (cmd == null && SimCommandLine.Active)
        {
            cmd = SimCommandLine.CmdLine;
        }
        // A replay or a run outside a net match starts with no host map. A guest's map is set
        // again below once it has arrived.
        AssetSource.UseMap(NetMatch.Active && !Lockstep.Replaying ? NetMatch.Map : null);
        if (Lockstep.Replaying)
        {
            // A recorded match rebuilds its net command line from the recorded slots; otherwise
            // the recorded command line is used as it stands.
            cmd = Lockstep.ReplayMatch != null && Lockstep.ReplayMatch.Count > 0
                ? NetHandoff.Write(Lockstep.ReplayMatch, Lockstep.ReplayLocalSlot,
                    Lockstep.ReplayMatchCode, Lockstep.ReplayTeamMode)
                : Lockstep.ReplayCmdLine;
        }

        // A single-player launch leaves its sim command line in mw2prm.cfg.
        if (cmd == null)
        {
            // A file that can't be read counts as no command line and ends in the error below.
            try
            {
                string prm = GameFiles.SimFile("mw2prm.cfg");
                // When MercsSim is active it reads the file in its own way; otherwise SimHandoff
                // has to parse it.
                if (File.Exists(prm) && MercsSim.Active)
                {
                    cmd = MercsSim.CommandLine(File.ReadAllBytes(prm));
                }
                else if (File.Exists(prm) && SimHandoff.Parse(File.ReadAllBytes(prm)))
                {
                    cmd = SimHandoff.CmdLine;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        if (cmd == null)
        {
            error = "No mw2prm.cfg: launch a mission from the shell.";
            yield break;
        }
        Lockstep.RecordCmdLine = cmd;
        if (!NetMatch.Active)
        {
            // Outside a net match, only the command line and mission are recorded, with no match
            // roster.
            Lockstep.RecordMatch = null;
        }
        string playerFormation;
        string otherFormation;
        WorldBuilder.ParseCommandLine(cmd, out mission, out playerFormation, out otherFormation,
            out string missionBarrier, out string barrierButton);
        Lockstep.RecordMission = mission;

        // The mission's loading screen, up before any of the world loads.
        SupAnim loading = SupAnim.Begin(missionBarrier, barrierButton, true);
        // The implicit bool is false for a null or destroyed screen, so a screen that went away
        // doesn't stall the load.
        while (loading && !loading.Shown)
        {
            yield return null;  // the scene's boot controller swaps the shown screen for this one
        }

        // A netplay guest waits for the host's map before any world asset is touched; the
        // loading screen stays up and shows the percentage while the transfer streams in.
        NetLobby lobby = NetMatch.Active && !Lockstep.Replaying ? NetMatch.Lobby : null;
        if (lobby != null && lobby.MapPending)
        {
            // The wait also ends when the lobby leaves the match. If no map arrived, the scene
            // goes back with an error.
            while (lobby.MapPending && lobby.State == NetLobby.Phase.InMatch)
            {
                if (loading != null)
                {
                    loading.SetStatus($"Receiving the host's map {lobby.MapProgress * 100f:F0}%");
                }
                yield return null;
            }
            if (lobby.MatchMap == null)
            {
                error = "The host's map didn't arrive.";
                NetMatch.Return();
                yield break;
            }
        }
        if (lobby != null)   // also a map that came in before the loading screen was up
        {
            NetMatch.MapReceived();
            AssetSource.UseMap(NetMatch.Map);
        }

        // Per-stage milliseconds since the previous status().
        float stageStart = Time.realtimeSinceStartup;
        // The lambda captures stageStart, so each call logs the time since the previous call and
        // then restarts the clock.
        Action<string> status = text =>
        {
            Debug.Log($"[LoadDiag] {text} (previous stage {(Time.realtimeSinceStartup - stageStart) * 1000f:F0} ms, frame {Time.frameCount})");
            stageStart = Time.realtimeSinceStartup;
            if (loading != null)
            {
                loading.SetStatus(text);
            }
        };

        // This is cleared at the end of the load or in OnDestroy, whichever comes first, so an
        // aborted load doesn't leave it on.
        SimLoop.Loading = true;

        textures = MechViewer.CreateLegacyHolders();

        SimClock.Restart();
        SimInterpolation.Clear();
        Shots.FirstShots();
        Effects.FirstEffects();
        SoundConfig.Load();
        DisplayBrightness.Load();
        SystemSettings.Reset(false);

        // The built world comes back through the callback; world stays null until this step has
        // run.
        yield return LoadSteps.Run(WorldBuilder.BuildSteps(mission, -1, textures,
            environment, p_world => world = p_world, status, playerFormation, otherFormation));
        // The shots' and explosions' shapes the world's BTHG and XPLO records registered.
        Shots.BuildPendingShapes();
        Effects.BuildPendingShapes();

        status("Preparing mechs");
        yield return null;

        // In a net match, or a replay under net rules, the local player id comes from the match
        // and teams are sided from it.
        if (NetMatch.Active || Lockstep.ReplayNetRules)
        {
            Combat.LocalPlayerId = NetMatch.LocalPlayerIndex(world);
            world.SideTeamsByLocalStar();
        }
        MissionMusic.Reset(world.Settings.MusicResource);
        foreach (SceneModel.Player mech in world.Players)
        {
            if (mech.Model != null && mech.Model.GetComponent<LegacyMechAnimation>() == null)
            {
                mech.Model.AddComponent<LegacyMechAnimation>();
            }
        }

        // A cockpit needs the local player's mech. Without one, the camera goes to the mission's
        // start and none of the simulation setup below runs.
        cockpit = PlaceAtEye(world, freeCamera);
        if (!cockpit)
        {
            PlaceAtStart(world, freeCamera);
        }
        // A mission whose files are missing leaves no one to pilot: its first problem shows a while, then the
        // scene goes back to the shell, or a command-line run quits.
        if (!cockpit && world.Problems.Count > 0)
        {
            error = world.Problems[0];
            Debug.LogError("WorldScene: " + error);
            if (loading != null)
            {
                loading.Stop();
            }
            yield return new WaitForSeconds(ErrorSeconds);
            if (SimCommandLine.Active)
            {
                Application.Quit();
            }
            else
            {
                ShellMain.ReturnFromSim();
            }
            yield break;
        }
        // This gates saving the sound settings in OnDestroy, so a load that failed doesn't save
        // them.
        loaded = true;
        yield return null;

        yield return null;
        for (int index = 0; index < world.Players.Count; index++)
        {
            LegacyMechAnimation animation = world.Players[index].Model != null
                ? world.Players[index].Model.GetComponent<LegacyMechAnimation>() : null;
            if (animation != null && animation.Player != null)
            {
                // Every other player is explicitly set to non-local, not left as it was.
                animation.Player.IsLocal = world.Players[index].Index == Combat.LocalPlayerId;
            }
        }

        NetMatchDriver driver = null;
        if (cockpit)
        {
            status("Starting mission");
            yield return null;

            SimNodes.Reset();
            TerrainHeight terrain = new TerrainHeight(world);
            Debug.Log($"WorldScene: {terrain.ShapeCount} ground shapes");
            InputMap.Load();
            Combat.Begin(world);
            Combat.Terrain = terrain;
            PlayerSteering.Local = new PlayerSteering(true);
            Debris.LocalMechLost = false;
            MissionEnd.Begin();
            AiScripts.Load();
            SimMenus.FirstMenu();
            if (GameplayOptions.NonStandard)
            {
                Debug.Log("WorldScene: non-standard gameplay: " +
                    string.Join(", ", GameplayOptions.NonStandardOptions()));
            }

            // PlaceAtEye succeeded, so the local mech has a model and local is filled in by the
            // attach loop below.
            MechPilot local = null;
            if (Lockstep.Replaying)
            {
                Lockstep.BeginReplay();
                // Live players are steered by their recorded steps, not by the AI.
                foreach (int index in Lockstep.SlotPlayers)
                {
                    // Recorded slots outside the player list are ignored.
                    if (index >= 0 && index < world.Players.Count)
                    {
                        world.Players[index].Ai = 0;
                    }
                }
            }
            else if (NetMatch.Active)
            {
                NetMatchDriver.Prepare(world);
            }
            else if (Lockstep.RecordWanted)
            {
                // A single-player recording has one slot, the local player's.
                Lockstep.Begin(Lockstep.Mode.Record,
                    new[] { Combat.LocalPlayerId }, 0, 0);
                Lockstep.Running = true;
            }
            foreach (SceneModel.Player mech in world.Players)
            {
                if (mech.Model == null)
                {
                    continue;
                }
                MechPilot pilot = MechPilot.Attach(world, mech, terrain);
                if (mech.Index == Combat.LocalPlayerId)
                {
                    local = pilot;
                }
            }
            if (NetMatch.Active)
            {
                // The driver begins only after every pilot is attached.
                driver = NetMatchDriver.Begin(gameObject, world);
            }

            StarOrders.FirstAI();
            var mechMotions = new List<Transform>();
            foreach (SceneModel.Player mech in world.Players)
            {
                if (mech.Model != null)
                {
                    mechMotions.Add(mech.Model.transform);
                }
            }
            SimNodes.Build(world.transform, mechMotions);

            world.DebugDumpMechs("after FirstAI");
            MissionMusic.Start();

            // A headless run attaches no cockpit driver but still locks the cursor.
            if (!Lockstep.Headless)
            {
                CockpitDriver.Attach(world, local, freeCamera.GetComponent<CockpitCamera>());
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // In a net match the loading screen stays up until the match has begun or ended.
        if (driver != null && loading != null)
        {
            driver.LoadingScreenWaits = true;
            status("Waiting for players");
            // The wait also stops when the net match ends.
            while (driver != null && !driver.Begun && NetMatch.Active)
            {
                yield return null;
            }
            if (driver != null)
            {
                driver.LoadingScreenWaits = false;
            }
        }

        SimLoop.Loading = false;
        Debug.Log($"[LoadDiag] done (last stage {(Time.realtimeSinceStartup - stageStart) * 1000f:F0} ms, frame {Time.frameCount})");
        if (loading != null)
        {
            loading.Stop();
        }
    }

    /// <summary>
    /// Undoes the global state the load set, whether or not the load finished, including after an
    /// error return.
    /// </summary>
    void OnDestroy()
    {
        SimLoop.Loading = false;
        SimMenus.FreeMenus();
        InputMap.GameplayInputEnabled = true;
        SystemSettings.Reset(false);
        MissionMusic.Reset(-1);
        if (loaded && GameFiles.Valid)
        {
            SoundConfig.Save();
        }
        Lockstep.End();
        Combat.End();
        Combat.Terrain = null;
        SimNodes.Reset();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// The mission's suggested starting position and angles, cm converted to world meters;
    /// a mission without one starts ten units above the origin.
    /// </summary>
    public static void PlaceAtStart(SceneModel p_world, FreeCamera p_camera)
    {
        if (p_camera == null || p_world == null)
        {
            return;
        }
        SceneModel.WorldSettings settings = p_world.Settings;
        if (settings.HasStart)
        {
            // For example, a start at (150000, 0, -20000) cm places the camera at (1500, 0, -200).
            p_camera.Place(settings.StartPosition / 100f,
                settings.StartAngles.x, settings.StartAngles.y);
        }
        else
        {
            p_camera.Place(new Vector3(0f, 10f, 0f), 0f, 0f);
        }
    }

    /// <summary>Puts the camera at the local player's mech eye: the chassis' EYEO object
    /// when it was built, with the cockpit shape and the MGEO eye offset, or the mech's own
    /// transform otherwise. Returns false when there is no local mech to sit in.
    /// </summary>
    public static bool PlaceAtEye(SceneModel p_world, FreeCamera p_camera)
    {
        if (p_camera == null || p_world == null || p_world.Players.Count == 0)
        {
            return false;
        }
        // Find returns null when no player has the local id.
        SceneModel.Player mech = p_world.Players.Find(p => p.Index == Combat.LocalPlayerId);
        if (mech == null || mech.Model == null)
        {
            return false;
        }
        MWArchive archive = MWArchive.Instance;
        PrjFile prj = archive.Prj;
        int chassisIndex = MechModel.FindBwd(prj, mech.Chassis);
        int objID = -1;             // the EYEO object id
        int gemEyeOffset = 0;       // the eye offset in the MGDF's MGEO resource
        var diag = chassisIndex >= 0 ? new System.Text.StringBuilder("COCKPITDIAG2 stream: ") : null;
        if (chassisIndex >= 0)
        {
            foreach (BwdRecord record in BwdStream.Read(prj, chassisIndex))
            {
                if (record.Tag == "PLGO")
                {
                    diag?.Append($"[PLGO {record.S32(8)},{record.S32(12)},{record.S32(16)}] ");
                }
                if (record.Tag == "OBJ")
                {
                    string m = "";
                    for (int o = 14; o < 50; o += 4)
                    {
                        m += record.S32(o) + (o == 22 || o == 34 ? "|" : ",");
                    }
                    diag?.Append($"[OBJ id={record.S16(8)} par={record.S16(10)} xf={m} kind={record.S32(52)} res={record.S16(56)}] ");
                }
                // A later EYEO or MGDF record overrides an earlier one. Without an EYEO, objID
                // stays -1 and the mech's own transform serves as the eye.
                if (record.Tag == "EYEO")
                {
                    objID = record.S16(8);
                }
                else if (record.Tag == "MGDF")
                {
                    byte[] resource = PrjCache.Resource(prj, "MGEO",
                        record.Ref(8).Resolve(prj, 5));
                    // The offset is the second 32-bit value. A resource shorter than 8 bytes
                    // leaves it at 0.
                    if (resource != null && resource.Length >= 8)
                    {
                        gemEyeOffset = BitConverter.ToInt32(resource, 4);
                    }
                }
            }
        }
        if (diag != null)
        {
            Debug.Log(diag.ToString());
        }
        Transform eye = null;
        if (objID >= 0)
        {
            foreach (ObjectParams keyframed in mech.Model.GetComponentsInChildren<ObjectParams>(true))
            {
                // The mech root is skipped even when its objID matches.
                if (keyframed.transform != mech.Model.transform && keyframed.objID == objID)
                {
                    eye = keyframed.transform;
                    break;
                }
            }
            if (eye == null)
            {
                Debug.LogWarning($"WorldScene: {mech.Chassis}'s eye object {objID} wasn't built");
            }
        }
        Transform cockpitShape = MechViewer.AddCockpit(mech.Model, mech.Chassis);
        if (cockpitShape == null)
        {
            Debug.LogWarning($"WorldScene: {mech.Chassis} has no cockpit shape");
        }
        // The instance parent is passed only when the cockpit shape's parent carries a UseMesh.
        Transform instanceParent = cockpitShape != null && cockpitShape.parent != null &&
            cockpitShape.parent.GetComponent<UseMesh>() != null
            ? cockpitShape.parent : null;
        // The cockpit shape and the eye offset go along only when the eye object resolved.
        CockpitCamera.Attach(p_camera.GetComponent<Camera>(), eye != null ? eye : mech.Model.transform,
            mech.Model.transform, instanceParent, eye != null ? cockpitShape : null,
            eye != null ? gemEyeOffset : 0);
        return true;
    }

    void OnGUI()
    {
        Camera main = Camera.main;
        if (!string.IsNullOrEmpty(mission) && main != null)
        {
            // pixelRect counts y from the bottom and GUI counts from the top, so y is flipped. The
            // label sits 10 px in from the camera rect's right and bottom edges.
            Rect safe = main.pixelRect;
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight };
            GUI.Label(new Rect(safe.xMin, Screen.height - safe.yMax,
                    safe.width - 10f, safe.height - 10f),
                Path.GetFileName(mission), style);
        }
        // The error shows even when there is no camera.
        if (error == null)
        {
            return;
        }
        GUI.Label(new Rect(10f, 10f, 900f, 22f), error);
    }
}
