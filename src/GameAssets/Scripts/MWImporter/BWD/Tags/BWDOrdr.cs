/*
 * Reads an ORDR briefing: the whole payload after the 8-byte header as characters, with newlines
 * removed and backslashes turned into percent signs, stored in briefing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MWImporter.BWD {
  public class BWDOrdr : BWDNode {
    public string BwdName {
      get;
      private set;
    }

    public BWDRootNode BwdRoot {
      get;
      private set;
    }

    public string briefing;

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      base.Load(br, parent, tree);

      int len = (int)Size - 8;
      char[] text = br.ReadChars(len);

      List<char> characters = new List<char>(text);
      // Walking backwards keeps indices in text and characters aligned, since each removal only
      // shifts later elements.
      for(int i = characters.Count - 1; i >= 0; i--) {
         if(text[i] == '\n') {
          characters.RemoveAt(i);
        }
      }

      for(int i = 0; i < characters.Count; i++) {
        if(characters[i] == '\\') {
          characters[i] = '%';
        }
      }

      text = characters.ToArray();

      briefing = new string(text);

      br.BaseStream.Seek(-Size, SeekOrigin.Current);

      Parent.Children.Add(this);
    }
  }
}
