/*
 * Decodes a binary mech definition that follows the shared header read by base.Load: four Int32
 * stats, two Int32 table counts, eight 40-byte body sections, then a weapon table, an ammo table
 * and a 50-byte description. While reading the sections, it collects each distinct low critical
 * code into WeaponsByCrit, tagged with the first section it appears in. The two counts are read
 * early but used only after the sections, once they have been checked against the bytes left. Raw
 * codes become CriticalID31cc by rounding down to a multiple of 10 or 100, or WeaponID31cc by
 * dividing by 100.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace MWImporter
{
    // Mech definitions file
    public class MWMEKFile : MWFileBase
    {
        /// <summary>
        /// One weapon entry, filled either from critical slots (weaponRaw, weaponID31cc, bodyPart)
        /// or from the weapon table (weaponRaw, weaponID31cc, weaponGroup); the fields a source
        /// does not set stay zero.
        /// </summary>
        public struct WeaponData
        {
            public int weaponRaw;
            public CriticalID31cc weaponID31cc;
            public int weaponGroup;
            // extra info for oracle
            public int bodyPart;
        }
        /// <summary>
        /// Distinct critical codes below 5000 found in the sections, built in Load from a
        /// dictionary keyed on the raw code.
        /// </summary>
        public WeaponData[] WeaponsByCrit;

        public int Weight { get; private set; }
        public int NumMovingLegParts { get; private set; }
        public int JumpJetCount { get; private set; }
        public int NumHeatSinks { get; private set; }

        public Section[] Sections { get; private set; }
        public WeaponData[] Weapons { get; private set; }
        public AmmoData[] WeaponsAmmo { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Dividing a raw code by 100 gives a member here: 2300 / 100 = 23 = ERMediumLaser, which
        /// pairs with CriticalID31cc.ERMediumLaser = 2300. Some later members set explicit values.
        /// </summary>
        public enum WeaponID31cc
		{
            LRM20, LRM15, LRM10, LRM5,
            // Standard Sorts
            SRM6, SRM4, SRM2, StreakSRM6, StreakSRM4, StreakSRM2,
            // MachineGun
            MG,
            // Gauss
            GaussRifle,
            // Lbx
            LBXAutocannon2, LBXAutocannon5, LBXAutocannon10, LBXAutocannon20,
            // Uacs
            UltraAutocannon2, UltraAutocannon5, UltraAutocannon10, UltraAutocannon20,
            // Flamer
            Flamer,
            // ERPPC & Lasers
            ERPPC, ERLargeLaser, ERMediumLaser, ERSmallLaser, LargePulseLaser, MediumPulseLaser, SmallPulseLaser,
            // NARC & AMS
            NARC, AntiMissileSystem,
            // Nuke
            Nuke,
            SRT4 = 32,
            // Arrow
            ArrowIV = 34,
            // Oracle LRM 
            _LRM20, _LRM15, _LRM10, _LRM5,
            // Oracle SRM
            _SRM6, _SRM4, _SRM2, _StreakSRM2,
            // Oracle MachineGun
            MachineGun,
            // Oracle Gauss
            Gauss,
            // Oracle Autocannon
            Autocannon2, Autocannon5, Autocannon10, Autocannon20,
            // Oracle UltraAutocannon
            _UltraAutocannon2 = 45, _UltraAutocannon5 = 49, _UltraAutocannon10 = 47, _UltraAutocannon20 = 48,
            // Oracle LBXAutocannon
            _LBXAutocannon10 = 50,
            // Oracle Flamer
            _Flamer,
            // ERPPC & Lasers
            _ERPPC, PPC, _ERLargeLaser, LargeLaser, MediumLaser, SmallLaser, _LargePulseLaser, _MediumPulseLaser, _SmallPulseLaser,
            // NARC & AMS
            _NARC, _AntiMissileSystem,
            // Other Equipment
            MASC = 70,
            Shoulder = 73, LowerArmActuator, Hip, LowerLegActuator, Sensors, Gyro, LifeSupport, HeatSink,
            JumpJet = 85,
            EndoSteelInternals = 90,
            FerroFibrousArmor = 95
        }
        /// <summary>
        /// Weapon codes step by 100 and body-component codes step by 50. Load rounds raw codes down
        /// before casting, so a value not listed here still casts without error but names no
        /// member.
        /// </summary>
        public enum CriticalID31cc
		{
			none = 0,
			LRM20 = 1, LRM15 = 100, LRM10 = 200, LRM5 = 300,
			SRM6 = 400, SRM4 = 500, SRM2 = 600, StreakSRM6 = 700, StreakSRM4 = 800, StreakSRM2 = 900,
			MG = 1000,
			GaussRifle = 1100,
			LBXAutocannon2 = 1200, LBXAutocannon5 = 1300, LBXAutocannon10 = 1400, LBXAutocannon20 = 1500,
			UltraAutocannon2 = 1600, UltraAutocannon5 = 1700, UltraAutocannon10 = 1800, UltraAutocannon20 = 1900,
			Flamer = 2000,
			ERPPC = 2100, ERLargeLaser = 2200, ERMediumLaser = 2300, ERSmallLaser = 2400, LargePulseLaser = 2500, MediumPulseLaser = 2600, SmallPulseLaser = 2700,
			NARC = 2800, AntiMissileSystem = 2900,
			Nuke = 3000,
			SRT4 = 3200,
			ArrowIV = 3400,
			// Oracle LRM
			_LRM20 = 3500, _LRM15 = 3600, _LRM10 = 3700, _LRM5 = 3800,
			// Oracle SRM
			_SRM6 = 3900, _SRM4 = 4000, _SRM2 = 4100, _StreakSRM2 = 4200,
			// Oracle MachineGun
			MachineGun = 4300, 
			// Oracle Gauss
			Gauss = 4400,
			// Oracle Autocannon
			Autocannon2 = 4500, Autocannon5 = 4600, Autocannon10 = 4700, Autocannon20 = 4800,
			Shoulder = 5300, UpperArmActuator = 5350, LowerArmActuator = 5400, Hand = 5450,
			Hip = 5500, UpperLegActuator = 5550, LowerLegActuator = 5600, FootActuator = 5650,
			Sensors = 5700, Cockpit = 5750, Gyro = 5800, Engine = 5850, LifeSupport = 5900,
			FerroFibrous = 9000,
			EndoSteel = 8000,
			HeatSink = 6000,
			Jumpjet = 7000
		}

        /// <summary>
        /// There are eight parts, the same count as Sections. WeaponData.bodyPart holds a section
        /// index in this range.
        /// </summary>
        public enum BodyParts : int
        {
            Head,
            RightTorso,
            CenterTorso,
            LeftTorso,
            RightArm,
            LeftArm,
            RightLeg,
            LeftLeg
        }

        /// <summary>
        /// One body section as stored: three Int32 values, twelve 16-bit critical slots and two
        /// Int16 values, 40 bytes in all.
        /// </summary>
        public struct Section
        {
            public int frontArmor;
            public int rearArmor;
            public int internalStructure;
            public ushort[] criticals;
            public short numCriticals;
            public short unknown;
        }

        public struct AmmoData
		{
            public int ammoRaw;
            public WeaponID31cc ammoID;
            public int weaponRaw;
            public WeaponID31cc weaponID31cc;
        }

        public override void Load(BinaryReader br)
        {
            base.Load(br);

            Weight = br.ReadInt32();
            NumMovingLegParts = br.ReadInt32();
            JumpJetCount = br.ReadInt32();
            NumHeatSinks = br.ReadInt32();
            // Sizes of the weapon and ammo tables. They are validated only after the sections,
            // before any array is sized from them.
            int numEquipment = br.ReadInt32();
            int numEquipmentAmmo = br.ReadInt32();

            Sections = new Section[8];
            int currRawWeapon;
            // Keyed on the full raw code, so repeated slots with one code give one entry. Codes
            // that differ only in the last digit give separate entries with the same weaponID31cc.
            Dictionary<int, WeaponData> equipment = new Dictionary<int, WeaponData>();

            for (int i = 0; i < 8; i++) {
                Sections[i].frontArmor = br.ReadInt32();
                Sections[i].rearArmor = br.ReadInt32();
                Sections[i].internalStructure = br.ReadInt32();
                Sections[i].criticals = new ushort[12];
                for (int j = 0; j < 12; j++) {
                    // Read as a signed 16-bit value and stored unchanged in the ushort slot.
                    currRawWeapon = br.ReadInt16();
                    Sections[i].criticals[j] = (ushort)currRawWeapon;
                    if (currRawWeapon > 10000) {
                        ((WeaponID31cc)((currRawWeapon - 10000)/100)).ToString();
                    }
                    else {
                        ((CriticalID31cc)(currRawWeapon/10*10)).ToString();
                    }

                    // Codes of 5000 and above are not collected. The first section holding a code
                    // fixes its bodyPart, because later sections fail the ContainsKey test.
                    if (currRawWeapon < 5000 && !equipment.ContainsKey(currRawWeapon)) {
                        WeaponData currWeapon= new WeaponData();
                        currWeapon.bodyPart = i;
                        // Rounds down to a multiple of 10, e.g. 2305 becomes 2300, ERMediumLaser.
                        currWeapon.weaponID31cc = (CriticalID31cc)(currRawWeapon / 10 * 10);
                        currWeapon.weaponRaw = currRawWeapon;
                        // Empty slots and codes 0–9 round to 0 (none) and are not recorded.
                        if (currWeapon.weaponID31cc != 0) {
                            equipment.Add(currRawWeapon, currWeapon);
                        }
                    }
                }
                Sections[i].numCriticals = br.ReadInt16();
                Sections[i].unknown = br.ReadInt16();
            }
            WeaponsByCrit = equipment.Values.ToArray();

            long remaining = br.BaseStream.Length - br.BaseStream.Position;
            // Each weapon and ammo entry is two Int32 values, 8 bytes, so 3 weapons and 2 ammo
            // need 40 bytes. The long cast keeps the sum from overflowing int, and negative counts
            // are rejected before they size an array.
            if (numEquipment < 0 || numEquipmentAmmo < 0 || ((long)numEquipment + numEquipmentAmmo) * 8 > remaining)
                throw new InvalidDataException("Equipment counts " + numEquipment + "/" + numEquipmentAmmo + " exceed mech data");

            Weapons = new WeaponData[numEquipment];
            WeaponsAmmo = new AmmoData[numEquipmentAmmo];
            for (int i = 0; i < numEquipment; i++)
            {
                Weapons[i].weaponRaw = br.ReadInt32();
                // Rounds down to a multiple of 100, e.g. 2317 becomes 2300.
                Weapons[i].weaponID31cc = (CriticalID31cc)(Weapons[i].weaponRaw / 100 * 100);
                Weapons[i].weaponGroup = br.ReadInt32();
            }

            for (int i = 0; i < numEquipmentAmmo; i++) 
            {
                WeaponsAmmo[i].ammoRaw = br.ReadInt32();
                WeaponsAmmo[i].ammoID = (WeaponID31cc)(WeaponsAmmo[i].ammoRaw / 100);
                WeaponsAmmo[i].weaponRaw = br.ReadInt32();
                WeaponsAmmo[i].weaponID31cc = (WeaponID31cc)(WeaponsAmmo[i].weaponRaw / 100);
            }

            // Fixed 50-byte field decoded as UTF-8 with no trimming. ReadBytes returns fewer bytes
            // if the stream ends first.
            Description = Encoding.UTF8.GetString(br.ReadBytes(50));
        }
    }
}
