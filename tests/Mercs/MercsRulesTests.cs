using System.Collections.Generic;
using Xunit;

namespace Tests.Mercs
{
    /// <summary>The Mercenaries unit's money rules: running costs and what a mech is worth.</summary>
    public class MercsRulesTests
    {
        [Fact]
        public void ExpensesLeaveOutThePlayersOwnSalaryAndAreDeductedWhenPaid()
        {
            var game = new MercsGame { Upkeep = 2, Funds = 100000 };
            game.AeroPilots.Add(new MercsAeroPilot { Salary = 300 });
            game.Pilots.Add(new MercsPilot { Salary = 1000, IsPlayer = true });
            game.Pilots.Add(new MercsPilot { Salary = 400 });
            game.Mechs.Add(new MercsMech());
            // 2 x (300 + (10000 + 2000) x 1 mech + 500 + 720 + 1000 + 1 + 400)
            Assert.Equal(29842, MercsCosts.Expenses(game, false));
            Assert.Equal(100000, game.Funds);
            MercsCosts.Expenses(game, true);
            Assert.Equal(100000 - 29842, game.Funds);
        }

        [Fact]
        public void AMechIsWorthItsAgedChassisArmorInternalsAndEachWeaponOnce()
        {
            MercsGame previous = MercsGame.Current;
            MercsGame.Current = new MercsGame { Year = 3050 };
            try
            {
                var mech = new MercsMech { Chassis = "atl00std", TechYear = 3039 };
                mech.Variant.Armor[0] = new MekVariant.ArmorLocation { Front = 10, Rear = 2, Internal = 5 };
                // One LRM 15 (C) over two critical slots is priced once.
                mech.Variant.Criticals[1, 0] = 100;
                mech.Variant.Criticals[1, 1] = 100;
                // The Atlas (6,000,000) built in 3039 is worth 10 % less in 3050.
                Assert.Equal(5400000 + 12 * 625 + 5 * 200 + 262500, MercsValue.Mech(mech));
            }
            finally { MercsGame.Current = previous; }
        }

        [Fact]
        public void SalvageTakesAnItemWithADestroyedSlotDamagedAndAKeptChassisIsRepairedWithoutWhatWasDestroyed()
        {
            // A wreck with an LRM 15 (C) over two slots, the second destroyed, and a second one in the left torso destroyed.
            var mech = new MercsMech { File = "TBR00STD.MEK" };
            mech.Variant.Criticals[1, 0] = mech.Variant.Criticals[1, 1] = 100;
            mech.Variant.Criticals[2, 0] = mech.Variant.Criticals[2, 1] = 101;
            var entry = new MercsSalvageEntry { Mech = mech, Pristine = mech.Copy() };
            entry.Status[1, 1] = entry.Status[2, 0] = 2;
            var weapons = new List<MercsItem>();
            MercsSalvage.TakePart(entry, 100, weapons, new List<MercsItem>());
            Assert.Equal(1, Assert.Single(weapons).Field16);

            MercsSalvage.KeepMech(entry, new List<MercsMech>(), new List<MercsMech>());
            Assert.Equal((0, 101), (entry.Pristine.Variant.Criticals[2, 0], entry.Pristine.Variant.Criticals[2, 1]));
        }
    }
}
