// Stand-in for TMPro (TextMesh Pro package): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_InputField, TMP_SpriteAsset,
// TMP_TextInfo and FontStyles. They hold what is set on them; nothing is drawn, and textInfo counts the characters of
// the text with its rich-text tags taken out (a sprite tag counts as one character).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Strikethrough = 64
    }

    public partial class TMP_SpriteAsset : ScriptableObject
    {
    }

    public partial class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private static readonly Regex s_Tag = new Regex("<[^<>]*>");

        protected string m_text = string.Empty;
        private int m_MaxVisibleCharacters = 99999;
        private readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        public FontStyles fontStyle { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public int maxVisibleCharacters { get => m_MaxVisibleCharacters; set => m_MaxVisibleCharacters = value; }

        public TMP_TextInfo textInfo
        {
            get
            {
                string plain = s_Tag.Replace(m_text, match => match.Value.StartsWith("<sprite", StringComparison.OrdinalIgnoreCase) ? "\u0001" : string.Empty);
                m_TextInfo.characterCount = plain.Length;
                return m_TextInfo;
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TextMeshPro : TMP_Text
    {
    }

    public partial class TMP_InputField : Selectable
    {
        private string m_Text = string.Empty;
        private int m_CharacterLimit;

        // 0 means no limit; longer text is cut to the limit when set.
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }

        public string text
        {
            get => m_Text;
            set
            {
                string newText = value ?? string.Empty;
                m_Text = m_CharacterLimit > 0 && newText.Length > m_CharacterLimit ? newText.Substring(0, m_CharacterLimit) : newText;
            }
        }
    }
}
