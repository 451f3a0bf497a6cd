/*
 * Reads a PTBL path: a 64-byte name followed by 28-byte nodes, each holding an integer position,
 * Euler angles and a time to the next node. The path is added to the per-file path dictionary in
 * MissionData.bwdContainer and to the global MissionData.paths, then attached to its parent.
 */
using UnityEngine;
using System.Text;
using System.IO;
using System.Collections.Generic;

using Debug = UnityEngine.Debug;

namespace MWImporter.BWD {
  public class BWDPtbl : BWDNode {
    [System.Serializable]
    public struct PathNode {
      public Vector3 position;
      public Vector3 euler;
      public float timeToNext;
    }

    public string bwdFile;
    public string bwdRoot;

    public string pathName;
    public PathNode[] nodes;

    const int RECORD_SIZE = 28;

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      bwdRoot = MissionData.parentBWD;
      bwdFile = tree.FileReference.FullName.ToUpper();


      // Node count comes from the size: Size 184 gives (184 - 8 - 64) / 28 = 4 nodes, and any
      // leftover bytes are not read.
      int nodeCount = (int)(Size - 8 - 64) / RECORD_SIZE;
      pathName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(64)).TrimEnd('\0');
      nodes = new PathNode[nodeCount];

      for(int i = 0; i < nodeCount; ++i) {
        int x, y, z;

        x = br.ReadInt32();
        y = br.ReadInt32();
        z = br.ReadInt32();
        Vector3 position = new Vector3(x / 100.0f, y / 100.0f, z / 100.0f);

        x = br.ReadInt32();
        y = br.ReadInt32();
        z = br.ReadInt32();
        // Angles are kept raw, unlike BWDObj, which divides rotation by 65535.
        Vector3 euler = new Vector3(x, y, z);

        // Divided by 182: a raw 364 gives 2.0.
        float timeToNext = br.ReadInt32() * (1 / 182.0f);

        nodes[i].position = position;
        nodes[i].euler = euler;
        nodes[i].timeToNext = timeToNext;
      }


      if(!MissionData.bwdContainer.ContainsKey(bwdFile.ToUpper())) {
        MissionData.bwdContainer.Add(bwdFile.ToUpper(), new MissionData.BWDContainer());
      }
      if(MissionData.bwdContainer[bwdFile.ToUpper()].path == null) {
        MissionData.bwdContainer[bwdFile.ToUpper()].path = new Dictionary<int, BWDPtbl>();
      }
      MissionData.bwdContainer[bwdFile.ToUpper()].path.Add(MissionData.bwdContainer[bwdFile.ToUpper()].path.Count, this);
      MissionData.paths.Add(MissionData.paths.Count, this);

      Parent.Children.Add(this);
    }
  }
}
