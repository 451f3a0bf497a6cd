/*
 * Lets a user browse the CEL images in the archive one at a time on a quad, with the image's name
 * and index in a text label. Awake opens the archive, loads the palette into MissionData, lists
 * the CEL directory and shows the first entry. Update moves an index through that list with the
 * arrow keys, wraps it at both ends and, only after a key press, loads that entry again. Space
 * switches between the entry's texture and its texture555 variant.
 */
using System.Collections.Generic;
using MWImporter;
using UnityEngine;

public class TextureViewer : MonoBehaviour
	{
	public string[] meshName;
	public int meshNum;
	public Mesh[] meshArray;
        public Material baseMat;
	public Material transparentMat;
	public Material windowMat;
	public Dictionary<int, Material> matArray;
	public int[] matIndexArray;
	public Texture2D[] texArray;
	public Vector2[] texOffsetArray;
	public Vector2[] texScaleArray;
	public MeshRenderer quad;
	public TextMesh text;
	CELDebug celdebug;
	string[] files;
	int index;
	int fileIndex;
	float time;

	public bool cycleLeft;
	public List<Mesh[]> meshes = new List<Mesh[]>();
	public int numMeshes = -1;
	int textureIndex;
	
	public bool enableRed;
	public int redshift;
	public int bitmask = 0x1F;
	public float divisor = 31f;
	
	public bool enableGreen;
	public int greenshift;
	
	public bool enableBlue;
	public int blueshift;
	
	public int preshift = 3;
	public int[] channels = { 0, 1, 2 };
	
	public bool enablealpha;
	public int alphashift = 12;
	
	ushort[] pixels;
	int height;
	int width;

	bool use555;
	Texture2D texture;

	// Use this for initialization
	void Awake()
		{
		// The archive has to be open before the palette, the directory listing and any cel can be
		// loaded.
		MWArchive.Instance.Open(GameFiles.Prj);
		// The archive's palette, which the 8-bit cels are drawn through.
		MissionData.pal = MWArchive.Instance.Load<MWColFile>("PAL", 1)?.colors;

		matArray = new Dictionary<int, Material>();

		List<MW555File> celFiles = new List<MW555File>();
		files = MWArchive.Instance.ListDirectory("CEL");
		

		// use555 starts false, so the first image shown is the plain texture of entry 0.
		Texture2D path = MWArchive.Instance.Load<MW555File>("CEL/" + files[0])?.texture as Texture2D;
		quad.material.mainTexture = path;
		text.text = path.name + "\n" + fileIndex;
		}

	// Update is called once per frame
	void Update()
		{
		float dTime = Time.deltaTime;
		time += dTime;

		bool needLoad = false;

		if(Input.GetKeyDown(KeyCode.LeftArrow))
			{
			needLoad = true;
			fileIndex--;
			}
			
		if(Input.GetKeyDown(KeyCode.RightArrow))
			{
			needLoad = true;
			fileIndex++;
			}

		if(Input.GetKeyDown(KeyCode.DownArrow))
			{
			needLoad = true;
			fileIndex += 10;
			}

		if(Input.GetKeyDown(KeyCode.UpArrow))
			{
			needLoad = true;
			fileIndex -= 10;
			}

		if(Input.GetKeyDown(KeyCode.Space))
			{
			needLoad = true;
			use555 = !use555;
			}

		// Wraps below zero: with 100 files, -10 becomes 100 + (-10 % 100) = 90; -100 becomes 100 +
		// 0 = 100, which the next check turns into 0.
		if(fileIndex < 0)
			fileIndex = files.Length + fileIndex % files.Length;

		if(fileIndex >= files.Length)
			fileIndex %= files.Length;

		// Loading only on a key press keeps the archive from being read every frame.
		if(needLoad)
			{
			
			if(use555)
				{
				texture = MWArchive.Instance.Load<MW555File>("CEL/" + files[fileIndex])?.texture555 as Texture2D;
				}
			else
				{
				texture = MWArchive.Instance.Load<MW555File>("CEL/" + files[fileIndex])?.texture as Texture2D;				
				}
			quad.material.mainTexture = texture;
			text.text = texture.name + "\n" + fileIndex;
				
			}
		}
	}
