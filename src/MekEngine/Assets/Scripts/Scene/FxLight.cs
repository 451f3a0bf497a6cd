/*
 * Holds per-weapon light settings as an asset and turns a light's age into an intensity, lifetime
 * and range. A light uses one of three paths. A physical fireball envelope applies when Fireball
 * is set and realistic explosions are enabled. A rise-and-decay curve applies when RiseSeconds is
 * positive. Otherwise a steady light is modulated by pulse, flicker and an end fade. The in-flight
 * fields only hold arc and bolt parameters; none of the methods here read them.
 */
using UnityEngine;

/// <summary>
/// Light settings for a weapon effect, including fireball and in-flight arc parameters.
/// </summary>
[CreateAssetMenu(menuName = "MekEngine/FX Light", fileName = "FxLight")]
public sealed class FxLight : ScriptableObject
{
    public string Weapon = "";
    public EffectType EffectType = EffectType.None;
    public bool Enabled;
    public Color Color = new Color(1f, 0.62f, 0.32f);
    public float Intensity = 20000f;
    public float RangePerSize;
    public float Range = 130f;
    public float MaxRange = 130f;
    [Range(0f, 1f)]
    public float Flicker;
    public float FlickerHz;
    [Range(0f, 1f)]
    public float Pulse;
    public float PulseHz = 8f;
    public float FadeSeconds = 0.1f;
    public float FadeExponent = 1f;
    public float DecaySeconds = 2f;
    public bool Shadows;
    public float RiseSeconds;
    public float LifeSeconds;
    public bool Fireball;
    public bool LightsAsFireball
    {
        // The Fireball flag alone does not use the fireball path; the current graphics setting
        // must also allow realistic explosions.
        get { return Fireball && GraphicsConfig.Current.realisticExplosions; }
    }
    public float FireballFlux = 9.3e10f;
    public float FireballRise = 0.1f;
    public float FireballTau = 0.067f;
    public float FireballLife = 0.7f;
    public float FireballRange = 4000f;
    public float Kelvin = 3500f;
    public int LifeTicks(int p_duration, bool p_fireball)
    {
        if (p_fireball)
        {
            // Lifetime in ticks is seconds times 181, rounded up, so a 0.7 s fireball lasts 127
            // ticks.
            return Mathf.CeilToInt(FireballLife * 181f);
        }

        // A LifeSeconds of zero or less falls back to the caller's duration.
        return LifeSeconds > 0f ? Mathf.CeilToInt(LifeSeconds * 181f) : p_duration;
    }

    public float RangeFor(float p_radius, bool p_fireball)
    {
        if (p_fireball)
        {
            return FireballRange;
        }

        // Range grows with radius per 100 units, clamped to Range..MaxRange. Example: radius 300
        // with RangePerSize 50 gives 150, which the default 130..130 bounds pull to 130.
        return RangePerSize > 0f ? Mathf.Clamp(p_radius / 100f * RangePerSize, Range, MaxRange) : Range;
    }

    public float FireballAt(float p_age, float p_kelvin, out float p_now)
    {
        float rise = Mathf.Max(0.001f, FireballRise);
        float a = Mathf.Max(0f, p_age);
        // The envelope peaks at exactly 1 when age equals the rise time, since x·e^(1−x) is 1 at x
        // = 1. After that it decays exponentially with time constant FireballTau.
        float env = a <= rise
            ? (a / rise) * Mathf.Exp(1f - (a / rise))
            : Mathf.Exp(-(a - rise) / Mathf.Max(0.001f, FireballTau));
        // Temperature follows the fourth root of the envelope, so it cools more slowly than the
        // flux drops.
        p_now = p_kelvin * Mathf.Pow(env, 0.25f);
        float r = p_kelvin / 3500f;
        // Flux scales with the fourth power of temperature relative to 3500 K, so at 7000 K it is
        // 16 times FireballFlux at the same envelope.
        return FireballFlux * r * r * r * r * env;
    }

    [Header("In flight")]
    public bool InFlight;
    public float FlightScale = 3f;
    [ColorUsage(false, true)]
    public Color FlightColor = new Color(0.55f, 0.6f, 4f);
    public float FlightWidth = 0.03f;
    public int FlightSegments = 8;
    public float FlightJitter = 0.2f;
    public float FlightRegenHz = 20f;
    [Range(0f, 1f)]
    public float FlightDropout = 0.3f;
    public int FlightArcCount = 3;
    public float FlightArcLength = 1f;
    public float FlightSpread = 0.4f;
    [Header("In flight: branching")]
    [Range(0f, 1f)]
    public float FlightBranchChance = 0.25f;
    public int FlightBranchDepth = 2;
    [Range(0f, 1f)]
    public float FlightBranchLength = 0.5f;
    public float FlightBranchAngle = 35f;
    [Range(0f, 1f)]
    public float FlightBendTaper = 0.85f;
    [Range(0f, 1f)]
    public float FlightBranchTaper = 0.6f;
    [Header("In flight: reaching bolts")]
    public float MaxBoltSeconds;
    public int MaxBolts = 3;
    public float Reach = 8f;
    public float LatchesPerSecond = 6f;
    public bool ReachGround = true;
    public bool ReachMechs = true;
    public bool ReachObjects = true;
    public float IntensityAt(float p_age, float p_left, float p_life, float p_seed)
    {
        float i = Intensity;

        // The rise-and-decay curve returns early, so pulse, flicker and fade do not apply to it.
        if (RiseSeconds > 0f)
        {
            if (p_age < RiseSeconds)
            {
                return i * Mathf.Max(0f, p_age) / RiseSeconds;
            }

            float d = (p_age - RiseSeconds) / Mathf.Max(0.01f, DecaySeconds);
            // At d just below 1 the factor is e^−4.6, about 0.01. From there it drops straight to
            // zero.
            return d >= 1f ? 0f : i * Mathf.Exp(-4.6f * d);
        }

        if (Pulse > 0f)
        {
            // The factor swings between 1 − Pulse and 1, so a Pulse of 0.5 dims the light to half
            // at the trough.
            i *= 1f - Pulse * 0.5f * (1f + Mathf.Sin((p_age + p_seed) * PulseHz * 2f * Mathf.PI));
        }

        if (Flicker > 0f)
        {
            i *= 1f - Flicker * FlickerValue(p_age, p_seed, FlickerHz);
        }

        // Fades over the last FadeSeconds of remaining time. Without FadeSeconds it fades over the
        // whole life, and with neither set it does not fade.
        float f = FadeSeconds > 0f ? p_left / FadeSeconds : (p_life > 0f ? p_left / p_life : 1f);
        return i * Mathf.Pow(Mathf.Clamp01(f), FadeExponent);
    }

    public static float FlickerValue(float p_age, float p_seed, float p_hz)
    {
        if (p_hz <= 0f)
        {
            // A non-positive rate gives a new random value on every call, so the flicker is not
            // repeatable.
            return Random.value;
        }

        // Hashes the time bucket floor(age × hz) with the seed. Every call within one bucket
        // returns the same value, so the flicker steps at hz.
        int h = (Mathf.FloorToInt(p_age * p_hz) * unchecked((int)0x9E3779B1)) ^ (int)(uint)(p_seed * 7919f) * unchecked((int)0x85EBCA77);
        h = (h ^ (int)((uint)h >> 15)) * 739982445;
        h = (h ^ (int)((uint)h >> 12)) * 695872825;
        // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
        return ((h ^ (int)((uint)h >> 15)) & 0x00FFFFFF) / 16777216f;
    }
}
