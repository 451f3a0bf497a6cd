using MWImporter.BWD;
using UnityEngine;

/// <summary>
/// What a world object was loaded from: its OBJ record's ids, the BWD file and block it came from,
/// where it stood, and the faction and body part it belongs to.
/// </summary>
public class ObjectParams : MonoBehaviour
{
    public int objID;
    public int parentID;
    public string bwdFile;
    public string parentBWD;
    public short scrounge;

    public Vector3 scale;
    public Vector3 objPos;
    public Vector3 blkxPos;
    public Vector3 ownLocalPos;
    public Vector3 ownGlobalPos;

    public BWDStar.Star.Faction faction;
    public PofoParams.BodyPart bodyPart;
}
