// Stand-in for Unity's meshes and renderers, written from the game's calls: Mesh (vertex channels, submeshes,
// bounds, normals and tangents worked out for real, Unity's checks on what is set), MeshFilter, Renderer with
// Unity's copy-on-access .material, MeshRenderer, LineRenderer, the meshes GameObject.CreatePrimitive gives, and
// the enums they use. Renderers keep what is set and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private sealed class SubMesh
        {
            internal int[] indices = new int[0];
            internal MeshTopology topology = MeshTopology.Triangles;
            internal int baseVertex;
        }

        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals;
        private Vector4[] m_Tangents;
        private Color[] m_Colors;
        private Vector4[][] m_Uvs = new Vector4[8][];
        private List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        private IndexFormat m_IndexFormat = IndexFormat.UInt16;
        private Bounds m_Bounds;

        public Mesh() { name = ""; }

        internal override Object ShallowCopy()
        {
            Mesh copy = (Mesh)base.ShallowCopy();
            copy.m_Vertices = (Vector3[])m_Vertices.Clone();
            copy.m_Normals = (Vector3[])m_Normals?.Clone();
            copy.m_Tangents = (Vector4[])m_Tangents?.Clone();
            copy.m_Colors = (Color[])m_Colors?.Clone();
            copy.m_Uvs = m_Uvs.Select(u => (Vector4[])u?.Clone()).ToArray();
            copy.m_SubMeshes = m_SubMeshes.Select(s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology, baseVertex = s.baseVertex }).ToList();
            return copy;
        }

        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be negative"); return; }
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh());
            }
        }

        // ---- vertex channels -----------------------------------------------------------------------------

        private bool Fits(int count, string channel)
        {
            if (count == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        private static T[] Resize<T>(T[] a, int n) { if (a == null || a.Length == n) return a; Array.Resize(ref a, n); return a; }

        private void PutVertices(Vector3[] v)
        {
            if (m_IndexFormat == IndexFormat.UInt16 && v.Length > 65535)
            {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices when using the 16 bit index format.");
                return;
            }
            m_Vertices = v;
            m_Normals = Resize(m_Normals, v.Length);
            m_Tangents = Resize(m_Tangents, v.Length);
            m_Colors = Resize(m_Colors, v.Length);
            for (int i = 0; i < m_Uvs.Length; i++) m_Uvs[i] = Resize(m_Uvs[i], v.Length);
        }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => PutVertices(value == null ? new Vector3[0] : (Vector3[])value.Clone()); }
        public void SetVertices(List<Vector3> inVertices) => PutVertices(inVertices.ToArray());

        public Vector3[] normals
        {
            get => m_Normals == null ? new Vector3[0] : (Vector3[])m_Normals.Clone();
            set { if (value == null || value.Length == 0) m_Normals = null; else if (Fits(value.Length, "normals")) m_Normals = (Vector3[])value.Clone(); }
        }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        private void PutUvs(int channel, Vector4[] uvs)
        {
            if (channel < 0 || channel > 7) { Debug.LogError("Mesh UV channel " + channel + " is out of range [0..7]"); return; }
            if (uvs == null || uvs.Length == 0) m_Uvs[channel] = null;
            else if (Fits(uvs.Length, "uv" + (channel == 0 ? "" : (channel + 1).ToString()))) m_Uvs[channel] = uvs;
        }
        private Vector2[] Uv2(int channel) => m_Uvs[channel] == null ? new Vector2[0] : m_Uvs[channel].Select(v => new Vector2(v.x, v.y)).ToArray();

        public Vector2[] uv { get => Uv2(0); set => PutUvs(0, value?.Select(v => (Vector4)v).ToArray()); }
        public void SetUVs(int channel, List<Vector2> uvs) => PutUvs(channel, uvs?.Select(v => (Vector4)v).ToArray());
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (m_Uvs[channel] != null) uvs.AddRange(m_Uvs[channel].Select(v => new Vector2(v.x, v.y))); }

        // ---- indices -------------------------------------------------------------------------------------

        /// <summary>Every triangle submesh's indices, baseVertex added, in submesh order.</summary>
        public int[] triangles
        {
            get => m_SubMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices.Select(i => i + s.baseVertex)).ToArray();
            set
            {
                int[] t = value ?? new int[0];
                if (!CheckIndices(t, 0, MeshTopology.Triangles, "triangles")) return;
                m_SubMeshes = new List<SubMesh> { new SubMesh { indices = (int[])t.Clone() } };
                RecalculateBounds();
            }
        }

        private bool CheckIndices(IReadOnlyList<int> indices, int baseVertex, MeshTopology topology, string what)
        {
            if (topology == MeshTopology.Triangles && indices.Count % 3 != 0)
            {
                Debug.LogError("Failed setting " + what + ". The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= m_Vertices.Length)
                {
                    Debug.LogError($"Failed setting {what}. Some indices are referencing out of bounds vertices. IndexCount: {indices.Count}, VertexCount: {m_Vertices.Length}");
                    return false;
                }
            return true;
        }

        private bool CheckSubMesh(int submesh, string what)
        {
            if (submesh >= 0 && submesh < m_SubMeshes.Count) return true;
            Debug.LogError("Failed " + what + ". Submesh index is out of bounds.");
            return false;
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            int[] t = indices ?? new int[0];
            string what = topology == MeshTopology.Triangles ? "setting triangles" : "setting indices";
            if (!CheckSubMesh(submesh, what) || !CheckIndices(t, baseVertex, topology, topology == MeshTopology.Triangles ? "triangles" : "indices")) return;
            m_SubMeshes[submesh] = new SubMesh { indices = (int[])t.Clone(), topology = topology, baseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);
        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            if (!CheckSubMesh(submesh, "getting triangles")) return new int[0];
            SubMesh s = m_SubMeshes[submesh];
            if (s.topology != MeshTopology.Triangles) return new int[0];
            return s.indices.Select(i => applyBaseVertex ? i + s.baseVertex : i).ToArray();
        }

        // ---- whole mesh ----------------------------------------------------------------------------------

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = keepVertexLayout && m_Normals != null ? new Vector3[0] : null;
            m_Tangents = keepVertexLayout && m_Tangents != null ? new Vector4[0] : null;
            m_Colors = keepVertexLayout && m_Colors != null ? new Color[0] : null;
            for (int i = 0; i < m_Uvs.Length; i++) m_Uvs[i] = keepVertexLayout && m_Uvs[i] != null ? new Vector4[0] : null;
            foreach (SubMesh s in m_SubMeshes) { s.indices = new int[0]; s.baseVertex = 0; }
            m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Tangents from the normals and the first UV channel: per-triangle UV directions summed per vertex,
        /// made orthogonal to the normal, w the bitangent's handedness.</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            Vector3[] tan = new Vector3[count], bit = new Vector3[count];
            Vector4[] uv = m_Uvs[0];
            if (uv != null)
                foreach (var (a, b, c) in Triangles())
                {
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float s1 = uv[b].x - uv[a].x, t1 = uv[b].y - uv[a].y, s2 = uv[c].x - uv[a].x, t2 = uv[c].y - uv[a].y;
                    float det = s1 * t2 - s2 * t1;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            Vector4[] result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = m_Normals != null ? m_Normals[i] : Vector3.zero;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }

        private IEnumerable<(int, int, int)> Triangles()
        {
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.topology == MeshTopology.Triangles)
                    for (int i = 0; i + 2 < s.indices.Length; i += 3)
                        yield return (s.indices[i] + s.baseVertex, s.indices[i + 1] + s.baseVertex, s.indices[i + 2] + s.baseVertex);
                else if (s.topology == MeshTopology.Quads)
                    for (int i = 0; i + 3 < s.indices.Length; i += 4)
                    {
                        int a = s.indices[i] + s.baseVertex, b = s.indices[i + 1] + s.baseVertex, c = s.indices[i + 2] + s.baseVertex, d = s.indices[i + 3] + s.baseVertex;
                        yield return (a, b, c);
                        yield return (a, c, d);
                    }
            }
        }

        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private Mesh m_Instance;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        /// <summary>The filter's own copy of its mesh, made on first access, as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = m_Instance = new Mesh(); return m_Mesh; }
                if (m_Mesh != m_Instance)
                {
                    Mesh copy = (Mesh)m_Mesh.ShallowCopy();
                    copy.ResetIdentity();
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = m_Instance = copy;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instance = value; }
        }

        internal override void OnCloned(Component original) { m_Instance = null; }
    }

    public class Renderer : Component
    {
        internal Material[] m_Materials = new Material[0];
        private HashSet<Material> m_Instances = new HashSet<Material>();
        private Dictionary<int, PropertyBag> m_Blocks = new Dictionary<int, PropertyBag>();

        public bool enabled { get; set; } = true;
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public RayTracingMode rayTracingMode { get; set; } = RayTracingMode.DynamicTransform;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        internal override void OnCloned(Component original)
        {
            m_Materials = (Material[])m_Materials.Clone();
            m_Instances = new HashSet<Material>();
            m_Blocks = m_Blocks.ToDictionary(kv => kv.Key, kv => { var b = new PropertyBag(); b.CopyFrom(kv.Value); return b; });
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        private Material Instance(int index)
        {
            Material shared = m_Materials[index];
            if (shared == null || m_Instances.Contains(shared)) return shared;
            Material copy = new Material(shared) { name = shared.name + " (Instance)" };
            m_Instances.Add(copy);
            m_Materials[index] = copy;
            return copy;
        }

        /// <summary>This renderer's own copy of its first material, made on first access, as Unity does.</summary>
        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }


        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty) { m_Blocks.Remove(materialIndex); return; }
            PropertyBag bag = new PropertyBag();
            bag.CopyFrom(properties.m_Bag);
            m_Blocks[materialIndex] = bag;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out PropertyBag bag)) dest.m_Bag.CopyFrom(bag);
        }

        /// <summary>The world-space box around what the renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                if (local.size == Vector3.zero && local.center == Vector3.zero && !HasGeometry) return new Bounds(transform.position, Vector3.zero);
                return Transformed(local, transform.localToWorldMatrix);
            }
        }

        internal virtual Bounds LocalBounds() => default;
        internal virtual bool HasGeometry => false;

        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 x = m.MultiplyVector(new Vector3(e.x, 0, 0)), y = m.MultiplyVector(new Vector3(0, e.y, 0)), z = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 ext = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        private Mesh FilterMesh => GetComponent<MeshFilter>()?.sharedMesh;
        internal override bool HasGeometry => FilterMesh != null;
        internal override Bounds LocalBounds() => FilterMesh != null ? FilterMesh.bounds : default;
    }


    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0, 0, 1) };
        private AnimationCurve m_WidthCurve = new AnimationCurve(new Keyframe(0f, 1f));

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(value, 0));
        }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value ?? new AnimationCurve(new Keyframe(0f, 1f)); }
        public float startWidth
        {
            get => m_WidthCurve.Evaluate(0f);
            set => m_WidthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth));
        }
        public float endWidth
        {
            get => m_WidthCurve.length > 0 ? m_WidthCurve.Evaluate(1f) : 1f;
            set => m_WidthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value));
        }

        internal override void OnCloned(Component original)
        {
            base.OnCloned(original);
            m_Positions = (Vector3[])m_Positions.Clone();
        }

        [Obsolete("Use startWidth, endWidth or widthCurve instead.")]
        public void SetWidth(float start, float end) => m_WidthCurve = new AnimationCurve(new Keyframe(0f, start), new Keyframe(1f, end));

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        internal override bool HasGeometry => m_Positions.Length > 0;

        /// <summary>The box around the points, grown by the widest half-width; in the transform's space.</summary>
        internal override Bounds LocalBounds()
        {
            if (m_Positions.Length == 0) return default;
            Matrix4x4 toLocal = useWorldSpace ? transform.worldToLocalMatrix : Matrix4x4.identity;
            Vector3 first = toLocal.MultiplyPoint3x4(m_Positions[0]);
            Bounds b = new Bounds(first, Vector3.zero);
            foreach (Vector3 p in m_Positions) b.Encapsulate(toLocal.MultiplyPoint3x4(p));
            float width = 0f;
            foreach (Keyframe k in m_WidthCurve.keys) width = Mathf.Max(width, Mathf.Abs(k.value));
            b.Expand(width * widthMultiplier);
            return b;
        }
    }

    /// <summary>The meshes and default material GameObject.CreatePrimitive gives (colliders are the physics part's).</summary>
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_Default;

        // Registered when the stand-in loads, before any scene can create a primitive.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Register() => Engine.PrimitiveCreated += Build;
#pragma warning restore CA2255

        private static void Build(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            if (s_Default == null) s_Default = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_Default;
        }

        private static Mesh MeshOf(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    Face(v, n, uv, t, new Vector3(0, 0, 0), Vector3.right, Vector3.up, 1, 1, 1);
                    break;
                case PrimitiveType.Plane:
                    Face(v, n, uv, t, Vector3.zero, Vector3.right, Vector3.forward, 10, 10, 10);
                    break;
                case PrimitiveType.Cube:
                    foreach (Vector3 normal in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.left, Vector3.right })
                    {
                        Vector3 up = Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up;
                        Vector3 right = Vector3.Cross(normal, up);
                        Face(v, n, uv, t, normal * 0.5f, right, up, 1, 1, 1);
                    }
                    break;
                default:
                    Lathe(v, n, uv, t, type);
                    break;
            }
            m = new Mesh { name = type.ToString() };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateTangents();
            return s_Meshes[type] = m;
        }

        /// <summary>A grid of cellsX x cellsY quads of the given size, centred on centre, its front (clockwise, as Unity
        /// draws) facing up x right.</summary>
        private static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 centre, Vector3 right, Vector3 up, float size, int cellsX, int cellsY)
        {
            Vector3 normal = Vector3.Cross(up, right).normalized;
            int start = v.Count;
            for (int y = 0; y <= cellsY; y++)
                for (int x = 0; x <= cellsX; x++)
                {
                    float u = x / (float)cellsX, w = y / (float)cellsY;
                    v.Add(centre + right * ((u - 0.5f) * size) + up * ((w - 0.5f) * size));
                    n.Add(normal);
                    uv.Add(new Vector2(u, w));
                }
            for (int y = 0; y < cellsY; y++)
                for (int x = 0; x < cellsX; x++)
                {
                    int a = start + y * (cellsX + 1) + x, b = a + 1, c = a + cellsX + 1, d = c + 1;
                    t.AddRange(new[] { a, c, d, a, d, b });
                }
        }

        /// <summary>Sphere (diameter 1), capsule and cylinder (height 2, diameter 1) as profiles turned about Y.</summary>
        private static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, PrimitiveType type)
        {
            const int around = 24;
            var profile = new List<(float r, float y, float nr, float ny)>();
            if (type == PrimitiveType.Sphere)
                for (int i = 0; i <= 16; i++) { float a = Mathf.PI * i / 16 - Mathf.PI / 2; profile.Add((0.5f * Mathf.Cos(a), 0.5f * Mathf.Sin(a), Mathf.Cos(a), Mathf.Sin(a))); }
            else if (type == PrimitiveType.Capsule)
            {
                for (int i = 0; i <= 8; i++) { float a = Mathf.PI / 2 * i / 8 - Mathf.PI / 2; profile.Add((0.5f * Mathf.Cos(a), -0.5f + 0.5f * Mathf.Sin(a), Mathf.Cos(a), Mathf.Sin(a))); }
                for (int i = 0; i <= 8; i++) { float a = Mathf.PI / 2 * i / 8; profile.Add((0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a), Mathf.Cos(a), Mathf.Sin(a))); }
            }
            else
                profile.AddRange(new[] { (0f, -1f, 0f, -1f), (0.5f, -1f, 0f, -1f), (0.5f, -1f, 1f, 0f), (0.5f, 1f, 1f, 0f), (0.5f, 1f, 0f, 1f), (0f, 1f, 0f, 1f) });
            for (int j = 0; j < profile.Count; j++)
                for (int i = 0; i <= around; i++)
                {
                    float a = 2 * Mathf.PI * i / around;
                    var p = profile[j];
                    v.Add(new Vector3(p.r * Mathf.Cos(a), p.y, p.r * Mathf.Sin(a)));
                    n.Add(new Vector3(p.nr * Mathf.Cos(a), p.ny, p.nr * Mathf.Sin(a)).normalized);
                    uv.Add(new Vector2(i / (float)around, j / (float)(profile.Count - 1)));
                }
            for (int j = 0; j < profile.Count - 1; j++)
                for (int i = 0; i < around; i++)
                {
                    int a = j * (around + 1) + i, b = a + 1, c = a + around + 1, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum RayTracingMode { Off = 0, Static = 1, DynamicTransform = 2, DynamicGeometry = 3 }
}
