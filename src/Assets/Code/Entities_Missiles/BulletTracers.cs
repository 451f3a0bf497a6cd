using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Machine-gun tracers: a short streak that flies with each round for a few steps, drawn as a line behind it.
/// </summary>
public static class BulletTracers
{
    /// <summary>Ticks a tracer is drawn.</summary>
    public const int LifeTicks = 36;

    /// <summary>The streak's length in ticks of flight.</summary>
    private const float StreakTicks = 3f;

    private sealed class Tracer
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public int Age;
        public LineRenderer Line;
    }

    private static readonly List<Tracer> s_tracers = new List<Tracer>();

    private static Material s_material;

    public static void Clear()
    {
        foreach (Tracer tracer in s_tracers)
        {
            if (tracer.Line != null)
            {
                Object.Destroy(tracer.Line.gameObject);
            }
        }

        s_tracers.Clear();
    }

    /// <summary>Starts a tracer at a round's position (units) flying at its velocity (units a tick).</summary>
    public static void Spawn(Vector3 p_position, Vector3 p_velocity)
    {
        Tracer tracer = new Tracer { Position = p_position, Velocity = p_velocity };
        GameObject line = new GameObject("Tracer");
        if (SimShapeObject.Root != null)
        {
            line.transform.SetParent(SimShapeObject.Root, false);
        }

        tracer.Line = line.AddComponent<LineRenderer>();
        tracer.Line.positionCount = 2;
        tracer.Line.useWorldSpace = false;
        tracer.Line.widthMultiplier = 0.05f;
        tracer.Line.sharedMaterial = s_material ??= new Material(Shader.Find("HDRP/Unlit")) { name = "Tracer" };
        s_tracers.Add(tracer);
        Draw(tracer);
    }

    /// <summary>Moves every tracer on by the step and drops those that have burnt out.</summary>
    public static void UpdateAll()
    {
        for (int i = s_tracers.Count - 1; i >= 0; i--)
        {
            Tracer tracer = s_tracers[i];
            tracer.Age += SimClock.Delta;
            if (tracer.Age >= LifeTicks)
            {
                if (tracer.Line != null)
                {
                    Object.Destroy(tracer.Line.gameObject);
                }

                s_tracers.RemoveAt(i);
                continue;
            }

            tracer.Position += tracer.Velocity * SimClock.Delta;
            Draw(tracer);
        }
    }

    private static void Draw(Tracer p_tracer)
    {
        if (p_tracer.Line == null)
        {
            return;
        }

        p_tracer.Line.SetPosition(0, p_tracer.Position / 100f);
        p_tracer.Line.SetPosition(1, (p_tracer.Position - p_tracer.Velocity * StreakTicks) / 100f);
    }
}
