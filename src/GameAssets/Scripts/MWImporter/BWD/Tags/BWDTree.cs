/*
 * Owns one parsed BWD file: the constructor creates the root, makes it Current and loads the whole
 * file from the reader, and GetTags searches only the root's direct children.
 */
using System.Collections.Generic;
using System.IO;

namespace MWImporter.BWD {
  public class BWDTree {
    public BWDRootNode Root {
      get;
      private set;
    }

    public BWDNode Current {
      get;
      set;
    }

    public MWBWDFile FileReference {
      get;
      private set;
    }

    public BWDTree(BinaryReader br, MWBWDFile file) {
      FileReference = file;
      Root = new BWDRootNode();
      // Must be set before Root.Load, which passes Current as the parent of each tag it loads.
      Current = Root;
      Root.Load(br, null, this);
    }

    public List<T> GetTags<T>() where T : BWDNode, new() {
      return Root.GetTags<T>();
    }
  }
}
