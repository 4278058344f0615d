/*
 * Defines the serializable records stored for an event: people, prizes, draw results, batches,
 * pending replacements and stage preferences. JsonUtility serializes them, and Prize.Copy clones a
 * prize through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DravaRio
{
    /// <summary>
    /// Demo avatars, which start with demo:, do not count as real avatars.
    /// </summary>
    [Serializable] public class Person { public string id, name, avatar, thumbnail; public string source = ""; public bool hasAvatar => !string.IsNullOrEmpty(avatar) && !avatar.StartsWith("demo:"); }
    [Serializable] public class Prize
    {
        /// <summary>
        /// Default texts are translated when the prize is created, in whichever language is active
        /// at that moment. The id is a fresh GUID without dashes.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N"), name = L.T("幸运奖"), title = L.T("惊喜好礼"), description = L.T("愿好运与你相遇"), image = "", templateId = "";
        public string nameKey = "", titleKey = "", descriptionKey = "";
        /// <summary>
        /// Display text follows the current language only while the stored text still matches its
        /// key's default.
        /// </summary>
        public string DisplayName => L.DefaultText(name, nameKey);
        public string DisplayTitle => L.DefaultText(title, titleKey);
        public string DisplayDescription => L.DefaultText(description, descriptionKey);
        public int quantity = 1, batchSize = 1;
        /// <summary>
        /// The round trip copies only the fields JsonUtility serializes, giving an independent
        /// object.
        /// </summary>
        public Prize Copy() => JsonUtility.FromJson<Prize>(JsonUtility.ToJson(this));
    }
    [Serializable] public class Result
    {
        public string id, batchId, slotId, personId, personName, avatar, thumbnail, prizeId, prizeName, prizeTitle, time;
        public string invalidReason = "", invalidTime = "", replacesId = ""; public bool valid = true;
    }
    /// <summary>
    /// prize is a snapshot taken at draw time, and slots lists the slot id of each result in the
    /// batch.
    /// </summary>
    [Serializable] public class Batch { public string id, time; public Prize prize; public bool displayed; public List<string> slots = new List<string>(); }
    /// <summary>
    /// resolvedResultId stays empty until a redraw fills the slot.
    /// </summary>
    [Serializable] public class Replacement { public string prizeId, slotId, invalidResultId; public string resolvedResultId = ""; }
    [Serializable] public class Preferences
    {
        public string title = "ANNUAL CELEBRATION";
        public string subtitle = L.T("好运能量场  /  elnofen");
        public string materialDirectory = "", exportDirectory = "", backgroundImage = "", logoImage = "";
        public string themeColor = "#EE4D2D";
        public bool backgroundStars = true, lowQuality;
        public int stageWidth = 3840, stageHeight = 960;
        public float offsetX, offsetY, margin = .04f, brightness = 1, contrast = 1, saturation = 1, calibratedBrightness = 1, calibratedContrast = 1, calibratedSaturation = 1, music = .25f, sound = .65f;
        public static string CleanTitle(string title)
        {
            // Removes every case-insensitive match of the fixed pattern and trims spaces and
            // separator marks. If nothing is left, it falls back to the default title.
            string text = Regex.Replace(title ?? "", "jalvidor", "", RegexOptions.IgnoreCase).Trim(' ', '·', '•', '-', '/', '|');
            return string.IsNullOrWhiteSpace(text) ? "ANNUAL CELEBRATION" : text;
        }
    }
}
