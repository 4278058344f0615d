/*
 * Builds Unity UI objects in code from a shared dynamic TextMeshPro font and procedurally drawn
 * sprites for rounded boxes, button plates, shadows and a sheen strip. Initialize must run before
 * any factory, because Box, Button, ButtonGroup, Text, Input and Missing read the static sprites
 * and Font that it fills. Most factories start with Rect and Box, which place objects in top-left
 * pixel coordinates. They then add Button, TMP_InputField, ScrollRect or Slider components and
 * wire up their target graphics and tint colors. Under an OperatorUi ancestor, Text raises small
 * sizes and Button switches to a layered style driven by ButtonMotion.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace DravaRio
{
    public static class Ui
    {
        public static TMP_FontAsset Font;
        static Sprite rounded;
        static Sprite buttonPlate;
        static Sprite buttonShadow;
        static Sprite buttonLeft;
        static Sprite buttonRight;
        static Texture2D buttonSheen;

        public static Color Hex(string value)
        {
            Color color;
            // The "#" is added so callers pass bare digits such as "EE4D2D"; the parse result is
            // ignored, so the returned color is whatever TryParseHtmlString leaves in the out
            // value.
            ColorUtility.TryParseHtmlString("#" + value, out color);
            return color;
        }

        public static void Initialize()
        {
            // Font doubles as the initialized flag; Unity's object-to-bool conversion also treats
            // a destroyed asset as missing, which lets the whole setup run again.
            if (Font) return;
            // Dynamic population with multi-atlas support lets glyphs be rasterized on demand into
            // more 2048x2048 atlases at a sampling size of 80 with padding 7.
            Font = TMP_FontAsset.CreateFontAsset(Resources.Load<UnityEngine.Font>("NotoSansCJKsc-Regular"), 80, 7, GlyphRenderMode.SDFAA, 2048, 2048, AtlasPopulationMode.Dynamic, true);
            Font.name = "DravaRio CJK Dynamic";
            // The TMP default font becomes the only fallback when settings provide one; Missing
            // searches this same table.
            if (TMP_Settings.defaultFontAsset)
                Font.fallbackFontAssetTable = new List<TMP_FontAsset> { TMP_Settings.defaultFontAsset };
            // Pre-rasterizes a fixed set of characters into the atlas so they are ready before
            // first display.
            Font.TryAddCharacters("好运能量场年会抽奖开始揭晓彩排正式人员名单设置奖品导出重置有效作废补抽剩余控台准备演出模式", false);

            var roundTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var roundPixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance from a centred 48x48 square: inside it dx and dy are 0, so alpha is
                    // clamp(8 - 0) = 1. At pixel (0, 31), dx = 7.5 gives alpha 0.5, while the
                    // corner (0, 0) has distance about 10.6 and alpha 0, which yields corners
                    // rounded with radius 8.
                    float dx = Mathf.Max(0f, Mathf.Abs(x - 31.5f) - 24f);
                    float dy = Mathf.Max(0f, Mathf.Abs(y - 31.5f) - 24f);
                    roundPixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(8f - Mathf.Sqrt(dx * dx + dy * dy)));
                }
            }
            roundTexture.SetPixels(roundPixels);
            roundTexture.Apply();
            // A 10-unit border on every side makes the sprite nine-sliced, so Box can stretch it
            // to any size while the corners keep their radius.
            rounded = Sprite.Create(roundTexture, new UnityEngine.Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(10f, 10f, 10f, 10f));

            // Draws the button plate first and then its soft shadow from the same rounded-box
            // signed distance; the left and right half sprites are cut from the plate's pixels
            // inside the first pass.
            foreach (bool shadow in new[] { false, true })
            {
                var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        float inset = shadow ? 40 : 48;
                        float dx = Mathf.Abs(x - 63.5f) - inset;
                        float dy = Mathf.Abs(y - 63.5f) - inset;
                        // Signed distance to a rounded box with corner radius 16 and half-extent
                        // inset + 16. It is negative inside and positive outside, so the plate
                        // (inset 48, half-extent 64) exactly fills the 128-pixel texture.
                        float distance = Mathf.Sqrt(Mathf.Pow(Mathf.Max(0f, dx), 2f) + Mathf.Pow(Mathf.Max(0f, dy), 2f)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - 16f;
                        // The plate gets a one-pixel antialiased edge: at distance -0.5 alpha is
                        // 1, and at 0 it is 0.5. The shadow keeps alpha 1 inside and falls off as
                        // exp(-d²/24), so at the texture edge (d = 8) it is about 0.07.
                        float alpha = shadow ? Mathf.Exp(-Mathf.Pow(Mathf.Max(0f, distance), 2f) / 24f) : Mathf.Clamp01(0.5f - distance);
                        pixels[y * 128 + x] = new Color(1f, 1f, 1f, alpha);
                    }
                }
                texture.SetPixels(pixels);
                texture.Apply();
                // Slice borders are 32 for the wider shadow falloff and 16 for the plate radius.
                var sprite = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, Vector4.one * (shadow ? 32 : 16));
                if (shadow) buttonShadow = sprite;
                else buttonPlate = sprite;
                if (!shadow)
                {
                    // Each half copies the plate and paints the opposite half opaque. For example,
                    // the left sprite keeps rounded left corners but has square corners at x >=
                    // 64, so two halves placed side by side read as one pill.
                    foreach (bool left in new[] { true, false })
                    {
                        var halfTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                        halfTexture.wrapMode = TextureWrapMode.Clamp;
                        var halfPixels = (Color[])pixels.Clone();
                        for (int y = 0; y < 128; y++)
                            for (int x = 0; x < 128; x++)
                                if (left ? x >= 64 : x < 64) halfPixels[y * 128 + x] = Color.white;
                        halfTexture.SetPixels(halfPixels);
                        halfTexture.Apply();
                        var halfSprite = Sprite.Create(halfTexture, new UnityEngine.Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, Vector4.one * 16f);
                        if (left) buttonLeft = halfSprite;
                        else buttonRight = halfSprite;
                    }
                }
            }

            // A 1-pixel-high strip whose alpha is sin(π·i/127)³. It is 0 at both ends and near 1
            // in the middle (i = 64), giving a streak that is soft at both edges for Sheen.
            var sheenTexture = new Texture2D(128, 1, TextureFormat.RGBA32, false);
            sheenTexture.wrapMode = TextureWrapMode.Clamp;
            buttonSheen = sheenTexture;
            var sheenPixels = new Color[128];
            for (int i = 0; i < sheenPixels.Length; i++)
                sheenPixels[i] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Sin(i / 127f * Mathf.PI), 3f));
            buttonSheen.SetPixels(sheenPixels);
            buttonSheen.Apply();
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's top-left corner and y is negated, so y counts
        /// downward. For example, y = 20 places the top edge 20 units below the parent's top edge.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name, float x = 0f, float y = 0f, float w = 100f, float h = 40f)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        /// <summary>
        /// Insets behave like margins: offsetMax is negated so positive right and top values move
        /// inward, keeping the rect inside the parent at the given distances.
        /// </summary>
        public static void Stretch(RectTransform rect, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        public static Image Box(Transform parent, string name, float x, float y, float w, float h, Color color, bool round = true)
        {
            var image = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            image.color = color;
            // With round false the Image has no sprite and draws a plain rectangle in the given
            // color.
            if (round)
            {
                image.sprite = rounded;
                image.type = Image.Type.Sliced;
            }
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string value, float x, float y, float w, float h, float size = 20f, Color? color = null, bool bold = false, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            // Any text under an OperatorUi ancestor is raised to at least
            // OperatorUi.MinimumFontSize, including button and input labels built through this
            // method.
            if (parent.GetComponentInParent<OperatorUi>()) size = Mathf.Max(OperatorUi.MinimumFontSize, size);
            var text = Rect(parent, "Text", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = Font;
            text.text = value;
            text.fontSize = size;
            text.color = color ?? Ink;
            text.alignment = align;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            // Not being a raycast target lets clicks fall through to the button or hit area
            // underneath; rich text is off so markup in values shows literally.
            text.raycastTarget = false;
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        public static Button Button(Transform parent, string value, float x, float y, float w, float h, Action action, bool primary = false, bool danger = false)
        {
            bool operatorStyle = parent.GetComponentInParent<OperatorUi>();
            // Operator heights snap to three sizes. For example, 60 becomes 54, 48 becomes 44, and
            // anything under 40, even 30, becomes 36; the snapped h then drives the face, label
            // and font size below.
            if (operatorStyle) h = h >= 54f ? 54 : h >= 40f ? 44 : 36;
            // In operator style the hit area is transparent and unrounded, and the visible layers
            // are children of a separate visual rect.
            var hitArea = Box(parent, value, x, y, w, h, operatorStyle ? Color.clear : primary ? Orange : Panel, !operatorStyle);
            var face = hitArea;
            RectTransform visual = null;
            Image ambient = null;
            if (operatorStyle)
            {
                visual = Rect(hitArea.transform, "Button visual", 0f, 0f, w, h);
                // The visual is centred in the hit area with a centre pivot, so anything done to
                // it is applied around the button's middle while the clickable area stays put.
                visual.anchorMin = visual.anchorMax = visual.pivot = new Vector2(0.5f, 0.5f);
                visual.anchoredPosition = Vector2.zero;
                // The shadow reaches 8 units past each side, 5 above and 11 below the face,
                // because the rect is offset by (-8, -5) and is 16 larger in both directions.
                ambient = Box(visual, "Ambient shadow", -8f, -5f, w + 16f, h + 16f, primary ? new Color(0.8f, 0.25f, 0.1f, 0.11f) : new Color(0.35f, 0.18f, 0.1f, 0.11f), true);
                ambient.sprite = buttonShadow;
                ambient.raycastTarget = false;
                face = Box(visual, "Button face", 0f, 0f, w, h, primary ? Orange : Hex(danger ? "FFE9E3" : "FFE5D1"), true);
                face.sprite = buttonPlate;
                // Only the hit area takes raycasts; the face is just the tint target assigned
                // below.
                face.raycastTarget = false;
            }
            else
            {
                Elevate(face);
                Box(face.transform, "Top highlight", 10f, 1f, w - 20f, 1f, new Color(1f, 1f, 1f, 0.55f), false).raycastTarget = false;
            }
            var button = hitArea.gameObject.AddComponent<Button>();
            // These colors tint targetGraphic multiplicatively, so pressed and disabled states
            // darken or fade the face's own color.
            var colors = button.colors;
            colors.highlightedColor = primary ? new Color(1f, 0.98f, 0.96f, 1f) : Hex("FFF4EB");
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = primary ? new Color(0.95f, 0.88f, 0.82f, 1f) : Hex("F5E1D2");
            colors.disabledColor = operatorStyle ? Hex("E8E4E0") : new Color(1f, 1f, 1f, 0.58f);
            colors.fadeDuration = 0.1f;
            button.colors = colors;
            button.targetGraphic = face;
            // Font size follows the snapped height. Operator style uses 20, 18 or 16 for 54, 44 or
            // 36. Otherwise, h = 40 gives 14, h = 30 gives 12, and h = 48 gives 17.
            float size = operatorStyle ? (h >= 50f ? 20 : h >= 40f ? 18 : 16) : (h < 35f ? 12 : h < 43f ? 14 : 17);
            // The label is inset 8 on both sides and is bold only for primary operator buttons;
            // Text may still raise size to the operator minimum.
            var label = Text(hitArea.transform, value, 8f, 0f, w - 16f, h, size, primary ? Color.white : danger ? Hex("AF493C") : Ink, operatorStyle && primary, TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            if (operatorStyle)
            {
                // Auto sizing can shrink long labels from the chosen size down to the operator
                // minimum so they fit on one line.
                label.enableAutoSizing = true;
                label.fontSizeMin = OperatorUi.MinimumFontSize;
                label.fontSizeMax = label.fontSize;
            }
            // Sheen is only evaluated inside this branch, so non-operator buttons never get a Mask
            // or sheen child.
            if (operatorStyle) hitArea.gameObject.AddComponent<ButtonMotion>().Initialize(visual, label, face, ambient, Sheen(face));
            // A null action is allowed; the click then does nothing.
            button.onClick.AddListener(() => action?.Invoke());
            return button;
        }

        static RawImage Sheen(Image face)
        {
            // showMaskGraphic keeps the face visible while clipping the sheen to the face sprite's
            // shape.
            face.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            UnityEngine.Rect faceRect = face.rectTransform.rect;
            // The face rect size is already valid here because Rect set sizeDelta on fixed
            // anchors. The strip is 28% of the width and 2.5 times the height, so after the -18°
            // tilt it still spans the face from top to bottom.
            var rect = Rect(face.transform, "Hover sheen", 0f, 0f, faceRect.width * 0.28f, faceRect.height * 2.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.localEulerAngles = new Vector3(0f, 0f, -18f);
            var sheen = rect.gameObject.AddComponent<RawImage>();
            sheen.texture = buttonSheen;
            // A clear color makes the sheen invisible until other code changes it.
            sheen.color = Color.clear;
            sheen.raycastTarget = false;
            return sheen;
        }

        public static Button Navigation(Transform parent, string value, float x, float y, float w, float h, bool selected, Action action)
        {
            // The button tints this same box directly; it has no separate hit area.
            var box = Box(parent, value, x, y, w, h, selected ? Hex("FFF0E5") : Panel, true);
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = box;
            var colors = button.colors;
            colors.highlightedColor = selected ? Color.white : Hex("FAF4EE");
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = Hex("F5E1D2");
            colors.fadeDuration = 0.1f;
            button.colors = colors;
            // The selected marker is a 3-wide orange bar inset 11 from the top and bottom edges.
            if (selected) Box(box.transform, "Selected page", 0f, 11f, 3f, h - 22f, Orange, true).raycastTarget = false;
            // The label starts 18 in to clear the marker and ends 10 before the right edge.
            var label = Text(box.transform, value, 18f, 0f, w - 28f, h, 17f, selected ? Orange : Hex("6E5B51"), selected, TextAlignmentOptions.MidlineLeft);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.enableAutoSizing = true;
            label.fontSizeMin = OperatorUi.MinimumFontSize;
            label.fontSizeMax = 17f;
            button.onClick.AddListener(() => action?.Invoke());
            return button;
        }

        public static Button[] ButtonGroup(Transform parent, string first, string second, float x, float y, float w, float h, float secondWidth, Action firstAction, Action secondAction, int selected = -1, bool primary = false)
        {
            // Group height is snapped to 44 or 36, just as operator buttons are.
            h = h >= 40f ? 44 : 36;
            // A "?" second label makes the second segment a square of side h.
            if (second == "?") secondWidth = h;
            var group = Rect(parent, first + " group", x, y, w, h);
            // The second segment takes the secondWidth it is given and the first takes the rest.
            // For example, with w = 200 and h = 44, "?" gives widths 156 and 44.
            float firstWidth = w - secondWidth;
            var buttons = new Button[2];
            for (int i = 0; i < 2; i++)
            {
                string value = i == 0 ? first : second;
                float width = i == 0 ? firstWidth : secondWidth;
                // primary highlights both segments; otherwise only the segment at index selected
                // is highlighted, and the default -1 highlights neither.
                bool highlighted = primary || selected == i;
                var hitArea = Box(group, value, i == 0 ? 0f : firstWidth, 0f, width, h, Color.clear, false);
                // The first face is widened by half a unit so the two faces overlap at the seam.
                var face = Box(hitArea.transform, "Group face", 0f, 0f, width + (i == 0 ? 0.5f : 0f), h, highlighted ? Orange : Hex("FFF0E4"), true);
                face.sprite = i == 0 ? buttonLeft : buttonRight;
                face.raycastTarget = false;
                var button = hitArea.gameObject.AddComponent<Button>();
                button.targetGraphic = face;
                var colors = button.colors;
                colors.highlightedColor = highlighted ? new Color(1f, 0.98f, 0.96f, 1f) : Hex("FFF3EA");
                colors.selectedColor = colors.highlightedColor;
                colors.pressedColor = highlighted ? new Color(0.95f, 0.88f, 0.82f, 1f) : Hex("F5E1D2");
                colors.disabledColor = Hex("E8E4E0");
                colors.fadeDuration = 0.1f;
                button.colors = colors;
                // Sheen adds a Mask to the face, clipping the streak to its half-rounded shape.
                var sheen = Sheen(face);
                var label = Text(hitArea.transform, value, 8f, 0f, width - 16f, h, h >= 40f ? 18 : 16, highlighted ? Color.white : Ink, highlighted, TextAlignmentOptions.Center);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.enableAutoSizing = true;
                label.fontSizeMin = OperatorUi.MinimumFontSize;
                label.fontSizeMax = label.fontSize;
                // Group segments pass no visual or ambient shadow to ButtonMotion, only the label,
                // face and sheen.
                hitArea.gameObject.AddComponent<ButtonMotion>().Initialize(null, label, face, null, sheen);
                // The action is copied into a variable declared inside the loop. A C# for-loop
                // shares a single i across iterations, so capturing i would make both listeners
                // see its final value.
                Action action = i == 0 ? firstAction : secondAction;
                button.onClick.AddListener(() => action?.Invoke());
                buttons[i] = button;
            }
            // The divider sits on the seam, inset 8 from the top and bottom.
            Box(group, "Group divider", firstWidth, 8f, 1f, h - 16f, primary ? new Color(1f, 1f, 1f, 0.3f) : Hex("E7CDBB"), false).raycastTarget = false;
            Graphic outline = Rect(group, "Closed group outline", 0f, 0f, w, h).gameObject.AddComponent<RoundedOutline>();
            outline.color = primary ? new Color(1f, 1f, 1f, 0.23f) : Hex("E7CDBB");
            outline.raycastTarget = false;
            return buttons;
        }

        public static TMP_InputField Input(Transform parent, string value, string placeholder, float x, float y, float w, float h = 48f, bool multiline = false)
        {
            var box = Box(parent, "Input", x, y, w, h, Field, true);
            // The object stays inactive while TMP_InputField and its children are assigned, and is
            // enabled again only after text is set, so the field's enable-time setup sees a
            // complete configuration.
            box.gameObject.SetActive(false);
            var input = box.gameObject.AddComponent<TMP_InputField>();
            var viewport = Rect(box.transform, "Viewport", 0f, 0f, 100f, 40f);
            // The viewport is inset 12 sideways and 7 vertically, and RectMask2D clips text that
            // scrolls past it.
            Stretch(viewport, 12f, 7f, 12f, 7f);
            viewport.gameObject.AddComponent<RectMask2D>();
            input.textViewport = viewport;
            // The sizes passed here are replaced by the Stretch call that follows; the text then
            // fills the viewport.
            var text = Text(viewport, "", 0f, 0f, w - 24f, h - 14f, 19f, null, false, TextAlignmentOptions.MidlineLeft);
            Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            text.alignment = multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left;
            input.textComponent = text;
            var hint = Text(viewport, placeholder, 0f, 0f, w - 24f, h - 14f, 18f, Muted, false, TextAlignmentOptions.MidlineLeft);
            Stretch(hint.rectTransform, 0f, 0f, 0f, 0f);
            hint.alignment = text.alignment;
            input.placeholder = hint;
            input.fontAsset = Font;
            input.pointSize = 19f;
            input.targetGraphic = box;
            input.customCaretColor = true;
            input.caretColor = Ink;
            input.caretWidth = 2;
            input.caretBlinkRate = 1f;
            input.selectionColor = new Color(Orange.r, Orange.g, Orange.b, 0.22f);
            input.onFocusSelectAll = false;
            var colors = input.colors;
            colors.selectedColor = Hex("FFE5D6");
            colors.highlightedColor = Hex("FFF8F3");
            colors.fadeDuration = 0.08f;
            input.colors = colors;
            input.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            // A null value becomes an empty field.
            input.text = value ?? "";
            box.gameObject.SetActive(true);
            return input;
        }

        public static RawImage Picture(Transform parent, Texture texture, float x, float y, float w, float h)
        {
            if (texture)
            {
                // Fits the texture inside the box without distortion and centres it. For example,
                // a 200x100 texture in a 100x100 box gets scale 0.5 and becomes 100x50, with y
                // moved down by 25. Without a texture the full box is kept.
                float scale = Mathf.Min(w / texture.width, h / texture.height);
                float width = texture.width * scale;
                float height = texture.height * scale;
                x += (w - width) / 2f;
                y += (h - height) / 2f;
                w = width;
                h = height;
            }
            var picture = Rect(parent, "Picture", x, y, w, h).gameObject.AddComponent<RawImage>();
            picture.texture = texture;
            picture.raycastTarget = false;
            return picture;
        }

        public static RectTransform Scroll(Transform parent, float height)
        {
            var root = Rect(parent, "Scroll", 0f, 0f, 100f, 40f);
            Stretch(root, 0f, 0f, 0f, 0f);
            var scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 42f;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.decelerationRate = 0.1f;
            var viewport = Rect(root, "Viewport", 0f, 0f, 100f, 40f);
            // The viewport leaves 18 on the right so the 8-wide scrollbar track does not overlap
            // it.
            Stretch(viewport, 0f, 0f, 18f, 0f);
            Graphic viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.color = Color.clear;
            // A transparent Image that takes raycasts lets drags and wheel input on empty areas
            // reach the ScrollRect.
            viewportImage.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;
            var content = Rect(viewport, "Content", 0f, 0f, 100f, 40f);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            // Content spans the viewport's width and is pinned to its top, so height extends
            // downward.
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, height);
            scroll.content = content;
            var track = Box(root, "Scrollbar", 0f, 0f, 8f, 100f, Hex("F6E8DF"), true);
            track.rectTransform.anchorMin = new Vector2(1f, 0f);
            track.rectTransform.anchorMax = Vector2.one;
            track.rectTransform.pivot = new Vector2(1f, 0.5f);
            track.rectTransform.offsetMin = new Vector2(-8f, 2f);
            track.rectTransform.offsetMax = new Vector2(0f, -2f);
            var handle = Box(track.transform, "Handle", 0f, 0f, 8f, 50f, Hex("DCA48D"), true);
            Stretch(handle.rectTransform, 0f, 0f, 0f, 0f);
            var scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle.rectTransform;
            scrollbar.targetGraphic = handle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;
            // AutoHide shows the scrollbar only when the content is taller than the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }

        public static Image Frame(Transform parent, string name, float x, float y, float w, float h, Color stroke, Color fill, bool elevate = true)
        {
            var frame = Box(parent, name, x, y, w, h, stroke, true);
            if (elevate) Elevate(frame);
            // The surface is inset 1 unit, so the stroke color shows as a 1-unit border around the
            // fill, and the frame receives the raycasts.
            Box(frame.transform, "Surface", 1f, 1f, w - 2f, h - 2f, fill, true).raycastTarget = false;
            return frame;
        }

        public static void Elevate(Graphic surface)
        {
            var shadow = surface.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0.38f, 0.12f, 0.035f, 0.1f);
            // A shadow with a negative y distance is drawn 2 units below the graphic.
            shadow.effectDistance = new Vector2(0f, -2f);
        }

        public static RawImage Portrait(Transform parent, Texture texture, float x, float y, float size)
        {
            var mask = Box(parent, "Portrait mask", x, y, size, size, Color.white, true);
            mask.raycastTarget = false;
            // The hidden rounded mask clips the picture to a rounded square. Because Picture fits
            // rather than fills, a non-square texture is letterboxed inside the mask instead of
            // cropped.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            return Picture(mask.transform, texture, 0f, 0f, size, size);
        }

        public static Slider Slider(Transform parent, string label, float value, float min, float max, float x, float y, float w, Action<float> change)
        {
            var root = Rect(parent, label, x, y, w, 70f);
            var text = Text(root, label + "  " + value.ToString("0.00"), 0f, 0f, w, 30f, 17f, Muted, false, TextAlignmentOptions.MidlineLeft);
            var track = Box(root, "Track", 0f, 42f, w, 6f, Border, true);
            var slider = track.gameObject.AddComponent<Slider>();
            var fill = Box(track.transform, "Fill", 0f, 0f, w, 6f, Orange, true);
            Stretch(fill.rectTransform, 0f, 0f, 0f, 0f);
            slider.fillRect = fill.rectTransform;
            var handle = Box(track.transform, "Handle", 0f, -5f, 16f, 16f, Gold, true);
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = min;
            slider.maxValue = max;
            // Setting the value without notification keeps change and the label update from firing
            // during construction.
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(v =>
            {
                // The label shows two decimals, for example 0.5 as "0.50"; change is called
                // directly, so it must not be null.
                text.text = label + "  " + v.ToString("0.00");
                change(v);
            });
            return slider;
        }

        public static string Missing(string text)
        {
            var missing = new List<string>();
            for (int i = 0; i < text.Length; i++)
            {
                // Walks the string by code point. For a surrogate pair, ConvertToUtf32 returns the
                // combined value and the extra i++ skips the low half; a lone surrogate makes it
                // throw.
                uint code = (uint)char.ConvertToUtf32(text, i);
                if (code > 0xFFFF) i++;
                string character = char.ConvertFromUtf32((int)code);
                if (char.IsWhiteSpace(character, 0)) continue;
                // HasGlyph can add the character to a dynamic atlas, so checking text also
                // preloads it.
                bool found = HasGlyph(Font, (int)code);
                if (!found && Font.fallbackFontAssetTable != null)
                {
                    foreach (var fallback in Font.fallbackFontAssetTable)
                    {
                        if (fallback && HasGlyph(fallback, (int)code))
                        {
                            found = true;
                            break;
                        }
                    }
                }
                // X4 pads to at least four hex digits. For example, 0x41 gives "U+0041" and
                // 0x20000 gives "U+20000".
                if (!found) missing.Add(character + " U+" + code.ToString("X4"));
            }
            // Entries are joined with the ideographic comma; the result is empty when every
            // character is found.
            return string.Join("、", missing);
        }

        static bool HasGlyph(TMP_FontAsset font, int code)
        {
            if (font.HasCharacter(code)) return true;
            // Static atlases are only checked. Dynamic ones first try to rasterize the glyph,
            // which can grow the atlas, before the second lookup.
            if (font.atlasPopulationMode != AtlasPopulationMode.Static)
            {
                uint[] missing;
                font.TryAddCharacters(new[] { (uint)code }, out missing, false);
            }
            return font.HasCharacter(code);
        }

        /// <summary>
        /// Static initializers run in textual order and only call Hex, so the palette is ready
        /// before Initialize or any factory reads it; Text defaults to Ink.
        /// </summary>
        public static readonly Color Ink = Hex("552B23");
        public static readonly Color Muted = Hex("9B7368");
        public static readonly Color Orange = Hex("EE4D2D");
        public static readonly Color Gold = Hex("B67828");
        public static readonly Color Panel = Hex("FFFFFF");
        public static readonly Color Field = Hex("FFF1E8");
        public static readonly Color Border = Hex("F1DCD1");
    }
}
