/*
 * Runs a computer pilot's decisions each simulation tick. UpdateAI first walks a null-terminated
 * rule list that CollectAIRules builds from up to three scripts for the current AI state. Each
 * rule pairs a sensor message (proximity, distance, reach, destroy, targetable) with a transition
 * (take, clear, push, pop, notify); the first rule whose sensor finds a target and whose
 * transition agrees changes state through SetAIState, and otherwise RunAIState runs the current
 * state's steering. Targets are 16-bit words: a class bit (nav 0x100, player 0x200, thing 0x400)
 * with an index in the low byte, while bits 0x2000 and 0x4000 mark categories that NextTarget
 * expands into concrete ids. Sensors repoint the shared Target at every candidate they test, so
 * UpdateAI finishes by re-aiming Target at the goal. LeaveAIState and EnterAIState handle flag
 * carry-over, nav points, power and reports around each change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
    /// AI states.
    public const int AiIdle = 0;
    public const int AiAvoid = 1;
    public const int AiTargetState = 2;
    public const int AiAttack = 3;
    public const int AiFlee = 4;
    public const int AiFollow = 5;
    public const int AiRecon = 6;
    public const int AiPatrol = 7;
    public const int AiGoDirect = 8;
    /// <summary>
    /// Value 9 has no named constant, but RunAIState sends it to the movement handler along with
    /// these states.
    /// </summary>
    public const int AiRest = 10;
    public const int AiShutdown = 11;
    public const int AiDead = 12;

    /// Target classes.
    public const int TargetNav = 0x100;
    public const int TargetPlayer = 0x200;
    public const int TargetThing = 0x400;
    /// <summary>
    /// Bit 0x2000 marks a single-result category (NextTarget yields one id, then -1), and bit
    /// 0x4000 marks an enumerating one such as TargetEnemy (0x4201) or TargetFriendly (0x4200).
    /// </summary>
    public const int TargetHome = TargetNav | 0x2000;
    public const int TargetRbAnchor = TargetNav | 0x2000 | 1;
    public const int TargetUser = TargetPlayer | 0x2000;
    public const int TargetMyLeader = TargetPlayer | 0x2001;
    public const int TargetMe = TargetPlayer | 0x2002;
    public const int TargetFriendly = TargetPlayer | 0x4000;
    public const int TargetEnemy = TargetPlayer | 0x4001;
    /// <summary>
    /// Static, so every pilot shares it; AiStateMove and EnterAIState reset it to the sim clock,
    /// and the moving states push it 181 ticks ahead.
    /// </summary>
    public static int AiStateTime;
    public static bool ValvatoCheat;
    public static bool ZombieCheat;
    public static bool LairdoCheat;

    // Rule-set assignment and evaluation stack.
    private int rulesBase;
    private int stackCount;
    /// <summary>
    /// Set on a leader when a wingman's notify transition posts to it; RunAIRules treats a rule
    /// with the same message and resolved target as fired, then clears the message.
    /// </summary>
    public int PostedMessage;
    public int PostedTarget;
    public int AiState;

    // GhostBearsLegacy skirmish personality.
    private ManeuverTable gblManeuvers;
    private bool gblGroupFire;
    /// <summary>
    /// AiTarget and AiGoal hold 16-bit target words and are read back through S16, so 0xFFFF
    /// compares as -1.
    /// </summary>
    public int AiTarget;
    public int AiGoal;
    public int AiValue;
    public int AiFlags;

    /// <summary>
    /// 1 only when the match has a pilot and this pilot's team is not the pilot's star.
    /// </summary>
    public int EngageAtWill;

    // Skill and per-pilot AI ranges.
    private int gunnery;
    private int piloting;
    private int nextFireTime;

    // Titanium personality.
    private int aiGroupMode;
    private int aiLockChance;

    // Merc personality.
    private bool mercsLeadAim;
    /// <summary>
    /// InitializeAI multiplies these by 100 so they share Target.Distance's scale, e.g. the default
    /// 250 becomes 25000.
    /// </summary>
    private int restAlertRange;
    private int alertRange;
    private int leashRange;

    private static Vector3Int s_segmentNormal;

    private const int RespawnGraceTicks = 362;
    private bool separating;
    private int collisionGraceUntil;
    private const int Gravity = 1940;
    private SceneModel world;
    private SceneModel.Player player;
    private LegacyMechAnimation animation;
    private TerrainHeight terrain;
    private Transform torso;
    private Transform pitchObj;
    private Transform firingObj;
    private int topSpeed;
    private int height;
    private int maxTorsoTwist;
    private Ramp torsoTwist;
    private Ramp speed;
    private Ramp turnRate;
    private Ramp torsoPitch;
    private Ramp throttle;
    private Ramp aimRange;
    private Ramp aimDistance;
    private long posX;
    private long posY;
    private long posZ;
    private int velX;
    private int velY;
    private int velZ;
    private int newVelX;
    private int newVelY;
    private int newVelZ;
    /// <summary>
    /// Headings are 16.16 fixed-point degrees: 360 degrees is 23592960 (360 × 65536) and 180
    /// degrees is 11796480.
    /// </summary>
    private int heading;
    private int sinHeading;
    private bool onGround;
    private int recenterLastHeading;
    private int powerState;
    private int stateTime;
    private int powerRequest;
    private bool jettisonRequested;
    private bool toggleMascRequested;
    private bool punchInRequested;
    private bool overrideShutdownRequested;
    private bool feetToTorso;
    private bool autoEject;
    private bool ejectStarted;
    private bool destroyedSeen;
    private bool wokeFromShutdown;
    private int lastSelectedWeapon;
    public bool ReticleTargeting;
    public CollisionShape PilotAimedShape;
    private bool renderPrevValid;
    private bool renderSnap;
    private int prevHeading;
    private int prevTwist;
    private int prevPitch;
    private int prevHeat;
    private int prevJumpFuel;
    private int prevSpeed;
    private int prevThrottle;
    private int prevAimRange;
    private int prevGround;
    private Vector3 prevObject;
    private Vector3Int prevVelocity;
    private int liveTwist;
    private int livePitch;
    private int liveTick;
    private bool liveRunning;
    public bool VoiceTransmitting;
    private bool fallSoundPlayed;
    private static bool s_collisionSoundPlayed;
    private Vector3Int groundNormal;
    private bool mascEngaged;
    public static bool InfiniteJumpFuel;
    private int lastMascRoll;
    private int jumpFuelRefillTicks;
    private static MaterialPropertyBlock s_block;

    // Maneuvers.
    public const int ManeuverStupid = 0;
    public const int ManeuverBehind = 1;
    public const int ManeuverAchick = 2;
    public const int ManeuverAsrp = 3;
    public const int ManeuverAjmpin = 4;
    public const int ManeuverAdfa = 5;
    public const int ManeuverKama = 6;
    public const int ManeuverWchick = 7;
    public const int ManeuverWbackp = 8;
    public const int ManeuverWpeek = 9;
    public const int ManeuverAvoid = 10;
    public const int ManeuverSprint = 11;
    public const int ManeuverCircle = 12;
    private int nextManeuver;
    private int maneuverEnd;
    private int maneuverTimer;
    private int maneuverParam;
    private int maneuverFlag;
    private CollisionShape avoidShape;
    private int nextAvoidCheck;
    private int avoidSide;
    private bool controlsJets;
    private int lastTargetDistance;
    private Remembered remembered;
    private static MaterialPropertyBlock s_noBlock;
    public bool AwaitHostPowerUp;
    public static bool Resimulating;
    private int pendingNetHeat;
    private bool volleyFirstShot;
    private static bool s_manualWeaponCycle;
    /// <summary>
    /// The methods below compare this against whole degrees, so it acts as a 45-degree band for
    /// steering and throttle easing.
    /// </summary>
    private const int FireSlackTicks = 45;
    private int lockJamUntil;
    private bool? innerSphere;

    private static bool GblAi { get { return MechWarriorGames.IsGhostBearsLegacy; } }

    /// <summary>
    /// Truncates to a signed or unsigned 16-bit value, e.g. S16(0xFFFF) is -1 and U16(-1) is 65535;
    /// this keeps ushort-sized target words and -1 sentinels comparable.
    /// </summary>
    private static int S16(int p_value) { return (short)p_value; }
    private static int U16(int p_value) { return (ushort)p_value; }

    /// Rule at p_index in this pilot's rule base.
    private AiRule Rule(int p_index)
    {
        // Reading past the end of the shared table returns null, which callers treat as the end of
        // the list.
        if (rulesBase + p_index >= s_aiRules.Length) { return null; }
        return s_aiRules[rulesBase + p_index];
    }

    /// Stores a rule at p_index in this pilot's rule base.
    private void SetRule(int p_index, AiRule p_rule)
    {
        // Writes past the end of the shared table are dropped without notice.
        if (rulesBase + p_index < s_aiRules.Length) { s_aiRules[rulesBase + p_index] = p_rule; }
    }

    /// Player instance by index.
    private SceneModel.Player PlayerAt(int p_index) { return Combat.PlayerOf(p_index); }

    /// Mech instance by index.
    private static MechPilot MechAt(int p_index) { return Combat.MechOf(p_index); }
    /// Brute-force AI; drives Steering bindings directly.
    private void UpdateAI()
    {
        // A networked client that follows the host takes this mech's moves from the host, so no
        // local AI runs.
        if (NetMatchDriver.FollowsHost) { return; }
        if (player.Ai == 1) { return; }
        if (AiState == AiDead) { return; }
        // The team leader issues its star orders every tick before its own rules run.
        if (world.TeamLeader(player.Team) == player.Index) { StarOrders.LeadStar(player.Team); }
        // Pilots with Ai values other than 2 run no rules; they only log a collision with a mech
        // that Combat.SideOf reports as side 1, as an attack through RecordAttack.
        if (player.Ai != 2)
        {
            if (CollisionTicks != 0 && CollidedWith != -1 && Combat.SideOf(player.Index, CollidedWith) == 1)
            {
                RecordAttack(player.Index, CollidedWith);
            }
            return;
        }
        // Zeroes throttle, turn, fire and all four jump-jet directions, so every rule-driven pilot
        // stands inert.
        if (ZombieCheat)
        {
            Steering["throttle"] = 0;
            Steering["turn"] = 0;
            Steering["weapon_fire"] = 0;
            Steering["jumpjet_fire_forward"] = 0;
            Steering["jumpjet_fire_backward"] = 0;
            Steering["jumpjet_fire_left"] = 0;
            Steering["jumpjet_fire_right"] = 0;
            return;
        }
        // When a rule fires, the state has just changed, so the new state's behavior first runs on
        // the next tick.
        if (!RunAIRules()) { RunAIState(AiState, AiTarget); }
        // Rules and sensors leave Target on whichever candidate they tested last; this re-aims it
        // at the goal for the rest of the tick.
        SetTarget(S16(AiGoal));
    }

    /// State-machine dispatcher for the AI states.
    private void RunAIState(int p_state, int p_target)
    {
        // Dead has no case, so nothing runs for it. Rest, Avoid and 9 reach AiStateMove's default
        // branch, which only sets a crawl throttle.
        switch (p_state)
        {
            case AiIdle:
            case AiShutdown:
                AiStateIdle();
                break;
            case AiAttack:
                AiStateAttack(p_target);
                break;
            case AiTargetState:
            case AiFlee:
            case AiFollow:
            case AiRecon:
            case AiPatrol:
            case AiGoDirect:
            case 9:
            case AiRest:
            case AiAvoid:
                AiStateMove(p_target);
                break;
        }
    }

    /// Walk the assigned script's rule base until a rule fires.
    private bool RunAIRules()
    {
        // TargetAttacker may switch this pilot into the target state before any rule is tested.
        int i = 0;
        bool posted = false;
        TargetAttacker();
        AiRule rule;
        while ((rule = Rule(i)) != null)
        {
            i++;
            // Target and Arg may be marker words (64 goal, 37 found, 42 current target); no sensor
            // has run yet, so 37 resolves to 0 here.
            int resolvedTarget = ResolveRuleTarget(rule.Target, S16(AiGoal), 0, S16(AiTarget));
            int resolvedArg = ResolveRuleTarget(U16(rule.Arg), S16(AiGoal), 0, S16(AiTarget));
            // A posted message counts as this rule firing without its sensor. The flag stays set
            // for the rest of this walk, so if this rule's transition declines, later rules are
            // also taken as fired.
            if (rule.Message == PostedMessage && PostedTarget == resolvedTarget)
            {
                posted = true;
                PostedMessage = 0;
            }
            // Only messages 1 to 7 run sensors. A nonzero result becomes the found target, so a
            // new-target marker 37 then resolves to it.
            if (posted || (rule.Message > 0 && rule.Message < 8 && (resolvedTarget = RunAIMessage(rule.Message, resolvedTarget, resolvedArg)) != 0))
            {
                // Pop and notify return false, so their rules change no state here and the walk
                // goes on; pop has already restored the saved state itself.
                if (RunAITransition(rule.Transition, rule))
                {
                    SetAIState(rule.NewState, ResolveRuleTarget(U16(rule.NewTarget), S16(AiGoal), resolvedTarget, S16(AiTarget)), false);
                    return true;
                }
            }
        }
        return false;
    }

    /// Script sensor dispatch.
    private int RunAIMessage(int p_message, int p_target, int p_arg)
    {
        // Message 4 fires whenever the resolved target word is nonzero. Message 5 and unknown
        // values return 0 and never fire.
        switch (p_message)
        {
            case 1:
                return AiMessageProx(p_target, p_arg);
            case 2:
                return AiMessageDist(p_target, p_arg);
            case 3:
                return AiMessageReach(p_target, p_arg);
            case 4:
                return S16(p_target);
            case 6:
                return AiMessageDestroy(p_target);
            case 7:
                return AiMessageTargetable(p_target, p_arg);
            default:
                return 0;
        }
    }

    /// Script action dispatch.
    private bool RunAITransition(int p_transition, AiRule p_rule)
    {
        // Returning true lets the rule's own state change run; unknown transition codes block the
        // rule.
        switch (p_transition)
        {
            case 0:
                return true;
            case 1:
                stackCount = 0;
                return true;
            case 2:
                return AiTransitionPush();
            case 3:
                return AiTransitionPop();
            case 4:
                return AiTransitionNotify(p_rule);
            default:
                return false;
        }
    }

    /// Build the active rule base from the assigned scripts.
    private void CollectAIRules()
    {
        // Terminating the list first leaves it empty when no script has rules for the current
        // state.
        SetRule(0, null);
        // Slots are walked from 2 down to 0. A rule whose Target and Message match one already
        // collected is skipped, so a higher slot's rule wins over a lower slot's.
        for (int j = 2; j >= 0; j--)
        {
            AiScripts.Script script = ruleSets[j];
            if (script != null)
            {
                int index = 0;
                // Word 0 counts the (state, rule count) pairs that follow. rulesIndex adds up the
                // counts of the pairs before the match, giving the index of the matching state's
                // first rule.
                int count = script.Word(index); index++;
                int rulesIndex = 0, rulesCount = 0;
                bool found = false;
                while (count-- > 0)
                {
                    found = script.Word(index) == AiState;
                    if (found) { rulesCount = script.Word(index + 1); break; }
                    rulesIndex += script.Word(index + 1);
                    index += 2;
                }
                if (found)
                {
                    // Rule data follows the header in the same units as the 12-per-rule stride: 2
                    // for the count word and 4 per pair. For 3 pairs with the match third and
                    // prior counts 2 and 5, the offset is 3*4+2+7*12 = 98.
                    int offset = S16(script.Word(0) * 4 + 2 + rulesIndex * 12);
                    for (int rule = 0; rule < rulesCount; rule++)
                    {
                        AiRule candidate = script.RuleAt(offset + rule * 12);
                        // A missing rule or message 0 ends this state's rules early.
                        if (candidate == null || candidate.Message == 0) { break; }
                        int k = 0;
                        bool existing = false;
                        // The duplicate scan runs to the terminator, so k ends on it; the new rule
                        // goes there and a fresh null is written after it.
                        while (!existing && Rule(k) != null)
                        {
                            if (Rule(k).Target == candidate.Target && Rule(k).Message == candidate.Message) { existing = true; }
                            k++;
                        }
                        if (!existing) { SetRule(k, candidate); SetRule(k + 1, null); }
                    }
                }
            }
        }

    }

    /// Sets up the AI state, skills and personality of this pilot.
    private void InitializeAI()
    {
        // For example, player 3 uses rule entries 18 through 23.
        rulesBase = player.Index * 6;
        AiState = AiIdle;
        // 4096 sets bit 0x1000, which EnterAIState tests to decide whether to drop an anchor nav
        // when a patrol turns into targeting.
        Nav = 4096;
        ResetAI();
        EngageAtWill = (Combat.HasPilot && !Combat.IsPilotStar(player.Team)) ? 1 : 0;
        if (player.Ai == 2)
        {
            // Script 0 goes into slot 0; SetAIScript chooses the leader or wingman variant against
            // the team leader's index.
            SetAIScript(0, 0, world.TeamLeader(player.Team));
            // Parameters are bytes. Gunnery and piloting read them as signed with 0 meaning 1, and
            // each range uses 250 for 0.
            gunnery = (sbyte)player.AiParams[0];
            if (gunnery == 0) { gunnery = 1; }
            leashRange = player.AiParams[1];
            if (leashRange == 0) { leashRange = 250; }
            restAlertRange = player.AiParams[2];
            if (restAlertRange == 0) { restAlertRange = 250; }
            alertRange = player.AiParams[3];
            if (alertRange == 0) { alertRange = 250; }
            piloting = (sbyte)player.AiParams[4];
            if (piloting == 0) { piloting = 1; }
            // Titanium voice slot (param 7) picks the squad communicator.
            if (GameEditions.IsTitanium(GameFiles.Edition))
            {
                SceneModel.Player localPilot = Combat.PlayerOf(Combat.LocalPlayerId);
                if (localPilot != null && localPilot.Team == player.Team)
                {
                    StarOrders.SetSquadVoice(player.Slot, player.AiParams[7]);
                }
            }
            // The personality fields are cleared before the optional edition setups, so a pilot
            // that takes none of them keeps no earlier values.
            gblManeuvers = null;
            gblAvoidRange = 0;
            gblGroupFire = false;
            mercsAvoidRange = 0;
            mercsLeadAim = false;
            if (GblAi)
            {
                // A gunnery byte from 100 to 199 selects a personality instead of a skill, e.g.
                // 102 picks entry 2 and forces both skills to 1; values past the table end are
                // ignored.
                int word = player.AiParams[0] & 0xFF;
                if (word >= 100 && word < 200 && word % 100 < GblPersonalities.Length)
                {
                    (ManeuverTable maneuverTable, int avoidRange, bool groupFire) gbl = GblPersonalities[word % 100];
                    gunnery = 1;
                    piloting = 1;
                    gblAvoidRange = gbl.avoidRange;
                    gblManeuvers = gbl.maneuverTable;
                    if (gbl.groupFire)
                    {
                        gblGroupFire = true;
                        // Mechs with one or two weapons put every weapon into group 0; group 0 is
                        // selected whatever the weapon count.
                        if (Config != null && Config.WeaponCount > 0 && Config.WeaponCount < 3)
                        {
                            for (int w = 0; w < Config.WeaponCount; w++) { SetWeaponGroup(w, 0); }
                        }
                        SelectWeaponGroup(0);
                    }
                }
            }
            // This comes after every override, so the default gunnery of 1 becomes 2.
            gunnery = (sbyte)(gunnery + 1);
            leashRange *= 100;
            restAlertRange *= 100;
            alertRange *= 100;
            if (WeaponDef.Titanium)
            {
                // An index past either personality table falls back to entry 0.
                int personality = player.AiParams[6] & 0xFF;
                (int groupMode, int heatTenths, int lockChance) titanium = TitaniumPersonalities[personality < TitaniumPersonalities.Length ? personality : 0];
                aiGroupMode = titanium.groupMode;
                // The limit is heatTenths/100 of 65, e.g. 80 gives 52; 65 is also the heat level
                // above which GetApproachThrottle halves throttle.
                aiHeatLimit = (int)((titanium.heatTenths / 100.0) * 65.0);
                aiLockChance = titanium.lockChance;
                if (WeaponDef.Mercs)
                {
                    (int avoidRange, bool leadAim) merc = MercsPersonalities[personality < MercsPersonalities.Length ? personality : 0];
                    mercsAvoidRange = merc.avoidRange;
                    mercsLeadAim = merc.leadAim;
                }
                if (aiGroupMode != 0) { SelectWeaponGroup(0); }
            }
        }

        // Maneuvers are set up for every pilot, whatever its Ai value.
        InitializeManeuvers();
    }

    /// Clears the AI state, scripts and rule base.
    public void ResetAI()
    {
        // Leaving first runs the old state's cleanup (nav release, maneuver end, reports) while
        // AiState still names it.
        LeaveAIState();
        AiTarget = 0;
        AiGoal = 0;
        AiFlags = 0;
        // Rule-driven pilots reset into Dead, and UpdateAI does nothing for them until their state
        // is changed.
        AiState = player.Ai == 2 ? AiDead : AiIdle;
        // With all three slots cleared, CollectAIRules below leaves the rule list empty.
        for (int i = 0; i < 3; i++) { SetAIScript(i, -1, 0); }
        SetRule(0, null);
        stackCount = 0;
        PostedMessage = 0;
        nextFireTime = 0;
        ReleaseAnchorNav();
        CollectAIRules();
    }

    /// Leaders run script index 0; wingmen run index 1.
    public void SetAIScript(int p_slot, int p_script, int p_leader)
    {
        // Script -1 empties the slot, and so does nothing more.
        if (p_script == -1) { ruleSets[p_slot] = null; return; }
        int index = (player.Index == p_leader) ? 0 : 1;
        // For Type 7 the slot keeps whatever it held before.
        if (Type == 7) { return; }
        ruleSets[p_slot] = AiScripts.Get(AiScripts.ScriptFor(Type, p_script, index));
    }

    /// Pick up a new attacker.
    private void TargetAttacker()
    {
        // Flag bit 1, set on entering Flee or Shutdown, stops retargeting onto attackers.
        if ((AiFlags & 1) != 0) { return; }
        // FindAttacker returns 0xFFFF when nobody is attacking, which S16 turns into -1.
        int attacker = S16(FindAttacker());
        if (attacker != -1)
        {
            // A direct run to this pilot's own nav, or an ongoing engagement of this very
            // attacker, is not interrupted.
            if (AiGoal == Nav && AiState == AiGoDirect) { return; }
            if ((AiState == AiTargetState || AiState == AiAttack) && AiGoal == U16(attacker)) { return; }
            // If a squadmate already holds this attacker, a holder with flag 64 keeps it and this
            // pilot stays put; otherwise the holder is sent idle and this pilot takes over.
            MechPilot holder = FindNearestTarget(attacker, -3, out int nearest, out int best);
            if (holder != null)
            {
                if ((holder.AiFlags & 64) != 0) { attacker = -1; }
                else { holder.SetAIState(AiIdle, 0, false); }
            }
            if (attacker != -1)
            {
                SetAIState(AiTargetState, attacker, true);
            }
        }
    }

    /// Enemy attacking this mech.
    private int FindAttacker()
    {
        // Returns the first mech in index order that is attacking with this player as its goal, is
        // not on the same side and has PlayerFlags bits 2 and 4 clear, e.g. player 5 gives 0x205.
        int me = player.Index;
        for (int index = 0; index < Combat.PlayerCount; index++)
        {
            MechPilot mech = MechAt(index);
            if (mech != null && (mech.PlayerFlags & 6) == 0
                && mech.AiGoal == U16(me | TargetPlayer) && !world.OnSameSide(mech.player.Index, me) && mech.AiState == AiAttack)
            {
                return mech.player.Index | TargetPlayer;
            }
        }
        return 0xFFFF;
    }

    /// Substitute the current goal or target for the dynamic marker words.
    private static int ResolveRuleTarget(int p_value, int p_goal, int p_found, int p_target)
    {
        // Marker words: 64 becomes the goal, 37 the target the sensor found and 42 the current
        // target; any other value passes through sign-extended.
        int resolved = S16(p_value);
        if (p_value == 64) { resolved = p_goal; }
        else if (p_value == 37) { resolved = p_found; }
        else if (p_value == 42) { resolved = p_target; }
        return resolved;
    }

    /// Resolves a target category to a concrete target.
    private int ResolveTarget(int p_target)
    {
        // Words with no bits in 0xF000 are already concrete.
        if ((p_target & 0xF000) == 0) { return p_target; }
        FindNearestTarget(p_target, -3, out int boldest, out int bestest);
        if (AiState == AiTargetState)
        {
            if (boldest != 0) { return boldest; }
            if (!AiSpreadTargets) { return bestest; }
            return 0;
        }
        return bestest;
    }

    /// Nearest target of the category within range.
    private int AiMessageProx(int p_target, int p_arg)
    {
        int bestVal = -1;
        int next = -1;
        // -3 means no limit; otherwise the argument is scaled by 100, e.g. 50 becomes 5000.
        int range = (p_arg == -3) ? 100000000 : p_arg * 100;
        int dist = range;
        while ((next = NextTarget(p_target, next)) != -1)
        {
            // Skips targets IsTargetDone reports as finished and those SetTarget rejects. Target
            // is left on the last candidate tested.
            if (!IsTargetDone(next, 2) && SetTarget(next))
            {
                if (Target.Distance < dist) { dist = Target.Distance; bestVal = next; }
            }
        }
        // Only a target strictly inside the range counts; 0 means none.
        return (dist < range && bestVal != -1) ? S16(bestVal) : 0;
    }

    /// Farthest target of the category beyond range.
    private int AiMessageDist(int p_target, int p_arg)
    {
        int bestVal = -1;
        int next = -1;
        // Threshold markers: -3 is 0, -4 the leash range, -2 the alert range, 0 the target's
        // arrival range, and any other value is scaled by 100.
        int dist = p_arg == -3 ? 0 : p_arg == -4 ? leashRange : p_arg == -2 ? alertRange : p_arg == 0 ? GetTargetRange(p_target) : p_arg * 100;
        int currentDist = dist;
        while ((next = NextTarget(p_target, next)) != -1)
        {
            if (!IsTargetDone(next, 2) && SetTarget(next))
            {
                if (currentDist < Target.Distance) { currentDist = Target.Distance; bestVal = next; }
            }
        }
        // Returns the farthest candidate strictly beyond the threshold, e.g. with 25000 and
        // candidates at 20000 and 30000 it picks the one at 30000.
        return (dist < currentDist && bestVal != -1) ? S16(bestVal) : 0;
    }

    /// Target reached; nav targets advance the route.
    private int AiMessageReach(int p_target, int p_arg)
    {
        int reached;
        if (p_arg == 0)
        {
            // The arrival range is divided by 100 because AiMessageProx multiplies by 100 again,
            // e.g. a nav radius of 3000 becomes 30 and then 3000.
            reached = AiMessageProx(p_target, S16(GetTargetRange(p_target) / 100));
            if (reached != 0 && (p_target & 0x100) != 0)
            {
                // A reached anchor nav is released before the route advances.
                if (Nav == p_target) { ReleaseAnchorNav(); }
                if (AiState == AiPatrol)
                {
                    // Patrol route: advance past the reached waypoint.
                    AdvanceNavTarget(p_target);
                    // The patrol adopts the advanced Target as its current target; if that id
                    // still carries bit 0x1000, the route advances once more from the nav class.
                    AiTarget = U16(Target.Id);
                    if ((Target.Id & 4096) != 0) { AdvanceNavTarget(TargetNav); }
                }
                else
                {
                    AdvanceNavTarget(p_target);
                }
            }
        }
        else
        {
            reached = AiMessageProx(p_target, p_arg);
        }
        return reached;
    }

    /// Targetable enemy within range.
    private int AiMessageTargetable(int p_target, int p_arg)
    {
        // Flag bits 1 or 2 block this sensor.
        if ((AiFlags & 3) != 0) { return 0; }
        // -2 and -1 select the alert and rest-alert ranges and 0 the target's arrival range, each
        // turned back into hundreds for FindNearestTarget's range check.
        if (p_arg == -2) { p_arg = S16(alertRange / 100); }
        else if (p_arg == -1) { p_arg = S16(restAlertRange / 100); }
        else if (p_arg == 0) { p_arg = S16(GetTargetRange(p_target) / 100); }
        // The first out value (nearest unclaimed) goes into bestestTarget, so spreading picks an
        // unclaimed target and otherwise the nearest of all.
        FindNearestTarget(p_target, p_arg, out int bestestTarget, out int boldestTarget);
        return AiSpreadTargets ? bestestTarget : boldestTarget;
    }

    /// Target destroyed.
    private int AiMessageDestroy(int p_target)
    {
        // Fires when the target is finished; when the local player leads this team, lancemate
        // report 5 plays.
        if (IsTargetDone((ushort)p_target, 2))
        {
            if (world.TeamLeader(player.Team) == Combat.LocalPlayerId)
            {
                StarOrders.SayLancemateReport(5, player.Slot);
            }
        }
        else
        {
            p_target = 0;
        }
        return S16(p_target);
    }

    /// Nearest target and best target of a category; returns a squad member already attacking it.
    private MechPilot FindNearestTarget(int p_target, int p_arg, out int p_nearest, out int p_best)
    {
        MechPilot attacker = null;
        int nearestDist = 100000000;
        int target = -1;
        // Both outputs stay 0 when nothing qualifies.
        p_nearest = p_best = 0;
        List<MechPilot> teamMembers = StarOrders.GetTeamMembers(player.Team, true);
        // No team members, or no current objective, ends the search at once.
        if (teamMembers.Count == 0) { return null; }
        SceneModel.MissionObjective goalThing = world.CurrentObjectiveOf(player.Team);
        if (world.CurrentObjective(player.Team) == -1) { return null; }
        // When the current objective's type is 4, squadmates' claims are ignored below.
        int currentObjective = goalThing != null ? (ushort)goalThing.Type : 0;
        while ((target = NextTarget(p_target, target)) != -1)
        {
            bool nearestAssigned = false;
            if (!SetTarget(target)) { continue; }
            // p_best follows the nearest candidate of any kind. A nearer non-player candidate
            // becomes p_nearest at once.
            if (Target.Distance < nearestDist)
            {
                nearestDist = Target.Distance;
                p_best = target;
                nearestAssigned = true;
                if ((target & TargetPlayer) == 0) { p_nearest = target; }
            }
            // A player candidate that has just become nearest is checked against squadmates,
            // skipping this pilot, members with PlayerFlags 2, 4 or 16, and members whose goal is
            // a category. If one is attacking or targeting it, that member is kept as the result
            // and p_nearest is not moved.
            if ((target & TargetPlayer) != 0)
            {
                foreach (MechPilot squadMember in teamMembers)
                {
                    if (player.Index == squadMember.player.Index) { continue; }
                    if ((squadMember.PlayerFlags & 22) != 0) { continue; }
                    if ((squadMember.AiGoal & 0xF000) != 0) { continue; }
                    if (squadMember.AiGoal == U16(target) && (squadMember.AiState == AiAttack || squadMember.AiState == AiTargetState) && nearestAssigned && currentObjective != 4) { attacker = squadMember; nearestAssigned = false; break; }
                }
                if (nearestAssigned) { p_nearest = target; }
            }
        }
        // Both results are range-checked through AiMessageProx with p_arg, where -3 means
        // unlimited; this also leaves Target re-pointed.
        if (p_nearest != 0 && AiMessageProx(p_nearest, p_arg) == 0) { p_nearest = 0; }
        if (p_best != 0 && AiMessageProx(p_best, p_arg) == 0) { p_best = 0; }
        return attacker;
    }

    /// Next target of a category after p_previous; -1 when none is left.
    private int NextTarget(int p_target, int p_previous)
    {
        int result = -1;
        int index = player.Index;
        p_target = S16(p_target);
        // A concrete id without category bits is returned once; the next call, with the same low
        // 12 bits, returns -1, so loops over it run a single time.
        if ((p_target & 24576) == 0)
        {
            if ((p_target & 4095) == (p_previous & 4095)) { return -1; }
            return p_target;
        }
        // A single-result category stops after its first answer, while enumeration resumes from
        // the previous player's index.
        if (p_previous != -1)
        {
            if ((p_target & 8192) != 0) { return -1; }
            p_previous &= 255;
        }
        if ((p_target & TargetPlayer) != 0)
        {
            if ((p_target & 16384) != 0)
            {
                switch (p_target)
                {
                    // Enemies are players not on this pilot's side and whose side is not 2.
                    case TargetEnemy:
                        while (++p_previous < Combat.PlayerCount)
                        {
                            if (!world.OnSameSide(p_previous, index) && world.PlayerSide(p_previous) != 2)
                            {
                                result = p_previous;
                                break;
                            }
                        }
                        break;
                    // Friendlies are players whose team leader passes Combat.IsPilot, or side-0
                    // players when ValvatoCheat is set.
                    case TargetFriendly:
                        while (++p_previous < Combat.PlayerCount)
                        {
                            if (Combat.IsPilot(world.TeamLeader(PlayerAt(p_previous).Team)) || (ValvatoCheat && world.PlayerSide(p_previous) == 0))
                            {
                                result = p_previous;
                                break;
                            }
                        }
                        break;
                }
            }
            else
            {
                switch (p_target)
                {
                    case TargetUser: result = Combat.UserId; break;
                    case TargetMyLeader: result = world.TeamLeader(player.Team); break;
                    case TargetMe: result = player.Index; break;
                }
            }
        }
        else if ((p_target & TargetThing) == 0 && (p_target & TargetNav) != 0)
        {
            switch (p_target)
            {
                case TargetHome: result = S16(world.GetTeamHomeTarget(player.Team)); break;
                case TargetRbAnchor: result = S16(Nav); break;
            }
        }
        // A bare index takes the category's class bits, e.g. 0x4201 & 0xF00 is 0x200, so enemy 3
        // becomes 0x203.
        if (result != -1 && (result & 0xF00) == 0) { result = p_target & 3840 | result; }
        return S16(result);
    }

    private void AiStateIdle()
    {
        // Idle only clears the target distance.
        Target.Distance = 0;
    }

    /// Moves toward or away from the target in the movement states.
    private void AiStateMove(int p_target)
    {
        // The state code below reads Target's distance and heading, so Target is re-aimed at the
        // state's target first.
        SetTarget(S16(p_target));
        BrakeFall();
        int range = GetTargetRange(S16(p_target));
        // The moving states push this 181 ticks past now; the target state leaves it at now.
        AiStateTime = SimClock.Current;
        switch (AiState)
        {
            // When AvoidObstacles takes over steering, the bearing for weapons is computed without
            // steering toward the target.
            case AiTargetState:
                ClearAIFire();
                int avoidBearing;
                if (!AvoidObstacles())
                {
                    Steering["throttle"] = GetApproachThrottle(range);
                    avoidBearing = SteerToTarget();
                }
                else
                {
                    avoidBearing = GetTargetBearing();
                }
                RunAIWeapons(avoidBearing);
                break;
            case AiRecon:
            case AiPatrol:
            case AiGoDirect:
                SweepTorso();
                if (!AvoidObstacles())
                {
                    Steering["throttle"] = GetApproachThrottle(range);
                    SteerToTarget();
                }
                AiStateTime += 181;
                break;
            case AiFollow:
                SweepTorso();
                if (!AvoidObstacles())
                {
                    Steering["throttle"] = GetApproachThrottle(range);
                    SteerToTarget();
                }
                PlaceFormationNav();
                AiStateTime += 181;
                break;
            case AiFlee:
                // Flee turns the heading by 180 degrees (11796480) and runs at full throttle, away
                // from the target.
                Target.Heading = (Target.Heading + 11796480) % 23592960;
                if (!AvoidObstacles())
                {
                    Steering["throttle"] = TargetThing;
                    SteerToTarget();
                }
                AiStateTime += 181;
                break;
            default:
                if (player.Ai == 2)
                {
                    // 0x333 is 80% of 0x400, the largest throttle these methods set.
                    Steering["throttle"] = 0x333;
                }
                break;
        }
    }

    /// Attack state runs the current maneuver.
    private void AiStateAttack(int p_target)
    {
        // Fire is released each tick, and the maneuver may press it again.
        ClearAIFire();
        RunManeuver(p_target);
    }

    /// Releases the AI's fire controls.
    private void ClearAIFire()
    {
        Steering["weapon_fire"] = 0;
        // The group-fire binding is cleared only where group fire is used.
        if (WeaponDef.Titanium)
        {
            Steering["weapon_fire_group"] = 0;
        }
        else if (GblAi && gblGroupFire)
        {
            Steering["weapon_fire_group"] = 0;
        }
    }

    /// Saves the current state and goal on the stack.
    private bool AiTransitionPush()
    {
        // Only slot 0 is written, so the stack holds at most one saved state; another push
        // replaces it rather than growing.
        if (stackCount == 0)
        {
            stackStates[0] = AiState;
            stackTargets[0] = AiGoal;
            stackCount += 1;
        }
        else
        {
            stackStates[0] = AiState;
            stackTargets[0] = AiGoal;
        }
        return true;
    }

    private bool AiTransitionPop()
    {
        // An empty stack returns true so the rule's own state change applies; otherwise the saved
        // state is restored and false skips the rule's change.
        if (stackCount == 0) { return true; }
        stackCount -= 1;
        SetAIState(stackStates[stackCount], S16(stackTargets[stackCount]), false);
        return false;
    }

    private bool AiTransitionNotify(AiRule p_rule)
    {
        // Forwards the message to the team leader with the Target id left by the sensor; it always
        // returns false, so this pilot's state stays as it is.
        int leaderIndex = world.TeamLeader(player.Team);
        MechPilot leader = leaderIndex != -1 ? MechAt(leaderIndex) : null;
        if ((object)leader == null) { return false; }
        leader.PostAIMessage(p_rule.Message, (ushort)Target.Id, p_rule.Arg);
        return false;
    }

    /// Points the targeting at p_target.
    private bool SetTarget(int p_target)
    {
        // The id is stored before Targeting.UpdateTarget fills in distance and heading; false
        // means the target cannot be used.
        Target.Id = S16(p_target);
        return Targeting.UpdateTarget(this);
    }

    /// Arrival range for a target.
    private int GetTargetRange(int p_target)
    {
        int range;
        // The class comes from bits 0xF00, so a category such as TargetEnemy also gets the player
        // range of 10000.
        switch (p_target & 0xF00)
        {
            case TargetNav:
                int index = p_target & 255;
                range = (index < world.Navs.Count) ? world.Navs[index].Radius : 0;
                break;
            case TargetPlayer:
            case TargetThing:
                range = 10000;
                break;
            default:
                range = 100;
                break;
        }
        // Ranges below 100 are raised to 100.
        if (range < 100) { range = 100; }
        return range;
    }

    /// Throttle for closing on the target, eased while turning and halved when hot.
    private int GetApproachThrottle(int p_range)
    {
        int throttle;
        // Beyond twice the range gives full throttle, inside the range gives 0 and between gives
        // 0x333; e.g. range 10000 gives full at 25000, 0x333 at 15000 and 0 at 8000.
        if (p_range * 2L < Target.Distance) { throttle = TargetThing; }
        else if (Target.Distance < p_range) { throttle = 0; }
        else { throttle = 0x333; }
        int absTurn = System.Math.Abs(Steering["turn"]);
        // A hard turn eases throttle: a turn of 0x3333333 gives (67108864 - 35791394) >> 16 = 477,
        // never below 0x66.
        if (throttle != 0 && (absTurn >> 16) > FireSlackTicks)
        {
            throttle = (int)((1024L * 65536 - absTurn * 2L / 3) >> 16);
            if (throttle < 0x66) { throttle = 0x66; }
        }
        // Above heat 65 throttle is halved, and anything then under 0x66 becomes 0.
        if ((Heat >> 16) > 65) { throttle >>= 1; }
        if (throttle < 0x66) { throttle = 0; }
        return throttle;
    }

    private int AimTorsoPan(int p_angle, int p_delta)
    {
        // 11520 maps 360 degrees (23592960) to 2048, so ±180 degrees lands on the ±1024 clamp.
        return AddClamped(p_angle / 11520, p_delta * 2, true);
    }

    private int AimTorsoTilt(int p_delta)
    {
        return AddClamped(Target.Pitch / 3840, p_delta * 2, true);
    }

    private static int AddClamped(int p_value, int p_delta, bool p_sameSign)
    {
        // With p_sameSign the delta takes the value's sign (zero counts as positive), so the
        // result moves away from zero, e.g. -300 with 40 gives -340; it is then clamped to ±1024.
        if (p_sameSign && ((p_value < 0 ? -1 : 1) != (p_delta < 0 ? -1 : 1))) { p_delta = -p_delta; }
        p_value += p_delta;
        if (p_value > TargetThing) { p_value = TargetThing; }
        else if (p_value < -1024) { p_value = -1024; }
        return p_value;
    }

    /// Turns toward the target bearing, proportionally inside the slack angle.
    private int SteerToTarget()
    {
        int bearing = GetTargetBearing();
        // The integer degrees lie within ±180, so the modulo leaves them unchanged.
        int angle = (bearing >> 16) % 360;
        // Outside ±45 degrees the turn is full.
        if (angle > FireSlackTicks)
        {
            Steering["turn"] = 0x3333333;
        }
        else if (angle < -FireSlackTicks)
        {
            Steering["turn"] = -0x3333333;
        }
        else
        {
            // Inside, the turn scales with the angle as a 16.16 fraction, e.g. 15 degrees gives
            // 983040/45 = 21845, about a third of full turn. The returned bearing feeds
            // RunAIWeapons.
            int carry = angle << 16;
            carry /= FireSlackTicks;
            Steering["turn"] = FixedMul16(0x3333333L, carry);
        }
        return bearing;
    }

    /// Signed shortest-way difference between the target heading (the route heading on a Titanium autopilot route) and the current heading.
    private int GetTargetBearing()
    {
        int delta = ((TitaniumRoute && IsPilot && Autopilot != 0) ? Route.Heading : Target.Heading) - heading;
        // Wraps into ±180 degrees, e.g. target 350 and heading 10 give 340, then -20.
        if (delta > 11796480) { delta -= 23592960; }
        else if (delta < -11796480) { delta += 23592960; }
        return delta;
    }

    /// Whether a target is finished for the given check.
    public static bool IsTargetDone(int p_target, int p_check)
    {
        SceneModel world = Combat.World;
        int kind = p_target & 0xFF00;
        int index = p_target & 255;
        bool foundTarget = false;
        int status = 0;
        // Categories, unknown classes and indices past their list all count as done.
        if ((kind & 0xF000) != 0) { return true; }
        switch (kind)
        {
            case TargetPlayer:
                if (index < world.Players.Count) { status = world.Players[index].Flags; foundTarget = true; }
                break;
            case TargetThing:
                if (index < world.GameThings.Count) { status = world.GameThings[index].Flags; foundTarget = true; }
                break;
            case TargetNav:
                if (index < world.Navs.Count) { status = world.Navs[index].Flags; foundTarget = true; }
                break;
        }
        if (!foundTarget) { return true; }
        int check = 0;
        // Checks 1, 2, 4 and 4096 test status bit 4 and never finish a nav; checks 8 and 256 test
        // bit 32; any other check returns false.
        switch (p_check)
        {
            case 1:
            case 2:
            case 4:
            case 4096:
                if (kind == TargetNav) { return false; }
                check = 4; break;
            case 8:
            case 256:
                check = 32; break;
        }
        return (check & status) != 0;
    }

    /// Leaves the current AI state.
    private void LeaveAIState()
    {
        int oldFlags = 0;
        // Fire is released whatever the state.
        ClearAIFire();
        switch (AiState)
        {
            case AiPatrol:
                // Report 10 plays when the goal is complete and flag 16 is set; patrol nav points
                // are released either way.
                if (IsTargetDone(AiGoal, 4))
                {
                    if ((AiFlags & 16) != 0)
                    {
                        StarOrders.SayLancemateReport(10, player.Slot);
                    }
                }
                ReleaseNavPoints();
                break;
            case AiFollow:
                ReleaseNavPoints();
                break;
            case AiAttack:
                EndManeuver();
                Steering["turn"] = 0;
                Steering["torso_tilt"] = 0;
                Steering["torso_pan"] = 0;
                if (IsTargetDone(AiGoal, 8) && (AiFlags & 16) != 0)
                {
                    StarOrders.SayLancemateReport(10, player.Slot);
                }
                break;
            case AiRecon:
                if (IsTargetDone(AiGoal, 8) && (AiFlags & 16) != 0)
                {
                    StarOrders.SayLancemateReport(10, player.Slot);
                }
                break;
            case AiTargetState:
                // If the goal is still alive, every flag, bit 16 included, carries into the next
                // state; otherwise bit 16 is cleared below.
                if (!IsTargetDone(AiGoal, 2)) { oldFlags = AiFlags; }
                else if ((AiFlags & 16) != 0) { StarOrders.SayLancemateReport(10, player.Slot); }
                break;
        }
        AiFlags = S16(AiFlags & ~16);
        AiFlags = S16(AiFlags | oldFlags);
    }

    /// Enters a new AI state.
    private void EnterAIState(int p_state)
    {
        // The state is handled as unsigned here and stored signed at the end.
        p_state = U16(p_state);
        // Entering any state wakes a mech that was shut down (flag 16): the flag clears, power
        // state goes to 0 and the wake is recorded.
        if ((PlayerFlags & 16) != 0)
        {
            PlayerFlags &= ~16;
            PowerState = 0;
            wokeFromShutdown = true;
            if (SceneModel.InertDiagEnabled) UnityEngine.Debug.Log($"[InertDiag] #{player.Index} team {player.Team} wakes: AI state {AiState} -> {p_state} at mission time {SceneModel.MissionTime} objective {world.CurrentObjective(player.Team)}\n{Environment.StackTrace}");
        }
        // On the pilot's star, any state but attack keeps only flags 1 and 2.
        if (p_state != AiAttack && Combat.IsPilotStar(player.Team))
        {
            AiFlags &= 3;
        }
        switch (p_state)
        {
            case AiTargetState:
                // The first shot waits 0 to 9 steps of 22 ticks, i.e. up to 198 ticks.
                nextFireTime = SimRandom.RandomIntBelow(10) * 22 + SimClock.Current;
                int teamLeader = world.TeamLeader(Combat.IsPilot(player.Team) ? 0 : 1);
                // When a patrol whose Nav still carries 0x1000 turns into targeting, a nav owned
                // by this player is dropped at its position and becomes Nav, the anchor that
                // TargetRbAnchor resolves to.
                if (teamLeader != 0 && AiState == AiPatrol && (Nav & 0x1000) != 0)
                {
                    int targetNav = world.AddNavPoint(player.Index, (int)posX, (int)posY, (int)posZ);
                    if (targetNav != -1)
                    {
                        world.Navs[targetNav].Flags |= 1;
                        world.Navs[targetNav].Owner = player.Index | TargetPlayer;
                        Nav = targetNav | TargetNav;
                    }
                }
                break;
            case AiFlee:
                // Replaces all flags with 1, which also stops TargetAttacker.
                AiFlags = 1;
                break;
            case AiFollow:
                PlaceFormationNav();
                break;
            case AiPatrol:
                PlacePatrolNavs();
                break;
            case AiShutdown:
                // Shutdown also blocks retargeting; both it and rest set flag 16, which the wake
                // code above clears, and power bits 3.
                AiFlags = 1;
                PlayerFlags |= 16;
                PowerState |= 3;
                Steering["throttle"] = 0;
                Target.Distance = 0;
                break;
            case AiRest:
                PlayerFlags |= 16;
                PowerState |= 3;
                Steering["throttle"] = 0;
                Target.Distance = 0;
                break;
            case AiIdle:
                Steering["throttle"] = 0;
                Target.Distance = 0;
                break;
        }
        // Time and state are stored last so the cases above still see the previous AiState.
        AiStateTime = SimClock.Current;
        AiState = S16(p_state);
    }
}
