using System.Collections.Generic;
using System.IO;
using MWImporter.BWD;

namespace MWImporter
{
    /// <summary>
    /// A .bwd world file read into its tag tree; the tags fill MissionData as they load, and the
    /// file takes its own place in MissionData.bwdContainer under its upper-cased name.
    /// </summary>
    public class MWBWDFile : MWFileBase
    {
        public BWDTree Tree { get; private set; }

        public override void Load(BinaryReader br)
        {
            base.Load(br);

            string key = FullName.ToUpper();
            if (!MissionData.bwdContainer.ContainsKey(key))
                MissionData.bwdContainer.Add(key, new MissionData.BWDContainer());
            MissionData.bwdContainer[key].bwd = this;

            Tree = new BWDTree(br, this);
        }

        public List<T> GetTagsInChildren<T>() where T : BWDNode, new()
        {
            return Tree.Root.GetTagsInChildren<T>();
        }
    }
}
