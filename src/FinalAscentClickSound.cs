using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// Plays the game's own menu click on clicks of the mod's screens,
    /// which are built from plain Unity selectables the game never sounds.
    /// </summary>
    internal sealed class FinalAscentClickSound : MonoBehaviour, IPointerClickHandler
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>How loud the click plays.</summary>
        private static float _volume = Volume;

        /// <summary>
        /// Which game sound the borrowed click is, once one has been found.
        /// </summary>
        private static SFX_Instance _click;

        /// <summary>
        /// When the search last ran, so it is not repeated every frame while
        /// no sound is found.
        /// </summary>
        private static float _looked = -10f;

        /// <summary>When the click last played.</summary>
        private static float _lastPlayed = -10f;

        private const float Volume = 0.7f;

        private const float ClickVolume = 0.3f;

        private const float ClickCooldown = 0.05f;

        private const float SoundRetryCooldown = 2f;

        /// <summary>
        /// Gives a GameObject the game's click, once.
        /// </summary>
        internal static void Attach(GameObject go)
        {
            // The component is added only once per object.
            if (go != null && go.GetComponent<FinalAscentClickSound>() == null)
                go.AddComponent<FinalAscentClickSound>();
        }

        /// <summary>
        /// Plays on a left click, unless the selectable here is not
        /// interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // A missing event is treated as a left click.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            Selectable sel = GetComponent<Selectable>();
            // An object without a Selectable always plays.
            if (sel != null && !sel.IsInteractable())
                return;
            Play();
        }

        /// <summary>
        /// Plays the click once, no more often than the cooldown allows.
        /// </summary>
        internal static void Play()
        {
            // Two handlers answering the same click within 0.05 s give one sound. Unscaled time
            // keeps this working while the game is paused.
            if (Time.unscaledTime - _lastPlayed < ClickCooldown)
                return;
            SFX_Instance sound = Sound();
            if (sound == null || SFX_Player.instance == null
                || MainCamera.instance == null)
                return;
            // The time is stamped only when the sound actually plays.
            _lastPlayed = Time.unscaledTime;
            SFX_Player.instance.PlaySFX(sound, MainCamera.instance.transform.position,
                null, null, _volume, false);
        }

        /// <summary>
        /// Finds the sound to borrow: a game button's hover tick first, then
        /// the Settings screen's hover tick, and then a button's click,
        /// played quieter.
        /// </summary>
        private static SFX_Instance Sound()
        {
            if (_click != null)
                return _click;
            // While nothing is found, the search runs at most once every 2 s. Once a sound is
            // found it is kept for good.
            if (Time.unscaledTime - _looked < SoundRetryCooldown)
                return null;
            _looked = Time.unscaledTime;
            // This finds inactive objects and loaded assets too. The list is reused for the third
            // pass.
            NicksButtonSFX[] all = Resources.FindObjectsOfTypeAll<NicksButtonSFX>();
            foreach (NicksButtonSFX button in all)
                if (button != null && button.sfxHover != null)
                    return Take(button.sfxHover, Volume,
                        "hover tick of button '" + button.name + "'");
            foreach (SFX_Instance sound in Resources.FindObjectsOfTypeAll<SFX_Instance>())
                if (sound != null && sound.name.StartsWith("SFXI UI Settings Hover"))
                    return Take(sound, Volume, "settings hover tick");
            foreach (NicksButtonSFX button in all)
                if (button != null && button.sfxClick != null)
                    return Take(button.sfxClick, ClickVolume,
                        "click of button '" + button.name + "', muted");
            Plugin.Detail(Tag + " Click sound: no game button with a sound loaded - stays silent.");
            return null;
        }

        private static SFX_Instance Take(SFX_Instance sound, float volume, string from)
        {
            _click = sound;
            // The volume is stored with the sound, so the click fallback keeps playing at 0.3.
            _volume = volume;
            Plugin.Log.LogInfo(Tag + " Click sound: '" + sound.name + "' (" + from
                + "), volume x" + volume.ToString("0.##") + ".");
            return sound;
        }
    }

    /// <summary>
    /// A drawn caret for a name box, on the box's font size, blinking while
    /// the box is focused and interactable.
    /// </summary>
    internal sealed class FinalAscentCaret : MonoBehaviour
    {
        /// <summary>The caret's own thickness.</summary>
        private const float Width = 5f;

        private TMP_InputField _field;
        private TMP_Text _text;
        private RectTransform _bar;

        /// <summary>Gives a box its drawn caret in the given colour.</summary>
        internal static void Attach(TMP_InputField field, Color color)
        {
            FinalAscentCaret c = field.gameObject.AddComponent<FinalAscentCaret>();
            c._field = field;
            c._text = field.textComponent;
            GameObject g = FinalAscentUiKit.Node("Caret", field.textComponent.transform);
            RectTransform r = FinalAscentUiKit.Rect(g);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            // With a left pivot, the x position is the bar's left edge, lined up with a
            // character's origin.
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(Width, 0f);
            Graphic gr = g.AddComponent<Image>();
            gr.color = color;
            gr.raycastTarget = false;
            c._bar = r;
            // The bar stays hidden until the box is focused.
            g.SetActive(false);
        }

        private void Update()
        {
            if (_field == null || _bar == null || _text == null)
                return;
            bool blink = _field.isFocused && _field.interactable;
            if (!blink)
            {
                if (_bar.gameObject.activeSelf)
                    _bar.gameObject.SetActive(false);
                return;
            }
            // Where the next letter would land.
            _bar.localPosition = new Vector3(CaretX(), 0f, 0f);
            // The bar is 1.15 times the font size tall. The size is set only when it changes, not
            // every frame.
            float h = _text.fontSize * 1.15f;
            if (!Mathf.Approximately(_bar.sizeDelta.y, h))
                _bar.sizeDelta = new Vector2(Width, h);
            // The blink has a 1 s period: the bar shows for the first 0.6 s and hides for the
            // rest.
            bool on = Mathf.Repeat(Time.unscaledTime, 1f) < 0.6f;
            if (_bar.gameObject.activeSelf != on)
                _bar.gameObject.SetActive(on);
        }

        /// <summary>
        /// The caret's own place: the start of the next letter when the
        /// caret sits before one, the end of the last when it sits after
        /// them all, and the text's left edge for a box with nothing in it.
        /// </summary>
        private float CaretX()
        {
            TMP_TextInfo info = _text.textInfo;
            int n = info != null ? info.characterCount : 0;
            if (n <= 0)
                return _text.rectTransform.rect.xMin + _text.margin.x;
            // The caret index is clamped to the character count, so it never reads past the
            // laid-out characters.
            int i = Mathf.Clamp(_field.caretPosition, 0, n);
            return i < n
                ? info.characterInfo[i].origin
                : info.characterInfo[n - 1].xAdvance;
        }
    }

    /// <summary>
    /// A line of help for a control, shown by FinalAscentTipBox while the
    /// pointer rests on it: the FinalAscent_tip_&lt;key&gt; line from the
    /// config, or the line a function gives.
    /// </summary>
    internal sealed class FinalAscentTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>The line's config key, where the line comes from the config.</summary>
        private string _key;

        /// <summary>
        /// The line's own function, where the line is found each time rather
        /// than kept.
        /// </summary>
        private System.Func<string> _text;

        /// <summary>
        /// A GameObject whose line comes from the config.
        /// </summary>
        internal static FinalAscentTip Attach(GameObject go, string key)
        {
            FinalAscentTip tip = Prepare(go);
            if (tip != null)
            {
                tip._key = key;
                tip._text = null;
            }
            return tip;
        }

        /// <summary>
        /// A GameObject whose line the function states.
        /// </summary>
        internal static FinalAscentTip Attach(GameObject go, System.Func<string> text)
        {
            FinalAscentTip tip = Prepare(go);
            if (tip != null)
            {
                tip._key = null;
                tip._text = text;
            }
            return tip;
        }

        private static FinalAscentTip Prepare(GameObject go)
        {
            if (go == null)
                return null;
            // The pointer is only seen over a raycast target: the GameObject's
            // own graphic, or a transparent Image added where it has none.
            Graphic part = go.GetComponent<Graphic>();
            // A fully transparent Image still receives raycasts, so the pointer is seen on objects
            // that draw nothing.
            if (part == null)
            {
                Graphic checker = go.AddComponent<Image>();
                checker.color = new Color(1f, 1f, 1f, 0f);
                checker.raycastTarget = true;
            }
            else
                part.raycastTarget = true;
            FinalAscentTip t = go.GetComponent<FinalAscentTip>();
            // A second attach reuses the existing tip instead of adding another.
            return t != null ? t : go.AddComponent<FinalAscentTip>();
        }

        /// <summary>The line now.</summary>
        internal string Text()
        {
            if (_text != null)
            {
                try
                {
                    return _text();
                }
                catch (System.Exception)
                {
                    // A throwing function shows as an empty line, which keeps the box hidden.
                    return "";
                }
            }
            return FinalAscentTipBox.Lookup(_key);
        }

        public void OnPointerEnter(PointerEventData eventData) => FinalAscentTipBox.Hover(this);

        public void OnPointerExit(PointerEventData eventData) => FinalAscentTipBox.Leave(this);

        /// <summary>
        /// A control switched off while hovered releases the box, so it does not linger.
        /// </summary>
        private void OnDisable() => FinalAscentTipBox.Leave(this);
    }

    /// <summary>
    /// An option row of a dropdown: on hover, shows the line the dropdown
    /// holds for the row's index.
    /// </summary>
    internal sealed class FinalAscentOptionTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private const string ItemPrefix = "Item ";

        /// <summary>
        /// The tip carrying the hovered option's line.
        /// </summary>
        private FinalAscentTip _proxy;

        public void OnPointerEnter(PointerEventData eventData)
        {
            TMP_Dropdown drop = GetComponentInParent<TMP_Dropdown>();
            int index = IndexOf(gameObject.name);
            // An unparsable row name or an unregistered dropdown gives an empty line, and then
            // nothing is shown.
            string held = drop != null && index >= 0 ? FinalAscentTipBox.OptionText(drop, index) : "";
            if (string.IsNullOrEmpty(held))
                return;
            // The line is captured once per entry. Attach reuses any tip already on the row and
            // replaces its function each time.
            _proxy = FinalAscentTip.Attach(gameObject, () => held);
            FinalAscentTipBox.Hover(_proxy);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_proxy != null)
                FinalAscentTipBox.Leave(_proxy);
        }

        /// <summary>The index of a row named "Item &lt;n&gt;: &lt;label&gt;"; -1 for any other name.</summary>
        private static int IndexOf(string name)
        {
            if (name == null || !name.StartsWith("Item "))
                return -1;
            int colon = name.IndexOf(':');
            // The colon must come after at least one character past the prefix. "Item 3: Fast"
            // gives 3.
            return colon > ItemPrefix.Length && int.TryParse(
                name.Substring(ItemPrefix.Length, colon - ItemPrefix.Length),
                out int n)
                ? n : -1;
        }
    }

    /// <summary>
    /// The one tooltip box of the mod - a black box with the text in white
    /// Peak font beside the mouse after a short wait.
    /// </summary>
    internal sealed class FinalAscentTipBox : MonoBehaviour
    {
        // ---- the lines the dropdowns hold --------------------------------

        /// <summary>The line function of each dropdown, by option index.</summary>
        private static readonly Dictionary<TMP_Dropdown, System.Func<int, string>>
            _options = new Dictionary<TMP_Dropdown, System.Func<int, string>>();

        /// <summary>Destroyed dropdowns, collected for removal from the map.</summary>
        private static readonly List<TMP_Dropdown> DeadDrops = new List<TMP_Dropdown>();

        // ---- the box itself ----------------------------------------------

        /// <summary>The cursor stands this long before the tip comes up.</summary>
        private const float Delay = 0.35f;

        /// <summary>And fades in over this long.</summary>
        private const float FadeIn = 0.12f;

        private static readonly Vector2 Offset = new Vector2(32f, 22f);

        /// <summary>How wide the box may grow - and the most a share of the screen, where wider.</summary>
        private const float MaxWidth = 460f;

        private const float MaxShare = 0.34f;

        private const float PadX = 16f;

        private const float PadY = 11f;

        /// <summary>The text shrinks from this size down to the floor to fit the screen.</summary>
        private const float FontSize = 22f;

        private const float FontLeast = 14f;

        private const float Edge = 8f;

        /// <summary>Whether the player switched tooltips off.</summary>
        private static bool Off => Plugin.TooltipsOff != null && Plugin.TooltipsOff.Value;

        private static FinalAscentTipBox _instance;

        private Canvas _canvas;

        private RectTransform _canvasRect;

        private RectTransform _box;

        private CanvasGroup _group;

        private TextMeshProUGUI _label;

        /// <summary>The tip the pointer is over.</summary>
        private FinalAscentTip _over;

        private float _since;

        /// <summary>Reads the line again this often, so a changing line shows.</summary>
        private const float Refresh = 0.5f;

        /// <summary>Where the line shown was read from.</summary>
        private FinalAscentTip _rawOf;

        private string _raw;
        private float _rawAt;

        /// <summary>The line the box was last fit to, and the area behind it.</summary>
        private string _measuredText;

        private Vector2 _measuredArea;
        private Vector2 _measured;

        /// <summary>
        /// Whether this canvas is the tooltip box's own.
        /// </summary>
        internal static bool IsTip(Canvas canvas) =>
            _instance != null && canvas == _instance._canvas;

        /// <summary>The line the config holds for a key.</summary>
        internal static string Lookup(string key) => FinalAscentText.Tip(key);

        /// <summary>The line an option of a dropdown carries - "" where unknown - read fresh.</summary>
        internal static string OptionText(TMP_Dropdown drop, int index)
        {
            // An unregistered dropdown, or a function that throws, yields an empty line, which
            // shows no box.
            if (drop == null || !_options.TryGetValue(drop, out System.Func<int, string> text))
                return "";
            try
            {
                return text(index) ?? "";
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Registers the line function for a dropdown's options, by index,
        /// and gives the dropdown's row template the hover that shows them.
        /// </summary>
        internal static void Options(TMP_Dropdown drop, System.Func<int, string> text)
        {
            if (drop == null || text == null)
                return;
            // Drop the entries of destroyed dropdowns.
            DeadDrops.Clear();
            // Destroyed dropdowns compare equal to null in Unity. They are collected first because
            // the map cannot be changed while its keys are enumerated.
            foreach (TMP_Dropdown d in _options.Keys)
                if (d == null)
                    DeadDrops.Add(d);
            for (int i = 0; i < DeadDrops.Count; i++)
                _options.Remove(DeadDrops[i]);
            DeadDrops.Clear();
            // Registering the same dropdown again replaces its function.
            _options[drop] = text;
            // The template's row toggle gets the hover once; every row the
            // dropdown builds from it carries it.
            if (drop.template == null)
                return;
            // Inactive children are included, so the toggle is found while the template is hidden.
            UnityEngine.UI.Toggle toggle = drop.template.GetComponentInChildren<UnityEngine.UI.Toggle>(true);
            // The hover is added only once, however often options are registered.
            if (toggle != null && toggle.GetComponent<FinalAscentOptionTip>() == null)
                toggle.gameObject.AddComponent<FinalAscentOptionTip>();
        }

        /// <summary>Starts the wait for a tip that was hovered.</summary>
        internal static void Hover(FinalAscentTip tip)
        {
            if (tip == null || Off)
                return;
            Ensure();
            if (_instance == null)
                return;

            _instance._over = tip;
            _instance._since = Time.unscaledTime;
            // Each new hover restarts the wait and hides the box, so every tip waits the full
            // delay.
            _instance._group.alpha = 0f;
        }

        /// <summary>Puts the tip away when the cursor moves off it.</summary>
        internal static void Leave(FinalAscentTip tip)
        {
            // Only the tip being shown is cleared. A late exit from the previous control cannot
            // hide the new one.
            if (_instance != null && _instance._over == tip)
            {
                _instance._over = null;
                _instance._group.alpha = 0f;
            }
        }

        private static void Ensure()
        {
            if (_instance != null)
                return;

            GameObject canvasGO = new GameObject("FA_TipCanvas");
            // The box is a single instance and survives scene loads. It is built on the first
            // hover.
            Object.DontDestroyOnLoad(canvasGO);
            Canvas canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws the box over the other overlay canvases.
            canvas.sortingOrder = 32000;
            CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _instance = canvasGO.AddComponent<FinalAscentTipBox>();
            _instance._canvas = canvas;
            _instance._canvasRect = canvasGO.GetComponent<RectTransform>();

            GameObject box = FinalAscentUiKit.Node("Tip", canvasGO.transform);
            _instance._box = FinalAscentUiKit.Rect(box);
            _instance._box.anchorMin = _instance._box.anchorMax = Vector2.zero;
            _instance._box.pivot = new Vector2(0f, 1f);
            FinalAscentUiKit.Box(box, new Color(0f, 0f, 0f, 0.94f), null)
                .raycastTarget = false;
            _instance._group = box.AddComponent<CanvasGroup>();
            _instance._group.alpha = 0f;
            // The box never takes the pointer. Otherwise hovering the box would send an exit to
            // the control beneath it.
            _instance._group.blocksRaycasts = false;
            _instance._group.interactable = false;

            _instance._label = FinalAscentUiKit.Label(box.transform, "", FontSize,
                TextAlignmentOptions.TopLeft, Color.white);
            _instance._label.textWrappingMode = TextWrappingModes.Normal;
            _instance._label.overflowMode = TextOverflowModes.Overflow;
            _instance._label.OnPreRenderText += info => AscentTitle.PaintNames(info);
            FinalAscentUiKit.Stretch(_instance._label.gameObject,
                PadX, PadY, PadX, PadY);
        }

        private void LateUpdate()
        {
            // A tip that was destroyed, disabled or switched off hides the box and is forgotten.
            if (_over == null || !_over.isActiveAndEnabled || Off)
            {
                _over = null;
                _group.alpha = 0f;
                return;
            }
            float wait = Time.unscaledTime - _since;
            if (wait < Delay)
                return;

            // Read the line again now and then, so a changing line shows.
            if (_rawOf != _over || Time.unscaledTime - _rawAt >= Refresh)
            {
                _rawOf = _over;
                _rawAt = Time.unscaledTime;
                _raw = _over.Text();
            }
            // Glitched the way the screens are.
            string shown = FinalAscentGlitch.Now(_raw);
            if (string.IsNullOrEmpty(shown))
            {
                _group.alpha = 0f;
                return;
            }
            TMP_FontAsset font = FinalAscentUiKit.PeakFont();
            if (font != null && _label.font != font)
            {
                _label.font = font;
                _label.fontSharedMaterial = font.material;
            }
            if (_label.text != shown)
                _label.text = shown;
            // measured per change of the line or the area, not per frame -
            // GetPreferredValues is the string's own work, every call.
            Vector2 area = _canvasRect.rect.size;
            // This measures again only when the shown text or the canvas size changes.
            if (shown != _measuredText || area != _measuredArea)
            {
                _measuredText = shown;
                _measuredArea = area;
                _measured = Measure(shown, area);
            }
            float w = _measured.x, h = _measured.y;
            _box.sizeDelta = _measured;

            // The mouse reports screen pixels; dividing by the scale factor turns them into canvas
            // units. A zero scale factor is treated as 1.
            Vector2 pointer = (Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero)
                / (_canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f);
            // The box pivot is its top-left corner and its anchor is the canvas's bottom-left. In
            // the right half of the screen the box sits left of the pointer, so it grows away from
            // the edge.
            float x = pointer.x > area.x * 0.5f ? pointer.x - Offset.x - w : pointer.x + Offset.x;
            // In the bottom third the box goes above the pointer, so its top edge is raised by its
            // own height plus the offset.
            float y = pointer.y < area.y * 0.33f ? pointer.y + Offset.y + h : pointer.y - Offset.y;
            // Max keeps the upper bound at or above Edge. A box wider than the canvas is then
            // pinned to the left margin instead of giving Clamp a reversed range.
            x = Mathf.Clamp(x, Edge, Mathf.Max(Edge, area.x - Edge - w));
            // Min keeps the lower bound at or below the top limit. A box taller than the canvas
            // keeps its top at the top margin.
            y = Mathf.Clamp(y, Mathf.Min(area.y - Edge, Edge + h), area.y - Edge);
            _box.anchoredPosition = new Vector2(x, y);
            // Opacity ramps from 0 to 1 over 0.12 s once the delay has passed. A wait of 0.41 s
            // gives 0.5.
            _group.alpha = Mathf.Clamp01((wait - Delay) / FadeIn);
            // Colours are repainted only when the text mesh is current. While a rebuild is
            // pending, the pre-render hook repaints it instead.
            if (_label.isActiveAndEnabled && !_label.havePropertiesChanged
                                          && AscentTitle.PaintNames(_label.textInfo))
                _label.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
        }

        /// <summary>
        /// The smallest box the text needs: at most a share of the area wide,
        /// and - where the text will not fit in that at full size - smaller,
        /// down to the floor, where its own wrapping takes the overflow.
        /// </summary>
        private Vector2 Measure(string text, Vector2 area)
        {
            // The width limit is the smaller of 460 and 34% of the canvas width. A 1920-wide
            // canvas gives 652.8, so 460 applies; a 1000-wide canvas gives 340.
            float cap = Mathf.Min(MaxWidth, area.x * MaxShare);
            float freeHeight = Mathf.Max(40f, area.y - PadX);
            float size = FontSize;
            while (true)
            {
                // Measure leaves the label at the size it settled on, so the text drawn matches
                // the box it returns.
                _label.fontSize = size;
                // Width is the preferred width capped at the box's limit, rounded up, plus 2 units
                // of slack, so the line does not wrap at layout where it did not wrap when
                // measured. For example, 301.3 becomes 304.
                float w = Mathf.Ceil(Mathf.Min(_label.GetPreferredValues(text, cap, 0f).x, cap)) + 2f;
                float h = _label.GetPreferredValues(text, w, 0f).y;
                Vector2 r = new Vector2(w + PadX * 2f, Mathf.Ceil(h) + PadY * 2f);
                // Sizes go 22, 20, 18, 16, 14. The loop stops at the first size whose box fits the
                // free height, or at 14 since 12 would fall below the floor. At 14 the box is
                // returned even if it is still too tall.
                if (r.y <= freeHeight || size - 2f < FontLeast)
                    return r;
                size -= 2f;
            }
        }
    }

    /// <summary>
    /// Adds the weather report when a menu window that opens is the end
    /// screen.
    /// </summary>
    [HarmonyPatch(typeof(MenuWindow), "Open")]
    internal static class FinalAscentWeatherReportOpenPatch
    {
        private static void Postfix(MenuWindow __instance)
        {
            // Open covers a window that is opened again. The Start patch covers the screen's first
            // start.
            if (__instance is EndScreen end)
                FinalAscentWeatherReport.Ensure(end);
        }
    }

    /// <summary>
    /// Adds the weather report when the end screen starts.
    /// </summary>
    [HarmonyPatch(typeof(EndScreen), "Start")]
    internal static class FinalAscentWeatherReportStartPatch
    {
        private static void Postfix(EndScreen __instance)
            => FinalAscentWeatherReport.Ensure(__instance);
    }
}
