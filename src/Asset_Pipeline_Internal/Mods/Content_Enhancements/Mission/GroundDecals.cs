/*
 * Handles the decal faces in a mesh in one of two ways. UpFacingOnly keeps only the upward-facing
 * triangles of each decal group. Strip empties those groups and adds projectors in their place.
 * Both make a copy of the mesh only when at least one decal group is in range. If no group
 * qualifies, the caller gets back the same mesh it passed in. Strip builds projectors from the
 * triangles of the unmodified mesh. One material is cached per source texture and reused across
 * calls and meshes.
 */
using System.Collections.Generic;
using System.Linq;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Decal faces (texture 56, material 156) turned into HDRP decal projectors on the ground.
/// </summary>
public static class GroundDecals
{
   /// <summary>
   /// A group is a decal only when both its texture id and its material id match these values.
   /// </summary>
   public const int TextureId = 56;
   public const int MaterialId = 156;

   /// <summary>Projector thickness.</summary>
   private const float Depth = 2f;

   /// <summary>
   /// Maps each source texture to its decal material. The shader is also looked up once and then
   /// kept.
   /// </summary>
   private static readonly Dictionary<Texture2D, Material> s_materials = new Dictionary<Texture2D, Material>();
   private static Shader s_shader;

   public static bool IsDecal(int p_textureId, int p_matId) { return p_textureId == TextureId && p_matId == MaterialId; }

   /// <summary>A copy of the mesh showing every decal group's top surface only.</summary>
   public static Mesh UpFacingOnly(Mesh p_mesh, MWMeshFile.MWMeshObject[] p_groups)
   {
      // The result starts as the input mesh and is cloned when the first decal group is found.
      // Later groups reuse that clone.
      Mesh mesh = p_mesh;
      Vector3[] vertices = null;
      foreach (MWMeshFile.MWMeshObject group in p_groups)
      {
         // Groups whose submesh index is past the mesh's submesh count are skipped.
         if (!IsDecal(group.textureID, group.materialID) || group.subMesh >= p_mesh.subMeshCount) continue;
         if (mesh == p_mesh)
         {
            mesh = Object.Instantiate(p_mesh);
            mesh.name = p_mesh.name;
            vertices = p_mesh.vertices;
         }
         int[] src = p_mesh.GetTriangles(group.subMesh);
         List<int> keep = new List<int>(src.Length);
         // The loop steps one triangle at a time. Any trailing indices that do not make a full
         // triangle are ignored.
         for (int t = 0; t + 2 < src.Length; t += 3)
         {
            // A triangle is dropped when the y of its edge cross product is negative. Vertical
            // triangles, where y is 0, are kept.
            if (Vector3.Cross(vertices[src[t + 1]] - vertices[src[t]],
                vertices[src[t + 2]] - vertices[src[t]]).y < 0f) continue;
            keep.Add(src[t]);
            keep.Add(src[t + 1]);
            keep.Add(src[t + 2]);
         }
         mesh.SetTriangles(keep, group.subMesh);
      }
      return mesh;
   }

   /// <summary>A copy of the mesh with the decal groups emptied; each decal group becomes projectors under the owner.</summary>
   public static Mesh Strip(Transform p_owner, Mesh p_mesh, MWMeshFile.MWMeshObject[] p_groups,
      BWDTextureContainer p_textures)
   {
      Mesh mesh = p_mesh;
      foreach (MWMeshFile.MWMeshObject group in p_groups)
      {
         if (!IsDecal(group.textureID, group.materialID) || group.subMesh >= p_mesh.subMeshCount) continue;
         if (mesh == p_mesh)
         {
            mesh = Object.Instantiate(p_mesh);
            mesh.name = p_mesh.name;
         }
         // The material comes from the cache, so decal groups that share a texture also share a
         // material.
         Material material = DecalMaterial(p_textures, group.textureID, out Vector2 fit);
         // Projectors are built from p_mesh, which still holds the decal triangles. If there is no
         // material, the group is still emptied below.
         if (material != null) AddProjectors(p_owner, p_mesh, group.subMesh, material, fit);
         // The submesh is emptied but not removed, so the submesh indices of the other groups stay
         // valid.
         mesh.SetTriangles(new int[0], group.subMesh);
      }
      return mesh;
   }

   private static Material DecalMaterial(BWDTextureContainer p_textures, int p_textureId, out Vector2 p_fit)
   {
      // p_fit is set even when the method returns null.
      p_fit = Vector2.one;
      if (!p_textures.Textures.TryGetValue(BWDTextureContainer.FaceSlot(p_textureId), out BWDTextureID bwd)
         || bwd.Frames == null || bwd.Frames.Count == 0) return null;
      Texture2D texture = TransparentFaceRules.For(AssetSource.World.Version).Texture(bwd.Frames[0]);
      if (texture == null) return null;

      // The art's logical size is stretched to cover a 64-unit tile.
      Vector2Int logical = TextureMods.LogicalSize(texture);
      // This runs only when both logical dimensions are positive; otherwise the fit stays (1,1).
      // Example: a logical size of 128×64 gives a fit of (0.5, 1).
      if (logical.x > 0 && logical.y > 0) p_fit = new Vector2(64f / logical.x, 64f / logical.y);

      // The null check also catches a cached material that has since been destroyed, so a new one
      // is built in its place.
      if (s_materials.TryGetValue(texture, out Material shared) && shared != null) return shared;
      if (s_shader == null) s_shader = Shader.Find("HDRP/Decal");
      if (s_shader == null)
      {
         Debug.LogError("GroundDecals: HDRP/Decal didn't load.");
         return null;
      }

      // A private texture instance, so point filtering and clamping leave the shared texture alone.
      Texture2D owned = Object.Instantiate(texture);
      owned.filterMode = FilterMode.Point;
      owned.wrapMode = TextureWrapMode.Repeat;
      Material material = new Material(s_shader) { name = "GroundDecal " + texture.name };
      Setup(material, owned);
      // The new material is stored in the cache and returned in the same step.
      return s_materials[texture] = material;
   }

   /// <summary>Sets up an HDRP decal material that affects albedo only.</summary>
   public static void Setup(Material p_mat, Texture p_texture)
   {
      p_mat.SetTexture("_BaseColorMap", p_texture);
      p_mat.SetColor("_BaseColor", Color.white);
      p_mat.SetFloat("_AffectAlbedo", 1f);
      p_mat.SetFloat("_AffectNormal", 0f);
      p_mat.SetFloat("_AffectAO", 0f);
      p_mat.SetFloat("_AffectMetal", 0f);
      p_mat.SetFloat("_AffectSmoothness", 0f);
      p_mat.SetFloat("_AffectEmission", 0f);
      p_mat.SetFloat("_DecalBlend", 1f);
      p_mat.enableInstancing = true;
      // This is called last, so HDRP sees the final property values.
      HDMaterial.ValidateMaterial(p_mat);
   }

   private static void AddProjectors(Transform p_owner, Mesh p_mesh, int p_subMesh, Material p_material,
      Vector2 p_fit)
   {
      // UVs are read from channel 0, and the lists are indexed by vertex number, the same as the
      // vertices.
      Vector3[] vertices = p_mesh.vertices;
      List<Vector2> uvs = new List<Vector2>();
      p_mesh.GetUVs(0, uvs);
      int[] indices = p_mesh.GetTriangles(p_subMesh);

      // Triangles are grouped into strips keyed by their first index.
      Dictionary<int, SortedSet<int>> strips = new Dictionary<int, SortedSet<int>>();
      List<int> order = new List<int>();
      // Triangles that share a first index are merged into one sorted set of vertex indices. For
      // example, (4,5,6) and (4,6,7) become the strip keyed 4 with members {4,5,6,7}.
      for (int t = 0; t + 2 < indices.Length; t += 3)
      {
         if (!strips.TryGetValue(indices[t], out SortedSet<int> strip))
         {
            strips.Add(indices[t], strip = new SortedSet<int>());
            // Strips are kept in first-seen order, which fixes the numbering of the projector
            // objects.
            order.Add(indices[t]);
         }
         strip.Add(indices[t]);
         strip.Add(indices[t + 1]);
         strip.Add(indices[t + 2]);
      }

      // Strips with the same corners are projected once, so a decal is not drawn over itself.
      HashSet<string> done = new HashSet<string>();
      int drawn = 0;
      foreach (int slot in order)
      {
         SortedSet<int> members = strips[slot];
         // Strips with fewer than three distinct vertices have no area and are skipped.
         if (members.Count < 3) continue;
         List<Vector3> corners = new List<Vector3>(members.Count);
         foreach (int member in members) corners.Add(vertices[member]);
         List<string> keyParts = new List<string>();
         // Each corner position is rounded to four decimals and the list is sorted. This way the
         // same set of corners gives the same key whatever its vertex order or indices.
         foreach (Vector3 corner in corners) keyParts.Add(corner.ToString("F4"));
         keyParts.Sort();
         if (!done.Add(string.Join("|", keyParts))) continue;
         // The strip's indices are treated as running consecutively from slot. For {4,5,6,7}, last
         // is 7, and the corners used are 4, 5 and 7.
         int last = slot + members.Count - 1;
         AddProjector(p_owner, drawn++, corners, vertices[slot], vertices[slot + 1], vertices[last],
            uvs[slot], uvs[slot + 1], uvs[last], p_material, p_fit);
      }
   }

   private static void AddProjector(Transform p_owner, int p_index, List<Vector3> p_corners,
      Vector3 p0, Vector3 p1, Vector3 p3, Vector2 t0, Vector2 t1, Vector2 t3, Material p_material,
      Vector2 p_fit)
   {
      // The two sides leaving p0 are flattened onto the XZ plane.
      Vector3 u = Flat(p1 - p0);
      Vector3 v = Flat(p3 - p0);
      // Projection stops when either side has no horizontal length.
      if (u.sqrMagnitude < 1e-10f || v.sqrMagnitude < 1e-10f) return;

      // Project along the side the UVs say is vertical.
      Vector2 a = t1 - t0;
      Vector2 b = t3 - t0;
      // The side whose UV x changes less is treated as the texture's vertical and becomes the
      // projector's up axis.
      Vector3 along = Mathf.Abs(a.x) >= Mathf.Abs(b.x) ? v : u;
      // The projector looks straight down, with its up direction set along the chosen side.
      Quaternion rotation = Quaternion.LookRotation(Vector3.down, along.normalized);
      Vector3 right = rotation * Vector3.right;
      Vector3 forward = rotation * Vector3.up;

      // This gathers the corners' bounds in the rotated frame, along with the sum of their heights
      // for an average.
      float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue, height = 0f;
      foreach (Vector3 corner in p_corners)
      {
         float x = Vector3.Dot(corner, right);
         float z = Vector3.Dot(corner, forward);
         minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
         minZ = Mathf.Min(minZ, z); maxZ = Mathf.Max(maxZ, z);
         height += corner.y;
      }
      float w = maxX - minX;
      float h = maxZ - minZ;
      // A box with no width or depth is skipped.
      if (w < 1e-5f || h < 1e-5f) return;

      // UV scale and bias solved from the corners' UVs.
      Vector2 lu = new Vector2(Vector3.Dot(u, right), Vector3.Dot(u, forward));
      Vector2 lv = new Vector2(Vector3.Dot(v, right), Vector3.Dot(v, forward));
      // Cramer's rule is used to solve for su, the U change per unit along right, and sv, the V
      // change per unit along forward, from how the two sides map onto the UV deltas a and b.
      float det = lu.x * lv.y - lv.x * lu.y;
      // A near-zero determinant means the two sides are parallel in this frame, so there is no
      // solution.
      if (Mathf.Abs(det) < 1e-10f) return;
      float su = (a.x * lv.y - b.x * lu.y) / det;
      float sv = (-a.y * lv.x + b.y * lu.x) / det;
      // p0's coordinates in the frame, where its UV is t0, act as the UV origin.
      float o0 = Vector3.Dot(p0, right);
      float o1 = Vector3.Dot(p0, forward);

      // The scale is the UV span across the box, multiplied by the fit. V is negated. Example:
      // su=0.01, w=100 and fit.x=1 give scale.x=1.
      Vector2 scale = new Vector2(su * w * p_fit.x, -sv * h * p_fit.y);
      // The bias is the UV at the box's minimum corner, with V negated in the same way.
      Vector2 bias = new Vector2((t0.x + su * (minX - o0)) * p_fit.x,
         -(t0.y + sv * (minZ - o1)) * p_fit.y);
      // The center is the box midpoint in mesh space, raised to the corners' average height.
      Vector3 center = right * ((minX + maxX) * 0.5f) + forward * ((minZ + maxZ) * 0.5f)
         + Vector3.up * (height / p_corners.Count);

      GameObject go = new GameObject("GroundDecal " + p_index);
      // Passing false leaves the local values as set, so the mesh-space center applies relative to
      // the owner.
      go.transform.SetParent(p_owner, false);
      go.transform.localPosition = center;
      go.transform.localRotation = rotation;
      DecalProjector projector = go.AddComponent<DecalProjector>();
      projector.material = p_material;
      // A zero pivot centers the box on the transform.
      projector.pivot = Vector3.zero;
      // Width and depth make up the footprint, and Depth is the thickness along the downward
      // projection axis.
      projector.size = new Vector3(w, h, Depth);
      projector.uvScale = scale;
      projector.uvBias = bias;
      projector.fadeFactor = 1f;
      projector.drawDistance = 1000000f;
      projector.affectsTransparency = false;
   }

   /// <summary>Flat footprint of a side: its height is dropped.</summary>
   private static Vector3 Flat(Vector3 p_v) { return new Vector3(p_v.x, 0f, p_v.z); }
}
