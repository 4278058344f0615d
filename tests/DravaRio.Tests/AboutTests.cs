/*
 * Drives the About tab (tab 6) through the Show harness. It opens each bundled legal document in
 * both languages and exports a diagnostics report into the exports folder. It also opens the mail
 * and site links. The checks read the view's modal state, the visible TextMeshPro labels, files
 * written under the show root, and URLs taken from Unity's log stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    public class AboutTests
    {
        /// <summary>
        /// Scans every live TextMeshProUGUI label and compares its text exactly, with no trimming.
        /// Only existence matters here, so an unsorted search is enough.
        /// </summary>
        static bool Shows(string text) => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Any(t => t.text == text);

        [Fact]
        public void EachDocumentOpensInBothLanguages()
        {
            using var show = TestsA.Chinese();
            // The About tab must be built by a few frames before its version label and document
            // buttons can be found.
            show.App.View.ShowTab(6); show.Frames();
            Assert.True(Shows("Alex Morgan  ·  " + Application.version));
            foreach (var language in new[] { "zh", "en" })
            {
                // The language switch happens once, before the second pass, so the four documents
                // are checked first in zh and then in en, which makes eight dialogs in all.
                if (language == "en") show.Click("EN");
                foreach (var (file, title) in new[] { ("QuickStart", "快速上手"), ("UsageTerms", "免费使用条款"), ("Privacy", "隐私与数据"), ("ThirdParty", "第三方许可") })
                {
                    show.Click(title);
                    Assert.True(show.App.View.HasModal);
                    // The expected text comes from a file such as QuickStart.en.txt under
                    // Resources/Legal in the test output folder. It must not be blank, or the
                    // match below would be meaningless.
                    var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Legal", file + "." + language + ".txt"));
                    Assert.False(string.IsNullOrWhiteSpace(text));
                    // Single throws unless exactly one label matches the file after trimming both
                    // sides. This shows that the dialog holds this document and no other copy of
                    // it is on screen.
                    var shown = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.text.Trim() == text.Trim());
                    // The scroll content holds the whole text.
                    Assert.True(shown.rectTransform.rect.height >= shown.preferredHeight, file + "." + language);
                    // The dialog must be closed before the next title is clicked, and HasModal
                    // going false proves the close worked.
                    show.Click("知道了");
                    Assert.False(show.App.View.HasModal);
                }
            }
        }

        [Fact]
        public void DiagnosticsReportNamesTheModeAndCountsOnly()
        {
            using var show = TestsA.Chinese();
            var name = show.Wordmark();
            var exports = Path.Combine(show.Root, "Exports");
            var blocker = Path.Combine(show.Root, "not-a-folder");
            // A plain file at this path makes any folder below it impossible to create, so
            // exporting to blocker/sub fails and the error dialog appears.
            File.WriteAllText(blocker, "");
            show.App.Service.Mutate(d => d.preferences.exportDirectory = Path.Combine(blocker, "sub"));
            show.App.View.ShowTab(6); show.Frames();
            show.Click("导出问题报告");
            Assert.True(show.Has("操作未完成"));
            // The failed export must not fall back to the default Exports folder, so that folder
            // must still not exist.
            Assert.False(Directory.Exists(exports));
            // An empty export directory makes the next export use Exports under the show root.
            show.App.Service.Mutate(d => d.preferences.exportDirectory = "");
            show.App.View.CloseModal(); show.Frames();

            show.Click("导出问题报告");
            // Exactly one report may match the pattern of wordmark name, then "-diagnostics-",
            // then any suffix. Its full path must also be shown on screen.
            var report = Assert.Single(Directory.GetFiles(exports, name + "-diagnostics-*.txt"));
            Assert.True(show.Has("问题报告已导出"));
            Assert.True(Shows(report));
            var target = show.App.Stage.Target;
            var lines = File.ReadAllLines(report);
            Assert.Equal(name + " " + Application.version, lines[0]);
            Assert.Equal(new[] { "Language: zh", "Mode: rehearsal", "Participants: 500", "Prizes: 4", "Results: 0", $"Canvas: {target.width}x{target.height}" }, lines.Skip(4));
            // Neither the checked name fragment nor the show root path may appear anywhere in the
            // report.
            Assert.DoesNotContain(lines, l => l.Contains("彩排员工") || l.Contains(show.Root));

            show.App.View.CloseModal(); show.Frames();
            show.Click("切换至正式"); show.Click("确认");
            show.Click("导出问题报告");
            // The second report is found by leaving out the first one. After the switch to formal,
            // with no roster imported, the report says live mode and 0 participants.
            var live = Directory.GetFiles(exports, name + "-diagnostics-*.txt").Single(f => f != report);
            Assert.Contains("Mode: live", File.ReadAllLines(live));
            Assert.Contains("Participants: 0", File.ReadAllLines(live));
        }

        [Fact]
        public void MailAndSiteLinksOpenTheirUrls()
        {
            using var show = TestsA.Chinese();
            var name = show.Wordmark();
            var urls = new List<string>();
            // Only log lines that start with "OpenURL: " are kept. Substring(9) removes exactly
            // that 9-character prefix.
            Application.LogCallback log = (message, _, _) => { if (message.StartsWith("OpenURL: ")) urls.Add(message.Substring(9)); };
            Application.logMessageReceived += log;
            try
            {
                show.Click("打开反馈邮件");
                show.Click("访问官网");
            }
            finally { Application.logMessageReceived -= log; }
            // The order of the URLs matters: the mail link comes first, then the site. Both are
            // built from the wordmark name.
            Assert.Equal(new[] { $"mailto:support@{name}.example?subject={name}%20feedback", $"https://{name}.example" }, urls);
        }
    }
}
