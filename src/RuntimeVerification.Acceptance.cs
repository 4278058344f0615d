/*
 * Runs scripted acceptance checks against the live lottery stage as coroutines, and each result
 * goes through Check, which tracks the failed flag and the checks total. The spin check samples
 * the photo mosaic's rotation to measure how it speeds up. The main sequence renders the stage at
 * several sizes, records a timed show as raw RGB24 frames plus audio, then redraws at several
 * batch sizes to test the winner layouts. It then covers long names, glyph coverage, CSV import
 * rejection and preflight blocking. The steps run in order because each one builds on the app
 * state the previous step left, and the run ends by writing a JSON summary and quitting with exit
 * code 1 on any failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DravaRio
{
    public sealed partial class RuntimeVerification : MonoBehaviour
    {
        /// <summary>
        /// Turns each pair of rotation readings into degrees per second using the measured
        /// real-time gap. For example, 15 degrees over 0.15 s gives 100. Samples are then split at
        /// 2.95 s and 3.3 s so the end of the ramp is judged by neither group.
        /// </summary>
        IEnumerator SpinAccelerationChecks()
        {
            var globe = app.Stage.transform.Find("Curved photo mosaic");
            // Reading the baseline after rendering matches how every later sample is taken, so the
            // first interval is not skewed.
            yield return new WaitForEndOfFrame();
            float begin = Time.unscaledTime, previousTime = begin; Quaternion previous = globe.localRotation;
            var samples = new List<Vector2>();
            while (Time.unscaledTime - begin < 4.7f)
            {
                // The real interval comes from unscaledTime rather than the nominal .15 s, so
                // frame jitter changes the divisor instead of distorting the rate.
                yield return new WaitForSecondsRealtime(.15f); yield return new WaitForEndOfFrame();
                float now = Time.unscaledTime;
                samples.Add(new Vector2(now - begin, Quaternion.Angle(previous, globe.localRotation) / (now - previousTime)));
                previous = globe.localRotation; previousTime = now;
            }
            var accelerating = samples.Where(v => v.x < 2.95f).ToArray();
            var steady = samples.Where(v => v.x > 3.3f).ToArray();
            // Skip(1) with index i pairs each sample with the one before it, and dips of up to 2
            // deg/s are tolerated. The ramp must start below 15 and end above 90.
            Check(accelerating[0].y < 15 && accelerating.Last().y > 90 && accelerating.Skip(1).Select((v, i) => v.y + 2 >= accelerating[i].y).All(v => v),
                "photo sphere continuously accelerates from idle toward cruise over three seconds");
            // A sample between 2.35 s and 2.65 s must already read 78 to 99 deg/s, so the speed
            // cannot drop back toward zero when the phase changes.
            Check(samples.Any(v => v.x > 2.35f && v.x < 2.65f && v.y > 78 && v.y < 99), "acceleration continues across the starting-to-spinning transition without resetting");
            // Needs more than three cruise samples, each within 1.5 of 100 deg/s.
            Check(steady.Length > 3 && steady.All(v => Mathf.Abs(v.y - 100) < 1.5f), "after three seconds sphere rotation remains uniform at 100 degrees per second");
            // Invariant culture keeps dots as decimal separators in any locale, and each sample is
            // written as [seconds, degreesPerSecond].
            File.WriteAllText(Path.Combine(directory, "spin-acceleration-verification.json"),
                "{\"accelerationSeconds\":3,\"cruiseDegreesPerSecond\":100,\"samples\":[" +
                string.Join(",", samples.Select(v => "[" + v.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "," + v.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "]")) + "]}");
        }

/// <summary>
/// Temporarily makes the stage target the active render texture, copies it into a CPU texture, and
/// restores the previous active texture so other rendering is not left reading from the stage. The
/// temporary texture is destroyed before returning.
/// </summary>
Color32[] ReadStagePixels()
        {
            var previous = RenderTexture.active;
            RenderTexture.active = app.Stage.Target;
            var texture = new Texture2D(app.Stage.Target.width, app.Stage.Target.height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0, false);
            var pixels = texture.GetPixels32();
            RenderTexture.active = previous;
            Destroy(texture);
            return pixels;
        }

        IEnumerator Acceptance()
        {
            // Gives every person a six-digit, one-based name, so index 0 becomes "000001" and
            // rendered names are predictable.
            app.Service.Mutate(d => { for (int i = 0; i < d.people.Count; i++) d.people[i].name = (i + 1).ToString("000000"); });

            // Each size is applied through Refresh, and the check waits for the end of the frame
            // before saving and confirming that the render target matches.
            foreach (var size in new[] { new Vector2Int(1920, 1080), new Vector2Int(2520, 1080), new Vector2Int(2560, 720), new Vector2Int(3840, 720), new Vector2Int(3840, 960) })
            {
                app.Settings.stageWidth = size.x; app.Settings.stageHeight = size.y; app.Refresh();
                yield return new WaitForEndOfFrame();
                SaveStage("ratio-" + size.x + "x" + size.y);
                Check(app.Stage.Target.width == size.x && app.Stage.Target.height == size.y, "stage ratio " + size.x + "x" + size.y);
            }
            bool spherePreview = LotteryApp.Argument("--sphere-preview") != null;
            bool narrowPreview = LotteryApp.Argument("--narrow-preview") != null;
            // Sphere preview uses 1280x960, narrow preview 1280x720, and otherwise 1920x480, which
            // is a 4:1 strip.
            int width = spherePreview || narrowPreview ? 1280 : 1920, height = spherePreview ? 960 : narrowPreview ? 720 : 480;
            app.Settings.stageWidth = width; app.Settings.stageHeight = height; app.Refresh();
            if (spherePreview) GameObject.Find("Stage information").SetActive(false);
            // Works on a copy of the first prize with batch size 1 for the preview or 30
            // otherwise, then configures and selects it.
            var prize = app.Service.Data.prizes[0].Copy(); prize.batchSize = spherePreview ? 1 : 30;
            app.Service.ConfigurePrize(prize, false); app.SelectedId = prize.id;
            var audio = app.Stage.Camera.gameObject.AddComponent<VerificationAudioCapture>(); audio.Begin(Path.Combine(directory, "show-audio.wav"), AudioSettings.outputSampleRate);
            // The three layout flags start true and are ANDed on every checked portrait, so a
            // single bad frame fails them.
            int frames = 0; float start = Time.unscaledTime, next = start; bool began = false, revealed = false; bool flipsInside = true, facesCorrect = true, identifiersSafe = true; int flipFrames = 0;
            RectTransform[] flipPortraits = null; var corners = new Vector3[4]; var typographyCamera = GameObject.Find("Crisp stage typography").GetComponent<Camera>();
            // The buffer matches RGB24; at 1920x480 that is 2,764,800 bytes per frame.
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false); var bytes = new byte[width * height * 3];
            // Runs 8 s for the preview or 14 s otherwise. The draw starts at 2 s and the reveal at
            // 7 s, with no reveal in the preview.
            using (var raw = new FileStream(Path.Combine(directory, "show-rgb24.raw"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                while (Time.unscaledTime - start < (spherePreview ? 8 : 14))
                {
                    float elapsed = Time.unscaledTime - start;
                    if (!began && elapsed >= 2) { began = true; app.StartDraw(); }
                    if (!spherePreview && !revealed && elapsed >= 7) { revealed = true; app.Reveal(); }
                    yield return new WaitForEndOfFrame();
                    // Portraits are inspected only between 1.05 s and 2.05 s into the Revealing
                    // phase.
                    if (app.Phase == ShowPhase.Revealing && app.PhaseAge > 1.05f && app.PhaseAge < 2.05f)
                    {
                        // Looked up once on the first frame inside the window and reused
                        // afterward.
                        flipPortraits ??= UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Where(t => t.name == "Winner flip portrait").ToArray();
                        foreach (var rect in flipPortraits)
                        {
                            // Portraits whose parent group is almost transparent are skipped.
                            if (rect.parent.GetComponent<CanvasGroup>().alpha < .1f) continue;
                            rect.GetWorldCorners(corners);
                            // All four world corners must project inside the 0..1 viewport of the
                            // typography camera.
                            foreach (var c in corners) { var v = typographyCamera.WorldToViewportPoint(c); flipsInside &= v.x >= 0 && v.x <= 1 && v.y >= 0 && v.y <= 1; }
                            // The front face must be active exactly when the portrait's forward
                            // axis points away from the camera, meaning the dot product is
                            // non-negative.
                            bool front = Vector3.Dot(rect.forward, rect.position - typographyCamera.transform.position) >= 0;
                            facesCorrect &= rect.Find("Portrait front").gameObject.activeSelf == front;
                            // While the mosaic is still active, every text under the portrait's
                            // parent must be fully transparent.
                            if (app.Stage.transform.Find("Curved photo mosaic").gameObject.activeSelf)
                                identifiersSafe &= rect.parent.GetComponentsInChildren<TMPro.TextMeshProUGUI>().All(t => t.alpha == 0);
                        }
                        flipFrames++;
                    }
                    // Paces capture at 30 fps using next = start + frames / 30, so after 45 frames
                    // the next capture waits until 1.5 s. Frames that arrive early skip capture.
                    if (Time.unscaledTime < next) continue;
                    var previous = RenderTexture.active; RenderTexture.active = app.Stage.Target;
                    // The reused buffer is appended to a headerless file, and its dimensions are
                    // written later to show-capture.json.
                    texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false); texture.GetRawTextureData<byte>().CopyTo(bytes);
                    RenderTexture.active = previous; raw.Write(bytes, 0, bytes.Length); frames++; next = start + frames / 30f;
                }
            float duration = Time.unscaledTime - start; audio.Finish();
            // The RMS threshold makes a silent recording fail even if bytes were written.
            Check(audio.Bytes > 0 && audio.Rms > .0001, "sample records actual mixed stage audio");
            // The preview must still be spinning with no results, while the full show must end in
            // Results with 30 saved winners.
            Check(spherePreview ? app.Phase == ShowPhase.Spinning && app.Service.Data.results.Count == 0 : app.Phase == ShowPhase.Results && app.Service.Data.results.Count == 30,
                spherePreview ? "sphere preview animates without committing winners" : "recorded sample spans start and all 30 saved winners");
            if (!spherePreview)
            {
                // flipFrames > 10 proves the flip window was sampled. The length test is false if
                // the portraits were never found.
                Check(flipFrames > 10 && flipPortraits?.Length == 30 && flipsInside, "all 30 animated portraits stay inside the stage throughout perspective flips");
                Check(facesCorrect, "every portrait switches faces according to its actual camera angle");
                Check(identifiersSafe, "30 winner identifiers never overlap the remaining photo sphere");
            }
            File.WriteAllText(Path.Combine(directory, "show-capture.json"), "{\"width\":" + width + ",\"height\":" + height + ",\"frames\":" + frames + ",\"seconds\":" + duration.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + ",\"audioBytes\":" + audio.Bytes + "}");
            Destroy(texture); Destroy(audio);
            // The preview and --visual-only runs stop here after writing their own summary.
            if (spherePreview || LotteryApp.Argument("--visual-only") != null)
            {
                File.WriteAllText(Path.Combine(directory, "visual-verification.json"), "{\"passed\":" + (!failed).ToString().ToLowerInvariant() + ",\"checks\":" + checks + "}");
                Application.Quit(failed ? 1 : 0); yield break;
            }
            // For each batch size, results are reset, the prize is reloaded with quantity 60, and
            // the draw runs 4.7 s on a 3840x960 stage before an immediate full reveal.
            foreach (int count in new[] { 1, 2, 4, 5, 10, 20, 30 })
            {
                app.Service.Reset("results"); app.NextRound();
                prize = app.Service.Data.prizes.First(p => p.id == prize.id).Copy(); prize.quantity = 60; prize.batchSize = count;
                app.Service.ConfigurePrize(prize, false); app.SelectedId = prize.id;
                app.Settings.stageWidth = 3840; app.Settings.stageHeight = 960; app.Refresh();
                app.StartDraw(); yield return new WaitForSecondsRealtime(4.7f); app.Reveal(); app.QuickReveal(); app.Refresh();
                // One frame plus end of frame lets the layout settle before measuring.
                yield return null; yield return new WaitForEndOfFrame();
                Check(app.Service.Data.results.Count == count && WinnerCardsFit(count), count + " winners all visible on one screen");
                Check(WinnerNamesFit(), count + " winner name bounds");
                SaveStage("winners-" + count + "-all");
                // These ids are kept to prove later that resizing and image loading never redraw
                // the winners.
                var ids = app.Service.Data.results.Select(r => r.id).ToArray();
                if (count == 30)
                {
                    foreach (var size in new[] { new Vector2Int(1920, 1080), new Vector2Int(2520, 1080), new Vector2Int(2560, 720), new Vector2Int(3840, 720), new Vector2Int(3840, 960) })
                    {
                        app.Settings.stageWidth = size.x; app.Settings.stageHeight = size.y; app.Refresh();
                        yield return null; yield return new WaitForEndOfFrame();
                        Check(WinnerCardsFit(30) && WinnerNamesFit(), "30 winners fit together at " + size.x + "x" + size.y);
                        var roster = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
                            .Where(t => t.name.StartsWith("Winner · ") && t.parent && t.parent.name == "Current stage").ToArray();
                        // Converts the smallest portrait height from 1080-high reference units to
                        // pixels at this stage height. For example, 200 units at 720 high becomes
                        // 133.3.
                        float minimumAvatar = roster.Min(t => t.GetComponentInChildren<UnityEngine.UI.RawImage>().rectTransform.rect.height) * size.y / 1080f;
                        // Wide stages with a ratio of 2.78 or more need 20% of the height, others
                        // 13.5%. So 3840x960 needs 192 px and 1920x1080 needs 145.8 px.
                        float largeThreshold = (float)size.x / size.y >= 2.78f ? size.y * .2f : size.y * .135f;
                        Check(minimumAvatar >= largeThreshold, "30 same-screen portraits retain a large readable size at " + size.x + "x" + size.y);
                        // Each label must exist, sit lower than its image is tall, and show a
                        // personName from a visible result in the current batch.
                        Check(roster.All(t => { var label = t.Find("Winner identifier")?.GetComponent<TMPro.TextMeshProUGUI>(); var image = t.GetComponentInChildren<UnityEngine.UI.RawImage>();
                            return label && -label.rectTransform.anchoredPosition.y > image.rectTransform.rect.height && app.Service.Data.Visible(app.Service.CurrentBatch).Any(r => r.personName == label.text); }),
                            "original identifiers stay below their portraits without using internal IDs");
                        File.WriteAllText(Path.Combine(directory, "portrait-size-" + size.x + "x" + size.y + ".json"), "{\"count\":30,\"width\":" + size.x + ",\"height\":" + size.y + ",\"minimumAvatarPixels\":" + minimumAvatar.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "}");
                        SaveStage("winners-30-all-" + size.x + "x" + size.y);
                    }
                    // Requests 40 extra demo images, 2001 to 2040, so the image cache is under
                    // pressure before the 30 portraits are checked again.
                    for (int i = 0; i < 40; i++) app.Images.Get("demo:" + (2001 + i), true);
                    yield return null; yield return new WaitForEndOfFrame();
                    Check(WinnerCardsFit(30), "loading additional images keeps all 30 visible portraits resident");
                }
                Check(app.Service.CurrentBatch.displayed && app.Service.Data.results.Select(r => r.id).SequenceEqual(ids), count + " same-screen layout never redraws winners");
            }

            app.Service.Reset("results"); app.NextRound();
            // Gives everyone the same long name to test fitting at the widest and the standard
            // ratio.
            app.Service.Mutate(d => d.people.ForEach(p => p.name = "Alexandra Marie Charlotte International Colleague"));
            prize = app.Service.Data.prizes.First(p => p.id == prize.id).Copy(); prize.batchSize = 30; app.Service.ConfigurePrize(prize, false);
            app.StartDraw(); yield return new WaitForSecondsRealtime(4.7f); app.Reveal(); app.QuickReveal();
            foreach (var size in new[] { new Vector2Int(3840, 960), new Vector2Int(1920, 1080) })
            {
                app.Settings.stageWidth = size.x; app.Settings.stageHeight = size.y; app.Refresh();
                yield return null; yield return new WaitForEndOfFrame();
                Check(WinnerCardsFit(30) && WinnerNamesFit(), "30 long names remain visible together at " + size.x + "x" + size.y);
                SaveStage("winners-30-long-names-" + size.x + "x" + size.y);
            }
            GlyphChecks();
            string input = DemoFactory.WriteTemplate(app);
            // Two rows share a name but use different avatars, and the import must produce two
            // people with distinct ids.
            File.WriteAllText(Path.Combine(input, "participants.csv"), "name,avatar\n同名员工,avatars/001.png\n同名员工,avatars/002.png\n");
            List<Person> imported = null; Exception importError = null;
            // The import coroutine is yielded directly, the callbacks record either the result or
            // the error, and progress is ignored.
            yield return PeopleImporter.Import(input, app.Service.Store, p => imported = p, (_, __) => { }, e => importError = e);
            Check(importError == null && imported?.Count == 2 && imported[0].id != imported[1].id, "same names remain separate imported people");
            // Covers a row with an empty name and a row whose avatar file is missing. Each must
            // error without delivering people, and the roster must stay at 500.
            foreach (var invalid in new[] { ",avatars/001.png", "员工,missing.png" })
            {
                imported = null; importError = null; File.WriteAllText(Path.Combine(input, "participants.csv"), "name,avatar\n员工,avatars/001.png\n" + invalid + "\n");
                yield return PeopleImporter.Import(input, app.Service.Store, p => imported = p, (_, __) => { }, e => importError = e);
                Check(importError != null && imported == null && app.Service.Data.people.Count == 500, "invalid import rejects batch without changing current roster");
            }
            // An expected count of 499 against 500 people must make Preflight throw
            // InvalidOperationException, and the count is restored to 500 afterward.
            app.Service.Mutate(d => d.expectedPeople = 499);
            bool blocked = false; try { app.Preflight(); } catch (InvalidOperationException) { blocked = true; }
            Check(blocked, "roster count mismatch blocks draw preflight");
            app.Service.Mutate(d => d.expectedPeople = 500);
            File.WriteAllText(Path.Combine(directory, "acceptance-verification.json"), "{\"passed\":" + (!failed).ToString().ToLowerInvariant() + ",\"checks\":" + checks + ",\"scope\":\"five ratios including 4:1, recorded 4:1 show, 1/2/4/5/10/20/30 same-screen winners, 30 long names, glyphs, invalid import\"}");
            Application.Quit(failed ? 1 : 0);
        }

        /// <summary>
        /// Ui.Missing returns empty text when every character is covered, and otherwise lists the
        /// uncovered ones as U+ code points. Characters built from surrogate pairs, including
        /// 0x10FFFF, the highest code point, must appear as one full code point rather than two
        /// UTF-16 halves.
        /// </summary>
        void GlyphChecks()
        {
            Check(string.IsNullOrEmpty(Ui.Missing("堃喆彧 José José Nguyễn")), "CJK uncommon and Latin combining character coverage");
            Check(string.IsNullOrEmpty(Ui.Missing("𠮷")), "supported supplementary CJK glyph prewarms intact");
            Check(Ui.Missing("🧪").Contains("U+1F9EA") && Ui.Missing("🧪").Contains("U+1F9EA"), "unsupported emoji consistently reported without UTF-16 narrowing");
            var supplementary = Ui.Missing(char.ConvertFromUtf32(0x10FFFF));
            Check(supplementary.Contains("U+10FFFF"), "unsupported supplementary codepoint reported intact: " + supplementary);
        }
    }
}
