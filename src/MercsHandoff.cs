/*
 * Two immutable value types each hold one catalogue row, one for a weapon and one for a mech
 * chassis. Each constructor sets every field once, and the readonly fields keep the values fixed
 * after that.
 */
using System;
using System.IO;
using UnityEngine;

public readonly struct MercsWeapon
{
    public readonly int InnerSphere;
    public readonly int TechYear;
    public readonly int Price;
    public readonly int AmmoPrice;
    public readonly string Name;
    public readonly string Icon;
    /// <summary>
    /// The arguments run inner-sphere, name, icon, tech year, price, ammo price, which is not the
    /// field order, so callers must match positions to this list.
    /// </summary>
    public MercsWeapon(int innerSphere, string name, string icon, int techYear, int price, int ammoPrice)
    { InnerSphere = innerSphere; Name = name; Icon = icon; TechYear = techYear; Price = price; AmmoPrice = ammoPrice; }
}

public readonly struct MercsChassis
{
    public readonly string Code;          // 3-letter code a .mek name starts with
    public readonly string File;
    public readonly string Name;
    public readonly int Tons;
    public readonly int ClanYear;
    public readonly int InnerSphereYear;
    public readonly int ExtinctYear;
    public readonly int Type;
    public readonly int Value;
    public MercsChassis(string code, string file, string name, int tons, int clanYear, int innerSphereYear, int extinctYear, int type, int value)
    { Code = code; File = file; Name = name; Tons = tons; ClanYear = clanYear; InnerSphereYear = innerSphereYear; ExtinctYear = extinctYear; Type = type; Value = value; }
}
