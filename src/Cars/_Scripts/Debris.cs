/*
 * Manages two fixed pools of 128 slots. Pieces fly under fixed-point gravity, tumble and settle on
 * the terrain. Chunks add health, a lifetime and a callback to a piece. An object enters through
 * AddDebrisPiece or BlowOffChunk, and ThrowDebrisPiece then gives it a random velocity and spin.
 * UpdateDebris moves every piece each simulation tick and expires chunks older than their
 * lifetime. A chunk and its piece share only the SimShapeObject, so each step that ends a chunk
 * finds the piece again with FindDebrisPiece; damage lowers chunk health until ExplodeChunk spawns
 * a blast and frees both slots, and ZeroChunx empties everything.
 */
using UnityEngine;
using System;

public static class Debris
{
	/// <summary>
	/// Size of both pools. A slot index is the handle AddDebrisPiece returns and the Owner written
	/// on an exploding chunk's collision shape.
	/// </summary>
	private const int Count = 128;

	/// <summary>
	/// Ticks of SimClock.Current a chunk may live; UpdateDebris expires it only once the difference
	/// is strictly greater.
	/// </summary>
	private const int ChunkLifetime = 3620;

	/// <summary>
	/// Raised by each successful AddDebrisPiece, lowered when a landed piece is removed in
	/// UpdateDebrisPiece, and set to zero by ZeroChunx.
	/// </summary>
	public static int g_debrisCount;

	/// <summary>
	/// Downward acceleration per tick. AddDebrisPiece copies its negation into each new piece, so
	/// SetGravity affects only pieces added afterwards. The default equals what SetGravity(65536)
	/// computes.
	/// </summary>
	public static int GravityFx = 1940;

	/// <summary>
	/// Divisor of ThrowSpeed, so a smaller scale throws faster; 65536 gives the base speed.
	/// </summary>
	public static long GravityScaleFx = 65536L;

	/// <summary>
	/// While set, UpdateDebris keeps expired chunks alive unless Combat.NetRules is on.
	/// </summary>
	public static bool LocalMechLost;

	/// <summary>
	/// A piece slot is free while its Obj is null.
	/// </summary>
	private static readonly Piece[] g_debrisPieces = new Piece[Count];

	/// <summary>
	/// A chunk slot is free while Active is false; ending a chunk resets the whole slot to default.
	/// </summary>
	private static readonly Chunk[] g_debrisChunks = new Chunk[Count];

	public struct Chunk
	{
		public bool Active;

		public SimShapeObject Obj;

		public int StartTime;

		/// <summary>
		/// Starts at 2^20, and the chunk explodes only once this drops below zero.
		/// </summary>
		public long Health;

		/// <summary>
		/// Receives the object when the chunk is disposed, exploded, removed or cleared.
		/// </summary>
		public Action<SimShapeObject> Callback;
	}

	public struct Piece
	{
		public int Unk0x00;

		public SimShapeObject Obj;

		public FixVec Velocity;

		public FixVec Spin;

		/// <summary>
		/// Vertical acceleration per tick, fixed at registration.
		/// </summary>
		public long Acceleration;

		/// <summary>
		/// World position of the object's origin; the body's center is Center turned by Rotation
		/// and added to this.
		/// </summary>
		public FixVec Position;

		/// <summary>
		/// Nine entries read row by row by Rotate and turned into a quaternion by Show. Null leaves
		/// the piece unplaced, so Show does nothing.
		/// </summary>
		public long[] Rotation;

		public FixVec Center;

		/// <summary>
		/// Fixed-point radius; UpdateDebrisPiece tests the ground half of it below the center.
		/// </summary>
		public long Radius;
	}


	public static void SetGravity(int p_g)
	{
		GravityScaleFx = p_g;
		// Scales 1940 by p_g in 16.16 fixed point: 65536 keeps 1940, and 32768 gives 970.
		// GravityScaleFx keeps the raw value for throws.
		GravityFx = (int) (((long) p_g * 1940) >> 16);
	}

	public static bool IsDebrisFull()
	{
		// Scans pieces only; a full chunk pool is not reported here.
		int i = 0;
		while (i != Count && (g_debrisPieces[i].Obj != null))
		{
			i++;
		}

		return i == Count;
	}

	public static SimShapeObject FindPieceObject(Transform p_transform)
	{
		if (p_transform == null)
		{
			return null;
		}

		// Both pools are checked at each index, the piece first, so a chunk's object is normally
		// found through its piece slot.
		for (int i = 0; i < Count; i++)
		{
			if (g_debrisPieces[i].Obj != null && g_debrisPieces[i].Obj.Transform == p_transform)
			{
				return g_debrisPieces[i].Obj;
			}

			if (g_debrisChunks[i].Active && g_debrisChunks[i].Obj != null && g_debrisChunks[i].Obj.Transform == p_transform)
			{
				return g_debrisChunks[i].Obj;
			}
		}

		return null;
	}

	/// <summary>
	/// Registers a topple's drift piece. The shape is <see cref="SimShapeObject.Detach"/>ed - shapes ride
	/// their parent's node, and a node of our own underneath a parent that moves with another part's root
	/// would carry the whole assembly along whenever that part pitches.
	/// </summary>
	/// <param name="p_at">where the piece starts when it has no sim node; without it the place is read
	/// from the object's own position</param>
	public static int AddDebrisPiece(SimShapeObject p_obj, int p_unk0x00, FixVec? p_at = null)
	{
		if (p_obj == null)
		{
			return -1;
		}

		int piece = 0;
		// A first pass looks for the object's own slot, so registering the same object twice
		// reuses that slot instead of taking a second one.
		while (piece < Count && g_debrisPieces[piece].Obj != p_obj)
		{
			piece++;
		}

		bool own = piece < Count;
		if (piece == Count)
		{
			piece = 0;
			// Otherwise the first free slot is taken; the method returns -1 when there is none.
			while (piece < Count && g_debrisPieces[piece].Obj != null)
			{
				piece++;
			}
		}

		if (piece == Count)
		{
			return -1;
		}

		// Read BEFORE the slot is cleared - ResetDebrisPiece wipes the placement
		FixVec at = own ? g_debrisPieces[piece].Position : default;
		long[] rot = own ? g_debrisPieces[piece].Rotation : null;

		ResetDebrisPiece(piece);
		g_debrisCount++;
		p_obj.Detach();
		ref Piece p = ref g_debrisPieces[piece];
		p.Unk0x00 = p_unk0x00;
		p.Obj = p_obj;
		// Copied now, so a later SetGravity leaves this piece's fall unchanged.
		p.Acceleration = -GravityFx;
		p.Center = FixVec.FromFloat(p_obj.Center);
		p.Radius = Fixed.FromFloatL(p_obj.Radius);
		// The placement comes from the slot's previous placement first, then the sim node's world
		// pose, then p_at or the object's float position with no turn.
		if (own && rot != null)
		{
			p.Position = at;
			p.Rotation = rot;
		}
		else if (p_obj.Transform != null && SimNodes.TryGet(p_obj.Transform, out SimNode node))
		{
			SimPose pose = node.World;
			p.Position = pose.Translation;
			p.Rotation = pose.RotationQ30();
		}
		else
		{
			if (p_at == null && p_obj.Transform != null)
			{
				Debug.LogWarning("[Debris] " + p_obj.Transform.name + ": no node; its place read from its Transform");
			}

			p.Position = p_at ?? FixVec.FromFloat(p_obj.Position);
			p.Rotation = SimRotation.Identity;
		}

		// Writes the chosen placement back so the object and its node start where the piece is.
		Show(ref p);
		return piece;
	}

	public static void ThrowDebrisPiece(int p_index)
	{
		if (p_index < 0)
		{
			return;
		}

		ref Piece p = ref g_debrisPieces[p_index];
		if (p.Obj == null)
		{
			return;
		}

		// A zero scale falls back to 65536, keeping ThrowSpeed from dividing by zero.
		long scale = GravityScaleFx != 0 ? GravityScaleFx : 65536L;
		p.Velocity.X = ThrowSpeed(SimRandom.RandomNormal(), scale);
		p.Velocity.Z = ThrowSpeed(SimRandom.RandomNormal(), scale);
		// The +1024 biases the vertical throw upward: with scale 65536 the bias alone adds 1024 *
		// 352 = 360448.
		p.Velocity.Y = ThrowSpeed(SimRandom.RandomNormal() + 1024, scale);
		p.Spin.X = SimRandom.RandomNormal() * 32;
		p.Spin.Y = SimRandom.RandomNormal() * 32;
		p.Spin.Z = SimRandom.RandomNormal() * 32;
	}

	/// <summary>
	/// <c>(normal * 352 * 65536) / scale</c>. The throw speed's scale is the <see cref="GravityScaleFx">gravity scale</see>
	/// </summary>
	private static long ThrowSpeed(long p_normal, long p_scale)
	{
		// With scale 65536 this is normal * 352; with 131072 it halves to normal * 176.
		return p_normal * 352L * 65536L / p_scale;
	}

	public static void BlowOffChunk(SimShapeObject p_obj, Action<SimShapeObject> p_callback, bool p_destroyKind)
	{
		if (p_obj == null)
		{
			return;
		}

		// The chunk slot is chosen first. If none is free, or p_destroyKind is set, the object is
		// disposed at once and its callback runs immediately.
		int chunk = 0;
		while (chunk < Count && g_debrisChunks[chunk].Active)
		{
			chunk++;
		}

		if (chunk == Count || p_destroyKind)
		{
			p_obj.Detach();
			DisposeDebris(p_obj, p_callback);
			return;
		}

		// Registers the flying piece with Unk0x00 2. When the piece pool is full, the chunk slot
		// stays unused and the object is disposed below.
		int piece = AddDebrisPiece(p_obj, 2);
		if (piece >= 0)
		{
			ref Chunk c = ref g_debrisChunks[chunk];
			c.Active = true;
			c.Obj = p_obj;
			c.Callback = p_callback;
			c.StartTime = SimClock.Current;
			c.Health = 1048576L; // 2^20
			CollisionShape shape = ShapeCollision.Of(p_obj.Transform);
			if (shape != null)
			{
				shape.Kind = 80; // 0x50: an exploding chunk
				shape.Owner = chunk;
			}

			ThrowDebrisPiece(piece);
			return;
		}

		DisposeDebris(p_obj, p_callback);
	}

	/// <summary>
	/// Hides the object, runs the callback, then frees the object's piece slot. Chunk slots are
	/// left as they are, so callers clear those themselves, as RemoveChunk and UpdateDebris do.
	/// </summary>
	public static void DisposeDebris(SimShapeObject p_obj, Action<SimShapeObject> p_callback)
	{
		if (p_obj == null)
		{
			return;
		}

		HideDebrisObj(p_obj);
		if (p_callback != null)
		{
			p_callback(p_obj);
		}

		int pieceIndex = FindDebrisPiece(p_obj);
		if (pieceIndex != -1)
		{
			ResetDebrisPiece(pieceIndex);
		}
	}

	/// <summary>
	/// For a registered piece, the center is its position plus Center turned by its rotation, with
	/// the piece's radius. Otherwise both come from the object's float bounds.
	/// </summary>
	private static FixVec CenterOf(SimShapeObject p_obj, out long p_radius)
	{
		int piece = FindDebrisPiece(p_obj);
		if (piece >= 0)
		{
			ref Piece p = ref g_debrisPieces[piece];
			p_radius = p.Radius;
			return p.Position + Rotate(p.Rotation, p.Center);
		}

		p_radius = Fixed.FromFloatL(p_obj.GetBounds(out Vector3 center));
		return FixVec.FromFloat(center);
	}

	/// <summary>
	/// Ends the chunk like DisposeDebris, plus a blast at the object's center, then clears the
	/// chunk slot itself. The callback runs before the piece slot is reset.
	/// </summary>
	public static void ExplodeChunk(int p_index)
    {
		ref Chunk c = ref g_debrisChunks[p_index];
        SimShapeObject obj = c.Obj;
        if (obj == null)
        {
            return;
        }

        // -2 like every other blast type, and 7 is the blast kind.
        FixVec center = CenterOf(obj, out long _);
        Effects.SpawnExplosion(-2, 7, center, center, null);
        HideDebrisObj(obj);
        if (c.Callback != null)
        {
            c.Callback(obj);
        }

        int index = FindDebrisPiece(obj);
        if (index != -1)
        {
            ResetDebrisPiece(index);
        }

        c = default(Chunk);
    }

	public static void DamageChunk(int p_index, long p_damage)
	{
		if (p_index < 0 || p_index >= Count || !g_debrisChunks[p_index].Active)
		{
			return;
		}

		// Exactly zero survives: damage of 2^20 on fresh health leaves 0, and any further damage
		// explodes the chunk.
		g_debrisChunks[p_index].Health -= p_damage;
		if (g_debrisChunks[p_index].Health < 0)
		{
			ExplodeChunk(p_index);
		}
	}

	/// <summary>
	/// Every active chunk whose center lies within its own radius plus p_radius of p_center takes
	/// p_damage scaled by SimClock.Delta.
	/// </summary>
	public static void DamageChunksInRadius(FixVec p_center, long p_radius, long p_damage)
	{
		int i = Count;
		// Walks from slot 127 down to 0, working on a copy of each slot; an explosion resets the
		// real slot, which the copy does not affect.
		while (i-- > 0)
		{
			Chunk c = g_debrisChunks[i];
			if (c.Active && c.Obj != null && ShapeCollision.IsWithinRadius(CenterOf(c.Obj, out long rad) - p_center, rad + p_radius))
			{
				DamageChunk(i, p_damage * SimClock.Delta);
			}
		}
	}

	public static void RemoveChunk(SimShapeObject p_obj, Action<SimShapeObject> p_callback)
	{
		if (p_obj == null)
		{
			return;
		}

		for (int i = 0; i < Count; i++)
		{
			// The chunk slot is cleared without its callback, so DisposeDebris below runs that
			// callback only once.
			if (g_debrisChunks[i].Obj == p_obj)
			{
				g_debrisChunks[i] = default(Chunk);
				break;
			}
		}

		DisposeDebris(p_obj, p_callback);
	}

	/// <summary>
	/// Hides the object and switches off its collision shape when it has one; no slot is touched.
	/// </summary>
	public static void HideDebrisObj(SimShapeObject p_obj)
	{
		if (p_obj == null)
		{
			return;
		}

		p_obj.Show(false);
		CollisionShape shape = ShapeCollision.Of(p_obj.Transform);
		if (shape != null)
		{
			ShapeCollision.Disable(shape);
		}
	}

	/// <summary>
	/// Runs the callback of every chunk that has both an object and a callback, then resets both
	/// pools and the count. Objects are not hidden here.
	/// </summary>
	public static void ZeroChunx()
	{
		for (int i = 0; i < Count; i++)
		{
			SimShapeObject obj = g_debrisChunks[i].Obj;
			if (obj != null && g_debrisChunks[i].Callback != null)
			{
				g_debrisChunks[i].Callback(obj);
			}

			g_debrisChunks[i] = default;
		}

		for (int j = 0; j < Count; j++)
		{
			ResetDebrisPiece(j);
		}

		g_debrisCount = 0;
	}

	public static void ResetDebrisPiece(int p_index)
	{
		g_debrisPieces[p_index] = default(Piece);
	}

	/// <summary>
	/// A null argument matches the first free slot, since free slots hold a null Obj.
	/// </summary>
	public static int FindDebrisPiece(SimShapeObject p_obj)
	{
		for (int i = 0; i < Count; i++)
		{
			if (g_debrisPieces[i].Obj == p_obj)
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>
	/// Rethrows the piece at random. When the push is shorter than that random velocity, the
	/// velocity is scaled by 2 * pushLen / vLen through Fixed.Div16L, then the push is added. A
	/// zero-length push leaves the piece as it is.
	/// </summary>
	public static void PushDebrisPiece(int p_index, FixVec p_push)
	{
		ref Piece p = ref g_debrisPieces[p_index];
		if (p.Obj == null)
		{
			return;
		}

		long pushLen = p_push.ApproxLength;
		if (pushLen == 0)
		{
			return;
		}

		ThrowDebrisPiece(p_index);
		long vLen = p.Velocity.ApproxLength;
		if (pushLen < vLen)
		{
			long ratio = Fixed.Div16L(pushLen * 2, vLen);
			p.Velocity = p.Velocity.Mul(ratio);
		}

		p.Velocity += p_push;
	}

	public static void UpdateDebris()
	{
		for (int i = 0; i < Count; i++)
		{
			if (g_debrisPieces[i].Obj != null)
			{
				UpdateDebrisPiece(i);
			}
		}

		// Chunks expire after pieces move: one started at tick 1000 is first disposed at tick
		// 4621.
		for (int j = 0; j < Count; j++)
		{
			if (g_debrisChunks[j].Active && SimClock.Current - g_debrisChunks[j].StartTime > ChunkLifetime)
			{
				if (!LocalMechLost || Combat.NetRules)
				{
					DisposeDebris(g_debrisChunks[j].Obj, g_debrisChunks[j].Callback);
					g_debrisChunks[j] = default(Chunk);
				}
			}
		}
	}

	/// <summary>
	/// Moves the bottom point (center minus half the radius) with y += (a * dt / 2 + v) * dt and v
	/// += a * dt, then tests it against the terrain height under it, or 0 with no terrain.
	/// </summary>
	private static void UpdateDebrisPiece(int p_index)
	{
		ref Piece p = ref g_debrisPieces[p_index];
		long delta = SimClock.Delta;
		FixVec fix = p.Position + Rotate(p.Rotation, p.Center);
		long terrainY = fix.Y - p.Radius / 2;
		long groundY = Combat.Terrain != null ? Combat.Terrain.GetTerrainHeight(new FixVec(fix.X, terrainY, fix.Z)) : 0L;
		bool shouldRemove = false;
		bool shouldHide = false;
		long y = terrainY;
		long yVel = p.Velocity.Y;
		bool wasRising = yVel > 0;
		long gravMove = delta * p.Acceleration;
		y += (gravMove / 2 + yVel) * delta;
		yVel += gravMove;
		// Ground contact counts only when falling and at or below the ground. A piece still rising
		// at the start of the tick is hidden and removed, and one landing slower than 36207 per
		// tick is removed; otherwise it bounces.
		if (yVel <= 0 && y <= groundY)
		{
			if (wasRising)
			{
				shouldHide = true;
				shouldRemove = true;
			}

			if (yVel > -36207)
			{
				shouldRemove = true;
			}

			y = groundY;
			// Bounce example: a downward speed of -80000 turns into 20000, and half the time into
			// 10000, with the horizontal velocity halved and reversed.
			yVel = -(yVel / 4);
			if (SimRandom.RandomIntBelow(2) != 0)
			{
				yVel /= 2;
				p.Velocity.X = -(p.Velocity.X / 2);
				p.Velocity.Z = -(p.Velocity.Z / 2);
			}

			// Spin is halved and reversed on every contact.
			p.Spin = new FixVec(-(p.Spin.X / 2), -(p.Spin.Y / 2), -(p.Spin.Z / 2));
		}

		p.Velocity.Y = yVel;
		// Only the change in the bottom point's height is added, so a landing bottom sits exactly
		// on groundY.
		p.Position += new FixVec(p.Velocity.X * delta, y - terrainY, p.Velocity.Z * delta);
		p.Rotation = SimRotation.Multiply(p.Rotation, SimRotation.Euler(p.Spin.X * delta, p.Spin.Y * delta, p.Spin.Z * delta));
		if (shouldHide)
		{
			HideDebrisObj(p.Obj);
		}

		Show(ref p);
		// Removed after Show, so the last placement is still applied to the object.
		if (shouldRemove)
		{
			g_debrisCount--;
			ResetDebrisPiece(p_index);
		}
	}

	/// <summary>Turns the vector by the piece's 3x3 rotation rows; without rows it stays as it is</summary>
	private static FixVec Rotate(long[] p_rows, FixVec p_v)
	{
		// Each entry is shifted by 14 and each sum by 16, 30 bits in all: an entry of 1 << 30
		// passes its component through unchanged.
		long R(int i) { return p_rows[i] >> 14; }
		if (p_rows == null)
		{
			return p_v;
		}

		return new FixVec(
			(R(0) * p_v.X + R(1) * p_v.Y + R(2) * p_v.Z) >> 16,
			(R(3) * p_v.X + R(4) * p_v.Y + R(5) * p_v.Z) >> 16,
			(R(6) * p_v.X + R(7) * p_v.Y + R(8) * p_v.Z) >> 16);
	}

	/// <summary>
	/// Places the flying shape at the piece's position and rotation: through its sim node where it has one,
	/// otherwise on the object itself
	/// </summary>
	private static void Show(ref Piece p_piece)
	{
		SimShapeObject obj = p_piece.Obj;
		// A slot that has not been placed yet is skipped.
		if (obj == null || p_piece.Rotation == null)
		{
			return;
		}

		Quaternion q = SimRotation.ToQuaternion(p_piece.Rotation);
		if (obj.Transform != null && SimNodes.TryGet(obj.Transform, out SimNode node))
		{
			node.SetWorldPose(p_piece.Position, p_piece.Rotation, q);
		}
		else
		{
			obj.SetRotation(q);
			obj.SetPosition(p_piece.Position.ToFloat());
		}
	}
}
