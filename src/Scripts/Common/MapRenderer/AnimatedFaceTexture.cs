using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>
/// Keeps the materials of a mesh's animated faces on their animation's current frame.
/// A face either has its frames made up front (Attach) or reads the frame live from the
/// animation table each time (AttachLive). ShowFrames runs once per display frame, after
/// the animations have advanced.
/// </summary>
public class AnimatedFaceTexture : MonoBehaviour
{
	private sealed class Face
	{
		public Material Material;
		public int Animation;
		public Texture2D[] Frames;
		public bool Transparent;
		public Texture2D Shown;
	}

	private static readonly string[] Maps = { "_MainTex", "_BaseColorMap", "_UnlitColorMap", "_EmissiveColorMap" };

	private static readonly List<AnimatedFaceTexture> s_live = new List<AnimatedFaceTexture>();

	private static Texture2D s_clear;

	private readonly List<Face> faces = new List<Face>();

	private PrjFile prj;

	/** A fully transparent texel, shown while a live face's animation draws nothing. */
	public static Texture2D Clear
	{
		get
		{
			if (s_clear == null)
			{
				s_clear = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Clear face" };
				s_clear.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
				s_clear.Apply();
			}
			return s_clear;
		}
	}

	/** The face's material steps through frames made up front, in the animation's order. */
	public static void Attach(GameObject p_object, Material p_material, int p_animation, Texture2D[] p_frames)
	{
		Add(p_object, new Face { Material = p_material, Animation = p_animation, Frames = p_frames });
	}

	/** The face's material shows the animation's current frame, opaque or with its clear texels. */
	public static void AttachLive(GameObject p_object, Material p_material, int p_animation, bool p_transparent)
	{
		Add(p_object, new Face { Material = p_material, Animation = p_animation, Transparent = p_transparent });
	}

	private static void Add(GameObject p_object, Face p_face)
	{
		p_face.Shown = Showing(p_face.Material);
		AnimatedFaceTexture faces = p_object.GetComponent<AnimatedFaceTexture>();
		if (faces == null)
		{
			faces = p_object.AddComponent<AnimatedFaceTexture>();
			faces.prj = AssetScope.For(p_object.transform).Prj;
		}
		faces.faces.Add(p_face);
	}

	/** The texture the material shows now, in the first map that holds one. */
	private static Texture2D Showing(Material p_material)
	{
		foreach (string map in Maps)
			if (p_material.HasProperty(map) && p_material.GetTexture(map) is Texture2D texture)
				return texture;
		return null;
	}

	private void OnEnable()
	{
		if (!s_live.Contains(this))
			s_live.Add(this);
	}

	private void OnDisable()
	{
		s_live.Remove(this);
	}

	/** Puts every live face on its animation's current frame. */
	public static void ShowFrames()
	{
		foreach (AnimatedFaceTexture faces in s_live)
			faces.Show();
	}

	private void Show()
	{
		AnimatedTextures.Table table = AnimatedTextures.For(prj);
		foreach (Face face in faces)
		{
			if (face.Material == null)
				continue;
			Texture2D texture;
			if (face.Frames != null)
				texture = table.IsDrawn(face.Animation) ? face.Frames[table.Frame(face.Animation) % face.Frames.Length] : Clear;
			else
				texture = AnimatedTextures.CurrentTexture(prj, face.Animation, face.Transparent) ?? Clear;
			if (texture == face.Shown)
				continue;
			// Each map that showed the last frame takes the new one.
			foreach (string map in Maps)
				if (face.Material.HasProperty(map) && face.Material.GetTexture(map) == face.Shown)
					face.Material.SetTexture(map, texture);
			face.Shown = texture;
		}
	}
}
