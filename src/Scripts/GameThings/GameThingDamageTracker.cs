/*
 * Subtracts incoming damage from this object's GameThingParams health and, once health drops below
 * zero, destroys the object with an explosion. On death it uses the MissionTracker on the
 * "SceneLoader" object. It removes this object and its child parts from the registry list keyed by
 * the lowercased bwdFile name. It activates any alternate reference objects and destroys the parts
 * before the object itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameThingDamageTracker : DamageTracker
{
    private GameThingParams gtp;


    private void Start()
    {
        // The effect prefab is loaded from a Resources path at start, and limbExplosion reuses the
        // same prefab.
        explosionPrefab = Resources.Load<GameObject>("Prefabs/Effects/BigExplosionEffect");
        limbExplosion = explosionPrefab;
    }

    public override void Damage(float damage, Vector3 point, Transform bodyPartTransform, Transform owner)
    {
        // The component is looked up again on every hit rather than cached in Start.
        gtp = gameObject.GetComponent<GameThingParams>();

        //update HP
        gtp.Health -= damage;

        // Death needs health strictly below zero: with 10 health, a hit of 10 leaves 0 and the
        // object survives, while a hit of 11 leaves -1 and destroys it.
        if (gtp.Health < 0)
        {
            GameObject bigExplosion = Instantiate(explosionPrefab);
            bigExplosion.transform.position = transform.position;
            // Only the yaw is randomised, between 0 and 360, so each explosion faces a different
            // horizontal direction.
            bigExplosion.transform.rotation = Quaternion.EulerAngles(new Vector3(0, UnityEngine.Random.RandomRange(0, 360), 0));

            MissionTracker mt = GameObject.Find("SceneLoader").GetComponent<MissionTracker>();
            ObjectParams op = gameObject.GetComponent<ObjectParams>();
            GameThingParams gtp = gameObject.GetComponent<GameThingParams>();

            string key = op.bwdFile;
            // Registry keys are matched in lowercase, so bwdFile names that differ only in case
            // share one list.
            key = key.ToLower();

            if (mt.entityRegistry.ContainsKey(key))
            {
                if (mt.entityRegistry[key].Contains(gameObject))
                {
                    mt.entityRegistry[key].Remove(gameObject);
                }

                // GetComponentsInChildren also returns components on this object itself, but it
                // skips inactive children by default.
                GameThingDamageTracker[] limbTrackers = gameObject.GetComponentsInChildren<GameThingDamageTracker>();
                GameThingParams[] limbParams = gameObject.GetComponentsInChildren<GameThingParams>();
                for (int i = 0; i < limbTrackers.Length; i++)
                {
                    // Only parts still listed under this key are removed and destroyed here, and
                    // this enables the root's alternate reference rather than the part's own.
                    if (mt.entityRegistry[key].Contains(limbTrackers[i].gameObject))
                    {

                        if (gtp.AlternateReference != null)
                        {
                            gtp.AlternateReference.SetActive(true);
                        }

                        mt.entityRegistry[key].Remove(limbTrackers[i].gameObject);
                        Destroy(limbTrackers[i].gameObject);
                    }
                }
                // Every active child carrying GameThingParams is destroyed here, whether or not it
                // was registered, after its alternate reference is enabled.
                for (int i = 0; i < limbParams.Length; i++)
                {
                    if (mt.entityRegistry[key].Contains(limbParams[i].gameObject))
                    {
                        mt.entityRegistry[key].Remove(limbParams[i].gameObject);
                    }

                    if (limbParams[i].AlternateReference != null)
                    {
                        limbParams[i].AlternateReference.SetActive(true);
                    }


                    Destroy(limbParams[i].gameObject);
                }
            }

            if (gtp.AlternateReference != null)
            {
                gtp.AlternateReference.SetActive(true);
            }

            // Unity defers Destroy to the end of the frame, so the object still exists for the
            // rest of this call.
            Destroy(gameObject);
        }
    }


}
