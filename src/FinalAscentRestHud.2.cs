/*
 * Draws a rest banner on the game's HUD canvas and keeps it just above the bar, once per frame
 * through Tick. Wanted picks one of four states from the local character's rest area and the pause
 * flag, refreshes the head count every quarter second and has Note log each change. Tick then
 * rebuilds the plate if the HUD canvas changed, and Paint, Pop and Follow write text, scale and
 * position only when they differ. All state lives in static fields shared across frames, so Wanted
 * must run before Paint, which reads the counts Wanted stored.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

internal static class FinalAscentRestHud
{
    private const string Tag = "[FinalAscent]";
    private const float Gap = 10f;
    private const float PlateWide = 330f;
    private const float PlateHigh = 62f;
    private const float TextLeft = 54f; // past the icon
    private const float TextRight = 10f;
    private const float TitleSize = 26f;
    private const float LineSize = 19f;
    /// <summary>
    /// Seconds the banner keeps showing Paused or Waiting after the player leaves the area.
    /// </summary>
    private const float Linger = 0.5f;
    /// <summary>
    /// Seconds between head counts while the player is inside and the pause is off.
    /// </summary>
    private const float CountEvery = 0.25f;
    private const float PopFor = 0.35f;
    private static readonly Color Gold = new(1f, 0.839f, 0.349f, 1f);
    private static readonly Color Dim = new(1f, 1f, 1f, 0.45f);
    /// <summary>
    /// Reused buffer that GetWorldCorners fills each frame, so Follow allocates nothing.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static GameObject _root;
    private static CanvasGroup _group;
    private static RectTransform _plate;
    private static Image _edge;
    private static Image _icon;
    private static TextMeshProUGUI _title;
    private static TextMeshProUGUI _line;
    private static Canvas _canvas;
    /// <summary>
    /// A value of -1 means the player is inside or not being tracked; otherwise it holds the
    /// unscaled time the player left the area.
    /// </summary>
    private static float _outsideSince = -1f;
    private static float _countDue;
    private static int _living;
    private static int _inside;
    /// <summary>
    /// Kept after leaving an area, so the lingering banner and the log still carry its name.
    /// </summary>
    private static string _label = "";
    private static Show _shown = Show.None;
    /// <summary>
    /// Packed signature of the last written line; -1 never matches a computed value, so it forces a
    /// rewrite.
    /// </summary>
    private static int _lineSig = -1;
    private static float _popUntil;
    /// <summary>
    /// Signature and label of the last logged state, which Note uses to log each change only once.
    /// </summary>
    private static int _noteSig = -1;
    private static string _noteLabel;

    internal static void Tick()
    {
        Show show = Wanted(out GUIManager gui);
        if (show == Show.None)
        {
            // Hides only when active, so a hidden banner costs no SetActive call each frame.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            // Resetting this makes Paint rewrite every element when the banner next appears.
            _shown = Show.None;
            return;
        }
        // Wanted returns a visible state only after checking gui, its canvas and its bar, so they
        // are non-null here.
        if (_root == null || _canvas != gui.hudCanvas) Build(gui.hudCanvas);
        if (!_root.activeSelf) _root.SetActive(true);
        Paint(show);
        Pop();
        Follow(gui.bar.fullBar);
    }

    /// <summary>
    /// Paused and Waiting mean the player is inside, with the pause on or off; Group means the
    /// pause is on while the player is outside.
    /// </summary>
    private enum Show
    {
        None,
        Paused,
        Waiting,
        Group
    }

    /// <summary>What the banner should do this frame. It stays up for half a second after you
    /// step out of a rest area, so standing on its edge does not make it flicker.</summary>
    private static Show Wanted(out GUIManager gui)
    {
        gui = GUIManager.instance;
        if (!FinalAscentRestPause.Any || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild ||
            FinalAscentBuilder.Building || gui == null || gui.hudCanvas == null || gui.bar == null ||
            gui.bar.fullBar == null || GUIManager.InPauseMenu || EndScreen.instance != null &&
            EndScreen.instance.isOpen)
        {
            // Clears the linger timer so a hidden banner cannot resume a stale countdown.
            _outsideSince = -1f;
            return Show.None;
        }
        Character me = Character.localCharacter;
        if (me == null || me.data == null) return Show.None;
        // A dead player counts as outside any area.
        FinalAscentRestArea area = me.data.dead ? null : FinalAscentRestPause.AreaAt(me.Center);
        float now = Time.unscaledTime;
        if (area != null)
        {
            _label = area.Label;
            _outsideSince = -1f;
        }
        else
        {
            // Only the first frame outside records the time, so later frames measure from that
            // moment.
            if (_outsideSince < 0f) _outsideSince = now;
        }
        // Example: the player leaves at 10.0 s while Waiting; at 10.3 s inside stays true, and
        // from 10.5 s it is false. Lingering never extends Group.
        bool inside = area != null || _outsideSince >= 0f && now - _outsideSince < Linger &&
            (_shown == Show.Paused || _shown == Show.Waiting);
        bool paused = FinalAscentRestPause.Paused;
        // The count is only needed for the Waiting line, so it is skipped while paused.
        if (inside && !paused && now >= _countDue)
        {
            _countDue = now + CountEvery;
            FinalAscentRestPause.Census(out _living, out _inside);
        }
        Show show = inside ? paused ? Show.Paused : Show.Waiting : paused ? Show.Group : Show.None;
        Note(show, inside, paused);
        return show;
    }

    /// <summary>Logs the banner's state once each time it changes: the area, whether the player is
    /// inside, and whether the pause is on or how many are still needed.</summary>
    private static void Note(Show show, bool inside, bool paused)
    {
        int need = FinalAscentRestPause.Needed(_living);
        // Low bits hold the state times four plus inside and paused flags; bits 8 to 15 hold the
        // inside count and 16 to 23 the needed count. Example: Waiting, inside, 3 of 4 gives 11 +
        // 768 + 262144 = 262923.
        int sig = show == Show.None ? 0 : 1 + (int)show * 4 + (inside ? 2 : 0) + (paused ? 1 : 0) +
            (paused ? 0 : ((_inside & 255) << 8 | (need & 255) << 16));
        // Labels are compared by reference, so a new label string logs again even when the
        // signature matches.
        if (sig == _noteSig && (show == Show.None || (object)_label == _noteLabel)) return;
        _noteSig = sig;
        _noteLabel = _label;
        // Hidden states are not logged, but storing signature 0 lets the next visible state log.
        if (show != Show.None) Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0} Rest HUD: {1} {2}, pause {3}", Tag, _label, inside ? "inside" : "outside",
            paused ? "ON" : string.Format(CultureInfo.InvariantCulture, "waiting ({0}/{1})", _inside, need)));
    }

    /// <summary>Writes the title, colours and line only when they change, since the banner is
    /// updated every frame.</summary>
    private static void Paint(Show show)
    {
        int need = FinalAscentRestPause.Needed(_living);
        // Paused and Group have a fixed line, so they share signature 0; Waiting packs its counts
        // the same way Note does.
        int line = show == Show.Waiting ? 1 + ((_inside & 255) << 8 | (need & 255) << 16) : 0;
        if (show != _shown)
        {
            // The pop plays only on entering Paused.
            if (show == Show.Paused) _popUntil = Time.unscaledTime + PopFor;
            _shown = show;
            _title.text = FinalAscentText.Get(show == Show.Group ? "rest.hud.group" : "rest.hud.title");
            _title.color = show == Show.Waiting ? Color.white : Gold;
            _line.color = show == Show.Waiting ? Dim : Color.white;
            _edge.color = show == Show.Waiting ? Dim : Gold;
            if (_icon != null) _icon.color = show == Show.Waiting ? Dim : Color.white;
            _group.alpha = show == Show.Group ? 0.75f : 1f;
            // Forces the line to be rewritten after every state change.
            _lineSig = -1;
        }
        if (line != _lineSig)
        {
            _lineSig = line;
            _line.text = show == Show.Waiting ?
                FinalAscentText.Format("rest.hud.waiting", _inside, need)
                : FinalAscentText.Get("rest.hud.paused");
            // The line gets the plate width less the text insets: 330 - 54 - 10 = 266.
            Fit(_line, LineSize, PlateWide - TextLeft - TextRight);
        }
    }

    /// <summary>Half a beat of size when he goes still. Only the scale is written, and only while it
    /// changes, so the plate is not dirtied every frame after the pop has finished.</summary>
    private static void Pop()
    {
        float left = _popUntil - Time.unscaledTime;
        // Left runs from PopFor down to 0, so the sine goes from 0 up to 1 and back. The plate
        // grows to 1.12 at 0.175 s, then returns to 1.
        float grow = left > 0f ? 1f + 0.12f * Mathf.Sin(left / PopFor * Mathf.PI) : 1f;
        // The scale is uniform, so comparing x is enough.
        if (_plate.localScale.x != grow) _plate.localScale = new Vector3(grow, grow, 1f);
    }

    /// <summary>Shrinks the font so the whole line fits the given width instead of running past it.</summary>
    private static void Fit(TMP_Text text, float most, float width)
    {
        // Resets to the full size before measuring, so repeated calls do not shrink on top of an
        // earlier shrink.
        text.fontSize = most;
        float wanted = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;
        // Scales the size by the width ratio, rounded down to a tenth. Example: 19, width 266,
        // wanted 300 gives 16.846, floored to 16.8.
        if (wanted > width) text.fontSize = Mathf.Floor(most * width / wanted * 10f) / 10f;
    }

    private static void Build(Canvas canvas)
    {
        // Removes the plate built on the previous canvas.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _canvas = canvas;
        _shown = Show.None;
        _lineSig = -1;
        _root = FinalAscentUiKit.Node("TellaVel_RestPlate", canvas.transform);
        // The root fills the canvas, so Follow can use its rect as the coordinate space for
        // placing the plate.
        FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
        _group = _root.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = false;
        _group.interactable = false;
        var pill = FinalAscentUiKit.Node("Plate", _root.transform);
        _plate = FinalAscentUiKit.Rect(pill);
        // Anchors and pivot sit at the root's bottom-left, which matches the offset Follow
        // computes.
        _plate.anchorMin = _plate.anchorMax = _plate.pivot = Vector2.zero;
        _plate.sizeDelta = new Vector2(PlateWide, PlateHigh);
        FinalAscentUiKit.Box(pill, new Color(0.05f, 0.05f, 0.07f, 0.72f), FinalAscentUiKit.CardSprite);
        var edge = FinalAscentUiKit.Node("Accent", pill.transform);
        _edge = edge.AddComponent<Image>();
        var edgeRt = _edge.rectTransform;
        edgeRt.anchorMin = new Vector2(0f, 0f);
        edgeRt.anchorMax = new Vector2(0f, 1f);
        edgeRt.pivot = new Vector2(0f, 0.5f);
        // The strip is 4 units wide, 6 in from the left, and 6 shorter at top and bottom under the
        // stretched anchors.
        edgeRt.sizeDelta = new Vector2(4f, -12f);
        edgeRt.anchoredPosition = new Vector2(6f, 0f);
        _edge.color = Gold;
        _edge.raycastTarget = false;
        // The icon is optional; when absent, _icon is null and Paint skips it.
        var flame = FinalAscentSummitPanel.CampfireSprite();
        if (flame != null)
        {
            _icon = FinalAscentUiKit.Node("Fire", pill.transform).AddComponent<Image>();
            _icon.sprite = flame;
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            var icon = _icon.rectTransform;
            icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
            icon.pivot = new Vector2(0f, 0.5f);
            icon.sizeDelta = new Vector2(32f, 32f);
            icon.anchoredPosition = new Vector2(16f, 0f);
        }
        else _icon = null;
        _title = Text(pill.transform, TitleSize, Gold, -5f, 28f);
        _line = Text(pill.transform, LineSize, Color.white, -33f, 24f);
        var peak = FinalAscentUiKit.PeakFont();
        if (peak != null)
        {
            _title.font = _line.font = peak;
            _title.fontSharedMaterial = _line.fontSharedMaterial = peak.material;
        }
    }

    /// <summary>
    /// Builds a single-line label that stretches across the plate's top, inset by TextLeft and
    /// TextRight.
    /// </summary>
    private static TextMeshProUGUI Text(Transform parent, float size, Color color, float top, float height)
    {
        var text = FinalAscentUiKit.Label(parent, "", size, TextAlignmentOptions.Left, color);
        var rt = text.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.offsetMin = new Vector2(TextLeft, top - height);
        rt.offsetMax = new Vector2(-TextRight, top);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Fit() measures the whole line and shrinks to it.
        text.overflowMode = TextOverflowModes.Overflow;
        return text;
    }

    private static void Follow(RectTransform bar)
    {
        bar.GetWorldCorners(Corners);
        RectTransform parent = (RectTransform)_root.transform;
        // The bar corner in the root's local space; subtracting the root rect's minimum turns it
        // into an offset from the root's bottom-left.
        Vector3 topRight = parent.InverseTransformPoint(Corners[1]);
        Rect rect = parent.rect;
        // Raised by Gap plus FinalAscentSummitHud.Lift above that corner.
        var at = new Vector2(topRight.x - rect.xMin, topRight.y - rect.yMin + Gap + FinalAscentSummitHud.Lift);
        if (_plate.anchoredPosition != at) _plate.anchoredPosition = at;
    }
}
