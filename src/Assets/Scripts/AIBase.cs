using UnityEngine;

/// <summary>A computer-driven object's brain: what it attacks, and how it takes being hit.</summary>
public abstract class AIBase : MonoBehaviour
{
    public Transform attackTarget;

    public abstract void Initialize();

    public abstract void Damage(float amount, int bodyPartID, Transform damageOwner);
}
