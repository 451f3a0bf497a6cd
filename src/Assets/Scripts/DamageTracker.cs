using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mech's armour per body part, and the explosions it shows when a part or the whole is
/// destroyed.
/// </summary>
public class DamageTracker : MonoBehaviour
{
    public class Health
    {
        public float armor;
        public float backArmor;
    }

    public GameObject explosionPrefab;
    public GameObject limbExplosion;
    public Dictionary<PofoParams.BodyPart, Health> health = new Dictionary<PofoParams.BodyPart, Health>();

    /// <summary>Takes <paramref name="damage"/> off the armour of the body part that was hit.</summary>
    public virtual void Damage(float damage, Vector3 point, Transform bodyPartTransform, Transform owner)
    {
        ObjectParams part = bodyPartTransform != null ? bodyPartTransform.GetComponent<ObjectParams>() : null;
        if (part != null && health.TryGetValue(part.bodyPart, out Health hit))
            hit.armor -= damage;
    }
}
