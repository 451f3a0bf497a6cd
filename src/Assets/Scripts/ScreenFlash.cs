/*
 * Drives a full-screen tinted overlay that simulates palette shifts. SetPalettes loads palette ids
 * from the first PALG record and derives the infrared tint. The static fade calls set timing state
 * on a lazily created singleton, whose Update turns that state into overlay alpha each frame,
 * timed on SimClock.RenderTicks, while Steps times on SimClock.Current.
 */
using System.Collections.Generic;
using MWImporter;
using UnityEngine;
using UnityEngine.UI;

//! Simulates PalShift's overlay plane
public sealed class ScreenFlash : MonoBehaviour
{
    private const float PeakAlpha = 0.5f;
    /// <summary>
    /// Palette id per effect slot; StartPaletteFade ignores palette numbers outside these 20
    /// entries.
    /// </summary>
    private static readonly int[] s_paletteIds = new int[20];
    private static int s_basePalette;
    private static ScreenFlash s_instance;

    private Image image;
    private Color color;
    private int startTime, fadeIn, fadeBack;
    private bool active, fadeOut;
    private float fadeOutFrom;

    /** Tint of the infrared palette */
    public static Color InfraredTint { get; private set; } = Color.white;


    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_basePalette = 0;
    }

    //! Set which palette is for which effect
    public static void SetPalettes(PrjFile p_prj, List<int> p_tree, int p_basePalette)
    {
        // Cleared first, so ids from an earlier call don't remain when no PALG record is found.
        System.Array.Clear(s_paletteIds, 0, s_paletteIds.Length);
        s_basePalette = p_basePalette;
        foreach (int tree in p_tree)
        {
            foreach (BwdRecord record in BwdStream.Read(p_prj, tree))
            {
                if (record.Tag == "PALG")
                {
                    // Reads 20 signed 16-bit values starting at byte 8 of the record, two bytes
                    // apart.
                    for (int i = 0; i < s_paletteIds.Length; ++i)
                        s_paletteIds[i] = record.S16(8 + i * 2);
                    // Slot 12 holds the palette whose tint becomes InfraredTint.
                    InfraredTint = TintOf(p_prj, s_paletteIds[12]);
                    return;
                }
            }
        }
    }

    //! The tint of a palette is the normalized average of its colors
    private static Color TintOf(PrjFile p_prj, int p_id)
    {
        // Ids of zero or below, and palettes shorter than 256 RGB triples (768 bytes), give white.
        byte[] data = p_id > 0 ? PrjCache.Resource(p_prj, "PAL", p_id) : null;
        if (data == null || data.Length < 768)
            return Color.white;
        float r = 0, g = 0, b = 0;
        for (int i = 0; i < 256; ++i)
        {
            r += data[i * 3] & 63;
            g += data[i * 3 + 1] & 63;
            b += data[i * 3 + 2] & 63;
        }
        float max = Mathf.Max(r, Mathf.Max(g, b));
        // Dividing by the largest sum puts the strongest channel at 1, so sums of 8000, 4000 and
        // 2000 give (1, 0.5, 0.25); an all-zero palette gives white.
        return max > 0 ? new Color(r / max, g / max, b / max) : Color.white;
    }

    //! Zero block
    public static void FlashZappedPalette()
    {
        StartPaletteFade(17, 362, 1);
    }

    //! Zero block with the amount of damage
    public static void FlashZappedPaletteLevel(int p_level)
    {
        // Levels above 15 use the full 362; otherwise the length scales linearly, so level 10
        // gives (int)(10/15*362) = 241, which mode 1 then halves to 120.
        int steps = p_level > 15 ? 362 : (int)(p_level / 15f * 362f);
        StartPaletteFade(17, steps, 1);
    }

    public static void StartPaletteFlash(int p_offset, int p_duration, int p_mode)
    {
        // The offset is relative to the base palette, so a base of 4 and an offset of 3 pick
        // palette 7.
        StartPaletteFade(p_offset + s_basePalette, p_duration, p_mode);
    }

    public static void StartPaletteFade(int p_palette, int p_duration, int p_mode)
    {
        if (p_palette < 0 || p_palette >= s_paletteIds.Length)
            return;

        ScreenFlash instance = Instance;
        // While a timed fade is running, only mode 0 may replace it.
        if (instance.Steps > 0 && p_mode != 0)
            return;

        // Mode 1 splits the duration into equal fade-in and fade-back halves; for example, 362
        // gives 181 and 181.
        if (p_mode == 1)
            p_duration >>= 1;
        instance.color = ColorOf(p_palette);
        instance.startTime = SimClock.Current;
        // Mode 2 starts at full strength and only fades back. Every other mode fades in, and all
        // modes but 1 and 2 then hold at peak.
        instance.fadeIn = p_mode == 2 ? 0 : p_duration;
        instance.fadeBack = p_mode == 1 || p_mode == 2 ? p_duration : int.MaxValue;
        instance.active = true;
        instance.fadeOut = false;
    }

    //! Set the base palette; palettes without an own fade fade the overlay out
    public static void FadeToBasePalette(int p_palette, int p_duration)
    {
        s_basePalette = p_palette;
        // Palettes 12, 16 and 17 get a held overlay in their own color; any other base palette
        // fades out an active overlay from its current alpha.
        switch (p_palette)
        {
            case 12:
            case 16:
            case 17:
                StartPaletteFade(p_palette, p_duration, 0);
                break;
            default:
                ScreenFlash instance = Instance;
                if (!instance.active)
                    return;
                instance.fadeOutFrom = instance.image.color.a;
                instance.startTime = SimClock.Current;
                instance.fadeIn = 0;
                instance.fadeBack = Mathf.Max(1, p_duration);
                instance.fadeOut = true;
                break;
        }
    }

    public static int GetPaletteFadeSteps()
    {
        return s_instance != null ? s_instance.Steps : 0;
    }

    private int Steps
    {
        get
        {
            if (!active)
                return 0;
            int elapsed = SimClock.Current - startTime;
            // A held fade counts as running only during its fade-in; a timed fade counts as
            // running until fade-in plus fade-back have passed.
            if (fadeBack == int.MaxValue)
                return elapsed < fadeIn ? 1 : 0;
            return elapsed < fadeIn + fadeBack ? 1 : 0;
        }
    }

    /** Return the color of palette */
    private static Color ColorOf(int p_palette)
    {
        switch (p_palette)
        {
            case 16: //! 3Dfx infrared vision
                return Color.black;
            case 17: //! 3Dfx zero block
                return new Color(1, 8f / 255f, 8f / 255f);
            default:
                return Color.clear;
        }
    }

    private static ScreenFlash Instance
    {
        get
        {
            if (s_instance != null)
                return s_instance;
            //! Canvas covers the whole screen.
            GameObject go = new GameObject("ScreenFlash", typeof(RectTransform), typeof(Canvas));
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;

            GameObject plane = new GameObject("Plane", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            plane.transform.SetParent(go.transform, false);
            RectTransform anchor = (RectTransform)plane.transform;
            anchor.anchorMin = Vector2.zero;
            anchor.anchorMax = Vector2.one;
            anchor.offsetMin = anchor.offsetMax = Vector2.zero;

            s_instance = go.AddComponent<ScreenFlash>();
            s_instance.image = plane.GetComponent<Image>();
            // A high sorting order and no raycast target put the overlay above lower-ordered
            // canvases without blocking clicks on the UI beneath it.
            s_instance.image.raycastTarget = false;
            s_instance.image.color = Color.clear;
            return s_instance;
        }
    }

    private void Update()
    {
        float alpha = 0;
        if (active && fadeOut)
        {
            float t = SimClock.RenderTicks - startTime;
            if (t < fadeBack)
                alpha = fadeOutFrom * (1 - t / fadeBack);
            else
                active = fadeOut = false;
        }
        else if (active)
        {
            float t = SimClock.RenderTicks - startTime;
            // Ramps up to PeakAlpha over fadeIn (fadeIn 181 at t 90 gives 0.5*90/181 ≈ 0.25), then
            // holds or ramps back down over fadeBack.
            if (t < fadeIn)
                alpha = PeakAlpha * t / Mathf.Max(1, fadeIn);
            else if (fadeBack == int.MaxValue)
                alpha = PeakAlpha;
            else if (t < fadeIn + fadeBack)
                alpha = PeakAlpha * (1 - (t - fadeIn) / Mathf.Max(1, fadeBack));
            else
                active = false;
        }
        image.color = new Color(color.r, color.g, color.b, alpha * color.a);
    }

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }
}
