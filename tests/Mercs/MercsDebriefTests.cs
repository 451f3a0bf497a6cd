using Xunit;
using static Tests.Shell.ClassicScreenTests;
using static Tests.Shell.ShellStartTests;

namespace Tests.Mercs
{
    /// <summary>Mercenaries' debriefing carrying the campaign on after a mission, on the career fixture's folder.</summary>
    public class MercsDebriefTests
    {
        /// <summary>A new career registered, on its contract's mission in the first campaign.</summary>
        private static MercsGame Registered(out Player.Player player)
        {
            player = Boot(3);
            MercsCampaignTests.Register(player);
            MercsGame game = MercsGame.Current;
            game.Scenario = "con1scn1";
            game.CampaignNumber = 1;
            return game;
        }

        /// <summary>The debriefing of the mission's results, then on: the campaign goes on.</summary>
        private static void DebriefedAndOn(Player.Player player)
        {
            ShellMain.Instance.PostMessage(MercsShell.Message(MercsShell.Debrief), MercsShell.Message(MercsShell.Debrief));
            Run(player, 3);
            Assert.Equal(MercsShell.Debrief, MercsGame.Current.CurrentScreen);
            Click(player, 420, 447, 5);
        }

        [Fact]
        public void ASuccessTakesTheKeptSalvageAtItsKindsPricesAndLeavesTheRest()
        {
            using var folder = MercsCampaignTests.Folder();
            MercsGame game = Registered(out Player.Player player);
            // On offer: an LRM 15 (C) and a targeting computer sure to be kept (their chance, Field12, 100), a second
            // LRM 15 never (-1).
            var weapon = new MercsItem { Kind = MercsItem.KindWeapon, Id = 1, Field12 = 100 };
            var equipment = new MercsItem { Kind = MercsItem.KindEquipment, Id = 1, Field12 = 100 };
            game.Salvage.AddRange(new[] { weapon, equipment, new MercsItem { Kind = MercsItem.KindWeapon, Id = 1, Field12 = -1 } });
            // The mission's results: a success (outcome 2 at byte 16).
            SimHandoff.MissionResults = new byte[MercsMissionRecord.ResultsSize];
            SimHandoff.MissionResults[16] = 2;

            DebriefedAndOn(player);         // the salvage taken
            Assert.Equal(new[] { weapon, equipment }, game.Weapons);
            Assert.Equal((262500, 50000), (weapon.Price, equipment.Price));
            Assert.Empty(game.Salvage);
        }

        [Fact]
        public void AnObjectiveNotDoneByTheMissionsEndIsFailedAndUnpaid()
        {
            using var folder = MercsCampaignTests.Folder();
            MercsGame game = Registered(out Player.Player player);
            game.TargetPay = 30000;
            game.BonusPay = 50000;
            // The mission's end, won: its target done, its bonus (priority 2), Destroy Jackal, still open.
            SceneModel world = new UnityEngine.GameObject("World").AddComponent<SceneModel>();
            world.Missions.Add(new SceneModel.StarMission());
            world.Missions[0].Objectives.Add(new SceneModel.MissionObjective { Status = 1, Priority = 1, Description = "Hold nav Alpha" });
            world.Missions[0].Objectives.Add(new SceneModel.MissionObjective { Status = 0, Priority = 2, Description = "Destroy Jackal" });
            SceneModel.ForceMissionSuccess = true;
            world.WriteMissionResult();

            // Paid the compensation and the target, not the bonus.
            int funds = game.Funds + game.SuccessPay + game.TargetPay - MercsCosts.Expenses(game, false);
            DebriefedAndOn(player);
            Assert.Equal(funds, game.Funds);
        }
    }
}
