using System;
using System.Collections.Generic;
using UnityEngine;
using MWImporter;

// MechModel drives an existing battlesuit's reels from its BWD records: a GP
// record registers a motion player, ANIM loads the reel animation file, TSK
// records of the reel-motion kind schedule a ReelMotionTask and ASND sets the
// pending step sound.
public sealed class MechModel : MonoBehaviour
{
    public MotionPlayer Player { get; private set; }
    public string BwdName { get; private set; }

    const int ReelMotionKind = 3;

    // BWDs that carry both an ANIM record and a TSK record of the reel-motion
    // kind, as (name, id) pairs sorted by name, ignoring case.
    public static List<KeyValuePair<string, int>> ListAnimated(PrjFile p_prj)
    {
        var names = new List<KeyValuePair<string, int>>();
        foreach (int id in p_prj.GetResourceIds("BWD"))
        {
            bool anim = false, task = false;
            foreach (BwdRecord rec in BwdStream.Read(p_prj, id))
            {
                anim |= rec.Tag == "ANIM";
                // The word at offset 8 holds the task kind. Only reel-motion tasks count.
                task |= rec.Tag == "TSK" && rec.S16(8) == ReelMotionKind;
                // Stop reading the records once both are found.
                if (anim && task) break;
            }
            if (anim && task) names.Add(new KeyValuePair<string, int>(p_prj.GetResourceName("BWD", id), id));
        }
        // This uses the same case-insensitive ordinal rule as FindBwd, so a listed name finds its
        // id again.
        names.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
        return names;
    }

    // Attach to an already-instantiated battlesuit root and start driving its
    // reels, resolving reel names with the caller's mapping onto the
    // instantiated scene objects.
    public static MechModel AnimateExisting(GameObject p_root, PrjFile p_prj, int p_bwd,
        Func<int, Transform> p_findObject)
    {
        // The component goes on the root before Animate runs, so PlaySound places sounds at the
        // root's transform.
        var model = p_root.AddComponent<MechModel>();
        model.BwdName = p_prj.GetResourceName("BWD", p_bwd);
        model.Animate(p_prj, p_bwd, p_findObject);
        return model;
    }

    public static int FindBwd(PrjFile p_prj, string p_name)
    {
        foreach (int id in p_prj.GetResourceIds("BWD"))
            if (string.Equals(p_prj.GetResourceName("BWD", id), p_name,
                StringComparison.OrdinalIgnoreCase)) return id;
        // Returns -1 when no name matches. With names that differ only in case, the first id wins.
        return -1;
    }

    // Registers a motion player for the GP record, loads the ANIM file and
    // schedules a ReelMotionTask per reel-motion TSK record.
    void Animate(PrjFile p_prj, int p_bwd, Func<int, Transform> p_findObject)
    {
        // This stays null until the GP record is read. A TSK record before it passes a null
        // player, and an ASND record before it is skipped.
        MotionPlayer player = null;
        foreach (BwdRecord rec in BwdStream.Read(p_prj, p_bwd))
        {
            switch (rec.Tag)
            {
                case "GP":
                    // IsLocal makes UpdateMotion play the transition sounds for this player.
                    player = new MotionPlayer { Index = SimLoop.NextPlayerIndex(), Type = rec.S16(10),
                        IsLocal = true, PlaySound = PlaySound };
                    Player = player;
                    SimLoop.AddPlayer(player);
                    break;
                case "ANIM":
                    if (Reels.LoadAnimFile(p_prj, rec.Ref(8)) == 0)
                        Debug.LogError("MechModel: " + BwdName + " animfile " + rec.Ref(8).Name + " didn't load (Error 0x4f)");
                    break;
                case "TSK":
                    if (rec.S16(8) != ReelMotionKind) break;
                    // The sim loop must exist before its detached task list is used.
                    SimLoop.Ensure();
                    SimLoop.DetachedTasks.Create(new ReelMotionTask(player, p_findObject), rec.S32(10), rec.Text(14));
                    break;
                case "ASND":   // step sound, by id or else looked up by name
                    if (player != null && !player.AiMode)
                    {
                        BwdResourceRef soundRef = rec.Ref(8);
                        // An id of -1 falls back to finding the sound by the reference's name.
                        player.PendingSound = soundRef.Id;
                        if (player.PendingSound == -1)
                            player.PendingSound = PrjCache.FindResourceIdByName(p_prj, ResourceKind.Sound, soundRef.Name);
                    }
                    break;
            }
        }
    }

    // Plays the sound at this object's position relative to the eye.
    void PlaySound(int p_sound)
    {
        // The offset is the eye minus this object, in sound units.
        EffectSound.PlaySoundAt(EffectSound.EyeUnits - EffectSound.ToUnits(transform.position),
            p_sound, CockpitCamera.InCockpitView, false);
    }

    void OnDestroy()
    {
        // Undoes the SimLoop.AddPlayer call made in Animate.
        if (Player != null) SimLoop.RemovePlayer(Player);
    }
}
