using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A star's command: who leads each team, the leader's hold on its mates, the orders of the command computer and
/// the lancemates' spoken reports.
/// <para>The command computer's orders (SimMenus) are AI states: 2 attack my target, 3 engage at will, 5 join
/// formation, 7 defend my target, 8 disengage, 11 shutdown; point 0 orders the whole star, points 1 to 4 the mate
/// in that slot. An order travels as the leader's pilot command (PilotCommand.StarOrder: the order in the low
/// byte, the point above it) so that every machine of a net match runs it in the same step (RunOrderFor).</para>
/// </summary>
public static class StarOrders
{
    /// <summary>The voice set each star slot speaks with: the generic lancemate, or a squad voice on Titanium.</summary>
    private const string GenericVoice = "GENE";

    /// <summary>Titanium's squad voices, by the GPS record's voice parameter.</summary>
    private static readonly string[] SquadVoices =
    {
        "APAC", "CALI", "COLL", "DOBE", "HUSK", "IROQ", "NAVA", "OSAG", "PERS", "SHEP", "SIAM", "SIOU", "TABB", "TERR",
    };

    private static readonly string[] s_voices = new string[8];

    /// <summary>The leader each team had when its leader last led.</summary>
    private static readonly Dictionary<int, int> s_leaders = new Dictionary<int, int>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        for (int i = 0; i < s_voices.Length; i++)
        {
            s_voices[i] = null;
        }
        s_leaders.Clear();
    }

    /// <summary>The mission's start: each team without a living leader gets one, then every AI unit, asleep
    /// since ResetAI, wakes idle and takes up its script.</summary>
    public static void FirstAI()
    {
        SceneModel world = Combat.World;
        if (world == null)
        {
            return;
        }
        s_leaders.Clear();
        HashSet<int> teams = new HashSet<int>();
        foreach (MechPilot mech in Combat.Mechs)
        {
            int team = mech != null ? mech.Player.Team : -1;
            if (mech != null && teams.Add(team) && !Living(Combat.MechOf(world.TeamLeader(team))))
            {
                int leader = world.TeamLeader(team);
                RetargetGoals(team, leader, ChooseTeamLeader(team));
            }
        }
        foreach (MechPilot mech in Combat.Mechs)
        {
            if (mech != null && mech.Player.Ai == 2 && mech.AiState == MechPilot.AiDead && Living(mech))
            {
                mech.SetAIState(MechPilot.AiIdle, 0, false);
            }
        }
    }

    /// <summary>A new leader for the team: one of this program's pilots when one is on it, else the living mech in
    /// the lowest slot. The team keeps it; -1 when nobody on the team is left.</summary>
    public static int ChooseTeamLeader(int p_team)
    {
        SceneModel world = Combat.World;
        MechPilot chosen = null;
        foreach (MechPilot mech in GetTeamMembers(p_team, true))
        {
            if (!Living(mech))
            {
                continue;
            }
            if (chosen == null || (mech.IsPilot && !chosen.IsPilot) ||
                (mech.IsPilot == chosen.IsPilot && mech.Player.Slot < chosen.Player.Slot))
            {
                chosen = mech;
            }
        }
        int leader = chosen != null ? chosen.Player.Index : -1;
        world.SetTeamLeader(p_team, leader);
        return leader;
    }

    /// <summary>After a change of leader: the AI units of the team take the leader's or the wingman's script, the
    /// new leader stops following, and those that followed the old leader follow the new one.</summary>
    public static void RetargetGoals(int p_team, int p_oldLeader, int p_newLeader)
    {
        if (p_newLeader == -1)
        {
            return;
        }
        foreach (MechPilot mech in GetTeamMembers(p_team, false))
        {
            if (mech.Player.Ai != 2 || !Living(mech))
            {
                continue;
            }
            mech.SetAIScript(0, 0, p_newLeader);
            bool following = mech.AiState == MechPilot.AiFollow || mech.AiGoal == (p_oldLeader | MechPilot.TargetPlayer);
            if (!following)
            {
                mech.SetAIState(mech.AiState, (short)mech.AiGoal, false);   // the rules of the new script
            }
            else if (mech.Player.Index == p_newLeader)
            {
                mech.SetAIState(MechPilot.AiIdle, 0, false);
            }
            else
            {
                mech.SetAIState(MechPilot.AiFollow, MechPilot.TargetMyLeader, false);
            }
        }
    }

    /// <summary>Run each step for the team's leader: a new leader (the model hands a fallen leader's star to the
    /// next living mech) takes the star up; mates left to engage at will that are following the leader take on the
    /// mech the leader attacks.</summary>
    public static void LeadStar(int p_team)
    {
        int index = Combat.World.TeamLeader(p_team);
        if (s_leaders.TryGetValue(p_team, out int was) && was != index)
        {
            RetargetGoals(p_team, was, index);
        }
        s_leaders[p_team] = index;
        MechPilot leader = Combat.MechOf(index);
        if (leader == null || (leader.AiState != MechPilot.AiAttack && leader.AiState != MechPilot.AiTargetState))
        {
            return;
        }
        int goal = leader.AiGoal;
        if ((goal & 0xF000) != 0 || (goal & 0xF00) != MechPilot.TargetPlayer || MechPilot.IsTargetDone(goal, 2))
        {
            return;
        }
        foreach (MechPilot mate in GetTeamMembers(p_team, false))
        {
            if (mate != leader && mate.EngageAtWill != 0 && mate.AiState == MechPilot.AiFollow)
            {
                mate.QueueAIState(MechPilot.AiTargetState, goal);
            }
        }
    }

    /// <summary>The team's mechs, with or without those this program's pilots fly.</summary>
    public static List<MechPilot> GetTeamMembers(int p_team, bool p_withPilots)
    {
        List<MechPilot> members = new List<MechPilot>();
        foreach (MechPilot mech in Combat.Mechs)
        {
            if (mech != null && mech.Player.Team == p_team && (p_withPilots || !mech.IsPilot))
            {
                members.Add(mech);
            }
        }
        return members;
    }

    /// <summary>Titanium: the squad voice a star slot speaks with; a voice beyond the sets keeps the generic one.</summary>
    public static void SetSquadVoice(int p_slot, int p_voice)
    {
        if (p_slot >= 0 && p_slot < s_voices.Length)
        {
            s_voices[p_slot] = p_voice >= 0 && p_voice < SquadVoices.Length ? SquadVoices[p_voice] : null;
        }
    }

    /// <summary>A lancemate's report in its slot's voice: the voice set's line numbered by the report (5 target
    /// destroyed, 6 the mate is lost, 10 the order is carried out), when the edition has it.</summary>
    public static void SayLancemateReport(int p_report, int p_slot)
    {
        string voice = p_slot >= 0 && p_slot < s_voices.Length && s_voices[p_slot] != null ? s_voices[p_slot] : GenericVoice;
        MissionSpeech.QueueSpeechPrj(SoundIds.OfName(voice + p_report.ToString("000") + "S"), 0, -1);
    }

    /// <summary>Runs a star order the leader issued (PilotCommand.StarOrder) on its mates at the point; orders
    /// from anyone but the team's leader, or that need a target the leader lacks, are dropped.</summary>
    public static void RunOrderFor(MechPilot p_mech, int p_order, int p_point)
    {
        SceneModel world = Combat.World;
        if (world == null || p_mech == null || world.TeamLeader(p_mech.Player.Team) != p_mech.Player.Index)
        {
            return;
        }
        int target = OrderTarget(p_mech, p_order);
        if (target == -1)
        {
            return;
        }
        foreach (MechPilot mate in GetTeamMembers(p_mech.Player.Team, false))
        {
            if (mate != p_mech && (p_point == 0 || mate.Player.Slot == p_point))
            {
                p_mech.OrderPlayers(mate.Player.Index | MechPilot.TargetPlayer, p_order, target);
            }
        }
    }

    /// <summary>The target an order gives the mates: the leader's target to attack or defend (the leader itself
    /// defended when it has none), the leader to join or fall back to; -1 for no order.</summary>
    private static int OrderTarget(MechPilot p_mech, int p_order)
    {
        int id = p_mech.Target.Id;
        bool targeted = (id & 0x1000) == 0 && (id & (MechPilot.TargetPlayer | MechPilot.TargetThing)) != 0;
        switch (p_order)
        {
            case MechPilot.AiTargetState:
                return targeted ? id & 0xFFF : -1;
            case MechPilot.AiPatrol:
                return targeted ? id & 0xFFF : p_mech.Player.Index | MechPilot.TargetPlayer;
            case MechPilot.AiFollow:
            case MechPilot.AiGoDirect:
                return MechPilot.TargetMyLeader;
            case MechPilot.AiAttack:
            case MechPilot.AiShutdown:
                return 0;
            default:
                return -1;
        }
    }

    /// <summary>The command computer's order for a point (0 the whole star), issued as the local pilot's command.</summary>
    public static void RunStarCommand(int p_order, int p_point)
    {
        PilotCommands.Issue(PilotCommand.StarOrder, (p_order & 0xFF) | ((p_point & 0xFF) << 8));
    }

    /// <summary>The player in a slot of the local star; -1 when the slot is empty.</summary>
    public static int FindStarSlotPlayer(int p_slot)
    {
        SceneModel.Player player = LocalStar().Find(p => p.Slot == p_slot);
        return player != null ? player.Index : -1;
    }

    /// <summary>How many mechs the local star has, the destroyed ones too.</summary>
    public static int GetLocalStarSize()
    {
        return LocalStar().Count;
    }

    /// <summary>The mission's players of the local star: there before the mechs are, when the command menus are built.</summary>
    private static List<SceneModel.Player> LocalStar()
    {
        return Combat.World.Players.FindAll(p => p.Team == Combat.World.LocalStar);
    }

    private static bool Living(MechPilot p_mech)
    {
        return p_mech != null && (p_mech.PlayerFlags & 6) == 0;
    }
}
