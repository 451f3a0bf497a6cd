using UnityEngine;

/// <summary>
/// Edge length of the box in world units. TargetBoxReticleDrawer reads it once in Start, so later
/// changes are not picked up.
/// </summary>
public class TargetBoxSize : MonoBehaviour
{
    //used by TargetBox
    public float size = 12;
}
