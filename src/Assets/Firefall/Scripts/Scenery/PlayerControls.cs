/*
 * Turns player input each frame into mech movement, torso aim, camera look, firing, targeting and
 * HUD text. Awake registers the player's transform with the scene loader's TargetManager. Start
 * looks up the HUD text, cameras, target box, sounds and sibling components that Update uses.
 * Targets are chosen by index into TargetManager.entities or by transform. Each SetTarget variant
 * pushes the choice to the weapons and target box and resets the lock, which Update rebuilds while
 * the torso keeps the target inside a cone. While SceneLoad reports paused, Update does nothing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MWImporter;
using MWImporter.BWD;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class PlayerControls : MonoBehaviour
{    
    public float turnspeedRamp;

    private float throttle;
    private float heading;
    private WalkCycleTarget walker;
    private Vector2 mouseLook = Vector2.zero;
    /// <summary>
    /// Number of recent mouse samples averaged; also the length of the ring buffer Start allocates.
    /// </summary>
    private int mouseSmoothFactor = 5;
    private int mouseSmoothIndex = 0;
    private Vector2[] mouseInputSmoother;
    /// <summary>
    /// Half-angle in degrees of the cone around the torso's forward axis inside which lock time
    /// builds.
    /// </summary>
    private float lockAngle = 22.5f;
    /// <summary>
    /// Seconds the target must stay inside the cone before the lock takes hold.
    /// </summary>
    private float maxLockTime = 2f;
    private int weaponIndex = -1;
    private WeaponManager weapons;
    private TargetManager tm;
    private TargetCornerReticleDrawer targetBox;
    private AudioSource sound;
    /// <summary>
    /// Position in tm.entities of the current target; -1 means none.
    /// </summary>
    private int targetIndex;
    private Transform target;
    private AudioClip targetChangeSound;
    private AudioClip enemyMechDestroyedSound;
    private float lockTime;
    private bool locked;
    private AudioClip targetLockSound;
    private AudioClip nextWeaponSound;
    private AudioClip targetInspectionSucceededSound;
    public BWDStar.Star.Faction faction;
    [SerializeField]
    private Vector2 mouseMultiplier = Vector2.one;
    [SerializeField]
    AudioSource uiBeepSounds;
    private Camera targetCamera;
    MissionTracker missionTracker;

    private float turnspeed;
    private SceneLoad sl;
    public TextMeshPro tmpTargetName;
    public TextMeshPro tmpTargetDescription;

    private void Awake()
    {
        // Registering in Awake puts the player in entitiesByBWD before any Start method of the
        // scene's objects runs. Needs a "SceneLoader" object carrying SceneLoad and TargetManager.
        sl = GameObject.Find("SceneLoader").GetComponent<SceneLoad>();
        tm = sl.gameObject.GetComponent<TargetManager>();
        tm.entitiesByBWD.Add("userstar.bwd", new System.Collections.Generic.List<Transform>());
        tm.entitiesByBWD["userstar.bwd"].Add(transform);
    }
    // Start is called before the first frame update
    void Start()
    {
        targetCamera = GameObject.Find("TargetCamera").GetComponent<Camera>();
        tmpTargetName = GameObject.Find("Target Name").GetComponent<TextMeshPro>();
        tmpTargetDescription = GameObject.Find("Target Description").GetComponent<TextMeshPro>();
       
            // A 2D source (spatialBlend 0) plays UI sounds. If a child named "UI Sounds" has its
            // own source, the loop below replaces this one with it.
            uiBeepSounds = gameObject.AddComponent<AudioSource>();
            uiBeepSounds.spatialBlend = 0f;
       
        sound = gameObject.GetComponent<AudioSource>();
        // If Load returns null or another type, the as cast and ?. leave the clip null.
        targetChangeSound = (MWArchive.Instance.Load<MWSFLFile>(@"SNDS/BET73.SFL") as MWSFLFile)?.audioClip;
        targetLockSound = (MWArchive.Instance.Load<MWSFLFile>(@"SNDS/MECXLOCK.SFL") as MWSFLFile)?.audioClip;
        nextWeaponSound = (MWArchive.Instance.Load<MWSFLFile>(@"SNDS/MECGCLX1.SFL") as MWSFLFile)?.audioClip;
        targetInspectionSucceededSound = (MWArchive.Instance.Load<MWSFLFile>(@"SNDS/MECHUDON.SFL") as MWSFLFile)?.audioClip;
        missionTracker = GameObject.Find("SceneLoader").GetComponent<MissionTracker>();
        var uiSounds = gameObject.GetComponentsInChildren<AudioSource>();
        for (int i = 0; i < uiSounds.Length; i++)
        {
            if (uiSounds[i].gameObject.name == "UI Sounds")
            {
                uiBeepSounds = uiSounds[i];
                break;
            }
        }
        weapons = gameObject.GetComponent<WeaponManager>();
        walker = gameObject.GetComponent<WalkCycleTarget>();
        mouseInputSmoother = new Vector2[mouseSmoothFactor];
        targetBox = GameObject.FindGameObjectWithTag("Target Box").GetComponent<TargetCornerReticleDrawer>();

     

    }

    // Update is called once per frame
    void Update()
    {
        // While paused nothing runs, including the camera sync at the end.
        if(sl.paused)
        {

            return;
        }
        float delta = Time.deltaTime;
        var rot = transform.eulerAngles;
        float distance = 0f;
        float minDistance = 0f;
        heading = Input.GetAxis("Horizontal");
        throttle = Input.GetAxis("Vertical");
        walker.mechControls.inputHeading = heading;
        walker.mechControls.throttleInput = throttle;

        float x = Input.GetAxis("Mouse X");
		// Negated so that pushing the mouse forward lowers euler.x in free look, which pitches the
		// camera up.
		float y = -Input.GetAxis("Mouse Y");

        // Ring buffer: each frame overwrites the oldest of five samples. One frame of (5, 0) among
        // zeros averages to (1, 0) for five frames, which spreads a sudden movement over time.
        mouseInputSmoother[mouseSmoothIndex] = new Vector2(x * mouseMultiplier.x, y * mouseMultiplier.y);
        mouseSmoothIndex++;
		if (mouseSmoothIndex == mouseSmoothFactor)
		{
			mouseSmoothIndex = 0;
		}

        Vector2 mouseAverage = Vector2.zero;
        for (int i = 0; i < mouseSmoothFactor; i++)
        {
            mouseAverage += (Vector2)mouseInputSmoother[i];
        }
        mouseAverage /= (float)mouseSmoothFactor;


        // Without the right button, the mouse aims the torso and the camera eases back to straight
        // ahead. With it held, torso input is zeroed and the mouse turns only the camera, with
        // roll forced to 0.
        if (!Input.GetMouseButton(1))
        {
            walker.mechControls.torsoInput = (Vector2)mouseAverage * 90f;
            walker.firstPersonCam.localRotation = Quaternion.Lerp(walker.firstPersonCam.localRotation, Quaternion.identity, delta * 4f);
        }
        else
        {
            walker.mechControls.torsoInput = Vector2.zero;
            var euler = walker.firstPersonCam.localEulerAngles;

            euler = walker.firstPersonCam.localEulerAngles;
            euler.x += mouseAverage.y;
            euler.y += mouseAverage.x;
            euler.z = 0f;
            walker.firstPersonCam.localEulerAngles = euler;

        }

        if (Input.GetMouseButtonDown(0))
        {
            // A locking weapon receives the target only once the lock has been earned; otherwise
            // it fires without one.
            if (weapons.weapons[weapons.weaponIndex].locking && locked)
            {
                weapons.Fire(target);
            }
            else weapons.Fire();
        }
        if (Input.GetMouseButtonUp(0))
        {
            weapons.Stop();
        }

        // With -1, a T press starts at entry 0 and a Y press at the last entry.
        if(targetBox.target == null)
        {
            targetIndex = -1;
        }

        //target cycling


        if (Input.GetKeyDown(KeyCode.E))
        {

            // E picks the nearest entity within 1,000,000 units whose faction differs and is 0 or
            // more. Null transforms still advance index, so it stays aligned with tm.entities. If
            // nothing qualifies, targetIndex keeps its previous value.
            distance = Mathf.Infinity;
            minDistance = 1000000f;

            int index = 0;
            foreach(TargetManager.Entity entity in tm.entities)
            {
                if (entity.transform == null)
                {
                    index++;
                    continue;
                }
                distance = Vector3.Distance(transform.position, entity.transform.position);
                if (distance < minDistance && entity.faction != faction && entity.faction >= 0)
                {
                     minDistance = distance;
                    targetIndex = index;
                }
                index++;
            }
            if (index == tm.entities.Count)
                index = -1;
            SetTarget(targetIndex);
        }

        if (Input.GetKeyDown(KeyCode.N))
        {

            // N steps through the mission's nav points, wrapping to 0 after the last.
            missionTracker.navPointIndex++;
            if (missionTracker.navPointIndex >= missionTracker.navPointRegistry.Count)
            {
                missionTracker.navPointIndex = 0;
            }
            SetNavPoint(missionTracker.navPointIndex);
        }

        if (Input.GetKeyDown(KeyCode.T))
        {
            distance = Mathf.Infinity;

            // T steps forward: past the last entity it wraps to -1, clearing the target, and the
            // next press goes to 0.
            targetIndex += 1;
            if (targetIndex == tm.entities.Count)
                targetIndex = -1;
            SetTarget(targetIndex);
        }

        if (Input.GetKeyDown(KeyCode.Y))
        {

            // Y steps backward: from 0 it goes to -1, and from -1 it wraps to the last entity.
            targetIndex -= 1;
            if (targetIndex < -1)
                targetIndex = tm.entities.Count - 1;
            SetTarget(targetIndex);
        }

        if (Input.GetKeyDown(KeyCode.I))
        { 
            // Marking the target inspected makes its description show in the HUD text below.
            // GameThingParams is checked first, then GPSParams.
            if (targetBox.target != null )
            {
               var gtp = targetBox.target.GetComponent<GameThingParams>();

                if(gtp != null)
                {
                    gtp.inspected = true;
                    uiBeepSounds.clip = targetInspectionSucceededSound;
                    uiBeepSounds.Play();
                }
                else
                {
                    var gps = targetBox.target.GetComponent<GPSParams>();
                    if(gps != null)
                    {
                        gps.inspected = true;
                        uiBeepSounds.clip = targetInspectionSucceededSound;
                        uiBeepSounds.Play();
                    }
                }
            }
        }

        if (Input.GetKeyDown(KeyCode.Tab))
        {
            // BoxCastAll takes half extents, so a 16-unit box is swept 8000 units along the view,
            // hitting only the Mechs and Objects layers.
            var hits = Physics.BoxCastAll(Camera.main.transform.position, new Vector3(8, 8, 8), Camera.main.transform.forward, Camera.main.transform.rotation, 8000f, LayerMask.GetMask("Mechs", "Objects"));
            distance = Mathf.Infinity;
            minDistance = 1000000f;
            Transform t = null;
            for (int i = 0; i < hits.Length; i++)
            {

                // Distance is measured to each hit's root. Hits in the player's own hierarchy, and
                // hits with neither GPSParams nor ObjectParams on the collider's object, are
                // passed over.
                distance = Vector3.Distance(transform.position, hits[i].collider.transform.root.position);
                if (distance < minDistance && hits[i].collider.transform.root != transform)
                {
                    if(hits[i].collider.GetComponent<GPSParams>() != null || hits[i].collider.GetComponent<ObjectParams>() != null)
                    {
                        minDistance = distance;
                        t = hits[i].collider.transform;
                    }
               
                }
            }
            int index = 0;
            if (t == null)
            {
                Debug.Log("null");
            }
            else
            {
                // Maps the hit back to an entity whose transform is the collider's object, its
                // parent or its root. With no match, the target is left unchanged.
                foreach(TargetManager.Entity entity in tm.entities)
                {
                    if (entity.transform == t || entity.transform == t.parent || entity.transform == t.root)
                    {
                        targetIndex = index;
                        SetTarget(entity.transform);
                        break;
                    }
                    index++;
                }
            }
        }
     

        // HUD text follows the target box each frame: the name always, the description only once
        // inspected. A nav-point target keeps the text SetNavPoint wrote, and any other target
        // blanks both fields.
        if (targetBox.target != null)
        {
            var ctp = targetBox.target.GetComponent<GameThingParams>();
            var gps = targetBox.target.GetComponent<GPSParams>();
            if (ctp != null)
            {
                tmpTargetName.text = ctp.Name;
                if (ctp.inspected)
                {
                    tmpTargetDescription.text = ctp.Description;;
                }
                else
                {
                    tmpTargetDescription.text = string.Empty;
                }
            }
            else if (gps != null)
            {
                tmpTargetName.text = gps.targetText;
                if (gps.inspected)
                {
                    tmpTargetDescription.text = gps.contentText;;
                }
                else
                {
                    tmpTargetDescription.text = string.Empty;
                }
            }
            else if( targetBox.target.GetComponent<NavPParams>() == null)
            {
                tmpTargetName.text = string.Empty;
                tmpTargetDescription.text = string.Empty;
            }
        }
        else
        {
            tmpTargetName.text =  string.Empty;
            tmpTargetDescription.text =  string.Empty;
        }
      

        if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
        {
            uiBeepSounds.clip = nextWeaponSound;
            uiBeepSounds.Play();
            weapons.NextWeapon();
        }

        // Inside the cone lockTime rises; once past maxLockTime it is clamped and the lock sound
        // plays once. Outside, the lock drops at once and lockTime drains at the same rate.
        // Example: after a lock at 2 s, 0.5 s outside leaves 1.5, so just over 0.5 s back inside
        // relocks.
        if(target!=null && weapons.weapons[weapons.weaponIndex].locking)
        {
            var torsoPosition = walker.torso.position;
            var dir = (target.position - torsoPosition);
            var angle = Vector3.Angle(walker.torso.forward, dir);
            if (angle <= lockAngle)
            {
                lockTime += delta;
                if (lockTime > maxLockTime)
                {
                    lockTime = maxLockTime;
                    if (!locked)
                    {
                        locked = true;
                        uiBeepSounds.clip = targetLockSound;
                        uiBeepSounds.Play();
                    }
                }
            }
            else
            {
                locked = false;
                lockTime -= delta;
                if (lockTime < 0f)
                {
                    lockTime = 0f;
                }
            }
        }
        // The main camera copies the cockpit camera after this frame's look changes.
        Camera.main.transform.position = walker.firstPersonCam.position;
        Camera.main.transform.rotation = walker.firstPersonCam.rotation;


    }


    /// <summary>
    /// An index in range points the weapons and box at that entity: red for another faction, green
    /// for the player's own. -1 clears only the box's target. Any other value falls back to entity
    /// 0 and stores that index, which needs a non-empty list.
    /// </summary>
    void SetTarget(int index)
    {
        uiBeepSounds.clip = targetChangeSound;
        uiBeepSounds.Play();
        locked = false; lockTime = 0f;
        Color color;
        if (index >= 0 && index < tm.entities.Count)
        {
            target = tm.entities[index].transform;
            weapons.target = target;
            targetBox.target = target;
            color = Color.red;
            if (tm.entities[index].faction == faction)
            {
                color = Color.green;
            }
            targetBox.color = color;
            return;

        } else if(index == -1)
        {
            targetBox.target = null;
          
        }
        else
        {
            index = 0;
            targetIndex = index;
            target = tm.entities[index].transform;
            weapons.target = target;
            targetBox.target = target;
            color = Color.red;
            if (tm.entities[index].faction == faction)
            {
                color = Color.green;
            }
            targetBox.color = color;
        }


    }
    /// <summary>
    /// Nav points get a blue box. The name is read at missionTracker.navPointIndex, the value
    /// Update passes in as i.
    /// </summary>
    void SetNavPoint(int i)
    {
        uiBeepSounds.clip = targetChangeSound;
        uiBeepSounds.Play();
        locked = false; lockTime = 0f;
        target = missionTracker.navPointRegistry[i].transform;
        weapons.target = target;
        targetBox.target = target;
        targetBox.color = Color.blue;
        tmpTargetName.text = missionTracker.navPointRegistry[missionTracker.navPointIndex].GetComponent<NavPParams>().targetText;
        tmpTargetDescription.text = string.Empty;


    }
    /// <summary>
    /// Finds the entity whose transform is t, or whose parent or root is t. With no match, only the
    /// sound and the lock reset take effect.
    /// </summary>
    void SetTarget(Transform t)
    {
        uiBeepSounds.clip = targetChangeSound;
        uiBeepSounds.Play();
        locked = false; lockTime = 0f;
        int i = 0;
        for (i = 0; i < tm.entities.Count; i++)
        {
            if (tm.entities[i].transform != null && (tm.entities[i].transform == t || tm.entities[i].transform.parent == t|| tm.entities[i].transform.root == t))
            {
                break;
            }
        }
        if (i != tm.entities.Count)
        {
            if (i >= 0)
            {
                target = tm.entities[i].transform;
                weapons.target = target;
                targetBox.target = target;
                Color color = Color.red;
                if (tm.entities[i].faction == faction)
                {
                    color = Color.green;
                }
                targetBox.color = color;
            }
            else
            {
                targetIndex = -1;
            }
        }
    }

    /// <summary>
    /// Loads the named archive sound and plays it on the object's main AudioSource; a failed load
    /// leaves the clip null.
    /// </summary>
    public void InformTargetDestroyed(string soundName)
    {
        sound.clip = (MWArchive.Instance.Load<MWSFLFile>(soundName) as MWSFLFile)?.audioClip; ;
        sound.Play();
    }
    void LateUpdate()
    {


    }
    public void Damage(float amount, int bodyPartID, Transform damageOwner)
    {
    }

}
