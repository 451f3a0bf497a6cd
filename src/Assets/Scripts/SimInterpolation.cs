using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Visual interpolation between simulation states.  The simulation steps on a fixed clock while the display runs
/// at the monitor's refresh rate, so a transform written only on sim steps would judder.
///
/// Every transform the step writes is recorded here between its pre-step pose and its post-step pose.  When a
/// display frame lies between two sim steps, those poses are blended by the fractional part of the elapsed time,
/// so motion is smooth at any refresh rate.  Because the blend is undone exactly by Restore(), the interpolated
/// poses are visual only: the simulation always advances from the true pose.
/// </summary>
public static class SimInterpolation
{
    // A sim step farther than this is a teleport, which must snap rather than be blended across a display interval.
    private const float SnapMetres = 50f;

    /// <summary>
    /// Lookup by key; s_records holds the same records for iteration.
    /// </summary>
    private readonly static Dictionary<Transform, Record> s_transforms = new Dictionary<Transform, Record>();
    private readonly static Dictionary<Entity, Record> s_entities = new Dictionary<Entity, Record>();
    /// <summary>
    /// A record leaves a map on Untrack but stays here, marked Dead, until the next Restore,
    /// EndStep or Apply drops it.
    /// </summary>
    private readonly static List<Record> s_records = new List<Record>();

    /// <summary>True while a simulation step runs; only then are writes recorded.</summary>
    public static bool Stepping { get; private set; }

    /// <summary>
    /// Holds either a Transform or an Entity; Entity.Null marks a transform record.
    /// </summary>
    private sealed class Record
    {
        public Transform Transform;
        public Unity.Entities.Entity Entity;
        public Transform Parent;

        public Vector3 PrevPosition;
        public Vector3 CurPosition;
        public Quaternion PrevRotation;
        public Quaternion CurRotation;

        public LocalTransform PrevLocal;
        public LocalTransform CurLocal;

        public bool Snap;
        public bool Dead;
        public bool Fast;
    }

    /// <summary>
    /// Record what the current step writes to this transform.  The first touch per step snapshots the pre-step
    /// pose; the pose as of the display frame is then blended between the two by Apply.  p_snap skips the blend
    /// for this step, for writes that are not continuous motion.
    /// </summary>
    public static void Touch(Transform p_transform, bool p_snap = false, bool p_snapIfNew = false, bool p_fast = false)
    {
        if (!Stepping || p_transform == null)
            return;
        Record rec;
        // Records persist across steps, so a later touch only adds a snap; p_snapIfNew and p_fast
        // count only when the record is created.
        if (s_transforms.TryGetValue(p_transform, out rec))
        {
            rec.Snap |= p_snap;
            return;
        }
        p_snap |= p_snapIfNew;
        Vector3 pos;
        Quaternion rot;
        // Local pose, so blending happens in the parent's space; a parent change is snapped in
        // EndStep.
        p_transform.GetLocalPositionAndRotation(out pos, out rot);
        rec = new Record
        {
            Transform = p_transform,
            Parent = p_transform.parent,
            PrevPosition = pos,
            CurPosition = pos,
            PrevRotation = rot,
            CurRotation = rot,
            Snap = p_snap,
            Fast = p_fast
        };
        s_transforms.Add(p_transform, rec);
        s_records.Add(rec);
    }

    /// <summary>Record what the current step writes to this entity; the ECS-side counterpart of Touch.</summary>
    public static void Touch(Entity p_entity, bool p_snap = false, bool p_snapIfNew = false)
    {
        if (!Stepping)
            return;
        Record rec;
        if (s_entities.TryGetValue(p_entity, out rec))
        {
            rec.Snap |= p_snap;
            return;
        }
        p_snap |= p_snapIfNew;
        var em = ShapeEntities.Manager;
        // An entity without LocalTransform is not tracked, and its snap request is lost.
        if (!em.Exists(p_entity) || !em.HasComponent<LocalTransform>(p_entity))
            return;
        LocalTransform local = em.GetComponentData<LocalTransform>(p_entity);
        rec = new Record
        {
            Entity = p_entity,
            PrevLocal = local,
            CurLocal = local,
            Snap = p_snap
        };
        s_entities.Add(p_entity, rec);
        s_records.Add(rec);
    }

    /// <summary>Stop blending a transform that is about to be destroyed.</summary>
    public static void Untrack(Transform p_transform)
    {
        Record rec;
        // Dead stops every pass from writing to a transform that may already be destroyed.
        if (p_transform != null && s_transforms.Remove(p_transform, out rec))
            rec.Dead = true;
    }

    /// <summary>Stop blending an entity that is about to be destroyed.</summary>
    public static void Untrack(Entity p_entity)
    {
        Record rec;
        if (s_entities.Remove(p_entity, out rec))
            rec.Dead = true;
    }

    /// <summary>
    /// Adopt the transform's current state without treating it as motion.  For the rare code that writes a
    /// recorded transform outside the step; every other write should use Touch with p_snap so the
    /// discontinuity is not blended.
    /// </summary>
    public static void Resync(Transform p_transform)
    {
        Record rec;
        if (p_transform == null || !s_transforms.TryGetValue(p_transform, out rec))
            return;
        // Previous equals current, so the next Apply shows the new pose without a blend.
        p_transform.GetLocalPositionAndRotation(out rec.CurPosition, out rec.CurRotation);
        rec.PrevPosition = rec.CurPosition;
        rec.PrevRotation = rec.CurRotation;
        rec.Parent = p_transform.parent;
    }

    public static void Clear()
    {
        s_transforms.Clear();
        s_entities.Clear();
        s_records.Clear();
        Stepping = false;
    }

    /// <summary>Put every recorded transform back at its true simulation pose.</summary>
    public static void Restore()
    {
        EntityManager em = default;
        bool haveManager = false;
        // Backwards, because Remove moves the last record into the freed slot, and that record has
        // already been visited.
        for (int i = s_records.Count - 1; i >= 0; i--)
        {
            Record rec = s_records[i];
            if (rec.Dead || !Valid(rec, ref em, ref haveManager))
            {
                Remove(i);
                continue;
            }
            if (rec.Transform != null)
                rec.Transform.SetLocalPositionAndRotation(rec.CurPosition, rec.CurRotation);
            else
                em.SetComponentData(rec.Entity, rec.CurLocal);
        }
    }

    /// <summary>
    /// Start a simulation step: each record's current pose becomes its previous one, and writes are recorded
    /// until EndStep.
    /// </summary>
    public static void BeginStep()
    {
        // Cur still holds the true pose: Apply never changes it, and Restore has written it back.
        foreach (Record rec in s_records)
        {
            rec.PrevPosition = rec.CurPosition;
            rec.PrevRotation = rec.CurRotation;
            rec.PrevLocal = rec.CurLocal;
        }
        Stepping = true;
    }

    /// <summary>
    /// Capture each record's post-step pose.  A snap, a parent change or, unless the record is fast, a jump
    /// beyond SnapMetres makes the previous pose equal the new one, so the step is not blended.
    /// </summary>
    public static void EndStep()
    {
        // Cleared first, so nothing touched after this point is recorded.
        Stepping = false;
        EntityManager em = default;
        bool haveManager = false;
        for (int i = s_records.Count - 1; i >= 0; i--)
        {
            Record rec = s_records[i];
            if (rec.Dead || !Valid(rec, ref em, ref haveManager))
            {
                Remove(i);
                continue;
            }
            if (rec.Transform != null)
            {
                Transform t = rec.Transform;
                t.GetLocalPositionAndRotation(out rec.CurPosition, out rec.CurRotation);
                // Compared squared: a jump over 50 m, 2500 m², snaps.
                if (rec.Snap || t.parent != rec.Parent || (!rec.Fast && (rec.CurPosition - rec.PrevPosition).sqrMagnitude > SnapMetres * SnapMetres))
                {
                    rec.PrevPosition = rec.CurPosition;
                    rec.PrevRotation = rec.CurRotation;
                }
                rec.Parent = t.parent;
            }
            else
            {
                // Entity records snap only on request; they have no distance or parent check.
                rec.CurLocal = em.GetComponentData<LocalTransform>(rec.Entity);
                if (rec.Snap)
                    rec.PrevLocal = rec.CurLocal;
            }
            rec.Snap = false;
        }
    }

    /// <summary>
    /// Blend every recorded transform between its two simulation states, the interpolation factor being the
    /// fractional part of the elapsed time since the last step.
    /// </summary>
    public static void Apply(float p_alpha)
    {
        EntityManager em = default;
        bool haveManager = false;
        for (int i = s_records.Count - 1; i >= 0; i--)
        {
            Record rec = s_records[i];
            if (rec.Dead || !Valid(rec, ref em, ref haveManager))
            {
                Remove(i);
                continue;
            }
            if (rec.Transform != null)
            {
                // Position uses LerpUnclamped, so an alpha above 1 extrapolates; Quaternion.Slerp
                // clamps alpha to 0..1.
                rec.Transform.SetLocalPositionAndRotation(
                    Vector3.LerpUnclamped(rec.PrevPosition, rec.CurPosition, p_alpha),
                    Quaternion.Slerp(rec.PrevRotation, rec.CurRotation, p_alpha));
                continue;
            }
            // Starts from CurLocal so scale is taken from the current pose, not blended.
            LocalTransform lt = rec.CurLocal;
            lt.Position = Vector3.LerpUnclamped(rec.PrevLocal.Position, rec.CurLocal.Position, p_alpha);
            lt.Rotation = Quaternion.Slerp(rec.PrevLocal.Rotation, rec.CurLocal.Rotation, p_alpha);
            em.SetComponentData(rec.Entity, lt);
        }
    }

    // Whether the record still refers to a live transform, or to an existing entity with a LocalTransform.
    private static bool Valid(Record p_record, ref EntityManager p_manager, ref bool p_haveManager)
    {
        if (p_record.Entity == Entity.Null)
            return p_record.Transform != null;
        if (!p_haveManager)
        {
            // The manager is fetched only once an entity record is met, and then reused for the
            // rest of the pass.
            p_manager = ShapeEntities.Manager;
            p_haveManager = true;
        }
        return p_manager.Exists(p_record.Entity) && p_manager.HasComponent<LocalTransform>(p_record.Entity);
    }

    private static void Remove(int p_index)
    {
        Record rec = s_records[p_index];
        if (rec.Entity == Entity.Null)
        {
            Record tracked;
            // Removes the map entry only if it still points at this record; a transform touched
            // again after Untrack has a newer record under the same key.
            if (s_transforms.TryGetValue(rec.Transform, out tracked) && tracked == rec)
                s_transforms.Remove(rec.Transform);
        }
        else
        {
            Record tracked;
            if (s_entities.TryGetValue(rec.Entity, out tracked) && tracked == rec)
                s_entities.Remove(rec.Entity);
        }
        // Swap with last: O(1), but record order is not kept.
        s_records[p_index] = s_records[s_records.Count - 1];
        s_records.RemoveAt(s_records.Count - 1);
    }
}
