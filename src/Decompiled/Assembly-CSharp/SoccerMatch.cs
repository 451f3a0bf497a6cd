/*
 * Runs a ball-game mode in which the host simulates one ball, and clients predict it and correct
 * toward the host's state. Step drives each simulation tick: the host moves the ball, pushes it
 * out of mechs, detects goals and runs timed voice cues. The host broadcasts the ball state after
 * each step (HostAfterStep) and match events (SendEvent). Clients keep per-step snapshots; OnBall
 * stores the host's state, and the next ClientStep rolls back to it and replays the kept steps.
 * Update draws the ball slightly in the past, interpolating the recorded positions and blending
 * out corrections, and builds the ball's meshes and color cycles on first use.
 */
using System;
using System.Collections.Generic;
using MWImporter;
using UnityEngine;

public sealed class SoccerMatch : MonoBehaviour
{
    /// <summary>
    /// A mech's collision capsule for one step: a segment from feet to top with a radius, plus the
    /// mech's velocity in the units PushByMechs uses. Clients keep these per step so replays push
    /// the ball the same way.
    /// </summary>
    private struct MechSample
    {
        public Vector3 feet;

        public Vector3 top;

        public Vector3 velocity;

        public float radius;
    }

    /// <summary>
    /// Indexed by cue number. Entries 1 to 5 are the spoken countdown numbers, so Cue(3, …) plays
    /// "3"; 8 and 9 are reached as CueTeamAScores plus the scoring team.
    /// </summary>
    private static readonly string[] CueClips = new string[10]
    {
        "GameBeginsIn", "1", "2", "3", "4", "5", "Begin", "Resetting", "TeamA_Scores", "TeamB_Scores"
    };

    private const string BallShape = "S_1TRGTA";

    /// <summary>
    /// A status event is broadcast once this many ticks have passed since the last event of any
    /// kind, which is once a second at 181 ticks per second.
    /// </summary>
    private const int StatusTicks = 181;

    /// <summary>
    /// Used until the field or the measured mesh supplies a radius. All ball distances are in
    /// simulation units, which are 100 times the Unity units used for drawing.
    /// </summary>
    private const float DefaultRadius = 300f;

    private const float MaxSpeed = 20000f;

    private const int EventStatus = 0;

    private const int EventCue = 6;

    private const int EventOver = 4;

    private const int PhaseIntro = 0;

    private const int PhasePlaying = 1;

    private const int PhaseSequence = 2;

    private const int PhaseOver = 3;

    private const int NoTeam = 255;

    private const int CueBeginsIn = 0;

    private const int CueBegin = 6;

    private const int CueResetting = 7;

    private const int CueTeamAScores = 8;

    /// <summary>
    /// The only running match. All static entry points act through it and do nothing, or return
    /// zero or false, when it is null.
    /// </summary>
    private static SoccerMatch s_instance;

    private SoccerField field;

    /// <summary>
    /// Goal counts per team, indexed 0 and 1. Clients overwrite these from every host event.
    /// </summary>
    private int[] goals = new int[2];

    /// <summary>
    /// Match time remaining in ticks. The host counts it down only while playing; clients count it
    /// down locally, and host events replace it.
    /// </summary>
    private int ticksLeft;

    private int phase;

    /// <summary>
    /// Tick at which the last event was sent. HostStep compares it with StatusTicks.
    /// </summary>
    private int statusSent;

    private bool introScheduled;

    /// <summary>
    /// Pending cues as (tick, cue). RunCues only checks the head, so cues must be added in
    /// nondecreasing tick order, as the scheduling code does.
    /// </summary>
    private List<(int at, int cue)> cues = new List<(int, int)>();

    private Vector3 ballAt;

    private Vector3 ballVelocity;

    private Transform ball;

    private Transform shape;

    private bool shapeCentred;

    /// <summary>
    /// Highest host step accepted by OnBall. Packets for older or equal steps are dropped, so
    /// reordered packets cannot move the ball back.
    /// </summary>
    private int lastBallStep = -1;

    private float radius = DefaultRadius;

    /// <summary>
    /// Recorded (real time, position) samples that Update interpolates between. Each client or host
    /// step adds one.
    /// </summary>
    private List<(float time, Vector3 at)> drawn = new List<(float, Vector3)>();

    private Vector3 lastDrawn;

    private bool hasDrawn;

    /// <summary>
    /// Client snapshots by step number: ball state after the step plus the mech samples used in it.
    /// RollBack replays from these. Entries older than KeepSteps are removed as each new step is
    /// stored.
    /// </summary>
    private Dictionary<int, (Vector3 at, Vector3 velocity, MechSample[] mechs)> kept = new Dictionary<int, (Vector3, Vector3, MechSample[])>();

    private const int KeepSteps = 64;

    /// <summary>
    /// -1 means no host state is waiting. OnBall sets it, together with pendingAt and
    /// pendingVelocity, and RollBack consumes it.
    /// </summary>
    private int pendingAck = -1;

    private Vector3 pendingAt;

    private Vector3 pendingVelocity;

    /// <summary>
    /// The visual offset from a correction. It adds the gap between the predicted and the corrected
    /// position, so the drawn ball does not jump, and Update decays it toward zero.
    /// </summary>
    private Vector3 correction;

    private int soloRespawnAfter;

    private const int Second = 181;

    private const int HalfSecond = 90;

    /// <summary>
    /// Host ball positions by step, kept for the same window as the client snapshots, so RewindBall
    /// can look up a past position.
    /// </summary>
    private Dictionary<int, Vector3> hostKept = new Dictionary<int, Vector3>();

    /// <summary>
    /// When set, ShotHitsBall tests shots against this past position instead of the live one.
    /// </summary>
    private Vector3? rewoundAt;

    private AssetSource ballSource;

    private const string BodyShape = "S_1TRGTB";

    private const int CyclePeriod = 10;

    private const string CycleData = "0;53,53,54,54,55,55,56,56,57,57,56,56,55,55,54,54";

    private const string BodyCycleData = "10;48,48,49,49,50,50,51,51,52,52,51,51,50,50,49,49";

    private const string TrainingPalette = "TRNJ_DA";

    private static Color[] s_trainingPalette;

    private static bool s_trainingPaletteRead;

    public static bool Active => s_instance != null;

    public static bool PowerLocked
    {
        get
        {
            if (s_instance != null)
            {
                // Mechs stay powered down during the intro countdown; SayCue powers them down and
                // back up.
                return s_instance.phase == PhaseIntro;
            }
            return false;
        }
    }

    public static int Goals(int p_team)
    {
        if (!(s_instance != null) || p_team < 0 || p_team >= 2)
        {
            return 0;
        }
        return s_instance.goals[p_team];
    }

    public static int TicksLeft
    {
        get
        {
            if (!(s_instance != null))
            {
                return 0;
            }
            return s_instance.ticksLeft;
        }
    }

    /// <summary>
    /// Order matters: the radius must be final before SpawnPoint, which lifts the ball by one
    /// radius. Minutes become ticks at 60 seconds of 181 ticks, so 5 minutes gives 54300 ticks.
    /// </summary>
    public static void Begin(GameObject p_host, string p_code, int p_minutes)
    {
        SoccerMatch soccerMatch = p_host.AddComponent<SoccerMatch>();
        soccerMatch.field = SoccerField.Load(p_code);
        if (soccerMatch.field.radius > 0f)
        {
            soccerMatch.radius = soccerMatch.field.radius;
        }
        soccerMatch.ticksLeft = SoccerField.CheckMinutes(p_minutes) * 60 * Second;
        soccerMatch.ballAt = soccerMatch.SpawnPoint();
        s_instance = soccerMatch;
        Debug.Log($"SoccerMatch: {p_code}, {p_minutes} min, field {SoccerField.PathOf(p_code)}");
    }

    private void OnDestroy()
    {
        // Only the current instance clears the static, so destroying a stale component cannot end
        // a newer match.
        if (s_instance == this)
        {
            s_instance = null;
        }
        if (ball != null)
        {
            UnityEngine.Object.Destroy(ball.gameObject);
        }
    }

    private static float Ground(Vector3 p_at)
    {
        if (Combat.Terrain == null)
        {
            // With no terrain loaded, the ground is flat at height zero.
            return 0f;
        }
        return Combat.Terrain.GetTerrainHeight(p_at);
    }

    private Vector3 SpawnPoint()
    {
        Vector3 result = new Vector3(field.spawnX, 0f, field.spawnZ);
        // The ball's center sits one radius above the spawn height, so its lowest point is
        // spawnHeight above the ground.
        result.y = Ground(result) + field.spawnHeight + radius;
        return result;
    }

    public static void Step()
    {
        if (!(s_instance == null) && NetMatchDriver.Started)
        {
            if (NetMatchDriver.Hosting)
            {
                s_instance.HostStep();
            }
            else
            {
                s_instance.ClientStep();
            }
        }
    }

    private void ClientStep()
    {
        if (phase == PhasePlaying)
        {
            // The client's timer runs between host status events so the clock display keeps
            // moving; the next event resets it to the host's value.
            ticksLeft -= SimClock.Delta;
        }
        int stepCount = NetMatchDriver.StepCount;
        // A host correction must be applied before this step is simulated, because the replay
        // rewrites the snapshots this step builds on.
        RollBack(stepCount);
        MechSample[] mechs = SampleMechs();
        if (phase == PhasePlaying || phase == PhaseSequence)
        {
            MoveBall(SimClock.Delta / 181f);
            PushByMechs(mechs);
        }
        // The snapshot holds the mech samples as well as the ball state, so a later replay of this
        // step pushes with the same mech positions.
        kept[stepCount] = (ballAt, ballVelocity, mechs);
        kept.Remove(stepCount - KeepSteps);
        drawn.Add((Time.time, ballAt));
    }

    private void RollBack(int p_step)
    {
        if (pendingAck < 0)
        {
            return;
        }
        // Snapshot state: the host's position and velocity are taken as the ball after step
        // ackStep. The steps after it, up to but not including the current one, are replayed, and
        // ClientStep then simulates the current step itself.
        int ackStep = pendingAck;
        pendingAck = -1;
        Vector3 predictedAt = ballAt;
        ballAt = pendingAt;
        ballVelocity = pendingVelocity;
        if (ackStep > 0 && ackStep < p_step && kept.ContainsKey(ackStep))
        {
            float stepDt = 0.09944751f;
            // The replay stops early at the first missing snapshot. Each replayed step overwrites
            // its snapshot, so a later correction starts from corrected data.
            for (int i = ackStep + 1; i < p_step && kept.TryGetValue(i, out var saved); i++)
            {
                if (phase == PhasePlaying || phase == PhaseSequence)
                {
                    MoveBall(stepDt);
                    PushByMechs(saved.mechs);
                }
                kept[i] = (ballAt, ballVelocity, saved.mechs);
            }
        }
        Vector3 shift = predictedAt - ballAt;
        // Small jumps are kept as a visual offset that Update decays. A jump of eight radii or
        // more (2400 units at the default radius) snaps the ball and drops any offset.
        correction = ((shift.magnitude < radius * 8f) ? (correction + shift) : Vector3.zero);
    }

    private static MechSample[] SampleMechs()
    {
        List<MechSample> samples = new List<MechSample>();
        foreach (MechPilot mech in Combat.Mechs)
        {
            if (!(mech == null))
            {
                samples.Add(new MechSample
                {
                    feet = (Vector3)mech.Position,
                    top = (Vector3)mech.ObjectPosition,
                    velocity = (Vector3)mech.Velocity * 0.0027618408f,
                    radius = mech.Radius
                });
            }
        }
        return samples.ToArray();
    }

    private void HostStep()
    {
        if (phase == PhaseOver)
        {
            return;
        }
        if (!introScheduled)
        {
            introScheduled = true;
            // The intro schedule runs once. Cues: "game begins in" now, then "3" after that clip
            // plus half a second, then "2", "1" and "Begin" a second apart. With a 2.5 s clip (453
            // ticks) the cues fall at +0, +543, +724, +905 and +1086 ticks.
            int cueAt = Cue(CueBeginsIn, SimClock.Current);
            cueAt = Cue(3, cueAt + ClipTicks(CueBeginsIn) + HalfSecond);
            cueAt = Cue(2, cueAt + Second);
            cueAt = Cue(1, cueAt + Second);
            Cue(CueBegin, cueAt + Second);
        }
        RunCues();
        // The ball stays still during the intro and after the match, but its position is still
        // recorded so rewinds find an entry.
        if (phase == PhaseIntro || phase == PhaseOver)
        {
            KeepHostBall();
            return;
        }
        if (phase == PhaseSequence)
        {
            MoveBall(SimClock.Delta / 181f);
            PushByMechs(SampleMechs());
            KeepHostBall();
            return;
        }
        ticksLeft -= SimClock.Delta;
        if (ticksLeft <= 0)
        {
            ticksLeft = 0;
            EndMatch();
            return;
        }
        // The ball's position before the move is kept, so CrossedGoal can test the whole segment
        // travelled in this tick.
        Vector3 from = ballAt;
        MoveBall(SimClock.Delta / 181f);
        PushByMechs(SampleMechs());
        KeepHostBall();
        int scoringTeam = CrossedGoal(from, ballAt);
        if (scoringTeam != NoTeam)
        {
            goals[scoringTeam]++;
            // The goal cue plays now. The resetting cue and countdown start one second later, and
            // the goal count is already included in the event the cue sends.
            StartResetSequence(Cue(CueTeamAScores + scoringTeam, SimClock.Current) + Second);
        }
        else
        {
            // With two or more mechs, the field resets when at most one is standing. A lone mech
            // that is down is respawned at most once per Second.
            int mechCount = CountStanding(out var standing, out var soloDown);
            if (mechCount >= 2 && standing <= 1)
            {
                StartResetSequence(SimClock.Current);
                return;
            }
            else if (mechCount == 1 && soloDown && SimClock.Current >= soloRespawnAfter)
            {
                soloRespawnAfter = SimClock.Current + Second;
                NetMatchDriver.SoccerRespawnAll();
            }
            if (SimClock.Current - statusSent >= StatusTicks)
            {
                SendEvent(EventStatus, NoTeam, 0);
            }
        }
    }

    /// <summary>
    /// Integrates gravity, drag, ground contact, walls and ceiling. It splits the tick so the ball
    /// moves at most about one radius per sub-step: at 6000 units/s, a 0.1 s tick and a 300 radius,
    /// ceil(2) = 2 sub-steps, capped at 8.
    /// </summary>
    private void MoveBall(float p_dt)
    {
        ballVelocity = Vector3.ClampMagnitude(ballVelocity, MaxSpeed);
        int subSteps = Mathf.Clamp(Mathf.CeilToInt(ballVelocity.magnitude * p_dt / radius), 1, 8);
        float subDt = p_dt / (float)subSteps;
        for (int i = 0; i < subSteps; i++)
        {
            ballVelocity.y -= field.gravity * subDt;
            ballVelocity *= Mathf.Max(0f, 1f - field.drag * subDt);
            ballAt += ballVelocity * subDt;
            float ground = Ground(ballAt);
            if (ballAt.y - radius <= ground)
            {
                ballAt.y = ground + radius;
                if (ballVelocity.y < 0f)
                {
                    ballVelocity.y = (0f - ballVelocity.y) * field.restitution;
                }
                // Vertical speeds below 50 after a bounce are zeroed, so a resting ball settles
                // instead of jittering.
                if (ballVelocity.y < 50f)
                {
                    ballVelocity.y = 0f;
                }
                // Friction only acts on the horizontal velocity, and only on sub-steps in ground
                // contact.
                float frictionScale = Mathf.Max(0f, 1f - field.friction * subDt);
                ballVelocity.x *= frictionScale;
                ballVelocity.z *= frictionScale;
            }
            Bounce(ref ballAt.x, ref ballVelocity.x, field.wallMinX, field.wallMaxX);
            Bounce(ref ballAt.z, ref ballVelocity.z, field.wallMinZ, field.wallMaxZ);
            if (ballAt.y + radius > field.ceiling)
            {
                ballAt.y = field.ceiling - radius;
                ballVelocity.y = (0f - Mathf.Abs(ballVelocity.y)) * field.restitution;
            }
        }
    }

    /// <summary>
    /// Clamps one axis against its walls and reflects the velocity inward, scaled by restitution.
    /// Only one side is tested per call, the min side first.
    /// </summary>
    private void Bounce(ref float p_at, ref float p_velocity, float p_min, float p_max)
    {
        if (p_at - radius < p_min)
        {
            p_at = p_min + radius;
            p_velocity = Mathf.Abs(p_velocity) * field.restitution;
        }
        else if (p_at + radius > p_max)
        {
            p_at = p_max - radius;
            p_velocity = (0f - Mathf.Abs(p_velocity)) * field.restitution;
        }
    }

    /// <summary>
    /// Treats each mech as a capsule. It finds the nearest point on the feet-to-top segment and, if
    /// the ball overlaps, moves it out along the normal. It then removes the closing part of the
    /// relative velocity, scaled by (1 + restitution) times mechPush.
    /// </summary>
    private void PushByMechs(MechSample[] p_mechs)
    {
        foreach (MechSample mechSample in p_mechs)
        {
            Vector3 feet = mechSample.feet;
            Vector3 axis = mechSample.top - feet;
            // along is the clamped segment parameter. With a zero-length axis, the feet are the
            // nearest point.
            float along = ((axis.sqrMagnitude > 0f) ? Mathf.Clamp01(Vector3.Dot(ballAt - feet, axis) / axis.sqrMagnitude) : 0f);
            Vector3 nearest = feet + axis * along;
            Vector3 offset = ballAt - nearest;
            float reach = radius + mechSample.radius;
            float distance = offset.magnitude;
            if (!(distance >= reach))
            {
                // When the ball's center is almost on the axis, the normal falls back to a fixed
                // direction to avoid dividing by zero.
                Vector3 normal = ((distance > 0.01f) ? (offset / distance) : Vector3.forward);
                ballAt = nearest + normal * reach;
                float closingSpeed = Vector3.Dot(ballVelocity - mechSample.velocity, normal);
                // The velocity only changes when the ball moves toward the mech relative to it; a
                // ball already separating is only moved out.
                if (closingSpeed < 0f)
                {
                    ballVelocity -= normal * closingSpeed * (1f + field.restitution) * field.mechPush;
                }
            }
        }
    }

    /// <summary>
    /// Returns the team credited with a goal when the from-to segment crosses a goal line inside
    /// the goal's width. The crossing point must also lie between the ground and the crossbar
    /// height. Otherwise it returns NoTeam.
    /// </summary>
    private int CrossedGoal(Vector3 p_from, Vector3 p_to)
    {
        if (field.goals == null)
        {
            return NoTeam;
        }
        for (int i = 0; i < field.goals.Length; i++)
        {
            SoccerField.Goal goal = field.goals[i];
            if (goal == null)
            {
                continue;
            }
            float fromSide = (goal.OnX ? p_from.x : p_from.z) - goal.line;
            float toSide = (goal.OnX ? p_to.x : p_to.z) - goal.line;
            // The test is skipped when the ball did not reach or cross the line. Landing exactly
            // on the line (toSide 0) counts as a crossing.
            if (fromSide == toSide || (fromSide < 0f == toSide < 0f && toSide != 0f))
            {
                continue;
            }
            // Where the line is crossed along the segment: fromSide 30 and toSide -10 give 30/40 =
            // 0.75.
            float fraction = fromSide / (fromSide - toSide);
            if (Mathf.Abs((goal.OnX ? Mathf.Lerp(p_from.z, p_to.z, fraction) : Mathf.Lerp(p_from.x, p_to.x, fraction)) - goal.center) > goal.width * 0.5f)
            {
                continue;
            }
            Vector3 crossing = Vector3.Lerp(p_from, p_to, fraction);
            float ground = Ground(crossing);
            if (!(crossing.y < ground) && !(crossing.y > ground + goal.Crossbar))
            {
                // The goal is credited to the team other than the goal's defending team.
                return 1 - NetProtocol.CheckTeam(goal.defendingTeam);
            }
        }
        return NoTeam;
    }

    private static int CountStanding(out int p_standing, out bool p_soloDown)
    {
        int result = 0;
        p_standing = 0;
        p_soloDown = false;
        for (int i = 0; i < NetMatchDriver.SlotCount; i++)
        {
            MechPilot mechPilot = NetMatchDriver.SlotMech(i);
            if (mechPilot == null)
            {
                continue;
            }
            result++;
            // A mech counts as standing only if none of the listed power states or flag bits are
            // set.
            bool upright = mechPilot.PowerState != 4 && mechPilot.PowerState != 5 && (mechPilot.PlayerFlags & 6) == 0;
            if (upright && (mechPilot.Flags & 0x20) == 0)
            {
                p_standing++;
            }
            // This is overwritten for each occupied slot, so it reflects the last one; with a
            // single mech it is that mech's state.
            p_soloDown = !upright;
        }
        return result;
    }

    private int Cue(int p_cue, int p_at)
    {
        cues.Add((p_at, p_cue));
        return p_at;
    }

    private static int ClipTicks(int p_cue)
    {
        AudioClip audioClip = Resources.Load<AudioClip>("Soccer/" + CueClips[p_cue]);
        if (!(audioClip != null))
        {
            return 0;
        }
        // A clip's length becomes ticks, rounded up; for example, 1.2 s gives ceil(217.2) = 218. A
        // missing clip adds no delay.
        return Mathf.CeilToInt(audioClip.length * Second);
    }

    /// <summary>
    /// Schedules "resetting", then the countdown 5 to 1 a second apart, then "Begin", which in
    /// RunCues respawns and restarts play.
    /// </summary>
    private void StartResetSequence(int p_at)
    {
        phase = PhaseSequence;
        // The first number starts half a second after the resetting clip ends.
        int cueAt = Cue(CueResetting, p_at) + ClipTicks(CueResetting) + HalfSecond;
        for (int count = 5; count >= 1; count--)
        {
            cueAt = Cue(count, cueAt) + Second;
        }
        Cue(CueBegin, cueAt);
    }

    private void RunCues()
    {
        // Every cue that is due is sent this tick. Each cue is also applied locally through
        // SendEvent.
        while (cues.Count > 0 && cues[0].at <= SimClock.Current)
        {
            int cue = cues[0].cue;
            cues.RemoveAt(0);
            if (cue == CueBegin)
            {
                // "Begin" resets the ball and the mechs only when it ends a reset sequence; the
                // first "Begin" after the intro leaves the spawn as it is.
                if (phase == PhaseSequence)
                {
                    Reset();
                }
                phase = PhasePlaying;
            }
            SendEvent(EventCue, cue, 0);
        }
    }

    private void Reset()
    {
        ballAt = SpawnPoint();
        ballVelocity = Vector3.zero;
        drawn.Clear();
        NetMatchDriver.SoccerRespawnAll();
    }

    private void EndMatch()
    {
        // Team 0 wins on more goals, team 1 on more goals, and equal scores give NoTeam. The
        // recorded winner is the first slot player on the winning team, -1 if there is none, or -2
        // for a draw.
        int winningTeam = ((goals[0] <= goals[1]) ? ((goals[1] > goals[0]) ? 1 : NoTeam) : 0);
        int winner = ((winningTeam != NoTeam) ? (-1) : (-2));
        for (int slot = 0; slot < NetMatchDriver.SlotCount && winningTeam != NoTeam && winner < 0; slot++)
        {
            if (NetMatchDriver.SlotTeam(slot) == winningTeam && NetMatchDriver.SlotPlayer(slot) >= 0)
            {
                winner = NetMatchDriver.SlotPlayer(slot);
            }
        }
        Combat.Career.Winner = winner;
        SendEvent(EventOver, winningTeam, 0);
    }

    private void KeepHostBall()
    {
        int stepCount = NetMatchDriver.StepCount;
        hostKept[stepCount] = ballAt;
        hostKept.Remove(stepCount - KeepSteps);
    }

    /// <summary>
    /// Only steps still inside the host's kept window can be rewound; for other steps the position
    /// stays as it was.
    /// </summary>
    public static void RewindBall(int p_step)
    {
        SoccerMatch soccerMatch = s_instance;
        if (soccerMatch != null && soccerMatch.hostKept.TryGetValue(p_step, out var at))
        {
            soccerMatch.rewoundAt = at;
        }
    }

    public static void RestoreBall()
    {
        if (s_instance != null)
        {
            s_instance.rewoundAt = null;
        }
    }

    /// <summary>
    /// Ray-sphere test of the shot segment against the ball. It returns the entry point and a point
    /// 100 units back along the path. On the host, during play or a reset sequence, it also pushes
    /// the ball along the shot.
    /// </summary>
    public static bool ShotHitsBall(Shot p_shot, FixVec p_from, FixVec p_to, out FixVec p_at, out FixVec p_back)
    {
        p_at = (p_back = default(FixVec));
        SoccerMatch soccerMatch = s_instance;
        if (soccerMatch == null)
        {
            return false;
        }
        Vector3 from = p_from.ToFloat();
        Vector3 path = p_to.ToFloat() - from;
        float length = path.magnitude;
        if (length < 0.001f)
        {
            return false;
        }
        Vector3 direction = path / length;
        Vector3 offset = from - (soccerMatch.rewoundAt ?? soccerMatch.ballAt);
        float along = Vector3.Dot(offset, direction);
        float outside = offset.sqrMagnitude - soccerMatch.radius * soccerMatch.radius;
        // A start outside the ball with the ball behind it cannot hit.
        if (outside > 0f && along > 0f)
        {
            return false;
        }
        float discriminant = along * along - outside;
        if (discriminant < 0f)
        {
            return false;
        }
        // The nearer root of the quadratic. A start inside the ball gives a negative root, clamped
        // to 0, so the hit is at the start.
        float hitDistance = Mathf.Max(0f, (0f - along) - Mathf.Sqrt(discriminant));
        if (hitDistance > length)
        {
            return false;
        }
        Vector3 hit = from + direction * hitDistance;
        p_at = FixVec.FromFloat(hit);
        p_back = FixVec.FromFloat(hit - direction * 100f);
        if (NetMatchDriver.Hosting && (soccerMatch.phase == PhasePlaying || soccerMatch.phase == PhaseSequence))
        {
            // The impulse is Damage/65536 times weaponPush, with at least minHitPush, divided by
            // mass; the mass is floored at 0.01 to avoid dividing by zero.
            soccerMatch.ballVelocity += direction * (Mathf.Max((float)p_shot.Damage / 65536f * soccerMatch.field.weaponPush, soccerMatch.field.minHitPush) / Mathf.Max(0.01f, soccerMatch.field.mass));
        }
        return true;
    }

    public static void SplashBall(FixVec p_at, long p_radius, int p_rate)
    {
        SoccerMatch soccerMatch = s_instance;
        if (!(soccerMatch == null) && NetMatchDriver.Hosting && (soccerMatch.phase == PhasePlaying || soccerMatch.phase == PhaseSequence))
        {
            Vector3 offset = soccerMatch.ballAt - p_at.ToFloat();
            // Acts when the blast sphere, whose radius is scaled by 1/65536, overlaps the ball.
            // The push is outward from the blast center, or straight up when the two centers
            // coincide.
            if (!(offset.magnitude >= (float)p_radius / 65536f + soccerMatch.radius))
            {
                Vector3 direction = ((offset.sqrMagnitude > 0.01f) ? offset.normalized : Vector3.up);
                float push = (float)p_rate * (float)SimClock.Delta / 65536f;
                soccerMatch.ballVelocity += direction * (push * soccerMatch.field.splashPush / Mathf.Max(0.01f, soccerMatch.field.mass));
            }
        }
    }

    public static void HostAfterStep()
    {
        SoccerMatch m = s_instance;
        if (!(m == null))
        {
            // The packet layout is host step, ack, position xyz, velocity xyz; OnBall reads it in
            // the same order. The callback builds one packet per ack value it is given.
            NetMatchDriver.SendSoccerAcked((int ack) => new NetProtocol.Writer(NetProtocol.PeerMsg.SoccerBall).U32((uint)NetMatchDriver.StepCount).U32((uint)ack).F32(m.ballAt.x)
                .F32(m.ballAt.y)
                .F32(m.ballAt.z)
                .F32(m.ballVelocity.x)
                .F32(m.ballVelocity.y)
                .F32(m.ballVelocity.z)
                .ToArray());
            m.drawn.Add((Time.time, m.ballAt));
        }
    }

    public static void OnBall(NetProtocol.Reader p_r)
    {
        SoccerMatch soccerMatch = s_instance;
        if (soccerMatch == null)
        {
            return;
        }
        int step = (int)p_r.U32();
        int ack = (int)p_r.U32();
        Vector3 at = new Vector3(p_r.F32(), p_r.F32(), p_r.F32());
        Vector3 velocity = new Vector3(p_r.F32(), p_r.F32(), p_r.F32());
        // Fields are only used if the whole packet read correctly. Only the newest host step is
        // kept as pending, and the next ClientStep applies it.
        if (p_r.Ok)
        {
            if (step > soccerMatch.lastBallStep)
            {
                soccerMatch.lastBallStep = step;
                soccerMatch.pendingAck = ack;
                soccerMatch.pendingAt = at;
                soccerMatch.pendingVelocity = velocity;
            }
        }
    }

    private void SendEvent(int p_kind, int p_team, int p_countdown)
    {
        // Sending any event counts as a status send, which delays the next periodic status event.
        statusSent = SimClock.Current;
        NetMatchDriver.SendSoccer(new NetProtocol.Writer(NetProtocol.PeerMsg.SoccerEvent).U8(p_kind).U8(p_team)
            .U8(Mathf.Min(goals[0], 255))
            .U8(Mathf.Min(goals[1], 255))
            .U32((uint)Mathf.Max(0, ticksLeft))
            .U16(p_countdown)
            .ToArray(), true);
        // The host applies its own events directly, so host and clients go through the same Apply
        // path.
        Apply(p_kind, p_team, p_countdown);
    }

    public static void OnEvent(NetProtocol.Reader p_r)
    {
        SoccerMatch soccerMatch = s_instance;
        if (soccerMatch == null)
        {
            return;
        }
        int kind = p_r.U8();
        int team = p_r.U8();
        int goalsA = p_r.U8();
        int goalsB = p_r.U8();
        int ticks = (int)p_r.U32();
        int countdown = p_r.U16();
        if (p_r.Ok)
        {
            // A client takes the score and clock from every host event, including plain status
            // events, which have no case in Apply.
            soccerMatch.goals[0] = goalsA;
            soccerMatch.goals[1] = goalsB;
            soccerMatch.ticksLeft = ticks;
            soccerMatch.Apply(kind, team, countdown);
        }
    }

    private void Apply(int p_kind, int p_team, int p_countdown)
    {
        string score = $"{goals[0]} - {goals[1]}";
        switch (p_kind)
        {
            case EventOver:
                // The end is shown and resolved once, even if several over events arrive.
                if (phase != PhaseOver)
                {
                    phase = PhaseOver;
                    TimedOverlays.ShowInGameMessage((p_team == NoTeam) ? ("DRAW  " + score) : (NetProtocol.TeamNames[NetProtocol.CheckTeam(p_team)].ToUpper() + " WINS  " + score), 1, 1086, 200);
                    MissionEnd.Resolve();
                }
                break;
            case EventCue:
                SayCue(p_team, score);
                break;
        }
    }

    private void SayCue(int p_cue, string p_score)
    {
        if (p_cue < 0 || p_cue >= CueClips.Length)
        {
            return;
        }
        AudioClip audioClip = Resources.Load<AudioClip>("Soccer/" + CueClips[p_cue]);
        if (audioClip != null)
        {
            CockpitBus.Play(audioClip, SoundConfig.VoiceScale, 0f, false);
        }
        else
        {
            Debug.LogWarning("SoccerMatch: no Resources/Soccer/" + CueClips[p_cue]);
        }
        // Countdown cues 1 to 5 fall to the default and show their number; cues 8 and 9 name the
        // team at index cue minus 8.
        string text = p_cue switch
        {
            CueBeginsIn => "GAME BEGINS IN",
            CueBegin => "BEGIN!",
            CueResetting => "RESETTING",
            _ when p_cue >= CueTeamAScores => "GOAL! " + NetProtocol.TeamNames[p_cue - CueTeamAScores].ToUpper() + " SCORES  " + p_score,
            _ => p_cue.ToString(),
        };
        TimedOverlays.ShowInGameMessage(text, 1, 181, 200);
        // Cues also set the phase on clients, which never run RunCues or StartResetSequence.
        if (p_cue == CueBeginsIn)
        {
            phase = PhaseIntro;
            foreach (MechPilot mech in Combat.Mechs)
            {
                mech?.SoccerPowerDown();
            }
        }
        else if (p_cue == CueResetting || p_cue >= CueTeamAScores)
        {
            phase = PhaseSequence;
        }
        else if (p_cue == CueBegin)
        {
            phase = PhasePlaying;
            // Old samples are dropped at "Begin", so the drawn ball does not glide from its
            // position before the reset.
            drawn.Clear();
            foreach (MechPilot mech in Combat.Mechs)
            {
                mech?.SoccerPowerUp();
            }
        }
    }

    private void Update()
    {
        // The ball is built on the first frame a root exists, and the frame is skipped until then.
        if (ball == null && !BuildBall())
        {
            return;
        }
        MeasureShape();
        // The ball is drawn a fixed delay in the past, so there are usually two samples to
        // interpolate between.
        float time = Time.time - 0.09944751f;
        // Old samples are removed once the next one is also past, but at least two are kept.
        while (drawn.Count > 2 && drawn[1].time <= time)
        {
            drawn.RemoveAt(0);
        }
        Vector3 at = ballAt;
        if (drawn.Count >= 2 && drawn[0].time <= time)
        {
            float span = drawn[1].time - drawn[0].time;
            // Blends linearly between the two samples around the render time. Equal timestamps use
            // the later sample.
            at = Vector3.Lerp(drawn[0].at, drawn[1].at, (span > 0f) ? Mathf.Clamp01((time - drawn[0].time) / span) : 1f);
        }
        else if (drawn.Count > 0)
        {
            at = drawn[0].at;
        }
        if (hasDrawn)
        {
            Vector3 moved = at - lastDrawn;
            Vector3 axis = Vector3.Cross(Vector3.up, moved);
            // The ball rolls by distance / radius radians (converted to degrees) around the
            // horizontal axis perpendicular to the motion. Vertical motion or a jump of four radii
            // or more does not roll it.
            if (axis.sqrMagnitude > 0.0001f && moved.magnitude < radius * 4f)
            {
                ball.localRotation = Quaternion.AngleAxis(moved.magnitude / radius * 57.29578f, axis.normalized) * ball.localRotation;
            }
        }
        // The offset decays exponentially; at 60 frames per second each frame keeps about 85 % of
        // it.
        correction *= Mathf.Exp((0f - Time.deltaTime) * 10f);
        at += correction;
        lastDrawn = at;
        hasDrawn = true;
        // Simulation units are 100 per Unity unit.
        ball.localPosition = at / 100f;
    }

    private bool BuildBall()
    {
        // The ball is parented to the shape root if present, otherwise to the world. With neither
        // it returns false, so Update tries again next frame.
        Transform root = ((SimShapeObject.Root != null) ? SimShapeObject.Root : ((Combat.World != null) ? Combat.World.transform : null));
        if (root == null)
        {
            return false;
        }
        ball = new GameObject("SoccerBall").transform;
        ball.SetParent(root, false);
        ballSource = BallSource();
        AssetScope.Mark(ball.gameObject, ballSource);
        GameObject loader = Resources.Load<GameObject>("Prefabs/MeshLoader");
        if (loader == null)
        {
            Debug.LogWarning("SoccerMatch: no MeshLoader prefab");
            // True is returned even without meshes, so the empty ball object exists and building
            // is not retried.
            return true;
        }
        shape = BuildPart(loader, BallShape, ball);
        StartColorCycle(shape, BallShape, CycleData);
        // The body mesh is a child of the ball shape, so it moves with the centering offset and
        // rotation.
        Transform body = BuildPart(loader, BodyShape, shape);
        StartColorCycle(body, BodyShape, BodyCycleData);
        return true;
    }

    private static AssetSource BallSource()
    {
        // The local source is used only if its project has the ball shape; otherwise the world
        // source is used.
        AssetSource instance = AssetSource.Local;
        if (instance?.Prj != null && PrjCache.FindResourceIdByName(instance.Prj, 1, BallShape) > 0)
        {
            return instance;
        }
        return AssetSource.World;
    }

    private static Transform BuildPart(GameObject p_loader, string p_shape, Transform p_parent)
    {
        GameObject part = UnityEngine.Object.Instantiate(p_loader);
        part.name = p_shape + ".WTB";
        part.transform.SetParent(p_parent, false);
        // The collider is disabled so the drawn meshes do not collide; the ball's collisions are
        // all computed in MoveBall and PushByMechs.
        if (part.TryGetComponent<Collider>(out var collider))
        {
            collider.enabled = false;
        }
        return part.transform;
    }

    /// <summary>
    /// Reads the shape's POLY resource and starts a detached color-cycle task with CyclePeriod and
    /// the data string. Without the shape it only logs; without the training palette it falls back
    /// to the source's palette.
    /// </summary>
    private void StartColorCycle(Transform p_part, string p_shape, string p_data)
    {
        AssetSource assetSource = ballSource ?? AssetSource.World;
        PrjFile prj = assetSource?.Prj;
        int polyId = ((prj != null) ? PrjCache.FindResourceIdByName(prj, 1, p_shape) : (-1));
        WtbShape wtb = ((polyId > 0) ? WtbShape.Read(PrjCache.Resource(prj, "POLY", polyId), assetSource.Version == MWImporter.MWArchive.ArchiveVersion.MW_3DFX) : null);
        if (wtb == null)
        {
            Debug.LogWarning("SoccerMatch: " + p_shape + " not in " + assetSource?.Prj?.Path + "; no color cycle");
            return;
        }
        Color[] palette = TrainingPaletteColors();
        if (palette == null)
        {
            palette = assetSource.Palette;
            Debug.LogWarning("SoccerMatch: no 31CC TRNJ_DA.COL found; the ball's colors are the map's palette's");
        }
        SimLoop.Ensure();
        SimLoop.DetachedTasks.Create(new ColorCycleTask((int _) => p_part, (int _) => wtb, palette), CyclePeriod, p_data);
    }

    private static Color[] TrainingPaletteColors()
    {
        if (s_trainingPaletteRead)
        {
            return s_trainingPalette;
        }
        // The flag is set before searching, so a failed search returns null from then on without
        // searching again.
        s_trainingPaletteRead = true;
        s_trainingPalette = ReadPalette(MWArchive.Instance?.Prj);
        if (s_trainingPalette != null)
        {
            return s_trainingPalette;
        }
        // If the loaded archive has no palette, saved MW2 installs are tried in order. A project
        // that fails to open is logged and skipped.
        foreach (var install in GameFiles.SavedInstalls())
        {
            if (install.Item1 != MechWarriorGame.MW2)
            {
                continue;
            }
            string prjPath = GameFiles.LocateIn(install.Item3, install.Item2, "MW2.PRJ");
            if (prjPath != null)
            {
                try
                {
                    s_trainingPalette = ReadPalette(PrjFile.Open(prjPath));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("SoccerMatch: " + prjPath + ": " + ex.Message);
                }
                if (s_trainingPalette != null)
                {
                    return s_trainingPalette;
                }
            }
        }
        return null;
    }

    private static Color[] ReadPalette(PrjFile p_prj)
    {
        if (p_prj == null)
        {
            return null;
        }
        var resourceIds = p_prj.GetResourceIds("PAL");
        foreach (int id in resourceIds)
        {
            string resourceName = p_prj.GetResourceName("PAL", id);
            if (resourceName != null && resourceName.StartsWith(TrainingPalette, StringComparison.OrdinalIgnoreCase))
            {
                byte[] data = PrjCache.Resource(p_prj, "PAL", id);
                // A palette needs 256 RGB triples (768 bytes). Each channel keeps its low 6 bits
                // and is scaled by 63, so 63 gives 1.0 and 32 gives about 0.51.
                if (data != null && data.Length >= 768)
                {
                    Color[] colors = new Color[256];
                    for (int j = 0; j < 256; j++)
                    {
                        colors[j] = new Color((float)(data[j * 3] & 0x3F) / 63f, (float)(data[j * 3 + 1] & 0x3F) / 63f, (float)(data[j * 3 + 2] & 0x3F) / 63f);
                    }
                    return colors;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Runs once, as soon as the mesh exists. It offsets the shape so the mesh's bounds center sits
    /// on the ball's pivot.
    /// </summary>
    private void MeasureShape()
    {
        if (shapeCentred || !(shape != null) || !shape.TryGetComponent<MeshFilter>(out var meshFilter) || !(meshFilter.sharedMesh != null))
        {
            return;
        }
        shapeCentred = true;
        Bounds bounds = meshFilter.sharedMesh.bounds;
        shape.localPosition = -Vector3.Scale(bounds.center, shape.localScale);
        // Without a field radius, the collision radius becomes the largest scaled extent in
        // simulation units: an extent of 3 gives 300. Values of 1 or less are ignored.
        if (!(field.radius > 0f))
        {
            Vector3 extents = Vector3.Scale(bounds.extents, shape.localScale);
            float measuredRadius = Mathf.Max(new float[3] { extents.x, extents.y, extents.z }) * 100f;
            if (measuredRadius > 1f)
            {
                radius = measuredRadius;
            }
        }
    }
}
