/*
 * Drives a scripted pass over the independent native stage window and a live draw. It shows,
 * resizes, closes and reopens that window, saves native and Unity frames as files under
 * `directory`, and records each expectation through Check. WindowChecks follows a single-winner
 * draw through spin, reveal, results, replay and skip, timing each inspection against
 * app.PhaseAge, and then hands off to AdaptiveWindowChecks. AdaptiveWindowChecks clears results
 * and repeats the inspection with a 30-winner batch across a series of window sizes.
 * CanvasMatchesWindow and NativeEdgesFilled are the shared predicates applied to render state and
 * to the captured PNGs. Order matters because each wait assumes the previous call left the app in
 * the phase being inspected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DravaRio
{
    public sealed partial class RuntimeVerification : MonoBehaviour
    {
        /// <summary>
        /// Coroutine whose yields pace the checks in real time, so each Check sees the state
        /// produced by the calls just before it; it ends by running AdaptiveWindowChecks.
        /// </summary>
        private IEnumerator WindowChecks()
        {
            // The stage is an actual independent native window, not an editor-only preview.
            app.StageWindow.enabled = true;
            // Showing the window and then waiting half a second of unscaled time gives the window
            // a chance to present, so a nonzero Frames counter is evidence of live output.
            app.StageWindow.Show();
            yield return new WaitForSecondsRealtime(.5f);
            // Check takes the condition first and the description second; both the visibility test
            // and the frame counter must pass.
            Check(app.StageWindow.Visible && app.StageWindow.Frames > 0, "independent stage window presents live Metal frames");
            Check(app.Phase == ShowPhase.Ready
                && !app.Stage.transform.Find("Orange pearl core").gameObject.activeSelf
                && !app.Stage.transform.Find("Curved photo mosaic").gameObject.activeSelf
                && !app.Stage.transform.Find("Photo seam particles").gameObject.activeSelf
                && !app.Stage.transform.Find("3D accretion particles").gameObject.activeSelf,
                "gift presentation hides photo sphere and surrounding particles");
            yield return Capture("control-window");
            // A 960x540 window with calibration enabled is what the native capture below is
            // measured against.
            app.StageWindow.Resize(960, 540);
            app.Stage.Calibration = true;
            app.Stage.Refresh();
            yield return new WaitForSecondsRealtime(.3f);
            yield return WindowCapture("native-calibration-filled");
            // The comparison block only runs when WindowCapture actually produced the PNG;
            // otherwise the two checks inside are skipped entirely.
            string calibrationPath = Path.Combine(directory, "native-calibration-filled.png");
            if (File.Exists(calibrationPath))
            {
                // The 2x2 size is a placeholder, because LoadImage replaces it with the dimensions
                // of the decoded PNG.
                Texture2D calibration = new Texture2D(2, 2);
                calibration.LoadImage(File.ReadAllBytes(calibrationPath));
                Check(NativeEdgesFilled(calibration) && CanvasMatchesWindow(), "native window reflows canvas and fills all four edges");
                // Native readback has no y flip; it must match Unity's Metal render
                // texture orientation in both axes without any black side bias.
                Texture2D unity = new Texture2D(app.Stage.Target.width, app.Stage.Target.height, TextureFormat.RGB24, false);
                // The previously active render texture is saved and restored around ReadPixels, so
                // reading the stage target leaves global render state as it was.
                RenderTexture old = RenderTexture.active;
                RenderTexture.active = app.Stage.Target;
                unity.ReadPixels(new Rect(0, 0, unity.width, unity.height), 0, 0, false);
                RenderTexture.active = old;
                // fit is the uniform scale that places the Unity target inside the native image;
                // for example, a 960x540 capture of a 1920x1080 target gives fit = min(0.5, 0.5) =
                // 0.5 and zero letterbox offset.
                float fit = Mathf.Min(calibration.width / (float)unity.width, calibration.height / (float)unity.height);
                // The point at 51% across and 17% up the fitted area is located in the native
                // image; with the 0.5 example it is pixel (489, 91), and in the Unity texture it
                // is UV (.51, .17), both measured from the bottom-left.
                Vector2 sample = new Vector2((calibration.width - unity.width * fit) / 2 + .51f * unity.width * fit,
                    (calibration.height - unity.height * fit) / 2 + .17f * unity.height * fit);
                Color nativeColor = calibration.GetPixel((int)sample.x, (int)sample.y), unityColor = unity.GetPixelBilinear(.51f, .17f);
                // Every colour channel must agree within 0.08, so a flipped or mirrored readback
                // lands on a different colour and fails.
                Check(Mathf.Abs(nativeColor.r - unityColor.r) < .08f && Mathf.Abs(nativeColor.g - unityColor.g) < .08f && Mathf.Abs(nativeColor.b - unityColor.b) < .08f,
                    "native stage orientation and color match Unity canvas");
                // Both textures created in this block are destroyed here, so repeated runs do not
                // accumulate texture memory.
                UnityEngine.Object.Destroy(calibration);
                UnityEngine.Object.Destroy(unity);
            }
            // The window is disabled, calibration is switched off and the reference stage returns
            // to 1920x1080 before the draw starts.
            app.StageWindow.enabled = false;
            app.Stage.Calibration = false;
            app.Settings.stageWidth = 1920;
            app.Settings.stageHeight = 1080;
            app.Refresh();

            Prize prize = app.SelectedPrize.Copy();
            // A batch size of 1 is what makes the later results.Count == 1 check hold.
            prize.batchSize = 1;
            app.Service.ConfigurePrize(prize, false);
            app.StartDraw();
            yield return SpinAccelerationChecks();
            // Both objects are looked up by name, and their bottom-anchored positions are
            // negative, so they are negated to get the distance from the top.
            RectTransform eyebrow = GameObject.Find("Award eyebrow").GetComponent<RectTransform>();
            RectTransform title = GameObject.Find("Prize headline").GetComponent<RectTransform>();
            // Anchored bottom positions are negative. Lift distance and title height
            // form the complete clearance so descenders cannot creep into sails.
            Check(-eyebrow.anchoredPosition.y < 90f && -title.anchoredPosition.y + title.rect.height < 230f
                && !GameObject.Find("Award safe background"),
                "award and prize title have separate upper hierarchy without a heavy strip");
            Transform mosaic = app.Stage.transform.Find("Curved photo mosaic");
            Check(mosaic.gameObject.activeSelf && app.Stage.transform.Find("Orange pearl core").gameObject.activeSelf
                && app.Stage.transform.Find("Photo seam particles").gameObject.activeSelf
                && app.Stage.transform.Find("3D accretion particles").gameObject.activeSelf,
                "starting draw shows photo sphere and surrounding particles");
            // The sphere radius is read from the first mosaic child's material, so the projected
            // edges use the same size the shader draws.
            float radius = mosaic.GetChild(0).GetComponent<Renderer>().sharedMaterial.GetFloat("_Radius");
            // Viewport coordinates run from 0 to 1 with y up; the top and bottom points are offset
            // one radius along the camera's up vector.
            Vector3 sphereCenter = app.Stage.Camera.WorldToViewportPoint(mosaic.position);
            Vector3 sphereTop = app.Stage.Camera.WorldToViewportPoint(mosaic.position + app.Stage.Camera.transform.up * radius);
            Vector3 sphereBottom = app.Stage.Camera.WorldToViewportPoint(mosaic.position - app.Stage.Camera.transform.up * radius);
            // The sphere's edges must stay clear of the headings and footer, so the actual
            // projected viewport gaps are checked, not just a scale ratio.
            Check(Mathf.Abs(sphereCenter.x - .5f) < .01f && sphereCenter.y > .44f && sphereCenter.y < .5f
                && sphereTop.y < .84f && sphereBottom.y > .13f,
                "photo sphere centers in content area with clear heading and footer space");
            yield return VerifyHalo3D();

            // Preserve the readable geometry contract across representative aspect ratios.
            foreach (Vector2Int size in new[] { new Vector2Int(2520, 1080), new Vector2Int(2560, 720), new Vector2Int(3840, 720), new Vector2Int(3840, 960) })
            {
                // Each ratio only saves a stage image as evidence; no Check is made inside this
                // loop.
                app.Settings.stageWidth = size.x;
                app.Settings.stageHeight = size.y;
                app.Refresh();
                yield return new WaitForEndOfFrame();
                SaveStage("spinning-readable-" + size.x + "x" + size.y);
            }
            // After the loop the stage returns to 16:9, so the following native capture and reopen
            // checks run at the standard size.
            app.Settings.stageWidth = 1920;
            app.Settings.stageHeight = 1080;
            app.Refresh();
            yield return new WaitForEndOfFrame();
            SaveStage("spinning-readable-16x9");
            yield return WindowCapture("native-spinning-16x9");

            // Closing the independent stage leaves the control surface and spin running.
            app.StageWindow.Close();
            // Waiting a single frame lets Close take effect; zero results proves that closing did
            // not commit or finish the draw.
            yield return null;
            Check(!app.StageWindow.Visible && app.Phase == ShowPhase.Spinning && app.Service.Data.results.Count == 0,
                "closing stage leaves control and draw running");
            // The frame count is recorded before reopening, so the check needs new frames rather
            // than the count left over from earlier.
            long before = app.StageWindow.Frames;
            app.StageWindow.Show();
            yield return new WaitForSecondsRealtime(.5f);
            Check(app.StageWindow.Visible && app.StageWindow.Frames > before, "reopening stage resumes same live draw");

            app.Reveal();
            yield return new WaitForEndOfFrame();
            // These ids are captured right after Reveal and become the reference for the reveal,
            // resize and replay comparisons that follow.
            string[] savedResults = app.Service.Data.results.Select(r => r.id).ToArray();
            // Wait for true stillness, then inspect only the preserved sphere.
            var photoMaterial = mosaic.GetChild(0).GetComponent<Renderer>().sharedMaterial;
            float revealRadius = photoMaterial.GetFloat("_Radius");
            while (app.PhaseAge < .4f) yield return null;
            // The rotation sampled at PhaseAge .4 is compared with the one at .8; a change under
            // 0.01 degrees counts as stopped, and the radius must stay within .001 of its value at
            // reveal.
            Quaternion stopped = mosaic.localRotation;
            while (app.PhaseAge < .80f) yield return null;
            var ring = app.Stage.transform.Find("3D accretion particles").GetComponent<Renderer>();
            Check(Mathf.Abs(photoMaterial.GetFloat("_Radius") - revealRadius) < .001f
                && Quaternion.Angle(stopped, mosaic.localRotation) < .01f,
                "reveal holds sphere at original diameter and stops rotation after braking");
            // A _Curtain value above .5 on the still-active ring is taken as the wing opening.
            Check(ring.sharedMaterial.GetFloat("_Curtain") > .5f && ring.gameObject.activeSelf,
                "3D particle ring unfolds into two curved wings before portrait reveal");
            SaveStage("reveal-01-ring-opening");
            while (app.PhaseAge < 1.17f) yield return null;
            // The winner is the first child of "Current stage" whose name starts with the winner
            // prefix; First throws if no card exists yet.
            Transform winner = GameObject.Find("Current stage").transform.Cast<Transform>().First(t => t.name.StartsWith("Winner · "));
            Transform portrait = winner.Find("Winner flip portrait");
            // At PhaseAge 1.17 only the back face may be showing, the name text must be fully
            // transparent, and the back image must be the non-null DefaultAvatar texture.
            Check(portrait.Find("Portrait back").gameObject.activeSelf
                && !portrait.Find("Portrait front").gameObject.activeSelf
                && winner.GetComponentInChildren<TMPro.TextMeshProUGUI>().alpha == 0
                && app.Images.DefaultAvatar
                && portrait.Find("Portrait back").GetComponentInChildren<RawImage>().texture == app.Images.DefaultAvatar,
                "anonymous default avatar appears before winner portraits and identifiers");
            SaveStage("reveal-02-card-back");
            while (app.PhaseAge < 1.46f) yield return null;
            // By 1.46 the portrait must be mid-rotation, and the typography camera must use
            // perspective so that the rotation reads as 3D.
            Check(portrait.localRotation != Quaternion.identity && !GameObject.Find("Crisp stage typography").GetComponent<Camera>().orthographic,
                "portrait flips in perspective with a real 3D rotation");
            SaveStage("reveal-03-perspective-flip");
            Check(!mosaic.gameObject.activeSelf && !app.Stage.transform.Find("Orange pearl core").gameObject.activeSelf,
                "photos and core leave together before any identifier is readable");
            while (app.PhaseAge < 1.88f) yield return null;
            Check(!app.Stage.transform.Find("Orange pearl core").gameObject.activeSelf
                && !app.Stage.transform.Find("Photo seam particles").gameObject.activeSelf,
                "reveal never expands an orange core or the seam particles");
            SaveStage("reveal-no-orange-overlay");

            // Direction must be an area fan: sample the actual burst, not sprite design.
            ParticleSystem paperSystem = GameObject.Find("Warm celebration sparkle").GetComponent<ParticleSystem>();
            // The buffer holds 4000 particles; GetParticles returns how many it filled, and
            // Take(count) drops the unused slots.
            var paper = new ParticleSystem.Particle[4000];
            int count = paperSystem.GetParticles(paper);
            Vector3[] positions = paper.Take(count).Select(v => app.Stage.Camera.WorldToViewportPoint(v.position)).ToArray();
            // The left and right bands are the outer 15% of the viewport on each side; the spread
            // is the vertical extent of the particles inside each band.
            Vector3[] left = positions.Where(v => v.x < .15f).ToArray();
            Vector3[] right = positions.Where(v => v.x > .85f).ToArray();
            float[] velocityDirections = paper.Take(count).Select(v => {
                Vector3 from = app.Stage.Camera.WorldToViewportPoint(v.position);
                Vector3 to = app.Stage.Camera.WorldToViewportPoint(v.position + v.velocity);
                // Taking the absolute x change folds both sides into one range of -90 to 90
                // degrees; for example, a velocity moving left and up by one unit each gives
                // atan2(1, 1) = 45 degrees.
                return Mathf.Atan2(to.y - from.y, Mathf.Abs(to.x - from.x)) * Mathf.Rad2Deg;
            }).ToArray();
            // An empty band yields 0 instead of calling Max or Min on an empty array, which would
            // throw.
            float leftSpread = left.Length == 0 ? 0 : left.Max(v => v.y) - left.Min(v => v.y);
            float rightSpread = right.Length == 0 ? 0 : right.Max(v => v.y) - right.Min(v => v.y);
            Check(left.Length > 100 && right.Length > 100 && leftSpread > .18f && rightSpread > .18f,
                "both side emitters start across broad areas rather than single cannon points");
            // count > 100 is tested first, so Max and Min are never evaluated on an empty
            // direction array.
            Check(count > 100 && velocityDirections.Max() - velocityDirections.Min() > 50,
                "side bursts spread across a wide fan of directions rather than one diagonal column");
            // The JSON is built by hand, and InvariantCulture keeps the decimal separator as a dot
            // regardless of the system locale.
            File.WriteAllText(Path.Combine(directory, "celebration-fan-verification.json"),
                "{\"count\":" + count + ",\"leftCount\":" + left.Length + ",\"rightCount\":" + right.Length
                + ",\"leftViewportSpread\":" + leftSpread.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                + ",\"rightViewportSpread\":" + rightSpread.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                + ",\"directionFanDegrees\":" + (count == 0 ? 0 : velocityDirections.Max() - velocityDirections.Min()).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "}");
            while (app.PhaseAge < 2.20f) yield return null; // enough to measure the growing fans before gravity can rain
            // The same buffer is refilled at PhaseAge 2.20; after that, odd random seeds are
            // treated as the left fan and even seeds as the right fan.
            count = paperSystem.GetParticles(paper);
            Vector3[] leftNow = paper.Take(count).Where(v => v.randomSeed % 2 == 1)
                .Select(v => app.Stage.Camera.WorldToViewportPoint(v.position)).ToArray();
            Vector3[] rightNow = paper.Take(count).Where(v => v.randomSeed % 2 == 0)
                .Select(v => app.Stage.Camera.WorldToViewportPoint(v.position)).ToArray();
            // Width is the horizontal viewport extent of each fan, and an empty set counts as 0.
            float leftWidth = leftNow.Length == 0 ? 0 : leftNow.Max(v => v.x) - leftNow.Min(v => v.x);
            float rightWidth = rightNow.Length == 0 ? 0 : rightNow.Max(v => v.x) - rightNow.Min(v => v.x);
            Check(leftWidth > .25f && rightWidth > .25f, "both side fans expand across at least a quarter of the viewport within 0.35 seconds");
            File.WriteAllText(Path.Combine(directory, "celebration-fan-expansion.json"),
                "{\"leftViewportWidth\":" + leftWidth.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                + ",\"rightViewportWidth\":" + rightWidth.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "}");

            // At 2.20 the phase must still be Revealing, with the front face showing, the rotation
            // settled to identity, the text nearly opaque and the ring gone.
            Check(app.Phase == ShowPhase.Revealing && portrait.Find("Portrait front").gameObject.activeSelf
                && portrait.localRotation == Quaternion.identity && winner.GetComponentInChildren<TMPro.TextMeshProUGUI>().alpha > .99f
                && !app.Stage.transform.Find("3D accretion particles").gameObject.activeSelf,
                "flipped portrait and identifier settle after sphere and ring leave");
            // SequenceEqual compares ids in order, so a reordered or redrawn winner list fails.
            Check(savedResults.SequenceEqual(app.Service.Data.results.Select(r => r.id)), "reveal animation uses only the already saved winners");
            yield return new WaitForSecondsRealtime(.5f);
            SaveStage("reveal-readable-16x9");
            yield return WindowCapture("native-reveal-readable");

            // Let the existing batch complete through its persisted winner payload, then
            // switch to a deliberately dash-like wide stage to exercise fit/scroll resilience.
            while (app.Phase != ShowPhase.Results) yield return null;
            // The reference stage is 3840x960 and the native window is 1200x300; both are 4:1, so
            // the window path is exercised at the same ratio.
            app.Settings.stageWidth = 3840;
            app.Settings.stageHeight = 960;
            app.Refresh();
            // Resizing the independent window should reflow the renderer without forcing
            // the control window; this is the actual ultrawide OS display path.
            app.StageWindow.Resize(1200, 300);
            yield return new WaitForSecondsRealtime(.3f);
            yield return WindowCapture("native-results-4x1");
            // One saved winner matches the batch size of 1 set before the draw.
            Check(app.Service.Data.results.Count == 1 && WinnerNamesFit(), "two windows and resizing keep one saved winner");

            // Skipping a replay must show the same saved winners again.
            app.Replay();
            yield return new WaitForSecondsRealtime(1.2f);
            app.QuickReveal();
            yield return null;
            yield return new WaitForEndOfFrame();
            // The replay phase puts the same enrolled people on the layer without
            // committing anything. Skip it rather than pausing for the real show.
            Check(app.Phase == ShowPhase.Results && savedResults.SequenceEqual(app.Service.Data.results.Select(r => r.id))
                && app.Stage.transform.Find("Ignition sparks").GetComponent<ParticleSystem>().particleCount == 0,
                "skipping a replay restores the same winner and clears dissolve particles");
            yield return AdaptiveWindowChecks();
        }

        /// <summary>
        /// Both the render target ratio and the camera aspect must be within 0.3% of the window's
        /// pixel ratio; for example, a 1200x300 window expects 4.0, so a 3840x960 target passes
        /// while a ratio of 4.02 fails.
        /// </summary>
        private bool CanvasMatchesWindow()
        {
            Vector2Int pixels = app.StageWindow.PixelSize;
            float expected = pixels.x / (float)pixels.y;
            float renderRatio = app.Stage.Target.width / (float)app.Stage.Target.height;
            return Mathf.Abs(renderRatio / expected - 1) < .003f && Mathf.Abs(app.Stage.Camera.aspect / expected - 1) < .003f;
        }

        /// <summary>
        /// Samples 19 points along each edge at i/20 of the width or height, inset two pixels from
        /// the border; for example, a width of 960 gives x = 48, 96, up to 912.
        /// </summary>
        private static bool NativeEdgesFilled(Texture2D image)
        {
            for (int i = 1; i < 20; i++)
            {
                int x = image.width * i / 20, y = image.height * i / 20;
                // A sample counts as black when its brightest channel is below .03, and a single
                // black sample on any edge fails the whole image.
                if (image.GetPixel(2, y).maxColorComponent < .03f ||
                    image.GetPixel(image.width - 3, y).maxColorComponent < .03f ||
                    image.GetPixel(x, 2).maxColorComponent < .03f ||
                    image.GetPixel(x, image.height - 3).maxColorComponent < .03f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the saved results and starts a new round with quantity 60 and batch size 30, so
        /// the first batch must yield exactly 30 winners.
        /// </summary>
        private IEnumerator AdaptiveWindowChecks()
        {
            app.Service.Reset("results");
            app.NextRound();
            Prize prize = app.SelectedPrize.Copy();
            prize.quantity = 60;
            prize.batchSize = 30;
            app.Service.ConfigurePrize(prize, false);
            app.Settings.stageWidth = 3840; app.Settings.stageHeight = 960;
            app.StageWindow.enabled = true;
            app.Refresh();
            app.StartDraw();
            // The window is resized right after StartDraw; after 4.7 seconds the draw must still
            // be spinning and locked with nothing committed.
            app.StageWindow.Resize(960, 540);
            yield return new WaitForSecondsRealtime(4.7f);
            Check(CanvasMatchesWindow() && app.Phase == ShowPhase.Spinning && app.Service.Data.results.Count == 0 && app.Service.Locked,
                "resizing during a draw preserves the locked batch and commits no winners");
            SaveStage("adaptive-spinning-16x9");
            // Reveal followed immediately by QuickReveal skips the animation; the ids read
            // afterwards become the reference for every size in the loop.
            app.Reveal();
            app.QuickReveal();
            yield return null;
            yield return new WaitForEndOfFrame();
            string[] ids = app.Service.Data.results.Select(r => r.id).ToArray();

            // Congested widths include extreme wide, split-screen, large desktop and a
            // deliberately minimal native window.
            foreach (Vector2Int size in new[] { new Vector2Int(1200, 300), new Vector2Int(1440, 270),
                new Vector2Int(1200, 400), new Vector2Int(960, 540), new Vector2Int(1280, 800), new Vector2Int(480, 120) })
            {
                app.StageWindow.Resize(size.x, size.y);
                yield return new WaitForSecondsRealtime(.4f);
                yield return new WaitForEndOfFrame();
                string name = "adaptive-results-" + size.x + "x" + size.y;
                Check(CanvasMatchesWindow(), "canvas and cameras follow actual native window " + size);
                // Only winner cards directly under "Current stage" are counted, which keeps other
                // copies of the name prefix out of the count.
                RectTransform[] cards = GameObject.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
                    .Where(t => t.name.StartsWith("Winner · ") && t.parent && t.parent.name == "Current stage").ToArray();
                // Each card's portrait rect must be square within 0.1 units, which is how
                // stretching is detected.
                Check(WinnerCardsFit(30) && WinnerNamesFit() && cards.All(t => { Rect r = t.GetComponentInChildren<RawImage>().rectTransform.rect; return Mathf.Abs(r.width - r.height) < .1f; }),
                    "30 portraits and identifiers reflow without stretching or clipping " + size);
                // The control preview must show the current stage target and use the same aspect
                // as the stage camera, including after the target is replaced on resize.
                var preview = GameObject.Find("Program viewport").GetComponentInChildren<RawImage>();
                Check(preview.texture == app.Stage.Target && Mathf.Abs(preview.GetComponent<AspectRatioFitter>().aspectRatio - app.Stage.Camera.aspect) < .001f,
                    "control preview follows the replaced render texture " + size);
                yield return WindowCapture(name);
                // The capture must match the window's pixel size exactly and must have no black
                // edge samples.
                Texture2D image = new Texture2D(2, 2);
                image.LoadImage(File.ReadAllBytes(Path.Combine(directory, name + ".png")));
                Check(NativeEdgesFilled(image) && image.width == app.StageWindow.PixelSize.x && image.height == app.StageWindow.PixelSize.y, "actual Metal output has no black edges " + size);
                UnityEngine.Object.Destroy(image);
                // The evidence JSON records window size, render size and card count for each size.
                File.WriteAllText(Path.Combine(directory, name + ".json"),
                    JsonUtility.ToJson(new WindowSizeEvidence { windowWidth = app.StageWindow.PixelSize.x, windowHeight = app.StageWindow.PixelSize.y,
                        renderWidth = app.Stage.Target.width, renderHeight = app.Stage.Target.height, winners = cards.Length }, true));
                // The reference settings must stay at 3840x960, showing that resizing the window
                // never rewrites the configured stage resolution.
                Check(app.Service.Data.results.Select(r => r.id).SequenceEqual(ids) && app.Settings.stageWidth == 3840 && app.Settings.stageHeight == 960,
                    "resize preserves exact saved winners and reference resolution " + size);
            }
            // Control editability remains available under an extreme stage window.
            app.View.ShowTab(2);
            Click("新增奖品");
            Field("奖品名称").text = "未保存的现场加码";
            app.StageWindow.Resize(1200, 300);
            yield return new WaitForSecondsRealtime(.4f);
            Check(app.View.HasModal && Field("奖品名称").text == "未保存的现场加码", "stage resize preserves an open control form and its unsaved draft");
            // The modal is closed and tab 0 is restored before the control window is captured.
            app.View.CloseModal(); app.View.ShowTab(0);
            yield return Capture("adaptive-control-window");

            // Very narrow mode changes layout/resolution, not the 16:9 contract.
            app.Settings.stageWidth = 960; app.Settings.stageHeight = 360;
            app.Refresh();
            yield return new WaitForSecondsRealtime(.3f);
            Check(CanvasMatchesWindow() && app.Stage.Target.width * app.Stage.Target.height <= 349056, "reference pixel budget controls render cost without locking aspect");
            // The stage returns to 3840x960 so the settings match the values the earlier checks
            // expected.
            app.Settings.stageWidth = 3840; app.Settings.stageHeight = 960;
            app.Refresh();
        }
    }
}
