/*
 * Component holding one navigation point's values as public fields, defaulting to origin
 * coordinates, group -1 and placeholder target text.
 */
using UnityEngine;

public class NavPParams : MonoBehaviour
{
    public int index;
    public int unk0;
    public float startAngle;
    public Vector3 coords = Vector3.zero;
    public int groupID = -1;
    public bool enableTargetByGroup;
    public int flags;
    public int key;
    public float radius;
    public int actionFlags;
    public int unk1;
    public string bwdFile;
    public string targetText = "ERROR Invalid Target Text";
}
