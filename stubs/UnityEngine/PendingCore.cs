// Placeholder until the rendering core lands
// Stand-in scraps of Unity's textures, materials and meshes, only the members the UI, IMGUI and the Player's
// screenshot touch, so this branch builds on its own. The rendering core replaces this file.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] m_Pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
        }

        private static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White != null) return s_White;
                s_White = new Texture2D(4, 4);
                for (int i = 0; i < s_White.m_Pixels.Length; i++) s_White.m_Pixels[i] = new Color32(255, 255, 255, 255);
                return s_White;
            }
        }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
    }

    public class Material : Object { }

    public sealed class Mesh : Object
    {
        public void Clear() { }
        public void SetVertices(List<Vector3> inVertices) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(int[] triangles, int submesh) { }
    }
}
