using System.Collections.Generic;
using Tests.Fixtures;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests.Sim
{
    /// <summary>Key binding resolution: ControlBindings' actions and defaults as InputMap loads them, the keys fed
    /// through the Player's input lines, one simulation step at a time.</summary>
    public class MechInputTests
    {
        private static Player.Player Start()
        {
            Player.Player player = Player.Player.Parse(new string[0]);
            player.Boot();
            SimClock.Restart();
            InputMap.Load();
            Debris.LocalMechLost = false;   // as WorldScene starts a mission: a mech lost in an earlier one leaves the views
            return player;
        }

        /// <summary>One step as SimLoop runs it: the frame's devices polled, the clock stepped, the sinks written.</summary>
        private static void Step(Player.Player p_player, params string[] p_lines)
        {
            foreach (string line in p_lines)
            {
                p_player.Apply(line);
            }
            InputMap.PollFrame();
            SimClock.Step();
            InputMap.Tick();
            p_player.Frame();
        }

        [Fact]
        public void DefaultKeysRampTheThrottleHoldItAndTurnTheLegs()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Start();
            Assert.Equal(0, InputMap.Get("throttle"));

            Step(player, "key W down");
            int first = InputMap.Get("throttle");
            Step(player);
            Step(player);
            int held = InputMap.Get("throttle");
            Assert.True(first > 0);
            Assert.True(held > first);

            Step(player, "key W up");
            Step(player);
            Assert.Equal(InputMap.Get("throttle"), InputMap.Peek("throttle"));
            Assert.True(InputMap.Get("throttle") >= held);

            Step(player, "key S down");
            for (int i = 0; i < 40; i++)
            {
                Step(player);
            }
            Assert.Equal(-120, InputMap.Get("throttle"));

            Step(player, "key S up", "key A down");
            Assert.True(InputMap.Get("legs_pan_delta") < 0);
            Assert.Equal(1, InputMap.Get("legs_pan_minus"));
        }

        [Fact]
        public void AModifiedBindingTakesTheKeyFromThePlainOne()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Start();

            Step(player, "key T down");
            Assert.Equal(1, InputMap.Get("advance_target"));
            Assert.Equal(0, InputMap.Get("previous_target"));
            Step(player);
            Assert.Equal(0, InputMap.Get("advance_target"));   // a press sink is raised once a press

            Step(player, "key T up", "key LeftShift down");
            Step(player, "key T down");
            Assert.Equal(0, InputMap.Get("advance_target"));
            Assert.Equal(1, InputMap.Get("previous_target"));

            // Holding shift alone is not a shifted press of its own key.
            Step(player, "key T up", "key LeftShift up");
            Step(player, "key LeftShift down");
            Assert.Equal(0, InputMap.Get("previous_target"));
        }

        [Fact]
        public void SavedBindingsReplaceTheDefaultsAndAnInvertedAxisRunsTheOtherWay()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Player.Player.Parse(new string[0]);
            player.Boot();
            Dictionary<string, ControlBindings.ActionBindings> keys = ControlBindings.Clone(ControlBindings.Current);
            keys["throttle_plus"].slots[0] = new ControlBindings.Binding { path = ControlBindings.KeyPath(Key.I) };
            keys["torso_tilt_axis"].slots[0] = new ControlBindings.Binding { path = "<Mouse>/position/y" };
            keys["torso_tilt_axis"].invert = true;
            ControlBindings.Save(keys);
            SimClock.Restart();
            InputMap.Load();

            Step(player);
            int rest = InputMap.Get("throttle");
            Step(player, "key W down");
            Assert.Equal(rest, InputMap.Get("throttle"));
            Step(player, "key W up", "key I down");
            Assert.True(InputMap.Get("throttle") > rest);

            // The pointer above the screen's middle tilts the torso down when the axis is inverted.
            Step(player, "move 320 240");
            Step(player, "move 320 400");
            Assert.True(InputMap.Get("torso_tilt") < 0);
        }
        [Fact]
        public void AGameKeyActsOncePerPressAndTheSatelliteKeyGoesBackToTheViewBeforeIt()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Start();
            CockpitCamera.SetViewMode(CockpitCamera.ViewTrack);

            Step(player, "key F5 down");
            Assert.Equal(CockpitCamera.ViewSatellite, CockpitCamera.GetViewMode());
            Step(player);
            Step(player);
            Assert.Equal(CockpitCamera.ViewSatellite, CockpitCamera.GetViewMode());

            Step(player, "key F5 up");
            Step(player, "key F5 down");
            Assert.Equal(CockpitCamera.ViewTrack, CockpitCamera.GetViewMode());

            Step(player, "key F5 up", "key F1 down");
            Assert.Equal(CockpitCamera.ViewCockpit, CockpitCamera.GetViewMode());
        }
    }
}
