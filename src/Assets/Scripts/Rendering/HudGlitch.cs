using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

// Draws HUD elements as fragments. Each element's own mesh is cut into one
// mesh per texture it uses.
//
// An element's Packed flag says whether it sits in its atlas slot; only
// packed elements are drawn. FromScreen maps screen space back into the scene.

public sealed class HudGlitchLayer : MaskableGraphic
{
	private Texture source;

	public Texture Source
	{
		get { return source; }

		set
		{
			// An unchanged texture returns early so the material is not rebuilt for nothing.
			if (source == value)
			{
				return;
			}

			source = value;
			SetMaterialDirty();
		}
	}

	// The source texture, or white when none is set.
	public override Texture mainTexture
	{
		get { return source != null ? source : Texture2D.whiteTexture; }
	}

	// One piece of one element: every quad it draws of one texture.
	public sealed class Piece
	{
		public Texture Texture;
		public Mesh Mesh;

		public readonly List<UIVertex> Vertices = new List<UIVertex>();
		public readonly List<int> Indices = new List<int>();
	}

	// Everything an element drew: its packed slot, and the pieces its mesh is
	// cut into, one per texture.
	public sealed class Element
	{
		public int Key;
		public string Label;
		public Vector2 Min, Max;
		public readonly List<Piece> Pieces = new List<Piece>();
		public int PieceCount;

		// The element's whole box and where at rest it comes in its atlas, and
		// whether this frame it sits there or elsewhere.
		public RectInt Screen;
		public RectInt Slot;
		public bool Packed;

		public bool Empty
		{
			get { return PieceCount == 0; }
		}

		/// <summary>
		/// Pieces and their meshes are kept for reuse; only PieceCount goes back to zero. Min and
		/// Max start inverted, so the first vertex added sets both.
		/// </summary>
		public void Reset(int p_key, string p_label)
		{
			Key = p_key;
			Label = p_label;
			Min = new Vector2(float.MaxValue, float.MaxValue);
			Max = new Vector2(float.MinValue, float.MinValue);
			PieceCount = 0;
			Packed = false;
		}

		// Takes one mesh of the element's, cut at each texture change.
		public void Add(Texture p_texture, List<UIVertex> p_vertices,
			int p_firstVertex, List<int> p_indices, int p_firstIndex)
		{
			// Consecutive meshes drawn with the same texture go into the last piece instead of
			// starting a new one.
			Piece l_piece = PieceCount > 0 ? Pieces[PieceCount - 1] : null;
			if (l_piece == null || l_piece.Texture != p_texture)
			{
				// A piece is only allocated when every pooled one is already in use.
				if (Pieces.Count == PieceCount)
				{
					Pieces.Add(new Piece { Mesh = new Mesh { name = "HUD glitch piece" } });
				}
				l_piece = Pieces[PieceCount++];
				l_piece.Texture = p_texture;
				l_piece.Vertices.Clear();
				l_piece.Indices.Clear();
			}

			// Incoming indices count from the start of p_vertices, so they are rebased onto the
			// piece. With 8 vertices already in the piece and p_firstVertex = 4, index 4 becomes
			// 8.
			int l_first = l_piece.Vertices.Count - p_firstVertex;
			for (int l_vertex = p_firstVertex; l_vertex < p_vertices.Count; ++l_vertex)
			{
				UIVertex l_added = p_vertices[l_vertex];
				l_piece.Vertices.Add(l_added);
				Min = Vector2.Min(Min, l_added.position);
				Max = Vector2.Max(Max, l_added.position);
			}
			for (int l_index = p_firstIndex; l_index < p_indices.Count; ++l_index)
			{
				l_piece.Indices.Add(p_indices[l_index] + l_first);
			}
		}

		public void Release()
		{
			// Destroys the pooled meshes too, so the next Add has to allocate fresh pieces.
			foreach (Piece l_piece in Pieces)
			{
				UnityEngine.Object.Destroy(l_piece.Mesh);
			}

			Pieces.Clear();
			PieceCount = 0;
		}
	}

	private readonly List<UIVertex> vertices = new List<UIVertex>();
	private readonly List<int> indices = new List<int>();

	// A hash of key, step and salt, in [0, 1).
	public static float Hash(int p_key, int p_step, int p_salt)
	{
		// Keeps the low 24 bits, which a float holds exactly, and divides by 2^24, so the result
		// never reaches 1.
		return (float)(HashCode.Combine(p_key, p_step, p_salt) & 0x00FFFFFF) / 0x01000000;
	}

	// How far an element is torn right now: zero while its window is closed,
	// otherwise mostly a mild tear with an occasional full one. The step is
	// reported beside it so Show salts the fragments to match.
	public static float Tear(int p_key, out int p_step)
	{
		float l_time = SimClock.RenderClock / 181f;
		float l_scale = 20f + 40f * Hash(p_key, 0, 1);

		// Adding the per-key hash times 1000 keeps elements from stepping in sync.
		p_step = Mathf.FloorToInt(l_time * l_scale + Hash(p_key, 0, 2) * 1000);
		int l_window = Mathf.FloorToInt(l_time * 1.5f + Hash(p_key, 0, 3) * 1000);
		// About 35% of windows give no tear. In the rest, 80% of steps tear mildly, in [0.2,
		// 0.45), and 20% tear fully.
		if (Hash(p_key, l_window, 4) >= 0.65f)
		{
			return 0;
		}

		if (Hash(p_key, p_step, 5) >= 0.2f)
		{
			return 0.2f + 0.25f * Hash(p_key, p_step, 6);
		}

		return 1f;
	}

	// The key a HUD's groups share, so a HUD can tear apart as one.
	public static int GroupKey(int p_group)
	{
		return HashCode.Combine(3, p_group);
	}

	// Builds one quad per packed element, mapped from screen space back into
	// the scene by FromScreen, reading from the element's slot in the atlas.
	public void Show(List<Element> p_elements, Matrix4x4 p_fromScreen,
		int p_atlasWidth, int p_atlasHeight)
	{
		vertices.Clear();
		indices.Clear();

		Vector2 l_atlas = new Vector2(p_atlasWidth, p_atlasHeight);
		foreach (Element l_element in p_elements)
		{
			if (!l_element.Packed)
			{
				continue;
			}

			int l_key = l_element.Key;
			float l_tear = Tear(l_key, out int l_step);
			float l_salt = Mathf.Floor(Hash(l_key, l_step, 7) * 997);

			// Pad the quad by the biggest shift, so the moved fragments it shows
			// outside its own bounds are still rasterized.
			RectInt l_screen = l_element.Screen;
			RectInt l_slot = l_element.Slot;
			// A 100 by 40 box pads by 42 by 24. With no tear the quad keeps the exact bounds.
			Vector2 l_pad = l_tear > 0f
				? new Vector2(l_screen.width, l_screen.height) * 0.3f + Vector2.one * 12f
				: Vector2.zero;
			Vector2 l_low = l_screen.min - l_pad;
			Vector2 l_high = l_screen.max + l_pad;
			Vector2 l_toSlot = l_slot.min - l_screen.min;
			Vector4 l_info = new Vector4(1f, l_salt, l_tear, 0f);
			Vector4 l_slotInfo = new Vector4(l_slot.xMin / l_atlas.x, l_slot.yMin / l_atlas.y,
				l_slot.xMax / l_atlas.x, l_slot.yMax / l_atlas.y);

			int l_first = vertices.Count;
			Corner(new Vector2(l_low.x, l_low.y), p_fromScreen, l_toSlot, l_atlas, l_info, l_slotInfo);
			Corner(new Vector2(l_high.x, l_low.y), p_fromScreen, l_toSlot, l_atlas, l_info, l_slotInfo);
			Corner(new Vector2(l_high.x, l_high.y), p_fromScreen, l_toSlot, l_atlas, l_info, l_slotInfo);
			Corner(new Vector2(l_low.x, l_high.y), p_fromScreen, l_toSlot, l_atlas, l_info, l_slotInfo);
			// Corners go low-left, low-right, high-right, high-left, and these indices split them
			// into two triangles.
			indices.Add(l_first);
			indices.Add(l_first + 1);
			indices.Add(l_first + 2);
			indices.Add(l_first);
			indices.Add(l_first + 2);
			indices.Add(l_first + 3);
		}

		SetVerticesDirty();
	}

	// A screen corner mapped back into the scene; uv0 is the atlas texel it reads.
	private void Corner(Vector2 p_screen, Matrix4x4 p_fromScreen,
		Vector2 p_toSlot, Vector2 p_atlas, Vector4 p_info, Vector4 p_slot)
	{
		Vector2 l_uv = (p_screen + p_toSlot) / p_atlas;
		vertices.Add(new UIVertex
		{
			position = (Vector3)(Vector2)p_fromScreen.MultiplyPoint3x4((Vector3)p_screen),
			color = Color.white,
			uv0 = new Vector4(l_uv.x, l_uv.y, 0f, 0f),
			uv1 = p_info,
			uv2 = p_slot
		});
	}

	protected override void OnPopulateMesh(VertexHelper p_helper)
	{
		p_helper.Clear();
		// The helper has already been cleared, so an empty frame draws nothing.
		if (vertices.Count == 0)
		{
			return;
		}

		p_helper.AddUIVertexStream(vertices, indices);
	}
}
