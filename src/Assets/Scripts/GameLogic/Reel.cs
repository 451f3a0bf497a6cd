using System;

/// <summary>
/// One reel of an ANIM file: the axis it moves or turns its object along (0-2 move x/y/z, 3-5 turn
/// x/y/z) and per frame the amount to cover, the event flags and four event values.
/// </summary>
public sealed class Reel
{
    public int Kind;
    private readonly int[] amounts;
    private readonly uint[] flags;
    private readonly sbyte[] values;

    public Reel(int p_kind, int[] p_amounts, uint[] p_flags, sbyte[] p_values)
    {
        Kind = p_kind;
        amounts = p_amounts;
        flags = p_flags;
        values = p_values;
    }

    public int FrameCount => amounts.Length;

    public int Amount(int p_frame) => p_frame >= 0 && p_frame < amounts.Length ? amounts[p_frame] : 0;

    /// <summary>A frame's event flags; none outside the reel.</summary>
    public uint EventFlags(int p_frame) => p_frame >= 0 && p_frame < flags.Length ? flags[p_frame] : 0u;

    /// <summary>One of a frame's four event values; -1 outside the reel.</summary>
    public int EventValue(int p_frame, int p_slot) =>
        p_frame >= 0 && p_frame < flags.Length && p_slot >= 0 && p_slot < 4 ? values[p_frame * 4 + p_slot] : -1;
}
