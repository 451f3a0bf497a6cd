/*
 * Holds a registry of targetable transforms: a list of entities tagged with a faction, plus
 * lookups of transforms grouped by BWD name and by faction. The Add methods create a group on
 * first use and then append, so duplicates are kept. RemoveEntity filters only the entity list and
 * leaves both lookups unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

public class TargetManager : MonoBehaviour
{
    [SerializeField]
    public List<Entity> entities = new List<Entity>();

    public Dictionary<string, List<Transform>> entitiesByBWD = new Dictionary<string, List<Transform>>();

    public Dictionary<MWImporter.BWD.BWDStar.Star.Faction, List<Transform>> entitiesByFaction = new Dictionary<MWImporter.BWD.BWDStar.Star.Faction, List<Transform>>();

    int index = 0;

    TargetCornerReticleDrawer targetBox;

    Camera targetCamera;
    [System.Serializable]
    public class Entity
    {
        public MWImporter.BWD.BWDStar.Star.Faction faction;
        public Transform transform;
    }

    private void Awake()
    {
        targetBox = GameObject.Find("ReticleCorner").GetComponent<TargetCornerReticleDrawer>();
    }
    public void NextTarget() { }

    public void RemoveEntity(Transform transform)
    {
        // Builds a new list rather than removing in place; an entity is dropped when its transform
        // is the given one, its parent or its root, so passing a child part removes the entity
        // registered at its root.
        List<Entity> newEntities = new List<Entity>();

        foreach (Entity entity in entities)
        {
            if (entity.transform != transform && entity.transform != transform.parent && entity.transform != transform.root)
            {
                newEntities.Add(entity);
            }
        }

        entities = newEntities;
    }

    public void AddEntityByBWD(string bwd, Transform transform)
    {
        if (!entitiesByBWD.ContainsKey(bwd))
        {
            entitiesByBWD.Add(bwd, new List<Transform>());
        }
        entitiesByBWD[bwd].Add(transform);

        Debug.Log("Added " + transform.name + " by BWD " + bwd);
    }

    public void AddEntityByFaction(MWImporter.BWD.BWDStar.Star.Faction faction, Transform transform)
    {
        if (!entitiesByFaction.ContainsKey(faction))
        {
            entitiesByFaction.Add(faction, new List<Transform>());
        }
        entitiesByFaction[faction].Add(transform);

        Debug.Log(string.Format("Added {0} by faction {1}", transform.name, faction));
    }
}
