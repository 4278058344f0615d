// Stand-in for the Unity engine (data): Resources and the file-backed assets it loads.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public partial class Font : Object
    {
        // The font file on disk, read by TMP_FontAsset.CreateFontAsset.
        internal string filePath;
    }

    public static partial class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        /// <summary>
        /// Only these four types load here, each from the listed extensions. Unity's Resources.Load
        /// also finds TextAssets stored as .bytes, .csv or .xml, and many other asset types; all of
        /// these give null in this stub.
        /// </summary>
        static readonly (Type type, string[] extensions)[] kinds =
        {
            (typeof(TextAsset), new[] { ".json", ".txt" }),
            (typeof(Texture2D), new[] { ".png", ".jpg", ".jpeg" }),
            (typeof(AudioClip), new[] { ".wav" }),
            (typeof(Font), new[] { ".ttf", ".otf", ".ttc" }),
        };

        public static T Load<T>(string path) where T : Object
        {
            var type = typeof(T);
            if (loaded.TryGetValue((path, type), out var cached) && cached) return (T)cached;
            var root = Path.Combine(AppContext.BaseDirectory, "Resources");
            foreach (var (kind, extensions) in kinds)
            {
                if (!type.IsAssignableFrom(kind)) continue;
                foreach (var extension in extensions)
                {
                    var file = Path.Combine(root, path + extension);
                    if (!File.Exists(file)) continue;
                    var asset = Read(kind, file);
                    if (asset == null) continue;
                    asset.name = Path.GetFileName(path);
                    return (T)(loaded[(path, type)] = asset);
                }
            }
            return null;
        }

        static Object Read(Type kind, string file)
        {
            if (kind == typeof(TextAsset)) return new TextAsset { text = File.ReadAllText(file) };
            if (kind == typeof(Font)) return new Font { filePath = file };
            if (kind == typeof(AudioClip)) return AudioClip.FromWav(File.ReadAllBytes(file));
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            return texture.LoadImage(File.ReadAllBytes(file)) ? texture : null;
        }
    }
}
