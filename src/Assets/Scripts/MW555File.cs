using System;
using System.IO;
using UnityEngine;

namespace MWImporter
{
    /// <summary>
    /// A CEL for viewing: <see cref="texture"/> as the edition draws it in the table form
    /// (<see cref="CelTextures.Table"/>: an 8-bit cel through the mission palette, or a mod's
    /// replacement), <see cref="texture555"/> its bytes read as 16-bit RGB 555 texels whatever the
    /// edition, and the size of its art.
    /// </summary>
    public class MW555File : MWFileBase
    {
        public Texture2D texture;
        public Texture2D texture555;
        public int artWidth;
        public int artHeight;

        public override void Load(BinaryReader br)
        {
            base.Load(br);

            PrjFile prj = MWArchive.Loading.Prj;
            int id = MWArchive.Loading.Find("CEL", FullName);
            texture = CelTextures.Table(prj, id, MissionData.pal).texture;
            Vector2Int art = CelTextures.Pixels(prj, id, CelTextures.Kind.Table, MissionData.pal).Logical;
            artWidth = art.x;
            artHeight = art.y;

            int width = Data.Length < 4 ? 0 : BitConverter.ToUInt16(Data, 0);
            int height = Data.Length < 4 ? 0 : BitConverter.ToUInt16(Data, 2);
            if (width == 0 || height == 0)
                return;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int at = 4 + (y * width + x) * 2;
                    int texel = at + 2 <= Data.Length ? BitConverter.ToUInt16(Data, at) : 0;
                    pixels[(height - 1 - y) * width + x] = new Color32((byte)((texel >> 10 & 31) * 255 / 31), (byte)((texel >> 5 & 31) * 255 / 31), (byte)((texel & 31) * 255 / 31), 255);
                }
            }
            texture555 = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = FullName + " (555)" };
            texture555.SetPixels32(pixels);
            texture555.Apply();
        }
    }
}
