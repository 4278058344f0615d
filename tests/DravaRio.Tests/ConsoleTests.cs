/*
 * Exercises the live console through the Show harness: language switching, show mode and its
 * preflight, the stage window, help dialogs, prize choice during and after a draw, replay, the
 * intro and end screens, and music ducking and volume saving. Most tests move a draw through its
 * phases with Space, timed waits and Return. They then check that the console refuses actions
 * while a draw runs and accepts them again once the round is complete. Assertions read the app's
 * Phase, Status and Drawing, the saved state, and visible UI text.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DravaRio.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void LanguageSwitchRetranslatesBuiltInTextButNotDuringADraw()
        {
            // The factory writes "en" into language.txt before the app starts, even though
            // L.Use("zh") is called. The English heading and the launch status checked at the end
            // show that the saved file decides the language.
            using var show = new Show(root => { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "language.txt"), "en"); L.Use("zh"); });
            var launchStatus = show.App.Status;
            var language = Path.Combine(show.Root, "language.txt");
            Assert.True(show.Has("Live console"));
            show.App.Service.Mutate(d => d.prizes[1].title = "自定义耳机");
            // Space starts a draw, so the language click that follows must be refused, leaving
            // English in place.
            show.Press(KeyCode.Space);
            show.Click("中文");
            Assert.Equal(L.T("请完成本轮后再切换语言"), show.App.Status);
            Assert.True(L.English);
            // The first wait leaves Starting and the second passes the 2 s guard. Return then
            // completes the round, so the next language click is accepted.
            show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return); show.Frames();

            show.Click("中文");
            Assert.Equal("zh", File.ReadAllText(language));
            Assert.Equal("语言已切换，示例奖品跟随切换，自定义内容保持原文", show.App.Status);
            Assert.True(show.Has("现场控台"));
            var prizes = show.App.Service.Data.prizes;
            // Prize 0 still has sample text, so its name and title follow the language. Prize 1
            // was given a custom title, so it stays as typed in both zh and en.
            Assert.Equal(("幸运奖", "好运礼盒", "自定义耳机"), (prizes[0].DisplayName, prizes[0].DisplayTitle, prizes[1].DisplayTitle));
            show.Click("EN");
            Assert.Equal("en", File.ReadAllText(language));
            Assert.Equal(("Lucky gift box", "自定义耳机"), (prizes[0].DisplayTitle, prizes[1].DisplayTitle));
            // The snapshot leaves out entries that earlier tests in the process added. Visiting
            // tabs 0 to 6 must add no new missing text.
            var missing = L.Missing.ToList(); // texts other tests looked up
            for (int tab = 0; tab < 7; tab++) { show.App.View.ShowTab(tab); show.Frames(); }
            Assert.Empty(L.Missing.Except(missing));
            // The status line shown at launch follows the saved language.
            Assert.Equal(L.T("已就绪 · 建议先使用彩排数据完成演练"), launchStatus);
        }

        [Fact]
        public void ShowModeNeedsThePreflightAndLocksPreparation()
        {
            using var show = TestsA.Chinese();
            var app = show.App;
            // An expected count of 499 against the 500-person rehearsal roster fails the
            // preflight. Show mode and the stage window both stay off, and the mismatch is named
            // in the status.
            app.Service.Mutate(d => d.expectedPeople = 499);
            show.Click("进入演出模式");
            Assert.False(app.Presentation);
            Assert.False(app.StageWindow.Visible);
            Assert.Equal("参与人数与有效名单不一致", app.Status);
            app.View.CloseModal();
            // With the count restored to 500, a frame lets the console pick up the change before
            // the second attempt.
            app.Service.Mutate(d => d.expectedPeople = 500); show.Frames();

            show.Click("进入演出模式");
            Assert.True(app.Presentation);
            Assert.True(app.StageWindow.Visible);
            Assert.Equal("演出模式 · 舞台窗口可自行拖动，素材选择与导出均在应用内完成", app.Status);
            // After entering show mode, no .write-test file may remain in Exports.
            Assert.False(File.Exists(Path.Combine(show.Root, "Exports", ".write-test")));
            // Show mode locks preparation: the mode switch on the console is disabled, and so are
            // the restore and export-folder buttons on tab 5.
            Assert.False(Show.Enabled("切换至正式"));
            app.View.ShowTab(5); show.Frames();
            Assert.False(Show.Enabled("恢复活动包"));
            Assert.False(Show.Enabled("设置导出文件夹"));
            app.View.ShowTab(0); show.Frames();
            // With a draw running, the show mode button refuses to exit and mode stays on. After
            // the round completes, the same button exits and the status changes to match.
            show.Press(KeyCode.Space);
            show.Click("演出模式 · 已开启");
            Assert.Equal("请完成当前批次后退出演出模式", app.Status);
            Assert.True(app.Presentation);
            app.View.CloseModal();
            show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return);
            show.Click("演出模式 · 已开启");
            Assert.False(app.Presentation);
            Assert.Equal("已退出演出模式，可准备资料", app.Status);
        }

        [Fact]
        public void StageWindowOpensFromF1AndItsButtonsWhileShowKeysStayOnTheConsole()
        {
            using var show = TestsA.Chinese();
            var window = show.App.StageWindow;
            Assert.False(window.Visible);
            // F1 works on any tab, even with a dialog open.
            show.App.View.ShowTab(1); show.App.View.Message("x", "y");
            show.Press(KeyCode.F1);
            Assert.True(window.Visible);
            show.App.View.CloseModal(); window.Close();
            // Space does nothing off the console.
            show.Press(KeyCode.Space);
            // The phase still being Ready proves that no draw started from tab 1.
            Assert.Equal(ShowPhase.Ready, show.App.Phase);
            // The window opens three ways: the F1 key, the console button and the button on tab 4.
            // None of them draws, so results stay empty.
            show.Click("F1 打开舞台窗口");
            Assert.True(window.Visible);
            window.Close();
            show.App.View.ShowTab(4); show.Frames();
            show.Click("打开舞台窗口");
            Assert.True(window.Visible);
            Assert.Empty(show.App.Service.Data.results);
        }

        [Fact]
        public void HelpDialogsOpenOneAtATimeAndBlockShowKeys()
        {
            using var show = TestsA.Chinese();
            var view = show.App.View;
            // Opening the second help dialog replaces the first, so only one is ever shown.
            show.Click("Show mode help");
            Assert.True(show.Has("演出模式说明"));
            show.Click("Stage window help");
            Assert.True(show.Has("舞台窗口与 F1"));
            Assert.False(show.Has("演出模式说明"));
            // While a help dialog is open, Space leaves the phase at Ready.
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Ready, show.App.Phase);
            show.Click("知道了");
            Assert.False(view.HasModal);
            view.ShowTab(1); show.Frames();
            show.Click("导入说明");
            Assert.True(show.Has("名单导入与头像关联"));
            // Help dialogs close with the × button as well as the acknowledgement button.
            show.Click("×");
            Assert.False(view.HasModal);
            view.ShowTab(2); show.Frames();
            show.Click("配置说明");
            Assert.True(show.Has("奖品配置与图片关联"));
        }

        [Fact]
        public void ChoosingAPrizeIsIgnoredDuringADrawAndCannotSkipAPendingRedraw()
        {
            using var show = TestsA.Chinese();
            var app = show.App;
            var prizes = app.Service.Data.prizes;
            show.Click("无线降噪耳机");
            Assert.Equal(prizes[1].id, app.SelectedId);
            // Clicking prize 1 selects it by id, and its line shows a batch of 4 with 12 left.
            Assert.True(show.Has("每轮 4 位   /   剩余 12 份"));
            show.Press(KeyCode.Space);
            // This click comes during the draw, so the selection stays on prize 1. After the
            // round, 4 results exist.
            show.Click("年度旅行基金");
            Assert.Equal(prizes[1].id, app.SelectedId);
            show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return);
            Assert.Equal(4, app.Service.Data.results.Count);

            // Voiding one winner leaves a replacement pending for prize 1. Prize 3 can still be
            // selected, but Space refuses to draw it. The phase stays Ready and the saved file
            // still holds 4 results.
            app.Void(app.Service.Data.results[0], "缺席"); show.Frames();
            show.Click("年度旅行基金");
            Assert.Equal(prizes[3].id, app.SelectedId);
            show.Press(KeyCode.Space);
            Assert.Equal("请先完成待补抽奖项", app.Status);
            Assert.Equal(ShowPhase.Ready, app.Phase);
            Assert.Equal(4, show.Saved().results.Count);
        }

        [Fact]
        public void ReplayShowsTheSameWinnersAgainWithoutDrawing()
        {
            using var show = TestsA.Chinese();
            // Replay is disabled until a round has results.
            Assert.False(Show.Enabled("重播揭晓"));
            show.DrawToResults();
            var ids = show.App.Service.Data.results.Select(r => r.id).ToArray();
            // The third AudioSource is the effects channel, also read as sources[2] in the volume
            // test.
            var effects = show.App.GetComponents<AudioSource>()[2];
            show.Frames();
            show.Click("重播揭晓");
            Assert.Equal(ShowPhase.Revealing, show.App.Phase);
            // The replay starts revealing without sound. By 1.9 s the celebration clip is playing.
            Assert.False(effects.isPlaying);
            show.Wait(1.9f);
            Assert.True(effects.isPlaying);
            Assert.Equal("WinnerCelebration", effects.clip.name);
            show.Press(KeyCode.Return);
            Assert.Equal(ShowPhase.Results, show.App.Phase);
            var saved = show.Saved();
            // Replay draws no one: the saved result ids are unchanged, and the single batch is now
            // marked displayed.
            Assert.Equal(ids, saved.results.Select(r => r.id));
            Assert.True(Assert.Single(saved.batches).displayed);
        }

        [Fact]
        public void IntroCountsDownToZeroAsItEndsAndCanBeSkipped()
        {
            using var show = TestsA.Chinese();
            show.Click("播放开场点亮");
            Assert.Equal(ShowPhase.Intro, show.App.Phase);
            Assert.True(GameObject.Find("Opening headline"));
            // The sparks are a ParticleSystem under the stage, used to see that the intro starts
            // and that skipping stops it.
            var sparks = show.App.Stage.transform.Find("Ignition sparks").GetComponent<ParticleSystem>();
            Assert.True(sparks.isPlaying);
            // Space cannot interrupt the intro.
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Intro, show.App.Phase);
            // 0.3 s before the end of the 7.2 s intro the countdown shows 0.
            show.Wait(6.9f);
            Assert.Equal(ShowPhase.Intro, show.App.Phase);
            Assert.True(show.Has("开场点亮 · 0 s"));
            // 6.9 + 0.4 = 7.3 s passes the 7.2 s intro, so the app is back at Ready.
            show.Wait(0.4f);
            Assert.Equal(ShowPhase.Ready, show.App.Phase);
            show.Click("播放开场点亮");
            // Skip returns to Ready at once, stops the sparks and draws nobody.
            show.Click("跳过开场");
            Assert.Equal(ShowPhase.Ready, show.App.Phase);
            Assert.False(sparks.isPlaying);
            Assert.Empty(show.App.Service.Data.results);
            show.Press(KeyCode.Space);
            // Once a draw is running, the intro button does not stop it, and Drawing stays true.
            show.Click("播放开场点亮");
            Assert.True(show.App.Drawing);
        }

        [Fact]
        public void EndScreenHoldsUntilAPrizeIsChosen()
        {
            using var show = TestsA.Chinese();
            show.Click("结束画面"); show.Frames();
            Assert.Equal(ShowPhase.Ended, show.App.Phase);
            Assert.True(show.Has("活动结束 · 仍可现场加码"));
            Assert.True(GameObject.Find("End screen"));
            // Space does nothing on the end screen. Choosing a prize is what returns the console
            // to Ready.
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Ended, show.App.Phase);
            show.Click("无线降噪耳机");
            Assert.Equal(ShowPhase.Ready, show.App.Phase);
            show.Press(KeyCode.Space);
            // As with the intro, the end-screen button does not cancel a draw that is already
            // running.
            show.Click("结束画面");
            Assert.True(show.App.Drawing);
        }

        [Fact]
        public void MusicDucksOnTheConsoleAndVolumesAreSavedAtQuit()
        {
            using var show = TestsA.Chinese();
            var sources = show.App.GetComponents<AudioSource>();
            // Three sources in all: index 0 is music and index 2 is effects. Index 1 is not
            // checked here.
            Assert.Equal(3, sources.Length);
            var (music, effects) = (sources[0], sources[2]);
            // After 0.5 s the music is at 0.25. M ducks it to 0.05 and leaves the effects at 0.65.
            show.Wait(0.5f);
            Assert.Equal(0.25f, music.volume, 3);
            show.Press(KeyCode.M);
            Assert.Equal(0.05f, music.volume, 3);
            Assert.Equal(0.65f, effects.volume, 3);
            show.App.View.ShowTab(1); show.Frames();
            // M does nothing on tab 1, so the music stays ducked until the console button restores
            // 0.25.
            show.Press(KeyCode.M);
            Assert.Equal(0.05f, music.volume, 3);
            show.App.View.ShowTab(0); show.Frames();
            show.Click("压低 / 恢复音乐");
            Assert.Equal(0.25f, music.volume, 3);

            show.App.View.ShowTab(4); show.Frames();
            // Moving the sliders on tab 4 updates Settings and the live volumes at once. The saved
            // file keeps 0.25 until Application.Quit makes the save.
            GameObject.Find("背景音乐").GetComponentInChildren<UnityEngine.UI.Slider>().value = 0.5f;
            GameObject.Find("音效").GetComponentInChildren<UnityEngine.UI.Slider>().value = 0.3f;
            Assert.Equal((0.5f, 0.3f), (show.App.Settings.music, show.App.Settings.sound));
            Assert.Equal(0.5f, music.volume, 3);
            Assert.Equal(0.3f, effects.volume, 3);
            Assert.Equal(0.25f, show.Saved().preferences.music);
            Application.Quit(0); show.Frames();
            var saved = show.Saved().preferences;
            Assert.Equal((0.5f, 0.3f), (saved.music, saved.sound));
        }

        [Fact]
        public void AnEmptyFormalEventShowsThePreparationSteps()
        {
            // Writing "formal" into mode.txt before launch starts formal mode, with no roster and
            // no event.json written yet.
            using var show = TestsA.Chinese(root => File.WriteAllText(Path.Combine(root, "mode.txt"), "formal"));
            Assert.False(show.App.Service.Store.Rehearsal);
            Assert.Empty(show.App.Service.Data.people);
            Assert.False(File.Exists(Path.Combine(show.Root, "Formal", "event.json")));
            Assert.True(show.Has("待导入人员名单"));
            Assert.True(show.Has("先准备名单与奖品，再完成开始前检查。"));
            // The start-draw hint is hidden while preparation is incomplete.
            Assert.False(show.Has("开始抽奖   SPACE"));
            var status = show.App.Status;
            // Each numbered step button opens the tab for that step. The step-3 click leaves the
            // status unchanged.
            show.Click("3. 开始前检查");
            Assert.True(show.Has("预计参与人数（用于开始前检查）"));
            Assert.Equal(status, show.App.Status);
            show.App.View.ShowTab(0); show.Frames();
            show.Click("1. 导入名单");
            Assert.True(show.Has("搜索编号或姓名"));
            show.App.View.ShowTab(0); show.Frames();
            show.Click("2. 设置奖品");
            Assert.True(show.Has("现场加码，也能从容不迫。"));
        }
    }
}
