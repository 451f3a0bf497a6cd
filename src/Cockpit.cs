using UnityEngine;

/// <summary>
/// The local pilot's cockpit: the HUD readouts, drawn each frame onto the HUD page from the
/// mech's blended render state (heat, throttle and speed, heading, damage, weapons, radar,
/// target and nav), the cockpit panels' damage glitch, and the page projections the
/// simulation asks of the view.  <see cref="Current"/> is the mission's cockpit, set by
/// <see cref="CockpitDriver.Attach"/>.
/// </summary>
public sealed class Cockpit
{
    // Palette indices of the readouts.
    private const int ReadoutColor = 14;
    private const int WarnColor = 12;
    private const int FriendColor = 10;
    private const int EnemyColor = 12;

    // Art: the reticle and the paused sign, by HudArt's 11-numbering at the lowest page size.
    private const int ReticleArt = 118;
    private const int PausedArt = 94;

    // Heat levels (Heat >> 16): the warning at the AI's limit, destruction past 100.
    private const int HeatWarning = 65;
    private const int HeatMax = 100;

    // Target.Id's mark of a target that targeting has given up.
    private const int InvalidTarget = 0x1000;

    // Throttle: 0x400 stands still, the full axis is 1082 above it.
    private const int ThrottleRest = 0x400;
    private const float ThrottleFull = 1082f;

    // The radar reaches 1000 m, in universe units (centimetres).
    private const float RadarRange = 100000f;

    // The panel glitch of a hit, in seconds.
    private const float LightHitGlitch = 0.4f;
    private const float HeavyHitGlitch = 1.5f;

    public static Cockpit Current { get; private set; }

    /// <summary>The satellite view: the cockpit's eye with the head shown.</summary>
    public static bool IsSatelliteView
    {
        get { return Current != null && CockpitCamera.GetViewMode() == CockpitCamera.ViewSatellite; }
    }

    public readonly HudPage Hud;
    public readonly CockpitMechRender Mech;
    public readonly Camera Camera;

    // The first armour and internal structure seen per section: damage shows against them.
    private readonly int[] fullSection = new int[8];
    private float glitchUntil;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Current = null;
    }

    public Cockpit(HudPage p_hud, MechPilot p_pilot, Camera p_camera)
    {
        Hud = p_hud;
        Mech = p_pilot != null ? new CockpitMechRender(p_pilot) : null;
        Camera = p_camera;
        Current = this;
        ResetCockpitPanels();
    }

    /// <summary>The cockpit leaves with its HUD.</summary>
    public void Detach()
    {
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>A hit on the cockpit: the panels glitch, longer for a heavy one.</summary>
    public void DamageCockpitPanels(bool p_heavy)
    {
        Glitch(p_heavy ? HeavyHitGlitch : LightHitGlitch);
    }

    /// <summary>A new mech: the panels are whole and the damage readout starts over.</summary>
    public void ResetCockpitPanels()
    {
        glitchUntil = 0f;
        System.Array.Clear(fullSection, 0, fullSection.Length);
    }

    /// <summary>The HUD glitches for the given seconds; 0 stops it.</summary>
    public static void TestArcGlitch(float p_seconds)
    {
        Current?.Glitch(p_seconds);
    }

    private void Glitch(float p_seconds)
    {
        glitchUntil = p_seconds <= 0f ? 0f : Mathf.Max(glitchUntil, Time.unscaledTime + p_seconds);
    }

    public bool Glitching
    {
        get { return Time.unscaledTime < glitchUntil; }
    }

    /// <summary>The aim point on the page: where the camera's aim ray meets the aim range.</summary>
    public bool ProjectAimPoint(out int p_x, out int p_y)
    {
        p_x = p_y = 0;
        CockpitCamera eye = Camera != null ? Camera.GetComponent<CockpitCamera>() : null;
        if (eye == null || Mech == null || !eye.AimRay(out Vector3 origin, out Vector3 direction))
        {
            return false;
        }
        float range = Mathf.Max(Mech.AimRange, 100) / 100f;
        return ProjectWorld(origin + direction * range, out p_x, out p_y, out _);
    }

    /// <summary>A point in universe units onto the page; false behind the eye or off the display.</summary>
    public bool ProjectWorldPoint(Vector3Int p_units, out int p_x, out int p_y, out float p_depth)
    {
        return ProjectWorld(EffectSound.ToWorld(p_units), out p_x, out p_y, out p_depth);
    }

    private bool ProjectWorld(Vector3 p_world, out int p_x, out int p_y, out float p_depth)
    {
        p_x = p_y = 0;
        p_depth = 0f;
        if (Camera == null || Hud == null)
        {
            return false;
        }
        Vector3 screen = Camera.WorldToScreenPoint(p_world);
        p_depth = screen.z;
        if (p_depth <= Camera.nearClipPlane)
        {
            return false;
        }
        Vector2 page = Hud.ScreenToPage(screen);
        p_x = Mathf.RoundToInt(page.x);
        p_y = Mathf.RoundToInt(page.y);
        Pane display = Hud.Display;
        return p_x >= display.X0 && p_x <= display.X1 && p_y >= display.Y0 && p_y <= display.Y1;
    }

    /// <summary>Text broken at spaces and newlines into lines as wide as the pane, from its top.</summary>
    public static void DrawWrappedText(ICockpitSurface p_hud, Pane p_rect, string p_text, VfxFont p_font)
    {
        if (p_hud == null || p_font == null || string.IsNullOrEmpty(p_text))
        {
            return;
        }
        int y = 0;
        foreach (string paragraph in p_text.Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && p_font.TextWidth(longer) > p_rect.Width)
                {
                    p_hud.String(p_rect, 0, y, p_font, line, HudArt.TextColors);
                    y += p_font.Height;
                    line = word;
                }
                else
                {
                    line = longer;
                }
            }
            p_hud.String(p_rect, 0, y, p_font, line, HudArt.TextColors);
            y += p_font.Height;
            if (y >= p_rect.Height)
            {
                return;
            }
        }
    }

    /// <summary>The readouts of a live mech seen from its cockpit.</summary>
    public void DrawReadouts()
    {
        if (Mech == null || Mech.PowerState == 4 || Debris.LocalMechLost)
        {
            return;
        }
        VfxFont font = HudArt.HudFont;
        Pane screen = Hud.Screen;
        int w = screen.Width, h = screen.Height;

        if (ProjectAimPoint(out int aimX, out int aimY))
        {
            HudArt.Shape reticle = HudArt.Shape11(ReticleArt + HudArt.ArtResolution);
            if (reticle != null)
            {
                Hud.Shape(screen, reticle, 0, aimX, aimY);
            }
            else
            {
                Hud.Line(screen, aimX - 6, aimY, aimX + 6, aimY, ReadoutColor);
                Hud.Line(screen, aimX, aimY - 6, aimX, aimY + 6, ReadoutColor);
            }
        }

        // Heat on the left, throttle and speed on the right.
        int heat = Mech.Heat >> 16;
        Bar(new Pane(w / 32, h / 4, w / 32 + w / 64, h * 3 / 4), heat / (float)HeatMax, heat > HeatWarning ? WarnColor : ReadoutColor);
        Text(font, w / 32, h * 3 / 4 + 4, "HEAT " + heat);
        float throttle = (Mech.Throttle - ThrottleRest) / ThrottleFull;
        Pane throttleBar = new Pane(w - w / 32 - w / 64, h / 4, w - w / 32, h * 3 / 4);
        Bar(throttleBar, Mathf.Abs(throttle), throttle < 0f ? WarnColor : ReadoutColor);
        MechConfig config = Mech.Config;
        Text(font, throttleBar.X0 - w / 16, h * 3 / 4 + 4, SpeedKph + " KPH");

        // Heading along the top.
        int heading = ((Mech.HeadingFixed >> 16) % 360 + 360) % 360;
        Text(font, w / 2 - w / 32, h / 32, "HDG " + heading.ToString("000"));

        DrawDamage(font, config, w, h);
        DrawWeapons(font, config, w, h);
        DrawRadar(w, h);
        DrawTarget(font, w, h);

        if (SimMenus.Paused)
        {
            HudArt.Shape paused = HudArt.Shape11(PausedArt + HudArt.ArtResolution);
            if (paused != null)
            {
                Hud.Shape(screen, paused, 0, w / 2, h / 2);
            }
        }
    }

    /// <summary>The speed readout: the mech's speed in kph, its top speed being the MEK's at the throttle's full span.</summary>
    public int SpeedKph
    {
        get
        {
            MechConfig config = Mech != null ? Mech.Config : null;
            return config != null && config.TopSpeed != 0 ? (int)((long)Mech.SpeedValue * config.Kph / (config.TopSpeed * ThrottleFull)) : 0;
        }
    }

    private void Text(VfxFont p_font, int p_x, int p_y, string p_text)
    {
        Hud.String(Hud.Screen, p_x, p_y, p_font, p_text, HudArt.TextColors);
    }

    // An outlined bar filled from the bottom by the fraction.
    private void Bar(Pane p_bar, float p_fraction, int p_color)
    {
        Outline(p_bar, ReadoutColor);
        int top = p_bar.Y1 - Mathf.RoundToInt(Mathf.Clamp01(p_fraction) * (p_bar.Height - 1));
        if (top < p_bar.Y1)
        {
            Hud.Wipe(new Pane(p_bar.X0 + 1, top, p_bar.X1 - 1, p_bar.Y1 - 1), p_color);
        }
    }

    // A box's four sides on the screen.
    private void Outline(Pane p_box, int p_color)
    {
        Pane screen = Hud.Screen;
        Hud.Line(screen, p_box.X0, p_box.Y0, p_box.X1, p_box.Y0, p_color);
        Hud.Line(screen, p_box.X1, p_box.Y0, p_box.X1, p_box.Y1, p_color);
        Hud.Line(screen, p_box.X1, p_box.Y1, p_box.X0, p_box.Y1, p_color);
        Hud.Line(screen, p_box.X0, p_box.Y1, p_box.X0, p_box.Y0, p_color);
    }

    // One box per section, its fill what is left of its armour and structure.
    private void DrawDamage(VfxFont p_font, MechConfig p_config, int p_w, int p_h)
    {
        if (p_config == null)
        {
            return;
        }
        int size = p_w / 40;
        int left = p_w / 32, top = p_h * 3 / 4 + p_h / 12;
        for (int i = 0; i < p_config.Sections.Length; i++)
        {
            MechSection section = p_config.Sections[i];
            int remaining = section.Armor[0] + section.Armor[1] + section.Internal;
            if (fullSection[i] == 0 || remaining > fullSection[i])
            {
                fullSection[i] = remaining;
            }
            float whole = fullSection[i] > 0 ? remaining / (float)fullSection[i] : 0f;
            int x = left + (i % 4) * (size + 2), y = top + (i / 4) * (size + 2);
            Bar(new Pane(x, y, x + size, y + size), whole, whole < 0.5f ? WarnColor : ReadoutColor);
        }
    }

    // The weapons, the selected one marked, with their ammunition.
    private void DrawWeapons(VfxFont p_font, MechConfig p_config, int p_w, int p_h)
    {
        if (p_config == null || p_font == null)
        {
            return;
        }
        int y = p_h * 3 / 4 + p_h / 12;
        int count = Mathf.Min(p_config.WeaponCount, p_config.Weapons.Length);
        for (int i = 0; i < count; i++)
        {
            WeaponSlot slot = p_config.Weapons[i];
            if (slot.Type < 0)
            {
                continue;
            }
            string name = WeaponDef.Of(slot.Type).Name ?? ("Weapon " + slot.Type);
            string line = (i == Mech.SelectedWeapon ? "> " : "  ") + name
                          + (slot.Destroyed ? " X" : slot.Ammo >= 0 ? " " + slot.Ammo : "");
            Text(p_font, p_w - p_w / 4, y, line);
            y += p_font.Height;
        }
    }

    // The radar circle, the other mechs as blips turned to the mech's heading.
    private void DrawRadar(int p_w, int p_h)
    {
        int radius = p_h / 10;
        int cx = p_w / 2, cy = p_h - radius - p_h / 32;
        Pane screen = Hud.Screen;
        Hud.Ellipse(screen, cx, cy, radius, radius, ReadoutColor);
        Vector3Int own = Mech.Position;
        Quaternion turn = Quaternion.Euler(0f, -Mech.HeadingFixed / 65536f, 0f);
        foreach (MechPilot other in Combat.Mechs)
        {
            if (other == null || other == Mech.Pilot || other.PowerState == 4)
            {
                continue;
            }
            Vector3 offset = turn * (Vector3)(other.ObjectPosition - own);
            offset.y = 0f;
            if (offset.magnitude > RadarRange)
            {
                continue;
            }
            int x = cx + Mathf.RoundToInt(offset.x / RadarRange * radius);
            int y = cy - Mathf.RoundToInt(offset.z / RadarRange * radius);
            int color = Combat.SideOf(Combat.LocalPlayerId, other.Player.Index) == 1 ? EnemyColor : FriendColor;
            Hud.Wipe(new Pane(x - 1, y - 1, x + 1, y + 1), color);
        }
    }

    // The target's box where it shows and its range; the nav point's range.
    private void DrawTarget(VfxFont p_font, int p_w, int p_h)
    {
        TargetInfo target = Mech.Target;
        if (target != null && target.Id >= 0 && (target.Id & InvalidTarget) == 0)
        {
            Text(p_font, p_w / 32, p_h / 8, "TARGET " + Metres(target.Position) + "m");
            if (ProjectWorldPoint(target.Position, out int x, out int y, out _))
            {
                int s = p_w / 40;
                Outline(new Pane(x - s, y - s, x + s, y + s), WarnColor);
            }
        }
        TargetInfo route = Mech.Route;
        if (route != null && route.Id >= 0)
        {
            Text(p_font, p_w / 32, p_h / 8 + (p_font != null ? p_font.Height : 0), "NAV " + Metres(route.Position) + "m");
        }
    }

    private int Metres(Vector3Int p_units)
    {
        Vector3Int d = p_units - Mech.Position;
        return Mathf.RoundToInt(new Vector2(d.x, d.z).magnitude / 100f);
    }
}
