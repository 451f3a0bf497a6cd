/*
 * Reads a STAR table of 24-byte entries, each a faction, a disposition and a 16-character
 * formation name, into stars keyed from zero. It then registers the table in MissionData.stars and
 * attaches it to its parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MWImporter.BWD {
  public class BWDStar : BWDNode {
    public class Star {
      public enum Faction {
        NONE        = -1,
        Clan_Wolf   = 0x0,
        Clan_Jade_Falcon  = 0x1,
        UNKNOWN2    = 0x2,
        UNKNOWN3    = 0x3,
        UNKNOWN4    = 0x4,
        UNKNOWN5    = 0x5,
        UNKNOWN6    = 0x6,
        UNKNOWN7    = 0x7,
        UNKNOWN8    = 0x8,
        UNKNOWN9    = 0x9,
      }

      public Faction faction;

      public enum Disposition {
        Friendly      = 0,
        Enemy        = 1,
        Neutral       = 2,
      }

      public Disposition disposition;

      public string formation;
    }

    public string bwdFile;

    public Dictionary<int, Star> stars;

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      stars = new Dictionary<int, Star>();

      // For example, Size 80 gives (80 - 8) / 24 = 3 stars.
      int starCount = (int)(Size - 8) / 24;

      char[] temp = new char[1];
      temp[0] = Convert.ToChar(0);

      for(int i = 0; i < starCount; i++) {
        Star star = new Star();
        // The enum casts are unchecked, so a value outside the enum is stored as is.
        star.faction = (Star.Faction)br.ReadInt32();
        star.disposition = (Star.Disposition)br.ReadInt32();
        // Trims nulls at both ends only.
        star.formation = new string(br.ReadChars(16)).Trim(temp);

        stars.Add(stars.Count, star);
      }

      MissionData.stars.Add(MissionData.stars.Count, this);

      bwdFile = tree.FileReference.FullName;

      parent.Children.Add(this);
    }
  }
}
