// Stand-in for UnityEngine.UI.CanvasScaler (Unity UI package): computes the Canvas scale factor from the screen size
// with Unity's documented rules, when enabled and every frame.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        protected ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        protected float m_ReferencePixelsPerUnit = 100f;
        protected float m_ScaleFactor = 1f;
        protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        protected float m_MatchWidthOrHeight;

        private Canvas m_Canvas;
        private float m_PrevScaleFactor = 1f;
        private float m_PrevReferencePixelsPerUnit = 100f;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Canvas = GetComponent<Canvas>();
            Handle();
        }

        protected override void OnDisable()
        {
            SetScaleFactor(1f);
            SetReferencePixelsPerUnit(100f);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            Handle();
        }

        protected virtual void Handle()
        {
            if (m_Canvas == null || !m_Canvas.isRootCanvas)
            {
                return;
            }
            if (m_Canvas.renderMode == RenderMode.WorldSpace)
            {
                // Unity sets the scaler's dynamicPixelsPerUnit here (1 by default); this stub
                // always sets 1.
                SetScaleFactor(1f);
                SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
                return;
            }
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize: HandleConstantPixelSize(); break;
                case ScaleMode.ScaleWithScreenSize: HandleScaleWithScreenSize(); break;
                // Unity derives this mode's factor from Screen.dpi and the physical unit, with a
                // fallback DPI; this stub applies the constant pixel size rule, so the canvas gets
                // m_ScaleFactor.
                case ScaleMode.ConstantPhysicalSize: HandleConstantPixelSize(); break;
            }
        }

        protected virtual void HandleConstantPixelSize()
        {
            SetScaleFactor(m_ScaleFactor);
            SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
        }

        protected virtual void HandleScaleWithScreenSize()
        {
            float width = Screen.width;
            float height = Screen.height;
            float scaleFactor = 0f;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.MatchWidthOrHeight:
                    float logWidth = MathF.Log(width / m_ReferenceResolution.x, 2f);
                    float logHeight = MathF.Log(height / m_ReferenceResolution.y, 2f);
                    scaleFactor = MathF.Pow(2f, logWidth + (logHeight - logWidth) * Math.Clamp(m_MatchWidthOrHeight, 0f, 1f));
                    break;
                case ScreenMatchMode.Expand:
                    scaleFactor = Math.Min(width / m_ReferenceResolution.x, height / m_ReferenceResolution.y);
                    break;
                case ScreenMatchMode.Shrink:
                    scaleFactor = Math.Max(width / m_ReferenceResolution.x, height / m_ReferenceResolution.y);
                    break;
            }
            SetScaleFactor(scaleFactor);
            SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
        }

        protected void SetScaleFactor(float scaleFactor)
        {
            if (scaleFactor == m_PrevScaleFactor)
            {
                return;
            }
            if (m_Canvas != null)
            {
                m_Canvas.scaleFactor = scaleFactor;
            }
            m_PrevScaleFactor = scaleFactor;
        }

        protected void SetReferencePixelsPerUnit(float referencePixelsPerUnit)
        {
            if (referencePixelsPerUnit == m_PrevReferencePixelsPerUnit)
            {
                return;
            }
            if (m_Canvas != null)
            {
                m_Canvas.referencePixelsPerUnit = referencePixelsPerUnit;
            }
            m_PrevReferencePixelsPerUnit = referencePixelsPerUnit;
        }
    }
}
