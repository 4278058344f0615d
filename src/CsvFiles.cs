/*
 * Turns delimited text into rows of cells and writes the draw results as CSV. Parse guesses the
 * delimiter from the first line and honours quotes; Export fills a winners table and a per-prize
 * summary through Line and Cell, then stores each one with Write under a timestamped unique name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DravaRio
{
    public static class CsvFiles
    {
        public static List<string[]> Parse(string text)
        {
            var rows = new List<string[]>(); var row = new List<string>(); var cell = new StringBuilder(); var quoted = false;
            string first = text.Split(new[] { '\r', '\n' }, 2)[0].TrimStart('\uFEFF');
            // The delimiter is ';' or a tab only when the first line contains it and no comma;
            // otherwise it is ','. For example, "a;b" picks ';', while "a;b,c" keeps ','.
            char delimiter = first.Contains(";") && !first.Contains(",") ? ';' : first.Contains("\t") && !first.Contains(",") ? '\t' : ',';
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A doubled quote inside a quoted cell yields one literal quote, so "x""y" gives
                // x"y. Any other quote toggles quoted mode, which keeps delimiters and line breaks
                // inside the cell.
                if (ch == '"') { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else quoted = !quoted; }
                else if (!quoted && (ch == delimiter || ch == '\n' || ch == '\r')) { row.Add(cell.ToString()); cell.Clear(); if (ch == delimiter) continue; if (row.Any(s => s.Length > 0)) rows.Add(row.ToArray()); row.Clear(); if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; }
                else cell.Append(ch);
            }
            if (quoted) throw new IOException(L.T("CSV 引号未闭合"));
            // Keeps the last row when the text has no final line break.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }
        /// <summary>
        /// Each cell is quoted, with inner quotes doubled. A leading =, +, - or @ gets an
        /// apostrophe so spreadsheets show the cell as text rather than as a formula.
        /// </summary>
        static string Cell(string value) { value ??= ""; if (value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; }
        static void Line(StringBuilder text, params string[] values) => text.AppendLine(string.Join(",", values.Select(Cell)));
        public static string Export(EventData data, string directory, bool rehearsal, string selectedPrize = null)
        {
            Directory.CreateDirectory(directory);
            string stamp = (rehearsal ? "REHEARSAL_" : "") + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var winners = new StringBuilder(); var summary = new StringBuilder();
            Line(winners, L.T("活动"), L.T("数据模式"), L.T("奖项"), L.T("奖品"), L.T("批次"), L.T("结果编号"), L.T("人员编号"), L.T("姓名"), L.T("头像文件"), L.T("抽出时间"), L.T("状态"), L.T("作废原因"), L.T("作废时间"), L.T("替换的结果编号"), L.T("奖品编号"), L.T("名额编号"));
            foreach (var r in data.results.Where(r => selectedPrize == null || r.prizeId == selectedPrize)) Line(winners, data.preferences.title, rehearsal ? L.T("彩排") : L.T("正式"), data.PrizeName(r), data.PrizeTitle(r), r.batchId, r.id, r.personId, r.personName, r.avatar, r.time, r.valid ? L.T("有效") : L.T("作废"), r.invalidReason, r.invalidTime, r.replacesId, r.prizeId, r.slotId);
            Line(summary, L.T("奖项"), L.T("奖品"), L.T("描述"), L.T("计划名额"), L.T("有效中奖人数"), L.T("作废人数"), L.T("历史抽出人数"), L.T("待填名额"), L.T("全场参与人数"), L.T("全场有效中奖人数"), L.T("剩余合格候选人数"), L.T("奖品编号"));
            // The historical draw count is active plus voided results. The whole-event columns
            // repeat on every prize row.
            foreach (var p in data.prizes.Where(p => selectedPrize == null || p.id == selectedPrize)) { int active = data.Active(p.id), voided = data.Voided(p.id); Line(summary, p.DisplayName, p.DisplayTitle, p.DisplayDescription, p.quantity.ToString(), active.ToString(), voided.ToString(), (active + voided).ToString(), data.Remaining(p.id).ToString(), data.people.Count.ToString(), data.results.Count(r => r.valid).ToString(), data.Eligible().Count.ToString(), p.id); }
            string winnersPath = StateStore.UniquePath(directory, "winners_" + stamp, ".csv"), summaryPath = StateStore.UniquePath(directory, "summary_" + stamp, ".csv");
            Write(winnersPath, winners.ToString()); Write(summaryPath, summary.ToString()); return winnersPath + "\n" + summaryPath;
        }
        /// <summary>
        /// Writes to a .tmp file with a UTF-8 byte order mark, then moves it, so the final name
        /// appears only once the content is complete.
        /// </summary>
        static void Write(string path, string value) { File.WriteAllText(path + ".tmp", value, new UTF8Encoding(true)); File.Move(path + ".tmp", path); }
    }
}
