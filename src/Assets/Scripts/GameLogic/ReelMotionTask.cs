/*
 * Plays a reel on a scene object as stepwise integer moves or rotations. It can also drive a
 * MotionPlayer's motion state and animation flags from the events on the reel's frames. Run sends
 * event 0 to Create, which parses the setup string, binds the reel and target and takes the player
 * given to the constructor. It sends event 1 to Step, called with the clock on each tick, which
 * restarts, arms or advances the reel depending on the player's AnimFlags. Advance spreads each
 * frame's amount over that frame's ticks, then picks the next frame from the flags of the frame
 * just finished. Failures return false and leave a code in the shared ReelMotionError.
 */
using System;
using System.Globalization;
using UnityEngine;
using MWImporter.BWD;

public sealed class ReelMotionTask : TimedTask
{
    /// <summary>
    /// Shared by every instance and never cleared here. The codes are: 1 no player at create, 2
    /// disabled at create, 3 target not found, 4 disabled, 5 no player at step, 6 zero rate, 7
    /// player rate zero.
    /// </summary>
    public static int ReelMotionError;

    private readonly MotionPlayer lastPlayer;
    private readonly Func<int, Transform> findObject;

    private Reel m_reel;
    /// <summary>
    /// The reel bound by Create, restored on a loop restart.
    /// </summary>
    private Reel m_initial;
    private Transform m_object;
    private MotionPlayer m_player;
    private int m_rate;
    /// <summary>
    /// Clock ticks left in the current frame; it can go negative when a tick overshoots.
    /// </summary>
    private int m_timer;
    /// <summary>
    /// The part of the current frame's amount not yet applied to the object.
    /// </summary>
    private int m_amount;
    private int m_lastClock;
    private int m_enabled;
    /// <summary>
    /// Current frame index, or -1 before the first frame and after the reel ends.
    /// </summary>
    private int m_frame;
    private uint m_flags;     // bit0 = the task drives the player's motion state

    public ReelMotionTask(MotionPlayer p_lastPlayer, Func<int, Transform> p_findObject)
    {
        lastPlayer = p_lastPlayer;
        findObject = p_findObject;
    }

    public Transform Object { get { return m_object; } }

    public override bool Run(int p_event, string p_data, int p_clock, int p_period)
    {
        switch (p_event)
        {
            case 0: return Create(p_data, p_clock);
            case 1: return Step(p_clock);
            // Any other event is accepted and ignored.
            default: return true;
        }
    }

    // Parse "object;rate,enabled,anim", bind the reel from the catalog, arm the motion state.
    private bool Create(string p_data, int p_clock)
    {
        if (lastPlayer == null)
        {
            ReelMotionError = 1;
            return false;
        }
        m_object = null;
        m_reel = null;
        m_enabled = 0;
        m_rate = 0;
        m_flags = 0;
        m_player = lastPlayer;

        string target = p_data;

        // Without ';' the whole string is the object number, and the reel, rate and enable stay
        // cleared, so Step then fails with code 4.
        int comma = p_data.IndexOf(';');
        if (comma >= 0)
        {
            target = p_data.Substring(0, comma);

            int rate = 0, enabled = 0, anim = 0;
            // For example, "12;30,200,4" gives target "12", rate 30, enabled 200 and anim 4.
            ScanInts(p_data.Substring(comma + 1), ref rate, ref enabled, ref anim);

            anim += Reels.AnimBase;
            if (anim > Reels.MaxAnimNumber)
            {
                Reels.MaxAnimNumber = anim;
            }

            if (enabled != 0)
            {
                m_enabled = 1;
                // Enable values above 127 also let the task drive the player's motion state.
                if (enabled > 127)
                {
                    m_flags |= 1;
                }
            }
            else
            {
                m_enabled = 0;
                // Create still succeeds here; the failure shows on the first Step.
                ReelMotionError = 2;
            }

            m_rate = rate;
            m_reel = Reels.All[anim];
            m_initial = Reels.All[anim];
            m_frame = -1;
            m_timer = 0;
            m_amount = 0;
            m_lastClock = p_clock;

            m_player.AnimRate = rate;
            m_player.MotionState = -1;
        }

        // Atoi turns text with no leading number into object 0.
        m_object = findObject(Atoi(target));
        if (m_object == null)
        {
            ReelMotionError = 3;
        }
        return true;
    }

    // Step the reel once, apply the delta, fire events.
    private bool Step(int p_clock)
    {
        if (m_object == null)
        {
            return false;   // target not found: stop without clock, arming, or flag edits
        }
        if (m_player == null)
        {
            ReelMotionError = 5;
            return false;
        }
        if (m_enabled == 0)
        {
            ReelMotionError = 4;
            return false;
        }

        // The clock is saved before any branch, so ticks spent waiting or arming aren't counted
        // into the next Advance.
        int elapsed = p_clock - m_lastClock;
        m_lastClock = p_clock;

        // When the task drives the player, the restart also clears AnimFlags 0x10 and 0x1, so the
        // next tick goes to the arming branch.
        if ((m_player.AnimFlags & 0x10) != 0)
        {
            // loop restart
            m_reel = m_initial;
            m_frame = -1;
            m_timer = 0;
            m_amount = 0;
            m_lastClock = p_clock;
            if ((m_flags & 1) != 0)
            {
                m_player.AnimRate = m_rate;
                m_player.AnimFlags &= ~0x11u;
                m_player.MotionState = -1;
            }
        }
        else if ((m_player.AnimFlags & 1) != 0)
        {
            if (m_rate == 0)
            {
                ReelMotionError = 6;
                return false;
            }
            if (m_player.AnimRate == 0)
            {
                ReelMotionError = 7;
                return false;
            }
            if (m_reel == null)
            {
                Debug.LogError("ReelMotionTask: " + m_object.name + " has no animation");
                return false;
            }
            Advance(elapsed);
        }
        else if ((m_flags & 1) != 0)
        {
            // The reel is armed only when a motion state is current or pending; advancing begins
            // on the next Step.
            if (m_player.NextMotionState != -1 || m_player.MotionState != -1)
            {
                m_player.AnimFlags |= 1;
                m_player.AnimRate = GPAnim.ScaleBySpeedLevel(m_player.SpeedLevel, m_rate);
            }
        }
        return true;
    }

    private void Advance(int elapsed)
    {
        bool reversed = false;
        int value = 0;

        int step;
        if (m_timer <= 0)
        {
            step = m_amount;
        }
        else
        {
            // A proportional share: amount 100, timer 40 and elapsed 10 give 25. Integer division
            // truncates toward zero.
            step = m_amount * elapsed / m_timer;
        }

        // never step past the remaining amount
        if (m_amount < 0)
        {
            // Elapsed 60 in that example would give 150, which is cut back to 100; for a negative
            // amount, -150 becomes -100.
            if (m_amount > step)
            {
                step = m_amount;
            }
        }
        else if (m_amount < step)
        {
            step = m_amount;
        }

        // Kinds 0 to 2 move along x, y or z, and 3 to 5 rotate about them; a kind above 5 rotates
        // by zero.
        if (m_reel.Kind >= 3)
        {
            int rx = 0, ry = 0, rz = 0;
            switch (m_reel.Kind)
            {
                case 3: rx = step; break;
                case 4: ry = step; break;
                case 5: rz = step; break;
            }
            SimObject.RotateObj(m_object, rx, ry, rz);
        }
        else
        {
            int mx = 0, my = 0, mz = 0;
            switch (m_reel.Kind)
            {
                case 0: mx = step; break;
                case 1: my = step; break;
                case 2: mz = step; break;
            }
            SimObject.MoveObj(m_object, mx, my, mz);
        }

        m_amount -= step;
        m_timer -= elapsed;

        // On the first call after a start, frame 0 begins with its timer spent. Frame 0's events
        // then fire in this same call, and normally frame 1's amount is queued.
        if (m_frame == -1)
        {
            m_frame = 0;
            m_timer = 0;
            m_player.MotionState = 0;
        }

        if (m_timer > 0)
        {
            return;
        }

        // Advance the frame
        Reel reel = m_reel;
        int fired = m_frame;
        m_frame++;
        // The overshoot carries into the next frame, but at most one frame's worth. With rate 10
        // and timer -35 the sum is -25, clamped to -10, so the next tick moves on at once.
        m_timer += m_player.AnimRate;
        if (-m_player.AnimRate > m_timer)
        {
            m_timer = -m_player.AnimRate;
        }

        // The events come from the frame just finished, not the new one.
        uint evFlags = reel.EventFlags(fired);

        // Flags 0x40, 0x80 and 0x100 each load a target state into value and may ask for a jump; a
        // later flag overrides an earlier flag's value.
        if ((evFlags & 0x40u) != 0)
        {
            value = reel.EventValue(fired, 1);
            reversed = (m_player.NextMotionState == value);
        }

        if ((evFlags & 0x80u) != 0)
        {
            value = reel.EventValue(fired, 1);
            if (m_player.NextMotionState != -1 && m_player.MotionState != m_player.NextMotionState)
            {
                reversed = true;
            }
        }

        if ((evFlags & 0x100u) != 0)
        {
            value = reel.EventValue(fired, 2);
            if (m_player.NextMotionState == -1)
            {
                reversed = true;
            }
        }

        if (reversed)
        {
            reversed = false;
            // find the begin-state frame for the value, then the end-state frame that matches the current state
            int direction = (m_player.MotionState < value) ? 1 : -1;
            bool found = false;
            int index = fired;
            while (!found)
            {
                index += direction;
                if (index >= reel.FrameCount)
                {
                    index = -1;
                }
                if (index == -1)
                {
                    found = true;
                }
                else if ((reel.EventFlags(index) & 0x1u) != 0 && reel.EventValue(index, 0) == value)
                {
                    found = true;
                }
            }
            if (index != -1)
            {
                found = false;
                // From the begin frame, look forward for a frame with flag 0x200 whose slot 3 is
                // the current state. index ends one past it, so play resumes after that frame.
                while (!found)
                {
                    if (index >= reel.FrameCount)
                    {
                        index = -1;
                        found = true;
                    }
                    else
                    {
                        if ((reel.EventFlags(index) & 0x200u) != 0 && m_player.MotionState == reel.EventValue(index, 3))
                        {
                            found = true;
                        }
                        index++;
                    }
                }
            }
            // reversed stays true only when both searches succeeded.
            if (index != -1)
            {
                m_frame = index;
                reversed = true;
            }
        }

        if (!reversed && ((evFlags & 0x4u) != 0 || (evFlags & 0x8u) != 0))
        {
            // begin lists the wanted states; a -1 slot ends the list
            bool matched = true;

            if ((evFlags & 0x4u) != 0)
            {
                matched = false;
                for (int slot = 0; slot < 4; slot++)
                {
                    if (reel.EventValue(fired, slot) == -1)
                    {
                        break;
                    }
                    // The next state is compared as a signed byte, so only its low eight bits
                    // count.
                    matched = (reel.EventValue(fired, slot) == (sbyte)m_player.NextMotionState);
                    if (matched)
                    {
                        break;
                    }
                }
            }

            // With only flag 0x8 set, matched stays true and the loop back always happens.
            if (matched)
            {
                // seek back to the open frame
                int index = fired - 1;
                while ((reel.EventFlags(index) & 0x2u) == 0 && index >= 0)
                {
                    index--;
                }
                m_frame = index;
            }
        }

        // Flag 0x400 ends the reel unless a jump was taken, and so does running past the last
        // frame. The next Advance starts over at frame 0.
        if ((!reversed && (evFlags & 0x400u) != 0) || m_frame >= reel.FrameCount)
        {
            m_timer = 0;
            m_frame = -1;
        }

        if (m_frame != -1)
        {
            // The new frame's amount is added on top of any amount still left.
            m_amount += reel.Amount(m_frame);
        }

        // Only a driving task writes to the player. Player flags 0x2 and 0x8 follow the new
        // frame's flags 0x10 and 0x800, and the rate is rescaled for the current speed level.
        if ((m_flags & 1) != 0)
        {
            if (reversed)
            {
                m_player.MotionState = value;
            }
            m_player.AnimFlags &= ~0x2u;
            m_player.AnimFlags &= ~0x8u;

            if (m_frame != -1)
            {
                m_player.AnimRate = GPAnim.ScaleBySpeedLevel(m_player.SpeedLevel, m_rate);
                if ((reel.EventFlags(m_frame) & 0x10u) != 0)
                {
                    m_player.AnimFlags |= 0x2;
                }
                if ((reel.EventFlags(m_frame) & 0x800u) != 0)
                {
                    m_player.AnimFlags |= 0x8;
                }
            }
            else if (m_player.NextMotionState == -1)
            {
                m_player.AnimFlags &= ~0x1u;
                m_player.MotionState = -1;
            }
        }
    }

    // the logic's text syntax
    private static void ScanInts(string p_text, ref int a, ref int b, ref int c)
    {
        // Fills a, b and c in order and stops at the first part without a leading number. That
        // part is still set to 0, and later ones keep the caller's values: "30,x,4" gives 30, 0
        // and an unchanged c.
        string[] parts = p_text.Split(',');
        if (parts.Length < 1 || !TryLeadingInt(parts[0], out a))
        {
            return;
        }
        if (parts.Length < 2 || !TryLeadingInt(parts[1], out b))
        {
            return;
        }
        if (parts.Length < 3)
        {
            return;
        }
        TryLeadingInt(parts[2], out c);
    }

    private static int Atoi(string p_text)
    {
        TryLeadingInt(p_text, out int value);
        return value;
    }

    /// <summary>
    /// Reads leading whitespace, an optional sign and digits, and ignores whatever follows: "
    /// -12abc" gives -12, and "+" gives false and 0. A digit run beyond the int range makes
    /// int.Parse throw.
    /// </summary>
    private static bool TryLeadingInt(string p_text, out int value)
    {
        value = 0;
        int index = 0;
        while (index < p_text.Length && char.IsWhiteSpace(p_text[index]))
        {
            index++;
        }

        int start = index;
        if (index < p_text.Length && (p_text[index] == '-' || p_text[index] == '+'))
        {
            index++;
        }

        int digits = index;
        while (index < p_text.Length && p_text[index] >= '0' && p_text[index] <= '9')
        {
            index++;
        }

        if (index == digits)
        {
            return false;   // no digits
        }

        value = int.Parse(p_text.Substring(start, index - start), CultureInfo.InvariantCulture);
        return true;
    }
}
