using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Cockpit
{
    /// <summary>The cockpit's rules on a bare eye and mech: the HUD page the driver draws, the in-mission menus Esc opens,
    /// and the views the camera is asked for.</summary>
    public class CockpitRulesTests
    {
        private const int MainMenu = 4;

        /// <summary>A scene holding only a free camera and an empty mission, with the mission's menus built.</summary>
        private static Player.Player Scene()
        {
            Player.Player player = Tests.Data.ToolSceneTests.Boot("--scene", "FreeCamera");
            Combat.Begin(new GameObject("World").AddComponent<SceneModel>());
            SimMenus.FirstMenu();
            return player;
        }

        /// <summary>A mech's readouts and a camera at an eye, with the HUD driver on them.</summary>
        private static MechPilot Cockpit(Player.Player player)
        {
            MechPilot pilot = new GameObject("Pilot").AddComponent<MechPilot>();
            Transform mech = new GameObject("Mech").transform;
            Camera eye = new GameObject("Eye").AddComponent<Camera>();
            CockpitDriver.Attach(null, pilot, CockpitCamera.Attach(eye, mech, mech, null, null, 0));
            Run(player, 2);
            return pilot;
        }

        private static List<UIVertex> Drawn()
        {
            HudPage hud = UnityEngine.Object.FindObjectOfType<HudPage>();
            return hud.GetComponentsInChildren<HudBatch>().SelectMany(b => b.Vertices).ToList();
        }

        [Fact]
        public void TheHeatBarTurnsToTheWarningColourPastTheLimitAndTheHudSwitchHidesTheReadouts()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Scene();
            MechPilot pilot = Cockpit(player);
            Assert.True(CockpitCamera.InCockpitView);
            Color32 warn = HudArt.Palette[12];
            Assert.NotEmpty(Drawn());
            Assert.DoesNotContain(Drawn(), v => v.color.Equals(warn));

            pilot.Heat = 80 << 16;
            Run(player, 1);
            Assert.Contains(Drawn(), v => v.color.Equals(warn));

            SystemSettings.Set(SystemSettings.SlotHud, 0);
            Run(player, 1);
            Assert.Empty(Drawn());
            SystemSettings.Reset(false);
            Assert.Equal(1, SystemSettings.Get(SystemSettings.SlotHud));
        }

        [Fact]
        public void EscOpensTheMainMenuWhichPausesAndTakesTheKeysOneMenuAtATime()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Scene();
            Cockpit(player);
            player.Apply("key Escape");
            Run(player, 1);
            Assert.Equal(1, SimMenus.GetMenuSlotState(MainMenu));
            Assert.True(SimMenus.Paused);
            Assert.False(InputMap.GameplayInputEnabled);
            Assert.False(SimMenus.RequestMenu(5));

            SimMenus.ToggleMenu(MainMenu);
            Run(player, 1);
            Assert.Equal(0, SimMenus.GetMenuSlotState(MainMenu));
            Assert.False(SimMenus.Paused);
            Assert.True(InputMap.GameplayInputEnabled);

            // Esc closes an open console and opens no menu.
            player.Apply("key Backquote");
            Run(player, 2);
            player.Apply("key Escape");
            Run(player, 2);
            Assert.False(DevConsole.Open);
            Assert.Equal(0, SimMenus.GetMenuSlotState(MainMenu));
        }

        [Fact]
        public void TheSystemsStatusSwitchesTurnTheVisionModesOnAndAMissionStartsWithThemOff()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Scene();
            SystemSettings.Set(SystemSettings.SlotLightAmplification, 1);
            SystemSettings.Set(SystemSettings.SlotImageEnhancement, 1);
            Assert.True(SystemSettings.InfraredOn);
            Assert.True(SystemSettings.EnhancedVisionOn);
            Assert.Equal(1, SystemSettings.Get(SystemSettings.SlotImageEnhancement));
            SystemSettings.Reset(false);
            Assert.False(SystemSettings.InfraredOn);
            Assert.False(SystemSettings.EnhancedVisionOn);
            Assert.Empty(EnhancedVision.Shapes);
        }

        [Fact]
        public void TheViewsAskedForAndTheTrackViewOnceTheMechIsLost()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Scene();
            Cockpit(player);
            CockpitCamera.SetViewMode(CockpitCamera.ViewSatellite);
            Assert.True(global::Cockpit.IsSatelliteView);
            CockpitCamera.SetViewMode(CockpitCamera.ViewMode.Tracking);
            Assert.Equal(CockpitCamera.ViewTrack, CockpitCamera.GetViewMode());
            Assert.False(global::Cockpit.IsSatelliteView);

            Debris.LocalMechLost = true;
            try
            {
                CockpitCamera.SetViewMode(CockpitCamera.ViewMode.FirstPerson);
                Assert.Equal(CockpitCamera.ViewTrack, CockpitCamera.GetViewMode());
                Run(player, 1);
                Assert.False(CockpitCamera.InCockpitView);
            }
            finally
            {
                Debris.LocalMechLost = false;
            }
        }
    }
}
