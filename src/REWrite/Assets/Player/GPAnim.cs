using System;
using MWImporter;
using UnityEngine;

// One live motion player: its motion-state machine, speed level, throttle and
// the pending step sound.
public sealed class MotionPlayer
{
    public uint AnimFlags;       // bit 3 pends the step sound
    public int SpeedLevel;
    public int MotionState = -1;
    public int NextMotionState = -1;
    public int AnimRate;

    public int Index;
    public int Type;
    public bool IsLocal;
    public bool AiMode;
    public bool Reverse;         // moving backwards selects motion state 2
    public int PendingSound = -1;    // fired from the next motion update, bit 3 cleared
    public int Throttle = 1024;      // 1024 hover, >1056 moving
    public Action<int> PlaySound;
    public bool Driven;

    public const int TypeTank = 4;
}

public static class GPAnim
{
    // Sound per (MotionState + 1, NextMotionState + 1) transition; -1 plays nothing.
    static readonly int[,] s_motionSounds =
    {
        { -1, 302, 302, -1 },
        { 335, -1, -1, 335 },
        { 282, 282, 328, 282 },
        { 281, 281, 281, 301 },
    };
    /// <summary>
    /// One entry per player Index, so Index must stay below 60. -2 means no transition is recorded,
    /// because -1 is a real motion state.
    /// </summary>
    static readonly int[] s_lastMotionSound = new int[60];

    static GPAnim()
    {
        FirstGPAnim();
    }

    public static void FirstGPAnim()
    {
        // Runs from the static constructor and may run again to clear every player's record.
        for (int i = 0; i < 60; i++) s_lastMotionSound[i] = -2;
    }

    // Remote players revive their engine sound; the speed and next motion
    // state reset.
    public static void StartMotion(MotionPlayer p_player)
    {
        if (!p_player.IsLocal)
            p_player.PendingSound = SoundIds.Of(259);
        p_player.SpeedLevel = 0;
        p_player.NextMotionState = -1;
    }

    public static void StopMotion(MotionPlayer p_player)
    {
        p_player.SpeedLevel = 0;
        p_player.NextMotionState = -1;
    }

    // Throttle <= 1056 stops; otherwise the speed level follows the throttle
    // above hover (speed 3 also moves to motion state 1), capped at 2 in
    // state 2, and Reverse selects state 2. Tanks take the next state at once.
    public static void UpdateMotion(MotionPlayer p_player)
    {
        if (p_player.Throttle <= 1056)
        {
            StopMotion(p_player);
        }
        else
        {
            // Throttle is above 1056 here, so the excess over hover is at least 33. For example,
            // 1300 gives 276 and speed 2, and 1800 gives 776, speed 3 and next state 1.
            int newConst = p_player.Throttle - 1024;
            if (newConst < 0) newConst = 0;
            p_player.NextMotionState = 0;
            if (newConst < 256) p_player.SpeedLevel = 1;
            else if (newConst < 768) p_player.SpeedLevel = 2;
            else { p_player.SpeedLevel = 3; p_player.NextMotionState = 1; }

            // The cap reads the current state, not the next one, so it only applies while state 2
            // is already active.
            if (p_player.MotionState == 2 && p_player.SpeedLevel > 2) p_player.SpeedLevel = 2;
            if (p_player.Reverse) p_player.NextMotionState = 2;

            if (p_player.Type == MotionPlayer.TypeTank)
                p_player.MotionState = p_player.NextMotionState;
        }
        // This plays once each time bit 3 is set. PendingSound is kept for the next time the bit
        // is set.
        if (p_player.PendingSound != -1 && (p_player.AnimFlags & 8u) != 0)
        {
            p_player.AnimFlags &= ~8u;
            p_player.PlaySound?.Invoke(p_player.PendingSound);
        }
        if (p_player.IsLocal) UpdateMotionSounds(p_player);
    }

    // Plays the transition sound when the motion state changes.
    // MotionState==0 after a last state of 2 uses the idle-to-move sound.
    static void UpdateMotionSounds(MotionPlayer p_player)
    {
        int index = p_player.Index;
        // While the states differ, the record stops the same transition sound from repeating on
        // every update. Once they match, one more sound plays and the record returns to -2.
        if ((p_player.MotionState != p_player.NextMotionState && s_lastMotionSound[index] != p_player.MotionState)
            || (p_player.MotionState == p_player.NextMotionState && s_lastMotionSound[index] != -2))
        {
            int sound;
            if (p_player.MotionState == 0 && s_lastMotionSound[index] == 2)
                sound = s_motionSounds[0, 1];
            else
                sound = s_motionSounds[p_player.MotionState + 1, p_player.NextMotionState + 1];

            if (sound != -1) p_player.PlaySound?.Invoke(SoundIds.Of(sound));
            if (p_player.MotionState != p_player.NextMotionState)
                s_lastMotionSound[index] = p_player.MotionState;
            else
                s_lastMotionSound[index] = -2;
        }
    }

    // Respawn: resets the motion-state machine and the last motion sound.
    public static void ResetMotion(MotionPlayer p_player)
    {
        p_player.SpeedLevel = 0;
        p_player.NextMotionState = -1;
        p_player.MotionState = -1;
        p_player.AnimFlags |= 16u;
        s_lastMotionSound[p_player.Index] = -2;
    }

    public static int ScaleBySpeedLevel(int p_mode, int p_value)
    {
        // Mode 1 scales by one and a half and mode 3 by three quarters, so 100 becomes 150 or 75.
        return p_mode switch
        {
            1 => (p_value >> 1) + p_value,
            3 => p_value - (p_value >> 2),
            _ => p_value,
        };
    }
}
