/*
 * Keeps a registry of collision shapes and answers fixed-point segment and point queries against
 * them. When GameplayOptions allows it and Lockstep is not deterministic, a Unity physics raycast
 * is used instead. Shapes are registered by mesh transform through Add, and only enabled shapes
 * sit in s_colliders, whose order decides ties because newly enabled shapes go to the front. A
 * segment query rejects shapes by a bounding-sphere distance, runs a narrow test chosen by
 * CollisionType on a copy of the ray, and keeps the shortest result. Narrow tests shorten the ray
 * to the hit and write HitNormal, which segment queries copy into SegmentNormal for the winning
 * shape; both, like the hit buffer, are shared static state overwritten by each query.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ShapeCollision
{
	/// <summary>
	/// Used as the "no hit" or unbounded distance, and with its negation as the start value for
	/// running minimum and maximum searches.
	/// </summary>
	public const long Max = 2305843009213693951L;

	/// <summary>
	/// Enabled shapes only, in test order. Distance comparisons are strict, so among equal hits the
	/// shape earlier in this list wins.
	/// </summary>
	private static readonly List<CollisionShape> s_colliders = new List<CollisionShape>();

	/// <summary>
	/// Every shape registered through Add that has a mesh, whether or not it collides, keyed by
	/// that mesh transform.
	/// </summary>
	private static readonly Dictionary<Transform, CollisionShape> s_byMesh = new Dictionary<Transform, CollisionShape>();

	/// <summary>
	/// Shared buffer for PhysicsSegment. RaycastNonAlloc reports at most its length of hits.
	/// </summary>
	private static readonly RaycastHit[] s_hits = new RaycastHit[1024];

	/// <summary>
	/// Written by each narrow test that hits, so after a multi-shape query it holds the last
	/// shape's normal, not necessarily the nearest one.
	/// </summary>
	public static FixVec HitNormal;

	/// <summary>
	/// Normal of the hit actually returned by the last segment query.
	/// </summary>
	public static FixVec SegmentNormal;

	public static IReadOnlyList<CollisionShape> Colliders => s_colliders;

	/// <summary>
	/// Reorders the active list so p_shapes come first, in their given order and marked as
	/// colliding, followed by the other previously active shapes in their old order. Shapes in
	/// p_shapes that were not active before become active.
	/// </summary>
	public static void RestoreColliders(List<CollisionShape> p_shapes)
	{
		List<CollisionShape> others = new List<CollisionShape>();
		foreach (CollisionShape collider in s_colliders)
		{
			if (!p_shapes.Contains(collider))
			{
				others.Add(collider);
			}
		}
		s_colliders.Clear();
		foreach (CollisionShape shape in p_shapes)
		{
			shape.Collides = true;
			s_colliders.Add(shape);
		}
		s_colliders.AddRange(others);
	}

	public static IEnumerable<CollisionShape> AllShapes => s_byMesh.Values;

	public static void Reset()
	{
		s_colliders.Clear();
		s_byMesh.Clear();
	}

	/// <summary>
	/// Collides is cleared first so that Enable's guard lets the shape in. A shape added with
	/// p_collides false stays registered for Of and ShapeOfCollider but is skipped by every
	/// fixed-point query.
	/// </summary>
	public static CollisionShape Add(CollisionShape p_shape, bool p_collides)
	{
		if (p_shape.Mesh != null)
		{
			s_byMesh[p_shape.Mesh] = p_shape;
		}
		p_shape.Collides = false;
		if (p_collides)
		{
			Enable(p_shape);
		}
		return p_shape;
	}

	public static CollisionShape Of(Transform p_mesh)
	{
		if (p_mesh != null && s_byMesh.TryGetValue(p_mesh, out var shape))
		{
			return shape;
		}
		return null;
	}

	/// <summary>
	/// Type 4 is the one type that never collides, so setting it removes the shape. Every other
	/// type re-enables it, which does nothing if the shape is already active.
	/// </summary>
	public static void SetCollisionType(CollisionShape p_shape, int p_type)
	{
		p_shape.CollisionType = p_type;
		if (p_type == 4)
		{
			Disable(p_shape);
		}
		else
		{
			Enable(p_shape);
		}
	}

	public static void Enable(CollisionShape p_shape)
	{
		// A type-5 shape gets its quadtree here only when BuildQuadtreeOnEnable is set and none
		// exists yet. Without a quadtree, its ray tests find nothing and its point tests use the
		// face loop.
		if (p_shape != null && !p_shape.Collides && p_shape.CollisionType != 4)
		{
			p_shape.Collides = true;
			s_colliders.Insert(0, p_shape);
			if (p_shape.BuildQuadtreeOnEnable && p_shape.Quadtree == null && p_shape.CollisionType == 5)
			{
				BuildQuadtree(p_shape);
			}
		}
	}

	public static void Disable(CollisionShape p_shape)
	{
		if (p_shape != null && p_shape.Collides)
		{
			p_shape.Collides = false;
			s_colliders.Remove(p_shape);
		}
	}

	/// <summary>
	/// The physics path is taken only when the option is on and the simulation is not running
	/// deterministically, so lockstep games always use the fixed-point code.
	/// </summary>
	private static bool UsePhysics
	{
		get
		{
			if (GameplayOptions.UnityPhysicsHitDetection)
			{
				return !Lockstep.Deterministic;
			}
			return false;
		}
	}

	/// <summary>
	/// Takes the largest absolute component plus a quarter of the other two. For (3, 4, 0): largest
	/// 4, others 3 and 0, giving (16 + 3 + 0) / 4 = 4.75 against a true length of 5.
	/// </summary>
	public static float ApproximateVectorLength(float p_x, float p_y, float p_z)
	{
		float largest = Mathf.Abs(p_x);
		float otherA = Mathf.Abs(p_y);
		float otherB = Mathf.Abs(p_z);
		if (largest < otherA)
		{
			float swap = largest;
			largest = otherA;
			otherA = swap;
		}
		if (largest < otherB)
		{
			float swap = largest;
			largest = otherB;
			otherB = swap;
		}
		return (largest * 4f + otherA + otherB) / 4f;
	}

	public static float ApproximateVectorLength(Vector3 p_v)
	{
		return ApproximateVectorLength(p_v.x, p_v.y, p_v.z);
	}

	public static Vector3 NormalizeGuarded(Vector3 p_v)
	{
		float length = ApproximateVectorLength(p_v);
		// The negated test also catches NaN, so tiny or invalid vectors come back unchanged rather
		// than being divided.
		if (!(length > 1E-07f))
		{
			return p_v;
		}
		return p_v / length;
	}

	public static bool IsNegative(float p_value)
	{
		// Reads the IEEE sign bit, so -0f counts as negative even though -0f < 0 is false.
		return BitConverter.SingleToInt32Bits(p_value) < 0;
	}

	public static bool IsWithinRadius(float p_x, float p_y, float p_z, float p_radius)
	{
		// Compares squared values to avoid a square root. Points exactly on the radius count as
		// inside.
		return p_x * p_x + p_y * p_y + p_z * p_z <= p_radius * p_radius;
	}

	public static bool IsWithinRadius(FixVec p_d, long p_radius)
	{
		return FixVec.Dot(p_d, p_d) <= Fixed.Mul16L(p_radius, p_radius);
	}

	/// <summary>
	/// Finds the nearest enabled shape crossed by the segment, skipping shapes with Kind bit 0x100
	/// whose Owner equals p_exclude, or all such shapes when p_exclude is negative. On a hit, p_ray
	/// is cut to end at the hit point. A zero-length segment becomes a point test, in which p_hit
	/// is the nearest shape even when false is returned.
	/// </summary>
	public static bool TestSegmentCollision(ref CollisionRay p_ray, out CollisionShape p_hit, int p_exclude)
	{
		if (UsePhysics)
		{
			return PhysicsSegment(ref p_ray, out p_hit, p_exclude, p_scenery: false);
		}
		CollisionShape nearestShape = null;
		long nearestLength = Max;
		CollisionRay nearestRay = default(CollisionRay);
		if (p_ray.GetLength() <= 0)
		{
			return TestPointCollision(p_ray.Start, out p_hit);
		}
		for (int i = 0; i < s_colliders.Count; i++)
		{
			CollisionShape shape = s_colliders[i];
			if ((shape.Kind & 0x100) != 0 && (shape.Owner == p_exclude || p_exclude < 0))
			{
				continue;
			}
			// Cheap sphere test first. A shape is only narrow-tested if its sphere could be nearer
			// than the best hit so far, and shapes with no positive radius return Max and are
			// never tested.
			long distance = RayShapeDistance(shape, ref p_ray);
			if (distance >= nearestLength)
			{
				continue;
			}
			// The narrow test shortens the ray it is given, so each shape works on a copy of the
			// original and p_ray is only replaced once the nearest hit is known.
			CollisionRay trialRay = p_ray;
			if (TestShapeRay(shape, ref trialRay, distance))
			{
				long length = trialRay.GetLength();
				if (length < nearestLength)
				{
					nearestLength = length;
					nearestRay = trialRay;
					nearestShape = shape;
					SegmentNormal = HitNormal;
				}
			}
		}
		p_hit = nearestShape;
		if (nearestShape == null)
		{
			return false;
		}
		p_ray = nearestRay;
		return true;
	}

	/// <summary>
	/// Same nearest-hit search as TestSegmentCollision, but it ignores every shape with Kind bit
	/// 0x100 and every shape of CollisionType 6.
	/// </summary>
	public static bool TestSceneryCollision(ref CollisionRay p_ray, out CollisionShape p_hit)
	{
		if (UsePhysics)
		{
			return PhysicsSegment(ref p_ray, out p_hit, -1, p_scenery: true);
		}
		CollisionShape nearestShape = null;
		long nearestLength = Max;
		CollisionRay nearestRay = default(CollisionRay);
		if (p_ray.GetLength() <= 0)
		{
			return TestPointCollision(p_ray.Start, out p_hit);
		}
		for (int i = 0; i < s_colliders.Count; i++)
		{
			CollisionShape shape = s_colliders[i];
			if ((shape.Kind & 0x100) == 0 && shape.CollisionType != 6)
			{
				long distance = RayShapeDistance(shape, ref p_ray);
				if (distance < nearestLength)
				{
					CollisionRay trialRay = p_ray;
					if (TestShapeRay(shape, ref trialRay, distance) && trialRay.GetLength() < nearestLength)
					{
						nearestLength = trialRay.GetLength();
						nearestRay = trialRay;
						nearestShape = shape;
						SegmentNormal = HitNormal;
					}
				}
			}
		}
		p_hit = nearestShape;
		if (nearestShape == null)
		{
			return false;
		}
		p_ray = nearestRay;
		return true;
	}

	/// <summary>
	/// Only the single nearest shape by centre distance is tested, so a point inside two
	/// overlapping shapes is judged by the closer centre alone.
	/// </summary>
	public static bool TestPointCollision(FixVec p_at, out CollisionShape p_hit)
	{
		p_hit = FindNearestShape(p_at);
		if (p_hit != null)
		{
			return TestShapePoint(p_hit, p_at);
		}
		return false;
	}

	private static CollisionShape FindNearestShape(FixVec p_at)
	{
		CollisionShape result = null;
		long nearestDistance = Max;
		foreach (CollisionShape collider in s_colliders)
		{
			long distance = ApproximateShapeDistance(collider, p_at);
			if (distance < nearestDistance)
			{
				nearestDistance = distance;
				result = collider;
			}
		}
		return result;
	}

	/// <summary>
	/// Runs a cheap per-axis cube check before the squared sphere check. It returns the approximate
	/// centre distance only for points strictly inside the bounding sphere, and Max otherwise.
	/// </summary>
	private static long ApproximateShapeDistance(CollisionShape p_shape, FixVec p_at)
	{
		FixVec offset = p_shape.FxCenter - p_at;
		long fxRadius = p_shape.FxRadius;
		if (fxRadius >= offset.X && -fxRadius <= offset.X && fxRadius >= offset.Y && -fxRadius <= offset.Y && fxRadius >= offset.Z && -fxRadius <= offset.Z && Fixed.Mul16L(fxRadius, fxRadius) - FixVec.Dot(offset, offset) > 0)
		{
			return offset.ApproxLength;
		}
		return Max;
	}

	/// <summary>
	/// Returns roughly how far along the ray the shape's bounding sphere is entered, or Max on a
	/// miss. With plain units, a centre 10 ahead on the ray, radius 2 and length 20 give tangentSq
	/// 100 - 4 = 96, along 10, 100 - 96 &gt;= 0, and 10 - 2 = 8. That value is inside the length,
	/// so 8 is returned.
	/// </summary>
	private static long RayShapeDistance(CollisionShape p_shape, ref CollisionRay p_ray)
	{
		long fxRadius = p_shape.FxRadius;
		if (fxRadius <= 0)
		{
			return Max;
		}
		FixVec fxCenter = p_shape.FxCenter;
		FixVec toCenter = new FixVec(fxCenter.X - p_ray.X0, fxCenter.Y - p_ray.Y0, fxCenter.Z - p_ray.Z0);
		long tangentSq = FixVec.Dot(toCenter, toCenter) - Fixed.Mul16L(fxRadius, fxRadius);
		// The start already lies inside the sphere. A fixed marker value is returned, which
		// EndRayAtShape recognises when choosing the normal.
		if (tangentSq < 0)
		{
			return 655360L;
		}
		long along = FixVec.Dot(toCenter, new FixVec(p_ray.Dx, p_ray.Dy, p_ray.Dz));
		if (along < 0)
		{
			return Max;
		}
		// The dot product is scaled by the ray length so along becomes a distance. The check below
		// rejects rays whose closest approach to the centre is farther than the radius.
		along = Fixed.Div16L(along, p_ray.Length);
		if (Fixed.Mul16L(along, along) - tangentSq < 0)
		{
			return Max;
		}
		along -= p_shape.FxRadius;
		if (along < 0)
		{
			return 0L;
		}
		// Entries beyond the segment's end count as misses.
		if (along < p_ray.GetLength())
		{
			return along;
		}
		return Max;
	}

	/// <summary>
	/// Dispatches on CollisionType to the narrow test. Types 0 and 1 are tested as boxes, 2 and 7
	/// by their faces, 5 through the quadtree, and 4 never hits. Any other type uses the bounding
	/// sphere itself and always reports a hit, since the caller has already seen a sphere entry.
	/// </summary>
	private static bool TestShapeRay(CollisionShape p_shape, ref CollisionRay p_ray, long p_distance)
	{
		if (p_ray.GetLength() <= 0)
		{
			return true;
		}
		switch (p_shape.CollisionType)
		{
		case 0:
		case 1:
			return TestRayBox(p_shape, ref p_ray);
		case 2:
		case 7:
			return TestRayFaces(p_shape, ref p_ray);
		case 4:
			return false;
		case 5:
			return TestQuadtreeRay(p_shape.Quadtree, p_shape, ref p_ray);
		default:
			EndRayAtShape(p_shape, ref p_ray, p_distance);
			return true;
		}
	}

	private static void EndRayAtShape(CollisionShape p_shape, ref CollisionRay p_ray, long p_distance)
	{
		if (p_distance > 0)
		{
			p_ray.SetLength(p_distance);
		}
		// The normal points from the centre to the new ray end, or to the ray start when the
		// inside marker was passed.
		HitNormal = (((p_distance != 655360) ? p_ray.End : p_ray.Start) - p_shape.FxCenter).NormalizeGuarded();
	}

	/// <summary>
	/// Point test on the shape chosen by FindNearestShape. The default case returns true because
	/// being inside the bounding sphere is then the whole test.
	/// </summary>
	private static bool TestShapePoint(CollisionShape p_shape, FixVec p_at)
	{
		switch (p_shape.CollisionType)
		{
		case 0:
			ClassifyPointInBox(p_shape, p_at, out var inside, out var _, out var _);
			return inside;
		case 1:
			return TestPointInBoxColumn(p_shape, p_at);
		case 2:
			return TestPointAboveFaces(p_shape, p_at);
		case 4:
			return false;
		case 5:
			return TestPointTerrain(p_shape, p_at);
		default:
			return true;
		}
	}

	/// <summary>
	/// p_inColumn is set when the point lies within the box's X and Z range at any height, and
	/// p_top is then the box top. p_inside additionally requires Y within the box.
	/// </summary>
	private static void ClassifyPointInBox(CollisionShape p_shape, FixVec p_at, out bool p_inside, out bool p_inColumn, out long p_top)
	{
		p_inside = (p_inColumn = false);
		p_top = 0L;
		if (p_shape.Box(out var lo, out var hi) && p_at.X >= lo.X && p_at.X <= hi.X && p_at.Z >= lo.Z && p_at.Z <= hi.Z)
		{
			p_inColumn = true;
			p_top = hi.Y;
			p_inside = p_at.Y >= lo.Y && p_at.Y <= hi.Y;
		}
	}

	/// <summary>
	/// Ignores Y, so any point over or under the box footprint collides.
	/// </summary>
	private static bool TestPointInBoxColumn(CollisionShape p_shape, FixVec p_at)
	{
		if (!p_shape.Box(out var lo, out var hi))
		{
			return false;
		}
		if (p_at.X >= lo.X && p_at.X <= hi.X && p_at.Z >= lo.Z)
		{
			return p_at.Z <= hi.Z;
		}
		return false;
	}

	/// <summary>
	/// Slab method: each axis narrows the interval [near, far] along the ray, and a true result
	/// from ClipSlab is treated as a miss. hitAxis records which slab set the latest entry, and
	/// that axis gives the face normal.
	/// </summary>
	private static bool TestRayBox(CollisionShape p_shape, ref CollisionRay p_ray)
	{
		if (!p_shape.Box(out var lo, out var hi))
		{
			return false;
		}
		if (CollisionRay.ClipSlab(p_ray.X0, p_ray.DirX, lo.X, hi.X, out var near, out var far))
		{
			return false;
		}
		int hitAxis = 0;
		if (CollisionRay.ClipSlab(p_ray.Y0, p_ray.DirY, lo.Y, hi.Y, out var clipNear, out var clipFar))
		{
			return false;
		}
		if (near < clipNear)
		{
			hitAxis = 1;
			near = clipNear;
		}
		if (far > clipFar)
		{
			far = clipFar;
		}
		if (CollisionRay.ClipSlab(p_ray.Z0, p_ray.DirZ, lo.Z, hi.Z, out clipNear, out clipFar))
		{
			return false;
		}
		if (near < clipNear)
		{
			near = clipNear;
			hitAxis = 2;
		}
		if (far > clipFar)
		{
			far = clipFar;
		}
		if (far < near)
		{
			return false;
		}
		// A start inside the box gives a negative entry, which is clamped so the ray is cut to
		// zero length at its start.
		if (near < 0)
		{
			near = 0L;
		}
		clipFar = p_ray.GetLength();
		if (far > clipFar)
		{
			far = clipFar;
		}
		if (far < near)
		{
			return false;
		}
		p_ray.SetLength(near);
		// The normal faces against the ray on the entry axis. For example, a ray with Dx > 0
		// entering through an X slab gets (-65536, 0, 0).
		switch (hitAxis)
		{
		case 0:
			HitNormal = new FixVec((p_ray.Dx <= 0) ? 65536 : (-65536), 0L, 0L);
			break;
		case 1:
			HitNormal = new FixVec(0L, (p_ray.Dy <= 0) ? 65536 : (-65536), 0L);
			break;
		default:
			HitNormal = new FixVec(0L, 0L, (p_ray.Dz <= 0) ? 65536 : (-65536));
			break;
		}
		return true;
	}

	/// <summary>
	/// Stops at the first face, in face order, that the ray hits. Each face hit shortens the ray,
	/// so later faces would only be tested against the shorter ray.
	/// </summary>
	private static bool TestRayFaces(CollisionShape p_shape, ref CollisionRay p_ray)
	{
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		for (int i = 0; i < faces.Length; i++)
		{
			if (IntersectRayFace(faces[i], fxWorldNormals[i], fxWorldVertices, ref p_ray))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Uses the first downward-facing face (normal Y &lt; 0) whose XZ outline contains the point.
	/// The plane height there is solved from the plane equation, and the point collides when it
	/// lies strictly above that height.
	/// </summary>
	private static bool TestPointAboveFaces(CollisionShape p_shape, FixVec p_at)
	{
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		for (int i = 0; i < faces.Length; i++)
		{
			ushort[] face = faces[i];
			FixVec normal = fxWorldNormals[i];
			if (normal.Y < 0 && IsPointInFace(face, fxWorldVertices, p_at.X, p_at.Z, 0, 2))
			{
				FixVec firstVertex = fxWorldVertices[face[0]];
				long height = firstVertex.Y - Fixed.Div16L(Fixed.Mul16L(p_at.Z - firstVertex.Z, normal.Z) + Fixed.Mul16L(p_at.X - firstVertex.X, normal.X), normal.Y);
				HitNormal = normal;
				return height < p_at.Y;
			}
		}
		return false;
	}

	/// <summary>
	/// Mirror of TestPointAboveFaces for upward-facing faces: the first one covering the point in
	/// XZ decides, and the point collides when it lies below that face's plane.
	/// </summary>
	private static bool TestPointUnderFloor(CollisionShape p_shape, FixVec p_at)
	{
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		for (int i = 0; i < faces.Length; i++)
		{
			if (fxWorldNormals[i].Y > 0 && IsPointInFace(faces[i], fxWorldVertices, p_at.X, p_at.Z, 0, 2))
			{
				return IsBelowFacePlane(faces[i], fxWorldNormals[i], fxWorldVertices, p_at, out var _);
			}
		}
		return false;
	}

	/// <summary>
	/// Solves the face plane for Y at the point's X and Z: y = y0 - (nx * (x - x0) + nz * (z - z0))
	/// / ny. The caller must make sure ny is not zero; both callers require ny &gt; 0.
	/// </summary>
	private static bool IsBelowFacePlane(ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, FixVec p_at, out long p_height)
	{
		FixVec firstVertex = p_vertices[p_face[0]];
		p_height = firstVertex.Y - Fixed.Div16L(Fixed.Mul16L(p_at.X - firstVertex.X, p_normal.X) + Fixed.Mul16L(p_at.Z - firstVertex.Z, p_normal.Z), p_normal.Y);
		HitNormal = p_normal;
		return p_at.Y < p_height;
	}

	/// <summary>
	/// One-sided plane test: only faces whose normal opposes the ray direction, with the start
	/// strictly in front of the plane, can be hit. For normal (0, 1, 0), plane y = 0, start y = 5
	/// and direction (0, -1, 0), startDistance is 5, the dot product is -1, and hitLength is 5.
	/// </summary>
	private static bool IntersectRayFace(ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, ref CollisionRay p_ray)
	{
		if (p_face.Length < 1)
		{
			return false;
		}
		long dirDotNormal = FixVec.Dot(p_ray.Direction, p_normal);
		if (dirDotNormal >= 0)
		{
			return false;
		}
		long planeOffset = -FixVec.Dot(p_vertices[p_face[0]], p_normal);
		long startDistance = FixVec.Dot(p_ray.Start, p_normal) + planeOffset;
		if (startDistance <= 0)
		{
			return false;
		}
		long hitLength = -Fixed.Div16L(startDistance, dirDotNormal);
		if (hitLength <= 0 || p_ray.Length < hitLength)
		{
			return false;
		}
		long hitX = Fixed.Mul16L(p_ray.DirX, hitLength) + p_ray.X0;
		long hitY = Fixed.Mul16L(p_ray.DirY, hitLength) + p_ray.Y0;
		long hitZ = Fixed.Mul16L(p_ray.DirZ, hitLength) + p_ray.Z0;
		if (!IsPointInFace(p_face, p_normal, p_vertices, hitX, hitY, hitZ))
		{
			return false;
		}
		p_ray.SetEnd(hitX, hitY, hitZ);
		HitNormal = p_normal;
		return true;
	}

	/// <summary>
	/// Drops the axis of the normal's largest component and tests in the other two, so the
	/// projected face keeps its area. A Y-dominant normal tests X and Z, an X-dominant one tests Y
	/// and Z, and the rest test X and Y. Ties with Y fall through to the later branches.
	/// </summary>
	private static bool IsPointInFace(ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, long p_x, long p_y, long p_z)
	{
		if (p_face.Length < 3)
		{
			return false;
		}
		long absX = Math.Abs(p_normal.X);
		long absY = Math.Abs(p_normal.Y);
		long absZ = Math.Abs(p_normal.Z);
		if (absY > absX && absY > absZ)
		{
			return IsPointInFace(p_face, p_vertices, p_x, p_z, 0, 2);
		}
		if (absZ < absX)
		{
			return IsPointInFace(p_face, p_vertices, p_y, p_z, 1, 2);
		}
		return IsPointInFace(p_face, p_vertices, p_x, p_y, 0, 1);
	}

	/// <summary>
	/// 2D point-in-polygon test over two chosen vertex axes. Each vertex sets bit 1 or 2 for being
	/// at-or-below or above p_a, and bit 4 or 8 likewise for p_b. Unless all four bits appear, the
	/// point lies outside the face's bounding rectangle. For square (0,0) to (2,2) and point (1,1),
	/// all bits are set.
	/// </summary>
	public static bool IsPointInFace(ushort[] p_face, FixVec[] p_vertices, long p_a, long p_b, int p_axisA, int p_axisB)
	{
		int vertexCount = p_face.Length;
		if (vertexCount < 3)
		{
			return false;
		}
		int sides = 0;
		int i = vertexCount;
		while (i-- > 0)
		{
			FixVec vertex = p_vertices[p_face[i]];
			sides |= ((vertex[p_axisA] <= p_a) ? 1 : 2);
			sides |= ((vertex[p_axisB] <= p_b) ? 4 : 8);
			if (sides == 15)
			{
				break;
			}
		}
		if (sides != 15)
		{
			return false;
		}
		// Walks the edges that span the horizontal line b = p_b and records whether each crosses
		// left or right of p_a. One crossing on each side means inside, two on the same side mean
		// outside, so the first two crossings decide. A point on an edge or on a horizontal edge's
		// span counts as inside.
		bool crossedLow = false;
		bool crossedHigh = false;
		FixVec previous = p_vertices[p_face[0]];
		int j = vertexCount;
		while (j-- > 0)
		{
			FixVec vertex = p_vertices[p_face[j]];
			long vertexA = vertex[p_axisA];
			long vertexB = vertex[p_axisB];
			long prevA = previous[p_axisA];
			long prevB = previous[p_axisB];
			previous = vertex;
			if ((vertexB >= p_b || prevB >= p_b) && (vertexB <= p_b || prevB <= p_b))
			{
				if (vertexB == p_b && prevB == p_b)
				{
					if (vertexA < p_a && prevA < p_a)
					{
						return false;
					}
					if (vertexA > p_a && prevA > p_a)
					{
						return false;
					}
					return true;
				}
				if (vertexB == p_b)
				{
					continue;
				}
				if (vertexA < p_a && prevA < p_a)
				{
					if (crossedLow)
					{
						return false;
					}
					if (crossedHigh)
					{
						return true;
					}
					crossedLow = true;
					continue;
				}
				if (vertexA > p_a && prevA > p_a)
				{
					if (crossedHigh)
					{
						return false;
					}
					if (crossedLow)
					{
						return true;
					}
					crossedHigh = true;
					continue;
				}
				// X of the edge at height p_b minus p_a, by linear interpolation. prevB differs
				// from vertexB here because the equal-B cases have already returned or continued.
				long crossingOffset = vertexA - p_a + Fixed.Div16L(Fixed.Mul16L(prevA - vertexA, p_b - vertexB), prevB - vertexB);
				if (crossingOffset < 0)
				{
					if (crossedLow)
					{
						return false;
					}
					if (crossedHigh)
					{
						return true;
					}
					crossedLow = true;
				}
				else if (crossingOffset > 0)
				{
					if (crossedHigh)
					{
						return false;
					}
					if (crossedLow)
					{
						return true;
					}
					crossedHigh = true;
				}
				else
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Builds the terrain quadtree from the world vertices. The root covers every vertex's bounds
	/// and keeps an empty face list, so queries always descend into its four children. With no
	/// vertices, no tree is built.
	/// </summary>
	public static void BuildQuadtree(CollisionShape p_shape)
	{
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		if (fxWorldVertices.Length == 0)
		{
			return;
		}
		FixVec firstVertex = fxWorldVertices[0];
		QuadNode root = new QuadNode
		{
			MinX = firstVertex.X,
			MaxX = firstVertex.X,
			MinY = firstVertex.Y,
			MaxY = firstVertex.Y,
			MinZ = firstVertex.Z,
			MaxZ = firstVertex.Z
		};
		for (int i = 1; i < fxWorldVertices.Length; i++)
		{
			FixVec vertex = fxWorldVertices[i];
			if (root.MaxX < vertex.X)
			{
				root.MaxX = vertex.X;
			}
			if (vertex.X < root.MinX)
			{
				root.MinX = vertex.X;
			}
			if (root.MaxZ < vertex.Z)
			{
				root.MaxZ = vertex.Z;
			}
			if (vertex.Z < root.MinZ)
			{
				root.MinZ = vertex.Z;
			}
			if (root.MaxY < vertex.Y)
			{
				root.MaxY = vertex.Y;
			}
			if (root.MinY > vertex.Y)
			{
				root.MinY = vertex.Y;
			}
		}
		p_shape.Quadtree = root;
		for (int j = 0; j < 4; j++)
		{
			root.Children[j] = BuildChild(root, j, p_shape, 0);
		}
	}

	/// <summary>
	/// Quadrant bit 0 picks the upper X half and bit 1 the upper Z half. Upper halves start 65536
	/// above the midpoint, so for X 0 to 1000000, quadrant 0 spans 0 to 500000 and quadrant 1 spans
	/// 565536 to 1000000. Halves that come out empty return null.
	/// </summary>
	private static QuadNode BuildChild(QuadNode p_node, int p_quadrant, CollisionShape p_shape, int p_depth)
	{
		long minX;
		long maxX;
		if ((p_quadrant & 1) != 0)
		{
			minX = (p_node.MaxX + p_node.MinX) / 2 + 65536;
			maxX = p_node.MaxX;
		}
		else
		{
			minX = p_node.MinX;
			maxX = (p_node.MaxX + p_node.MinX) / 2;
		}
		long minZ;
		long maxZ;
		if ((p_quadrant & 2) != 0)
		{
			minZ = (p_node.MaxZ + p_node.MinZ) / 2 + 65536;
			maxZ = p_node.MaxZ;
		}
		else
		{
			minZ = p_node.MinZ;
			maxZ = (p_node.MaxZ + p_node.MinZ) / 2;
		}
		if (minX >= maxX || minZ >= maxZ)
		{
			return null;
		}
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		ushort[][] faces = p_shape.Faces;
		List<int> nodeFaces = new List<int>(25);
		long minY = Max;
		long maxY = -Max;
		for (int i = 0; i < faces.Length; i++)
		{
			if (!FaceOverlapsBox(faces[i], fxWorldVertices, minX, maxX, minZ, maxZ, out var faceMinY, out var faceMaxY))
			{
				continue;
			}
			// On the 26th overlapping face, a node above depth 24 becomes an inner node: its four
			// children are built again from scratch, and its Y range is the union of theirs. At
			// depth 24 faces simply keep accumulating in a leaf.
			if (nodeFaces.Count + 1 > 25 && p_depth < 24)
			{
				QuadNode node = new QuadNode
				{
					MinX = minX,
					MaxX = maxX,
					MinZ = minZ,
					MaxZ = maxZ
				};
				minY = Max;
				maxY = -Max;
				for (int j = 0; j < 4; j++)
				{
					QuadNode child = (node.Children[j] = BuildChild(node, j, p_shape, p_depth + 1));
					if (child != null)
					{
						if (child.MaxY > maxY)
						{
							maxY = child.MaxY;
						}
						if (child.MinY < minY)
						{
							minY = child.MinY;
						}
					}
				}
				node.MaxY = maxY;
				node.MinY = minY;
				return node;
			}
			if (faceMaxY > maxY)
			{
				maxY = faceMaxY;
			}
			if (minY > faceMinY)
			{
				minY = faceMinY;
			}
			nodeFaces.Add(i);
		}
		// A leaf with no faces gets Y range 0 to 0 instead of the start values, and its empty face
		// list makes queries treat it like an inner node with no children.
		if (nodeFaces.Count == 0)
		{
			minY = (maxY = 0L);
		}
		return new QuadNode
		{
			MinX = minX,
			MaxX = maxX,
			MinY = minY,
			MaxY = maxY,
			MinZ = minZ,
			MaxZ = maxZ,
			Faces = nodeFaces.ToArray()
		};
	}

	/// <summary>
	/// Checks for overlap in XZ between the face's vertex bounds and the box, inclusive at the
	/// edges. The face's Y range is always output, even when it does not overlap.
	/// </summary>
	private static bool FaceOverlapsBox(ushort[] p_face, FixVec[] p_vertices, long p_minX, long p_maxX, long p_minZ, long p_maxZ, out long p_minY, out long p_maxY)
	{
		long minX = Max;
		long minY = Max;
		long minZ = Max;
		long maxX = -Max;
		long maxY = -Max;
		long maxZ = -Max;
		foreach (ushort vertexIndex in p_face)
		{
			FixVec vertex = p_vertices[vertexIndex];
			if (vertex.X < minX)
			{
				minX = vertex.X;
			}
			if (vertex.Y < minY)
			{
				minY = vertex.Y;
			}
			if (vertex.Z < minZ)
			{
				minZ = vertex.Z;
			}
			if (vertex.X > maxX)
			{
				maxX = vertex.X;
			}
			if (vertex.Y > maxY)
			{
				maxY = vertex.Y;
			}
			if (vertex.Z > maxZ)
			{
				maxZ = vertex.Z;
			}
		}
		p_minY = minY;
		p_maxY = maxY;
		if (minX <= p_maxX && maxX >= p_minX && minZ <= p_maxZ)
		{
			return maxZ >= p_minZ;
		}
		return false;
	}

	/// <summary>
	/// Clips the ray against the node's 3D box the same way TestRayBox does, and gives up if the
	/// remaining part of the segment misses it. Nodes with an empty face list hand off to their
	/// children. Leaves test their faces and stop at the first hit in face order.
	/// </summary>
	private static bool TestQuadtreeRay(QuadNode p_node, CollisionShape p_shape, ref CollisionRay p_ray)
	{
		if (p_node == null)
		{
			return false;
		}
		if (CollisionRay.ClipSlab(p_ray.X0, p_ray.DirX, p_node.MinX, p_node.MaxX, out var near, out var far))
		{
			return false;
		}
		if (CollisionRay.ClipSlab(p_ray.Y0, p_ray.DirY, p_node.MinY, p_node.MaxY, out var clipNear, out var clipFar))
		{
			return false;
		}
		if (clipNear > near)
		{
			near = clipNear;
		}
		if (clipFar < far)
		{
			far = clipFar;
		}
		if (CollisionRay.ClipSlab(p_ray.Z0, p_ray.DirZ, p_node.MinZ, p_node.MaxZ, out clipNear, out clipFar))
		{
			return false;
		}
		if (clipNear > near)
		{
			near = clipNear;
		}
		if (clipFar < far)
		{
			far = clipFar;
		}
		if (far < near)
		{
			return false;
		}
		if (near < 0)
		{
			near = 0L;
		}
		clipFar = p_ray.GetLength();
		if (clipFar < far)
		{
			far = clipFar;
		}
		if (far < near)
		{
			return false;
		}
		if (p_node.Faces.Length == 0)
		{
			return TestQuadtreeChildrenRay(p_node, p_shape, ref p_ray);
		}
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		foreach (int faceIndex in p_node.Faces)
		{
			if (IntersectRayFace(faces[faceIndex], fxWorldNormals[faceIndex], fxWorldVertices, ref p_ray))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Every child gets a fresh copy of the incoming ray, and the shortest hit among them wins.
	/// p_ray is only updated when some child hit, which the threshold on nearestLength detects.
	/// </summary>
	private static bool TestQuadtreeChildrenRay(QuadNode p_node, CollisionShape p_shape, ref CollisionRay p_ray)
	{
		long nearestLength = Max;
		CollisionRay childRay = p_ray;
		CollisionRay nearestRay = default(CollisionRay);
		for (int i = 0; i < 4; i++)
		{
			if (TestQuadtreeRay(p_node.Children[i], p_shape, ref childRay))
			{
				long length = childRay.GetLength();
				if (length < nearestLength)
				{
					nearestLength = length;
					nearestRay = childRay;
				}
				childRay = p_ray;
			}
		}
		if (nearestLength < 140737488289792L)
		{
			p_ray = nearestRay;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Classification 3 means below the surface and has bit 1 set. 2 (above or uncovered) and 0
	/// (outside the footprint) do not, so only points under the terrain collide.
	/// </summary>
	private static bool TestPointTerrain(CollisionShape p_shape, FixVec p_at)
	{
		if (p_shape.Quadtree != null)
		{
			return (ClassifyQuadtreePoint(p_shape.Quadtree, p_shape, p_at) & 1) != 0;
		}
		return TestPointUnderFloor(p_shape, p_at);
	}

	/// <summary>
	/// Returns 0 when the point is outside the node's XZ footprint so the parent tries its next
	/// child, and returns 2 or 3 at once from the node's Y bounds. The first child with a non-zero
	/// answer decides for an inner node. In a leaf, the first upward face covering the point
	/// decides, and an uncovered point counts as above.
	/// </summary>
	private static int ClassifyQuadtreePoint(QuadNode p_node, CollisionShape p_shape, FixVec p_at)
	{
		if (p_node == null)
		{
			return 0;
		}
		if (p_node.MinX > p_at.X || p_node.MaxX < p_at.X || p_node.MinZ > p_at.Z || p_node.MaxZ < p_at.Z)
		{
			return 0;
		}
		if (p_node.MaxY < p_at.Y)
		{
			return 2;
		}
		if (p_node.MinY > p_at.Y)
		{
			return 3;
		}
		if (p_node.Faces.Length == 0)
		{
			for (int i = 0; i < 4; i++)
			{
				int classification = ClassifyQuadtreePoint(p_node.Children[i], p_shape, p_at);
				if (classification != 0)
				{
					return classification;
				}
			}
			return 2;
		}
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		foreach (int faceIndex in p_node.Faces)
		{
			if (fxWorldNormals[faceIndex].Y > 0 && IsPointInFace(faces[faceIndex], fxWorldVertices, p_at.X, p_at.Z, 0, 2))
			{
				if (!IsBelowFacePlane(faces[faceIndex], fxWorldNormals[faceIndex], fxWorldVertices, p_at, out var _))
				{
					return 2;
				}
				return 3;
			}
		}
		return 2;
	}

	/// <summary>
	/// Casts a Unity ray between the segment's ends in world space, using the same skip rules as
	/// the fixed-point paths, and keeps the nearest hit because RaycastNonAlloc does not sort its
	/// results. SyncTransforms makes recent Transform moves visible to the query. The hit point and
	/// normal are converted back into root-local simulation units.
	/// </summary>
	private static bool PhysicsSegment(ref CollisionRay p_ray, out CollisionShape p_hit, int p_exclude, bool p_scenery)
	{
		p_hit = null;
		Transform root = SimShapeObject.Root;
		Vector3 start = p_ray.Start.ToFloat();
		Vector3 end = p_ray.End.ToFloat();
		Vector3 origin = ToWorld(start, root);
		Vector3 segment = ToWorld(end, root) - origin;
		float magnitude = segment.magnitude;
		if (magnitude <= 0f)
		{
			return TestPointCollision(p_ray.Start, out p_hit);
		}
		Physics.SyncTransforms();
		int hitCount = Physics.RaycastNonAlloc(origin, segment / magnitude, s_hits, magnitude, -1, QueryTriggerInteraction.Ignore);
		float nearestDistance = float.MaxValue;
		RaycastHit nearestHit = default(RaycastHit);
		for (int i = 0; i < hitCount; i++)
		{
			// Colliders are mapped back to registered shapes. Hits on unregistered or inactive
			// shapes are ignored.
			CollisionShape shape = ShapeOfCollider(s_hits[i].collider);
			if (shape == null || !shape.Collides || (p_scenery && ((shape.Kind & 0x100) != 0 || shape.CollisionType == 6)) || (!p_scenery && (shape.Kind & 0x100) != 0 && (shape.Owner == p_exclude || p_exclude < 0)) || !(s_hits[i].distance < nearestDistance))
			{
				continue;
			}
			nearestDistance = s_hits[i].distance;
			nearestHit = s_hits[i];
			p_hit = shape;
		}
		if (p_hit == null)
		{
			return false;
		}
		FixVec hitPoint = FixVec.FromFloat((root != null) ? (root.InverseTransformPoint(nearestHit.point) * 100f) : (nearestHit.point * 100f));
		p_ray.SetEnd(hitPoint.X, hitPoint.Y, hitPoint.Z);
		Vector3 normal = (root != null) ? root.InverseTransformDirection(nearestHit.normal) : nearestHit.normal;
		HitNormal = (SegmentNormal = FixVec.FromFloat(normal));
		return true;
	}

	/// <summary>
	/// Simulation units are scaled down by 100 before the root transform is applied. PhysicsSegment
	/// multiplies by 100 after InverseTransformPoint to reverse this.
	/// </summary>
	private static Vector3 ToWorld(Vector3 p_units, Transform p_root)
	{
		if (!(p_root != null))
		{
			return p_units / 100f;
		}
		return p_root.TransformPoint(p_units / 100f);
	}

	/// <summary>
	/// Walks up from the collider's transform to the first registered mesh. The walk stops after
	/// checking the first transform carrying a UseMesh component, so shapes above it are not
	/// reached.
	/// </summary>
	public static CollisionShape ShapeOfCollider(Collider p_collider)
	{
		for (Transform transform = ((p_collider != null) ? p_collider.transform : null); transform != null; transform = transform.parent)
		{
			if (s_byMesh.TryGetValue(transform, out var shape))
			{
				return shape;
			}
			if (transform.GetComponent<UseMesh>() != null)
			{
				break;
			}
		}
		return null;
	}

	/// <summary>
	/// Node of the terrain quadtree. Leaves hold indices into the shape's Faces and have only null
	/// children, while inner nodes have an empty face list. Y bounds cover the contained faces and
	/// let point and ray queries reject nodes early.
	/// </summary>
	internal sealed class QuadNode
	{
		public long MinX;

		public long MaxX;

		public long MinY;

		public long MaxY;

		public long MinZ;

		public long MaxZ;

		public readonly QuadNode[] Children = new QuadNode[4];

		public int[] Faces = new int[0];
	}
}
