// Stand-in for the Unity engine (TextMeshPro): the TMP enums the program names.
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    // Low byte: horizontal (1 left, 2 centre, 4 right); high bits: vertical (0x100 top, 0x200
    // middle, 0x400 bottom, 0x1000 midline = centred on the visible glyphs).
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
}
