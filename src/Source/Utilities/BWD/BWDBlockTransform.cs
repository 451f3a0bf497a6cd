/*
 * Reads a transform record: scale as three 32-bit hundredths, rotation as three 16-bit values, and
 * position as three 32-bit hundredths. It then becomes MissionData.transform, is appended to
 * transforms, advances MissionData.index and sets active, so blocks loaded next take their
 * placement from it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDBlockTransform : BWDNode
    {
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }
        public Vector3 Scale { get; set; }

        public List<BWDBlk> blocks = new List<BWDBlk>();

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...

            int x = br.ReadInt32();
            int y = br.ReadInt32();
            int z = br.ReadInt32();
            Scale = new Vector3(x / 100f, y / 100f, z / 100f);

            // Each rotation component is a 16-bit value followed by a 16-bit value that is read
            // and discarded, six reads in all.
            x = br.ReadInt16();
            br.ReadInt16();
            y = br.ReadInt16();
            br.ReadInt16();
            z = br.ReadInt16();
            br.ReadInt16();
            Rotation = new Vector3(Mathf.Round(x), Mathf.Round(y), Mathf.Round(z));

            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();
            Position = new Vector3(x / 100f, y / 100f, z / 100f);

            // This has to happen before the blocks that follow are loaded, since BWDBlk reads the
            // last entry of transforms.
            MissionData.transform = this;
            MissionData.transform.Rotation = Rotation;
            MissionData.transforms.Add(MissionData.transforms.Count, MissionData.transform);

            MissionData.index++;
            MissionData.active = true;

            parent.Children.Add(this);
        }
    }
}
