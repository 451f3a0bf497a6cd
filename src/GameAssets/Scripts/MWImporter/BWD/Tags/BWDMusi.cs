/*
 * Reads a MUSI record, two skipped bytes and then a 14-character track name, and stores it as the
 * musi entry of the MissionData.bwdContainer slot keyed by the upper-cased file path; the slot is
 * created if absent.
 */
using System.IO;

using UnityEngine;

namespace MWImporter.BWD {
  public class BWDMusi : BWDNode {
    public string trackName;
    public short midiTrackNum;


    public string bwdFile;

    public override void Load(System.IO.BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      // padding & track num
      br.ReadInt16();

      char[] nameArray = br.ReadChars(14);

      // Filter out null chars in track name
      trackName = "";
      // Stops at the first null character, dropping anything after it.
      for(int i = 0; (byte)nameArray[i] != 0; ++i) {
        trackName += new string(nameArray[i], 1);
      }



      if(!MissionData.bwdContainer.ContainsKey(tree.FileReference.FullName.ToUpper())) {
        MissionData.bwdContainer.Add(tree.FileReference.FullName.ToUpper(), new MissionData.BWDContainer());
      }
      MissionData.bwdContainer[tree.FileReference.FullName.ToUpper()].musi = this;

      parent.Children.Add(this);
    }
  }
}
