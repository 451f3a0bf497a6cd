using System.Collections.Generic;
using MWImporter;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds a Unity mesh from one shape of a .wtb.
///
/// A shape's faces have no material of their own. Each resolves, from the affiliation they
/// are drawn with, either a colour or a texture cycling through animation frames. All colour
/// faces share one submesh whose texture holds one pixel per distinct colour; each distinct
/// animation becomes a submesh of its own.
/// </summary>
public static class ShapeMesh {
    private sealed class Part {
        public Material Material;
        public readonly List<int> Triangles = new List<int>();
    }

    /// <returns>the submeshes' materials in mesh order; the caller must not swap or destroy them.</returns>
    public static Mesh Build(PrjFile p_prj, WtbShape p_shape, int p_affiliation, ShapeMaterials p_materials, out Material[] p_used) {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var parts = new Dictionary<int, Part>();

        // Colour faces share one palette texture; each face's UVs are pointed at its colour's
        // pixel once the strip is complete.
        var strip = new List<Color32>();
        var stripFaces = new List<(int Start, int Count, int Slot)>();

        int realCount = p_shape.Vertices.Length;
        // When flag 0x2000 is set, the last vertex is excluded, and any index at or past it reads
        // vertex 0 instead.
        int extra = (p_shape.Flags & 0x2000) != 0 ? 1 : 0;
        int real = realCount - extra;

        foreach (var face in p_shape.Faces) {
            // A face needs at least three indices to form a triangle.
            if (face.Indices.Length < 3) continue;
            var colors = FaceColors.Resolve(p_prj, face, p_affiliation);
            if (colors.Kind == FaceColors.Kind.None) continue;

            int key;
            Vector2 textureSize = Vector2.one;
            if (colors.Kind == FaceColors.Kind.Texture) {
                // This packs the key the same way as ShapeMaterials. Colour faces use -1 instead.
                key = colors.Animation | (colors.Transparent ? 0x1000 : 0);
                var frame = AnimatedTextures.FrameSize(p_prj, colors.Animation);
                // UVs are in texels and are divided by the frame size, so U 32 on a 64-wide frame
                // becomes 0.5.
                textureSize = new Vector2(frame.x, frame.y);
                if (!parts.ContainsKey(key)) parts[key] = new Part { Material = p_materials.ForAnimation(colors.Animation, colors.Transparent) };
            } else {
                key = -1;
                if (!parts.ContainsKey(key)) parts[key] = new Part();
            }

            // Vertices are copied per face, so each face keeps its own UVs, and colour faces can
            // later be repointed alone.
            int v0 = vertices.Count;
            foreach (var index in face.Indices) {
                var v = p_shape.Vertices[index >= real ? 0 : index];
                // Positions are divided by 100, so 250 becomes 2.5.
                vertices.Add(new Vector3(v.X, v.Y, v.Z) / 100f);
                normals.Add(-new Vector3((float)v.NormalX, (float)v.NormalY, (float)v.NormalZ));
                // V is flipped.
                uvs.Add(new Vector2(v.U / textureSize.x, 1f - v.V / textureSize.y));
            }

            if (colors.Kind == FaceColors.Kind.Color) {
                int slot = strip.IndexOf(colors.Color);
                if (slot < 0) {
                    slot = strip.Count;
                    strip.Add(colors.Color);
                }
                stripFaces.Add((v0, face.Indices.Length, slot));
            }

            var triangles = parts[key].Triangles;
            // This is a fan from the first vertex with reversed winding, giving n-2 triangles. A
            // quad gives (0,2,1) and (0,3,2).
            for (int i = 2; i < face.Indices.Length; i++) {
                triangles.Add(v0);
                triangles.Add(v0 + i);
                triangles.Add(v0 + i - 1);
            }
        }

        // One pixel per distinct colour, each face placed at its own, sampled at the pixel's
        // centre so that neighbouring colours do not mix in.
        if (strip.Count > 0) {
            var texture = new Texture2D(strip.Count, 1, TextureFormat.RGBA32, false) { name = $"{p_shape.Name} colors" };
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(strip.ToArray());
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // parts[-1] always exists here, because every colour face created it.
            parts[-1].Material = p_materials.ForColors(texture);

            foreach (var (start, count, slot) in stripFaces) {
                // With 4 colours, slot 1 samples u = 1.5 / 4 = 0.375.
                var uv = new Vector2((slot + 0.5f) / strip.Count, 0.5f);
                for (int i = 0; i < count; i++) uvs[start + i] = uv;
            }
        }

        var mesh = new Mesh {
            name = p_shape.Name
        };
        // More than 65535 vertices cannot be addressed by 16-bit indices.
        if (vertices.Count > ushort.MaxValue) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = parts.Count;
        p_used = new Material[parts.Count];
        int slotIndex = 0;
        // Submeshes and p_used are filled from the same enumeration, so their orders match. With
        // no faces, both are empty.
        foreach (var part in parts.Values) {
            mesh.SetTriangles(part.Triangles, slotIndex);
            p_used[slotIndex] = part.Material;
            slotIndex++;
        }
        mesh.RecalculateBounds();
        // Tangents need the normals and UVs, which are already set above.
        mesh.RecalculateTangents();
        return mesh;
    }
}
