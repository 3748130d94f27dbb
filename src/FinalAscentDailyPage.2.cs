/*
 * Builds and runs the daily-challenge page. The left column shows the date, a countdown, each
 * biome's variant pick and the local best run. The right column holds a ten-row top leaderboard
 * with website and refresh buttons. Build must run once first to create every widget. Open then
 * fills the left side for the current day and starts a leaderboard fetch. The fetch callback only
 * stores its result under a lock. Update drains that result into the rows, keeps the clock
 * ticking, reopens the page when the day changes and refetches every minute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

internal sealed class FinalAscentDailyPage : MonoBehaviour
{
    private const float Width = 1560f;
    private const float Margin = 90f;

    /// <summary>
    /// Works out to -780 + 90 + 300 = -390, which mirrors RightX at 390 across the centre divider.
    /// </summary>
    private const float LeftX = -Width / 2f + Margin + 300f;

    private const float LeftW = 660f;

    private const float RightX = 390f;

    private const float RightW = 680f;

    /// <summary>
    /// Only this many leaderboard rows are built, so board entries past the tenth are never shown.
    /// </summary>
    private const int TopRows = 10;

    private const float RowStep = 32f;

    /// <summary>
    /// Vertical spacing between rows of the variant grid; it is also reused as the height of the
    /// two header buttons.
    /// </summary>
    private const float VariantStep = 52f;

    private TextMeshProUGUI _date;

    private TextMeshProUGUI _clock;

    /// <summary>
    /// Index-aligned with _biomes: _picks[i] shows the pick for _biomes[i].
    /// </summary>
    private readonly List<TextMeshProUGUI> _picks = [];

    private TextMeshProUGUI _best;

    private TextMeshProUGUI _state;

    private readonly List<FinalAscentSetup.BiomeVariants> _biomes = [];

    /// <summary>
    /// Today's cached map found by Find, or null when no cache entry qualifies; it is reassigned on
    /// every Open.
    /// </summary>
    internal FinalAscentMapCache.Entry Built { get; private set; }

    private TextMeshProUGUI _topState;

    private readonly List<Row> _rows = [];

    private float _headY;

    private Button _refresh;

    private Button _web;

    private TextMeshProUGUI _refreshLabel;

    /// <summary>
    /// Seconds after a fetch starts before the refresh button can be used again.
    /// </summary>
    private const float RefreshCooldown = 30f;

    /// <summary>
    /// Seconds after a fetch starts before Update starts another one on its own.
    /// </summary>
    private const float RefetchEvery = 60f;

    private float _refreshFree;

    /// <summary>
    /// Starts at -1 so the first ShowRefresh always writes the button label.
    /// </summary>
    private int _refreshShown = -1;

    /// <summary>
    /// Creates every widget under this object's transform, with all heights measured down from top.
    /// It must run before Open, because Open and TakeFetch index _picks and _rows.
    /// </summary>
    internal void Build(float top)
    {
        var panel = transform;
        _date = Text(panel, 42f, FinalAscentUiKit.Ink, LeftX, top - 285f, LeftW, TextAlignmentOptions.Center);
        _clock = Text(panel, 22f, FinalAscentUiKit.InkDim, LeftX, top - 332f, LeftW, TextAlignmentOptions.Center);
        Text(panel, 20f, FinalAscentUiKit.InkDim, LeftX, top - 366f, LeftW, TextAlignmentOptions.Center).text = FinalAscentText.Get("daily.rules");
        Line(panel, LeftX, top - 396f, LeftW);
        Text(panel, 24f, FinalAscentUiKit.InkDim, LeftX, top - 412f, LeftW, TextAlignmentOptions.Left).text = FinalAscentText.Get("variants.heading");
        // Only catalogue entries whose Kind is not None get a pick cell, so the grid can hold
        // fewer cells than the catalogue has entries.
        foreach (var variant in FinalAscentSetup.Catalogue)
        {
            if (variant.Kind != FinalAscentSetup.Kind.None)
            {
                _biomes.Add(variant);
            }
        }

        const float pickWidth = 318f;
        for (var index = 0; index < _biomes.Count; index++)
        {
            // Lays the picks out in a two-column grid: even indices go left, odd indices go right.
            // With LeftX -390, LeftW 660 and pickWidth 318, index 0 is centred at -561 and index 1
            // at -561 + 342 = -219.
            var columnX = LeftX - (LeftW / 2f) + (pickWidth / 2f) + (index % 2) * (pickWidth + 24f);
            var offsetY = top - 444f - (index / 2) * VariantStep;
            FinalAscentUiKit.Place(FinalAscentUiKit.Label(panel, FinalAscentText.Get(_biomes[index].Key), 18f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim).gameObject, columnX, offsetY, pickWidth, 40f);
            var cell = FinalAscentUiKit.Node("Pick", panel);
            FinalAscentUiKit.Place(cell, columnX, offsetY - 26f, pickWidth, RowStep);
            FinalAscentUiKit.Box(cell, FinalAscentUiKit.Inset, FinalAscentUiKit.CardSprite).raycastTarget = false;
            var stripe = FinalAscentUiKit.Node("Stripe", cell.transform);
            FinalAscentUiKit.Place(stripe, -pickWidth / 2f + 4f, 0f, 8f, RowStep);
            FinalAscentUiKit.Box(stripe, BiomeInk(_biomes[index].Key)).raycastTarget = false;
            var shown = FinalAscentUiKit.Label(cell.transform, "", 21f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Stretch(shown.gameObject, 8f, -14f, 8f, -14f);
            shown.textWrappingMode = TextWrappingModes.NoWrap;
            shown.overflowMode = TextOverflowModes.Ellipsis;
            _picks.Add(shown);
        }

        // (Count + 1) / 2 is the number of grid rows rounded up. Five biomes give 3 rows, so the
        // best strip starts 156 below the first pick row.
        var bestTop = top - 444f - ((_biomes.Count + 1) / 2) * VariantStep;
        Line(panel, LeftX, bestTop + 8f, LeftW);
        var bestStrip = FinalAscentUiKit.Node("Best", panel);
        FinalAscentUiKit.Place(bestStrip, LeftX, bestTop - 30f, LeftW, 46f);
        FinalAscentUiKit.Box(bestStrip, FinalAscentUiKit.Inset, FinalAscentUiKit.CardSprite).raycastTarget = false;
        _best = Text(panel, 21f, FinalAscentUiKit.Ink, LeftX, bestTop - 30f, LeftW - 24f, TextAlignmentOptions.Center);
        _best.overflowMode = TextOverflowModes.Ellipsis;
        var divide = FinalAscentUiKit.Node("Split", panel);
        FinalAscentUiKit.Place(divide, 0f, top - 440f, 3f, 340f);
        FinalAscentUiKit.Box(divide, FinalAscentUiKit.Rule);
        // Left edge of the right column: 390 - 340 = 50. The header offsets below are measured
        // from it.
        const float left = RightX - RightW / 2f;
        Text(panel, 28f, FinalAscentUiKit.Ink, RightX, top - 285f, RightW, TextAlignmentOptions.Left).text = FinalAscentText.Get("daily.top.title");
        _topState = Text(panel, 19f, FinalAscentUiKit.InkDim, RightX, top - 322f, RightW, TextAlignmentOptions.Center);
        _web = FinalAscentUiKit.Push(panel, 430f, top - 300f, 190f, VariantStep, FinalAscentText.Get("daily.top.web"), FinalAscentUiKit.Blue, Color.white, 20f);
        _web.onClick.AddListener(OpenWebsite);
        FinalAscentTip.Attach(_web.gameObject, "tip.daily.top.web");
        _refresh = FinalAscentUiKit.Push(panel, 635f, top - 300f, 190f, VariantStep, FinalAscentText.Get("daily.top.refresh"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 20f);
        // Kept so ShowRefresh can switch the label between the countdown and the normal caption.
        _refreshLabel = _refresh.GetComponentInChildren<TextMeshProUGUI>();
        _refresh.onClick.AddListener(Refresh);
        FinalAscentTip.Attach(_refresh.gameObject, "tip.daily.top.refresh");
        const float rankW = 44f;
        var headY = top - 360f;
        _headY = headY;
        // The row cells use the same offsets from -RightW / 2, and that equals left - RightX, so
        // each header lines up over its cells.
        Column(panel, "#", left + 22f, headY, rankW, TextAlignmentOptions.Center);
        Column(panel, FinalAscentText.Get("daily.col.group"), left + 56f + 350f / 2f, headY, 350f, TextAlignmentOptions.Left);
        Column(panel, FinalAscentText.Get("daily.col.time"), left + 414f + 152f / 2f, headY, 152f, TextAlignmentOptions.Right);
        Column(panel, FinalAscentText.Get("daily.col.ascent"), left + 574f + 106f / 2f, headY, 106f, TextAlignmentOptions.Right);
        Line(panel, RightX, headY - 16f, RightW);
        for (var index = 0; index < TopRows; index++)
        {
            // Rows start 36 below the header and step down by 32, so row 9 sits at headY - 324.
            var rowY = headY - 36f - index * RowStep;
            var row = new Row
            {
                Root = FinalAscentUiKit.Node("Top" + index, panel)
            };
            FinalAscentUiKit.Place(row.Root, RightX, rowY, RightW, 30f);
            FinalAscentUiKit.Box(row.Root, index % 2 == 0 ? new Color(0f, 0f, 0f, 0.05f) : new Color(1f, 1f, 1f, 0f)).raycastTarget = false;
            row.Rank = Cell(row.Root.transform, -RightW / 2f + 22f, rankW, TextAlignmentOptions.Center);
            row.Group = Cell(row.Root.transform, -RightW / 2f + 56f + 350f / 2f, 350f, TextAlignmentOptions.Left);
            row.Group.overflowMode = TextOverflowModes.Ellipsis;
            // Repaints name colours whenever the text mesh is rebuilt; Update repaints between
            // rebuilds.
            row.Group.OnPreRenderText += info => AscentTitle.PaintNames(info);
            row.Time = Cell(row.Root.transform, -RightW / 2f + 414f + 152f / 2f, 152f, TextAlignmentOptions.Right);
            row.Ascent = Cell(row.Root.transform, -RightW / 2f + 574f + 106f / 2f, 106f, TextAlignmentOptions.Right);
            // Rows stay hidden until a board with an entry for them arrives.
            row.Root.SetActive(false);
            _rows.Add(row);
        }

        _state = FinalAscentUiKit.Label(panel, "", 26f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(_state.gameObject, -150f, -top + 130f, 500f, 84f);
    }

    /// <summary>
    /// Moves the status line just below the last visible row. With no rows visible it reserves
    /// three row heights, so the message sits inside the empty table. For example, four visible
    /// rows put it at headY - 36 - 128 - 10 = headY - 174.
    /// </summary>
    private void PlaceState()
    {
        var shown = _rows.FindAll(row => row.Root.activeSelf).Count;
        var rowsBottom = shown == 0 ? _headY - 36f - 3f * RowStep : _headY - 36f - shown * RowStep - 10f;
        FinalAscentUiKit.Place(_topState.gameObject, RightX, rowsBottom, RightW, 57f);
    }

    /// <summary>
    /// Stripe colour for each biome key; any other key falls back to the rule colour.
    /// </summary>
    private static Color BiomeInk(string key) => key switch
    {
        "biome.Shore" => new Color32(242, 193, 78, 255),
        "biome.Tropics" => new Color32(63, 181, 107, 255),
        "biome.Roots" => new Color32(155, 107, 79, 255),
        "biome.Alpine" => new Color32(142, 202, 230, 255),
        "biome.Mesa" => new Color32(224, 122, 63, 255),
        _ => FinalAscentUiKit.Rule
    };

    /// <summary>
    /// Picks a colour by grade band: negative, zero, 1 to 4, 5 to 7, exactly 8, and above 8.
    /// </summary>
    private static Color GradeInk(int grade)
    {
        if (grade < 0)
        {
            return new Color32(47, 127, 216, 255);
        }

        if (grade == 0)
        {
            return new Color32(46, 154, 90, 255);
        }

        if (grade <= 4)
        {
            return new Color32(201, 142, 20, 255);
        }

        if (grade <= 7)
        {
            return new Color32(210, 59, 51, 255);
        }

        return grade == 8 ? new Color32(106, 85, 214, 255) : new Color32(155, 79, 224, 255);
    }

    /// <summary>
    /// Applies the outline only once per label: a label that already has a positive width is
    /// skipped. A failure to set it is logged and otherwise ignored.
    /// </summary>
    private static void Outline(TextMeshProUGUI label)
    {
        if (label == null || label.outlineWidth > 0f)
        {
            return;
        }

        try
        {
            label.outlineWidth = 0.12f;
            label.outlineColor = new Color32(30, 30, 40, 255);
        }
        catch (Exception error)
        {
            Plugin.Log.LogInfo("[FinalAscent] Daily map: name outline could not be set (" + error.GetType().Name + ").");
        }
    }

    private static void Line(Transform parent, float centerX, float y, float width)
    {
        var line = FinalAscentUiKit.Node("Line", parent);
        FinalAscentUiKit.Place(line, centerX, y, width, 2f);
        FinalAscentUiKit.Box(line, FinalAscentUiKit.Rule).raycastTarget = false;
    }

    /// <summary>
    /// The height is three times the font size. The text does not wrap, overflows its box and
    /// ignores raycasts.
    /// </summary>
    private static TextMeshProUGUI Text(Transform parent, float size, Color color, float centerX, float centerY, float width, TextAlignmentOptions align)
    {
        var text = FinalAscentUiKit.Label(parent, "", size, align, color);
        FinalAscentUiKit.Place(text.gameObject, centerX, centerY, width, size * 3f);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        return text;
    }

    private static void Column(Transform parent, string caption, float centerX, float y, float width, TextAlignmentOptions align)
    {
        var text = FinalAscentUiKit.Label(parent, caption, 18f, align, FinalAscentUiKit.InkDim);
        FinalAscentUiKit.Place(text.gameObject, centerX, y, width, 54f);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
    }

    /// <summary>
    /// Cells are centred vertically inside their row, at y 0.
    /// </summary>
    private static TextMeshProUGUI Cell(Transform row, float centerX, float width, TextAlignmentOptions align)
    {
        var text = FinalAscentUiKit.Label(row, "", 21f, align, FinalAscentUiKit.Ink);
        FinalAscentUiKit.Place(text.gameObject, centerX, 0f, width, 63f);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Trailing slashes are trimmed so the path never ends up with a double slash. The page opens
    /// only when both scoreboard flags are true.
    /// </summary>
    private void OpenWebsite()
    {
        var url = (Plugin.ScoreboardUrl?.Value ?? "").TrimEnd('/') + "/board";
        if (FinalAscentScoreboard.Allowed && FinalAscentScoreboard.SafeBase)
        {
            Application.OpenURL(url);
        }
    }

    /// <summary>
    /// Ignored while a fetch is in flight or the cooldown is still running; otherwise refetches the
    /// board for the shown day's seed.
    /// </summary>
    private void Refresh()
    {
        if (_fetching || Time.unscaledTime < _refreshFree)
        {
            return;
        }

        Fetch(FinalAscentDaily.SeedOf(_day));
    }

    /// <summary>
    /// Runs every frame and writes each property only when its value changes. The wait rounds up,
    /// so 12.3 seconds left shows as 13.
    /// </summary>
    private void ShowRefresh()
    {
        var wait = Mathf.CeilToInt(_refreshFree - Time.unscaledTime);
        // Refresh is usable only when the cooldown has passed, no fetch is pending and the
        // scoreboard is allowed.
        var free = wait <= 0 && !_fetching && FinalAscentScoreboard.Allowed;
        if (_web.interactable != FinalAscentScoreboard.Allowed)
        {
            _web.interactable = FinalAscentScoreboard.Allowed;
        }

        if (_refresh.interactable != free)
        {
            _refresh.interactable = free;
        }

        if (wait != _refreshShown)
        {
            _refreshShown = wait;
            _refreshLabel.text = wait > 0 ? FinalAscentText.Format("daily.top.wait", wait) : FinalAscentText.Get("daily.top.refresh");
        }
    }

    /// <summary>
    /// Rebuilds the left column for today. Tick calls it again when the day rolls over.
    /// </summary>
    internal void Open()
    {
        _day = FinalAscentDaily.CurrentDay;
        var seed = FinalAscentDaily.SeedOf(_day);
        Built = Find(seed);
        _date.text = LongDate(_day);
        _seedShown = seed;
        var chosen = new Dictionary<string, string>();
        if (Built != null)
        {
            // Choices holds pipe-separated key=value pairs, such as "a=x|b=y". Parts with no '='
            // or a leading '=' are skipped, and a repeated key keeps the last value.
            foreach (var part in Built.Choices.Split('|'))
            {
                var split = part.IndexOf('=');
                if (split > 0)
                {
                    chosen[part[..split]] = part[(split + 1)..];
                }
            }
        }

        var roll = new Dictionary<string, int>();
        // Maps each variant key to the index the seed is predicted to roll.
        foreach (var pick in FinalAscentSetup.Predict(seed))
        {
            roll[pick.Key.Key] = pick.Value;
        }

        for (var index = 0; index < _biomes.Count; index++)
        {
            var variant = _biomes[index];
            // A recorded choice takes priority over the prediction. A recorded name that is not in
            // Names gives -1 from Array.IndexOf, and a key with neither source also gives -1; both
            // show "?".
            var pick = chosen.TryGetValue(variant.Key, out var name) ? Array.IndexOf(variant.Names, name) : roll.TryGetValue(variant.Key, out var rolled) ? rolled : -1;
            _picks[index].text = pick >= 0 ? FinalAscentText.VariantLabel(variant, pick) : "?";
        }

        var best = FinalAscentDaily.TodaysBest();
        // The player names sit inside noparse, so any tags in them are shown as plain text.
        _best.text = best == null ? FinalAscentText.Get("daily.none") : FinalAscentText.Format("daily.best", FinalAscentDaily.Clock(best.Seconds), FinalAscentDifficulty.TitleOf(best.Grade)) + "  -  " + (best.With.Count > 0 ? FinalAscentText.Format("daily.with", "<noparse>" + string.Join(", ", best.With) + "</noparse>") : FinalAscentText.Get("daily.solo"));
        _best.color = best == null ? FinalAscentUiKit.InkDim : FinalAscentUiKit.Ink;
        _state.text = FinalAscentText.Get(Built != null ? "daily.ready" : "daily.fresh");
        _state.color = Built != null ? new Color(0.16f, 0.6f, 0.24f, 1f) : FinalAscentUiKit.InkDim;
        // Forces the next Tick to redraw the clock even if the second has not changed.
        _shownSecond = -1;
        Tick();
        Fetch(seed);
        FinalAscentAccent.Refresh();
    }

    /// <summary>
    /// Allows one request at a time. Both the cooldown and the auto-refetch deadline count from
    /// when the request starts, not when it finishes. The loading text appears only while every row
    /// is empty, so old rows stay visible during a refresh.
    /// </summary>
    private void Fetch(int seed)
    {
        if (_fetching)
        {
            return;
        }

        _fetching = true;
        _fetchAt = Time.unscaledTime + RefetchEvery;
        _refreshFree = Time.unscaledTime + RefreshCooldown;
        if (_rows.TrueForAll(row => row.Entry == null))
        {
            _topState.text = FinalAscentText.Get("daily.top.loading");
            PlaceState();
        }

        // The callback only stores its result under _lock; the UI is updated later from Update in
        // TakeFetch.
        FinalAscentScoreboard.Fetch(seed, (board, error) =>
        {
            lock (_lock)
            {
                _fetched = board;
                _fetchError = error;
                _fetchDone = true;
            }
        });
    }

    /// <summary>
    /// Guards the three fields below, which the fetch callback writes.
    /// </summary>
    private readonly object _lock = new();

    private FinalAscentScoreboard.Board _fetched;

    private string _fetchError;

    /// <summary>
    /// Set by the callback and cleared by TakeFetch. _fetching stays true until TakeFetch runs,
    /// which prevents overlapping requests.
    /// </summary>
    private bool _fetchDone;

    private bool _fetching;

    private float _fetchAt;

    /// <summary>
    /// Copies the result out and clears the flag under the lock, so each result is applied only
    /// once. The UI work then happens outside the lock.
    /// </summary>
    private void TakeFetch()
    {
        FinalAscentScoreboard.Board board;
        string error;
        lock (_lock)
        {
            if (!_fetchDone)
            {
                return;
            }

            _fetchDone = false;
            board = _fetched;
            error = _fetchError;
        }

        _fetching = false;
        // A null board means the fetch failed. Rows from the last good board are kept and are
        // cleared only when the scoreboard is not allowed.
        if (board == null)
        {
            var off = !FinalAscentScoreboard.Allowed;
            if (!off)
            {
                Plugin.Log.LogInfo("[FinalAscent] Daily leaderboard unreachable (" + error + ").");
            }

            // The error text "maintenance" gets its own message; any other failure shows the
            // offline message.
            _topState.text = FinalAscentText.Get(off ? "daily.top.off" : error == "maintenance" ? "daily.top.maintenance" : "daily.top.offline");
            if (off)
            {
                foreach (var empty in _rows)
                {
                    empty.Entry = null;
                    empty.Root.SetActive(false);
                }
            }

            PlaceState();
            return;
        }

        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            // A row with no matching board entry is hidden and skipped.
            row.Entry = board.top != null && index < board.top.Count ? board.top[index] : null;
            row.Root.SetActive(row.Entry != null);
            if (row.Entry == null)
            {
                continue;
            }

            Outline(row.Group);
            var names = new List<string>();
            // When any member is still alive, only living members are listed; when none are, every
            // member is listed.
            var living = row.Entry.players.Exists(member => member.alive);
            foreach (var player in row.Entry.players)
            {
                if (living && !player.alive)
                {
                    continue;
                }

                var named = Named(player);
                names.Add(player.host ? "<b>" + named + "</b>" : named);
            }

            row.Rank.text = row.Entry.rank.ToString(CultureInfo.InvariantCulture);
            row.Rank.fontStyle = row.Entry.rank <= 3 ? FontStyles.Bold : FontStyles.Normal;
            // Ranks 1 to 3 get their own colours and bold text; lower ranks use the normal ink.
            row.Rank.color = row.Entry.rank == 1 ? new Color(0.85f, 0.62f, 0f, 1f) :
                row.Entry.rank == 2 ? new Color(0.5f, 0.56f, 0.63f, 1f) :
                row.Entry.rank == 3 ? new Color(0.72f, 0.42f, 0.18f, 1f) : FinalAscentUiKit.Ink;
            row.Group.text = string.Join(", ", names);
            row.Time.text = FinalAscentDailyRun.Clock(row.Entry.seconds);
            // Above grade 8, the server's title is cleaned and shown when one is present;
            // otherwise the local title for the grade is used.
            row.Ascent.text = row.Entry.grade > 8 && !string.IsNullOrEmpty(row.Entry.gradeTitle) ? FinalAscentMapTransfer.Clean(row.Entry.gradeTitle) : FinalAscentDifficulty.TitleOf(row.Entry.grade);
            row.Ascent.color = GradeInk(row.Entry.grade);
            row.Ascent.fontStyle = FontStyles.Bold;
        }

        // board.count is the server's total and can exceed the ten rows shown.
        _topState.text = board.top == null || board.top.Count == 0 ? FinalAscentText.Get("daily.top.empty") : FinalAscentText.Format("daily.top.count", board.count);
        PlaceState();
        FinalAscentAccent.Refresh();
    }

    /// <summary>
    /// A style number outside NameStyle falls back to Default. Plain and PlainAlt names get no
    /// link; every other style wraps the name in a link whose id comes from NameLink.
    /// </summary>
    private static string Named(FinalAscentScoreboard.Member one)
    {
        var style = Enum.IsDefined(typeof(NameStyle), one.style) ? (NameStyle)one.style : NameStyle.Default;
        return style == NameStyle.Plain || style == NameStyle.PlainAlt ? Plain(one.name) : "<link=\"" + AscentTitle.NameLink(style) + "\">" + Plain(one.name) + "</link>";
    }

    /// <summary>
    /// Removes closing noparse tags from the name so it cannot end the wrapper early. A null name
    /// becomes empty.
    /// </summary>
    private static string Plain(string name) => "<noparse>" + (name ?? "").Replace("</noparse>", "") + "</noparse>";

    /// <summary>
    /// Returns the first cache entry for the seed that has no variants, uses "lava" and counts for
    /// the daily; otherwise returns null.
    /// </summary>
    private static FinalAscentMapCache.Entry Find(int seed)
    {
        foreach (var map in FinalAscentMapCache.Entries())
        {
            if (map.Seed == seed && map.Variants.Length == 0 && map.Lava == "lava" && FinalAscentMapCache.CountsForDaily(map))
            {
                return map;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps the game's language codes to culture names and passes any other code through unchanged.
    /// If CultureInfo rejects the result, an invariant yyyy-MM-dd date is used.
    /// </summary>
    private static string LongDate(DateTime day)
    {
        var code = FinalAscentText.Current;
        var culture = code switch
        {
            "cn" => "zh-CN",
            "tw" => "zh-TW",
            "jp" => "ja-JP",
            "kr" => "ko-KR",
            "br" => "pt-BR",
            "latam" => "es-MX",
            "ua" => "uk-UA",
            _ => code
        };
        try
        {
            return day.ToString("D", new CultureInfo(culture));
        }
        catch (Exception)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A day change hands off to Open, which sets _day before calling Tick again, so the handoff
    /// happens only once. After that, the clock text is rebuilt only when the whole-second count
    /// changes.
    /// </summary>
    private void Tick()
    {
        var now = DateTime.UtcNow;
        if (FinalAscentDaily.CurrentDay != _day)
        {
            Open();
            return;
        }

        var left = FinalAscentDaily.NextChange - now;
        // The cast truncates, so 1.9 seconds left counts as 1.
        var second = (int)left.TotalSeconds;
        if (second == _shownSecond)
        {
            return;
        }

        _shownSecond = second;
        // Hours come from TotalHours, so a span longer than a day shows 25:03:09 instead of
        // wrapping back to 01.
        _clock.text = FinalAscentText.Format("maps.seed", _seedShown) + "   ·   " + FinalAscentText.Format("daily.next", ((int)left.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + left.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + left.Seconds.ToString("00", CultureInfo.InvariantCulture));
    }

    private DateTime _day;

    private int _seedShown;

    private int _shownSecond = -1;

    /// <summary>
    /// Order matters. Tick may reopen the page, and TakeFetch clears _fetching before ShowRefresh
    /// reads it, so the button re-enables in the same frame the result lands.
    /// </summary>
    private void Update()
    {
        Tick();
        TakeFetch();
        ShowRefresh();
        foreach (var row in _rows)
        {
            // Repaints only when the text has no pending rebuild, so textInfo is current. Vertex
            // colours are pushed only when PaintNames returns true.
            if (row.Entry != null && row.Group.isActiveAndEnabled && !row.Group.havePropertiesChanged && AscentTitle.PaintNames(row.Group.textInfo))
            {
                row.Group.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
            }
        }

        // Automatic refetch once RefetchEvery seconds have passed since the last fetch started.
        if (!_fetching && Time.unscaledTime >= _fetchAt)
        {
            Fetch(FinalAscentDaily.SeedOf(_day));
        }
    }

    /// <summary>
    /// The widgets of one leaderboard line plus the entry it shows; a null Entry means the row is
    /// hidden.
    /// </summary>
    private sealed class Row
    {
        internal GameObject Root;

        internal TextMeshProUGUI Rank;

        internal TextMeshProUGUI Group;

        internal TextMeshProUGUI Time;

        internal TextMeshProUGUI Ascent;

        internal FinalAscentScoreboard.Entry Entry;
    }
}
