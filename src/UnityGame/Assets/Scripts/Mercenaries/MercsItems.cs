/// <summary>
/// Where weapons, ammunition and dealer equipment stop being a number.
///
/// The savegame stores each as one int: weapons under 7000, ammunition
/// from 10000, equipment in between.
/// </summary>
public static class MercsItems
{
    /// <summary>
    /// 0 and -1 mark the end of a list. For example, 6500 is a weapon, 8000 is equipment and 10000
    /// is ammunition.
    /// </summary>
    public static int KindOf(int raw)
    {
        if (raw == -1 || raw == 0) return MercsItem.KindAllDone;
        if (raw < 7000) return MercsItem.KindWeapon;
        return raw >= 10000 ? MercsItem.KindAmmo : MercsItem.KindEquipment;
    }

    /// <summary>
    /// The id a stored raw value denotes, or -1 where it denotes none.
    /// </summary>
    public static int IdOf(int kind, int raw)
    {
        switch (kind)
        {
            // A weapon's id is raw / 100, so 1200 gives 12. Ammunition's is (raw - 10000) / 10000,
            // so 30000 gives 2.
            case MercsItem.KindWeapon: return raw / 100;
            case MercsItem.KindAmmo: return (raw - 10000) / 10000;
            case MercsItem.KindEquipment:
                // Matches in buckets 50 wide and searches from 22 down to 1. Where two ids share a
                // bucket the higher one wins, and index 0 is never returned.
                for (int id = 22; id > 0; id--)
                    if (MercsData.Equipment[id].Item1 / 50 == raw / 50) return id;
                return -1;
            default: return -1;
        }
    }

    public static void SetWeaponPrice(MercsItem item)
    {
        item.Field12 = 100;
        int price = item.Id >= 0 && item.Id < MercsData.Weapons.Length
            ? MercsData.Weapons[item.Id].Price : 0;
        // A missing table entry or a price below 1 falls back to $10,000.
        item.Price = price < 1 ? 10000 : price;
        item.Field0A = -1;
        item.Field0E = 0;
    }

    /// <summary>
    /// Equipment 1, 2, 5 and 6 take their table price, 3 and 4 cost
    /// $50,000, and everything else $10,000.
    /// </summary>
    public static void SetEquipmentPrice(MercsItem item)
    {
        item.Price = 10000;
        switch (item.Id)
        {
            case 1: case 2:
            case 5: case 6:
                item.Price = MercsData.Equipment[item.Id].Item3;
                break;
            case 3: case 4:
                item.Price = 50000;
                break;
        }
    }

    public static void SetAmmoPrice(MercsItem item)
    {
        item.Field16 = 0x64;
        int price = item.Id >= 0 && item.Id < MercsData.Weapons.Length
            ? MercsData.Weapons[item.Id].AmmoPrice : 0;
        item.Price = price < 1 ? 10000 : price;
        item.Field12 = 0;
    }
}
