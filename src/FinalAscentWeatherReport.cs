/*
 * Builds one screen-space overlay box that sits beside the end screen's panel during an Apocalypse
 * run and lists, per weather, climbs, time, knock-outs, deaths, harm and deeds, then totals, ghost
 * votes and crates, all read from the tally, harm and ghost-vote stores. Ensure creates the single
 * instance lazily and hands it each end screen through Attach. From then on LateUpdate drives
 * everything: it fades the box, calls Refresh about once a second, places the box with Reposition
 * and logs it once with Report. Refresh compares a text fingerprint and calls Fill, which rebuilds
 * every child, only when something changed; setting _shown to null forces the next rebuild.
 * Capture rebuilds the box with a seed line, reads the card and the box off the screen, stitches a
 * scrolling list to full length and saves a PNG through Keep. Export and Compose turn the same
 * sources into plain serializable Web* data without touching the UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
///     The run's weather report: a card beside the end screen's panel with the level, the
///     modes, one row per weather (climbs, time spent, knock-outs, deaths, harm and deeds),
///     the totals, the ghost votes and the supply crates. It waits until the end screen has
///     settled, steps aside while an unlock popup is open, and can save itself as an image.
/// </summary>
internal sealed class FinalAscentWeatherReport : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Layout sizes are in box units; Reposition later scales the whole box by _unit, so one unit
    /// becomes one card unit of the end screen. The box is always Width wide, and its height is
    /// measured anew in each Fill.
    /// </summary>
    private const float Width = 420;
    private const float Pad = 14;
    private const float HeadHeight = 38;
    private const float TitleSize = 21;
    private const float RowSize = 16;
    /// <summary>
    /// The least height OneLine and Pair give any text line, so an empty or short label still takes
    /// a full row.
    /// </summary>
    private const float RowHeight = 19;
    /// <summary>
    /// Width of the climb count column on the left; it also decides where the chips of a row start
    /// (CountWidth + 10).
    /// </summary>
    private const float CountWidth = 44;
    /// <summary>
    /// Width of each of the two toll columns; TollX and NameWidth derive the other column edges
    /// from it.
    /// </summary>
    private const float TollWidth = 40;
    private const float IconSize = 18;
    private const float ChipSize = 13;
    private const float MarkSize = 22;
    private const float HarmSize = 16;
    /// <summary>
    /// Height of one chip line under a row; Extra adds it for each line so the content height
    /// matches what Marks places.
    /// </summary>
    private const float ChipRow = 22;
    private const float ChipGap = 8;
    // The smallest scale the chips of a row shrink to before they are cut off.
    private const float Least = 0.62f;
    private const float RuleGap = 7;
    private const float SpanWidth = 44;
    private const float RailWidth = 6;
    // The height the list falls back to while the card's height has not been measured yet.
    private const float ListFallback = 260;
    /// <summary>
    /// The list view never gets shorter than this, even on a small card.
    /// </summary>
    private const float ListMin = 110;
    /// <summary>
    /// Space between card and box, multiplied by the card's pixels-per-unit in Reposition.
    /// </summary>
    private const float Gap = 18;
    /// <summary>
    /// Pixels kept free at the screen edges when the box is shrunk or moved to fit.
    /// </summary>
    private const float ScreenMargin = 8;
    // Seconds after the end screen opens before the box fades in.
    private const float RevealDelay = 3;
    /// <summary>
    /// The single box shared by every end screen; Build creates it once and the canvas outlives
    /// scene loads.
    /// </summary>
    private static FinalAscentWeatherReport _instance;
    private static Canvas _canvas;
    private EndScreen _screen;
    /// <summary>
    /// Cleared by LateUpdate whenever the screen is closed, so the next Attach resets per-screen
    /// state even for the same EndScreen object.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Unscaled time of the last reset in Attach; LateUpdate waits RevealDelay seconds from here
    /// before fading in.
    /// </summary>
    private float _openedAt;
    private RectTransform _rect;
    private CanvasGroup _group;
    /// <summary>
    /// Box height in units, written at the end of Fill and used by Reposition to fit the box on
    /// screen.
    /// </summary>
    private float _height = 200;
    /// <summary>
    /// Current fade value; moves towards the end screen's own alpha and is copied to the
    /// CanvasGroup.
    /// </summary>
    private float _alpha;
    /// <summary>
    /// Unscaled time of the last Refresh call; LateUpdate re-reads the data once this is a second
    /// old.
    /// </summary>
    private float _lastRead;
    /// <summary>
    /// Fingerprint of what the box shows now; null means nothing built for this screen yet, and
    /// setting it to null forces Fill on the next Refresh.
    /// </summary>
    private string _shown;
    /// <summary>
    /// One-line text of the box's contents, written by Fill and used only in log lines.
    /// </summary>
    private string _summary = "";
    /// <summary>
    /// Set once the visible log line has been written for this screen; Refresh only logs updates
    /// after that.
    /// </summary>
    private bool _told;
    // The one line that explains a hidden box, told once per screen.
    private bool _toldOff;
    /// <summary>
    /// Card height in units as measured by Reposition; 0 until measured. It is part of the
    /// fingerprint, so a resized card rebuilds the list at its new height.
    /// </summary>
    private float _room;
    /// <summary>
    /// Content offset of the list, carried from the old list to the new one when Fill rebuilds.
    /// </summary>
    private float _keptScroll;
    /// <summary>
    /// Font borrowed from the end screen by TakeFont; used only when the mod's own font is missing.
    /// </summary>
    private TMPro.TMP_FontAsset _font;
    /// <summary>
    /// The sign after each climb count; TakeFont falls back to a plain letter when the active font
    /// lacks the glyph.
    /// </summary>
    private string _times = "×";
    private Material _fontMaterial;
    /// <summary>
    /// The scale last applied by Reposition, kept for the log line.
    /// </summary>
    private float _unit = 1;
    /// <summary>
    /// Name of the panel Reposition measured against and the end screen canvas mode, both only for
    /// Report's log line.
    /// </summary>
    private string _cardName = "-";
    private string _hostMode = "-";
    // The end screen card's corners, in screen pixels.
    private Vector2 _cardLo;
    private Vector2 _cardHi;
    // The save button in the box's top-right corner.
    private const float ShotSize = 30;
    private const float ShotGap = 6;
    private const float ShotSaysFor = 4;
    private GameObject _shotRoot;
    private TMPro.TextMeshProUGUI _shotSays;
    private float _shotSaysUntil;
    /// <summary>
    /// True while Capture runs; Refresh and Shoot do nothing then, so the box stays as Capture
    /// built it.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// Set only during Capture so Fill adds the seed line for the saved image.
    /// </summary>
    private bool _withSeed;
    // What the capture saved or failed to, told by Says.
    private static string _shotReport;
    private static readonly Color HealInk = new Color(0.55f, 1, 0.55f, 1);
    private static readonly Color FaintInk = new Color(0.62f, 0.78f, 1, 1);
    private static readonly Color DeathInk = new Color(1, 0.42f, 0.36f, 1);
    private static readonly Color FaintIcon = new Color(0.82f, 0.82f, 0.84f, 1);
    private static readonly Color DeathIcon = new Color(0.55f, 0.55f, 0.57f, 1);
    private static readonly Color Pane = new Color(0.086f, 0.086f, 0.098f, 0.9f);
    private static readonly Color Head = new Color(0.13f, 0.13f, 0.148f, 1);
    private static readonly Color RuleColor = new Color(1, 1, 1, 0.12f);
    private static readonly Color ThinRule = new Color(1, 1, 1, 0.07f);
    private const string TipRule = "#74747E";
    private static readonly Color32 ShotGround = new Color32(14, 14, 16, 255);
    /// <summary>
    /// Value label of the last Pair call; Fill uses it to give the Nightmare level its own ink.
    /// </summary>
    private TMPro.TextMeshProUGUI _lastValue;
    private static readonly Color FireTallyInk = new Color(1, 0.66f, 0.3f, 1);
    /// <summary>
    /// Scratch array for GetWorldCorners, reused by every caller to avoid an allocation per frame.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    private const float GhostHigh = 30;
    private const float GhostWide = 16;
    private static readonly Color GoneInk = new Color(0.52f, 0.52f, 0.55f, 1);
    // How far a banner may reach past the card sideways, in card widths.
    private const float BannerReach = 0.28f;
    // How far a banner may reach above the card, in card heights.
    private const float BannerAbove = 0.45f;
    // A banner graphic wider or taller than this many card sizes is left out of the picture.
    private const float BannerWidest = 1.6f;
    private const float BannerTallest = 0.8f;
    // The saved image's right part: the box with its list rolled out to full length.
    private Color32[] _stitch;
    /// <summary>
    /// Fields of the stitched image. Top and View are pixel rows of the list's view inside the box,
    /// Full is the list's whole content height in pixels, Px is screen pixels per list unit,
    /// ScreenBottom is the view's bottom on screen, and X is the box's left edge.
    /// </summary>
    private int _stitchW;
    private int _stitchH;
    private int _stitchTop;
    private int _stitchFull;
    private int _stitchView;
    private float _stitchPx;
    private int _stitchScreenBottom;
    private int _stitchX;

    /// <summary>
    /// Entry point from the end screen; a null screen is ignored, and the box is built on first use
    /// only.
    /// </summary>
    internal static void Ensure(EndScreen screen)
    {
        if (screen == null) return;
        if (_instance == null) Build();
        if (_instance == null) return;
        _instance.Attach(screen);
    }

    private static void Build()
    {
        // An overlay canvas, so the box's world coordinates are screen pixels, which OnScreen,
        // Reposition and Capture rely on; DontDestroyOnLoad keeps the one instance across scene
        // changes.
        var canvas = new GameObject("FA_WeatherReportCanvas");
        UnityEngine.Object.DontDestroyOnLoad(canvas);
        _canvas = canvas.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.AddComponent<GraphicRaycaster>();

        var root = new GameObject("FA_WeatherReport", typeof(RectTransform));
        root.transform.SetParent(canvas.transform, false);
        var rect = root.GetComponent<RectTransform>();
        // Centre anchors with a top-left pivot: Reposition sets the world position directly, and
        // that position is then the box's top-left corner.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0, 1);
        rect.sizeDelta = new Vector2(Width, 200);

        // The background takes no pointer events, so only the button, the list and the tooltips
        // receive them.
        FinalAscentUiKit.Box(root, Pane).raycastTarget = false;
        _instance = root.AddComponent<FinalAscentWeatherReport>();
        _instance._rect = rect;
        _instance._group = root.AddComponent<CanvasGroup>();
        // The box starts invisible and lets clicks through until LateUpdate fades it in.
        _instance._group.alpha = 0;
        _instance._group.blocksRaycasts = false;
        _instance._group.interactable = false;
        _instance.Knob();
    }

    private void Knob()
    {
        // The save button is pinned to the box's top-right corner; Fill skips it when clearing
        // children and moves it back on top afterwards.
        _shotRoot = FinalAscentUiKit.Node("FA_ReportSave", _rect);
        var shotRect = FinalAscentUiKit.Rect(_shotRoot);
        shotRect.anchorMin = shotRect.anchorMax = new Vector2(1, 1);
        shotRect.pivot = new Vector2(1, 1);
        shotRect.anchoredPosition = new Vector2(-ShotGap, -4);
        shotRect.sizeDelta = new Vector2(ShotSize, ShotSize);
        var save = FinalAscentUiKit.Node("Save", _shotRoot.transform);
        FinalAscentUiKit.Stretch(save, 0, 0, 0, 0);
        var plate = FinalAscentUiKit.Box(save, Head);
        FinalAscentUiKit.Edge(save.transform, 2);
        FinalAscentLogPanel.Mark(save.transform);
        var button = save.AddComponent<Button>();
        button.targetGraphic = plate;
        // Tint values above 1 brighten the dark plate on hover and press, since the button
        // multiplies its graphic's colour by these.
        var block = ColorBlock.defaultColorBlock;
        block.normalColor = Color.white;
        block.highlightedColor = new Color(1.7f, 1.7f, 1.8f, 1);
        block.selectedColor = block.highlightedColor;
        block.pressedColor = new Color(2.3f, 2.3f, 2.4f, 1);
        block.colorMultiplier = 1;
        block.fadeDuration = 0.08f;
        button.colors = block;
        button.onClick.AddListener(Shoot);
        FinalAscentClickSound.Attach(save);
        FinalAscentTip.Attach(save, "tip.tally.save");

        // The message label hangs off the button's left edge with a right pivot, so longer text
        // grows leftwards over the box's title bar.
        _shotSays = FinalAscentUiKit.Label(_shotRoot.transform, "", ChipSize, TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
        var says = _shotSays.rectTransform;
        says.anchorMin = says.anchorMax = new Vector2(0, 0.5f);
        says.pivot = new Vector2(1, 0.5f);
        says.anchoredPosition = new Vector2(-ShotGap, 0);
        says.sizeDelta = new Vector2(160, 20);
        _shotSays.alignment = TMPro.TextAlignmentOptions.Right;
        _shotSays.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        _shotSays.raycastTarget = false;
    }

    /// <summary>
    /// A new screen, or the same one opened again after LateUpdate disarmed it, resets the
    /// per-screen state: the reveal delay starts over, the one-time logs may run again, the font is
    /// borrowed anew and the card height must be measured again. A repeat call for the open screen
    /// only raises the canvas and refreshes.
    /// </summary>
    private void Attach(EndScreen screen)
    {
        if (_screen != screen || !_armed)
        {
            _screen = screen;
            _armed = true;
            _openedAt = Time.unscaledTime;
            _told = false;
            _toldOff = false;
            _shown = null;
            _alpha = 0;
            _group.alpha = 0;
            _font = null;
            _room = 0;
            _keptScroll = 0;
        }

        // Raised on every call, so the box stays above canvases created since.
        FinalAscentUiKit.PutOnTop(_canvas);
        Refresh();
    }

    /// <summary>Rewrites the box whenever the run's tallies or the crates changed since.</summary>
    private void Refresh()
    {
        // Stamped before any early return, so LateUpdate's once-a-second pacing also holds when
        // nothing gets built.
        _lastRead = Time.unscaledTime;
        if (_screen == null || _capturing) return;
        // Outside an Apocalypse run the box is never filled; _shown stays null, which also keeps
        // LateUpdate from fading it in.
        if (!FinalAscentApocalypse.Active)
        {
            if (!_toldOff)
            {
                _toldOff = true;
                Plugin.Log.LogInfo($"{Tag} Weather report: not an Apocalypse run, the box stays off.");
            }

            return;
        }

        var level = FinalAscentApoLevel.Base;
        var modes = Modes();
        var rows = Rows();
        // A text key of everything the box shows: level, modes, each row's counts and rounded harm
        // sum, the card height, the crates and every ghost's votes. Harm is rounded so changes
        // under half a point do not rebuild the box.
        var fingerprint = new StringBuilder();
        fingerprint.Append((int)level).Append('|').Append(string.Join(",", modes)).Append('|');
        foreach (var row in rows)
        fingerprint.Append(row.Key).Append('=').Append(row.Starts).Append('/').Append(row.Faints).Append('/')
                   .Append(row.Deaths).Append('/').Append(row.Seconds).Append('/')
                   .Append(Mathf.RoundToInt(Sum(row.Harm))).Append(';');
        fingerprint.Append('|').Append(Mathf.RoundToInt(_room));
        fingerprint.Append('|').Append(FinalAscentWeatherTally.ReadCrates("drop")).Append('/')
                   .Append(FinalAscentWeatherTally.ReadCrates("open"));
        foreach (var pair in FinalAscentGhostVote.ReadTally())
        {
            fingerprint.Append('|').Append(pair.Key);
            foreach (var kept in pair.Value) fingerprint.Append(',').Append(kept.Key).Append('=').Append(kept.Value);
        }

        var fresh = fingerprint.ToString();
        // Unchanged data leaves the built box and its scroll position alone.
        if (fresh == _shown)
            return;

        // Only a box that was built and already logged as visible gets an update line; the first
        // fill is logged by Report once it shows.
        var told = _shown != null && _told;
        _shown = fresh;
        Fill(level, modes, rows);
        if (told)
            Plugin.Log.LogInfo($"{Tag} Weather report updated: {_summary}.");
    }

    /// <summary>The run's special modes, in the order the modes line lists them.</summary>
    private static List<string> Modes()
    {
        // The order is manual, then at most one size entry (mini, else mega, else ball run), then
        // the fixed weather with its name, then chaos.
        var parts = new List<string>();
        if (FinalAscentApoLevel.Manual) parts.Add(FinalAscentText.Get("tally.manual"));
        var size = FinalAscentSize.Special;
        if (size == FinalAscentSize.Mode.Mini) parts.Add(FinalAscentText.Get("tally.mini"));
        else if (size == FinalAscentSize.Mode.Mega) parts.Add(FinalAscentText.Get("tally.mega"));
        else if (FinalAscentSize.BallRun) parts.Add(FinalAscentText.Get("tally.ball"));
        if (FinalAscentPerma.Active)
            parts.Add(FinalAscentText.Get("tally.perma") + ": " + FinalAscentText.Get("weather." + FinalAscentPerma.Key));
        if (FinalAscentChaos.Active) parts.Add(FinalAscentText.Get("tally.chaos"));
        return parts;
    }

    /// <summary>
    ///     Every weather the run has seen: how often climbs started in it, its knock-outs,
    ///     deaths and time spent (<see cref="FinalAscentWeatherTally" />), and its harm
    ///     (<see cref="FinalAscentWeatherHarm" />). Most climbs first.
    /// </summary>
    private static List<Row> Rows()
    {
        // Row keys gather starts first, then knock-out and death keys, then keys with time spent;
        // a weather with only harm and none of these gets no row.
        var starts = FinalAscentWeatherTally.Read();
        var faints = FinalAscentWeatherTally.ReadFaints();
        var deaths = FinalAscentWeatherTally.ReadDeaths();
        var keys = new List<string>(starts.Keys);
        foreach (var key in faints.Keys.Concat(deaths.Keys))
            if (!keys.Contains(key))
                keys.Add(key);

        var spans = FinalAscentWeatherTally.ReadSpans();
        var harm = FinalAscentWeatherHarm.Totals();
        foreach (var key in spans.Keys)
            if (!keys.Contains(key))
                keys.Add(key);

        var rows = new List<Row>();
        foreach (var key in keys)
        {
            var row = new Row { Key = key };
            // TryGetValue writes the default (0 or null) for a missing key, so each field is set
            // whether or not the store has the weather.
            starts.TryGetValue(key, out row.Starts);
            faints.TryGetValue(key, out row.Faints);
            deaths.TryGetValue(key, out row.Deaths);
            spans.TryGetValue(key, out row.Seconds);
            harm.TryGetValue(key, out row.Harm);
            // A weather whose counts and time are all zero is left out even when it holds harm.
            if (row.Starts > 0 || row.Faints > 0 || row.Deaths > 0 || row.Seconds > 0)
                rows.Add(row);
        }

        // OrderByDescending is stable, so weathers with equal climbs keep the order in which their
        // keys were gathered.
        return rows.OrderByDescending(row => row.Starts).ToList();
    }

    /// <summary>The left edge of the knock-out (0) or death (1) column.</summary>
    private static float TollX(float width, int column) => column != 0
        ? width - TollWidth
        : width - TollWidth * 2 - 4;

    /// <summary>
    /// With the box's inner width of 392: the death column starts at 352, the knock-out column at
    /// 392 - 80 - 4 = 308, and the name gets 308 - 44 - 44 - 24 = 196 units, leaving room for the
    /// count and time columns.
    /// </summary>
    private static float NameWidth(float width) => TollX(width, 0) - CountWidth - SpanWidth - 24;

    private void Fill(ApoLevel level, List<string> modes, List<Row> rows)
    {
        // Font and sign are settled before any label is made, so every label of this pass uses
        // them.
        TakeFont();
        // The list keeps its scroll position while the box fills in.
        var previous = _shown != null ? _rect.GetComponentInChildren<ScrollRect>(true) : null;
        _keptScroll = previous != null && previous.content != null ? previous.content.anchoredPosition.y : 0;
        // Children go in reverse so removal does not shift the indexes still to visit. Destroy
        // only takes effect at the end of the frame, so each node is hidden at once to keep it
        // from drawing over the new layout.
        for (var i = _rect.childCount - 1; i >= 0; i--)
        {
            var child = _rect.GetChild(i).gameObject;
            if (child == _shotRoot) continue;
            child.SetActive(false);
            Destroy(child);
        }

        // y runs downwards from the box's top in negative units; every block is placed at y and
        // then subtracts its height, so -y at the end is the box height.
        float inner = Width - Pad * 2, y = 0;
        var head = FinalAscentUiKit.Node("Head", _rect);
        var headRect = FinalAscentUiKit.Rect(head);
        headRect.anchorMin = new Vector2(0, 1);
        headRect.anchorMax = new Vector2(1, 1);
        headRect.pivot = new Vector2(0.5f, 1);
        headRect.sizeDelta = new Vector2(0, HeadHeight);
        headRect.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(head, Head).raycastTarget = false;
        FinalAscentUiKit.Stretch(Text(head.transform, FinalAscentText.Get("tally.title"), TitleSize,
            TMPro.TextAlignmentOptions.Left, FinalAscentUiKit.Orange).gameObject, Pad, 0, Pad, 0);
        y = -HeadHeight - 10;
        var levelKey = FinalAscentApoLevel.TitleOf(level);
        y = Pair(y, FinalAscentText.Get("tally.level"), levelKey, FinalAscentApoLevel.ColorOf(level));
        // Pair has just created the level's value label, which _lastValue now holds.
        if (level == ApoLevel.Nightmare)
            FinalAscentNightInk.Attach(_lastValue, null);
        var modesLine = string.Join(", ", modes);
        // The modes line is left out entirely when the run has no special mode.
        if (modes.Count > 0) y = Pair(y, FinalAscentText.Get("tally.modes"), modesLine, FinalAscentUiKit.Chalk);
        y -= 6;
        Rule(y, inner);
        y -= 10;

        var total = 0;
        var faintTotal = 0;
        var deathTotal = 0;
        var trackWidth = inner;
        var line = new StringBuilder();
        // With no rows there is no list, no column icons and no toll totals; the log summary's
        // weather list gets a fixed word.
        if (rows.Count == 0)
        {
            // Told, not left blank: a run with no finished climb would otherwise
            // read as a broken box.
            var text = FinalAscentText.Get("tally.none");
            var label = Text(_rect, text, RowSize, TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
            var height = Mathf.Max(RowHeight, label.GetPreferredValues(text, inner, 0).y + 2);
            Put(label, Pad, y, inner, height);
            y -= height;
            line.Append("keins");
        }
        else
        {
            // The column icons sit here, in the 22 units above the list.
            var listTop = y;
            y -= 22;
            // The rows sit in a scrolling list under their column icons, so the box
            // never grows past the card beside it.
            var list = FinalAscentUiKit.Node("List", _rect);
            var listRect = FinalAscentUiKit.Rect(list);
            listRect.anchorMin = listRect.anchorMax = new Vector2(0, 1);
            listRect.pivot = new Vector2(0, 1);
            listRect.anchoredPosition = new Vector2(Pad, y);
            var content = FinalAscentUiKit.Node("Content", list.transform);
            var contentRect = FinalAscentUiKit.Rect(content);
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            var cells = new List<TMPro.TextMeshProUGUI[]>();
            var heights = new List<float>();
            var contentHeight = 0f;
            // First pass: create every row's labels and measure them at the full inner width,
            // summing the content height, before it is known whether a scrollbar takes width. The
            // second pass below places them.
            foreach (var row in rows)
            {
                total += row.Starts;
                faintTotal += row.Faints;
                deathTotal += row.Deaths;
                var count = Text(content.transform, row.Starts + _times, RowSize, TMPro.TextAlignmentOptions.TopRight, FinalAscentUiKit.Orange);
                var name = Text(content.transform, FinalAscentFierce.Title(row.Key), RowSize, TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.Chalk);
                var faints = Toll(content.transform, row.Faints, FaintInk);
                var deaths = Toll(content.transform, row.Deaths, DeathInk);
                // Copied into a local so each tooltip closure keeps its own weather.
                var weather = row.Key;
                FinalAscentTip.Attach(faints.gameObject, () => TollTip(weather, true));
                FinalAscentTip.Attach(deaths.gameObject, () => TollTip(weather, false));
                // The time column is only filled for weathers with recorded time.
                var span = row.Seconds > 0
                    ? Text(content.transform, Clock(row.Seconds), RowSize, TMPro.TextAlignmentOptions.TopRight, FinalAscentUiKit.ChalkDim)
                    : null;
                // A row is as tall as its tallest single-line cell, and never below RowHeight.
                var height = Mathf.Max(OneLine(count, CountWidth), OneLine(name, NameWidth(inner)),
                    OneLine(faints, TollWidth), OneLine(deaths, TollWidth));
                if (span != null) height = Mathf.Max(height, OneLine(span, SpanWidth));
                cells.Add(new[] { count, name, faints, deaths, span });
                heights.Add(height);
                contentHeight += height + Extra(row) + RuleGap;
                // The summary lists each row as climbs, weather and knock-outs/deaths, for example
                // "3xrain (1/0)".
                if (line.Length > 0) line.Append(", ");
                line.Append(row.Starts).Append('x').Append(row.Key).Append(" (").Append(row.Faints).Append('/')
                    .Append(row.Deaths).Append(')');
            }

            // The rule, the total line and the bottom padding under the list.
            var below = 43.4f;
            // The list fills the card height minus what lies above it (y is negative) and the 43.4
            // below. For a card of 520 with y at -150 that is 326.6; before the card is measured
            // it is 260; never less than 110.
            var listHeight = Mathf.Max(ListMin, _room > 1 ? _room + y - below : ListFallback);
            // Half a unit of slack keeps rounding from adding a scrollbar to a list that just
            // fits.
            var rolls = contentHeight > listHeight + 0.5f;
            var viewHeight = listHeight;
            // A scrolling list gives RailWidth plus 6 units to the scrollbar, so 392 becomes 380
            // and every column shifts left to match.
            trackWidth = rolls ? inner - RailWidth - 6 : inner;
            var at = 0f;
            // Second pass: place each row at the running offset, then its chip lines, then a thin
            // rule, in the same order and sizes the first pass summed.
            for (var i = 0; i < cells.Count; i++)
            {
                Put(cells[i][0], 0, at, CountWidth, heights[i]);
                Put(cells[i][1], CountWidth + 10, at, NameWidth(trackWidth), heights[i]);
                if (cells[i][4] != null)
                    Put(cells[i][4], TollX(trackWidth, 0) - SpanWidth - 6, at, SpanWidth, heights[i]);
                Put(cells[i][2], TollX(trackWidth, 0), at, TollWidth, heights[i]);
                Put(cells[i][3], TollX(trackWidth, 1), at, TollWidth, heights[i]);
                at -= heights[i];
                // A deeds line comes first, then the harm line, each only when Has finds a chip
                // for it, matching what Extra counted.
                if (Has(rows[i], true))
                {
                    Marks(content.transform, rows[i], trackWidth, at, true);
                    at -= ChipRow;
                }

                if (Has(rows[i], false))
                {
                    Marks(content.transform, rows[i], trackWidth, at, false);
                    at -= ChipRow;
                }

                // Rules go only between rows, split evenly above and below by half a gap.
                if (i < cells.Count - 1)
                {
                    at -= RuleGap / 2;
                    Rule(content.transform, 0, at, trackWidth, ThinRule);
                    at -= RuleGap / 2;
                }
            }

            contentRect.sizeDelta = new Vector2(0, contentHeight);
            listRect.sizeDelta = new Vector2(inner, viewHeight);
            // The knock-out icon prefers the stamina bar's drowsy sprite and falls back to the end
            // screen's knock-out pip; with neither, Icon writes text instead.
            var drowsy = DrowsySprite() ?? PipSprite(_screen != null ? _screen.passedOutPip : null);
            // Icons are right-aligned over their columns: the box's pad, plus the column's left
            // edge and width, minus the icon size.
            FinalAscentTip.Attach(Icon(drowsy, "Zz", FaintIcon, Pad + TollX(trackWidth, 0) + TollWidth - IconSize, listTop),
                () => TollTip(null, true));
            FinalAscentTip.Attach(Icon(PipSprite(_screen != null ? _screen.deadPip : null), "X", DeathIcon,
                Pad + TollX(trackWidth, 1) + TollWidth - IconSize, listTop), () => TollTip(null, false));
            // Only an overflowing list becomes a scroll view; otherwise it stays a plain container
            // without mask or scrollbar.
            if (rolls)
                Roll(list, listRect, contentRect, Pad + inner - RailWidth, y, viewHeight);
            y -= viewHeight;
        }

        y -= 6;
        Rule(y, inner);
        y -= 10;
        // With rows, the total label gets the count and name columns' width so it stops before the
        // toll totals; without rows it may use the full width.
        var totalWidth = rows.Count > 0 ? CountWidth + 10 + NameWidth(trackWidth) : inner;
        var totalLabel = Text(_rect, total + " " + FinalAscentText.Get("tally.total"), RowSize,
            TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
        var totalHeight = OneLine(totalLabel, totalWidth);
        // Toll totals and their tooltips only appear when there are rows, and then use the same
        // column edges as the rows above.
        if (rows.Count > 0)
        {
            var faintsLabel = Toll(_rect, faintTotal, FaintInk);
            var deathsLabel = Toll(_rect, deathTotal, DeathInk);
            FinalAscentTip.Attach(faintsLabel.gameObject, () => TollTip(null, true));
            FinalAscentTip.Attach(deathsLabel.gameObject, () => TollTip(null, false));
            totalHeight = Mathf.Max(totalHeight, OneLine(faintsLabel, TollWidth), OneLine(deathsLabel, TollWidth));
            Put(faintsLabel, Pad + TollX(trackWidth, 0), y, TollWidth, totalHeight);
            Put(deathsLabel, Pad + TollX(trackWidth, 1), y, TollWidth, totalHeight);
        }

        Put(totalLabel, Pad, y, totalWidth, totalHeight);
        y -= totalHeight;
        // The ghost row, if any, goes between the totals and the crates line.
        y = Ghosts(y);
        var dropped = FinalAscentWeatherTally.ReadCrates("drop");
        var opened = FinalAscentWeatherTally.ReadCrates("open");
        var supplyText = FinalAscentText.Format("tally.supply", new object[] { dropped, opened });
        var supply = Text(_rect, supplyText, RowSize, TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
        var supplyHeight = OneLine(supply, inner);
        Put(supply, Pad, y, inner, supplyHeight);
        y -= supplyHeight;
        // The seed only goes into the saved image.
        if (_withSeed && FinalAscent.Active)
        {
            var seed = Text(_rect, FinalAscentText.Format("tally.seed", new object[] { FinalAscent.Seed }), RowSize,
                TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
            var seedHeight = OneLine(seed, inner);
            Put(seed, Pad, y, inner, seedHeight);
            y -= seedHeight;
        }

        // Bottom padding of 8.4 units before the height is taken.
        y -= Pad * 0.6f;
        _height = -y;
        _rect.sizeDelta = new Vector2(Width, _height);
        // Moved last so the button draws above the new children and still takes clicks.
        if (_shotRoot != null)
            _shotRoot.transform.SetAsLastSibling();
        _summary = $"Level {level}, modes [{(modes.Count > 0 ? modesLine : "-")}], " +
                   $"weather [{line}], total {total}, knock-outs {faintTotal}, deaths {deathTotal}, " +
                   $"supply crates {dropped} (opened {opened})";
    }

    /// <summary>
    /// True when the row has at least one chip for the chosen line: deeds are slots 200 and up,
    /// harm everything below, hidden slots are skipped and only values that round to 1 or more
    /// count. Marks applies the same test, so Extra and the chips agree.
    /// </summary>
    private static bool Has(Row row, bool deeds)
    {
        // Rows read through TryGetValue may carry a null harm table; Marks is only reached after
        // this check.
        if (row.Harm == null) return false;
        foreach (var pair in row.Harm)
            if (Shown(pair.Key) == deeds && !Hidden(pair.Key) && Mathf.RoundToInt(Points(pair.Key, pair.Value)) > 0)
                return true;
        return false;
    }

    /// <summary>
    /// The extra height under a row: 0, 22 or 44 units.
    /// </summary>
    private static float Extra(Row row) => (Has(row, true) ? ChipRow : 0) + (Has(row, false) ? ChipRow : 0);

    /// <summary>
    /// Slots of 100 and up are heals of a status (Marks subtracts 100), and slot 91 counts as a
    /// gain too; both go after the bar.
    /// </summary>
    private static bool Gain(int slot) => slot >= 100 || slot == 91; // bonus stamina gained counts as a gain

    private static bool Shown(int slot) => slot >= 200;

    /// <summary>
    /// Slots 220 to 226 get no chip: 220 to 224 are read as beast kinds by DeedTip, and 225 and 226
    /// are the knock-out and death counts used by TollTip.
    /// </summary>
    private static bool Hidden(int slot) => slot >= 220 && slot <= 226;

    private static float Points(int slot, float value) => value;

    /// <summary>
    /// Sum of every harm value of a weather, used only in the fingerprint.
    /// </summary>
    private static float Sum(Dictionary<int, float> harm)
    {
        var sum = 0f;
        if (harm != null)
            foreach (var value in harm.Values)
                sum += value;
        return sum;
    }

    /// <summary>One line of chips under a row: its deeds, or its harm with the heals after a bar.</summary>
    private void Marks(Transform parent, Row row, float rowWidth, float y, bool deeds)
    {
        // Same filter as Has, so a line Extra counted always gets at least one chip.
        var picked = new List<KeyValuePair<int, float>>();
        foreach (var pair in row.Harm)
            if (Shown(pair.Key) == deeds && !Hidden(pair.Key) && Mathf.RoundToInt(pair.Value) > 0)
                picked.Add(pair);

        // Deeds sort by slot. Harm sorts by key between the loss group and the gain group and by
        // value, largest first, inside a group, so losses come first and heals follow.
        if (deeds)
            picked.Sort((a, b) => a.Key.CompareTo(b.Key));
        else
            picked.Sort((a, b) => Gain(a.Key) == Gain(b.Key) ? b.Value.CompareTo(a.Value) : a.Key.CompareTo(b.Key));

        var marks = new List<Mark>();
        // Index of the first gain chip when at least one loss chip comes before it; it stays -1
        // when the line is all losses or all gains, so no bar is drawn then.
        var bar = -1;
        foreach (var pair in picked)
        {
            var healed = !deeds && Gain(pair.Key);
            if (healed && bar < 0 && marks.Count > 0) bar = marks.Count;
            // A heal entry maps back to its status, so key 103 uses the icon and colour of status
            // 3.
            var slot = !deeds && pair.Key >= 100 ? pair.Key - 100 : pair.Key;
            var gained = !deeds && pair.Key == 91;
            var amount = Mathf.RoundToInt(pair.Value);
            var mark = new Mark
            {
                Key = pair.Key,
                Slot = slot,
                Healed = healed,
                Ink = deeds ? DeedInk(pair.Key) : gained ? StatusInk(slot) : healed ? HealInk : StatusInk(slot),
                What = deeds ? DeedText(pair.Key, pair.Value)
                    : gained ? "+" + amount
                    : healed || pair.Key == 90 ? "-" + amount
                    : amount.ToString()
            };
            // Deed numbers are written in chalk beside a coloured icon; harm numbers take the
            // chip's ink.
            mark.Number = Text(parent, mark.What, ChipSize, TMPro.TextAlignmentOptions.TopLeft,
                deeds ? FinalAscentUiKit.Chalk : mark.Ink);
            marks.Add(mark);
        }

        if (marks.Count == 0) return;
        var left = CountWidth + 10;
        var room = rowWidth - left;
        var scale = 1f;
        // Shrinks the chips until the line fits: at most six passes, each scaling by room over
        // width but by no less than 0.72, and never below Least. With 338 units of room and 450
        // needed, the scale becomes 0.751 and the line is measured again.
        for (var pass = 0; pass < 6; pass++)
        {
            var wide = Measure(marks, deeds, bar, scale);
            if (wide <= room || scale <= Least + 0.001f) break;
            scale = Mathf.Max(Least, scale * Mathf.Max(0.72f, room / wide));
        }

        var icon = (deeds ? MarkSize : HarmSize) * scale;
        var x = left;
        for (var i = 0; i < marks.Count; i++)
        {
            var mark = marks[i];
            // The bar takes 8 units of width plus 4 of gap, both scaled, before the first gain
            // chip.
            if (i == bar)
            {
                Put(Text(parent, "|", ChipSize * scale, TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim),
                    x, y, 8 * scale, ChipRow);
                x += 12 * scale;
            }

            // What no longer fits on the line is dropped.
            if (x + mark.Wide > rowWidth + 0.5f)
            {
                // The dropped chips' labels were already created under the row, so they are
                // destroyed to keep them from showing at the parent's corner.
                for (var rest = i; rest < marks.Count; rest++)
                    Destroy(marks[rest].Number.gameObject);
                return;
            }

            var chip = FinalAscentUiKit.Node("Chip", parent);
            var chipRect = FinalAscentUiKit.Rect(chip);
            chipRect.anchorMin = chipRect.anchorMax = new Vector2(0, 1);
            chipRect.pivot = new Vector2(0, 1);
            chipRect.anchoredPosition = new Vector2(x, y);
            chipRect.sizeDelta = new Vector2(mark.Wide, ChipRow);
            var weather = row.Key;
            var type = mark.Key;
            // Each chip's tooltip is built when shown, from the weather and slot captured here.
            FinalAscentTip.Attach(chip, deeds
                ? new Func<string>(() => DeedTip(weather, type))
                : () => HarmTip(weather, type));
            // Without a sprite the chip is number only, though Measure still reserved the icon's
            // width.
            var sprite = deeds ? DeedIcon(mark.Key) : StatusIcon(mark.Slot);
            if (sprite != null)
            {
                var face = FinalAscentUiKit.Node("Mark", chip.transform);
                var faceRect = FinalAscentUiKit.Rect(face);
                faceRect.anchorMin = faceRect.anchorMax = new Vector2(0, 1);
                faceRect.pivot = new Vector2(0, 1);
                // The icon is centred vertically in the chip row.
                faceRect.anchoredPosition = new Vector2(0, -(ChipRow - icon) * 0.5f);
                faceRect.sizeDelta = new Vector2(icon, icon);
                var image = face.AddComponent<Image>();
                image.sprite = sprite;
                image.preserveAspect = true;
                // Painted deed icons keep their own colours; the others and all status icons are
                // tinted.
                image.color = deeds && DeedPainted(mark.Key) ? Color.white : mark.Ink;
                image.raycastTarget = false;
            }

            // The number moves into the chip and sits just right of the icon, filling the rest of
            // the chip's width.
            mark.Number.transform.SetParent(chip.transform, false);
            Put(mark.Number, icon + 3 * scale, 0, mark.Wide - icon - 3 * scale, ChipRow);
            x += mark.Wide + ChipGap * scale;
        }
    }

    /// <summary>
    /// Sets each number's font size to the scale and stores each chip's width on its Mark: icon, 3
    /// units of space and the text width, at least 10, all scaled. Gaps between chips and 12 for
    /// the bar are added, matching what Marks then places.
    /// </summary>
    private float Measure(List<Mark> marks, bool deeds, int bar, float scale)
    {
        var icon = (deeds ? MarkSize : HarmSize) * scale;
        var total = 0f;
        for (var i = 0; i < marks.Count; i++)
        {
            var mark = marks[i];
            mark.Number.fontSize = ChipSize * scale;
            mark.Wide = icon + 3 * scale +
                        Mathf.Max(10 * scale, mark.Number.GetPreferredValues(mark.What, 80, 0).x + 1);
            total += mark.Wide + (i > 0 ? ChipGap * scale : 0);
            if (i == bar) total += 12 * scale;
        }

        return total;
    }

    /// <summary>
    /// Minutes and zero-padded seconds: 125 gives "2:05", 3725 gives "62:05".
    /// </summary>
    private static string Clock(int seconds) => seconds / 60 + ":" + (seconds % 60).ToString("00");

    /// <summary>
    /// Icon of a status as the stamina bar shows it: the extra stamina icon for 90 and 91, the
    /// petrify icon for 13, otherwise the first bar affliction of that type; null while the game's
    /// UI is missing.
    /// </summary>
    internal static Sprite StatusIcon(int type)
    {
        var bar = GUIManager.instance != null ? GUIManager.instance.bar : null;
        if (bar == null) return null;
        if (type == 90 || type == 91)
            return bar.extraStaminaIcon != null ? bar.extraStaminaIcon.sprite : null;
        if (type == 13 && bar.petrifyAffliction != null && bar.petrifyAffliction.icon != null)
            return bar.petrifyAffliction.icon.sprite;
        if (bar.afflictions == null) return null;
        foreach (var affliction in bar.afflictions)
            if (affliction != null && (int)affliction.afflictionType == type && affliction.icon != null)
                return affliction.icon.sprite;
        return null;
    }

    /// <summary>
    /// The bar's colour wins; when BarInk gives chalk, the local character's affliction colours are
    /// used instead. Statuses without a case stay chalk.
    /// </summary>
    internal static Color StatusInk(int type)
    {
        var ink = BarInk(type);
        if (ink != FinalAscentUiKit.Chalk) return ink;
        var local = Character.localCharacter;
        var afflictions = local != null && local.refs != null ? local.refs.afflictions : null;
        if (afflictions == null) return FinalAscentUiKit.Chalk;
        switch ((CharacterAfflictions.STATUSTYPE)type)
        {
            case CharacterAfflictions.STATUSTYPE.Injury: return afflictions.colorInjury;
            case CharacterAfflictions.STATUSTYPE.Cold: return afflictions.colorCold;
            case CharacterAfflictions.STATUSTYPE.Hot: return afflictions.colorHot;
            case CharacterAfflictions.STATUSTYPE.Poison: return afflictions.colorPoison;
            case CharacterAfflictions.STATUSTYPE.Spores: return afflictions.colorSpores;
            case CharacterAfflictions.STATUSTYPE.Drowsy: return afflictions.colorDrowsy;
            case CharacterAfflictions.STATUSTYPE.Curse: return afflictions.colorCurse;
            case CharacterAfflictions.STATUSTYPE.Thorns: return afflictions.colorThorns;
            case CharacterAfflictions.STATUSTYPE.Crab: return afflictions.colorCrab;
            case CharacterAfflictions.STATUSTYPE.Petrify: return afflictions.colorPetrify;
            default: return FinalAscentUiKit.Chalk;
        }
    }

    /// <summary>
    /// Ink for any slot range: deeds from 200, heals of a status from 100, plain statuses below.
    /// </summary>
    internal static Color SlotInk(int slot)
    {
        if (slot >= 200) return DeedInk(slot);
        if (slot >= 100) return StatusInk(slot - 100);
        return StatusInk(slot);
    }

    /// <summary>The colour the stamina bar paints a status in, or chalk when it has none.</summary>
    internal static Color BarInk(int type)
    {
        // Every colour returned is forced opaque. The first bar affliction of the type decides:
        // its icon colour when visible (alpha above 0.1), else its background image's colour, else
        // chalk.
        var bar = GUIManager.instance != null ? GUIManager.instance.bar : null;
        if (type == 90 || type == 91) return StaminaInk(bar);
        if (bar == null || bar.afflictions == null) return FinalAscentUiKit.Chalk;
        if (type == 13 && bar.petrifyAffliction != null && bar.petrifyAffliction.icon != null)
        {
            var petrify = bar.petrifyAffliction.icon.color;
            return new Color(petrify.r, petrify.g, petrify.b, 1);
        }

        foreach (var affliction in bar.afflictions)
        {
            if (affliction == null || (int)affliction.afflictionType != type) continue;
            if (affliction.icon != null && affliction.icon.color.a > 0.1f)
            {
                var iconInk = affliction.icon.color;
                return new Color(iconInk.r, iconInk.g, iconInk.b, 1);
            }

            var plate = affliction.GetComponent<Image>();
            return plate != null
                ? new Color(plate.color.r, plate.color.g, plate.color.b, 1)
                : FinalAscentUiKit.Chalk;
        }

        return FinalAscentUiKit.Chalk;
    }

    private static Color StaminaInk(StaminaBar bar)
    {
        // The extra stamina bar's colour when visible, then the extra stamina icon's, then a fixed
        // gold.
        var image = bar != null && bar.extraBarStamina != null ? bar.extraBarStamina.GetComponent<Image>() : null;
        var ink = image != null && image.color.a > 0.1f
            ? image.color
            : bar != null && bar.extraStaminaIcon != null && bar.extraStaminaIcon.color.a > 0.1f
                ? bar.extraStaminaIcon.color
                : new Color(1, 0.84f, 0.35f, 1);
        return new Color(ink.r, ink.g, ink.b, 1);
    }

    /// <summary>
    /// Time deeds use Clock and distance deeds a metre suffix; everything else is a rounded number.
    /// Slot 205 with 95.6 gives "1:36", slot 215 with 42.3 gives "42 m".
    /// </summary>
    private static string DeedText(int slot, float value)
    {
        if (slot == 205 || slot == 211 || slot == 229 || slot == 240)
            return Clock(Mathf.RoundToInt(value));
        if (slot == 215 || slot == 216 || slot == 217 || slot == 230 || slot == 232 || slot == 233 || slot == 238)
            return Mathf.RoundToInt(value) + " m";
        return Mathf.RoundToInt(value).ToString();
    }

    /// <summary>
    /// Three deeds borrow a status's colour through StatusInk; the rest use fixed colours, and
    /// unknown slots fall back to chalk.
    /// </summary>
    private static Color DeedInk(int slot)
    {
        if (slot == 201) return StatusInk(10);
        if (slot == 213) return StatusInk(2);
        if (slot == 214) return StatusInk(13);
        if (slot == 200) return new Color(0.96f, 0.76f, 0.31f, 1);
        if (slot == 202) return new Color(0.95f, 0.38f, 0.34f, 1);
        if (slot == 203) return new Color(0.95f, 0.33f, 0.36f, 1);
        if (slot == 204) return new Color(1, 0.42f, 0.29f, 1);
        if (slot == 205) return new Color(0.48f, 0.65f, 0.93f, 1);
        if (slot == 206) return new Color(1, 0.54f, 0.24f, 1);
        if (slot == 208) return new Color(1, 0.94f, 0.66f, 1);
        if (slot == 209) return new Color(0.6f, 0.6f, 0.64f, 1);
        if (slot == 210) return new Color(0.93f, 0.64f, 0.37f, 1);
        if (slot == 211) return new Color(0.66f, 0.86f, 0.97f, 1);
        if (slot == 212) return new Color(0.93f, 0.58f, 0.83f, 1);
        if (slot == 215) return new Color(0.85f, 0.89f, 1, 1);
        if (slot == 216) return new Color(0.56f, 0.94f, 0.8f, 1);
        if (slot == 230) return new Color(0.45f, 0.82f, 0.98f, 1);
        if (slot == 231) return new Color(0.66f, 0.92f, 1, 1);
        if (slot == 232) return new Color(0.35f, 0.7f, 1, 1);
        if (slot == 233) return new Color(0.93f, 0.8f, 0.6f, 1);
        if (slot == 234) return new Color(0.55f, 0.85f, 1, 1);
        if (slot == 217) return new Color(1, 0.79f, 0.42f, 1);
        if (slot == 227) return new Color(1, 0.92f, 0.35f, 1);
        if (slot == 235) return new Color(1, 0.45f, 0.25f, 1);
        if (slot == 236) return new Color(0.52f, 0.8f, 0.38f, 1);
        if (slot == 237) return new Color(0.86f, 0.8f, 0.4f, 1);
        if (slot == 238) return new Color(0.95f, 0.58f, 0.28f, 1);
        if (slot == 239) return new Color(0.98f, 0.76f, 0.36f, 1);
        if (slot == 229) return new Color(1, 0.7f, 0.42f, 1);
        if (slot == 240) return new Color(1, 0.45f, 0.16f, 1);
        return FinalAscentUiKit.Chalk;
    }

    /// <summary>
    /// Sprites come by item or badge name through FinalAscentIcons; slots without a case get null
    /// and a text-only chip. Slot 229 tries a second spelling when the first finds nothing.
    /// </summary>
    private static Sprite DeedIcon(int slot)
    {
        if (slot == 200) return FinalAscentIcons.Thing("Berrynana Peel Yellow", 1, 0);
        if (slot == 201) return FinalAscentIcons.Badge("Badge_UndeadEncounter", 1, 0);
        if (slot == 202) return FinalAscentIcons.Thing("Clusterberry Red", 1, 0);
        if (slot == 203) return FinalAscentIcons.Thing("BounceShroom", 1, 0);
        if (slot == 204) return FinalAscentIcons.Thing("Scorpion", 1.5f, 0);
        if (slot == 205) return FinalAscentIcons.Thing("Lantern", 0.8f, 1);
        if (slot == 206) return FinalAscentIcons.Badge("Badge_Mentorship", 1, 0);
        if (slot == 208) return FinalAscentIcons.Thing("Lantern_Faerie", 1, 0);
        if (slot == 209) return FinalAscentIcons.Thing("Lantern_Faerie", 0.8f, 1);
        if (slot == 210) return FinalAscentIcons.Thing("RopeSpool", 1, 0);
        if (slot == 211) return FinalAscentIcons.Thing("Balloon", 1, 0);
        if (slot == 213) return FinalAscentIcons.Badge("Badge_Winter", 1, 0);
        if (slot == 214) return StatusIcon(13);
        if (slot == 215) return FinalAscentIcons.Thing("Glider", 1, 0);
        if (slot == 216) return FinalAscentIcons.Thing("Rocketpack", 1, 0);
        if (slot == 230) return FinalAscentIcons.Badge("Badge_beach", 1, 0);
        if (slot == 231) return FinalAscentIcons.Bubble();
        if (slot == 232) return FinalAscentIcons.Badge("Badge_DisasterResponse", 1, 0);
        if (slot == 233) return FinalAscentIcons.Thing("Glider", 1, 0);
        if (slot == 234) return FinalAscentIcons.Badge("Badge_Balloons", 1, 0);
        if (slot == 217) return FinalAscentIcons.Badge("Badge_Mycoacrobatics", 1, 0);
        if (slot == 212) return FinalAscentIcons.Thing("EarlyWorm", 1, 0);
        if (slot == 227) return FinalAscentIcons.Badge("IC_Lightning", 1, 0);
        if (slot == 228) return FinalAscentIcons.Badge("IC_Lightning", 0.8f, 1);
        if (slot == 235) return FinalAscentIcons.Badge("Badge_Volcano", 1, 0);
        if (slot == 236) return FinalAscentIcons.Thing("CactusBall", 1, 0);
        if (slot == 237) return FinalAscentIcons.Badge("Badge_needlepoint", 1, 0);
        if (slot == 239) return FinalAscentIcons.Badge("Badge_CompetitiveEating", 1, 0);
        if (slot == 238) return FinalAscentIcons.Thing("Basketball", 1, 0);
        if (slot == 229) return FinalAscentIcons.Thing("HeatPack", 1, 0) ?? FinalAscentIcons.Thing("Heat Pack", 1, 0);
        if (slot == 240) return FinalAscentIcons.Badge("Badge_TreadLightly", 1, 0);
        return null;
    }

    /// <summary>Whether a deed's icon keeps its own colours instead of taking the deed's ink.</summary>
    private static bool DeedPainted(int slot) => slot != 214 && slot != 227;

    /// <summary>A rough width of a name in a tooltip, wide for CJK characters.</summary>
    private static float NameSpan(string name)
    {
        var span = 0f;
        var text = name ?? "";
        for (var i = 0; i < text.Length; i++)
            span += text[i] >= '\u2E80' ? 22 : 12;
        return span;
    }

    /// <summary>A tooltip table: a heading, then one line per player with a value column.</summary>
    private static string Board(string head, Color ink, List<KeyValuePair<string, float>> rows,
        Func<float, string> shape, int players = int.MaxValue)
    {
        var widest = 0f;
        for (var i = 0; i < rows.Count; i++)
            widest = Mathf.Max(widest, NameSpan(rows[i].Key));
        var column = Mathf.Clamp(20 + widest, 120, 320);
        var text = new StringBuilder();
        var hex = ColorUtility.ToHtmlStringRGB(ink);
        text.Append("<size=115%><color=#").Append(hex).Append("><u color=#").Append(hex).Append('>')
            .Append(head).Append("</u></color></size>");
        for (var i = 0; i < rows.Count; i++)
        {
            // The first players rows are names looked up among the characters; rows past that
            // index, such as beast kinds, are not looked up and show in chalk.
            var scout = i < players ? Scout(rows[i].Key) : null;
            var style = scout != null ? (NameStyle)AscentNameColor.StyleOf(scout) : NameStyle.Plain;
            // A listed player who is no longer found shows in GoneInk.
            var nameInk = scout != null ? NameInk(scout) : i < players ? GoneInk : FinalAscentUiKit.Chalk;
            text.Append('\n').Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(nameInk)).Append('>');
            if (style == NameStyle.Plain)
                text.Append(rows[i].Key);
            else
                text.Append("<link=\"").Append(AscentTitle.NameLink(style)).Append("\">").Append(rows[i].Key)
                    .Append("</link>");
            text.Append("</color>").Append("<pos=").Append(column.ToString("0")).Append("><color=").Append(TipRule)
                .Append(">|</color><pos=").Append((column + 16).ToString("0")).Append('>')
                .Append(shape(rows[i].Value));
        }

        return text.ToString();
    }

    /// <summary>
    /// First character whose network nickname or character name equals the name exactly; null when
    /// nobody matches.
    /// </summary>
    private static Character Scout(string name)
    {
        foreach (var character in Character.AllCharacters)
        {
            if (character == null) continue;
            var nick = character.photonView != null && character.photonView.Owner != null
                ? character.photonView.Owner.NickName
                : null;
            if (string.Equals(nick, name, StringComparison.Ordinal) ||
                string.Equals(character.characterName, name, StringComparison.Ordinal))
                return character;
        }

        return null;
    }

    /// <summary>
    /// The player's chosen colour made opaque, or chalk without customization.
    /// </summary>
    private static Color NameInk(Character scout)
    {
        if (scout.refs == null || scout.refs.customization == null) return FinalAscentUiKit.Chalk;
        var ink = scout.refs.customization.PlayerColor;
        ink.a = 1;
        return ink;
    }

    private static string TollTip(string weather, bool faint)
    {
        // Knock-outs are slot 225 and deaths 226; a null weather sums each player over all
        // weathers.
        var slot = faint ? 225 : 226;
        var rows = weather == null
            ? FinalAscentWeatherHarm.BreakdownAll(slot)
            : FinalAscentWeatherHarm.Breakdown(weather, slot);
        return Board(FinalAscentText.Get(faint ? "tally.faints" : "tally.deaths"), faint ? FaintInk : DeathInk, rows,
            value => Mathf.RoundToInt(value).ToString());
    }

    /// <summary>
    /// Keys of 100 and up are heals: the heading gets the healed suffix, the tint turns green and
    /// values get a minus, the same signs Marks uses.
    /// </summary>
    private static string HarmTip(string weather, int type)
    {
        var healed = type >= 100;
        var slot = healed ? type - 100 : type;
        var head = StatusName(slot);
        if (healed) head = head + " " + FinalAscentText.Get("tally.healed");
        var sign = slot == 91 ? "+" : healed || slot == 90 ? "-" : "";
        return Board(head, healed ? HealInk : StatusInk(slot), FinalAscentWeatherHarm.Breakdown(weather, type),
            value => sign + Mathf.RoundToInt(value));
    }

    private static string DeedTip(string weather, int slot)
    {
        var rows = FinalAscentWeatherHarm.Breakdown(weather, slot);
        // Every row of a plain deed is a player, so all of them are looked up for colours.
        var players = rows.Count;
        // The beasts deed lists the kinds of beast instead of the players.
        if (slot == 204)
        {
            rows.Clear();
            // With players at 0, Board looks up no character and shows the beast kinds in chalk.
            players = 0;
            if (FinalAscentWeatherHarm.Totals().TryGetValue(weather, out var harm))
            {
                for (var kind = 220; kind <= 224; kind++)
                    if (harm.TryGetValue(kind, out var value) && Mathf.RoundToInt(value) > 0)
                        rows.Add(new KeyValuePair<string, float>(FinalAscentText.Get(DeedKey(kind)), value));
            }
        }

        return Board(FinalAscentText.Get(DeedKey(slot)), DeedInk(slot), rows, value => DeedText(slot, value), players);
    }

    /// <summary>
    /// Localised status name; slots without a case give an empty string.
    /// </summary>
    internal static string StatusName(int slot)
    {
        if (slot == 90) return FinalAscentText.Get("status.bonusstamina");
        if (slot == 91) return FinalAscentText.Get("status.bonusstaminagained");
        switch ((CharacterAfflictions.STATUSTYPE)slot)
        {
            case CharacterAfflictions.STATUSTYPE.Injury: return FinalAscentText.Get("status.injury");
            case CharacterAfflictions.STATUSTYPE.Hunger: return FinalAscentText.Get("status.hunger");
            case CharacterAfflictions.STATUSTYPE.Cold: return FinalAscentText.Get("status.cold");
            case CharacterAfflictions.STATUSTYPE.Poison: return FinalAscentText.Get("status.poison");
            case CharacterAfflictions.STATUSTYPE.Crab: return FinalAscentText.Get("status.crab");
            case CharacterAfflictions.STATUSTYPE.Curse: return FinalAscentText.Get("status.curse");
            case CharacterAfflictions.STATUSTYPE.Drowsy: return FinalAscentText.Get("status.drowsy");
            case CharacterAfflictions.STATUSTYPE.Weight: return FinalAscentText.Get("status.weight");
            case CharacterAfflictions.STATUSTYPE.Hot: return FinalAscentText.Get("status.hot");
            case CharacterAfflictions.STATUSTYPE.Thorns: return FinalAscentText.Get("status.thorns");
            case CharacterAfflictions.STATUSTYPE.Spores: return FinalAscentText.Get("status.spores");
            case CharacterAfflictions.STATUSTYPE.Web: return FinalAscentText.Get("status.web");
            case CharacterAfflictions.STATUSTYPE.Arrow: return FinalAscentText.Get("status.arrow");
            case CharacterAfflictions.STATUSTYPE.Petrify: return FinalAscentText.Get("status.petrify");
            case CharacterAfflictions.STATUSTYPE.Flytrap: return FinalAscentText.Get("status.flytrap");
            default: return "";
        }
    }

    /// <summary>
    /// Text key of a deed or beast kind; unknown slots give an empty string, which DeedIconKey also
    /// turns into no icon.
    /// </summary>
    private static string DeedKey(int slot)
    {
        if (slot == 200) return "stat.slip";
        if (slot == 201) return "stat.zombies";
        if (slot == 202) return "stat.bombs";
        if (slot == 203) return "stat.shrooms";
        if (slot == 204) return "stat.beasts";
        if (slot == 205) return "stat.dark";
        if (slot == 206) return "stat.hunts";
        if (slot == 208) return "stat.wisp";
        if (slot == 209) return "stat.wispmissed";
        if (slot == 210) return "stat.ropes";
        if (slot == 211) return "stat.flutter";
        if (slot == 212) return "stat.worms";
        if (slot == 213) return "stat.cold";
        if (slot == 214) return "stat.stone";
        if (slot == 215) return "stat.stormmeters";
        if (slot == 230) return "stat.swum";
        if (slot == 231) return "stat.bubbles";
        if (slot == 232) return "stat.swept";
        if (slot == 233) return "stat.thrown";
        if (slot == 234) return "stat.avadodge";
        if (slot == 235) return "stat.rockhit";
        if (slot == 236) return "stat.cacti";
        if (slot == 237) return "stat.ballhits";
        if (slot == 238) return "stat.rolled";
        if (slot == 239) return "stat.munched";
        if (slot == 216) return "stat.rise";
        if (slot == 217) return "stat.bounce";
        if (slot == 227) return "stat.lightninghit";
        if (slot == 228) return "stat.lightningdodge";
        if (slot == 229) return "stat.safetime";
        if (slot == 240) return "stat.hotfloor";
        if (slot == 220) return "stat.beast.zombie";
        if (slot == 221) return "stat.beast.beetle";
        if (slot == 222) return "stat.beast.scorpion";
        if (slot == 223) return "stat.beast.trap";
        if (slot == 224) return "stat.beast.frog";
        return "";
    }

    /// <summary>
    /// A zero count is dimmed instead of taking the column's colour.
    /// </summary>
    private TMPro.TextMeshProUGUI Toll(Transform parent, int value, Color ink) =>
        Text(parent, value.ToString(), RowSize, TMPro.TextAlignmentOptions.TopRight, value > 0 ? ink : FinalAscentUiKit.ChalkDim);

    private static Sprite DrowsySprite()
    {
        var bar = GUIManager.instance != null ? GUIManager.instance.bar : null;
        if (bar == null || bar.afflictions == null) return null;
        foreach (var affliction in bar.afflictions)
            if (affliction != null && affliction.afflictionType == CharacterAfflictions.STATUSTYPE.Drowsy &&
                affliction.icon != null)
                return affliction.icon.sprite;
        return null;
    }

    /// <summary>The symbol inside one of the end screen's timeline pips.</summary>
    private static Sprite PipSprite(Image pip)
    {
        // The symbol is the pip's third child; a pip with fewer children yields null and Icon
        // falls back to text.
        var image = pip != null && pip.transform.childCount > 2 ? pip.transform.GetChild(2).GetComponent<Image>() : null;
        return image != null ? image.sprite : null;
    }

    private GameObject Icon(Sprite sprite, string fallback, Color ink, float x, float y)
    {
        if (sprite != null)
        {
            var node = FinalAscentUiKit.Node("Icon", _rect);
            var rect = FinalAscentUiKit.Rect(node);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(IconSize, IconSize);
            var image = node.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = ink;
            image.raycastTarget = false;
            return node;
        }

        // The text fallback is right-aligned in a toll-wide field whose right edge is where the
        // icon's would be.
        var label = Text(_rect, fallback, RowSize, TMPro.TextAlignmentOptions.TopRight, ink);
        Put(label, x + IconSize - TollWidth, y, TollWidth, ChipRow);
        return label.gameObject;
    }

    /// <summary>Turns the list into a scroll view with a thin scrollbar at the box's right edge.</summary>
    private void Roll(GameObject view, RectTransform viewRect, RectTransform contentRect, float x, float y, float height)
    {
        // A transparent image gives the scroll view a raycast target, so the wheel and drags work
        // over empty space between rows; RectMask2D clips rows to the view.
        view.AddComponent<Image>().color = new Color(1, 1, 1, 0);
        view.AddComponent<RectMask2D>();
        var scroll = view.AddComponent<ScrollRect>();
        scroll.content = contentRect;
        scroll.viewport = viewRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        FinalAscentSmoothRoll.Install(scroll);
        // Puts back the offset Fill read from the old list, so a rebuild does not jump to the top.
        contentRect.anchoredPosition = new Vector2(contentRect.anchoredPosition.x, _keptScroll);
        // The scrollbar is a child of the box, not of the list, placed at the right edge beside
        // the view and as tall as it.
        var barNode = FinalAscentUiKit.Node("Scrollbar", _rect);
        var barRect = FinalAscentUiKit.Rect(barNode);
        barRect.anchorMin = barRect.anchorMax = new Vector2(0, 1);
        barRect.pivot = new Vector2(0, 1);
        barRect.anchoredPosition = new Vector2(x, y);
        barRect.sizeDelta = new Vector2(RailWidth, height);
        FinalAscentUiKit.Box(barNode, RuleColor);
        var area = FinalAscentUiKit.Node("Sliding Area", barNode.transform);
        FinalAscentUiKit.Stretch(area, 0, 0, 0, 0);
        var handle = FinalAscentUiKit.Node("Handle", area.transform);
        var handleRect = FinalAscentUiKit.Stretch(handle, 0, 0, 0, 0);
        var handleImage = FinalAscentUiKit.Box(handle, FinalAscentUiKit.ChalkDim);
        var scrollbar = barNode.AddComponent<Scrollbar>();
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    /// <summary>A label on the left, its value on the right; returns the y below both.</summary>
    private float Pair(float y, string left, string right, Color rightColor)
    {
        // The label takes 42% of the inner width and the value the rest; the value may wrap while
        // the label stays on one line, and the taller of the two sets the step.
        var inner = Width - Pad * 2;
        var leftWidth = inner * 0.42f;
        var rightWidth = inner - leftWidth;
        var value = Text(_rect, right, RowSize, TMPro.TextAlignmentOptions.TopRight, rightColor);
        _lastValue = value;
        var valueHeight = Mathf.Max(RowHeight, value.GetPreferredValues(right, rightWidth, 0).y + 2);
        Put(value, Pad + leftWidth, y, rightWidth, valueHeight);
        var label = Text(_rect, left, RowSize, TMPro.TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
        var labelHeight = OneLine(label, leftWidth);
        Put(label, Pad, y, leftWidth, labelHeight);
        return y - Mathf.Max(valueHeight, labelHeight);
    }

    private void Rule(float y, float inner)
    {
        Rule(_rect, Pad, y, inner, RuleColor);
    }

    private void Rule(Transform parent, float x, float y, float inner, Color ink)
    {
        var node = FinalAscentUiKit.Node("Rule", parent);
        var rect = FinalAscentUiKit.Rect(node);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(inner, 1);
        FinalAscentUiKit.Box(node, ink).raycastTarget = false;
    }

    private TMPro.TextMeshProUGUI Text(Transform parent, string text, float size, TMPro.TextAlignmentOptions align, Color color)
    {
        // A label made through this method gets the end screen's font when the mod has none of its
        // own.
        var label = FinalAscentUiKit.Label(parent, text, size, align, color);
        // Without the mod's own font the box borrows the end screen's.
        if (FinalAscentUiKit.Font == null && _font != null)
        {
            label.font = _font;
            label.fontSharedMaterial = _fontMaterial;
        }

        return label;
    }

    private static float OneLine(TMPro.TextMeshProUGUI label, float width)
    {
        // Forces one line with an ellipsis; the height is what that line needs, and at least
        // RowHeight.
        label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        return Mathf.Max(RowHeight, label.GetPreferredValues(label.text, width, 0).y + 2);
    }

    /// <summary>
    /// Anchors and pivot at the parent's top-left, so y is negative downwards like Fill's running
    /// y.
    /// </summary>
    private static void Put(TMPro.TextMeshProUGUI label, float x, float y, float w, float h)
    {
        var rect = label.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(w, h);
    }

    private void TakeFont()
    {
        // Borrowed once per screen: the end time label if present, else any text under the end
        // screen.
        if (_font == null && _screen != null)
        {
            TMPro.TMP_Text source = _screen.endTime != null
                ? _screen.endTime
                : _screen.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (source != null)
            {
                _font = source.font;
                _fontMaterial = source.fontSharedMaterial;
            }
        }

        var font = FinalAscentUiKit.Font != null ? FinalAscentUiKit.Font : _font;
        // Uses the multiplication sign unless the font in use lacks it; with no font at all the
        // sign is kept.
        _times = font == null || font.HasCharacter('×', true, false) ? "×" : "x";
    }

    /// <summary>
    ///     Fades the box in with the end screen once it has settled, out when it closes,
    ///     while loading or while a popup is open, and keeps it beside the card.
    /// </summary>
    private void LateUpdate()
    {
        if (_group == null) return;
        var open = _screen != null && _screen.isOpen && _screen.gameObject.activeInHierarchy;
        if (!open)
        {
            // A closed screen disarms the box, so the next Attach resets it even for the same
            // EndScreen.
            _armed = false;
        }

        var loading = LoadingScreenHandler.loading;
        // Visible only on an open screen outside loading, with something built, in an Apocalypse
        // run, with no unlock popup, and after the reveal delay.
        var target = open && !loading && _shown != null && FinalAscentApocalypse.Active && !Popup() &&
                     Time.unscaledTime - _openedAt >= RevealDelay;
        var screenAlpha = 0f;
        if (target)
            screenAlpha = _screen.canvasGroup != null ? _screen.canvasGroup.alpha : 1f;

        // Moves 4 alpha per second, so a full fade takes a quarter second; closing or loading
        // drops it to 0 at once.
        _alpha = !open || loading ? 0 : Mathf.MoveTowards(_alpha, screenAlpha, Time.unscaledDeltaTime * 4);
        _group.alpha = _alpha;
        // Clicks and tooltips only work once the box is more than half visible.
        _group.blocksRaycasts = _alpha > 0.5f;
        _group.interactable = _alpha > 0.5f;
        // Once a second: the box follows the run while the end screen stands.
        if (open && Time.unscaledTime - _lastRead >= 1)
            Refresh();
        // Runs every frame, so a capture message shows and clears even while the box is hidden.
        Says();
        if (_alpha <= 0) return;
        // Placement is skipped while invisible; the first visible frame places it and measures the
        // card.
        Reposition();
        if (_alpha >= 0.9f)
            Report();
    }

    /// <summary>One ghost face per voter (and the summit campfire), each with its votes as a tooltip.</summary>
    private float Ghosts(float y)
    {
        // Cells sit in one row, 28 units apart, without wrapping.
        var ghosts = FinalAscentGhostVote.ReadTally();
        if (ghosts.Count == 0) return y;
        var ghost = FinalAscentIcons.Ghost();
        float x = Pad;
        y -= 4;
        foreach (var pair in ghosts)
        {
            var cell = FinalAscentUiKit.Node("Ghost", _rect);
            var cellRect = FinalAscentUiKit.Rect(cell);
            cellRect.anchorMin = cellRect.anchorMax = new Vector2(0, 1);
            cellRect.pivot = new Vector2(0, 1);
            cellRect.anchoredPosition = new Vector2(x, y);
            cellRect.sizeDelta = new Vector2(24, GhostHigh);
            // A transparent image makes the whole cell a target for its tooltip.
            cell.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            // The summit entry is stored under a special key; it gets the campfire sprite in its
            // own colours and fire ink instead of a ghost.
            var summit = pair.Key == "\u0001SF";
            var campfire = summit ? FinalAscentSummitPanel.CampfireSprite() : null;
            var scout = summit ? null : Scout(pair.Key);
            // Voters still present show in their player colour, those not found in GoneInk.
            var ink = summit ? FireTallyInk : scout != null ? NameInk(scout) : GoneInk;
            var face = summit ? campfire : ghost;
            if (face != null)
            {
                var icon = FinalAscentUiKit.Node("Face", cell.transform);
                FinalAscentUiKit.Stretch(icon, 4, 0, 4, 0);
                var image = icon.AddComponent<Image>();
                image.sprite = face;
                image.preserveAspect = true;
                image.color = summit ? Color.white : ink;
                image.raycastTarget = false;
            }
            else
            {
                // Without a sprite the cell shows a question mark in the same ink.
                FinalAscentUiKit.Stretch(Text(cell.transform, "?", RowSize,
                    TMPro.TextAlignmentOptions.Center, ink).gameObject, 0, 0, 0, 0);
            }

            var name = summit ? FinalAscentText.Get("summit.title") : pair.Key;
            var kind = summit ? "summit.tally" : "tally.ghosts";
            var votes = pair.Value;
            FinalAscentTip.Attach(cell, () => GhostTip(name, ink, votes, kind));
            x += 28;
        }

        // 2 units of space under the row of faces.
        return y - GhostHigh - 2;
    }

    private static string GhostTip(string name, Color ink, Dictionary<string, int> votes, string kind)
    {
        var text = new StringBuilder();
        var hex = ColorUtility.ToHtmlStringRGB(ink);
        text.Append("<size=115%><color=#").Append(hex).Append("><u color=#").Append(hex).Append('>')
            .Append(name).Append("</u></color></size>");
        text.Append('\n').Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(FinalAscentUiKit.ChalkDim))
            .Append('>').Append(FinalAscentText.Get(kind)).Append("</color>");
        // Weather above the mods, most votes first.
        foreach (var prefix in new[] { "w.", "m." })
        {
            var group = new List<KeyValuePair<string, int>>();
            foreach (var pair in votes)
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                    group.Add(pair);

            group.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var pair in group)
            {
                var what = pair.Key.Substring(2);
                var title = prefix == "w."
                    ? FinalAscentText.Get("weather." + what)
                    : FinalAscentGhostVote.ModTitle(what);
                var modeInk = prefix == "w."
                    ? FinalAscentUiKit.Chalk
                    : FinalAscentGhostVoteWindow.ToneInk(FinalAscentGhostVote.ModOf(what));
                text.Append('\n').Append(pair.Value).Append("x <color=#")
                    .Append(ColorUtility.ToHtmlStringRGB(modeInk)).Append('>').Append(title)
                    .Append("</color>");
            }
        }

        return text.ToString();
    }

    private void Shoot()
    {
        // Ignored while a capture runs or while the box is not nearly fully shown.
        if (_capturing || _alpha < 0.9f) return;
        StartCoroutine(Capture());
    }

    /// <summary>Shows what the last capture did next to the save button, for a few seconds.</summary>
    private void Says()
    {
        // The message key is static and handed over here; it is shown for ShotSaysFor seconds and
        // then cleared.
        var pending = _shotReport;
        if (pending != null)
        {
            _shotReport = null;
            if (_shotSays != null)
            {
                _shotSays.text = FinalAscentText.Get(pending);
                _shotSaysUntil = Time.unscaledTime + ShotSaysFor;
            }
        }

        if (_shotSays != null && _shotSays.text.Length > 0 && Time.unscaledTime >= _shotSaysUntil)
            _shotSays.text = "";
    }

    /// <summary>
    ///     Saves the end screen's card and the box side by side as one image. The box is
    ///     rebuilt with the seed line and without the save button; a list that scrolls is
    ///     read view by view and stitched together at its full length.
    /// </summary>
    private IEnumerator Capture()
    {
        // The button is hidden and the seed turned on; clearing _shown forces Refresh to rebuild
        // even though the data did not change. _capturing is set only after that Refresh, which
        // would otherwise return at once.
        _shotRoot.SetActive(false);
        _withSeed = true;
        _shown = null;
        Refresh();
        _capturing = true;
        // Two frames pass so the old children are destroyed and the new labels have laid out
        // before anything is read.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        var scroll = _rect.GetComponentInChildren<ScrollRect>(true);
        var content = scroll != null ? scroll.content : null;
        var view = scroll != null ? scroll.viewport : null;
        var bar = scroll != null ? scroll.verticalScrollbar : null;
        var smooth = scroll != null ? scroll.GetComponent<FinalAscentSmoothRoll>() : null;
        var kept = content != null ? content.anchoredPosition.y : 0;
        // Smooth scrolling is paused and the scrollbar detached so moving the content by hand is
        // not fought or redrawn; the hidden bar also stays out of the image.
        if (smooth != null) smooth.enabled = false;
        if (scroll != null)
        {
            scroll.StopMovement();
            scroll.verticalScrollbar = null;
        }

        if (bar != null) bar.gameObject.SetActive(false);
        if (content != null)
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
        // Pixels are read at the end of a frame, after the list was moved to its top.
        yield return new WaitForEndOfFrame();
        string failed = null;
        Color32[] card = null;
        int cardW = 0;
        int cardH = 0;
        int gap = 0;
        try
        {
            // The card is read first, then the box; the gap between them is the on-screen space
            // between the two, kept between 0 and 200 pixels.
            var area = Pixels(CardArea());
            card = Grab(area.x, area.y, area.width, area.height);
            cardW = area.width;
            cardH = area.height;
            var visible = Pixels(OnScreen(_rect));
            gap = Mathf.Clamp(visible.x - (area.x + area.width), 0, 200);
            var box = Grab(visible.x, visible.y, visible.width, visible.height);
            var bottom = visible.y + visible.height;
            _stitchX = visible.x;
            _stitchW = visible.width;
            // Same half-unit slack as Fill's scroll test.
            var rolls = content != null && view != null && content.rect.height > view.rect.height + 0.5f;
            if (!rolls)
            {
                _stitch = box;
                _stitchH = visible.height;
                _stitchFull = 0;
            }
            else
            {
                var big = OnScreen(view);
                // Screen pixels per list unit, so a content height in units converts to rows of
                // the stitched image.
                _stitchPx = big.height / Mathf.Max(1f, view.rect.height);
                // The rows of the box above and below the list's view, top-down.
                var top = Mathf.Clamp(bottom - Mathf.RoundToInt(big.yMax), 0, visible.height);
                var floor = Mathf.Clamp(bottom - Mathf.RoundToInt(big.yMin), top + 1, visible.height);
                _stitchView = floor - top;
                // Example: a box 600 pixels tall with a 250-pixel view, content 500 units at 1.2
                // pixels per unit: the full list is 600 rows and the stitched box 950.
                _stitchFull = Mathf.Max(_stitchView, Mathf.RoundToInt(content.rect.height * _stitchPx));
                _stitchH = visible.height + _stitchFull - _stitchView;
                _stitchTop = top;
                _stitchScreenBottom = bottom - floor;
                _stitch = Ground(_stitchW * _stitchH);
                // The part above the view is copied as is, and the part below it is moved down by
                // the extra list length.
                Copy(box, visible.width, visible.height, 0, 0, _stitch, _stitchW, _stitchH,
                    0, 0, visible.width, top);
                Copy(box, visible.width, visible.height, 0, floor, _stitch, _stitchW, _stitchH,
                    0, top + _stitchFull, visible.width, visible.height - floor);
            }
        }
        catch (Exception error)
        {
            failed = error.Message;
        }

        if (failed == null && _stitchFull > 0)
        {
            var done = 0;
            while (done < _stitchFull)
            {
                // Each step reads one view; the last is moved back so it ends at the list's end
                // and overlaps instead of reading past it. With 600 rows and a 250-row view, reads
                // start at 0, 250 and 350.
                var at = Mathf.Min(done, _stitchFull - _stitchView);
                // Offsets convert back from pixels to units before the content moves; the pixels
                // are read after the next frame is drawn.
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, at / _stitchPx);
                yield return new WaitForEndOfFrame();
                try
                {
                    Copy(Grab(_stitchX, _stitchScreenBottom, _stitchW, _stitchView), _stitchW, _stitchView, 0, 0,
                        _stitch, _stitchW, _stitchH, 0, _stitchTop + at, _stitchW, _stitchView);
                }
                catch (Exception error)
                {
                    failed = error.Message;
                    break;
                }

                done += _stitchView;
            }
        }

        Texture2D image = null;
        if (failed == null && card != null && _stitch != null)
        {
            try
            {
                // The image is the card, the gap and the box side by side, as tall as the taller
                // of the two, each centred vertically on the dark ground.
                var w = cardW + gap + _stitchW;
                var h = Mathf.Max(cardH, _stitchH);
                var dark = Ground(w * h);
                Copy(card, cardW, cardH, 0, 0, dark, w, h, 0, (h - cardH) / 2, cardW, cardH);
                Copy(_stitch, _stitchW, _stitchH, 0, 0, dark, w, h, cardW + gap, (h - _stitchH) / 2,
                    _stitchW, _stitchH);
                image = Paint(dark, w, h);
            }
            catch (Exception error)
            {
                failed = error.Message;
            }
        }

        // Everything changed above is restored, whether the capture worked or not, and the box is
        // rebuilt without the seed line.
        _stitch = null;
        if (content != null)
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, kept);
        if (scroll != null) scroll.verticalScrollbar = bar;
        if (bar != null) bar.gameObject.SetActive(true);
        if (smooth != null) smooth.enabled = true;
        _capturing = false;
        _withSeed = false;
        _keptScroll = kept;
        _shown = null;
        Refresh();
        _shotRoot.SetActive(true);
        if (failed != null || image == null)
        {
            if (image != null) UnityEngine.Object.Destroy(image);
            Plugin.Log.LogError($"{Tag} Weather report could not be captured: {failed ?? "no image"}");
            _shotReport = "log.failed";
            yield break;
        }

        // Keep writes the file, destroys the texture and sets the message.
        Keep(image);
    }

    /// <summary>
    ///     The card's screen rect, grown by the visible banner graphics around it, within
    ///     limits, and never into the box itself.
    /// </summary>
    private Rect CardArea()
    {
        // Starts from the card corners Reposition stored in screen pixels.
        var band = Rect.MinMaxRect(_cardLo.x, _cardLo.y, _cardHi.x, _cardHi.y);
        var area = band;
        if (_screen == null) return area;
        var card = CardOf(_screen);
        var screenCanvas = card != null ? card.GetComponentInParent<Canvas>() : null;
        var host = screenCanvas != null ? screenCanvas.rootCanvas : null;
        // WorldToScreenPoint needs a null camera for an overlay canvas and the canvas camera
        // otherwise.
        var camera = host != null && host.renderMode != RenderMode.ScreenSpaceOverlay ? host.worldCamera : null;
        var banners = new[]
        {
            _screen.peakBanner, _screen.peakNadirBanner, _screen.deadBanner,
            _screen.yourFriendsWonBanner, _screen.miniWinBanner
        };
        foreach (var banner in banners)
        {
            if (banner == null || !banner.activeInHierarchy) continue;
            foreach (var graphic in banner.GetComponentsInChildren<Graphic>(false))
            {
                if (graphic == null || !graphic.enabled || graphic.color.a < 0.01f) continue;
                graphic.rectTransform.GetWorldCorners(_corners);
                var one = RectTransformUtility.WorldToScreenPoint(camera, _corners[0]);
                var two = RectTransformUtility.WorldToScreenPoint(camera, _corners[2]);
                // Graphics more than 1.6 card widths wide or 0.8 card heights tall are skipped so
                // a full-screen backdrop does not swallow the image.
                if (Mathf.Abs(two.x - one.x) > band.width * BannerWidest ||
                    Mathf.Abs(two.y - one.y) > band.height * BannerTallest) continue;
                area.xMin = Mathf.Min(area.xMin, Mathf.Min(one.x, two.x));
                area.xMax = Mathf.Max(area.xMax, Mathf.Max(one.x, two.x));
                area.yMin = Mathf.Min(area.yMin, Mathf.Min(one.y, two.y));
                area.yMax = Mathf.Max(area.yMax, Mathf.Max(one.y, two.y));
            }
        }

        // The result is limited to 0.28 card widths on either side, stops one pixel left of the
        // box, reaches at most 0.45 card heights above, and keeps the card's own bottom. A card
        // 600 pixels wide lets banners add up to 168 on each side.
        var reach = band.width * BannerReach;
        area.xMin = Mathf.Max(area.xMin, band.xMin - reach);
        area.xMax = Mathf.Min(area.xMax, band.xMax + reach, OnScreen(_rect).xMin - 1);
        area.yMax = Mathf.Min(area.yMax, band.yMax + band.height * BannerAbove);
        area.yMin = band.yMin;
        return area;
    }

    private static RectInt Pixels(Rect area)
    {
        // Inside the screen, so a box that left it clamps instead of reading past.
        var left = Mathf.Clamp(Mathf.FloorToInt(area.xMin), 0, Screen.width - 1);
        var bottom = Mathf.Clamp(Mathf.FloorToInt(area.yMin), 0, Screen.height - 1);
        var right = Mathf.Clamp(Mathf.CeilToInt(area.xMax), left + 1, Screen.width);
        var top = Mathf.Clamp(Mathf.CeilToInt(area.yMax), bottom + 1, Screen.height);
        // Edges are rounded outwards, and the rect is always at least one pixel wide and tall.
        return new RectInt(left, bottom, right - left, top - bottom);
    }

    /// <summary>
    /// A buffer filled with the dark ground colour, so areas nothing is copied into stay dark.
    /// </summary>
    private static Color32[] Ground(int count)
    {
        var dark = new Color32[count];
        for (var i = 0; i < count; i++) dark[i] = ShotGround;
        return dark;
    }

    private void Keep(Texture2D shot)
    {
        // The file name holds the local time and, in a seeded run, the seed.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var seed = FinalAscent.Active ? "_Seed" + FinalAscent.Seed : "";
        var path = Path.Combine(FinalAscentStore.Saved, "TFA_WeatherReport_" + stamp + seed + ".png");
        var size = shot.width + "x" + shot.height;
        try
        {
            File.WriteAllBytes(path, shot.EncodeToPNG());
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"{Tag} Weather report: could not write image: {error.Message}");
            _shotReport = "log.failed";
            return;
        }
        finally
        {
            // The texture is destroyed whether the write worked or not.
            UnityEngine.Object.Destroy(shot);
        }

        Plugin.Log.LogInfo($"{Tag} Weather report saved ({size} px): {path}");
        FinalAscentStore.ShowSaved();
        _shotReport = "log.saved";
    }

    /// <summary>
    /// On the overlay canvas world corners are screen pixels, so this is the rect's on-screen area;
    /// the result is only meaningful for rects on such a canvas.
    /// </summary>
    private Rect OnScreen(RectTransform rect)
    {
        rect.GetWorldCorners(_corners);
        return Rect.MinMaxRect(_corners[0].x, _corners[0].y, _corners[2].x, _corners[2].y);
    }

    /// <summary>Reads a screen rect, top row first.</summary>
    private static Color32[] Grab(int x, int y, int w, int h)
    {
        // ReadPixels reads the current frame, so callers first wait for the end of a frame. RGB24
        // drops alpha.
        var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
        try
        {
            tex.ReadPixels(new Rect(x, y, w, h), 0, 0, false);
            return Flip(tex.GetPixels32(), w, h);
        }
        finally
        {
            UnityEngine.Object.Destroy(tex);
        }
    }

    /// <summary>
    /// Unity stores rows bottom-up; reversing them gives index 0 as the top row, the order Copy and
    /// the stitch use.
    /// </summary>
    private static Color32[] Flip(Color32[] pixels, int w, int h)
    {
        var flipped = new Color32[pixels.Length];
        for (var y = 0; y < h; y++)
            Array.Copy(pixels, y * w, flipped, (h - 1 - y) * w, w);
        return flipped;
    }

    private static void Copy(Color32[] from, int fw, int fh, int fx, int fy, Color32[] to, int tw, int th,
        int tx, int ty, int w, int h)
    {
        for (var y = 0; y < h; y++)
        {
            var src = fy + y;
            var dst = ty + y;
            // Rows outside either buffer are skipped and each row is cut to what fits in both, so
            // a clamped grab smaller than expected copies partially instead of throwing.
            if (src < 0 || src >= fh || dst < 0 || dst >= th) continue;
            var n = Mathf.Min(w, Mathf.Min(fw - fx, tw - tx));
            if (n > 0) Array.Copy(from, src * fw + fx, to, dst * tw + tx, n);
        }
    }

    /// <summary>
    /// Turns the top-down buffer back into Unity's bottom-up order and uploads it without mipmaps.
    /// </summary>
    private static Texture2D Paint(Color32[] topDown, int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
        tex.SetPixels32(Flip(topDown, w, h));
        tex.Apply(false);
        return tex;
    }

    private bool Popup() =>
        (_screen.cosmeticUnlockObject != null && _screen.cosmeticUnlockObject.activeInHierarchy) ||
        (_screen.ascentsUnlockObject != null && _screen.ascentsUnlockObject.activeInHierarchy) ||
        (_screen.promotionUnlockObject != null && _screen.promotionUnlockObject.activeInHierarchy);

    /// <summary>
    ///     Puts the box's top-left corner one gap right of the card's top-right, at the card's
    ///     own scale, shrunk and moved only as far as the screen's edges need.
    /// </summary>
    private void Reposition()
    {
        // unit is screen pixels per card unit, taken from the card's on-screen width.
        var card = CardOf(_screen);
        if (card == null || _rect == null) return;
        var screenCanvas = card.GetComponentInParent<Canvas>();
        var host = screenCanvas != null ? screenCanvas.rootCanvas : null;
        var camera = host != null && host.renderMode != RenderMode.ScreenSpaceOverlay ? host.worldCamera : null;
        _hostMode = host != null ? host.renderMode.ToString() : "-";
        _cardName = card.parent != null ? card.parent.name + "/" + card.name : card.name;
        card.GetWorldCorners(_corners);
        var a = RectTransformUtility.WorldToScreenPoint(camera, _corners[0]);
        var b = RectTransformUtility.WorldToScreenPoint(camera, _corners[2]);
        _cardLo = a;
        _cardHi = b;
        var span = b.x - a.x;
        var unit = card.rect.width > 1 && span > 1 ? span / card.rect.width : 1f;
        var x = b.x + Gap * unit;
        var top = b.y;
        var roomHeight = card.rect.height;
        // The card height is only taken over when it moved by more than 8 units; smaller jitters
        // would change the fingerprint and rebuild the box.
        if (Mathf.Abs(roomHeight - _room) > 8) _room = roomHeight;
        var spare = Screen.width - ScreenMargin - x;
        // A box wider than the room right of the card shrinks to fit, but only to half the card's
        // scale: with a screen 1920 wide, x at 1600 and unit 1 the room is 312 and unit becomes
        // 0.743.
        if (Width * unit > spare)
            unit = Mathf.Max(unit * 0.5f, spare / Width);
        var tallest = Screen.height - ScreenMargin * 2;
        // A box taller than the screen shrinks further to fit its height.
        if (_height * unit > tallest && _height > 1)
            unit = tallest / _height;
        var bottom = top - _height * unit;
        // The box is pushed up when it would end below the margin, then held below the top margin.
        if (bottom < ScreenMargin) top += ScreenMargin - bottom;
        if (top > Screen.height - ScreenMargin) top = Screen.height - ScreenMargin;
        _unit = unit;
        _rect.localScale = new Vector3(unit, unit, 1);
        // With the top-left pivot and an overlay canvas this puts the corner exactly at x, top in
        // pixels.
        _rect.position = new Vector3(x, top, 0);
    }

    /// <summary>The end screen's main panel: Panel/BG, else Panel, else the timeline's Panel parent.</summary>
    private static RectTransform CardOf(EndScreen screen)
    {
        if (screen == null) return null;
        var card = screen.transform.Find("Panel/BG") as RectTransform;
        if (card != null) return card;
        card = screen.transform.Find("Panel") as RectTransform;
        if (card != null) return card;
        if (screen.timelinePanel != null)
        {
            // Walks up from the timeline to the nearest ancestor named Panel; without one the
            // timeline panel itself is used.
            for (Transform step = screen.timelinePanel; step != null && step != screen.transform; step = step.parent)
                if (step.name == "Panel" && step is RectTransform panel)
                    return panel;
            return screen.timelinePanel;
        }

        return null;
    }

    private void Report()
    {
        // One log line per screen, once the box is almost fully shown.
        if (_told || _rect == null) return;
        _told = true;
        Plugin.Log.LogInfo($"{Tag} Weather report visible: {_summary}. " +
                           $"Box top-left at ({_rect.position.x:0},{_rect.position.y:0}) px, " +
                           $"{Width:0}x{_height:0} units, " +
                           $"scale {_unit:0.###} px/unit; measured against '{_cardName}' " +
                           $"({_cardLo.x:0},{_cardLo.y:0})-({_cardHi.x:0},{_cardHi.y:0}) px, " +
                           $"screen {Screen.width}x{Screen.height}, end screen canvas {_hostMode}, " +
                           $"sorting {(_canvas != null ? _canvas.sortingOrder : -1)}, " +
                           $"font '{(FinalAscentUiKit.Font != null ? FinalAscentUiKit.Font.name : _font != null ? _font.name + " (end screen)" : "-")}'.");
    }

    /// <summary>
    ///     The report as plain data, with players renamed through <paramref name="shown" />;
    ///     players not in it are left out.
    /// </summary>
    internal static WebReport Export(Dictionary<string, string> shown)
    {
        var level = FinalAscentApoLevel.Base;
        var report = new WebReport
        {
            level = LevelKey(level),
            levelInk = Hex(FinalAscentApoLevel.ColorOf(level)),
            cratesDropped = FinalAscentWeatherTally.ReadCrates("drop"),
            cratesOpened = FinalAscentWeatherTally.ReadCrates("open"),
            seed = FinalAscent.Active ? FinalAscent.Seed : 0
        };
        // The size comes as a text tag here; Modes below only keeps mini, mega and ball.
        report.modes = Modes(FinalAscentApoLevel.Manual, FinalAscentSize.SpecialTag,
            FinalAscentPerma.Active ? FinalAscentPerma.Key : "", FinalAscentChaos.Active);
        // The harm ledger renamed to shown names; a player missing from the map drops out of every
        // per-player line and of the faint and death counts Compose sums.
        var book = new Dictionary<string, Dictionary<string, Dictionary<int, float>>>();
        foreach (var pair in FinalAscentWeatherHarm.Ledger())
            if (shown.TryGetValue(pair.Key, out var shownName))
                book[shownName] = pair.Value;

        // Only climbs and time are taken from Rows; knock-outs and deaths are summed from the
        // renamed book in Compose.
        var rows = Rows()
            .Select(row => new KeyValuePair<string, int[]>(row.Key, new[] { row.Starts, row.Seconds }))
            .ToList();
        var ghosts = new List<WebGhost>();
        foreach (var pair in FinalAscentGhostVote.ReadTally())
        {
            // Ghosts not in the map, including the summit entry unless it is mapped, are left out.
            if (!shown.TryGetValue(pair.Key, out var ghostName)) continue;
            var scout = Scout(pair.Key);
            ghosts.Add(Ghost(ghostName, Hex(scout != null ? NameInk(scout) : GoneInk), pair.Value));
        }

        return Compose(report, book, rows, ghosts);
    }

    /// <summary>The modes line as text keys; the perma weather as "key|weather key".</summary>
    internal static List<string> Modes(bool manual, string size, string perma, bool chaos)
    {
        var parts = new List<string>();
        if (manual) parts.Add("tally.manual");
        if (size == "mini" || size == "mega" || size == "ball") parts.Add("tally." + size);
        if (perma.Length > 0) parts.Add("tally.perma|weather." + perma);
        if (chaos) parts.Add("tally.chaos");
        return parts;
    }

    internal static WebGhost Ghost(string name, string ink, Dictionary<string, int> votes)
    {
        var ghost = new WebGhost { name = name, ink = ink };
        // Weather votes come first, then every other key, each group most votes first; a key of
        // two characters or less is kept whole.
        var ordered = votes
            .OrderBy(vote => vote.Key.StartsWith("w.", StringComparison.Ordinal) ? 0 : 1)
            .ThenByDescending(vote => vote.Value);
        foreach (var vote in ordered)
        {
            var what = vote.Key.Length > 2 ? vote.Key.Substring(2) : vote.Key;
            var weather = vote.Key.StartsWith("w.", StringComparison.Ordinal);
            ghost.votes.Add(new WebVote
            {
                label = weather ? "weather." + what : ModLabel(what),
                count = vote.Value,
                ink = Hex(weather
                    ? FinalAscentUiKit.Chalk
                    : FinalAscentGhostVoteWindow.ToneInk(FinalAscentGhostVote.ModOf(what)))
            });
        }

        return ghost;
    }

    /// <summary>Fills the report's rows and totals from the harm book (player, weather, slot).</summary>
    internal static WebReport Compose(WebReport report,
        Dictionary<string, Dictionary<string, Dictionary<int, float>>> book,
        List<KeyValuePair<string, int[]>> rows, List<WebGhost> ghosts)
    {
        foreach (var pair in rows)
        {
            // Each row carries climbs at index 0 and seconds at index 1, as Export builds them.
            var starts = pair.Value[0];
            var seconds = pair.Value[1];
            var row = new WebRow
            {
                weather = pair.Key,
                starts = starts,
                span = seconds > 0 ? Clock(seconds) : "",
                faintBy = Lines(book, pair.Key, 225, v => Mathf.RoundToInt(v).ToString()),
                deathBy = Lines(book, pair.Key, 226, v => Mathf.RoundToInt(v).ToString())
            };
            row.faints = Sum(book, pair.Key, 225);
            row.deaths = Sum(book, pair.Key, 226);
            // Same rule as Rows, but with counts from the book; totals only add rows that are
            // kept.
            if (row.starts > 0 || row.faints > 0 || row.deaths > 0 || seconds > 0)
            {
                var harm = Totals(book, pair.Key);
                row.deeds = WebMarks(book, pair.Key, harm, true);
                row.harms = WebMarks(book, pair.Key, harm, false);
                report.rows.Add(row);
                report.starts += row.starts;
                report.faints += row.faints;
                report.deaths += row.deaths;
            }
        }

        report.faintBy = Lines(book, null, 225, v => Mathf.RoundToInt(v).ToString());
        report.deathBy = Lines(book, null, 226, v => Mathf.RoundToInt(v).ToString());
        report.ghosts = ghosts;
        return report;
    }

    private static List<WebMark> WebMarks(Dictionary<string, Dictionary<string, Dictionary<int, float>>> book,
        string weather, Dictionary<int, float> harm, bool deeds)
    {
        // Same filter and order as Marks, so the exported chips match the ones on screen.
        var picked = harm
            .Where(one => Shown(one.Key) == deeds && !Hidden(one.Key) && Mathf.RoundToInt(one.Value) > 0)
            .ToList();
        if (deeds)
            picked.Sort((a, b) => a.Key.CompareTo(b.Key));
        else
            picked.Sort((a, b) => Gain(a.Key) == Gain(b.Key) ? b.Value.CompareTo(a.Value) : a.Key.CompareTo(b.Key));

        var marks = new List<WebMark>();
        var barred = false;
        foreach (var pair in picked)
        {
            var key = pair.Key;
            if (deeds)
            {
                var deed = new WebMark
                {
                    slot = key,
                    icon = DeedIconKey(key),
                    tint = !DeedPainted(key),
                    ink = Hex(DeedInk(key)),
                    textInk = Hex(FinalAscentUiKit.Chalk),
                    text = DeedText(key, pair.Value),
                    head = DeedKey(key)
                };
                // The beasts deed carries its beast kinds instead of per-player lines.
                if (key == 204)
                {
                    for (var kind = 220; kind <= 224; kind++)
                        if (harm.TryGetValue(kind, out var value) && Mathf.RoundToInt(value) > 0)
                            deed.kinds.Add(new WebLine { name = DeedKey(kind), text = Mathf.RoundToInt(value).ToString() });
                }
                else
                {
                    var slot = key;
                    deed.by = Lines(book, weather, key, v => DeedText(slot, v));
                }

                marks.Add(deed);
            }
            else
            {
                var healed = Gain(key);
                var status = key >= 100 ? key - 100 : key;
                var gained = key == 91;
                var amount = Mathf.RoundToInt(pair.Value);
                var sign = gained ? "+" : healed || key == 90 ? "-" : "";
                var ink = gained ? StatusInk(status) : healed ? HealInk : StatusInk(status);
                var mark = new WebMark
                {
                    slot = key,
                    icon = StatusIconKey(status),
                    tint = true,
                    ink = Hex(ink),
                    textInk = Hex(ink),
                    text = sign + amount,
                    head = StatusKey(status),
                    healed = key >= 100,
                    bar = healed && !barred && marks.Count > 0,
                    by = Lines(book, weather, key, v => sign + Mathf.RoundToInt(v))
                };
                barred |= healed && marks.Count > 0;
                marks.Add(mark);
            }
        }

        return marks;
    }

    private static Dictionary<int, float> Totals(Dictionary<string, Dictionary<string, Dictionary<int, float>>> book,
        string weather)
    {
        // Adds each player's value per slot; slots FinalAscentWeatherHarm marks as Peak keep the
        // largest instead, so 3 and 5 give 8, or 5 for a Peak slot.
        var totals = new Dictionary<int, float>();
        foreach (var player in book.Values)
        {
            if (!player.TryGetValue(weather, out var harm)) continue;
            foreach (var pair in harm)
            {
                totals.TryGetValue(pair.Key, out var sum);
                totals[pair.Key] = FinalAscentWeatherHarm.Peak(pair.Key) ? Mathf.Max(sum, pair.Value) : sum + pair.Value;
            }
        }

        return totals;
    }

    /// <summary>One line per player with a share of the slot, largest first; all weathers when none is given.</summary>
    private static List<WebLine> Lines(Dictionary<string, Dictionary<string, Dictionary<int, float>>> book,
        string weather, int slot, Func<float, string> shape)
    {
        // Each player's sum over one weather, or over all when weather is null; sums under 0.5
        // would show as 0 and are dropped.
        var sums = new List<KeyValuePair<string, float>>();
        foreach (var player in book)
        {
            var sum = 0f;
            foreach (var kept in player.Value)
                if ((weather == null || kept.Key == weather) && kept.Value.TryGetValue(slot, out var value))
                    sum += value;
            if (sum >= 0.5f)
                sums.Add(new KeyValuePair<string, float>(player.Key, sum));
        }

        sums.Sort((a, b) => b.Value.CompareTo(a.Value));
        return sums.Select(pair => new WebLine { name = pair.Key, text = shape(pair.Value) }).ToList();
    }

    /// <summary>
    /// Rounded total of one slot in one weather over every player in the book.
    /// </summary>
    private static int Sum(Dictionary<string, Dictionary<string, Dictionary<int, float>>> book, string weather, int slot)
    {
        var sum = 0f;
        foreach (var player in book.Values)
            if (player.TryGetValue(weather, out var harm) && harm.TryGetValue(slot, out var value))
                sum += value;
        return Mathf.RoundToInt(sum);
    }

    /// <summary>
    /// Unknown levels map to the off key.
    /// </summary>
    private static string LevelKey(ApoLevel level)
    {
        switch (level)
        {
            case ApoLevel.Relaxed: return "apo.level.relaxed";
            case ApoLevel.Normal: return "apo.level.normal";
            case ApoLevel.Extreme: return "apo.level.extreme";
            case ApoLevel.Impossible: return "apo.level.impossible";
            case ApoLevel.Nightmare: return "apo.level.nightmare";
            default: return "apo.level.off";
        }
    }

    private static string StatusKey(int slot)
    {
        if (slot == 90) return "status.bonusstamina";
        if (slot == 91) return "status.bonusstaminagained";
        // The lowercased enum name, for example status.injury; a value without a name gives its
        // number.
        return "status." + ((CharacterAfflictions.STATUSTYPE)slot).ToString().ToLowerInvariant();
    }

    private static string StatusIconKey(int slot)
    {
        if (slot == 90 || slot == 91) return "stamina";
        // Unlike StatusKey, the enum name keeps its case here.
        return "status/" + (CharacterAfflictions.STATUSTYPE)slot;
    }

    /// <summary>
    /// Deed keys lose their "stat." prefix: 210 gives "deed/ropes", beast kinds give
    /// "deed/beast.zombie", unknown slots give an empty key. The petrify deed uses the status icon
    /// instead.
    /// </summary>
    private static string DeedIconKey(int slot)
    {
        if (slot == 214) return "status/Petrify";
        var key = DeedKey(slot);
        return key.StartsWith("stat.", StringComparison.Ordinal) ? "deed/" + key.Substring(5) : "";
    }

    /// <summary>
    /// "afflict." followed by a number names the status it adds; any other key becomes "mod." plus
    /// the key.
    /// </summary>
    private static string ModLabel(string key)
    {
        if (key.StartsWith("afflict.", StringComparison.Ordinal) &&
            int.TryParse(key.Substring(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var slot))
            return "mod.afflict|" + StatusKey(slot);
        if (key == "depetrify") return "mod.depetrify|" + StatusKey(13);
        return "mod." + key;
    }

    private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

    /// <summary>
    /// One chip during layout: Key is the harm table's slot, Slot the status or deed it shows, What
    /// its text, Number its label and Wide its measured width from Measure.
    /// </summary>
    private sealed class Mark
    {
        internal int Key;
        internal int Slot;
        internal bool Healed;
        internal Color Ink;
        internal string What;
        internal TMPro.TextMeshProUGUI Number;
        internal float Wide;
    }

    /// <summary>
    /// Plain data with public fields and non-null defaults, so an empty report still has every
    /// string and list set.
    /// </summary>
    [Serializable]
    internal sealed class WebReport
    {
        public int starts;
        public int faints;
        public int deaths;
        public int cratesDropped;
        public int cratesOpened;
        public int seed;
        public string level = "";
        public string levelInk = "";
        public List<string> modes = new List<string>();
        public List<WebRow> rows = new List<WebRow>();
        public List<WebLine> faintBy = new List<WebLine>();
        public List<WebLine> deathBy = new List<WebLine>();
        public List<WebGhost> ghosts = new List<WebGhost>();
    }

    [Serializable]
    internal sealed class WebRow
    {
        public int starts;
        public int faints;
        public int deaths;
        public string weather = "";
        public string span = "";
        public List<WebLine> faintBy = new List<WebLine>();
        public List<WebLine> deathBy = new List<WebLine>();
        public List<WebMark> deeds = new List<WebMark>();
        public List<WebMark> harms = new List<WebMark>();
    }

    [Serializable]
    internal sealed class WebMark
    {
        public int slot;
        public bool tint;
        public bool healed;
        public bool bar;
        public string icon = "";
        public string ink = "";
        public string textInk = "";
        public string text = "";
        public string head = "";
        public List<WebLine> by = new List<WebLine>();
        public List<WebLine> kinds = new List<WebLine>();
    }

    [Serializable]
    internal sealed class WebLine
    {
        public string name = "";
        public string text = "";
    }

    [Serializable]
    internal sealed class WebGhost
    {
        public string name = "";
        public string ink = "";
        public List<WebVote> votes = new List<WebVote>();
    }

    [Serializable]
    internal sealed class WebVote
    {
        public int count;
        public string label = "";
        public string ink = "";
    }

    /// <summary>
    /// Read through TryGetValue, so missing counts are 0 and Harm may be null; Has checks that
    /// before Marks reads it.
    /// </summary>
    private struct Row
    {
        internal string Key;
        internal int Starts;
        internal int Faints;
        internal int Deaths;
        internal int Seconds;
        internal Dictionary<int, float> Harm;
    }
}
