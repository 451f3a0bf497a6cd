// Stand-in for Unity's UI layout: RectTransform, with its rect worked out from the anchors, pivot and size
// against the parent's rect (a root rect is the screen), as the game's shell panels place their images.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100, 100), m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, localPosition.z); set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        private Rect ParentRect => parent is RectTransform p ? p.WorldRect() : new Rect(0, 0, Screen.width, Screen.height);

        /// <summary>The rect in the parent's space, from the anchors and size.</summary>
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The rect in screen pixels from the bottom-left, as drawn.</summary>
        internal Rect WorldRect()
        {
            Rect pr = ParentRect;
            Rect r = rect;
            Vector2 anchorRef = new Vector2(
                pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
            Vector3 s = localScale;
            Vector2 origin = anchorRef + m_AnchoredPosition;
            return new Rect(origin.x + r.x * s.x, origin.y + r.y * s.y, r.width * s.x, r.height * s.y);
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

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1 : 0;
            Vector2 min = m_AnchorMin, max = m_AnchorMax, sd = m_SizeDelta, ap = m_AnchoredPosition;
            min[axis] = a; max[axis] = a; sd[axis] = size;
            ap[axis] = end ? -inset - size * (1 - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchorMin = min; m_AnchorMax = max; m_SizeDelta = sd; m_AnchoredPosition = ap;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = WorldRect();
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void ForceUpdateRectTransforms() { }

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

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.WorldRect().Contains(screenPoint);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, object cam, out Vector2 localPoint)
        {
            Rect w = rect.WorldRect(), r = rect.rect;
            localPoint = new Vector2(screenPoint.x - w.x + r.x, screenPoint.y - w.y + r.y);
            return true;
        }
    }
}
