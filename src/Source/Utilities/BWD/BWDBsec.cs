/*
 * Reads a sequence id and a duration, then moves the BWDBmpj nodes under its parent into Frames,
 * so this node takes their place among the parent's children.
 */
using System.Collections.Generic;
using System.IO;

namespace MWImporter.BWD
{
    public class BWDBsec : BWDNode
    {
        public short Id { get; private set; }
        public float Time { get; private set; }
        public BWDBmpj[] Frames { get; private set; }

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...
            this.Id = br.ReadInt16();

            int tick = br.ReadInt32();
            // The tick count is divided by 182; 364 ticks give 2.0.
            this.Time = (float)tick / 182f;

            List<BWDBmpj> frames = new List<BWDBmpj>();
            foreach (BWDBmpj bmpj in this.Parent.GetTags<BWDBmpj>())
            {
                frames.Add(bmpj);
                this.Parent.Children.Remove(bmpj);
            }
            this.Frames = frames.ToArray();
            this.Parent.Children.Add(this);
        }
    }
}
