/*
 * Sets up a placed object that carries GPS data when it starts. The player and the dummy object
 * are skipped. Every other object is renamed to its target text, and its children move to the
 * Objects layer unless its root is on the Mechs layer. It then registers its transform with the
 * TargetManager on the SceneLoader object three ways: in the entity list, under its lowercased BWD
 * file, and under its faction. It needs an ObjectParams on the same object and a SceneLoader
 * object that has a TargetManager.
 */
using UnityEngine;

public class GPSParams : MonoBehaviour
{
    public MWImporter.BWD.BWDStar.Star.Faction faction;

    public int unk0;

    public int groupID;

    public MWImporter.BWD.BWDGPS.AuthorityTypes authority;

    public MWImporter.BWD.BWDGPS.ControlTypes control;

    public int gunnerySkill;

    public int rubberbandRange;

    public int sleepRange;

    public int targetRange;

    public int pilotSkill;

    public int unk1;

    public int unk2;

    public int actionFlags;

    public byte unk3;

    public MWImporter.BWD.BWDGPS.TargetingTypes targeting;

    public string chassisName;

    public string configName;

    public string targetText;

    public string contentText;

    public int unk4;

    public Vector3 blkxPos = Vector3.zero;

    public Vector3 blkxRot = Vector3.zero;

    public string bwdFile;

    public bool inspected=false;

    void Start()
    {
        // The check uses this object's own name and ignores case. It returns before renaming, so
        // the player keeps its name and is never registered as a target.
        if (gameObject.name.ToLower().Contains("player"))
        { return; } //Ignore player

        if (gameObject.name == "DUMMY.WTB") { Destroy(this); return; } //Ignore Dummy Object (Used for pairing objects to interactables)

        // The rename has to come after the dummy check, because that check compares the original
        // name.
        gameObject.name = targetText;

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
        // The file name is lowercased so that the same BWD file written with different casing ends
        // up under one key.
        tm.AddEntityByBWD(op.bwdFile.ToLower(), transform);
        tm.AddEntityByFaction(this.faction, this.transform);
    }
}
