// Stand-in for Unity's textures, written from the game's calls: Texture, Texture2D, RenderTexture and Cubemap
// with their pixels kept in memory (rows bottom-up, as in Unity): the copy scripts read and write, and the GPU's
// copy that Apply and LoadImage upload. ImageConversion reads and writes PNG. Graphics.Blit (mips, filtering and
// sRGB/linear as a GPU samples), Graphics.CopyTexture and Texture2D.ReadPixels move pixels between them for
// real; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        RGB9e5Float = 22, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, RG16 = 62, R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24,
        RG16 = 25, R16 = 28
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    /// <summary>Thrown where Unity throws it: pixels of a texture that is no longer readable.</summary>
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    /// <summary>A texture's pixels: slices (cube faces, array layers) of width x height, rows bottom-up. 8-bit
    /// formats keep Color32, as the GPU would, the others keep floats.</summary>
    internal sealed class TexturePixels
    {
        internal readonly int width, height, slices;
        internal readonly bool hdr;
        private readonly Color32[][] m_Bytes;
        private readonly Color[][] m_Floats;

        internal TexturePixels(int width, int height, int slices, bool hdr, Color fill)
        {
            this.width = Math.Max(width, 1); this.height = Math.Max(height, 1); this.slices = Math.Max(slices, 1); this.hdr = hdr;
            int n = this.width * this.height;
            if (hdr)
            {
                m_Floats = new Color[this.slices][];
                for (int s = 0; s < this.slices; s++) { m_Floats[s] = new Color[n]; Array.Fill(m_Floats[s], fill); }
            }
            else
            {
                m_Bytes = new Color32[this.slices][];
                Color32 f = fill;
                for (int s = 0; s < this.slices; s++) { m_Bytes[s] = new Color32[n]; Array.Fill(m_Bytes[s], f); }
            }
        }

        private TexturePixels(TexturePixels o)
        {
            width = o.width; height = o.height; slices = o.slices; hdr = o.hdr;
            m_Bytes = o.m_Bytes?.Select(s => (Color32[])s.Clone()).ToArray();
            m_Floats = o.m_Floats?.Select(s => (Color[])s.Clone()).ToArray();
        }
        internal TexturePixels Clone() => new TexturePixels(this);

        internal Color Get(int slice, int i) => hdr ? m_Floats[slice][i] : (Color)m_Bytes[slice][i];
        internal Color32 Get32(int slice, int i) => hdr ? (Color32)m_Floats[slice][i] : m_Bytes[slice][i];
        internal void Set(int slice, int i, Color c) { if (hdr) m_Floats[slice][i] = c; else m_Bytes[slice][i] = c; }
        internal void Set32(int slice, int i, Color32 c) { if (hdr) m_Floats[slice][i] = c; else m_Bytes[slice][i] = c; }

        internal Color[] GetAll(int slice)
        {
            Color[] result = new Color[width * height];
            for (int i = 0; i < result.Length; i++) result[i] = Get(slice, i);
            return result;
        }

        /// <summary>The slice's own 8-bit pixels, for a view that writes into them.</summary>
        internal Color32[] Raw32(int slice) => m_Bytes[slice];

        internal Color32[] GetAll32(int slice)
        {
            if (!hdr) return (Color32[])m_Bytes[slice].Clone();
            Color32[] result = new Color32[width * height];
            for (int i = 0; i < result.Length; i++) result[i] = m_Floats[slice][i];
            return result;
        }

        internal void CopySlice(int slice, TexturePixels dst, int dstSlice)
        {
            int w = Math.Min(width, dst.width), h = Math.Min(height, dst.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (hdr || dst.hdr) dst.Set(dstSlice, y * dst.width + x, Get(slice, y * width + x));
                    else dst.Set32(dstSlice, y * dst.width + x, Get32(slice, y * width + x));
                }
        }

        /// <summary>The next mip level: each pixel the mean of the 2x2 block above it, averaged in linear values.</summary>
        internal TexturePixels Half(bool srgb)
        {
            var next = new TexturePixels(Math.Max(width / 2, 1), Math.Max(height / 2, 1), slices, hdr, Color.clear);
            for (int s = 0; s < slices; s++)
                for (int y = 0; y < next.height; y++)
                    for (int x = 0; x < next.width; x++)
                    {
                        Color sum = Color.clear;
                        for (int j = 0; j < 2; j++)
                            for (int i = 0; i < 2; i++)
                            {
                                Color c = Get(s, Math.Min(y * 2 + j, height - 1) * width + Math.Min(x * 2 + i, width - 1));
                                sum += srgb ? c.linear : c;
                            }
                        sum /= 4f;
                        next.Set(s, y * next.width + x, srgb ? sum.gamma : sum);
                    }
            return next;
        }
    }

    public class Texture : Object
    {
        /// <summary>What scripts read and write (a readable texture's CPU copy).</summary>
        internal TexturePixels m_Pixels;
        /// <summary>What the GPU holds: uploaded by Apply and LoadImage; what Blit and CopyTexture read.</summary>
        internal TexturePixels m_Gpu;
        private List<TexturePixels> m_Mips;
        internal int m_Width, m_Height;
        /// <summary>Stored values are sRGB-encoded: sampling decodes them to linear (the project is in linear space).</summary>
        internal bool m_Srgb;
        internal bool m_Readable = true;
        internal int m_MipCount = 1;
        internal TextureWrapMode m_WrapU, m_WrapV;

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Texture.width can't be set on " + GetType().Name); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Texture.height can't be set on " + GetType().Name); }
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set => throw new NotSupportedException("Texture.dimension can't be set on " + GetType().Name); }
        public virtual bool isReadable => m_Readable;
        /// <summary>The GPU copy's format as far as the stand-in keeps it: sRGB-encoded or not.</summary>
        public GraphicsFormat graphicsFormat => m_Srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
        public int mipmapCount => m_MipCount;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get => m_WrapU; set { m_WrapU = m_WrapV = value; } }

        internal override Object ShallowCopy()
        {
            Texture copy = (Texture)base.ShallowCopy();
            copy.m_Pixels = m_Pixels?.Clone();
            copy.m_Gpu = ReferenceEquals(m_Gpu, m_Pixels) ? copy.m_Pixels : m_Gpu?.Clone();
            copy.m_Mips = null;
            return copy;
        }

        internal static int MipCount(int w, int h)
        {
            int n = 1, size = Math.Max(w, h);
            while (size > 1) { size >>= 1; n++; }
            return n;
        }

        /// <summary>The GPU copy (a render texture is made when first drawn to or read).</summary>
        internal virtual TexturePixels Gpu => m_Gpu;

        /// <summary>Sends the script-side pixels to the GPU copy, as Apply does.</summary>
        internal void Upload()
        {
            m_Gpu = m_Pixels.Clone();
            m_Mips = null;
        }

        /// <summary>Marks the GPU copy changed (drawn or copied into), so its mips are made again.</summary>
        internal void Touched() => m_Mips = null;

        internal void CheckReadable()
        {
            if (!m_Readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        internal static int Wrap(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= size; return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    i %= period; if (i < 0) i += period;
                    return i < size ? i : period - 1 - i;
                }
                case TextureWrapMode.MirrorOnce: if (i < 0) i = -1 - i; return Math.Min(i, size - 1);
                default: return i < 0 ? 0 : i >= size ? size - 1 : i;
            }
        }

        /// <summary>The script-side pixel at x, y through the wrap mode, as GetPixel reads it.</summary>
        internal Color Texel(int slice, int x, int y) =>
            m_Pixels.Get(slice, Wrap(y, m_Pixels.height, m_WrapV) * m_Pixels.width + Wrap(x, m_Pixels.width, m_WrapU));

        private TexturePixels Mip(int level)
        {
            if (level <= 0) return Gpu;
            if (m_Mips == null) m_Mips = new List<TexturePixels> { Gpu };
            while (m_Mips.Count <= level) m_Mips.Add(m_Mips[m_Mips.Count - 1].Half(m_Srgb));
            return m_Mips[level];
        }

        private Color LinearTexel(TexturePixels p, int slice, int x, int y)
        {
            Color c = p.Get(slice, Wrap(y, p.height, m_WrapV) * p.width + Wrap(x, p.width, m_WrapU));
            return m_Srgb ? c.linear : c;
        }

        private Color SampleLevel(int slice, int level, float u, float v)
        {
            TexturePixels p = Mip(level);
            float fx = u * p.width - 0.5f, fy = v * p.height - 0.5f;
            if (filterMode == FilterMode.Point) return LinearTexel(p, slice, Mathf.FloorToInt(fx + 0.5f), Mathf.FloorToInt(fy + 0.5f));
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.LerpUnclamped(LinearTexel(p, slice, x0, y0), LinearTexel(p, slice, x0 + 1, y0), tx);
            Color top = Color.LerpUnclamped(LinearTexel(p, slice, x0, y0 + 1), LinearTexel(p, slice, x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(bottom, top, ty);
        }

        /// <summary>The GPU copy sampled at u, v (0..1) in linear values, as a shader reads it: the mip for lod
        /// (the nearest, or the two around it blended for Trilinear) where the texture has mips, then nearest for
        /// Point and bilinear otherwise, through the wrap mode.</summary>
        internal Color Sample(int slice, float u, float v, float lod)
        {
            int top = m_MipCount - 1;
            lod = Mathf.Clamp(lod, 0f, top);
            if (top == 0 || lod <= 0f) return SampleLevel(slice, 0, u, v);
            if (filterMode != FilterMode.Trilinear) return SampleLevel(slice, Mathf.Min(Mathf.RoundToInt(lod), top), u, v);
            int low = Mathf.FloorToInt(lod);
            Color a = SampleLevel(slice, low, u, v);
            return low >= top ? a : Color.LerpUnclamped(a, SampleLevel(slice, low + 1, u, v), lod - low);
        }

        /// <summary>Stores a linear value into the GPU copy as this texture keeps it (sRGB-encoded where it is an sRGB texture).</summary>
        internal void Store(int slice, int x, int y, Color linear)
        {
            TexturePixels p = Gpu;
            p.Set(slice, y * p.width + x, m_Srgb ? linear.gamma : linear);
        }

        internal static bool IsHdr(TextureFormat f) =>
            f == TextureFormat.RHalf || f == TextureFormat.RGHalf || f == TextureFormat.RGBAHalf || f == TextureFormat.RFloat ||
            f == TextureFormat.RGFloat || f == TextureFormat.RGBAFloat || f == TextureFormat.RGB9e5Float || f == TextureFormat.BC6H || f == TextureFormat.R16;
    }

    public sealed class Texture2D : Texture
    {
        private static readonly Color s_Uninitialised = new Color(205f / 255f, 205f / 255f, 205f / 255f, 205f / 255f);
        private static Texture2D s_White, s_Black;
        private TextureFormat m_Format;
        private readonly bool m_Linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be greater than 0");
            m_Linear = linear;
            m_Width = width; m_Height = height; m_Format = textureFormat;
            m_MipCount = mipChain ? MipCount(width, height) : 1;
            m_Srgb = !linear && !IsHdr(textureFormat);
            m_Pixels = new TexturePixels(width, height, 1, IsHdr(textureFormat), s_Uninitialised);
            Upload();
        }

        public TextureFormat format => m_Format;

        private static Texture2D Builtin(ref Texture2D cache, string name, Color c)
        {
            if (cache != null) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < 16; i++) cache.m_Pixels.Set(0, i, c);
            cache.Upload();
            return cache;
        }
        public static Texture2D whiteTexture => Builtin(ref s_White, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Builtin(ref s_Black, "UnityBlack", new Color(0, 0, 0, 0));

        public Color GetPixel(int x, int y) { CheckReadable(); return Texel(0, x, y); }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            m_Pixels.Set(0, Wrap(y, m_Height, m_WrapV) * m_Width + Wrap(x, m_Width, m_WrapU), color);
        }

        public Color[] GetPixels() { CheckReadable(); return m_Pixels.GetAll(0); }
        public Color32[] GetPixels32() { CheckReadable(); return m_Pixels.GetAll32(0); }
        /// <summary>A view over the script-side pixels of an 8-bit RGBA texture: writes land in the texture.</summary>
        public Unity.Collections.NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            return new Unity.Collections.NativeArray<T>((T[])(object)m_Pixels.Raw32(0));
        }

        private void CheckArray(int length)
        {
            CheckReadable();
            if (length < m_Width * m_Height) throw new ArgumentException("Texture2D.SetPixels: the array needs at least width*height (" + m_Width * m_Height + ") elements");
        }
        public void SetPixels(Color[] colors)
        {
            CheckArray(colors.Length);
            for (int i = 0; i < m_Width * m_Height; i++) m_Pixels.Set(0, i, colors[i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckArray(colors.Length);
            for (int i = 0; i < m_Width * m_Height; i++) m_Pixels.Set32(0, i, colors[i]);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            Upload();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>Copies a rect of the active render texture (the screen, black, where none is active) into this
        /// texture's script-side pixels at destX, destY, as stored; Apply sends them to the GPU.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            TexturePixels p = from?.Gpu;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j, x = sx + i, y = sy + j;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    if (p == null)
                    {
                        if (x >= 0 && y >= 0 && x < Screen.width && y < Screen.height) m_Pixels.Set(0, dy * m_Width + dx, Color.black);
                    }
                    else if (x >= 0 && y >= 0 && x < p.width && y < p.height) m_Pixels.Set(0, dy * m_Width + dx, p.Get(0, y * p.width + x));
                }
        }

        /// <summary>LoadImage's result: the decoded size, RGBA32 pixels bottom-up, uploaded.</summary>
        internal void Load(int w, int h, Color32[] pixels, bool markNonReadable)
        {
            bool mips = m_MipCount > 1;
            m_Width = w; m_Height = h; m_Format = TextureFormat.RGBA32;
            m_MipCount = mips ? MipCount(w, h) : 1;
            m_Srgb = !m_Linear;
            m_Pixels = new TexturePixels(w, h, 1, false, Color.clear);
            for (int i = 0; i < pixels.Length; i++) m_Pixels.Set32(0, i, pixels[i]);
            Upload();
            m_Readable = !markNonReadable;
        }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture s_Active;
        private RenderTextureFormat m_Format;
        private readonly RenderTextureReadWrite m_ReadWrite;
        private TextureDimension m_Dimension = TextureDimension.Tex2D;
        private int m_VolumeDepth = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth;
            m_Format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format == RenderTextureFormat.DefaultHDR ? RenderTextureFormat.ARGBHalf : format;
            m_ReadWrite = readWrite;
            m_Srgb = readWrite != RenderTextureReadWrite.Linear && !IsHdr(m_Format);
        }

        internal static bool IsHdr(RenderTextureFormat f) =>
            f == RenderTextureFormat.ARGBHalf || f == RenderTextureFormat.ARGBFloat || f == RenderTextureFormat.RGFloat || f == RenderTextureFormat.RGHalf ||
            f == RenderTextureFormat.RFloat || f == RenderTextureFormat.RHalf || f == RenderTextureFormat.DefaultHDR || f == RenderTextureFormat.RGB111110Float ||
            f == RenderTextureFormat.ARGB64 || f == RenderTextureFormat.RGBAUShort || f == RenderTextureFormat.R16 || f == RenderTextureFormat.ARGB2101010;

        public override int width { get => m_Width; set { m_Width = value; Release(); } }
        public override int height { get => m_Height; set { m_Height = value; Release(); } }
        public override TextureDimension dimension { get => m_Dimension; set { m_Dimension = value; Release(); } }
        public int volumeDepth { get => m_VolumeDepth; set { m_VolumeDepth = value; Release(); } }
        public int depth { get; set; }
        public bool enableRandomWrite { get; set; }
        /// <summary>Mips are only sampled where the render texture has them.</summary>
        public bool useMipMap { get => m_MipCount > 1; set => m_MipCount = value ? MipCount(m_Width, m_Height) : 1; }
        public override bool isReadable => false;

        private int Slices => m_Dimension == TextureDimension.Cube ? 6 : m_Dimension == TextureDimension.Tex2DArray || m_Dimension == TextureDimension.Tex3D ? Math.Max(m_VolumeDepth, 1) : 1;

        /// <summary>A render texture lives on the GPU only: made (cleared) when first created, drawn to or read.</summary>
        internal override TexturePixels Gpu
        {
            get
            {
                if (m_Gpu == null)
                {
                    m_Gpu = m_Pixels = new TexturePixels(m_Width, m_Height, Slices, IsHdr(m_Format), Color.clear);
                    Touched();
                }
                return m_Gpu;
            }
        }

        public bool Create()
        {
            _ = Gpu;
            return true;
        }
        public void Release() { m_Gpu = m_Pixels = null; Touched(); }

        public static RenderTexture active { get => Alive(s_Active) ? s_Active : null; set => s_Active = value; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.Release();
            if (ReferenceEquals(s_Active, temp)) s_Active = null;
        }
    }

    public sealed class Cubemap : Texture
    {
        private readonly TextureFormat m_Format;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0) throw new ArgumentException("Cubemap: width must be greater than 0");
            m_Width = m_Height = width; m_Format = textureFormat;
            m_MipCount = mipChain ? MipCount(width, width) : 1;
            m_Srgb = !IsHdr(textureFormat);
            m_Pixels = new TexturePixels(width, width, 6, IsHdr(textureFormat), Color.clear);
            Upload();
        }

        public override TextureDimension dimension { get => TextureDimension.Cube; set => throw new NotSupportedException("Cubemap.dimension can't be set"); }

        private static int Face(CubemapFace face)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Cubemap: invalid face " + face);
            return (int)face;
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            CheckReadable();
            int f = Face(face);
            if (colors == null || colors.Length < m_Width * m_Height) throw new ArgumentException("Cubemap.SetPixels: the array needs at least width*height elements");
            for (int i = 0; i < m_Width * m_Height; i++) m_Pixels.Set(f, i, colors[i]);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            Upload();
            if (makeNoLongerReadable) m_Readable = false;
        }
    }

    /// <summary>PNG in and out of a Texture2D, as Unity's ImageConversion does.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || !Png.Decode(data, out int w, out int h, out Color32[] pixels)) return false;
            tex.Load(w, h, pixels, markNonReadable);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            tex.CheckReadable();
            return Png.Encode(tex.GetPixels32(), tex.width, tex.height);
        }
    }

    /// <summary>A small PNG reader and writer: 8-bit greyscale, RGB, palette, grey+alpha and RGBA, not interlaced.
    /// Rows come out bottom-up, as Unity keeps them.</summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int depth = 0, type = -1, interlace = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = Be(data, pos);
                string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (length < 0 || start + length > data.Length) return false;
                switch (kind)
                {
                    case "IHDR":
                        if (length < 13) return false;
                        width = Be(data, start); height = Be(data, start + 4);
                        depth = data[start + 8]; type = data[start + 9]; interlace = data[start + 12];
                        break;
                    case "PLTE": palette = new byte[length]; Array.Copy(data, start, palette, 0, length); break;
                    case "tRNS": alpha = new byte[length]; Array.Copy(data, start, alpha, 0, length); break;
                    case "IDAT": idat.Write(data, start, length); break;
                }
                pos = start + length + 4;
                if (kind == "IEND") break;
            }
            if (width <= 0 || height <= 0 || depth != 8 || interlace != 0) return false;
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (channels == 0 || type == 3 && palette == null) return false;

            int stride = width * channels;
            byte[] raw = new byte[(stride + 1) * height];
            try
            {
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
            }
            catch (InvalidDataException) { return false; }

            byte[] prev = new byte[stride], row = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: row[i] = (byte)(row[i] + a); break;
                        case 2: row[i] = (byte)(row[i] + b); break;
                        case 3: row[i] = (byte)(row[i] + ((a + b) >> 1)); break;
                        case 4: row[i] = (byte)(row[i] + Paeth(a, b, c)); break;
                        default: pixels = null; return false;
                    }
                }
                int dst = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int o = x * channels;
                    Color32 c;
                    switch (type)
                    {
                        case 0:
                            c = new Color32(row[o], row[o], row[o], 255);
                            if (alpha != null && alpha.Length >= 2 && row[o] == alpha[1]) c.a = 0;
                            break;
                        case 2:
                            c = new Color32(row[o], row[o + 1], row[o + 2], 255);
                            if (alpha != null && alpha.Length >= 6 && row[o] == alpha[1] && row[o + 1] == alpha[3] && row[o + 2] == alpha[5]) c.a = 0;
                            break;
                        case 3:
                        {
                            int index = row[o];
                            if (index * 3 + 2 >= palette.Length) { pixels = null; return false; }
                            c = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha != null && index < alpha.Length ? alpha[index] : (byte)255);
                            break;
                        }
                        case 4: c = new Color32(row[o], row[o], row[o], row[o + 1]); break;
                        default: c = new Color32(row[o], row[o + 1], row[o + 2], row[o + 3]); break;
                    }
                    pixels[dst + x] = c;
                }
                (prev, row) = (row, prev);
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        internal static byte[] Encode(Color32[] pixels, int w, int h)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = pixels[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            byte[] ihdr = new byte[13];
            PutBe(ihdr, 0, w); PutBe(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static int Be(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
        private static void PutBe(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] len = new byte[4]; PutBe(len, 0, data.Length); s.Write(len, 0, 4);
            byte[] td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Array.Copy(data, 0, td, 4, data.Length);
            s.Write(td, 0, td.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            byte[] c = new byte[4]; PutBe(c, 0, (int)~crc); s.Write(c, 0, 4);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8, R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16_SFloat = 47,
        R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32_SFloat = 51, R32G32B32A32_SFloat = 52
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format == GraphicsFormat.R8G8B8A8_SRGB;
    }
}
