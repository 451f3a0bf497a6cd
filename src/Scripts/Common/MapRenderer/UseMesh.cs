/*
 * Builds a map object's visible mesh, collider and materials when the object starts. It either
 * places a same-named prefab from Resources as a child, or loads the object's poly mesh from the
 * asset archive and fills one material per submesh. Start loads the mesh groups, optionally
 * reverses winding, passes the mesh through GroundDecals, adds outlines unless textured outlines
 * are in use, and sets the collider only when the geometry has area. It then calls GenerateMat
 * once per group and stores each result in the slot named by that group's subMesh. GenerateMat
 * picks a base material and texture from the edition, archive version, material ID and texture ID,
 * then adjusts scale, animation frames, overrides and effect materials in a fixed order. Start
 * must run first, because every material helper reads the sl and source fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshCollider))]
public class UseMesh : MonoBehaviour
{
	// globals
	public static bool UseMeshOverrides = true;

    // control stuff
    public bool debug;
    public int meshNum;
    public bool loadExtraMeshes = true;
    public bool exportMeshToAsset = true;
    public float normalMapStrength = 2.5f;

    // outline materials, one unlit material per palette color
    private static readonly Dictionary<Color, Material> s_outlineMaterials = new Dictionary<Color, Material>();
    /// <summary>
    /// Width multiplier given to every outline LineRenderer that DrawOutlines creates.
    /// </summary>
    private const float OutlineWidth = 0.05f;

    /** The processed mesh */
    public MeshFilter mesh;

    /** How many mesh groups in the prj file*/
    public int numMeshes;

    /** Mat to assign managed and loaded mesh objects */
    public Material[] mats;

    // texture overrides
    public bool reverseWind;
    public int textureOverride = -1;
    public bool loadTexture;
    /// <summary>
    /// Read by the face-slot lookup in Start before any material is built, then overwritten with
    /// each extra group's texture ID, so with several groups it ends up holding the last group's
    /// ID.
    /// </summary>
    public int textureID;
    /// <summary>
    /// Written only by the window branch of GenerateMat, as the window's low nibble minus one.
    /// </summary>
    public int matID;

    /// <summary>
    /// On MW_DOS archives, makes FaceFrames treat every textured face as having clear texels, as if
    /// its material were transparent.
    /// </summary>
    public bool ClearAllTexels;
    /// <summary>
    /// Color faces whose material ID has a high nibble of 4 keep normal lighting instead of the
    /// unlit emission path.
    /// </summary>
    public bool LitColorFaces;

    /** Reference to our scene loader so we can get the shared materials */
    private SceneLoad sl;

    /** The game's assets (battlepacks, third-party mods) */
    private AssetSource source;

    private WalkCycleTarget walker;

    public bool destroyOnLoad;

    /// <summary>
    /// Chooses ColorFaceRules.Card in GenerateMat and tells WtbShape.Read which layout the file
    /// data uses.
    /// </summary>
    private bool cardShape; // the mesh file uses the card layout

    /// <summary>
    /// Runs once per object; every early return leaves the renderer's existing material and the
    /// collider untouched.
    /// </summary>
    void Start()
    {
        walker = transform.root.GetComponent<WalkCycleTarget>();

        string strippedName = gameObject.name.ToUpper();

        // ToUpper makes the check case-insensitive, so "dummy_01" is skipped too; this return
        // comes before sl is set, so Started stays false for these objects.
        if (strippedName.Contains("DUMMY") || strippedName.Contains("POFO"))
        {
            // object does not have a mech model so why even attempt to load it
            return;
        }

        source = AssetScope.For(transform);
        // The Unity object test falls back to the object tagged SceneManager, which must exist and
        // carry a SceneLoad component.
        sl = source.Textures ? source.Textures : GameObject.FindGameObjectWithTag("SceneManager").GetComponent<SceneLoad>();

        // Opens the project archive only once for the whole process, on the first object that
        // finds none loaded.
        if (MWArchive.Instance.Prj == null)
            MWArchive.Instance.Open(GameFiles.Prj);

        // Name normalisation, traced: "TREE01 (3)(Clone)" becomes "TREE01 (3)", the space at index
        // 6 makes it "TREE01.WTB", targetName becomes "POLY/TREE01.WTB", and the name ends as
        // "TREE01". With no space, or a space at index 0, no ".WTB" is added and targetName
        // carries no extension.
        gameObject.name = gameObject.name.Replace("(Clone)", ""); 
        
        GameObject skeleton = Resources.Load<GameObject>("Prefabs/GameObject");
        
        int spacePos = gameObject.name.IndexOf(" ");
        if (spacePos > 0)
            gameObject.name = gameObject.name.Substring(0, spacePos) + ".WTB";
 
        string targetName = "POLY/" + gameObject.name;
        gameObject.name = gameObject.name.Replace(".WTB", "");

        GameObject artOverride = UseMeshOverrides ? Resources.Load<GameObject>("Prefabs/MeshOverride/" + gameObject.name) : null;
        
        if (artOverride != null)
        {
            // A prefab with this object's name stands in for the poly mesh.
            GameObject overrideMesh = Instantiate(artOverride);
            // Setting parent keeps world position, so the local position and rotation are reset
            // next to put the prefab at this object's origin.
            overrideMesh.transform.parent = transform;
            overrideMesh.name = gameObject.name;

            overrideMesh.transform.localPosition = Vector3.zero;
            overrideMesh.transform.localRotation = Quaternion.identity;

            // Only the renderer is hidden; the MeshCollider keeps whatever mesh it already had.
            gameObject.GetComponent<Renderer>().enabled = false;
        } else {
			ObjectParams op = gameObject.GetComponent<ObjectParams>();

            // A missing file yields null, which the null check on the group list below turns into
            // an early return with no materials assigned.
            MWMeshFile file = source.Archive.Load<MWMeshFile>(targetName);

            MWMeshFile.MWMeshObject[] ml = file?.Meshes;
            cardShape = file != null && file.CardLayout;

            if (ml == null)
            {
                if(debug)
                    Debug.Log("Returned meshes for " + targetName + " is NULL");
                return;
            }

            if (debug)
                Debug.Log(ml.Length + " meshes found in " + targetName);

            int i = 0;
            MeshFilter mf = gameObject.GetComponent<MeshFilter>(); 
            MeshCollider mc = gameObject.GetComponent<MeshCollider>();
            MeshRenderer mr = gameObject.GetComponent<MeshRenderer>();

            numMeshes = ml.Length;

            // All groups share the first group's mesh and differ only by their subMesh index.
            Mesh shared = ml[0].mesh;

            if (reverseWind)
                shared = ReverseWind(shared);

            shared = GroundDecals.UpFacingOnly(shared, ml);

            // The collider keeps the mesh as it was before DrawOutlines, which empties outlined
            // groups' triangles in a copy, so outlined faces still collide.
            Mesh collider = shared;

            if (!TexturedOutlineMode)
                shared = DrawOutlines(shared, ml);

            mf.mesh = shared;

            // Degenerate meshes are never handed to the MeshCollider; in that case the collider
            // keeps its previous sharedMesh.
            if (HasArea(collider))
                mc.sharedMesh = collider;

            // Sized by the drawn mesh's submesh count; a slot that no group names stays null.
            Material[] materials = new Material[shared.subMeshCount];

            int i_textureID = ml[0].textureID;
            int i_matID = ml[0].materialID;

            // Reading .material gives this renderer its own material instance; when loadTexture is
            // false the first group keeps it instead of a generated one.
            Material mat = gameObject.GetComponent<MeshRenderer>().material;
                            
            if (sl.textures[0][FaceSlot(textureID)].IsAnimated)
            {
                var ft = sl.textures[0][FaceSlot(textureID)].Frames[0].TextureReference;
            }
            else
            {
                var t = sl.textures[0][FaceSlot(textureID)].Frames[0];
                var ft = t.TextureReference;
            }

            // loadTexture gates only the first group; every further group always goes through
            // GenerateMat.
            if (loadTexture) {
                mat = GenerateMat(i_matID, i_textureID, out int p_animation, out Texture2D[] p_frames, ml[0].hasColor, ml[0].color);
                if (p_frames != null)
                    AnimatedFaceTexture.Attach(gameObject, mat, p_animation, p_frames);
            }

            materials[ml[0].subMesh] = mat;

            if (numMeshes > 1) {
                i = 1;
                while (i < numMeshes) {
                    int i_textureIDa = ml[i].textureID;
                    int i_matIDa = ml[i].materialID;

                    // Kept in the field because the face-slot lookups inside GenerateMat read the
                    // parameter, not this field.
                    textureID = i_textureIDa;

                    Material secondMaterial = GenerateMat(i_matIDa, i_textureIDa, out int p_animation, out Texture2D[] p_frames, ml[i].hasColor, ml[i].color);
                    if (p_frames != null)
                        AnimatedFaceTexture.Attach(gameObject, secondMaterial, p_animation, p_frames);

                    materials[ml[i].subMesh] = secondMaterial;
                    
                    i++;
                }
            }

            WorldFade.Adopt(materials);
            mr.sharedMaterials = materials;
            // Glass is decided per group from its raw IDs, and the mark goes on the material in
            // that group's slot.
            foreach (MWImporter.MWMeshFile.MWMeshObject entry in ml)
            {
                if (WindshieldFaces.IsGlass(entry.textureID, entry.materialID))
                    RecursiveSurfaces.Mark(materials[entry.subMesh], 1f);
            }
            WindshieldFaces.Attach(gameObject, mf, shared, ml);
            ShapeBands.Attach(transform, WtbShape.Read(file.Data, cardShape));

            // Appends the first group's IDs, for example "TREE01 tID = 12 mID=34"; anything that
            // finds this object by name afterwards sees the suffix.
            gameObject.name += " tID = " + i_textureID + " mID=" + i_matID;

            // Dropping only hides the renderer; the collider, materials and attached components
            // stay.
            if (MeshOverrides.Drop(targetName, source.Game, source.Edition))
                mr.enabled = false;
		}
    }

	/// <summary>
	/// True once Start has got past the name filter and bound the scene loader.
	/// </summary>
	public bool Started
	{
		get { return sl != null; }
	}

    /**
     * Creates a material based off a texture and material code.
     *
     * @param _matID The MatID of mesh
     * @param textureID The texture ID
     *
     * @return Material assigned to GameObject
    */
    private Material GenerateMat(int _matID, int textureID, out int p_animation, out Texture2D[] p_frames, bool p_hasColor = false, Color32 p_color = default) {
        ColorFace p_colorFace;
        Material mat = null;
        Texture2D tex = null;
        int p_live = -1;
        bool inFile = false;
		
		p_frames = null;

        int faction = 0;
        // Faction comes from the root's GPSParams first, otherwise from ObjectParams on this
        // object, its parents or the root; it stays 0 when none is found.
        GPSParams gp = this.gameObject.transform.root.gameObject.GetComponent<GPSParams>();

        if (gp != null)
        {
            faction = (int) gp.faction;
        }
        else
        {
            // Try to find the objectparams component so we can get the faction for texture 20
            ObjectParams parens = this.gameObject.GetComponent<ObjectParams>();

            if (parens == null)
                parens = this.gameObject.GetComponentInParent<ObjectParams>();

            if (parens == null)
                parens = this.transform.root.GetComponent<ObjectParams>();
                
            if (parens != null)
                faction = (int) parens.faction;
        }

        // Keeps the incoming ID before any faction offset or remap, for the window, decal and
        // Titanium flip checks later on.
        int realTexID = textureID;

		// Titanium offsets texture 63 by the faction
		if (GameEditions.IsTitanium(source.Edition) && textureID == 63)
			textureID += faction;

        bool p_isColorFace = false;
        // Windshields and texture 20 never become color faces, so they always reach the textured
        // branches.
        if (!WindshieldFaces.IsWindshield(textureID, _matID) && textureID != 20)
        {
            ColorFaceRules rules = cardShape ? ColorFaceRules.Card : ColorFaceRules.For(source.Version);
            if (rules.TryResolve(_matID, textureID, p_hasColor, p_color, out p_colorFace))
            {
                // Example: _matID 74 (0x4A) shifts to 4, so that face stays lit.
                if (LitColorFaces && _matID >> 4 == 4)
                    p_colorFace.Unlit = false;

                mat = ColorFaceMaterial(p_colorFace, out tex);
                p_isColorFace = true;
            }
        }

        if (!p_isColorFace)
        {
			// Example: _matID 44 (0x2C) has high nibble 2; its slot's first frame is used, or the
			// live feed when the slot is missing or has no frames.
			if (TexturedOutlineMode && _matID >> 4 == 2)
			{
				mat = Instantiate(new Material(mats[0]));
				if (sl.textures[0].Textures.TryGetValue(FaceSlot(textureID), out BWDTextureID p_face) && p_face.Frames != null && p_face.Frames.Count > 0)
					tex = p_face.Frames[0].TextureReference.texture;
				else
					tex = LiveFaceTexture(mat, textureID, false, out p_live);
			} else if(source.Version == MWArchive.ArchiveVersion.MW_DOS) {
                mat = Instantiate(new Material(mats[0]));

				// Example: with faction 2 this reads slot 22's first frame.
				if(textureID == 20)
				{
					// Faction-colored face
					textureID += faction;
					mat = Instantiate(new Material(mats[0]));
					tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
                    TextureMods.Blocky(tex);
				}
				else if(_matID >= 80 && !MercsGlass(textureID, _matID)) { // live texture
                    // Presence is tested on the unmapped ID; when it is missing the face is read
                    // from the animation feed, and inFile is later passed to AttachLive.
                    if(!sl.textures[0].Textures.ContainsKey(textureID))
                    {
                        // Texture might be animated at runtime, provide an empty material
                        mat = Instantiate(new Material(mats[0]));
                        inFile = true;
                        tex = LiveFaceTexture(mat, textureID, true, out p_live);
                    }
                    else if(_matID == 118)
                    {
                        // Material 118 uses mats[8] only for texture 66; other textures tile twice
                        // in each direction.
                        if (textureID == 66)
                            mat = Instantiate(new Material(mats[8]));
                        else {
                            mat = Instantiate(new Material(mats[0]));
                            mat.mainTextureScale = new Vector2(2, 2);
                        }
                        tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
                        TextureMods.Blocky(tex);
                    }
                    else if(_matID == 120)
                    {
                        // Texture 0 under material 120 is drawn as texture 1, mirrored on both
                        // axes by the negative scale.
                        if(textureID == 0)
                        {
                            textureID = 1;
                            mat = Instantiate(new Material(mats[2]));
                            mat.mainTextureScale = new Vector2(-1f, -1f);
                        }
                        else
                        {
                            mat = Instantiate(new Material(mats[0]));
                        }

						// Here the faction comes only from this object's own GPSParams, not the
						// root's, and is added only when that component exists.
						gp = this.gameObject.GetComponent<GPSParams>();
						if(textureID == 20 && gp != null)
						{
							if(gp != null)
							{
								textureID += (int)gp.faction; //Add 20 to two digit faction number
							}
							tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
                            TextureMods.Blocky(tex);
						} else {
							tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
						}
                    }
                    else if(_matID == 125)
                    {
                        if(textureID == 0)
                        {
                            textureID = 1;
                        }
                        mat = Instantiate(new Material(mats[2]));
                        tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
                    }
                    else
                    {
                        // Texture 0 is drawn as texture 1; texture 20 gets the faction from
                        // ObjectParams, which must exist on this object, a parent or the root, or
                        // the faction read throws.
                        if(textureID == 0)
                        {
                            textureID = 1;
                        }

                        if(textureID == 20)
                        {
                            ObjectParams parens = this.gameObject.GetComponent<ObjectParams>();

                            if (parens == null)
                                parens = this.gameObject.GetComponentInParent<ObjectParams>();

                            if (parens == null)
                                parens = this.transform.root.GetComponent<ObjectParams>();

                            textureID += (int) parens.faction; //Add 20 to two digit faction number
                        }

                        mat = Instantiate(new Material(mats[0]));
                        tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;

                        // After the faction offset the ID is still 20 only when the faction is 0,
                        // so only then is Blocky applied.
                        if(textureID == 20)
                        {
                            TextureMods.Blocky(tex);
                        }
                    }
                }
                else {
                    // Untextured c1 materials

                    if(_matID == 28) // skin texture
                    {
                        // Materials 28 and 77 both tile slot 8 twice horizontally.
                        mat = Instantiate(new Material(mats[2]));
                        tex = (sl.textures[0][FaceSlot(8)].Frames[0]).TextureReference.texture;
                        mat.mainTextureScale = new Vector2(2, 1);
                    }
                    else if(_matID == 77) // skin texture
                    {
                        mat = Instantiate(new Material(mats[2]));
                        tex = (sl.textures[0][FaceSlot(8)].Frames[0]).TextureReference.texture;
                        mat.mainTextureScale = new Vector2(2, 1);
                    }
                    else if(_matID == WindshieldFaces.GlassMaterial)
                    {
                        // Glass gets a plain white one-pixel texture on mats[3].
                        mat = Instantiate(new Material(mats[3]));
                        tex = ColorAsTexture(new Color(1f, 1f, 1f, 1f));
                        mat.mainTextureScale = new Vector2(2, 1);
                    }
                }

                // Window IDs replace whatever the branches above chose, unless the face is the
                // glass material.
                if((realTexID == 240 || realTexID == 144 || realTexID == 96 || realTexID == 64) && _matID != WindshieldFaces.GlassMaterial) // windows
                {
                    mat = Instantiate(new Material(mats[2]));
                    mat.mainTextureScale = new Vector2(.25f, 1f);
                    mat.mainTextureOffset = new Vector2(1.953125e-05f, 0f);
                    
                    // Example: _matID 90 (0x5A) gives windowID 10, GetPlace(90, 10) returns 90 and
                    // the division makes 9, and the matID field becomes 9.
                    int windowID = _matID & 0xF;
                    int useWindowATex = GetPlace(_matID, 10);
                    useWindowATex = useWindowATex / 10;
                    
                    matID = windowID - 1;
                    
                    Color[] colors = new Color[256];
                    
                    Texture2D windowMaterialTexture = new Texture2D(256 , 1, TextureFormat.RGBA32, mipChain: false);
                    windowMaterialTexture.wrapMode = TextureWrapMode.Clamp;
                    tex = windowMaterialTexture;
                    // Copies exactly 256 entries, so Palette must hold at least 256 colors; point
                    // filtering keeps each entry a solid band.
                    var rgb = Palette;
                    for (int cnt = 0; cnt < 256; cnt++)
                        colors[cnt] = rgb[cnt];
                    
                    tex.SetPixels(colors);
                    tex.filterMode = FilterMode.Point;
                    tex.Apply();
                }
            }
			else
			{
				// mods and battlepacks
				if (_matID >= 80 && !MercsGlass(textureID, _matID))
				{
					// Textures 0 and 20 both take the faction offset, for example 20 with faction
					// 4 reads slot 24.
					if (textureID == 0 || textureID == 20) // faction-colored faces
						textureID += faction;

					if (TransparentFaceRules.Card.IsTransparent(_matID))
					{
						mat = DitheredMaterial();
						tex = TransparentFaceRules.Card.Texture(sl.textures[0][FaceSlot(textureID)].Frames[0]);
						mat.SetTextureScale("_BaseColorMap", new Vector2(1f, -1f));

						// Example: 0x8A masks to 0x80, so every transparent material from 0x80 to
						// 0x8F is drawn full bright.
						if ((_matID & 0xF0) == 0x80)
							mat.SetFloat("_FullBright", 1f);
					}
					else if(_matID == 0x78)
					{
						mat = Instantiate(new Material(mats[6]));
						tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
						mat.SetTextureScale("_MainTex", new Vector2(1f, -1f));
					}
					else if(_matID == 0x7d)
					{
						mat = Instantiate(new Material(mats[3]));
						mat.SetTextureScale("_MainTex", new Vector2(1f, -1f));
					}
					else if(_matID == 0x8f)
					{
						mat = Instantiate(new Material(mats[1]));
						tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.transparentTexture;
						mat.SetTextureScale("_MainTex", new Vector2(1f, -1f));
					}
					else if(_matID == 0x98)
					{
						mat = Instantiate(new Material(mats[0]));
						tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.transparentTexture;
						mat.SetTextureScale("_MainTex", new Vector2(1f, -1f));
					}
					else if(_matID == 0xa6)
					{
						mat = Instantiate(new Material(mats[7]));
						tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.transparentTexture;
						mat.SetTextureScale("_MainTex", new Vector2(1f, -1f));
					}
					else if(_matID == 0xa8)
					{
						mat = Instantiate(new Material(mats[0]));
						mat.mainTextureScale = new Vector2(1f, -1f);
						tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.transparentTexture;
					}
					else
					{
						mat = Instantiate(new Material(mats[2]));
						if(!sl.textures[0].Textures.ContainsKey(textureID))
						{
							tex = LiveFaceTexture(mat, textureID, false, out p_live);
						}
						else {
							tex = (sl.textures[0][FaceSlot(textureID)].Frames[0]).TextureReference.texture;
						}
					}
					
				} else if (WindshieldFaces.IsWindshield(textureID, _matID))
				{
                    UnityEngine.Debug.Log("glass");
					mat = Instantiate(new Material(mats[3]));
					tex = ColorAsTexture(Color.white);
				} else if(textureID == 0xf0) {
					mat = Instantiate(new Material(mats[0]));
					// Example: _matID 200 gives an eight-pixel strip of palette entries 39 to 46;
					// the start index stays non-negative only for _matID up to 239.
					tex = ColorAsTexture(239-_matID, 8);
				} else {
					mat = Instantiate(new Material(mats[2]));
					// Magenta marks any combination no branch above handles.
					tex = ColorAsTexture(new Color(1f,0f,1f,1f));
				}

				// Applied to whatever texture this branch produced, generated color textures
				// included.
				TextureMods.Blocky(tex);
			}
        }

		// Editions with alpha cels draw the transparent texture through the dithered material
		if (GameEditions.TexCels(source.Edition) &&
			sl.textures[0].Textures.TryGetValue(FaceSlot(textureID), out var p_tex) &&
			p_tex.Frames != null && p_tex.Frames.Count > 0 &&
			p_tex.Frames[0].TextureReference.hasAlpha)
		{
			if (tex == null || tex == p_tex.Frames[0].TextureReference.texture)
			{
				Vector2 p_scale = mat.HasProperty("_MainTex") ? mat.mainTextureScale : Vector2.one;
				mat = DitheredMaterial();
				tex = p_tex.Frames[0].TextureReference.transparentTexture;
				mat.SetTextureScale("_BaseColorMap", p_scale);
			}
		}

		// FaceFrames may replace tex with its clear-texel version and reports through p_isFrame
		// whether tex came from this slot's frames.
		p_frames = FaceFrames(mat, ref tex, _matID, textureID, out p_animation, out bool p_isFrame);

		// which cel this is, for the texture overrides
		string p_effectName = null;
		TextureOverrides.Entry p_override = null;
		if (tex != null && _matID != WindshieldFaces.GlassMaterial &&
			sl.textures[0].Textures.TryGetValue(FaceSlot(textureID), out BWDTextureID p_textured) &&
			p_textured.Frames != null && p_textured.Frames.Count > 0)
		{
			BWDBmpj p_frame = p_textured.Frames[0];
			// The override name is taken only when the texture really came from this slot, whether
			// as a recognised frame, the live feed for the same slot, or the slot's opaque or
			// transparent first frame.
			if (p_isFrame || p_live == FaceSlot(textureID) || tex == p_frame.TextureReference.texture || tex == p_frame.TextureReference.transparentTexture)
			{
				p_effectName = p_frame.TextureReference.name ?? p_frame.TextureName;
				p_override = TextureOverrides.For(p_effectName);
			}
		}

		// textures are scaled to a 64x64 reference size
		bool p_hasTextureProperty = mat.shader.FindPropertyIndex("_MainTex") >= 0;
		// Live faces take their size from the animation; others from the texture's logical size.
		Vector2Int p_fpSize = p_live >= 0
			? AnimatedTextures.FrameSize(source.Prj, p_live)
			: TextureMods.LogicalSize(tex);

		// Example: a 32x128 texture gives a scale of (2, 0.5); only scales that are exactly one or
		// (1, -1) are replaced, so tiling such as 118's (2, 2) is left alone.
		if (tex != null && (p_fpSize.x != 64 || p_fpSize.y != 64))
		{
			Vector2 p_fpScale = new Vector2(64f / p_fpSize.x, 64f / p_fpSize.y);
			foreach (string p_property in new[] { "_MainTex", "_BaseColorMap" })
			{
				bool p_hasProperty = p_property == "_MainTex" ? p_hasTextureProperty : mat.HasProperty(p_property);
				if (!p_hasProperty) continue;
				Vector2 p_scale = mat.GetTextureScale(p_property);
				if (p_scale == Vector2.one)
					mat.SetTextureScale(p_property, p_fpScale);
				else if (p_scale == new Vector2(1f, -1f))
					mat.SetTextureScale(p_property, new Vector2(p_fpScale.x, -p_fpScale.y));
			}
		}

		// Titanium texture 63 on the live feed is flipped vertically on top of the scale set
		// above.
		if (GameEditions.IsTitanium(source.Edition) && realTexID == 63 && p_live >= 0)
		{
			foreach (string p_property in new[] { "_MainTex", "_BaseColorMap" })
			{
				bool p_hasProperty = p_property == "_MainTex" ? p_hasTextureProperty : mat.HasProperty(p_property);
				if (!p_hasProperty) continue;
				Vector2 p_scale = mat.GetTextureScale(p_property);
				mat.SetTextureScale(p_property, new Vector2(p_scale.x, -p_scale.y));
			}
		}

        // A null texture is still written to _MainTex, while _BaseColorMap keeps its texture in
        // that case.
        if (p_hasTextureProperty) {
            mat.SetTexture("_MainTex", tex);
        }

		if (mat.HasProperty("_BaseColorMap"))
		{
			if (tex != null)
				mat.SetTexture("_BaseColorMap", tex);
			// Copies _MainTex tiling and offset to _BaseColorMap only when they differ from the
			// defaults, so HDRP materials see the same mapping.
			if (p_hasTextureProperty && mat.GetTextureScale("_MainTex") != Vector2.one)
				mat.SetTextureScale("_BaseColorMap", mat.GetTextureScale("_MainTex"));
			if (p_hasTextureProperty && mat.GetTextureOffset("_MainTex") != Vector2.zero)
				mat.SetTextureOffset("_BaseColorMap", mat.GetTextureOffset("_MainTex"));
		}

        // Example: _matID 95 (0x5F) has bits 4 to 6 equal to 5 and a low nibble of 15, so on
        // MW_DOS an animated face with it goes full bright unless an override exists.
        if (p_isFrame || p_live >= 0)
        {
            if (source.Version == MWArchive.ArchiveVersion.MW_DOS && SoftwareFullBright(_matID) && p_override == null)
                FullBright(mat, tex);
        }

		if (p_override != null)
		{
			// Overrides that need the world shader replace a plain HDRP/Lit material; the old one
			// is destroyed so it is not left behind.
			if (TextureOverrides.NeedsWorldShader(p_override) && mat.shader.name == "HDRP/Lit")
			{
				Material p_lit = mat;
				mat = TextureOverrides.WorldFaceMaterial(p_lit);
				UnityEngine.Object.Destroy(p_lit);
				TextureOverrides.ApplyWorld(mat, p_override, tex);
			}
			else
			{
				TextureOverrides.Apply(mat, p_override, tex);
			}
		}

		// Alpha-cut effect cels and ground decals get an effect material
		GraphicsConfig.Settings p_fx = GraphicsConfig.Current;
		// An effect material replaces the face only when it is an effect cel or a ground decal and
		// already cuts out alpha, through the dithered shader or alpha cutoff.
		if (p_fx.alphaEffects)
		{
			bool p_effect = BandRenderer.IsEffectCel(p_effectName) || GroundDecals.IsDecal(realTexID, _matID);
			if (p_effect && ((s_dithered != null && mat.shader == s_dithered) ||
				(mat.HasProperty("_AlphaCutoffEnable") && mat.GetFloat("_AlphaCutoffEnable") > 0f)))
			{
				bool p_additive = p_fx.additiveEffects && p_override != null && p_override.Emissive;
				Material p_effectMaterial;
				if (p_override != null)
				{
					p_effectMaterial = BandRenderer.LitEffectMaterial(p_override, tex, p_additive, 1f);
					// Color, tiling and offset are copied from the outgoing material so the effect
					// maps the texture the same way.
					p_effectMaterial.SetColor("_BaseColor", mat.GetColor("_BaseColor"));
					p_effectMaterial.SetTextureScale("_BaseColorMap", mat.GetTextureScale("_BaseColorMap"));
					p_effectMaterial.SetTextureOffset("_BaseColorMap", mat.GetTextureOffset("_BaseColorMap"));
					if (p_effectMaterial.GetTexture("_EmissiveColorMap") != null)
					{
						p_effectMaterial.SetTextureScale("_EmissiveColorMap", mat.GetTextureScale("_BaseColorMap"));
						p_effectMaterial.SetTextureOffset("_EmissiveColorMap", mat.GetTextureOffset("_BaseColorMap"));
					}
				}
				else
				{
					p_effectMaterial = BandRenderer.EffectAlphaMaterial(1f, p_additive);
					Color p_faceColor = mat.GetColor("_BaseColor");
					p_effectMaterial.SetColor("_UnlitColor", new Color(p_faceColor.r, p_faceColor.g, p_faceColor.b, 1f));
					p_effectMaterial.SetTexture("_UnlitColorMap", tex);
					p_effectMaterial.SetTextureScale("_UnlitColorMap", mat.GetTextureScale("_BaseColorMap"));
					p_effectMaterial.SetTextureOffset("_UnlitColorMap", mat.GetTextureOffset("_BaseColorMap"));
				}
				// The replaced material is destroyed because nothing else refers to it.
				UnityEngine.Object.Destroy(mat);
				mat = p_effectMaterial;

				// Decals are drawn single-sided
				if (GroundDecals.IsDecal(realTexID, _matID))
				{
					mat.SetFloat("_DoubleSidedEnable", 0f);
					mat.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Back);
					mat.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Back);
					HDMaterial.ValidateMaterial(mat);
				}
			}
		}

		// Attached last so the live animation drives the final material rather than one replaced
		// above.
		if (p_live >= 0)
			AnimatedFaceTexture.AttachLive(gameObject, mat, p_live, inFile);

        return mat;
    }

	/**
	 * Builds the frame set for animated faces from the container's frames,
	 * either the plain or the transparent textures in the same order.
	 * Null for single-frame faces and untextured materials.
	 */
	private Texture2D[] FaceFrames(Material p_mat, ref Texture2D p_texture, int p_matId, int p_textureId, out int p_animation, out bool p_isFrame)
	{
		p_animation = 256 + (p_textureId & 255);
		p_isFrame = false;

		if (p_texture == null || !sl.textures[0].Textures.TryGetValue(FaceSlot(p_textureId), out BWDTextureID p_textured)
			|| p_textured.Frames == null || p_textured.Frames.Count == 0)
			return null;

		// Three ways to match: the opaque first frame, optionally turned into clear texels with
		// alpha clipping; the clear-texel first frame; or, for alpha-cel editions, the transparent
		// first frame. Any other texture is not treated as a frame.
		TransparentFaceRules rules = TransparentFaceRules.For(source.Version);
		bool clearTexels = rules.IsTransparent(p_matId) || (ClearAllTexels && source.Version == MWArchive.ArchiveVersion.MW_DOS);
		BWDBmpj first = p_textured.Frames[0];

		Func<BWDBmpj, Texture2D> p_select;
		if (p_texture == first.TextureReference.texture)
		{
			if (clearTexels)
			{
				p_texture = rules.Texture(first);
				ClipAlpha(p_mat);
				p_select = rules.Texture;
			}
			else
			{
				p_select = frame => frame.TextureReference.texture;
			}
		}
		else if (clearTexels && p_texture == rules.Texture(first))
		{
			p_select = rules.Texture;
		}
		else if (GameEditions.TexCels(source.Edition) && first.TextureReference.hasAlpha &&
			p_texture == first.TextureReference.transparentTexture)
		{
			p_select = frame => frame.TextureReference.transparentTexture;
		}
		else
		{
			return null;
		}

		// Set before the count check, so single-frame faces still count as frames for override
		// lookup and full bright while returning null.
		p_isFrame = true;

		if (p_textured.Frames.Count < 2)
			return null;

		Texture2D[] p_frames = new Texture2D[p_textured.Frames.Count];
		for (int p_i = 0; p_i < p_frames.Length; p_i++)
		{
			p_frames[p_i] = p_select(p_textured.Frames[p_i]);
			// Replacements keep their own sampling; the others match the first frame
			if (p_frames[p_i] != null && !TextureMods.IsReplacement(p_frames[p_i]))
				p_frames[p_i].filterMode = p_texture.filterMode;
		}
		return p_frames;
	}

	/**
	 * The face's current texture, read live from the animation feed.
	 */
	private Texture2D LiveFaceTexture(Material p_mat, int p_textureId, bool p_transparent, out int p_animation)
	{
		// Same 256-plus-low-byte number as FaceFrames; the caller keeps it as p_live and compares
		// it with the face slot later.
		p_animation = 256 + (p_textureId & 255);
		ClipAlpha(p_mat);
		return AnimatedTextures.CurrentTexture(source.Prj, p_animation, p_transparent) ?? AnimatedFaceTexture.Clear;
	}

	private static bool SoftwareFullBright(int p_matId)
	{
		// Example: 0xDF gives (13 & 7) = 5 and a low nibble of 15, so it is true; 0x4F gives 4, so
		// it is false.
		return (p_matId >> 4 & 7) >= 5 && (p_matId & 0xF) == 0xF;
	}

	private static void FullBright(Material p_mat, Texture2D p_texture)
	{
		// Materials without an emissive map are left as they are.
		if (p_mat.shader.FindPropertyIndex("_EmissiveColorMap") < 0)
			return;

		// Black base and an emissive copy of the texture with matching mapping leave only the
		// emission visible; exposure weight 0 keeps it independent of scene exposure.
		p_mat.SetColor("_BaseColor", new Color(0f, 0f, 0f, 1f));
		p_mat.SetTexture("_EmissiveColorMap", p_texture);
		p_mat.SetTextureScale("_EmissiveColorMap", p_mat.GetTextureScale("_BaseColorMap"));
		p_mat.SetTextureOffset("_EmissiveColorMap", p_mat.GetTextureOffset("_BaseColorMap"));
		p_mat.SetColor("_EmissiveColor", Color.white);
		p_mat.SetFloat("_EmissiveExposureWeight", 0f);
		HDMaterial.ValidateMaterial(p_mat);
	}

	/// <summary>
	/// Materials without the cutoff property are left as they are; others cut at alpha 0.5.
	/// </summary>
	private static void ClipAlpha(Material p_mat)
	{
		if (!p_mat.HasProperty("_AlphaCutoffEnable"))
			return;

		HDMaterial.SetAlphaClipping(p_mat, true);
		HDMaterial.SetAlphaCutoff(p_mat, 0.5f);
		HDMaterial.ValidateMaterial(p_mat);
	}

	// Dithered cutout shader; null on a build with no shader asset
	private static Shader s_dithered;

	private Material DitheredMaterial()
	{
		if (s_dithered == null)
			s_dithered = Resources.Load<Shader>("Shaders/DitheredCutout");
		if (s_dithered == null)
		{
			Debug.LogError("UseMesh: Shaders/DitheredCutout didn't load; transparent faces use a plain cutout.");
			// The fallback is a clone of mats[0], so the effect check in GenerateMat sees it as
			// dithered only if its alpha cutoff is on.
			return Instantiate(new Material(mats[0]));
		}
		Material p_dithered = new Material(s_dithered);
		HDMaterial.ValidateMaterial(p_dithered);
		return p_dithered;
	}

    /**
     * Returns the digit of value at the given place, multiplied by the place.
     *
     * @return value % (place * 10) - value % place
     */
    public int GetPlace(int value, int place)
    {
        // Example: GetPlace(1234, 10) is 34 - 4 = 30.
        return value % (place * 10) - value % place;
    }

    // create texture based off an index on a pallette file, range being how many colors to copy from index onwards 
    // e.g. colorAsTexture(64, 10) would create a 10 color texture
    private Texture2D ColorAsTexture(int index, int range) {
        // One pixel wide and range pixels tall, read from the day-standard palette; index + range
        // - 1 must stay inside that palette.
        Texture2D tex = new Texture2D(1, range);
        Color[] cols = PaletteGroup[BWDPalg.PaletteID.DAY_STANDARD].colors;
        Color[] pixels = new Color[range];
        for (int i = 0; i < range; i++)
            pixels[i] = cols[index+i];

        tex.SetPixels(pixels);
        tex.Apply();

        return tex;
    }

    /**
	 * Material and texture for a decoded color face: a single palette entry,
	 * the face's own color, or the whole palette as a 256x1 strip.
	 */
	private Material ColorFaceMaterial(ColorFace p_face, out Texture2D p_texture)
	{
		// Every kind starts from a clone of mats[2]; any kind other than a palette entry or face
		// color gets the whole palette as a strip with a quarter-width scale.
		Material p_mat = Instantiate(new Material(mats[2]));
		switch (p_face.What)
		{
			case ColorFace.Kind.PaletteEntry:
				p_texture = ColorAsTexture(p_face.Entry, 1);
				break;
			case ColorFace.Kind.FaceColor:
				p_texture = ColorAsTexture(p_face.Color);
				break;
			default:
				p_mat.mainTextureScale = new Vector2(0.25f, 1f);
				p_mat.mainTextureOffset = new Vector2(1.953125e-05f, 0f);
				Texture2D p_colorTexture = new Texture2D(256, 1, TextureFormat.RGBA32, mipChain: false);
				p_colorTexture.filterMode = FilterMode.Point;
				p_colorTexture.wrapMode = TextureWrapMode.Clamp;
				p_texture = p_colorTexture;
				p_texture.SetPixels(Palette);
				p_texture.Apply();
				break;
		}

		// Only the vertex palette strip stays point-filtered; one-pixel textures switch to
		// bilinear.
		if (p_face.What != ColorFace.Kind.VertexPalette)
			p_texture.filterMode = FilterMode.Bilinear;

		// For the palette strip the unlit color is pixel (0, 0), the first palette entry.
		if (p_face.Unlit)
			p_texture = Unlit(p_mat, p_texture.GetPixel(0, 0), p_texture);

		return p_mat;
	}

	/**
	 * Self-lit color through HDRP/Lit's emission slot.
	 */
	private Texture2D Unlit(Material p_mat, Color p_color, Texture2D p_texture)
	{
		if (!p_mat.HasProperty("_EmissiveColor"))
			return p_texture;

		// The color is converted to linear because HDRP emission expects linear values; the black
		// texture returned makes the base color add nothing.
		p_mat.SetColor("_EmissiveColor", p_color.linear);
		p_mat.SetFloat("_EmissiveExposureWeight", 0f);
		return ColorAsTexture(Color.black);
	}
	
	private Texture2D ColorAsTexture(Color col) {
        Texture2D tex = new Texture2D(1, 1);
		tex.SetPixel(0, 0, col);
        tex.Apply();
        return tex;
    }

	/**
	 * Titanium and battlepacks draw textured polygons without outlines.
	 */
	private bool TexturedOutlineMode
	{
		// When true, Start skips DrawOutlines and GenerateMat sends high-nibble-2 materials to the
		// textured branch.
		get { return GameEditions.IsTitanium(source.Edition) || source.Edition == GameEdition.BattlePack; }
	}

	/**
	 * The live 256-entry palette: the asset source's own, else MissionData's.
	 */
	private Color[] Palette
	{
		get { return source.Palette ?? MissionData.pal; }
	}

	private BWDPalg PaletteGroup
	{
		// Example: a bwdFile of "desert" reads the container entry "DESERTPAL1.BWD".
		get { return source.PaletteGroup ?? MissionData.bwdContainer[sl.bwdFile.ToUpper() + "PAL1.BWD"].palg; }
	}

	/**
	 * One unlit outline strip per polygon for the mesh groups that have
	 * outlines; those groups' triangles are removed from a copy of the shared
	 * mesh. Returns the shared mesh unchanged with no outlines.
	 */
	private Mesh DrawOutlines(Mesh p_shared, MWMeshFile.MWMeshObject[] p_groups)
	{
		Mesh p_mesh = p_shared;
		foreach (MWMeshFile.MWMeshObject p_group in p_groups)
		{
			if (p_group.outlines == null)
				continue;

			if (p_mesh == p_shared)
			{
				p_mesh = Instantiate(p_shared);
				p_mesh.name = p_shared.name;
			}

			// The group's filled triangles are cleared from the copy so only its outline shows.
			p_mesh.SetTriangles(Array.Empty<int>(), p_group.subMesh);

			// Example: materialID 0x23 and textureID 0x5C give index 0x30 | 0x5 = 0x35, palette
			// entry 53.
			Material p_material = OutlineMaterial(PaletteColor((p_group.materialID & 0xF) << 4 | p_group.textureID >> 4));

			GameObject p_outlines = new GameObject("outlines");
			p_outlines.transform.SetParent(transform, false);
			foreach (Vector3[] p_polygon in p_group.outlines)
			{
				// Each polygon becomes a closed loop in the object's local space and casts no
				// shadow.
				LineRenderer p_line = new GameObject("outline", typeof(LineRenderer)).GetComponent<LineRenderer>();
				p_line.transform.SetParent(p_outlines.transform, false);
				p_line.useWorldSpace = false;
				p_line.loop = true;
				p_line.positionCount = p_polygon.Length;
				p_line.SetPositions(p_polygon);
				p_line.widthMultiplier = OutlineWidth;
				p_line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				p_line.sharedMaterial = p_material;
			}
		}
		return p_mesh;
	}

	/** One unlit material per palette color. */
	private static Material OutlineMaterial(Color p_color)
	{
		// The null check also catches materials Unity has destroyed, which are then rebuilt.
		if (s_outlineMaterials.TryGetValue(p_color, out Material p_material) && p_material != null)
			return p_material;

		// Shader.Find needs HDRP/Unlit to be included in the build.
		p_material = new Material(Shader.Find("HDRP/Unlit")) { name = "Outline" };
		p_material.SetColor("_UnlitColor", p_color);
		s_outlineMaterials[p_color] = p_material;
		return p_material;
	}

	private Color PaletteColor(int p_index)
	{
		return PaletteGroup[BWDPalg.PaletteID.DAY_STANDARD].colors[p_index];
	}

    /**
     * Reverses the wind on a mesh by flipping triangle winding and inverting normals.
     *
     * @param p_shared The shared mesh to work with
     *
     * @return new mesh
     */
    private Mesh ReverseWind(Mesh p_shared)
    {
        // Works on a copy so the archive's mesh is left untouched.
        Mesh mesh = Instantiate(p_shared);
        mesh.name = p_shared.name;

        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            int[] tris = mesh.GetTriangles(i);
            int triCount = tris.Length / 3;

            for (int j = 0; j < triCount; j++)
            {
                // Swapping the first two indices reverses each triangle's winding, for example (0,
                // 1, 2) becomes (1, 0, 2).
                int temp = tris[j * 3];
                tris[j * 3] = tris[j * 3 + 1];
                tris[j * 3 + 1] = temp;
            }

            mesh.SetTriangles(tris, i);
        }

        Vector3[] normals = mesh.normals;

        for (int k = 0; k < normals.Length; k++)
        {
            normals[k] = -normals[k];
        }

        mesh.normals = normals;

        // Tangents are rebuilt after the normals flip so normal-mapped lighting matches the new
        // winding.
        mesh.RecalculateTangents();

        return mesh;
    }

	/** True when the mesh contains at least one polygon with area. */
	private static bool HasArea(Mesh p_mesh)
	{
		Vector3[] v = p_mesh.vertices;
		for (int s = 0; s < p_mesh.subMeshCount; s++)
		{
			int[] t = p_mesh.GetTriangles(s);
			for (int i = 0; i + 2 < t.Length; i += 3)
				if (Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).sqrMagnitude > 1e-12f)
					return true;
		}
		return false;
	}

	private int FaceSlot(int p_textureId)
	{
		// The slot depends on the edition as well as the ID, so the same ID can map to different
		// slots in different editions.
		return BWDTextureContainer.FaceSlot(p_textureId, source.Edition);
	}

	/** Windshield faces in Mercenaries. */
	private static bool MercsGlass(int p_textureId, int p_matId)
	{
		// Glass counts only when Mercenaries is the current game; elsewhere these faces stay in
		// the live-texture branches.
		return MechWarriorGames.Current == MechWarriorGame.Mercenaries && WindshieldFaces.IsWindshield(p_textureId, p_matId);
	}
}
