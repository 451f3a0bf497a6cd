using Xunit;
using static Tests.Shell.ClassicScreenTests;
using static Tests.Shell.ShellStartTests;

namespace Tests.Mercs
{
    /// <summary>Mercenaries' debriefing carrying the campaign on after a mission, on the career fixture's folder.</summary>
    public class MercsDebriefTests
    {
        [Fact]
        public void ASuccessTakesTheKeptSalvageAtItsKindsPricesAndLeavesTheRest()
        {
            using var folder = MercsCampaignTests.Folder();
            Player.Player player = Boot(3);
            MercsCampaignTests.Register(player);
            MercsGame game = MercsGame.Current;
            game.Scenario = "con1scn1";
            game.CampaignNumber = 1;
            // On offer: an LRM 15 (C) and a targeting computer sure to be kept (their chance, Field12, 100), a second
            // LRM 15 never (-1).
            var weapon = new MercsItem { Kind = MercsItem.KindWeapon, Id = 1, Field12 = 100 };
            var equipment = new MercsItem { Kind = MercsItem.KindEquipment, Id = 1, Field12 = 100 };
            game.Salvage.AddRange(new[] { weapon, equipment, new MercsItem { Kind = MercsItem.KindWeapon, Id = 1, Field12 = -1 } });
            // The mission's results: a success (outcome 2 at byte 16).
            SimHandoff.MissionResults = new byte[MercsMissionRecord.ResultsSize];
            SimHandoff.MissionResults[16] = 2;

            ShellMain.Instance.PostMessage(MercsShell.Message(MercsShell.Debrief), MercsShell.Message(MercsShell.Debrief));
            Run(player, 3);
            Assert.Equal(MercsShell.Debrief, game.CurrentScreen);
            Click(player, 420, 447, 5);     // on: the campaign goes on, the salvage taken
            Assert.Equal(new[] { weapon, equipment }, game.Weapons);
            Assert.Equal((262500, 50000), (weapon.Price, equipment.Price));
            Assert.Empty(game.Salvage);
        }
    }
}
