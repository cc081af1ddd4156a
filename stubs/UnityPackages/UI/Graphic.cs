// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image, RawImage and Text (Unity UI package): they hold what is
// set on them (a graphic with no material reads the shared default one); nothing is drawn, and cross-fades set the
// CanvasRenderer's colour at once.
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        protected Material m_Material;
        private Color m_Color = Color.white;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        private static Material s_DefaultGraphicMaterial;

        /// <summary>The canvas's shared default material, which a graphic with none set uses.</summary>
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultGraphicMaterial == null)
                {
                    // Unity returns Canvas.GetDefaultCanvasMaterial(), which carries the default
                    // UI shader; this stub makes a material with no shader.
                    s_DefaultGraphicMaterial = new Material((Shader)null) { name = "Default UI Material" };
                }
                return s_DefaultGraphicMaterial;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Material materialForRendering => material;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            Color current = canvasRenderer.GetColor();
            canvasRenderer.SetColor(new Color(targetColor.r, targetColor.g, targetColor.b, useAlpha ? targetColor.a : current.a));
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        private Sprite m_Sprite;
        private Sprite m_OverrideSprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
        public float alphaHitTestMinimumThreshold { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
    }

    public partial class Text : MaskableGraphic
    {
        protected string m_Text = string.Empty;

        public virtual string text { get => m_Text; set => m_Text = value ?? string.Empty; }
    }
}
