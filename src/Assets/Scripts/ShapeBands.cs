/*
 * Draws the sprite and beam faces of a legacy shape as bands and hides their face groups from the
 * mesh. Attach scans the faces once and adds the component only when such a face exists. The
 * groups are then dropped either from the shape by CutOut before meshing, or from a copy of the
 * mesh by EnsureBuilt, which LateUpdate retries until a mesh and a renderer exist. While enabled,
 * the component is registered with BandRenderer.
 */
using System.Collections.Generic;
using System.Linq;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering;

//! After the legacy WTB has been turned into a mesh, sprite planes and beams are cut out and drawn as bands
public sealed class ShapeBands : MonoBehaviour, IBandSource
{
    private readonly List<Band> bands = new List<Band>();
    //! Indices of hidden groups
    private readonly List<int> hiddenGroups = new List<int>();
    /// <summary>
    /// Set once EnsureBuilt has run; the bands stay invisible until then.
    /// </summary>
    private bool built;
    //! Hides the bands while set.
    public bool Suppressed;


    public bool Visible => built && !Suppressed && isActiveAndEnabled;
    public Matrix4x4 Matrix => transform.localToWorldMatrix;
    public IReadOnlyList<Band> Bands => bands;
    public Material Template { get; private set; }
    public float Boost => 1;
    public bool Unlit => false;
    public PrjFile Prj { get; private set; }

    public static ShapeBands Attach(Transform p_mesh, WtbShape p_shape)
    {
        if (p_mesh == null || p_shape == null)
            return null;
        AssetSource assets = AssetScope.For(p_mesh);
        bool threeDfx = assets.Version == MWArchive.ArchiveVersion.MW_3DFX;
        int[] groups = LegacyMeshGroups.FaceGroups(p_shape, out _);
        ShapeBands result = null;
        // Deduplicates beam bands by ends, animation and flip; sprite bands are not deduplicated.
        HashSet<(Vector3,Vector3,int,bool)> seen = new HashSet<(Vector3,Vector3,int,bool)>();
        bool titanium = assets.Edition == GameEdition.Titanium16;
        // Only 3Dfx or Titanium16 assets without their own texture set fall back to the SceneLoad
        // on the tagged scene manager; the first texture set supplies the slot table that the
        // sprite checks use.
        GameObject sceneManager = (threeDfx || titanium) && assets.Textures == null ? GameObject.FindGameObjectWithTag("SceneManager") : null;
        SceneLoad slot0 = assets.Textures != null ? assets.Textures : sceneManager != null ? sceneManager.GetComponent<SceneLoad>() : null;
        Dictionary<int, BWDTextureID> textures = slot0 != null && slot0.textures.Count > 0 ? slot0.textures[0].Textures : null;

        for (int i = 0; i < p_shape.Faces.Length; ++i)
        {
            WtbShape.Face face = p_shape.Faces[i];
            if (threeDfx && IsSprite(face, textures, assets.Edition))
            {
                if (result == null)
                    result = p_mesh.gameObject.AddComponent<ShapeBands>();
                // A face group is hidden once, even when several of its faces become bands.
                if (!result.hiddenGroups.Contains(groups[i]))
                    result.hiddenGroups.Add(groups[i]);
                // Sprite bands animate from 256 plus the face's low Id byte, so low byte 5 gives
                // 261.
                if (SpriteEnds(p_shape, face, out Vector3 bottom, out Vector3 top))
                    result.bands.Add(new Band { Start = bottom, End = top, Animation = 256 + (face.Id & 255) });
            }
            else if (titanium && IsTitaniumSprite(face, textures))
            {
                if (result == null)
                    result = p_mesh.gameObject.AddComponent<ShapeBands>();
                if (!result.hiddenGroups.Contains(groups[i]))
                    result.hiddenGroups.Add(groups[i]);
                // Titanium sprites run from top to bottom, the reverse of 3Dfx sprites.
                if (SpriteEnds(p_shape, face, out Vector3 bottom, out Vector3 top))
                    result.bands.Add(new Band { Start = top, End = bottom, Animation = 256 + (face.Id & 255) });
            }
            else if ((face.Id & 61440) == 12288)
            {
                // Beam faces, whose Id bits 12 to 15 equal 3, add the component and hide their
                // group whether or not a band follows.
                if (result == null)
                    result = p_mesh.gameObject.AddComponent<ShapeBands>();
                if (!result.hiddenGroups.Contains(groups[i]))
                    result.hiddenGroups.Add(groups[i]);
                // Outside 3Dfx, beams whose low four Id bits are neither 0 nor 3 are hidden but
                // get no band.
                if (!threeDfx && (face.Id & 15) != 0 && (face.Id & 15) != 3)
                    continue;
                // Bits 4 to 11 of the Id give the animation, so Id 0x3253 gives 0x25 = 37.
                int animation = (face.Id & 4080) >> 4;
                if (animation >= 256)
                    animation -= 256;
                // The seen check runs only when both ends were found, so a face without them adds
                // nothing.
                if (FindEnds(p_shape, face, out Vector3 start, out Vector3 end, out bool flip))
                if (seen.Add((start, end, animation, flip)))
                    result.bands.Add(new Band { Start = start, End = end, Flip = flip, Animation = animation });
            }
        }
        // When no face qualifies, null is returned and no component is added.
        if (result != null)
            result.Prj = assets.Prj;
        return result;
    }

    private static bool IsSprite(WtbShape.Face p_face, Dictionary<int, BWDTextureID> p_slots, GameEdition p_edition)
    {
        //! Transparent card faces without a texture in their slot are drawn as sprite bands
        return p_slots != null
            && TransparentFaceRules.Card.IsTransparent(p_face.Id >> 8)
            && !p_slots.ContainsKey(BWDTextureContainer.FaceSlot(p_face.Id & 255, p_edition));
    }

    private static bool IsTitaniumSprite(WtbShape.Face p_face, Dictionary<int, BWDTextureID> p_slots)
    {
        // Titanium slots are looked up directly at 256 plus the low Id byte rather than through
        // FaceSlot.
        return p_slots != null
            && TransparentFaceRules.Software.IsTransparent(p_face.Id >> 8)
            && !p_slots.ContainsKey(256 + (p_face.Id & 255));
    }

    //! Bottom and top center of the face's bounding box
    private static bool SpriteEnds(WtbShape p_shape, WtbShape.Face p_face, out Vector3 p_bottom, out Vector3 p_top)
    {
        p_bottom = p_top = Vector3.zero;
        if (p_face.Indices == null || p_face.Indices.Length < 3)
            return false;
        Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
        foreach (ushort index in p_face.Indices)
        {
            WtbShape.Vertex vertex = p_shape.Vertices[index];
            Vector3 point = new Vector3(vertex.X, vertex.Y, vertex.Z) / 100f;
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
        if (max.y - min.y <= 0)
            return false;
        Vector3 center = (min + max) / 2;
        p_bottom = new Vector3(center.x, min.y, center.z);
        p_top = new Vector3(center.x, max.y, center.z);
        return true;
    }

    //! Among the first three vertices, U=0,V=0 is the start and U=0,V!=0 the end; a negative V flips the band
    private static bool FindEnds(WtbShape p_shape, WtbShape.Face p_face, out Vector3 p_start, out Vector3 p_end, out bool p_flip)
    {
        bool hasStart = false, hasEnd = false;
        p_start = p_end = Vector3.zero;
        p_flip = false;
        if (p_face.Indices.Length < 2)
            return false;
        // Only the first three vertices are examined, and a later vertex overrides an earlier one
        // with the same role.
        for ( int i = 0; i < 3 && i < p_face.Indices.Length; i++)
        {
            WtbShape.Vertex vertex = p_shape.Vertices[p_face.Indices[i]];
            Vector3 point = new Vector3(vertex.X, vertex.Y, vertex.Z) / 100f;
            // For example, vertices with (U,V) of (0,0), (0,-1) and (1,-1) give a start, an end
            // and a flip.
            if (vertex.U == 0)
            {
                if (vertex.V != 0)
                {
                    p_end = point;
                    hasEnd = true;
                    if (vertex.V < 0)
                        p_flip = true;
                }
                else
                {
                    p_start = point;
                    hasStart = true;
                }
            }
            else if (vertex.V < 0)
                p_flip = true;
        }
        return hasStart && hasEnd;
    }

    //! The shape without the faces drawn as bands, for a mesh built from the shape rather than from its groups: nothing is left to hide
    public WtbShape CutOut(WtbShape p_shape)
    {
        int[] groups = LegacyMeshGroups.FaceGroups(p_shape, out _);
        WtbShape result = new WtbShape { Name = p_shape.Name, Flags = p_shape.Flags, Vertices = p_shape.Vertices,
            Faces = p_shape.Faces.Where((f, i) => !hiddenGroups.Contains(groups[i])).ToArray() };
        // Clearing the list leaves EnsureBuilt nothing to empty, so Template stays null unless
        // EnsureBuilt ran before this call.
        hiddenGroups.Clear();
        return result;
    }

    //! Empty the hidden groups on a copy of the mesh. Called from LateUpdate() until built.
    public bool EnsureBuilt()
    {
        if (built)
            return true;
        // Returns false without marking the component built until both a mesh and a renderer
        // exist, so LateUpdate tries again next frame.
        if (!TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null || !TryGetComponent(out MeshRenderer renderer))
            return false;
        Material[] materials = renderer.sharedMaterials;
        Mesh usage = null;
        foreach (int i in hiddenGroups)
        {
            if (i >= filter.sharedMesh.subMeshCount)
                continue;
            // Template is the material of the first hidden group within the submesh range that has
            // a material.
            if (Template == null && i < materials.Length)
                Template = materials[i];
            if (usage == null)
                usage = Instantiate(filter.sharedMesh);
            // An empty triangle list removes the group's faces but keeps the submesh index, so the
            // material slots still line up.
            usage.SetTriangles(new int[0], i);
        }

        if (usage != null)
            filter.sharedMesh = usage;

        built = true;
        return true;
    }

    private void OnEnable()
    {
        BandRenderer.Add(this);
    }

    private void OnDisable()
    {
        BandRenderer.Remove(this);
    }

    private void LateUpdate()
    {
        if (!built)
            EnsureBuilt();
    }
}
