/*
 * Coroutine checks that drive the running app and record each outcome through Check, writing
 * evidence files into directory. InputChecks opens editors on several tabs, runs CheckInputCaret
 * on each field to confirm focus, a caret mesh and dark caret pixels on screen, then sends
 * synthetic key events to test insertion, deletion, selection, blinking and defocus. OpeningChecks
 * resizes the stage and plays the intro while it records raw RGB24 frames at about 30 per second
 * and stage audio. During the Intro phase it samples mosaic size, overlays and particles, then
 * replays and skips the intro at other sizes. WindowCapture waits for a PNG written by the stage
 * window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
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
        /// Sets the value without change callbacks and focuses the field, then waits one frame so
        /// activation completes before MoveTextEnd. Blinking is turned off while the caret is
        /// sampled, and the original rate is restored after the capture.
        /// </summary>
        IEnumerator CheckInputCaret(TMP_InputField input, string value, string name)
        {
            input.SetTextWithoutNotify(value);
            EventSystem.current.SetSelectedGameObject(input.gameObject);
            input.ActivateInputField();
            yield return null;
            input.MoveTextEnd(false);
            var blink = input.caretBlinkRate;
            input.caretBlinkRate = 0;
            input.ForceLabelUpdate();
            yield return null;
            // The end-of-frame wait makes sure the caret mesh and the screen are rendered before
            // they are read.
            yield return new WaitForEndOfFrame();
            var caret = input.textViewport.GetComponentInChildren<TMP_SelectionCaret>();
            Check(caret && input.isFocused,
                $"{name} creates a focused native TMP caret");
            var mesh = caret ? caret.canvasRenderer.GetMesh() : null;
            // Exactly four vertices means a single quad; it must be at least 1 unit wide and over
            // 10 units tall to count as an insertion line.
            Check(mesh && mesh.vertexCount == 4 && mesh.bounds.size.x >= 1 && mesh.bounds.size.y > 10,
                $"{name} renders a visible insertion line");
            var sampledPixels = false;
            if (caret && mesh && mesh.vertexCount == 4)
            {
                // A null camera treats the world point as screen space, which is how a
                // screen-space overlay canvas maps to pixels.
                var center = RectTransformUtility.WorldToScreenPoint(null, caret.transform.TransformPoint(mesh.bounds.center));
                var image = ScreenCapture.CaptureScreenshotAsTexture();
                var dark = 0;
                // Scans 11 rows by 5 columns around the caret centre. A row counts as dark if any
                // pixel's summed RGB distance from Ui.Ink is under 0.45, for example
                // 0.1+0.2+0.1=0.4. At least 8 of the 11 rows must be dark; pixels outside the
                // image are skipped, so a caret near an edge can lose rows.
                for (var row = -5; row <= 5; row++)
                {
                    var any = false;
                    for (var column = -2; column <= 2; column++)
                    {
                        var x = Mathf.FloorToInt(center.x) + column;
                        var y = Mathf.FloorToInt(center.y) + row;
                        if (x < 0 || x >= image.width || y < 0 || y >= image.height) continue;
                        var pixel = image.GetPixel(x, y);
                        any |= Mathf.Abs(pixel.r - Ui.Ink.r) + Mathf.Abs(pixel.g - Ui.Ink.g) + Mathf.Abs(pixel.b - Ui.Ink.b) < 0.45f;
                    }
                    if (any) dark++;
                }
                sampledPixels = dark >= 8;
                // The JSON is built by hand with the invariant culture so decimals always use a
                // dot; sampledRows matches the 11 rows of the loop.
                File.WriteAllText(Path.Combine(directory, name + "-caret-pixels.json"),
                    "{\"x\":" + center.x.ToString("0.00", CultureInfo.InvariantCulture) +
                    ",\"y\":" + center.y.ToString("0.00", CultureInfo.InvariantCulture) +
                    ",\"darkRows\":" + dark + ",\"sampledRows\":11}");
                // CaptureScreenshotAsTexture returns a new texture on each call, so it is
                // destroyed here.
                Destroy(image);
            }
            Check(sampledPixels,
                 $"{name} has a dark caret in actual control-window pixels");
            yield return Capture(name);
            input.caretBlinkRate = blink;
        }

        IEnumerator InputChecks()
        {
            app.View.ShowTab(1);
            yield return null;
            Click("新增人员");
            yield return null;
            var person = Field("姓名");
            yield return CheckInputCaret(person, "员工001", "input-person-name");
            // Puts the caret after the first two characters, so typing A should give "员工A001" and
            // Backspace should remove that A again.
            person.caretPosition = 2;
            person.ForceLabelUpdate();
            yield return null;
            yield return new WaitForEndOfFrame();
            // Synthetic IMGUI key events go straight into the field, so no real keyboard is
            // needed.
            person.ProcessEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.A, character = 'A' });
            yield return null;
            Check(person.text == "员工A001", "typing inserts at the chosen position in a Chinese name");
            person.ProcessEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace });
            yield return null;
            Check(person.text == "员工001", "backspace edits beside the visible caret");
            // Command+A should select everything. The same TMP_SelectionCaret then draws the
            // highlight, so a mesh wider than 20 units together with anchor differing from focus
            // shows a visible selection.
            person.ProcessEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.A, modifiers = EventModifiers.Command });
            person.ForceLabelUpdate();
            yield return null;
            yield return new WaitForEndOfFrame();
            var caret = person.textViewport.GetComponentInChildren<TMP_SelectionCaret>();
            var mesh = caret ? caret.canvasRenderer.GetMesh() : null;
            Check(person.selectionAnchorPosition != person.selectionFocusPosition &&
                  mesh && mesh.vertexCount >= 4 && mesh.bounds.size.x > 20,
                  "Command-A visibly highlights the selected text");
            yield return Capture("input-selected-name");
            // Text is read right after the event with no frame wait; a working selection replace
            // leaves only "Z".
            person.ProcessEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.Z, character = 'Z' });
            Check(person.text == "Z",  "typing replaces the highlighted selection");
            // Deselecting before closing the modal leaves no focused field behind for the next
            // tab.
            EventSystem.current.SetSelectedGameObject(null);
            app.View.CloseModal();

            app.View.ShowTab(2);
            yield return null;
            Click("新增奖品");
            yield return null;
            var title = Field("奖品名称");
            // An empty value still has to produce a focused, visible caret.
            yield return CheckInputCaret(title, "", "input-empty-prize-title");
            var description = Field("建议 1～3 行，介绍页完整展示");
            yield return CheckInputCaret(description, "第一行：奖品说明\n第二行：领奖备注", "input-multiline-description");
            var visible = false;
            var hidden = false;
            // CheckInputCaret has already restored the blink rate, so over 1.6 seconds of unscaled
            // time the caret mesh must be seen both with vertices and without them.
            var until = Time.unscaledTime + 1.6f;
            caret = description.textViewport.GetComponentInChildren<TMP_SelectionCaret>();
            while (Time.unscaledTime < until)
            {
                yield return new WaitForEndOfFrame();
                mesh = caret ? caret.canvasRenderer.GetMesh() : null;
                var value = mesh && mesh.vertexCount > 0;
                visible |= value; hidden |= !value;
            }
            Check(visible && hidden, "focused caret visibly blinks while editing");
            // After deselecting, one frame plus end of frame passes before checking that the caret
            // mesh is gone.
            EventSystem.current.SetSelectedGameObject(null);
            yield return null;
            yield return new WaitForEndOfFrame();
            mesh = caret ? caret.canvasRenderer.GetMesh() : null;
            Check(!description.isFocused && (!mesh || mesh.vertexCount == 0), "leaving a field removes its caret");
            app.View.CloseModal();

            app.View.ShowTab(4);
            yield return null;
            // Twenty-five repeats make a title far wider than the field. A text anchoredPosition
            // below -10 shows the text has scrolled left to follow the caret at the end.
            var longText = string.Concat(Enumerable.Repeat("年度幸运时刻 001 ", 25));
            var setting = Field("活动标题");
            yield return CheckInputCaret(setting, longText, "input-long-setting-title");
            Check(setting.textComponent.rectTransform.anchoredPosition.x < -10,
                "long single-line text scrolls to keep the caret visible");
            EventSystem.current.SetSelectedGameObject(null);
            // The check expects exactly 500 people, no results and no lock, so it depends on the
            // roster loaded before these checks.
            Check(app.Service.Data.results.Count == 0 && !app.Service.Locked && app.Service.Data.people.Count == 500,
                "editing checks leave the roster and draw state unchanged");
        }

        /// <summary>
        /// Projects the top and bottom of the mosaic sphere (its position plus or minus camera up
        /// times _Radius from the first child's material) into viewport space. Top must be below
        /// 0.76, bottom above 0.16, and the top must lie in front of the camera (z &gt; 0).
        /// </summary>
        bool OpeningFits()
        {
            var photos = app.Stage.transform.Find("Curved photo mosaic");
            var radius = photos.GetChild(0).GetComponent<Renderer>().sharedMaterial.GetFloat("_Radius");
            var top = app.Stage.Camera.WorldToViewportPoint(photos.position + app.Stage.Camera.transform.up * radius);
            var bottom = app.Stage.Camera.WorldToViewportPoint(photos.position - app.Stage.Camera.transform.up * radius);
            return top.y < 0.76f && bottom.y > 0.16f && top.z > 0;
        }

        IEnumerator OpeningChecks()
        {
            // The narrow flag picks which of the two sizes is recorded here; the other one is
            // tested in the loop below.
            var narrow = LotteryApp.Argument("--narrow-preview") != null;
            var width = narrow ? 1280 : 1920;
            var height = narrow ? 720 : 480;
            app.Settings.stageWidth = width; app.Settings.stageHeight = height;
            app.Refresh();
            var captureAudio = app.Stage.Camera.gameObject.AddComponent<VerificationAudioCapture>();
            captureAudio.Begin(Path.Combine(directory, "show-audio.wav"), AudioSettings.outputSampleRate);
            var pixels = new Texture2D(width, height, TextureFormat.RGB24, false);
            // One buffer is reused for every frame at three bytes per RGB24 pixel, for example
            // 1920×480×3 = 2,764,800 bytes.
            var bytes = new byte[width * height * 3];
            // Seconds after start at which stage stills are saved.
            var snapshots = new[]{0.9f,1.8f,3.8f,5.6f,7.3f,8.5f};
            var frames = 0; var shot = 0; var began = false; var fits = true; var clean = true;
            var gatherChecked = false;
            // Frame n is due at start + n/30, so after three frames the next is due 0.1 s in; a
            // late frame writes one frame and catches up gradually rather than skipping.
            var start = Time.unscaledTime; var nextFrame = start;
            // Starting values of 100 and 0 let the first intro sample set both bounds.
            var minimumRadius = 100f; var maximumRadius = 0f;
            var selected = app.SelectedPrize.id;
            using (var raw = new FileStream(Path.Combine(directory, "show-rgb24.raw"), FileMode.Create,
                FileAccess.Write, FileShare.None, 65536))
            {
            while (Time.unscaledTime - start < 9.2f)
            {
                var age = Time.unscaledTime - start;
                    // The intro is started once, half a second in, so the first recorded frames
                    // show the stage before it.
                    if (!began && age >= .5f) { began = true; Click("播放开场点亮"); }
                    yield return new WaitForEndOfFrame();
                    if (app.Phase == ShowPhase.Intro)
                    {
                        fits &= OpeningFits();
                        clean &= !GameObject.Find("Prize headline") && !GameObject.Find("Round metadata") &&
                                 !GameObject.Find("Title safe background");
                        var radius = app.Stage.transform.Find("Curved photo mosaic").GetChild(0)
                        .GetComponent<Renderer>().sharedMaterial.GetFloat("_Radius");
                        minimumRadius = Mathf.Min(minimumRadius, radius); maximumRadius = Mathf.Max(maximumRadius, radius);
                        // Runs once, after 0.15 s in the intro. At most 320 particles are read,
                        // and every one must have a velocity whose dot product with its offset
                        // from (0, -0.38, 0) is negative, meaning it moves toward that point.
                        if (!gatherChecked && app.PhaseAge > .15f)
                        {
                            gatherChecked = true;
                            var particles = app.Stage.transform.Find("Ignition sparks").GetComponent<ParticleSystem>();
                            var items = new ParticleSystem.Particle[320];
                            var count = particles.GetParticles(items);
                            Check(count >= 100 && items.Take(count).All(p => Vector3.Dot(
                                p.velocity, p.position - new Vector3(0, -.38f, 0)) < 0),
                                "opening stars move inward through real 3D particles");
                        }
                    }
                    // The shot++ inside the string advances to the next time, so at most one still
                    // is saved per frame.
                    if (shot < snapshots.Length && age >= snapshots[shot]) { SaveStage($"opening-{shot++}"); }
                    if (Time.unscaledTime >= nextFrame)
                    {
                        // ReadPixels reads from the active render texture, so the stage target is
                        // made active and the previous one restored afterwards.
                        var old = RenderTexture.active;
                        RenderTexture.active = app.Stage.Target;
                        pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                        // The texture has no mipmaps, so its raw data is exactly width×height×3
                        // bytes and matches the buffer length.
                        pixels.GetRawTextureData<byte>().CopyTo(bytes);
                        RenderTexture.active = old;
                        raw.Write(bytes, 0, bytes.Length);
                        frames++; nextFrame = start + frames / 30f;
                    }
                }
            }
            var elapsed = Time.unscaledTime - start;
            captureAudio.Finish();
            // The radius must start below 1.2 and peak between 3.7 and 4.3 while the sphere stays
            // inside the viewport limits.
            Check(fits && minimumRadius < 1.2f && maximumRadius > 3.7f && maximumRadius < 4.3f,
                "entire opening grows into the safe area without oversizing or clipping");
            Check(clean, "opening has its own typography without prize metadata or a heavy red strip");
            Check(app.Phase == ShowPhase.Ready && app.SelectedPrize.id == selected &&
                app.Service.Data.results.Count == 0 && !app.Service.Locked,
                "opening automatically returns to the same prize without drawing winners");
            Check(captureAudio.Bytes > 0 && captureAudio.Rms > .0001, "opening preview records actual stage audio");
            File.WriteAllText(Path.Combine(directory, "show-capture.json"),
                "{\"width\":" + width + ",\"height\":" + height + ",\"frames\":" + frames +
                ",\"seconds\":" + elapsed.ToString("0.000", CultureInfo.InvariantCulture) +
                ",\"audioBytes\":" + captureAudio.Bytes + "}");
            Destroy(pixels);
            Destroy(captureAudio);

            // Tests the size not recorded above and then a very short 1920×360 stage.
            foreach (var size in new[] {new Vector2Int(narrow ? 1920 : 1280, narrow ? 480 : 720),
                new Vector2Int(1920, 360)})
            {
                app.Settings.stageWidth = size.x; app.Settings.stageHeight = size.y;
                app.Refresh(); app.Intro();
                // After 3.8 seconds of real time the headline and particle ring are expected to be
                // fully shown.
                yield return new WaitForSecondsRealtime(3.8f);
                yield return new WaitForEndOfFrame();
                var headline = GameObject.Find("Opening headline").GetComponent<TextMeshProUGUI>();
                headline.ForceMeshUpdate();
                Check(OpeningFits() && !headline.isTextOverflowing,
                    $"opening sphere and title fit together at {size}");
                var particles = app.Stage.transform.Find("3D accretion particles").GetComponent<Renderer>();
                Check(particles.sharedMaterial.GetFloat("_Visibility") > .99f,
                    $"opening fully reveals the surrounding particle ring at {size}");
                SaveStage($"opening-full-{size.x}x{size.y}");
                // Skipping must hide the mosaic, empty the sparks and return to Ready without
                // creating results.
                app.SkipIntro();
                yield return null;
                yield return new WaitForEndOfFrame();
                var mosaicActive = app.Stage.transform.Find("Curved photo mosaic").gameObject.activeSelf;
                Check(app.Phase == ShowPhase.Ready && app.Service.Data.results.Count == 0 && !mosaicActive &&
                    app.Stage.transform.Find("Ignition sparks").GetComponent<ParticleSystem>().particleCount == 0,
                    $"skip clears opening effects and restores the prize at {size}");
            }
            // A replay skipped after only half a second must also leave no sparks still gathering.
            app.Intro();
            yield return new WaitForSecondsRealtime(.5f);
            app.SkipIntro();
            yield return null;
            yield return new WaitForEndOfFrame();
            Check(app.Phase == ShowPhase.Ready &&
                app.Stage.transform.Find("Ignition sparks").GetComponent<ParticleSystem>().particleCount == 0 &&
                app.Service.Data.results.Count == 0,
                "early skip and replay do not leave gathering particles or change results");
        }

        /// <summary>
        /// Asks the stage window to write a PNG, then polls once per frame for up to 5 seconds of
        /// unscaled time and passes if the file exists.
        /// </summary>
        IEnumerator WindowCapture(string name)
        {
            var path = Path.Combine(directory, name + ".png");
            app.StageWindow.Capture(path);
            var until = Time.unscaledTime + 5;
            while (!File.Exists(path) && Time.unscaledTime < until) yield return null;
            Check(File.Exists(path), "native stage window capture " + name);
        }
    }
}
