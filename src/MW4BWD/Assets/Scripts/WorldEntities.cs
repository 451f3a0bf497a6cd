using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws a world's statics as entities instead of GameObject renderers: the renderers it took over
/// are switched off and kept here with their tint, so the world viewer can tint them and switch back.
/// </summary>
public sealed class WorldEntities : MonoBehaviour
{
    /// <summary>Whether worlds draw their statics as entities.</summary>
    public static bool StaticsAsEntities;

    /// <summary>The statics' renderers drawn as entities, with each one's tint (none for its own colours).</summary>
    public readonly Dictionary<Renderer, Color?> Entities = new Dictionary<Renderer, Color?>();

    /// <summary>Hands the statics' renderers to the entities, or back to their GameObjects.</summary>
    public void SetStatics(bool p_asEntities)
    {
        if (!p_asEntities)
        {
            foreach (Renderer renderer in Entities.Keys)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            Entities.Clear();
            return;
        }
        SceneModel world = GetComponent<SceneModel>();
        if (world == null)
        {
            return;
        }
        foreach (SceneModel.StaticEntry entry in world.Statics)
        {
            if (entry.Mesh == null)
            {
                continue;
            }
            foreach (Renderer renderer in entry.Mesh.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
                Entities[renderer] = null;
            }
        }
    }

    public void SetTint(Renderer p_renderer, Color? p_tint)
    {
        if (Entities.ContainsKey(p_renderer))
        {
            Entities[p_renderer] = p_tint;
        }
    }
}
