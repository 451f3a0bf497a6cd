using System;
using System.Collections.Generic;

// The wrecks a mission left for the unit to strip.  The simulation hands back one record per mech
// that went down (MercsSalvageCapture): its variant, the armor and internals left in each location,
// and a roll per critical slot and one for the chassis.  They wait on the game until the salvage
// screen is accepted; each time it opens they become wrecks to take parts or a whole chassis from,
// into the dropship's cargo of 200 critical slots.
public static class MercsSalvage
{
    /// <summary>The wrecks of the mission just flown, as the simulation wrote them; null when none.</summary>
    public static List<MercsSalvageRecord> FromSim;

    const Int32 Locations = 8, Slots = 12;
    // The location's state as MercsRepairLevels gives it; 3 is destroyed.
    const Int32 Destroyed = 3;
    // A slot's state: intact, damaged, destroyed.
    const Int32 SlotDamaged = 1, SlotDestroyed = 2;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => FromSim = null;

    /// <summary>Back from the simulation: its wrecks wait on the game.</summary>
    public static void Take(MercsGame game)
    {
        game.DynamicSalvage.Clear();
        if (FromSim != null) game.DynamicSalvage.AddRange(FromSim);
        game.DynamicSalvagePending = game.DynamicSalvage.Count > 0;
        FromSim = null;
    }

    public static Boolean Available(MercsGame game)
    {
        return game != null && game.DynamicSalvagePending && game.DynamicSalvage.Count > 0;
    }

    /// <summary>The salvage is settled: the wrecks are gone.</summary>
    public static void Done(MercsGame game)
    {
        game.DynamicSalvage.Clear();
        game.DynamicSalvagePending = false;
    }

    /// <summary>The wrecks to strip: each variant as it left (the pristine copy) and as the battle left it, the
    /// state of every slot from its roll, and whether the chassis can be kept.</summary>
    public static List<MercsSalvageEntry> Load(MercsGame game)
    {
        List<MercsSalvageEntry> entries = new List<MercsSalvageEntry>();
        foreach (MercsSalvageRecord record in game.DynamicSalvage)
        {
            MercsMech pristine = MercsMechs.Load(record.Mek + "std");
            if (pristine == null) continue;
            if (record.Title.Length > 0) pristine.Variant.Title = record.Title;
            MercsMech mech = pristine.Copy();
            for (Int32 at = 0; at < Locations; at++)
            {
                MekVariant.ArmorLocation armor = mech.Variant.Armor[at];
                armor.Front = record.Front[at];
                armor.Rear = record.Rear[at];
                armor.Internal = record.Internal[at];
            }
            MercsSalvageEntry entry = new MercsSalvageEntry { Mech = mech, Pristine = pristine };
            for (Int32 at = 0; at < Locations; at++)
            {
                Int32 state = LocationState(mech, at);
                for (Int32 slot = 0; slot < Slots; slot++)
                    entry.Status[at, slot] = state == Destroyed ? SlotDestroyed : Math.Min(record.Rolls[at * Slots + slot] % (state + 1), SlotDestroyed);
            }
            entry.Usable = !MercsDamage.Destroyed(mech) && record.Rolls[MercsSalvageRecord.UsabilityRoll] % 2 == 0;
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>0 intact, 1 damaged, 2 heavily damaged, 3 destroyed.</summary>
    public static Int32 LocationState(MercsMech mech, Int32 location)
    {
        return MercsRepairLevels.Level(mech, location);
    }

    /// <summary>The critical slots a location has: six in the head and the legs.</summary>
    public static Int32 SlotCount(Int32 location)
    {
        return location == 0 || location == 6 || location == 7 ? 6 : Slots;
    }

    public static String Name(MercsMech mech)
    {
        return MercsMechStats.Name(mech);
    }

    /// <summary>The cargo tab of a critical: the weapon's category, 3 equipment, 4 ammo; -1 for an empty slot.</summary>
    public static Int32 ItemClass(Int32 id)
    {
        switch (MercsItems.KindOf(id))
        {
            case MercsItem.KindWeapon: return id < 0 ? -1 : MercsArmsDealer.Category(MercsItems.IdOf(MercsItem.KindWeapon, id));
            case MercsItem.KindEquipment: return 3;
            case MercsItem.KindAmmo: return 4;
            default: return -1;
        }
    }

    /// <summary>The cargo tab of an item: the weapon's category, 3 equipment, 4 ammo.</summary>
    public static Int32 ItemTab(MercsItem item)
    {
        if (item.Kind == MercsItem.Ammo) return 4;
        if (item.Kind == MercsItem.Equipment) return 3;
        return MercsArmsDealer.Category(item.Id);
    }

    public static String ItemName(MercsItem item)
    {
        if (item.Kind == MercsItem.Equipment)
            return item.Id >= 0 && item.Id < MercsEquipment.Kinds.Length ? MercsEquipment.Kinds[item.Id].Name : "";
        return item.Id >= 0 && item.Id < MercsData.Weapons.Length ? MercsData.Weapons[item.Id].Name : "";
    }

    /// <summary>A critical's name as the slot list shows it.</summary>
    public static String PartName(Int32 id)
    {
        Int32 kind = MercsItems.KindOf(id);
        if (kind == MercsItem.KindEquipment)
        {
            foreach ((Int32 Id, String Name, Int32 Price) item in MercsData.Equipment)
                if (item.Id / 50 == id / 50) return item.Name;
            return "";
        }
        Int32 weapon = MercsItems.IdOf(kind, id);
        String name = weapon >= 0 && weapon < MercsData.Weapons.Length ? MercsData.Weapons[weapon].Name : "";
        return kind == MercsItem.KindAmmo ? "Ammo (" + name + ")" : name;
    }

    /// <summary>The equipment kind (MercsEquipment.Kinds) a critical is stored as in the cargo; -1 for the
    /// equipment built into a mech, which cannot be moved: the heat sinks, CASE, jump jets and MASC can.</summary>
    static Int32 EquipmentKind(Int32 id, MekVariant variant)
    {
        switch (id / 50)
        {
            case 8000 / 50: case 8050 / 50: return variant != null && variant.HeatSinkType == 2 ? 2 : 1;
            case 9550 / 50: return 5;
            case 8500 / 50: return 6;
            case 7000 / 50: return 10;
            default: return -1;
        }
    }

    public static Boolean Movable(Int32 id)
    {
        Int32 kind = MercsItems.KindOf(id);
        return kind == MercsItem.KindWeapon || kind == MercsItem.KindAmmo
            || kind == MercsItem.KindEquipment && EquipmentKind(id, null) >= 0;
    }

    /// <summary>The cargo slots one of the critical's items takes: a weapon its criticals, everything else one.</summary>
    public static Int32 CriticalRoom(Int32 id)
    {
        Int32 kind = MercsItems.KindOf(id);
        if (kind == MercsItem.KindWeapon) return Math.Max(1, MercsMechLab.WeaponCriticals(MercsItems.IdOf(kind, id)));
        return 1;
    }

    /// <summary>The cargo slots the dropship's weapons, equipment and ammo take.</summary>
    public static Int32 Load(List<MercsItem> weapons, List<MercsItem> ammo)
    {
        Int32 load = ammo.Count;
        foreach (MercsItem item in weapons)
            load += item.Kind == MercsItem.Weapon ? Math.Max(0, MercsMechLab.WeaponCriticals(item.Id)) : 1;
        return load;
    }

    /// <summary>Whether the slot's item can come out: its location stands and the item is not destroyed.</summary>
    public static Boolean Takeable(MercsSalvageEntry entry, Int32 location, Int32 slot)
    {
        return LocationState(entry.Mech, location) != Destroyed && entry.Status[location, slot] != SlotDestroyed;
    }

    /// <summary>Takes the critical's item out of the wreck into the dropship's weapons or ammo, damaged if any of
    /// its slots is.</summary>
    public static void TakePart(MercsSalvageEntry entry, Int32 id, List<MercsItem> weapons, List<MercsItem> ammo)
    {
        Int32 state = 0;
        for (Int32 at = 0; at < Locations; at++)
            for (Int32 slot = 0; slot < Slots; slot++)
                if (entry.Pristine.Variant.Criticals[at, slot] == id)
                {
                    state = Math.Max(state, entry.Status[at, slot]);
                    entry.Pristine.Variant.Criticals[at, slot] = 0;
                    entry.Mech.Variant.Criticals[at, slot] = 0;
                    entry.Status[at, slot] = 0;
                }
        Int32 kind = MercsItems.KindOf(id);
        MercsItem item = new MercsItem { Kind = kind };
        if (kind == MercsItem.KindAmmo)
        {
            item.Id = MercsItems.IdOf(kind, id);
            MercsItems.SetAmmoPrice(item);
            ammo.Add(item);
            return;
        }
        if (kind == MercsItem.KindEquipment)
        {
            item.Id = EquipmentKind(id, entry.Pristine.Variant);
            MercsItems.SetEquipmentPrice(item);
        }
        else
        {
            item.Id = MercsItems.IdOf(kind, id);
            MercsItems.SetWeaponPrice(item);
        }
        item.Field16 = state >= SlotDamaged ? 1 : 0;
        weapons.Add(item);
    }

    /// <summary>Keeps the wreck's chassis: it joins the unit's mechs, without what was destroyed in it, and what
    /// is left of its loadout becomes the pristine copy it is repaired against.</summary>
    public static void KeepMech(MercsSalvageEntry entry, List<MercsMech> mechs, List<MercsMech> pristine)
    {
        MercsMech mech = entry.Mech;
        for (Int32 at = 0; at < Locations; at++)
            for (Int32 slot = 0; slot < Slots; slot++)
                if (entry.Status[at, slot] == SlotDestroyed && mech.Variant.Criticals[at, slot] > 0)
                    mech.Variant.Criticals[at, slot] = entry.Pristine.Variant.Criticals[at, slot] = 0;
        MercsMechs.Renumber(mech, mechs);
        mech.File = MercsMechs.MerName(mech.File);
        mech.Pilot = entry.Pristine.Pilot = -1;
        mech.Id = entry.Pristine.Id = MercsMechs.NextId();
        entry.Pristine.File = mech.File;
        mechs.Add(mech);
        pristine.Add(entry.Pristine);
    }
}
