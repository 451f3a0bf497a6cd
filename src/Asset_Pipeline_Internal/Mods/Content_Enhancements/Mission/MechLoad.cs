/*
 * Load builds objects from BWD data preparsed in MissionData. Only objects whose mesh name has "1"
 * as its third character, or that are DUMMY.WTB, are built. Each one is a prefab copy, named after
 * its mesh, placed according to its ParentId and given its ObjectParams values. objectTransforms
 * maps each ObjectId to the object created for it, and id 0 is set to this object in advance.
 * Parents must be processed at a lower index than their children, or the parent lookup throws.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using MWImporter.BWD;

public class MechLoad : MonoBehaviour
{
    [SerializeField] private GameObject prefab; //prefab to load physical objects from

    public string bwdFile = "BWD/TIMBRWLF.BWD";

    private bool selfDestruct = false; //Should I destroy myself after loading?

    public bool loadOnAwake;

    public void Load(string bwd)
    {
        Dictionary<int, GameObject> objectTransforms = new Dictionary<int, GameObject>();
        // The file key is uppercased before lookup. A file that is not in the container throws.
        Dictionary<int, MWImporter.BWD.BWDObj> parsedData = MissionData.bwdContainer[bwd.ToUpper()].obj; // Load object data from BWDs preparsed in MissionData
        objectTransforms.Add(0, this.gameObject);
        // The data is read by key from 0 to Count-1, so every key in that range has to be present.
        for (int i = 0; i < parsedData.Count; i++)
        {
            BWDObj o = parsedData[i];
            if (o.Mesh.Substring(2, 1) == "1" || o.Mesh == "DUMMY.WTB")
            {
                GameObject loadedSO = GameObject.Instantiate(prefab); //Prefab instantiation
                // If an ObjectId appears twice, the first object keeps the map entry. The later
                // duplicate is still created.
                if (!objectTransforms.ContainsKey(o.ObjectId))
                    objectTransforms.Add(o.ObjectId, loadedSO);
                loadedSO.name = o.Mesh;
                // This object is set as the parent first, so the -1 case positions relative to
                // this transform.
                loadedSO.transform.parent = this.transform;
                ObjectParams asd = loadedSO.GetComponent<ObjectParams>();
                asd.bwdFile = o.bwdFile;
                asd.objID = o.ObjectId;
                asd.parentID = o.ParentId;
                if (o.ParentId == -1)
                {
                    // Here the position is local to this object, but the rotation is set in world
                    // space.
                    loadedSO.transform.localPosition = o.Position;
                    loadedSO.transform.eulerAngles = o.Rotation;
                }
                else if (o.ParentId == -2)
                {
                    // ParentId -2 places the object in world space while it stays a child of this
                    // object.
                    loadedSO.transform.position = o.Position;
                    loadedSO.transform.eulerAngles = o.Rotation;
                }
                else
                {
                    loadedSO.transform.parent = objectTransforms[o.ParentId].transform;
                    loadedSO.transform.localPosition = o.Position;
                    loadedSO.transform.localEulerAngles = o.Rotation;
                }
                ObjectParams op = loadedSO.GetComponent<ObjectParams>();
                op.bwdFile = o.bwdFile;
                op.parentID = o.ParentId;
                op.objPos = o.Position;
                op.blkxPos = Vector3.zero;
                // ownLocalPos records the local position after the placement above has been
                // applied.
                op.ownLocalPos = op.transform.localPosition;
                op.parentBWD = "";
                op.scrounge = o.Scrounge;
            }
        }
        if (selfDestruct)
            Destroy(this.gameObject);
    }

    private void Start()
    {
    }
}
