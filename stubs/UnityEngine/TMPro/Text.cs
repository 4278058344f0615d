// Stand-in for the Unity engine (TextMeshPro): text components laid out and measured with SkiaSharp.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public partial struct TMP_CharacterInfo
    {
        public char character;
        public int index, lineNumber;
        public bool isVisible;
        public float pointSize, origin, xAdvance, baseLine, ascender, descender;
    }

    public partial class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        TMP_FontAsset m_font;
        public string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_font ? m_font : TMP_Settings.defaultFontAsset; set => m_font = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        public TMP_TextInfo textInfo => Result().info;
        public Bounds textBounds => Result().bounds;
        public bool isTextOverflowing => Result().overflow;
        // Preferred sizes use the largest size auto-sizing may pick: the widest line without
        // wrapping, and the height wrapped within the current rect width.
        public float preferredWidth => Measure(false).width;
        public float preferredHeight => Measure(textWrappingMode != TextWrappingModes.NoWrap).height;

        /// <summary>
        /// Both arguments are ignored and only the cached layout is refreshed, so no mesh is built.
        /// TextMeshPro regenerates the mesh and text info here.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => Result();

        // Text draws no quad of its own in this stand-in.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        struct Unit { public int code, index; public Face.Glyph glyph; public bool space; }

        internal sealed class Layout
        {
            public TMP_TextInfo info = new TMP_TextInfo();
            public Bounds bounds;
            public bool overflow, forced;
            public float width, height, lineHeight, ascent, descent;
            public List<(int start, int end, float x, float baseline)> lines = new List<(int, int, float, float)>();
        }

        object key;
        Layout cached;

        bool Bold => (fontStyle & FontStyles.Bold) != 0;
        bool Wrap => textWrappingMode != TextWrappingModes.NoWrap;
        Face FontFace => font ? font.face : Face.Default;

        internal Layout Result()
        {
            Rect r = rectTransform.rect;
            var k = (m_text, fontSize, fontSizeMin, fontSizeMax, enableAutoSizing, fontStyle, alignment, richText, textWrappingMode, overflowMode, font, r);
            if (cached != null && k.Equals(key)) return cached;
            var units = Units(m_text);
            float size = fontSize;
            if (enableAutoSizing)
            {
                // The largest size between the limits at which the text fits the rect.
                size = fontSizeMax;
                if (!Fits(Lay(units, size, r), r))
                {
                    float low = fontSizeMin, high = fontSizeMax;
                    for (int i = 0; i < 14; i++)
                    {
                        float mid = (low + high) / 2;
                        if (Fits(Lay(units, mid, r), r)) low = mid; else high = mid;
                    }
                    size = Mathf.Floor(low * 100f) / 100f;
                }
            }
            var layout = Lay(units, size, r);
            bool overflow = layout.height > r.height + 0.01f || !Wrap && layout.width > r.width + 0.01f;
            // Only Ellipsis shortens the text. Under Truncate, every character stays in the
            // layout, whereas TextMeshPro hides the lines that overflow.
            if (overflow && overflowMode == TextOverflowModes.Ellipsis)
            {
                // The longest beginning that fits with "…" after it; the first line always shows.
                int low = 0, high = units.Count;
                while (low < high)
                {
                    int mid = (low + high + 1) / 2;
                    var cut = Lay(Ellipsis(units, mid), size, r);
                    if (cut.width <= r.width + 0.01f && (cut.lines.Count == 1 || cut.height <= r.height + 0.01f)) low = mid; else high = mid - 1;
                }
                if (low < units.Count) layout = Lay(Ellipsis(units, low), size, r);
            }
            layout.overflow = overflow;
            key = k;
            return cached = layout;
        }

        (float width, float height) Measure(bool wrap)
        {
            Rect r = rectTransform.rect;
            var layout = Lay(Units(m_text), enableAutoSizing ? fontSizeMax : fontSize, r, wrap);
            return (layout.width, layout.height);
        }

        bool Fits(Layout layout, Rect r) => !layout.forced && layout.height <= r.height + 0.01f && layout.width <= r.width + 0.01f;

        static readonly Regex Tags = new Regex(@"</?[A-Za-z#][^<>]*>");

        List<Unit> Units(string value)
        {
            var units = new List<Unit>();
            // Every tag-shaped span is blanked and its effect dropped, so bold, colour, size or
            // sprite tags change nothing. Tags TextMeshPro does not recognise, which it would
            // print as literal text, vanish here too.
            if (richText && value.IndexOf('<') >= 0) value = Tags.Replace(value, m => new string('\u200B', m.Length));
            var face = FontFace;
            for (int i = 0; i < value.Length; i++)
            {
                int index = i, code = char.IsSurrogatePair(value, i) ? char.ConvertToUtf32(value[i], value[++i]) : value[i];
                if (code == 0x200B) continue;
                units.Add(new Unit { code = code, index = index, glyph = Glyph(face, code), space = code == '\n' || char.IsWhiteSpace((char)Math.Min(code, 0xFFFF)) });
            }
            return units;
        }

        Face.Glyph Glyph(Face face, int code)
        {
            if (face.Has(code) || !font || font.fallbackFontAssetTable == null) return face.Get(code);
            foreach (var fallback in font.fallbackFontAssetTable)
                if (fallback && fallback.face.Has(code)) return fallback.face.Get(code);
            return face.Get(code);
        }

        List<Unit> Ellipsis(List<Unit> units, int count)
        {
            var list = units.GetRange(0, count);
            while (list.Count > 0 && list[list.Count - 1].space) list.RemoveAt(list.Count - 1);
            list.Add(new Unit { code = '…', index = count < units.Count ? units[count].index : 0, glyph = Glyph(FontFace, '…') });
            return list;
        }

        static bool Cjk(int c) => c >= 0x2E80 && c <= 0x9FFF || c >= 0xAC00 && c <= 0xD7AF || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFFEF || c >= 0x20000;
        const string NoBreakBefore = "，。、：；！？）》」』】〉…,.;:!?)]}%";
        const string NoBreakAfter = "（《「『【〈([{";

        Layout Lay(List<Unit> units, float size, Rect r) => Lay(units, size, r, Wrap);

        Layout Lay(List<Unit> units, float size, Rect r, bool wrap)
        {
            var face = FontFace;
            var layout = new Layout { ascent = face.ascent * size, descent = face.descent * size, lineHeight = face.lineHeight * size };
            float bold = Bold ? size * 0.06f : 0f;
            float Advance(int i) => units[i].glyph.advance * size + (units[i].space ? 0f : bold);
            // Greedy lines: break at the last space or CJK boundary before the overflowing
            // character, or inside the word when there is none.
            var ranges = new List<(int start, int end)>();
            int lineStart = 0, lastBreak = -1;
            float x = 0;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u.code == '\n') { ranges.Add((lineStart, i + 1)); lineStart = i + 1; lastBreak = -1; x = 0; continue; }
                if (i > lineStart)
                {
                    int prev = units[i - 1].code;
                    if (units[i - 1].space || (Cjk(u.code) || Cjk(prev)) && NoBreakBefore.IndexOf((char)Math.Min(u.code, 0xFFFF)) < 0 && NoBreakAfter.IndexOf((char)Math.Min(prev, 0xFFFF)) < 0)
                        lastBreak = i;
                }
                float advance = Advance(i);
                if (wrap && !u.space && i > lineStart && x + advance > r.width + 0.01f)
                {
                    int end = lastBreak > lineStart ? lastBreak : i;
                    layout.forced |= end == i && lastBreak <= lineStart;
                    ranges.Add((lineStart, end));
                    lineStart = end; lastBreak = -1; x = 0;
                    for (int j = lineStart; j < i; j++) x += Advance(j);
                }
                x += advance;
            }
            ranges.Add((lineStart, units.Count));

            int count = units.Count;
            // The array holds exactly characterCount entries. In TextMeshPro it is usually longer,
            // with stale entries past that count.
            var chars = new TMP_CharacterInfo[count];
            var widths = new float[ranges.Count];
            for (int l = 0; l < ranges.Count; l++)
            {
                float pen = 0, width = 0;
                for (int i = ranges[l].start; i < ranges[l].end; i++)
                {
                    float advance = Advance(i);
                    chars[i] = new TMP_CharacterInfo { character = (char)Math.Min(units[i].code, 0xFFFF), index = units[i].index, lineNumber = l, isVisible = !units[i].space, pointSize = size, origin = pen, xAdvance = pen + advance };
                    pen += advance;
                    if (!units[i].space) width = pen;
                }
                widths[l] = width;
                layout.width = Mathf.Max(layout.width, width);
            }
            layout.height = layout.ascent + layout.descent + (ranges.Count - 1) * layout.lineHeight;

            // Ink extents with the block's top at 0, for midline alignment and the bounds.
            float inkTop = float.MinValue, inkBottom = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (!chars[i].isVisible) continue;
                float baseline = -layout.ascent - chars[i].lineNumber * layout.lineHeight;
                inkTop = Mathf.Max(inkTop, baseline - units[i].glyph.ink.Top * size);
                inkBottom = Mathf.Min(inkBottom, baseline - units[i].glyph.ink.Bottom * size);
            }
            // Justified, Flush and geometry-centred horizontal alignment start each line at the
            // left edge. Baseline and Capline vertical alignment fall back to middle. TextMeshPro
            // positions all of these differently.
            int vertical = (int)alignment & 0xFF00, horizontal = (int)alignment & 0xFF;
            float top = vertical == 0x100 ? r.yMax : vertical == 0x400 ? r.yMin + layout.height
                : vertical == 0x1000 && inkTop > inkBottom ? r.center.y - (inkTop + inkBottom) / 2 : r.center.y + layout.height / 2;

            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int l = 0; l < ranges.Count; l++)
            {
                float left = horizontal == 2 ? r.center.x - widths[l] / 2 : horizontal == 4 ? r.xMax - widths[l] : r.xMin;
                float baseline = top - layout.ascent - l * layout.lineHeight;
                layout.lines.Add((ranges[l].start, ranges[l].end, left, baseline));
                for (int i = ranges[l].start; i < ranges[l].end; i++)
                {
                    ref var c = ref chars[i];
                    c.origin += left; c.xAdvance += left; c.baseLine = baseline;
                    c.ascender = baseline + layout.ascent; c.descender = baseline - layout.descent;
                    if (!c.isVisible) continue;
                    var ink = units[i].glyph.ink;
                    minX = Mathf.Min(minX, c.origin + ink.Left * size); maxX = Mathf.Max(maxX, c.origin + ink.Right * size + bold);
                    minY = Mathf.Min(minY, baseline - ink.Bottom * size); maxY = Mathf.Max(maxY, baseline - ink.Top * size);
                }
            }
            layout.bounds = minX <= maxX
                ? new Bounds(new Vector3((minX + maxX) / 2, (minY + maxY) / 2, 0), new Vector3(maxX - minX, maxY - minY, 0))
                : new Bounds(new Vector3(layout.lines[0].x, top - layout.height / 2, 0), Vector3.zero);
            layout.info = new TMP_TextInfo { characterCount = count, characterInfo = chars, lineCount = count == 0 ? 0 : ranges.Count };
            return layout;
        }
    }
}
