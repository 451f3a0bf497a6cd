using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Cockpit
{
    /// <summary>The cockpit's rules on the jobs' mission: the HUD switch, the menus one at a time and their keys, the
    /// Systems Status switches, and the views the camera is asked for.</summary>
    public class CockpitRulesTests
    {
        private const int MainMenu = 4;

        [Fact]
        public void TheHudSwitchHidesTheReadouts()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = CockpitJobTests.World();
            Assert.NotEmpty(CockpitJobTests.Drawn());
            SystemSettings.Set(SystemSettings.SlotHud, 0);
            Run(player, 1);
            Assert.Empty(CockpitJobTests.Drawn());
            SystemSettings.Reset(false);
        }

        [Fact]
        public void TheTargetsReadoutGoesOnceTargetingHasGivenTheTargetUp()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = CockpitJobTests.World();
            MechPilot mech = Combat.LocalMech;
            Run(player, 1);
            int untargeted = CockpitJobTests.Drawn().Count;
            Targeting.TargetNearestEnemy(mech);
            Run(player, 1);
            Assert.True(CockpitJobTests.Drawn().Count > untargeted);
            // Targeting's mark of a target it has given up (0x1000 in the id): the HUD draws no range for it.
            mech.Target.Id |= 0x1000;
            Run(player, 1);
            Assert.Equal(untargeted, CockpitJobTests.Drawn().Count);
        }

        [Fact]
        public void OneMenuOpensAtATimeAndEscGoesToAnOpenConsoleFirst()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = CockpitJobTests.World();
            Assert.True(SimMenus.RequestMenu(5));
            Run(player, 1);
            Assert.Equal(1, SimMenus.GetMenuSlotState(5));
            Assert.False(SimMenus.RequestMenu(MainMenu));
            SimMenus.ToggleMenu(5);
            Run(player, 1);
            Assert.False(SimMenus.Paused);

            player.Apply("key Backquote");
            Run(player, 2);
            Assert.True(DevConsole.Open);
            player.Apply("key Escape");
            Run(player, 12);
            Assert.False(DevConsole.Open);
            Assert.Equal(0, SimMenus.GetMenuSlotState(MainMenu));
        }

        [Fact]
        public void TheSystemsStatusNumberKeysSwitchTheVisionModesAndAMissionStartsWithThemOff()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = CockpitJobTests.World();
            player.Apply("key F9 down");
            Run(player, 12);
            player.Apply("key F9 up");
            Run(player, 2);
            Assert.Equal(1, SimMenus.GetMenuSlotState(5));
            CockpitJobTests.Press(player, "Digit1", "Digit2");
            Assert.True(SystemSettings.InfraredOn);
            Assert.True(SystemSettings.EnhancedVisionOn);
            CockpitJobTests.Press(player, "Digit3");
            Assert.False(SystemSettings.HudOn);
            CockpitJobTests.Press(player, "Escape");
            Assert.Equal(0, SimMenus.GetMenuSlotState(5));

            SystemSettings.Reset(false);
            Assert.False(SystemSettings.InfraredOn);
            Assert.False(SystemSettings.EnhancedVisionOn);
            Assert.Empty(EnhancedVision.Shapes);
            Assert.True(SystemSettings.HudOn);
        }

        [Fact]
        public void TheViewsAskedForAndTheTrackViewOnceTheMechIsLost()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            Player.Player player = CockpitJobTests.World();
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
