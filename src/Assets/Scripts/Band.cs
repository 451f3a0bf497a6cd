using UnityEngine;

/// <summary>
/// One band: a quad stretched between two points of its source's space, turned toward the eye,
/// showing one animation's current frame.
/// </summary>
public struct Band
{
    public Vector3 Start;
    public Vector3 End;
    /// <summary>Mirrors the frame across the band.</summary>
    public bool Flip;
    public int Animation;
}
