/*
 * Plain data records for ammunition: bins carry shot, damage and heat values, and pools group
 * items in a fixed array.
 */
using UnityEngine;

public sealed class AmmoBin
{
  public int Shots;
  public int Id;
  public float Damage;
  public float ShotHeat;
  public float Heat;
  public int DamageFx;
  public int Type = -1;
  public int Weapon = -1;
  public int Pool = -1;
}

public sealed class AmmoPool
{
  public int Class;
  public int Shots;
  public int ItemCount;
  public int ItemIndex;
  /// <summary>
  /// Readonly fixes the 25-entry array reference; its entries stay writable.
  /// </summary>
  public readonly int[] Items = new int[25];
  public int Current = -1;
}
