using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static NetLobby;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

/// <summary>
/// The lockstep driver: each step carries everyone's inputs for that step.
/// 
/// The host makes each bundle, executes it, and sends it on. A joiner does the 
/// same with what arrives, so the two stay the same as long as the simulation 
/// is the same everywhere. Each step is followed by the hashes of the state, 
/// which a replay compares against the recording it plays back.
/// </summary>
public static class Lockstep
{
    public enum Mode { Off, Host, Joiner, Record, Replay }

    public static Mode Current { get; private set; } = Mode.Off;

    public static Action<Bundle> BundleBuilt;
    public static Action<int, PilotInput> LocalInput;
    public static Action<int, ulong, ulong[]> StepChecksum;

    // ------------------------------------------------------------------
    // The recording of a session: every step's bundle and hashes, with a
    // detailed checkpoint every few steps. It's written under the
    // persistent data path, in lockstep, as last.lsr.
    // ------------------------------------------------------------------
    private sealed class Recording
    {
        /// <summary>
        /// One serialized bundle per executed step, in the order they ran.
        /// </summary>
        public readonly List<byte[]> Bundles  = new List<byte[]>();
        /// <summary>
        /// Nine group hashes per step, in the same order as Bundles.
        /// </summary>
        public readonly List<ulong[]> Groups  = new List<ulong[]>();
        /// <summary>
        /// Keyed by step, every CheckpointEvery steps.
        /// </summary>
        public readonly Dictionary<int, List<(string, ulong)>> Checkpoints = new Dictionary<int, List<(string, ulong)>>();
        public string CmdLine;
        public string Mission;
        public bool   NetRules;
        public bool   Saved;
        public int    LocalSlot;
        public int    Delay;
        public int[]  SlotPlayers;
        public string MatchCode;
        public bool   TeamMode;

        public readonly List<MatchSlot> Match = new List<MatchSlot>();
    }

    private static Recording s_recording;

    // The self-run replays the recording it has just made. Pass one runs it 
    // with the render side on; pass two runs it with the render side off. 
    // Both passes have to come out clean.
    private static Recording s_replay;
    private static int       s_replayIndex;
    private static int       s_pass;
    private static int       s_firstDiverged = -1;
    private static bool      s_detailLogged;
    private static string    s_report;

    // What the session that's about to start recording was set going with.
    public static string RecordCmdLine;
    public static string RecordMission;
    public static IList<MatchSlot> RecordMatch;
    public static string RecordMatchCode;
    public static bool RecordTeamMode;

    // A session has to be asking to be recorded, and to be checked.
    public static bool RecordWanted => GameplayOptions.VerifyDeterminism
                                    || GameplayOptions.RecordMovies;

    // ------------------------------------------------------------------
    // Movies. A movie is a recording with the match settings noted, under
    // GameRecordings beside the exe, and a replay is one running from a
    // file rather than being made just now.
    // ------------------------------------------------------------------
    public const string MovieFolderName = "GameRecordings";
    public const string MovieExtension  = ".mekmovie";

    private const uint MovieMagic = 0x564F4D4D;   // "MMOV", little end first

    // A version mismatch has to be caught rather than played back.
    public const int SimVersion = 1;

    private static bool s_movie;       // the replay being watched is a movie
    private static bool s_movieOver;
    private static bool s_movieFree;   // the camera detached from the chair

    public static bool Active   => Current != Mode.Off;
    public static bool Deterministic => NetMatch.Active || Active;

    // Whether the replay running was recorded under match rules.
    public static bool ReplayNetRules => Current == Mode.Replay && s_replay != null && s_replay.NetRules;
    public static bool Headless       { get; private set; }

    public static int Delay       { get; private set; }   // the host's, in steps
    public static int NextStep    { get; private set; }
    public static int[] SlotPlayers { get; private set; } = Array.Empty<int>();
    public static int LocalSlot   { get; private set; } = -1;

    // The host doesn't send or run inputs until the joiner has been handed a 
    // snapshot to start from - the slots it can't see pilots for are empty.
    private static bool s_synced = false;
    public static void MarkSynced() { s_synced = true; }

    public static bool Running;   // the game loop has dealt with loading

    // ------------------------------------------------------------------
    public static void Begin(Mode p_mode, int[] p_slotPlayers, int p_localSlot, int p_delay)
    {
        Reset();
        Current = p_mode;
        SlotPlayers = p_slotPlayers ?? Array.Empty<int>();
        LocalSlot = p_localSlot;
        // The delay is clamped to 0 to 3. For example, 5 becomes 3 and -1 becomes 0.
        Delay = Mathf.Clamp(p_delay, 0, 3);
        Combat.SetPilots(SlotPlayers);

        // The game's randomness wants a seed; lockstep's has to come out the 
        // same every time, so it's given the same one here.
        SimRandom.InitRandom(0);

        // Every session but a replay records as it goes.
        if (p_mode != Mode.Replay && RecordWanted) StartRecording();
    }

    public static void End()
    {
        // The recording stays in s_recording after this, so StartSelfTest can still take it. Its
        // Saved flag stops the movie from being written a second time there.
        if (Current != Mode.Replay) { SaveMovie(s_recording); FinishRecording(); }

        // A self-test's first pass finishes on its way into the second, which
        // is already sitting in the session slot waiting to be started.
        if (Current != Mode.Replay || s_pass == 0)
        {
            Current = Mode.Off;
            s_movie = false;
        }
        // Handlers are dropped here, so the next session starts with none and its driver has to
        // hook them up again.
        Reset();
        BundleBuilt = null;
        LocalInput  = null;
        StepChecksum = null;
    }

    // The host's delay, as the match settles on it.
    public static void SetDelay(int p_delay)
    {
        Delay = Mathf.Clamp(p_delay, 0, 3);
    }

    // A watcher has no pilot's mech of its own.
    public static void Spectate() { LocalSlot = -1; }

    // The inputs and bundles that have come in but haven't run yet, and how 
    // many steps the loop is allowed to run in one frame.
    private static readonly Dictionary<int, SortedDictionary<int, PilotInput>> s_pending = new Dictionary<int, SortedDictionary<int, PilotInput>>();
    private static readonly Dictionary<int, PilotInput> s_last = new Dictionary<int, PilotInput>();
    private static readonly List<int> s_leftNow = new List<int>();
    private static readonly HashSet<int> s_leftDone = new HashSet<int>();
    private static readonly Queue<Bundle> s_queue = new Queue<Bundle>();
    private static readonly Stopwatch s_replayClock = new Stopwatch();
    private const int MaxStepsPerFrame = 15;
    private const int CheckpointEvery = 10;
    private static readonly int[] DetailGroups = { 3, 4, 5 };

    private static void Reset()
    {
        s_pending.Clear(); s_last.Clear(); s_queue.Clear();
        s_leftNow.Clear(); s_leftDone.Clear();
        PilotCommands.Clear();
        NextStep = 0;
        Running = false;
        s_synced = false;

        SimState.ResetOrders();   // the queues and targets were to do with the last world
    }

    /// <summary>A frame begins: runs whatever steps are due.</summary>
    public static void Frame()
    {
        SimClock.Advance();

        int k = 0;
        switch (Current)
        {
            case Mode.Host:
            case Mode.Record:
                if (!Running) SimClock.FollowSteps();   // no world yet, so the clock follows the frame
                else
                {
                    while (SimClock.StepDue && k++ < MaxStepsPerFrame) HostStep();
                    SimClock.DropBacklog();
                }
                break;

            case Mode.Joiner:
                // k counts discarded bundles too, so stale or early ones also use up the frame's
                // allowance of 15.
                while (s_synced && s_queue.Count > 0 && k++ < MaxStepsPerFrame)
                {
                    Bundle b = s_queue.Dequeue();
                    if (b.Step < NextStep) continue;               // already moved past it
                    // A gap means a bundle never arrived. This one is discarded, and stepping only
                    // resumes once LoadSnapshot moves NextStep to a step that is still queued.
                    if (b.Step > NextStep)
                    {
                        Debug.LogWarning($"Lockstep: bundle {b.Step} while at {NextStep}; waiting for a snapshot");
                        continue;
                    }
                    CaptureAndSend(NextStep);                      // the pilot's side of the same step
                    Execute(b);
                }
                SimClock.FollowSteps();
                break;

            case Mode.Replay:
                if (!Running) { SimClock.FollowSteps(); break; }   // its world isn't loaded yet (BeginReplay)
                if (s_movie) { MovieFrame(ref k); break; }

                s_replayClock.Restart();
                // s_replayIndex only moves forward inside Execute, where CompareReplay increments
                // it, and this loop depends on that to finish. A self-test pass isn't paced by the
                // sim clock: each frame runs as many recorded steps as fit in about 40 ms.
                while (s_replay != null && s_replayIndex < s_replay.Bundles.Count
                       && s_replayClock.ElapsedMilliseconds < 40)
                {
                    Execute(Bundle.Read(s_replay.Bundles[s_replayIndex]));
                }
                SimClock.FollowSteps();
                if (s_replay != null && s_replayIndex >= s_replay.Bundles.Count) EndReplayPass();
                break;

            default:
                break;
        }
    }

    // ------------------------------------------------------------------
    // the host waits for no one: it samples now, and a pilot whose input 
    // for this step hasn't come keeps the last one it sent.
    private static void HostStep()
    {
        int step = NextStep;
        CaptureAndSend(step);

        // Inputs has one entry per slot. A slot with no player is left null, and ApplyBundle skips
        // it.
        var bundle = new Bundle { Step = step, Inputs = new PilotInput[SlotPlayers.Length] };
        for (int s = 0; s < SlotPlayers.Length; s++)
        {
            if (SlotPlayers[s] < 0) continue;
            // Once a slot's leaving has gone out, it gets an empty input on every later step.
            if (s_leftDone.Contains(s)) { bundle.Inputs[s] = PilotInput.Empty; continue; }

            if (s_pending.TryGetValue(s, out var pending))
            {
                // Inputs for steps already built arrived too late and are thrown away.
                var stale = new List<int>();
                foreach (int t in pending.Keys) if (t < step) stale.Add(t);
                foreach (int t in stale) pending.Remove(t);
                if (pending.TryGetValue(step, out var input))
                {
                    pending.Remove(step);
                    // The remembered input has its commands stripped, so a one-shot command isn't
                    // repeated on the steps where the pilot's input is late.
                    s_last[s] = input.WithoutCommands();
                    bundle.Inputs[s] = input;
                    continue;
                }
            }
            // If slot 2's input for step 12 hasn't arrived, step 12 reuses its step-11 input
            // without commands. A slot that has never sent anything gets an empty input.
            bundle.Inputs[s] = s_last.TryGetValue(s, out var last) ? last : PilotInput.Empty;
        }

        // Slot s sets bit s, and ApplyBundle self-destructs that slot's mech on the step carrying
        // the bit.
        foreach (int s in s_leftNow)
        {
            // This step goes out with the bit in it; the next one won't.
            bundle.LeftMask |= 1 << s;
            s_leftDone.Add(s);
        }
        s_leftNow.Clear();

        BundleBuilt?.Invoke(bundle);
        Execute(bundle);
    }

    // The local pilot's input goes in the step the delay puts it at: a 
    // joiner sends it on, the host takes it straight in.
    private static void CaptureAndSend(int p_step)
    {
        // InputMap is swept here, once a step.
        InputMap.Tick();

        // InputMap is ticked before this return, so a watcher's binds are still swept every step.
        if (LocalSlot < 0 || LocalSlot >= SlotPlayers.Length) return;   // a watcher's

        var input = PilotInput.Capture(Combat.MechOf(SlotPlayers[LocalSlot]));

        // With Delay 2 at step 10, the input is filed under step 12, on the host and on a joiner
        // alike.
        int step = p_step + Delay;
        // A joiner never puts its own input in s_pending. Only the host's bundle decides what its
        // slot does.
        if (Current == Mode.Joiner) LocalInput?.Invoke(step, input);
        else ReceiveInput(LocalSlot, step, input);
    }

    private static void Execute(Bundle p_bundle)
    {
        SimLoop.RunStep(delegate { ApplyBundle(p_bundle); });

        // A fresh array is needed each step, because Record keeps this one as the step's group
        // hashes. Reusing one buffer would overwrite every earlier step's entry.
        var buffer = new ulong[9];
        ulong combined = SimState.Hash(p_bundle.Step, buffer);
        Record(p_bundle, buffer);
        CompareReplay(p_bundle.Step, buffer);
        StepChecksum?.Invoke(p_bundle.Step, combined, buffer);

        NextStep = p_bundle.Step + 1;
    }

    private static void ApplyBundle(Bundle p_bundle)
    {
        for (int s = 0; s < SlotPlayers.Length && s < p_bundle.Inputs.Length; s++)
        {
            int p = SlotPlayers[s];
            MechPilot mech = Combat.MechOf(p);
            if (mech == null) continue;

            if ((p_bundle.LeftMask & (1 << s)) != 0) mech.ForceSelfDestruct();

            PilotInput input = p_bundle.Inputs[s];
            if (input != null) input.ApplyTo(mech);
        }
    }

    // ------------------------------------------------------------------
    public static void ReceiveInput(int p_slot, int p_step, PilotInput p_input)
    {
        // The accepted window is NextStep to NextStep + 64. For example, at step 100 inputs for
        // steps 100 to 164 are kept.
        if (p_step < NextStep || p_step > NextStep + 64) return;   // too late, or crazy
        if (p_slot < 0 || p_slot >= SlotPlayers.Length) return;
        if (!s_pending.TryGetValue(p_slot, out var d)) s_pending[p_slot] = d = new SortedDictionary<int, PilotInput>();
        // A duplicate for a step is ignored, even if its contents differ.
        if (!d.ContainsKey(p_step)) d[p_step] = p_input;   // the first one for a step stands
    }

    /// <summary>Someone's not connected any more: the next step the host builds ends their last second.</summary>
    public static void SlotLeft(int p_slot)
    {
        // A slot already leaving or gone is ignored, so the bit is set on exactly one bundle.
        if (p_slot < 0 || p_slot >= SlotPlayers.Length || s_leftDone.Contains(p_slot) || s_leftNow.Contains(p_slot)) return;
        s_leftNow.Add(p_slot);
    }

    public static void ReceiveBundle(Bundle p_bundle) { s_queue.Enqueue(p_bundle); }
    public static int QueuedBundles => s_queue.Count;

    // ------------------------------------------------------------------
    /// <summary>
    /// Picks up where a snapshot says: the queued bundles from then on are 
    /// what's left after it.
    /// </summary>
    public static bool LoadSnapshot(int p_step, byte[] p_snapshot)
    {
        // On failure, the queue, NextStep and the synced flag are left as they were.
        if (!SimState.Read(p_snapshot, out string problem))
        {
            Debug.LogError($"Lockstep: snapshot of step {p_step} not loaded: {problem}");
            return false;
        }

        var keep = new List<Bundle>();
        // The remaining bundles keep their arrival order.
        foreach (var b in s_queue) if (b.Step >= p_step) keep.Add(b);
        s_queue.Clear();
        foreach (var b in keep) s_queue.Enqueue(b);

        NextStep = p_step;
        s_synced = true;
        SimInterpolation.Clear();   // the rolled-back mechs aren't where the interpolation had them
        Debug.Log($"Lockstep: snapshot of step {p_step} loaded ({p_snapshot.Length} bytes)");
        return true;
    }

    // ------------------------------------------------------------------
    // The record and the self-test: a replay checks that this build would 
    // have done the same again.
    // ------------------------------------------------------------------

    /// <summary>
    /// The root hashes of the detail groups, in a fixed order.
    /// </summary>
    public static List<(string, ulong)> Detail()
    {
        var result = new List<(string, ulong)>();
        // CompareReplay matches checkpoints by position, so DetailGroups and the order of each
        // group's roots must stay the same between recording and replay.
        foreach (int g in DetailGroups) result.AddRange(SimState.RootHashes(g));
        return result;
    }

    public static bool IsRecording => s_recording != null;

    private static void StartRecording()
    {
        s_recording = new Recording
        {
            CmdLine = RecordCmdLine,
            Mission = RecordMission,
            NetRules = NetMatch.Active,
            LocalSlot = LocalSlot,
            Delay = Delay,
            SlotPlayers = (int[])SlotPlayers.Clone(),
            MatchCode = RecordMatchCode,
            TeamMode = RecordTeamMode
        };
        if (RecordMatch != null)
            foreach (var s in RecordMatch)
                s_recording.Match.Add(new MatchSlot
                {
                    NetId = s.NetId,
                    Name = s.Name,
                    ChassisKey = s.ChassisKey,
                    Variant = s.Variant,
                    Team = s.Team,
                    Faction = s.Faction
                });
        Debug.Log($"Lockstep: recording ({(s_recording.NetRules ? "match" : "single player")}, {SlotPlayers.Length} slots)");
    }

    private static void Record(Bundle p_bundle, ulong[] p_groups)
    {
        // Nothing is recorded during a replay, so the recording being checked isn't added to.
        if (s_recording == null || Current == Mode.Replay) return;
        s_recording.Bundles.Add(p_bundle.ToArray());
        s_recording.Groups.Add(p_groups);
        // Checkpoints fall on steps 0, 10, 20 and so on.
        if (p_bundle.Step % CheckpointEvery == 0)
            s_recording.Checkpoints[p_bundle.Step] = Detail();
    }

    private static void FinishRecording()
    {
        if (s_recording == null) return;
        try
        {
            string folder = Path.Combine(Application.persistentDataPath, "lockstep");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "last.lsr");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x4D4B4C53);
                w.Write(s_recording.CmdLine ?? "");
                w.Write(s_recording.NetRules);
                w.Write(s_recording.Bundles.Count);
                foreach (var bytes in s_recording.Bundles) { w.Write(bytes.Length); w.Write(bytes); }
                Debug.Log($"Lockstep: recorded {s_recording.Bundles.Count} steps to {path}");
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning($"Lockstep: the recording wasn't written: {e.Message}");
        }
    }

    /// <summary>A lockstep session has just ended: play back what it made.</summary>
    public static bool StartSelfTest()
    {
        // A session that ran no steps gives neither a movie nor a self-test.
        if (s_recording == null || s_recording.Bundles.Count == 0) { s_recording = null; return false; }
        SaveMovie(s_recording);   // before the self-test takes the recording away from it
        // Without determinism checking, the recording is dropped once the movie is saved.
        if (!GameplayOptions.VerifyDeterminism) { s_recording = null; return false; }
        FinishRecording();
        s_replay = s_recording;
        s_recording = null;
        s_pass = 1;
        s_report = null;
        StartPass();
        return true;
    }

    private static void StartPass()
    {
        Current = Mode.Replay;
        Headless = s_pass == 2;            // the second pass runs with the render side off
        Running = false;                   // the recorded world is still here until the scene changes
        s_replayIndex = 0;
        s_firstDiverged = -1;
        s_detailLogged = false;
        // The self-test runs muted, and EndReplayPass sets the volume back to 1.
        AudioListener.volume = 0;
        Debug.Log($"Lockstep self-test: pass {s_pass} ({(Headless ? "render side off" : "render side on")}), {s_replay.Bundles.Count} steps");
        SceneManager.LoadScene("World");
    }

    /// <summary>BeginReplay, from the World scene: the pilots and the clock are exactly as the original.</summary>
    public static void BeginReplay()
    {
        Reset();
        SlotPlayers = (int[])s_replay.SlotPlayers.Clone();
        LocalSlot = -1;                    // an autonomous mech, for every one of them
        Delay = s_replay.Delay;
        Combat.SetPilots(SlotPlayers);
        // The replay has to seed exactly as Begin does, or every step would differ from the first
        // one.
        SimRandom.InitRandom(0);
        Running = true;
    }

    // Compared at the end of each step, on the same hashes that go over the 
    // wire, so the first divergence says where it happened, not what was 
    // left after.
    private static void CompareReplay(int p_step, ulong[] p_groups)
    {
        if (Current != Mode.Replay || s_replay == null || !Running) return;
        // This counts every executed bundle, even one whose step has no recorded hashes.
        s_replayIndex++;
        if (p_step < 0 || p_step >= s_replay.Groups.Count) return;

        // Groups is looked up by step number. That only lines up while the recording's entries
        // start at step 0 and no step is skipped.
        var expected = s_replay.Groups[p_step];
        // Only the first divergent step of a pass is reported. Later steps aren't compared group
        // by group any more.
        if (s_firstDiverged < 0)
        {
            var differing = new List<string>();
            for (int g = 0; g < 9; g++) if (expected[g] != p_groups[g]) differing.Add(SimState.GroupNames[g]);
            if (differing.Count > 0)
            {
                s_firstDiverged = p_step;
                Debug.LogError($"Lockstep self-test pass {s_pass}: first divergence at step {p_step}: {string.Join(", ", differing)}");
                s_report += $"pass {s_pass}: step {p_step} ({string.Join(", ", differing)}); ";
            }
        }

        // The detail is logged once, at the first checkpoint at or after the divergence. For
        // example, a divergence at step 23 is detailed at step 30.
        if (s_firstDiverged >= 0 && !s_detailLogged
            && s_replay.Checkpoints.TryGetValue(p_step, out var then))
        {
            s_detailLogged = true;
            var now = Detail();
            var differing = new List<string>();
            for (int i = 0; i < then.Count && i < now.Count; i++)
                if (then[i].Item2 != now[i].Item2 || then[i].Item1 != now[i].Item1) differing.Add(then[i].Item1);
            if (then.Count != now.Count) differing.Add($"(root counts {then.Count}/{now.Count})");
            Debug.LogError($"Lockstep self-test pass {s_pass}: at step {p_step} these differ: {(differing.Count > 0 ? string.Join(", ", differing) : "none of the mechs, shots or effects")}");
        }
    }

    private static void EndReplayPass()
    {
        if (s_firstDiverged < 0)
        {
            Debug.Log($"Lockstep self-test pass {s_pass}: {s_replay.Bundles.Count} steps, no divergence");
            s_report += $"pass {s_pass}: clean; ";
        }

        // The report accumulates across both passes and is logged only after pass two.
        if (s_pass == 1) { s_pass = 2; StartPass(); return; }

        Debug.Log($"Lockstep self-test done: {s_report}");
        // This is read before s_replay is cleared, to choose which shell screen to return to.
        bool net = s_replay.NetRules;
        s_replay = null;
        s_pass = 0;
        Current = Mode.Off;
        Headless = false;
        AudioListener.volume = 1;
        if (net) ShellMain.ReturnFromNetMatch();
        else ShellMain.ReturnFromSim();
    }

    // ------------------------------------------------------------------
    // Movies: one from a file, played back step by step.
    // ------------------------------------------------------------------
    public static bool Replaying => Current == Mode.Replay && s_replay != null;
    public static bool Movie     => Current == Mode.Replay && s_movie && s_replay != null;

    // What the replay's session was set going with.
    public static string   ReplayCmdLine   => s_replay?.CmdLine;
    public static IList<MatchSlot> ReplayMatch => s_replay?.Match;
    public static string   ReplayMatchCode => s_replay?.MatchCode;
    public static bool     ReplayTeamMode  => s_replay != null && s_replay.TeamMode;
    public static int      ReplayLocalSlot => s_replay?.LocalSlot ?? -1;

    public static string MovieFolder => Path.Combine(
        Path.GetDirectoryName(Application.dataPath) ?? ".", MovieFolderName);

    // Written once per recording. A recording that played nothing doesn't 
    // make a file.
    private static void SaveMovie(Recording p_recording)
    {
        if (p_recording == null || p_recording.Saved || p_recording.Bundles.Count == 0
            || !GameplayOptions.RecordMovies) return;
        // It's marked saved before writing, so a failed write isn't tried again for this
        // recording.
        p_recording.Saved = true;
        try
        {
            Directory.CreateDirectory(MovieFolder);
            string name = SafeFileName(string.IsNullOrEmpty(p_recording.Mission) ? "Mission"
                                                                                  : p_recording.Mission);
            string stamp = name + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            string path = Path.Combine(MovieFolder, stamp + MovieExtension);
            int copy = 2;
            while (File.Exists(path)) path = Path.Combine(MovieFolder, $"{stamp} ({copy++}){MovieExtension}");

            using (var w = new BinaryWriter(File.Create(path)))
            {
                // LoadMovie reads these fields in exactly this order, so any change here has to be
                // matched there field for field.
                w.Write(MovieMagic);
                w.Write(SimVersion);
                w.Write(p_recording.Mission ?? "");
                w.Write(p_recording.CmdLine ?? "");
                w.Write(p_recording.NetRules);
                w.Write(p_recording.LocalSlot);
                w.Write(p_recording.Delay);
                w.Write(p_recording.SlotPlayers.Length);
                foreach (int p in p_recording.SlotPlayers) w.Write(p);
                w.Write(p_recording.MatchCode ?? "");
                w.Write(p_recording.TeamMode);
                w.Write(p_recording.Match.Count);
                foreach (var s in p_recording.Match)
                {
                    w.Write(s.NetId);
                    w.Write(s.Name ?? "");
                    w.Write(s.ChassisKey ?? "");
                    w.Write(s.Variant ?? "");
                    w.Write(s.Team);
                    w.Write(s.Faction);
                }
                w.Write(p_recording.Bundles.Count);
                foreach (var bytes in p_recording.Bundles) { w.Write(bytes.Length); w.Write(bytes); }
                Debug.Log($"Lockstep: movie of {p_recording.Bundles.Count} steps written to {path}");
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning($"Lockstep: the movie wasn't written: {e.Message}");
        }
    }

    private static string SafeFileName(string p_name)
    {
        // Characters not allowed in file names become '_', and a name that ends up empty becomes
        // "Mission".
        var chars = p_name.Trim().ToCharArray();
        var bad = Path.GetInvalidFileNameChars();
        for (int i = 0; i < chars.Length; i++) if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '_';
        string result = new string(chars);
        return result.Length > 0 ? result : "Mission";
    }

    /// <summary>
    /// Loads a movie and starts playing it. Returns false, and fills in what
    /// to say about it, when the file isn't one of ours, wasn't written by
    /// this sim version, couldn't be read or is empty.
    /// </summary>
    public static bool LoadMovie(string p_path, out string p_problem)
    {
        p_problem = null;
        var r = new Recording();
        try
        {
            using (var br = new BinaryReader(File.OpenRead(p_path)))
            {
                // Eight bytes covers the magic and the version that are read next.
                if (br.BaseStream.Length < 8 || br.ReadUInt32() != MovieMagic)
                {
                    p_problem = "That isn't a MekEngine movie.#OK";
                    return false;
                }
                int version = br.ReadInt32();
                if (version != SimVersion)
                {
                    Debug.LogWarning($"Lockstep: {p_path} is sim version {version}, this is {SimVersion}");
                    p_problem = "This movie was recorded by|another version of MekEngine|and can't be played.#OK";
                    return false;
                }
                r.Mission = br.ReadString();
                r.CmdLine = br.ReadString();
                r.NetRules = br.ReadBoolean();
                r.LocalSlot = br.ReadInt32();
                r.Delay = br.ReadInt32();
                // A negative count throws OverflowException and a negative bundle length throws
                // from ReadBytes. A file cut short throws EndOfStreamException. The catch below
                // reports all of them as an unreadable movie.
                r.SlotPlayers = new int[br.ReadInt32()];
                for (int i = 0; i < r.SlotPlayers.Length; i++) r.SlotPlayers[i] = br.ReadInt32();
                r.MatchCode = br.ReadString();
                r.TeamMode = br.ReadBoolean();
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                    r.Match.Add(new MatchSlot
                    {
                        NetId = br.ReadUInt64(),
                        Name = br.ReadString(),
                        ChassisKey = br.ReadString(),
                        Variant = br.ReadString(),
                        Team = br.ReadInt32(),
                        Faction = br.ReadInt32()
                    });
                n = br.ReadInt32();
                for (int i = 0; i < n; i++) r.Bundles.Add(br.ReadBytes(br.ReadInt32()));
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                  e is System.OverflowException || e is ArgumentException)
        {
            Debug.LogWarning($"Lockstep: {p_path} wasn't read: {e.Message}");
            p_problem = "The movie couldn't be read.#OK";
            return false;
        }

        // A movie with no command line counts as empty too.
        if (r.Bundles.Count == 0 || string.IsNullOrEmpty(r.CmdLine))
        {
            p_problem = "The movie is empty.#OK";
            return false;
        }

        // Running is left false, so Frame waits for BeginReplay before playing. With s_pass at 0,
        // End turns everything off.
        s_recording = null;
        s_replay = r;
        s_movie = true;
        s_movieOver = s_movieFree = false;
        s_pass = 0;
        s_replayIndex = 0;
        Headless = false;
        Current = Mode.Replay;
        Debug.Log($"Lockstep: playing {p_path} ({r.Mission}, {r.Bundles.Count} steps, {(r.NetRules ? "match" : "single player")})");
        return true;
    }

    // Paced by the sim clock, as Frame paces the game.
    private static void MovieFrame(ref int p_steps)
    {
        MovieKeys();
        // Escape in MovieKeys clears s_replay, so this returns before touching it.
        if (!Movie) return;
        // Unlike a self-test pass, a movie runs at the sim clock's pace, up to 15 steps a frame.
        while (SimClock.StepDue && p_steps++ < MaxStepsPerFrame && s_replayIndex < s_replay.Bundles.Count)
        {
            // The movie's inputs are the recording's, not the player's; the
            // binds are still swept once a step.
            InputMap.Tick();
            Execute(Bundle.Read(s_replay.Bundles[s_replayIndex]));
        }
        SimClock.DropBacklog();

        // The end message is shown once; the movie then stays where it finished until Escape.
        if (s_replayIndex >= s_replay.Bundles.Count && !s_movieOver)
        {
            s_movieOver = true;
            TimedOverlays.ShowInGameMessage("End of movie: press ESC to exit", TimedOverlays.eGemDisplayLevel.eGemDisplayLevel_Low,
                                            5430, 100);
        }
    }

    // The watcher's keys, polled each frame: Escape leaves, V frees the
    // camera, Space follows the next pilot.
    private static void MovieKeys()
    {
        var k = CheatCodes.GameKeyboard;
        if (k == null) return;
        if (k.escapeKey.wasPressedThisFrame) { StopMovie(); return; }
        if (k.vKey.wasPressedThisFrame)
        {
            CockpitCamera.Spectating = true;
            // V toggles between the free camera and following the tracked pilot.
            s_movieFree = !s_movieFree;
            if (s_movieFree) CockpitCamera.SetViewMode(CockpitCamera.ViewMode.Spectator);
            else FollowView();
        }
        else if (k.spaceKey.wasPressedThisFrame)
        {
            CockpitCamera.Spectating = true;
            CockpitCamera.CycleTrackedPlayer(true, false);
            s_movieFree = false;
            FollowView();
        }
    }

    private static void FollowView()
    {
        // First person is used only for the local player's mech while it hasn't been lost.
        CockpitCamera.SetViewMode(
            CockpitCamera.TrackedPlayer == Combat.LocalPlayerId && !Debris.LocalMechLost
            ? CockpitCamera.ViewMode.FirstPerson : CockpitCamera.ViewMode.Tracking);
    }

    // The actions a movie still answers to.
    public static bool MovieKey(int p_action)
    {
        return (p_action >= 9 && p_action <= 13)
               || p_action == 19
               || (p_action >= 21 && p_action <= 23);
    }

    private static void StopMovie()
    {
        s_replay = null;
        s_movie = false;
        Current = Mode.Off;
        Headless = false;
        ShellMain.ReturnFromMovie();
    }

    /// <summary>The movies on this machine, most recent first, for the menu to list.</summary>
    public static List<FileInfo> Movies()
    {
        var result = new List<FileInfo>();
        try
        {
            var folder = new DirectoryInfo(MovieFolder);
            if (folder.Exists) result.AddRange(folder.GetFiles("*" + MovieExtension));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning($"Lockstep: {MovieFolderName} wasn't listed: {e.Message}");
        }
        // Newest first by last write time. If listing fails, the list is empty.
        result.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        return result;
    }
}
