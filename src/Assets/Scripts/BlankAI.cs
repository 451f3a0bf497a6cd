using UnityEngine;

/// <summary>The brain of a computer mech that has none of its own: it ignores everything.</summary>
public class BlankAI : AIBase
{
    public override void Initialize()
    {
    }

    public override void Damage(float amount, int bodyPartID, Transform damageOwner)
    {
    }
}
