/*
 * Tracks mission objectives held in MissionData.missionTables and shows their progress in a
 * TextMeshPro text each frame once goTime is set. Update rebuilds the text, then UpdateResults
 * runs every objective of every table through its action and writes new conditions back into the
 * tables, with GetObjectiveActive deciding from each objective's records whether it may act yet.
 * Only table 0 is printed and checked by CheckMissionEnd, which calls FinishMission once all its
 * counted mandatory objectives are done or one has failed. Sounds are queued as archive paths and
 * played one at a time, and the next scene loads only when the audio source is idle after the
 * mission ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using MWImporter.BWD;

public class MissionTracker : MonoBehaviour
{
    int[,] objectiveComplete;
    public int missionNumber;
    /// <summary>
    /// Values written to MissionObjective.condition and compared with each record's Result; None
    /// marks an objective still pending, IsPositiveResult accepts Completed, Success and Initial,
    /// and IsNegativeResult accepts only Failed.
    /// </summary>
    public enum RecordResult : int
    {
        Completed = 67,
        Failed = 70,
        Initial = 73,
        Success = 83,
        None = 255
    }
    Dictionary<int, BWDMtbl.MissionObjective> objectives;
    /// <summary>
    /// Filled in Start from MissionData.missionTables in the same order; index 0 is the table that
    /// is printed, counted for mission end and targeted through TargetNumber by the Obj* and
    /// MsnSucceed actions.
    /// </summary>
    List<BWDMtbl> mtbls;
    List<BWDMtbl.MissionObjective> activeObjectives;
    /// <summary>
    /// Compared with objective.Critical; only Mandatory objectives are counted by CheckMissionEnd
    /// and can make FinishMission pick the failure debrief.
    /// </summary>
    public enum Critical
    {
        Mandatory = 77,
        Optional = 79
    }
    /// <summary>
    /// Only used to print the priority name in PrintObjective; a stored value with no matching
    /// member prints as its number.
    /// </summary>
    public enum Priority
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 4,
        Return = 8
    }
    /// <summary>
    /// Keyed by target bwd name; Destroy succeeds once the list for its target is empty, while
    /// Defend fails as soon as the key is missing or the list is empty.
    /// </summary>
    public Dictionary<string, List<GameObject>> entityRegistry = new();
    /// <summary>
    /// Recon reads the list for its target by indexer, so the key must exist here whenever
    /// entityRegistry holds it.
    /// </summary>
    public Dictionary<string, List<GameObject>> inspectionRegistry = new();
    /// <summary>
    /// Filled once on the first active frame, keyed by lower-cased bwdFile; for duplicate names the
    /// first entry is kept, and Goto and Leave look targets up by lower-cased TargetBwdName.
    /// </summary>
    public Dictionary<string, BWDNavP> navps = new();
    /// <summary>
    /// Keyed by a table's StarId; Goto and Leave measure from this object's position, so each table
    /// with such objectives needs an entry.
    /// </summary>
    public Dictionary<int, GameObject> gpsGroupRegistry = new Dictionary<int, GameObject>();
    public List<GameObject> navPointRegistry = new List<GameObject>();
    public int navPointIndex = -1;
    /// <summary>
    /// Matched against objective.RecordOperator; any other value makes GetObjectiveActive log an
    /// error and return false once it has records.
    /// </summary>
    public enum RecordOperator
    {
        OR = 0,
        AND = 1
    }
    /// <summary>
    /// Hidden objectives are skipped by PrintObjective; ObjShow flips a target between the two.
    /// </summary>
    public enum ObjectiveType
    {
        Hidden = 72,
        Visible = 86
    }
    public enum DoNotDisturb
    {
        Attack_enemies_if_they_come_in_range = 0,
        Attack_enemies_only_if_fired_upon = 1,
        Ignore_enemies_and_focus_on_objective = 2
    }

    /// <summary>
    /// First-in, first-out list of archive paths; the private PlaySound plays the oldest entry
    /// whenever the source is idle.
    /// </summary>
    public List<string> audioQueue = new();

    /// <summary>
    /// Update returns at once while this is false, so no objective is evaluated and timeElapsed
    /// does not grow.
    /// </summary>
    public bool goTime = false;

    /// <summary>
    /// Receives the debrief suffix and the status text that FinishMission and MsnFail write.
    /// </summary>
    BaseBWD baseBWD;

    /// <summary>
    /// Without a Manager object this returns early, leaving baseBWD and activeObjectives null and
    /// the other collections as their field initializers made them.
    /// </summary>
    private void Awake()
    {
        // Fetched before the Manager check so the audio source is set even when Awake returns
        // early.
        audio = gameObject.GetComponent<AudioSource>();
        GameObject manager = GameObject.Find("Manager");
        if (manager == null) return;
        baseBWD = manager.GetComponent<BaseBWD>();
        activeObjectives = new List<BWDMtbl.MissionObjective>();
        gpsGroupRegistry = new Dictionary<int, GameObject>();
        entityRegistry = new Dictionary<string, List<GameObject>>();
        navps = new Dictionary<string, BWDNavP>();
    }

    /// <summary>
    /// Copies the table list into mtbls, which CheckMissionEnd and the Obj* actions index, so it
    /// must run before Update first reaches them.
    /// </summary>
    private void Start()
    {
        mtbls = new List<BWDMtbl>();
        for (int i = 0; i < MissionData.missionTables.Count; i++)
        {
            mtbls.Add(MissionData.missionTables[i]);
        }


        foreach (BWDMtbl table in mtbls)
        {
            for (int i = 0; i < table.Objectives.Length; i++)
            {
                var obj = table.Objectives[i];
            }
        }
        var importedObjectives = MissionData.missionTables[0];
    }
    /// <summary>
    /// Seconds accumulated only on frames where goTime is true; Defend compares it with
    /// objective.Time.
    /// </summary>
    float timeElapsed;
    /// <summary>
    /// Guards the one-time copy of MissionData.navPs into navps on the first active frame.
    /// </summary>
    bool previousGoTime;
    AudioSource audio;
    /// <summary>
    /// Once true, Update stops counting objectives and instead waits for silence to change scene;
    /// UpdateResults still runs each frame.
    /// </summary>
    bool missionFinished = false;
    /// <summary>
    /// Per frame: fill navps once, clear the text, evaluate and print objectives, start the next
    /// queued sound, then either append the mandatory summary or load the next scene.
    /// </summary>
    private void Update()
    {
        if (!goTime) return;
        timeElapsed += Time.deltaTime;
        if (!previousGoTime)
        {
            foreach (var navp in MissionData.navPs)
            {
                if (!navps.ContainsKey(navp.Value.bwdFile.ToLower()))
                    navps.Add(navp.Value.bwdFile.ToLower(), navp.Value);
            }
            previousGoTime = true;
        }
        // Cleared first because UpdateResults, CheckMissionEnd and the summary line all append to
        // it during the frame.
        descriptionDisplay.text = string.Empty;
        var importedObjectives = MissionData.missionTables[0];
        UpdateResults();

        PlaySound();

        if (!missionFinished)
        {
            CheckMissionEnd();

            // The counts were just recomputed by CheckMissionEnd in the call above.
            descriptionDisplay.text += string.Format("##################\n{0} of {1} mandatory objectives completes\n", mandatoryCompleted, mandatoryCount);
        }
        else
        {
            // PlaySound ran earlier this frame and starts the next queued clip whenever the source
            // is idle, so the scene changes only on a frame where nothing was started or still
            // playing.
            if (!audio.isPlaying)
            {
                SceneManager.LoadScene(5);
            }
        }
    }

    /// <summary>
    /// Empty names are skipped; a name like X becomes the path SNDS/X.SFL.
    /// </summary>
    public void PlaySound(string sound)
    {
        if (sound == "")
            return;
        audioQueue.Add("SNDS/" + sound + ".SFL");
    }
    /// <summary>
    /// Queues the same path as the one-argument overload; objNum does not affect what is queued.
    /// </summary>
    public void PlaySound(string sound, int objNum)
    {
        if (sound == "")
            return;
        audioQueue.Add("SNDS/" + sound + ".SFL");
    }
    /// <summary>
    /// Starts at most one clip per call; if the archive returns no file the clip is set to null
    /// before Play.
    /// </summary>
    void PlaySound()
    {
        if (audio.isPlaying == false && audioQueue.Count > 0)
        {
            string audioFile = audioQueue[0];
            // Remove drops the first entry equal to the string just read, which is the head of the
            // queue.
            audioQueue.Remove(audioQueue[0]);
            var file = MWImporter.MWArchive.Instance.Load<MWImporter.MWSFLFile>(audioFile);
            audio.clip = file?.audioClip;
            audio.Play();
        }
    }

    /// <summary>
    /// Sets Success directly, bypassing the objective's action and records; starID is used as the
    /// list index into MissionData.missionTables.
    /// </summary>
    public void SetObjectiveComplete(int starID,int index)
    {
        MissionData.missionTables[starID].Objectives[index].condition = (int)RecordResult.Success;
    }

    /// <summary>
    /// Returns the first objective in table order that is active and still None; if none qualifies
    /// it returns the last objective examined, or a new default object when the table has none.
    /// </summary>
    public BWDMtbl.MissionObjective GetCurrentObjectives(int starID)
    {
        var objective = new BWDMtbl.MissionObjective();
        var table = MissionData.missionTables[starID];
        for (int i = 0; i < table.Objectives.Length; i++)
        {
            objective = table.Objectives[i];
            if (GetObjectiveActive(objective))
            {
                if (GetObjectiveCondition(objective,RecordResult.None))
                {
                    return objective;
                }
            }
        }
        return objective;
    }

    /// <summary>
    /// Walks every table and every objective, choosing by Action whether and how to change its
    /// condition and which color to print it in, then prints only table 0; conditions set here are
    /// read by GetObjectiveActive of other objectives and by CheckMissionEnd.
    /// </summary>
    private void UpdateResults()
    {
        var importedObjectives = MissionData.missionTables[missionNumber];
        for (int j = 0; j < MissionData.missionTables.Count; j++)
        {
            importedObjectives = MissionData.missionTables[j];
            for (int i = 0; i < importedObjectives.Objectives.Length; i++)
            {
                var objective = importedObjectives.Objectives[i];

                // White while pending, green once resolved, red for Defend failure, MsnFail
                // resolved or Leave while inactive.
                string color = "white";
                switch ((BWDMtbl.Actions)objective.Action)
                {
                    // None and Annihilate leave the condition unchanged and print white.
                    case BWDMtbl.Actions.None:
                    case BWDMtbl.Actions.Annihilate:
                        break;
                    // Not gated on a pending condition: while active, Success is set once
                    // timeElapsed reaches Time with targets still present, e.g. Time 120 and
                    // targets alive at 120.5 seconds; a later frame with no targets turns it to
                    // Failed. No sound is queued.
                    case BWDMtbl.Actions.Defend:
                        color = "white";
                        if (GetObjectiveActive(objective))
                        {
                            if (entityRegistry.ContainsKey(objective.TargetBwdName) && entityRegistry[objective.TargetBwdName].Count > 0)
                            {
                                if (timeElapsed >= objective.Time)
                                {
                                    objective.condition = (int)RecordResult.Success;
                                }
                            }
                            else
                            {
                                objective.condition = (int)RecordResult.Failed;
                                color = "red";
                            }
                        }
                        break;
                    // Succeeds only when the target key exists and its list has emptied; a missing
                    // key leaves it pending. Any non-pending state, Failed included, prints green.
                    case BWDMtbl.Actions.Destroy:
                        if(GetObjectiveCondition(objective,RecordResult.None))
                        {
                            color = "white";

                            if (GetObjectiveActive(objective))
                            {

                                if (entityRegistry.ContainsKey(objective.TargetBwdName))
                                {
                                    if (entityRegistry[objective.TargetBwdName].Count == 0)
                                    {
                                        objective.condition = (int)RecordResult.Success;
                                        PlaySound(objective.SuccessAudioName, i);
                                    }
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Succeeds when the table's GPS group is within the nav point radius: coords
                    // (0,0,0), radius 50 and a group at (30,0,40) gives distance 50, which counts.
                    // Missing navps or gpsGroupRegistry keys make the indexers throw.
                    case BWDMtbl.Actions.Goto:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                string bwdName = objective.TargetBwdName.ToLower();
                                int flags = objective.Type;
                                if (Vector3.Distance(gpsGroupRegistry[importedObjectives.StarId].transform.position, navps[bwdName].coords) <= navps[objective.TargetBwdName.ToLower()].radius)
                                {
                                    objective.condition = (int)RecordResult.Success;
                                    Debug.Log($"Mission {j}, Objective {i} completed");
                                    PlaySound(objective.SuccessAudioName, i);
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Requires the target key in entityRegistry, then checks every object listed
                    // under it in inspectionRegistry.
                    case BWDMtbl.Actions.Recon:
                        if(GetObjectiveCondition(objective,RecordResult.None))
                        {
                            color = "white";

                            if (GetObjectiveActive(objective))
                            {
                                if (entityRegistry.ContainsKey(objective.TargetBwdName))
                                {

                                    // An empty inspection list leaves this true; objects with
                                    // neither GameThingParams nor GPSParams never block
                                    // completion.
                                    bool isComplete = true;
                                    foreach (var record in inspectionRegistry[objective.TargetBwdName])
                                    {
                                        var gameThingParams = record.GetComponent<GameThingParams>();
                                        if (gameThingParams != null)
                                        {
                                            if (!gameThingParams.inspected)
                                                isComplete = false;
                                        }
                                        else
                                        {
                                            var gpsParams = record.GetComponent<GPSParams>();
                                            if(gpsParams != null)
                                                if (!gpsParams.inspected)
                                                    isComplete = false;
                                        }
                                    }
                                    if(isComplete)
                                    {
                                        Debug.Log($"Mission {j}, Objective {i} completed");
                                        objective.condition = (int)RecordResult.Success;
                                        PlaySound(objective.SuccessAudioName, i);
                                    }
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Completes on its first evaluation without consulting records, which lets
                    // objectives keyed on it become active.
                    case BWDMtbl.Actions.Begin:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            objective.condition = (int)RecordResult.Completed;
                            PlaySound(objective.SuccessAudioName, i);
                        }
                        break;
                    // Active objectives finish at once when the first record names a non-zero
                    // objective or the target is null.bwd; recordList[0] is read before the other
                    // tests, so at least one record is required.
                    case BWDMtbl.Actions.Wait:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if ((objective.recordList[0].ObjectiveNumber != 0 || objective.TargetBwdName == "null.bwd") && GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Success;
                                Debug.Log($"Mission {j}, Objective {i} completed");
                                PlaySound(objective.SuccessAudioName, i);
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Return and Surrender never change state here.
                    case BWDMtbl.Actions.Return:
                    case BWDMtbl.Actions.Surrender:
                        break;
                    // Not gated on a pending condition: moving out past the radius, e.g. distance
                    // 120 with radius 100, sets Success once and records it in leaveLevels; coming
                    // back inside, e.g. distance 80, resets it to None so leaving again succeeds
                    // again.
                    case BWDMtbl.Actions.Leave:
                        if (GetObjectiveActive(objective))
                        {
                            color = "white";
                            string bwdName = objective.TargetBwdName.ToLower();
                            int flags = objective.Type;
                            if (Vector3.Distance(gpsGroupRegistry[importedObjectives.StarId].transform.position, navps[bwdName].coords) >= navps[objective.TargetBwdName.ToLower()].radius)
                            {
                                // Already counted for this exit, so the switch ends here without
                                // repeating the sound.
                                if (leaveLevels.Contains(objective))
                                    break;
                                leaveLevels.Add(objective);
                                objective.condition = (int)RecordResult.Success;
                                Debug.Log($"Mission {j}, Objective {i} completed");
                                PlaySound(objective.SuccessAudioName, i);
                            }
                            else if(leaveLevels.Contains(objective))
                            {
                                objective.condition = (int)RecordResult.None;
                                leaveLevels.Remove(objective);
                            }
                        }
                        else
                        {
                            color = "red";
                        }
                        break;
                    // On activation this fails the mission outright: missionFinished skips
                    // CheckMissionEnd and FinishMission, so the DBFF.BWD suffix and failure text
                    // set here remain, and Update loads the next scene once audio is idle.
                    case BWDMtbl.Actions.MsnFail:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Failed;
                                PlaySound(importedObjectives.FailAudioName);
                                baseBWD.deBriefSuffix = "DBFF.BWD";
                                objective.Critical = (int)Critical.Mandatory;
                                baseBWD.missionStatus = "<color=\"red\">You have failed to complete your mission!</color>";
                                missionFinished = true;
                            }
                        }
                        else
                        {
                            color = "red";
                        }
                        break;
                    // Completes the table-0 objective at TargetNumber regardless of which table
                    // holds this one, and queues the table's success sound; ending the mission is
                    // left to CheckMissionEnd.
                    case BWDMtbl.Actions.MsnSucceed:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                Debug.Log($"Mission {j}, Objective {i} completed");
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Completed;
                                PlaySound(importedObjectives.SuccessAudioName);
                            }
                        }
                        break;
                    // Marks itself Completed but its target Failed, which can end the mission
                    // through CheckMissionEnd if the target is mandatory.
                    case BWDMtbl.Actions.ObjFail:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Failed;
                                PlaySound(objective.SuccessAudioName);
                                Debug.Log($"Mission {j}, Objective {i} completed");
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                            break;
                    // Returns the target to None so its own action, and objectives waiting on it,
                    // evaluate it afresh.
                    case BWDMtbl.Actions.ObjReset:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.None;
                                PlaySound(objective.SuccessAudioName);
                                Debug.Log($"Mission {j}, Objective {i} completed");
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Flips the target: Visible becomes Hidden and any other type becomes Visible;
                    // marking itself Success makes the flip happen once unless it is reset.
                    case BWDMtbl.Actions.ObjShow:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                Debug.Log($"Mission {j}, Objective {i} completed");
                                objective.condition = (int)RecordResult.Success;
                                PlaySound(objective.SuccessAudioName, i);
                                if (mtbls[0].Objectives[objective.TargetNumber].Type == (int)ObjectiveType.Visible)
                                    mtbls[0].Objectives[objective.TargetNumber].Type = (int)ObjectiveType.Hidden;
                                else
                                    mtbls[0].Objectives[objective.TargetNumber].Type = (int)ObjectiveType.Visible;
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Same effect as MsnSucceed on its target, queuing the table's success sound.
                    case BWDMtbl.Actions.ObjSucceed:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                Debug.Log($"Mission {j}, Objective {i} completed");
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Completed;
                                PlaySound(importedObjectives.SuccessAudioName);
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    default:
                        break;
                }

                // Other tables are evaluated for their effects but never shown.
                if (j == 0)
                {
                    PrintObjective(objective, i, color);
                }
            }
        }
        
    }

    /// <summary>
    /// Builds the debrief from every table-0 objective, index 0 included: green for Success or
    /// Completed, red for Failed or an unfinished mandatory one, yellow for an unfinished optional
    /// one. The suffix stays DBFF.BWD unless every mandatory objective is Success or Completed,
    /// e.g. two mandatory Success and one optional pending gives DBFS.BWD.
    /// </summary>
    void FinishMission()
    {
        bool status = true;
        baseBWD.deBriefSuffix = "DBFF.BWD";
        baseBWD.missionStatus = string.Empty;
        for (int i = 0; i < mtbls[0].Objectives.Length; i++)
        {
            var objective = mtbls[0].Objectives[i];
            if (objective.Critical == (int)Critical.Mandatory)
            {
                if(objective.condition == (int)RecordResult.Success || objective.condition == (int)RecordResult.Completed)
                {
                    baseBWD.missionStatus += "<color=green>" + objective.Description + "</color>\n";
                }
                else
                {
                    baseBWD.missionStatus += "<color=red>"+ objective.Description + "</color>\n";
                    status = false;
                }
            }
            else
            {
                if(objective.condition == (int)RecordResult.Success || objective.condition == (int)RecordResult.Completed)
                {
                    baseBWD.missionStatus += "<color=green>" + objective.Description + "</color>\n";
                }
                else
                {
                    if(objective.condition == (int)RecordResult.Failed)
                        baseBWD.missionStatus += "<color=red>" + objective.Description + "</color>\n";
                    else
                        baseBWD.missionStatus += "<color=yellow>" + objective.Description + "</color>\n";
                }
            }
        }
        if(status) 
            baseBWD.deBriefSuffix = "DBFS.BWD";

        missionFinished = true;
    }

    /// <summary>
    /// Recomputed by each CheckMissionEnd call and shown by Update on the summary line.
    /// </summary>
    int mandatoryCount = 0;
    int mandatoryCompleted = 0;
    /// <summary>
    /// Counts mandatory objectives of table 0 from index 1 and appends each index colored by state;
    /// any condition other than None or Failed, Initial included, counts as completed.
    /// </summary>
    private void CheckMissionEnd()
    {
        bool failConditionMet = false;
        mandatoryCount = 0;
        mandatoryCompleted = 0;
        for (int i = 1; i < mtbls[0].Objectives.Length; i++)
        {
            var objective = mtbls[0].Objectives[i];
            if (objective.Critical == (int)Critical.Mandatory)
            {
                mandatoryCount++;
                if (objective.condition == (int)RecordResult.None)
                {
                    var result = $"<color=\"yellow\">{i},</color>";
                    descriptionDisplay.text += result;
                }
                else if (objective.condition == (int)RecordResult.Failed)
                {
                    failConditionMet = true;
                    var result = $"<color=\"red\">{i},</color>";
                    descriptionDisplay.text += result;
                }
                else
                {
                    mandatoryCompleted++;
                    var result = $"<color=\"green\">{i},</color>";
                    descriptionDisplay.text += result;
                }
            }
        }
        descriptionDisplay.text += "\n";
        // With 3 mandatory, 2 completed and 1 None play continues; if that one turns Failed, or
        // becomes completed, the mission finishes. With no mandatory objectives 0 equals 0, so it
        // finishes on the first check.
        if (mandatoryCount == mandatoryCompleted || failConditionMet)
        {
            FinishMission();
            return;
        }
    }

    /// <summary>
    /// Rebuilt from empty every active frame by Update.
    /// </summary>
    public TMPro.TextMeshProUGUI descriptionDisplay;
    /// <summary>
    /// Hidden objectives print nothing; the priority and criticality are shown by their enum names
    /// and NUL characters are stripped from the description.
    /// </summary>
    private void PrintObjective(BWDMtbl.MissionObjective objective, int objectiveNumber, string color)
    {
        if (objective.Type == (int)ObjectiveType.Hidden)
            return;
        var result = $"<color={color}>#############" +
                $"\n{((MissionTracker.Priority)objective.Priority).ToString()} Objective: {objectiveNumber}" +
                $"\n{((MissionTracker.Critical)objective.Critical).ToString()}: {objective.Description.Replace("\0", "")}</color>\n";

        descriptionDisplay.text += result;
    }

    /// <summary>
    /// Leave objectives currently counted as exited, so Success and its sound fire once per exit
    /// and can be undone on re-entry.
    /// </summary>
    private List<BWDMtbl.MissionObjective> leaveLevels = new List<BWDMtbl.MissionObjective>();

    /// <summary>
    /// Returns the same value as GetObjectiveActive.
    /// </summary>
    bool CheckObjectiveRecords(BWDMtbl.MissionObjective objective)
    {
        bool succeed = GetObjectiveActive(objective);
        
        return succeed;
    }

    /// <summary>
    /// Initial counts as met alongside Completed and Success.
    /// </summary>
    private bool IsPositiveResult(RecordResult result)
    {
        return result == RecordResult.Completed ||
               result == RecordResult.Success ||
               result == RecordResult.Initial;
    }

    private bool IsNeutralResult(RecordResult result)
    {
        return result == RecordResult.None;
    }

    private bool IsNegativeResult(RecordResult result)
    {
        return result == RecordResult.Failed;
    }

    /// <summary>
    /// An objective with Action 16 is active only while its own condition is None. Otherwise each
    /// record names a table and objective plus a required Result: OR returns true at the first
    /// record whose positive or Failed requirement matches, AND returns false at the first
    /// mismatch. An empty record list is active; records requiring None never match under OR and
    /// always pass under AND.
    /// </summary>
    public bool GetObjectiveActive(BWDMtbl.MissionObjective objective)
    {
        bool result = true;

        if (objective.Action == 16)
        {
            if(objective.condition == (int)RecordResult.None)
            {
                return true;
            }
            else
            {
                return false;
            }
        } 

        for (int j = 0; j < objective.recordList.Count; j++)
        {
            var record = objective.recordList[j];
            int starID = record.StarId;
            int objectiveNum = record.ObjectiveNumber;
            // StarId is used as the list index into missionTables, so table order must match those
            // ids.
            var currentObjective = MissionData.missionTables[starID].Objectives[objectiveNum];

            switch(objective.RecordOperator)
            {
                case (int)RecordOperator.OR:
                    if (IsPositiveResult((RecordResult)record.Result) &&
                       IsPositiveResult((RecordResult)(currentObjective.condition)))
                    {
                        return true;
                    }
                    if (IsNegativeResult((RecordResult)record.Result) &&
                        IsNegativeResult((RecordResult)(currentObjective.condition)))
                    {
                        return true;
                    }

                    result = false;
                    break;
                case (int)RecordOperator.AND:
                    if (IsPositiveResult((RecordResult)record.Result) &&
                        !IsPositiveResult((RecordResult)(currentObjective.condition)))
                        return false;
                    if (IsNegativeResult((RecordResult)record.Result) &&
                        !IsNegativeResult((RecordResult)(currentObjective.condition)))
                        return false;
                    result = true;
                    break;
                default:
                    Debug.LogError("UNKNOWN OBJECTIVE OPERATOR "+ objective.RecordOperator.ToString());
                    result = false;
                    break;
            }
        }

        // Reached only when no early return fired: false after an all-miss OR or an unknown
        // operator, true after an AND with no mismatch.
        return result;
    }

    /// <summary>
    /// Counts matching records instead of stopping at the first: OR counts records whose
    /// requirement matches, AND counts records without a mismatch, so records requiring None count
    /// under AND but not OR.
    /// </summary>
    public int GetNumRecordsActive(BWDMtbl.MissionObjective objective)
    {
        int numActive = 0;

        for (int j = 0; j < objective.recordList.Count; j++)
        {
            var record = objective.recordList[j];
            int starID = record.StarId;
            int objectiveNum = record.ObjectiveNumber;
            var currentObjective = MissionData.missionTables[starID].Objectives[objectiveNum];

            switch (objective.RecordOperator)
            {
                case (int)RecordOperator.OR:
                    if (IsPositiveResult((RecordResult)record.Result) &&
                       IsPositiveResult((RecordResult)(currentObjective.condition)))
                    {
                        numActive++;
                    }
                    else if (IsNegativeResult((RecordResult)record.Result) &&
                        IsNegativeResult((RecordResult)(currentObjective.condition)))
                    {
                        numActive++;
                    }

                    break;
                case (int)RecordOperator.AND:
                    if (IsPositiveResult((RecordResult)record.Result) &&
                       !IsPositiveResult((RecordResult)(currentObjective.condition)))
                        break;
                    if (IsNegativeResult((RecordResult)record.Result) &&
                        !IsNegativeResult((RecordResult)(currentObjective.condition)))
                        break;
                    numActive++;
                    break;
                default:
                    Debug.LogError("UNKNOWN OBJECTIVE OPERATOR " + objective.RecordOperator.ToString());
                    break;
            }
        }

        return numActive;
    }

    /// <summary>
    /// Asking for Completed means resolved in any way, Failed included, for example condition
    /// Failed asked as Completed returns true; any other value must match exactly.
    /// </summary>
    bool GetObjectiveCondition(BWDMtbl.MissionObjective objective, RecordResult result)
    {
        //Completed
        if(result == RecordResult.Completed)
        {
            if(GetObjectiveCondition(objective, RecordResult.None))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        //others
        if (objective.condition == (int)result)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Derives a result from the records alone: None for an empty list; under OR the first record
    /// other than Failed or Initial gives Completed; otherwise a record with Result Failed gives
    /// Failed, and Completed is returned if neither stops the loop.
    /// </summary>
    private RecordResult GetResult(BWDMtbl.MissionObjective objective)
    {
        var success = RecordResult.None;
        for (int j = 0; j < objective.recordList.Count; j++)
        {
            success = RecordResult.Completed;

            // For OR with records [Initial, Failed], the first matches neither test and the second
            // gives Failed.
            if (objective.RecordOperator == (int)RecordOperator.OR && (objective.recordList[j].Result != 70 && objective.recordList[j].Result != 73))
            {
                success = RecordResult.Completed;
                break;
            }
            else if (objective.recordList[j].Result == 70)
            {
                success = RecordResult.Failed;
                break;
            }
        }
        return success;
    }

    /// <summary>
    /// Returns the description without NUL characters, a space and the GetResult name, such as
    /// Completed.
    /// </summary>
    private string GetDescriptionText(BWDMtbl.MissionObjective objective)
    {
        string result = string.Empty;
        return objective.Description.Replace("\0", "") + " " + GetResult(objective).ToString();
    }
}
