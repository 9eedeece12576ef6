// Stand-in for UnityEngine's text types used by uGUI: TextAnchor, FontStyle, wrap modes, RectOffset, TextGenerator/TextGenerationSettings.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    [Serializable]
    public class RectOffset
    {
        /// <summary>
        /// Only constructors and ToString use these fields. Unity's RectOffset also exposes left,
        /// right, top, bottom, horizontal and vertical, which this stub lacks.
        /// </summary>
        [SerializeField] int m_Left, m_Right, m_Top, m_Bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }
        public override string ToString() => $"RectOffset (l:{m_Left} r:{m_Right} t:{m_Top} b:{m_Bottom})";
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    /// <summary>Rough text metrics: no glyphs, sizes from character counts (see TextMetrics).</summary>
    public sealed class TextGenerator
    {
        public TextGenerator() { }

        static float Wrap(TextGenerationSettings s) => s.horizontalOverflow == HorizontalWrapMode.Wrap ? s.generationExtents.x : 0f;
        /// <summary>
        /// Measures with TextMetrics instead of the font. With fontSize 20, scaleFactor 1, no wrap,
        /// lineSpacing 1 and the text "a\nb", the count is 2 lines and the height is 20 × 1.15 × 2
        /// = 46.
        /// </summary>
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float scale = Mathf.Max(settings.scaleFactor, 0.0001f);
            return TextMetrics.PreferredHeight(str, settings.fontSize * scale, settings.lineSpacing, settings.richText, Wrap(settings) * scale);
        }
    }

    /// <summary>The stand-in's text measuring (no Unity counterpart): characters are 0.5 em wide, lines 1.15 em tall.</summary>
    internal static class TextMetrics
    {
        const float CharWidth = 0.5f, LineHeight = 1.15f;

        internal static string Strip(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return rich ? System.Text.RegularExpressions.Regex.Replace(text, "<[^<>]*>", "") : text;
        }

        internal static int LineCount(string text, float fontSize, bool rich, float wrapWidth)
        {
            string s = Strip(text, rich);
            if (s.Length == 0) return 0;
            int lines = 0;
            float charW = fontSize * CharWidth;
            foreach (string line in s.Split('\n'))
            {
                float w = line.TrimEnd('\r').Length * charW;
                lines += wrapWidth > 0f && w > wrapWidth ? Mathf.CeilToInt(w / wrapWidth) : 1;
            }
            return lines;
        }

        internal static float PreferredHeight(string text, float fontSize, float lineSpacing, bool rich, float wrapWidth)
        {
            int lines = LineCount(text, fontSize, rich, wrapWidth);
            if (lines == 0) return 0f;
            return fontSize * LineHeight * (1f + (lines - 1) * (lineSpacing <= 0f ? 1f : lineSpacing));
        }
    }
}
