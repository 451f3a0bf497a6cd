/*
 * Loads a vehicle or mech shape and turns it into Unity meshes. Load reads the file metadata,
 * rewinds, chooses the 3DFX or DOS decoder from the data and the archive version, and copies that
 * decoder's RawMeshes and Meshes. MWMesh.Process converts one raw mesh into a single Unity Mesh:
 * it scales positions and UVs, rebuilds vertex normals by averaging neighbouring polygon normals
 * within 30 degrees, and fan-triangulates polygons into one submesh per texture, material and
 * color key. Each submesh comes back as an MWMeshObject that shares the same Mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace MWImporter
{
    /// <summary>
    /// Mech or vehicle mesh, 3DFX or DOS WTB layout; autodetected
    /// </summary>
    public class MWMeshFile : MWFileBase
    {
        public MWMesh[] RawMeshes { get; set; }
        public MWMeshObject[] Meshes { get; set; }
        public byte TextureID { get; private set; }
        public byte MaterialID { get; private set; }
        public static string SupportedExtensions { get { return "WTB"; } }
        public bool CardLayout { get; private set; }

        /// <summary>
        /// indices point into the owning MWMesh's Vertices. textureID packs the texture number in
        /// its high byte and the material in its low byte, which Process splits apart.
        /// </summary>
        public struct MWPolygon
        {
            public byte unk0;
            public ushort textureID;
            public short[] indices;
            public bool hasColor;
            public Color32 color;
        }

        /// <summary>
        /// Integer positions in source units, divided by 100 in Process. u and v are divided by 64.
        /// </summary>
        public struct MWVertex
        {
            public int x;
            public int y;
            public int z;
            public short u;
            public short v;
            public Vector3 normal;
        }

        // Assembles an array of mesh objects from the polygons of a raw mesh
        public struct MWMesh
        {
            public MWPolygon[] Polygons { get; set; }
            public MWVertex[] Vertices { get; set; }
            public int LODIndex { get; set; }

            public struct TriangleHash
            {
                public Vector3 vertex1;
                public Vector3 vertex2;
                public Vector3 vertex3;
            }

            public MWMesh(MWVertex[] vertices, MWPolygon[] polygons, int lodIndex = 0) {
                Vertices = vertices;
                Polygons = polygons;
                LODIndex = lodIndex;
            }

            /// <summary>
            /// Returns one MWMeshObject per distinct polygon key. All of them reference the same
            /// new Mesh and differ only in subMesh index.
            /// </summary>
            public MWMeshObject[] Process() {
                Dictionary<long, MWMeshObject> meshObjects = new Dictionary<long, MWMeshObject>();

                // Generate mesh
                Mesh mesh = new Mesh();

                // Convert vertices to Unity coordinate system
                Vector3[] vertices = new Vector3[Vertices.Length];
                Vector2[] uvs = new Vector2[Vertices.Length];
                float unit = 64;
                for (int i = 0; i < Vertices.Length; i++) {
                    // e.g. x = 250 becomes 2.5, and u = 32 becomes 0.5.
                    vertices[i] = new Vector3(Vertices[i].x / 100f, Vertices[i].y / 100f, Vertices[i].z / 100f);
                    uvs[i] = new Vector2(Vertices[i].u / unit, Vertices[i].v / unit);
                }

                // Calculate normal angle tolerance
                // Normals might be very badly defined (normals of the Visigoth are all over the place, should be flat shaded)
                // So recalculate per-vertex normals
                // Using procedure from http://answers.unity3d.com/questions/894288/recalculate-normals-smoothing-angle.html
                float tolerance = 30f, tolerance2 = Mathf.Cos(tolerance * Mathf.Deg2Rad);
                // Unit normal per polygon. tolerance2 is cos 30° ≈ 0.866, the smallest dot product
                // at which a neighbour still counts as smooth.
                Vector3[] polyNormals = new Vector3[Polygons.Length];
                // Keyed by exact position rather than index, so separate vertices at the same
                // point share one polygon list and are smoothed together.
                Dictionary<Vector3, List<int>> vertexPolys = new Dictionary<Vector3, List<int>>();

                for (int i=0;i<Polygons.Length;i++)
                {
                    var indices = Polygons[i].indices;

                    // https://answers.unity.com/questions/383804/calculate-uv-coordinates-of-3d-point-on-plane-of-m.html
                    Vector3 f = Vector3.zero;
                    // Sums cross products over the fan of triangles from the first index. A
                    // polygon with fewer than three indices keeps a zero normal.
                    for (int j = 2; j < indices.Length; j++ ) {
                        var u = vertices[indices[0]];
                        f += Vector3.Cross(vertices[indices[j]] - u, vertices[indices[j - 1]] - u);
                    }

                    polyNormals[i] = f.normalized;

                    // Fill array of vertex polygons
                    foreach (short vertExternalIndex in indices) {
                        List<int> vertexPolyList;
                        if (!vertexPolys.TryGetValue(vertices[vertExternalIndex], out vertexPolyList)) {
                            vertexPolys.Add(vertices[vertExternalIndex], vertexPolyList = new List<int>());
                        }
                        // Polygons are visited in increasing order, so checking only the last
                        // entry is enough to skip a position that repeats within one polygon.
                        if (vertexPolyList.Count == 0 || vertexPolyList[vertexPolyList.Count - 1] != i)
                            vertexPolyList.Add(i);
                    }
                }

                List<Vector3> meshVertices = new List<Vector3>();
                List<Vector2> meshUVs = new List<Vector2>();
                List<Vector3> meshNormals = new List<Vector3>();

                Dictionary<long, List<int>> submeshes = new Dictionary<long, List<int>>();

                // Create polygons
                for (int i = 0; i < Polygons.Length; i++)
                {
                    MWPolygon poly = Polygons[i];

                    // e.g. textureID 0x0345 has low byte 0x45, and 0x45 & 0xF0 = 0x40, so such a
                    // polygon with hasColor counts as colored.
                    bool isColored = poly.hasColor && (poly.textureID & 0xF0) == 0x40;

                    // Uncolored polygons are keyed by textureID alone. Colored ones add RGB above
                    // it (red in bits 16–23, green 24–31, blue 32–39), so textureID 0x0140 in pure
                    // red gives 0xFF0140 and each color gets its own submesh.
                    long polyKey = isColored ? poly.textureID | (long)((uint)poly.color.r | ((uint)poly.color.g <<8) | ((uint)poly.color.b << 16)) << 16 : poly.textureID;

                    // Add to the mesh objects dictionary
                    if (!submeshes.ContainsKey(polyKey)) {
                        MWMeshObject obj = new MWMeshObject();
                        // e.g. 0x0345 splits into texture 3 and material 0x45.
                        obj.textureID = (byte)(poly.textureID >> 8);
                        obj.materialID = (byte)(poly.textureID & 0xFF);
                        obj.mesh = mesh;
                        // Assigned in order of first appearance, 0, 1, 2 and so on, matching the
                        // submesh count set later.
                        obj.subMesh = meshObjects.Count;
                        obj.hasColor = isColored;
                        obj.color = poly.color;
                        // Only keys whose low byte has the high nibble 0x20 collect outlines: one
                        // array of vertex positions per polygon.
                        obj.outlines = (poly.textureID & 0xF0) == 0x20 ? new List<Vector3[]>() : null;
                        meshObjects.Add(polyKey, obj);
                        submeshes.Add(polyKey, new List<int>());
                    }

                    // Add outline to material info, if present
                    if (meshObjects[polyKey].outlines != null) {
                        Vector3[] outline = new Vector3[poly.indices.Length];
                        for (int v = 0; v < outline.Length; v++) {
                            outline[v] = vertices[poly.indices[v]];
                        }
                        meshObjects[polyKey].outlines.Add(outline);
                    }

                    var currentVertex = meshVertices.Count; // Mesh.vertexCount updates only when the vertex list is assigned to the mesh
                    // Every polygon gets its own copies of its vertices, so one position can carry
                    // a different normal in each polygon and sharp edges stay hard.
                    foreach(short vert in poly.indices) {
                        // Average normal of the polygon itself and all other polygons that share this vertex
                        // Skips polygons across sharp edges
                        Vector3 vertNormal = Vector3.zero;
                        foreach (int sharedPoly in vertexPolys[vertices[vert]]) {
                            // The polygon's own normal always counts. A neighbour counts only if
                            // its normal lies within 30 degrees.
                            if (sharedPoly == i || Vector3.Dot(polyNormals[i], polyNormals[sharedPoly]) >= tolerance2)
                                vertNormal += polyNormals[sharedPoly];
                        }
                        meshVertices.Add(vertices[vert]);
                        meshUVs.Add(uvs[vert]);
                        meshNormals.Add(vertNormal.normalized);
                    }
                    // e.g. a quad starting at c gives triangles (c, c+2, c+1) and (c, c+3, c+2),
                    // the same winding as the normal computation.
                    for (int i1 = 2; i1 < poly.indices.Length; i1++) {
                        submeshes[polyKey].Add(currentVertex); submeshes[polyKey].Add(currentVertex + i1); submeshes[polyKey].Add(currentVertex + i1 - 1);
                    }
                }

                // 16-bit indices reach only vertex 65535. The format must change before vertices
                // and triangles are set.
                if (meshVertices.Count > 65535)
                    mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(meshVertices);
                mesh.SetUVs(0, meshUVs);
                mesh.SetNormals(meshNormals);

                // Keeps at least one submesh, even for a mesh without polygons.
                mesh.subMeshCount = Mathf.Max(1, meshObjects.Count);

                foreach (var submesh in meshObjects)
                {
                    var triangles = submeshes[submesh.Key];

                    mesh.SetTriangles(triangles, submesh.Value.subMesh);
                }

                mesh.RecalculateBounds();
                // Tangents are derived from the normals and UVs set above, so this must run after
                // them.
                mesh.RecalculateTangents();

                return meshObjects.Values.ToArray();
            }
        }

        // Container for MWMesh processing output
        public struct MWMeshObject
        {
            // Decoder reference
            public byte textureID;
            public byte materialID;

            // Mesh segment
            public Mesh mesh;
            public int subMesh;

            // Extra info
            public bool hasColor;
            public Color32 color;
            public List<Vector3[]> outlines;
        }

        public override void Load(BinaryReader br)
        {
            MWArchive archive = MWArchive.Loading;
            long start = br.BaseStream.Position;

            LoadFileMetaData(br);

            // Rewinds so the chosen decoder reads the shape from its start, since the metadata
            // read moved the position.
            br.BaseStream.Seek(start, SeekOrigin.Begin);
            bool s = WtbShape.CardLayout(Data, archive.Version == MWArchive.ArchiveVersion.MW_3DFX);
            CardLayout = s;
            // A shape that fits neither layout leaves RawMeshes and Meshes unset.
            if (!WtbShape.FitsAny(Data)) {
                Debug.LogWarning("Shape " + Name + " reads in neither WTB layout (" + (Data?.Length ?? 0) + " bytes); skipped");
                return;
            }
            // CardLayout false selects the DOS decoder and true the 3DFX decoder. Both read from
            // the same rewound reader.
            if (!s) {
                MWDOSMesh dosMesh = new MWDOSMesh();
                dosMesh.Load(br);
                RawMeshes = dosMesh.RawMeshes;
                Meshes = dosMesh.Meshes;
                return;
            }
            MW3DFXMesh fxMesh = new MW3DFXMesh();
            fxMesh.Load(br);
            RawMeshes = fxMesh.RawMeshes;
            Meshes = fxMesh.Meshes;
        }
    }
}
