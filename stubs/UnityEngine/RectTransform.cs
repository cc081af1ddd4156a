// Stand-in for UnityEngine.RectTransform (the engine is not here): anchors, pivot and size held as set; the rect,
// anchored position and offsets derived from them, the local position and the parent's rect as Unity defines them.
using System;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f);

        /// <summary>
        /// Setting the anchors or the pivot, or a change to the parent's size or pivot, leaves
        /// localPosition as it was here, so the derived anchoredPosition shifts. Unity stores
        /// anchoredPosition, so it keeps that value and moves the local position instead.
        /// </summary>
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        Vector2 ParentSize => m_Parent is RectTransform p ? p.Size : Vector2.zero;
        Vector2 Size => new Vector2(m_SizeDelta.x + (m_AnchorMax.x - m_AnchorMin.x) * ParentSize.x, m_SizeDelta.y + (m_AnchorMax.y - m_AnchorMin.y) * ParentSize.y);

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent that the anchored position is measured from: between the anchors, weighted by the pivot.
        Vector2 AnchorReference
        {
            get
            {
                if (!(m_Parent is RectTransform p))
                    return Vector2.zero;
                Vector2 ps = p.Size;
                float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
                float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
                return new Vector2((ax - p.m_Pivot.x) * ps.x, (ay - p.m_Pivot.y) * ps.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 r = AnchorReference;
                return new Vector2(localPosition.x - r.x, localPosition.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference;
                localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - m_SizeDelta.x * m_Pivot.x, anchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                Vector2 max = offsetMax;
                SetOffsets(value, max);
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), anchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                Vector2 min = offsetMin;
                SetOffsets(min, value);
            }
        }

        void SetOffsets(Vector2 min, Vector2 max)
        {
            m_SizeDelta = max - min;
            anchoredPosition = new Vector2(min.x + m_SizeDelta.x * m_Pivot.x, min.y + m_SizeDelta.y * m_Pivot.y);
        }
    }
}
