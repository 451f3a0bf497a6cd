/*
 * Makes this REPR node the tree's insertion point: it moves Current up one level when possible,
 * attaches itself there and becomes Current, so later tags loaded by the root go under it.
 */
using System.IO;

using Debug = UnityEngine.Debug;

namespace MWImporter.BWD {
  class BWDRepr : BWDNode {
    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      if(Tree.Current.Parent != null) {
        Tree.Current = Tree.Current.Parent;
      }

      Parent = Tree.Current;
      Parent.Children.Add(this);

      Tree.Current = this;
    }
  }
}
