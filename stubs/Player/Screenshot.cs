// Part of the stand-in for Unity's player: its screen, as a picture.
// What the Player's "shot" writes: a PNG of what the UI shows, at the screen's size. Each active, enabled
// RawImage and Image under an enabled Canvas is drawn at its RectTransform's rect on the screen: its texture (the
// RawImage's uvRect of it; white for an Image, which the game gives no sprite, or a RawImage with no texture),
// nearest-neighbour scaled, tinted by the graphic's colour and alpha-blended over what is below. Root canvases draw
// by sortingOrder, and within a canvas parents come before their children and siblings in order. That is the only
// drawing the stand-in does: the rest of the screen is black.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static class Screenshot
    {
        public static void Write(string path)
        {
            int w = Screen.width, h = Screen.height;
            Color32[] pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(0, 0, 0, 255);
            var textures = new Dictionary<Texture, Texels>();
            foreach (Graphic g in DrawOrder()) Draw(g, pixels, w, h, textures);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, Png(pixels, w, h));
        }

        /// <summary>The images the UI draws, first to last.</summary>
        internal static List<Graphic> DrawOrder()
        {
            var order = new Dictionary<GameObject, int>();
            foreach (GameObject go in Engine.AllObjects()) order[go] = order.Count;
            IEnumerable<Canvas> roots = UnityEngine.Object.FindObjectsOfType<Canvas>()
                .Where(c => c.ParentCanvas() == null)
                .OrderBy(c => c.sortingOrder).ThenBy(c => order.TryGetValue(c.gameObject, out int i) ? i : int.MaxValue);
            var drawn = new List<Graphic>();
            foreach (Canvas root in roots) Collect(root.transform, drawn);
            return drawn;
        }

        private static void Collect(Transform t, List<Graphic> drawn)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy) return;
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return;
            foreach (Graphic g in go.GetComponents<Graphic>())
                if (g.enabled && (g is RawImage || g is Image)) drawn.Add(g);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), drawn);
        }

        private sealed class Texels
        {
            public Color32[] Pixels;
            public int Width, Height;
            public TextureWrapMode Wrap;
        }

        private static readonly Texels White = new Texels { Pixels = new[] { new Color32(255, 255, 255, 255) }, Width = 1, Height = 1 };

        /// <summary>The texture's pixels, bottom row first; a render texture is read back through ReadPixels.</summary>
        private static Texels Read(Texture texture, Dictionary<Texture, Texels> cache)
        {
            if (texture == null) return White;
            if (cache.TryGetValue(texture, out Texels texels)) return texels;
            texels = null;
            try
            {
                if (texture is Texture2D t2)
                    texels = new Texels { Pixels = t2.GetPixels32(), Width = t2.width, Height = t2.height, Wrap = t2.wrapMode };
                else if (texture is RenderTexture rt)
                {
                    RenderTexture before = RenderTexture.active;
                    RenderTexture.active = rt;
                    Texture2D copy = new Texture2D(rt.width, rt.height);
                    copy.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    RenderTexture.active = before;
                    texels = new Texels { Pixels = copy.GetPixels32(), Width = rt.width, Height = rt.height, Wrap = rt.wrapMode };
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Screenshot: the pixels of " + texture.name + " could not be read: " + e.Message);
            }
            if (texels != null && (texels.Width <= 0 || texels.Height <= 0 || texels.Pixels == null || texels.Pixels.Length < texels.Width * texels.Height)) texels = null;
            cache[texture] = texels;
            return texels;
        }

        private static int Wrap(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Clamp: return Math.Clamp(i, 0, size - 1);
                case TextureWrapMode.Mirror:
                {
                    int period = ((i % (2 * size)) + 2 * size) % (2 * size);
                    return period < size ? period : 2 * size - 1 - period;
                }
                case TextureWrapMode.MirrorOnce: return Math.Clamp(i < 0 ? -i - 1 : i, 0, size - 1);
                default: return ((i % size) + size) % size;
            }
        }

        private static void Draw(Graphic g, Color32[] screen, int w, int h, Dictionary<Texture, Texels> cache)
        {
            if (!(g.transform is RectTransform rt)) return;
            Rect r = rt.WorldRect();
            if (r.width <= 0 || r.height <= 0) return;
            RawImage raw = g as RawImage;
            Texels tex = Read(raw != null ? raw.texture : null, cache);
            if (tex == null) return;
            Rect uv = raw != null ? raw.uvRect : new Rect(0, 0, 1, 1);
            Color tint = g.color;
            // The pixels whose centres fall inside the rect.
            int x0 = Math.Max(0, (int)Math.Ceiling(r.xMin - 0.5f)), x1 = Math.Min(w, (int)Math.Ceiling(r.xMax - 0.5f));
            int y0 = Math.Max(0, (int)Math.Ceiling(r.yMin - 0.5f)), y1 = Math.Min(h, (int)Math.Ceiling(r.yMax - 0.5f));
            for (int y = y0; y < y1; y++)
            {
                float v = uv.y + (y + 0.5f - r.y) / r.height * uv.height;
                int ty = Wrap((int)Math.Floor(v * tex.Height), tex.Height, tex.Wrap);
                for (int x = x0; x < x1; x++)
                {
                    float u = uv.x + (x + 0.5f - r.x) / r.width * uv.width;
                    int tx = Wrap((int)Math.Floor(u * tex.Width), tex.Width, tex.Wrap);
                    Color32 c = tex.Pixels[ty * tex.Width + tx];
                    float a = c.a / 255f * tint.a;
                    if (a <= 0f) continue;
                    ref Color32 d = ref screen[y * w + x];
                    d.r = Blend(c.r / 255f * tint.r, d.r, a);
                    d.g = Blend(c.g / 255f * tint.g, d.g, a);
                    d.b = Blend(c.b / 255f * tint.b, d.b, a);
                    d.a = (byte)Math.Clamp((int)Math.Round((a + d.a / 255f * (1f - a)) * 255f), 0, 255);
                }
            }
        }

        private static byte Blend(float src, byte dst, float a) =>
            (byte)Math.Clamp((int)Math.Round((src * a + dst / 255f * (1f - a)) * 255f), 0, 255);

        /// <summary>An RGBA PNG, rows from the top as PNG wants (pixels are bottom-up, as in Unity).</summary>
        public static byte[] Png(Color32[] pixels, int w, int h)
        {
            MemoryStream raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = pixels[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            MemoryStream z = new MemoryStream();
            using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] ihdr = new byte[13];
            Be(ihdr, 0, w); Be(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] len = new byte[4]; Be(len, 0, data.Length); s.Write(len);
            byte[] td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Array.Copy(data, 0, td, 4, data.Length);
            s.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            byte[] c = new byte[4]; Be(c, 0, (int)~crc); s.Write(c);
        }
    }
}
