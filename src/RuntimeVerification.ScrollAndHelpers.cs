/*
 * A play-mode self-test coroutine seeds ten throwaway prizes, drives the prize queue and settings
 * page with synthetic wheel, drag and scrollbar input, records each outcome with Check and
 * captures screenshots, then removes the seeded prizes. Geometry helpers verify that winner cards
 * and names stay inside safe margins without overlapping, and RegionDifference compares pixel
 * buffers of the stage target inside shaped areas around a portrait probe. Small UI helpers locate
 * buttons and input fields by their visible text. Update aborts the run with a failure report once
 * 240 seconds have passed since a nonzero start time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DravaRio
{
    public sealed partial class RuntimeVerification : MonoBehaviour
    {
        /// <summary>
        /// Serializable field containers with no behaviour in this part of the class.
        /// </summary>
        [Serializable] private sealed class AppIdentity
        {
            public string name;
            public string defaultDataRoot;
            public string activeDataRoot;
            public int iconWidth;
            public int iconHeight;
            public int processId;
        }
        [Serializable] private sealed class WindowSizeEvidence
        {
            public int windowWidth;
            public int windowHeight;
            public int renderWidth;
            public int renderHeight;
            public int winners;
        }
        [Serializable] private sealed class Checkpoint
        {
            public string batchId;
            public string[] resultIds;
        }

        /// <summary>
        /// Fixtures are created first so the queue has enough rows to overflow and become
        /// scrollable.
        /// </summary>
        private IEnumerator ScrollChecks()
        {
            var queueFixtures = new List<string>();
            for (var i = 0; i < 10; i++)
            {
                var fixture = new Prize { name = "滚动验证奖项", title = "列表条目 " + (i + 1), quantity = 1, batchSize = 1 };
                app.Service.ConfigurePrize(fixture, false);
                // Ids are kept so cleanup at the end removes exactly these prizes and nothing the
                // user configured.
                queueFixtures.Add(fixture.id);
            }

            app.View.ShowTab(0);
            yield return null;
            // Layout is forced after the tab switch so world corners and viewport rects are
            // current before measuring.
            Canvas.ForceUpdateCanvases();
            var scroll = FindObjectsByType<ScrollRect>(FindObjectsSortMode.None)
                .First(s => s.transform.parent.name == "Scrollable prize queue");
            foreach (var label in new[] { "开始抽奖   SPACE", "揭晓幸运   SPACE", "下一轮 / 继续" })
            {
                var actionButton = FindObjectsByType<Button>(FindObjectsSortMode.None)
                    .First(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == label);
                var corners = new Vector3[4];
                ((RectTransform)actionButton.transform).GetWorldCorners(corners);
                // Every world corner must lie between 0 and Screen.height vertically, so a button
                // clipped at either edge fails.
                Check(corners.All(p => p.y >= 0 && p.y <= Screen.height), label + " stays visible without scrolling");
            }
            scroll.verticalNormalizedPosition = 1;
            yield return null;
            var viewport = scroll.viewport.rect;
            // The probe point sits 100 units below the viewport top, in a gap that must still
            // route wheel input to the scroll rect.
            var point = new Vector3(viewport.center.x, viewport.yMax - 100, 0);
            var screen = RectTransformUtility.WorldToScreenPoint(null, scroll.viewport.TransformPoint(point));
            var data = new PointerEventData(EventSystem.current) { position = screen, scrollDelta = new Vector2(0, -3), button = PointerEventData.InputButton.Left };
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, hits);
            // ExecuteHierarchy bubbles the event up from the topmost hit to the first scroll
            // handler; with no hits the receiver stays null and the check fails.
            var receiver = hits.Count == 0 ? null : ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.scrollHandler);
            yield return null;
            Check(receiver == scroll.gameObject && scroll.verticalNormalizedPosition < 0.99f, "scroll wheel in prize queue blank gap reaches scroll rect and moves content");
            yield return Capture("scroll-wheel-queue");

            // Resetting to the top gives the drag a known start, so any drop below 0.99 comes from
            // the drag alone.
            scroll.verticalNormalizedPosition = 1;
            yield return null;
            ExecuteEvents.Execute(scroll.gameObject, data, ExecuteEvents.initializePotentialDrag);
            ExecuteEvents.Execute(scroll.gameObject, data, ExecuteEvents.beginDragHandler);
            data.position += new Vector2(0, 90);
            data.delta = new Vector2(0, 90);
            ExecuteEvents.Execute(scroll.gameObject, data, ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(scroll.gameObject, data, ExecuteEvents.endDragHandler);
            yield return null;
            Check(scroll.verticalNormalizedPosition < 0.99f, "drag scroll moves prize queue");
            // Inertia is stopped so leftover drag velocity cannot shift the position during the
            // scrollbar check.
            scroll.StopMovement();
            scroll.verticalScrollbar.value = 0.25f;
            yield return null;
            // A tolerance of 0.03 allows for the scrollbar and rect settling one frame apart.
            Check(Mathf.Abs(scroll.verticalNormalizedPosition - 0.25f) < 0.03f, "visible scrollbar controls queue position");
            scroll.verticalNormalizedPosition = 1;
            yield return null;

            app.View.ShowTab(4);
            yield return null;
            Canvas.ForceUpdateCanvases();
            // On this tab the first ScrollRect found is taken to be the settings page.
            scroll = FindObjectsByType<ScrollRect>(FindObjectsSortMode.None).First();
            var initial = scroll.verticalNormalizedPosition;
            ExecuteEvents.Execute(scroll.gameObject, new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0, -5) }, ExecuteEvents.scrollHandler);
            yield return null;
            Check(scroll.verticalNormalizedPosition < initial - 0.01f, "settings page scrolls");
            yield return Capture("scroll-settings");
            app.Service.Mutate(d => d.prizes.RemoveAll(p => queueFixtures.Contains(p.id)));
            app.View.ShowTab(0);
            yield return null;
        }

        /// <summary>
        /// True only when exactly the expected number of cards exist, each has a non-gift texture,
        /// all sit inside the margins and no two overlap.
        /// </summary>
        private bool WinnerCardsFit(int expected)
        {
            var cards = FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
                .Where(t => t.name.StartsWith("Winner · ") && t.parent && t.parent.name == "Current stage").ToArray();
            if (cards.Length != expected) return false;
            if (cards.Any(t => { var image = t.GetComponentInChildren<RawImage>(); return !image || !image.texture || image.texture == app.Images.Gift; })) return false;
            // Width in a space 1080 units tall: a 2560x1440 target gives 2560/1440*1080 = 1920.
            var viewportWidth = (float)app.Stage.Target.width / app.Stage.Target.height * 1080f;
            // Y is negated so downward anchored offsets become positive distances from the top.
            var rects = cards.Select(t => new Rect(t.anchoredPosition.x, -t.anchoredPosition.y, t.rect.width, t.rect.height)).ToArray();
            // Layouts with more than four cards get the taller band 185–985 instead of 235–925,
            // plus 50 units of side margin.
            if (rects.Any(r => r.xMin < 50 || r.xMax > viewportWidth - 50 || r.yMin < (expected > 4 ? 185 : 235) || r.yMax > (expected > 4 ? 985 : 925))) return false;
            for (var i = 0; i < rects.Length; i++) for (var j = i + 1; j < rects.Length; j++) if (rects[i].Overlaps(rects[j])) return false;
            return true;
        }

        /// <summary>
        /// False when no name labels exist; otherwise each label's text bounds, offset by its
        /// anchored position, must stay 4 units inside its parent card.
        /// </summary>
        private static bool WinnerNamesFit()
        {
            var names = FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
                .Where(t => t.transform.parent && t.transform.parent.name.StartsWith("Winner · ")).ToArray();
            if (names.Length == 0) return false;
            // All stops at the first failure, so at most one warning is logged per call.
            return names.All(t =>
            {
                t.ForceMeshUpdate();
                var bounds = t.textBounds;
                var rect = ((RectTransform)t.transform.parent).rect;
                var position = t.rectTransform.anchoredPosition3D;
                var min = bounds.min + position;
                var max = bounds.max + position;
                var fits = min.x >= rect.xMin + 4 && max.x <= rect.xMax - 4 && min.y >= rect.yMin + 4 && max.y <= rect.yMax - 4;
                if (!fits) Debug.LogWarning("Name geometry: " + t.text + " bounds " + bounds + " rect " + rect);
                return fits;
            });
        }

        /// <summary>
        /// Only interactable buttons match, by object name or child label; a missing button throws
        /// and stops the run.
        /// </summary>
        private static void Click(string text)
        {
            var button = FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.interactable && (b.name == L.T(text) || b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.T(text)));
            if (!button) throw new Exception("UI button not found: " + text);
            button.onClick.Invoke();
        }

        /// <summary>
        /// First throws when no field's placeholder text matches.
        /// </summary>
        private static TMP_InputField Field(string placeholder) => FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).First(f => ((TMP_Text)f.placeholder).text == L.T(placeholder));

        private void Update()
        {
            // A zero start time means the run has not begun, so the timeout is disarmed.
            if (started > 0 && Time.unscaledTime - started > 240)
            {
                File.WriteAllText(Path.Combine(directory, "runtime-verification.json"), "{\"passed\":false,\"error\":\"verification did not complete\"}");
                Application.Quit(1);
            }
        }

        private Button FindViewButton(string value) => app.View.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.T(value));

        /// <summary>
        /// Sets the shared failed flag if the main button's rect or world position differs from the
        /// snapshot in layout.
        /// </summary>
        private void CheckMainButtonUnmoved(ref ButtonLayout layout)
        { if (((RectTransform)layout.main.transform).rect != layout.original || layout.main.transform.position != layout.origin) failed = true; }

        /// <summary>
        /// Snapshot taken before an interaction so CheckMainButtonUnmoved can detect layout shifts.
        /// </summary>
        private struct ButtonLayout
        {
            public Rect original;
            public Vector3 origin;
            public Button main;
        }

        /// <summary>
        /// Center is in fractions of target width and height; radius is a fraction of target
        /// height.
        /// </summary>
        private struct PortraitRegion
        {
            public Vector2 center;
            public float radius;
        }

        internal static void LogButtonText(string state, Button button)
        {
            var text = button.GetComponentInChildren<TextMeshProUGUI>();
            // A fixed BUTTON_TEXT prefix keeps these lines easy to find in the player log.
            Debug.Log("BUTTON_TEXT " + L.English + " " + state + " " + text.text + " " + text.color + " " + text.rectTransform.anchoredPosition + " culled " + text.canvasRenderer.cull + " mesh " + text.textInfo.characterCount + " bounds " + text.textBounds);
        }

        /// <summary>
        /// Plain substring match, so an id that appears inside longer text also counts.
        /// </summary>
        private bool MentionsPersonId(TextMeshProUGUI t) => app.Service.Data.people.Any(p => t.text.Contains(p.id));

        /// <summary>
        /// Mean absolute per-channel RGB difference over the pixels inside the chosen region;
        /// buffers are indexed row-major at the stage target's size.
        /// </summary>
        private double RegionDifference(Color32[] before, Color32[] after, int region, ref PortraitRegion probe)
        {
            int width = app.Stage.Target.width, height = app.Stage.Target.height, count = 0;
            double diff = 0;
            float radius = probe.radius * height;
            // The scan box spans one radius vertically and 2.2 radii horizontally around the
            // center, clamped to the target.
            for (int y = Mathf.Max(0, Mathf.FloorToInt(probe.center.y * height - radius)); y < Mathf.Min(height, probe.center.y * height + radius); y++)
                for (int x = Mathf.Max(0, Mathf.FloorToInt(probe.center.x * width - radius * 2.2f)); x < Mathf.Min(width, probe.center.x * width + radius * 2.2f); x++)
                {
                    float sx = (x - probe.center.x * width) / radius, sy = (y - probe.center.y * height) / radius, d = sx * sx + sy * sy;
                    // Offsets are in radius units; regions 0–3 pick disc or side-band shapes, and
                    // any other value selects two side bands beyond 1.2 radii.
                    var inside = region switch { 3 => d < .78f * .78f, 2 => Mathf.Abs(sx) > 1.04f && d < 2.2f * 2.2f && sy > -.45f && sy < .4f, 1 => d < .7f * .7f, 0 => d < .88f * .88f && sy < -.25f, _ => Mathf.Abs(sx) > 1.2f && sy > -.2f && sy < .8f };
                    if (inside) { int i = y * width + x; diff += Math.Abs(before[i].r - after[i].r) + Math.Abs(before[i].g - after[i].g) + Math.Abs(before[i].b - after[i].b); count++; }
                }
            // Dividing by count*3 averages over channels: 3000 summed over 100 pixels gives 10;
            // with no pixels inside, the result is 0.
            return diff / Math.Max(1, count * 3);
        }
    }
}
