using System.IO;
namespace MWImporter.BWD
{
    /// <summary>
    /// End Block.
    /// Used to signal the end of a block list
    /// </summary>
    internal class BWDEndB : BWDNode
    {
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...
            // Blocks loaded after this get a zero position and identity rotation.
            // MissionData.transform is kept, so later GPS records still take its values.
            MissionData.active = false;
            if (Tree.Current != null)
                Tree.Current = Tree.Current.Parent;
        }
    }
}
