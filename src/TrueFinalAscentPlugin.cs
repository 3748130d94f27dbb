/*
 * Two pieces of UI are driven from per-frame calls: a HUD plate and a developer test menu. The
 * plate builds itself on the game's HUD canvas, reads the current summit fire's code, short site
 * caption and viewer count, and moves to sit above the top-left corner of the full bar. The test
 * menu builds its own overlay canvas once, on the first F6 press. It rebuilds its tool rows on
 * every open, and repaints their states after clicks and once a second. Opening and closing go
 * through MenuWindow's Open and Close, found by reflection, and FinalAscentTestWindow supplies the
 * window's behaviour flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TrueFinalAscent;

// =====================================================================================
// =========================  SUMMIT  SIDE  HUD  ========================================
// =====================================================================================
//
// A plate on the game's HUD canvas that shows the summit code, a short site caption and the
// viewer count. It follows the top-left corner of the full bar.
internal static class FinalAscentSummitHud
{
    /// <summary>
    /// Canvas units between the bar's top edge and the plate's bottom edge; also part of Lift.
    /// </summary>
    private const float Gap = 10f;
    private const float PlateWide = 290f;
    /// <summary>
    /// With Gap this gives a Lift of 10 + 72 = 82 units while the plate is shown.
    /// </summary>
    private const float PlateHigh = 72f;
    private const float TextLeft = 16f; // clears the ember
    private const float TextRight = 10f;
    /// <summary>
    /// The caption's starting font size; Fit only ever shrinks from here.
    /// </summary>
    private const float LinkMost = 26f;
    /// <summary>
    /// Length of the viewer-count pop, in unscaled seconds, so it still runs while time is paused.
    /// </summary>
    private const float PopFor = 0.35f;

    /// <summary>
    /// A full-canvas container whose active state is both the plate's visibility and the switch
    /// behind Lift.
    /// </summary>
    private static GameObject _root;
    private static RectTransform _plate;
    private static TextMeshProUGUI _code;
    private static TextMeshProUGUI _caption;
    private static GameObject _seats;
    private static Image _seatsIcon;
    private static TextMeshProUGUI _seatsCount;
    /// <summary>
    /// The canvas the plate was built on; Tick compares it each frame and rebuilds when the HUD
    /// canvas object differs.
    /// </summary>
    private static Canvas _canvas;
    /// <summary>
    /// Unscaled time at which the current pop ends; in the past means no pop.
    /// </summary>
    private static float _popUntil;

    private static readonly Color Dim = new Color(1f, 1f, 1f, 0.45f);

    // The caption is fitted only when its text changes.
    private static string _fitted = "";
    /// <summary>
    /// -1 means nothing shown yet, so the first count after a build is written without a pop.
    /// </summary>
    private static int _shownViewers = -1;
    /// <summary>
    /// A reused buffer for GetWorldCorners, so Follow allocates nothing per frame; index 1 is the
    /// top-left corner.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    // How far other popups have to climb to clear the plate while it is shown.
    internal static float Lift => _root != null && _root.activeSelf ? Gap + PlateHigh : 0f;

    // Called every frame; hides the plate when there is nothing to show.
    internal static void Tick()
    {
        // Any missing piece (no fire, HUD off, no GUI, canvas or bar) hides the plate rather than
        // destroying it.
        FinalAscentSummitFire.Fire fire = FinalAscentSummitFire.Current();
        GUIManager gui = GUIManager.instance;
        if (fire == null || !fire.Hud || gui == null || gui.hudCanvas == null || gui.bar == null
            || gui.bar.fullBar == null)
        {
            if (_root != null) _root.SetActive(false);
            return;
        }
        if (_root == null || _canvas != gui.hudCanvas) Build(gui.hudCanvas);
        if (!_root.activeSelf) _root.SetActive(true);

        // The code is assigned every frame, unlike the caption, which is cached because Fit
        // measures text.
        _code.text = fire.Code;
        string caption = FinalAscentSummitFire.ShortSite();
        if (caption != _fitted)
        {
            _fitted = caption;
            _caption.text = caption;
            // 264 is the plate's text width: 290 wide minus TextLeft 16 minus TextRight 10.
            Fit(_caption, LinkMost, 264f);
        }
        Seats();
        Follow(gui.bar.fullBar);
    }

    // The viewer count; the number and its glyph are dimmed at zero and pop when it changes.
    private static void Seats()
    {
        int viewers = FinalAscentSummitFire.Viewers;
        if (viewers != _shownViewers)
        {
            // Only a change from an already shown value starts a pop; the first value after Build
            // sets the text silently.
            if (_shownViewers >= 0) _popUntil = Time.unscaledTime + PopFor;
            _shownViewers = viewers;
            _seatsCount.text = viewers.ToString();
            _seatsCount.color = viewers > 0 ? Color.white : Dim;
            if (_seatsIcon != null) _seatsIcon.color = viewers > 0 ? Color.white : Dim;
        }
        float left = _popUntil - Time.unscaledTime;
        // As `left` runs from 0.35 down to 0, left/PopFor goes 1 to 0 and the sine rises and
        // falls, so the scale goes 1, up to 1.3 at 0.175 s left, back to 1.
        float grow = left > 0f ? 1f + 0.3f * Mathf.Sin(left / PopFor * Mathf.PI) : 1f;
        // Skips the write when the scale is unchanged, so an idle plate does not touch the
        // transform each frame.
        if (_seats.transform.localScale.x != grow)
            _seats.transform.localScale = new Vector3(grow, grow, 1f);
    }

    // Size the text at `most`, then shrink it to fit `width`, in tenths of a point.
    private static void Fit(TMP_Text text, float most, float width)
    {
        // Resetting to `most` first lets a shorter caption grow back after a longer one shrank it.
        text.fontSize = most;
        // The width is measured with no size limits, i.e. the single-line width at size `most`.
        float natural = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;
        if (natural > width)
            text.fontSize = Mathf.Floor(most * width / natural * 10f) / 10f;
    }

    private static void Build(Canvas canvas)
    {
        // On a rebuild for a new canvas the old tree goes, taking its labels with it.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _canvas = canvas;
        // Clearing the caches forces the next Tick to set and fit the caption and write the count
        // into the new labels.
        _fitted = "";
        _shownViewers = -1;
        _root = FinalAscentUiKit.Node("TellaVel_SummitCode", canvas.transform);
        FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
        // A CanvasGroup with raycasts off lets clicks pass through the whole plate to whatever
        // lies under it.
        CanvasGroup group = _root.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        GameObject plateObj = FinalAscentUiKit.Node("Plate", _root.transform);
        _plate = FinalAscentUiKit.Rect(plateObj);
        // Bottom-left anchor and pivot make anchoredPosition the plate's bottom-left corner
        // measured from the root's lower-left, which is what Follow computes.
        _plate.anchorMin = _plate.anchorMax = Vector2.zero;
        _plate.pivot = Vector2.zero;
        _plate.sizeDelta = new Vector2(PlateWide, PlateHigh);
        FinalAscentUiKit.Box(plateObj, new Color(0.05f, 0.05f, 0.07f, 0.72f), FinalAscentUiKit.CardSprite);

        // The ember mark: a thin vertical strip along the left edge.
        GameObject ember = FinalAscentUiKit.Node("Ember", plateObj.transform);
        Image emberImage = ember.AddComponent<Image>();
        RectTransform emberRect = emberImage.rectTransform;
        emberRect.anchorMin = new Vector2(0f, 0f);
        emberRect.anchorMax = new Vector2(0f, 1f);
        emberRect.pivot = new Vector2(0f, 0.5f);
        // The anchors stretch vertically, so -12 makes the strip 12 shorter than the plate, 6 off
        // each end given the centred pivot. It spans x 6–10, under TextLeft 16.
        emberRect.sizeDelta = new Vector2(4f, -12f);
        emberRect.anchoredPosition = new Vector2(6f, 0f);
        emberImage.color = FinalAscentUiKit.Orange;
        emberImage.raycastTarget = false;

        TMP_FontAsset font = FinalAscentUiKit.PeakFont();
        // The caption spans 5 to 29 units below the plate's top, and the code spans 29 to 67,
        // directly under it, inside the 72-unit plate.
        _caption = Text(plateObj.transform, LinkMost, new Color(1f, 0.79f, 0.54f, 1f),
            -5f, 24f);
        _code = Text(plateObj.transform, 32f, Color.white, -29f, 38f);
        _code.characterSpacing = 12f;

        // Seats in the bottom-right corner: the campfire glyph, then the number.
        _seats = FinalAscentUiKit.Node("Seats", plateObj.transform);
        RectTransform seatsRect = FinalAscentUiKit.Rect(_seats);
        // A 76×36 box pinned 10 units from the right and 6 from the bottom of the plate.
        seatsRect.anchorMax = seatsRect.anchorMin = new Vector2(1f, 0f);
        seatsRect.pivot = new Vector2(1f, 0f);
        seatsRect.sizeDelta = new Vector2(76f, 36f);
        seatsRect.anchoredPosition = new Vector2(-10f, 6f);

        // Without a sprite no icon is made and _seatsIcon stays unset, which Seats checks before
        // tinting.
        Sprite fire = FinalAscentSummitPanel.CampfireSprite();
        if (fire != null)
        {
            _seatsIcon = FinalAscentUiKit.Node("Fire", _seats.transform).AddComponent<Image>();
            _seatsIcon.sprite = fire;
            _seatsIcon.preserveAspect = true;
            _seatsIcon.raycastTarget = false;
            RectTransform iconRect = _seatsIcon.rectTransform;
            iconRect.anchorMax = iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.sizeDelta = new Vector2(30f, 30f);
            iconRect.anchoredPosition = Vector2.zero;
        }
        _seatsCount = FinalAscentUiKit.Label(_seats.transform, "0", 28f,
            TextAlignmentOptions.Right, Color.white);
        RectTransform countRect = _seatsCount.rectTransform;
        countRect.anchorMin = Vector2.zero;
        countRect.anchorMax = Vector2.one;
        // The count fills the seats box from x 32, past the 30-wide icon, and overhangs it by 4
        // units at top and bottom.
        countRect.offsetMin = new Vector2(32f, -4f);
        countRect.offsetMax = new Vector2(0f, 4f);
        _seatsCount.textWrappingMode = TextWrappingModes.NoWrap;
        _seatsCount.overflowMode = TextOverflowModes.Overflow;

        // Every label - caption, code, count - wears the game's font AND its material.
        if (font != null)
        {
            _code.font = _seatsCount.font = _caption.font = font;
            // The material is set together with the font; with no font both stay as Label left
            // them.
            _code.fontSharedMaterial = _seatsCount.fontSharedMaterial = _caption.fontSharedMaterial = font.material;
        }
    }

    // One single-line label: x from TextLeft to TextRight, top/height in plate coordinates.
    private static TextMeshProUGUI Text(Transform parent, float size, Color color,
        float top, float height)
    {
        // Starts empty; callers set the text later (Tick for code and caption).
        TextMeshProUGUI text = FinalAscentUiKit.Label(parent, "", size, TextAlignmentOptions.Left, color);
        RectTransform rect = text.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // With top-stretch anchors, the y offsets are measured from the plate's top. Example for
        // the code: top -29, height 38 gives y from -67 to -29.
        rect.offsetMin = new Vector2(TextLeft, top - height);
        rect.offsetMax = new Vector2(-TextRight, top);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        return text;
    }

    // The plate stands Gap px above the bar's top-left corner.
    private static void Follow(RectTransform bar)
    {
        // World corners run bottom-left, top-left, top-right, bottom-right, so Corners[1] is the
        // bar's top-left.
        bar.GetWorldCorners(Corners);
        RectTransform parent = (RectTransform)_root.transform;
        Vector3 local = parent.InverseTransformPoint(Corners[1]);
        Rect rect = parent.rect;
        // Local points are relative to the root's pivot, while the plate is anchored at the root's
        // lower-left, hence subtracting xMin/yMin. Example: a 1920-wide root centred on its pivot
        // has xMin -960, so a corner at local x -900 puts the plate at x 60.
        Vector2 at = new Vector2(local.x - rect.xMin, local.y - rect.yMin + Gap);
        // Writes only on change, so a still bar causes no layout work.
        if (_plate.anchoredPosition != at) _plate.anchoredPosition = at;
    }
}

// =====================================================================================
// =========================  TEST  MENU  ===============================================
// =====================================================================================
//
// A developer dialog built on MenuWindow: a sticky header, a scrolling list of tool rows, a
// "close after action" toggle and a status footer. F6 opens and closes it.
internal static class FinalAscentTestMenu
{
    /// <summary>
    /// One row of the menu. Consecutive tools with the same Section share one heading.
    /// </summary>
    private sealed class Tool
    {
        internal string Section;
        internal string Name;
        internal Func<string> Block;   // a reason the tool is refused, or null
        internal Func<string> State;   // the row's right-hand label
        internal Func<bool> On;        // paints the row highlighted and gilds the label
        internal Action Run;
        /// <summary>
        /// Only with the "close after action" toggle on does a Shows tool close the window after a
        /// successful run.
        /// </summary>
        internal bool Shows;           // the window may close after running it
    }

    private const string Tag = "[FinalAscent]";
    private const Key OpenKey = Key.F6;
    private const float Width = 720f;
    /// <summary>
    /// Rows step down 38 units but their face is 34 tall, leaving a 4-unit gap between rows.
    /// </summary>
    private const float RowHeight = 38f;
    private const float RowFace = 34f;
    private const float Pad = 18f;
    private const float RailWidth = 4f;
    /// <summary>
    /// The space between the bottom of the roll and the close toggle.
    /// </summary>
    private const float ListGap = 6f;

    private static readonly Color Pane = new Color(0.086f, 0.086f, 0.098f, 0.97f);
    private static readonly Color Head = new Color(0.13f, 0.13f, 0.148f, 1f);
    private static readonly Color Row = new Color(0.16f, 0.16f, 0.18f, 1f);
    private static readonly Color RowOn = new Color(0.23f, 0.14f, 0.04f, 1f);
    private static readonly Color RowOff = new Color(0.12f, 0.12f, 0.13f, 1f);
    private static readonly Color Faint = new Color(0.52f, 0.52f, 0.56f, 1f);
    private static readonly Color RailInk = new Color(1f, 1f, 1f, 0.08f);

    // MenuWindow's Open and Close, reflected once; without them the menu stays closed.
    private static MethodInfo _open;
    private static MethodInfo _close;
    /// <summary>
    /// The menu's own overlay canvas, kept across scene loads.
    /// </summary>
    private static Canvas _canvas;
    private static FinalAscentTestWindow _window;
    private static RectTransform _list;      // the part below the roll: the close toggle
    private static RectTransform _items;     // the roll's content
    private static RectTransform _view;
    private static RectTransform _rail;
    private static TextMeshProUGUI _footer;
    private static Toggle _closeToggle;
    /// <summary>
    /// When Paint last ran; Frame repaints once at least a second has passed.
    /// </summary>
    private static float _lastPaint;

    private static readonly List<Tool> Tools = MakeTools();
    /// <summary>
    /// Kept outside the UI so the choice survives the rows being rebuilt; Fill copies it into the
    /// new toggle.
    /// </summary>
    private static bool _closeAfter = true;

    // Host, or not in a room at all.
    private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>
    /// _rows, _shown, _states and _groups share one index per row; ToolRow appends to all four, and
    /// Fill clears all four together.
    /// </summary>
    private static readonly List<Button> _rows = new List<Button>();
    private static readonly List<Tool> _shown = new List<Tool>();       // parallel to _rows
    private static readonly List<TextMeshProUGUI> _states = new List<TextMeshProUGUI>();
    private static readonly List<CanvasGroup> _groups = new List<CanvasGroup>();

    private static List<Tool> MakeTools() => new List<Tool>();

    // Called every frame. F6 toggles the menu for the developer inside a run.
    internal static void Frame()
    {
        // The window's own isOpen is the source of truth, so closes by Esc or pause are seen here
        // too.
        bool open = _window != null && _window.isOpen;
        if (open)
        {
            // Losing the local character or the developer flag closes the menu, and the early
            // return stops the same frame's F6 from reopening it.
            if (Character.localCharacter == null || !FinalAscentScoreboard.Developer)
            {
                Close();
                return;
            }
            if (Time.unscaledTime - _lastPaint >= 1f) Paint();
        }
        // F6 closes an open menu unconditionally, but opens only with a local character present
        // and input not blocked elsewhere.
        if (FinalAscentScoreboard.Developer && Keyboard.current != null && Keyboard.current[OpenKey].wasPressedThisFrame)
        {
            if (open) Close();
            else if (Character.localCharacter != null && !KickHotkey.InputBlocked()) Open();
        }
    }

    private static void Open()
    {
        // Built lazily on first open; if reflection fails, _window stays null, so each later press
        // retries Build and logs again.
        if (_window == null) Build();
        if (_window == null) return;  // Build warned: MenuWindow changed
        // Rows are rebuilt on every open, so the tool list, and the screen size used for the roll
        // height, are read fresh.
        Fill();
        FinalAscentUiKit.PutOnTop(_canvas);
        // Opening goes through the reflected MenuWindow method; Open only gets here after Build
        // found both methods.
        _open.Invoke(_window, null);
    }

    private static void Close()
    {
        // Reached only once Build has produced a window, which implies _close was found; the
        // null-conditional is a further guard.
        if (_window != null && _window.isOpen) _close?.Invoke(_window, null);
    }

    private static void Build()
    {
        // AccessTools.Method looks the methods up regardless of their access level.
        _open = AccessTools.Method(typeof(MenuWindow), "Open");
        _close = AccessTools.Method(typeof(MenuWindow), "Close");
        if (_open == null || _close == null)
        {
            Plugin.Log.LogWarning($"{Tag} MenuWindow.Open/Close not found - the test menu stays closed (the cursor would stay locked).");
            return;
        }

        GameObject canvasObj = new GameObject("FA_TestCanvas");
        // The canvas and window outlive scene loads, so a successful Build happens at most once
        // while they last.
        UnityEngine.Object.DontDestroyOnLoad(canvasObj);
        _canvas = canvasObj.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Fill's roll-height formula mirrors this scaler: 1920×1080 reference, width and height
        // weighted equally.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvasObj.AddComponent<GraphicRaycaster>();

        // The window: anchored on the screen centre.
        GameObject window = FinalAscentUiKit.Node("FA_TestWindow", canvasObj.transform);
        RectTransform pane = FinalAscentUiKit.Rect(window);
        pane.anchorMin = pane.anchorMax = new Vector2(0.5f, 0.5f);
        pane.pivot = new Vector2(0.5f, 0.5f);
        // A placeholder height; Fill sets the real one from its content and the screen.
        pane.sizeDelta = new Vector2(Width, 620f);
        pane.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(window, Pane, null);

        // The header stays put while the roll scrolls under it.
        GameObject head = FinalAscentUiKit.Node("Head", window.transform);
        RectTransform headRect = FinalAscentUiKit.Rect(head);
        headRect.anchorMin = new Vector2(0f, 1f);
        headRect.anchorMax = new Vector2(1f, 1f);
        headRect.pivot = new Vector2(0.5f, 1f);
        // The header is 54 tall; the roll, rail and list all start at -64, leaving 10 units below
        // it.
        headRect.sizeDelta = new Vector2(0f, 54f);
        headRect.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(head, Head, null);
        TextMeshProUGUI title = FinalAscentUiKit.Label(head.transform, "TEST MENU - DEVELOPER",
            28f, TextAlignmentOptions.Left, FinalAscentUiKit.Orange);
        FinalAscentUiKit.Stretch(title.gameObject, Pad, 0f, Pad, 0f);

        // The roll: below the header; its height is set at Fill().
        GameObject scrollObj = FinalAscentUiKit.Node("TestScroll", window.transform);
        _view = FinalAscentUiKit.Rect(scrollObj);
        _view.anchorMin = new Vector2(0f, 1f);
        _view.anchorMax = new Vector2(1f, 1f);
        _view.pivot = new Vector2(0.5f, 1f);
        _view.sizeDelta = new Vector2(0f, 100f);  // overwritten at Fill
        _view.anchoredPosition = new Vector2(0f, -64f);
        _items = FinalAscentUiKit.Rect(FinalAscentUiKit.Node("Tools", scrollObj.transform));
        _items.anchorMin = new Vector2(0f, 1f);
        _items.anchorMax = new Vector2(1f, 1f);
        _items.pivot = new Vector2(0.5f, 1f);
        _items.sizeDelta = new Vector2(0f, 0f);
        _items.anchoredPosition = Vector2.zero;
        Roll(scrollObj, window.transform);

        // Holds the close toggle; Fill moves it below the roll once the roll's height is known.
        _list = FinalAscentUiKit.Rect(FinalAscentUiKit.Node("List", window.transform));
        _list.anchorMin = new Vector2(0f, 1f);
        _list.anchorMax = new Vector2(1f, 1f);
        _list.pivot = new Vector2(0.5f, 1f);
        _list.sizeDelta = new Vector2(0f, 0f);
        _list.anchoredPosition = new Vector2(0f, -64f);        // moved at Fill

        _footer = FinalAscentUiKit.Label(window.transform, "", 19f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
        RectTransform footRect = FinalAscentUiKit.Rect(_footer.gameObject);
        footRect.anchorMin = new Vector2(0f, 0f);
        footRect.anchorMax = new Vector2(1f, 0f);
        footRect.pivot = new Vector2(0.5f, 0f);
        // A 66-tall footer inset by Pad on both sides, 10.8 units above the window's bottom.
        footRect.sizeDelta = new Vector2(-Pad * 2f, 66f);
        footRect.anchoredPosition = new Vector2(0f, 10.8f);

        // _window being set marks the build as complete; Open and Close test it.
        _window = window.AddComponent<FinalAscentTestWindow>();
    }

    // The scrolling viewport with its clip mask and a vertical scrollbar on the right edge.
    private static void Roll(GameObject viewport, Transform into)
    {
        // The transparent Image gives the viewport a graphic to receive drag and scroll events
        // over gaps between rows; RectMask2D clips rows outside it.
        viewport.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        viewport.AddComponent<RectMask2D>();

        ScrollRect roll = viewport.AddComponent<ScrollRect>();
        roll.content = _items;
        roll.viewport = _view;
        roll.horizontal = false;
        roll.vertical = true;
        // Clamped with no inertia, the content cannot overscroll; the smooth-roll install handles
        // wheel movement on top of this.
        roll.movementType = ScrollRect.MovementType.Clamped;
        roll.inertia = false;
        FinalAscentSmoothRoll.Install(roll);

        GameObject railObj = FinalAscentUiKit.Node("Scrollbar", into); // after the roll: drawn on top
        _rail = FinalAscentUiKit.Rect(railObj);
        _rail.anchorMin = new Vector2(1f, 1f);
        _rail.anchorMax = new Vector2(1f, 1f);
        _rail.pivot = new Vector2(1f, 1f);
        _rail.anchoredPosition = new Vector2(-7f, -64f);
        _rail.sizeDelta = new Vector2(RailWidth, 100f);  // sized to the viewport at Fill
        FinalAscentUiKit.Box(railObj, RailInk, null);
        GameObject area = FinalAscentUiKit.Node("Sliding Area", railObj.transform);
        FinalAscentUiKit.Stretch(area, 0f, 0f, 0f, 0f);
        GameObject grab = FinalAscentUiKit.Node("Handle", area.transform);
        RectTransform grabRect = FinalAscentUiKit.Stretch(grab, 0f, 0f, 0f, 0f);
        Image grabImage = FinalAscentUiKit.Box(grab, FinalAscentUiKit.ChalkDim, null);

        Scrollbar rail = railObj.AddComponent<Scrollbar>();
        rail.handleRect = grabRect;
        rail.targetGraphic = grabImage;
        // Bottom-to-top matches ScrollRect's vertical position, where 1 is the top of the content.
        rail.direction = Scrollbar.Direction.BottomToTop;
        roll.verticalScrollbar = rail;
        // Permanent visibility keeps ScrollRect from toggling the bar; Fill instead hides it when
        // everything fits.
        roll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    private static void Fill()
    {
        // Both containers are emptied back to front, so removing children does not shift the
        // indices still to visit.
        foreach (RectTransform box in new[] { _list, _items })
            for (int i = box.childCount - 1; i >= 0; i--)
            {
                GameObject child = box.GetChild(i).gameObject;
                // Destroy reaps at the END of the frame, so hide the child first.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        // The parallel lists are cleared with the rows, so Paint never indexes a stale entry.
        _rows.Clear();
        _shown.Clear();
        _states.Clear();
        _groups.Clear();

        // y runs downward from 0 at the content's top; each helper returns the next free y.
        float y = 0f;
        string section = null;
        foreach (Tool tool in Tools)
        {
            if (tool.Section != section)
            {
                // An extra 4 units separate sections, but not before the first heading.
                if (section != null) y -= 4f;
                section = tool.Section;
                y = Heading(_items, y, section);
            }
            y = ToolRow(tool, y);
        }
        // With no tools the roll holds only this heading, so its height is 26.
        if (Tools.Count == 0) y = Heading(_items, y, "No test tools in this build");
        // Example: one section of two tools gives y = -26 - 38 - 38 = -102, a content height of
        // 102.
        float height = -y;

        // The close toggle sits below the roll, outside it.
        float fy = 0f;
        _closeToggle = FinalAscentUiKit.Check(Line(_list, "CloseRow", fy, RowHeight),
            0f, 0f, Width - Pad * 2f, RowFace,
            "Close the menu after an action seen in the world", 20f, FinalAscentUiKit.Chalk);
        FinalAscentUiKit.SetCheck(_closeToggle, _closeAfter);
        _closeToggle.onValueChanged.AddListener(on => _closeAfter = on);
        fy -= 42f;

        // Everything but the roll, then the roll gets what the scaled screen height allows.
        float bottom = 70f + -fy + Pad + 66f;
        // The geometric mean of the width and height ratios, the same blend the scaler uses at
        // 0.5. Example: 1920×1200 gives 2^(0.076) ≈ 1.054, so screenTall ≈ 1138 units.
        float scale = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(Screen.width / 1920f, 2f),
            Mathf.Log(Screen.height / 1080f, 2f), 0.5f));
        // The Max guards the division if the scale comes out at or near zero.
        float screenTall = Screen.height / Mathf.Max(0.01f, scale);
        // The roll is as tall as its content, up to the screen less 60 and the fixed parts, but
        // never below 180 units. Example at 1080: 1080 - 60 - 196 = 824, so 102 of content shows
        // in full.
        float viewTall = Mathf.Min(height, Mathf.Max(180f, screenTall - 60f - bottom));
        _items.sizeDelta = new Vector2(0f, height);
        _view.sizeDelta = new Vector2(0f, viewTall);
        _rail.sizeDelta = new Vector2(RailWidth, viewTall);
        // The rail shows only when the content is more than half a unit taller than the view.
        _rail.gameObject.SetActive(height > viewTall + 0.5f);
        _list.anchoredPosition = new Vector2(0f, -64f - viewTall - ListGap);
        // The window grows or shrinks to the fixed parts plus the roll.
        _window.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, bottom + viewTall);
        Paint();
    }

    // One line inset by Pad on both sides.
    private static RectTransform Line(RectTransform into, string name, float y, float height)
    {
        RectTransform rect = FinalAscentUiKit.Rect(FinalAscentUiKit.Node(name, into));
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(-Pad * 2f, height);
        rect.anchoredPosition = new Vector2(0f, y);
        return rect;
    }

    private static float Heading(RectTransform into, float y, string text)
    {
        // The heading's font size reuses Pad, 18.
        TextMeshProUGUI head = FinalAscentUiKit.Label(into, text, Pad, TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
        RectTransform rect = head.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(-Pad * 2f, 24f);
        rect.anchoredPosition = new Vector2(0f, y);
        // Headings are 24 tall but advance y by 26, leaving a 2-unit gap before the first row.
        return y - 26f;
    }

    private static float ToolRow(Tool tool, float y)
    {
        GameObject obj = Line(_items, "Row", y, RowFace).gameObject;
        Image image = FinalAscentUiKit.Box(obj, Row, null);

        TextMeshProUGUI name = FinalAscentUiKit.Label(obj.transform, tool.Name, 21f,
            TextAlignmentOptions.Left, FinalAscentUiKit.Chalk);
        FinalAscentUiKit.Stretch(name.gameObject, 16f, 0f, 280f, 0f);

        TextMeshProUGUI state = FinalAscentUiKit.Label(obj.transform, "", 16f,
            TextAlignmentOptions.Right, Faint);
        state.textWrappingMode = TextWrappingModes.NoWrap;
        FinalAscentUiKit.Stretch(state.gameObject, 0f, 0f, 16f, 0f);

        Button button = obj.AddComponent<Button>();
        button.targetGraphic = image;
        button.colors = FinalAscentUiKit.Tint();
        // A local copy gives each click listener the tool of its own row.
        Tool held = tool;
        button.onClick.AddListener(() => Click(held));
        FinalAscentClickSound.Attach(obj);

        _rows.Add(button);
        _shown.Add(tool);
        _states.Add(state);
        // A CanvasGroup per row lets Paint fade a blocked row as a whole.
        _groups.Add(obj.AddComponent<CanvasGroup>());
        return y - RowHeight;
    }

    private static void Click(Tool tool)
    {
        // A null Block means the tool is never refused; a refusal is logged and the row repainted
        // to show the reason.
        string refused = tool.Block?.Invoke();
        if (refused != null)
        {
            Plugin.Log.LogInfo($"{Tag} Test menu: {tool.Name} refused - {refused.ToLowerInvariant()}.");
            Paint();
            return;
        }
        Plugin.Log.LogInfo($"{Tag} Test menu: {tool.Name}.");
        // A throwing tool is logged, not rethrown, and the menu still closes or repaints
        // afterwards.
        try { tool.Run(); }
        catch (Exception ex) { Plugin.Log.LogWarning($"{Tag} Test menu: {tool.Name} failed: {ex}"); }
        if (tool.Shows && _closeAfter) Close();
        else Paint();
    }

    // Repaints every row's state and the footer; called on open, after a click and once a
    // second while the window is open.
    private static void Paint()
    {
        _lastPaint = Time.unscaledTime;
        for (int i = 0; i < _rows.Count; i++)
        {
            // Skips rows whose objects Unity reports as destroyed.
            if (_rows[i] == null) continue;
            Tool tool = _shown[i];
            string blocked = Safe(tool.Block);
            // On is only asked for unblocked rows, and a throwing On counts as off.
            bool on = blocked == null && tool.On != null && SafeOn(tool.On);
            ((Image)_rows[i].targetGraphic).color = blocked != null ? RowOff : on ? RowOn : Row;
            _rows[i].interactable = blocked == null;
            _groups[i].alpha = blocked != null ? 0.4f : 1f;
            // A refusal reason takes the place of the State label; a null State leaves it empty.
            _states[i].text = blocked ?? Safe(tool.State) ?? "";
            _states[i].color = on ? FinalAscentUiKit.Orange : Faint;
        }
        if (_footer == null) return;
        string folder = FinalAscentStore.Folder;
        // The file check runs on every paint, so the footer reflects the probe file within about a
        // second.
        bool probe = folder != null && File.Exists(Path.Combine(folder, "buildprobe.txt"));
        _footer.text = $"F6 or Esc closes  ·  {(Host ? "host" : "guest")}\n"
            + $"Diagnose {(Plugin.Diagnosing ? "on" : "off")}  ·  buildprobe.txt {(probe ? "present" : "absent")}  ·  log lines start with \"Test menu:\"";
    }

    // A throwing state getter shows the exception's type name instead of breaking the paint.
    private static string Safe(Func<string> get)
    {
        // A null getter gives null, which Paint reads as "not blocked" or "no state".
        try { return get?.Invoke(); }
        catch (Exception ex) { return "ERROR: " + ex.GetType().Name.ToUpperInvariant(); }
    }

    private static bool SafeOn(Func<bool> get)
    {
        // Needs a non-null getter; Paint checks tool.On before calling.
        try { return get(); } catch (Exception) { return false; }
    }
}

// The dialog's window behaviour: not open on start, shows the cursor, blocks player input,
// and closes on UI cancel or pause.
internal sealed class FinalAscentTestWindow : MenuWindow
{
    /// <summary>
    /// Adding the component during Build leaves the window shut until Open is invoked.
    /// </summary>
    public override bool openOnStart => false;
    public override bool showCursorWhileOpen => true;
    public override bool blocksPlayerInput => true;
    /// <summary>
    /// The footer's "Esc closes" rests on this flag.
    /// </summary>
    public override bool closeOnUICancel => true;
    public override bool closeOnPause => true;
    public override bool selectOnOpen => false;
}
