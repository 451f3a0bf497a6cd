/*
 * Reads a game piece's object id and piece type, links it to the BWDObj under the same parent with
 * that ObjectId, and registers it in MissionData.gamePieces.
 */
using System.IO;
using System.Linq;

namespace MWImporter.BWD
{
    public class BWDGp : BWDNode
    {
        public short ObjectId { get; private set; }
        public short PieceType { get; private set; }
        public BWDObj ObjectReference { get; private set; }
        
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree); //always...
            this.ObjectId = br.ReadInt16();
            this.PieceType = br.ReadInt16();
            // First throws when no BWDObj there has this id, so the object has to be loaded before
            // its game piece.
            this.ObjectReference = Parent.GetTags<BWDObj>().First(tag => tag.ObjectId == ObjectId);

            MissionData.gamePieces.Add(MissionData.gamePieces.Count, this);
            this.Parent.Children.Add(this);
        }
    }
}
