using System.Collections.Generic;
using System.IO;

using Debug = UnityEngine.Debug;

namespace MWImporter.BWD {
  /* Container for translating Texture ID's into BWDTextureID - Used by objects such as Terrain (BLKX), or (GT) */
  public class BWDTextureContainer : BWDNode {

    public Dictionary<int, BWDTextureID> Textures {
      get;
      private set;
    }

    /// <summary>
    /// A missing key returns a fresh 1x1 magenta placeholder on every call; it is not stored in
    /// Textures.
    /// </summary>
    public BWDTextureID this[int key] {
      get {
        BWDTextureID id;
        Textures.TryGetValue(key, out id);
        if(id == null) {
          id = new BWDTextureID();
          id.Frames = new List<BWDBmpj>();
          BWDBmpj bmpj = new BWDBmpj();
          bmpj.TextureId = -1;
          bmpj.TextureName = "Unknown (Generated)";
          bmpj.TextureReference = new TextureHelper.TextureInfo();
          bmpj.TextureReference.texture = new UnityEngine.Texture2D(1, 1);
          bmpj.TextureReference.texture.SetPixel(0, 0, new UnityEngine.Color(1, 0, 1));
          bmpj.TextureReference.texture.Apply();
          id.Frames.Add(bmpj);
        }
        return id;
      }
    }

    public BWDTextureID Current {
      get;
      private set;
    }

    /* Offset of the face texture bank. */
    public const int FaceBank = 256;

    public BWDTextureContainer() {
      Textures = new Dictionary<int, BWDTextureID>();
    }

    /* Map a texture id into the face bank. Only Titanium and BattlePack
       editions use the bank; other editions keep the id as is. */
    public static int FaceSlot(int p_textureId) {
      return FaceSlot(p_textureId, AssetSource.World.Edition);
    }

    public static int FaceSlot(int p_textureId, GameEdition p_edition) {
      if(!GameEditions.IsTitanium(p_edition) && p_edition != GameEdition.BattlePack) {
        return p_textureId;
      }

      // Only the low byte is kept, e.g. 0x1234 maps to 256 + 0x34 = 308.
      return FaceBank + (p_textureId & 0xFF);
    }

    /* Resolve a raw BWD texture record id to its record slot. */
    public static int RecordSlot(int p_raw) {
      return RecordSlot(p_raw, AssetSource.World.Edition);
    }

    public static int RecordSlot(int p_raw, GameEdition p_edition) {
      // Pre-Titanium texture ids are byte-indexed, masked to 0..255.
      if(!GameEditions.IsTitanium(p_edition) && p_edition != GameEdition.BattlePack) {
        // Example: 0x1234 becomes 0x34 (52).
        return p_raw & 0xFF;
      }

      // Titanium and BattlePack use the full 16-bit id.
      return p_raw & 0xFFFF;
    }

    /* For adding Textures in order to build a full list */
    public void AddTexture(int id, BWDTextureID tex) {
      // Overwrites an existing id and makes it Current, which later IDs without their own BMPJ
      // frames reuse.
      Textures[id] = tex;
      Current = tex;
    }

    /// <summary>
    /// Reads nothing from the stream; it only resets Textures and attaches itself to the parent.
    /// </summary>
    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      Textures = new Dictionary<int, BWDTextureID>();
      Tree = tree;
      Parent = parent;

      Parent.Children.Add(this);
    }
  }

  public class BWDTextureID : BWDNode {
    /* A Texture Id that is Animated, uses multiple BMPJ's. */
    public bool IsAnimated;

    /* List of BMPJ's built up via Section Tags (BSEC) */
    public List<BWDBmpj> Frames;

    /* Frame time of an animated (BSEC) texture */
    public float Time;

    public int TextureID;

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      BWDTextureContainer container = (BWDTextureContainer)Parent.Children.Find(tag => tag.GetType() == typeof(BWDTextureContainer));

      if(container == null) {
        container = new BWDTextureContainer();
        // Creating the container also adds it to Parent.Children, so later IDs under the same
        // parent find it.
        container.Load(br, Parent, Tree);
      }

      // Chars 4 to 6 of the file name; the name must be at least 7 characters long.
      string prjName = parent.Tree.FileReference.Name.Substring(4, 3);
      TextureID = BWDTextureContainer.RecordSlot(br.ReadUInt16(), AssetSource.Of(MWArchive.Loading.Prj).Edition);

      if(Tag == "BSEC") {
        short tickRate = br.ReadInt16();
        // Ticks at 182 per unit, e.g. 91 gives 0.5.
        this.Time = (float)tickRate / 182.0f;
        IsAnimated = true;
      } else {
        br.ReadInt16();
        IsAnimated = false;
      }


      // Outside MAP files the ID only consumes its 12 bytes; it gets no frames and is not
      // registered.
      if(prjName.ToUpper() != "MAP") {
        return;
      }

      Frames = new List<BWDBmpj>();

      List<BWDBmpj> bmpjs = Parent.GetTags<BWDBmpj>();
      if(bmpjs.Count == 0) {
        BWDTextureID id = container.Current;
        if(id != null) {
          // Shares the same list object as the previous texture, not a copy.
          Frames = id.Frames;
        }
      } else {
        foreach(BWDBmpj bmpj in bmpjs) {
          Frames.Add(bmpj);
          // The BMPJ frames are taken from Parent so each is claimed by only one ID; they must
          // come before this tag.
          Parent.Children.Remove(bmpj);
        }
      }

      // The first registration of an id wins; a duplicate is not added and leaves Current
      // unchanged.
      if(container.Textures.ContainsKey(TextureID))
        return;

      container.AddTexture(TextureID, this);
    }
  }
}
