using System;
using UnityEngine;

/// <summary>
/// One collision shape of the world or of a mech part: the WTB shape's model vertices and faces,
/// placed in world units through the shape object's SimNode, with its bounding sphere in float and
/// in 16.16 fixed point, as <see cref="ShapeCollision"/>, the mechs and the shots test against it.
/// <para>Kind carries the object's record flags: the shape kind in bits 4-7 (<see cref="KindType"/>),
/// 256 for a mech's own part and 1024 for a target referent.</para>
/// </summary>
public sealed class CollisionShape
{
	/// <summary>Kind bit of a shape that belongs to a mech's body.</summary>
	public const int KindBit256 = 256;

	/// <summary>Kind of a target referent shape.</summary>
	public const int ReferentBit1024 = 1024;

	public int Kind;

	/// <summary>The shape kind of the object's record: 0x50 smashable, 0x70 shattering, 0xA0 glass...</summary>
	public int KindType => Kind & 0xF0;

	public int Owner = -1;

	public int PartId;

	/// <summary>0 box, 1 box column, 2 and 7 faces, 4 none, 5 terrain, 6 sphere.</summary>
	public int CollisionType;

	/// <summary>Damage flags: the damage level in bits 4-7, 0x8000 once damaged.</summary>
	public int Flags;

	public bool Collides;

	public bool BuildQuadtreeOnEnable;

	internal ShapeCollision.QuadNode Quadtree;

	/// <summary>The shape object this shape moves with.</summary>
	public readonly Transform Mesh;

	/// <summary>The WTB flags the shape was loaded with.</summary>
	public readonly int LoadFlags;

	public readonly Vector3[] ModelVertices;

	public readonly ushort[][] Faces;

	public readonly Vector3 ModelCenter;

	/// <summary>Bounding radius in world units.</summary>
	public readonly float Radius;

	private readonly Vector3[] modelNormals;
	private readonly bool moving;
	private int version = int.MinValue;
	private FixVec fxCenter;
	private FixVec[] fxWorldVertices;
	private FixVec[] fxWorldNormals;
	private Vector3[] worldVertices;
	private Vector3[] worldNormals;

	/// <summary>A shape for p_mesh from its WTB shape (none gives an empty shape); a moving shape follows
	/// its object every step, a still one is placed once.</summary>
	public CollisionShape(Transform p_mesh, WtbShape p_shape, bool p_moving)
	{
		Mesh = p_mesh;
		moving = p_moving;
		int vertexCount = p_shape != null && p_shape.Vertices != null ? p_shape.Vertices.Length : 0;
		int faceCount = p_shape != null && p_shape.Faces != null ? p_shape.Faces.Length : 0;
		LoadFlags = p_shape != null ? p_shape.Flags : 0;
		ModelVertices = new Vector3[vertexCount];
		for (int i = 0; i < vertexCount; i++)
		{
			WtbShape.Vertex vertex = p_shape.Vertices[i];
			ModelVertices[i] = new Vector3(vertex.X, vertex.Y, vertex.Z);
		}
		Faces = new ushort[faceCount][];
		modelNormals = new Vector3[faceCount];
		for (int i = 0; i < faceCount; i++)
		{
			Faces[i] = p_shape.Faces[i].Indices ?? new ushort[0];
			modelNormals[i] = FaceNormal(ModelVertices, Faces[i]);
		}
		Radius = p_shape != null ? SimShapeObject.ShapeBounds(p_shape, Vector3.one, Vector3.zero, out ModelCenter) : 0f;
	}

	/// <summary>The outward unit normal of a face, by Newell's method; zero for a degenerate face. A WTB face
	/// winds the other way round from Unity's (ShapeMesh turns its triangles), so its normal is Newell's negated.</summary>
	public static Vector3 FaceNormal(Vector3[] p_vertices, ushort[] p_face)
	{
		Vector3 normal = Vector3.zero;
		for (int i = 0; i < p_face.Length; i++)
		{
			Vector3 a = p_vertices[p_face[i]];
			Vector3 b = p_vertices[p_face[(i + 1) % p_face.Length]];
			normal.x += (a.y - b.y) * (a.z + b.z);
			normal.y += (a.z - b.z) * (a.x + b.x);
			normal.z += (a.x - b.x) * (a.y + b.y);
		}
		return normal.sqrMagnitude > 0f ? -normal.normalized : Vector3.zero;
	}

	public FixVec FxCenter
	{
		get
		{
			Place();
			return fxCenter;
		}
	}

	public long FxRadius => Fixed.FromFloatL(Radius * Scale);

	public Vector3 Center => FxCenter.ToFloat();

	public FixVec[] FxWorldVertices
	{
		get
		{
			Place();
			return fxWorldVertices;
		}
	}

	public FixVec[] FxWorldNormals
	{
		get
		{
			Place();
			return fxWorldNormals;
		}
	}

	public Vector3[] WorldVertices
	{
		get
		{
			Place();
			return worldVertices;
		}
	}

	public Vector3[] WorldNormals
	{
		get
		{
			Place();
			return worldNormals;
		}
	}

	/// <summary>The axis-aligned box round the world vertices; false for a shape without vertices.</summary>
	public bool Box(out FixVec p_lo, out FixVec p_hi)
	{
		FixVec[] vertices = FxWorldVertices;
		if (vertices.Length == 0)
		{
			p_lo = p_hi = FxCenter;
			return false;
		}
		p_lo = p_hi = vertices[0];
		for (int i = 1; i < vertices.Length; i++)
		{
			FixVec v = vertices[i];
			p_lo = new FixVec(Math.Min(p_lo.X, v.X), Math.Min(p_lo.Y, v.Y), Math.Min(p_lo.Z, v.Z));
			p_hi = new FixVec(Math.Max(p_hi.X, v.X), Math.Max(p_hi.Y, v.Y), Math.Max(p_hi.Z, v.Z));
		}
		return true;
	}

	private float scale = 1f;

	/// <summary>The object's largest axis scale, taken when the shape is placed.</summary>
	private float Scale
	{
		get
		{
			Place();
			return scale;
		}
	}

	/// <summary>Puts the model into world units through the object's SimNode; a still shape once, a
	/// moving one whenever a node has moved since.</summary>
	private void Place()
	{
		if (fxWorldVertices != null && (!moving || version == SimNodes.Version))
		{
			return;
		}
		version = SimNodes.Version;
		SimPose pose = Mesh != null ? SimNodes.World(Mesh) : new SimPose { M00 = 65536, M11 = 65536, M22 = 65536 };
		FixVec lengths = pose.ColumnLengths();
		scale = Mathf.Max(lengths.X, Mathf.Max(lengths.Y, lengths.Z)) / 65536f;
		fxCenter = pose.TransformPoint(FixVec.FromFloat(ModelCenter));
		fxWorldVertices ??= new FixVec[ModelVertices.Length];
		worldVertices ??= new Vector3[ModelVertices.Length];
		for (int i = 0; i < ModelVertices.Length; i++)
		{
			fxWorldVertices[i] = pose.TransformPoint(FixVec.FromFloat(ModelVertices[i]));
			worldVertices[i] = fxWorldVertices[i].ToFloat();
		}
		fxWorldNormals ??= new FixVec[Faces.Length];
		worldNormals ??= new Vector3[Faces.Length];
		for (int i = 0; i < Faces.Length; i++)
		{
			worldNormals[i] = FaceNormal(worldVertices, Faces[i]);
			fxWorldNormals[i] = FixVec.FromFloat(worldNormals[i]);
		}
	}
}
