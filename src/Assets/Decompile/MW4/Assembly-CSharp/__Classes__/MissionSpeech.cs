/*
 * Queues and plays spoken lines on two lanes, "Betty" and "Mission dialog". Each lane is a
 * MissionSpeech component on its own GameObject, created on first use. Lines arrive either as
 * numeric ids, mapped through SoundIds and EffectSound, or as sound names loaded from a loose file
 * or the archive. Each lane holds up to eight entries ordered by priority, and element 0 is the
 * one being spoken. The component's Update plays an entry's optional suffix clip, then moves to
 * the next entry; when speech is off, captions are shown as overlays and held for a fixed time
 * instead. FlushSpeechQueue trims both lanes and sets Locked, which blocks further queuing.
 */
using MWImporter;
using System.IO;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;




public sealed class MissionSpeech : MonoBehaviour
{
    /// <summary>
    /// Maps a cockpit message index to a speech id for QueueSpeech; two adjacent indexes hold the
    /// same id, 73.
    /// </summary>
    public static readonly int[] CockpitLines = new int[]
    {
        64, 75, 78,
        15, 16, 17, 18, 19,
        48, 58, 59, 54,
        12, 14, 122, 123, 128,
        66, 67, 68, 69, 70, 71, 72, 73, 73, 74, 76, 77,
        65, 60, 61, 63, 62
    };

    /// <summary>
    /// Suffix speech ids indexed by p_engage; PlayCockpitSound treats -1 as "no suffix" and returns
    /// on 0.
    /// </summary>
    private static readonly int[] EngageLines = { 84, 80, 84 };

    /// <summary>
    /// Handle of the clip now playing; it is stopped before any new clip starts.
    /// </summary>
    private CockpitBus.Voice voice;
    /// <summary>
    /// Entry whose clip or caption is current; normally the same object as queue[0].
    /// </summary>
    private Entry speaking;
    /// <summary>
    /// True while the main clip of speaking is playing and its suffix clip still has to follow.
    /// </summary>
    private bool suffixDue;
    private readonly List<Entry> queue = new List<Entry>();

    /// <summary>
    /// Example: p_message 0 with p_engage 1 queues id 64 with suffix 80 on the Betty lane at its
    /// default priority.
    /// </summary>
    public static void PlayCockpitSound(int p_message, int p_engage)
    {
        if (p_engage == 0 || p_message < 0 || p_message >= CockpitLines.Length)
        {
            return;
        }
        int suffix = p_engage == -1 ? 0 : EngageLines[p_engage];
        QueueSpeech(CockpitLines[p_message], suffix, -1, true);
    }

    public static void QueueSpeech(int p_id, int p_suffix, int p_priority, bool p_betty = false)
    {
        QueueSpeechPrj(SoundIds.Of(p_id), SoundIds.Of(p_suffix), p_priority, p_betty);
    }

    /// <summary>
    /// A missing main id promotes the suffix, so (0, 80) plays 80 alone; if both ids are zero or
    /// less, nothing is queued. A missing suffix clip zeroes SuffixId, so duplicate checks treat
    /// the entry as plain, and priority -1 takes the SoundLimits default.
    /// </summary>
    public static void QueueSpeechPrj(int p_id, int p_suffix, int p_priority, bool p_betty = false)
    {
        if (p_id <= 0)
        {
            if (p_suffix <= 0)
            {
                return;
            }
            p_id = p_suffix;
            p_suffix = 0;
        }

        AudioClip clip = EffectSound.Clip(p_id);
        if (clip == null)
        {
            return;
        }

        Entry entry = new Entry
        {
            Id = p_id,
            SuffixId = p_suffix > 0 ? p_suffix : 0,
            Suffix = p_suffix > 0 ? EffectSound.Clip(p_suffix) : null,
            Clip = clip,
            Priority = p_priority == -1 ? SoundLimits.Priority(p_id) : p_priority
        };
        if (entry.Suffix == null)
        {
            entry.SuffixId = 0;
        }

        (p_betty ? Betty : Dialog).Queue(entry);
    }

    public static void Say(string p_name)
    {
        AudioClip clip = Load(p_name);
        if (clip == null)
        {
            Debug.LogWarning("MissionSpeech: no sound " + p_name);
            return;
        }
        // Named lines carry Id 0, so Queue applies no duplicate limit to them and a keeping flush
        // retains them.
        LaneOf(p_name).Queue(new Entry { Clip = clip, Priority = 80 });
    }

    /// <summary>
    /// Names starting with "BET", in any case, go to Betty; all other names, including null, go to
    /// Dialog.
    /// </summary>
    private static MissionSpeech LaneOf(string p_name)
    {
        if (p_name == null || !p_name.StartsWith("BET", StringComparison.OrdinalIgnoreCase))
        {
            return Dialog;
        }
        return Betty;
    }

    public static void SayLine(string p_name)
    {
        if (string.IsNullOrEmpty(p_name)) return;
        Say(p_name);
    }

    /// <summary>
    /// Outside Mercenaries the text is ignored. The caption is cut to 51 characters and gets a
    /// trailing period, so 60 characters become 52. With speech on, a line without a clip is
    /// dropped; with speech off, a caption-only entry is queued.
    /// </summary>
    public static void SayLine(string p_name, string p_text)
    {
        if (MechWarriorGames.Current != MechWarriorGame.Mercenaries)
        {
            SayLine(p_name);
            return;
        }

        string caption = string.IsNullOrEmpty(p_text) ? "" :
            (p_text.Length > 51 ? p_text.Substring(0, 51) : p_text);
        if (caption.Length != 0)
        {
            caption += ".";
        }

        if (SoundConfig.SpeechOn)
        {
            AudioClip clip = string.IsNullOrEmpty(p_name) ? null : Load(p_name);
            if (clip == null)
            {
                return;
            }
            LaneOf(p_name).Queue(new Entry { Clip = clip, Priority = 80, Text = caption });
            return;
        }

        if (caption.Length == 0)
        {
            return;
        }

        LaneOf(p_name).Queue(new Entry { Priority = 80, Text = caption });
    }

    /// <summary>
    /// With speech off, the test plays id 84 at full scale instead of the voice scale.
    /// </summary>
    public static void PlayVoiceVolumeTest()
    {
        if (SoundConfig.SpeechOn)
        {
            CockpitSound.PlaySample(SoundIds.Of(54), 100, SoundConfig.VoiceScale, 64, 592);
        }
        else
        {
            CockpitSound.PlaySample(SoundIds.Of(84), 100, 1f, 64, 592);
        }
    }

    /// <summary>
    /// True when neither lane exists or both lanes are empty.
    /// </summary>
    public static bool QueueEmpty =>
        (s_betty == null || s_betty.queue.Count == 0) &&
        (s_dialog == null || s_dialog.queue.Count == 0);

    public static void FlushSpeechQueue(bool p_keep)
    {
        if (Locked) return;
        Locked = true;

        s_betty?.Flush(p_keep);
        s_dialog?.Flush(p_keep);
    }

    /// <summary>
    /// The head entry is stopped and dropped only if it has an id and priority below 80. The
    /// backward loop then removes the rest except index 0, keeping named or priority-80+ entries
    /// when p_keep is set. Example: [A id5 p50, B id0, C id7 p90, D id9 p40] with keep becomes [B,
    /// C].
    /// </summary>
    private void Flush(bool p_keep)
    {
        if (queue.Count == 0) return;

        Entry held = queue[0];
        if (held.Id > 0 && held.Priority < 80)
        {
            voice?.Stop();
            queue.RemoveAt(0);
            speaking = null;
            suffixDue = false;
            if (queue.Count == 0) return;
        }

        for (int i = queue.Count - 1; i >= 1; i--)
        {
            Entry entry = queue[i];
            if (p_keep && (entry.Id <= 0 || entry.Priority >= 80))
            {
                continue;
            }
            queue.RemoveAt(i);
        }
    }

    /// <summary>
    /// HoldUntil is the SimClock time until which a caption-only entry stays current; zero means
    /// the lane waits only for audio.
    /// </summary>
    private sealed class Entry
    {
        public int Id;

        public int SuffixId;
        public int Priority;
        public AudioClip Clip;
        public AudioClip Suffix;
        public string Text;

        public int HoldUntil;
    }

    /// <summary>
    /// While set, Queue drops new entries and FlushSpeechQueue does nothing; it is cleared
    /// externally or when both lanes are destroyed.
    /// </summary>
    public static bool Locked;

    private static MissionSpeech s_betty;
    private static MissionSpeech s_dialog;

    /// <summary>
    /// Lanes are created on first access and recreated if destroyed.
    /// </summary>
    private static MissionSpeech Betty
    {
        get { return s_betty != null ? s_betty : s_betty = Create("Betty"); }
    }

    private static MissionSpeech Dialog
    {
        get { return s_dialog != null ? s_dialog : s_dialog = Create("Mission dialog"); }
    }

    private static MissionSpeech Create(string p_name)
    {
        return new GameObject(p_name).AddComponent<MissionSpeech>();
    }

    /// <summary>
    /// A full or locked lane drops the entry, and an empty lane starts it at once. Otherwise the
    /// scan from index 1 counts entries with the same id and a matching suffix, dropping the new
    /// one when the count reaches MaxCount (first match if -1). It is inserted before the first
    /// entry of strictly lower priority, so ties keep arrival order.
    /// </summary>
    private void Queue(Entry p_entry)
    {
        if (Locked || queue.Count >= 8)
        {
            return;
        }

        if (queue.Count == 0)
        {
            queue.Add(p_entry);
            Speak(p_entry);
            return;
        }

        int maxCount = p_entry.Id > 0 ? SoundLimits.MaxCount(p_entry.Id) : -1;
        int count = 0;
        for (int i = 1; i < queue.Count; i++)
        {
            Entry entry = queue[i];
            if (entry.Id > 0 && entry.Id == p_entry.Id &&
                (entry.SuffixId == 0 || entry.SuffixId == p_entry.SuffixId))
            {
                count++;
                if (maxCount == -1 || count >= maxCount)
                {
                    return;
                }
            }
            if (entry.Priority < p_entry.Priority)
            {
                queue.Insert(i, p_entry);
                return;
            }
        }
        queue.Add(p_entry);
    }

    /// <summary>
    /// With speech off, a caption entry shows its text and holds for 1810 clock units with no
    /// suffix; every other entry plays its clip.
    /// </summary>
    private void Speak(Entry p_entry)
    {
        speaking = p_entry;
        if (p_entry.Text != null && !SoundConfig.SpeechOn)
        {
            suffixDue = false;
            if (p_entry.Text.Length != 0)
            {
                TimedOverlays.ShowInGameMessage(p_entry.Text, 0, 1810, 50);
            }
            p_entry.HoldUntil = SimClock.Current + 1810;
            return;
        }

        suffixDue = p_entry.Suffix != null;
        Play(p_entry.Clip);
    }

    /// <summary>
    /// When speech is off the clip still plays, at zero volume.
    /// </summary>
    private void Play(AudioClip p_clip)
    {
        voice?.Stop();
        voice = CockpitBus.Play(p_clip, SoundConfig.SpeechOn ? SoundConfig.VoiceScale : 0f, 0f, true);
    }

    /// <summary>
    /// Tries keating/&lt;name&gt;.sfl on disk first; I/O, permission and argument errors fall
    /// through to an archive lookup by name, and other exceptions propagate. Returns null when
    /// neither source has the sound.
    /// </summary>
    private static AudioClip Load(string p_name)
    {
        try
        {
            string path = GameFiles.Locate(Path.Combine("keating", p_name + ".sfl"));
            if (GameFs.FileExists(path))
            {
                return MWSFLFile.ClipFromSampleData(GameFs.ReadAllBytes(path), p_name);
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            // Fall back to the archive.
        }

        int id = PrjCache.FindResourceIdByName(MWArchive.Instance.Prj, 11, p_name);
        if (id <= 0)
        {
            return null;
        }
        MWSFLFile file = MWArchive.Instance.Load<MWSFLFile>("SNDS", id);
        return file == null ? null : file.audioClip;
    }

    /// <summary>
    /// Waits for audio, then for a caption hold, then plays a pending suffix. The head is removed
    /// only if it is still the speaking entry, because Flush may have replaced it, and then the new
    /// head starts.
    /// </summary>
    private void Update()
    {
        if ((voice != null && voice.IsPlaying) || queue.Count == 0)
        {
            return;
        }

        if (speaking != null && speaking.HoldUntil != 0 && SimClock.Current < speaking.HoldUntil)
        {
            return;
        }

        if (speaking != null && suffixDue)
        {
            suffixDue = false;
            Play(speaking.Suffix);
            return;
        }

        if (queue.Count > 0 && queue[0] == speaking)
        {
            queue.RemoveAt(0);
        }
        speaking = null;

        if (queue.Count > 0)
        {
            Speak(queue[0]);
        }
    }

    /// <summary>
    /// Clearing the static references makes the next access recreate the lane; Locked resets once
    /// both lanes are gone.
    /// </summary>
    private void OnDestroy()
    {
        voice?.Stop();
        if (s_betty == this)
        {
            s_betty = null;
        }
        if (s_dialog == this)
        {
            s_dialog = null;
        }
        if (s_betty == null && s_dialog == null)
        {
            Locked = false;
        }
    }
}
