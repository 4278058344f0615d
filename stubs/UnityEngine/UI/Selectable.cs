// Stand-in for the Unity engine (UI area): selectables, button, slider, scrollbar and scroll rect.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public partial struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock {
            normalColor = new Color(1, 1, 1, 1),
            highlightedColor = new Color(245 / 255f, 245 / 255f, 245 / 255f, 1),
            pressedColor = new Color(200 / 255f, 200 / 255f, 200 / 255f, 1),
            selectedColor = new Color(245 / 255f, 245 / 255f, 245 / 255f, 1),
            disabledColor = new Color(200 / 255f, 200 / 255f, 200 / 255f, 128 / 255f),
            colorMultiplier = 1,
            fadeDuration = 0.1f,
        };
    }

    /// <summary>A left press on an interactable selectable selects it. No state tint is drawn.</summary>
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
        bool m_Interactable = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool interactable {
            get => m_Interactable;
            set {
                m_Interactable = value;
                var system = EventSystem.current;
                if (!value && system && system.currentSelectedGameObject == gameObject) system.SetSelectedGameObject(null);
            }
        }
        /// <summary>interactable, and no enabled CanvasGroup above (or on) the object forbids interaction.</summary>
        public virtual bool IsInteractable() {
            // A CanvasGroup with ignoreParentGroups does not stop this walk. In Unity, groups
            // above such a group no longer forbid interaction.
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent) {
                var group = t.GetComponent<CanvasGroup>();
                if (group && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        protected override void Awake() { if (!targetGraphic) targetGraphic = GetComponent<Graphic>(); }

        public virtual void OnPointerDown(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        /// <summary>
        /// Pointer up, enter, exit, select and deselect do nothing here. Unity's Selectable uses
        /// them to track pressed, hovered and selected state.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>
        /// Only pointer clicks invoke onClick here. Unity's Button also implements ISubmitHandler,
        /// so a submit event on the selected button presses it too.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    static class Anchors {
        /// <summary>Spans [lo, hi] along the axis (0 x, 1 y) and the whole other axis.</summary>
        internal static void Set(RectTransform rect, bool vertical, float lo, float hi) {
            if (!rect) return;
            rect.anchorMin = vertical ? new Vector2(0, lo) : new Vector2(lo, 0);
            rect.anchorMax = vertical ? new Vector2(1, hi) : new Vector2(hi, 1);
        }
    }

    public partial class Slider : Selectable {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class SliderEvent : UnityEvent<float> { }
        float m_MinValue, m_MaxValue = 1, m_Value;
        RectTransform m_FillRect, m_HandleRect;
        Direction m_Direction;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public virtual float value { get => m_Value; set => Set(value, true); }
        float normalizedValue => m_MaxValue == m_MinValue ? 0 : Math.Clamp((value - m_MinValue) / (m_MaxValue - m_MinValue), 0f, 1f);
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }

        /// <summary>
        /// There is no wholeNumbers rounding, and no pointer input calls this. Unity's Slider
        /// rounds when wholeNumbers is set and sets the value from the pointer on press and drag.
        /// </summary>
        protected virtual void Set(float input, bool sendCallback) {
            float v = Math.Max(Math.Min(input, Math.Max(m_MinValue, m_MaxValue)), Math.Min(m_MinValue, m_MaxValue));
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        void UpdateVisuals() {
            bool vertical = m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float n = normalizedValue;
            // A fill rect carrying a Filled Image is still stretched by its anchors here. Unity
            // instead sets that image's fillAmount to the normalized value.
            Anchors.Set(m_FillRect, vertical, reverse ? 1 - n : 0, reverse ? 1 : n);
            Anchors.Set(m_HandleRect, vertical, reverse ? 1 - n : n, reverse ? 1 - n : n);
        }
    }

    public partial class Scrollbar : Selectable {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class ScrollEvent : UnityEvent<float> { }
        float m_Value, m_Size = 0.2f;
        RectTransform m_HandleRect;
        Direction m_Direction;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public float size { get => m_Size; set { m_Size = Math.Clamp(value, 0f, 1f); UpdateVisuals(); } }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }

        /// <summary>
        /// Pointer input never changes the value here, and there is no numberOfSteps. Unity's
        /// Scrollbar drags its handle, steps toward a clicked point on the track and snaps to its
        /// step count.
        /// </summary>
        void Set(float input, bool sendCallback) {
            float v = Math.Clamp(input, 0f, 1f);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        /// <summary>The handle spans size of the track, placed at value along the direction.</summary>
        void UpdateVisuals() {
            bool vertical = m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float lo = m_Value * (1 - m_Size), hi = lo + m_Size;
            Anchors.Set(m_HandleRect, vertical, reverse ? 1 - hi : lo, reverse ? 1 - lo : hi);
        }
    }

    /// <summary>
    /// Vertical scrolling of content inside the viewport: wheel, drag with inertia, clamping, and a
    /// bound vertical Scrollbar kept in sync both ways. Horizontal movement is not modelled.
    /// </summary>
    public partial class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        Scrollbar m_VerticalScrollbar;
        bool dragging;
        Vector2 pointerStart, contentStart, previous;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Scrollbar verticalScrollbar {
            get => m_VerticalScrollbar;
            set {
                if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.RemoveListener(OnScrollbar);
                m_VerticalScrollbar = value;
                if (value) value.onValueChanged.AddListener(OnScrollbar);
                UpdateScrollbar();
            }
        }
        RectTransform viewRect => viewport ? viewport : transform as RectTransform;

        /// <summary>1 shows the top of the content, 0 the bottom; 1 when nothing overflows.</summary>
        public float verticalNormalizedPosition {
            get {
                if (!Measure(out float viewMin, out float hidden, out float contentMin)) return 0;
                return hidden <= 0 ? 1 : (viewMin - contentMin) / hidden;
            }
            set {
                if (!Measure(out float viewMin, out float hidden, out float contentMin)) return;
                Move(viewMin - value * hidden - contentMin);
                UpdateScrollbar();
            }
        }

        public void StopMovement() => velocity = new Vector2(0, 0);

        /// <summary>Bottom of the view, content height beyond the view, bottom of the content; in the content parent's units.</summary>
        bool Measure(out float viewMin, out float hidden, out float contentMin) {
            viewMin = hidden = contentMin = 0;
            if (!content || !viewRect || !content.parent) return false;
            float scale = content.parent.lossyScale.y;
            if (scale == 0) scale = 1;
            var c = new Vector3[4];
            viewRect.GetWorldCorners(c);
            viewMin = Math.Min(c[0].y, c[1].y) / scale;
            float viewSize = Math.Abs(c[1].y - c[0].y) / scale;
            content.GetWorldCorners(c);
            contentMin = Math.Min(c[0].y, c[1].y) / scale;
            hidden = Math.Abs(c[1].y - c[0].y) / scale - viewSize;
            return true;
        }

        void Move(float dy) {
            if (dy == 0) return;
            var p = content.anchoredPosition;
            content.anchoredPosition = new Vector2(p.x, p.y + dy);
        }

        /// <summary>Keeps the content covering the view (or, when shorter, placed by its pivot). Returns whether it moved.</summary>
        bool Clamp() {
            // Elastic behaves like Clamped here: content is pulled back into bounds at once. Unity
            // lets it overshoot while dragging or scrolling and springs it back over the
            // elasticity time.
            if (movementType == MovementType.Unrestricted || !Measure(out float viewMin, out float hidden, out float contentMin)) return false;
            float target = hidden > 0 ? Math.Clamp(contentMin, viewMin - hidden, viewMin) : viewMin - hidden * content.pivot.y;
            if (Math.Abs(target - contentMin) < 0.001f) return false;
            Move(target - contentMin);
            return true;
        }

        void OnScrollbar(float value) => verticalNormalizedPosition = value;

        void UpdateScrollbar() {
            var bar = m_VerticalScrollbar;
            if (!bar || !Measure(out _, out float hidden, out _)) return;
            float contentSize = content.rect.height;
            bar.size = contentSize > 0 ? Math.Clamp((contentSize - Math.Max(hidden, 0)) / contentSize, 0f, 1f) : 1;
            bar.SetValueWithoutNotify(verticalNormalizedPosition);
            // AutoHideAndExpandViewport only hides the bar here, as AutoHide does. Unity also
            // grows the viewport into the space the bar took.
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent && bar.gameObject.activeSelf != hidden > 0.01f)
                bar.gameObject.SetActive(hidden > 0.01f);
        }

        /// <summary>The wheel moves content by scrollDelta.y × scrollSensitivity; negative y scrolls down.</summary>
        public virtual void OnScroll(PointerEventData data) {
            if (!IsActive() || !content || !vertical) return;
            Move(-data.scrollDelta.y * scrollSensitivity);
            Clamp();
            UpdateScrollbar();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left) StopMovement();
        }

        public virtual void OnBeginDrag(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !content) return;
            pointerStart = eventData.position;
            contentStart = previous = content.anchoredPosition;
            dragging = true;
        }

        /// <summary>Content follows the pointer's movement since the drag began, in the view's units.</summary>
        public virtual void OnDrag(PointerEventData eventData) {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || !content) return;
            float scale = viewRect.lossyScale.y;
            if (scale == 0) scale = 1;
            float dy = vertical ? (eventData.position.y - pointerStart.y) / scale : 0;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, contentStart.y + dy);
            Clamp();
            UpdateScrollbar();
        }

        public virtual void OnEndDrag(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left) dragging = false;
        }

        protected override void OnDisable() { dragging = false; StopMovement(); }

        /// <summary>Tracks drag velocity, then lets it decay by decelerationRate per second once released.</summary>
        protected virtual void LateUpdate() {
            if (!content) return;
            float dt = Time.unscaledDeltaTime;
            var v = velocity;
            if (dt > 0) {
                if (dragging && inertia) {
                    float now = (content.anchoredPosition.y - previous.y) / dt;
                    v = new Vector2(0, v.y + (now - v.y) * Math.Min(1, dt * 10));
                } else if (!dragging && v.y != 0) {
                    if (inertia) {
                        v = new Vector2(0, v.y * MathF.Pow(decelerationRate, dt));
                        if (Math.Abs(v.y) < 1) v = new Vector2(0, 0);
                        Move(v.y * dt);
                    } else v = new Vector2(0, 0);
                }
            }
            if (!dragging && Clamp()) v = new Vector2(0, 0);
            velocity = v;
            previous = content.anchoredPosition;
            UpdateScrollbar();
        }
    }
}
