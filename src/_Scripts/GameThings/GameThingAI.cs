/*
 * Keeps a running damage total for each attacker and retargets the attack toward whoever has dealt
 * the most damage so far.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameThingAI : AIBase
{
    public bool canFly = true;
    public float speed = 10;

    Dictionary<Transform, float> damageAmounts = new Dictionary<Transform, float>();

    void Start()
    {

    }

    public override void Initialize()
    {

    }

    public override void Damage(float amount, int bodyPartID, Transform damageOwner)
    {
        // The first hit from an attacker creates its entry, and later hits add to it, so totals
        // never decrease.
        if (!damageAmounts.ContainsKey(damageOwner))
        {

            damageAmounts.Add(damageOwner, amount);
        }
        else
        {
            damageAmounts[damageOwner] += amount;
        }


        var i = 0;
        // Linear maximum search: the first entry seeds attackTarget and later entries replace it
        // only when strictly larger, so totals A=5 and B=12 give B, while ties keep whichever
        // entry enumerated first.
        foreach (var entity in damageAmounts)
        {
            if (i == 0)
            {

                attackTarget = entity.Key;
            }
            else

            {
                if (entity.Value > damageAmounts[attackTarget])
                {

                    attackTarget = entity.Key;
                }
            }

            i++;

        }

        Debug.Log("Attack target = " + attackTarget.name);
     }
}
