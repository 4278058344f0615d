/*
 * Exercises the screen settings tab: canvas and title checks, the stage render size, calibration
 * sliders, quality and the appearance dialog. Each test edits fields or sliders and clicks a
 * labelled button. It then checks the status line, the saved preferences and objects in the scene
 * or on the stage.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// Sliders are found through the name of their parent object, which is the translated
        /// label.
        /// </summary>
        static Slider Slider(string label) => Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).First(s => s.transform.parent.name == L.T(label));

        [Fact]
        public void CanvasAndTitleAreCheckedThenSavedAndSizeTheStage()
        {
            using var show = new Show();
            // As in the QA run: with no stage window to fit, the settings size the render target.
            show.App.StageWindow.enabled = false;
            TestsC.Tab(show, 4);
            show.Field("参考像素宽度").text = "800";
            show.Click("保存画布与活动设置");
            // 800 is below the minimum width, so nothing is saved.
            Assert.Equal(L.T("画布范围为宽 960～8192、高 360～4320"), show.App.Status);
            show.Field("参考像素宽度").text = "1920"; show.Field("参考像素高度").text = "1080";
            show.Field("活动标题").text = "年会🧪";
            show.Click("保存画布与活动设置");
            // The emoji has no glyph, so the save is refused with a glyph message and the stored
            // width stays 3840.
            Assert.Equal(L.F("字形缺失：{0} / {1}", L.T("活动文案"), Ui.Missing("🧪")), show.App.Status);
            Assert.Equal(3840, show.Saved().preferences.stageWidth);

            // The padded title is saved in the shortened form that the tuple assert below expects.
            show.Field("活动标题").text = " Jalvidor · 星光年会 | ";
            show.Field("活动副标题").text = "2025 · 感谢有你";
            show.Click("保存画布与活动设置");
            Assert.Equal(L.T("设置已保存 · 舞台随窗口比例自动铺满"), show.App.Status);
            var p = show.Saved().preferences;
            Assert.Equal((1920, 1080, "星光年会", "2025 · 感谢有你"), (p.stageWidth, p.stageHeight, p.title, p.subtitle));
            // With the stage window off, the saved size becomes the render target size.
            Assert.Equal((1920, 1080), (show.App.Stage.Target.width, show.App.Stage.Target.height));

            // The preset only fills the fields; saving applies it.
            show.Click("3840×960 参考");
            Assert.Equal(1920, show.Saved().preferences.stageWidth);
            show.Click("保存画布与活动设置");
            Assert.Equal((3840, 960), (show.App.Stage.Target.width, show.App.Stage.Target.height));
        }

        [Fact]
        public void FramingCalibrationChartAndQualityFollowTheirControls()
        {
            using var show = new Show();
            TestsC.Tab(show, 4);
            show.Click("显示 / 隐藏校准图");
            Assert.True(GameObject.Find("Calibration chart"));
            show.Click("显示 / 隐藏校准图");
            Assert.False(GameObject.Find("Calibration chart"));

            var eyebrow = (RectTransform)GameObject.Find("Award eyebrow").transform;
            float top = eyebrow.anchoredPosition.y;
            Slider("安全边距").value = .1f;
            show.Frames();
            eyebrow = (RectTransform)GameObject.Find("Award eyebrow").transform;
            // The expected shift is 0.06 of 1080, about 64.8 pixels, within 1 pixel. The eyebrow
            // is looked up again because the layout may have been rebuilt.
            Assert.Equal(.06f * 1080f, Mathf.Abs(eyebrow.anchoredPosition.y - top), 1);

            // The sliders clamp; the saved calibration can be restored and replaced.
            Slider("输出亮度").value = 2f;
            show.Frames();
            // A brightness of 2 reaches the output material clamped to 1.3; restoring the saved
            // calibration brings it back to 1.
            Assert.Equal(1.3f, show.App.Stage.OutputMaterial.GetFloat("_Brightness"));
            show.Click("恢复已保存校准");
            Assert.Equal(1f, show.App.Settings.brightness);
            Slider("对比度").value = .8f;
            show.Click("保存当前校准");
            // The saved contrast must match 0.8 to three decimals.
            Assert.Equal(.8f, show.Saved().preferences.calibratedContrast, 3);

            show.Click("画质：标准");
            Assert.True(show.Saved().preferences.lowQuality);
            Assert.True(show.Has("画质：精简"));
            // Low quality leaves 30 star images in the scene.
            Assert.Equal(30, Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Count(i => i.name == "Star"));
        }

        [Fact]
        public void AppearanceDialogSavesColourStarsBackgroundAndLogo()
        {
            using var show = new Show();
            var png = Path.Combine(AppContext.BaseDirectory, "Resources", "AppIcon.png");
            TestsC.Tab(show, 4);
            show.Click("背景与活动标志");
            // Five hex digits are refused, and the saved colour stays #EE4D2D.
            show.Field("#EE4D2D").text = "#12345";
            show.Click("保存并关闭");
            Assert.Equal(L.T("请输入六位 HEX 颜色，例如 #EE4D2D"), show.App.Status);
            Assert.Equal("#EE4D2D", show.Saved().preferences.themeColor);

            // The colour is saved before the picker opens, even when it is cancelled.
            show.Click("背景与活动标志");
            // Without a leading # the value is still accepted and saved as #12AB34 before the
            // picker opens; the cancelled pick leaves the logo empty.
            show.Field("#EE4D2D").text = "12ab34";
            Show.Answer(""); show.Click("选择活动标志");
            var p = show.Saved().preferences;
            Assert.Equal(("#12AB34", ""), (p.themeColor, p.logoImage));
            // The new theme colour shows on the stage at once.
            Assert.Equal(Ui.Hex("12AB34"), show.App.Stage.transform.Find("Orange pearl core").GetComponent<Image>().color);
            Show.Answer(png); show.Click("选择活动标志");
            Assert.Equal(L.T("活动外观已保存"), show.App.Status);
            p = show.Saved().preferences;
            Assert.StartsWith("assets/appearance/", p.logoImage);
            // The logo is copied under assets/appearance, and the stored path resolves to an
            // existing file.
            Assert.True(File.Exists(show.App.Service.Store.Resolve(p.logoImage)));
            Assert.Equal(show.App.Stage, GameObject.Find("Event logo").GetComponentInParent<StageWorld>());

            // A missing background file sets an error status that names only the file.
            Show.Answer(Path.Combine(show.Home, "missing.png")); show.Click("选择本地背景");
            Assert.Equal(L.T("图片无法读取：") + "missing.png", show.App.Status);
            show.Click("背景与活动标志");
            Show.Answer(png); show.Click("选择本地背景");
            Assert.NotEqual("", show.Saved().preferences.backgroundImage);
            Assert.True(GameObject.Find("Stage background").GetComponent<RawImage>().texture);

            // Turning stars off saves the flag and removes the starfield; removing the logo clears
            // its path and its object.
            show.Click("动态星点：开启");
            Assert.False(show.Saved().preferences.backgroundStars);
            Assert.False(GameObject.Find("Animated starfield"));
            show.Click("移除活动标志");
            Assert.Equal("", show.Saved().preferences.logoImage);
            Assert.False(GameObject.Find("Event logo"));
            show.Click("保存并关闭");
            Assert.False(show.App.View.HasModal);
        }
    }
}
