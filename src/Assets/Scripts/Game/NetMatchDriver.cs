using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Networked match glue: maps the lobby's slots onto the world's players, runs the sim on the net clock,
/// and exchanges inputs, states, fires, locks, damage and scores between host and clients. The host
/// begins once every client is in the world (or a timeout passes), then everyone counts down to tick 0.
/// </summary>
public sealed class NetMatchDriver : MonoBehaviour
{
    /// <summary>
    /// Seconds the host waits for clients to enter the world before starting without them.
    /// </summary>
    private const float StartTimeoutSeconds = 30F;
    /// <summary>
    /// The longer wait used while a client that is still outside the world is receiving the map.
    /// </summary>
    private const float MapTimeoutSeconds = 300F;
    /// <summary>
    /// Ticks of countdown before tick 0; StartCountdown turns it into 543 / 181 = 3 seconds.
    /// </summary>
    private const int CountdownTicks = 543;
    /// <summary>
    /// How many recent inputs each input message repeats, and the most the host reads from one.
    /// </summary>
    private const int InputRedundancy = 4;
    /// <summary>
    /// Inputs a slot may leave queued after a step; older ones have their commands merged into the
    /// one applied.
    /// </summary>
    private const int MaxQueuedInputs = 2;
    /// <summary>
    /// Steps a changed mech state is resent for after each change.
    /// </summary>
    private const int SendAfterChange = 3;
    /// <summary>
    /// Steps between refreshes of a steady mech.
    /// </summary>
    private const int RefreshSteps = 10;
    /// <summary>
    /// Steps of client history and host poses kept for rollback and rewind.
    /// </summary>
    private const int KeepPredictions = 64;

    /// <summary>
    /// The highest age a received fire may be given.
    /// </summary>
    private const int MaxFireAge = 181;
    private MechPilot.NetState[] rewoundFrom;
    private const int DamageMech = 0;
    private const int DamageHeat = 1;
    private const int DamageThing = 2;
    private const int DamageState = 3;
    private const int DamageLockJam = 4;
    private const int LockSound = 111;
    /// <summary>
    /// Ticks of damage immunity after a host-made respawn when the lobby enables it.
    /// </summary>
    private const int SpawnProtectionTicks = 905;
    private const float RespawnRetrySeconds = 1F;
    /// <summary>
    /// Steps after which scores are resent even when unchanged.
    /// </summary>
    private const int ScoreRefreshSteps = 50;
    /// <summary>
    /// Wire id meaning none: no winner, no target, no dealer. Ids from 253 up are never given to
    /// mechs in scores.
    /// </summary>
    private const int WinnerNone = 255;
    /// <summary>
    /// Wire winner id for a draw.
    /// </summary>
    private const int WinnerDraw = 254;
    /// <summary>
    /// Wire winner id for a winner without a net id; the client keeps its current winner.
    /// </summary>
    private const int WinnerUnmapped = 253;

    private static NetMatchDriver s_instance;
    private static int s_damageDepth;
    private static int[] s_slotPlayers = Array.Empty<int>();

    /// <summary>Per slot: the slot is out of the match for good.</summary>
    private readonly bool[] outSlots = new bool[8];
    /// <summary>Per slot: the out slot's mech has been made to self-destruct.</summary>
    private readonly bool[] outDone = new bool[8];
    /// <summary>The last countdown number shown, so the boxes aren't redrawn every step.</summary>
    private int shownCount = -1;
    /// <summary>Per slot: the commands of the inputs not yet applied, oldest first, with step numbers.</summary>
    private readonly Queue<(int step, PilotInput input)>[] inputs = new Queue<(int, PilotInput)>[8];
    /// <summary>Per slot: the newest step heard, so a late arrival never replays old commands.</summary>
    private readonly int[] newestInput = new int[8];
    /// <summary>Per slot: the value of the last input applied, held when nothing new arrived.</summary>
    private readonly PilotInput[] lastInput = new PilotInput[8];
    /// <summary>Per slot: the newest input step applied, echoed back with the states.</summary>
    private readonly int[] acked = new int[8];
    private bool beginSent;
    private bool begun;
    private bool started;
    private bool spectator;
    private float waitStart;
    private float countdownEnd;
    private float lastNotice;
    public bool LoadingScreenWaits;
    private NetLobby lobby;

    // Client state prediction --------------------------------------------

    /// <summary>Per pilot: the state and buttons last said for a mech (and the step they changed, so
    /// a steady mech still gets periodic refreshes) - a steady one goes out only every
    /// RefreshSteps.</summary>
    private readonly Dictionary<int, (MechPilot.NetState state, ulong buttons, int axes, int changed)>
        sentStates = new Dictionary<int, (MechPilot.NetState, ulong, int, int)>();
    private int step;
    /// <summary>This client's last inputs, newest first, resent with each step.</summary>
    private readonly List<(int step, PilotInput input)> sent = new List<(int, PilotInput)>();
    /// <summary>Every player's state after each step; the reference for rollback. Bounded.</summary>
    private readonly Dictionary<int, (int clock, MechPilot.NetHistory[] mechs)> history
        = new Dictionary<int, (int, MechPilot.NetHistory[])>();
    /// <summary>A host state to apply just before its step is simulated: the newest per mech, with the
    /// client step the host had applied.</summary>
    private readonly Dictionary<int, (int step, int sent, MechPilot.NetState state, PilotInput input)> received
        = new Dictionary<int, (int, int, MechPilot.NetState, PilotInput)>();
    /// <summary>The newest host step each mech's state was applied for, so an older one never lands.</summary>
    private readonly Dictionary<int, int> appliedHostStep = new Dictionary<int, int>();
    /// <summary>This step's fires of mechs this build decides, sent as one message.</summary>
    private readonly List<(int mech, int word, int age)> fires = new List<(int, int, int)>();

    // Host side: the fire ages, targets and the rewind -------------------

    /// <summary>Per simulated step: when it was simulated and the mech states, so a fire can
    /// rewind the movers to where the shooter saw them.</summary>
    private readonly Dictionary<int, (int clock, MechPilot.NetState[] mechs)> hostPoses
        = new Dictionary<int, (int, MechPilot.NetState[])>();

    public static bool IsOut(int p_slot)
    {
        return s_instance != null && p_slot >= 0 && p_slot < 8 && s_instance.outSlots[p_slot];
    }

    /// <summary>This build is a client: the host decides the match.</summary>
    public static bool FollowsHost => s_instance != null && !s_instance.lobby.Hosting;

    /// <summary>This client flies a mech of its own and sends its commands.</summary>
    public static bool SendsCommands => FollowsHost && !s_instance.spectator;

    /// <summary>True when a mech's fires arrive as events instead of being decided here: on a client
    /// every mech but its own, on the host every other playing slot's mech.</summary>
    public static bool FiresByEvent(MechPilot p_mech)
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || p_mech == null) return false;
        // On a client, a spectator decides no mech at all, so every mech's fires come as events.
        if (!driver.lobby.Hosting) return driver.spectator || p_mech != Combat.LocalMech;
        int slot = Array.IndexOf(s_slotPlayers, p_mech.Player.Index);
        // Mechs outside the slots, and slots that are out, are decided on the host itself.
        return slot >= 0 && slot < 8 && slot != driver.lobby.LocalSlot && !driver.outSlots[slot];
    }

    /// <summary>Queues a fire of a mech this build decides: 8 bits weapon slot, 8 target (a net id for
    /// mech targets), the target kind's 0xF00 bits and the weapon type on top.</summary>
    public static void Fired(MechPilot p_mech, int p_slot, int p_target, int p_targetKind, int p_age = 0)
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || p_mech == null || p_slot < 0 || p_slot > 255) return;
        // On the host, any fire of a slot's mech ends that slot's spawn protection.
        if (driver.lobby.Hosting) driver.EndSpawnProtection(p_mech);
        // A client records only its own mech's fires; the host decides all the rest.
        if (!driver.lobby.Hosting && (driver.spectator || p_mech != Combat.LocalMech)) return;
        int mech = driver.netMechs.IndexOf(p_mech);
        if (mech < 0 || p_mech.Config == null || p_slot >= p_mech.Config.Weapons.Length) return;
        int type = p_mech.Config.Weapons[p_slot].Type & 0xFF;
        if (p_targetKind == 0x200)
        {
            p_target = driver.NetIdOfPlayer(p_target);
            // A mech target without a net id is sent as target 0 and kind 0.
            if (p_target < 0) p_target = p_targetKind = 0;
        }
        driver.fires.Add((mech, p_slot | (p_target & 0xFF) << 8 | (p_targetKind & 0xF00) << 8 | type << 24, p_age));
    }

    /// <summary>Half the round trip to a slot (a client's to the host), in ticks.</summary>
    private int OneWayTicks(int p_slot)
    {
        int ping = lobby.Hosting ? lobby.SlotPing(p_slot) : lobby.HostPing;
        if (ping <= 0) return 0;
        // Example: a ping of 200 gives 200 * 181 / 2000 = 18 ticks, which is also one step.
        return ping * 181 / 2000;
    }

    /// <summary>The player of a net id's mech; -1 when there is none.</summary>
    public static int PlayerOfNetTarget(int p_netId)
    {
        MechPilot mech = s_instance?.MechOfNetId(p_netId);
        return mech != null ? mech.Player.Index : -1;
    }

    private int NetIdOfPlayer(int p_player)
    {
        MechPilot mech = Combat.MechOf(p_player);
        return mech != null ? netMechs.IndexOf(mech) : -1;
    }

    /// <summary>Per damaged net mech: its attacker's net id (the none-id when none), its state sent at this step's end.</summary>
    private readonly Dictionary<int, int> damaged = new Dictionary<int, int>();
    /// <summary>The host's events covering the step since the last message: kills, heat, thing damage.</summary>
    private readonly List<byte[]> damageEvents = new List<byte[]>();
    /// <summary>Per net mech: the lock word last sent.</summary>
    private readonly Dictionary<int, int> sentLocks = new Dictionary<int, int>();
    /// <summary>Per net mech: the lock word last heard from that mech's decider, for the edge sound.</summary>
    private readonly Dictionary<int, int> heardLocks = new Dictionary<int, int>();
    /// <summary>Locks to carry with this step: the host's changes, a client's own one.</summary>
    private readonly List<(int slot, int word)> lockChanges = new List<(int, int)>();

    /// <summary>Per slot: the tick a spawn's damage immunity ends.</summary>
    private readonly int[] protectedUntil = new int[8];

    private void KeepHostPoses()
    {
        var mechs = new MechPilot.NetState[netMechs.Count];
        for (int i = 0; i < netMechs.Count; i++)
        {
            if (netMechs[i] != null && netMechs[i].NetMoves) mechs[i] = netMechs[i].CaptureNetState();
        }
        hostPoses[step] = (SimClock.Current, mechs);
        // Keeps a window of KeepPredictions steps: storing step N drops step N - 64.
        hostPoses.Remove(step - KeepPredictions);
    }

    /// <summary>Host: puts the ball and the moving mechs (the shooter excepted) back where they stood
    /// <paramref name="p_ticksAgo"/> ticks ago, until <see cref="RestoreMechs"/>. False (nothing moved)
    /// when not reporting, already rewound, or the pose is gone.</summary>
    public static bool RewindMechs(int p_ticksAgo, int p_shooter)
    {
        // Only a started host rewinds, and only once at a time: a second call while rewound would
        // overwrite the saved current states.
        NetMatchDriver driver = Reporter;
        if (driver == null || driver.rewoundFrom != null || p_ticksAgo <= 0) return false;
        int target = SimClock.Current - p_ticksAgo;
        // Rounded up to whole 18-tick steps, so the pose taken is at or before the target tick.
        // For example, 40 ticks ago is 3 steps.
        int stepsAgo = (p_ticksAgo + 18 - 1) / 18;
        // The pose must still be among the last KeepPredictions steps, and its clock must not lie
        // after the target.
        if (!driver.hostPoses.TryGetValue(driver.step - stepsAgo, out var pose) || pose.clock > target)
        {
            return false;
        }
        SoccerMatch.RewindBall(driver.step - stepsAgo);
        driver.rewoundFrom = new MechPilot.NetState[driver.netMechs.Count];
        for (int i = 0; i < driver.netMechs.Count && i < pose.mechs.Length; i++)
        {
            MechPilot mech = driver.netMechs[i];
            // The shooter stays where it is now. Mechs whose pose was marked not kept, such as a
            // respawned one, are left untouched.
            if (mech == null || !mech.NetMoves || mech.Player.Index == p_shooter || !pose.mechs[i].Kept)
            {
                continue;
            }
            driver.rewoundFrom[i] = mech.CaptureNetState();
            mech.ApplyNetState(pose.mechs[i], true);
        }
        return true;
    }

    /// <summary>Undoes <see cref="RewindMechs"/>: the ball and every rewound mech back to their current state.</summary>
    public static void RestoreMechs()
    {
        NetMatchDriver driver = s_instance;
        if (driver?.rewoundFrom == null) return;
        SoccerMatch.RestoreBall();
        for (int i = 0; i < driver.netMechs.Count && i < driver.rewoundFrom.Length; i++)
        {
            MechPilot mech = driver.netMechs[i];
            if (mech != null && mech.NetMoves && driver.rewoundFrom[i].Kept)
            {
                mech.ApplyNetState(driver.rewoundFrom[i], true);
            }
        }
        driver.rewoundFrom = null;
    }

    /// <summary>Whether damage is decided in this build's sim: offline and on the host always, on a
    /// client only while it replays the host's events.</summary>
    public static bool DamagesHere => s_instance == null || s_instance.lobby.Hosting || s_instance.replayingDamage;

    /// <summary>
    /// Nesting counter: only the outermost call returns true, and Heated reports nothing while any
    /// damage call is open.
    /// </summary>
    public static bool BeginDamage()
    {
        // Example: the first call sees 0 and returns true, while a nested second call sees 1 and
        // returns false.
        return s_damageDepth++ == 0;
    }

    public static void EndDamage()
    {
        s_damageDepth--;
    }

    /// <summary>The driver that reports damage events, or null when this build isn't a started host.</summary>
    private static NetMatchDriver Reporter
    {
        get { return s_instance != null && s_instance.lobby.Hosting && s_instance.started ? s_instance : null; }
    }

    private bool replayingDamage;

    /// <summary>
    /// Every damage event starts with its kind and the four random-stream positions, one byte each.
    /// These must be written before the payload, because OnDamage reads them in that order.
    /// </summary>
    private static NetProtocol.Writer DamageWriter(int p_kind)
    {
        var writer = new NetProtocol.Writer().U8(p_kind);
        // The random streams' positions follow IN the message, so receivers replay the event
        // with the host's draws instead of their own.
        NativeArray<int> indexes = SimRandom.Indexes;
        for (int i = 0; i < 4; i++) writer.U8(indexes[i]);
        return writer;
    }

    /// <summary>A player's net id, or the none-id when it has no networked mech.</summary>
    private int NetIdOrNone(int p_player)
    {
        int id = NetIdOfPlayer(p_player);
        return id >= 0 ? id : WinnerNone;
    }

    /// <summary>Reports one mech damage to every client and marks the mech's damage state to be sent
    /// at this step's end.</summary>
    public static void MechDamaged(MechPilot p_victim, int p_attacker, int p_damage, int p_section)
    {
        NetMatchDriver driver = Reporter;
        int mech = driver != null ? driver.netMechs.IndexOf(p_victim) : -1;
        if (mech < 0) return;
        driver.damageEvents.Add(DamageWriter(DamageMech).U8(mech).U8(driver.NetIdOrNone(p_attacker)).U32((uint)p_damage).U16(p_section).ToArray());
        // Keyed by mech, so several hits in one step leave one entry, holding the last hit's
        // dealer.
        driver.damaged[mech] = driver.NetIdOrNone(p_attacker);
    }

    /// <summary>Ships each damaged mech's damage state at this step's end; newest wins, so a burst of
    /// hits sends one block.</summary>
    private void AddDamageStates()
    {
        foreach (var entry in damaged)
        {
            MechPilot mech = MechOfNetId(entry.Key);
            if (mech?.Config == null) continue;
            var writer = DamageWriter(DamageState).U8(entry.Key).U8(entry.Value);
            mech.WriteDamageState(writer);
            damageEvents.Add(writer.ToArray());
        }
        // Cleared after writing, so each step's state blocks cover only that step's hits.
        damaged.Clear();
    }

    /// <summary>Reports heat added to a mech, outside nested damage.</summary>
    public static void Heated(MechPilot p_victim, int p_heat)
    {
        NetMatchDriver driver = Reporter;
        int mech = driver != null ? driver.netMechs.IndexOf(p_victim) : -1;
        // Heat added inside damage is left out; the damage state sent at the step's end carries
        // the mech as it ended up.
        if (mech < 0 || p_heat == 0 || s_damageDepth != 0) return;
        driver.damageEvents.Add(DamageWriter(DamageHeat).U8(mech).U32((uint)p_heat).ToArray());
    }

    /// <summary>Reports a mech's lock jam to every client.</summary>
    public static void LockJam(MechPilot p_victim, int p_ticks)
    {
        NetMatchDriver driver = Reporter;
        int mech = driver != null ? driver.netMechs.IndexOf(p_victim) : -1;
        if (mech < 0) return;
        driver.damageEvents.Add(DamageWriter(DamageLockJam).U8(mech).U16(p_ticks).ToArray());
    }

    /// <summary>Reports damage to a game thing to every client.</summary>
    public static void ThingDamaged(int p_owner, int p_thing, int p_kind, int p_damage, FixVec p_at)
    {
        NetMatchDriver driver = Reporter;
        if (driver == null) return;
        driver.damageEvents.Add(DamageWriter(DamageThing).U16(p_thing).U8(p_kind & 0xFF).U8(driver.NetIdOrNone(p_owner))
            .U32((uint)p_damage).U32((uint)p_at.X).U32((uint)p_at.Y).U32((uint)p_at.Z).ToArray());
    }

    private byte[] DamageMessage()
    {
        var writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Damage).U8(Math.Min(damageEvents.Count, 255));
        for (int i = 0; i < damageEvents.Count && i < 255; i++)
        {
            writer.Bytes(damageEvents[i]);
        }
        return writer.ToArray();
    }

    private void OnDamage(NetProtocol.Reader p_r)
    {
        int count = p_r.U8();
        NativeArray<int> indexes = SimRandom.Indexes;
        var saved = new int[4];
        for (int i = 0; i < 4; i++) saved[i] = indexes[i];
        // While this flag is set, DamagesHere is true on a client, so the replayed calls actually
        // change the mechs.
        replayingDamage = true;
        try
        {
        for (int d = 0; d < count; d++)
        {
            int kind = p_r.U8();
            // Each event restores the host's stream positions before it runs, so the client draws
            // the same numbers the host drew.
            for (int i = 0; i < 4; i++) indexes[i] = p_r.U8();
            switch (kind)
            {
                case DamageMech:
                {
                    int mech = p_r.U8();
                    int by = p_r.U8();
                    int damage = (int)p_r.U32();
                    int section = p_r.U16();
                    // A short read stops the whole message, because events have no length prefix
                    // and nothing after a bad one can be found.
                    if (!p_r.Ok) return;
                    MechOfNetId(mech)?.ApplyDamage(PlayerOfNetTarget(by), damage, section);
                    break;
                }
                case DamageHeat:
                {
                    int mech = p_r.U8();
                    int heat = (int)p_r.U32();
                    if (!p_r.Ok) return;
                    MechOfNetId(mech)?.AddNetHeat(heat);
                    break;
                }
                case DamageLockJam:
                {
                    int mech = p_r.U8();
                    int ticks = p_r.U16();
                    if (!p_r.Ok) return;
                    MechOfNetId(mech)?.JamLock(ticks);
                    break;
                }
                case DamageState:
                {
                    int mech = p_r.U8();
                    int by = p_r.U8();
                    MechPilot target = MechOfNetId(mech);
                    // A damage state's size depends on the mech. Without that mech the rest of the
                    // message cannot be parsed, so reading stops there.
                    if (target?.Config == null) return;
                    target.ReadDamageState(p_r, PlayerOfNetTarget(by));
                    if (!p_r.Ok) return;
                    break;
                }
                case DamageThing:
                {
                    int thing = p_r.U16();
                    int thingKind = p_r.U8();
                    int owner = p_r.U8();
                    int damage = (int)p_r.U32();
                    var at = new FixVec((int)p_r.U32(), (int)p_r.U32(), (int)p_r.U32());
                    if (!p_r.Ok) return;
                    Combat.World?.DamageGameThing(PlayerOfNetTarget(owner), thing, thingKind, damage, at);
                    break;
                }
                default:
                    // An unknown kind also ends the message, for the same reason.
                    return;
            }
        }
        }
        finally
        {
            // Runs on every exit, including the early returns, so the flag is cleared and the
            // client's own stream positions come back.
            replayingDamage = false;
            for (int i = 0; i < 4; i++) indexes[i] = saved[i];
        }
    }

    /// <summary>A side's lock word: bit 0 lock, bit 1 connection; the high bits are its target's net id.</summary>
    private int LockOf(MechPilot p_mech)
    {
        int flags = ((p_mech.Flags & 64) != 0 ? 1 : 0)
            | ((p_mech.Flags & 128) != 0 ? 2 : 0);
        int target = WinnerNone;   // none, encodable whenever flags are
        int id = p_mech.Target.Id;
        // Only a mech target kind without the 0x1000 bit is encoded; anything else carries the
        // none-id.
        if (flags != 0 && (id & 0x1000) == 0 && (id & 0xF00) == 0x200)
        {
            int armed = NetIdOfPlayer(id & 0xFF);
            if (armed >= 0) target = armed;
        }
        return flags | (target << 8);
    }

    /// <summary>Queues a lock edge for every mech whose decider I am (the host every mech whose fires
    /// it decides; a client its own mech).</summary>
    private void CollectLocks()
    {
        MechPilot mine = spectator ? null : Combat.LocalMech;
        for (int m = 0; m < netMechs.Count; m++)
        {
            MechPilot mech = netMechs[m];
            if (mech == null || FiresByEvent(mech)) continue;
            if (!lobby.Hosting && mech != mine) continue;
            int word = LockOf(mech);
            // Only changed words are queued; an unchanged lock sends nothing.
            if (sentLocks.TryGetValue(m, out int previous) && previous == word) continue;
            sentLocks[m] = word;
            lockChanges.Add((m, word));
        }
    }

    private byte[] LockMessage()
    {
        var writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Lock).U8(Math.Min(lockChanges.Count, 255));
        for (int i = 0; i < lockChanges.Count && i < 255; i++)
        {
            writer.U8(lockChanges[i].slot).U16(lockChanges[i].word);
        }
        return writer.ToArray();
    }

    private void OnLock(int p_from, NetProtocol.Reader p_r)
    {
        int count = p_r.U8();
        MechPilot local = spectator ? null : Combat.LocalMech;
        for (int i = 0; i < count; i++)
        {
            int mech = p_r.U8();
            int word = p_r.U16();
            if (!p_r.Ok) return;
            MechPilot entity = MechOfNetId(mech);
            // Words about mechs this build decides are ignored, so its own lock state is never
            // overwritten.
            if (entity == null || !FiresByEvent(entity)) continue;
            // A host takes a client's word only for that client's own mech: a forged entry about
            // anyone else would change locks on their machines.
            if (lobby.Hosting && entity != MechOfSlot(p_from)) continue;
            entity.Flags = (entity.Flags & ~(64 | 128))
                | ((word & 1) != 0 ? 64 : 0)
                | ((word & 2) != 0 ? 128 : 0);
            int before;
            heardLocks.TryGetValue(mech, out before);
            heardLocks[mech] = word;
            int armed = (word >> 8) & 0xFF;
            // The chime sounds when OUR mech gets locked - here, or forwarded by the host.
            if (local != null && MechOfNetId(armed) == local && ((word & 3) & ~(((before >> 8) & 0xFF) == armed ? before & 3 : 0)) != 0)
            {
                CockpitSound.PlaySoundEffect(SoundIds.Of(LockSound), 100, 64, 5, 50);
            }
            // The host forwards accepted words so every client sees every lock.
            if (lobby.Hosting) lockChanges.Add((mech, word));   // relayed with the same claim
        }
    }

    private byte[] FireMessage()
    {
        var writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Fire).U8(Math.Min(fires.Count, 255));
        // The age is capped at 65535 to fit its 16 bits.
        int extraAge = lobby.Hosting ? 0 : 18;
        for (int i = 0; i < fires.Count && i < 255; i++)
        {
            writer.U8(fires[i].mech).U32((uint)fires[i].word).U16(Math.Min(fires[i].age + extraAge, 65535));
        }
        return writer.ToArray();
    }

    private void OnFire(int p_from, NetProtocol.Reader p_r)
    {
        int count = p_r.U8();
        int oneWay = OneWayTicks(p_from);
        for (int i = 0; i < count; i++)
        {
            int mech = p_r.U8();
            int word = (int)p_r.U32();
            int age = p_r.U16();
            if (!p_r.Ok) return;
            MechPilot entity = MechOfNetId(mech);
            if (entity == null || !FiresByEvent(entity)) continue;
            // The host accepts a client's fire only for that client's own mech.
            if (lobby.Hosting && entity != MechOfSlot(p_from)) continue;   // a client fires only its own mech
            // The sender's age plus the one-way delay, capped at MaxFireAge. For example, age 30
            // over an 18-tick link gives 48.
            entity.NetFire(word, Math.Min(age + oneWay, MaxFireAge), lobby.Hosting);
        }
    }

    public static bool Regenerate => s_instance != null && s_instance.lobby.Regenerate && !SoccerMatch.Active;

    /// <summary>Spectating: this client's mech is out of the match and it watches the others play on.</summary>
    public static bool Spectator => s_instance != null && s_instance.spectator;

    /// <summary>This client's mech asked for a respawn; asked again every RespawnRetrySeconds until
    /// it happens.</summary>
    private bool respawnWanted;
    private float nextRespawnRequest;

    /// <summary>Asks for a respawn of this client's mech; ignored while spectating.</summary>
    public static void RequestRespawn()
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || driver.spectator) return;
        driver.respawnWanted = true;
        driver.nextRespawnRequest = 0F;
        driver.UpdateRespawnRequest();
    }

    private void UpdateRespawnRequest()
    {
        if (!respawnWanted) return;
        // A request is abandoned once the mech is no longer lost or this build spectates.
        if (!Debris.LocalMechLost || spectator)
        {
            respawnWanted = false;
            return;
        }
        // Retried every RespawnRetrySeconds until ApplyRespawn clears the wish for the local slot.
        if (!started || Time.unscaledTime < nextRespawnRequest) return;
        nextRespawnRequest = Time.unscaledTime + RespawnRetrySeconds;
        if (lobby.Hosting)
        {
            HostRespawn(lobby.LocalSlot);
        }
        else
        {
            lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.Respawn).ToArray());
        }
    }

    /// <summary>The host's side of one respawn request: refused for slots out of the match, without
    /// regeneration or without a mech; the respawn then goes to every client.</summary>
    private void HostRespawn(int p_slot)
    {
        // The host refuses slots out of range or out of the match, respawns without regeneration,
        // and slots without a mech.
        if (!lobby.Hosting || !started || p_slot < 0 || p_slot >= 8 || outSlots[p_slot]) return;
        if (!lobby.Regenerate) return;
        if (MechOfSlot(p_slot) == null) return;
        int spawn = PickSpawn(p_slot);
        ApplyRespawn(p_slot, step, spawn);
        // Without spawn protection the end tick is 0, which is already past.
        protectedUntil[p_slot] = lobby.SpawnProtection ? SimClock.Current + SpawnProtectionTicks : 0;
        lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.Respawn)
            .U8(p_slot).U32((uint)step).U8(spawn).ToArray());
    }

    private readonly List<int> spawnPicks = new List<int>();
    private readonly int[] lastSpawn = new int[8];
    /// <summary>Where a respawning pilot comes back: its own slot's start in team games and soccer,
    /// else a random slot's remembered start, never the last one it used.</summary>
    private int PickSpawn(int p_slot)
    {
        // Team games and soccer always respawn at the slot's own start.
        if (lobby.MatchTeamMode || SoccerMatch.Active) return p_slot;  // teams keep their own
        spawnPicks.Clear();
        for (int s = 0; s < s_slotPlayers.Length && s < 8; s++)
        {
            if (s == lastSpawn[p_slot]) continue;
            MechPilot mech = MechOfSlot(s);
            if (mech is not null && mech.HasRememberedStart) spawnPicks.Add(s);
        }
        // With no other slot's start remembered, the last start is used again.
        return spawnPicks.Count > 0 ? spawnPicks[UnityEngine.Random.Range(0, spawnPicks.Count)] : lastSpawn[p_slot];
    }

    private void OnRespawn(NetProtocol.Reader p_r)
    {
        int slot = p_r.U8();
        int hostStep = (int)p_r.U32();
        int spawn = p_r.U8();
        // Ranges are checked here because a client applies what it hears without further checks.
        if (!p_r.Ok || slot >= 8 || spawn >= 8) return;
        ApplyRespawn(slot, hostStep, spawn);
    }

    private void ApplyRespawn(int p_slot, int p_hostStep, int p_spawn)
    {
        MechPilot mech = MechOfSlot(p_slot);
        if (mech == null) return;
        MechPilot spawnMech = p_spawn != p_slot ? MechOfSlot(p_spawn) : null;
        mech.ReloadPlayerMech(spawnMech != null && spawnMech.HasRememberedStart ? spawnMech : null);
        lastSpawn[p_slot] = p_spawn;
        mech.StartRespawnSeparation();
        // The tick counter stays put: the machine keeps going in place. Left-over sim state for
        // this mech is the previous life's: the host's next states overwrite it, and stale state
        // for the host's own view of it is skipped once appliedHostStep passes.
        received.Remove(p_slot);
        // On a client, host states up to the respawn step now count as already applied, so none
        // from the old life lands.
        if (!lobby.Hosting) appliedHostStep[p_slot] = p_hostStep;
        sentStates.Remove(mech.Player.Index);
        sentLocks.Remove(p_slot);
        heardLocks.Remove(p_slot);
        damaged.Remove(p_slot);   // its deltas died with it
        // Old poses show the previous life, so rewinds skip this mech rather than sending it back
        // there.
        foreach (var entry in hostPoses.Values)   // poses can no longer stand for this mech: a rewind
        {                                         // now leaves it be instead of photographing the spawn
            if (p_slot < entry.mechs.Length) entry.mechs[p_slot].Kept = false;
        }
        if (p_slot == lobby.LocalSlot)
        {
            // The local mech's recorded history belongs to the dead mech and can no longer be
            // replayed against.
            history.Clear();
            respawnWanted = false;
            mech.AwaitHostPowerUp = !lobby.Hosting;   // a host-followed powerup rides the host's message
            MissionEnd.Regenerated();
        }
        if (SoccerMatch.Active) return;
        string name = p_slot < lobby.Match.Count ? lobby.Match[p_slot].Name : mech.Player.Name;
        TimedOverlays.ShowInGameMessage("'" + name + "' resurrected.", 1, 0x712, 80);
    }

    /// <summary>Soccer goals: every networked mech back at its own spawn, no out, no self-destruct.
    /// Host-only: each respawn goes out as its own message.</summary>
    public static void SoccerRespawnAll()
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || !driver.lobby.Hosting || !driver.started) return;
        for (int slot = 0; slot < s_slotPlayers.Length && slot < 8; slot++)
        {
            if (driver.outSlots[slot] || MechOfSlot(slot) == null) continue;
            driver.ApplyRespawn(slot, driver.step, slot);
            // Soccer respawns give no spawn protection.
            driver.protectedUntil[slot] = 0;
            driver.lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.Respawn)
                .U8(slot).U32((uint)driver.step).U8(slot).ToArray());
        }
    }

    /// <summary>The networked player slots.</summary>
    public static int SlotCount => s_instance != null ? Math.Min(s_instance.lobby.Match.Count, 8) : 0;

    /// <summary>A competitor's mech, to watch or (for the local one) to fly; null when out of the game.</summary>
    public static MechPilot SlotMech(int p_slot)
    {
        return s_instance != null && p_slot >= 0 && p_slot < 8 && !s_instance.outSlots[p_slot]
            ? MechOfSlot(p_slot) : null;
    }

    /// <summary>A competitor's announced team; 0 in FFAs or without an announce.</summary>
    public static int SlotTeam(int p_slot)
    {
        return s_instance != null && p_slot >= 0 && p_slot < s_instance.lobby.Match.Count
            ? NetProtocol.CheckTeam(s_instance.lobby.Match[p_slot].Team) : 0;
    }

    /// <summary>Host: sends a soccer message to every client; a no-op elsewhere.
    /// Reliable only for messages that don't outdate themselves (resets, claims).</summary>
    public static void SendSoccer(byte[] p_message, bool p_reliable)
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || !driver.lobby.Hosting) return;
        if (p_reliable) driver.lobby.SendMatchEvent(p_message);
        else
        {
            for (int slot = 0; slot < driver.lobby.Match.Count && slot < 8; slot++)
            {
                if (slot != driver.lobby.LocalSlot) driver.lobby.SendUnreliableToSlot(slot, p_message);
            }
        }
    }

    /// <summary>Host-only unreliable fanout carrying each recipient's own current applied-event ack.</summary>
    public static void SendSoccerAcked(Func<int, byte[]> p_message)
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || !driver.lobby.Hosting) return;
        for (int slot = 0; slot < driver.lobby.Match.Count && slot < 8; slot++)
        {
            if (slot != driver.lobby.LocalSlot) driver.lobby.SendUnreliableToSlot(slot, p_message(driver.acked[slot]));
        }
    }

    public static int StepCount => s_instance != null ? s_instance.step : 0;

    /// <summary>This build decides the networked mechs.</summary>
    public static bool Hosting => s_instance != null && s_instance.lobby.Hosting;

    /// <summary>True while a spawn's damage immunity lasts; per-mech, host decides by checking the victim.</summary>
    public static bool SpawnProtected(MechPilot p_mech)
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || !driver.lobby.Hosting || p_mech == null) return false;
        // int.MaxValue marks not found, so a mech outside the slots is never protected.
        int slot = int.MaxValue;
        for (int i = 0; i < s_slotPlayers.Length && i < 8; i++)
        {
            if (s_slotPlayers[i] == p_mech.Player.Index) { slot = i; break; }
        }
        return slot < 8 && driver.protectedUntil[slot] > SimClock.Current;
    }

    private void EndSpawnProtection(MechPilot p_mech)
    {
        for (int slot = 0; slot < s_slotPlayers.Length && slot < 8; slot++)
        {
            if (s_slotPlayers[slot] == p_mech.Player.Index)
            {
                protectedUntil[slot] = 0;
                break;
            }
        }
    }

    /// <summary>True once a slot's mech has been shown destroyed, until it lives again.</summary>
    public static bool SlotDestroyed(int p_slot)
    {
        return s_instance != null && p_slot >= 0 && p_slot < 8 && s_instance.destroyed[p_slot];
    }

    /// <summary>True once tick 0 has run on this build.</summary>
    public static bool Started => s_instance != null && s_instance.started;

    public bool Begun => begun;

    /// <summary>
    /// The match's player index for a networked competitor, -1 out of range.
    /// </summary>
    public static int SlotPlayer(int p_slot)
    {
        return p_slot >= 0 && p_slot < s_slotPlayers.Length ? s_slotPlayers[p_slot] : -1;
    }

    // Scores ---------------------------------------------------------------
    // The host ships the cells of its kill matrix (by net id) and the winner whenever they change,
    // and every ScoreRefreshSteps anyway; clients mirror them into their career.

    private readonly int[,] sentKills = new int[8, 8];
    private int sentWinner = int.MinValue;
    /// <summary>
    /// Starts far enough below zero that the first SendScores always sends, with no overflow in
    /// step minus it.
    /// </summary>
    private int scoresSentStep = int.MinValue / 2;

    private void SendScores()
    {
        int[,] kills = Combat.Career.Kills;
        // Sent when the winner changed, when the refresh period has passed, or when any matrix
        // cell differs.
        bool dirty = Combat.Career.Winner != sentWinner || step - scoresSentStep >= ScoreRefreshSteps;
        for (int k = 0; !dirty && k < 8; k++)
        {
            for (int v = 0; !dirty && v < 8; v++) dirty = kills[k, v] != sentKills[k, v];
        }
        if (!dirty) return;
        var cells = new List<(int killer, int victim, int count)>();
        for (int k = 0; k < 8; k++)
        {
            for (int v = 0; v < 8; v++)
            {
                sentKills[k, v] = kills[k, v];
                if (kills[k, v] == 0) continue;
                int killerId = NetIdOfPlayer(k), victimId = NetIdOfPlayer(v);
                // Cells whose players have no net id, or an id in the reserved range, are left
                // out.
                if (killerId >= 0 && killerId < WinnerUnmapped && victimId >= 0 && victimId < WinnerUnmapped)
                {
                    cells.Add((killerId, victimId, kills[k, v]));
                }
            }
        }
        int winner = Combat.Career.Winner;
        int winnerId = winner == -1 ? WinnerNone : winner == -2 ? WinnerDraw : NetIdOfPlayer(winner);
        // A real winner without a usable id is sent as unmapped rather than as none or draw.
        if (winnerId < 0 || (winner >= 0 && winnerId >= WinnerUnmapped)) winnerId = WinnerUnmapped;
        sentWinner = winner;
        scoresSentStep = step;
        var writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Score).U8(cells.Count);
        foreach ((int killer, int victim, int count) in cells)
            writer.U8(killer).U8(victim).U16(Math.Min(count, 65535));
        lobby.SendMatchEvent(writer.U8(winnerId).ToArray());
    }

    private void OnScores(NetProtocol.Reader p_r)
    {
        int count = p_r.U8();
        var cells = new (int killerId, int victimId, int count)[count];
        for (int i = 0; i < count; i++) cells[i] = (p_r.U8(), p_r.U8(), p_r.U16());
        int winnerId = p_r.U8();
        if (!p_r.Ok)
        {
            Debug.LogWarning("NetMatchDriver: a short Score message from the host");
            return;
        }
        int[,] kills = Combat.Career.Kills;
        int oldScore = ScoreOf(Combat.LocalPlayerId);
        for (int k = 0; k < 8; k++)
        {
            for (int v = 0; v < 8; v++)
            {
                // Only cells between networked players are cleared; host cells for the rest are
                // applied next.
                if (NetIdOfPlayer(k) >= 0 && NetIdOfPlayer(v) >= 0) kills[k, v] = 0;
            }
        }
        foreach ((int killerId, int victimId, int number) in cells)
        {
            int killer = PlayerOfNetTarget(killerId), victim = PlayerOfNetTarget(victimId);
            if (killer >= 0 && killer < 8 && victim >= 0 && victim < 8) kills[killer, victim] = number;
        }
        // The kill count moves by the change in the local player's score, so a late update never
        // counts a kill twice.
        Combat.KillCount += ScoreOf(Combat.LocalPlayerId) - oldScore;
        if (winnerId == WinnerNone)
        {
            Combat.Career.Winner = -1;
        }
        else if (winnerId == WinnerDraw)
        {
            Combat.Career.Winner = -2;
        }
        else if (winnerId != WinnerUnmapped)
        {
            int winner = PlayerOfNetTarget(winnerId);
            if (winner >= 0) Combat.Career.Winner = winner;
        }
    }

    /// <summary>A player's score: its kills of the others, less its self-kills.</summary>
    private static int ScoreOf(int p_player)
    {
        if (p_player < 0 || p_player >= 8) return 0;
        int score = 0;
        for (int k = 0; k < 8; k++)
            score += k == p_player ? -Combat.Career.Kills[p_player, k] : Combat.Career.Kills[p_player, k];
        return score;
    }

    /// <summary>Tells every other build, once, that this client's pilot succeeded.</summary>
    public static void SendSuccessMsg()
    {
        NetMatchDriver driver = s_instance;
        if (driver == null || driver.spectator || driver.successSent) return;
        driver.lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.Success)
            .U8(driver.lobby.LocalSlot).ToArray());
        driver.successSent = true;
    }

    private readonly bool[] destroyed = new bool[8];
    private bool successSent;   // one success per match

    private void OnSuccess(int p_from, NetProtocol.Reader p_r)
    {
        int slot = p_r.U8();
        if (!p_r.Ok) return;
        // The host trusts the sender's slot, not the byte claimed, and relays it to everyone but
        // the sender.
        if (lobby.Hosting) { slot = p_from; lobby.RelayMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.Success).U8(slot).ToArray(), slot); }
        if (slot < 0 || slot >= 8 || slot == lobby.LocalSlot) return;
        int player = SlotPlayer(slot);
        string name = slot < lobby.Match.Count ? lobby.Match[slot].Name : Combat.PlayerOf(player)?.Name ?? "";
        TimedOverlays.ShowInGameMessage("'" + name + "' successful.", 1, 0x712, 80);
        if (player >= 0) Combat.Career.Winner = player;   // his Success line on every screen
        // Set on a success heard from others too, so this build won't announce one of its own.
        successSent = true;
    }

    /// <summary>Announces each slot's mech once when it dies by heat or self-destruct, naming the killer.</summary>
    private void ShowDestroyed()
    {
        for (int slot = 0; slot < s_slotPlayers.Length && slot < 8; slot++)
        {
            MechPilot mech = MechOfSlot(slot);
            if (mech == null) continue;
            int state = mech.PowerState;
            // States 4 and 5 count as destroyed here; any other state re-arms the announcement for
            // the next death.
            if (state != 4 && state != 5)
            {
                destroyed[slot] = false;
                continue;
            }
            if (destroyed[slot]) continue;
            string name = slot < lobby.Match.Count ? lobby.Match[slot].Name : mech.Player.Name;
            int killer = mech.Killer;
            string text = killer >= 0 && killer < 8
                ? killer == mech.Player.Index
                    ? "'" + name + "' destroyed."
                    : "'" + name + "' destroyed by '"
                        + (Array.IndexOf(s_slotPlayers, killer) is { } idx && idx >= 0 && idx < lobby.Match.Count
                            ? lobby.Match[idx].Name : Combat.PlayerOf(killer)?.Name ?? "") + "'."
                : "'" + name + "' destroyed.";
            TimedOverlays.ShowInGameMessage(text, 1, 0x712, 80);
            destroyed[slot] = true;
        }
    }

    /// <summary>
    /// Before the scene exists: finds each networked competitor's player in the world (the local one,
    /// the others by name among the AI players), turns their AI off and hands them to Combat. False only
    /// without a lobby or a world; a competitor without a player is logged.
    /// </summary>
    public static bool Prepare(SceneModel p_world)
    {
        NetLobby lobby = NetMatch.Lobby;
        if (lobby == null || p_world == null) return false;
        int slots = Math.Min(lobby.Match.Count, 8);
        var players = new int[slots];
        for (int slot = 0; slot < slots; slot++)
        {
            int player = -1;
            if (slot == lobby.LocalSlot) player = NetMatch.LocalPlayerIndex(p_world);
            else
            {
                string name = lobby.Match[slot].Name;
                SceneModel.Player match = p_world.Players.Find(p => p.Ai != 0 && p.Name == name);
                if (match != null) player = match.Index;
            }
            players[slot] = player;
            if (player < 0) Debug.LogWarning("NetMatchDriver: slot " + slot + " (" + lobby.Match[slot].Name + ") has no gpspec");
        }
        foreach (int player in players)
        {
            if (player >= 0) p_world.Players[player].Ai = 0;
        }
        s_slotPlayers = players;
        Combat.SetPilots(players);
        SimRandom.InitRandom(0);   // fixed combat stream from tick 0
        return true;
    }

    /// <summary>
    /// After the scene exists: creates the driver (which takes the sim loop over and announces its
    /// arrival to the host); no-op when no networked setup configured (the game runs local).
    /// </summary>
    public static NetMatchDriver Begin(GameObject p_host, SceneModel p_world)
    {
        NetLobby lobby = NetMatch.Lobby;
        if (lobby == null) return null;
        var driver = p_host.AddComponent<NetMatchDriver>();
        driver.lobby = lobby;
        driver.waitStart = Time.unscaledTime;
        // The instance is set before net ids are built, because the static accessors used from
        // here on need it.
        s_instance = driver;
        driver.BuildNetIds();
        if (SoccerField.IsSoccerMap(lobby.MatchCode)) SoccerMatch.Begin(p_host, lobby.MatchCode, lobby.SoccerMinutes);
        SimClock.NetDriven = true;
        // The clock stays held until the countdown ends in UpdateStart.
        SimClock.Held = true;
        SimLoop.BeforeStep = driver.BeforeStep;
        SimLoop.AfterStep = driver.AfterStep;
        lobby.SlotLeft += driver.OnSlotLeft;
        lobby.MatchEvent += driver.OnMatchEvent;
        if (lobby.Hosting)
        {
            for (int slot = 0; slot < lobby.Match.Count && slot < 8; slot++)
            {
                // Slots that left the lobby before the world loaded are out from the start.
                if (slot != lobby.LocalSlot && lobby.Match[slot].Left) driver.SetOut(slot);
            }
        }
        else lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.InWorld).ToArray());
        return driver;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
        SimClock.EndNet();
        SimLoop.AfterStep = null;
        SimLoop.BeforeStep = null;
        if (lobby is not null)
        {
            lobby.SlotLeft -= OnSlotLeft;
            lobby.MatchEvent -= OnMatchEvent;
        }
    }

    private void SetOut(int p_slot)
    {
        if (p_slot < 0 || p_slot >= 8 || outSlots[p_slot]) return;
        outSlots[p_slot] = true;
    }

    private void OnSlotLeft(int p_slot) => SetOut(p_slot);

    /// <summary>A networked competitor's mech; netMechs mirrors this per net id.</summary>
    private static MechPilot MechOfSlot(int p_slot)
    {
        return p_slot >= 0 && p_slot < s_slotPlayers.Length ? Combat.MechOf(s_slotPlayers[p_slot]) : null;
    }

    /// <summary>The wire's id space: slot i is mech id i, the other mechs follow in order - the same on
    /// the host and every client, so every MechState is read into the mech it was written from.</summary>
    private readonly List<MechPilot> netMechs = new List<MechPilot>();

    private void BuildNetIds()
    {
        netMechs.Clear();
        // Slots 0 to 7 always take net ids 0 to 7, even when empty, so every other mech's id
        // starts at 8 on every build.
        for (int i = 0; i < 8; i++) netMechs.Add(MechOfSlot(i));   // null where no competitor sits
        foreach (MechPilot mech in Combat.Mechs)
        {
            // Non-competitor mechs follow in Combat.Mechs order; host and clients must list them
            // the same way, or states land on the wrong mech.
            if (mech != null && Array.IndexOf(s_slotPlayers, mech.Player.Index) < 0) netMechs.Add(mech);
        }
        var mapping = new List<string>();   // id=player:name:chassis - the two roles must agree
        for (int i = 0; i < netMechs.Count; i++) if (netMechs[i] != null)
                mapping.Add(i + "=" + netMechs[i].Player.Index + ":" + netMechs[i].Player.Name + ":" + netMechs[i].Player.Chassis);
        Debug.Log("NetMatchDriver: mechs by net id (slot " + lobby.LocalSlot + " here): " + string.Join(", ", mapping));
        // Warns about every slot whose mech here isn't the roster's chassis and pilot: those players'
        // mechs are not the ones the host runs.
        for (int i = 0; i < lobby.Match.Count && i < 8; i++)
        {
            NetLobby.MatchSlot slot = lobby.Match[i];
            MechPilot mech = netMechs[i];
            string built = mech?.Player.Chassis ?? "nothing";
            string bwd = NetHandoff.ChassisFile(slot.ChassisKey) ?? slot.Bwd ?? "";
            // A roster without a chassis file accepts any chassis; the pilot's name must match in
            // every case.
            if (mech != null && (bwd.Length == 0 || built.StartsWith(Path.GetFileNameWithoutExtension(bwd), StringComparison.OrdinalIgnoreCase))
                && mech.Player.Name == slot.Name) continue;
            Debug.LogWarning("NetMatchDriver: slot " + i + " roster " + slot.Name + " " + bwd + " (" + slot.ChassisKey + ", " + slot.Variant + ")"
                + ", built " + (mech != null ? mech.Player.Name : "") + " " + built);
            TimedOverlays.ShowInGameMessage(slot.Name + "'S MECH DOESN'T MATCH THE HOST'S",
                1, 0x2D4, 200);
        }
    }

    /// <summary>A net id's mech; null out of range and where no mech sits.</summary>
    private MechPilot MechOfNetId(int p_id)
    {
        return p_id >= 0 && p_id < netMechs.Count ? netMechs[p_id] : null;
    }

    private void Arrived(int p_slot)
    {
        if (!lobby.Hosting || !beginSent) return;
        SetOut(p_slot);
        // A client arriving after the begin is marked out and told the start is late, so it
        // watches as a spectator; full states place its mechs.
        lobby.SendToSlot(p_slot, BeginMessage(0, true));
        lobby.SendToSlot(p_slot, StatesMessage(true));
    }

    private byte[] BeginMessage(int p_countdown, bool p_late)
    {
        int out_ = 0;
        // Bit i marks slot i out; for example, slots 1 and 3 give 0x0A.
        for (int i = 0; i < 8; i++) if (outSlots[i]) out_ |= 1 << i;
        return new NetProtocol.Writer(NetProtocol.PeerMsg.Begin).U16(p_countdown).U8(out_).U8(p_late ? 1 : 0).ToArray();
    }

    /// <summary>Host: start once everyone that isn't gone is in; past the timeout those aren't waited for.</summary>
    private void UpdateStartHost()
    {
        if (beginSent) return;
        bool everyone = true;
        for (int i = 0; i < lobby.Match.Count; i++)
        {
            if (i != lobby.LocalSlot && !lobby.Match[i].Left && !lobby.InWorld.Contains(i)) everyone = false;
        }
        // The long timeout applies only while someone not yet in the world is still receiving the
        // map.
        bool anyMap = lobby.MapReceiving.Exists(slot => !lobby.InWorld.Contains(slot));
        float timeout = anyMap ? MapTimeoutSeconds : StartTimeoutSeconds;
        if (!everyone && Time.unscaledTime - waitStart < timeout) return;
        // Anyone not in the world by now is out for the whole match.
        for (int i = 0; i < lobby.Match.Count && i < 8; i++)   // leftovers stop belonging to the match
        {
            if (i != lobby.LocalSlot && !lobby.InWorld.Contains(i)) SetOut(i);
        }
        beginSent = true;
        // Soccer begins without a countdown.
        int countdown = SoccerMatch.Active ? 0 : CountdownTicks;
        StartCountdown(countdown);
        lobby.SendMatchEvent(BeginMessage(countdown, false));
        lobby.SendMatchEvent(StatesMessage(true));
        Debug.Log("NetMatchDriver: begin");
    }

    private void StartCountdown(int p_countdown)
    {
        begun = true;
        countdownEnd = Time.unscaledTime + p_countdown / 181F;
    }

    private void OnBegin(NetProtocol.Reader p_r)
    {
        int countdown = p_r.U16();
        int out_ = p_r.U8();
        bool late = p_r.U8() != 0;
        if (!p_r.Ok) return;
        for (int i = 0; i < 8; i++) if ((out_ & (1 << i)) != 0) outSlots[i] = true;
        if (late || (out_ & (1 << lobby.LocalSlot)) != 0) BecomeSpectator();   // missed the start: watch it out
        // A repeated begin only updates the out slots and spectating; the countdown already
        // running is kept.
        if (begun) return;
        // Count down against the host's clock: a client's countdown end is the host's minus its own
        // delay to hear this, or the whole simulation freezes that long after everyone else started.
        StartCountdown(late ? 0 : Mathf.Max(0, countdown - (int)(HalfRoundTrip() * 181F)));
    }

    /// <summary>This client's mech is out of the game for good - watching on, commands unheard.</summary>
    private void BecomeSpectator()
    {
        if (spectator) return;
        spectator = true;
        outSlots[lobby.LocalSlot] = true;
        Debris.LocalMechLost = true;
    }

    private float HalfRoundTrip()
    {
        int ping = lobby.HostPing;
        return ping > 0 ? ping / 2000F : 0F;
    }

    /// <summary>Waits for the begin, shows the countdown, then starts the net-driven clock.</summary>
    private void UpdateStart()
    {
        if (started) return;
        if (lobby.Hosting) UpdateStartHost();
        if (!begun)
        {
            // The notice is redrawn about once a second unless the loading screen is waiting
            // instead.
            if (!LoadingScreenWaits && Time.unscaledTime - lastNotice >= 1F)   // the waiting notice, redrawn
            {
                lastNotice = Time.unscaledTime;
                TimedOverlays.ShowInGameMessage("WAITING FOR PLAYERS", 1, 0x10F, 200);
            }
            return;
        }
        float remaining = countdownEnd - Time.unscaledTime;
        if (remaining > 0F)
        {
            // Rounded up, so 2.3 s left shows 3 and the last number stays until zero.
            int number = Mathf.CeilToInt(remaining);
            if (number != shownCount)
            {
                shownCount = number;
                TimedOverlays.ShowInGameMessage(number.ToString(), 1, MaxFireAge, 200);
            }
            return;
        }
        started = true;
        for (int slot = 0; slot < s_slotPlayers.Length && slot < 8; slot++)
        {
            MechOfSlot(slot)?.RememberMechSegments();
        }
        // Each slot's last start is its own, so a first respawn never picks it again.
        for (int i = 0; i < 8; i++) lastSpawn[i] = i;
        // The clock is rebased to now before the hold lifts, so the waiting time isn't simulated
        // in one burst.
        SimClock.JumpTo(SimClock.Current);
        SimClock.Held = false;
    }

    private void BeforeStep()
    {
        step++;
        if (lobby.Hosting) HostBeforeStep();
        else ClientBeforeStep();
    }

    private void AfterStep()
    {
        if (lobby.Hosting)
        {
            // States go out before this step's pose is kept; both describe the step just
            // simulated.
            SendStates();
            SoccerMatch.HostAfterStep();
            KeepHostPoses();
            if (fires.Count > 0) lobby.SendMatchEvent(FireMessage());
            fires.Clear();
            CollectLocks();
            if (lockChanges.Count > 0) lobby.SendMatchEvent(LockMessage());
            lockChanges.Clear();
            // Damage states must be added before the damage message is built, so they travel with
            // the same step's events.
            AddDamageStates();   // folds this step's damage into state blocks
            if (damageEvents.Count > 0) lobby.SendMatchEvent(DamageMessage());   // every client replays this step's damage
            damageEvents.Clear();
            // Scores go last, once this step's kills are in the matrix; the existing comment says
            // so, and moving it earlier delays a kill's score by one step.
            SendScores();        // last: this step's kills are in the matrix
            ShowDestroyed();
            return;
        }
        ShowDestroyed();
        CollectLocks();
        if (lockChanges.Count > 0 && !spectator) lobby.SendMatchEvent(LockMessage());
        lockChanges.Clear();
        var mechs = new MechPilot.NetHistory[netMechs.Count];
        for (int i = 0; i < netMechs.Count; i++)
        {
            if (netMechs[i] != null && netMechs[i].NetMoves) mechs[i] = netMechs[i].CaptureHistory();
        }
        history[step] = (SimClock.Current, mechs);
        history.Remove(step - KeepPredictions);
    }

    private void HostBeforeStep()
    {
        for (int slot = 0; slot < s_slotPlayers.Length && slot < 8; slot++)
        {
            if (slot == lobby.LocalSlot) continue;
            MechPilot mech = MechOfSlot(slot);
            if (mech == null) continue;
            if (outSlots[slot])
            {
                // An out slot's mech is made to self-destruct once, then left alone.
                if (!outDone[slot]) mech.ForceSelfDestruct();
                outDone[slot] = true;
                continue;
            }
            Queue<(int step, PilotInput input)> queue = inputs[slot];
            PilotInput input = null;
            // Queue example: with 5 inputs waiting, 3 are dequeued and their commands salvaged,
            // the 4th is applied with those commands in front, and the 5th waits for the next
            // step.
            if (queue != null && queue.Count > 0)
            {
                // Inputs beyond the queue limit are dropped, but their commands are carried onto
                // the input applied now, so every command reaches the mech exactly once.
                var salvaged = new List<(PilotCommand, int)>();
                while (queue.Count > MaxQueuedInputs)
                {
                    salvaged.AddRange(queue.Dequeue().input.Commands);
                }
                (int ackedStep, PilotInput fresh) = queue.Dequeue();
                fresh.Commands.InsertRange(0, salvaged);
                input = fresh;
                // The ack echoes the client step just applied. The client uses it to choose where
                // its rollback starts.
                acked[slot] = ackedStep;
                // Only the command-free copy is held. A step with no new input repeats the axes
                // and buttons but never re-fires a command.
                lastInput[slot] = fresh.WithoutCommands();
            }
            else input = lastInput[slot];
            input?.ApplyTo(mech);
        }
    }

    private void OnClientInput(int p_slot, NetProtocol.Reader p_r)
    {
        if (p_slot < 0 || p_slot >= 8 || outSlots[p_slot]) return;   // not a competitor / not playing: ignore
        int count = p_r.U8();
        var arrived = new List<(int step, PilotInput input)>();
        // At most InputRedundancy entries are read, however many the count claims. Only steps
        // newer than the newest already queued are kept, so the repeats of a resend never enqueue
        // twice.
        for (int i = 0; i < count && i < InputRedundancy; i++)
        {
            int stepNumber = (int)p_r.U32();
            PilotInput input = PilotInput.Read(p_r);
            if (!p_r.Ok) return;
            if (stepNumber > newestInput[p_slot]) arrived.Add((stepNumber, input));
        }
        // Entries arrive newest first, so they are sorted ascending. This keeps the queue oldest
        // first and leaves newestInput at the largest step.
        arrived.Sort((a, b) => a.step.CompareTo(b.step));
        inputs[p_slot] ??= new Queue<(int, PilotInput)>();
        foreach ((int stepNumber, PilotInput input) in arrived)
        {
            inputs[p_slot].Enqueue((stepNumber, input));
            newestInput[p_slot] = stepNumber;
        }
    }

    private byte[] StatesMessage(bool p_all)
    {
        return StatesMessage(CollectStates(p_all), 0);
    }

    /// <summary>Host: this step's states to every client, each with its own input ack.</summary>
    private void SendStates()
    {
        var changed = CollectStates(false);
        for (int slot = 0; slot < lobby.Match.Count && slot < 8; slot++)
        {
            if (slot != lobby.LocalSlot) lobby.SendUnreliableToSlot(slot, StatesMessage(changed, acked[slot]));
        }
    }

    private byte[] StatesMessage(List<(MechPilot, MechPilot.NetState, PilotInput)> p_mechs, int p_ack)
    {
        var writer = new NetProtocol.Writer(NetProtocol.PeerMsg.MechState)
            .U32((uint)step).U32((uint)p_ack).U8(p_mechs.Count);
        foreach ((MechPilot mech, MechPilot.NetState state, PilotInput input) in p_mechs)
        {
            // Net ids are the same on host and clients, so this index finds the same mech on every
            // build.
            writer.U8(netMechs.IndexOf(mech));
            state.Write(writer);
            input.Write(writer);
        }
        return writer.ToArray();
    }

    /// <summary>Per moving mech: its state and input when they changed lately, and regularly anyway.</summary>
    private List<(MechPilot, MechPilot.NetState, PilotInput)> CollectStates(bool p_all)
    {
        var result = new List<(MechPilot, MechPilot.NetState, PilotInput)>();
        foreach (MechPilot mech in Combat.Mechs)
        {
            if (mech == null || !mech.NetMoves) continue;
            int pilot = mech.Player.Index;
            MechPilot.NetState state = mech.CaptureNetState();
            PilotInput input = PilotInput.Of(mech.Steering);
            // A mix of the four axes with powers of 31. Comparing the mix against the last one
            // sent stands in for comparing each axis.
            int axes = input.AxisValues[0] ^ input.AxisValues[1] * 31 ^ input.AxisValues[2] * 961
                ^ input.AxisValues[3] * 29791;
            int changedAt = step;
            if (sentStates.TryGetValue(pilot, out var previous)
                && previous.state.SameAs(state) && previous.buttons == input.ButtonBits && previous.axes == axes)
            {
                // Unchanged state keeps the step it last changed at, so the three-step burst after
                // a change is not restarted.
                changedAt = previous.changed;
            }
            sentStates[pilot] = (state, input.ButtonBits, axes, changedAt);
            // A mech goes out for SendAfterChange steps after any change, and otherwise every
            // RefreshSteps steps. Adding the pilot staggers refreshes, so pilot 3 goes out at
            // steps 7, 17, 27 and pilot 4 at 6, 16, 26.
            if (p_all || step - changedAt < SendAfterChange || (step + pilot) % RefreshSteps == 0)
            {
                result.Add((mech, state, input));
            }
        }
        return result;
    }

    private void OnStates(NetProtocol.Reader p_r)
    {
        int stateStep = (int)p_r.U32();
        int ack = (int)p_r.U32();
        int count = p_r.U8();
        for (int i = 0; i < count; i++)
        {
            int pilot = p_r.U8();
            MechPilot.NetState state = MechPilot.NetState.Read(p_r);
            PilotInput input = PilotInput.Read(p_r);
            if (!p_r.Ok) return;
            // Before tick 0 there is no history to replay against, so the state lands immediately.
            if (!started) MechOfNetId(pilot)?.ApplyNetState(state);   // no simulation to hold it for: now
            else if (received.TryGetValue(pilot, out var held) && held.step >= stateStep) continue;
            else if (appliedHostStep.TryGetValue(pilot, out int applied) && applied >= stateStep) continue;  // stale
            else received[pilot] = (stateStep, ack, state, input);
        }
    }

    /// <summary>
    /// One client step: send our input (and fires), then apply the host's states, replaying the
    /// corrected mechs from the step the host had heard from us.
    /// </summary>
    private void ClientBeforeStep()
    {
        InputMap.Tick();
        MechPilot own = spectator ? null : Combat.LocalMech;
        if (own != null) SendInput(PilotInput.Capture(own));
        // A client's fires are recorded while the previous step is simulated and only go out here.
        // FireMessage therefore adds one step's 18 ticks to their age.
        if (fires.Count > 0 && own != null) lobby.SendMatchEvent(FireMessage());   // shots are events: they ride the wire
        fires.Clear();
        Rollback(own);
        // States are held only until this step's rollback, and each step starts with an empty set.
        received.Clear();
    }

    /// <summary>
    /// Replays every corrected mech from the client step the host had applied when it sent the
    /// state. A correction for step N is applied to that step's recorded pose and simulated forward
    /// to the step before this one. Other mechs stay as they are, and only the corrected ones are
    /// resimulated.
    /// </summary>
    private void Rollback(MechPilot p_own)
    {
        if (received.Count == 0) return;
        var correct = new List<(int from, MechPilot mech, MechPilot.NetState state)>();
        foreach (var (pilot, info) in received)
        {
            appliedHostStep[pilot] = info.step;
            MechPilot mech = MechOfNetId(pilot);
            if (mech == null) continue;
            if (mech != p_own) info.input.ApplyTo(mech);
            // The host's ack is the newest step of ours it had applied. The ack is usable only
            // while it is past zero, behind the current step and still in history; otherwise the
            // state lands at once with no replay.
            if (info.sent > 0 && info.sent < step && history.ContainsKey(info.sent)) correct.Add((info.sent, mech, info.state));
            else mech.ApplyNetState(info.state);
        }
        if (correct.Count == 0) return;
        // Sorted so one pass from the earliest correction reaches each later one at its own step.
        // For example, corrections at steps 40 and 42 with step 45 now replay 40 to 44 and join
        // the second mech in at 42.
        correct.Sort((a, b) => a.from.CompareTo(b.from));
        int from = correct[0].from;
        // The replay stops at step - 1 without simulating it, because the current step runs after
        // BeforeStep returns.
        int now = step - 1;   // the current step is simulated after this
        // Inputs as they stand now are captured first, so each replayed mech gets its live
        // commands back once the replay ends.
        var current = new MechPilot.NetHistory[netMechs.Count];
        for (int i = 0; i < netMechs.Count; i++)
        {
            if (netMechs[i] != null && netMechs[i].NetMoves) current[i] = netMechs[i].CaptureHistory();
        }
        var replays = new HashSet<MechPilot>();
        int nextCorrection = 0;
        int displayClock = SimClock.Current;
        MechPilot.Resimulating = true;   // no effects for replays the player already lived
        try
        {
            for (int old = from; old <= now; old++)
            {
                // A gap in history ends the replay; any corrections it never reached are applied
                // directly below.
                if (!history.TryGetValue(old, out (int clock, MechPilot.NetHistory[] mechs) pose)) break;
                while (nextCorrection < correct.Count && correct[nextCorrection].from == old)
                {
                    (int _, MechPilot mech, MechPilot.NetState state) = correct[nextCorrection++];
                    mech.ApplyNetState(state);
                    // The ramp time is set to the recorded step's clock so smoothing starts where
                    // the replay does.
                    mech.SetNetRampTime(pose.clock);
                    replays.Add(mech);
                }
                if (old == now) break;
                // A step is 18 ticks, so a recorded step's clock plus 18 is the clock the
                // following step was simulated at.
                SimClock.SetStepClock(pose.clock + 18);
                foreach (MechPilot mech in replays)
                {
                    int slot = netMechs.IndexOf(mech);
                    // Each replayed step uses the inputs recorded for it, not today's, so the mech
                    // retraces what the player really did.
                    if (slot < pose.mechs.Length && pose.mechs[slot].Valid) mech.RestoreNetInputs(pose.mechs[slot]);
                }
                foreach (MechPilot mech in replays) mech.ResimulateStep();
                if (history.TryGetValue(old + 1, out (int clock, MechPilot.NetHistory[] mechs) next))
                {
                    foreach (MechPilot mech in replays)
                    {
                        int slot = netMechs.IndexOf(mech);
                        // The resimulated state overwrites the next step's history. A later
                        // correction that starts further on then replays from corrected ground.
                        if (slot < next.mechs.Length && next.mechs[slot].Valid) next.mechs[slot].State = mech.CaptureNetState();
                    }
                }
            }
        }
        finally
        {
            MechPilot.Resimulating = false;
            // The finally block always runs, so effects are re-enabled and the display clock
            // restored even if a resimulated step throws.
            SimClock.SetStepClock(displayClock);
        }
        foreach (MechPilot mech in replays)
        {
            int slot = netMechs.IndexOf(mech);
            if (slot < current.Length && current[slot].Valid) mech.RestoreNetInputs(current[slot]);
        }
        for (; nextCorrection < correct.Count; nextCorrection++)   // corrections the replay didn't reach
        {
            (int _, MechPilot mech, MechPilot.NetState state) = correct[nextCorrection];
            mech.ApplyNetState(state);
        }
    }

    private void SendInput(PilotInput p_input)
    {
        // Newest first and capped at InputRedundancy: each input is sent in four consecutive
        // messages, so it survives the loss of up to three of them.
        sent.Insert(0, (step, p_input));
        if (sent.Count > InputRedundancy) sent.RemoveAt(sent.Count - 1);
        var writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Input).U8(sent.Count);
        foreach ((int stepNumber, PilotInput input) in sent)
        {
            writer.U32((uint)stepNumber);
            input.Write(writer);
        }
        lobby.SendUnreliableToHost(writer.ToArray());
    }

    private void OnMatchEvent(int p_from, byte[] p_message)
    {
        // The first byte is the message kind, and the reader starts after it. Kinds meant only for
        // the other role are ignored.
        if (p_message.Length == 0) return;
        var r = new NetProtocol.Reader(p_message, 1, p_message.Length);
        switch ((NetProtocol.PeerMsg)p_message[0])
        {
            case NetProtocol.PeerMsg.Begin:
                if (!lobby.Hosting) OnBegin(r);
                break;
            case NetProtocol.PeerMsg.InWorld:
                if (lobby.Hosting) Arrived(p_from);
                break;
            case NetProtocol.PeerMsg.Input:
                if (lobby.Hosting) OnClientInput(p_from, r);
                break;
            case NetProtocol.PeerMsg.MechState:
                if (!lobby.Hosting) OnStates(r);
                break;
            case NetProtocol.PeerMsg.Fire:
                OnFire(p_from, r);
                break;
            case NetProtocol.PeerMsg.Lock:
                OnLock(p_from, r);
                break;
            case NetProtocol.PeerMsg.Damage:
                if (!lobby.Hosting) OnDamage(r);
                break;
            case NetProtocol.PeerMsg.Respawn:
                if (lobby.Hosting) HostRespawn(p_from);
                else OnRespawn(r);
                break;
            case NetProtocol.PeerMsg.Success:
                OnSuccess(p_from, r);
                break;
            case NetProtocol.PeerMsg.Score:
                if (!lobby.Hosting) OnScores(r);
                break;
            case NetProtocol.PeerMsg.SoccerBall:
                if (!lobby.Hosting) SoccerMatch.OnBall(r);
                break;
            case NetProtocol.PeerMsg.SoccerEvent:
                if (!lobby.Hosting) SoccerMatch.OnEvent(r);
                break;
        }
    }

    private void Update()
    {
        // Nothing to drive outside a networked match.
        if (!NetMatch.Active) return;
        // The lobby left the match: back out.
        if (lobby.State != NetLobby.Phase.InMatch) { NetMatch.Return(); return; }
        UpdateStart();
        // Our own mech's death marks it lost.
        MechPilot own = spectator ? null : Combat.LocalMech;
        // State 5 is excluded here; that case is handled elsewhere.
        if (started && own != null && !Debris.LocalMechLost && own.PowerState != 5)
        {
            if ((own.PlayerFlags & 6) != 0
                || own.PowerState == 4)
            {
                Debris.LocalMechLost = true;
            }
        }
        // Respawn requests read the space key directly, over a dead mech of ours.
        if (Regenerate && !spectator && Debris.LocalMechLost && SpacePressed())
        {
            RequestRespawn();
        }
        UpdateRespawnRequest();
    }

    private static bool SpacePressed()
    {
        foreach (InputDevice device in InputSystem.devices)
        {
            if (device is Keyboard keyboard && keyboard.spaceKey.wasPressedThisFrame) return true;
        }
        return false;
    }
}
