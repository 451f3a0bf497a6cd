/*
 * Reads a NAVP nav point, converting units as it goes: integer position, start angle, group
 * targeting flag, flags, key, group id, radius, action flags and a 20-character target text. It
 * then appends itself to MissionData.navPs and its parent's children.
 */
using System;
using System.IO;

using UnityEngine;
using UnityEngine.Rendering;

namespace MWImporter.BWD {
  public class BWDNavP : BWDNode {

    public Vector3 coords = Vector3.zero;
    public int unk0;
    public float startAngle;
    public int groupID = -1;
    public bool enableTargetByGroup;
    public int flags;
    public int key;
    public float radius;
    public int actionFlags;
    public string targetText = "ERROR Invalid Target Text";
    public int unk1;

    public string bwdFile;

    public override void Load(System.IO.BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);


      bwdFile = tree.FileReference.FullName;


      int x = br.ReadInt32();
      int y = br.ReadInt32();
      int z = br.ReadInt32();

      // NOTE cm / 100 = meters
      coords = new Vector3(x * 0.01f, y * 0.01f, z * 0.01f);

      unk0 = br.ReadInt16();

      // Divided by 65.535 and negated: a raw 6553 gives about -100, and the int16 extremes map to
      // about plus or minus 500.
      startAngle = ((float)br.ReadInt16() / 65.535f) * -1;

      // Only exactly 1 enables group targeting; every other value gives false.
      enableTargetByGroup = br.ReadInt16() == 1 ? true : false;

      flags = br.ReadInt16();

      key = br.ReadInt16();

      // -1 Group 
      groupID = br.ReadInt16();

      // 0 Radius (unit?)
      radius = br.ReadInt16();

      // selection priority?
      actionFlags = br.ReadInt16();

      // target text
      targetText = new string(br.ReadChars(20));
      char[] buff = new char[1];
      buff[0] = Convert.ToChar(0);
      // Trim removes nulls at both ends only; nulls in the middle remain.
      targetText = targetText.Trim(buff);

      // padding & obj num
      unk1 = br.ReadInt16();




      MissionData.navPs.Add(MissionData.navPs.Count, this);
      parent.Children.Add(this);
    }
  }
}
