/*
 * Reads a PALG palette group: twenty int16 palette ids, one per PaletteID in declaration order.
 * Each id is loaded as a MWColFile from the PAL directory listing, and the group is stored as the
 * palg entry of the file's MissionData.bwdContainer slot. Set can replace a palette afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MWImporter.BWD {
  public class BWDPalg : BWDNode {
    public enum PaletteID {
      DAY_STANDARD,
      DAY_EXPLOSION,
      DAY_FLASH,
      DAY_SMOKE,
      DUSK_STANDARD,
      DUSK_EXPLOSION,
      DUSK_FLASH,
      DUSK_SMOKE,
      NIGHT_STANDARD,
      NIGHT_EXPLOSION,
      NIGHT_FLASH,
      NIGHT_SMOKE,
      IR_STANDARD,
      IR_EXPLOSION,
      IR_FLASH,
      IR_SMOKE,
      BLACK,
      RED,
      COCKPIT,
      ALTERNATE,
    }

    private Dictionary<PaletteID, MWColFile> palettes = new Dictionary<PaletteID, MWColFile>();

    /// <summary>
    /// Throws KeyNotFoundException for an id never filled; after Load all twenty values are
    /// present.
    /// </summary>
    public MWColFile this[PaletteID id] => palettes[id];

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      MWArchive archive = MWArchive.Instance;
      string[] pals = archive.ListDirectory("PAL");


      for(int i = 0; i < 20; ++i) {
        short index = br.ReadInt16();

        // Ids are 1-based, so 1 loads the first PAL entry; 0 throws IndexOutOfRangeException.
        MWColFile palette = archive.Load<MWColFile>("PAL/" + pals[index - 1]);

        palettes[(PaletteID)i] = palette;
      }


      string bwd = tree.FileReference.FullName.ToUpper();

      if(!MissionData.bwdContainer.ContainsKey(bwd)) {
        MissionData.bwdContainer.Add(bwd, new MissionData.BWDContainer());
      }
      MissionData.bwdContainer[bwd].palg = this;
    }

    public void Set(PaletteID id, MWColFile file) {
      palettes[id] = file;
    }
  }
}
