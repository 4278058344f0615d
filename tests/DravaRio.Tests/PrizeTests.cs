/*
 * Drives the prize tab through its UI. Forms are filled by placeholder text, rows are acted on
 * through Kit.ClickIn, and each result is checked against the saved data, the status line and the
 * scene. The seeded data has four prizes and two templates, which the counts rely on. Tests that
 * need winners run one draw with key presses before opening the tab. Gallery tests write images
 * into a folder, point the material directory at it and wait with Kit.Until for the cells to
 * appear.
 */
using System.IO;
using System.Linq;
using SkiaSharp;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    public class PrizeTests
    {
        /// <summary>
        /// Every test that uses this starts on tab 2 with a fresh Show, which the caller owns and
        /// disposes.
        /// </summary>
        static Show Prizes()
        {
            var show = new Show();
            show.App.View.ShowTab(2); show.Frames();
            return show;
        }

        static string Title(Show show, int i) => show.App.Service.Data.prizes[i].DisplayTitle;

        /// <summary>
        /// Fields are found by their placeholder text and the description is fixed. Quantity and
        /// batch stay strings, so non-numeric input can be tried.
        /// </summary>
        static void Fill(Show show, string name, string title, string quantity, string batch)
        {
            show.Field("如一等奖 / 机动加码").text = name;
            show.Field("奖品名称").text = title;
            show.Field("建议 1～3 行，介绍页完整展示").text = "两轮出行";
            show.Field("总份数").text = quantity;
            show.Field("每轮人数").text = batch;
            show.Click("保存奖品");
        }

        /// <summary>
        /// Gallery cells are buttons named after their file; an unreadable file gets an object but
        /// no button, so this returns null for it.
        /// </summary>
        static Button Cell(string file) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == file);

        [Fact]
        public void AddsAPrizeFromItsFormAndRefusesBadFields()
        {
            using var show = Prizes();
            show.Click("新增奖品");
            // Each bad form keeps the dialog open and saves nothing. The cases are a quantity of
            // 0, a fractional batch, a batch over 30, a blank award name, and a quantity of 451,
            // more places than the seeded roster has left.
            foreach (var (name, quantity, batch, message) in new[] {
                ("特等奖", "0", "2", L.T("总份数") + L.T("必须是正整数")),
                ("特等奖", "5", "2.5", L.T("每轮人数") + L.T("必须是正整数")),
                ("特等奖", "5", "31", L.T("每轮最多抽取 30 人，请调整每轮人数；奖品总份数可以超过 30")),
                (" ", "5", "5", L.T("请填写奖项、奖品名称和正整数数量")),
                ("特等奖", "451", "5", L.T("名额超过剩余合格人员，请调整数量")) })
            {
                Fill(show, name, "电动自行车", quantity, batch);
                Assert.True(show.Has(message), message);
                Assert.True(show.App.View.HasModal);
                // Still the four seeded prizes.
                Assert.Equal(4, show.Saved().prizes.Count);
            }
            // The valid form closes the dialog and appends the prize.
            Fill(show, "特等奖", "电动自行车", "5", "5");
            Assert.False(show.App.View.HasModal);
            Assert.Equal(L.T("奖品设置已保存"), show.App.Status);
            var p = show.Saved().prizes.Last();
            Assert.Equal(("特等奖", "电动自行车", "两轮出行", 5, 5), (p.name, p.title, p.description, p.quantity, p.batchSize));
            // The new row is named after the prize title.
            Assert.True(Kit.HasRow("电动自行车"));
        }

        [Fact]
        public void EditsAPrizeInPlaceButNeverBelowItsWinnersAndKeepsItOnceDrawn()
        {
            using var show = new Show();
            // One draw on the first prize before opening the tab leaves 10 active winners on it.
            show.Press(KeyCode.Space); show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return); show.Wait(3.2f);
            var drawn = show.App.Service.Data.prizes[0];
            Assert.Equal(10, show.App.Service.Data.Active(drawn.id));
            show.App.View.ShowTab(2); show.Frames();
            show.ClickIn(drawn.DisplayTitle, "编辑");
            // 9 is below the 10 active winners and is refused; 10 keeps the floor and is accepted
            // with a new title on the same id.
            show.Field("总份数").text = "9";
            show.Click("保存奖品");
            Assert.True(show.Has("不能减少已中奖、已锁定或待补抽名额"));
            show.Field("总份数").text = "10";
            show.Field("奖品名称").text = "新礼盒";
            show.Click("保存奖品");
            var saved = show.Saved().prizes[0];
            Assert.Equal((drawn.id, "新礼盒", 10), (saved.id, saved.title, saved.quantity));
            // The row is now found by its new title. Deletion is refused because the prize has
            // draws, so four prizes remain.
            show.ClickIn("新礼盒", "删除");
            show.Click("确认");
            Assert.True(show.Has("已有抽取记录，请使用奖项重置处理关联结果"));
            Assert.Equal(4, show.Saved().prizes.Count);
        }

        [Fact]
        public void DeletesAPrizeAndATemplate()
        {
            using var show = Prizes();
            // prizes[3] and templates[0] are read before any deletion, so their ids stay known
            // after the lists shrink.
            var prize = show.App.Service.Data.prizes[3];
            var template = show.App.Service.Data.templates[0];
            show.ClickIn(prize.DisplayTitle, "删除");
            // Each delete first shows a confirmation titled with the kind of item.
            Assert.True(show.Has(L.T("删除") + L.T("奖品")));
            show.Click("确认");
            show.ClickIn(template.DisplayTitle, "删除");
            Assert.True(show.Has(L.T("删除") + L.T("模板")));
            show.Click("确认");
            var data = show.Saved();
            // One of the four prizes and one of the two templates are gone.
            Assert.Equal((3, 1), (data.prizes.Count, data.templates.Count));
            Assert.DoesNotContain(data.prizes, p => p.id == prize.id);
            Assert.DoesNotContain(data.templates, p => p.id == template.id);
        }

        [Fact]
        public void MovesAPrizeUpButNotPastTheTop()
        {
            using var show = Prizes();
            var ids = show.App.Service.Data.prizes.Select(p => p.id).ToArray();
            // Title(show, 0) is read after the first move, so it names what was prizes[1], now on
            // top. Moving the top prize up changes nothing, which leaves the order 1, 0, 2, 3.
            show.ClickIn(Title(show, 1), "上移");
            show.ClickIn(Title(show, 0), "上移");
            Assert.Equal(new[] { ids[1], ids[0], ids[2], ids[3] }, show.Saved().prizes.Select(p => p.id));
        }

        [Fact]
        public void AddsQuantityWithinTheRoster()
        {
            using var show = Prizes();
            var title = Title(show, 0);
            show.ClickIn(title, "追加");
            // The dialog stays open between tries, so the same field is reused. 0 and 451 are
            // refused and leave the quantity at 30; 3 is accepted, giving 30 + 3 = 33.
            foreach (var (amount, message) in new[] { ("0", L.T("追加数量") + L.T("必须是正整数")), ("451", L.T("名额超过剩余合格人员，请调整数量")), ("3", null) })
            {
                show.Field("追加多少份").text = amount;
                show.Click("保存加码");
                Assert.True(message == null || show.Has(message), message);
                Assert.Equal(message == null ? 33 : 30, show.Saved().prizes[0].quantity);
            }
            // The success status says the addition takes effect from later rounds.
            Assert.Equal(L.T("追加已保存，从后续轮次生效"), show.App.Status);
        }

        [Fact]
        public void TemplatesTakeNoPlacesAndMoveToTheEndWhenEdited()
        {
            using var show = Prizes();
            // Templates open the same form under a template heading.
            show.Click("新增机动模板");
            Assert.True(show.Has("机动加码模板"));
            // A template accepts 9999 although a prize refuses 451, since templates take no
            // places.
            Fill(show, "机动加码", "免单卡", "9999", "1");
            var first = show.App.Service.Data.templates[0];
            show.ClickIn(first.DisplayTitle, "编辑");
            // The 30-per-round limit applies to templates as well.
            show.Field("每轮人数").text = "31";
            show.Click("保存奖品");
            Assert.True(show.Has("每轮最多抽取 30 人，请调整每轮人数；奖品总份数可以超过 30"));
            show.Field("每轮人数").text = "2";
            show.Click("保存奖品");
            var data = show.Saved();
            // Prizes stay at four. The templates go from t0, t1 to t0, t1, new after the addition,
            // then to t1, new, t0 after t0 is edited. So the new one sits at index 1 and the
            // edited one at index 2.
            Assert.Equal(4, data.prizes.Count);
            Assert.Equal((3, "免单卡", 9999), (data.templates.Count, data.templates[1].title, data.templates[1].quantity));
            Assert.Equal((first.id, 2), (data.templates[2].id, data.templates[2].batchSize));
        }

        [Fact]
        public void ActivatesATemplateOnceAsANewPrize()
        {
            using var show = Prizes();
            var template = show.App.Service.Data.templates[1];
            show.ClickIn(template.DisplayTitle, "激活加码");
            // Activation asks for a quantity; non-numeric text is refused and no prize is added.
            show.Field("本次奖品总份数").text = "abc";
            show.Click("确认激活");
            Assert.True(show.Has(L.T("数量") + L.T("必须是正整数")));
            Assert.Equal(4, show.Saved().prizes.Count);
            show.Field("本次奖品总份数").text = "3";
            show.Click("确认激活");
            Assert.Equal(L.T("机动加码已激活"), show.App.Status);
            var data = show.Saved();
            // Exactly one prize points back at the template. It is a new entry with its own id and
            // the template's title, and the template list keeps both entries.
            var active = Assert.Single(data.prizes, p => p.templateId == template.id);
            Assert.Equal((5, 3, template.title), (data.prizes.Count, active.quantity, active.title));
            Assert.NotEqual(template.id, active.id);
            Assert.Equal(2, data.templates.Count);
            // The template row's button now reads as activated and is disabled.
            Assert.False(Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.transform.parent.name == template.DisplayTitle && b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == L.T("已激活")).interactable);
            // A second activation through the service throws, so a template activates only once.
            Assert.Throws<System.InvalidOperationException>(() => show.App.Service.ActivateTemplate(template.id, 1));
        }

        [Fact]
        public void TheGalleryListsTopLevelImagesOfTheChosenFolder()
        {
            using var show = Prizes();
            show.Click("素材库");
            // The empty-gallery message shows before any folder is chosen.
            Assert.True(show.Has("还没有备用图片。可使用通用图继续配置，或在会前指定素材目录。"));
            var folder = Path.Combine(show.Home, "素材");
            Kit.Image(Path.Combine(folder, "a.png"), 300, 100, SKColors.Gold);
            // The folder holds an uppercase extension, an image in a subfolder, a .png holding
            // text and a non-image file. Only top-level readable images are expected to become
            // cells.
            Kit.Image(Path.Combine(folder, "c.JPEG"), 100, 400, SKColors.Green);
            Kit.Image(Path.Combine(folder, "sub", "d.png"), 50, 50, SKColors.Green);
            File.WriteAllText(Path.Combine(folder, "broken.png"), "not an image");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
            Show.Answer(folder);
            show.Click("选择素材目录");
            Assert.Equal(folder, show.Saved().preferences.materialDirectory);
            // Cells arrive asynchronously, so the test waits for both images and the unreadable
            // notice, then runs a few more frames so late entries would show.
            show.Until(() => Cell("a.png") && Cell("c.JPEG") && show.Has("无法读取"));
            show.Frames(5);
            Assert.NotNull(GameObject.Find("broken.png"));
            // The broken file is listed by name but has no clickable cell; notes.txt and the
            // nested d.png are not listed at all.
            Assert.False(Cell("broken.png"));
            Assert.Null(GameObject.Find("notes.txt"));
            Assert.Null(GameObject.Find("d.png"));
            var thumbs = Directory.GetFiles(Path.Combine(show.Root, "Rehearsal", "assets", "material-thumbs"));
            // One thumbnail is written per readable image, each scaled so its longer side is 128:
            // both 300×100 and 100×400 end at 128.
            Assert.Equal(new[] { 128, 128 }, thumbs.Select(t => { using var b = Kit.Read(t); return System.Math.Max(b.Width, b.Height); }));
            Cell("a.png").onClick.Invoke(); show.Frames();
            Assert.False(show.App.View.HasModal);
        }

        [Fact]
        public void AttachesAGalleryImageToAPrizeOnlyWhenSaved()
        {
            using var show = Prizes();
            var folder = Path.Combine(show.Home, "material");
            Kit.Image(Path.Combine(folder, "big.jpg"), 2000, 1000, SKColors.Gold);
            // The material directory is set directly through the service, skipping the picker.
            show.App.Service.Mutate(d => d.preferences.materialDirectory = folder);
            var title = Title(show, 1);
            show.ClickIn(title, "编辑");
            show.Field("奖品名称").text = "新耳机";
            show.Click("从素材库选择");
            show.Until(() => Cell("big.jpg"));
            Cell("big.jpg").onClick.Invoke(); show.Frames();
            // Choosing a cell only stages the image: the saved image stays empty, and the title
            // typed before opening the gallery is kept.
            Assert.Equal("", show.Saved().prizes[1].image);
            Assert.Equal("新耳机", show.Field("奖品名称").text);
            show.Click("保存奖品");
            var saved = show.Saved().prizes[1];
            Assert.StartsWith("assets/prizes/", saved.image);
            Assert.Equal("新耳机", saved.title);
            // The 2000×1000 source is stored halved at 1024×512, keeping its ratio.
            using (var image = Kit.Read(Path.Combine(show.Root, "Rehearsal", saved.image))) Assert.Equal((1024, 512), (image.Width, image.Height));
            show.ClickIn("新耳机", "编辑");
            // Choosing the generic image clears the stored path again on save.
            show.Click("使用通用奖品图");
            show.Click("保存奖品");
            Assert.Equal("", show.Saved().prizes[1].image);
        }
    }
}
