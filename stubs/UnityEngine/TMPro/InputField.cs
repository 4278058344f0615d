// Stand-in for the Unity engine (TextMeshPro): the input field, its editing and its caret.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }

        string m_text = "";
        TMP_Text m_textComponent;
        LineType m_lineType;
        TMP_SelectionCaret caret;
        bool focused, activate;
        float blinkStart, scroll;
        int anchor, focus;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255, 50f / 255, 50f / 255, 1f);
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public Color selectionColor { get; set; } = new Color(168f / 255, 206f / 255, 1f, 192f / 255);
        public bool onFocusSelectAll { get; set; } = true;
        public bool isFocused => focused;

        public string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (value == m_text) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(m_text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            m_text = input ?? "";
            anchor = Mathf.Clamp(anchor, 0, m_text.Length);
            focus = Mathf.Clamp(focus, 0, m_text.Length);
            ForceLabelUpdate();
        }

        public TMP_Text textComponent
        {
            get => m_textComponent;
            set { m_textComponent = value; Wrapping(); }
        }

        public LineType lineType
        {
            get => m_lineType;
            set { m_lineType = value; Wrapping(); }
        }

        // A single line does not wrap; the label scrolls sideways instead.
        void Wrapping()
        {
            if (m_textComponent) m_textComponent.textWrappingMode = m_lineType == LineType.SingleLine ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
        }

        public TMP_FontAsset fontAsset
        {
            get => m_textComponent ? m_textComponent.font : null;
            set
            {
                if (m_textComponent) m_textComponent.font = value;
                if (placeholder is TMP_Text hint) hint.font = value;
            }
        }

        public float pointSize
        {
            get => m_textComponent ? m_textComponent.fontSize : 0f;
            set
            {
                if (m_textComponent) m_textComponent.fontSize = value;
                if (placeholder is TMP_Text hint) hint.fontSize = value;
            }
        }

        public int caretPosition
        {
            get => focus;
            set { anchor = focus = Mathf.Clamp(value, 0, m_text.Length); blinkStart = Time.unscaledTime; }
        }
        public int selectionAnchorPosition { get => anchor; set => anchor = Mathf.Clamp(value, 0, m_text.Length); }
        public int selectionFocusPosition { get => focus; set => focus = Mathf.Clamp(value, 0, m_text.Length); }

        public void MoveTextEnd(bool shift)
        {
            focus = m_text.Length;
            if (!shift) anchor = focus;
            blinkStart = Time.unscaledTime;
        }

        public void ForceLabelUpdate()
        {
            if (m_textComponent) m_textComponent.text = m_text;
            if (placeholder) placeholder.enabled = m_text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!m_textComponent || !IsActive()) return;
            activate = true;
        }

        public void DeactivateInputField() => Deactivate(true);

        void Deactivate(bool notify)
        {
            activate = false;
            if (!focused) return;
            focused = false;
            anchor = focus;
            scroll = 0;
            UpdateGeometry();
            if (notify) onEndEdit.Invoke(m_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>
        /// On the first press, the caret moves to the end of the text and the pointer position is
        /// not used, though LateUpdate may then select all. TextMeshPro places the caret or
        /// selection at the clicked character.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (!focused && IsInteractable()) { ActivateInputField(); MoveTextEnd(false); }
        }

        public void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) ActivateInputField(); }

        protected override void OnEnable()
        {
            base.OnEnable();
            var parent = textViewport ? textViewport : m_textComponent ? m_textComponent.transform.parent : null;
            if (!caret && parent)
            {
                var go = new GameObject("Caret", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                caret = go.AddComponent<TMP_SelectionCaret>();
                caret.raycastTarget = false;
            }
            ForceLabelUpdate();
            UpdateGeometry();
        }

        protected override void OnDisable()
        {
            Deactivate(false);
            base.OnDisable();
        }

        protected virtual void LateUpdate()
        {
            // Selecting the object calls OnSelect, which asks for activation again; that is cleared below.
            if (activate && !focused)
            {
                if (EventSystem.current && EventSystem.current.currentSelectedGameObject != gameObject)
                    EventSystem.current.SetSelectedGameObject(gameObject);
                focused = true;
                blinkStart = Time.unscaledTime;
                if (onFocusSelectAll) { anchor = 0; focus = m_text.Length; }
            }
            activate = false;
            UpdateGeometry();
        }

        /// Handles one keyboard event: typing replaces the selection, Backspace erases,
        /// the action key (Command or Control) with A selects all, Return ends a single line.
        public void ProcessEvent(Event e)
        {
            if (e == null || e.type != EventType.KeyDown) return;
            blinkStart = Time.unscaledTime;
            bool action = (e.modifiers & (EventModifiers.Command | EventModifiers.Control)) != 0;
            int lo = Mathf.Min(anchor, focus), hi = Mathf.Max(anchor, focus);
            if (action && e.keyCode == KeyCode.A) { anchor = 0; focus = m_text.Length; return; }
            // Every other key with Command or Control held is dropped, so copy, cut, paste and
            // word-wise deletion do nothing here, unlike TextMeshPro.
            if (action) return;
            // Only Backspace and Return act as keys. Arrows, Delete, Home, End and Escape fall
            // through and insert nothing, whereas TextMeshPro moves the caret, deletes forward or
            // cancels the edit.
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (lo == hi && lo > 0) lo -= lo > 1 && char.IsSurrogatePair(m_text, lo - 2) ? 2 : 1;
                    Replace(lo, hi, "");
                    return;
                case KeyCode.Return:
                    if (m_lineType != LineType.MultiLineNewline) { DeactivateInputField(); return; }
                    Replace(lo, hi, "\n");
                    return;
            }
            char c = e.character;
            if (c == '\n' && m_lineType == LineType.MultiLineNewline || c >= ' ' && c != '\u007F') Replace(lo, hi, c.ToString());
        }

        void Replace(int lo, int hi, string value)
        {
            if (lo == hi && value.Length == 0) return;
            string next = m_text.Substring(0, lo) + value + m_text.Substring(hi);
            anchor = focus = lo + value.Length;
            text = next;
        }

        /// Keeps the caret in view on a single line and rebuilds the caret's mesh: a caretWidth
        /// wide line at the caret while focused (blinking at caretBlinkRate per second), the
        /// selected runs of text while a selection exists, and nothing when not focused.
        void UpdateGeometry()
        {
            if (!caret || !m_textComponent) return;
            var quads = new List<Rect>();
            if (focused)
            {
                var layout = m_textComponent.Result();
                Rect r = m_textComponent.rectTransform.rect;
                float caretX = CaretX(layout, focus, out int line);
                if (m_lineType == LineType.SingleLine)
                {
                    if (caretX + caretWidth > r.xMax + scroll) scroll = caretX + caretWidth - r.xMax;
                    if (caretX < r.xMin + scroll) scroll = caretX - r.xMin;
                    scroll = Mathf.Max(0, scroll);
                }
                if (anchor != focus)
                {
                    int lo = Mathf.Min(anchor, focus), hi = Mathf.Max(anchor, focus);
                    var chars = layout.info.characterInfo;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        if (chars[i].index < lo || chars[i].index >= hi || chars[i].character == '\n') continue;
                        int last = quads.Count - 1;
                        if (last >= 0 && chars[i].lineNumber == chars[i - 1].lineNumber && chars[i - 1].index >= lo)
                            quads[last] = Rect.MinMaxRect(quads[last].xMin, chars[i].descender, chars[i].xAdvance, chars[i].ascender);
                        else
                            quads.Add(Rect.MinMaxRect(chars[i].origin, chars[i].descender, chars[i].xAdvance, chars[i].ascender));
                    }
                }
                else if (caretBlinkRate <= 0 || (Time.unscaledTime - blinkStart) * caretBlinkRate % 1f < 0.5f)
                {
                    float baseline = layout.lines[line].baseline;
                    quads.Add(Rect.MinMaxRect(caretX, baseline - layout.descent, caretX + caretWidth, baseline + layout.ascent));
                }
            }
            var textRect = m_textComponent.rectTransform;
            textRect.anchoredPosition = new Vector2(-scroll, textRect.anchoredPosition.y);
            var rect = caret.rectTransform;
            rect.anchorMin = textRect.anchorMin; rect.anchorMax = textRect.anchorMax; rect.pivot = textRect.pivot;
            rect.sizeDelta = textRect.sizeDelta; rect.anchoredPosition = textRect.anchoredPosition;
            caret.quads = quads;
            caret.color = anchor != focus ? selectionColor : customCaretColor ? caretColor : m_textComponent.color;
            caret.Publish();
        }

        // The x of the gap before the character at string index p, and its line.
        static float CaretX(TMP_Text.Layout layout, int p, out int line)
        {
            var chars = layout.info.characterInfo;
            for (int i = 0; i < layout.info.characterCount; i++)
                if (chars[i].index >= p) { line = chars[i].lineNumber; return chars[i].origin; }
            line = layout.lines.Count - 1;
            int count = layout.info.characterCount;
            return count > 0 && chars[count - 1].character != '\n' ? chars[count - 1].xAdvance : layout.lines[line].x;
        }
    }

    /// The input field's caret and selection highlight; its CanvasRenderer holds the mesh.
    public partial class TMP_SelectionCaret : MaskableGraphic
    {
        internal List<Rect> quads = new List<Rect>();

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            foreach (var q in quads)
            {
                int first = vh.currentVertCount;
                vh.AddVert(new Vector3(q.xMin, q.yMin), color, Vector2.zero);
                vh.AddVert(new Vector3(q.xMin, q.yMax), color, Vector2.zero);
                vh.AddVert(new Vector3(q.xMax, q.yMax), color, Vector2.zero);
                vh.AddVert(new Vector3(q.xMax, q.yMin), color, Vector2.zero);
                vh.AddTriangle(first, first + 1, first + 2);
                vh.AddTriangle(first + 2, first + 3, first);
            }
        }

        // CanvasRenderer.GetMesh rebuilds the mesh from OnPopulateMesh once it is dirty.
        internal void Publish() => SetVerticesDirty();
    }
}
