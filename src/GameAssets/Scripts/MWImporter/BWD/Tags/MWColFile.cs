using System.IO;
using UnityEngine;

namespace MWImporter {
  /// <summary>A PAL resource: 256 VGA colours, three 6-bit components each.</summary>
  public class MWColFile : MWFileBase {
    public Color[] colors = new Color[256];

    public override void Load(BinaryReader br) {
      base.Load(br);

      for(int i = 0; i < colors.Length && i * 3 + 2 < Data.Length; i++) {
        colors[i] = new Color((Data[i * 3] & 0x3F) / 63f, (Data[i * 3 + 1] & 0x3F) / 63f, (Data[i * 3 + 2] & 0x3F) / 63f);
      }
    }
  }
}
