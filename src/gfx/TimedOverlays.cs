/// <summary>
/// Shows up to two timed text messages on the cockpit HUD. ShowInGameMessage fills a free slot, or
/// replaces the weakest slot whose priority does not exceed the request. Draw lays out both slots
/// once, expires messages by the render clock, and draws each live slot's background shape and
/// text. Layout overwrites each slot's Target and text position, so Reset rebuilds the slots and
/// clears s_laidOut to force a fresh layout on the next Draw.
/// </summary>
public static class TimedOverlays
{
    private sealed class Overlay
    {
        public string Text = "";
        public int TextX = 655;
        public int TextY;
        public bool Active;
        public int Priority;
        public int ExpireTime;
        public int Font = 1;
        /// <summary>
        /// Starts at 0 to 65536 on both axes, and Layout converts this with FractionToScreen.
        /// </summary>
        public Pane Target = new Pane(0, 0, 65536, 65536);
    }

    private const int Background = 76;

    /// <summary>The message levels, by the font they are shown in.</summary>
    public static class eGemDisplayLevel { public const int eGemDisplayLevel_Low = 1; }

    /// <summary>
    /// Fixed at two slots; Layout and ShowInGameMessage loop over indices 0 and 1.
    /// </summary>
    private static readonly Overlay[] s_overlays =
        { new Overlay(), new Overlay() };

    private static bool s_laidOut;

    [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => Reset();

    public static void Reset()
    {
        s_overlays[0] = new Overlay();
        s_overlays[1] = new Overlay();
        s_laidOut = false;
    }

    /// <summary>
    /// Compares whole strings, and clears every active slot that holds the text.
    /// </summary>
    public static void Hide(string text)
    {
        foreach (var overlay in s_overlays)
        {
            if (overlay.Active && overlay.Text == text)
            {
                overlay.Active = false;
            }
        }
    }

    private static void Layout()
    {
        s_laidOut = true;

        for (int i = 0; i < 2; i++)
        {
            var overlay = s_overlays[i];
            var rect = Fixed.FractionToScreen(overlay.Target);

            var background = HudArt.Shape11(Background + HudArt.ArtResolution);
            if (background != null)
            {
                rect = FitRectToShape(rect, background.Bounds(0));
            }

            // Moves X0 to 0. Slot 0 moves Y0 to 0, and slot 1 doubles it: Y0 40 becomes 0 and 80.
            int sign = (i == 0) ? -1 : 1;
            int dx = -rect.X0;
            int dy = rect.Y0 * sign;
            rect.X0 += dx; rect.Y0 += dy; rect.X1 += dx; rect.Y1 += dy;
            overlay.Target = rect;

            var (x, y) = Fixed.PointToFrame(rect, overlay.TextX, overlay.TextY);
            overlay.TextX = x;
            overlay.TextY = y;
            var font = HudArt.FontOf(overlay.Font + HudArt.ArtResolution);
            if (font != null)
            {
                // Centres the text vertically. A rect spanning 0 to 99 with a font height of 20
                // gives TextY 40.
                overlay.TextY = (rect.Y1 - rect.Y0 + 1 - font.Height) / 2;
            }
        }
    }

    public static Pane FitRectToShape(Pane rect, int bounds)
    {
        // The high 16 bits of bounds give the shape width and the low 16 bits give its height.
        // Each is divided by the rect's inclusive size.
        int scaleX = Fixed.Div16(bounds >> 16, rect.X1 - rect.X0 + 1);
        int scaleY = Fixed.Div16(bounds & 0xFFFF, rect.Y1 - rect.Y0 + 1);
        return ScaleRectAboutCenter(rect, scaleX, scaleY);
    }

    public static Pane ScaleRectAboutCenter(Pane rect, int scaleX, int scaleY)
    {
        // Centre is X0 plus half the inclusive width, rounded down: X0 10 and X1 19 give 15. Each
        // edge's offset from the centre is then scaled.
        int cx = ((rect.X1 - rect.X0 + 1) >> 1) + rect.X0;
        int cy = ((rect.Y1 - rect.Y0 + 1) >> 1) + rect.Y0;
        return new Pane(
            Fixed.Mul16(rect.X0 - cx, scaleX) + cx,
            Fixed.Mul16(rect.Y0 - cy, scaleY) + cy,
            Fixed.Mul16(rect.X1 - cx, scaleX) + cx,
            Fixed.Mul16(rect.Y1 - cy, scaleY) + cy);
    }

    public static bool ShowInGameMessage(
        string text, int font, int duration, int priority)
    {
        int best = -1;
        int bestPriority = 666;
        int bestExpire = 0;

        for (int i = 0; i < 2; i++)
        {
            var overlay = s_overlays[i];
            // A free slot wins at once.
            if (!overlay.Active)
            {
                best = i;
                break;
            }
            if (overlay.Priority > priority)
            {
                continue;
            }
            // Among slots that do not outrank the request, the lowest priority wins, and on a tie
            // the later expiry wins. With two priority-3 slots expiring at 100 and 200 and a
            // request of priority 5, slot 1 is chosen.
            if (overlay.Priority < bestPriority ||
                (overlay.Priority == bestPriority && overlay.ExpireTime > bestExpire))
            {
                best = i;
                bestPriority = overlay.Priority;
                bestExpire = overlay.ExpireTime;
            }
        }

        if (best == -1)
        {
            // Every slot is active and outranks the request, so the message is dropped.
            return false;
        }

        var chosen = s_overlays[best];
        chosen.Text = text.Length > 255 ? text.Substring(0, 255) : text;
        chosen.Active = true;
        chosen.Priority = priority;
        // Stored as an absolute render-clock time.
        chosen.ExpireTime = duration + SimClock.RenderClock;
        chosen.Font = font < 1 ? 1 : font;
        return true;
    }

    public static void Draw(ICockpitSurface hud)
    {
        if (!s_laidOut)
        {
            Layout();
        }

        foreach (var overlay in s_overlays)
        {
            if (!overlay.Active)
            {
                continue;
            }
            // Expiry is checked only here, so a message stays active until a Draw sees it.
            if (SimClock.RenderClock >= overlay.ExpireTime)
            {
                overlay.Active = false;
                continue;
            }

            var font = HudArt.FontOf(overlay.Font + HudArt.ArtResolution);
            var background = HudArt.Shape11(Background + HudArt.ArtResolution);
            // A slot whose art is missing stays active but is not drawn.
            if (font == null || background == null)
            {
                continue;
            }

            hud.Shape(overlay.Target, background, 0, 0, 0, -1);
            hud.String(overlay.Target, overlay.TextX, overlay.TextY, font,
                overlay.Text, HudArt.TextColors);
        }
    }
}
