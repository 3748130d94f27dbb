using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// The apocalypse switch on the Map table: a check box below the boarding pass, with an edit button after its caption that opens the level picker.
    ///
    /// The control lives on an overlay canvas of its own whose scaler copies the pass's scaler, so it renders at the same size as the pass. Each frame it is placed below the pass's card and takes the pass's opacity.
    ///
    /// The edit button uses the game's own pencil sprite ('custom') when it is loaded, otherwise a wrench drawn from bars. The label, the plate and the icon follow the colour of the chosen level.
    /// </summary>
    internal sealed class FinalAscentApocalypsePanel : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        private static FinalAscentApocalypsePanel _instance;
        private static Canvas _canvas;

        private BoardingPass _pass;
        private RectTransform _rect, _card;
        private CanvasGroup _group;
        private Toggle _toggle;
        private TextMeshProUGUI _label;
        private RectTransform _pen;            // the button that opens the picker, after the caption
        private Image _plate;                  // button background
        private float _textWidth;              // measured width of the caption - logged once

        // The game's pencil sprite, looked up once.
        private static Sprite _pencil;

        // The colours step towards their targets every frame; the label and
        // the plate take the ink, the icon takes the icon ink.
        private Color _inkWant;
        private Color _iconWant;
        private readonly List<Image> _penInk = new List<Image>();
        // The first display sets the colours at once instead of fading.
        private bool _inkSnap = true;

        // Font size of the pass's note, measured at build time.
        private float _size = 24f;
        private readonly Vector3[] _corners = new Vector3[4];

        private const float DropLines = 2.8f;
        private const float RowLines = 2.3f;
        // Free space between the caption and the pen.
        private const float Gap = 120f;
        private float _lastLook;
        private bool _told;                    // geometry logged once
        private bool _covered;                 // hidden while the setup window is open
        private ApoLevel _shownLevel;
        private bool _shownOn;
        private bool _shownModified;

        /// <summary>
        /// Builds the control when it is missing, then binds it to the given pass, brings its canvas to the top and refreshes display and placement.
        /// </summary>
        /// <param name="pass">The boarding pass the control belongs to.</param>
        internal static void Ensure(BoardingPass pass)
        {
            // The note is needed both for the fallback card and for the font size, so a pass
            // without it is ignored.
            if (pass == null || pass.ascentDesc == null) return;
            FinalAscentApocalypse.Claim();

            // A destroyed toggle means the control was torn down with its scene objects, so it is
            // rebuilt even though the instance reference remains.
            if (_instance == null || _instance._toggle == null) Build(pass);
            if (_instance != null)
            {
                _instance._pass = pass;
                _instance._card = CardOf(pass);
                // Brought to the top on every call so another overlay canvas created since cannot
                // cover the control.
                FinalAscentUiKit.PutOnTop(_canvas);
                _instance.Show();
                _instance.Follow();
            }
        }

        /// <summary>
        /// Builds the overlay canvas with the check box and the edit button, after removing leftovers of earlier placements.
        /// </summary>
        /// <param name="pass">The pass in the scene right now - the card it draws from and its own scaler to copy.</param>
        private static void Build(BoardingPass pass)
        {
            FinalAscentUiKit.Sample(pass);

            RectTransform d = CardOf(pass);
            // Removes copies of the node from earlier placements inside the pass, which would
            // otherwise show twice.
            Retire(pass.transform, pass.ascentDesc.rectTransform.parent);

            // A font size of 1 or less is treated as not yet set, and 24 is used instead.
            float s = pass.ascentDesc.fontSize > 1f ? pass.ascentDesc.fontSize : 24f;
            float rowH = s * RowLines;

            GameObject root = new GameObject("FA_ApocalypseCanvas");
            // The canvas outlives scene loads; the control is rebound to the new pass on the next
            // Ensure.
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            MatchScaler(root.AddComponent<CanvasScaler>(), pass);
            root.AddComponent<GraphicRaycaster>();
            _canvas = canvas;
            FinalAscentUiKit.PutOnTop(canvas);

            Transform parent = root.transform;
            GameObject go = new GameObject("FA_Apocalypse", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform mine = go.GetComponent<RectTransform>();
            mine.anchorMin = mine.anchorMax = new Vector2(0.5f, 0.5f);
            mine.pivot = new Vector2(0.5f, 1f);
            mine.sizeDelta = new Vector2(d.rect.width, rowH);

            _instance = go.AddComponent<FinalAscentApocalypsePanel>();
            _instance._rect = mine;
            _instance._card = d;
            _instance._size = s;
            _instance._group = go.AddComponent<CanvasGroup>();
            // Starts invisible; Follow sets the opacity from the pass on the first frame.
            _instance._group.alpha = 0f;

            _instance._toggle = FinalAscentUiKit.Check(go.transform, 0f, 0f, d.rect.width, rowH, Caption(), s);
            _instance._label = _instance._toggle.GetComponentInChildren<TextMeshProUGUI>(true);
            _instance._label.textWrappingMode = TextWrappingModes.NoWrap;
            FinalAscentAccent.AddRoot(_instance._toggle.transform.Find("Box"));
            // Choose is applied first so Show reads the new Wanted state when it redraws.
            _instance._toggle.onValueChanged.AddListener((on) =>
            {
                FinalAscentApocalypse.Choose(on);
                _instance.Show();
            });

            // The button is 0.78 of the row height, and EditButton scales its plate by a further
            // 1.30.
            _instance.EditButton(go.transform, rowH * 0.78f);
            FinalAscentTip.Attach(_instance._toggle.gameObject, "tip.apo.toggle");

            Plugin.Detail(Tag + " Apocalypse checkbox built at '" + parent.name + "', measured against "
                + "'" + d.name + "'. Font " + s.ToString("0.#") + ", row " + mine.sizeDelta + ". "
                + "Clipped by: " + Clipper(go.transform) + ".");
        }

        /// <summary>
        /// Copies the board's own scaler so the control renders at the same physical size as the entries above it.
        /// </summary>
        /// <param name="scaler">This canvas's own scaler.</param>
        /// <param name="pass">The pass whose scaler is sampled (may be null).</param>
        private static void MatchScaler(CanvasScaler scaler, BoardingPass pass)
        {
            // Inactive parents are searched too, so a scaler is found even while the pass's board
            // is hidden.
            CanvasScaler source = pass != null ? pass.GetComponentInParent<CanvasScaler>(true) : null;
            if (source != null)
            {
                scaler.uiScaleMode = source.uiScaleMode;
                scaler.scaleFactor = source.scaleFactor;
                scaler.referencePixelsPerUnit = source.referencePixelsPerUnit;
                scaler.referenceResolution = source.referenceResolution;
                scaler.screenMatchMode = source.screenMatchMode;
                scaler.matchWidthOrHeight = source.matchWidthOrHeight;
                scaler.physicalUnit = source.physicalUnit;
                scaler.fallbackScreenDPI = source.fallbackScreenDPI;
                scaler.defaultSpriteDPI = source.defaultSpriteDPI;
                scaler.dynamicPixelsPerUnit = source.dynamicPixelsPerUnit;
                return;
            }

            // Without a pass scaler, a 1920x1080 reference weighted half width, half height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
        }

        /// <summary>
        /// Below the pass in world terms, so the control is always reachable.
        /// </summary>
        private void Reposition()
        {
            if (_rect == null || _card == null) return;
            Transform up = _rect.parent;
            if (up == null) return;
            _card.GetWorldCorners(_corners);
            // Corners: bottom-left, top-left, top-right, bottom-right.
            Vector3 left = _corners[0], right = _corners[3];
            // The card's width is taken in the parent's local units, so it stays right when the
            // pass's canvas scales differently from ours.
            float cardWidth = Vector3.Distance(up.InverseTransformPoint(left), up.InverseTransformPoint(right));
            _rect.sizeDelta = new Vector2(cardWidth, _size * RowLines);
            // The pivot is the top centre, so the control hangs below the card's bottom edge, then
            // drops a further DropLines font heights.
            _rect.position = (left + right) * 0.5f;
            _rect.anchoredPosition -= new Vector2(0f, _size * DropLines);

            // The pen sits after the caption: toggle, measured caption width,
            // then a fixed gap, counted from the card's left edge.
            if (_pen != null)
            {
                float penW = _pen.sizeDelta.x;
                // Must match the check box geometry built in Build: box side 0.72 of the row
                // height plus 18 pixels to the caption.
                float tickStep = _size * RowLines * 0.72f + 18f;  // toggle size plus its label distance
                // Measured every placement, since the caption changes length when the star is
                // added or the language changes.
                _textWidth = TextWidth();
                // Example with font 24 and card 600 wide: tick step 24*2.3*0.72+18 = 57.7; with a
                // caption of 200 and a pen of 43, lead = -300+2+57.7+200+120+21.5 = 101.2 from the
                // centre.
                float lead = -cardWidth * 0.5f + 2f + tickStep + _textWidth + Gap + penW * 0.5f;
                _pen.anchoredPosition = new Vector2(lead, 0f);
            }
        }

        /// <summary>
        /// The edit button - a button of its own, so the text remains a plain toggle. It shows the game's pencil, or a wrench drawn from bars when that sprite is missing, and opens the level picker unless the setup window is open.
        /// </summary>
        /// <param name="parent">The control's own node.</param>
        /// <param name="side">The button's side length in pixels.</param>
        private void EditButton(Transform parent, float side)
        {
            GameObject host = FinalAscentUiKit.Node("Edit", parent);
            // The plate is larger than the side so the pencil (0.78 of the side) has a margin
            // inside it.
            _pen = FinalAscentUiKit.Place(host, 0f, 0f, side * 1.30f, side * 1.30f);
            _plate = FinalAscentUiKit.Box(host, FinalAscentApoLevel.OffColor, FinalAscentUiKit.CardSprite);
            _plate.raycastTarget = true;

            // The pencil the game itself uses - the custom toggle's own
            // sprite, falling back to a wrench drawn from bars when it isn't loaded.
            Sprite native = Pencil();
            if (native != null)
            {
                GameObject icon = FinalAscentUiKit.Node("Pencil", host.transform);
                FinalAscentUiKit.Place(icon, 0f, 0f, side * 0.78f, side * 0.78f);
                Image i = icon.AddComponent<Image>();
                i.sprite = native;
                i.preserveAspect = true;
                i.color = Color.white;
                i.raycastTarget = false;
                _penInk.Add(i);
            }
            else
            {
                GameObject wrench = FinalAscentUiKit.Node("Tilt", host.transform);
                // The wrench is drawn upright from bars and the node turned 45 degrees clockwise.
                FinalAscentUiKit.Place(wrench, 0f, 0f, side, side).localRotation = Quaternion.Euler(0f, 0f, -45f);
                Bar(wrench.transform, "Shaft", 0f, -side * 0.16f, side * 0.20f, side * 0.62f);
                Bar(wrench.transform, "Bridge", 0f, side * 0.20f, side * 0.46f, side * 0.16f);
                Bar(wrench.transform, "JawL", -side * 0.16f, side * 0.34f, side * 0.14f, side * 0.30f);
                Bar(wrench.transform, "JawR", side * 0.16f, side * 0.34f, side * 0.14f, side * 0.30f);
            }

            Button button = host.AddComponent<Button>();
            button.targetGraphic = _plate;
            button.colors = FinalAscentUiKit.Tint();
            button.onClick.AddListener(() =>
            {
                // Clicks are ignored while the setup window is open, so the two windows never
                // stack.
                if (_pass != null && !FinalAscentSetupWindow.IsOpen) FinalAscentApoWindow.Show(_pass);
            });
            FinalAscentTip.Attach(host, "tip.apo.edit");
            FinalAscentClickSound.Attach(host);
        }

        /// <summary>
        /// The pencil the game itself uses next to its custom entries: the loaded sprite named 'custom'.
        /// </summary>
        /// <returns>The cached sprite, or null when the game holds none.</returns>
        internal static Sprite Pencil()
        {
            // Once found, the sprite is kept; while it is missing, every call searches all loaded
            // sprites again and logs.
            if (_pencil != null) return _pencil;
            foreach (Sprite o in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                // The first loaded sprite named exactly 'custom' is taken.
                if (o == null || o.name != "custom") continue;
                _pencil = o;
                break;
            }
            Plugin.Log.LogInfo(Tag + " Edit button: " + (_pencil != null
                ? "Pen 'custom' from the game (" + _pencil.rect.width.ToString("0") + "x" + _pencil.rect.height.ToString("0") + ")."
                : "Pen 'custom' not loaded - wrench is drawn."));
            return _pencil;
        }

        /// <summary>
        /// White or near-black ink for the pencil, whichever the plate's lightness calls for (near-black on a light plate, white on a dark one).
        /// </summary>
        /// <param name="plate">The plate's desired colour.</param>
        private static Color IconInk(Color plate)
        {
            // Rec. 601 luma weights; a plate brighter than 0.75 gets near-black ink, e.g. pure
            // yellow (0.886) gets dark ink, pure red (0.299) white.
            float lum = plate.r * 0.299f + plate.g * 0.587f + plate.b * 0.114f;
            return lum > 0.75f ? new Color(0.08f, 0.08f, 0.10f, 1f) : Color.white;
        }

        /// <summary>
        /// One bar of the drawn wrench, registered for the ink adoption.
        /// </summary>
        /// <param name="parent">The icon's child node.</param>
        /// <param name="name">The node's name (shaft, bridge, jaw).</param>
        /// <param name="x">Horizontal offset inside the icon.</param>
        /// <param name="y">Vertical offset inside the icon.</param>
        /// <param name="w">Width in pixels.</param>
        /// <param name="h">Height in pixels.</param>
        private void Bar(Transform parent, string name, float x, float y, float w, float h)
        {
            GameObject host = FinalAscentUiKit.Node(name, parent);
            FinalAscentUiKit.Place(host, x, y, w, h);
            Image bar = FinalAscentUiKit.Box(host, Color.white, null);
            bar.raycastTarget = false;
            _penInk.Add(bar);
        }

        /// <summary>
        /// Visibility follows the pass: its opacity while it is up and the setup window is closed, otherwise hidden.
        /// </summary>
        private void Follow()
        {
            if (_group == null) return;
            bool up = _pass != null && _pass.gameObject.activeInHierarchy;
            bool covered = FinalAscentSetupWindow.IsOpen;
            float want = 0f;
            // A pass without a canvas group counts as fully opaque.
            if (up && !covered) want = _pass.canvasGroup != null ? _pass.canvasGroup.alpha : 1f;
            _group.alpha = want;
            // Clicks only pass through when the control is at least half visible, so a fading pass
            // cannot be clicked through.
            _group.blocksRaycasts = want > 0.5f;
            _group.interactable = want > 0.5f;
            // Tips are closed only on the frame the setup window opens, not every frame it stays
            // open.
            if (covered != _covered)
            {
                _covered = covered;
                if (covered)
                {
                    // A tip open at the moment the window appears would stay open.
                    foreach (FinalAscentTip t in GetComponentsInChildren<FinalAscentTip>(true)) FinalAscentTipBox.Leave(t);
                }
            }
            // Placement and the one-off log only run while visible, so a hidden pass with no card
            // in place is not measured.
            if (want > 0f)
            {
                Reposition();
                Report();
            }
        }

        /// <summary>
        /// One log line with the numbers of the first visible frame: centre, size, text width, button position, screen, opacity, sorting and text.
        /// </summary>
        private void Report()
        {
            if (_told || _rect == null) return;
            _told = true;
            Plugin.Log.LogInfo(Tag + " Apocalypse checkbox visible: center " + _rect.position
                + ", size " + _rect.rect.size + ", text width " + _textWidth.ToString("0")
                + ", button at " + (_pen != null ? _pen.anchoredPosition.x : 0f).ToString("0")
                + ", screen " + Screen.width + "x" + Screen.height
                + ", opacity " + _group.alpha.ToString("0.00")
                + ", sorting " + (_canvas != null ? _canvas.sortingOrder : -1)
                + ", text '" + (_label != null ? _label.text.Replace("\n", " / ") : "-") + "'.");
        }

        // ---- Display ----

        private void Show()
        {
            if (_toggle == null) return;
            FinalAscentUiKit.SetCheck(_toggle, FinalAscentApocalypse.Wanted);
            Color ink = FinalAscentApocalypse.Wanted
                ? FinalAscentApoLevel.ColorOf(FinalAscentApoLevel.Chosen) : FinalAscentApoLevel.OffColor;
            if (_label != null) _label.text = Caption();
            _inkWant = ink;
            _iconWant = IconInk(ink);
            // The first display jumps straight to the colours; later changes fade in Update.
            if (_inkSnap) { _inkSnap = false; Blend(1f); }
        }

        /// <summary>
        /// Moves label, plate and icon colours the given fraction of the way towards their targets.
        /// </summary>
        private void Blend(float step)
        {
            if (_label != null) _label.color = Color.Lerp(_label.color, _inkWant, step);
            if (_plate != null) _plate.color = Color.Lerp(_plate.color, _inkWant, step);
            for (int i = 0; i < _penInk.Count; i++)
            {
                Image n = _penInk[i];
                if (n != null) n.color = Color.Lerp(n.color, _iconWant, step);
            }
        }

        private float TextWidth()
        {
            if (_label == null) return 0f;
            Vector2 rendered = _label.GetRenderedValues(true);
            float preferred = _label.preferredWidth;
            // Rendered values can come back NaN, infinite, negative or huge before the text has
            // been laid out; such a reading counts as zero so the preferred width decides.
            if (float.IsNaN(rendered.x) || float.IsInfinity(rendered.x) || rendered.x < 0f || rendered.x > 100000f) rendered.x = 0f;
            return Mathf.Max(rendered.x, preferred);
        }

        /// <summary>
        /// Two lines: the label, starred when the chosen level has been modified, and beneath it the note in a smaller, dimmed font.
        /// </summary>
        private static string Caption()
        {
            string mark = ColorUtility.ToHtmlStringRGB(FinalAscentUiKit.ChalkDim);
            // The star appears only while the apocalypse is on; a modified level that is switched
            // off is not marked.
            return FinalAscentText.Get("apo.label") + (FinalAscentApocalypse.Wanted && FinalAscentSpecialModes.ChosenModified ? "*" : "")
                + "\n<size=68%><color=#" + mark + ">" + FinalAscentText.Get("apo.note") + "</color></size>";
        }

        private void Update()
        {
            Follow();
            bool changed = false;
            // The apocalypse state is adopted from the game at most once per second of unscaled
            // time, so a paused game (timeScale 0) still refreshes it.
            if (Time.unscaledTime - _lastLook >= 1f)
            {
                _lastLook = Time.unscaledTime;
                changed = FinalAscentApocalypse.Adopt();
            }
            bool modified = FinalAscentSpecialModes.ChosenModified;
            // Show runs only when something it displays differs from the last shown values, so the
            // label text and targets are not rebuilt every frame.
            if (changed || _shownLevel != FinalAscentApoLevel.Chosen || _shownOn != FinalAscentApocalypse.Wanted
                || _shownModified != modified)
            {
                _shownLevel = FinalAscentApoLevel.Chosen;
                _shownOn = FinalAscentApocalypse.Wanted;
                _shownModified = modified;
                Show();
            }

            // Nightmare breathes: its colour is taken anew every frame until
            // another level is picked.
            if (FinalAscentApocalypse.Wanted && FinalAscentApoLevel.Chosen == ApoLevel.Nightmare)
            {
                _inkWant = FinalAscentApoLevel.InkNow(ApoLevel.Nightmare);
                _iconWant = IconInk(_inkWant);
            }
            // Frame-rate independent fade: the fraction 1 - e^(-dt*6/0.45) closes about 99.75% of
            // the gap (e^-6) in 0.45 seconds whatever the frame rate. At 60 fps one frame moves
            // about 20% of the way; a long hitch moves almost all of it.
            Blend(1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f / 0.45f));
        }

        private static RectTransform CardOf(BoardingPass pass)
        {
            RectTransform panel = pass.transform.Find("Panel") as RectTransform;
            // Without a 'Panel' child the note itself is the card, so the control is sized and
            // placed from it.
            return panel != null ? panel : pass.ascentDesc.rectTransform;
        }

        private const string NodeName = "FA_Apocalypse";

        /// <summary>
        /// Removes our own node left over from an earlier placement under the pass or under the note's parent.
        /// </summary>
        /// <param name="places">Where old versions of the node could be.</param>
        private static void Retire(params Transform[] places)
        {
            for (int i = 0; i < places.Length; i++)
            {
                Transform under = places[i] != null ? places[i].Find(NodeName) : null;
                if (under != null) UnityEngine.Object.Destroy(under.gameObject);
            }
        }

        /// <summary>
        /// Logging helper for the clipping measurement: the nearest mask above the given node - or "niemandem" (noone).
        /// </summary>
        /// <param name="from">The node whose ancestors are inspected.</param>
        private static string Clipper(Transform from)
        {
            for (Transform t = from.parent; t != null; t = t.parent)
            {
                // A RectMask2D is checked before a Mask on the same node, and the nearest ancestor
                // with either wins.
                if (t.GetComponent<RectMask2D>() != null) return "RectMask2D on '" + t.name + "'";
                if (t.GetComponent<Mask>() != null) return "Mask on '" + t.name + "'";
            }
            return "niemandem";
        }
    }
}
