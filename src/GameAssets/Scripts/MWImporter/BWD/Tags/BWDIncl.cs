/*
 * Reads an INCL record, a short id and a 10-byte name. It then finds the first archive path ending
 * in the upper-cased name plus .BWD, loads that file and attaches its root under this record's
 * parent; when nothing matches, BwdRoot stays null.
 */
using System.IO;
using System.Text;
using System.Linq;

namespace MWImporter.BWD {
  public class BWDIncl : BWDNode {
    public short BwdId {
      get;
      private set;
    }

    public string BwdName {
      get;
      private set;
    }

    public BWDRootNode BwdRoot {
      get;
      private set;
    }

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      BwdId = br.ReadInt16();
      BwdName = Encoding.UTF8.GetString(br.ReadBytes(10)).TrimEnd('\0');

      string result = MWArchive.Instance.GetFileList().FirstOrDefault(f => f.EndsWith(this.BwdName.ToUpper() + ".BWD"));

      if(result != null) {
        // Set before the nested load so that tags inside the included file record this file as
        // their bwdRoot.
        MissionData.parentBWD = tree.FileReference.FullName;
        MWBWDFile bwd = MWArchive.Instance.Load<MWBWDFile>(result);
        BwdRoot = bwd.Tree.Root;
        Parent.Children.Add(bwd.Tree.Root);
      }
    }
  }
}
