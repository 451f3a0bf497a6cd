/*
 * Plays a scripted full-screen sequence as a state machine that Frame advances once per render
 * frame, timed in SimClock.RenderClock ticks. States 0–3 move the world camera's viewport through
 * a RectTransition while the HUD is wiped around it. States 4–6 hide the camera and show two GIF
 * images that fade in. State 7 opens menu 3 and waits for the menus to close and the game to be
 * unpaused. State -1 holds the image briefly, then restores a full-screen camera and frees the
 * texture. Fades run on Unity's unscaled time rather than on the render clock.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// A full-screen interlude. The 3D view grows out of the centre, then shrinks back to
/// the centre point. Two full-screen images then fade in one after the other, and a
/// menu is requested. Once the menus are closed the normal view comes back.
/// <see cref="Active"/> is true while the interlude is running.
/// </summary>
public static class Dorcs
{
    //  Fractions of the display in 16.16 fixed point, y-down from the top-left; the
    //  scene camera viewports below apply the y flip.
    static readonly Pane PointRect = new(0x8000, 0x8000, 0x8000, 0x8000);
    /// <summary>
    /// These are roughly 0.49 to 0.51 of the display on each axis, a small square around the
    /// centre, while ToRect spans the whole display.
    /// </summary>
    static readonly Pane FromRect = new(32113, 32113, 33423, 33423);
    static readonly Pane ToRect = new(0, 0, 0x10000, 0x10000);

    //  Render clock ticks per second; fade durations are given in the same units.
    const int FadeTickRate = 181;

    /// <summary>
    /// Valid values are 0 through 7 and -1. Frame returns to 0 when the sequence ends.
    /// </summary>
    static int s_state;
    static bool s_active;
    static int s_time;
    static RectTransition s_transition;
    /// <summary>
    /// This is the direction flag passed to RectTransition.Update. The first pass of state 2 runs
    /// with true and the second runs with false.
    /// </summary>
    static bool s_reverse = true;
    static Pane s_point;
    static Texture2D s_gif;
    static Color32[] s_gifPixels;
    static Color32[] s_tinted;
    static bool s_gifLoaded;
    /// <summary>
    /// s_fadeTo starts at 1, so Brightness is full before any fade has begun.
    /// </summary>
    static float s_fadeFrom, s_fadeTo = 1f, s_fadeStart, s_fadeSeconds;

    public static bool Active { get { return s_active; } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Reset()
    {
        s_active = false;
        s_state = 0;
        // Reset does not restore the camera; only the end of state -1 does that.
        if (s_gif != null) Object.Destroy(s_gif);
        s_gif = null;
        s_tinted = null;
        s_gifPixels = null;
        s_gifLoaded = false;
    }

    public static void Show()
    {
        // A repeated call while the sequence is running is ignored, so the sequence restarts only
        // after it has finished.
        if (s_active) return;
        s_active = true;
        s_state = 0;
    }

    /// <summary>One tick of the interlude. Returns true on frames where the interlude draws nothing.</summary>
    public static bool Frame(HudPage p_hud, Camera p_camera)
    {
        if (!s_active) return true;
        Pane display = p_hud.Display;
        int time = SimClock.RenderClock;
        switch (s_state)
        {
            case 0:
                //  Start of state: both rect endpoints and the centre point.
                Pane from = Fixed.FractionToFrame(display, FromRect);
                Pane to = Fixed.FractionToFrame(display, ToRect);
                s_point = Fixed.FractionToFrame(display, PointRect);
                // The duration set here is replaced in state 1 before the transition starts.
                s_transition = new RectTransition(FadeTickRate, from, to, null);

                s_gifLoaded = false;
                //  Short pause before the view starts to move.
                s_time = time + 905;
                s_state = 1;
                return true;

            case 1:
                if (time < s_time) return true;
                //  Start the wide shot (3.5 s).
                s_transition.Duration = 633;
                s_reverse = true;
                s_transition.Start();
                s_state = 2;
                // Falling through draws the first transition frame on the same tick instead of one
                // frame later.
                goto case 2;

            case 2:
            {
                // In-game menus are closed on every frame so that none can stay open over the
                // sequence.
                SimMenus.CloseInGameMenus();
                // Update returns null once the current pass has finished.
                Pane? disp = s_transition.Update(s_reverse);
                if (disp != null)
                {
                    ShowView(p_hud, p_camera, disp.Value, -1);
                }
                else if (s_reverse)
                {
                    //  Move to zoom towards the center point.
                    s_reverse = false;
                    s_transition.Start();
                    // On the frame where the passes switch, the whole display is shown.
                    ShowView(p_hud, p_camera, display, -1);
                }
                else
                {
                    //  Start scene end phase (4 s).
                    s_transition.Duration = 724;
                    // Replacing the first endpoint makes the last transition run between the
                    // centre point and the full display.
                    s_transition.First = s_point;
                    s_transition.Start();
                    s_state = 3;
                    goto case 3;
                }
                break;
            }

            case 3:
            {
                SimMenus.CloseInGameMenus();
                Pane? disp = s_transition.UpdateByAxis(true);
                if (disp != null)
                {
                    // The view is outlined in palette colour 10 during this phase.
                    ShowView(p_hud, p_camera, disp.Value, 10);
                    break;
                }
                s_state = 4;
                goto case 4;
            }

            case 4:
                //  Hide the view and fade in the first image.
                SimMenus.CloseInGameMenus();
                HideView(p_camera);
                // A zero-tick fade sets brightness to 0 at once. The following one-second fade
                // then starts from that 0.
                StartFade(0, 0f, 0);
                // If loading fails, s_gifLoaded stays false from state 0 and DrawGif only blanks
                // the display.
                if (LoadGif("VFXJK.BIN"))
                {
                    s_gifLoaded = true;
                    StartFade(0, 1f, FadeTickRate);
                }
                DrawGif(p_hud, display);
                // 271 ticks is about 1.5 seconds.
                s_time = time + 271;
                s_state = 5;
                break;

            case 5:
                //  Then switch to the second image.
                SimMenus.CloseInGameMenus();
                if (time >= s_time)
                {
                    // The second image is tried only after the first one loaded. If it fails, the
                    // flag is cleared and later states draw black.
                    if (s_gifLoaded && LoadGif("VFXHD.BIN"))
                    {
                        StartFade(0, 0f, 0);
                        StartFade(0, 1f, FadeTickRate);
                    }
                    else s_gifLoaded = false;
                    s_time = time + 271;
                    s_state = 6;
                }
                DrawGif(p_hud, display);
                break;

            case 6:
                SimMenus.CloseInGameMenus();
                DrawGif(p_hud, display);
                if (time < s_time) break;
                SimMenus.RequestMenu(3);
                s_state = 7;
                break;

            case 7:
                //  The image stays behind the menus until they are closed.
                DrawGif(p_hud, display);
                SimMenus.Draw(p_hud);
                // The sequence waits while any menu is open or the game is paused.
                if (SimMenus.AnyMenuOpen || SimMenus.Paused) break;
                s_time = time + 271;
                s_state = -1;
                break;

            case -1:
                //  Keep the image a moment longer, then restore the view and finish.
                SimMenus.CloseInGameMenus();
                if (time < s_time) DrawGif(p_hud, display);
                else
                {
                    p_hud.Wipe(display, 0);
                    // The camera is given back a full-screen viewport before the sequence
                    // deactivates.
                    if (p_camera != null) { p_camera.rect = new Rect(0, 0, 1, 1); p_camera.enabled = true; }
                    if (s_gif != null) Object.Destroy(s_gif);
                    s_gif = null;
                    s_tinted = null;
                    s_gifPixels = null;
                    s_active = false;
                    s_state = 0;
                }
                break;
        }
        // Every frame on which the sequence is active reports that it drew.
        return false;
    }

    /// <summary>Sets the world camera to the given rect (Y top-down) and wipes the HUD around it.</summary>
    static void ShowView(HudPage p_hud, Camera p_camera, Pane p_rect, int p_outline)
    {
        Pane display = p_hud.Display;
        // An inverted rect hides the camera and blanks the whole display.
        if (p_rect.X1 < p_rect.X0 || p_rect.Y1 < p_rect.Y0)
        {
            HideView(p_camera);
            p_hud.Wipe(display, 0);
            return;
        }
        float width = display.X1 - display.X0 + 1;
        float height = display.Y1 - display.Y0 + 1;
        if (p_camera != null)
        {
            p_camera.enabled = true;
            // Camera rects measure y from the bottom. With a display of rows 0..479 and a view of
            // rows 100..379, y = (479 − 379)/480 and the height is 280/480. Max(1, …) keeps at
            // least one pixel.
            p_camera.rect = new Rect((p_rect.X0 - display.X0) / width, (display.Y1 - p_rect.Y1) / height,
                Mathf.Max(1, p_rect.X1 - p_rect.X0 + 1) / width, Mathf.Max(1, p_rect.Y1 - p_rect.Y0 + 1) / height);
        }
        // The top and bottom bands span the full width. The left and right bands cover only the
        // rect's rows, so the four wipes never overlap.
        if (p_rect.Y0 > display.Y0) p_hud.Wipe(new Pane(display.X0, display.Y0, display.X1, p_rect.Y0 - 1), 0);
        if (p_rect.Y1 < display.Y1) p_hud.Wipe(new Pane(display.X0, p_rect.Y1 + 1, display.X1, display.Y1), 0);
        if (p_rect.X0 > display.X0) p_hud.Wipe(new Pane(display.X0, p_rect.Y0, p_rect.X0 - 1, p_rect.Y1), 0);
        if (p_rect.X1 < display.X1) p_hud.Wipe(new Pane(p_rect.X1 + 1, p_rect.Y0, display.X1, p_rect.Y1), 0);
        // A negative colour means no outline. Line coordinates are relative to the rect, from 0 to
        // dw and from 0 to dh.
        if (p_outline >= 0)
        {
            int dw = p_rect.X1 - p_rect.X0;
            int dh = p_rect.Y1 - p_rect.Y0;
            p_hud.Line(p_rect, 0, 0, dw, 0, p_outline);
            p_hud.Line(p_rect, dw, 0, dw, dh, p_outline);
            p_hud.Line(p_rect, dw, dh, 0, dh, p_outline);
            p_hud.Line(p_rect, 0, dh, 0, 0, p_outline);
        }
    }

    static void HideView(Camera p_camera)
    {
        if (p_camera != null) p_camera.enabled = false;
    }

    static void StartFade(float p_from, float p_to, int p_ticks)
    {
        // A timed fade starts from the level currently shown, so a fade started during another
        // continues without a jump. A zero-tick fade jumps straight to p_from.
        s_fadeFrom = p_ticks > 0 ? Brightness : p_from;
        s_fadeTo = p_to;
        s_fadeStart = Time.unscaledTime;
        // 181 is the same rate as FadeTickRate, so 181 ticks make one second.
        s_fadeSeconds = p_ticks / 181f;
    }

    static float Brightness
    {
        get
        {
            if (s_fadeSeconds <= 0f) return s_fadeTo;
            return Mathf.Lerp(s_fadeFrom, s_fadeTo, Mathf.Clamp01((Time.unscaledTime - s_fadeStart) / s_fadeSeconds));
        }
    }

    static void DrawGif(HudPage p_hud, Pane p_display)
    {
        // The whole display is blanked first, so everything outside the image stays black.
        p_hud.Wipe(p_display, 0);
        if (!s_gifLoaded || s_gif == null) return;
        float level = Brightness;
        // The pixels are scaled by the fade level every frame into s_tinted, then uploaded without
        // mipmaps.
        for (int i = 0; i < s_gifPixels.Length; i++)
        {
            Color32 c = s_gifPixels[i];
            s_tinted[i] = new Color32((byte)(c.r * level), (byte)(c.g * level), (byte)(c.b * level), 255);
        }
        s_gif.SetPixels32(s_tinted);
        s_gif.Apply(false);
        //  The art is shown at its native size in the centre of the panel.
        int cx = (p_display.X0 + p_display.X1) / 2;
        int cy = (p_display.Y0 + p_display.Y1) / 2;
        // For example, a display of 0..639 and an image 320 wide give cx = 319 and left = 159.
        int left = cx - s_gif.width / 2;
        int top = cy - s_gif.height / 2;
        p_hud.Texture(new Pane(left, top, left + s_gif.width - 1, top + s_gif.height - 1), s_gif);
    }

    /// <summary>Decodes one of the full-screen GIF art files into a texture.</summary>
    static bool LoadGif(string p_name)
    {
        string path = GameFiles.Locate(Path.Combine("VFX", p_name));
        if (!GameFs.FileExists(path)) return false;
        byte[] data;
        using (Stream stream = GameFs.OpenRead(path))
        using (MemoryStream buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            data = buffer.ToArray();
        }
        if (!Gif.Decode(data, out int width, out int height, out Color32[] pixels)) return false;
        // Any earlier texture is destroyed only after the new file has decoded.
        if (s_gif != null) Object.Destroy(s_gif);
        s_gif = new Texture2D(width, height, TextureFormat.RGBA32, false);
        s_gif.filterMode = FilterMode.Trilinear;
        //  The decode is top-down and the UI quad's v runs the other way, so the rows
        //  are stored bottom-up here and the quad is drawn unflipped.
        s_gifPixels = new Color32[pixels.Length];
        // Source row y goes to row height − 1 − y.
        for (int y = 0; y < height; y++) System.Array.Copy(pixels, y * width, s_gifPixels, (height - 1 - y) * width, width);
        s_tinted = new Color32[pixels.Length];
        return true;
    }

    /// <summary>Minimal GIF decoder: extensions are skipped and the first image is returned.</summary>
    static class Gif
    {
        public static bool Decode(byte[] p_data, out int r_width, out int r_height, out Color32[] r_pixels)
        {
            r_width = r_height = 0;
            r_pixels = null;
            // A GIF needs its 6-byte signature and 7-byte screen descriptor, so at least 13 bytes.
            if (p_data.Length < 13 || p_data[0] != 'G' || p_data[1] != 'I' || p_data[2] != 'F') return false;
            // Offset 10 holds the packed flags of the screen descriptor. Skipping three bytes
            // leaves p at 13, where the global colour table starts.
            int p = 10;
            int packed = p_data[p];
            p += 3; // packed, background, aspect
            Color32[] global = null;
            // The table size is 2 << n, so n = 7 gives 256 entries.
            if ((packed & 0x80) != 0) global = ReadPalette(p_data, ref p, 2 << (packed & 7));
            while (p < p_data.Length)
            {
                // 0x21 starts an extension and 0x2C an image. Any other byte, including the
                // trailer, fails the decode.
                int block = p_data[p++];
                if (block == 0x21)
                {
                    p++; // extension label
                    SkipSubBlocks(p_data, ref p);
                    continue;
                }
                if (block != 0x2C) return false;
                // The descriptor's first four bytes (left and top) are skipped. Width and height
                // are little-endian.
                int width = p_data[p + 4] | (p_data[p + 5] << 8);
                int height = p_data[p + 6] | (p_data[p + 7] << 8);
                int descriptor = p_data[p + 8];
                p += 9;
                Color32[] palette = global;
                // A local colour table takes the place of the global one for this image.
                if ((descriptor & 0x80) != 0) palette = ReadPalette(p_data, ref p, 2 << (descriptor & 7));
                if (palette == null || width == 0 || height == 0) return false;
                byte[] indices = Lzw(p_data, ref p, width * height);
                Color32[] pixels = new Color32[width * height];
                bool interlaced = (descriptor & 0x40) != 0;
                // Interlaced rows arrive as 0, 8, 16… then 4, 12… then 2, 6… then 1, 3…. With a
                // height of 10, the output rows are 0, 8, 4, 2, 6, 1, 3, 5, 7, 9.
                int y = 0, pass = 0;
                int step = interlaced ? 8 : 1;
                for (int i = 0; i < height; i++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = indices[i * width + x];
                        // Indices beyond the palette are drawn as opaque black.
                        pixels[y * width + x] = index < palette.Length ? palette[index] : new Color32(0, 0, 0, 255);
                    }
                    y += step;
                    while (interlaced && y >= height && pass < 3)
                    {
                        pass++;
                        y = pass == 1 ? 4 : pass == 2 ? 2 : 1;
                        step = pass == 1 ? 8 : pass == 2 ? 4 : 2;
                    }
                }
                //  Only the first image is decoded.
                r_width = width;
                r_height = height;
                r_pixels = pixels;
                return true;
            }
            return false;
        }

        static Color32[] ReadPalette(byte[] p_data, ref int p, int p_count)
        {
            Color32[] result = new Color32[p_count];
            // If the data runs out, the remaining entries stay at default, which is transparent
            // black.
            for (int i = 0; i < p_count && p + 2 < p_data.Length; i++, p += 3)
                result[i] = new Color32(p_data[p], p_data[p + 1], p_data[p + 2], 255);
            return result;
        }

        static void SkipSubBlocks(byte[] p_data, ref int p)
        {
            while (p < p_data.Length)
            {
                int size = p_data[p++];
                // A zero-length sub-block ends the sequence.
                if (size == 0) break;
                p += size;
            }
        }

        /// <summary>GIF variant-LZW decoder.</summary>
        static byte[] Lzw(byte[] p_data, ref int p, int p_count)
        {
            int minBits = p_data[p++];
            var stream = new MemoryStream();
            while (p < p_data.Length)
            {
                int size = p_data[p++];
                if (size == 0) break;
                // The last sub-block is truncated if it runs past the end of the data.
                stream.Write(p_data, p, Mathf.Min(size, p_data.Length - p));
                p += size;
            }
            byte[] data = stream.ToArray();
            byte[] output = new byte[p_count];
            // With minBits 8, clear is 256, end is 257, the first free code is 258 and codes start
            // 9 bits wide.
            int clear = 1 << minBits, end = clear + 1;
            var prefix = new int[4096];
            var suffix = new byte[4096];
            var stack = new byte[4097];
            int codeSize = minBits + 1, next = clear + 2;
            int old = -1, first = 0;
            int count = 0;
            long bits = 0;
            while (count < p_count)
            {
                // Decoding stops when a full code no longer fits in the data, and the rest of the
                // output stays at zero.
                if ((bits + codeSize + 7) / 8 > data.Length) break;
                int code = 0;
                for (int i = 0; i < codeSize; i++)
                {
                    // Codes are packed least significant bit first.
                    if ((data[bits >> 3] >> (int)(bits & 7) & 1) != 0) code |= 1 << i;
                    bits++;
                }
                if (code == clear) { codeSize = minBits + 1; next = clear + 2; old = -1; continue; }
                if (code == end) break;
                int top = 0, c = code;
                // The first code after a clear is a literal and is written directly.
                if (old == -1)
                {
                    output[count++] = (byte)code;
                    old = first = code;
                    continue;
                }
                // A code that is not yet in the table expands to the previous string plus that
                // string's first byte.
                if (code >= next) { stack[top++] = (byte)first; c = old; }
                // The prefix chain yields bytes last to first, and popping the stack puts them
                // back in order.
                while (c >= clear) { stack[top++] = suffix[c]; c = prefix[c]; }
                first = c;
                stack[top++] = (byte)first;
                while (top > 0 && count < p_count) output[count++] = stack[--top];
                // The table holds at most 4096 entries. Once it is full, no entries are added
                // until the next clear code.
                if (next < 4096)
                {
                    prefix[next] = old;
                    suffix[next] = (byte)first;
                    next++;
                    // The code width grows by one bit when next reaches 2^codeSize, up to a limit
                    // of 12 bits.
                    if (next == 1 << codeSize && codeSize < 12) codeSize++;
                }
                old = code;
            }
            return output;
        }
    }
}
