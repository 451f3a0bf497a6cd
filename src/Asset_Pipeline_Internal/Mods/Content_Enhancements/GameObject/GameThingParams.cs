using System.Collections.Generic;
using UnityEngine;

public class GameThingParams : MonoBehaviour
{
    public short ObjectId;

    public MWImporter.BWD.BWDObj ObjectReference;

    public short AlternateId;

    public GameObject AlternateReference;

    public float Health=0;

    public short Goals;

    public int Chunky;

    public string Name;

    public string Description;

    public MWImporter.BWD.BWDStar.Star.Faction faction;

    public bool inspected;

    /// <summary>
    /// Same registration as GPSParams, but the BWD and faction lists are filled in place. A missing
    /// key gets an empty list first, so every object from one file or faction shares one list.
    /// </summary>
    void Start()
    {
        // The root's name is tested, so every part of the player vehicle is skipped.
        if (transform.root.name.ToLower().Contains("player")) { return; } //Ignore player vehicle
        if (gameObject.name == "DUMMY.WTB") { Destroy(this); return; } //Ignore Dummy Object (Used for pairing objects to interactables)
        // Zero health clears the tag before the rename.
        if (Health == 0) { gameObject.tag = "Untagged"; }

        gameObject.name = Name;//Change name of object to be identified by other methods

        if (transform.root.gameObject.layer != LayerMask.NameToLayer("Mechs"))
        {
            foreach (Transform t in gameObject.GetComponentsInChildren<Transform>())
            {
                t.gameObject.layer = LayerMask.NameToLayer("Objects"); //Reassigning our children to the Objects layer to prevent player from snagging it on raycasts
            }
        }

        TargetManager.Entity e = new TargetManager.Entity() { faction = this.faction, transform = this.transform };
        TargetManager tm = GameObject.Find("SceneLoader").GetComponent<TargetManager>();
        tm.entities.Add(e);

        ObjectParams op = gameObject.GetComponent<ObjectParams>();
        if (!tm.entitiesByBWD.ContainsKey(op.bwdFile.ToLower()))
            tm.entitiesByBWD.Add(op.bwdFile.ToLower(), new List<Transform>());
        tm.entitiesByBWD[op.bwdFile.ToLower()].Add(transform);

        if (!tm.entitiesByFaction.ContainsKey(this.faction))
            tm.entitiesByFaction.Add(this.faction, new List<Transform>());
        tm.entitiesByFaction[this.faction].Add(transform);
    }
}
