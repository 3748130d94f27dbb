/*
 * Draws two HUD elements and keeps all their state in static fields. The first is a rest plate on
 * the game's HUD canvas. It shows the rest area the climber is in, the party head count and
 * whether the pause is on, or it points toward the nearest rest area not yet reached. The second
 * is a bottom-centre toast on its own overlay canvas that reports the daily run's submission
 * outcome and short warnings. In the plate's Tick, Wanted picks the face, Paint redraws only when
 * a signature of its inputs changes, and Follow pins the plate above the stamina bar. On the
 * toast, a warning takes the plate for eleven seconds, and then any outcome it interrupted is
 * shown again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

// Tells a climber three things the campfire UI cannot: which rest area they are
// at or walking into, how many of the party are on it, and whether the pause
// between legs is actually being counted.
//
// The plate lives on the game's own canvas rather than ours.
internal static class FinalAscentRestHud
{
    // Prefixes the telemetry lines of this one screen.
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Gold colours the accents of every face except Waiting, which uses Dim (white at 45% alpha)
    /// for its line, edge and icon.
    /// </summary>
    private static readonly Color Gold = new(1f, 0.839f, 0.349f, 1f);
    private static readonly Color Dim = new(1f, 1f, 1f, 0.45f);

    /// <summary>
    /// Vertical space in canvas units between the top of the stamina bar and the bottom of the
    /// plate.
    /// </summary>
    private const float Gap = 10f;
    private const float PlateWide = 330f;
    private const float PlateHigh = 62f;
    // Where the text starts and stops.
    private const float TextLeft = 54f;
    private const float TextRight = 10f;
    /// <summary>
    /// Replaces TextRight as the right inset on the guide face, leaving room for the 40-unit arrow
    /// placed 30 units in from the right edge.
    /// </summary>
    private const float ArrowRoom = 64f;
    /// <summary>
    /// 330 - 54 = 276; Fit subtracts the right inset again, so text gets 266 units normally and 212
    /// on the guide face.
    /// </summary>
    private const float MaxText = PlateWide - TextLeft;
    private const float TitleSize = 26f;
    private const float LineSize = 19f;
    /// <summary>
    /// Seconds after stepping off an area during which a Paused or Waiting face is kept.
    /// </summary>
    private const float Linger = 0.5f;
    /// <summary>
    /// Seconds between party head counts while the waiting face is up.
    /// </summary>
    private const float CountEvery = 0.25f;
    private const float PopFor = 0.35f;
    // How close a rest area has to be before the plate stops being about the rule
    // and starts being a way to the rule.
    private const float GuideMeters = 250f;

    // Areas already arrived at; cleared while a floor is being built.
    private static readonly HashSet<FinalAscentRestArea> Been = [];
    /// <summary>
    /// Rounded meters to the guide target; it is folded into the line signature, so the distance
    /// text is rewritten only when this value changes.
    /// </summary>
    private static int _meters = -1;
    private static readonly Vector3[] Corners = new Vector3[4];
    private static FinalAscentRestArea _target;
    private static Image _arrow;
    private static GameObject _root;
    private static CanvasGroup _group;
    private static RectTransform _plate;
    private static Image _edge;
    private static Image _icon;
    private static TextMeshProUGUI _title;
    private static TextMeshProUGUI _line;
    private static Canvas _canvas;
    /// <summary>
    /// True when the climber is in no area; Paint uses it to give a lingering Paused face the group
    /// wording.
    /// </summary>
    private static bool _outside;
    private static float _countDue;
    /// <summary>
    /// _living and _inside come from the last census and stop updating while paused or off an area.
    /// </summary>
    private static int _living;
    private static int _inside;
    private static float _popUntil;

    /// <summary>
    /// Gives the plate's reserved height, TextBelow, only while the plate is showing, and zero
    /// otherwise.
    /// </summary>
    internal static float Lift => _root != null && _root.activeSelf ? TextBelow : 0f;
    /// <summary>
    /// Area name used by the line and the logs; it keeps its last value while the plate shows no
    /// area.
    /// </summary>
    private static string _label = "";

    // When the climber left a rest area, or -1 while inside one. The plate keeps
    // its face for Linger seconds after leaving, so it does not flicker at the edge.
    private static float _outsideSince = -1f;
    private static Show _shown = Show.None;
    private static int _lineSig = -1;

    /// <summary>
    /// Per frame: pick the face and hide if there is none; otherwise rebuild when the HUD canvas
    /// has changed, then paint, aim, swell and position, in that order.
    /// </summary>
    internal static void Tick()
    {
        var show = Wanted(out var gui);
        if (show == Show.None)
        {
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
            // Recording None makes the next visible face count as a change, so Paint fully
            // restyles it when it returns.
            _shown = show;
            return;
        }

        // A different HUD canvas needs a fresh plate, because the old plate was parented to the
        // previous canvas.
        if (_root == null || _canvas != gui.hudCanvas)
        {
            Build(gui.hudCanvas);
        }

        if (!_root.activeSelf)
        {
            _root.SetActive(true);
        }

        Paint(show);
        if (show == Show.Guide)
        {
            Aim();
        }

        Pop();
        Follow(gui.bar.fullBar);
    }

    // Everything that decides the plate's face, in one place.
    private static Show Wanted(out GUIManager gui)
    {
        gui = GUIManager.instance;

        // Any one of these hides the plate: no rest areas, the mode inactive or not chain-built, a
        // floor being built, missing HUD parts, the pause menu open, or the end screen up.
        if (!FinalAscentRestPause.Any || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild
            || FinalAscentBuilder.Building
            || gui == null || gui.hudCanvas == null || gui.bar == null || gui.bar.fullBar == null
            || GUIManager.InPauseMenu
            || (EndScreen.instance != null && EndScreen.instance.isOpen))
        {
            // Clearing the leave time keeps the linger from carrying across a hidden stretch.
            _outsideSince = -1f;
            // A floor being built starts the arrival list over.
            if (FinalAscentBuilder.Building)
            {
                Been.Clear();
            }
            return Show.None;
        }

        var character = Character.localCharacter;
        if (character == null || character.data == null)
        {
            // Returns before Note, so the last logged state stays as it was.
            return Show.None;
        }

        // A dead climber is not sitting anywhere.
        var area = character.data.dead ? null : FinalAscentRestPause.AreaAt(character.Center);
        _outside = area == null;

        var now = Time.unscaledTime;
        if (area != null)
        {
            _label = area.Label;
            _outsideSince = -1f;
            // Arrival is what the guide promises, and it promises fresh arrival.
            Been.Add(area);
        }
        else if (_outsideSince < 0f)
        {
            // Only the first frame outside stamps the time, so the linger is measured from the
            // moment of leaving.
            _outsideSince = now;
        }

        // Leaving at t=10.0 with the waiting face up keeps sitting true until t=10.5. The linger
        // needs a Paused or Waiting face already shown, so merely brushing an area edge never
        // starts it.
        var sitting = area != null
            || (_outsideSince >= 0f && now - _outsideSince < Linger
                && (_shown == Show.Paused || _shown == Show.Waiting));

        var paused = FinalAscentRestPause.Paused;

        // The census is the expensive part, so it stops the instant there is no
        // caption and is sampled rather than recounted every frame. Only while
        // the count can change the caption: an already-paused group does not care.
        if (sitting && !paused && now >= _countDue!)
        {
            _countDue = now + CountEvery;
            FinalAscentRestPause.Census(out _living, out _inside);
        }

        // Sitting and paused gives Paused; sitting alone gives Waiting; paused alone gives Group,
        // because the pause is on elsewhere; neither gives None.
        var show = sitting
            ? paused ? Show.Paused : Show.Waiting
            : paused ? Show.Group : Show.None;

        // Only when nothing else is shown.
        if (show == Show.None && !character.data.dead && Nearest(character.Center))
        {
            show = Show.Guide;
            // The guide face names the target area, not the last area stood in.
            _label = _target.Label;
        }

        Note(show, sitting, paused);
        return show;
    }

    /// <summary>
    /// Finds the closest area not yet arrived at within GuideMeters; on success it leaves the area
    /// in _target and its distance in _meters.
    /// </summary>
    private static bool Nearest(Vector3 from)
    {
        // Squared distances, so the whole scan takes no roots; the threshold is
        // squared once rather than converted per area.
        var best = GuideMeters / CharacterStats.unitsToMeters;
        best *= best;
        _target = null;

        foreach (var area in FinalAscentRestPause.All)
        {
            if (area == null || Been.Contains(area))
            {
                continue;
            }

            // Comparing with <= against a shrinking best keeps the closest area; on a tie, the
            // later one in the list wins.
            var d = (area.transform.position - from).sqrMagnitude;
            if (d <= best)
            {
                best = d;
                _target = area;
            }
        }

        if (_target == null)
        {
            return false;
        }

        // Only the winner's squared distance is rooted: 10000 squared units gives 100 units, which
        // is then converted to meters and rounded.
        _meters = Mathf.RoundToInt(Mathf.Sqrt(best) * CharacterStats.unitsToMeters);
        return true;
    }

    // Points the plate's own arrow at the target area, measured in the
    // horizontal plane of the camera. The glyph is drawn pointing up.
    private static void Aim()
    {
        var cam = Camera.main;
        if (_arrow == null || cam == null || _target == null)
        {
            return;
        }

        // Both vectors are flattened onto the ground plane so camera pitch and height do not skew
        // the angle.
        var forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
        var toward = Vector3.ProjectOnPlane(_target.transform.position - cam.transform.position, Vector3.up);
        // When a vector is near zero, as when looking straight down or standing on the target, the
        // arrow stays pointing up.
        var angle = forward.sqrMagnitude < 0.000001f || toward.sqrMagnitude < 0.000001f
            ? 0f
            : Vector3.SignedAngle(forward, toward, Vector3.up);
        // SignedAngle about up is positive for a target on the right, while UI z rotation turns
        // counterclockwise. So a target 90 degrees to the right gives z = -90, which turns the
        // upward glyph to point right.
        _arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, -angle);
    }

    // Only a state change is logged - per frame, never.
    private static int _noteSig = -1;
    /// <summary>
    /// Paired with _noteSig, so that moving to a different area with the same counts still logs.
    /// </summary>
    private static string _noteLabel;

    private static void Note(Show show, bool inside, bool paused)
    {
        var needed = FinalAscentRestPause.Needed(_living);
        // Waiting inside with 2 of 3 needed gives 1 + 2*4 + 2 = 11, plus (512 | 196608), for
        // 197131 in all. Each count is masked to one byte, and Paused drops the counts so they
        // cannot trigger logs.
        var sig = show == Show.None ? 0
            : 1 + (int)show * 4 + (inside ? 2 : 0) + (paused ? 1 : 0)
                + (paused ? 0 : ((_inside & 0xFF) << 8) | ((needed & 0xFF) << 16));
        // The label is compared by object reference, so only a different string instance counts as
        // a new label; None ignores the label.
        if (sig == _noteSig && (show == Show.None || (object)_label == _noteLabel))
        {
            return;
        }

        _noteSig = sig;
        _noteLabel = _label;
        if (show == Show.Guide)
        {
            Plugin.Log.LogInfo("[FinalAscent] Rest HUD: guiding to " + _label + ".");
        }
        else if (show != Show.None)
        {
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0} Rest HUD: {1} {2}, pause {3}",
                Tag, _label, inside ? "inside" : "outside",
                paused ? "ON" : string.Format(CultureInfo.InvariantCulture, "waiting ({0}/{1})", _inside, needed)));
        }
    }

    /// <summary>
    /// Restyles only when the face changes, and rewrites the line only when its signature changes,
    /// so steady frames leave the text alone.
    /// </summary>
    private static void Paint(Show show)
    {
        var needed = FinalAscentRestPause.Needed(_living);

        // Group and a lingering Paused face, with the climber already outside, share the
        // group-paused line.
        var waiting = show == Show.Group || (show == Show.Paused && _outside);
        // Waiting packs 1 with the counts (2 of 3 gives 197121), the group line is 3, Guide packs
        // 2 with the meters (120 m gives 30722), and the plain paused line is 0.
        var line = show switch
        {
            Show.Waiting => 1 + ((_inside & 0xFF) << 8) | ((needed & 0xFF) << 16),
            _ when waiting => 3,
            Show.Guide => 2 + (_meters << 8),
            _ => 0,
        };

        if (show != _shown)
        {
            // The swell starts only on entering Paused, not on later repaints.
            if (show == Show.Paused)
            {
                _popUntil = Time.unscaledTime + PopFor;
            }

            _shown = show;
            _title.text = FinalAscentText.Get(show switch
            {
                Show.Guide => "rest.hud.near",
                Show.Group => "rest.hud.group",
                _ => "rest.hud.title",
            });
            // The guide face keeps room on the right for the arrow.
            var right = show == Show.Guide ? ArrowRoom : TextRight;
            _title.rectTransform.offsetMax = new Vector2(-right, _title.rectTransform.offsetMax.y);
            _line.rectTransform.offsetMax = new Vector2(-right, _line.rectTransform.offsetMax.y);
            // With the guide title, Fit gets 276 - 64 = 212 units.
            Fit(_title, TitleSize, MaxText - right);
            _title.color = show == Show.Waiting ? Color.white : Gold;
            _line.color = show == Show.Waiting ? Dim : Color.white;
            _edge.color = show == Show.Waiting ? Dim : Gold;
            if (_arrow != null)
            {
                _arrow.gameObject.SetActive(show == Show.Guide);
            }

            if (_icon != null)
            {
                _icon.color = show == Show.Waiting ? Dim : Color.white;
            }
            // The group face is drawn at 75% opacity, since the climber is not in a paused area.
            _group.alpha = show == Show.Group ? 0.75f : 1f;
            // Forces the line to be rewritten under the new face's styling.
            _lineSig = -1;
        }

        if (line == _lineSig)
        {
            return;
        }

        _lineSig = line;
        _line.text = show switch
        {
            Show.Guide => FinalAscentText.Format("rest.hud.distance", _meters),
            Show.Waiting => FinalAscentText.Format("rest.hud.waiting", _inside, needed),
            _ => FinalAscentText.Get(waiting ? "rest.hud.group.paused" : "rest.hud.paused"),
        };
        Fit(_line, LineSize, MaxText - (show == Show.Guide ? ArrowRoom : TextRight));
    }

    // A brief swell of the plate when the pause turns on, and nothing else.
    private static void Pop()
    {
        var left = _popUntil - Time.unscaledTime;
        // The scale follows half a sine over PopFor: 1 at the start, 1.12 with 0.175 seconds left,
        // and 1 again at the end.
        var k = left > 0f ? 1f + 0.12f * Mathf.Sin(left / PopFor * Mathf.PI) : 1f;
        // Writes the scale only when it differs, so idle frames leave the transform alone.
        if (_plate.localScale.x != k)
        {
            _plate.localScale = new Vector3(k, k, 1f);
        }
    }

    /// <summary>
    /// Sets the size to most; if the unwrapped text is wider than width, shrinks it in proportion
    /// and floors it to 0.1.
    /// </summary>
    private static void Fit(TMP_Text text, float most, float width)
    {
        text.fontSize = most;
        // A label without an assigned width reports its full unwrapped width.
        var shown = text.text;
        var wanted = text.GetPreferredValues(shown, float.PositiveInfinity, float.PositiveInfinity).x;
        if (wanted > width)
        {
            // For most 26, width 212 and wanted 250: 26 * 212 / 250 = 22.048, floored to 22.0.
            text.fontSize = Mathf.Floor(most * width / wanted * 10f) / 10f;
        }
    }

    // ---- plate ------------------------------------------------------------
    private const float TextBelow = 72f;

    /// <summary>
    /// Destroys any earlier plate and builds a new one under the canvas. It resets _shown and
    /// _lineSig so the next Paint restyles the new objects.
    /// </summary>
    private static void Build(Canvas canvas)
    {
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }

        _canvas = canvas;
        _shown = Show.None;
        _lineSig = -1;
        _root = FinalAscentUiKit.Node("TellaVel_RestPlate", canvas.transform);
        // The root fills the canvas, so Follow can measure from its rect.
        FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
        _group = _root.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = false;
        _group.interactable = false;

        var plate = FinalAscentUiKit.Node("Plate", _root.transform);
        _plate = FinalAscentUiKit.Rect(plate);
        // Anchor and pivot at the root's bottom-left make anchoredPosition the plate's lower-left
        // corner, which Follow relies on.
        _plate.anchorMin = _plate.anchorMax = Vector2.zero;
        _plate.pivot = Vector2.zero;
        _plate.sizeDelta = new Vector2(PlateWide, PlateHigh);
        FinalAscentUiKit.Box(plate, new Color(0.05f, 0.05f, 0.07f, 0.72f), FinalAscentUiKit.CardSprite);

        _edge = FinalAscentUiKit.Node("Accent", plate.transform).AddComponent<Image>();
        var edge = _edge.rectTransform;
        edge.anchorMin = new Vector2(0f, 0f);
        edge.anchorMax = new Vector2(0f, 1f);
        edge.pivot = new Vector2(0f, 0.5f);
        // A 4-unit bar, 6 units in from the left edge and 12 units shorter than the plate.
        edge.sizeDelta = new Vector2(4f, -12f);
        edge.anchoredPosition = new Vector2(6f, 0f);
        _edge.color = Gold;
        _edge.raycastTarget = false;

        var fire = FinalAscentSummitPanel.CampfireSprite();
        // Without a campfire sprite, _icon stays null and Paint skips every icon update.
        if (fire != null)
        {
            _icon = FinalAscentUiKit.Node("Fire", plate.transform).AddComponent<Image>();
            _icon.sprite = fire;
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            var icon = _icon.rectTransform;
            icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
            icon.pivot = new Vector2(0f, 0.5f);
            icon.sizeDelta = new Vector2(32f, 32f);
            icon.anchoredPosition = new Vector2(16f, 0f);
        }
        else
        {
            _icon = null;
        }

        _arrow = FinalAscentUiKit.Node("Arrow", plate.transform).AddComponent<Image>();
        // The glyph points up, which Aim's rotation assumes.
        _arrow.sprite = FinalAscentGlyphs.Pointer();
        _arrow.preserveAspect = true;
        _arrow.raycastTarget = false;
        _arrow.color = Gold;
        var arrow = _arrow.rectTransform;
        arrow.anchorMin = arrow.anchorMax = new Vector2(1f, 0.5f);
        arrow.pivot = new Vector2(0.5f, 0.5f);
        arrow.sizeDelta = new Vector2(40f, 40f);
        arrow.anchoredPosition = new Vector2(-30f, 0f);
        _arrow.gameObject.SetActive(false);

        // The title spans 5 to 33 units below the plate's top and the line spans 33 to 57, inside
        // the 62-unit plate.
        _title = Text(plate.transform, TitleSize, Gold, -5f, 28f);
        _line = Text(plate.transform, LineSize, Color.white, -33f, 24f);
        var font = FinalAscentUiKit.PeakFont();
        if (font != null)
        {
            _title.font = _line.font = font;
            _title.fontSharedMaterial = _line.fontSharedMaterial = font.material;
        }
    }

    /// <summary>
    /// Builds a single-line label stretched across the plate, inset by TextLeft and TextRight, with
    /// its top edge at top.
    /// </summary>
    private static TextMeshProUGUI Text(Transform parent, float size, Color color, float top, float height)
    {
        var label = FinalAscentUiKit.Label(parent, "", size, TextAlignmentOptions.Left, color);
        var rect = label.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.offsetMin = new Vector2(TextLeft, top - height);
        rect.offsetMax = new Vector2(-TextRight, top);
        // With no wrapping and overflow allowed, overlong text is handled only by Fit shrinking
        // the font.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        return label;
    }

    // Keeps the plate's bottom-left corner Gap above the top-left corner of the
    // stamina bar, raised further by whatever the summit HUD adds there.
    private static void Follow(RectTransform bar)
    {
        // Corners[1] is the bar's top-left corner in world space.
        bar.GetWorldCorners(Corners);
        var root = (RectTransform)_root.transform;
        var topLeft = root.InverseTransformPoint(Corners[1]);
        var rect = root.rect;
        // Subtracting the root rect's minimum turns the root-local point into an offset from the
        // bottom-left anchor.
        var wanted = new Vector2(topLeft.x - rect.xMin, topLeft.y - rect.yMin + Gap + FinalAscentSummitHud.Lift);
        if (_plate.anchoredPosition != wanted)
        {
            _plate.anchoredPosition = wanted;
        }
    }

    /// <summary>
    /// Paused and Waiting apply in or just off an area, Group when the pause is on while the
    /// climber is outside, and Guide when pointing to an unvisited area.
    /// </summary>
    private enum Show
    {
        None,
        Paused,
        Waiting,
        Group,
        Guide,
    }
}

// Confirms to the climber what became of the daily run's submission, and
// carries short warnings on the same plate.
internal static class FinalAscentRunToast
{
    /// <summary>
    /// Fully opaque for 10 seconds, then a 1-second fade, so a message is gone 11 seconds after it
    /// appears.
    /// </summary>
    private const float Shown = 10f, Fade = 1f;
    /// <summary>
    /// Seconds a sending verdict may stand before the pending wording replaces it.
    /// </summary>
    private const float Patience = 20f;
    /// <summary>
    /// The plate wraps its text when the text plus 64 units of padding would be wider than this.
    /// </summary>
    private const float Widest = 1700f;
    /// <summary>
    /// Lowest plate bottom above the screen edge; OverHud is the clearance kept over a taller
    /// bottom HUD row.
    /// </summary>
    private const float Up = 120f;
    private const float OverHud = 8f;

    private static GameObject _root;
    private static Canvas _canvas;
    private static CanvasGroup _group;
    private static TextMeshProUGUI _label;
    private static RectTransform _plate;
    /// <summary>
    /// Makes the pending re-show happen only once per verdict.
    /// </summary>
    private static bool _late;
    private static float _since;
    private static bool _warnShown;
    /// <summary>
    /// Marks a verdict interrupted by a warning, so Tick can replay it.
    /// </summary>
    private static bool _verdictCut;
    private static string _verdict = "";
    private static string _warn = "";
    /// <summary>
    /// Starts far in the past, so Tick's warning branch, which touches _group, stays closed until
    /// Warn has built the plate.
    /// </summary>
    private static float _warnSince = -1000f;

    /// <summary>
    /// Shows a gold warning at once, building the plate if needed; Tick then keeps it up for the
    /// Shown plus Fade window.
    /// </summary>
    internal static void Warn(string key, params object[] args)
    {
        var line = args != null && args.Length > 0 ? FinalAscentText.Format(key, args) : FinalAscentText.Get(key);

        // The same line again within half a minute is a redraw, not a new warning.
        if (line == _warn && Time.unscaledTime - _warnSince < 30f)
        {
            return;
        }

        // A warning over a verdict still on screen cuts it; the verdict is shown
        // again once the warning is done.
        if (!_warnShown && _root != null && _root.activeSelf && _verdict.Length > 0
                && Time.unscaledTime - _since <= Shown + Fade)
        {
            _verdictCut = true;
        }

        _warn = line;
        _warnShown = true;
        _warnSince = Time.unscaledTime;

        if (_root == null)
        {
            Build();
        }

        _label.text = line;
        _label.color = new Color32(255, 214, 89, 255);
        Fit(line);
        _group.alpha = 1f;
        _root.SetActive(true);
        FinalAscentUiKit.PutOnTop(_canvas);
    }

    /// <summary>
    /// Clearing the remembered text first shows the warning even if the same line appeared within
    /// 30 seconds.
    /// </summary>
    internal static void WarnAgain(string key, params object[] args)
    {
        _warn = "";
        Warn(key, args);
    }

    internal static void Tick()
    {
        // The scaleFactor check keeps the division below from dividing by zero.
        if (_root != null && _root.activeSelf && _canvas.scaleFactor > 0f)
        {
            // Stays clear of the bottom HUD row when that row is taller.
            var wanted = Mathf.Max(Up, FinalAscentBottomHud.TopPixels / _canvas.scaleFactor + OverHud);
            // TopPixels of 270 at scale 1.5 gives 270 / 1.5 + 8 = 188, which is above the 120
            // floor.
            if (!Mathf.Approximately(_plate.anchoredPosition.y, wanted))
            {
                _plate.anchoredPosition = new Vector2(0f, wanted);
            }
        }

        // Verdict handling waits while a warning is in its window; alpha falls linearly after 10
        // seconds, reaching 0.5 at 10.5 seconds.
        var sinceWarn = Time.unscaledTime - _warnSince;
        if (sinceWarn <= Shown + Fade)
        {
            _group.alpha = sinceWarn <= Shown ? 1f : 1f - (sinceWarn - Shown) / Fade;
            return;
        }
        // An outcome that a warning cut short is shown again on this same plate.
        if (_warnShown)
        {
            _warnShown = false;
            _root.SetActive(false);
            // Only an interrupted verdict is replayed; otherwise the current verdict counts as
            // already shown and stays hidden.
            if (_verdictCut)
            {
                _verdictCut = false;
                // A value no verdict has, so the current one is shown afresh.
                _verdict = "\u0001";
            }
        }

        // Outside a daily run the wanted verdict is empty, which hides the plate.
        var want = FinalAscentDaily.Running ? FinalAscentDailyRun.Verdict : "";
        // A new verdict restarts the clock and clears the late flag; an empty one is not shown and
        // is hidden below.
        if (want != _verdict)
        {
            _verdict = want;
            _late = false;
            _since = Time.unscaledTime;
            if (want.Length > 0)
            {
                Show();
            }
        }
        else if (want == "sending" && !_late && Time.unscaledTime - _since > Patience)
        {
            _late = true;
            _since = Time.unscaledTime;
            Show();
        }

        if (_root == null || !_root.activeSelf)
        {
            return;
        }

        var since = Time.unscaledTime - _since;
        // Hides the plate once the verdict clears or its window ends, for example 11.2 seconds
        // after it was shown.
        if (want.Length == 0 || since > Shown + Fade)
        {
            _root.SetActive(false);
            return;
        }

        _group.alpha = since <= Shown ? 1f : 1f - (since - Shown) / Fade;
    }

    /// <summary>
    /// Sending is white, or pending once late. Unranked, with or without a reason suffix, is gold;
    /// sent is green. Anything else is a red rejection whose reason is the text after "rejected:",
    /// or "other".
    /// </summary>
    private static void Show()
    {
        if (_root == null)
        {
            Build();
        }

        string text;
        Color color = Color.white;
        if (_verdict == "sending")
        {
            text = FinalAscentText.Get(_late ? "daily.toast.pending" : "daily.toast.sending");
        }
        else if (_verdict == "unranked")
        {
            text = FinalAscentText.Get("daily.toast.unranked");
            color = new Color32(255, 214, 89, 255);
        }
        else if (_verdict.StartsWith("unranked:", StringComparison.Ordinal))
        {
            // The suffix becomes part of the key: "unranked:x" looks up "daily.toast.unranked.x".
            text = FinalAscentText.Get("daily.toast.unranked." + _verdict.Substring("unranked:".Length));
            color = new Color32(255, 214, 89, 255);
        }
        else if (_verdict == "sent")
        {
            text = FinalAscentText.Get("daily.toast.sent");
            color = new Color32(120, 222, 140, 255);
        }
        else
        {
            var which = _verdict.StartsWith("rejected:", StringComparison.Ordinal)
                ? _verdict.Substring("rejected:".Length) : "other";
            text = FinalAscentText.Format("daily.toast.rejected", FinalAscentText.Get("daily.reason." + which));
            color = new Color32(255, 112, 98, 255);
        }

        // A known time is added as a smaller white second line, using TextMesh Pro rich-text tags.
        if (FinalAscentDailyRun.Seconds is { } sealedSeconds)
        {
            text += "\n<size=80%><color=#FFFFFF>"
                + FinalAscentText.Format("daily.toast.time", FinalAscentDailyRun.Clock(sealedSeconds))
                + "</color></size>";
        }

        _label.text = text;
        _label.color = color;
        Fit(text);
        _group.alpha = 1f;
        _root.SetActive(true);
        FinalAscentUiKit.PutOnTop(_canvas);
    }

    /// <summary>
    /// Measures the text unwrapped first, and wraps it only when the padded width would exceed
    /// Widest.
    /// </summary>
    private static void Fit(string text)
    {
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        var size = _label.GetPreferredValues(text);

        if (size.x + 64f > Widest)
        {
            _label.textWrappingMode = TextWrappingModes.Normal;
            // 1652 is the widest plate less the label's 24-unit inset on each side.
            size = _label.GetPreferredValues(text, 1652f, 0f);
        }

        // Text 500 wide and 40 high gives a 564 by 76 plate; widths are clamped to 360 through
        // 1700.
        _plate.sizeDelta = new Vector2(Mathf.Clamp(size.x + 64f, 360f, Widest), Mathf.Max(76f, size.y + 30f));
    }

    /// <summary>
    /// Builds its own overlay canvas, kept across scene loads, so the toast does not depend on the
    /// game's HUD.
    /// </summary>
    private static void Build()
    {
        _root = new GameObject("FA_RunToastCanvas");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 60;
        _canvas = canvas;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Matching fully on height scales the UI by screen height against 1080.
        scaler.matchWidthOrHeight = 1f;
        _group = _root.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = false;
        _group.interactable = false;

        var plate = new GameObject("Plate", typeof(RectTransform), typeof(Image));
        plate.transform.SetParent(_root.transform, false);
        var image = plate.GetComponent<Image>();
        image.color = new Color(0.08f, 0.08f, 0.12f, 0.82f);
        image.raycastTarget = false;
        _plate = (RectTransform)plate.transform;
        // Bottom-centre anchor and bottom pivot make anchoredPosition.y the plate's height above
        // the screen bottom, which Tick adjusts.
        _plate.anchorMin = _plate.anchorMax = new Vector2(0.5f, 0f);
        _plate.pivot = new Vector2(0.5f, 0f);
        _plate.anchoredPosition = new Vector2(0f, Up);
        _plate.sizeDelta = new Vector2(900f, 76f);

        _label = FinalAscentUiKit.Label(plate.transform, "", 34f,
            TextAlignmentOptions.Center, Color.white);
        var text = _label.rectTransform;
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = new Vector2(24f, 0f);
        text.offsetMax = new Vector2(-24f, 0f);
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        _label.overflowMode = TextOverflowModes.Overflow;
        _label.raycastTarget = false;
        _root.SetActive(false);
    }
}
