/*
 * Wraps either an ECS entity or a Transform and reads and writes its pose in units: Root-local
 * coordinates scaled by 100 from Unity metres. A Transform that has a SimNode is read and written
 * through that node, and its Unity Transform is left alone. Other Transforms and entities convert
 * through Root, whose rotation is removed on reads and reapplied on writes. Each setter calls
 * Touch before writing, and hiding an object untracks it from SimInterpolation.
 */
using Unity.Entities;

using UnityEngine;

/// <summary>
/// Provides properties for positioning a transform in a scene.
/// </summary>
public sealed class SimShapeObject
{
    /// <summary>A shapes that is directly attached to an entity.</summary>
    public readonly Entity Entity;

    /// <summary>A shape that has its own transform, and is not rendered by the entity system.</summary>
    public readonly Transform Transform;

    /// <summary>
    /// Local offset of the bounding sphere; GetBounds rotates it by Rotation before adding
    /// Position.
    /// </summary>
    public Vector3 Center;

    public float Radius;

    /// <summary>
    /// Passed to SimInterpolation.Touch, and only for Transform-backed shapes.
    /// </summary>
    public bool Fast;

    /// <summary>
    /// The Transform constructor starts it from activeInHierarchy; the entity constructor leaves it
    /// false.
    /// </summary>
    public bool Shown { get; private set; }

    public SimShapeObject(Entity p_entity, Vector3 p_center, float p_radius)
    {
        Entity = p_entity;
        Center = p_center;
        Radius = p_radius;
    }

    public SimShapeObject(Transform p_transform, Vector3 p_center, float p_radius)
    {
        Transform = p_transform;
        Center = p_center;
        Radius = p_radius;
        Shown = p_transform != null && p_transform.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Also true when the Transform constructor was given null.
    /// </summary>
    private bool IsEntity => Transform == null;

    /// <summary>
    /// Divides by 100 before mapping from Root space: units (250, 0, 0) with no Root give (2.5, 0,
    /// 0).
    /// </summary>
    private static Vector3 ToUnity(Vector3 p_units)
    {
        return Root != null ? Root.TransformPoint(p_units / 100f) : p_units / 100f;
    }

    private static Vector3 ToUnits(Vector3 p_world)
    {
        return (Root != null ? Root.InverseTransformPoint(p_world) : p_world) * 100f;
    }

    /// <summary>
    /// The root's rotation, undone for every root-level reading.
    /// </summary>
    private static Quaternion RootRotation => Root != null ? Root.rotation : Quaternion.identity;

    /// <summary>
    /// Shared by every instance and also read by SimNodes.Of to decide where parent chains stop.
    /// </summary>
    public static Transform Root;

    public Vector3 Position
    {
        get
        {
            if (!IsEntity)
            {
                // A node's translation is already in units, so it is returned without the Root or
                // ×100 conversion.
                return SimNodes.TryGet(Transform, out SimNode node) ? node.World.Translation.ToFloat() : ToUnits(Transform.position);
            }

            var manager = ShapeEntities.Manager;
            // The entity's LocalTransform position is treated as world space and converted to
            // units.
            var transform = manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
            return ToUnits(transform.Position);
        }
    }

    public Quaternion Rotation
    {
        get
        {
            if (!IsEntity)
            {
                // A node's rotation is already Root-relative; otherwise Root's rotation is removed
                // from the world rotation.
                return SimNodes.TryGet(Transform, out SimNode sim)
                    ? sim.World.ToQuaternion()
                    : Quaternion.Inverse(RootRotation) * Transform.rotation;
            }

            var manager = ShapeEntities.Manager;
            var transform = manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
            return Quaternion.Inverse(RootRotation) * transform.Rotation;
        }
    }

    public Matrix4x4 WorldMatrix
    {
        get
        {
            if (!IsEntity)
            {
                // Unlike Position and Rotation, this is in Unity world space and ignores any
                // SimNode.
                return Transform.localToWorldMatrix;
            }

            Unity.Transforms.LocalTransform transform = ShapeEntities.Manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
            return Matrix4x4.TRS(transform.Position, transform.Rotation, Vector3.one * transform.Scale);
        }
    }

    public void SetPosition(Vector3 p_units)
    {
        Touch();

        if (!IsEntity)
        {
            if (SimNodes.TryGet(Transform, out SimNode node))
            {
                // Only the node moves here; the Transform itself is not written.
                node.SetWorldPosition(FixVec.FromFloat(p_units));
                return;
            }

            Transform.position = ToUnity(p_units);
            return;
        }

        var manager = ShapeEntities.Manager;
        var transform = manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
        transform.Position = ToUnity(p_units);
        manager.SetComponentData(Entity, transform);
    }

    public void SetRotation(Quaternion p_rotation)
    {
        // Reapplies Root's rotation for the non-node paths; the node path takes the Root-relative
        // p_rotation as is.
        Quaternion world = RootRotation * p_rotation;

        Touch();

        if (!IsEntity)
        {
            if (SimNodes.TryGet(Transform, out SimNode node))
            {
                // Keeps the node's translation and hands it both the 2^30 matrix and the
                // quaternion.
                node.SetWorldPose(node.World.Translation, SimRotation.FromQuaternion(p_rotation), p_rotation);
                return;
            }

            Transform.rotation = world;
            return;
        }

        var manager = ShapeEntities.Manager;
        var transform = manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
        transform.Rotation = world;
        manager.SetComponentData(Entity, transform);
    }

    public void Move(Vector3 p_units)
    {
        // Reads and writes through the same node or non-node path, so the offset is in units.
        SetPosition(Position + p_units);
    }

    public void Rotate(Vector3 p_degrees)
    {
        // Euler is multiplied on the right, so the turn happens about the object's own axes.
        SetRotation(Rotation * Quaternion.Euler(p_degrees));
    }

    public float GetBounds(out Vector3 p_center)
    {
        p_center = Position + (Rotation * Center);
        return Radius;
    }

    private void Touch()
    {
        if (IsEntity)
        {
            SimInterpolation.Touch(Entity, false, true);
        }
        else
        {
            SimInterpolation.Touch(Transform, false, true, Fast);
        }
    }

    /// <summary>
    /// Hiding untracks from SimInterpolation first; showing does not track again here.
    /// </summary>
    public void Show(bool p_shown)
    {
        Shown = p_shown;

        if (!p_shown)
        {
            if (IsEntity)
            {
                SimInterpolation.Untrack(Entity);
            }
            else
            {
                SimInterpolation.Untrack(Transform);
            }
        }

        if (!IsEntity)
        {
            if (Transform != null)
            {
                Transform.gameObject.SetActive(p_shown);
            }

            return;
        }

        var manager = ShapeEntities.Manager;
        // Shown is already updated even when the entity no longer exists.
        if (!manager.Exists(Entity))
        {
            return;
        }

        manager.SetEnabled(Entity, p_shown);
    }

    /// <summary>Takes the object out of its parent and drops it on the room root.</summary>
    public void Detach()
    {
        if (IsEntity || Transform == null)
        {
            return;
        }

        // worldPositionStays is true, so the world pose is kept while the parent changes.
        Transform.SetParent(Root, true);

        if (SimNodes.TryGet(Transform, out SimNode node))
        {
            node.Detach();
        }
    }

    /// <summary>
    /// A shape's bounding sphere, computed against its scale and local offset.
    /// </summary>
    public static float ShapeBounds(WtbShape p_shape, Vector3 p_scale, Vector3 p_offset, out Vector3 p_center)
    {
        // A null or vertex-less shape gives a zero centre and radius.
        p_center = Vector3.zero;

        if (p_shape == null || p_shape.Vertices.Length == 0)
        {
            return 0;
        }

        var points = new System.Collections.Generic.List<Vector3>(p_shape.Vertices.Length);
        foreach (WtbShape.Vertex vertex in p_shape.Vertices)
        {
            points.Add(Vector3.Scale(new Vector3(vertex.X, vertex.Y, vertex.Z), p_scale) + p_offset);
        }

        // Seeded from the last point; the loop then takes every point into account.
        var min = points[points.Count - 1];
        var max = min;
        foreach (Vector3 point in points)
        {
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }

        // The centre is the midpoint of the axis-aligned box, and the radius is the farthest
        // point's distance from it. Points (0,0,0), (2,0,0) and (0,2,0) give centre (1,1,0) and
        // radius √2.
        p_center = (max + min) * 0.5f;

        float squared = 0;
        foreach (Vector3 point in points)
        {
            squared = Mathf.Max(squared, (point - p_center).sqrMagnitude);
        }

        return Mathf.Sqrt(squared);
    }
}
