/*
 * Drives a short keyframed camera shake. Callers queue up to ten keys, each holding target
 * position and angle offsets and a duration, then call Start and call Update once per rendered
 * frame, reading PositionOffset and AngleOffset afterwards. Six RenderRamp values, one per axis,
 * ease from the current offset toward the active key's targets, timed in SimClock render ticks.
 * Update moves to the next key once the current key's duration has passed, and after the last key
 * it clears the shake and returns false. PlayPlayerHitFeedback builds a kick, rebound and settle
 * sequence from a blow direction.
 */
using UnityEngine;

public static class CameraShake
{
    private struct Key
    {
        public Vector3 Position;
        public Vector3 Angles;
        public int Duration;
    }

    /// <summary>
    /// Each Update closes the fraction elapsed/Duration of the remaining gap rather than of the
    /// starting gap, so the value slows as it nears Target instead of moving linearly.
    /// </summary>
    private struct RenderRamp
    {
        public float Target;
        public float Value;
        public float Duration;
        public float Time;

        public void Start(float p_target, float p_value, double p_seconds)
        {
            Target = p_target;
            Value = p_value;
            // Seconds become render ticks by multiplying by 181.0, the same factor AddKey uses, so
            // 0.2 s gives 36.2 ticks here.
            Duration = (float)(p_seconds * 181.0);
            // Stamping the start tick makes the first Update measure elapsed time from this call.
            Time = SimClock.RenderTicks;
        }

        public float Update()
        {
            float diff = Target - Value;

            // A gap within 1e-7 either way counts as reached, and Value snaps exactly onto Target.
            if (diff <= 1e-07f && diff >= -1e-07f)
            {
                Value = Target;
            }
            else
            {
                // Example: with Target 10, Value 0, Duration 36 and 9 ticks elapsed, delta is 2.5,
                // and the next call works from the new gap of 7.5.
                float delta = (SimClock.RenderTicks - Time) * diff / Duration;

                // A step that would reach or pass Target, as after a long frame, lands exactly on
                // it instead of overshooting.
                if ((diff < 0.0f && delta <= diff) || (diff > 0.0f && delta >= diff))
                {
                    Value = Target;
                }
                else
                {
                    Value += delta;
                }
            }

            // Restamping on every call makes the next delta count only the ticks since this one.
            Time = SimClock.RenderTicks;
            return Value;
        }
    }

    /// <summary>
    /// Room for ten keys; AddKey drops any key beyond that.
    /// </summary>
    private static readonly Key[] s_keys = new Key[10];
    private static int s_keyCount = 0;
    private static int s_key = 0;
    /// <summary>
    /// Ticks spent in the current key, grown by Update from the difference against s_lastClock, the
    /// tick of the previous Update.
    /// </summary>
    private static float s_keyTime = 0f;
    private static float s_lastClock = 0f;

    private static bool s_active = false;

    private static RenderRamp s_x;
    private static RenderRamp s_y;
    private static RenderRamp s_z;
    private static RenderRamp s_pitch;
    private static RenderRamp s_heading;
    private static RenderRamp s_roll;

    public static Vector3 PositionOffset { get; private set; }
    public static Vector3 AngleOffset { get; private set; }

    public static bool IsShaking
    {
        get { return s_active; }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        ClearKeys();
    }

    public static void ClearKeys()
    {
        // Rewinding the count and index makes the old keys unreachable without clearing the array.
        s_key = s_keyCount = 0;
        s_keyTime = 0f;
        s_active = false;
        AngleOffset = PositionOffset = Vector3.zero;
    }

    public static void AddKey(Vector3 p_position, Vector3 p_angles, double p_seconds)
    {
        if (s_keyCount >= s_keys.Length)
        {
            return;
        }

        // Durations are stored as whole ticks, so 0.5 s becomes (int)90.5 = 90.
        s_keys[s_keyCount++] = new Key
        {
            Position = p_position,
            Angles = p_angles,
            Duration = (int)(p_seconds * 181.0),
        };
    }

    public static void Start()
    {
        s_key = 0;
        s_keyTime = 0f;
        // Taking the clock here keeps the first Update from counting ticks that passed before the
        // shake began.
        s_lastClock = SimClock.RenderTicks;

        if (s_keyCount <= 0)
        {
            return;
        }

        s_active = true;
        StartKey(0);
    }

    private static void StartKey(int p_key)
    {
        if (p_key >= s_keyCount || p_key >= s_keys.Length || p_key < 0)
        {
            return;
        }

        // The first key starts from the offsets currently applied, and later keys start from
        // wherever the ramps have reached, so a key change doesn't jump.
        Vector3 position = p_key == 0 ? PositionOffset : new Vector3(s_x.Value, s_y.Value, s_z.Value);
        Vector3 angles = p_key == 0 ? AngleOffset : new Vector3(s_pitch.Value, s_heading.Value, s_roll.Value);
        Key key = s_keys[p_key];
        // Stored ticks are turned back into seconds because RenderRamp.Start multiplies by 181.0
        // again, giving back 90 ticks for a 90-tick key.
        double duration = key.Duration / 181.0;

        s_x.Start(key.Position.x, position.x, duration);
        s_y.Start(key.Position.y, position.y, duration);
        s_z.Start(key.Position.z, position.z, duration);
        s_pitch.Start(key.Angles.x, angles.x, duration);
        s_heading.Start(key.Angles.y, angles.y, duration);
        s_roll.Start(key.Angles.z, angles.z, duration);
    }

    public static bool Update()
    {
        // Running past the last key ends the shake here, on the Update after the final key's time
        // is used up.
        if (s_key < 0 || s_key >= s_keyCount)
        {
            s_active = false;
        }

        if (!s_active)
        {
            AngleOffset = PositionOffset = Vector3.zero;
            return false;
        }

        s_keyTime += SimClock.RenderTicks - s_lastClock;
        s_lastClock = SimClock.RenderTicks;

        // Any ticks beyond the key's duration are dropped when the next key starts.
        if (s_keyTime >= s_keys[s_key].Duration)
        {
            s_keyTime = 0f;
            s_key++;

            // After the last key no new ramp starts, so this frame still eases toward the final
            // targets, and the next call ends the shake.
            if (s_key < s_keyCount)
            {
                StartKey(s_key);
            }
        }

        PositionOffset = new Vector3(s_x.Update(), s_y.Update(), s_z.Update());
        AngleOffset = new Vector3(s_pitch.Update(), s_heading.Update(), s_roll.Update());
        return true;
    }

    public static void PlayPlayerHitFeedback(Vector3 p_blow)
    {
        // A hit that arrives during a shake is ignored rather than restarting the shake.
        if (IsShaking)
        {
            return;
        }

        Vector3 directionNormalized = ShapeCollision.NormalizeGuarded(p_blow);
        float directionHeading = 0f;

        // A purely vertical blow sets the angle from y alone, so (0, -1, 0) gives -30. Any other
        // blow uses (y - z) * 5.
        if (directionNormalized.x == 0f && directionNormalized.z == 0f)
        {
            directionHeading = directionNormalized.y * 30f;
        }
        else
        {
            directionHeading = (directionNormalized.y - directionNormalized.z) * 5f;
        }

        // The camera is pushed 25 units against the blow, so a blow of (0, -1, 0) moves it up by
        // 25.
        Vector3 positionDirection = directionNormalized * -25f;
        // The heading value goes into the first angle component, which StartKey feeds to the pitch
        // ramp.
        Vector3 angleDirection = new Vector3(directionHeading, 0f, 0f);

        ClearKeys();
        // The sequence kicks for 0.2 s, rebounds to half the opposite offset over 0.5 s, then
        // settles to zero over 0.2 s.
        AddKey(positionDirection, angleDirection, 0.2);
        AddKey(-positionDirection / 2f, -angleDirection / 2f, 0.5);
        AddKey(Vector3.zero, Vector3.zero, 0.2);
        Start();
    }
}
