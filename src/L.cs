/*
 * Returns Chinese keys unchanged unless English is selected; in that case it looks them up in the
 * dictionary that Use fills. A key without a translation falls back to the Chinese text and is
 * logged once.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DravaRio
{
    /// <summary>简体中文文本即为键；英文译文从 Resources 中的 JSON 目录加载。</summary>
    public static class L
    {
        [System.Serializable] class Entry { public string key, value; }
        [System.Serializable] class Catalog { public Entry[] entries; }
        static readonly Dictionary<string, string> english = new Dictionary<string, string>();
        static readonly HashSet<string> missing = new HashSet<string>();
        public static string Language { get; private set; } = "zh";
        public static bool English => Language == "en";
        public static CultureInfo Culture => CultureInfo.GetCultureInfo(English ? "en-US" : "zh-CN");
        public static IEnumerable<string> Missing => missing;
        public static void Use(string language)
        {
            Language = language == "en" ? "en" : "zh";
            // The catalog loads on the first call only, whatever language is chosen, so later
            // switches reuse it. A duplicate key in the catalog makes Add throw.
            if (english.Count == 0)
            {
                var catalog = JsonUtility.FromJson<Catalog>(Resources.Load<TextAsset>("LocalizationEnglish").text);
                foreach (var entry in catalog.entries) english.Add(entry.key, entry.value);
            }
        }
        public static string T(string key)
        {
            // In Chinese mode, and for null or empty keys, the key itself is returned.
            if (!English || string.IsNullOrEmpty(key)) return key;
            if (english.TryGetValue(key, out string value)) return value;
            if (missing.Add(key)) Debug.LogWarning("Missing English translation: " + key);
            return key;
        }
        public static string F(string key, params object[] values) => string.Format(Culture, T(key), values);
        /// <summary>
        /// Text counts as default when it equals the key or the key's English translation, so text
        /// saved in either language still follows later language switches.
        /// </summary>
        public static bool IsDefaultText(string value, string key) => !string.IsNullOrEmpty(key) && (value == key || english.TryGetValue(key, out string en) && value == en);
        public static string DefaultText(string value, string key) => IsDefaultText(value, key) ? T(key) : value;
    }
}
