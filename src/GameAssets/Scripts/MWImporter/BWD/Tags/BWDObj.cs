/*
 * Reads an OBJ placement record: ids, collision type, scale, rotation, position, scrounge, object
 * type, and a mesh id that is resolved to a name in the POLY directory listing. The object is
 * registered in three places, each keyed by insertion count: the per-file container in
 * MissionData.bwdContainer, the objects of the last entry in MissionData.blocks, and the global
 * MissionData.objects. It is then attached to its parent.
 */
using System.IO;
using UnityEngine;

namespace MWImporter.BWD {
  public class BWDObj : BWDNode {
    public int ObjectId {
      get;
      private set;
    }

    public int ParentId {
      get;
      private set;
    }

    public short CollisionType {
      get;
      private set;
    }

    public short Scrounge {
      get;
      private set;
    }

    public int ObjectType {
      get;
      private set;
    }

    public int MeshId {
      get;
      private set;
    }

    public Vector3 Scale;

    public Vector3 Rotation;
    public Vector3 Position;

    public string Mesh;




    public string bwdFile;


    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      string[] polys = MWArchive.Instance.ListDirectory("POLY");

      ObjectId = br.ReadInt16();
      ParentId = br.ReadInt16();
      CollisionType = br.ReadInt16();


      int x = br.ReadInt32();
      int y = br.ReadInt32();
      int z = br.ReadInt32();


      // Scale is kept as raw integers, with no unit conversion.
      Scale = new Vector3(x, y, z);

      x = br.ReadInt32();
      y = br.ReadInt32();
      z = br.ReadInt32();


      // Divided by 65535: a raw 16384 gives about 0.25.
      Rotation = new Vector3(x / 65535.0f, y / 65535.0f, z / 65535.0f);


      x = br.ReadInt32();
      y = br.ReadInt32();
      z = br.ReadInt32();

      Position = new Vector3(x / 100.0f, y / 100.0f, z / 100.0f);




      Scrounge = br.ReadInt16();

      ObjectType = br.ReadInt32();

      MeshId = br.ReadInt32();

      // MeshId is 1-based, so 1 names the first POLY entry; 0 or an id past the listing throws
      // IndexOutOfRangeException.
      Mesh = polys[MeshId - 1];




      // Upper-cased so it matches the container keys used by BWDMusi, BWDPalg, BWDPofo and
      // BWDPtbl.
      bwdFile = tree.FileReference.FullName.ToUpper();

      if(!MissionData.bwdContainer.ContainsKey(bwdFile.ToUpper())) {
        MissionData.bwdContainer.Add(bwdFile.ToUpper(), new MissionData.BWDContainer());
      }
      if(MissionData.bwdContainer[bwdFile.ToUpper()].obj == null) {
        MissionData.bwdContainer[bwdFile.ToUpper()].obj = new System.Collections.Generic.Dictionary<int, BWDObj>();
      }
      MissionData.bwdContainer[bwdFile.ToUpper()].obj.Add(MissionData.bwdContainer[bwdFile.ToUpper()].obj.Count, this);

      // Requires MissionData.blocks to be non-empty; the object joins whichever block was added
      // last.
      MissionData.blocks[MissionData.blocks.Count - 1].objects.Add(MissionData.blocks[MissionData.blocks.Count - 1].objects.Count, this);

      MissionData.objects.Add(MissionData.objects.Count, this);



      Parent.Children.Add(this);
    }
  }
}
