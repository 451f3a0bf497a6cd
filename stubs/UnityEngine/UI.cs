// Stand-in for Unity's UI layout: RectTransform, with its rect worked out from the anchors, pivot and size
// against the parent's rect (a root rect is the screen, a root with a screen-space Canvas covers the screen at the
// canvas's scale factor), placed on the screen through each parent's position and scale, as the game's shell
// panels place their images.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100, 100), m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get { DriveByCanvas(); return m_AnchorMin; } set => m_AnchorMin = value; }
        public Vector2 anchorMax { get { DriveByCanvas(); return m_AnchorMax; } set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get { DriveByCanvas(); return m_AnchoredPosition; } set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get { DriveByCanvas(); return m_SizeDelta; } set => m_SizeDelta = value; }
        public Vector2 pivot { get { DriveByCanvas(); return m_Pivot; } set => m_Pivot = value; }

        /// <summary>The parent's rect in the parent's own space; a root's parent is the screen.</summary>
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);

        /// <summary>A root with a screen-space Canvas is laid over the whole screen at the canvas's scale factor,
        /// as Unity drives it: anchors at the corner, the screen's size over the scale, scaled back up.</summary>
        private void DriveByCanvas()
        {
            if (m_Parent != null || m_GameObject == null) return;
            Canvas canvas = m_GameObject.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return;
            float scale = canvas.scaleFactor;
            if (scale <= 0f) scale = 1f;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            m_AnchorMin = m_AnchorMax = Vector2.zero;
            m_Pivot = new Vector2(0.5f, 0.5f);
            m_SizeDelta = screen / scale;
            m_AnchoredPosition = screen / 2f;
            if (localScale != new Vector3(scale, scale, scale)) localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>The rect in the object's own space, from the anchors and size against the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                DriveByCanvas();
                Rect pr = ParentRect;
                Vector2 size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the pivot sits in the parent's space.</summary>
        private Vector2 PivotInParent()
        {
            DriveByCanvas();
            Rect pr = ParentRect;
            return new Vector2(
                pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y)) + m_AnchoredPosition;
        }

        /// <summary>A point of the object's own space in screen pixels from the bottom-left, through every parent's
        /// placement and scale (rotation is not taken into account).</summary>
        internal Vector2 ToScreen(Vector2 local)
        {
            Vector3 s = localScale;
            Vector2 inParent = PivotInParent() + new Vector2(local.x * s.x, local.y * s.y);
            return parent is RectTransform p ? p.ToScreen(inParent) : inParent;
        }

        /// <summary>A screen point in the object's own space.</summary>
        internal Vector2 FromScreen(Vector2 screen)
        {
            Vector2 inParent = parent is RectTransform p ? p.FromScreen(screen) : screen;
            Vector3 s = localScale;
            Vector2 d = inParent - PivotInParent();
            return new Vector2(s.x != 0 ? d.x / s.x : 0f, s.y != 0 ? d.y / s.y : 0f);
        }

        /// <summary>The rect in screen pixels from the bottom-left, as drawn.</summary>
        internal Rect WorldRect()
        {
            Rect r = rect;
            Vector2 a = ToScreen(r.min), b = ToScreen(r.max);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = WorldRect();
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_AnchoredPosition = r.m_AnchoredPosition;
                m_SizeDelta = r.m_SizeDelta; m_Pivot = r.m_Pivot;
            }
        }
    }
}
