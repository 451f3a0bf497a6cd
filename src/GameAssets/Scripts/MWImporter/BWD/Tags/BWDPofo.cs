/*
 * Reads a POFO record of two int16 values, an object number and a body part. It appends the record
 * to the pofo dictionary of the file's MissionData.bwdContainer slot, keyed by insertion count and
 * created on first use; the record is not added to its parent's children.
 */
using System.IO;
using UnityEngine;

namespace MWImporter.BWD {
  public class BWDPofo : BWDNode {
    public int objNum;
    public int bodyPart;

    public string bwdFile;

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      // 0 is any object?
      objNum = br.ReadInt16();

      bodyPart = br.ReadInt16();



      bwdFile = tree.FileReference.FullName.ToUpper();

      if(!MissionData.bwdContainer.ContainsKey(bwdFile)) {
        MissionData.bwdContainer.Add(bwdFile, new MissionData.BWDContainer());
      }
      if(MissionData.bwdContainer[bwdFile].pofo == null) {
        MissionData.bwdContainer[bwdFile].pofo = new System.Collections.Generic.Dictionary<int, BWDPofo>();
      }
      MissionData.bwdContainer[bwdFile].pofo.Add(MissionData.bwdContainer[bwdFile].pofo.Count, this);
    }
  }
}
