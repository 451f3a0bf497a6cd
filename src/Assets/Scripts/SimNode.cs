using System;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// A node of the simulation's transform hierarchy.  The simulation composes world poses from each node's local
/// fixed-point pose instead of re-reading the scene graph: an integer rotation, a parallel quaternion for the
/// render write, a fixed-point scale, and its parent.
///
/// The Transform stays the render write hook.
/// </summary>
public sealed class SimNode
{
	/// <summary>The Unity transform this node shows its pose through.</summary>
	public readonly Transform Transform;

	/// <summary>Whether this node's pose is relative to the shape root: it is then rendered through the root.</summary>
	private bool rootFramed;

	public SimNode Parent { get; private set; }

	/// <summary>The local rotation, each entry scaled by 2^30, and the local translation and scale.</summary>
	public readonly long[] Rotation = new[] { 1073741824L, 0L, 0L, 0L, 1073741824L, 0L, 0L, 0L, 1073741824L };
	public FixVec Position;
	/// <summary>
	/// 65536 is 1.0 with 16 fraction bits.
	/// </summary>
	public FixVec Scale = new FixVec(65536L, 65536L, 65536L);

	/// <summary>The render hook: the same rotation as a quaternion.</summary>
	public Quaternion Quat = Quaternion.identity;

	public SimPose World
	{
		get
		{
			// One global Version: any node's move invalidates every cached world pose, and a child
			// recomputes through its parent's World.
			if (worldVersion == SimNodes.Version)
				return world;
			SimPose local = SimPose.Local(Position, Rotation, Scale);
			world = Parent != null ? Parent.World.Compose(local) : local;
			worldVersion = SimNodes.Version;
			return world;
		}
	}

	/// <summary>
	/// -1 so the first read computes.
	/// </summary>
	private int worldVersion = -1;
	private SimPose world;

	internal SimNode(Transform p_transform, SimNode p_parent, bool p_rootFramed)
	{
		Transform = p_transform;
		Parent = p_parent;
		rootFramed = p_rootFramed;
	}

	public void SetLocalPosition(FixVec p_position)
	{
		Position = p_position;
		Moved();
	}

	public void MoveLocal(FixVec p_delta)
	{
		Position += p_delta;
		Moved();
	}

	public void SetLocalRotation(long[] p_rotation, Quaternion p_quat)
	{
		// Copied into the existing array: Rotation is a readonly reference, and p_rotation must
		// hold at least 9 entries.
		Array.Copy(p_rotation, Rotation, 9);
		Quat = p_quat;
		Moved();
	}

	public void RotateLocal(long[] p_rotation, Quaternion p_quat)
	{
		// Applied in the node's local frame (current times delta); the quaternion keeps the same
		// order.
		Array.Copy(SimRotation.Multiply(Rotation, p_rotation), Rotation, 9);
		Quat = Quat * p_quat;
		Moved();
	}

	/// <summary>Set the pose in world space: the parent's inverse maps it into the local pose.</summary>
	public void SetWorldPose(FixVec p_position, long[] p_rotation, Quaternion p_quat)
	{
		if (Parent == null)
		{
			Position = p_position;
			Array.Copy(p_rotation, Rotation, 9);
			Quat = p_quat;
		}
		else
		{
			SimPose parent = Parent.World;
			Position = parent.InverseTransformPoint(p_position);
			// The transpose inverts the parent's rotation with its scale stripped by RotationQ30;
			// Quat is rebuilt from the integer matrix rather than taken from p_quat.
			Array.Copy(SimRotation.Multiply(SimRotation.Transpose(parent.RotationQ30()), p_rotation), Rotation, 9);
			Quat = SimRotation.ToQuaternion(Rotation);
		}
		Moved();
	}

	public void SetWorldPosition(FixVec p_position)
	{
		Position = Parent != null ? Parent.World.InverseTransformPoint(p_position) : p_position;
		Moved();
	}

	/// <summary>Snapshot everything a node's world pose reads, to be put back by Restore.</summary>
	public Saved Save()
	{
		return new Saved(this);
	}

	public readonly struct Saved
	{
		public readonly SimNode Parent;
		public readonly bool RootFramed;
		public readonly FixVec Position;
		public readonly FixVec Scale;
		public readonly long[] Rotation;
		public readonly Quaternion Quat;

		public Saved(SimNode p_node)
		{
			Parent = p_node.Parent;
			RootFramed = p_node.rootFramed;
			Position = p_node.Position;
			Scale = p_node.Scale;
			// Cloned so later writes to the node's array leave the snapshot unchanged.
			Rotation = (long[])p_node.Rotation.Clone();
			Quat = p_node.Quat;
		}
	}

	public void Restore(in Saved p_saved)
	{
		Parent = p_saved.Parent;
		rootFramed = p_saved.RootFramed;
		Position = p_saved.Position;
		Scale = p_saved.Scale;
		Array.Copy(p_saved.Rotation, Rotation, 9);
		Quat = p_saved.Quat;
		Moved();
	}

	/// <summary>Forget the parent, keeping the world pose as the local one.</summary>
	public void Detach()
	{
		SimPose world = World;
		Parent = null;
		rootFramed = false;
		Position = world.Translation;
		Array.Copy(world.RotationQ30(), Rotation, 9);
		// Keeps any scale inherited from the old parents.
		Scale = world.ColumnLengths();
		Quat = SimRotation.ToQuaternion(Rotation);
		SimNodes.Version++;
	}

	private void Moved()
	{
		SimNodes.Version++;
		Show();
	}

	/// <summary>Write the current pose to the render transform: directly, or through the shape root when the node is root-framed.</summary>
	public void Show()
	{
		if (Transform == null)
			return;
		// Touch before the write, so interpolation snapshots the pose this write replaces.
		SimInterpolation.Touch(Transform);
		// The simulation position is 100 times the render position; Capture multiplies back by
		// 100.
		Vector3 position = Position.ToFloat() / 100;
		Transform root = SimShapeObject.Root;
		// Without a root, a root-framed node falls back to a local write.
		if (rootFramed && root != null)
			Transform.SetPositionAndRotation(root.TransformPoint(position), root.rotation * Quat);
		else
			Transform.SetLocalPositionAndRotation(position, Quat);
	}

	/// <summary>Adopt the transform's current render pose, e.g. when poses were written outside the simulation.</summary>
	internal void Capture()
	{
		Transform tf = SimShapeObject.Root;
		Vector3 position, scale;
		Quaternion rot;
		if (rootFramed)
		{
			position = tf != null ? tf.InverseTransformPoint(Transform.position) : Transform.position;
			rot = tf != null ? Quaternion.Inverse(tf.rotation) * Transform.rotation : Transform.rotation;
			scale = Transform.lossyScale;
			if (tf != null)
				scale = new Vector3(scale.x / tf.lossyScale.x, scale.y / tf.lossyScale.y, scale.z / tf.lossyScale.z);
		}
		else
		{
			position = Transform.localPosition;
			rot = Transform.localRotation;
			scale = Transform.localScale;
		}
		// No Show or Moved here: the pose was just read from the transform.
		Position = FixVec.FromFloat(position * 100);
		Scale = FixVec.FromFloat(scale);
		Quat = rot;
		Array.Copy(SimRotation.FromQuaternion(rot), Rotation, 9);
		SimNodes.Version++;
	}
}

/// <summary>
/// A fixed-point pose: a 3x3 basis (rotation times scale, 16 fraction bits) and a translation.
/// </summary>
public struct SimPose
{
	// Basis entries, 16 fraction bits.
	public long M00, M01, M02, M10, M11, M12, M20, M21, M22;
	public FixVec Translation;

	/// <summary>Pose from a local position, a rotation scaled by 2^30 and per-axis scales of 16 fraction bits.</summary>
	public static SimPose Local(FixVec p_position, long[] p_rotation, FixVec p_scale)
	{
		long R(int i)
		{
			// Rounds 2^30 entries to 16 fraction bits: 8192 is half of 2^14, so 1073741824 gives
			// 65536.
			return (p_rotation[i] + 8192L) >> 14;
		}
		return new SimPose
		{
			M00 = Fixed.Mul16L(R(0), p_scale.X), M01 = Fixed.Mul16L(R(1), p_scale.Y), M02 = Fixed.Mul16L(R(2), p_scale.Z),
			M10 = Fixed.Mul16L(R(3), p_scale.X), M11 = Fixed.Mul16L(R(4), p_scale.Y), M12 = Fixed.Mul16L(R(5), p_scale.Z),
			M20 = Fixed.Mul16L(R(6), p_scale.X), M21 = Fixed.Mul16L(R(7), p_scale.Y), M22 = Fixed.Mul16L(R(8), p_scale.Z),
			Translation = p_position,
		};
	}

	/// <summary>Fixed-point multiply with 16 fraction bits.</summary>
	private static long M(long a, long b)
	{
		return Fixed.Mul16L(a, b);
	}

	/// <summary>Local-to-world composition: this pose applied after the local one.</summary>
	public SimPose Compose(SimPose p_local)
	{
		// Matrix product this × local; the local translation is mapped through this pose.
		return new SimPose
		{
			M00 = M(M00, p_local.M00) + M(M01, p_local.M10) + M(M02, p_local.M20), M01 = M(M00, p_local.M01) + M(M01, p_local.M11) + M(M02, p_local.M21), M02 = M(M00, p_local.M02) + M(M01, p_local.M12) + M(M02, p_local.M22),
			M10 = M(M10, p_local.M00) + M(M11, p_local.M10) + M(M12, p_local.M20), M11 = M(M10, p_local.M01) + M(M11, p_local.M11) + M(M12, p_local.M21), M12 = M(M10, p_local.M02) + M(M11, p_local.M12) + M(M12, p_local.M22),
			M20 = M(M20, p_local.M00) + M(M21, p_local.M10) + M(M22, p_local.M20), M21 = M(M20, p_local.M01) + M(M21, p_local.M11) + M(M22, p_local.M21), M22 = M(M20, p_local.M02) + M(M21, p_local.M12) + M(M22, p_local.M22),
			Translation = TransformPoint(p_local.Translation),
		};
	}

	public FixVec TransformPoint(FixVec p_v)
	{
		return TransformVector(p_v) + Translation;
	}

	public FixVec TransformVector(FixVec p_v)
	{
		return new FixVec(
			M(M00, p_v.X) + M(M01, p_v.Y) + M(M02, p_v.Z),
			M(M10, p_v.X) + M(M11, p_v.Y) + M(M12, p_v.Z),
			M(M20, p_v.X) + M(M21, p_v.Y) + M(M22, p_v.Z));
	}

	/// <summary>The basis columns' lengths with 16 fraction bits — the scale this pose composed in.</summary>
	public FixVec ColumnLengths()
	{
		return new FixVec(
			Fixed.Length16(M00, M10, M20),
			Fixed.Length16(M01, M11, M21),
			Fixed.Length16(M02, M12, M22));
	}

	/// <summary>A vector rotated by this pose without its per-axis scale.</summary>
	public FixVec Rotate(FixVec p_v)
	{
		FixVec lengths = ColumnLengths();
		// A zero-length column gives a zero component instead of a division by zero.
		long x = lengths.X > 0 ? Fixed.Div16L(p_v.X, lengths.X) : 0;
		long y = lengths.Y > 0 ? Fixed.Div16L(p_v.Y, lengths.Y) : 0;
		long z = lengths.Z > 0 ? Fixed.Div16L(p_v.Z, lengths.Z) : 0;
		return TransformVector(new FixVec(x, y, z));
	}

	/// <summary>The pose's basis as rotation entries scaled by 2^30; columns of zero length map to zero entries.</summary>
	public long[] RotationQ30()
	{
		static long C(long p_m, long p_length)
		{
			// Div16L yields 16 fraction bits, and the shift by 14 brings it back to 2^30: 65536 /
			// 65536 gives 65536, then 2^30.
			return p_length > 0 ? Fixed.Div16L(p_m, p_length) << 14 : 0;
		}

		FixVec lengths = ColumnLengths();
		return new[]
		{
			C(M00, lengths.X), C(M01, lengths.Y), C(M02, lengths.Z),
			C(M10, lengths.X), C(M11, lengths.Y), C(M12, lengths.Z),
			C(M20, lengths.X), C(M21, lengths.Y), C(M22, lengths.Z),
		};
	}

	/// <summary>The heading of the basis' z column, as Fixed.Atan2 gives it.</summary>
	public int Yaw
	{
		// The z column's x over its z.
		get { return Fixed.Atan2(M02, M22); }
	}
	public FixVec InverseTransformPoint(FixVec p_v)
	{
		FixVec v = p_v - Translation;
		// Cofactors for the adjugate; the inverse is adjugate / det, all with 16 fraction bits.
		long c11 = M(M11, M22) - M(M12, M21), c12 = M(M02, M21) - M(M01, M22), c13 = M(M01, M12) - M(M02, M11);
		long c21 = M(M12, M20) - M(M10, M22), c22 = M(M00, M22) - M(M02, M20), c23 = M(M02, M10) - M(M00, M12);
		long c31 = M(M10, M21) - M(M11, M20), c32 = M(M01, M20) - M(M00, M21), c33 = M(M00, M11) - M(M01, M10);
		long det = M(M00, c11) + M(M01, c21) + M(M02, c31);
		// A singular basis returns only the offset from the translation.
		if (det == 0)
			return v;
		return new FixVec(
			Fixed.Div16L(M(c11, v.X) + M(c12, v.Y) + M(c13, v.Z), det),
			Fixed.Div16L(M(c21, v.X) + M(c22, v.Y) + M(c23, v.Z), det),
			Fixed.Div16L(M(c31, v.X) + M(c32, v.Y) + M(c33, v.Z), det));
	}

	public bool Equals(SimPose p_other)
	{
		return M00 == p_other.M00 && M01 == p_other.M01 && M02 == p_other.M02 && M10 == p_other.M10
			&& M11 == p_other.M11 && M12 == p_other.M12 && M20 == p_other.M20 && M21 == p_other.M21
			&& M22 == p_other.M22 && Translation == p_other.Translation;
	}

	public Quaternion ToQuaternion()
	{
		return SimRotation.ToQuaternion(RotationQ30());
	}
}
