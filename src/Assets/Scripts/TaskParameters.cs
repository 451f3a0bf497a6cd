/*
 * Stores one task's settings on a game object; taskParameters holds further values of any type by
 * string key, and Unity does not serialize it.
 */
using System.Collections.Generic;
using UnityEngine;
using MWImporter.BWD;

public class TaskParameters : MonoBehaviour
{
    public string bwdFile;
    public string bwdRoot;
    public string name;

    public BWDTsk.TaskType taskType;

    public int cycles;

    public int objectIndex;

    public string sound;

    [SerializeField]
    public BWDPtbl.PathNode[] path;

    public Dictionary<string, object> taskParameters = new Dictionary<string, object>();
}
