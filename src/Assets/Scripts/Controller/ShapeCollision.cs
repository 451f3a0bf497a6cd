using System;
using System.Collections.Generic;
using UnityEngine;

public static class ShapeCollision
{
	public const long Max = 2305843009213693951L;

	private static readonly List<CollisionShape> s_colliders = new List<CollisionShape>();

	private static readonly Dictionary<Transform, CollisionShape> s_byMesh = new Dictionary<Transform, CollisionShape>();

	private static readonly RaycastHit[] s_hits = new RaycastHit[1024];

	public static FixVec HitNormal;

	public static FixVec SegmentNormal;

	public static IReadOnlyList<CollisionShape> Colliders => s_colliders;

	public static void RestoreColliders(List<CollisionShape> p_shapes)
	{
		List<CollisionShape> list = new List<CollisionShape>();
		foreach (CollisionShape collider in s_colliders)
		{
			if (!p_shapes.Contains(collider))
			{
				list.Add(collider);
			}
		}
		s_colliders.Clear();
		foreach (CollisionShape p_shape in p_shapes)
		{
			p_shape.Collides = true;
			s_colliders.Add(p_shape);
		}
		s_colliders.AddRange(list);
	}

	public static IEnumerable<CollisionShape> AllShapes => s_byMesh.Values;

	public static void Reset()
	{
		s_colliders.Clear();
		s_byMesh.Clear();
	}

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
		if (p_mesh != null && s_byMesh.TryGetValue(p_mesh, out var value))
		{
			return value;
		}
		return null;
	}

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

	public static float ApproximateVectorLength(float p_x, float p_y, float p_z)
	{
		float num = Mathf.Abs(p_x);
		float num2 = Mathf.Abs(p_y);
		float num3 = Mathf.Abs(p_z);
		if (num < num2)
		{
			float num4 = num;
			num = num2;
			num2 = num4;
		}
		if (num < num3)
		{
			float num5 = num;
			num = num3;
			num3 = num5;
		}
		return (num * 4f + num2 + num3) / 4f;
	}

	public static float ApproximateVectorLength(Vector3 p_v)
	{
		return ApproximateVectorLength(p_v.x, p_v.y, p_v.z);
	}

	public static Vector3 NormalizeGuarded(Vector3 p_v)
	{
		float num = ApproximateVectorLength(p_v);
		if (!(num > 1E-07f))
		{
			return p_v;
		}
		return p_v / num;
	}

	public static bool IsNegative(float p_value)
	{
		return BitConverter.SingleToInt32Bits(p_value) < 0;
	}

	public static bool IsWithinRadius(float p_x, float p_y, float p_z, float p_radius)
	{
		return p_x * p_x + p_y * p_y + p_z * p_z <= p_radius * p_radius;
	}

	public static bool IsWithinRadius(FixVec p_d, long p_radius)
	{
		return FixVec.Dot(p_d, p_d) <= Fixed.Mul16L(p_radius, p_radius);
	}

	public static bool TestSegmentCollision(ref CollisionRay p_ray, out CollisionShape p_hit, int p_exclude)
	{
		if (UsePhysics)
		{
			return PhysicsSegment(ref p_ray, out p_hit, p_exclude, p_scenery: false);
		}
		CollisionShape collisionShape = null;
		long num = Max;
		CollisionRay p_ray2 = default(CollisionRay);
		if (p_ray.GetLength() <= 0)
		{
			return TestPointCollision(p_ray.Start, out p_hit);
		}
		for (int i = 0; i < s_colliders.Count; i++)
		{
			CollisionShape collisionShape2 = s_colliders[i];
			if ((collisionShape2.Kind & 0x100) != 0 && (collisionShape2.Owner == p_exclude || p_exclude < 0))
			{
				continue;
			}
			long num2 = RayShapeDistance(collisionShape2, ref p_ray);
			if (num2 >= num)
			{
				continue;
			}
			CollisionRay p_ray3 = p_ray;
			if (TestShapeRay(collisionShape2, ref p_ray3, num2))
			{
				long length = p_ray3.GetLength();
				if (length < num)
				{
					num = length;
					p_ray2 = p_ray3;
					collisionShape = collisionShape2;
					SegmentNormal = HitNormal;
				}
			}
		}
		p_hit = collisionShape;
		if (collisionShape == null)
		{
			return false;
		}
		p_ray = p_ray2;
		return true;
	}

	public static bool TestSceneryCollision(ref CollisionRay p_ray, out CollisionShape p_hit)
	{
		if (UsePhysics)
		{
			return PhysicsSegment(ref p_ray, out p_hit, -1, p_scenery: true);
		}
		CollisionShape collisionShape = null;
		long num = Max;
		CollisionRay p_ray2 = default(CollisionRay);
		if (p_ray.GetLength() <= 0)
		{
			return TestPointCollision(p_ray.Start, out p_hit);
		}
		for (int i = 0; i < s_colliders.Count; i++)
		{
			CollisionShape collisionShape2 = s_colliders[i];
			if ((collisionShape2.Kind & 0x100) == 0 && collisionShape2.CollisionType != 6)
			{
				long num2 = RayShapeDistance(collisionShape2, ref p_ray);
				if (num2 < num)
				{
					CollisionRay p_ray3 = p_ray;
					if (TestShapeRay(collisionShape2, ref p_ray3, num2) && p_ray3.GetLength() < num)
					{
						num = p_ray3.GetLength();
						p_ray2 = p_ray3;
						collisionShape = collisionShape2;
						SegmentNormal = HitNormal;
					}
				}
			}
		}
		p_hit = collisionShape;
		if (collisionShape == null)
		{
			return false;
		}
		p_ray = p_ray2;
		return true;
	}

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
		long num = Max;
		foreach (CollisionShape collider in s_colliders)
		{
			long num2 = ApproximateShapeDistance(collider, p_at);
			if (num2 < num)
			{
				num = num2;
				result = collider;
			}
		}
		return result;
	}

	private static long ApproximateShapeDistance(CollisionShape p_shape, FixVec p_at)
	{
		FixVec fixVec = p_shape.FxCenter - p_at;
		long fxRadius = p_shape.FxRadius;
		if (fxRadius >= fixVec.X && -fxRadius <= fixVec.X && fxRadius >= fixVec.Y && -fxRadius <= fixVec.Y && fxRadius >= fixVec.Z && -fxRadius <= fixVec.Z && Fixed.Mul16L(fxRadius, fxRadius) - FixVec.Dot(fixVec, fixVec) > 0)
		{
			return fixVec.ApproxLength;
		}
		return Max;
	}

	private static long RayShapeDistance(CollisionShape p_shape, ref CollisionRay p_ray)
	{
		long fxRadius = p_shape.FxRadius;
		if (fxRadius <= 0)
		{
			return Max;
		}
		FixVec fxCenter = p_shape.FxCenter;
		FixVec fixVec = new FixVec(fxCenter.X - p_ray.X0, fxCenter.Y - p_ray.Y0, fxCenter.Z - p_ray.Z0);
		long num = FixVec.Dot(fixVec, fixVec) - Fixed.Mul16L(fxRadius, fxRadius);
		if (num < 0)
		{
			return 655360L;
		}
		long num2 = FixVec.Dot(fixVec, new FixVec(p_ray.Dx, p_ray.Dy, p_ray.Dz));
		if (num2 < 0)
		{
			return Max;
		}
		num2 = Fixed.Div16L(num2, p_ray.Length);
		if (Fixed.Mul16L(num2, num2) - num < 0)
		{
			return Max;
		}
		num2 -= p_shape.FxRadius;
		if (num2 < 0)
		{
			return 0L;
		}
		if (num2 < p_ray.GetLength())
		{
			return num2;
		}
		return Max;
	}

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
		HitNormal = (((p_distance != 655360) ? p_ray.End : p_ray.Start) - p_shape.FxCenter).NormalizeGuarded();
	}

	private static bool TestShapePoint(CollisionShape p_shape, FixVec p_at)
	{
		switch (p_shape.CollisionType)
		{
		case 0:
			ClassifyPointInBox(p_shape, p_at, out var p_inside2, out var _, out var _);
			return p_inside2;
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

	private static void ClassifyPointInBox(CollisionShape p_shape, FixVec p_at, out bool p_inside, out bool p_inColumn, out long p_top)
	{
		p_inside = (p_inColumn = false);
		p_top = 0L;
		if (p_shape.Box(out var p_lo, out var p_hi) && p_at.X >= p_lo.X && p_at.X <= p_hi.X && p_at.Z >= p_lo.Z && p_at.Z <= p_hi.Z)
		{
			p_inColumn = true;
			p_top = p_hi.Y;
			p_inside = p_at.Y >= p_lo.Y && p_at.Y <= p_hi.Y;
		}
	}

	private static bool TestPointInBoxColumn(CollisionShape p_shape, FixVec p_at)
	{
		if (!p_shape.Box(out var p_lo, out var p_hi))
		{
			return false;
		}
		if (p_at.X >= p_lo.X && p_at.X <= p_hi.X && p_at.Z >= p_lo.Z)
		{
			return p_at.Z <= p_hi.Z;
		}
		return false;
	}

	private static bool TestRayBox(CollisionShape p_shape, ref CollisionRay p_ray)
	{
		if (!p_shape.Box(out var p_lo, out var p_hi))
		{
			return false;
		}
		if (CollisionRay.ClipSlab(p_ray.X0, p_ray.DirX, p_lo.X, p_hi.X, out var p_near, out var p_far))
		{
			return false;
		}
		int num = 0;
		if (CollisionRay.ClipSlab(p_ray.Y0, p_ray.DirY, p_lo.Y, p_hi.Y, out var p_near2, out var p_far2))
		{
			return false;
		}
		if (p_near < p_near2)
		{
			num = 1;
			p_near = p_near2;
		}
		if (p_far > p_far2)
		{
			p_far = p_far2;
		}
		if (CollisionRay.ClipSlab(p_ray.Z0, p_ray.DirZ, p_lo.Z, p_hi.Z, out p_near2, out p_far2))
		{
			return false;
		}
		if (p_near < p_near2)
		{
			p_near = p_near2;
			num = 2;
		}
		if (p_far > p_far2)
		{
			p_far = p_far2;
		}
		if (p_far < p_near)
		{
			return false;
		}
		if (p_near < 0)
		{
			p_near = 0L;
		}
		p_far2 = p_ray.GetLength();
		if (p_far > p_far2)
		{
			p_far = p_far2;
		}
		if (p_far < p_near)
		{
			return false;
		}
		p_ray.SetLength(p_near);
		switch (num)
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

	private static bool TestPointAboveFaces(CollisionShape p_shape, FixVec p_at)
	{
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		for (int i = 0; i < faces.Length; i++)
		{
			ushort[] array = faces[i];
			FixVec fixVec = fxWorldNormals[i];
			if (fixVec.Y < 0 && IsPointInFace(array, fxWorldVertices, p_at.X, p_at.Z, 0, 2))
			{
				FixVec fixVec2 = fxWorldVertices[array[0]];
				long num = fixVec2.Y - Fixed.Div16L(Fixed.Mul16L(p_at.Z - fixVec2.Z, fixVec.Z) + Fixed.Mul16L(p_at.X - fixVec2.X, fixVec.X), fixVec.Y);
				HitNormal = fixVec;
				return num < p_at.Y;
			}
		}
		return false;
	}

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

	private static bool IsBelowFacePlane(ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, FixVec p_at, out long p_height)
	{
		FixVec fixVec = p_vertices[p_face[0]];
		p_height = fixVec.Y - Fixed.Div16L(Fixed.Mul16L(p_at.X - fixVec.X, p_normal.X) + Fixed.Mul16L(p_at.Z - fixVec.Z, p_normal.Z), p_normal.Y);
		HitNormal = p_normal;
		return p_at.Y < p_height;
	}

	private static bool IntersectRayFace(ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, ref CollisionRay p_ray)
	{
		if (p_face.Length < 1)
		{
			return false;
		}
		long p_value = FixVec.Dot(p_ray.Direction, p_normal);
		if (p_value >= 0)
		{
			return false;
		}
		long num = -FixVec.Dot(p_vertices[p_face[0]], p_normal);
		long num2 = FixVec.Dot(p_ray.Start, p_normal) + num;
		if (num2 <= 0)
		{
			return false;
		}
		long num3 = -Fixed.Div16L(num2, p_value);
		if (num3 <= 0 || p_ray.Length < num3)
		{
			return false;
		}
		long p_x = Fixed.Mul16L(p_ray.DirX, num3) + p_ray.X0;
		long p_y = Fixed.Mul16L(p_ray.DirY, num3) + p_ray.Y0;
		long p_z = Fixed.Mul16L(p_ray.DirZ, num3) + p_ray.Z0;
		if (!IsPointInFace(p_face, p_normal, p_vertices, p_x, p_y, p_z))
		{
			return false;
		}
		p_ray.SetEnd(p_x, p_y, p_z);
		HitNormal = p_normal;
		return true;
	}

	private static bool IsPointInFace(ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, long p_x, long p_y, long p_z)
	{
		if (p_face.Length < 3)
		{
			return false;
		}
		long num = Math.Abs(p_normal.X);
		long num2 = Math.Abs(p_normal.Y);
		long num3 = Math.Abs(p_normal.Z);
		if (num2 > num && num2 > num3)
		{
			return IsPointInFace(p_face, p_vertices, p_x, p_z, 0, 2);
		}
		if (num3 < num)
		{
			return IsPointInFace(p_face, p_vertices, p_y, p_z, 1, 2);
		}
		return IsPointInFace(p_face, p_vertices, p_x, p_y, 0, 1);
	}

	public static bool IsPointInFace(ushort[] p_face, FixVec[] p_vertices, long p_a, long p_b, int p_axisA, int p_axisB)
	{
		int num = p_face.Length;
		if (num < 3)
		{
			return false;
		}
		int num2 = 0;
		int num9 = num;
		while (num9-- > 0)
		{
			FixVec fixVec = p_vertices[p_face[num9]];
			num2 |= ((fixVec[p_axisA] <= p_a) ? 1 : 2);
			num2 |= ((fixVec[p_axisB] <= p_b) ? 4 : 8);
			if (num2 == 15)
			{
				break;
			}
		}
		if (num2 != 15)
		{
			return false;
		}
		bool flag = false;
		bool flag2 = false;
		FixVec fixVec2 = p_vertices[p_face[0]];
		int num3 = num;
		while (num3-- > 0)
		{
			FixVec fixVec3 = p_vertices[p_face[num3]];
			long num4 = fixVec3[p_axisA];
			long num5 = fixVec3[p_axisB];
			long num6 = fixVec2[p_axisA];
			long num7 = fixVec2[p_axisB];
			fixVec2 = fixVec3;
			if ((num5 >= p_b || num7 >= p_b) && (num5 <= p_b || num7 <= p_b))
			{
				if (num5 == p_b && num7 == p_b)
				{
					if (num4 < p_a && num6 < p_a)
					{
						return false;
					}
					if (num4 > p_a && num6 > p_a)
					{
						return false;
					}
					return true;
				}
				if (num5 == p_b)
				{
					continue;
				}
				if (num4 < p_a && num6 < p_a)
				{
					if (flag)
					{
						return false;
					}
					if (flag2)
					{
						return true;
					}
					flag = true;
					continue;
				}
				if (num4 > p_a && num6 > p_a)
				{
					if (flag2)
					{
						return false;
					}
					if (flag)
					{
						return true;
					}
					flag2 = true;
					continue;
				}
				long num8 = num4 - p_a + Fixed.Div16L(Fixed.Mul16L(num6 - num4, p_b - num5), num7 - num5);
				if (num8 < 0)
				{
					if (flag)
					{
						return false;
					}
					if (flag2)
					{
						return true;
					}
					flag = true;
				}
				else if (num8 > 0)
				{
					if (flag2)
					{
						return false;
					}
					if (flag)
					{
						return true;
					}
					flag2 = true;
				}
				else
				{
					return true;
				}
			}
		}
		return false;
	}

	public static void BuildQuadtree(CollisionShape p_shape)
	{
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		if (fxWorldVertices.Length == 0)
		{
			return;
		}
		FixVec fixVec = fxWorldVertices[0];
		QuadNode quadNode = new QuadNode
		{
			MinX = fixVec.X,
			MaxX = fixVec.X,
			MinY = fixVec.Y,
			MaxY = fixVec.Y,
			MinZ = fixVec.Z,
			MaxZ = fixVec.Z
		};
		for (int i = 1; i < fxWorldVertices.Length; i++)
		{
			FixVec fixVec2 = fxWorldVertices[i];
			if (quadNode.MaxX < fixVec2.X)
			{
				quadNode.MaxX = fixVec2.X;
			}
			if (fixVec2.X < quadNode.MinX)
			{
				quadNode.MinX = fixVec2.X;
			}
			if (quadNode.MaxZ < fixVec2.Z)
			{
				quadNode.MaxZ = fixVec2.Z;
			}
			if (fixVec2.Z < quadNode.MinZ)
			{
				quadNode.MinZ = fixVec2.Z;
			}
			if (quadNode.MaxY < fixVec2.Y)
			{
				quadNode.MaxY = fixVec2.Y;
			}
			if (quadNode.MinY > fixVec2.Y)
			{
				quadNode.MinY = fixVec2.Y;
			}
		}
		p_shape.Quadtree = quadNode;
		for (int j = 0; j < 4; j++)
		{
			quadNode.Children[j] = BuildChild(quadNode, j, p_shape, 0);
		}
	}

	private static QuadNode BuildChild(QuadNode p_node, int p_quadrant, CollisionShape p_shape, int p_depth)
	{
		long num;
		long num2;
		if ((p_quadrant & 1) != 0)
		{
			num = (p_node.MaxX + p_node.MinX) / 2 + 65536;
			num2 = p_node.MaxX;
		}
		else
		{
			num = p_node.MinX;
			num2 = (p_node.MaxX + p_node.MinX) / 2;
		}
		long num3;
		long num4;
		if ((p_quadrant & 2) != 0)
		{
			num3 = (p_node.MaxZ + p_node.MinZ) / 2 + 65536;
			num4 = p_node.MaxZ;
		}
		else
		{
			num3 = p_node.MinZ;
			num4 = (p_node.MaxZ + p_node.MinZ) / 2;
		}
		if (num >= num2 || num3 >= num4)
		{
			return null;
		}
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		ushort[][] faces = p_shape.Faces;
		List<int> list = new List<int>(25);
		long num5 = Max;
		long num6 = -Max;
		for (int i = 0; i < faces.Length; i++)
		{
			if (!FaceOverlapsBox(faces[i], fxWorldVertices, num, num2, num3, num4, out var p_minY, out var p_maxY))
			{
				continue;
			}
			if (list.Count + 1 > 25 && p_depth < 24)
			{
				QuadNode quadNode = new QuadNode
				{
					MinX = num,
					MaxX = num2,
					MinZ = num3,
					MaxZ = num4
				};
				num5 = Max;
				num6 = -Max;
				for (int j = 0; j < 4; j++)
				{
					QuadNode quadNode2 = (quadNode.Children[j] = BuildChild(quadNode, j, p_shape, p_depth + 1));
					if (quadNode2 != null)
					{
						if (quadNode2.MaxY > num6)
						{
							num6 = quadNode2.MaxY;
						}
						if (quadNode2.MinY < num5)
						{
							num5 = quadNode2.MinY;
						}
					}
				}
				quadNode.MaxY = num6;
				quadNode.MinY = num5;
				return quadNode;
			}
			if (p_maxY > num6)
			{
				num6 = p_maxY;
			}
			if (num5 > p_minY)
			{
				num5 = p_minY;
			}
			list.Add(i);
		}
		if (list.Count == 0)
		{
			num5 = (num6 = 0L);
		}
		return new QuadNode
		{
			MinX = num,
			MaxX = num2,
			MinY = num5,
			MaxY = num6,
			MinZ = num3,
			MaxZ = num4,
			Faces = list.ToArray()
		};
	}

	private static bool FaceOverlapsBox(ushort[] p_face, FixVec[] p_vertices, long p_minX, long p_maxX, long p_minZ, long p_maxZ, out long p_minY, out long p_maxY)
	{
		long num = Max;
		long num2 = Max;
		long num3 = Max;
		long num4 = -Max;
		long num5 = -Max;
		long num6 = -Max;
		ushort[] array = p_face;
		foreach (ushort num7 in array)
		{
			FixVec fixVec = p_vertices[num7];
			if (fixVec.X < num)
			{
				num = fixVec.X;
			}
			if (fixVec.Y < num2)
			{
				num2 = fixVec.Y;
			}
			if (fixVec.Z < num3)
			{
				num3 = fixVec.Z;
			}
			if (fixVec.X > num4)
			{
				num4 = fixVec.X;
			}
			if (fixVec.Y > num5)
			{
				num5 = fixVec.Y;
			}
			if (fixVec.Z > num6)
			{
				num6 = fixVec.Z;
			}
		}
		p_minY = num2;
		p_maxY = num5;
		if (num <= p_maxX && num4 >= p_minX && num3 <= p_maxZ)
		{
			return num6 >= p_minZ;
		}
		return false;
	}

	private static bool TestQuadtreeRay(QuadNode p_node, CollisionShape p_shape, ref CollisionRay p_ray)
	{
		if (p_node == null)
		{
			return false;
		}
		if (CollisionRay.ClipSlab(p_ray.X0, p_ray.DirX, p_node.MinX, p_node.MaxX, out var p_near, out var p_far))
		{
			return false;
		}
		if (CollisionRay.ClipSlab(p_ray.Y0, p_ray.DirY, p_node.MinY, p_node.MaxY, out var p_near2, out var p_far2))
		{
			return false;
		}
		if (p_near2 > p_near)
		{
			p_near = p_near2;
		}
		if (p_far2 < p_far)
		{
			p_far = p_far2;
		}
		if (CollisionRay.ClipSlab(p_ray.Z0, p_ray.DirZ, p_node.MinZ, p_node.MaxZ, out p_near2, out p_far2))
		{
			return false;
		}
		if (p_near2 > p_near)
		{
			p_near = p_near2;
		}
		if (p_far2 < p_far)
		{
			p_far = p_far2;
		}
		if (p_far < p_near)
		{
			return false;
		}
		if (p_near < 0)
		{
			p_near = 0L;
		}
		p_far2 = p_ray.GetLength();
		if (p_far2 < p_far)
		{
			p_far = p_far2;
		}
		if (p_far < p_near)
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
		int[] faces2 = p_node.Faces;
		foreach (int num in faces2)
		{
			if (IntersectRayFace(faces[num], fxWorldNormals[num], fxWorldVertices, ref p_ray))
			{
				return true;
			}
		}
		return false;
	}

	private static bool TestQuadtreeChildrenRay(QuadNode p_node, CollisionShape p_shape, ref CollisionRay p_ray)
	{
		long num = Max;
		CollisionRay p_ray2 = p_ray;
		CollisionRay p_ray3 = default(CollisionRay);
		for (int i = 0; i < 4; i++)
		{
			if (TestQuadtreeRay(p_node.Children[i], p_shape, ref p_ray2))
			{
				long length = p_ray2.GetLength();
				if (length < num)
				{
					num = length;
					p_ray3 = p_ray2;
				}
				p_ray2 = p_ray;
			}
		}
		if (num < 140737488289792L)
		{
			p_ray = p_ray3;
			return true;
		}
		return false;
	}

	private static bool TestPointTerrain(CollisionShape p_shape, FixVec p_at)
	{
		if (p_shape.Quadtree != null)
		{
			return (ClassifyQuadtreePoint(p_shape.Quadtree, p_shape, p_at) & 1) != 0;
		}
		return TestPointUnderFloor(p_shape, p_at);
	}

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
				int num = ClassifyQuadtreePoint(p_node.Children[i], p_shape, p_at);
				if (num != 0)
				{
					return num;
				}
			}
			return 2;
		}
		FixVec[] fxWorldVertices = p_shape.FxWorldVertices;
		FixVec[] fxWorldNormals = p_shape.FxWorldNormals;
		ushort[][] faces = p_shape.Faces;
		int[] faces2 = p_node.Faces;
		foreach (int num2 in faces2)
		{
			if (fxWorldNormals[num2].Y > 0 && IsPointInFace(faces[num2], fxWorldVertices, p_at.X, p_at.Z, 0, 2))
			{
				if (!IsBelowFacePlane(faces[num2], fxWorldNormals[num2], fxWorldVertices, p_at, out var _))
				{
					return 2;
				}
				return 3;
			}
		}
		return 2;
	}

	private static bool PhysicsSegment(ref CollisionRay p_ray, out CollisionShape p_hit, int p_exclude, bool p_scenery)
	{
		p_hit = null;
		Transform root = SimShapeObject.Root;
		Vector3 vector = p_ray.Start.ToFloat();
		Vector3 vector2 = p_ray.End.ToFloat();
		Vector3 origin = ToWorld(vector, root);
		Vector3 vector3 = ToWorld(vector2, root) - origin;
		float magnitude = vector3.magnitude;
		if (magnitude <= 0f)
		{
			return TestPointCollision(p_ray.Start, out p_hit);
		}
		Physics.SyncTransforms();
		int num = Physics.RaycastNonAlloc(origin, vector3 / magnitude, s_hits, magnitude, -1, QueryTriggerInteraction.Ignore);
		float num2 = float.MaxValue;
		RaycastHit raycastHit = default(RaycastHit);
		for (int i = 0; i < num; i++)
		{
			CollisionShape collisionShape = ShapeOfCollider(s_hits[i].collider);
			if (collisionShape == null || !collisionShape.Collides || (p_scenery && ((collisionShape.Kind & 0x100) != 0 || collisionShape.CollisionType == 6)) || (!p_scenery && (collisionShape.Kind & 0x100) != 0 && (collisionShape.Owner == p_exclude || p_exclude < 0)) || !(s_hits[i].distance < num2))
			{
				continue;
			}
			num2 = s_hits[i].distance;
			raycastHit = s_hits[i];
			p_hit = collisionShape;
		}
		if (p_hit == null)
		{
			return false;
		}
		FixVec p_v = FixVec.FromFloat((root != null) ? (root.InverseTransformPoint(raycastHit.point) * 100f) : (raycastHit.point * 100f));
		p_ray.SetEnd(p_v.X, p_v.Y, p_v.Z);
		Vector3 normal = (root != null) ? root.InverseTransformDirection(raycastHit.normal) : raycastHit.normal;
		HitNormal = (SegmentNormal = FixVec.FromFloat(normal));
		return true;
	}

	private static Vector3 ToWorld(Vector3 p_units, Transform p_root)
	{
		if (!(p_root != null))
		{
			return p_units / 100f;
		}
		return p_root.TransformPoint(p_units / 100f);
	}

	public static CollisionShape ShapeOfCollider(Collider p_collider)
	{
		for (Transform transform = ((p_collider != null) ? p_collider.transform : null); transform != null; transform = transform.parent)
		{
			if (s_byMesh.TryGetValue(transform, out var value))
			{
				return value;
			}
			if (transform.GetComponent<UseMesh>() != null)
			{
				break;
			}
		}
		return null;
	}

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
