using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MWImporter;
using UnityEngine;

// The mech lab's model: the variant being edited, the .mek files it is read
// from and written to, and the component arithmetic behind the mech bay's
// fields. Masses are in hundredths of a ton; a critical slot holds 0 when it
// is free and -1 when the location has no such slot.
//
// Critical ids: a weapon is its type * 100 + its number (1-99), every slot of
// it the same id; equipment lies between the weapons and 10000 (Equip maps the
// classic numbering onto the edition's); a ton of ammo is 10000 + its weapon
// * 100 + its number for that weapon. In the file an ammo slot is
// 10000 + type * 100 + its number for that type, as MWMEKFile reads it.
public static class MechLab
{
    public sealed class EngineType
    {
        public readonly int Rating;
        public readonly int Weight;
        public readonly string Name;
        public EngineType(int rating, int weight, string name) { Rating = rating; Weight = weight; Name = name; }
    }

    public sealed class Weapon
    {
        public readonly string Name;
        public readonly int Mass, Criticals, Heat, Damage;
        public readonly int MinimumRange, ShortRange, MediumRange, Range;
        public readonly int AmmoPerTon;
        public Weapon(string name, int mass, int criticals, int heat, int damage,
            int minimumRange, int shortRange, int mediumRange, int range, int ammoPerTon)
        {
            Name = name; Mass = mass; Criticals = criticals; Heat = heat; Damage = damage;
            MinimumRange = minimumRange; ShortRange = shortRange; MediumRange = mediumRange; Range = range;
            AmmoPerTon = ammoPerTon;
        }
    }

    public static readonly string[] LocationNames =
    {
        "Head", "Right Torso", "Center Torso", "Left Torso", "Right Arm", "Left Arm", "Right Leg", "Left Leg"
    };

    // Standard fusion engines, rated 10 to 400 in steps of 5: the engine
    // number is (rating - 10) / 5, plus 10000 for an XL engine, which weighs
    // half as much.
    static readonly int[] EngineWeights =
    {
          50,   50,   50,   50,  100,  100,  100,  100,  150,  150,  150,  200,  200,  200,  250,  250,
         300,  300,  300,  350,  350,  400,  400,  400,  450,  450,  500,  500,  550,  550,  600,  600,
         600,  700,  700,  750,  750,  800,  850,  850,  900,  950, 1000, 1000, 1050, 1100, 1150, 1200,
        1250, 1300, 1350, 1400, 1450, 1550, 1600, 1650, 1750, 1800, 1900, 1950, 2050, 2150, 2250, 2350,
        2450, 2550, 2700, 2850, 2950, 3150, 3300, 3450, 3650, 3850, 4100, 4350, 4600, 4900, 5250,
    };

    public static readonly EngineType[] Engines = BuildEngines();

    static EngineType[] BuildEngines()
    {
        EngineType[] engines = new EngineType[EngineWeights.Length];
        for (int i = 0; i < engines.Length; ++i)
            engines[i] = new EngineType(10 + i * 5, EngineWeights[i], "Fusion");
        return engines;
    }

    // Weapon types, in the numbering of the .mek files and of MercsData.Weapons
    // (whose names they take): 0-34 Clan, 35-65 Inner Sphere. Mass, criticals,
    // heat, damage (negative: per missile), minimum/short/medium/long range in
    // hexes (-1: none), shots per ton of ammo (0: no ammo).
    static readonly int[,] WeaponTable =
    {
        {  500,  4,  6,  -1, -1,  7, 14, 21,   6 }, // LRM 20
        {  350,  2,  5,  -1, -1,  7, 14, 21,   8 }, // LRM 15
        {  250,  1,  4,  -1, -1,  7, 14, 21,  12 }, // LRM 10
        {  100,  1,  2,  -1, -1,  7, 14, 21,  24 }, // LRM 5
        {  150,  1,  4,  -2, -1,  3,  6,  9,  15 }, // SRM 6
        {  100,  1,  3,  -2, -1,  3,  6,  9,  25 }, // SRM 4
        {   50,  1,  2,  -2, -1,  3,  6,  9,  50 }, // SRM 2
        {  300,  2,  4,  -2, -1,  4,  8, 12,  15 }, // Streak SRM 6
        {  200,  1,  3,  -2, -1,  4,  8, 12,  25 }, // Streak SRM 4
        {  100,  1,  2,  -2, -1,  4,  8, 12,  50 }, // Streak SRM 2
        {   25,  1,  0,   2, -1,  1,  2,  3, 200 }, // Machine gun
        { 1200,  6,  1,  15,  2,  7, 15, 22,   8 }, // Gauss rifle
        {  500,  3,  1,   2,  4, 10, 20, 30,  45 }, // LB 2-X
        {  700,  4,  1,   5,  3,  8, 15, 24,  20 }, // LB 5-X
        { 1000,  5,  2,  10, -1,  6, 12, 18,  10 }, // LB 10-X
        { 1200,  9,  6,  20, -1,  4,  8, 12,   5 }, // LB 20-X
        {  500,  2,  1,   2,  2,  9, 18, 27,  45 }, // Ultra AC/2
        {  700,  3,  1,   5, -1,  7, 14, 21,  20 }, // Ultra AC/5
        { 1000,  4,  3,  10, -1,  6, 12, 18,  10 }, // Ultra AC/10
        { 1200,  8,  7,  20, -1,  4,  8, 12,   5 }, // Ultra AC/20
        {   50,  1,  3,   2, -1,  1,  2,  3,   0 }, // Flamer
        {  600,  2, 15,  15, -1,  7, 14, 23,   0 }, // ER PPC
        {  400,  1, 12,  10, -1,  8, 15, 25,   0 }, // ER large laser
        {  100,  1,  5,   7, -1,  5, 10, 15,   0 }, // ER medium laser
        {   50,  1,  2,   5, -1,  2,  4,  6,   0 }, // ER small laser
        {  600,  2, 10,  10, -1,  6, 14, 20,   0 }, // Large pulse laser
        {  200,  1,  4,   7, -1,  4,  8, 12,   0 }, // Medium pulse laser
        {  100,  1,  2,   3, -1,  2,  4,  6,   0 }, // Small pulse laser
        {  200,  1,  0,   0, -1,  4,  8, 12,   6 }, // NARC
        {   50,  1,  1,   0, -1, -1, -1, -1,  24 }, // AMS
        { 1000,  5, 10, 100, -1,  5, 10, 15,   1 }, // Nuke
        {   50,  1,  2,  -2, -1,  3,  6,  9,  50 }, // Inferno SRM 2
        {  250,  1,  4,  -1, -1,  7, 14, 21,  12 }, // Torpedo
        {  100,  1,  2,  -2, -1,  4,  8, 12,  50 }, // Inferno Streak SRM 2
        { 1200, 12, 10,  20, -1, -1, -1, -1,   5 }, // Arrow IV
        { 1000,  5,  6,  -1,  6,  7, 14, 21,   6 }, // LRM 20
        {  700,  3,  5,  -1,  6,  7, 14, 21,   8 }, // LRM 15
        {  500,  2,  4,  -1,  6,  7, 14, 21,  12 }, // LRM 10
        {  200,  1,  2,  -1,  6,  7, 14, 21,  24 }, // LRM 5
        {  300,  2,  4,  -2, -1,  3,  6,  9,  15 }, // SRM 6
        {  200,  1,  3,  -2, -1,  3,  6,  9,  25 }, // SRM 4
        {  100,  1,  2,  -2, -1,  3,  6,  9,  50 }, // SRM 2
        {  150,  1,  2,  -2, -1,  3,  6,  9,  50 }, // Streak SRM 2
        {   50,  1,  0,   2, -1,  1,  2,  3, 200 }, // Machine gun
        { 1500,  7,  1,  15,  2,  7, 15, 22,   8 }, // Gauss rifle
        {  600,  1,  1,   2,  4,  8, 16, 24,  45 }, // AC/2
        {  800,  4,  1,   5,  3,  6, 12, 18,  20 }, // AC/5
        { 1200,  7,  3,  10, -1,  5, 10, 15,  10 }, // AC/10
        { 1400, 10,  7,  20, -1,  3,  6,  9,   5 }, // AC/20
        {  900,  5,  1,   5,  2,  6, 13, 20,  20 }, // Ultra AC/5
        { 1100,  6,  2,  10, -1,  6, 12, 18,  10 }, // LB 10-X
        {  100,  1,  3,   2, -1,  1,  2,  3,   0 }, // Flamer
        {  700,  3, 15,  10, -1,  7, 14, 23,   0 }, // ER PPC
        {  700,  3, 10,  10,  3,  6, 12, 18,   0 }, // PPC
        {  500,  2, 12,   8, -1,  7, 14, 19,   0 }, // ER large laser
        {  500,  2,  8,   8, -1,  5, 10, 15,   0 }, // Large laser
        {  100,  1,  3,   5, -1,  3,  6,  9,   0 }, // Medium laser
        {   50,  1,  1,   3, -1,  1,  2,  3,   0 }, // Small laser
        {  700,  2, 10,   9, -1,  3,  7, 10,   0 }, // Large pulse laser
        {  200,  1,  4,   6, -1,  2,  4,  6,   0 }, // Medium pulse laser
        {  100,  1,  2,   3, -1,  1,  2,  3,   0 }, // Small pulse laser
        {  300,  2,  0,   0, -1,  3,  6,  9,   6 }, // NARC
        {   50,  1,  1,   0, -1, -1, -1, -1,  12 }, // AMS
        {  100,  1,  2,  -2, -1,  3,  6,  9,  50 }, // Inferno SRM 2
        {  150,  1,  2,  -2, -1,  3,  6,  9,  50 }, // Inferno Streak SRM 2
        { 1500, 15, 10,  20, -1, -1, -1, -1,   5 }, // Arrow IV
    };

    public static readonly Weapon[] Weapons = BuildWeapons();

    static Weapon[] BuildWeapons()
    {
        Weapon[] weapons = new Weapon[WeaponTable.GetLength(0)];
        for (int i = 0; i < weapons.Length; ++i)
            weapons[i] = new Weapon(MercsData.Weapons[i].Name, WeaponTable[i, 0], WeaponTable[i, 1],
                WeaponTable[i, 2], WeaponTable[i, 3], WeaponTable[i, 4], WeaponTable[i, 5],
                WeaponTable[i, 6], WeaponTable[i, 7], WeaponTable[i, 8]);
        return weapons;
    }

    // Tons of ammo one weapon may carry.
    public const int MaxAmmoTons = 20;

    const int ArmorPerHead = 9;
    const ushort DamperRemovedFlag = 0x4000;

    public static MekVariant Variant = NewVariant();

    // Standard variants in slots 0-99, the user's in 100-199; "" where none.
    public static readonly string[] VariantFiles = NewVariantFiles();

    // Set by a caller that saves a variant with its own weapon and location
    // flags; otherwise the ones loaded with the variant are written back.
    public static int[] WeaponFlags;
    public static ushort[] LocationFlags;

    static readonly int[] loadedWeaponFlags = new int[14];
    static readonly ushort[] loadedLocationFlags = new ushort[8];
    static readonly int[] loadedTrailer = new int[5];
    static bool innerSphere;
    static int armorTrimLocation;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Variant = NewVariant();
        for (int i = 0; i < VariantFiles.Length; ++i)
            VariantFiles[i] = "";
        WeaponFlags = null;
        LocationFlags = null;
        innerSphere = false;
        armorTrimLocation = 0;
    }

    static string[] NewVariantFiles()
    {
        string[] files = new string[200];
        for (int i = 0; i < files.Length; ++i)
            files[i] = "";
        return files;
    }

    static bool Titanium
    {
        get
        {
            return GameEditions.IsTitanium(GameFiles.Edition)
                || MechWarriorGames.Current == MechWarriorGame.Mercenaries;
        }
    }

    static int WeaponSlots
    { get { return Titanium || MechWarriorGames.IsGhostBearsLegacy ? 14 : 10; } }

    // The edition's id for a classic equipment id: Titanium and Mercenaries
    // move equipment above the Inner Sphere weapons (5000 -> 7000,
    // 7000 -> 8500, 8000 -> 9000, 9000 -> 9500).
    public static int Equip(int id)
    {
        return Titanium ? TitaniumId(id) : id;
    }

    static int TitaniumId(int id)
    {
        if (id < 7000)
            return id + 2000;
        if (id < 8000)
            return id + 1500;
        if (id < 9000)
            return id + 1000;
        return id + 500;
    }

    public static int JumpJetBase { get { return Equip(7000); } }
    public static int HeatSinkBase { get { return Equip(6000); } }
    public static int EndoSteelBase { get { return Equip(8000); } }
    public static int FerroFibrousBase { get { return Equip(9000); } }

    // Equipment names come from the Mercenaries equipment table; null for an
    // id nothing there names.
    public static string EquipmentName(int id)
    {
        int titanium = Titanium ? id : TitaniumId(id);
        foreach ((int Id, string Name, int Price) item in MercsData.Equipment)
            if (item.Id / 50 == titanium / 50)
                return item.Name;
        return null;
    }

    public static bool IsStandard(string variant)
    {
        return variant != null && variant.Length >= 8
            && string.Equals(variant.Substring(5, 3), "std", StringComparison.OrdinalIgnoreCase);
    }

    public static int RoundUpTons(int mass) { return (mass + 99) / 100 * 100; }

    public static int RoundDownTons(int mass) { return mass / 100 * 100; }

    // A removed field damper frees half a ton.
    public static int DamperCredit(MekVariant variant)
    {
        return variant.DamperRemoved != 0 ? 50 : 0;
    }

    // ---------------------------------------------------------------------
    // Files.
    // ---------------------------------------------------------------------

    static PrjFile Prj { get { return MWArchive.Instance.Prj; } }

    // "tbr00usr", "tbr00usr.mek", "TBR00MER.MEK" -> "tbr00usr.mek"/"TBR00MER.mek".
    static string FileName(string name)
    {
        string stem = name;
        int dot = stem.IndexOf('.');
        if (dot >= 0)
            stem = stem.Substring(0, dot);
        if (stem.Length > 8)
            stem = stem.Substring(0, 8);
        return stem + ".mek";
    }

    static string MekPath(string name)
    {
        return GameFs.Resolve(Path.Combine(GameFiles.MekFolder, FileName(name)));
    }

    // The mek folder's file first (the Titanium games read standard variants
    // from the archive only), else the archive's MEK resource of that name.
    static byte[] ReadMek(string name)
    {
        string stem = FileName(name);
        stem = stem.Substring(0, stem.Length - 4);
        if (!(Titanium && IsStandard(stem)))
        {
            try
            {
                string path = MekPath(name);
                if (GameFs.FileExists(path))
                    return GameFs.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("MechLab: could not read " + name + ": " + e.Message);
            }
        }
        PrjFile prj = Prj;
        int id = prj != null ? PrjCache.FindResourceIdByName(prj, 6, stem) : -1;
        return id > 0 ? PrjCache.Resource(prj, "MEK", id) : null;
    }

    static bool MekExists(string name)
    {
        if (!(Titanium && IsStandard(name)) && GameFs.FileExists(MekPath(name)))
            return true;
        PrjFile prj = Prj;
        return IsStandard(name) && prj != null && PrjCache.FindResourceIdByName(prj, 6, name) > 0;
    }

    // The chassis' variants: <prefix>NNstd in slots 0-99, <prefix>NNusr in 100-199.
    public static void LoadMechBuildList(string prefix)
    {
        for (int i = 0; i < 100; ++i)
        {
            string standard = string.Format("{0}{1:00}std", prefix, i);
            string user = string.Format("{0}{1:00}usr", prefix, i);
            VariantFiles[i] = MekExists(standard) ? standard : "";
            VariantFiles[100 + i] = MekExists(user) ? user : "";
        }
    }

    // Makes the named variant the lab's; a missing or short file leaves the
    // current one in place.
    public static void LoadMekFile(string name)
    {
        if (string.IsNullOrEmpty(name))
            return;
        byte[] data = ReadMek(name);
        if (data == null || data.Length < 344)
        {
            Debug.LogWarning("MechLab: no mech file " + name);
            return;
        }
        int chassis = MercsData.FindChassis(name);
        innerSphere = chassis >= 0 && MercsData.Chassis[chassis].Type == 1;
        Variant = Decode(data);
    }

    public static int LoadedWeaponFlag(int index) { return loadedWeaponFlags[index]; }

    public static ushort LoadedLocationFlag(int index) { return loadedLocationFlags[index]; }

    public static bool SaveMekFile(string name)
    {
        string path = MekPath(name);
        try
        {
            File.WriteAllBytes(path, Encode(Variant));
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("MechLab: could not write " + path + ": " + e.Message);
            return false;
        }
    }

    public static void DeleteMekFile(string name)
    {
        if (string.IsNullOrEmpty(name))
            return;
        string path = MekPath(name);
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("MechLab: could not delete " + path + ": " + e.Message);
        }
    }

    static MekVariant NewVariant()
    {
        MekVariant v = new MekVariant();
        for (int i = 0; i < v.Weapons.Length; ++i)
            v.Weapons[i] = -1;
        for (int i = 0; i < v.Ammo.Length; ++i)
            v.Ammo[i] = -1;
        for (int i = 0; i < v.Unassigned.Length; ++i)
            v.Unassigned[i] = new MekVariant.Item { Id = -1 };
        for (int location = 0; location < 8; ++location)
            for (int slot = 0; slot < 12; ++slot)
                v.Criticals[location, slot] = -1;
        v.SelectedWeapon = -1;
        v.HeatSinkType = 1;
        return v;
    }

    // Header: tons, speed (walking speed * 16.2 kph), jump jets, heat sinks,
    // weapon count, ammo count; eight 40-byte locations (front, rear, internal,
    // 12 criticals, slot count, flags); weapons (id, flags); ammo (id, weapon);
    // the name (30 bytes) and five ints, the second the heat sink type.
    static MekVariant Decode(byte[] data)
    {
        MekVariant v = NewVariant();
        int tons = BitConverter.ToInt32(data, 0);
        int kph = BitConverter.ToInt32(data, 4);
        int weaponCount = Math.Max(0, BitConverter.ToInt32(data, 16));
        int ammoCount = Math.Max(0, BitConverter.ToInt32(data, 20));
        int weaponStart = 344;
        int ammoStart = weaponStart + weaponCount * 8;
        int trailerStart = ammoStart + ammoCount * 8;

        // Ammo: numbered per weapon in the lab, per type in the file.
        Dictionary<int, int> ammoIds = new Dictionary<int, int>();
        Dictionary<int, int> perWeapon = new Dictionary<int, int>();
        for (int i = 0, slot = 0; i < ammoCount && ammoStart + i * 8 + 8 <= data.Length; ++i)
        {
            int ammo = BitConverter.ToInt32(data, ammoStart + i * 8);
            int weapon = BitConverter.ToInt32(data, ammoStart + i * 8 + 4);
            int number;
            perWeapon.TryGetValue(weapon, out number);
            perWeapon[weapon] = ++number;
            int id = 10000 + weapon * 100 + number;
            ammoIds[10000 + ammo] = id;
            if (slot < v.Ammo.Length)
                v.Ammo[slot++] = id;
        }

        for (int i = 0; i < 14; ++i)
            loadedWeaponFlags[i] = -1;
        for (int i = 0; i < weaponCount && i < 14 && weaponStart + i * 8 + 8 <= data.Length; ++i)
        {
            v.Weapons[i] = BitConverter.ToInt32(data, weaponStart + i * 8);
            loadedWeaponFlags[i] = BitConverter.ToInt32(data, weaponStart + i * 8 + 4);
        }

        for (int location = 0; location < 8; ++location)
        {
            int at = 24 + location * 40;
            MekVariant.ArmorLocation armor = v.Armor[location];
            armor.Front = BitConverter.ToInt32(data, at);
            armor.Rear = location >= 1 && location <= 3 ? BitConverter.ToInt32(data, at + 4) : -1;
            armor.Internal = BitConverter.ToInt32(data, at + 8);
            armor.MaxArmor = location == 0 ? ArmorPerHead : armor.Internal * 2;
            int slots = BitConverter.ToInt16(data, at + 36);
            for (int slot = 0; slot < 12 && slot < slots; ++slot)
            {
                int id = BitConverter.ToUInt16(data, at + 12 + slot * 2);
                int mapped;
                v.Criticals[location, slot] = id >= 10000 && ammoIds.TryGetValue(id, out mapped) ? mapped : id;
            }
            loadedLocationFlags[location] = BitConverter.ToUInt16(data, at + 38);
        }
        v.DamperRemoved = (loadedLocationFlags[0] & DamperRemovedFlag) != 0 ? 1 : 0;

        Array.Clear(loadedTrailer, 0, loadedTrailer.Length);
        if (trailerStart < data.Length)
        {
            int end = trailerStart;
            while (end < data.Length && end < trailerStart + 30 && data[end] != 0)
                ++end;
            v.VariantName = Encoding.ASCII.GetString(data, trailerStart, end - trailerStart);
            for (int i = 0; i < 5 && trailerStart + 34 + i * 4 <= data.Length; ++i)
                loadedTrailer[i] = BitConverter.ToInt32(data, trailerStart + 30 + i * 4);
        }
        v.HeatSinkType = loadedTrailer[1] == 2 ? 2 : 1;

        // What the slots hold.
        int xl = Equip(5850), masc = Equip(5000);
        bool xlEngine = false;
        for (int location = 0; location < 8; ++location)
            for (int slot = 0; slot < 12; ++slot)
            {
                int id = v.Criticals[location, slot];
                if (id <= 0 || id >= 10000)
                    continue;
                if (id == xl && (location == 1 || location == 3))
                    xlEngine = true;
                if (id / 50 == masc / 50)
                    v.Masc = 1;
                if (id / 50 == EndoSteelBase / 50)
                    v.EndoSteel = 1;
                if (id / 50 == FerroFibrousBase / 50)
                    v.FerroFibrous = 1;
            }
        v.RightLowerArm = v.Criticals[4, 2] == Equip(5401) ? 1 : 0;
        v.RightHand = v.Criticals[4, 3] == Equip(5451) ? 1 : 0;
        v.LeftLowerArm = v.Criticals[5, 2] == Equip(5402) ? 1 : 0;
        v.LeftHand = v.Criticals[5, 3] == Equip(5452) ? 1 : 0;

        v.MaxMass = tons * 100;
        int walking = (kph * 10 + 81) / 162;
        int engine = Math.Max(0, Math.Min(Engines.Length - 1, (walking * tons - 10) / 5));
        v.Engine = xlEngine ? engine + 10000 : engine;
        v.JumpJets = Math.Max(0, BitConverter.ToInt32(data, 8));
        v.HeatSinkCount = BitConverter.ToInt32(data, 12);
        v.MascCriticals = innerSphere ? (tons + 19) / 20 : (tons + 24) / 25;
        v.EquipmentMass = v.Masc != 0 ? v.MascCriticals * 100 : 0;

        MekVariant previous = Variant;
        Variant = v;
        UpdateEngine();
        v.HeatSinkMass = Math.Max(0, v.HeatSinkCount - 10) * 100;
        v.ExternalHeatSinks = Math.Max(0, v.HeatSinkCount - v.EngineRating / 25);
        UpdateJumpJets();
        UpdateWeaponMass();
        UpdateAmmoMass();
        // The least armor mass, in half tons, that covers the allocated points.
        int points = 0;
        foreach (MekVariant.ArmorLocation armor in v.Armor)
            points += armor.Front + Math.Max(0, armor.Rear);
        while (ArmorFactor(v.ArmorMass, v.FerroFibrous) < points)
            v.ArmorMass += 50;
        UpdateArmor();
        UpdateStats();
        Variant = previous;
        return v;
    }

    static byte[] Encode(MekVariant v)
    {
        int[] weaponFlags = WeaponFlags ?? loadedWeaponFlags;
        ushort[] locationFlags = LocationFlags ?? loadedLocationFlags;

        List<int> weapons = new List<int>();
        List<int> flags = new List<int>();
        for (int i = 0; i < v.Weapons.Length; ++i)
            if (v.Weapons[i] > 0)
            {
                weapons.Add(v.Weapons[i]);
                flags.Add(i < weaponFlags.Length ? weaponFlags[i] : -1);
            }

        Dictionary<int, int> ammoIds = new Dictionary<int, int>();
        Dictionary<int, int> perType = new Dictionary<int, int>();
        List<int> ammo = new List<int>();
        foreach (int id in v.Ammo)
        {
            if (id < 10000)
                continue;
            int weapon = (id - 10000) / 100;
            int number;
            perType.TryGetValue(weapon / 100, out number);
            perType[weapon / 100] = ++number;
            int raw = weapon / 100 * 100 + number;
            ammoIds[id] = 10000 + raw;
            ammo.Add(raw);
            ammo.Add(weapon);
        }

        MemoryStream stream = new MemoryStream();
        BinaryWriter w = new BinaryWriter(stream);
        w.Write(v.MaxMass / 100);
        w.Write(v.WalkingSpeed * 162 / 10);
        w.Write(v.JumpJets);
        w.Write(v.HeatSinkCount);
        w.Write(weapons.Count);
        w.Write(ammo.Count / 2);
        for (int location = 0; location < 8; ++location)
        {
            MekVariant.ArmorLocation armor = v.Armor[location];
            w.Write(armor.Front);
            w.Write(Math.Max(0, armor.Rear));
            w.Write(armor.Internal);
            int slots = 0;
            for (int slot = 0; slot < 12; ++slot)
            {
                int id = v.Criticals[location, slot];
                if (id != -1)
                    ++slots;
                int mapped;
                if (id >= 10000)
                    id = ammoIds.TryGetValue(id, out mapped) ? mapped : 0;
                w.Write((ushort)Math.Max(0, id));
            }
            w.Write((short)slots);
            int locationFlags2 = locationFlags[location];
            if (location == 0)
                locationFlags2 = v.DamperRemoved != 0 ? locationFlags2 | DamperRemovedFlag : locationFlags2 & ~DamperRemovedFlag;
            w.Write((ushort)locationFlags2);
        }
        for (int i = 0; i < weapons.Count; ++i)
        {
            w.Write(weapons[i]);
            w.Write(flags[i]);
        }
        foreach (int value in ammo)
            w.Write(value);
        byte[] name = new byte[30];
        Encoding.ASCII.GetBytes(v.VariantName ?? "", 0, Math.Min(29, (v.VariantName ?? "").Length), name, 0);
        w.Write(name);
        for (int i = 0; i < 5; ++i)
            w.Write(i == 1 ? v.HeatSinkType : loadedTrailer[i]);
        return stream.ToArray();
    }

    // ---------------------------------------------------------------------
    // Weapons, ammo and criticals.
    // ---------------------------------------------------------------------

    // Tons of ammo loaded for one weapon.
    public static int CountAmmo(int weapon)
    {
        int count = 0;
        foreach (int id in Variant.Ammo)
            if (id >= 10000 && (id - 10000) / 100 == weapon)
                ++count;
        return count;
    }

    // Mounts a weapon of the type (type * 100); its id, or 0 when the weapon
    // slots are full.
    public static int AddWeapon(int type)
    {
        int[] weapons = Variant.Weapons;
        int id = type - type % 100 + 1;
        while (Array.IndexOf(weapons, id) >= 0)
            ++id;
        if (id % 100 == 0)
            return 0;
        for (int i = 0; i < WeaponSlots; ++i)
            if (weapons[i] == -1)
            {
                weapons[i] = id;
                loadedWeaponFlags[i] = -1;
                return id;
            }
        return 0;
    }

    // Drops a weapon from the list, and its ammo with it.
    public static void RemoveWeapon(int weapon)
    {
        int[] weapons = Variant.Weapons;
        int at = Array.IndexOf(weapons, weapon);
        if (at < 0)
            return;
        for (int i = at; i < weapons.Length - 1; ++i)
        {
            weapons[i] = weapons[i + 1];
            loadedWeaponFlags[i] = loadedWeaponFlags[i + 1];
        }
        weapons[weapons.Length - 1] = -1;
        loadedWeaponFlags[weapons.Length - 1] = -1;
        foreach (int id in Variant.Ammo.Clone() as int[])
            if (id >= 10000 && (id - 10000) / 100 == weapon)
            {
                RemoveAmmo(id);
                DeleteItem(id);
            }
    }

    // Adds a ton of ammo for a weapon (10000 + weapon * 100); its id, or 0
    // when the ammo slots are full.
    public static int AddAmmo(int first)
    {
        int id = first + CountAmmo((first - 10000) / 100) + 1;
        int[] ammo = Variant.Ammo;
        for (int i = 0; i < ammo.Length; ++i)
            if (ammo[i] == -1)
            {
                ammo[i] = id;
                return id;
            }
        return 0;
    }

    public static void RemoveAmmo(int id)
    {
        int at = Array.IndexOf(Variant.Ammo, id);
        if (at >= 0)
            Variant.Ammo[at] = -1;
    }

    // Queues an item for the criticals screen.
    public static void AddUnassigned(int id, int criticals)
    {
        MekVariant v = Variant;
        if (id <= 0 || v.UnassignedCount >= v.Unassigned.Length)
            return;
        v.Unassigned[v.UnassignedCount++] = new MekVariant.Item { Id = id, Criticals = criticals };
    }

    // Takes an item out of the criticals and the unassigned list.
    public static void DeleteItem(int id)
    {
        MekVariant v = Variant;
        for (int location = 0; location < 8; ++location)
            for (int slot = 0; slot < 12; ++slot)
                if (v.Criticals[location, slot] == id)
                    v.Criticals[location, slot] = 0;
        int kept = 0;
        for (int i = 0; i < v.UnassignedCount; ++i)
            if (v.Unassigned[i].Id != id)
                v.Unassigned[kept++] = v.Unassigned[i];
        for (int i = kept; i < v.UnassignedCount; ++i)
            v.Unassigned[i] = new MekVariant.Item { Id = -1 };
        v.UnassignedCount = kept;
    }

    // Moves an item's slots back to the unassigned list.
    public static void UnassignItem(int id)
    {
        MekVariant v = Variant;
        if (id <= 0)
            return;
        int count = 0;
        for (int location = 0; location < 8; ++location)
            for (int slot = 0; slot < 12; ++slot)
                if (v.Criticals[location, slot] == id)
                {
                    v.Criticals[location, slot] = 0;
                    ++count;
                }
        if (count > 0)
            AddUnassigned(id, count);
    }

    // Places an unassigned item in the location's free slots; an Arrow IV
    // spills over between a side torso and its arm. False when it does not fit.
    public static bool AssignItem(int location, int id, int criticals)
    {
        MekVariant v = Variant;
        int group = id < 10000 ? id - id % 100 : -1;
        int spill = group != 3400 && group != 6500 ? -1
            : location == 1 ? 4 : location == 3 ? 5 : location == 4 ? 1 : location == 5 ? 3 : -1;
        if (FreeSlots(location) + (spill >= 0 ? FreeSlots(spill) : 0) < criticals)
            return false;
        int left = Place(location, id, criticals);
        if (spill >= 0)
            Place(spill, id, left);
        for (int i = 0; i < v.UnassignedCount; ++i)
            if (v.Unassigned[i].Id == id)
            {
                for (int j = i; j < v.UnassignedCount - 1; ++j)
                    v.Unassigned[j] = v.Unassigned[j + 1];
                v.Unassigned[--v.UnassignedCount] = new MekVariant.Item { Id = -1 };
                break;
            }
        return true;
    }

    static int FreeSlots(int location)
    {
        int free = 0;
        for (int slot = 0; slot < 12; ++slot)
            if (Variant.Criticals[location, slot] == 0)
                ++free;
        return free;
    }

    static int Place(int location, int id, int count)
    {
        for (int slot = 0; slot < 12 && count > 0; ++slot)
            if (Variant.Criticals[location, slot] == 0)
            {
                Variant.Criticals[location, slot] = id;
                --count;
            }
        return count;
    }

    // ---------------------------------------------------------------------
    // Recalculation after a change.
    // ---------------------------------------------------------------------

    public static void UpdateEngine()
    {
        MekVariant v = Variant;
        EngineType engine = Engines[v.Engine % 10000];
        v.EngineRating = engine.Rating;
        v.EngineMass = v.Engine >= 10000 ? engine.Weight / 2 : engine.Weight;
        v.XlSlots = v.Engine >= 10000 ? 7 : 0;
        v.MassLessEngine = v.MaxMass - v.EngineMass;
    }

    static void UpdateSpeed()
    {
        MekVariant v = Variant;
        v.WalkingSpeed = v.MaxMass > 0 ? v.EngineRating * 100 / v.MaxMass : 0;
        v.RunningSpeed = (v.WalkingSpeed * 3 + 1) / 2;
    }

    // Ten heat sinks come free; the engine holds rating / 25, the rest take
    // slots (as many as the heat sink type) and are queued or dropped here.
    public static void UpdateHeatSinks()
    {
        MekVariant v = Variant;
        if (Titanium)
            v.HeatSinkMass = Math.Max(0, v.HeatSinkCount - 10) * 100;
        else
            v.HeatSinkCount = v.HeatSinkMass / 100 + 10;
        int external = Math.Max(0, v.HeatSinkCount - v.EngineRating / 25);
        for (int n = v.ExternalHeatSinks + 1; n <= external; ++n)
            AddUnassigned(HeatSinkBase + n, v.HeatSinkType);
        for (int n = external + 1; n <= v.ExternalHeatSinks; ++n)
            DeleteItem(HeatSinkBase + n);
        v.ExternalHeatSinks = external;
    }

    // No more jump jets than the walking speed; they weigh by the tonnage.
    public static void UpdateJumpJets()
    {
        MekVariant v = Variant;
        UpdateSpeed();
        while (v.JumpJets > v.WalkingSpeed)
            DeleteItem(JumpJetBase + v.JumpJets--);
        if (v.MaxMass < 5501)
            v.JumpJetUnitMass = 50;
        else if (v.MaxMass < 8501)
            v.JumpJetUnitMass = 100;
        else
            v.JumpJetUnitMass = 200;
        v.JumpJetMass = v.JumpJets * v.JumpJetUnitMass;
    }

    public static void UpdateWeaponMass()
    {
        MekVariant v = Variant;
        v.WeaponMass = 0;
        foreach (int id in v.Weapons)
            if (id > 0 && id / 100 < Weapons.Length)
                v.WeaponMass += Weapons[id / 100].Mass;
    }

    public static void UpdateAmmoMass()
    {
        MekVariant v = Variant;
        v.AmmoMass = 0;
        foreach (int id in v.Ammo)
            if (id != -1)
                v.AmmoMass += 100;
    }

    // 16 points a ton; ferro-fibrous gives 12% more (20% for the Clans).
    static int ArmorFactor(int mass, int ferroFibrous)
    {
        int units = ferroFibrous == 0 ? mass << 4 : (int)(mass * (innerSphere ? 1.12 : 1.2) * 16);
        return (units + 49) / 100;
    }

    // The armor factor of the armor mass; allocated points beyond it are
    // taken off, a location at a time.
    public static void UpdateArmor()
    {
        MekVariant v = Variant;
        v.ArmorFactor = ArmorFactor(v.ArmorMass, v.FerroFibrous);
        v.ArmorAllocated = 0;
        foreach (MekVariant.ArmorLocation armor in v.Armor)
        {
            v.ArmorAllocated += armor.Front;
            if (armor.Rear >= 0)
                v.ArmorAllocated += armor.Rear;
        }
        while (v.ArmorFactor < v.ArmorAllocated)
        {
            MekVariant.ArmorLocation armor = v.Armor[armorTrimLocation];
            if (armor.Front > 0)
            {
                armor.Front--;
                v.ArmorAllocated--;
            }
            if (v.ArmorAllocated <= v.ArmorFactor)
                break;
            if (armor.Rear > 0)
            {
                armor.Rear--;
                v.ArmorAllocated--;
            }
            armorTrimLocation = (armorTrimLocation + 1) % 8;
        }
    }

    // Gyro, cockpit and internal structure, the used and free mass, the speed.
    public static void UpdateStats()
    {
        MekVariant v = Variant;
        v.GyroMass = RoundUpTons(v.EngineRating);
        v.CockpitMass = 300;
        v.InternalMass = v.MaxMass / (v.EndoSteel == 0 ? 10 : 20);
        v.UsedMass = v.JumpJetMass + v.HeatSinkMass + v.EquipmentMass + v.WeaponMass + v.ArmorMass
            + v.AmmoMass + v.EngineMass + v.GyroMass + v.CockpitMass + v.InternalMass - DamperCredit(v);
        v.FreeMass = v.MaxMass - v.UsedMass;
        UpdateSpeed();
    }
}
