/*
 * Keeps a pool of up to 32 point lights under one lazily created object and drives them as
 * explosion flashes. Add claims a disabled light, otherwise the oldest one, or a new one while the
 * pool has room, and sets it from the FxLight settings. Update re-evaluates every enabled light
 * from its elapsed fraction and disables it once that fraction leaves 0..1. Fireball flashes use a
 * colour-temperature curve; the others use the settings' colour and intensity curve.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public sealed class ExplosionLights : MonoBehaviour
{
    private const int PoolSize = 32;

    private static ExplosionLights s_instance;

    private readonly List<Flash> flashes = new List<Flash>();

    private sealed class Flash
    {
        public Light Light;
        public int Start;
        public int Duration;
        public FxLight Settings;
        public float Seed;
        public float Kelvin;
        public bool Fireball;
    }

    public static void Add(FxLight p_settings, Vector3 p_at, float p_radius, int p_duration,
                           float p_kelvin = 0f)
    {
        if (p_settings == null)
            return;
        // A flash is a fireball only when it is given a positive temperature.
        bool fireball = p_settings.LightsAsFireball && p_kelvin > 0f;
        p_duration = p_settings.LifeTicks(p_duration, fireball);
        // A zero or negative life from the settings means no light.
        if (p_duration <= 0)
            return;
        ExplosionLights pool = Instance;
        Flash victim = null;
        foreach (Flash flash in pool.flashes)
        {
            if (!flash.Light.enabled)
            {
                victim = flash;
                break;
            }
            if (victim == null || flash.Start < victim.Start)
                victim = flash;
        }
        // Below 32 lights, a new light is made rather than cutting short the oldest live one. Once
        // the pool is full, the light with the earliest Start is reused.
        if (pool.flashes.Count < PoolSize && (victim == null || victim.Light.enabled))
            victim = pool.Create();
        victim.Start = SimClock.Current;
        victim.Duration = p_duration;
        victim.Settings = p_settings;
        // A per-flash seed, passed to IntensityAt so flashes differ.
        victim.Seed = Random.value * 10f;
        victim.Kelvin = p_kelvin;
        victim.Fireball = fireball;
        victim.Light.transform.position = EffectSound.ToWorld(p_at);
        victim.Light.range = p_settings.RangeFor(p_radius, fireball);
        victim.Light.color = p_settings.Color;
        victim.Light.shadows = p_settings.Shadows ? LightShadows.Hard : LightShadows.None;
        victim.Light.useColorTemperature = victim.Fireball;
        // Sets the values for t = 0 with the same life scaling Update uses, so the light is
        // correct before its first Update.
        SetLight(victim, 0f, p_duration / 181f);
        victim.Light.enabled = true;
    }

    private static ExplosionLights Instance
    {
        get
        {
            if (s_instance == null)
                s_instance = new GameObject("ExplosionLights").AddComponent<ExplosionLights>();
            return s_instance;
        }
    }

    private Flash Create()
    {
        GameObject gameObject = new GameObject("Explosion light");
        gameObject.transform.SetParent(transform, false);
        Light light = gameObject.AddComponent<Light>();
        gameObject.AddComponent<HDAdditionalLightData>();
        light.type = LightType.Point;
        light.lightUnit = LightUnit.Lumen;
        light.shadows = LightShadows.None;
        light.enabled = false;
        Flash flash = new Flash { Light = light };
        flashes.Add(flash);
        return flash;
    }

    private void Update()
    {
        foreach (Flash flash in flashes)
        {
            if (!flash.Light.enabled)
                continue;
            float t = (SimClock.RenderTicks - flash.Start) / flash.Duration;
            // Disables the light when its time has run out, or when its start lies ahead of the
            // render clock.
            if (t >= 1f || t < 0f)
            {
                flash.Light.enabled = false;
                continue;
            }
            SetLight(flash, t, flash.Duration / 181f);
        }
    }

    private static void SetLight(Flash p_flash, float p_t, float p_life)
    {
        FxLight s = p_flash.Settings;
        if (p_flash.Fireball)
        {
            p_flash.Light.color = Color.white;
            p_flash.Light.intensity = s.FireballAt(p_t * p_life, p_flash.Kelvin, out float kelvin);
            // The temperature never goes below 1500 K.
            p_flash.Light.colorTemperature = Mathf.Max(1500f, kelvin);
            return;
        }
        p_flash.Light.color = s.Color;
        p_flash.Light.intensity = s.IntensityAt(p_t * p_life, (1f - p_t) * p_life, p_life, p_flash.Seed);
    }

    private void OnDestroy()
    {
        // Clears the instance so the next Add creates a fresh pool.
        if (s_instance == this)
            s_instance = null;
    }
}
