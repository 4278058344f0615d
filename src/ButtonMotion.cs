/*
 * Animates a UI button's plate, label, drop shadow, face gradient and a passing sheen from its
 * pointer, press and selection state. Initialize must run first; until it has, LateUpdate does
 * nothing because no surface exists yet. The event handlers only set flags. LateUpdate turns those
 * flags into a target of -1 (pressed), 1 (hovered or focused) or 0, then moves a damped spring
 * toward it. It maps the spring's position onto offset, scale, shadow alpha and the Hover value of
 * the ButtonSurface it added, and skips all work once everything has settled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DravaRio {
    /// <summary>后层跟随高度变化，真实盒底只由前层在投影内移动。</summary>
    public sealed class ButtonMotion : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler {
        Button button;
        RectTransform visual;
        TextMeshProUGUI label;
        Image shadow;
        RawImage sheen;
        ButtonSurface surface;
        Image faceImage;
        Vector2 labelOrigin;
        Color shadowColor;
        /// <summary>
        /// clipped records whether a parent RectMask2D exists, which turns off hover scaling so the
        /// grown plate is not cut off.
        /// </summary>
        bool hovered, pressed, focused, wasInteractable, initialized, clipped;
        /// <summary>
        /// sheenAge at or above 0.65 means no sheen is running; hoverLift is the hover rise in
        /// local units.
        /// </summary>
        float sheenAge = 1, hoverLift = 2;
        float position, velocity;

        public void Initialize(RectTransform plate, TextMeshProUGUI text, Image face, Image dropShadow, RawImage light) {
            button = GetComponent<Button>();
            visual = plate;
            label = text;
            shadow = dropShadow;
            sheen = light;
            labelOrigin = label.rectTransform.anchoredPosition;
            if (shadow) shadowColor = shadow.color;
            faceImage = face;
            surface = face.gameObject.AddComponent<ButtonSurface>();
            // Must be called before the button gets events, since the handlers and LateUpdate use
            // these references.
            clipped = GetComponentInParent<RectMask2D>();
        }

        void LateUpdate() {
            if (!button || !surface) return;
            bool interactable = button.IsInteractable();
            float target = interactable ? pressed ? -1 : (hovered || focused ? 1 : 0) : 0;
            // Returns early when at rest: the spring has settled, interactability is unchanged and
            // no sheen is running.
            if (initialized && interactable == wasInteractable && position == target && velocity == 0 && sheenAge >= 0.65f) return;
            // Capping the step at 1/30 s keeps the stiff spring stable after a long frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
            velocity += (target - position) * 480f * dt;
            velocity *= Mathf.Exp(-24f * dt);
            position += velocity * dt;
            // Snapping to the target lets the early-return test above pass exactly.
            if (Mathf.Abs(target - position) < 0.001f && Mathf.Abs(velocity) < 0.005f) {
                position = target;
                velocity = 0;
            }
            // Hover rises by hoverLift, for example 1 × 2 = 2 units; a press sinks by exactly 1
            // unit.
            float amount = position > 0 ? position * hoverLift : position;
            if (visual) {
                visual.anchoredPosition = new Vector2(0, amount);
                // At position 1 the plate grows by 0.6% (or 0% when clipped); at -1 it shrinks by
                // 1.8%.
                visual.localScale = Vector3.one * (1 + position * (position > 0 ? (clipped ? 0 : 0.006f) : 0.018f));
            }
            // Without a plate, the label only sinks on press and does not rise on hover.
            label.rectTransform.anchoredPosition = labelOrigin + new Vector2(0, visual ? amount : Mathf.Min(0, position));
            label.alpha = interactable ? 1 : 0.55f;
            float hover = Mathf.Max(0, position);
            if (Mathf.Abs(surface.Hover - hover) > 0.001f) {
                surface.Hover = hover;
                faceImage.SetVerticesDirty();
            }
            if (shadow) {
                Color c = shadowColor;
                // Alpha is 0.065 at rest, 0.13 at full hover and 0.02 when pressed or not
                // interactable.
                c.a = interactable ? 0.065f + hover * 0.065f + Mathf.Min(0, position) * 0.045f : 0.02f;
                shadow.color = c;
            }
            if (interactable && sheenAge < 0.65f) {
                sheenAge += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(sheenAge / 0.65f);
                float width = faceImage.rectTransform.rect.width;
                // The sheen sweeps from 0.7 of the face width left to 0.7 right over 0.65 s,
                // fading in and out along a sine curve.
                sheen.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-width * 0.7f, width * 0.7f, t), 0);
                sheen.color = new Color(1, 1, 1, Mathf.Sin(t * Mathf.PI) * (pressed ? 0.08f : 0.26f));
            } else if (sheen.color.a != 0) sheen.color = Color.clear;
            // Clears the flags when the button becomes disabled, so it does not come back hovered
            // or pressed.
            if (!interactable && wasInteractable) { hovered = pressed = focused = false; sheenAge = 1; }
            wasInteractable = interactable;
            initialized = true;
        }

        void OnApplicationFocus(bool active) { if (!active) hovered = pressed = focused = false; }
        public void OnPointerEnter(PointerEventData data) {
            if (!button.IsInteractable()) return;
            hovered = true;
            sheenAge = 0;
            hoverLift = 2;
            RectMask2D mask = GetComponentInParent<RectMask2D>();
            if (mask && visual) {
                Vector3[] corners = new Vector3[4];
                mask.rectTransform.GetWorldCorners(corners);
                float boundary = corners[2].y;
                ((RectTransform)transform).GetWorldCorners(corners);
                // Limits the lift so the plate's top stays 0.5 local units under the mask's top
                // edge. The world gap is divided by lossyScale.y to get local units; a gap of 1.5
                // gives a lift of 1.
                hoverLift = Mathf.Clamp((boundary - corners[2].y) / transform.lossyScale.y - 0.5f, 0, 2);
            }
        }
        public void OnPointerExit(PointerEventData data) { hovered = false; }
        public void OnPointerDown(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left && button.IsInteractable()) pressed = true; }
        public void OnPointerUp(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left) pressed = false; }
        /// <summary>
        /// When the pointer is already over the button, its enter event has already started the
        /// sheen.
        /// </summary>
        public void OnSelect(BaseEventData data) { focused = true; if (!hovered) sheenAge = 0; }
        public void OnDeselect(BaseEventData data) { focused = false; }
    }
}
