// Stand-in for the layout components of UnityEngine.UI (Unity UI package): holders, but for the grid, which places
// its active children in cells (by cell size, spacing and constraint, row by row from its rect's upper left)
// each frame, as Unity lays out before the canvas renders, and when a rebuild of it is forced.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup : UIBehaviour
    {
        /// <summary>Places the children (the horizontal and vertical groups place nothing here).</summary>
        internal virtual void Rebuild()
        {
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount = 1, FixedRowCount = 2 }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        private void LateUpdate()
        {
            Rebuild();
        }

        /// <summary>Fills the cells from the upper left along each row, a new row when the constraint's count (or, when
        /// flexible, what fits in the rect) is reached; each child takes its cell's size, anchored at the upper left.</summary>
        internal override void Rebuild()
        {
            if (!(transform is RectTransform rect) || !isActiveAndEnabled)
                return;
            List<RectTransform> children = new List<RectTransform>();
            for (int i = 0; i < rect.childCount; i++)
            {
                if (rect.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy)
                    children.Add(child);
            }
            if (children.Count == 0)
                return;
            int count = children.Count;
            int columns = constraint == Constraint.FixedColumnCount ? constraintCount
                : constraint == Constraint.FixedRowCount ? (count + constraintCount - 1) / constraintCount
                : Fit(rect.rect.width, cellSize.x, spacing.x);
            int perLine = Math.Min(columns, count);
            for (int i = 0; i < count; i++)
            {
                int x = i % perLine, y = i / perLine;
                RectTransform child = children[i];
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = cellSize;
                child.anchoredPosition = new Vector2(x * (cellSize.x + spacing.x) + cellSize.x * child.pivot.x,
                    -y * (cellSize.y + spacing.y) - cellSize.y * (1f - child.pivot.y));
            }
        }

        // How many cells fit along a side of the rect, at least one.
        private static int Fit(float size, float cell, float space) => Math.Max(1, (int)Math.Floor((size + space + 0.001f) / (cell + space)));
    }

    public partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // As in Unity, a missing or destroyed root is passed over.
            if (layoutRoot == null)
                return;
            foreach (LayoutGroup group in layoutRoot.GetComponentsInChildren<LayoutGroup>())
                group.Rebuild();
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
