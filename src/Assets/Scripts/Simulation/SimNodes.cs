/*
 * Keeps one SimNode per Transform in a static registry. Build fills it from every descendant of a
 * root (the root itself excluded) and from each extra Transform together with its descendants; Of
 * also creates nodes lazily on any later lookup. Of always creates a Transform's parent node
 * first, so parent links point at registered nodes. Reset empties the registry, re-arms the miss
 * warning and increments Version.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The positioned scene tree the mechs hang off, one <see cref="SimNode"/> per Transform.
/// </summary>
public static class SimNodes
{
    private static readonly Dictionary<Transform, SimNode> s_nodes = new Dictionary<Transform, SimNode>();

    private static bool s_built;

    /// <summary>
    /// Counts lookups that missed after Build, so the warning below is printed at most ten times
    /// between Resets.
    /// </summary>
    private static int s_misses;

    public static int Version;

    /// <summary>Clears the registry along with the Transforms it was keyed on.</summary>
    public static void Reset()
    {
        s_nodes.Clear();
        s_built = false;
        s_misses = 0;
        Version++;
    }

    public static void Build(Transform p_root, IEnumerable<Transform> p_extra = null)
    {
        if (p_root != null)
        {
            foreach (Transform t in p_root.GetComponentsInChildren<Transform>(true))
            {
                if (t != p_root)
                {
                    Of(t);
                }
            }
        }

        if (p_extra != null)
        {
            foreach (Transform t in p_extra)
            {
                if (t == null)
                {
                    continue;
                }

                foreach (Transform c in t.GetComponentsInChildren<Transform>(true))
                {
                    Of(c);
                }
            }
        }

        s_built = true;
    }

    public static int Count => s_nodes.Count;

    public static IEnumerable<SimNode> All => s_nodes.Values;

    public static bool TryGet(Transform p_transform, out SimNode p_node) =>
        s_nodes.TryGetValue(p_transform, out p_node);

    public static SimNode Of(Transform p_transform)
    {
        if (p_transform == null)
        {
            return null;
        }

        if (s_nodes.TryGetValue(p_transform, out SimNode existing))
        {
            return existing;
        }

        // The && short-circuits, so misses before Build neither warn nor count.
        if (s_built && s_misses++ < 10)
        {
            Debug.LogWarning($"[SimNodes] {p_transform.name}: no node after loading (read from its Transform)");
        }

        Transform root = SimShapeObject.Root;
        Transform parent = p_transform.parent;
        // A parent gets a node, built recursively, only if it is neither Root nor an ancestor of
        // Root; the chain therefore stops below Root.
        SimNode parentNode = parent != null && parent != root && (root == null || !root.IsChildOf(parent))
            ? Of(parent)
            : null;

        // A node is orphaned when its parent is not Root but got no node, such as a null parent
        // while Root is set, or a parent above Root. With no Root and no parent, both are null and
        // the node is not orphaned.
        bool orphaned = parent != root && parentNode == null;
        var node = new SimNode(p_transform, parentNode, orphaned);
        node.Capture();
        s_nodes[p_transform] = node;
        return node;
    }

    public static FixVec Units(Transform p_transform) => Of(p_transform).World.Translation;

    public static SimPose World(Transform p_transform) => Of(p_transform).World;
}
