/*
 * Reads a block record: two triples of 32-bit hundredths, the first as position and the second
 * kept as Unknown. It then places itself in the tree and takes its placement from the last
 * BWDBlockTransform while MissionData.active is set, or zero and identity otherwise. It is then
 * registered in MissionData.blocks.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDBlk : BWDNode
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public BWDBlockTransform Transform;
        public Vector3 Unknown { get; set; }
        
        public Dictionary<int, BWDObj> objects = new Dictionary<int, BWDObj>();

        public string bwdFile;
        public string bwdRoot;

        public int blkxIndex = -1;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            bwdRoot = MissionData.parentBWD;
            base.Load(br, parent, tree); //always...

            bwdFile = tree.FileReference.FullName;

            // Current moves up one level when it has a parent, and this block attaches there
            // instead of under the passed parent. It then becomes Current, so nodes read after it
            // nest under it until BWDEndB or BWDEndR moves Current back.
            if (Tree.Current.Parent != null)
                Tree.Current = Tree.Current.Parent;

            Parent = Tree.Current;
            this.Parent.Children.Add(this);

            Tree.Current = this;

            int x = br.ReadInt32();
            int y = br.ReadInt32();
            int z = br.ReadInt32();
            // Stored values are hundredths; 1250 becomes 12.5.
            Position = new Vector3(x / 100f, y / 100f, z / 100f);

            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();
            Unknown = new Vector3(x / 100f, y / 100f, z / 100f);

            // BWDBlockTransform sets active and BWDEndB clears it. While it is set, the position
            // read above is replaced and the rotation's Euler angles come from the transform with
            // the highest key.
            if (MissionData.active)
            {
                Rotation = new Quaternion();
                Rotation.eulerAngles = MissionData.transforms[MissionData.transforms.Count - 1].Rotation;
                this.blkxIndex = MissionData.index;
                Position = MissionData.transforms[MissionData.transforms.Count - 1].Position;
            }
            else
            {
                Rotation = Quaternion.identity;
                Position = Vector3.zero;
            }

            // Keys run from zero in load order.
            MissionData.blocks.Add(MissionData.blocks.Count, this);
        }
    }
}
