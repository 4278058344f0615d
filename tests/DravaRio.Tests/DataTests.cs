/*
 * Covers the data tab (5) and the appearance tab (4). It tests exporting and restoring a full
 * event package, the export folder buttons, the preflight glyph and avatar checks, each reset
 * scope, the expected head count and rebuilding rehearsal data. TestsC provides two helpers that
 * the tests lean on: Tab switches to a tab and runs frames, and Draw completes one round of the
 * selected prize and moves on. Show.Answer gives the file picker its reply before the click that
 * opens it. An empty reply leaves everything unchanged.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    static class TestsC
    {
        public static void Tab(Show show, int tab) { show.App.View.ShowTab(tab); show.Frames(); }

        /// <summary>Draws one round of the selected prize by the keys, quick-reveals it and goes on.</summary>
        public static void Draw(Show show)
        {
            show.DrawToResults();
            // NextRound leaves the results screen, so the following clicks and tab switches start
            // from a finished round.
            show.App.NextRound(); show.Frames();
        }
    }

    public class DataTests
    {
        [Fact]
        public void PackageIsExportedAndRestoredThroughTheDataTab()
        {
            using var show = new Show();
            TestsC.Draw(show);
            var name = show.Wordmark();
            var drawn = show.App.Service.Data.results.Select(r => r.id).ToArray();
            TestsC.Tab(show, 5);
            show.Click("导出完整活动包");
            // A rehearsal package is named with the REHEARSAL_ prefix, the wordmark name and a
            // suffix. The status shows its full path.
            var package = Assert.Single(Directory.GetFiles(Path.Combine(show.Root, "Exports"), "REHEARSAL_" + name + "_*.zip"));
            Assert.Equal(L.T("导出成功：") + package, show.App.Status);
            show.App.View.CloseModal();
            // Clearing the results gives the restore something visible to bring back.
            show.App.Service.Reset("results");

            // An empty picker answer cancels the restore: no confirm dialog appears and the
            // results stay empty.
            Show.Answer(""); show.Click("恢复活动包");
            Assert.False(show.App.View.HasModal);
            Assert.Empty(show.Saved().results);
            Show.Answer(package); show.Click("恢复活动包");
            Assert.True(show.Has("用活动包替换当前模式数据"));
            show.Click("确认");
            Assert.Equal(L.T("活动包已恢复，请重新自检"), show.App.Status);
            var restored = show.Saved();
            // The restored ids match the drawn ids, both in the saved file and in the live data,
            // with all 500 people.
            Assert.Equal(drawn, restored.results.Select(r => r.id).ToArray());
            Assert.Equal(drawn, show.App.Service.Data.results.Select(r => r.id).ToArray());
            Assert.Equal(500, restored.people.Count);
            // The replaced data is kept in Rehearsal.previous.
            Assert.True(File.Exists(Path.Combine(show.Root, "Rehearsal.previous", "event.json")));

            // A rehearsal package has demo avatars, which a formal event refuses.
            show.Click("切换至正式"); show.Click("确认");
            TestsC.Tab(show, 5);
            // Restoring the same package in formal mode fails. Formal stays empty, and no
            // Formal.previous backup is made.
            Show.Answer(package); show.Click("恢复活动包"); show.Click("确认");
            Assert.Equal(L.T("活动包缺少人员头像或模式不匹配"), show.App.Status);
            Assert.Empty(show.App.Service.Data.people);
            Assert.False(Directory.Exists(Path.Combine(show.Root, "Formal.previous")));
        }

        [Fact]
        public void ExportFolderOpensCopiesAndIsSetThroughThePicker()
        {
            using var show = new Show();
            var exports = Path.Combine(show.Root, "Exports");
            TestsC.Tab(show, 5);
            string opened = null;
            // Opening the folder shows up as an OpenURL log line carrying the file URI of Exports.
            // The same click also creates the folder.
            Application.LogCallback log = (message, _, _) => { if (message.StartsWith("OpenURL: ")) opened = message; };
            Application.logMessageReceived += log;
            try { show.Click("打开导出文件夹"); } finally { Application.logMessageReceived -= log; }
            Assert.True(Directory.Exists(exports));
            Assert.Equal("OpenURL: " + new Uri(exports).AbsoluteUri, opened);
            show.Click("复制导出路径");
            Assert.Equal((exports, L.T("文件夹路径已复制")), (GUIUtility.systemCopyBuffer, show.App.Status));

            var folder = Path.Combine(show.Home, "导出 2025");
            // An empty answer keeps the default Exports folder. A real answer is saved in
            // preferences and shown on the tab.
            Show.Answer(""); show.Click("设置导出文件夹");
            Assert.Equal(exports, show.App.ExportDirectory);
            Show.Answer(folder); show.Click("设置导出文件夹");
            Assert.Equal(folder, show.Saved().preferences.exportDirectory);
            Assert.True(show.Has(folder));

            // In show mode the folder can still be copied, but not opened or changed.
            show.App.SetPresentation(); show.Frames(2);
            Assert.True(show.App.Presentation);
            Assert.False(Show.Enabled("打开导出文件夹") || Show.Enabled("设置导出文件夹"));
            show.Click("复制导出路径");
            Assert.Equal(folder, GUIUtility.systemCopyBuffer);
        }

        [Fact]
        public void PreflightRefusesAMissingAvatarOrAGlyphTheFontLacks()
        {
            using var show = new Show();
            var service = show.App.Service;
            // A name mixing an accented Latin letter with CJK must still pass the glyph check for
            // all 500 people.
            service.Mutate(d => d.people[0].name = "José 堃");
            TestsC.Tab(show, 5);
            show.Click("开始前检查");
            Assert.Equal(L.F("自检通过 · 人员 {0} 位 · 字形与头像资料可用", 500), show.App.Status);
            Assert.True(show.Has("自检通过"));

            // The emoji is not in the font. The status names the prize title and the missing code
            // point, U+1F9EA.
            service.Mutate(d => d.prizes[1].name = "三等奖🧪");
            show.Click("开始前检查");
            Assert.Equal(L.F("字形缺失：{0} / {1}", service.Data.prizes[1].DisplayTitle, Ui.Missing("🧪")), show.App.Status);
            Assert.Contains("U+1F9EA", show.App.Status);
            Assert.True(show.Has("操作未完成"));

            // Putting the prize name back isolates the second failure: an avatar and thumbnail
            // that point at a missing file. That failure is reported by the person's name.
            service.Mutate(d => { d.prizes[1].name = "三等奖"; d.people[0].avatar = d.people[0].thumbnail = "assets/people/gone.png"; });
            show.Click("开始前检查");
            Assert.Equal(L.T("头像缺失：") + "José 堃", show.App.Status);
        }

        [Fact]
        public void EachResetScopeClearsItsPartAndAllBacksUpBothModesFirst()
        {
            using var show = new Show();
            var service = show.App.Service;
            TestsC.Draw(show);
            Directory.CreateDirectory(Path.Combine(show.Root, "Formal"));
            // Copying the rehearsal state into Formal gives the full reset two modes to back up.
            File.Copy(service.Store.StatePath, Path.Combine(show.Root, "Formal", "event.json"));
            TestsC.Tab(show, 5);
            // Cancelling keeps the results. Confirming clears results and batches but keeps 500
            // people and 4 prizes, and the .backup file then matches the state file.
            show.Click("仅重置开奖结果"); show.Click("取消");
            Assert.NotEmpty(show.Saved().results);
            show.Click("仅重置开奖结果"); show.Click("清空开奖结果");
            Assert.Equal(L.T("重置完成"), show.App.Status);
            var saved = show.Saved();
            Assert.Equal((0, 0, 500, 4), (saved.results.Count, saved.batches.Count, saved.people.Count, saved.prizes.Count));
            Assert.Equal(File.ReadAllText(service.Store.StatePath), File.ReadAllText(service.Store.StatePath + ".backup"));

            // Appearance keeps the title and the folders.
            service.Mutate(d => { d.preferences.margin = .1f; d.preferences.title = "星光年会"; d.preferences.exportDirectory = show.Home; });
            TestsC.Tab(show, 4);
            show.Click("恢复显示与声音默认值"); show.Click("恢复默认设置");
            var p = show.Saved().preferences;
            Assert.Equal((.04f, "星光年会", show.Home), (p.margin, p.title, p.exportDirectory));

            // An image under assets/prizes with no matching prize must be deleted by the prize
            // reset, which also clears the templates.
            var orphan = Path.Combine(service.Store.ActiveDirectory, "assets", "prizes", "old.png");
            Directory.CreateDirectory(Path.GetDirectoryName(orphan)); File.WriteAllText(orphan, "");
            TestsC.Tab(show, 5);
            show.Click("展开高级数据工具");
            show.Click("重置奖项与关联结果"); show.Click("清空奖项与关联记录");
            saved = show.Saved();
            Assert.Equal((0, 0, 500), (saved.prizes.Count, saved.templates.Count, saved.people.Count));
            Assert.False(File.Exists(orphan));
            // The people reset also sets expectedPeople to 0.
            show.Click("重置人员与关联结果"); show.Click("清空人员与关联记录");
            saved = show.Saved();
            Assert.Equal((0, 0), (saved.people.Count, saved.expectedPeople));

            // The full reset writes one zip per mode into Home, the export folder set earlier. It
            // then clears that setting, so exports fall back to Exports. The app ends in
            // rehearsal, and Saved(false) shows no people.
            show.Click("全部重置（正式与彩排）"); show.Click("先备份再清空");
            Assert.Equal(L.T("重置完成"), show.App.Status);
            var zips = Directory.GetFiles(show.Home, "*.zip").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(2, zips.Length);
            // The names are sorted, and the inequality means exactly one of the two starts with
            // REHEARSAL_.
            Assert.True(zips[0].StartsWith("REHEARSAL_") != zips[1].StartsWith("REHEARSAL_"));
            Assert.Equal("", show.Saved().preferences.exportDirectory);
            Assert.Equal(Path.Combine(show.Root, "Exports"), show.App.ExportDirectory);
            Assert.Empty(show.Saved(false).people);
            Assert.True(service.Store.Rehearsal);
        }

        [Fact]
        public void ExpectedHeadCountMustMatchTheRosterAndLocksWithResults()
        {
            using var show = new Show();
            TestsC.Tab(show, 5);
            show.Click("展开高级数据工具");
            // A target of 0 is refused. A target of 499 is saved but becomes a preparation issue,
            // which also stops Space from drawing on the console.
            show.Field("目标参与人数").text = "0";
            show.Click("保存目标人数");
            Assert.Equal(L.T("目标人数") + L.T("必须是正整数"), show.App.Status);
            show.App.View.CloseModal();
            show.Field("目标参与人数").text = "499";
            show.Click("保存目标人数");
            Assert.Equal(499, show.Saved().expectedPeople);
            Assert.Equal(L.T("待核对参与人数"), show.App.PreparationIssue);
            TestsC.Tab(show, 0);
            show.Press(KeyCode.Space);
            Assert.Equal((ShowPhase.Ready, L.T("待核对参与人数")), (show.App.Phase, show.App.Status));
            show.App.View.CloseModal();

            show.App.Service.Mutate(d => d.expectedPeople = 500);
            TestsC.Draw(show);
            TestsC.Tab(show, 5);
            // Once results exist the target is locked: 400 is refused and 500 stays.
            show.Field("目标参与人数").text = "400";
            show.Click("保存目标人数");
            Assert.Equal(L.T("请在准备阶段维护名单，已有结果时需先明确重置结果"), show.App.Status);
            Assert.Equal(500, show.Saved().expectedPeople);
        }

        [Fact]
        public void RehearsalDataIsRebuiltOnlyInRehearsal()
        {
            using var show = new Show();
            TestsC.Draw(show);
            // Removing one eligible person and setting 499 leaves a changed roster for the rebuild
            // to replace.
            show.App.Service.Mutate(d => { d.people.Remove(d.Eligible()[0]); d.expectedPeople = 499; });
            TestsC.Tab(show, 5);
            show.Click("展开高级数据工具");
            show.Click("重建 500 人彩排资料");
            Assert.True(show.Has("重建彩排资料"));
            // The rebuild restores 500 people with ids starting "demo-". It clears the results,
            // leaves a backup matching the state and returns to Ready.
            show.Click("确认");
            var saved = show.Saved();
            Assert.Equal(500, saved.people.Count);
            Assert.All(saved.people, p => Assert.StartsWith("demo-", p.id));
            Assert.Empty(saved.results);
            Assert.Equal(File.ReadAllText(show.App.Service.Store.StatePath), File.ReadAllText(show.App.Service.Store.StatePath + ".backup"));
            Assert.Equal(ShowPhase.Ready, show.App.Phase);

            show.Click("切换至正式"); show.Click("确认");
            TestsC.Tab(show, 5);
            // The rebuild button is disabled in formal mode.
            Assert.False(Show.Enabled("重建 500 人彩排资料"));
        }
    }
}
