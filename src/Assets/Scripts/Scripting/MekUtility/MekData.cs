/*
 * Holds one mek design as public fields: its mass budget, engine, heat sinks, armor, weapons, ammo
 * and critical slot layout. The constructor fills every armor location, and Copy makes a duplicate
 * that shares no arrays or armor entries with the source, so editing a copy leaves the original
 * unchanged.
 */
using System;

public sealed class MekVariant
{
    #region variant values

    public sealed class ArmorLocation
    {
        public int Internal;
        public int MaxArmor;
        public int Front;
        public int Rear;
    }

    public string Title = "";
    public string VariantName = "";
    public int MaxMass;
    public int UsedMass;
    public int FreeMass;

    // engine
    public int Engine;
    public int EngineRating;
    public int EngineMass;
    public int XlSlots;
    public int MassLessEngine;

    // gyro
    public int GyroMass;
    public int CockpitMass;

    // heat sinks
    public int HeatSinkType;
    public int HeatSinkMass;
    public int ExternalHeatSinks;
    public int HeatSinkCount;

    // jump jets
    public int JumpJetUnitMass;
    public int JumpJetMass;

    // internals
    public int EndoSteel;
    public int InternalMass;

    // armour
    public int FerroFibrous;
    public int ArmorMass;
    public int ArmorFactor;
    public int ArmorAllocated;
    /// <summary>
    /// Eight entries, matching the first dimension of Criticals; the constructor fills each one.
    /// </summary>
    public ArmorLocation[] Armor = new ArmorLocation[8];

    // weapons
    public int WeaponMass;
    public int[] Ammo = new int[25];
    public int AmmoMass;
    public int EquipmentMass;
    public int CaseMass;
    public int Case;

    // speed
    public int WalkingSpeed;
    public int RunningSpeed;
    public int JumpJets;

    public int[] Weapons = new int[14];
    public int SelectedWeapon;
    public int SelectedLocation;
    public int UnassignedCount;

    // MASC
    public int Masc;

    // 8 locations, 12 crits each
    public int[,] Criticals = new int[8, 12];
    public int RightLowerArm;
    public int RightHand;
    public int LeftLowerArm;
    public int LeftHand;
    public int MascCriticals;

    public int DamperRemoved;

    public struct Item
    {
        public int Id;
        public int Criticals;
    }

    public Item[] Unassigned = new Item[78];

    /// <summary>
    /// Without this loop every Armor entry would stay null, because creating an array of a class
    /// type holds only null references.
    /// </summary>
    public MekVariant()
    {
        for (int i = 0; i < this.Armor.Length; ++i)
        {
            this.Armor[i] = new ArmorLocation();
        }
    }

    #endregion

    public MekVariant Copy()
    {
        // MemberwiseClone copies value fields and strings directly but shares array references, so
        // each array is replaced below.
        MekVariant copy = (MekVariant)this.MemberwiseClone();

        copy.Ammo = (int[])this.Ammo.Clone();
        copy.Weapons = (int[])this.Weapons.Clone();
        // Because ints are values, cloning the rectangular array copies all 8 by 12 slots.
        copy.Criticals = (int[,])this.Criticals.Clone();
        // Because Item is a struct, the clone copies each Id and Criticals pair rather than
        // sharing it.
        copy.Unassigned = (Item[])this.Unassigned.Clone();
        // Armor holds class instances, and cloning the array alone would share them, so each entry
        // is rebuilt field by field.
        copy.Armor = new ArmorLocation[this.Armor.Length];

        for (int i = 0; i < this.Armor.Length; ++i)
        {
            ArmorLocation  source = this.Armor[i];

            copy.Armor[i] = new ArmorLocation
            {
                Internal = source.Internal,
                MaxArmor = source.MaxArmor,
                Front = source.Front,
                Rear = source.Rear
            };
        }

        return copy;
    }
}
