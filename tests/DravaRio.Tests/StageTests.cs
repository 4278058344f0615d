/*
 * Tests that boot the program through Show, press keys, wait on the clock and click buttons, then
 * check the objects on the stage. One test opens every tab from its navigation button. One follows
 * a round from Space to results: the mosaic turns, the particles stop on the second Space, the
 * mosaic and halo hide, and winner cards replace them. One checks that the stage window presents
 * frames only while open, and that a resize reshapes the render target without changing the saved
 * stage size.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    public class StageTests
    {
        [Fact]
        public void EachTabOpensFromItsNavigationButtonUnderItsTitle()
        {
            using var show = new Show();
            foreach (var tab in new[] { "参与人员", "奖品与加码", "开奖结果", "屏幕与声音", "资料与备份", "关于与帮助", "现场控台" })
            {
                show.Click(tab);
                // The label must not sit under a Button, so the navigation button's own caption
                // cannot satisfy the check; only a separate title text with the same translated
                // name can.
                Assert.Contains(Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None), t => t.text == L.T(tab) && !t.GetComponentInParent<Button>());
            }
        }

        [Fact]
        public void TheMosaicSpinsDuringTheDrawAndTheWinnersTakeItsPlace()
        {
            using var show = new Show();
            var mosaic = show.App.Stage.transform.Find("Curved photo mosaic");
            Assert.False(mosaic.gameObject.activeSelf);
            // Space starts the round, and 2.4 s later the mosaic, seam particles and halo are
            // expected to be active.
            show.Press(KeyCode.Space); show.Wait(2.4f);
            var turn = mosaic.localRotation;
            var (seams, halo) = (show.App.Stage.transform.Find("Photo seam particles").gameObject, show.App.Stage.transform.Find("3D accretion particles").gameObject);
            var photos = mosaic.GetChild(0).GetComponent<Renderer>().sharedMaterial;
            var radius = photos.GetFloat("_Radius");
            Assert.True(seams.activeSelf && halo.activeSelf);
            show.Wait(.2f);
            // The rotation is compared across 0.2 s of clock; more than one degree of change shows
            // the mosaic is turning frame by frame, not set once.
            Assert.True(Quaternion.Angle(turn, mosaic.localRotation) > 1);
            // The second Space comes 4.6 s into the round (2.4 + 0.2 + 2); it stops the seam
            // particles at once, while the mosaic and halo hide only after another 1.5 s.
            show.Wait(2f); show.Press(KeyCode.Space);
            Assert.False(seams.activeSelf);
            // The shader radius read during the spin must be unchanged after the stop.
            Assert.Equal(radius, photos.GetFloat("_Radius"));
            show.Wait(1.5f);
            Assert.False(mosaic.gameObject.activeSelf || halo.activeSelf);
            show.Wait(2f);
            Assert.Equal(ShowPhase.Results, show.App.Phase);
            var winners = show.App.Service.Data.Visible(show.App.Service.CurrentBatch);
            var cards = show.App.Stage.transform.Find("Current stage").Cast<Transform>().Where(c => c.gameObject.activeSelf && c.name.StartsWith("Winner · ")).ToList();
            Assert.Equal(winners.Select(w => "Winner · " + w.personName), cards.Select(c => c.name));
            // Substring(9) drops the 9-character "Winner · " prefix (6 letters, space, dot,
            // space), so each card's name must match its own identifier text.
            Assert.All(cards, c => Assert.Equal(c.name.Substring(9), c.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == "Winner identifier").text));
            Assert.True(show.App.Stage.transform.Find("Warm celebration sparkle").gameObject.activeSelf);
        }

        [Fact]
        public void TheStageWindowPresentsFramesWhileOpenAndFitsTheStageToItsShape()
        {
            using var show = new Show();
            var window = show.App.StageWindow;
            var saved = (show.App.Settings.stageWidth, show.App.Settings.stageHeight);
            show.Press(KeyCode.F1);
            Assert.True(window.Visible);
            var frames = window.Frames;
            // Disabling the component does not stop presentation while the window is open: three
            // frames add exactly three to the count.
            window.enabled = false; show.Frames(3);
            Assert.Equal(frames + 3, window.Frames);
            // After Close the count stays at frames + 3, so a closed window presents nothing.
            window.Close(); show.Frames(2);
            Assert.Equal(frames + 3, window.Frames);
            window.enabled = true; window.Resize(1200, 300); show.Frames();
            var target = show.App.Stage.Target;
            // A 1200 × 300 window has aspect 4, and the stage target must match it to two
            // decimals.
            Assert.Equal(4f, target.width / (float)target.height, 2);
            // The resize changes only the target; the stage size in Settings keeps its earlier
            // values.
            Assert.Equal(saved, (show.App.Settings.stageWidth, show.App.Settings.stageHeight));
        }
    }
}
