/*
 * Reads a texture id and a second short, then links to the BWDBmpj just before it among the
 * parent's children.
 */
using System.IO;

namespace MWImporter.BWD
{
    public class BWDBmid : BWDNode
    {
        public short TextureId { get; private set; }
        public short Unknown { get; private set; }
        public BWDBmpj Frame { get; private set; }

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...
            this.TextureId = br.ReadInt16();
            this.Unknown = br.ReadInt16();

            this.Parent.Children.Add(this);

            // The preceding sibling must be a BWDBmpj; otherwise the cast throws, and at position
            // 0 the index is -1.
            int pos = this.Parent.Children.FindIndex(n => n == this);
            this.Frame = (BWDBmpj)this.Parent.Children[pos - 1];
        }
    }
}
