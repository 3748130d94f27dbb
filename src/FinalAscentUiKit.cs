/*
 * Builds styled uGUI and TextMeshPro widgets in code from one shared palette: labels, whole-number
 * fields, tick boxes, sliders, dropdowns, framed boxes and buttons. SampleScene and Sample look up
 * the game's font, checkmark, card and border sprites and store them in static fields. Every
 * builder reads those fields when it runs, so widgets built before sampling get the fallbacks:
 * TextMeshPro's default font, a tick drawn from bars, and flat boxes with no outline. Node, Place,
 * Stretch and Box are the layout steps the composite builders share. Tint supplies the common
 * hover and press colours, and PutOnTop raises a canvas above the other canvases.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    // Every little widget this mod builds, in one place, so they all look the same: one palette,
    // the game's own font, checkmark and card sprites where they can be found, Ink for words and
    // Blue for what can be pressed, slid or ticked.
    internal static class FinalAscentUiKit
    {
        /// <summary>
        /// Navy frames fields through Edge and tints the sampled border in Outline; Ink and InkDim
        /// colour text and the dropdown arrow.
        /// </summary>
        internal static readonly Color Navy = new Color(0.14f, 0.19f, 0.50f);
        internal static readonly Color Ink = new Color(0.07f, 0.07f, 0.08f);
        internal static readonly Color InkDim = new Color(0.47f, 0.47f, 0.49f);
        /// <summary>
        /// Card is the face of the slider knob.
        /// </summary>
        internal static readonly Color Card = new Color(0.945f, 0.937f, 0.915f);
        internal static readonly Color Band = new Color(0.32f, 0.50f, 1.00f);
        internal static readonly Color Blue = new Color(0.19f, 0.29f, 0.98f);
        internal static readonly Color Accent = new Color(0.80f, 0.11f, 0.13f);
        internal static readonly Color Orange = new Color(1.00f, 0.48f, 0.06f);
        // The builder mode's title colour (guess: a green as deep as Accent's red).
        internal static readonly Color Green = new Color(0.13f, 0.62f, 0.25f);
        internal static readonly Color Chalk = new Color(0.96f, 0.96f, 0.97f);
        internal static readonly Color ChalkDim = new Color(0.72f, 0.72f, 0.75f);
        /// <summary>
        /// Inset fills the input, tick box and dropdown backgrounds; InsetOff is the darker slider
        /// track that shows behind the blue fill.
        /// </summary>
        internal static readonly Color Inset = new Color(0.868f, 0.860f, 0.845f);
        internal static readonly Color InsetOff = new Color(0.76f, 0.752f, 0.74f);
        internal static readonly Color Rule = new Color(0.07f, 0.07f, 0.08f, 0.20f);
        /// <summary>
        /// Hover and Press are never painted directly: Tint puts them in a ColorBlock, which
        /// multiplies them into the target graphic's own colour.
        /// </summary>
        internal static readonly Color Hover = new Color(0.90f, 0.92f, 1.00f);
        internal static readonly Color Press = new Color(0.78f, 0.82f, 0.95f);

        /// <summary>
        /// The label font, filled by SampleScene or Sample; while it is null, labels keep
        /// TextMeshPro's default font.
        /// </summary>
        internal static TMP_FontAsset Font;

        // The material that goes with Font.
        internal static Material FontMaterial;

        // PEAK's menu face, once it has been found among the loaded font assets.
        private static TMP_FontAsset _peakFont;
        /// <summary>
        /// Time of the last scan; starting at -10 lets the very first call scan at once, since
        /// unscaledTime is never negative.
        /// </summary>
        private static float _peakLooked = -10f;

        // Sprites, from the game, falling back to none.
        internal static Sprite CardSprite;         // the pass's Panel image
        internal static Sprite BorderSprite;       // the pass's Border image
        internal static Sprite CheckSprite;        // a checkmark sprite, when the game has one

        // Remembers that the label font came from the scene, so the pass's own can be preferred later.
        private static bool _fromScene;

        // The highest sorting order the kit hands out, and the gap it leaves above other canvases.
        private const int Roof = 29900;
        private const int Step = 10;

        /// <summary>
        /// Drop names its arrow child with this constant.
        /// </summary>
        internal const string DropArrowName = "Arrow";
        private static Sprite _dropArrow;

        /// <summary>
        /// Returns the cached menu font once one has been found, otherwise Font, which may still be
        /// null. Example: a miss at unscaledTime 3 means every call before 5 returns Font without
        /// scanning again.
        /// </summary>
        internal static TMP_FontAsset PeakFont()
        {
            // Scan only until the font is found, and at most every two seconds until then.
            if (_peakFont != null)
            {
                return _peakFont;
            }

            if (Time.unscaledTime - _peakLooked >= 2f)
            {
                _peakLooked = Time.unscaledTime;
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, so a
                // font that is loaded but not yet shown still counts; the first name that starts
                // with the prefix wins.
                foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (candidate != null && candidate.name.StartsWith("DarumaDropOne"))
                    {
                        _peakFont = candidate;
                        Plugin.Log.LogInfo("[FinalAscent] PEAK font found: '" + candidate.name + "'.");
                        break;
                    }
                }
            }

            return _peakFont != null ? _peakFont : Font;
        }

        // Findable at the moment this runs, whichever scene that is.
        private static Sprite FindSprite(params string[] names)
        {
            var all = Resources.FindObjectsOfTypeAll<Sprite>();
            foreach (var name in names)
            {
                foreach (var candidate in all)
                {
                    if (candidate != null && candidate.name == name)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gathers what the loaded scene offers before any pass has been seen. The checkmark is
        /// looked up only if it is still missing. A font is taken only if none is set yet,
        /// preferring PeakFont and otherwise using the first active TMP_Text found. Either way the
        /// font is marked as coming from the scene, so Sample will replace it.
        /// </summary>
        internal static void SampleScene()
        {
            if (CheckSprite == null)
            {
                CheckSprite = FindSprite(new[] { "UICheckMark", "Check" });
            }

            if (Font != null)
            {
                return;
            }

            // Font is null at this point, so PeakFont returns either the real menu font or null.
            var canonical = PeakFont();
            if (canonical != null)
            {
                Font = canonical;
                FontMaterial = canonical.material;
                _fromScene = true;
                return;
            }

            // Inactive texts are skipped, and because the search is unsorted, no particular active
            // text is guaranteed to be picked first.
            foreach (var text in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            {
                if (text != null && text.font != null && text.gameObject.activeInHierarchy)
                {
                    Font = text.font;
                    FontMaterial = text.fontSharedMaterial;
                    _fromScene = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Takes the font and sprites from a BoardingPass. The font is replaced when either part is
        /// missing or came from the scene, and it is then marked as not from the scene, so later
        /// passes keep the first pass's font. The sprites are read only while CardSprite is still
        /// null.
        /// </summary>
        internal static void Sample(BoardingPass pass)
        {
            if (pass == null)
            {
                return;
            }

            if (Font == null || FontMaterial == null || _fromScene)
            {
                // Prefer the pass's own title text component.
                var sample = pass.ascentTitle != null
                    ? pass.ascentTitle
                    : pass.GetComponentInChildren<TMP_Text>(true);
                // If the pass has no text at all, the old font stays, along with its from-scene
                // mark.
                if (sample != null)
                {
                    Font = sample.font;
                    FontMaterial = sample.fontSharedMaterial;
                    _fromScene = false;
                }
            }

            // If the pass has no Panel child, CardSprite stays null and this block runs again on
            // the next pass.
            if (CardSprite == null)
            {
                CardSprite = SpriteOfChild(pass.transform, "Panel");
                BorderSprite = SpriteOfChild(pass.transform, "Border");

                // The checkmark is looked up again even if SampleScene already found one, so the
                // log line reports the sprite actually in use.
                CheckSprite = FindSprite(new[] { "UICheckMark", "Check" });
                Plugin.Log.LogInfo("[FinalAscent] Checkmark: " + (CheckSprite != null
                    ? "'" + CheckSprite.name + "' from the game."
                    : "none found, drawn instead."));
            }
        }

        /// <summary>
        /// Transform.Find searches the direct children or follows a slash path; a missing child or
        /// Image gives null.
        /// </summary>
        private static Sprite SpriteOfChild(Transform root, string name)
        {
            var child = root.Find(name);
            var image = child != null ? child.GetComponent<Image>() : null;
            return image != null ? image.sprite : null;
        }

        /// <summary>
        /// Normal white leaves the face colour unchanged, Hover and Press multiply it, and a
        /// disabled control keeps its colour at 60% alpha.
        /// </summary>
        internal static ColorBlock Tint()
        {
            var block = ColorBlock.defaultColorBlock;
            block.normalColor = Color.white;
            block.highlightedColor = Hover;
            block.selectedColor = Hover;
            block.pressedColor = Press;
            block.disabledColor = new Color(1f, 1f, 1f, 0.6f);
            block.fadeDuration = 0.08f;
            return block;
        }

        // Puts the canvas one Step above the highest other active canvas below the roof,
        // never past Roof itself. The tip canvas is not counted.
        internal static void PutOnTop(Canvas mine)
        {
            if (mine == null)
            {
                return;
            }

            var highest = 0;
            foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                // Canvases at zero or below, and those at Roof - Step or higher, are ignored, so a
                // canvas already near the roof cannot push this one past it. Example: other
                // canvases at 0, 5 and 100 give 110; with none above zero the result is 10.
                if (canvas != null && canvas != mine && canvas.isActiveAndEnabled
                    && !FinalAscentTipBox.IsTip(canvas)
                    && canvas.sortingOrder > highest && canvas.sortingOrder < Roof - Step)
                {
                    highest = canvas.sortingOrder;
                }
            }

            // highest is at most Roof - Step - 1, so the result here is at most 29899.
            mine.sortingOrder = Mathf.Min(highest + Step, Roof);
        }

        internal static RectTransform Rect(GameObject go)
        {
            return go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
        }

        /// <summary>
        /// Every widget part starts here. SetParent with worldPositionStays false keeps the local
        /// values, so the anchor settings that follow are relative to the parent.
        /// </summary>
        internal static GameObject Node(string name, Transform parent)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            return node;
        }

        // Centred on the parent, offset by x and y, sized w by h.
        internal static RectTransform Place(GameObject go, float x, float y, float w, float h)
        {
            var rect = Rect(go);
            var centre = new Vector2(0.5f, 0.5f);
            rect.anchorMax = centre;
            rect.anchorMin = centre;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, y);
            // With both anchors at the centre, sizeDelta is the actual size.
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        // Fills the parent, inset by the given margins.
        internal static RectTransform Stretch(GameObject go, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            var rect = Rect(go);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            // offsetMax is measured from the top-right corner, so right and top are negated to
            // move inward. Stretch(go, 10) leaves a 10-unit gap on the left only.
            rect.offsetMax = new Vector2(-right, -top);
            return rect;
        }

        // A flat fill; a sprite is only used when it can be sliced.
        internal static Image Box(GameObject go, Color color, Sprite sprite = null)
        {
            var image = go.AddComponent<Image>();
            image.color = color;
            // A sprite without border data is dropped rather than stretched whole, and the fill
            // stays flat in the given colour.
            if (sprite != null && sprite.border != Vector4.zero)
            {
                image.sprite = sprite;
                image.type = Image.Type.Sliced;
            }

            return image;
        }

        /// <summary>
        /// Labels ignore raycasts so clicks reach the control behind them, and they wrap by
        /// default. Without Font the TextMeshPro default font is kept; without FontMaterial the
        /// font's own material is used.
        /// </summary>
        internal static TextMeshProUGUI Label(Transform parent, string text, float size, TextAlignmentOptions align, Color color)
        {
            var label = Node("Label", parent).AddComponent<TextMeshProUGUI>();
            if (Font != null)
            {
                label.font = Font;
                label.fontSharedMaterial = FontMaterial != null ? FontMaterial : Font.material;
            }

            label.text = text;
            label.fontSize = size;
            label.alignment = align;
            label.color = color;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            return label;
        }

        // A boxed whole-number field.
        internal static TMP_InputField Input(Transform parent, float x, float y, float w, float h)
        {
            var root = Node("Input", parent);
            Place(root, x, y, w, h);
            Box(root, Inset);
            Edge(root.transform, 4f);

            var area = Node("TextArea", root.transform);
            // The text area is inset 16 units left and right and 6 units top and bottom;
            // RectMask2D clips any text that scrolls past it.
            var viewport = Stretch(area, 16f, 6f, 16f, 6f);
            area.AddComponent<RectMask2D>();
            // Text height is 52% of the field height, and pointSize is set to match: 52 for a
            // 100-unit field.
            var text = Label(area.transform, "", h * 0.52f, TextAlignmentOptions.Left, Ink);
            Stretch(text.gameObject);

            var field = root.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = text;
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Nine characters are enough for 999999999, which fits in an int.
            field.characterLimit = 9;
            field.pointSize = h * 0.52f;
            field.targetGraphic = root.GetComponent<Image>();
            field.caretWidth = 5;
            field.caretBlinkRate = 0.6f;
            // The built-in caret is drawn fully transparent; FinalAscentCaret is given Accent
            // further down.
            field.caretColor = new Color(0f, 0f, 0f, 0f);
            field.customCaretColor = true;
            FinalAscentClickSound.Attach(root);

            var colors = ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            // These tints multiply the Inset fill, so values above one lighten it when the field
            // is hovered, selected or pressed.
            colors.highlightedColor = new Color(1.05f, 1.05f, 1.1f, 1f);
            colors.selectedColor = new Color(1.25f, 1.25f, 1.45f, 1f);
            colors.pressedColor = new Color(1.25f, 1.25f, 1.45f, 1f);
            colors.fadeDuration = 0.05f;
            field.colors = colors;
            field.selectionColor = new Color(Blue.r, Blue.g, Blue.b, 0.35f);
            FinalAscentCaret.Attach(field, Accent);
            return field;
        }

        // A tick box with its caption to the right; starts ticked.
        internal static Toggle Check(Transform parent, float x, float y, float w, float h, string caption, float fontSize, Color? ink = null)
        {
            var root = Node("Toggle", parent);
            Place(root, x, y, w, h);
            // A transparent fill with raycastTarget on makes the whole row clickable, caption
            // included.
            Box(root, new Color(1f, 1f, 1f, 0f)).raycastTarget = true;

            // The box side is 72% of h, and the box's left edge sits 2 units in from the row's.
            // Example: w 300 and h 40 give a side of 28.8 and x -133.6, and the caption starts
            // side + 18 = 46.8 units from the left.
            var side = h * 0.72f;
            var box = Node("Box", root.transform);
            Place(box, -w * 0.5f + side * 0.5f + 2f, 0f, side, side);
            var boxImage = Box(box, Inset);
            Edge(box.transform, 4f);
            // Tick names its result Mark under Box, which is the path SetCheck looks for.
            var mark = Tick(box.transform, side);

            Stretch(Label(root.transform, caption, fontSize, TextAlignmentOptions.Left, ink ?? Ink).gameObject, side + 18f);

            var toggle = root.AddComponent<Toggle>();
            toggle.targetGraphic = boxImage;
            toggle.colors = Tint();
            // isOn is set before the listener exists, so the mark is synced by hand after the
            // listener is added.
            toggle.isOn = true;
            FinalAscentClickSound.Attach(root);
            // The mark is shown through this listener rather than through Toggle.graphic, so any
            // change to isOn that skips notification must set the mark itself.
            toggle.onValueChanged.AddListener(on => mark.SetActive(on));
            mark.SetActive(toggle.isOn);
            return toggle;
        }

        /// <summary>
        /// SetIsOnWithoutNotify does not fire onValueChanged, so the mark is shown or hidden
        /// directly here.
        /// </summary>
        internal static void SetCheck(Toggle toggle, bool on)
        {
            if (toggle == null)
            {
                return;
            }

            toggle.SetIsOnWithoutNotify(on);
            var mark = toggle.transform.Find("Box/Mark");
            if (mark != null)
            {
                mark.gameObject.SetActive(on);
            }
        }

        // The game's checkmark when there is one, otherwise a tick drawn from two bars.
        private static GameObject Tick(Transform box, float side)
        {
            // The sprite mark is inset 12% of the side on each edge and keeps its aspect ratio.
            if (CheckSprite != null)
            {
                var sprited = Node("Mark", box);
                Stretch(sprited, side * 0.12f, side * 0.12f, side * 0.12f, side * 0.12f);
                var image = sprited.AddComponent<Image>();
                image.sprite = CheckSprite;
                image.color = Blue;
                image.preserveAspect = true;
                image.raycastTarget = false;
                return sprited;
            }

            var drawn = Node("Mark", box);
            var rect = Stretch(drawn);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // Bars are 14% of the side thick, but never thinner than 3 units.
            var thickness = Mathf.Max(3f, side * 0.14f);
            // Points are fractions of the side, measured from the box centre. The short arm runs
            // down-right from start to corner and the long arm up-right to end. For a side of
            // 28.8: start (-8.6, 0.6), corner (-2.3, -6.3), end (9.2, 7.5).
            var start = new Vector2(-0.3f, 0.02f) * side;
            var corner = new Vector2(-0.08f, -0.22f) * side;
            var end = new Vector2(0.32f, 0.26f) * side;
            Arm(drawn.transform, "Short", start, corner, thickness);
            Arm(drawn.transform, "Long", corner, end, thickness);
            return drawn;
        }

        /// <summary>
        /// Draws one bar centred between the two points and rotated to their direction. The short
        /// arm's direction (0.22, -0.24) gives about -47.5 degrees and the long arm's (0.40, 0.48)
        /// about 50.2. Adding half the thickness to the length makes the arms overlap at the
        /// corner, so no gap shows.
        /// </summary>
        private static void Arm(Transform parent, string name, Vector2 from, Vector2 to, float thickness)
        {
            var arm = Node(name, parent);
            var along = to - from;
            var middle = (from + to) * 0.5f;
            Place(arm, middle.x, middle.y, along.magnitude + thickness * 0.5f, thickness).localRotation =
                Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
            Box(arm, Blue).raycastTarget = false;
        }

        /// <summary>
        /// Builds a horizontal Slider from its parts; its range and value stay at the Slider
        /// defaults for the caller to set.
        /// </summary>
        internal static Slider Slide(Transform parent, float x, float y, float w, float h)
        {
            var root = Node("Slider", parent);
            Place(root, x, y, w, h);
            // Track and fill are inset 32% of h at top and bottom, which leaves a bar 36% of h
            // thick.
            var margin = h * 0.32f;

            var background = Node("Background", root.transform);
            Stretch(background, 0f, margin, 0f, margin);
            Box(background, InsetOff);

            var fillArea = Node("Fill Area", root.transform);
            Stretch(fillArea, 0f, margin, 0f, margin);
            var fill = Node("Fill", fillArea.transform);
            var fillRect = Rect(fill);
            fillRect.anchorMin = Vector2.zero;
            // The fill starts with zero width; the Slider moves its right anchor to the current
            // value.
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            Box(fill, Blue);

            var handleArea = Node("Handle Slide Area", root.transform);
            // The handle area is inset by 0.4h, half the knob's 0.8h width. The knob centre
            // travels only that area, so the knob's edges stop at the slider's ends.
            Stretch(handleArea, h * 0.4f, 0f, h * 0.4f, 0f);
            var handle = Node("Handle", handleArea.transform);
            var handleRect = Rect(handle);
            // The Slider sets both x anchors of the handle from the value, and the height follows
            // the handle area.
            handleRect.anchorMin = new Vector2(0f, 0f);
            handleRect.anchorMax = new Vector2(0f, 1f);
            handleRect.sizeDelta = new Vector2(h * 0.8f, 0f);
            var knob = Box(handle, Card);

            var slider = root.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = knob;
            slider.direction = Slider.Direction.LeftToRight;
            slider.colors = Tint();
            FinalAscentClickSound.Attach(root);
            return slider;
        }

        // A small downward triangle, built once and kept.
        internal static Sprite DropArrowSprite()
        {
            if (_dropArrow != null)
            {
                return _dropArrow;
            }

            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // DontSave includes DontUnloadUnusedAsset, so the cached texture and sprite survive
            // unused-asset unloading.
            texture.hideFlags = HideFlags.DontSave;

            var pixels = new Color32[32 * 32];
            for (var row = 0; row < 32; row++)
            {
                // v runs from 0 at the bottom texture row to 1 at the top. The half-width grows
                // from 0 at v 0.24 to 0.42 at v 0.76, so the wide end is at the top and the point
                // is at the bottom.
                var v = (row + 0.5f) / 32f;
                var halfWidth = Mathf.InverseLerp(0.24f, 0.76f, v) * 0.42f;
                for (var column = 0; column < 32; column++)
                {
                    var distance = Mathf.Abs((column + 0.5f) / 32f - 0.5f);
                    // Each factor is a soft edge about one pixel wide: first the slanted sides,
                    // then the top and bottom cuts. Example: row 16 (v 0.516) has a half-width of
                    // 0.223. Column 16 is 0.016 from the centre and fully opaque, while column 22
                    // is 0.203 away and gets alpha of about 0.63.
                    var alpha = Mathf.Clamp01((halfWidth - distance) * 32f)
                        * Mathf.Clamp01((0.76f - v) * 32f + 0.5f)
                        * Mathf.Clamp01((v - 0.24f) * 32f + 0.5f);
                    // Pixels are white so that an Image colour, such as InkDim in Drop, tints the
                    // arrow.
                    pixels[row * 32 + column] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            _dropArrow = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            _dropArrow.hideFlags = HideFlags.DontSave;
            return _dropArrow;
        }

        /// <summary>
        /// Builds a TMP_Dropdown with the hierarchy it needs: a caption, an arrow, and an inactive
        /// Template that holds a scrolling list with one Item toggle as the pattern for each
        /// option.
        /// </summary>
        internal static TMP_Dropdown Drop(Transform parent, float x, float y, float w, float h)
        {
            var root = Node("Dropdown", parent);
            Place(root, x, y, w, h);
            Box(root, Inset);
            Edge(root.transform, 4f);

            var caption = Label(root.transform, "", h * 0.48f, TextAlignmentOptions.Left, Ink);
            // The caption leaves 30 units on the right for the arrow, which sits 12 units in from
            // the right edge and is 0.3h square.
            Stretch(caption.gameObject, 14f, 0f, 30f, 0f);

            var arrow = Node(DropArrowName, root.transform);
            var arrowRect = Rect(arrow);
            var rightMiddle = new Vector2(1f, 0.5f);
            arrowRect.anchorMax = rightMiddle;
            arrowRect.anchorMin = rightMiddle;
            arrowRect.pivot = new Vector2(1f, 0.5f);
            arrowRect.anchoredPosition = new Vector2(-12f, 0f);
            arrowRect.sizeDelta = new Vector2(h * 0.3f, h * 0.3f);
            var arrowImage = arrow.AddComponent<Image>();
            arrowImage.sprite = DropArrowSprite();
            arrowImage.color = InkDim;
            arrowImage.raycastTarget = false;

            var template = Node("Template", root.transform);
            var templateRect = Rect(template);
            templateRect.anchorMin = new Vector2(0f, 0f);
            templateRect.anchorMax = new Vector2(1f, 0f);
            // Anchored to the bottom edge with a top pivot, the 230-unit list hangs below the
            // field, its top 2 units above the field's bottom edge.
            templateRect.pivot = new Vector2(0.5f, 1f);
            templateRect.anchoredPosition = new Vector2(0f, 2f);
            templateRect.sizeDelta = new Vector2(0f, 230f);
            Box(template, Inset);
            Outline(template.transform, 0f, 0f);

            var viewport = Node("Viewport", template.transform);
            var viewportRect = Stretch(viewport, 4f, 4f, 4f, 4f);
            viewportRect.pivot = new Vector2(0f, 1f);
            viewport.AddComponent<Image>().color = Color.white;
            // The white Image only defines the clipping area; with showMaskGraphic false it is not
            // drawn.
            viewport.AddComponent<Mask>().showMaskGraphic = false;

            var content = Node("Content", viewport.transform);
            var contentRect = Rect(content);
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            // Content is anchored to the top of the viewport and is one item tall, h.
            contentRect.sizeDelta = new Vector2(0f, h);

            var item = Node("Item", content.transform);
            var itemRect = Rect(item);
            itemRect.anchorMin = new Vector2(0f, 0.5f);
            itemRect.anchorMax = new Vector2(1f, 0.5f);
            itemRect.pivot = new Vector2(0.5f, 0.5f);
            itemRect.sizeDelta = new Vector2(0f, h);

            var itemBackground = Node("Item Background", item.transform);
            Stretch(itemBackground);
            Box(itemBackground, Color.white);

            var itemCheckmark = Node("Item Checkmark", item.transform);
            var checkRect = Rect(itemCheckmark);
            checkRect.anchorMin = Vector2.zero;
            checkRect.anchorMax = new Vector2(0f, 1f);
            checkRect.pivot = new Vector2(0f, 0.5f);
            // A 6-unit Blue bar along the item's left edge serves as the toggle's graphic and
            // marks the chosen option.
            checkRect.sizeDelta = new Vector2(6f, 0f);
            checkRect.anchoredPosition = Vector2.zero;
            Box(itemCheckmark, Blue);

            var itemLabel = Label(item.transform, "Option", h * 0.46f, TextAlignmentOptions.Left, Ink);
            // The label starts 18 units in, which clears the bar.
            Stretch(itemLabel.gameObject, 18f, 0f, 8f, 0f);

            var itemToggle = item.AddComponent<Toggle>();
            itemToggle.targetGraphic = itemBackground.GetComponent<Image>();
            itemToggle.graphic = itemCheckmark.GetComponent<Image>();
            var itemColors = ColorBlock.defaultColorBlock;
            // Item backgrounds are transparent at rest and take a faint Blue wash on hover,
            // selection and press.
            itemColors.normalColor = new Color(1f, 1f, 1f, 0f);
            itemColors.highlightedColor = new Color(Blue.r, Blue.g, Blue.b, 0.2f);
            itemColors.selectedColor = new Color(Blue.r, Blue.g, Blue.b, 0.12f);
            itemColors.pressedColor = new Color(Blue.r, Blue.g, Blue.b, 0.34f);
            itemColors.fadeDuration = 0.08f;
            itemToggle.colors = itemColors;
            FinalAscentClickSound.Attach(item);

            var scroll = template.AddComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewportRect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
            // The template is kept inactive; what the dropdown shows are copies of it, not the
            // template itself.
            template.SetActive(false);

            var dropdown = root.AddComponent<TMP_Dropdown>();
            dropdown.targetGraphic = root.GetComponent<Image>();
            dropdown.colors = Tint();
            dropdown.template = templateRect;
            dropdown.captionText = caption;
            dropdown.itemText = itemLabel;
            FinalAscentClickSound.Attach(root);
            return dropdown;
        }

        // A thin Navy frame on all four sides of the parent.
        internal static void Edge(Transform parent, float thickness = 4f)
        {
            var color = new Color(Navy.r, Navy.g, Navy.b, 0.85f);
            Bar(parent, color, thickness, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.up);
            Bar(parent, color, thickness, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero);
            Bar(parent, color, thickness, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero);
            Bar(parent, color, thickness, new Vector2(1f, 0f), new Vector2(1f, 1f), Vector2.right);
        }

        /// <summary>
        /// Bars are centred on their edge, so half of each lies outside the parent. A bar whose
        /// anchors share a y value runs along the top or bottom with a height of thickness. Any
        /// other bar runs up a side with a width of thickness, and its length comes from the
        /// stretched anchors.
        /// </summary>
        private static void Bar(Transform parent, Color color, float thickness, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot)
        {
            var bar = Node("Edge", parent);
            var rect = Rect(bar);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            var horizontal = Mathf.Approximately(anchorMin.y, anchorMax.y);
            rect.sizeDelta = horizontal ? new Vector2(0f, thickness) : new Vector2(thickness, 0f);
            rect.anchoredPosition = Vector2.zero;
            var image = bar.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
        }

        // The game's sketched border, when it has been sampled and can be sliced.
        internal static void Outline(Transform parent, float w = 0f, float h = 0f)
        {
            // Without a sampled, sliceable border nothing is added, so a widget built before
            // Sample gets no outline.
            if (BorderSprite == null || BorderSprite.border == Vector4.zero)
            {
                return;
            }

            var outline = Node("Outline", parent);
            // A size is used only when both w and h are positive; otherwise the outline fills the
            // parent, as it does for Drop's template.
            if (w > 0f && h > 0f)
            {
                Place(outline, 0f, 0f, w, h);
            }
            else
            {
                Stretch(outline);
            }

            var image = Box(outline, Navy, BorderSprite);
            // Only the sliced frame is drawn, tinted Navy, and its centre stays empty.
            image.fillCenter = false;
            image.raycastTarget = false;
        }

        /// <summary>
        /// The face colour fills the button, drawn on CardSprite when that sprite can be sliced.
        /// The caption fills the whole button and is centred, and Tint's colours multiply the face.
        /// </summary>
        internal static Button Push(Transform parent, float x, float y, float w, float h, string caption, Color face, Color ink, float fontSize)
        {
            var root = Node("Button", parent);
            Place(root, x, y, w, h);
            var background = Box(root, face, CardSprite);
            Stretch(Label(root.transform, caption, fontSize, TextAlignmentOptions.Center, ink).gameObject);
            var button = root.AddComponent<Button>();
            button.targetGraphic = background;
            button.colors = Tint();
            FinalAscentClickSound.Attach(root);
            return button;
        }
    }
}
