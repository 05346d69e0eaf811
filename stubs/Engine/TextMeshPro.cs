// Stand-in for TextMesh Pro (TMPro): text components as plain values, measured by a simple rule:
// a glyph is half the font size wide, words wrap at the width, a line is 1.2 x the font size.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only four of TMP's alignments, numbered 0 to 3 here; TMP's values combine horizontal and
    /// vertical flags, so their numbers differ.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        MidlineLeft,
        Center
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public enum FontStyles
    {
        Normal,
        Bold
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;

        public float alpha
        {
            get { return color.a; }
            set { color = new Color(color.r, color.g, color.b, value); }
        }

        /// <summary>
        /// fontStyle takes no part in this measure, while in TMP bold text measures wider.
        /// </summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float glyph = fontSize / 2f;
            float widest = 0f;
            int lines = 0;
            foreach (string paragraph in (value ?? "").Split('\n'))
            {
                float line = 0f;
                lines++;
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    float wordWidth = word.Length * glyph;
                    float next = line == 0f ? wordWidth : line + glyph + wordWidth;
                    if (line > 0f && next > width)
                    {
                        lines++;
                        next = wordWidth;
                    }
                    line = next;
                    widest = Mathf.Max(widest, line);
                }
            }
            return new Vector2(widest, lines * 1.2f * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
