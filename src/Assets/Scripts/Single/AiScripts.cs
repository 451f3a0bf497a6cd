using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The AI scripts: for each kind of unit a leader's and a wingman's rule base. A script names, for each AI state
/// it knows, the rules MechPilot runs in that state: a sensor message on a target with an argument, and, when it
/// fires, a transition to a new state on a new target. A pilot takes no state its scripts don't name.
/// <para>Load parses the scripts' text into the word layout the pilots read (CollectAIRules, HasAIState): a word
/// with the count of states, a (state, rule count) pair of words for each, then the rules of the states in that
/// order, twelve bytes each: message, target, argument, transition, new state, new target, as little-endian
/// 16-bit words.</para>
/// <para>A script's text is a line per state ("IDLE") and a line per rule under it
/// ("TARGETABLE ENEMY ALERT PUSH TARGET %"). Targets are a category (ENEMY, FRIENDLY, USER, LEADER, ME, HOME,
/// ANCHOR), the marker words @ (the goal), % (what the message found) and * (the current target), or a number;
/// arguments are meters or ANY, ALERT, REST, LEASH, RANGE (the target's own arrival range); STAY as the new
/// state keeps the pilot where it is.</para>
/// </summary>
public static class AiScripts
{
    public const int RuleSize = 12;

    /// <summary>The kinds of unit with scripts of their own: mechs (GP type 1) and the other units.</summary>
    private const int Mechs = 0, Others = 1, Kinds = 2;

    private static readonly Dictionary<string, int> States = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "STAY", -1 },
        { "IDLE", MechPilot.AiIdle }, { "AVOID", MechPilot.AiAvoid }, { "TARGET", MechPilot.AiTargetState },
        { "ATTACK", MechPilot.AiAttack }, { "FLEE", MechPilot.AiFlee }, { "FOLLOW", MechPilot.AiFollow },
        { "RECON", MechPilot.AiRecon }, { "PATROL", MechPilot.AiPatrol }, { "GODIRECT", MechPilot.AiGoDirect },
        { "REST", MechPilot.AiRest }, { "SHUTDOWN", MechPilot.AiShutdown }, { "DEAD", MechPilot.AiDead },
    };

    /// <summary>The sensors MechPilot.RunAIMessage answers.</summary>
    private static readonly Dictionary<string, int> Messages = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "PROX", 1 }, { "DIST", 2 }, { "REACH", 3 }, { "ALWAYS", 4 }, { "DESTROY", 6 }, { "TARGETABLE", 7 },
    };

    /// <summary>The transitions MechPilot.RunAITransition runs.</summary>
    private static readonly Dictionary<string, int> Transitions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "GOTO", 0 }, { "CLEAR", 1 }, { "PUSH", 2 }, { "POP", 3 }, { "NOTIFY", 4 },
    };

    private static readonly Dictionary<string, int> Targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "ENEMY", MechPilot.TargetEnemy }, { "FRIENDLY", MechPilot.TargetFriendly }, { "USER", MechPilot.TargetUser },
        { "LEADER", MechPilot.TargetMyLeader }, { "ME", MechPilot.TargetMe }, { "HOME", MechPilot.TargetHome },
        { "ANCHOR", MechPilot.TargetRbAnchor }, { "@", 64 }, { "%", 37 }, { "*", 42 }, { "NONE", 0 },
    };

    /// <summary>The ranges MechPilot reads from a rule's argument instead of meters.</summary>
    private static readonly Dictionary<string, int> Arguments = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "RANGE", 0 }, { "REST", -1 }, { "ALERT", -2 }, { "ANY", -3 }, { "LEASH", -4 },
    };

    // A unit finds an enemy inside its alert range and closes on it; in range, a mech maneuvers and fires; it gives
    // up past its leash or when the target is destroyed. Leaders walk to their team's home nav point and patrol
    // around it; wingmen follow their leader in formation and take their star's orders (StarOrders.RunOrderFor):
    // attack, defend (patrol around a target), join formation, disengage (straight back to the leader), shutdown.
    private const string Engage =
        "TARGET\n" +
        "  DESTROY @ 0 POP IDLE 0\n" +
        "  DIST @ LEASH POP IDLE 0\n" +
        "  PROX @ 150 GOTO ATTACK @\n" +
        "ATTACK\n" +
        "  DESTROY @ 0 POP IDLE 0\n" +
        "  DIST @ 300 GOTO TARGET @\n";

    private const string Alert = "  TARGETABLE ENEMY ALERT PUSH TARGET %\n";

    private const string Common =
        "PATROL\n" + Alert +
        "  REACH * 0 GOTO STAY 0\n" +
        "FOLLOW\n" + Alert +
        "REST\n" +
        "  TARGETABLE ENEMY REST GOTO TARGET %\n" +
        "SHUTDOWN\n";

    private const string Leader =
        "IDLE\n" + Alert +
        "  PROX HOME ANY GOTO GODIRECT %\n" +
        "GODIRECT\n" + Alert +
        "  REACH @ 0 GOTO PATROL @\n" + Common;

    private const string Wingman =
        "IDLE\n" + Alert +
        "  PROX LEADER ANY GOTO FOLLOW LEADER\n" +
        "GODIRECT\n" +
        "  REACH @ 0 GOTO FOLLOW LEADER\n" + Common;

    /// <summary>Units other than mechs close in and fire without a mech's maneuvers.</summary>
    private const string Closing =
        "TARGET\n" +
        "  DESTROY @ 0 POP IDLE 0\n" +
        "  DIST @ LEASH POP IDLE 0\n";

    /// <summary>The scripts' text by ScriptFor's key: script number, kind of unit, leader (0) or wingman (1).</summary>
    private static readonly string[] Texts =
    {
        Leader + Engage, Wingman + Engage,
        Leader + Closing, Wingman + Closing,
    };

    private static Script[] s_scripts = new Script[0];

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_scripts = new Script[0];
    }

    /// <summary>Parses the scripts for the mission; a script whose text doesn't parse is left out, its fault logged.</summary>
    public static void Load()
    {
        s_scripts = new Script[Texts.Length];
        for (int i = 0; i < Texts.Length; i++)
        {
            try
            {
                s_scripts[i] = Parse(Texts[i]);
            }
            catch (FormatException problem)
            {
                Debug.LogError("AiScripts: script " + i + ": " + problem.Message);
            }
        }
    }

    /// <summary>The key of the script a unit of the GP type runs, as its star's leader (p_index 0) or a wingman (1).</summary>
    public static int ScriptFor(int p_type, int p_script, int p_index)
    {
        if (p_script < 0 || p_index < 0 || p_index > 1)
        {
            return -1;
        }
        int kind = p_type == 1 ? Mechs : Others;
        return (p_script * Kinds + kind) * 2 + p_index;
    }

    /// <summary>The script of a key; null when there is none.</summary>
    public static Script Get(int p_key)
    {
        return p_key >= 0 && p_key < s_scripts.Length ? s_scripts[p_key] : null;
    }

    /// <summary>A script's text in the word layout; FormatException names the line that is wrong.</summary>
    public static Script Parse(string p_text)
    {
        List<(int state, List<short[]> rules)> states = new List<(int, List<short[]>)>();
        string[] lines = p_text.Split('\n');
        for (int number = 0; number < lines.Length; number++)
        {
            string[] words = lines[number].Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            string line = "line " + (number + 1) + " '" + lines[number].Trim() + "'";
            if (words.Length == 1)
            {
                states.Add((Word(States, words[0], line, false), new List<short[]>()));
                continue;
            }
            if (words.Length != 6)
            {
                throw new FormatException(line + ": a rule is message, target, argument, transition, state, target");
            }
            if (states.Count == 0)
            {
                throw new FormatException(line + ": a rule before any state");
            }
            states[states.Count - 1].rules.Add(new[]
            {
                (short)Word(Messages, words[0], line, false),
                (short)Word(Targets, words[1], line, true),
                (short)Word(Arguments, words[2], line, true),
                (short)Word(Transitions, words[3], line, false),
                (short)Word(States, words[4], line, false),
                (short)Word(Targets, words[5], line, true),
            });
        }

        List<short> data = new List<short> { (short)states.Count };
        foreach ((int state, List<short[]> rules) in states)
        {
            data.Add((short)state);
            data.Add((short)rules.Count);
        }
        foreach ((int state, List<short[]> rules) in states)
        {
            foreach (short[] rule in rules)
            {
                data.AddRange(rule);
            }
        }
        byte[] bytes = new byte[data.Count * 2];
        for (int i = 0; i < data.Count; i++)
        {
            bytes[i * 2] = (byte)data[i];
            bytes[i * 2 + 1] = (byte)(data[i] >> 8);
        }
        return new Script(bytes);
    }

    /// <summary>A word of the table, or a number where numbers are allowed.</summary>
    private static int Word(Dictionary<string, int> p_table, string p_word, string p_line, bool p_number)
    {
        if (p_table.TryGetValue(p_word, out int value))
        {
            return value;
        }
        if (p_number && int.TryParse(p_word, out value) && value >= short.MinValue && value <= short.MaxValue)
        {
            return value;
        }
        throw new FormatException(p_line + ": '" + p_word + "' is none of " + string.Join(", ", p_table.Keys));
    }

    /// <summary>A parsed script: its words, and its rules by byte offset.</summary>
    public sealed class Script
    {
        private readonly byte[] data;

        public Script(byte[] p_data)
        {
            data = p_data;
        }

        /// <summary>The signed 16-bit word at a word index; 0 past the end.</summary>
        public int Word(int p_index)
        {
            int at = p_index * 2;
            return at >= 0 && at + 2 <= data.Length ? (short)(data[at] | (data[at + 1] << 8)) : 0;
        }

        /// <summary>The rule at a byte offset; null past the end.</summary>
        public MechPilot.AiRule RuleAt(int p_offset)
        {
            if (p_offset < 0 || (p_offset & 1) != 0 || p_offset + RuleSize > data.Length)
            {
                return null;
            }
            int word = p_offset / 2;
            return new MechPilot.AiRule
            {
                Message = Word(word),
                Target = Word(word + 1),
                Arg = Word(word + 2),
                Transition = Word(word + 3),
                NewState = Word(word + 4),
                NewTarget = Word(word + 5),
            };
        }
    }
}
