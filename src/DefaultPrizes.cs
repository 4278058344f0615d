/*
 * Supplies the built-in awards and extra templates. Make copies each Chinese text into the
 * matching key field so display code can translate defaults that were never edited.
 * RestoreLegacyKeys restores those keys on older demo data.
 */
using System.Linq;

namespace DravaRio
{
    public static class DefaultPrizes
    {
        public static Prize[] Awards()
        {
            return new[]
            {
                Make("幸运奖", "好运礼盒", "把这一年的努力，变成新一年的惊喜。\n每位中奖者获得好运礼盒一份。", 30, 10),
                Make("三等奖", "无线降噪耳机", "随时沉浸，随心出发。\n无线降噪耳机一副，开启新的声音旅程。", 12, 4),
                Make("二等奖", "智能生活套装", "让每一个日常，都多一点惊喜。", 6, 2),
                Make("一等奖", "年度旅行基金", "奔赴心中的远方，开启下一段精彩。", 2, 1)
            };
        }
        public static Prize[] Templates()
        {
            return new[] { Make("机动加码", "惊喜红包", "好事加倍，好运继续！", 5, 1), Make("特别加码", "神秘好礼", "今晚的惊喜，还没有结束。", 2, 1) };
        }
        private static Prize Make(string name, string title, string description, int quantity, int batchSize)
        {
            return new Prize { name = name, title = title, description = description, nameKey = name, titleKey = title, descriptionKey = description, quantity = quantity, batchSize = batchSize };
        }
        public static void RestoreLegacyKeys(EventData data)
        {
            // The version is bumped before any check, so this repair runs at most once per data
            // set, even when it then skips the prizes.
            if (data.prizeTextVersion > 0) return;
            data.prizeTextVersion = 1;
            // Only data where every person has a demo- id and a demo: avatar counts as demo data;
            // an empty people list is left alone.
            if (data.people.Count == 0 || !data.people.All(p => p.id.StartsWith("demo-") && (p.avatar?.StartsWith("demo:") ?? false))) return;
            var originals = Awards().Concat(Templates()).ToArray();
            foreach (var prize in data.prizes.Concat(data.templates).Concat(data.batches.Select(b => b.prize)))
            {
                // A prize is matched only when its name, title and description all equal one
                // default, in Chinese or English.
                var original = originals.FirstOrDefault(p => L.IsDefaultText(prize.name, p.name) && L.IsDefaultText(prize.title, p.title) && L.IsDefaultText(prize.description, p.description));
                if (original != null) { prize.nameKey = original.name; prize.titleKey = original.title; prize.descriptionKey = original.description; }
            }
        }
    }
}
