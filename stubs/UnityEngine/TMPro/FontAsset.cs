// Stand-in for the Unity engine (TextMeshPro): font assets over the font file, read with SkiaSharp.
using System.Collections.Generic;
using SkiaSharp;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine
{
    public partial class ScriptableObject : Object { }
}

namespace TMPro
{
    public partial class TMP_Asset : ScriptableObject { }

    public partial class TMP_FontAsset : TMP_Asset
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        internal Face face;

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null || string.IsNullOrEmpty(font.filePath)) return null;
            return new TMP_FontAsset { name = font.name, atlasPopulationMode = atlasPopulationMode, face = Face.Open(font.filePath) };
        }

        /// <summary>
        /// tryAddCharacter is ignored, and each fallback is asked without searching its own
        /// fallbacks. TextMeshPro may add the glyph to a dynamic atlas and also searches nested
        /// fallbacks.
        /// </summary>
        public bool HasCharacter(int character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (face.Has(character)) return true;
            if (searchFallbacks && fallbackFontAssetTable != null)
                foreach (var fallback in fallbackFontAssetTable)
                    if (fallback && fallback != this && fallback.HasCharacter(character, false)) return true;
            return false;
        }

        /// <summary>
        /// No glyph is added to any atlas, and includeFontFeatures and atlasPopulationMode are
        /// ignored; the result only says whether the font file has every character. TextMeshPro
        /// adds glyphs of a dynamic asset to its atlas and refuses for a static one.
        /// </summary>
        public bool TryAddCharacters(string characters, bool includeFontFeatures = false)
        {
            bool all = true;
            for (int i = 0; i < characters.Length; i++)
            {
                int code = char.IsSurrogatePair(characters, i) ? char.ConvertToUtf32(characters[i], characters[++i]) : characters[i];
                all &= face.Has(code);
            }
            return all;
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes, bool includeFontFeatures = false)
        {
            var missing = new List<uint>();
            foreach (uint code in unicodes)
                if (!face.Has((int)code)) missing.Add(code);
            missingUnicodes = missing.ToArray();
            return missing.Count == 0;
        }
    }

    public partial class TMP_Settings : ScriptableObject
    {
        // No TMP Settings asset ships with this program, so there is no default font.
        public static TMP_FontAsset defaultFontAsset => null;
    }

    /// A typeface with its glyph metrics, kept per font file (unit size: values are per point).
    sealed class Face
    {
        internal struct Glyph { public bool has; public float advance; public SKRect ink; }
        static readonly Dictionary<string, Face> cache = new Dictionary<string, Face>();
        static Face fallback;
        // Text without a font asset measures with the first font opened (TMP would use its default font).
        internal static Face Default => fallback ??= cache.Count > 0 ? new List<Face>(cache.Values)[0] : new Face(SKTypeface.Default);
        readonly Dictionary<int, Glyph> glyphs = new Dictionary<int, Glyph>();
        readonly SKFont font;
        internal readonly float ascent, descent, lineHeight;
        const float Unit = 64f;

        Face(SKTypeface typeface)
        {
            font = new SKFont(typeface ?? SKTypeface.Default, Unit) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
            var metrics = font.Metrics;
            ascent = -metrics.Ascent / Unit;
            descent = metrics.Descent / Unit;
            lineHeight = ascent + descent + metrics.Leading / Unit;
        }

        internal static Face Open(string path)
        {
            if (!cache.TryGetValue(path, out var face)) cache[path] = face = new Face(SKTypeface.FromFile(path, 0));
            return face;
        }

        internal bool Has(int code) => code >= 0 && code <= 0x10FFFF && Get(code).has;

        internal Glyph Get(int code)
        {
            if (glyphs.TryGetValue(code, out var glyph)) return glyph;
            ushort id = code >= 0 && code <= 0x10FFFF ? font.GetGlyph(code) : (ushort)0;
            var widths = new float[1];
            var bounds = new SKRect[1];
            font.GetGlyphWidths(new[] { id }, widths, bounds);
            var ink = bounds[0];
            glyph = new Glyph { has = id != 0, advance = widths[0] / Unit, ink = new SKRect(ink.Left / Unit, ink.Top / Unit, ink.Right / Unit, ink.Bottom / Unit) };
            return glyphs[code] = glyph;
        }
    }
}
