/*
 * Reads a GT record: two object ids, 12 skipped bytes, health, goals, an int, and two 22-byte
 * null-padded strings. It then links the ids to BWDObj children that were already attached to the
 * same parent, adds itself to MissionData.gameThings and attaches itself to its parent.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MWImporter.BWD {
  public class BWDGt : BWDNode {
    public short ObjectId;
    public BWDObj ObjectReference;
    public short AlternateId;
    public BWDObj AlternateReference;
    public short Health;
    public short Goals;
    public int Chunky;
    public string Name;
    public string Description;

    public string bwdFile;
    public string bwdRoot;

    public override void Load(System.IO.BinaryReader br, BWDNode parent = null, BWDTree tree = null) {
      // Read before base.Load, this picks up the path that BWDIncl stores just before loading an
      // included BWD.
      bwdRoot = MissionData.parentBWD;
      base.Load(br, parent, tree);
      bwdFile = tree.FileReference.FullName;

      ObjectId = br.ReadInt16();

      AlternateId = br.ReadInt16();

      // unknown data
      br.ReadBytes(12);

      Health = br.ReadInt16();
      Goals = br.ReadInt16();

      // unknown data
      Chunky = br.ReadInt32();

      Name = System.Text.Encoding.UTF8.GetString(br.ReadBytes(22)).TrimEnd('\0');
      Description = System.Text.Encoding.UTF8.GetString(br.ReadBytes(22)).TrimEnd('\0');

      // First throws when no earlier BWDObj child of Parent has this id, so the matching OBJ tag
      // must come before this record; the alternate lookup uses FirstOrDefault and stays null
      // instead.
      ObjectReference = Parent.GetTags<BWDObj>().First(tag => tag.ObjectId == ObjectId);
      AlternateReference = Parent.GetTags<BWDObj>().FirstOrDefault(tag => tag.ObjectId == AlternateId);

      // Keyed by the dictionary's count at insert time, so keys follow load order from zero.
      MissionData.gameThings.Add(MissionData.gameThings.Count, this);

      Parent.Children.Add(this);
    }
  }
}
