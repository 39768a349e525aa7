// Stand-in for TextMesh Pro's UI text (TMPro): text state with plain size estimates.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_tags = new("<[^>]*>");
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string value) => text = value;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// This stub returns and sets the shared material itself, unlike TextMesh Pro, where
        /// reading fontMaterial makes a per-object material instance, so changes here reach every
        /// text that shares it.
        /// </summary>
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public bool isTextOverflowing => preferredHeight > (rectTransform != null ? rectTransform.rect.height : float.PositiveInfinity) + 0.01f;
        public Color faceColor { get => color; set => color = value; }
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }

        // Plain metrics: a glyph is half the font size wide and a line 1.2 font sizes tall.
        string Visible => richText ? s_tags.Replace(m_text, "") : m_text;
        float Glyph => fontSize * 0.5f + characterSpacing * fontSize * 0.01f;
        public float preferredWidth => (Visible.Split('\n').Select(l => l.Length).DefaultIfEmpty(0).Max()) * Glyph + margin.x + margin.z;
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : 0f;
                int lines = 0;
                foreach (string line in Visible.Split('\n'))
                    lines += enableWordWrapping && width > Glyph ? Math.Max(1, (int)Math.Ceiling(line.Length * Glyph / width)) : 1;
                return lines * fontSize * (1.2f + lineSpacing * 0.01f) + margin.y + margin.w;
            }
        }
        public Vector2 GetPreferredValues() => new(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string value) { string old = m_text; m_text = value ?? ""; var r = GetPreferredValues(); m_text = old; return r; }
        /// <summary>
        /// This stub's empty body rebuilds nothing, unlike TextMesh Pro, which regenerates the mesh
        /// and text info, so any layout data depends only on the size estimates above.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
