using UnityEngine;

/// <summary>
/// The HUD driver of a mission with a cockpit: <see cref="Attach"/> makes the HUD page at
/// HudArt's page size over the mission's palette and the local pilot's <see cref="Cockpit"/>;
/// each frame, after the camera has been placed, the page is drawn over again: the Dorcs
/// interlude while it runs, else enhanced vision, the cockpit readouts, the timed messages and
/// the in-mission menus.  The menu cancel (Esc) opens the main menu.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class CockpitDriver : MonoBehaviour
{
    private const int SortingOrder = 10;

    // The in-mission main menu's id (SimMenus).
    private const int MainMenu = 4;

    // The mission palette's slot in its PALG record.
    private const int PaletteSlot = 0;

    private HudPage hud;
    private Cockpit cockpit;
    private Camera eye;
    private bool abortSeen;

    public static CockpitDriver Attach(SceneModel p_world, MechPilot p_pilot, CockpitCamera p_camera)
    {
        HudArt.UseArtResolution(HudSettings.ArtResolution);
        AssetSource source = AssetSource.World;
        if (source != null && source.Prj != null && !string.IsNullOrEmpty(Lockstep.RecordMission))
        {
            HudArt.LoadPalette(source.Prj, WorldBuilder.Tree(source.Prj, Lockstep.RecordMission, source.Game), PaletteSlot);
        }
        TimedOverlays.Reset();
        Dorcs.Reset();

        HudPage hud = HudPage.Create("HUD", HudArt.PageWidth, HudArt.PageHeight, SortingOrder);
        Camera eye = p_camera != null ? p_camera.GetComponent<Camera>() : Camera.main;
        LightAmp.Attach(eye);
        CockpitDriver driver = hud.gameObject.AddComponent<CockpitDriver>();
        driver.hud = hud;
        driver.eye = eye;
        driver.cockpit = new Cockpit(hud, p_pilot, eye);
        return driver;
    }

    private void Update()
    {
        // The menu cancel (Esc) opens the main menu when none is open; its press is taken here, so
        // the menu it opens does not read it as its own cancel.
        bool abort = InputMap.Get("menu_abort") != 0;
        bool pressed = abort && !abortSeen;
        abortSeen = abort;
        if (!pressed || SimLoop.Loading || SimMenus.AnyMenuOpen || DevConsole.Blocking || Lockstep.Movie)
        {
            return;
        }
        InputMap.Set("menu_abort", 0);
        SimMenus.ToggleMenu(MainMenu);
    }

    private void LateUpdate()
    {
        hud.Glitching = cockpit.Glitching;
        hud.Begin();
        if (Dorcs.Frame(hud, eye))
        {
            if (SystemSettings.EnhancedVisionOn)
            {
                EnhancedVision.Draw(hud, eye);
            }
            if (SystemSettings.HudOn && CockpitCamera.InCockpitView)
            {
                cockpit.DrawReadouts();
            }
            TimedOverlays.Draw(hud);
            SimMenus.Draw(hud);
        }
        hud.End();
    }

    private void OnDestroy()
    {
        cockpit?.Detach();
    }
}
