/*
 * Base class for the BWD tag types. Load reads the common 8-byte header, a 4-character tag and a
 * 32-bit size that includes those 8 bytes, and records the parent and tree. Subclasses call it
 * first and then read their own fields. Nodes form a tree through Children, which the helpers
 * search by exact type.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MWImporter.BWD {
  public class BWDNode {
    public List<BWDNode> Children {
      get;
      private set;
    }

    public string Tag {
      get;
      private set;
    }

    public uint Size {
      get;
      private set;
    }

    public BWDNode Parent {
      get;
      protected set;
    }

    public BWDTree Tree {
      get;
      protected set;
    }

    public BWDNode() {
      Children = new List<BWDNode>();
    }

    public virtual void Load(BinaryReader br, BWDNode parent = null, BWDTree tree = null) {
      // Trailing nulls are trimmed, so a padded BLK tag matches the BLK handler key.
      Tag = System.Text.Encoding.UTF8.GetString(br.ReadBytes(4)).TrimEnd('\0');
      Size = br.ReadUInt32();

      Parent = parent;
      Tree = tree;
    }

    public List<T> GetTags<T>() where T : BWDNode, new() {
      // Matches the exact runtime type, so subclasses of T are not returned.
      return Children.FindAll(t => t.GetType() == typeof(T)).Cast<T>().ToList();
    }

    public List<T> GetTagsInChildren<T>() where T : BWDNode, new() {
      List<T> nodes = new List<T>();

      foreach(BWDNode child in Children) {
        // Depth-first: matches from deeper levels come before this node's direct children in the
        // result.
        child.GetTagsInChildren<T>().ForEach(n => nodes.Add(n));
      }

      GetTags<T>().ForEach(n => nodes.Add(n));

      return nodes;
    }
  }
}
