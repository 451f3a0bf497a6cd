/*
 * Builds a playable mission scene from the BWD archive data that MissionData holds, then runs the
 * in-mission pause and skip keys. Awake reads the base BWD name from the Manager object and resets
 * mission state. Start loads the scene BWD, palette and music, then instantiates block roots,
 * their objects, nav points, GPS-driven mechs and task behaviours. Each new object is registered
 * with the MissionTracker on the same GameObject. Start ends with time frozen and writes an
 * objectives report to disk. The first Update unfreezes time and builds the nav mesh once all of
 * this exists, and later frames set goTime and handle Escape and Tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MWImporter;
using MWImporter.BWD;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class SceneLoad : MonoBehaviour
{
    /// <summary>
    /// Built once, on the first Update, after Start has spawned every object, so the mesh covers
    /// the whole level.
    /// </summary>
    public NavMeshSurface navMeshSurface;
    /// <summary>
    /// Base name used to form archive paths such as "BWD/&lt;NAME&gt;SCN1.BWD"; Awake replaces this
    /// default with the Manager's value when a Manager exists.
    /// </summary>
    public string bwdFile = "PINK";
    /// <summary>
    /// Chassis and config names that replace whatever the GPS entry names when its control type is
    /// Player (see the GPS loop in Start).
    /// </summary>
    public string playerMech = "marauder";
    public string playerMek = "stm00std";
    [SerializeField]
    private GameObject prefab;
    [SerializeField]
    private GameObject rootPrefab;
    private List<Transform> objs = new List<Transform>();
    private List<BWDObj> tags;
    public int meshSearchIndex = 0;
    private List<BWDBlk> blocks;
    /// <summary>
    /// Holds the scene BWD first; the GPS loop then overwrites it with each mech's chassis BWD, so
    /// after Start it refers to the last chassis processed.
    /// </summary>
    public MWBWDFile bwd;
    public float scale = 1.0f;
    public List<BWDTextureContainer> textures = new List<BWDTextureContainer>();
    private List<BWDBlockTransform> blockxs;
    public List<BWDPalg> pals;
    /// <summary>
    /// Fallback mech prefab, used when Resources has no prefab under
    /// "Prefabs/Mechs/&lt;chassisName&gt;".
    /// </summary>
    public GameObject mechLoader;
    private string musicTrack;
    /// <summary>
    /// Taken from this GameObject in Start; it receives the entity, inspection, nav point and GPS
    /// group registrations.
    /// </summary>
    private MissionTracker missionTracker;
    public GameObject groundPrefab;

    /// <summary>
    /// Without a GameObject named "Manager" this returns at once, so bwdFile keeps its inspector
    /// value and MissionData.Reset, the time scale reset and the unload handler are all skipped.
    /// </summary>
    void Awake(){
        GameObject manager = GameObject.Find("Manager");
        if(manager == null){
            return;
        }
        BaseBWD baseBwd = manager.GetComponent<BaseBWD>();
        bwdFile = baseBwd.baseBWD;

        MissionData.Reset();
        Time.timeScale = 1.0f;
        // This binds the generic StopMusic overload, which matches the one-argument sceneUnloaded
        // signature, so the music alias is stopped and closed whenever a scene unloads.
        SceneManager.sceneUnloaded += StopMusic;
    }
    void Start()
    {
        missionTracker = this.gameObject.GetComponent<MissionTracker>();
        List<Transform> levelRoots = new List<Transform>();

        // Start value for the search for the lowest non-dummy object's world y, so any real object
        // height replaces it.
        float lowest = 10000000.0f;

        MWArchive mwi = MWArchive.Instance;
        // The resource cache and the BWD container dictionary are cleared before any load, so
        // nothing left from a previous mission is reused.
        mwi.ClearResourceCache();
        MissionData.bwdContainer = new Dictionary<string, MissionData.BWDContainer>();

        // The archive path is always upper-cased, e.g. bwdFile "pink" loads "BWD/PINKSCN1.BWD".
        bwd = mwi.Load<MWBWDFile>("BWD/" + bwdFile.ToUpper() + "SCN1.BWD");
        textures = bwd.GetTagsInChildren<BWDTextureContainer>();
        // Reads the container dictionary that was just emptied, so the "<NAME>PAL1.BWD" entry must
        // be present by this point; if it is missing the indexer throws KeyNotFoundException and
        // Start stops.
        MWColFile palFile = MissionData.bwdContainer[bwdFile.ToUpper() + "PAL1.BWD"].palg[BWDPalg.PaletteID.DAY_STANDARD];

        MissionData.pal = palFile.colors;

        GameObject audioExample = Resources.Load("Prefabs/AudioSourceObject") as GameObject;

        int i = 0;


        int j = 0;
        pals = bwd.GetTagsInChildren<BWDPalg>();
        ObjectParams parms;
        // For the DOS archive version, every frame of every texture in the first texture container
        // is converted through ProcessXEL with the day palette. This needs at least one texture
        // container, or textures[0] throws.
        if (MWArchive.Instance.Version == MWArchive.ArchiveVersion.MW_DOS)
        {
            foreach (KeyValuePair<int, BWDTextureID> texture in textures[0].Textures)
            {
                foreach (BWDBmpj bmpj in texture.Value.Frames)
                {
                    bmpj.TextureReference = TextureHelper.ProcessXEL(bmpj.TextureReference, palFile);
                }
            }
        }

        tags = bwd.GetTagsInChildren<BWDObj>();

        blocks = bwd.GetTagsInChildren<BWDBlk>();
        blockxs = bwd.GetTagsInChildren<BWDBlockTransform>();
        if (MissionData.bwdContainer.ContainsKey(bwdFile + "SCN1.BWD"))
        {
            BWDMusi musi = MissionData.bwdContainer[bwdFile + "SCN1.BWD"].musi;
            if (musi != null)
            {

                // The path is wrapped in double quotes so that a data path containing spaces stays
                // one argument in the open command.
                string command = "\"" + Application.dataPath + "/RedbookTracks/" + musi.trackName + ".mp3\"";
                StringBuilder retstr = new StringBuilder(128);
                // The track is opened under the alias "music" and looped; StopMusic later stops
                // and closes it through the same alias.
                Redbook.MCISendString("open " + command + " alias music", retstr);
                Redbook.MCISendString("play music repeat", retstr);
            }
        }
        i = blockxs.Count;


        i = 0;
        j = 0;

        // Maps "<bwdFile>/<ObjectId>" to the instantiated object. Parent lookups, alternate
        // references and task attachment all go through this map.
        Dictionary<string, GameObject> indexToObjectDic = new Dictionary<string, GameObject>();
        Dictionary<string, GameObject> blockToObjectDic = new Dictionary<string, GameObject>();
        // Maps a block's bwdFile to the root GameObject created for it; a second block with the
        // same file is merged into the first rather than given its own root.
        Dictionary<string, GameObject> blockToGameObj = new Dictionary<string, GameObject>();

        // Tracks the bwdFile of the most recent block that got its own root; duplicate blocks
        // reparent their earlier root under it.
        string bwdBlockNameMaster = "";

        for (i = 0; i < MissionData.blocks.Count; i++)
        {
            BWDBlk block = (BWDBlk)MissionData.blocks[i];
            GameObject go = GameObject.Instantiate(rootPrefab);
            levelRoots.Add(go.transform);
            go.transform.position = block.Position;
            go.transform.rotation = block.Rotation;
            go.name = block.bwdFile;
            // A block whose bwdRoot already has a root is nested under it, and its world position
            // becomes the parent's position plus the block's own offset.
            if (blockToGameObj.ContainsKey(block.bwdRoot))
            {
                go.transform.parent = blockToGameObj[block.bwdRoot].transform;
                go.transform.position = go.transform.parent.position + block.Position;
            }
            // A repeat of an already-seen block file creates no objects. The earlier root for that
            // file is moved under the current master root, and its local y is the block's y minus
            // the master's world y. For example, with the master at y 10 and block position (5,
            // 12, 3), the local position is (5, 2, 3). The temporary root is then destroyed.
            if (blockToGameObj.ContainsKey(block.bwdFile))
            {
                go.name += " 2";
                Vector3 newLoc = blockToGameObj[bwdBlockNameMaster].transform.position + block.Position;
                newLoc.y = 0;
                go.transform.position = blockToGameObj[bwdBlockNameMaster].transform.position;
                blockToGameObj[block.bwdFile].transform.parent = blockToGameObj[bwdBlockNameMaster].transform;
                blockToGameObj[block.bwdFile].transform.localPosition = new Vector3(block.Position.x, block.Position.y - go.transform.position.y, block.Position.z);
                blockToGameObj[block.bwdFile].transform.localRotation = block.Rotation;
                Destroy(go);
                continue;
            }
            bwdBlockNameMaster = block.bwdFile;
            blockToGameObj.Add(block.bwdFile, go);
            Dictionary<int, GameObject> blockObjectNumToObject = new Dictionary<int, GameObject>();

            for (j = 0; j < block.objects.Count; j++)
            {
                BWDObj obj = (BWDObj)MissionData.blocks[i].objects[j];
                // Objects are only instantiated when their bwdFile already has a block root, so
                // objects that point to files not yet seen as blocks are skipped.
                if (blockToGameObj.ContainsKey(obj.bwdFile))
                {
                    GameObject go2 = GameObject.Instantiate(prefab);
                    levelRoots.Add(go2.transform);
                    go2.name = obj.Mesh;
                    go2.transform.parent = go.transform;
                    string key = obj.bwdFile + "/" + obj.ObjectId;
                    // Duplicate keys are replaced, so a later object with the same file and id
                    // takes over the mapping from the earlier one.
                    if (indexToObjectDic.ContainsKey(key))
                    {
                        indexToObjectDic.Remove(key);
                    }
                    indexToObjectDic.Add(key, go2);

                    // ParentId -1 puts the object directly under its file's block root at a local
                    // position. -2 places it in world space at its position plus the block
                    // position, while it stays a child of the current root. Any other value
                    // parents it to the object with that id in the same file. That object must
                    // already be in the map, so parents must come before children in the object
                    // list, or the lookup throws.
                    if (obj.ParentId == -1)
                    {
                        go2.transform.parent = blockToGameObj[obj.bwdFile].transform;
                        indexToObjectDic[key].transform.localPosition = obj.Position;
                        indexToObjectDic[key].transform.eulerAngles = obj.Rotation;
                    }
                    else if (obj.ParentId == -2)
                    {
                        indexToObjectDic[key].transform.position = obj.Position + block.Position;
                        indexToObjectDic[key].transform.eulerAngles = obj.Rotation;
                    }
                    else
                    {
                        indexToObjectDic[key].transform.parent = indexToObjectDic[obj.bwdFile + "/" + obj.ParentId].transform;
                        indexToObjectDic[key].transform.localPosition = obj.Position;
                        indexToObjectDic[key].transform.localEulerAngles = obj.Rotation;
                    }

                    // The object's source data is copied onto ObjectParams, including both the
                    // local and world position it ended up with after the parenting above.
                    parms = go2.GetComponent<ObjectParams>();
                    parms.objID = obj.ObjectId;
                    parms.bwdFile = obj.bwdFile;
                    parms.parentID = obj.ParentId;
                    parms.objPos = obj.Position;
                    parms.blkxPos = block.Position;
                    parms.ownLocalPos = parms.transform.localPosition;
                    parms.ownGlobalPos = parms.transform.position;
                    parms.parentBWD = block.bwdRoot;
                    parms.scrounge = obj.Scrounge;
                    parms.scale = obj.Scale;
                    go2.transform.localScale = parms.scale;
                    // The faction comes from the object's BWD container when one exists; otherwise
                    // it is NONE.
                    if (MissionData.bwdContainer.ContainsKey(parms.bwdFile))
                    {
                        parms.faction = MissionData.bwdContainer[parms.bwdFile].faction;
                    }
                    else
                    {
                        parms.faction = BWDStar.Star.Faction.NONE;
                    }
                    // The name check is case-insensitive, so any object named with "dummy" in any
                    // casing is left out of the lowest-height search.
                    if (go2.transform.position.y < lowest && !go2.name.ToUpper().Contains("DUMMY"))
                    {
                        lowest = go2.transform.position.y;
                    }


                    // Only the first game thing that matches the object's file and id is applied;
                    // both exits from the match end with a break.
                    for (int k = 0; k < MissionData.gameThings.Count; k++)
                    {
                        BWDGt gameThing = MissionData.gameThings[k];
                        key = gameThing.bwdFile + "/" + gameThing.ObjectId;
                        if (gameThing.bwdFile == obj.bwdFile && gameThing.ObjectId == obj.ObjectId)
                        {
                            // The registry key is the game thing's file name, lower-cased and with
                            // ".btw" removed, e.g. "ABC.BTW" becomes "abc".
                            string missionName = gameThing.bwdFile;
                            missionName = missionName.ToLower();
                            missionName = missionName.Replace(".btw", "");
                            GameThingParams gtparam = go2.AddComponent<GameThingParams>();
                            gtparam.Name = gameThing.Name;
                            gtparam.ObjectId = gameThing.ObjectId;
                            gtparam.ObjectReference = gameThing.ObjectReference;
                            gtparam.AlternateId = gameThing.AlternateId;
                            gtparam.Chunky = gameThing.Chunky;
                            gtparam.Description = gameThing.Description;
                            gtparam.Goals = gameThing.Goals;
                            gtparam.Health = gameThing.Health;
                            if (MissionData.bwdContainer.ContainsKey(gameThing.bwdFile))
                            {
                                gtparam.faction = MissionData.bwdContainer[gameThing.bwdFile].faction;

                            }
                            else
                            {
                                gtparam.faction = BWDStar.Star.Faction.NONE;
                            }
                            parms.bodyPart = PofoParams.BodyPart.Head;
                            go2.AddComponent<GameThingDamageTracker>();
                            // Game things are tagged Damageable, get a damage tracker and are
                            // marked as Head body parts on their ObjectParams.
                            go2.tag = "Damageable";
                            // Both registries gain the key together, and only when entityRegistry
                            // lacks it, so the two dictionaries are expected to hold the same
                            // mission names.
                            if (!missionTracker.entityRegistry.ContainsKey(missionName))
                            {
                                missionTracker.entityRegistry.Add(missionName, new List<GameObject>());
                                missionTracker.inspectionRegistry.Add(missionName, new List<GameObject>());
                            }
                            missionTracker.entityRegistry[missionName].Add(go2);
                            missionTracker.inspectionRegistry[missionName].Add(go2);
                            // With an alternate id, the alternate object must already be
                            // instantiated under the same file. It is hidden, and this object
                            // stays in both registries.
                            if (gameThing.AlternateId != -1)
                            {
                                gtparam.AlternateReference = indexToObjectDic[obj.bwdFile + "/" + gameThing.AlternateId];
                                gtparam.AlternateReference.SetActive(false);
                                break;
                            }
                            // Without an alternate, the object is taken back out of entityRegistry
                            // and stays only in inspectionRegistry.
                            if (missionTracker.entityRegistry[missionName].Contains(go2))
                            {
                                missionTracker.entityRegistry[missionName].Remove(go2);
                            }
                            break;
                        }
                    }

                }
            }
        }

        Vector3 pos = new Vector3(-10000, -10000, -10000);
        Vector3 rot = Vector3.zero;
        Dictionary<string, GameObject> mechs = new Dictionary<string, GameObject>();

        List<int> acknowledgedGroups = new List<int>();

        bool takenCareOf = false;

        // A nav point is skipped when any active GameObject already has its file name, so each nav
        // point file gets at most one root.
        foreach (KeyValuePair<int, BWDNavP> navPPair in MissionData.navPs)
        {
            BWDNavP navP = navPPair.Value;
            if (GameObject.Find(navP.bwdFile) == null)
            {
                GameObject go = GameObject.Instantiate(rootPrefab);
                levelRoots.Add(go.transform);

                // Only nav points in group 0 with non-empty target text are registered as
                // navigation targets.
                if (navP.groupID == 0 && navP.targetText != string.Empty)
                {
                    missionTracker.navPointRegistry.Add(go);
                }
                go.name = navP.bwdFile;
                go.transform.position = navP.coords;


                parms = go.GetComponent<ObjectParams>();
                // ObjectParams.bwdFile holds the nav point's target text here, not its own file
                // name, which goes to NavPParams.bwdFile.
                parms.bwdFile = navP.targetText;
                NavPParams nparms = go.AddComponent<NavPParams>();
                nparms.index = navPPair.Key;
                nparms.actionFlags = navP.actionFlags;
                nparms.bwdFile = navP.bwdFile;
                nparms.coords = navP.coords;
                nparms.enableTargetByGroup = navP.enableTargetByGroup;
                nparms.flags = navP.flags;
                nparms.groupID = navP.groupID;
                nparms.key = navP.key;
                nparms.radius = navP.radius;
                // The trigger radius has a floor of 0.5, e.g. a stored radius of 0.2 or 0 becomes
                // 0.5.
                if (nparms.radius < .5f)
                {
                    nparms.radius = .5f;
                }
                nparms.startAngle = navP.startAngle;
                nparms.targetText = navP.targetText;
                nparms.unk0 = navP.unk0;
                nparms.unk1 = navP.unk1;
            }
        }


        i = 0;
        for (; i < MissionData.GPSs.Count; i++)
        {
            BWDGPS gps = MissionData.GPSs[i];
            // By default a GPS entry spawns at its block position and rotation; only the first
            // entry of each group can be moved to a nav point below.
            pos = gps.blkxPos;
            rot = gps.blkxRot;



            takenCareOf = false;
            // Once a group has been placed at a nav point it is recorded, so later GPS entries of
            // the same group keep their own block coordinates.
            if (!acknowledgedGroups.Contains(gps.groupID))
            {
                // This indexes navPs by position although it is also enumerated as key/value
                // pairs, so the keys must run 0 to Count-1 or the lookup throws.
                for (j = 0; j < MissionData.navPs.Count; j++)
                {
                    BWDNavP navP = MissionData.navPs[j];
                    if (navP.groupID == gps.groupID)
                    {
                        pos = navP.coords;
                        rot = Vector3.zero;
                        // Yaw is the nav point's start angle minus 90, e.g. a start angle of 180
                        // gives a rotation of (0, 90, 0).
                        rot.y = navP.startAngle - 90;
                        acknowledgedGroups.Add(gps.groupID);
                        takenCareOf = true;
                        break;
                    }
                }
                if (!takenCareOf)
                {
                    // The GPS file name must be at least 8 characters long or Substring throws.
                    // Characters 4 to 6 are tested for "ent", and character 7 is carried over to
                    // the nav point name.
                    string pattern = gps.bwdFile.Substring(4, 3);
                    string pattern2 = gps.bwdFile.Substring(7, 1);

                    if (pattern.ToLower() == "ent")
                    {

                        // Builds the matching start nav point name from the entry name, e.g.
                        // "xxxxENT2.BWD" looks for "xxxxstt2.bwd", compared in lower case.
                        string bwdFile = gps.bwdFile.Substring(0, 4).ToLower() + "stt" + pattern2 + ".bwd";
                        for (j = 0; j < MissionData.navPs.Count; j++)
                        {

                            BWDNavP navP = MissionData.navPs[j];
                            if (navP.bwdFile.ToLower() == bwdFile)
                            {
                                pos = navP.coords;
                                rot = Vector3.zero;
                                rot.y = navP.startAngle - 90;
                                acknowledgedGroups.Add(gps.groupID);
                                takenCareOf = true;
                                break;
                            }
                        }
                    }
                }
            }

            Transform playerParentTransform = null;
            // A player entry gets its own parent root named "USERSTAR.BWD", and its chassis and
            // config are replaced by playerMech and playerMek before the prefab lookup.
            if (gps.control == BWDGPS.ControlTypes.Player)
            {
                GameObject tempGo = GameObject.Instantiate(rootPrefab);
                playerParentTransform = tempGo.transform;
                levelRoots.Add(tempGo.transform);
                tempGo.name = "USERSTAR.BWD";
                gps.chassisName = playerMech;
                gps.configName = playerMek;
            }

            GameObject loaded;
            // Found chassis prefabs are cached per name. A missing prefab falls back to mechLoader
            // and is not cached, so Resources.Load is tried again for the next entry with that
            // chassis.
            if (!mechs.ContainsKey(gps.chassisName))
            {
                loaded = Resources.Load<GameObject>("Prefabs/Mechs/" + gps.chassisName);


                if (loaded != null)
                {
                    mechs.Add(gps.chassisName, loaded);
                }
                else
                {
                    loaded = mechLoader;


                }
            }
            else
            {
                loaded = mechs[gps.chassisName];
            }
            // The chassis BWD is taken from the container when already loaded, otherwise loaded
            // from the archive. The body part scan below indexes the container under this same
            // key, so the entry must exist by then.
            string matchingMekChasFile = gps.chassisName.ToUpper() + ".BWD";
            if (MissionData.bwdContainer.ContainsKey(matchingMekChasFile))
            {
                bwd = MissionData.bwdContainer[matchingMekChasFile].bwd;
            }
            else
            {
                bwd = mwi.Load<MWBWDFile>("BWD/" + matchingMekChasFile);
            }

            GameObject go2 = GameObject.Instantiate(loaded, pos, Quaternion.Euler(rot));
            levelRoots.Add(go2.transform);
            // The player's mech keeps no AI. Destroy is deferred to the end of the frame, so these
            // components are only removed after Start returns.
            if (gps.control == BWDGPS.ControlTypes.Player)
            {
                go2.transform.parent = playerParentTransform;
                go2.GetComponent<WalkCycleTarget>().isPlayer = true;
                Destroy(go2.GetComponent<AIBase>());
                Destroy(go2.GetComponent<AIControls>());
            }
            MechLoad mechLoad = go2.GetComponent<MechLoad>();
            if (mechLoad != null)
            {
                // Only prefabs that carry MechLoad build their geometry from the chassis BWD name
                // here.
                mechLoad.Load(matchingMekChasFile.ToUpper());
            }
            // groupID indexes the first star table directly, so it must be in range for that table
            // or this throws.
            go2.name = gps.control + " / " + MissionData.stars[0].stars[gps.groupID].faction + " / " + gps.chassisName;
            go2.transform.position = pos;

            go2.transform.rotation = Quaternion.Euler(rot);
            GPSParams gparms = go2.AddComponent<GPSParams>();
            parms = go2.AddComponent<ObjectParams>();
            parms.faction = MissionData.stars[0].stars[gps.groupID].faction;
            gparms.faction = MissionData.stars[0].stars[gps.groupID].faction;
            gparms.unk0 = gps.unk0;
            gparms.groupID = gps.groupID;
            gparms.authority = gps.authority;
            gparms.control = gps.control;
            gparms.gunnerySkill = gps.gunnerySkill;
            gparms.rubberbandRange = gps.rubberbandRange;
            gparms.sleepRange = gps.sleepRange;
            gparms.targetRange = gps.targetRange;
            gparms.pilotSkill = gps.pilotSkill;
            gparms.unk1 = gps.unk1;
            gparms.unk2 = gps.unk2;
            gparms.actionFlags = gps.actionFlags;
            gparms.unk3 = gps.unk3;
            gparms.targeting = gps.targeting;
            gparms.chassisName = gps.chassisName;
            gparms.configName = gps.configName;
            gparms.targetText = gps.targetText;
            gparms.contentText = gps.contentText;
            gparms.unk4 = gps.unk4;
            // Only the first mech spawned for each group is registered as that group's
            // representative.
            if (!missionTracker.gpsGroupRegistry.ContainsKey(gps.groupID))
            {
                missionTracker.gpsGroupRegistry.Add(gps.groupID, go2);
            }

            // Mechs are registered under their lower-cased GPS file name, next to the game things
            // registered by mission name above.
            string missionName2 = gps.bwdFile.ToLower();
            missionName2 = missionName2.ToLower();
            if (!missionTracker.entityRegistry.ContainsKey(missionName2))
            {
                missionTracker.entityRegistry.Add(missionName2, new List<GameObject>());
            }
            missionTracker.entityRegistry[missionName2].Add(go2);
            WeaponManager wm = go2.GetComponent<WeaponManager>();
            if (wm == null)
            {
                wm = go2.AddComponent<WeaponManager>();
            }
            // CPU entries get AI controls plus an AIBase, and BlankAI is added when the prefab has
            // none. Any other control type is set up as a player with PlayerControls and
            // PlayerWeapons.
            if (gps.control == BWDGPS.ControlTypes.CPU)
            {
                AIControls oc = go2.gameObject.AddComponent<AIControls>();
                if (go2.GetComponent<AIBase>() == null)
                {
                    go2.AddComponent<BlankAI>();
                }
                go2.GetComponent<AIBase>().enabled = true;
            }
            else
            {
                wm.isAI = false;
                PlayerControls pc = go2.gameObject.AddComponent<PlayerControls>();
                go2.AddComponent<PlayerWeapons>();
                pc.faction = MissionData.stars[0].stars[gps.groupID].faction;
            }
            // The hardpoint map is rebuilt from empty for each mech with eight body part slots;
            // the scan below adds any other part it meets.
            wm.pofos = new Dictionary<PofoParams.BodyPart, Dictionary<int, Transform>>();
            wm.pofos.Add(PofoParams.BodyPart.Head, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.RightTorso, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.CenterTorso, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.LeftTorso, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.RightArm, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.LeftArm, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.RightJumpJet, new Dictionary<int, Transform>());
            wm.pofos.Add(PofoParams.BodyPart.LeftJumpJet, new Dictionary<int, Transform>());





            parms.bwdFile = gps.bwdFile;
            parms.ownLocalPos = parms.transform.localPosition;
            // Weapons and armour are read from the MEK file before the body part scan, so the
            // weapon list exists when the hardpoints are filled in.
            LoadMEK(go2, gps.configName);
            ObjectParams[] parts = go2.GetComponentsInChildren<ObjectParams>();
            if (parts.Length != 0)
            {
                for (int k = 0; k < parts.Length; k++)
                {
                    for (int l = 0; l < MissionData.bwdContainer[matchingMekChasFile].pofo.Count; l++)
                    {
                        var part = MissionData.bwdContainer[matchingMekChasFile].pofo[l];

                        // A child part whose objID matches a pofo entry gets that entry's body
                        // part. Within each body part, transforms are keyed by arrival order, e.g.
                        // three matches for RightArm get keys 0, 1 and 2.
                        if (parts[k].objID == part.objNum)
                        {
                            PofoParams.BodyPart bodyPart = (PofoParams.BodyPart)part.bodyPart;
                            parts[k].bodyPart = bodyPart;
                            if (!wm.pofos.ContainsKey(bodyPart))
                            {
                                wm.pofos.Add(bodyPart, new Dictionary<int, Transform>());
                            }
                            wm.pofos[bodyPart].Add(wm.pofos[bodyPart].Count, parts[k].transform);
                        }
                    }


                }
            }
            // If an object named "YELLARE6.BWD" exists, its world y is set to 0. It is detached
            // first so the world position can be set directly, then reattached, which keeps that
            // world position.
            GameObject backPackMaybe = GameObject.Find("YELLARE6.BWD");
            if (backPackMaybe != null)
            {
                Transform parent = backPackMaybe.transform.parent;
                backPackMaybe.transform.parent = null;
                backPackMaybe.transform.position = new Vector3(backPackMaybe.transform.position.x, 0, backPackMaybe.transform.position.z);
                backPackMaybe.transform.parent = parent;
            }



        }
        // A task is only applied when its "<bwdFile>/<objectIndex>" key matches an instantiated
        // block object; all others are skipped without notice.
        for (i = 0; i < MissionData.tasks.Count; i++)
        {
            BWDTsk task = MissionData.tasks[i];
            string missionName = task.bwdFile + "/" + task.objectIndex;
            if (indexToObjectDic.ContainsKey(missionName))
            {
                GameObject go = indexToObjectDic[missionName];
                TaskParameters tp = go.AddComponent<TaskParameters>();
                tp.bwdFile = task.bwdFile;
                tp.bwdRoot = task.bwdRoot;
                tp.taskType = task.taskType;
                tp.cycles = task.cycles;
                tp.objectIndex = task.objectIndex;
                tp.taskParameters = task.taskParameters;

                switch (tp.taskType)
                {
                    case BWDTsk.TaskType.AMBIENTSOUND:
                        var audioExampleGO = GameObject.Instantiate(audioExample);
                        audioExampleGO.transform.parent = go.transform;
                        audioExampleGO.transform.localPosition = Vector3.zero;
                        var audioSource = audioExampleGO.GetComponent<AudioSource>();
                        // The .WAV path is tried first and the .SFL path second; any exception
                        // from either load is swallowed, so a missing sound only leaves the clip
                        // null.
                        try
                        {
                            audioSource.clip = MWArchive.Instance.Load<MWSFLFile>(string.Format("SNDS/{0}.WAV", task.taskParameters["file"]))?.audioClip;
                        }
                        catch
                        {
                            try
                            {
                                audioSource.clip = MWArchive.Instance.Load<MWSFLFile>(string.Format("SNDS/{0}.SFL", task.taskParameters["file"]))?.audioClip;
                            }
                            catch { }
                        }
                        // Without a clip, the audio object is destroyed; with one, its "radius"
                        // parameter must be a boxed float, because the cast is an unboxing.
                        if (audioSource.clip != null)
                        {
                            audioSource.maxDistance = (float)task.taskParameters["radius"];
                            audioSource.Play();
                        }
                        else
                        {
                            Destroy(audioExampleGO);
                        }
                        break;
                    case BWDTsk.TaskType.PATH:
                        // Each parameter is cast from the object dictionary, so a stored value of
                        // another type throws InvalidCastException and stops Start.
                        tp.path = ((BWDPtbl)task.taskParameters["pathTable"]).nodes;
                        var pf = go.AddComponent<PathFollower>();
                        pf.nodes = tp.path;
                        pf.rotate = (string)tp.taskParameters["rotate"];
                        pf.cycles = task.cycles;
                        pf.loop = (int)tp.taskParameters["loop"];
                        // Setting name on a component renames its GameObject, so the task object
                        // takes the path's name.
                        pf.name = (string)tp.taskParameters["name"];

                        break;
                    case BWDTsk.TaskType.SPIN:
                        SpinnerTask st = go.AddComponent<SpinnerTask>();
                        st.spin = (Vector3)tp.taskParameters["rotation"];
                        st.time = (float)tp.taskParameters["time"];

                        break;
                    case BWDTsk.TaskType.COLORSPIN:
                        ColorSpinnerTask cst = go.AddComponent<ColorSpinnerTask>();
                        cst.colorIndices = (int[])tp.taskParameters["colors"];
                        // The colour cycle uses the task's cycles as its period and the day
                        // palette loaded at the start.
                        cst.period = tp.cycles;
                        cst.pal = palFile.colors;
                        break;
                }


            }
        }
        // The ground is centred on the mean position of every root, object, nav point and mech
        // collected above. Roots destroyed earlier in this frame are still counted, since Destroy
        // is deferred. With an empty list the division gives NaN components.
        Vector3 average = Vector3.zero;
        for (int k = 0; k < levelRoots.Count; k++)
        {
            average += levelRoots[k].position;
        }
        average /= levelRoots.Count;
        // The ground sits 0.05 below zero, and this object is moved to the same centre at y 0.
        average.y = -.05f;

        GameObject ground = GameObject.Instantiate(groundPrefab, average, Quaternion.identity);
        average.y = 0;
        transform.position = average;

        // Time stays frozen until the first Update, which restores it and builds the nav mesh.
        Time.timeScale = 0;

        // The report file is written relative to the working directory and replaces any earlier
        // file of the same name.
        WriteString(bwdFile + " Mission data.txt", PrintObjectives());

    }
    /// <summary>
    /// Opens the file with append off, so each call overwrites the previous contents.
    /// </summary>
    void WriteString(string path, string s)
    {
        StreamWriter writer = new StreamWriter(path, false);
        writer.WriteLine(s);
        writer.Close();
    }
    /// <summary>
    /// Builds a plain text dump of every mission table and its objectives, with enum fields cast to
    /// MissionTracker and BWDMtbl enums for readable names.
    /// </summary>
    public string PrintObjectives()
    {
        string returnStr = string.Empty;
        for (int i = 0; i < MissionData.missionTables.Count; i++)
        {
            returnStr += "###########################################################\n Mission " + i + "\n";
            returnStr += "   BWD: " + MissionData.missionTables[i].bwdFile + "\n";
            returnStr += "   Mission time: " + MissionData.missionTables[i].MissionTime + "\n";
            returnStr += "   Star ID: " + MissionData.missionTables[i].StarId + "\n";
            returnStr += "   Success Audio: " + MissionData.missionTables[i].SuccessAudioName + "\n";

            returnStr += "   Fail Audio: " + MissionData.missionTables[i].FailAudioName.ToString() + "\n";
            for (int j = 0; j < MissionData.missionTables[i].Objectives.Length; j++)
            {
                returnStr += "##############\n";
                returnStr += "   Objective " + j + ":\n";
                var missionText = this.gameObject.GetComponentInChildren<TextMeshPro>();
                var mission = MissionData.missionTables[i];
                var missionObjective = mission.Objectives[j];
                // The time printed for each objective is the mission's time, not a per-objective
                // value.
                returnStr += "      Time: " + mission.MissionTime + "\n";
                returnStr += "      Action: " + (BWDMtbl.Actions)mission.Objectives[j].Action + "\n";
                returnStr += "      Type: " + (MissionTracker.ObjectiveType)mission.Objectives[j].Type + "\n";
                returnStr += "      RecordOperator: " + (MissionTracker.RecordOperator)mission.Objectives[j].RecordOperator + "\n";
                for (int k = 0; k < mission.Objectives[j].Records.Length; k++)
                {
                    // Records whose Result is 255 are omitted. Within a printed record,
                    // ObjectiveNumber and StarId are also omitted when they equal 255.
                    if (mission.Objectives[j].Records[k].Result != 255)
                    {
                        returnStr += "         Record " + k + "\n";
                        returnStr += "            Result: " + (MissionTracker.RecordResult)mission.Objectives[j].Records[k].Result + "\n";
                        if (mission.Objectives[j].Records[k].ObjectiveNumber != 255)
                        {
                            returnStr += "            ObjectiveNumber: " + mission.Objectives[j].Records[k].ObjectiveNumber + "\n";
                        }
                        if (mission.Objectives[j].Records[k].StarId != 255)
                        {
                            returnStr += "            Star: " + mission.Objectives[j].Records[k].StarId + "\n";
                        }
                    }

                }
                returnStr += "      Priority: " + (MissionTracker.Priority)mission.Objectives[j].Priority + "\n";
                returnStr += "      Critical: " + (MissionTracker.Critical)mission.Objectives[j].Critical + "\n";
                returnStr += "      MechsPerTarget: " + mission.Objectives[j].MechsPerTarget + "\n";
                returnStr += "      DoNotDisturb: " + (MissionTracker.DoNotDisturb)mission.Objectives[j].DoNotDisturb + "\n";
                returnStr += "      SuccessAudioName: " + mission.Objectives[j].SuccessAudioName + "\n";
                returnStr += "      FailAudioName: " + mission.Objectives[j].FailAudioName + "\n";
                returnStr += "      TargetNumber: " + mission.Objectives[j].TargetNumber + "\n";
                returnStr += "      TargetBwdName: " + mission.Objectives[j].TargetBwdName + "\n";
                returnStr += "      Description: " + mission.Objectives[j].Description + "\n";
            }
        }
        return returnStr;
    }
    /// <summary>
    /// Loads "MEK/&lt;name&gt;.MEK" and fills the mech's weapon list and section armour from it. It
    /// creates the WeaponManager if the mech lacks one.
    /// </summary>
    private void LoadMEK(GameObject go, string mekFileName)
    {
        MWArchive mwi = MWArchive.Instance;

        MWMEKFile mek;
        mek = mwi.Load<MWMEKFile>("MEK/" + mekFileName + ".MEK");
        MWMEKFile.WeaponData[] weaponsOrig = mek.Weapons;
        MWMEKFile.AmmoData[] ammoArray = mek.WeaponsAmmo;

        // Entries are visited from the end, so removing one does not shift the indices still to be
        // visited.
        for (int i = weaponsOrig.Length - 1; i > -1; i--)
        {
            if ((TagNum)mek.Weapons[i].weaponID31cc == TagNum.NONE)
            {
                ArrayHelper.RemoveAt<MWMEKFile.WeaponData>(mek.Weapons, i);
            }
        }

        WeaponManager wm = go.GetComponent<WeaponManager>();
        DamageTracker mechDamageTracker = go.GetComponent<DamageTracker>();

        if (wm == null)
        {
            wm = go.AddComponent<WeaponManager>();
        }
        // The weapon list is sized by WeaponsByCrit, not by the filtered Weapons array. Each entry
        // gets the weapon id's string form and the body part used as its hardpoint index.
        wm.weapons = new WeaponManager.WeaponProps[mek.WeaponsByCrit.Length];

        for (int i = 0; i < wm.weapons.Length; i++)
        {
            wm.weapons[i] = new WeaponManager.WeaponProps();
            wm.weapons[i].weaponName = mek.WeaponsByCrit[i].weaponID31cc.ToString();
            wm.weapons[i].hardPointIndex = mek.WeaponsByCrit[i].bodyPart;
        }
        if (mechDamageTracker != null)
        {
            // The health map is replaced each time with fresh entries for eight body parts, so
            // earlier damage state on this tracker is discarded.
            mechDamageTracker.health = new Dictionary<PofoParams.BodyPart, DamageTracker.Health>
            {
                { PofoParams.BodyPart.CenterTorso, new DamageTracker.Health() },
                { PofoParams.BodyPart.Head, new DamageTracker.Health() },
                { PofoParams.BodyPart.LeftArm, new DamageTracker.Health() },
                { PofoParams.BodyPart.LeftLeg, new DamageTracker.Health() },
                { PofoParams.BodyPart.LeftTorso, new DamageTracker.Health() },
                { PofoParams.BodyPart.RightArm, new DamageTracker.Health() },
                { PofoParams.BodyPart.RightLeg, new DamageTracker.Health() },
                { PofoParams.BodyPart.RightTorso, new DamageTracker.Health() }
            };

            // Sections are read by fixed index: 0 head, 1 right torso, 2 centre torso, 3 left
            // torso, 4 right arm, 5 left arm, 6 right leg and 7 left leg. The MEK must have at
            // least eight sections.
            mechDamageTracker.health[PofoParams.BodyPart.Head].armor = mek.Sections[0].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.Head].backArmor = mek.Sections[0].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.RightTorso].armor = mek.Sections[1].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.RightTorso].backArmor = mek.Sections[1].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.CenterTorso].armor = mek.Sections[2].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.CenterTorso].backArmor = mek.Sections[2].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.LeftTorso].armor = mek.Sections[3].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.LeftTorso].backArmor = mek.Sections[3].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.RightArm].armor = mek.Sections[4].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.RightArm].backArmor = mek.Sections[4].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.LeftArm].armor = mek.Sections[5].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.LeftArm].backArmor = mek.Sections[5].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.RightLeg].armor = mek.Sections[6].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.RightLeg].backArmor = mek.Sections[6].rearArmor;
            mechDamageTracker.health[PofoParams.BodyPart.LeftLeg].armor = mek.Sections[7].frontArmor;
            mechDamageTracker.health[PofoParams.BodyPart.LeftLeg].backArmor = mek.Sections[7].rearArmor;
        }
    }

    public void GotoMainMenu()
    {
        SceneManager.LoadScene(1);
    }
    /// <summary>
    /// False until the first Update has unfrozen time and built the nav mesh, so that work runs
    /// once.
    /// </summary>
    bool runonce;
    public GameObject escapeMenuObj;
    /// <summary>
    /// Set by the Escape toggle; each later frame reapplies the matching cursor lock and visibility
    /// from it.
    /// </summary>
    public bool paused;
    void Update()
    {
        if (!runonce)
        {
            Time.timeScale = 1;
            Debug.Log("Building nav mesh");
            navMeshSurface.buildHeightMesh = true;
            navMeshSurface.BuildNavMesh();
            runonce = true;
        }
        else
        {
            // goTime is set only from the second frame on, after the nav mesh exists.
            missionTracker.goTime = true;

            if (paused)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            // Escape toggles the pause. Pausing unlocks and shows the cursor, sets the time scale
            // to 0 and shows the escape menu; unpausing reverses each of these.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (!paused)
                {
                    paused = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    Time.timeScale = 0;
                    escapeMenuObj.SetActive(true);
                }
                else
                {
                    paused = false;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    Time.timeScale = 1;
                    escapeMenuObj.SetActive(false);
                }
            }
            // Tab fills in the Manager's debrief suffix and status text, then loads scene 5. It
            // needs a GameObject named "Manager", or the Find result is null and this throws.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                var manager = GameObject.Find("Manager").GetComponent<BaseBWD>();
                manager.deBriefSuffix = "DBFF.BWD";
                manager.missionStatus = "<color=\"yellow\">Mission skipped, cheater!</color>";
                SceneManager.LoadScene(5);
            }
        }
    }
    /// <summary>
    /// Stops and closes the "music" alias opened in Start; it runs on scene unload and on
    /// application quit.
    /// </summary>
    public void StopMusic()
    {
        StringBuilder retstr = new StringBuilder(128);
        Redbook.MCISendString("stop music", retstr);
        Redbook.MCISendString("close music", retstr);
    }
    /// <summary>
    /// Adapter with the one-argument signature sceneUnloaded expects; the type parameter named
    /// Scene lets the method group bind to that event.
    /// </summary>
    private void StopMusic<Scene>(Scene scene)
    {
        StopMusic();
    }
    void OnApplicationQuit()
    {
        StopMusic();

    }
}
