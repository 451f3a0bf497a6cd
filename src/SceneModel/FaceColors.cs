using UnityEngine;

/// <summary>
/// Describes how the identifier of one WtbShape.Face is interpreted as a color.
/// </summary>
public static class FaceColors
{
	public enum Kind
	{
		/// <summary>Transparency name slot, nothing renders.</summary>
		None = 0,
		/// <summary>Flat color, opaque more or less.</summary>
		Color = 1,
		/// <summary>Texture from the prj. When <see cref="Transparent"/> it is just alpha keyed however.</summary>
		Texture = 2
	}

	public struct Resolved
	{
		public Kind Kind;
		public Color32 Color;
		public int Animation;
		public bool Transparent;
	}

	/// <summary>
	/// Applies the affiliation adjustment to the face identifier.
	/// </summary>
	public static uint MapFaceId(uint p_id, int p_affiliation)
	{
		// Only ids whose low byte is 0 or 0x14 shift by affiliation. Example: 0x3A14 with
		// affiliation 2 becomes 0x3A16.
		if((p_id & 0xFF) == 0 || (p_id & 0xFF) == 0x14)
		{
			p_id += (uint)p_affiliation;
		}
		return p_id;
	}

    /// <summary>
    /// The effective selector of a face after the affiliation adjustment.
    /// </summary>
    public static Resolved Resolve(MWImporter.PrjFile p_prj, WtbShape.Face p_face, int p_affiliation)
	{
		uint id = MapFaceId(p_face.Id, p_affiliation);
		Color32[] palette = WorldTextures.Palette;

		// The top nibble selects how the rest is read.
		switch(id & 0xF000)
		{
			case 0x0000:
				// Palette index from nibbles 2 and 1: 0x0AB0 gives 0xAB.
				return Flat(palette[(((int)id & 0x0F00) >> 4) | (((int)id & 0x00F0) >> 4)]);

			case 0x1000:
				// Row from nibble 2 with the last column: 0x1A00 gives 0xAF.
				return Flat(palette[(((int)id & 0x0F00) >> 4) | 0x0F]);

			case 0x2000:
				return new Resolved { Kind = Kind.None };

			case 0x3000:
				return Flat(palette[(((int)id & 0x0FF0) >> 4) & 0xFF]);

			case 0x4000:
				return Flat(new Color32(p_face.Bytes[0], p_face.Bytes[1], p_face.Bytes[2], 0xFF));

			case 0xF000:
				// Low byte plus 256 is the animation index, as for textures below.
				return Flat(AverageColor(p_prj, ((int)id & 0x00FF) + 256));

			default:
				// 0xC000-0xE000 render nothing; 0x5000-0xB000 are textures, alpha keyed from
				// 0x8000 up.
				if((id & 0xF000) > 0xB000)
				{
					return new Resolved { Kind = Kind.None };
				}
				return new Resolved
				{
					Kind = Kind.Texture,
					Animation = ((int)id & 0x00FF) + 256,
					Transparent = (id & 0xF000) >= 0x8000
				};
		}
	}

	private static Resolved Flat(Color32 p_color)
	{
		return new Resolved { Kind = Kind.Color, Color = p_color };
	}

	/// <summary>
	/// Average pixel color of the current frame of an animation texture.
	/// </summary>
	private static Color32 AverageColor(MWImporter.PrjFile p_prj, int p_index)
	{
		Texture2D tex = AnimatedTextures.CurrentTexture(p_prj, p_index, false);
		if(tex == null)
		{
			// A missing texture yields opaque black.
			return new Color32(0, 0, 0, 0xFF);
		}

		Color32[] pixels = TextureOverrides.Pixels(tex);
		long r = 0, g = 0, b = 0;
		foreach(Color32 p in pixels)
		{
			r += p.r; g += p.g; b += p.b;
		}
		return new Color32((byte)(r / pixels.Length), (byte)(g / pixels.Length), (byte)(b / pixels.Length), 0xFF);
	}
}
