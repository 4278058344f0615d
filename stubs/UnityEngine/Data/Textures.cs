// Stand-in for the Unity engine (data): textures, sprites, render targets and pixel capture.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        // Row-major, row 0 at the bottom, as Unity orders pixels.
        Color32[] pixels;
        TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat; pixels = new Color32[width * height];
            if (format == TextureFormat.RGB24) Array.Fill(pixels, new Color32(0, 0, 0, 255));
        }
        Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, n - 1) : ((v % n) + n) % n;
        Color Texel(int x, int y) => pixels[Wrap(y, h) * w + Wrap(x, w)];

        public Color GetPixel(int x, int y) => Texel(x, y);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = Store(colors[i]); }
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f; int x = (int)MathF.Floor(fx), y = (int)MathF.Floor(fy); float tx = fx - x, ty = fy - y;
            return Color.LerpUnclamped(Color.LerpUnclamped(Texel(x, y), Texel(x + 1, y), tx), Color.LerpUnclamped(Texel(x, y + 1), Texel(x + 1, y + 1), tx), ty);
        }
        /// <summary>
        /// Does nothing here, since every read uses the pixel array directly; in Unity, Apply
        /// uploads SetPixels changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // The render targets hold no drawn content, so the read region comes back blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < w && destY + y < h) pixels[(destY + y) * w + destX + x] = new Color32(0, 0, 0, 255);
        }
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            int n = format == TextureFormat.RGB24 ? 3 : 4; var raw = new byte[pixels.Length * n];
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i]; int o = i * n;
                raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; if (n == 4) raw[o + 3] = c.a;
            }
            // The array holds a copy of the bytes, so writing to it leaves the texture unchanged,
            // unlike Unity, whose array points at the texture's own memory.
            return new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(raw).ToArray());
        }

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            using var codec = SKCodec.Create(new MemoryStream(data));
            if (codec == null) return false;
            using var bitmap = new SKBitmap(new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            var result = codec.GetPixels(bitmap.Info, bitmap.GetPixels());
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) return false;
            format = codec.EncodedFormat == SKEncodedImageFormat.Jpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            w = bitmap.Width; h = bitmap.Height; pixels = new Color32[w * h];
            var bytes = bitmap.Bytes;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) { int o = ((h - 1 - y) * w + x) * 4; pixels[y * w + x] = Store(new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bytes[o + 3])); }
            return true;
        }
        public byte[] EncodeToPNG()
        {
            var bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) { var c = pixels[y * w + x]; int o = ((h - 1 - y) * w + x) * 4; bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; bytes[o + 3] = c.a; }
            using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            Marshal.Copy(bytes, 0, bitmap.GetPixels(), bytes.Length);
            using var image = SKImage.FromBitmap(bitmap);
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }

        protected internal override Object Duplicate()
        {
            var copy = (Texture2D)base.Duplicate(); copy.pixels = (Color32[])pixels.Clone(); return copy;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data, false);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { w = width; h = height; }
        /// <summary>
        /// Empty here, as no GPU memory is held; in Unity it frees the render target's GPU
        /// resources.
        /// </summary>
        public void Release() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept; rect, pivot, pixelsPerUnit, extrude, meshType and border are
        /// ignored, while Unity stores them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture };
    }

    public static partial class Graphics
    {
        // Nothing is drawn, so a copy between render targets changes no content.
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static partial class ScreenCapture
    {
        /// <summary>
        /// Screenshots here are black textures of the Screen size, written or returned at once, not
        /// the rendered frame as in Unity.
        /// </summary>
        static Texture2D Blank() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, Blank().EncodeToPNG());
        public static Texture2D CaptureScreenshotAsTexture() => Blank();
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }
}

namespace Unity.Collections
{
    public partial struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(T[] array) { items = array; }
        public int Length => items.Length;
        public void CopyTo(T[] array) => Array.Copy(items, array, items.Length);
    }
}
