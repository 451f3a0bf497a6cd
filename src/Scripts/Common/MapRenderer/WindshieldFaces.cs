using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>
/// The cockpit glass of a mesh: the faces drawn with the edition's windshield material.
/// The cockpit camera hides them while the view is from inside, where the glass would
/// stand between the eye and the world, and shows them again from outside.
/// </summary>
public class WindshieldFaces : MonoBehaviour
{
	/** The windshield's material index in the running edition. */
	public static int GlassMaterial => GameEditions.WindshieldMaterial(AssetSource.World.Edition);

	private MeshFilter filter;
	private readonly List<(int SubMesh, int[] Triangles)> glass = new List<(int SubMesh, int[] Triangles)>();
	private bool shown = true;

	/** True for faces drawn with the windshield material. */
	public static bool IsWindshield(int p_textureId, int p_matId)
	{
		return p_matId == GlassMaterial;
	}

	/** True for faces drawn as glass, which reflections ray trace. */
	public static bool IsGlass(int p_textureId, int p_matId)
	{
		return IsWindshield(p_textureId, p_matId);
	}

	/** Keeps the glass submeshes of a mesh, for Show to empty and refill; nothing when it has none. */
	public static WindshieldFaces Attach(GameObject p_object, MeshFilter p_filter, Mesh p_mesh, MWMeshFile.MWMeshObject[] p_meshes)
	{
		WindshieldFaces result = null;
		foreach (MWMeshFile.MWMeshObject entry in p_meshes)
		{
			if (!IsWindshield(entry.textureID, entry.materialID) || entry.subMesh >= p_mesh.subMeshCount)
				continue;
			if (result == null)
			{
				result = p_object.AddComponent<WindshieldFaces>();
				result.filter = p_filter;
			}
			result.glass.Add((entry.subMesh, p_mesh.GetTriangles(entry.subMesh)));
		}
		return result;
	}

	public void Show(bool p_show)
	{
		if (p_show == shown || filter == null || filter.sharedMesh == null)
			return;
		shown = p_show;
		foreach ((int subMesh, int[] triangles) in glass)
			filter.sharedMesh.SetTriangles(p_show ? triangles : new int[0], subMesh);
	}
}
