using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TrueFinalAscent;

// The sign above the Summit bar, so a climber can read the code off and call it to a friend.
//
// It is drawn on the game's own hud canvas, not on an overlay of ours.
//
// A caption with no room to spare is not cut off with an ellipsis but shrunk to the tenth of a point at which it fits.
//
// A dark, translucent plate sits behind the words so they stay readable over the scene.
internal static class FinalAscentSummitHud
{
    const float Gap = 10f;                // space between the bar and the plate

    const float PlateWide = 290f;         // the plate under the words

    const float PlateHigh = 72f;

    const float TextLeft = 16f;           // clear of the plate's ember strip and edge

    const float TextRight = 10f;

    const float LinkMost = 26f;

    const float PopFor = 0.35f;           // seconds the count swells when it changes

    static readonly Color Dim = new(1f, 1f, 1f, 0.45f);

    static GameObject _root;

    static RectTransform _plate;

    static TextMeshProUGUI _code;

    static TextMeshProUGUI _caption;

    static GameObject _seats;

    static Image _seatsIcon;

    static TextMeshProUGUI _seatsCount;

    static Canvas _canvas;

    static string _fitted = "";           // the word last fitted, so refitting happens once

    static int _shownViewers = -1;

    static float _popUntil;

    static readonly Vector3[] Corners = new Vector3[4];

    // How much extra the HUD asks of its own corner. Zero while the sign is hidden, so a normal run is unchanged.
    internal static float Lift => _root != null && _root.activeSelf ? Gap + PlateHigh : 0f;

    internal static void Tick()
    {
        var fire = FinalAscentSummitFire.Current();

        var gui = GUIManager.instance;

        if (fire == null || !fire.Hud
            || gui == null || gui.hudCanvas == null || gui.bar == null || gui.bar.fullBar == null)
        {
            // Hiding rather than destroying keeps the built sign for the next session and brings
            // Lift back to zero.
            if (_root != null)
            {
                _root.SetActive(false);
            }

            return;
        }

        // A new hud canvas, for instance after a scene change, means the old sign hangs off a
        // canvas no longer shown, so the sign is rebuilt on the current one.
        if (_root == null || _canvas != gui.hudCanvas)
        {
            Build(gui.hudCanvas);
        }

        if (!_root.activeSelf)
        {
            _root.SetActive(true);
        }

        _code.text = fire.Code;

        string site = FinalAscentSummitFire.ShortSite();

        // Refits only when the caption text changes, because measuring the preferred width on
        // every frame would redo layout work for nothing.
        if (site != _fitted)
        {
            _fitted = site;
            _caption.text = site;
            Fit(_caption, LinkMost, PlateWide - TextLeft - TextRight);
        }

        Seats();
        Follow(gui.bar.fullBar);
    }

    // The seat count and what it is counting.
    //
    // Dim at zero rather than hidden. It swells once when the number changes, but not on the first value shown.
    static void Seats()
    {
        int viewers = FinalAscentSummitFire.Viewers;

        if (viewers != _shownViewers)
        {
            // A shownViewers of -1 means nothing has been shown yet, so the first value appears
            // without a swell.
            if (_shownViewers >= 0)
            {
                _popUntil = Time.unscaledTime + PopFor;
            }

            _shownViewers = viewers;
            _seatsCount.text = viewers.ToString();
            _seatsCount.color = viewers > 0 ? Color.white : Dim;

            if (_seatsIcon != null)
            {
                _seatsIcon.color = viewers > 0 ? Color.white : Dim;
            }
        }

        float left = _popUntil - Time.unscaledTime;

        // Half a sine over the swell time: left runs from PopFor down to 0, so the scale rises
        // from 1 to 1.3 at the midpoint and settles back to exactly 1, with no jump at either end.
        float scale = left > 0f ? 1f + 0.3f * Mathf.Sin(left / PopFor * Mathf.PI) : 1f;

        // Writing the scale only when it differs avoids dirtying the layout every frame while the
        // count is at rest.
        if (_seats.transform.localScale.x != scale)
        {
            _seats.transform.localScale = new Vector3(scale, scale, 1f);
        }
    }

    // The size, rounded down to tenths and never larger than `most`, at which the text fits the width.
    static void Fit(TMP_Text text, float most, float width)
    {
        text.fontSize = most;

        // Measured at the full size with no bounds, so the ratio below is taken against the
        // caption's unwrapped single-line width.
        float natural = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;

        if (natural > width)
        {
            // The width is taken to scale linearly with font size, so the size shrinks by the
            // ratio of room to natural width. With most 26, room 264 and natural 330, this gives
            // 20.8; flooring to tenths keeps it just inside rather than a hair over.
            text.fontSize = Mathf.Floor(most * width / natural * 10f) / 10f;
        }
    }

    static void Build(Canvas canvas)
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }

        _canvas = canvas;
        // Clearing these makes the next Tick refit the caption and set the count on the fresh
        // labels; a shownViewers of -1 also stops the first count from swelling.
        _fitted = "";
        _shownViewers = -1;

        _root = FinalAscentUiKit.Node("TellaVel_SummitCode", canvas.transform);
        FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);

        var cg = _root.AddComponent<CanvasGroup>();
        // The sign never takes clicks, so the game's hud underneath keeps working through it.
        cg.blocksRaycasts = false;
        cg.interactable = false;

        GameObject plateBld = FinalAscentUiKit.Node("Plate", _root.transform);
        _plate = FinalAscentUiKit.Rect(plateBld);

        // Anchored bottom left; Follow moves it to just above the bar.
        _plate.anchorMin = _plate.anchorMax = Vector2.zero;
        _plate.pivot = Vector2.zero;
        _plate.sizeDelta = new Vector2(PlateWide, PlateHigh);

        // Dark and translucent, with an orange strip down the left.
        FinalAscentUiKit.Box(plateBld, new Color(0.05f, 0.05f, 0.07f, 0.72f), FinalAscentUiKit.CardSprite);

        var strip = FinalAscentUiKit.Node("Ember", plateBld.transform).AddComponent<Image>();
        RectTransform sr = strip.rectTransform;
        sr.anchorMin = new Vector2(0f, 0f);
        sr.anchorMax = new Vector2(0f, 1f);
        sr.pivot = new Vector2(0f, 0.5f);
        // A negative height on a stretched axis insets the strip 6 units from the top and from the
        // bottom of the plate.
        sr.sizeDelta = new Vector2(4f, -12f);
        sr.anchoredPosition = new Vector2(6f, 0f);
        strip.color = FinalAscentUiKit.Orange;
        strip.raycastTarget = false;

        TMP_FontAsset peak = FinalAscentUiKit.PeakFont();

        // The caption takes the top 24 units and the code the next 38 below a 5-unit margin; both
        // are laid out from the plate's top edge.
        _caption = Text(plateBld.transform, LinkMost, new Color(1f, 0.79f, 0.54f, 1f), -5f, 24f);
        _code = Text(plateBld.transform, 32f, Color.white, -29f, 38f);

        // Spaced so the code is easy to write down.
        _code.characterSpacing = 12f;

        _seats = FinalAscentUiKit.Node("Seats", plateBld.transform);
        RectTransform seatsRt = FinalAscentUiKit.Rect(_seats);
        seatsRt.anchorMin = seatsRt.anchorMax = new Vector2(1f, 0f);
        seatsRt.pivot = new Vector2(1f, 0f);
        seatsRt.sizeDelta = new Vector2(76f, 36f);
        seatsRt.anchoredPosition = new Vector2(-10f, 6f);

        // The campfire icon, left of the count, when the sprite is available.
        Sprite cam = FinalAscentSummitPanel.CampfireSprite();

        if (cam != null)
        {
            _seatsIcon = FinalAscentUiKit.Node("Fire", _seats.transform).AddComponent<Image>();
            _seatsIcon.sprite = cam;
            _seatsIcon.preserveAspect = true;
            _seatsIcon.raycastTarget = false;

            RectTransform iconRt = _seatsIcon.rectTransform;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.sizeDelta = new Vector2(30f, 30f);
            iconRt.anchoredPosition = Vector2.zero;
        }

        _seatsCount = FinalAscentUiKit.Label(_seats.transform, "0", 28f,
            TextAlignmentOptions.Right, Color.white);

        RectTransform seatsCountRt = _seatsCount.rectTransform;
        seatsCountRt.anchorMin = Vector2.zero;
        seatsCountRt.anchorMax = Vector2.one;
        // The 32-unit left inset keeps the right-aligned count clear of the 30-wide icon, and the
        // 4-unit overhang above and below gives the 28-point digits room.
        seatsCountRt.offsetMin = new Vector2(32f, -4f);
        seatsCountRt.offsetMax = new Vector2(0f, 4f);

        // A longer count overflows to the left rather than wrapping or showing an ellipsis.
        _seatsCount.textWrappingMode = TextWrappingModes.NoWrap;
        _seatsCount.overflowMode = TextOverflowModes.Overflow;

        if (peak != null)
        {
            _code.font = _caption.font = _seatsCount.font = peak;
            _code.fontSharedMaterial = _caption.fontSharedMaterial = _seatsCount.fontSharedMaterial = peak.material;
        }
    }

    static TextMeshProUGUI Text(Transform parent, float size, Color color, float top, float height)
    {
        var t = FinalAscentUiKit.Label(parent, "", size, TextAlignmentOptions.Left, color);
        RectTransform rt = t.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.offsetMin = new Vector2(TextLeft, top - height);
        rt.offsetMax = new Vector2(-TextRight, top);
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        return t;
    }

    // Places the plate just above the bar's top-left corner, taking that corner through world space into the root's local space.
    static void Follow(RectTransform bar)
    {
        bar.GetWorldCorners(Corners);

        var rt = (RectTransform)_root.transform;
        // Corner index 1 of GetWorldCorners is the top-left corner.
        Vector3 local = rt.InverseTransformPoint(Corners[1]);
        Rect rect = rt.rect;

        // The plate's pivot and anchors are both at the root's bottom left, so the offset is
        // measured from rect.xMin and rect.yMin, not from the root's pivot, and Gap lifts it clear
        // of the bar.
        var anchored = new Vector2(local.x - rect.xMin, local.y - rect.yMin + Gap);

        // Skips the write when the plate is already in place, so a still bar causes no rebuild of
        // the canvas.
        if (_plate.anchoredPosition != anchored)
        {
            _plate.anchoredPosition = anchored;
        }
    }
}
