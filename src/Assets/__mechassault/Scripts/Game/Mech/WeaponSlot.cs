/*
 * Mutable weapon-slot record with named status constants and a Clone that gives each copy its own
 * bin array.
 */
using UnityEngine;

public sealed class WeaponSlot
{
  public const int Empty = -1;
  public const int Recycling = 0;
  public const int Ready = 1;
  public const int Firing = 2;
  public const int Held = 3;
  public const int Off = 4;
  public const int NoPool = 9999;

  /// <summary>
  /// Default -1 equals Empty.
  /// </summary>
  public int Status = -1;
  public int Type = -1;
  public int State = -1;
  public int Target = -1;
  public int Ammo = -1;
  public int Hardpoint = -1;
  /// <summary>
  /// Not readonly, so Clone can replace it with a copy.
  /// </summary>
  public int[] Bins = new int[10];
  public int Pool = NoPool;
  public int Group;
  public int Time;
  public int TargetKind;
  public int CatchUp;
  public int Volley;
  public int SlotId;
  public int Index;
  public int BinCount;
  public int BinIndex;
  public int Bin;
  public bool Destroyed;

  public WeaponSlot Clone()
  {
    // MemberwiseClone is shallow; without the next line, both slots would share one Bins array.
    WeaponSlot s = (WeaponSlot)this.MemberwiseClone();
    s.Bins = (int[])this.Bins.Clone();
    return s;
  }
}
