/*
 * Reads one 32-bit faction value and stores it on the shared MissionData container for the file
 * being loaded, keyed by that file's upper-cased full path.
 */
using System.IO;

namespace MWImporter.BWD
{
    public class BWDAffl : BWDNode
    {
        public string bwdFile;
        public int affl;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...

            affl = br.ReadInt32();
            bwdFile = tree.FileReference.FullName;
            // The container is created on first sight so the indexer below always finds it;
            // upper-casing makes paths that differ only in case share one container.
            if (!MissionData.bwdContainer.ContainsKey(bwdFile.ToUpper()))
                MissionData.bwdContainer.Add(bwdFile.ToUpper(), new MissionData.BWDContainer());
            MissionData.bwdContainer[bwdFile.ToUpper()].faction = (BWDStar.Star.Faction)affl;

            parent.Children.Add(this);
        }
    }
}
