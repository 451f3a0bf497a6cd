using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Find the ground height of the terrain at an x,z position in world space.
/// 
/// Reads the terrain meshes straight from the scene, so designer tweaks to the terrain
/// show up immediately: no map data copied over.
/// </summary>
public sealed class TerrainHeight
{
  /// <summary>
  /// Start the rays this far above the feet, so a foot that has sunk into the ground is still found. 10 m.
  /// </summary>
  private const long RayLift = 655360;

  /// <summary>
  /// How many faces a quadtree leaf may hold, before the cell is split further.
  /// </summary>
  private const int LeafFaces = 25;

  private static readonly FixVec Up = new(0, 65536, 0);

  private static long diagNodes;

  public FixVec GroundNormal { get; private set; }

  private readonly List<Shape> shapes = new();
  private readonly Transform root;

  public TerrainHeight(SceneModel p_world)
  {
    root = p_world.transform;

    foreach ((Transform l_mesh, int l_kind, bool l_moving) in
             p_world.GroundShapes())
    {
      if (l_kind != 0 && l_kind != 5)
      {
        continue;
      }

      List<MeshFilter> l_filters = Filters(l_mesh);
      if (l_filters.Count == 0)
      {
        continue;
      }

      Shape l_shape = new()
      {
        Kind = l_kind,
        Filters = l_filters,
      };

      System.Diagnostics.Stopwatch l_timer = System.Diagnostics.Stopwatch.StartNew();
      // The counter is static and is reset here, so the logged count covers this shape only.
      diagNodes = 0;
      if (l_kind == 0)
      {
        UpdateBox(l_shape);
      }
      else
      {
        // Kind 5 shapes are kept only when l_moving is set.
        if (!l_moving)
        {
          continue;
        }

        BuildQuadtree(l_shape);
      }

      shapes.Add(l_shape);

      int l_faces = 0;
      foreach (MeshFilter l_filter in l_filters)
      {
        l_faces += l_filter.sharedMesh.triangles.Length / 3;
      }

      // A flat shape has no Root, so the nullable arithmetic gives null and its box prints empty.
      Debug.Log($"[TerrainDiag] {l_mesh.name} kind={l_kind} filters={l_filters.Count} faces={l_faces} nodes={diagNodes} " +
                $"box=({(l_shape.Root?.MaxX - l_shape.Root?.MinX) / 65536}" +
                $" x {(l_shape.Root?.MaxZ - l_shape.Root?.MinZ) / 65536})" +
                $" {l_timer.ElapsedMilliseconds} ms");
    }
  }

  /// <summary>
  /// How many shapes were found. For diagnostics.
  /// </summary>
  public int ShapeCount => shapes.Count;

  /// <summary>
  /// The mesh filters that make up a shape: the one on the parent object itself, and the one on every direct child
  /// that has no <see cref="UseMesh" />.
  /// </summary>
  private static List<MeshFilter> Filters(Transform p_mesh)
  {
    List<MeshFilter> l_filters = new();

    if (p_mesh.TryGetComponent(out MeshFilter l_own) && l_own.sharedMesh != null)
    {
      l_filters.Add(l_own);
    }

    foreach (Transform l_child in p_mesh)
    {
      // Children carrying UseMesh are left out. Only direct children are looked at, not deeper
      // ones.
      if (l_child.GetComponent<UseMesh>() != null)
      {
        continue;
      }

      if (l_child.TryGetComponent(out MeshFilter l_filter) && l_filter.sharedMesh != null)
      {
        l_filters.Add(l_filter);
      }
    }

    return l_filters;
  }

  /// <summary>
  /// From a transform's local space to map units, relative to the world root, with every vertex multiplied by 100.
  /// </summary>
  private Matrix4x4 ToUnits(Transform p_transform) =>
      Matrix4x4.Scale(Vector3.one * 100f)
      * root.worldToLocalMatrix
      * p_transform.localToWorldMatrix;

  private static FixVec Min(FixVec p_a, FixVec p_b) =>
      new(
          System.Math.Min(p_a.X, p_b.X),
          System.Math.Min(p_a.Y, p_b.Y),
          System.Math.Min(p_a.Z, p_b.Z));

  private static FixVec Max(FixVec p_a, FixVec p_b) =>
      new(
          System.Math.Max(p_a.X, p_b.X),
          System.Math.Max(p_a.Y, p_b.Y),
          System.Math.Max(p_a.Z, p_b.Z));

  /// <summary>
  /// The bounding box of a flat shape, rebuilt only when its pose has changed.
  /// </summary>
  private void UpdateBox(Shape p_shape)
  {
    if (p_shape.Local == null)
    {
      p_shape.Local = new FixVec[p_shape.Filters.Count][];
      p_shape.LocalTriangles = new int[p_shape.Filters.Count][];
      p_shape.LocalMirrored = new bool[p_shape.Filters.Count];

      for (int l_index = 0; l_index < p_shape.Filters.Count; l_index++)
      {
        p_shape.LocalTriangles[l_index] = p_shape.Filters[l_index].sharedMesh.triangles;
        // Mirroring is taken once, when the cache is first filled.
        p_shape.LocalMirrored[l_index] = ToUnits(p_shape.Filters[l_index].transform).determinant < 0;

        Vector3[] l_vertices = p_shape.Filters[l_index].sharedMesh.vertices;
        p_shape.Local[l_index] = new FixVec[l_vertices.Length];
        for (int l_vertex = 0; l_vertex < l_vertices.Length; l_vertex++)
        {
          p_shape.Local[l_index][l_vertex] = FixVec.FromFloat(l_vertices[l_vertex] * 100f);
        }
      }
    }

    SimPose l_pose = SimNodes.World(p_shape.Filters[0].transform);
    // Only the pose of the first mesh is compared, so a move of another part on its own does not
    // rebuild the box.
    if (p_shape.BoxBuilt && l_pose.Equals(p_shape.Pose))
    {
      return;
    }

    p_shape.Pose = l_pose;
    p_shape.BoxBuilt = true;

    // If the shape has no vertices, the box stays inverted and the x/z test then rejects every
    // spot.
    FixVec l_min = new(long.MaxValue, long.MaxValue, long.MaxValue);
    FixVec l_max = new(long.MinValue, long.MinValue, long.MinValue);

    for (int l_part = 0; l_part < p_shape.Filters.Count; l_part++)
    {
      SimPose l_partPose = SimNodes.World(p_shape.Filters[l_part].transform);
      foreach (FixVec l_point in p_shape.Local[l_part])
      {
        FixVec l_world = l_partPose.TransformPoint(l_point);
        l_min = Min(l_min, l_world);
        l_max = Max(l_max, l_world);
      }
    }

    p_shape.BoxMin = l_min;
    p_shape.BoxMax = l_max;
  }

  /// <summary>
  /// Gather the faces of every mesh of the shape in map units, and cut them into a quadtree.
  /// </summary>
  private void BuildQuadtree(Shape p_shape)
  {
    List<FixVec> l_vertices = new();
    List<int> l_triangles = new();

    foreach (MeshFilter l_filter in p_shape.Filters)
    {
      Matrix4x4 l_matrix = ToUnits(l_filter.transform);
      Mesh l_mesh = l_filter.sharedMesh;
      int l_first = l_vertices.Count;

      foreach (Vector3 l_vertex in l_mesh.vertices)
      {
        l_vertices.Add(FixVec.FromFloat(l_matrix.MultiplyPoint3x4(l_vertex)));
      }

      bool l_mirrored = l_matrix.determinant < 0;
      int[] l_source = l_mesh.triangles;
      // A trailing index count that is not a multiple of three is dropped.
      for (int l_index = 0; l_index + 2 < l_source.Length; l_index += 3)
      {
        // Offset past the vertices already added from earlier meshes of this shape.
        l_triangles.Add(l_first + l_source[l_index]);
        // A mirroring transform reverses the winding, so the second and third indexes are swapped
        // to keep UnitCross facing the same way as for unmirrored meshes. The first index stays
        // put, so fans still group by their first vertex.
        l_triangles.Add(l_first + l_source[l_mirrored ? l_index + 2 : l_index + 1]);
        l_triangles.Add(l_first + l_source[l_mirrored ? l_index + 1 : l_index + 2]);
      }
    }

    BuildQuadtreeFrom(p_shape, l_vertices, l_triangles);
  }

  /// <summary>
  /// Cut whatever faces this shape has into quadtree cells, and keep the normal of each triangle.
  /// </summary>
  private static void BuildQuadtreeFrom(Shape p_shape, List<FixVec> p_vertices, List<int> p_triangles)
  {
    if (p_vertices.Count == 0)
    {
      return;
    }

    p_shape.Vertices = p_vertices.ToArray();
    p_shape.Triangles = p_triangles.ToArray();

    p_shape.Normals = new FixVec[p_shape.Triangles.Length / 3];
    for (int l_triangle = 0; l_triangle < p_shape.Normals.Length; l_triangle++)
    {
      FixVec l_a = p_shape.Vertices[p_shape.Triangles[l_triangle * 3]];
      FixVec l_b = p_shape.Vertices[p_shape.Triangles[(l_triangle * 3) + 1]];
      FixVec l_c = p_shape.Vertices[p_shape.Triangles[(l_triangle * 3) + 2]];
      p_shape.Normals[l_triangle] = UnitCross(l_b - l_a, l_c - l_a);
    }

    // One polygon is one face of the mesh, drawn out as a fan of triangles from its first vertex. Every triangle of a
    // polygon has that first vertex, so a polygon is one run of indexes, and a boundary is where the first index
    // changes.
    List<int> l_first = new();
    for (int l_index = 0; l_index < p_shape.Normals.Length; l_index++)
    {
      // Two fans that follow each other and start on the same vertex count as one polygon. That
      // only widens the box used to place it in cells, since each triangle is still tested on its
      // own.
      if (l_index == 0 || p_shape.Triangles[l_index * 3] != p_shape.Triangles[(l_index - 1) * 3])
      {
        l_first.Add(l_index);
      }
    }

    // Closing entry: polygon i runs from PolygonFirst[i] up to, not including, PolygonFirst[i +
    // 1].
    l_first.Add(p_shape.Normals.Length);
    p_shape.PolygonFirst = l_first.ToArray();

    FixVec l_min = p_shape.Vertices[0];
    FixVec l_max = p_shape.Vertices[0];
    foreach (FixVec l_vertex in p_shape.Vertices)
    {
      l_min = Min(l_min, l_vertex);
      l_max = Max(l_max, l_vertex);
    }

    Node l_root = new()
    {
      MinX = l_min.X,
      MaxX = l_max.X,
      MinY = l_min.Y,
      MaxY = l_max.Y,
      MinZ = l_min.Z,
      MaxZ = l_max.Z,
    };

    // The root itself gets no faces, so every search treats it as a branch and goes down its
    // quarters.
    for (int l_quadrant = 0; l_quadrant < 4; l_quadrant++)
    {
      l_root.Children[l_quadrant] = BuildChild(p_shape, l_root, l_quadrant, 0);
    }

    p_shape.Root = l_root;
  }

  /// <summary>
  /// The unit normal of the plane a triangle is in, worked out in 16.16 fixed point. The vectors are shrunk together
  /// until no product can overflow: shrinking both sides of a cross product leaves its direction as it was.
  /// Zero if the vectors are parallel, or too small to say.
  /// </summary>
  private static FixVec UnitCross(FixVec p_u, FixVec p_v)
  {
    long l_x = Fixed.Mul16L(p_u.Y, p_v.Z) - Fixed.Mul16L(p_u.Z, p_v.Y);
    long l_y = Fixed.Mul16L(p_u.Z, p_v.X) - Fixed.Mul16L(p_u.X, p_v.Z);
    long l_z = Fixed.Mul16L(p_u.X, p_v.Y) - Fixed.Mul16L(p_u.Y, p_v.X);

    // With every component below 2^30, the sum of the three squares stays under 3 × 2^60, which
    // fits in a long. The shift by 16 for the division stays under 2^46.
    while (System.Math.Abs(l_x) >= (1L << 30) || System.Math.Abs(l_y) >= (1L << 30) ||
           System.Math.Abs(l_z) >= (1L << 30))
    {
      l_x >>= 1;
      l_y >>= 1;
      l_z >>= 1;
    }

    long l_length = Fixed.Sqrt((l_x * l_x) + (l_y * l_y) + (l_z * l_z));
    if (l_length <= 0)
    {
      return FixVec.Zero;
    }

    return new FixVec(
        (l_x << 16) / l_length,
        (l_y << 16) / l_length,
        (l_z << 16) / l_length);
  }

  /// <summary>
  /// A whole number of map units, the cell a box edge is cut on.
  /// The two children of a cell share an exact edge, and a triangle that crosses it is put in both.
  /// </summary>
  private static long FloorUnit(long p_value) => p_value & ~0xFFFFL;

  /// <summary>
  /// One of the four quarters of a cell: 0 low x low z, 1 high x low z, 2 low x high z, 3 high x high z.
  /// </summary>
  private static Node BuildChild(Shape p_shape, Node p_node, int p_quadrant, int p_depth)
  {
    diagNodes++;

    // Example: a cell from 0 to 10 units has its centre at 5, so the low quarters run 0 to 5 and
    // the high ones 6 to 10. A cell from 0 to 1 unit has its centre at 0, both halves come out
    // empty, and the splitting stops.
    long l_centreX = FloorUnit((p_node.MaxX + p_node.MinX) >> 1);
    long l_centreZ = FloorUnit((p_node.MaxZ + p_node.MinZ) >> 1);

    // Cut on a whole map unit, and start a high half one whole unit past the centre.
    long l_minX = (p_quadrant & 1) != 0 ? l_centreX + 65536 : p_node.MinX;
    long l_maxX = (p_quadrant & 1) != 0 ? p_node.MaxX : l_centreX;
    long l_minZ = (p_quadrant & 2) != 0 ? l_centreZ + 65536 : p_node.MinZ;
    long l_maxZ = (p_quadrant & 2) != 0 ? p_node.MaxZ : l_centreZ;

    // An empty quarter is stored as null, and every search skips null children.
    if (l_minX >= l_maxX || l_minZ >= l_maxZ)
    {
      return null;
    }

    List<int> l_faces = new();
    long l_minY = long.MaxValue;
    long l_maxY = long.MinValue;

    for (int l_first = 0; l_first + 1 < p_shape.PolygonFirst.Length; l_first++)
    {
      if (!FaceOverlapsBox(p_shape, l_first, l_minX, l_maxX, l_minZ, l_maxZ, out long l_faceMinY,
              out long l_faceMaxY))
      {
        continue;
      }

      l_faces.Add(l_first);

      // The split happens on the 26th overlapping polygon. The faces gathered so far are dropped
      // and each quarter scans every polygon again. Past depth 24 a leaf keeps any number of
      // faces.
      if (l_faces.Count > LeafFaces && p_depth < 24)
      {
        // Too many faces in this cell, so the cell is split into four, and the faces are tested again.
        Node l_branch = new()
        {
          MinX = l_minX,
          MaxX = l_maxX,
          MinZ = l_minZ,
          MaxZ = l_maxZ,
        };

        long l_branchMinY = long.MaxValue;
        long l_branchMaxY = long.MinValue;

        for (int l_index = 0; l_index < 4; l_index++)
        {
          Node l_child = l_branch.Children[l_index] = BuildChild(p_shape, l_branch, l_index, p_depth + 1);
          if (l_child != null)
          {
            l_branchMaxY = System.Math.Max(l_branchMaxY, l_child.MaxY);
            l_branchMinY = System.Math.Min(l_branchMinY, l_child.MinY);
          }
        }

        l_branch.MaxY = l_branchMaxY;
        l_branch.MinY = l_branchMinY;

        // None of the four quarters could be built, so the Y range is set to zero instead of being
        // left inverted.
        if (l_branchMinY == long.MaxValue)
        {
          l_branch.MinY = l_branch.MaxY = 0;
        }

        return l_branch;
      }

      l_maxY = System.Math.Max(l_maxY, l_faceMaxY);
      l_minY = System.Math.Min(l_minY, l_faceMinY);
    }

    // An empty leaf keeps no faces and no children, so searches read it as a branch whose quarters
    // are all empty.
    if (l_faces.Count == 0)
    {
      l_minY = l_maxY = 0;
    }

    return new Node
    {
      MinX = l_minX,
      MaxX = l_maxX,
      MinY = l_minY,
      MaxY = l_maxY,
      MinZ = l_minZ,
      MaxZ = l_maxZ,
      Faces = l_faces.Count > 0 ? l_faces.ToArray() : null,
    };
  }

  /// <summary>
  /// Does the polygon's bounding box overlap the cell in x and z? Also gives the polygon's height range.
  /// </summary>
  private static bool FaceOverlapsBox(
      Shape p_shape, int p_face, long p_minX, long p_maxX, long p_minZ, long p_maxZ,
      out long p_minY, out long p_maxY)
  {
    FixVec l_min = new(long.MaxValue, long.MaxValue, long.MaxValue);
    FixVec l_max = new(long.MinValue, long.MinValue, long.MinValue);

    for (int l_index = p_shape.PolygonFirst[p_face]; l_index < p_shape.PolygonFirst[p_face + 1]; l_index++)
    {
      for (int l_vertex = 0; l_vertex < 3; l_vertex++)
      {
        FixVec l_position = p_shape.Vertices[p_shape.Triangles[(l_index * 3) + l_vertex]];
        l_min = Min(l_min, l_position);
        l_max = Max(l_max, l_position);
      }
    }

    p_minY = l_min.Y;
    p_maxY = l_max.Y;

    // Touching counts as overlapping, so a polygon on the border of two cells goes into both.
    return l_min.X <= p_maxX && l_max.X >= p_minX && l_min.Z <= p_maxZ && l_max.Z >= p_minZ;
  }

  /// <summary>
  /// The ground height at this spot in world units. Leaves the ground normal as it was.
  /// </summary>
  public float GetTerrainHeight(Vector3 p_at)
  {
    FixVec l_normal = GroundNormal;
    FixVec l_hitNormal = hitNormal;
    // The long overload writes GroundNormal and hitNormal. Both are put back, so asking for a
    // height here leaves them as they were.
    long l_height = GetTerrainHeight(FixVec.FromFloat(p_at));
    GroundNormal = l_normal;
    hitNormal = l_hitNormal;
    return l_height / 65536f;
  }

  /// <summary>
  /// The ground height at this spot. Map units.
  /// </summary>
  public long GetTerrainHeight(FixVec p_at)
  {
    if (AssetSource.World.Game == MechWarriorGame.GhostBearsLegacy)
    {
      return GetTerrainHeightGbl(p_at);
    }

    if (AssetSource.World.Game == MechWarriorGame.Mercenaries)
    {
      return GetTerrainHeightMercs(p_at);
    }

    long l_fromY = p_at.Y + RayLift;
    // Starting at zero means a face at or below zero is never taken, and zero comes back where
    // nothing is found. Example: a foot at 2 units casts from 12 units.
    long l_height = 0;
    GroundNormal = Up;

    foreach (Shape l_shape in shapes)
    {
      if (l_shape.Kind == 0)
      {
        UpdateBox(l_shape);
        if (p_at.X < l_shape.BoxMin.X || p_at.X > l_shape.BoxMax.X ||
            p_at.Z < l_shape.BoxMin.Z || p_at.Z > l_shape.BoxMax.Z)
        {
          continue;
        }

        long l_top = l_shape.BoxMax.Y;
        // A box top counts only at or below the ray start and above the best so far, the same rule
        // RayQuadtree uses for faces.
        if (l_top <= l_fromY && l_top > l_height)
        {
          l_height = l_top;
          GroundNormal = Up;
        }
      }
      else
      {
        RayQuadtree(l_shape, l_shape.Root, p_at.X, p_at.Z, l_fromY, ref l_height);
      }
    }

    return l_height;
  }

  /// <summary>
  /// Every shape, flat ones too, is read through its faces in a quadtree, on whole map units and with a wider lift.
  /// </summary>
  private long GetTerrainHeightMercs(FixVec p_at)
  {
    long l_fromY = p_at.Y + MercsRayLift;
    long l_height = 0;
    // Flooring puts the spot on the whole-unit grid the cells are cut on. Low quarters end on the
    // centre and high ones start a whole unit past it, so a floored spot always falls inside one
    // of them. Example: 2.75 units floors to 2, and -0.25 floors to -1.
    long l_x = FloorUnit(p_at.X);
    long l_z = FloorUnit(p_at.Z);
    GroundNormal = Up;

    foreach (Shape l_shape in shapes)
    {
      if (l_shape.Kind == 0)
      {
        UpdateBoxFaces(l_shape);
      }

      RayQuadtree(l_shape, l_shape.Root, l_x, l_z, l_fromY, ref l_height);
    }

    return l_height;
  }

  /// <summary>
  /// Build the faces of a flat shape in its current pose, so it can be read through a quadtree like other shapes.
  /// </summary>
  private void UpdateBoxFaces(Shape p_shape)
  {
    // UpdateBox must run first, because it fills the local cache and Pose that the check and the
    // rebuild below read.
    UpdateBox(p_shape);

    if (p_shape.Root != null && p_shape.Triangles != null && p_shape.Pose.Equals(p_shape.FacesPose))
    {
      return;
    }

    p_shape.FacesPose = p_shape.Pose;

    List<FixVec> vertices = new();
    List<int> triangles = new();

    for (int part = 0; part < p_shape.Filters.Count; part++)
    {
      SimPose l_pose = SimNodes.World(p_shape.Filters[part].transform);
      int first = vertices.Count;

      foreach (FixVec l_vertex in p_shape.Local[part])
      {
        vertices.Add(l_pose.TransformPoint(l_vertex));
      }

      int[] l_source = p_shape.LocalTriangles[part];
      bool mirrored = p_shape.LocalMirrored[part];
      for (int index = 0; index + 2 < l_source.Length; index += 3)
      {
        triangles.Add(first + l_source[index]);
        triangles.Add(first + l_source[mirrored ? index + 2 : index + 1]);
        triangles.Add(first + l_source[mirrored ? index + 1 : index + 2]);
      }
    }

    BuildQuadtreeFrom(p_shape, vertices, triangles);
  }

  /// <summary>
  /// Takes the top of every shape at this spot. A top near the asked height wins, the highest of them; otherwise
  /// the highest top below the asked height; otherwise zero.
  /// </summary>
  private long GetTerrainHeightGbl(FixVec p_at)
  {
    long l_fromY = p_at.Y;
    long l_height = long.MinValue;
    long l_renderableHeight = long.MinValue;
    // Zero is the normal left when nothing is found.
    GroundNormal = FixVec.Zero;

    foreach (Shape l_shape in shapes)
    {
      long l_top;

      if (l_shape.Kind == 0)
      {
        UpdateBox(l_shape);
        if (p_at.X < l_shape.BoxMin.X || p_at.X > l_shape.BoxMax.X ||
            p_at.Z < l_shape.BoxMin.Z || p_at.Z > l_shape.BoxMax.Z)
        {
          continue;
        }

        l_top = l_shape.BoxMax.Y;
        // A box top passes Up through hitNormal, the same way quadtree hits pass their face
        // normal.
        hitNormal = Up;
      }
      else if (!GetQuadtreeTop(l_shape, l_shape.Root, p_at.X, p_at.Z, out l_top))
      {
        continue;
      }

      // A top below the asked height is only taken while no near top has been found. After that,
      // only near tops count.
      if (l_renderableHeight == long.MinValue && l_top < l_fromY && l_height < l_top)
      {
        l_height = l_top;
        GroundNormal = hitNormal;
      }

      // Near means strictly within 1000 units on either side. Example: asked at 50 units, a top at
      // 48 is near and wins, while a top at 1200 is neither near nor below and is ignored.
      if (l_top + MercsRayLift > l_fromY && l_top - MercsRayLift < l_fromY && l_renderableHeight < l_top)
      {
        l_renderableHeight = l_top;
        GroundNormal = hitNormal;
      }
    }

    if (l_renderableHeight != long.MinValue)
    {
      return l_renderableHeight;
    }

    return l_height == long.MinValue ? 0 : l_height;
  }

  /// <summary>
  /// The height of the face's plane straight above the point.
  /// </summary>
  private static long PlaneHeight(Shape p_shape, int p_face, FixVec p_normal, long p_x, long p_z)
  {
    FixVec l_point = p_shape.Vertices[p_shape.Triangles[p_face * 3]];
    // This is the plane through the face's first vertex: y = a.y − (nx·(x − a.x) + nz·(z − a.z)) /
    // ny. Callers only pass faces with ny above zero. Example: with normal (0, 0.7071, 0.7071),
    // the vertex at height 10 and the spot 2 units further in z, the height is 10 − 2 = 8.
    return l_point.Y - Fixed.Div16L(
        Fixed.Mul16L(p_x - l_point.X, p_normal.X) + Fixed.Mul16L(p_z - l_point.Z, p_normal.Z),
        p_normal.Y);
  }

  private FixVec hitNormal;

  /// <summary>
  /// The height of the first upward face the quadtree has over this spot. False only when the spot is outside the cell.
  /// </summary>
  private bool GetQuadtreeTop(Shape p_shape, Node p_node, long p_x, long p_z, out long p_top)
  {
    p_top = 0;

    if (p_node == null)
    {
      return false;
    }

    if (p_node.MinX > p_x || p_node.MaxX < p_x || p_node.MinZ > p_z || p_node.MaxZ < p_z)
    {
      return false;
    }

    // The first quarter that holds the spot answers. A branch where no quarter holds it still
    // returns true, with height 0.
    if (p_node.Faces == null)
    {
      for (int l_index = 0; l_index < 4; l_index++)
      {
        if (GetQuadtreeTop(p_shape, p_node.Children[l_index], p_x, p_z, out p_top))
        {
          return true;
        }
      }

      p_top = 0;
      return true;
    }

    foreach (int l_first in p_node.Faces)
    {
      for (int l_face = p_shape.PolygonFirst[l_first]; l_face < p_shape.PolygonFirst[l_first + 1]; l_face++)
      {
        FixVec l_normal = p_shape.Normals[l_face];
        // Faces that point down or stand vertical are skipped, and this also keeps PlaneHeight
        // from dividing by zero.
        if (l_normal.Y <= 0 || !IsPointInFaceXZ(p_shape, l_face, p_x, p_z))
        {
          continue;
        }

        p_top = PlaneHeight(p_shape, l_face, l_normal, p_x, p_z);
        hitNormal = l_normal;
        return true;
      }
    }

    // No upward face lies over the spot in this leaf, yet the result is still true, with height 0.
    return true;
  }

  /// <summary>
  /// The highest upward face at this spot that is no higher than the ray start and higher than the best so far.
  /// </summary>
  private void RayQuadtree(Shape p_shape, Node p_node, long p_x, long p_z, long p_start, ref long p_best)
  {
    if (p_node == null)
    {
      return;
    }

    if (p_node.MinX > p_x || p_node.MaxX < p_x || p_node.MinZ > p_z || p_node.MaxZ < p_z)
    {
      return;
    }

    if (p_node.MaxY <= p_best || p_node.MinY > p_start)
    {
      // No face in this cell can put the foot closer, or the whole of it is above the ray.
      return;
    }

    if (p_node.Faces == null)
    {
      for (int l_index = 0; l_index < 4; l_index++)
      {
        RayQuadtree(p_shape, p_node.Children[l_index], p_x, p_z, p_start, ref p_best);
      }

      return;
    }

    foreach (int l_first in p_node.Faces)
    {
      for (int l_face = p_shape.PolygonFirst[l_first]; l_face < p_shape.PolygonFirst[l_first + 1]; l_face++)
      {
        FixVec l_normal = p_shape.Normals[l_face];
        if (l_normal.Y <= 0 || !IsPointInFaceXZ(p_shape, l_face, p_x, p_z))
        {
          continue;
        }

        long l_height = PlaneHeight(p_shape, l_face, l_normal, p_x, p_z);
        if (l_height <= p_start && l_height > p_best)
        {
          p_best = l_height;
          GroundNormal = l_normal;
        }
      }
    }
  }

  /// <summary>
  /// Is the point over this face, looking down?
  /// </summary>
  private static bool IsPointInFaceXZ(Shape p_shape, int p_face, long p_x, long p_z)
  {
    FixVec l_a = p_shape.Vertices[p_shape.Triangles[p_face * 3]];
    FixVec l_b = p_shape.Vertices[p_shape.Triangles[(p_face * 3) + 1]];
    FixVec l_c = p_shape.Vertices[p_shape.Triangles[(p_face * 3) + 2]];

    long l_ab = Edge(l_a, l_b, p_x, p_z);
    long l_bc = Edge(l_b, l_c, p_x, p_z);
    long l_ca = Edge(l_c, l_a, p_x, p_z);

    // A point on an edge gives zero there and counts as inside. Only mixed signs reject, so either
    // winding works.
    bool l_hasNegative = l_ab < 0 || l_bc < 0 || l_ca < 0;
    bool l_hasPositive = l_ab > 0 || l_bc > 0 || l_ca > 0;

    return !(l_hasNegative && l_hasPositive);
  }

  /// <summary>
  /// The 2D cross product of an edge from a point onto the edge: which side of the edge the point is on.
  /// </summary>
  private static long Edge(FixVec p_a, FixVec p_b, long p_x, long p_z) =>
      Fixed.Mul16L(p_b.X - p_a.X, p_z - p_a.Z) - Fixed.Mul16L(p_b.Z - p_a.Z, p_x - p_a.X);

  // How far above a spot the rays start on merc maps.
  private const long MercsRayLift = 65536000;

  /// <summary>
  /// A ground shape: a flat shape read by its bounding box, or a mesh read through a quadtree of its faces.
  /// </summary>
  private sealed class Shape
  {
    public int Kind;

    public List<MeshFilter> Filters;

    public SimPose Pose;

    /// <summary>
    /// Every vertex of every mesh, in map units, in the mesh's own space.
    /// </summary>
    public FixVec[][] Local;

    public FixVec BoxMin;
    public FixVec BoxMax;

    public FixVec[] Vertices;

    public int[] Triangles;
    public FixVec[] Normals;

    /// <summary>
    /// Runs of triangles that are one face of the shape in the mesh: PolygonFirst[i] through PolygonFirst[i + 1] is one
    /// fan, sharing its first vertex with all of them.
    /// </summary>
    public int[] PolygonFirst;

    public Node Root;
    public int[][] LocalTriangles;
    public bool[] LocalMirrored;

    public SimPose FacesPose;

    public bool BoxBuilt;
  }

  /// <summary>
  /// A cell of the quadtree. A cell without faces has children; otherwise it has the faces that cross it.
  /// </summary>
  private sealed class Node
  {
    public long MinX;
    public long MaxX;
    public long MinY;
    public long MaxY;
    public long MinZ;
    public long MaxZ;

    public int[] Faces;

    /// <summary>
    /// The four quarters: none where the quarter would be empty.
    /// </summary>
    public Node[] Children = new Node[4];
  }
}
