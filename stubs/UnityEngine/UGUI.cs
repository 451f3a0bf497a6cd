// Stand-in for Unity's Canvas module and the UI package (UnityEngine.UI), written from the game's calls: Canvas,
// CanvasScaler (the scale factor worked out from the screen as Unity does), CanvasRenderer, the Graphic family
// (Graphic, MaskableGraphic, RawImage, Image) that keeps its colour, texture and material, and VertexHelper /
// UIVertex, which hold the vertices a graphic builds. Nothing is drawn here: the Player's screenshot reads the
// RawImage and Image textures at their RectTransforms' rects. The canvas does not rebuild meshes, so a graphic's
// OnPopulateMesh is only called by the game itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        /// <summary>A root screen-space canvas takes its scale factor from its CanvasScaler, as the scaler sets it
        /// each frame in Unity; otherwise it is what was set.</summary>
        public float scaleFactor
        {
            get
            {
                if (transform != null && transform.parent == null && renderMode != RenderMode.WorldSpace)
                {
                    UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
                    if (scaler != null && scaler.enabled) return scaler.ScaleFor(new Vector2(Screen.width, Screen.height));
                }
                return m_ScaleFactor;
            }
            set => m_ScaleFactor = Mathf.Max(value, 0.0001f);
        }

        /// <summary>The canvas above this one, if any.</summary>
        internal Canvas ParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public sealed class CanvasRenderer : Component { }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>The vertices and triangle indices a graphic builds, put into a Mesh by FillMesh.</summary>
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        /// <summary>Adds the vertices and the triangles over them (indices count from the stream's own start).</summary>
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int first = m_Vertices.Count;
            if (verts != null) m_Vertices.AddRange(verts);
            if (indices != null)
                foreach (int i in indices) m_Indices.Add(first + i);
        }

        /// <summary>Puts the positions, first UV set and triangles into the mesh.</summary>
        public void FillMesh(Mesh mesh)
        {
            if (m_Vertices.Count >= 65000) throw new ArgumentException("Mesh can not have more than 65000 vertices");
            var positions = new List<Vector3>(m_Vertices.Count);
            var uvs = new List<Vector2>(m_Vertices.Count);
            foreach (UIVertex v in m_Vertices)
            {
                positions.Add(v.position);
                uvs.Add(new Vector2(v.uv0.x, v.uv0.y));
            }
            mesh.Clear();
            mesh.SetVertices(positions);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(m_Indices.ToArray(), 0);
        }

        public void Dispose() => Clear();
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private Color m_Color = Color.white;
        private Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        /// <summary>The material set on the graphic (null when none was set).</summary>
        public virtual Material material { get => m_Material; set { m_Material = value; SetMaterialDirty(); } }
        /// <summary>The texture the graphic draws with: white unless a graphic says otherwise.</summary>
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        internal bool m_VerticesDirty = true, m_MaterialDirty = true;
        public virtual void SetVerticesDirty() => m_VerticesDirty = true;
        public virtual void SetMaterialDirty() => m_MaterialDirty = true;

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>Draws a texture (white when none), the uvRect part of it, tinted by the colour.</summary>
    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (ReferenceEquals(m_Texture, value)) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }

        public override Texture mainTexture => m_Texture != null ? m_Texture : Texture2D.whiteTexture;
    }

    /// <summary>With no sprite (the game sets none), an Image fills its rect with its colour.</summary>
    public class Image : MaskableGraphic { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }

        /// <summary>The canvas scale for a screen of that size, by the scale mode.</summary>
        internal float ScaleFor(Vector2 screen)
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    Vector2 reference = referenceResolution;
                    if (reference.x <= 0 || reference.y <= 0) return 1f;
                    float wr = screen.x / reference.x, hr = screen.y / reference.y;
                    switch (screenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(wr, hr);
                        case ScreenMatchMode.Shrink: return Mathf.Max(wr, hr);
                        default:
                            // Between the two ratios on a log scale, so the two ends weigh alike.
                            float w = Mathf.Log(wr, 2f), h = Mathf.Log(hr, 2f);
                            return Mathf.Pow(2f, Mathf.Lerp(w, h, Mathf.Clamp01(matchWidthOrHeight)));
                    }
                }
                case ScaleMode.ConstantPhysicalSize:
                    // Points: 72 to the inch.
                    return Screen.dpi / 72f;
                default:
                    return scaleFactor;
            }
        }
    }
}
