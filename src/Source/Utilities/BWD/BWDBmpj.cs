/*
 * Reads a frame's texture id and name, lets TitaniumCels.Prefer replace the id, and resolves the
 * texture from the CEL directory listing.
 */
using System.IO;

namespace MWImporter.BWD
{
    public class BWDBmpj : BWDNode
    {
        public short TextureId { get; set; }
        public string TextureName { get; set; }
        public TextureHelper.TextureInfo TextureReference;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...
            string[] array = MWArchive.Instance.ListDirectory("CEL");

            // A node of Size 0x14 carries a 10-byte name and any other size a 6-byte one; trailing
            // NULs are trimmed.
            int bytes = Size == 0x14 ? 10 : 6;
            TextureId = br.ReadInt16();
            TextureName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(bytes)).TrimEnd('\0');

            TextureId = (short)TitaniumCels.Prefer(MWArchive.Instance.Prj, TextureId, TextureName);

            // Ids are one-based into the listing: id 1 maps to array[0].
            TextureReference = TextureHelper.GetTexture("CEL/" + array[TextureId-1], true);
            this.Parent.Children.Add(this);
        }
    }
}
