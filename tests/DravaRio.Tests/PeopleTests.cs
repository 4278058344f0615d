/*
 * Drives the roster tab through its UI. A test builds images with SkiaSharp and a CSV on disk,
 * queues an answer for the native picker through Show.Answer and clicks labelled buttons. It then
 * reads back the saved data and the image files under the activity root. Kit holds the helpers
 * shared with the prize tests: it finds buttons by their row object's name and label text, and
 * pumps frames until asynchronous work ends. Each test starts from a fresh Show whose seeded
 * roster holds 500 people, which the counts assert against.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    /// <summary>Test-only helpers for the people and prize tests.</summary>
    static class Kit
    {
        /// <summary>Writes a PNG or JPEG (by extension): the left half in one colour, the right half in another.</summary>
        public static string Image(string path, int w, int h, SKColor left, SKColor right = default)
        {
            // Missing parent folders are created first, so a test can pass nested paths such as
            // avatars/a.png directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var bitmap = new SKBitmap(w, h);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(left);
                // The right rectangle starts at w / 2 and spans w - w / 2, so odd widths still
                // cover every column: for w = 5 the left colour keeps columns 0–1 and the right
                // one fills 2–4. When right is left at its default, both halves take the left
                // colour and the image is plain.
                canvas.DrawRect(w / 2, 0, w - w / 2, h, new SKPaint { Color = right == default ? left : right });
            }
            // The format follows the extension case-insensitively, so .JPG and .jpeg both give
            // JPEG; any other extension is written as PNG.
            bool jpeg = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
            using var data = bitmap.Encode(jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 95);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        public static SKBitmap Read(string path) => SKBitmap.Decode(path);

        /// <summary>Clicks the button with this label inside the list row of this name.</summary>
        public static void ClickIn(this Show show, string row, string label)
        {
            // Only interactable buttons match, and the row is matched on the button's direct
            // parent name. The label goes through L.T before comparing, so a disabled button with
            // the same label is passed over. With several matches, the first in unsorted find
            // order wins.
            var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.interactable && b.transform.parent.name == row && b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.T(label));
            // The button reaches Assert.True through Unity's bool conversion, which is false for
            // null, so a missing button fails here with the row and label in the message.
            Assert.True(button, "Row button not found: " + row + " / " + label);
            button.onClick.Invoke();
            // Frames after the click let the UI rebuild before the caller inspects it.
            show.Frames();
        }

        /// <summary>Runs frames until the condition holds (importer coroutine, gallery worker threads).</summary>
        public static void Until(this Show show, Func<bool> done)
        {
            // At most 1000 rounds of frames plus a 2 ms sleep, about two seconds of sleeping
            // alone, give worker threads time between frames. The loop stops as soon as the
            // condition holds.
            for (int i = 0; i < 1000 && !done(); i++) { show.Frames(); System.Threading.Thread.Sleep(2); }
            // The condition is checked once more, so a timeout fails with a message instead of
            // returning quietly.
            Assert.True(done(), "Condition not reached");
        }

        /// <summary>
        /// Unlike ClickIn, disabled buttons count too, so this tells whether a row is drawn at all.
        /// </summary>
        public static bool HasRow(string row) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Any(b => b.transform.parent.name == row);

        /// <summary>
        /// Counts every button in the scene carrying the label, interactable or not; the tests use
        /// it to count rows on the current page.
        /// </summary>
        public static int Count(string label) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Count(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.T(label));
    }

    public class PeopleTests
    {
        static readonly SKColor Red = SKColors.Red, Blue = SKColors.Blue;

        /// <summary>
        /// Imports write into people-* folders. Manual additions go to assets/people, which this
        /// pattern does not match. A missing assets folder reads as no folders.
        /// </summary>
        static string[] NewPeopleFolders(Show show)
        {
            var assets = Path.Combine(show.Root, "Rehearsal", "assets");
            return Directory.Exists(assets) ? Directory.GetDirectories(assets, "people-*") : Array.Empty<string>();
        }

        /// <summary>Picks the folder in the native picker, confirms the replacement and waits for the importer.</summary>
        static void Import(Show show, string folder)
        {
            // The roster tab is opened first so the import button exists, and the picker answer is
            // queued before the click that opens the picker.
            show.App.View.ShowTab(1); show.Frames();
            Show.Answer(folder);
            show.Click("导入名单");
            // Confirms replacing the current roster.
            show.Click("确认");
            // The import runs over several frames, so the helper waits for the app to go idle,
            // then runs one more pass for the status and list to refresh.
            show.Until(() => !show.App.Busy);
            show.Frames();
        }

        [Fact]
        public void ImportsPortraitsOfEverySizeFromTheChosenFolder()
        {
            using var show = new Show();
            // Pins the data root under the test home, in the Library/Application Support layout.
            Assert.Equal(Path.Combine(show.Home, "Library", "Application Support", "DravaRio", "DravaRio", "Activities"), show.Root);
            var folder = Path.Combine(show.Home, "roster");
            Kit.Image(Path.Combine(folder, "avatars", "a.png"), 300, 200, Red);
            Kit.Image(Path.Combine(folder, "avatars", "b.jpg"), 1600, 900, Blue);
            // A nested folder whose name has a space and non-Latin characters, holding an image
            // split into two colours.
            Kit.Image(Path.Combine(folder, "照片", "头像 一.png"), 90, 120, Red, Blue);
            // The CSV starts with a byte order mark and keeps a name of digits with leading zeros.
            // Its paths mix a forward slash, a backslash and a nested folder, all of which must
            // resolve inside the chosen folder.
            File.WriteAllText(Path.Combine(folder, "participants.csv"), "\uFEFFname,avatar\n000001,avatars/a.png\n张三,avatars\\b.jpg\n李四,照片/头像 一.png\n");
            Import(show, folder);
            Assert.Equal(L.T("成功导入 ") + 3 + L.T(" 位") + L.T("；姓名与头像已处理"), show.App.Status);
            var data = show.Saved();
            Assert.Equal(new[] { "000001", "张三", "李四" }, data.people.Select(p => p.name));
            Assert.Equal(3, data.expectedPeople);
            // Expected stored source sizes: the two small images keep theirs, while 1600×900 is
            // scaled by 0.96 to 1536×864, keeping its aspect ratio.
            var sources = new[] { (300, 200), (1536, 864), (90, 120) };
            for (int i = 0; i < 3; i++)
            {
                var p = data.people[i];
                Assert.StartsWith("assets/people-", p.avatar);
                using var source = Kit.Read(Path.Combine(show.Root, "Rehearsal", p.source));
                using var avatar = Kit.Read(Path.Combine(show.Root, "Rehearsal", p.avatar));
                using var thumb = Kit.Read(Path.Combine(show.Root, "Rehearsal", p.thumbnail));
                Assert.Equal(sources[i], (source.Width, source.Height));
                // Whatever the source size, each person gets a 512 square avatar and a 128 square
                // thumbnail.
                Assert.Equal((512, 512), (avatar.Width, avatar.Height));
                Assert.Equal((128, 128), (thumb.Width, thumb.Height));
            }
            // All three imported people share one new people-* folder.
            Assert.Single(NewPeopleFolders(show));
        }

        [Fact]
        public void AFailedOrCancelledImportKeepsTheRosterAndLeavesNoImages()
        {
            using var show = new Show();
            var folder = Path.Combine(show.Home, "in");
            Kit.Image(Path.Combine(folder, "a.png"), 64, 64, Red);
            // A second folder beside the input, used as a target that the CSV must not reach with
            // ../.
            Kit.Image(Path.Combine(show.Home, "in2", "b.png"), 64, 64, Red);
            // Row numbers in the messages count the header as row 1, so the second data line is
            // row 3. The cases cover a missing file and a path leaving the folder. They also cover
            // a header differing only in case, a header with no people, a duplicate differing only
            // by ./ in its path, and a line with three fields.
            var cases = new[] {
                ("name,avatar\nA,a.png\nB,missing.png\n", L.F("第 {0} 行头像不存在或不在资料文件夹内", 3)),
                ("name,avatar\nB,../in2/b.png\n", L.F("第 {0} 行头像不存在或不在资料文件夹内", 2)),
                ("Name,Avatar\nA,a.png\n", L.T("CSV 表头应为 name,avatar，且至少有一位人员")),
                ("name,avatar\n", L.T("CSV 表头应为 name,avatar，且至少有一位人员")),
                ("name,avatar\nA,a.png\nA,./a.png\n", L.F("第 {0} 行与之前的姓名和头像完全重复", 3)),
                ("name,avatar\nA,a.png,x\n", L.F("第 {0} 行需要姓名和头像路径", 2)),
            };
            foreach (var (csv, message) in cases)
            {
                File.WriteAllText(Path.Combine(folder, "participants.csv"), csv);
                Import(show, folder);
                // The failure dialog must show both the general refusal and the row-specific
                // reason; the message doubles as the assert text.
                Assert.True(show.Has("导入失败，原名单保持不变") && show.Has(message), message);
                show.App.View.CloseModal();
                // After each failure the seeded 500 people are still saved, and no partly written
                // people-* folder remains.
                Assert.Equal(500, show.Saved().people.Count);
                Assert.Empty(NewPeopleFolders(show));
            }
            var status = show.App.Status;
            // An empty answer cancels the picker: no dialog opens, the status line is untouched
            // and the roster still holds 500.
            Show.Answer("");
            show.Click("导入名单");
            Assert.False(show.App.View.HasModal);
            Assert.Equal(status, show.App.Status);
            Assert.Equal(500, show.App.Service.Data.people.Count);
        }

        [Fact]
        public void RosterTemplateImportsAsWrittenAndIsNeverOverwritten()
        {
            using var show = new Show();
            show.App.View.ShowTab(1); show.Frames();
            show.Click("生成名单模板");
            Assert.True(show.Has("名单模板已准备"));
            var folder = Path.Combine(show.App.ExportDirectory, "EventInputTemplate");
            var csv = Path.Combine(folder, "participants.csv");
            // The template CSV starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            Assert.Equal(L.T("name,avatar\n示例姓名一,avatars/001.png\n示例姓名二,avatars/002.png\n"), File.ReadAllText(csv));
            // The sample portraits are already avatar-sized, 512 square.
            using (var portrait = Kit.Read(Path.Combine(folder, "avatars", "002.png"))) Assert.Equal((512, 512), (portrait.Width, portrait.Height));
            show.App.View.CloseModal();
            // The untouched template imports as written, giving two people.
            Import(show, folder);
            Assert.Equal(2, show.Saved().people.Count);
            // Editing the CSV and then generating again checks that an existing template file is
            // left as it is.
            File.WriteAllText(csv, "name,avatar\nEdited,avatars/001.png\n");
            show.Click("生成名单模板");
            Assert.Equal("name,avatar\nEdited,avatars/001.png\n", File.ReadAllText(csv));
        }

        [Fact]
        public void AddsACroppedPersonAndEditsOneInPlaceOfTheOld()
        {
            using var show = new Show();
            show.App.View.ShowTab(1); show.Frames();
            show.Click("新增人员");
            // A name of only whitespace is refused as empty.
            show.Field("姓名").text = " ";
            show.Click("保存人员");
            Assert.True(show.Has("姓名不能为空"));
            show.Field("姓名").text = "王五";
            show.Click("保存人员");
            // With a name but no image, the save is refused, the dialog stays open and nothing is
            // written.
            Assert.True(show.Has("请先选择本地图片"));
            Assert.True(show.App.View.HasModal);
            Assert.Equal(500, show.Saved().people.Count);

            // Left half red, right half blue: only a crop zoomed ×2 against the left edge is all red.
            Show.Answer(Kit.Image(Path.Combine(show.Home, "me.jpg"), 400, 200, Red, Blue));
            show.Click("选择本地头像（准备阶段）");
            // Zoom and framing are set on the sliders under their labelled objects; the crop only
            // takes effect after preview and save.
            GameObject.Find(L.T("缩放")).GetComponentInChildren<Slider>().value = 2;
            GameObject.Find(L.T("左右构图")).GetComponentInChildren<Slider>().value = -1;
            show.Click("预览裁切");
            Assert.True(show.Has("裁切已预览，保存后生效"));
            show.Click("保存人员");
            Assert.False(show.App.View.HasModal);
            var data = show.Saved();
            var added = data.people.Last();
            // The new person is appended, and the target count rises from 500 to 501.
            Assert.Equal(("王五", 501), (added.name, data.expectedPeople));
            Assert.StartsWith("assets/people/", added.source);
            using (var avatar = Kit.Read(Path.Combine(show.Root, "Rehearsal", added.avatar)))
            {
                Assert.Equal((512, 512), (avatar.Width, avatar.Height));
                // A pixel near the right edge of the 512 avatar must still be red, not blue, which
                // holds only when the crop kept within the left half of the source.
                var right = avatar.GetPixel(500, 256);
                Assert.True(right.Red > 200 && right.Blue < 60, right.ToString());
            }
            using (var thumb = Kit.Read(Path.Combine(show.Root, "Rehearsal", added.thumbnail))) Assert.Equal(128, thumb.Width);

            var first = data.people[0];
            // Editing the first person and saving replaces that entry. The assert expects it to
            // reappear last with its id and avatar kept, and the count to stay at 501.
            show.ClickIn(first.name, "编辑 / 裁切");
            show.Field("姓名").text = "彩排 X";
            show.Click("保存人员");
            data = show.Saved();
            Assert.Equal((first.id, "彩排 X", first.avatar), (data.people.Last().id, data.people.Last().name, data.people.Last().avatar));
            Assert.Equal(501, data.people.Count);
        }

        [Fact]
        public void DeletesAPersonOnlyBeforeAnyResult()
        {
            using var show = new Show();
            show.App.View.ShowTab(1); show.Frames();
            var name = show.App.Service.Data.people[1].name;
            show.ClickIn(name, "删除");
            show.Click("确认");
            var data = show.Saved();
            // Deleting before any draw lowers both the roster and the target count to 499.
            Assert.Equal((499, 499), (data.people.Count, data.expectedPeople));
            Assert.DoesNotContain(data.people, p => p.name == name);

            show.App.View.ShowTab(0); show.Frames();
            // The key presses and waits run one draw so that results exist; from then on, roster
            // changes are refused.
            show.Press(KeyCode.Space); show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return); show.Wait(3.2f);
            Assert.NotEmpty(show.App.Service.Data.results);
            var locked = L.T("请在准备阶段维护名单，已有结果时需先明确重置结果");
            show.App.View.ShowTab(1); show.Frames();
            // With results present, deleting, editing and importing are each refused with the same
            // lock message, and the count stays 499.
            show.ClickIn(show.App.Service.Data.people[0].name, "删除");
            show.Click("确认");
            Assert.True(show.Has(locked));
            Assert.Equal(499, show.Saved().people.Count);
            show.ClickIn(show.App.Service.Data.people[0].name, "编辑 / 裁切");
            Assert.True(show.Has("名单已锁定") && show.Has(locked));
            show.App.View.CloseModal();
            // A picker answer is queued, but the import is refused outright and the status shows
            // the lock message.
            Show.Answer(show.Home);
            show.Click("导入名单");
            Assert.Equal(locked, show.App.Status);
            Assert.Equal(499, show.Saved().people.Count);
        }

        [Fact]
        public void SearchesNamesAndPagesByTwenty()
        {
            using var show = new Show();
            show.App.View.ShowTab(1); show.Frames();
            // 500 people at 20 a page give 25 pages, with 20 edit buttons on screen.
            Assert.True(show.Has(L.T("有效 ") + 500 + L.T(" / 目标 ") + 500 + L.T(" 位")));
            Assert.True(show.Has("1 / 25" + L.T(" 页")));
            Assert.Equal(20, Kit.Count("编辑 / 裁切"));
            show.Click("下一页");
            Assert.True(show.Has("2 / 25" + L.T(" 页")));
            // Page 2 starts at index 20 and no longer shows the first person.
            Assert.True(Kit.HasRow(show.App.Service.Data.people[20].name) && !Kit.HasRow(show.App.Service.Data.people[0].name));
            // One query is expected to match 15 people and the other none; both fit on page 1 of
            // 1.
            foreach (var (search, rows) in new[] { ("49", 15), ("zzz", 0) })
            {
                var field = show.Field("搜索编号或姓名");
                // Setting the text alone does not search; onEndEdit runs the filter, which returns
                // to the first page.
                field.text = search; field.onEndEdit.Invoke(search); show.Frames();
                Assert.True(show.Has("1 / 1" + L.T(" 页")));
                Assert.Equal(rows, Kit.Count("编辑 / 裁切"));
            }
        }
    }
}
