/*
 * Tests of launch and recovery, built on helpers in TestsA. Chinese boots with "zh" written to
 * language.txt and L switched before boot. Restart boots again on the same home without a quit,
 * like a crash. Rehearsal builds paths inside the rehearsal folder. The tests cover the
 * first-launch demo, restoring an unshown batch, damaged files with and without a backup,
 * switching between rehearsal and formal data, a separate Player process stopped with SIGINT, and
 * the operator window size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    /// <summary>TestsA shared by StartTests, ConsoleTests and AboutTests.</summary>
    static class TestsA
    {
        /// <summary>
        /// Boots in Chinese. L is reset as a new process has it, since the app reads it before it
        /// applies the saved language.
        /// </summary>
        public static Show Chinese(Action<string> prepare = null) => new Show(root =>
        {
            // The data root does not exist before the first boot, so it is created before the
            // language file is written into it.
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "language.txt"), "zh");
            // L is static and outlives earlier tests in this process, so it is set here before
            // boot rather than left to the saved language.
            L.Use("zh");
            prepare?.Invoke(root);
        });

        /// <summary>A "crash" and a new launch on the same data root: no OnApplicationQuit runs.</summary>
        public static LotteryApp Restart(Show show)
        {
            // The old instance is neither reset nor quit, so its quit-time save never runs; HOME
            // still points at the same folder, so the new instance reads the same data root.
            PlayerHost.Boot(typeof(LotteryApp).Assembly);
            show.Frames(2);
            return Object.FindAnyObjectByType<LotteryApp>();
        }

        public static string Rehearsal(string root, string file = "event.json") => Path.Combine(root, "Rehearsal", file);
    }

    public class StartTests
    {
        [Fact]
        public void FirstLaunchWritesTheRehearsalDemoEvenWithAFormalLineInModeTxt()
        {
            // mode.txt is compared exactly: "formal" with a line end still opens rehearsal.
            using var show = TestsA.Chinese(root => File.WriteAllText(Path.Combine(root, "mode.txt"), "formal\n"));
            // mode.txt holds "formal\n", which is not an exact match, so the store stays in
            // rehearsal.
            Assert.True(show.App.Service.Store.Rehearsal);
            Assert.True(File.Exists(TestsA.Rehearsal(show.Root, "event.json.backup")));
            var data = show.Saved();
            // The demo holds 500 fictional people, ids demo-1 upward, names numbered with three
            // digits ("001" to "500").
            Assert.Equal(500, data.people.Count);
            Assert.Equal(500, data.expectedPeople);
            Assert.Equal(("demo-1", "彩排员工 001", "demo:1"), (data.people[0].id, data.people[0].name, data.people[0].avatar));
            Assert.Equal("彩排员工 500", data.people[499].name);
            // Each prize is written as "name/title quantity batchSize", so order, counts and batch
            // sizes are all checked at once.
            Assert.Equal(new[] { "幸运奖/好运礼盒 30 10", "三等奖/无线降噪耳机 12 4", "二等奖/智能生活套装 6 2", "一等奖/年度旅行基金 2 1" },
                data.prizes.Select(p => $"{p.name}/{p.title} {p.quantity} {p.batchSize}"));
            Assert.Equal(new[] { "机动加码/惊喜红包 5 1", "特别加码/神秘好礼 2 1" }, data.templates.Select(p => $"{p.name}/{p.title} {p.quantity} {p.batchSize}"));
            Assert.Equal(ShowPhase.Ready, show.App.Phase);
            // The first prize is selected after launch.
            Assert.Equal(data.prizes[0].id, show.App.SelectedId);
            Assert.Equal("已就绪 · 建议先使用彩排数据完成演练", show.App.Status);
            Assert.True(show.Has("●  彩排模式"));
            Assert.True(show.Has("彩排就绪 · 使用虚构人员"));
        }

        [Fact]
        public void AnUndisplayedRoundIsRestoredAfterACrashAndMustBeFinishedFirst()
        {
            using var show = TestsA.Chinese();
            // This second press is Space, not Return, so the round stays in Revealing and the
            // saved batch is not yet marked displayed.
            show.Press(KeyCode.Space); show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Revealing, show.App.Phase);
            var batch = Assert.Single(show.Saved().batches);
            Assert.False(batch.displayed);
            var winners = show.App.Service.Data.results.Select(r => r.personId).ToArray();

            var app = TestsA.Restart(show);
            // After the restart the restored batch opens in Results, with all its winners shown
            // together.
            Assert.Equal(ShowPhase.Results, app.Phase);
            Assert.Equal("已恢复未完成批次，本批中奖者将全部同屏展示，可直接继续或重播", app.Status);
            Assert.Equal(batch.id, app.Service.CurrentBatch.id);
            Assert.Equal(winners, app.Service.Data.Visible(app.Service.CurrentBatch).Select(r => r.personId));
            // Another prize cannot be chosen before the restored winners are shown.
            var selected = app.SelectedId;
            // Choosing another prize is refused while the restored batch is unshown, and the
            // selection stays put.
            show.Click("无线降噪耳机");
            Assert.Equal("请先完成未展示批次", app.Status);
            Assert.Equal(selected, app.SelectedId);
            // Continuing marks the single batch displayed and returns to Ready.
            show.Click("下一轮 / 继续");
            Assert.Equal(ShowPhase.Ready, app.Phase);
            Assert.True(Assert.Single(show.Saved().batches).displayed);
        }

        static EventData Seed(string root)
        {
            // Two saves: the second keeps the first as event.json.backup.
            var store = new StateStore(root); store.Load(true);
            var data = new EventData { expectedPeople = 2 };
            data.people.Add(new Person { id = "a", name = "甲", avatar = "demo:1", thumbnail = "demo:1" });
            data.people.Add(new Person { id = "b", name = "乙", avatar = "demo:2", thumbnail = "demo:2" });
            data.prizes.Add(new Prize { name = "奖项", title = "奖品", quantity = 1, batchSize = 1 });
            store.Save(data); store.Save(data);
            return data;
        }

        [Fact]
        public void ADamagedEventShowsTheBackupAndLocksEditsUntilConfirmed()
        {
            string damaged = null;
            using var show = TestsA.Chinese(root =>
            {
                var data = Seed(root);
                // Quantity 0 on the main file counts as damage, while the backup still says 1,
                // which is why the app shows 1 below.
                data.prizes[0].quantity = 0;
                File.WriteAllText(TestsA.Rehearsal(root), damaged = JsonUtility.ToJson(data, true));
            });
            var app = show.App;
            Assert.True(app.Service.Store.RecoveryRequired);
            Assert.Equal("主文件损坏，正在显示最近恢复副本；核对最后批次后再确认续场。", app.Status);
            Assert.True(show.Has("数据需要恢复核对"));
            Assert.Equal(1, app.Service.Data.prizes[0].quantity);
            app.View.CloseModal(); show.Frames();
            // While recovery is pending, Space starts no draw and the phase stays Ready.
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Ready, app.Phase);
            Assert.Equal("待核对恢复副本", app.Status);
            app.View.CloseModal();
            app.View.ShowTab(4); show.Frames();
            // Settings edits are refused too, and the damaged main file is left byte for byte as
            // written.
            show.Click("画质：标准");
            Assert.Equal("请先核对并确认恢复副本", app.Status);
            Assert.Equal(damaged, File.ReadAllText(TestsA.Rehearsal(show.Root)));
            app.View.CloseModal();

            app.View.ShowTab(5); show.Frames();
            // Confirming makes the recovered copy the main file, and the damaged text is kept in
            // one event.json.damaged-* file.
            show.Click("核对并确认恢复副本");
            show.Click("确认");
            show.Frames();
            Assert.False(app.Service.Store.RecoveryRequired);
            Assert.False(show.Has("核对并确认恢复副本"));
            var store = new StateStore(show.Root);
            Assert.Equal(1, store.Load(true).prizes[0].quantity);
            Assert.False(store.RecoveryRequired);
            Assert.Equal(damaged, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(show.Root, "Rehearsal"), "event.json.damaged-*"))));
        }

        [Fact]
        public void ADamagedEventWithoutBackupCannotBeConfirmedAndIsNotOverwrittenAtQuit()
        {
            // A truncated JSON main file with no backup beside it.
            using var show = TestsA.Chinese(root => { Directory.CreateDirectory(Path.Combine(root, "Rehearsal")); File.WriteAllText(TestsA.Rehearsal(root), "{\"schema\":"); });
            var app = show.App;
            var notice = "活动文件损坏且无可用恢复副本。原文件保留；请恢复已导出的活动包，或明确重置当前数据。";
            Assert.Equal(notice, app.Status);
            Assert.Empty(app.Service.Data.people); // an existing file is never replaced by the demo
            app.View.ShowTab(5); show.Frames();
            show.Click("核对并确认恢复副本");
            show.Click("确认");
            // With no backup, confirming fails: recovery is still required and an error modal is
            // shown.
            Assert.True(app.Service.Store.RecoveryRequired);
            Assert.True(show.Has("操作未完成"));
            Assert.Equal(notice, app.Status);
            // Quitting runs the quit path for one frame, and the damaged file must survive it
            // unchanged.
            Application.Quit(0); show.Frames();
            Assert.Equal("{\"schema\":", File.ReadAllText(TestsA.Rehearsal(show.Root)));
        }

        [Fact]
        public void ModeSwitchAsksFirstAndKeepsEachSideApart()
        {
            using var show = TestsA.Chinese();
            var modeFile = Path.Combine(show.Root, "mode.txt");
            // Mid-round the switch button is disabled, and a direct SwitchMode call is refused
            // without opening a dialog.
            show.Press(KeyCode.Space); show.Frames();
            Assert.False(Show.Enabled("切换至正式"));
            show.App.SwitchMode();
            Assert.Equal("请先完成当前批次并退出演出模式", show.App.Status);
            Assert.False(show.App.View.HasModal);
            show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return); show.Frames();

            show.Click("切换至正式");
            // Cancelling keeps rehearsal and writes no mode.txt.
            show.Click("取消");
            Assert.True(show.App.Service.Store.Rehearsal);
            Assert.False(File.Exists(modeFile));
            show.Click("切换至正式");
            show.Click("确认");
            Assert.False(show.App.Service.Store.Rehearsal);
            // The switch writes "formal" with no line end, unlike the line that the first-launch
            // test shows is ignored.
            Assert.Equal("formal", File.ReadAllText(modeFile));
            Assert.True(Directory.Exists(Path.Combine(show.Root, "Formal")));
            // The formal side starts with an empty folder and no demo: no event.json and no
            // people.
            Assert.False(File.Exists(Path.Combine(show.Root, "Formal", "event.json")));
            Assert.Empty(show.App.Service.Data.people);
            Assert.Equal("已进入正式活动数据", show.App.Status);
            show.Frames();
            Assert.True(show.Has("●  正式活动"));

            show.Click("切换至彩排");
            show.Click("确认");
            Assert.Equal("rehearsal", File.ReadAllText(modeFile));
            Assert.Equal("已进入彩排，正式记录保持完整", show.App.Status);
            Assert.Equal(500, show.App.Service.Data.people.Count);
            // Rehearsal data is untouched by the trip: its 500 people remain, and so do the 10
            // results of the earlier quick-revealed round, one batch of 10 from the first prize.
            Assert.Equal(10, show.App.Service.Data.results.Count);
        }

        /// <summary>
        /// Used below to send signal 2 (SIGINT), which is what Ctrl+C delivers.
        /// </summary>
        [DllImport("libc")] static extern int kill(int pid, int signal);

        /// <summary>The Player, referenced by this project so it is built beside the tests.</summary>
        static string Player() => Path.Combine(AppContext.BaseDirectory, "Player.dll");

        [Fact]
        public void ARelativeDataRootLandsUnderTheWorkingFolderAndCtrlCSaves()
        {
            // A fresh working folder that is also HOME, so both the relative root and any default
            // path stay inside it.
            var work = Path.Combine(Path.GetTempPath(), "dravario-relative-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // "relative/data" has no leading separator, so it must resolve under the working
            // folder.
            foreach (var a in new[] { Player(), "--data-root", Path.Combine("relative", "data") }) start.ArgumentList.Add(a);
            start.Environment["HOME"] = work;
            var log = new List<string>();
            using var player = Process.Start(start);
            try
            {
                player.OutputDataReceived += (_, e) => { lock (log) log.Add(e.Data); };
                player.ErrorDataReceived += (_, e) => { lock (log) log.Add(e.Data); };
                player.BeginOutputReadLine(); player.BeginErrorReadLine();
                // Closing stdin gives the Player nothing to read from it.
                player.StandardInput.Close();
                var state = Path.Combine(work, "relative", "data", "Rehearsal", "event.json");
                var until = DateTime.UtcNow.AddSeconds(90);
                while (!File.Exists(state + ".backup") && !player.HasExited && DateTime.UtcNow < until) System.Threading.Thread.Sleep(100);
                Assert.True(File.Exists(state + ".backup"), string.Join("\n", log));
                // The pause makes a later save show a strictly newer write time than the one
                // recorded next.
                System.Threading.Thread.Sleep(1000);
                var written = File.GetLastWriteTimeUtc(state);
                Assert.Equal(0, kill(player.Id, 2)); // Ctrl+C quits through Application.Quit, which saves
                Assert.True(player.WaitForExit(30000));
                Assert.Equal(0, player.ExitCode);
                // A newer write time proves the SIGINT quit saved the state.
                Assert.True(File.GetLastWriteTimeUtc(state) > written);
                Assert.Equal(500, new StateStore(Path.Combine(work, "relative", "data")).Load(true).people.Count);
                lock (log) Assert.DoesNotContain(log, l => l != null && l.Contains("Exception"));
            }
            finally
            {
                // If an assert failed while the Player was running, its process tree is killed
                // before the folder is deleted.
                if (!player.HasExited) player.Kill(true);
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// Reads the operator window's current and minimum size from the native library.
        /// </summary>
        [DllImport("LuckyNative")] static extern void LCControlSize(out int width, out int height, out int minimumWidth, out int minimumHeight);

        [Fact]
        public void TheOperatorWindowOpensAtItsDefaultSizeAboveItsMinimum()
        {
            using var show = TestsA.Chinese();
            LCControlSize(out var w, out var h, out var mw, out var mh);
            Assert.Equal((1440, 820, 1280, 800), (w, h, mw, mh));
            Assert.Equal(1580, ((RectTransform)show.App.View.transform).rect.width, 0);
        }
    }
}
