using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Materials smooth enough to ray trace, kept so their _RayTracing switch and ray tracing prepass
/// follow one global on/off setting. A material that drops below the threshold is switched off and
/// forgotten.
/// </summary>
public static class RecursiveSurfaces
{
    public const float MinSmoothness = 0.9f;

    private static bool s_on;
    private static readonly HashSet<Material> s_materials = new HashSet<Material>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_materials.Clear();
        s_on = false;
    }

    public static void Mark(Material p_material, float p_smoothness)
    {
        if (p_material == null)
        {
            return;
        }
        if (p_smoothness >= MinSmoothness)
        {
            // A newly marked material takes the current global state at once, so marking after
            // SetOn still matches.
            s_materials.Add(p_material);
            Set(p_material, s_on);
        }
        else if (s_materials.Remove(p_material))
        {
            Set(p_material, false);
        }
    }

    public static void SetOn(bool p_on)
    {
        s_on = p_on;
        // Destroyed materials compare equal to null and are removed before the loop, so Set never
        // touches them.
        s_materials.RemoveWhere(m => m == null);
        foreach (var m in s_materials)
        {
            Set(m, p_on);
        }
    }

    private static void Set(Material p_material, bool p_on)
    {
        // Materials whose shader lacks the property stay in the set but are not changed.
        if (!p_material.HasProperty("_RayTracing"))
        {
            return;
        }
        p_material.SetFloat("_RayTracing", p_on ? 1f : 0f);
        p_material.SetShaderPassEnabled("RayTracingPrepass", p_on);
    }
}
