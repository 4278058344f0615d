/*
 * Plays scripted pointer events on UI buttons and renders controlled variations of the 3D stage,
 * recording screen pixels, running Check assertions and writing artefacts into directory.
 * CaptureButtonMotion replays a timed enter, down, up and exit sequence on three buttons while
 * streaming 24 fps RGB24 frames to one raw file, then captures still button states for each
 * language. VerifyHalo3D stops app and Stage, changes one shader property or renderer at a time,
 * lets a frame render between changes, and compares the resulting pixel arrays inside a circle
 * around the photo sphere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DravaRio
{
    public sealed partial class RuntimeVerification : MonoBehaviour
    {
        /// <summary>
        /// Coroutine with two phases: a 9-second recorded pointer sequence on tab 0 and then tab 2,
        /// followed by per-language still captures; the JSON report is written only after both
        /// phases finish.
        /// </summary>
        private IEnumerator CaptureButtonMotion()
        {
            app.View.ShowTab(0);
            yield return null;
            Button main = FindViewButton("开始抽奖   SPACE");
            Button musicButton = FindViewButton("压低 / 恢复音乐");
            Rect original = ((RectTransform)main.transform).rect;
            Vector3 origin = main.transform.position;
            // Snapshot of the main button's rect and position, taken before any pointer event, so
            // later frames can be compared against it.
            var layout = new ButtonLayout { original = original, origin = origin, main = main };
            PointerEventData pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            int frames = 0, nextEvent = 0;
            float start = Time.unscaledTime, nextCapture = start;
            const int width = 1280;
            // Keeps the screen's aspect ratio at a fixed width of 1280, e.g. 1920×1080 gives
            // 1280*1080/1920 = 720 rows.
            int captureHeight = Mathf.RoundToInt(Screen.height * width / (float)Screen.width);
            var corners = new Vector3[4];
            ((RectTransform)main.transform).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
            // gives left/bottom and index 2 gives right/top; the crop runs from the main button's
            // left and top edges to the music button's right and bottom edges, with a 24-unit
            // margin on each side.
            float pressMinX = corners[0].x - 24f, pressMaxY = corners[2].y + 24f;
            musicButton.GetComponent<RectTransform>().GetWorldCorners(corners);
            float pressMaxX = corners[2].x + 24f, pressMinY = corners[0].y - 24f;
            // Maps screen units to capture pixels and rounds down to an even number, e.g.
            // pressMinX 301 on a 1920-wide screen gives 301*1280/1920 = 200.67, then
            // floor(100.33)*2 = 200; the top edge is flipped to count from the top row, and only
            // left and top are clamped at zero.
            int pressLeft = Mathf.Max(0, Mathf.FloorToInt(pressMinX * width / Screen.width / 2f) * 2);
            int pressTop = Mathf.Max(0, Mathf.FloorToInt((Screen.height - pressMaxY) * captureHeight / Screen.height / 2f) * 2);
            int pressWidth = Mathf.FloorToInt((pressMaxX - pressMinX) * width / Screen.width / 2f) * 2;
            int pressHeight = Mathf.FloorToInt((pressMaxY - pressMinY) * captureHeight / Screen.height / 2f) * 2;
            // Render targets, readback texture and byte buffer are allocated once and reused for
            // every captured frame.
            RenderTexture screen = new RenderTexture(Screen.width, Screen.height, 0);
            RenderTexture small = new RenderTexture(width, captureHeight, 0);
            Texture2D readback = new Texture2D(width, captureHeight, TextureFormat.RGB24, false);
            byte[] pixels = new byte[width * captureHeight * 3];
            // Frames are appended back to back with no header, each width*captureHeight*3 bytes
            // (2,764,800 at 1280×720), so readers need the width and height from the JSON report.
            using (FileStream rawFile = File.Create(Path.Combine(directory, "buttons-rgb24.raw")))
            {
                while (Time.unscaledTime - start < 9f)
                {
                    float elapsed = Time.unscaledTime - start;
                    // nextEvent is a step counter, so each event fires exactly once, in order, on
                    // the first frame at or after its time, even when a slow frame passes several
                    // thresholds at once.
                    if (nextEvent == 0 && elapsed >= 0.7f) { ExecuteEvents.Execute(main.gameObject, pointer, ExecuteEvents.pointerEnterHandler); nextEvent++; }
                    if (nextEvent == 1 && elapsed >= 1.65f) { ExecuteEvents.Execute(main.gameObject, pointer, ExecuteEvents.pointerDownHandler); nextEvent++; }
                    if (nextEvent == 2 && elapsed >= 2.05f) { ExecuteEvents.Execute(main.gameObject, pointer, ExecuteEvents.pointerUpHandler); nextEvent++; }
                    // Clearing the selection after exit means the button that was just clicked is
                    // no longer the selected object when the next button's sequence begins.
                    if (nextEvent == 3 && elapsed >= 2.7f) { ExecuteEvents.Execute(main.gameObject, pointer, ExecuteEvents.pointerExitHandler); EventSystem.current.SetSelectedGameObject(null); nextEvent++; }
                    if (nextEvent == 4 && elapsed >= 3.35f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerEnterHandler); nextEvent++; }
                    if (nextEvent == 5 && elapsed >= 4.05f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerDownHandler); nextEvent++; }
                    if (nextEvent == 6 && elapsed >= 4.4f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerUpHandler); nextEvent++; }
                    if (nextEvent == 7 && elapsed >= 5f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerExitHandler); EventSystem.current.SetSelectedGameObject(null); nextEvent++; }
                    // At 5.5 s the view switches to tab 2 and musicButton is reused for the button
                    // found there, so the three remaining steps target that button.
                    if (nextEvent == 8 && elapsed >= 5.5f) { app.View.ShowTab(2); musicButton = FindViewButton("新增奖品"); ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerEnterHandler); nextEvent++; }
                    if (nextEvent == 9 && elapsed >= 6.2f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerDownHandler); nextEvent++; }
                    if (nextEvent == 10 && elapsed >= 6.55f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerUpHandler); nextEvent++; }
                    if (nextEvent == 11 && elapsed >= 7.2f) { ExecuteEvents.Execute(musicButton.gameObject, pointer, ExecuteEvents.pointerExitHandler); EventSystem.current.SetSelectedGameObject(null); nextEvent++; }
                    // The screenshot must be taken after rendering finishes, so capture happens
                    // only after the end-of-frame yield.
                    yield return new WaitForEndOfFrame();
                    if (Time.unscaledTime >= nextCapture)
                    {
                        ScreenCapture.CaptureScreenshotIntoRenderTexture(screen);
                        Graphics.Blit(screen, small);
                        RenderTexture previous = RenderTexture.active; RenderTexture.active = small;
                        readback.ReadPixels(new Rect(0f, 0f, width, captureHeight), 0, 0, false);
                        readback.GetRawTextureData<byte>().CopyTo(pixels);
                        RenderTexture.active = previous; rawFile.Write(pixels, 0, pixels.Length); frames++;
                        // Capture times follow a 24 fps timeline from start: frame n is taken no
                        // earlier than (n-1)/24 s, and a frame that runs late triggers captures on
                        // consecutive frames until the count catches up.
                        nextCapture = start + frames / 24f;
                        // By the timeline above these land at or after 0.96 s, 1.75 s, 2.08 s and
                        // 4.46 s, just after the main button's enter (0.7 s), down (1.65 s) and up
                        // (2.05 s) and the music button's up (4.4 s).
                        if (frames == 24 || frames == 43 || frames == 51 || frames == 108)
                            File.WriteAllBytes(Path.Combine(directory, "motion-frame-" + frames + ".png"), readback.EncodeToPNG());
                        // Runs only while events still target the tab-0 buttons; after the switch
                        // to tab 2 the main button is no longer the layout being checked.
                        if (nextEvent < 8) CheckMainButtonUnmoved(ref layout);
                    }
                }
            }
            // Pressing the main button during the sequence must leave no stored results and keep
            // the phase at Ready.
            Check(app.Service.Data.results.Count == 0 && app.Phase == ShowPhase.Ready, "button feedback preview keeps draws uncommitted");
            float seconds = Time.unscaledTime - start;
            // Elapsed time is read before cleanup; the render textures are released and every
            // temporary object is destroyed, since none of them is owned by the scene.
            screen.Release(); small.Release(); Destroy(screen); Destroy(small); Destroy(readback);

            // Still captures use a fixed 1280×800 size, and the 0.35 s real-time wait comes before
            // the first capture.
            LCControlResize(1280, 800);
            yield return new WaitForSecondsRealtime(0.35f);
            foreach (string language in new[] { "zh", "en" })
            {
                app.SetLanguage(language);
                app.View.ShowTab(2);
                yield return null;
                yield return Capture("corners-" + language + "-idle");
                Button add = FindViewButton("新增奖品");
                ExecuteEvents.Execute(add.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
                yield return new WaitForSecondsRealtime(0.25f);
                yield return Capture("corners-" + language + "-hover");
                ExecuteEvents.Execute(add.gameObject, pointer, ExecuteEvents.pointerDownHandler);
                yield return new WaitForSecondsRealtime(0.15f);
                yield return Capture("corners-" + language + "-pressed");
                ExecuteEvents.Execute(add.gameObject, pointer, ExecuteEvents.pointerUpHandler);
                ExecuteEvents.Execute(add.gameObject, pointer, ExecuteEvents.pointerExitHandler);
                // Takes the last Button among all buttons under the add button's parent as the
                // help button.
                Button help = add.transform.parent.GetComponentsInChildren<Button>().Last();
                ExecuteEvents.Execute(help.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
                yield return new WaitForSecondsRealtime(0.25f);
                yield return Capture("corners-" + language + "-help-hover");
                LogButtonText("hover", help);
                ExecuteEvents.Execute(help.gameObject, pointer, ExecuteEvents.pointerExitHandler);
                // The hover over this button is captured while the help button is already exited,
                // and the help text is logged a second time under "exit".
                Button template = FindViewButton("新增机动模板");
                ExecuteEvents.Execute(template.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
                yield return new WaitForSecondsRealtime(0.30f);
                yield return Capture("corners-" + language + "-scroll-edge-hover");
                LogButtonText("exit", help);
                ExecuteEvents.Execute(template.gameObject, pointer, ExecuteEvents.pointerExitHandler);
            }
            // JSON is built by string concatenation; passed is the inverse of failed, and seconds
            // uses invariant culture so the decimal separator is always a dot.
            string report = "{\"passed\":" + (!failed).ToString().ToLowerInvariant() + ",\"width\":" + width + ",\"height\":" + captureHeight + ",\"frames\":" + frames + ",\"seconds\":" + seconds.ToString("0.000", CultureInfo.InvariantCulture) +
                ",\"crop\":[" + pressLeft + "," + pressTop + "," + pressWidth + "," + pressHeight + "],\"fps\":24}";
            File.WriteAllText(Path.Combine(directory, "button-motion.json"), report);
        }

        private IEnumerator VerifyHalo3D()
        {
            // Reads the particle material's current front opacity and orbit so that each temporary
            // change can be restored to these values.
            Renderer particles = app.Stage.transform.Find("3D accretion particles").GetComponent<Renderer>();
            Material halo = particles.sharedMaterial;
            float front = halo.GetFloat("_FrontOpacity"), orbit = halo.GetFloat("_Orbit");
            Vector3 sphereCenter = app.Stage.Camera.WorldToViewportPoint(app.Stage.transform.Find("Curved photo mosaic").position);
            // Radius in viewport units: the sphere centre and a point _Radius above it along the
            // camera's up vector are projected, and only their y difference is kept.
            float sphereRadius = app.Stage.Camera.WorldToViewportPoint(app.Stage.transform.Find("Curved photo mosaic").position + app.Stage.Camera.transform.up * halo.GetFloat("_Radius")).y - sphereCenter.y;
            // Disabling app and Stage stops their updates, so between two shots only the property
            // changed here differs.
            app.enabled = false;
            app.Stage.enabled = false; halo.SetFloat("_FrontOpacity", 0f);
            yield return new WaitForEndOfFrame(); Color32[] background = ReadStagePixels();
            // background is rendered with front opacity 0 and culled with the particles switched
            // off, so their difference measures what rear particles add behind the sphere, which
            // must average under 1.5 per byte.
            particles.enabled = false; yield return new WaitForEndOfFrame(); Color32[] culled = ReadStagePixels(); particles.enabled = true; halo.SetFloat("_FrontOpacity", front);
            yield return new WaitForEndOfFrame(); Color32[] translucent = ReadStagePixels(); SaveStage("halo-translucent");
            // The fully opaque shot sets the scale for relativeContrast; front opacity is restored
            // before the orbit shot so that rotated differs from translucent only by orbit.
            halo.SetFloat("_FrontOpacity", 1f); yield return new WaitForEndOfFrame(); Color32[] opaque = ReadStagePixels(); halo.SetFloat("_FrontOpacity", front);
            halo.SetFloat("_Orbit", orbit + 0.45f); yield return new WaitForEndOfFrame(); Color32[] rotated = ReadStagePixels();
            SaveStage("halo-rotated"); halo.SetFloat("_Orbit", orbit);
            // Halo particles stay off from here until the final restore, so the surface-flow and
            // starfield comparisons do not include them.
            particles.enabled = false; Material photoParticles = app.Stage.transform.Find("Photo seam particles").GetComponent<Renderer>().sharedMaterial;
            float flow = photoParticles.GetFloat("_Flow");
            yield return new WaitForEndOfFrame(); Color32[] photoBefore = ReadStagePixels();
            SaveStage("surface-flow-before");
            photoParticles.SetFloat("_Flow", flow + 0.18f);
            yield return new WaitForEndOfFrame(); Color32[] photoAfter = ReadStagePixels();
            SaveStage("surface-flow-after");
            photoParticles.SetFloat("_Flow", flow);
            ParticleSystem starfield = app.Stage.transform.Find("Animated starfield").GetComponent<ParticleSystem>();
            // The starfield's own time must advance by more than 0.05 s over the 0.8 s real-time
            // wait while app and Stage are disabled.
            float backgroundTime = starfield.time;
            yield return new WaitForEndOfFrame(); Color32[] backgroundBefore = ReadStagePixels(); SaveStage("starfield-before");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return new WaitForEndOfFrame(); Color32[] backgroundAfter = ReadStagePixels(); SaveStage("starfield-after");
            Check(starfield.isPlaying && Mathf.Abs(starfield.time - backgroundTime) > 0.05f, "starfield particles continuously move and replenish");
            // Renderer and components are turned back on in the reverse order of the shutdown.
            particles.enabled = true; app.Stage.enabled = true; app.enabled = true;
            var probe = new PortraitRegion { center = sphereCenter, radius = sphereRadius };
            // relativeContrast divides the translucent difference by the opaque one, with a floor
            // of 0.001 on the divisor, e.g. 0.20 / 1.00 = 0.20, which lies in the accepted range
            // (0.02, 0.45).
            double meanDifference = RegionDifference(translucent, background, 0, ref probe), opaqueDifference = RegionDifference(opaque, background, 0, ref probe), relativeContrast = meanDifference / Math.Max(0.001, opaqueDifference);
            double rear = RegionDifference(background, culled, 1, ref probe), rotation = RegionDifference(translucent, rotated, 2, ref probe);
            double surfaceFlowMotion = RegionDifference(photoBefore, photoAfter, 3, ref probe);
            double backgroundMotion = RegionDifference(backgroundBefore, backgroundAfter, 4, ref probe);
            Check(surfaceFlowMotion > .05, "surface flow produces distinct moving emissive highlights across photo seams");
            Check(backgroundMotion > .02, "animated nebula and parallax stars visibly change background pixels");
            Check(meanDifference > .01 && relativeContrast > .02 && relativeContrast < .45, "foreground particles visibly blend over photos while preserving their contrast");
            Check(rear < 1.5, "rear particles are depth-occluded by the photo sphere");
            Check(rotation > .05, "advancing 3D orbit moves rendered particles at both sides of the sphere");
            File.WriteAllText(Path.Combine(directory, "halo-render-verification.json"), "{\"foregroundMeanByte\":" + meanDifference.ToString("0.0000", CultureInfo.InvariantCulture) +
                ",\"foregroundRelativeContrast\":" + relativeContrast.ToString("0.0000", CultureInfo.InvariantCulture) +
                ",\"rearLeakMeanByte\":" + rear.ToString("0.0000", CultureInfo.InvariantCulture) + ",\"orbitMotionMeanByte\":" + rotation.ToString("0.0000", CultureInfo.InvariantCulture) +
                ",\"surfaceFlowMotionMeanByte\":" + surfaceFlowMotion.ToString("0.0000", CultureInfo.InvariantCulture) +
                ",\"starfieldMotionMeanByte\":" + backgroundMotion.ToString("0.0000", CultureInfo.InvariantCulture) + "}");
        }
    }
}
