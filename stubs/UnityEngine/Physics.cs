// Stand-in for Unity's physics module, written from the game's calls: Physics queries, colliders and RaycastHit.
// Nothing is simulated; the queries test the enabled colliders of active objects by their bounds (a MeshCollider's
// mesh's box in the world). LayerMask is in Rendering.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world-space box the queries test; none for a collider without a shape.</summary>
        internal virtual bool Box(out Bounds box) { box = default; return false; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool Box(out Bounds box)
        {
            box = sharedMesh != null ? Renderer.Transformed(sharedMesh.bounds, transform.localToWorldMatrix) : default;
            return sharedMesh != null;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast, as Unity's default query mask.</summary>
        private const int DefaultRaycastLayers = ~(1 << 2);

        public static void SyncTransforms() { }

        /// <summary>The nearest collider the ray meets within the distance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = Cast(ray.origin, ray.direction, Vector3.zero, maxDistance, DefaultRaycastLayers).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Cast(origin, direction, Vector3.zero, maxDistance, layerMask))
                if (count < results.Length) results[count++] = hit;
            return count;
        }

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance, int layerMask) =>
            Cast(center, direction, Renderer.Transformed(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.Rotate(orientation)).extents, maxDistance, layerMask).ToArray();

        /// <summary>The colliders on the mask's layers whose box, grown by the swept box's half size, the line from the
        /// origin meets within the distance. A ray misses a box it starts in; a box cast takes one it starts in at
        /// distance 0, as Unity's do.</summary>
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, Vector3 grow, float maxDistance, int layerMask)
        {
            Ray ray = new Ray(origin, direction);
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0 || !collider.Box(out Bounds box)) continue;
                box.Expand(grow * 2f);
                if (box.Contains(origin))
                {
                    if (grow != Vector3.zero) yield return new RaycastHit { collider = collider, normal = -ray.direction };
                }
                else if (box.IntersectRay(ray, out float distance) && distance <= maxDistance)
                {
                    Vector3 point = ray.GetPoint(distance), normal = Vector3.zero, off = point - box.center;
                    int axis = Enumerable.Range(0, 3).OrderBy(i => Mathf.Abs(box.extents[i] - Mathf.Abs(off[i]))).First();
                    normal[axis] = Mathf.Sign(off[axis]);
                    yield return new RaycastHit { collider = collider, point = point, normal = normal, distance = distance };
                }
            }
        }
    }
}
