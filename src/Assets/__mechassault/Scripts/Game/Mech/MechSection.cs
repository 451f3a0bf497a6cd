/*
 * Per-section data record with a two-entry armor array and twelve fixed slots.
 */
using UnityEngine;

public sealed class MechSection
{
  public int Internal;
  public int SlotCount;
  public int Flags;
  public int[] Armor = new int[2];
  public readonly int[] Slots = new int[12];
}
