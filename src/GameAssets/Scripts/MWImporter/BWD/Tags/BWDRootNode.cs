/*
 * Loads a whole BWD file. It reads the root header plus four more bytes, then walks the tags that
 * follow, peeking at each 8-byte header. Each tag is dispatched to the BWDNode subclass registered
 * for its name in _handlers, created by reflection and loaded with the tree's Current node as
 * parent, so nodes such as BWDRepr can redirect where later tags attach. Unknown tags are skipped
 * by their size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MWImporter.BWD {
  public class BWDRootNode : BWDNode {
    private Dictionary<string, Type> _handlers;

    public override void Load(BinaryReader br, BWDNode parent = null, BWDTree tree = null) {
      base.Load(br, parent, tree);
      br.ReadBytes(4);

      int subSize;
      string subTag;
      // Size - 12 covers the 8-byte header and the four skipped bytes; i advances by each tag's
      // declared size, not by the bytes a handler actually read.
      for(int i = 0; i < Size - 12;) {
        subTag = Encoding.UTF8.GetString(br.ReadBytes(4)).TrimEnd('\0');
        subSize = br.ReadInt32();

        // A zero size would never advance i, so loading stops here with an error.
        if(subSize == 0) {
          Debug.LogError("Invalid Size causing infinite loop!");
          Debug.LogError(string.Format("Position: {0} in {1}", br.BaseStream.Position, tree.FileReference.FullName));
          Debug.LogError(subTag);
          return;
        }

        // Seek back to beginning of the tag
        br.BaseStream.Seek(-8, SeekOrigin.Current);

        try {
          BWDNode obj = (BWDNode)Activator.CreateInstance(_handlers[subTag]);
          obj.Load(br, Tree.Current, Tree);
        }
        catch(KeyNotFoundException) {
          // The stream was rewound to the tag start, so skipping subSize lands on the next tag.
          br.BaseStream.Seek(subSize, SeekOrigin.Current);
        }

        i += subSize;
      }
    }

    public BWDRootNode() {
      _handlers = new Dictionary<string, Type>() {
        {"AFFL", typeof(BWDAffl)},
        {"BLK", typeof(BWDBlk)},
        {"BLKX", typeof(BWDBlockTransform)},
        {"BMID", typeof(BWDTextureID)},
        {"BMPJ", typeof(BWDBmpj)},
        {"BSEC", typeof(BWDTextureID)},
        {"ENDB", typeof(BWDEndB)},
        {"GP", typeof(BWDGp)},
        {"GPS", typeof(BWDGPS)},
        {"GT", typeof(BWDGt)},
        {"INCL", typeof(BWDIncl)},
        {"MTBL", typeof(BWDMtbl)},
        {"MUSI", typeof(BWDMusi)},
        {"NAVP", typeof(BWDNavP)},
        {"OBJ", typeof(BWDObj)},
        {"ORDR", typeof(BWDOrdr)},
        {"PALG", typeof(BWDPalg)},
        {"POFO", typeof(BWDPofo)},
        {"STAR", typeof(BWDStar)},
        {"PTBL", typeof(BWDPtbl)},
        {"TSK", typeof(BWDTsk)},
      };
    }
  }
}
