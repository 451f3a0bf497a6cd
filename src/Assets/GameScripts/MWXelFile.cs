/*
 * Reads a picture cel. In editions that use TexCels, data starting with "1.2" is reassembled whole
 * and parsed by TexCel.Read. Otherwise a 16-bit height and width are followed by height × width
 * 8-bit pixels in xelData.
 */
using System.IO;
using UnityEngine;

namespace MWImporter
{
	internal class MWXelFile : MWFileBase
    {
        public byte[] xelData;
        public int height;
        public int width;
        public TexCel.Image tex;

        Color[] palette = new Color[255];

        public override void Load(BinaryReader br)
		{
            base.Load(br);

            byte[] dims = br.ReadBytes(4);
            // "1.2" cels are decoded as a TexCel in editions that use them
            if (GameEditions.TexCels(AssetSource.Of(MWArchive.Loading.Prj).Edition) && dims.Length == 4
                && dims[0] == (byte)'1' && dims[1] == (byte)'.' && dims[2] == (byte)'2') {
                // TexCel.Read needs the four bytes already consumed, so they are put back in front
                // of the rest.
                byte[] rest = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));
                byte[] cel = new byte[4 + rest.Length];
                System.Buffer.BlockCopy(dims, 0, cel, 0, 4);
                System.Buffer.BlockCopy(rest, 0, cel, 4, rest.Length);
                tex = TexCel.Read(cel);
                if (tex != null) {
                    height = tex.Width;
                    width = tex.Height;
                }
                return;
            }

            // otherwise 8-bit pixels follow a 16-bit height and width
            height = dims.Length != 4 ? 0 : System.BitConverter.ToInt16(dims, 0);
            width = dims.Length != 4 ? 0 : System.BitConverter.ToInt16(dims, 2);

            xelData = br.ReadBytes(height * width);
        }
    }
}
