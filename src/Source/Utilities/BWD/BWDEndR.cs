using System.IO;

namespace MWImporter.BWD
{
    /// <summary>
    /// End of a range: moves the tree's current node back to its parent.
    /// </summary>
    internal class BWDEndR : BWDNode
    {
        /// <summary>
        /// Nothing is read beyond the base node data. If the current node has no parent, Current
        /// becomes null.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);

            // Move from "current" back to the parent
            if (Tree.Current != null)
                Tree.Current = Tree.Current.Parent;
        }
    }
}
