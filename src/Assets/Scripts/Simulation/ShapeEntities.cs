using System.Collections.Generic;
using Unity.Entities;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// The entity world the shapes are rendered from.
/// </summary>
public static class ShapeEntities
{
    /// <summary>The entity manager of the world the shape entities live in.</summary>
    public static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>Whether the entity world is there to read.</summary>
    public static bool Ready => World.DefaultGameObjectInjectionWorld != null && World.DefaultGameObjectInjectionWorld.IsCreated;

    // The emission boost each root entity is drawn with.
    private static readonly Dictionary<Entity, float> s_boosts = new Dictionary<Entity, float>();

    /// <summary>
    /// A prefab of a node's shape: a root entity at the node's pose, linked to an entity per part that renders.
    /// </summary>
    public static Entity CreatePrefab(Transform p_node)
    {
        EntityManager manager = Manager;
        Entity root = manager.CreateEntity();
        manager.AddComponent<Prefab>(root);
        manager.AddComponentData(root, LocalTransform.FromPositionRotation(p_node.position, p_node.rotation));
        DynamicBuffer<LinkedEntityGroup> linked = manager.AddBuffer<LinkedEntityGroup>(root);
        linked.Add(root);
        foreach (MeshRenderer part in p_node.GetComponentsInChildren<MeshRenderer>())
        {
            Entity entity = manager.CreateEntity();
            manager.AddComponent<Prefab>(entity);
            manager.AddComponentData(entity, LocalTransform.FromPositionRotation(
                p_node.InverseTransformPoint(part.transform.position),
                Quaternion.Inverse(p_node.rotation) * part.transform.rotation));
            manager.AddComponentData(entity, new Parent { Value = root });
            if (!part.enabled)
            {
                manager.AddComponent<DisableRendering>(entity);
            }

            linked = manager.GetBuffer<LinkedEntityGroup>(root);
            linked.Add(entity);
        }

        return root;
    }

    /// <summary>A live copy of a prefab and its parts.</summary>
    public static Entity Instantiate(Entity p_prefab)
    {
        return Manager.Instantiate(p_prefab);
    }

    /// <summary>Turns the drawing of an entity's parts on or off.</summary>
    public static void SetRendered(Entity p_entity, bool p_rendered)
    {
        EntityManager manager = Manager;
        if (!manager.Exists(p_entity))
        {
            return;
        }

        List<Entity> parts = new List<Entity> { p_entity };
        if (manager.HasComponent<LinkedEntityGroup>(p_entity))
        {
            foreach (LinkedEntityGroup linked in manager.GetBuffer<LinkedEntityGroup>(p_entity))
            {
                if (linked.Value != p_entity)
                {
                    parts.Add(linked.Value);
                }
            }
        }

        foreach (Entity part in parts)
        {
            if (p_rendered)
            {
                manager.RemoveComponent<DisableRendering>(part);
            }
            else
            {
                manager.AddComponent<DisableRendering>(part);
            }
        }
    }

    /// <summary>Sets the brightness an entity's emissive faces are drawn with.</summary>
    public static void SetEmissionBoost(Entity p_entity, float p_boost)
    {
        s_boosts[p_entity] = p_boost;
    }
}
