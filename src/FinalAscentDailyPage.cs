/*
 * Builds and runs a daily-challenge page with two halves. The left half shows the day's date, a
 * countdown to the next day, the biome variant picked for the day's seed, and the local best run.
 * The right half shows three leaderboard tabs that are fetched from a scoreboard service and drawn
 * into a fixed pool of rows. Build must run once before Open or Update, because both use the
 * widgets it creates. Each frame, Update advances the clock, takes any finished fetch results from
 * the shared per-tab sheets under a lock, keeps the refresh button current and refetches stale
 * tabs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// Unity component that owns every widget of the page and the per-tab leaderboard state. It is
    /// driven by Build, then Open, then Update once per frame.
    /// </summary>
    internal sealed class FinalAscentDailyPage : MonoBehaviour
    {
        private const float Width = 1560f;
        private const float Margin = 90f;
        /// <summary>
        /// Centre x and width of the left column, in parent-local units. The date, clock, variant
        /// grid and best-run box use them.
        /// </summary>
        private const float LeftX = -390f;
        private const float LeftW = 660f;
        /// <summary>
        /// Centre x and width of the right column, which holds the leaderboard subtitle and its
        /// header rule.
        /// </summary>
        private const float RightX = 390f;
        private const float RightW = 680f;
        /// <summary>
        /// Vertical distance between rows of the two-column variant grid.
        /// </summary>
        private const float VariantStep = 52f;
        /// <summary>
        /// Number of pooled row objects. It is also sent as the limit query for the Today and Week
        /// routes, and any entries past it are not drawn.
        /// </summary>
        private const int MaxRows = 50;
        private const float RowHeight = 34f;
        /// <summary>
        /// A row step of 36 with a row height of 34 leaves a 2-unit gap between rows.
        /// </summary>
        private const float RowStep = 36f;
        /// <summary>
        /// Width of the board and of each row. Cx measures offsets from the left edge of this
        /// width, which is why it subtracts half of it (333).
        /// </summary>
        private const float RowW = 666f;
        /// <summary>
        /// These tab indices select entries in _tabs, _sheets, TabKeys and WebPaths, which all
        /// share the same order.
        /// </summary>
        private const int TabToday = 0;
        private const int TabWeek = 1;
        private const int TabTop = 2;
        /// <summary>
        /// Seconds of unscaled time after a manual refresh before the refresh button is enabled
        /// again. A single cooldown covers all tabs.
        /// </summary>
        private const float RefreshCooldown = 30f;
        /// <summary>
        /// Age in seconds after which Fresh refetches a tab's sheet on its own.
        /// </summary>
        private const float RefetchEvery = 60f;

        /// <summary>
        /// Localisation keys for the tab captions; the same keys prefixed with "tip." are used as
        /// the tab tooltips.
        /// </summary>
        private static readonly string[] TabKeys = { "daily.tab.today", "daily.tab.week", "daily.tab.top50" };
        /// <summary>
        /// Website paths opened by the web button, one per tab and in tab order.
        /// </summary>
        private static readonly string[] WebPaths = { "/board", "/board/week", "/board/top50" };
        private static readonly Color Stripe = new Color(0f, 0f, 0f, 0.05f);
        private static readonly Color Clear = new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// The UI kit's blue at 14% alpha, used as the background of rows that contain the local
        /// player.
        /// </summary>
        private static readonly Color OwnBack = new Color(FinalAscentUiKit.Blue.r, FinalAscentUiKit.Blue.g, FinalAscentUiKit.Blue.b, 0.14f);
        private static readonly Color Gold = new Color(0.85f, 0.62f, 0f, 1f);
        private static readonly Color Silver = new Color(0.55f, 0.6f, 0.67f, 1f);
        private static readonly Color Bronze = new Color(0.72f, 0.42f, 0.18f, 1f);

        private TextMeshProUGUI _date;
        private TextMeshProUGUI _clock;
        private TextMeshProUGUI _best;
        private TextMeshProUGUI _state;
        private TextMeshProUGUI _topState;
        private TextMeshProUGUI _sub;
        private TextMeshProUGUI _colGroup;
        private TextMeshProUGUI _colDay;
        private Button _refresh;
        private Button _web;
        private Image _refreshIcon;
        private TextMeshProUGUI _refreshWait;
        /// <summary>
        /// Unscaled time at which a manual refresh is allowed again. It starts at 0, so the button
        /// is ready at once.
        /// </summary>
        private float _refreshFree;
        private RectTransform _content;
        private int _tab;
        /// <summary>
        /// Last countdown value written to the refresh button. The -1 start forces the first write.
        /// </summary>
        private int _refreshShown = -1;
        private readonly Button[] _tabs = new Button[3];
        /// <summary>
        /// Label for each biome's pick, kept at the same index as the matching entry in _biomes.
        /// </summary>
        private readonly List<TextMeshProUGUI> _picks = new List<TextMeshProUGUI>();
        private readonly List<FinalAscentSetup.BiomeVariants> _biomes = new List<FinalAscentSetup.BiomeVariants>();
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// One cached sheet per tab, indexed by the tab constants.
        /// </summary>
        private readonly Sheet[] _sheets = { new Sheet(), new Sheet(), new Sheet() };
        private DateTime _day;
        /// <summary>
        /// Seed of the shown day. It builds the Today route and decides whether the Today and Week
        /// sheets are out of date.
        /// </summary>
        private int _seedShown;
        /// <summary>
        /// Local player name as IsOwn compares it. An empty value turns off own-row highlighting.
        /// </summary>
        private string _own = "";
        /// <summary>
        /// Static cache shared by all instances. Culture() rebuilds it only when the language code
        /// changes.
        /// </summary>
        private static string _cultureCode;
        private static CultureInfo _culture;
        /// <summary>
        /// Whole seconds left that were last drawn on the clock. The value -1 forces a redraw.
        /// </summary>
        private int _shownSecond = -1;
        /// <summary>
        /// Guards Arrived, ArrivedError and Done, which the fetch callback writes and TakeFetch
        /// reads.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Cached map entry that matches today's seed, or null if there is none. Open sets it.
        /// </summary>
        internal FinalAscentMapCache.Entry Built { get; private set; }

        /// <summary>
        /// Creates every widget once. The top argument is the y of the page's upper edge, and all
        /// vertical positions are offsets from it.
        /// </summary>
        internal void Build(float top)
        {
            Transform parent = transform;
            float left = -720f;
            _date = Text(parent, 42f, FinalAscentUiKit.Ink, LeftX, top - 285f, LeftW, TextAlignmentOptions.Center);
            _clock = Text(parent, 22f, FinalAscentUiKit.InkDim, LeftX, top - 332f, LeftW, TextAlignmentOptions.Center);

            TextMeshProUGUI rules = Text(parent, 20f, FinalAscentUiKit.InkDim, LeftX, top - 366f, LeftW, TextAlignmentOptions.Center);
            rules.text = FinalAscentText.Get("daily.rules");

            Line(parent, LeftX, top - 396f, LeftW);
            Text(parent, 24f, FinalAscentUiKit.InkDim, LeftX, top - 412f, LeftW, TextAlignmentOptions.Left).text = FinalAscentText.Get("variants.heading");

            // Only biomes whose Kind is not None get a pick slot. Their order in the catalogue
            // sets their order in the grid.
            foreach (FinalAscentSetup.BiomeVariants one in FinalAscentSetup.Catalogue)
            {
                if (one.Kind != FinalAscentSetup.Kind.None)
                {
                    _biomes.Add(one);
                }
            }
            float column = 318f;
            for (int i = 0; i < _biomes.Count; i++)
            {
                // Two-column grid: even indices go left and odd indices go right. Columns are 318
                // wide with a 24 gap, starting at -720. For i=3: x = -720+159+342 = -219 and y =
                // top-444-52.
                float x = left + column * 0.5f + (i % 2) * (column + 24f);
                float y = top - 444f - (i / 2) * VariantStep;

                FinalAscentUiKit.Place(FinalAscentUiKit.Label(parent, FinalAscentText.Get(_biomes[i].Key), 18f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim).gameObject, x, y, column, 40f);
                GameObject frame = FinalAscentUiKit.Node("Pick", parent);
                FinalAscentUiKit.Place(frame, x, y - 26f, column, 32f);
                FinalAscentUiKit.Box(frame, FinalAscentUiKit.Inset, FinalAscentUiKit.CardSprite).raycastTarget = false;
                GameObject accent = FinalAscentUiKit.Node("Stripe", frame.transform);
                FinalAscentUiKit.Place(accent, -column * 0.5f + 4f, 0f, 8f, 32f);
                FinalAscentUiKit.Box(accent, BiomeInk(_biomes[i].Key)).raycastTarget = false;
                TextMeshProUGUI pick = FinalAscentUiKit.Label(frame.transform, "", 21f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
                FinalAscentUiKit.Stretch(pick.gameObject, 8f, -14f, 8f, -14f);
                pick.textWrappingMode = TextWrappingModes.NoWrap;
                pick.overflowMode = TextOverflowModes.Ellipsis;
                _picks.Add(pick);
            }

            // Bottom of the grid. (count+1)/2 rounds the row count up, so 5 biomes give 3 rows and
            // chosenBottom = top-444-156.
            float chosenBottom = top - 444f - ((_biomes.Count + 1) / 2) * VariantStep;
            Line(parent, LeftX, chosenBottom + 8f, LeftW);
            GameObject bestFrame = FinalAscentUiKit.Node("Best", parent);
            FinalAscentUiKit.Place(bestFrame, LeftX, chosenBottom - 30f, LeftW, 46f);
            FinalAscentUiKit.Box(bestFrame, FinalAscentUiKit.Inset, FinalAscentUiKit.CardSprite).raycastTarget = false;
            _best = Text(parent, 21f, FinalAscentUiKit.Ink, LeftX, chosenBottom - 30f, LeftW - 24f, TextAlignmentOptions.Center);
            _best.overflowMode = TextOverflowModes.Ellipsis;

            // Thin vertical divider between the two halves.
            GameObject split = FinalAscentUiKit.Node("Split", parent);
            FinalAscentUiKit.Place(split, 0f, top - 440f, 3f, 340f);
            FinalAscentUiKit.Box(split, FinalAscentUiKit.Rule);

            float tabX = 50f;
            float tabY = top - 283f;
            for (int i = 0; i < _tabs.Length; i++)
            {
                // Tab buttons sit 176 apart. The first one is centred at 134.
                Button tab = FinalAscentUiKit.Push(parent, tabX + 84f + i * 176f, tabY, 168f, 50f, FinalAscentText.Get(TabKeys[i]), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 22f);
                TextMeshProUGUI label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                // C# shares one for-loop variable across all iterations, so each listener captures
                // its own copy of the index. Without it, every tab would call ShowTab(3).
                int which = i;
                tab.onClick.AddListener(() =>
                {
                    ShowTab(which);
                });
                FinalAscentTip.Attach(tab.gameObject, "tip." + TabKeys[i]);
                _tabs[i] = tab;
            }
            // Web button for the current tab's board, then the refresh button. Its icon and its
            // countdown label share one button.
            _web = FinalAscentMapsPage.IconButton(parent, 638f, tabY, 56f, 50f, FinalAscentGlyphs.Export(), null, FinalAscentUiKit.Blue, Color.white);
            _web.onClick.AddListener(OpenWebsite);
            FinalAscentTip.Attach(_web.gameObject, "tip.daily.top.web");
            _refresh = FinalAscentMapsPage.IconButton(parent, 702f, tabY, 56f, 50f, FinalAscentGlyphs.Refresh(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            // The refresh button's child "Icon" is hidden while _refreshWait shows the remaining
            // seconds.
            _refreshIcon = _refresh.transform.Find("Icon").GetComponent<Image>();
            _refreshWait = FinalAscentUiKit.Label(_refresh.transform, "", 21f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Stretch(_refreshWait.gameObject, 0f, 0f, 0f, 0f);
            _refreshWait.textWrappingMode = TextWrappingModes.NoWrap;
            _refresh.onClick.AddListener(Refresh);
            FinalAscentTip.Attach(_refresh.gameObject, "tip.daily.top.refresh");

            _sub = Text(parent, 19f, FinalAscentUiKit.InkDim, RightX, top - 330f, RightW, TextAlignmentOptions.Left);
            _sub.overflowMode = TextOverflowModes.Ellipsis;

            // Centre x of the board. Header captions sit at plate + Cx(...) so they line up with
            // row cells, which are placed with Cx inside rows centred on the board. The group
            // header's x is set later by Layout.
            const float plate = 383f;
            float headerY = top - 366f;
            Column(parent, "#", plate + Cx(6f, 44f), headerY, 44f, TextAlignmentOptions.Center);
            _colGroup = Column(parent, "", 0f, headerY, 100f, TextAlignmentOptions.Left);
            _colDay = Column(parent, FinalAscentText.Get("daily.col.day"), plate + Cx(340f, 92f), headerY, 92f, TextAlignmentOptions.Center);
            Column(parent, FinalAscentText.Get("daily.col.time"), plate + Cx(440f, 112f), headerY, 112f, TextAlignmentOptions.Right);
            Column(parent, FinalAscentText.Get("daily.col.ascent"), plate + Cx(560f, 96f), headerY, 96f, TextAlignmentOptions.Right);
            Line(parent, RightX, headerY - 18f, RightW);

            float boardTop = top - 390f;
            // The board runs from just below the header rule down to a bottom placed relative to
            // -top.
            float boardBottom = -top + 186f;
            GameObject board = FinalAscentUiKit.Node("Board", parent);
            FinalAscentUiKit.Place(board, plate, (boardTop + boardBottom) * 0.5f, RowW, boardTop - boardBottom);
            GameObject viewport = FinalAscentUiKit.Node("Viewport", board.transform);
            RectTransform view = FinalAscentUiKit.Stretch(viewport, 0f, 0f, 0f, 0f);
            // The RectMask2D clips rows to the viewport. The clear, raycast-enabled Image gives
            // the viewport a hit area, because the row images and cells have raycastTarget off.
            viewport.AddComponent<RectMask2D>();
            FinalAscentUiKit.Box(viewport, Clear).raycastTarget = true;
            GameObject contentNode = FinalAscentUiKit.Node("Content", viewport.transform);
            _content = FinalAscentUiKit.Rect(contentNode);
            // Content is anchored to the top, stretched to full width and pivoted at its top edge.
            // Show sets its height and it grows downward.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;

            ScrollRect scroll = board.AddComponent<ScrollRect>();
            scroll.content = _content;
            scroll.viewport = view;
            scroll.horizontal = false;
            // Clamped movement stops the list from being dragged past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            FinalAscentSmoothRoll.Install(scroll);

            // Vertical scrollbar just right of the board at the same height. AutoHide hides it
            // when the rows fit.
            GameObject track = FinalAscentUiKit.Node("Scrollbar", parent);
            FinalAscentUiKit.Place(track, 727f, (boardTop + boardBottom) * 0.5f, 6f, boardTop - boardBottom);
            FinalAscentUiKit.Box(track, FinalAscentUiKit.InsetOff);
            GameObject sliding = FinalAscentUiKit.Node("Sliding Area", track.transform);
            FinalAscentUiKit.Stretch(sliding, 0f, 0f, 0f, 0f);
            GameObject knob = FinalAscentUiKit.Node("Handle", sliding.transform);
            RectTransform handle = FinalAscentUiKit.Stretch(knob, 0f, 0f, 0f, 0f);
            Image handleArt = FinalAscentUiKit.Box(knob, FinalAscentUiKit.Blue);
            Scrollbar bar = track.AddComponent<Scrollbar>();
            bar.handleRect = handle;
            bar.targetGraphic = handleArt;
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.colors = FinalAscentUiKit.Tint();
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // All MaxRows rows are built up front and start hidden. Show activates only those that
            // have an entry.
            for (int i = 0; i < MaxRows; i++)
            {
                _rows.Add(MakeRow(_content, i));
            }
            // Overlay text on the board for the loading, error, disabled and empty states.
            _topState = FinalAscentUiKit.Label(board.transform, "", 22f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Stretch(_topState.gameObject, 30f, 20f, 30f, 20f);
            _topState.raycastTarget = false;

            // Applies the initial tab's column layout and highlight before any data arrives.
            Layout(_tab);
            PaintTabs();
            // Status line below the page that says whether today's map is already cached.
            _state = FinalAscentUiKit.Label(parent, "", 26f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_state.gameObject, -150f, -top + 130f, 500f, 84f);
        }

        /// <summary>
        /// Turns a left offset and width inside a 666-wide row into a centre x relative to the
        /// row's centre. Example: Cx(6, 44) = -333 + 6 + 22 = -305.
        /// </summary>
        private static float Cx(float left, float w)
        {
            return -333f + left + w * 0.5f;
        }

        /// <summary>
        /// Builds one pooled row: anchored to the content's top, stretched across it, 34 tall, and
        /// placed index*36 down. Row 2 sits at -72.
        /// </summary>
        private Row MakeRow(Transform content, int index)
        {
            Row row = new Row();
            row.Root = FinalAscentUiKit.Node("Row" + index, content);
            RectTransform api = FinalAscentUiKit.Rect(row.Root);
            api.anchorMin = new Vector2(0f, 1f);
            api.anchorMax = new Vector2(1f, 1f);
            api.pivot = new Vector2(0.5f, 1f);
            api.sizeDelta = new Vector2(0f, RowHeight);
            api.anchoredPosition = new Vector2(0f, -index * RowStep);
            Transform parent = row.Root.transform;

            row.Back = FinalAscentUiKit.Box(row.Root, Clear, FinalAscentUiKit.CardSprite);
            row.Back.raycastTarget = false;
            GameObject mark = FinalAscentUiKit.Node("Mark", parent);
            FinalAscentUiKit.Place(mark, RowW * -0.5f + 2.5f, 0f, 5f, RowHeight);
            row.Mark = FinalAscentUiKit.Box(mark, FinalAscentUiKit.Blue);
            row.Mark.raycastTarget = false;
            GameObject medal = FinalAscentUiKit.Node("Medal", parent);
            FinalAscentUiKit.Place(medal, Cx(6f, 44f), 0f, 40f, 28f);
            row.Medal = FinalAscentUiKit.Box(medal, Gold, FinalAscentUiKit.CardSprite);
            row.Medal.raycastTarget = false;
            row.Rank = Cell(parent, Cx(6f, 44f), 44f, TextAlignmentOptions.Center);
            row.Rank.fontStyle = FontStyles.Bold;

            row.Group = Cell(parent, 0f, 100f, TextAlignmentOptions.Left);
            row.Group.overflowMode = TextOverflowModes.Ellipsis;
            // Each time TextMeshPro regenerates the group text, PaintNames is run again on the new
            // text info.
            row.Group.OnPreRenderText += (TMP_TextInfo info) =>
            {
                AscentTitle.PaintNames(info);
            };
            // The tooltip lambdas read row.Entry when they run, so they follow whatever entry Show
            // assigned last. The group tooltip lists all members, but only when the ellipsis cut
            // the text.
            FinalAscentTip.Attach(row.Group.gameObject, () => row.Group.isTextTruncated ? GroupTip(row.Entry) : "");

            // The run-count cell's x is set by Layout, because it moves depending on the tab.
            row.Runs = Cell(parent, 0f, 44f, TextAlignmentOptions.Right);
            row.Runs.fontSize = 18f;
            row.Runs.color = FinalAscentUiKit.InkDim;
            FinalAscentTip.Attach(row.Runs.gameObject, () => RunsTip(row.Entry));

            row.Day = Cell(parent, Cx(340f, 92f), 92f, TextAlignmentOptions.Center);
            row.Day.fontSize = 18f;
            row.Day.color = FinalAscentUiKit.InkDim;
            row.Time = Cell(parent, Cx(440f, 112f), 112f, TextAlignmentOptions.Right);
            row.Ascent = Cell(parent, Cx(560f, 96f), 96f, TextAlignmentOptions.Right);
            row.Ascent.fontSize = 19f;
            row.Ascent.fontStyle = FontStyles.Bold;
            row.Root.SetActive(false);
            return row;
        }

        /// <summary>
        /// The Today tab has no day column, so its group column is wider (322 instead of 222) and
        /// the run count sits at left 390 instead of 290. The group column's left offset is
        /// RefetchEvery (60): on Today, Cx(60, 322) = -112, so the header sits at 383 - 112 = 271.
        /// </summary>
        private void Layout(int tab)
        {
            bool duration = tab != TabToday;
            float groupWidth = duration ? 222f : 322f;
            float runsLeft = duration ? 290f : RightX;
            const float plate = 383f;

            _colGroup.text = FinalAscentText.Get(tab == TabTop ? "daily.col.scout" : "daily.col.group");
            // Keeps the header's y from Build and changes only its x and width.
            FinalAscentUiKit.Place(_colGroup.gameObject, plate + Cx(RefetchEvery, groupWidth), FinalAscentUiKit.Rect(_colGroup.gameObject).anchoredPosition.y, groupWidth, 54f);
            _colDay.gameObject.SetActive(duration);

            foreach (Row one in _rows)
            {
                FinalAscentUiKit.Place(one.Group.gameObject, Cx(RefetchEvery, groupWidth), 0f, groupWidth, 63f);
                FinalAscentUiKit.Place(one.Runs.gameObject, Cx(runsLeft, 44f), 0f, 44f, 63f);
                one.Day.gameObject.SetActive(duration);
            }
        }

        private void PaintTabs()
        {
            for (int i = 0; i < _tabs.Length; i++)
            {
                FinalAscentMapsPage.Paint(_tabs[i], i == _tab);
            }
        }

        /// <summary>
        /// Clicking the tab that is already active does nothing. Otherwise it highlights the tab,
        /// changes the columns, scrolls back to the top, draws the cached sheet at once, and then
        /// lets Fresh decide whether to fetch.
        /// </summary>
        private void ShowTab(int tab)
        {
            if (tab == _tab)
            {
                return;
            }
            _tab = tab;
            PaintTabs();
            Layout(tab);
            _content.anchoredPosition = Vector2.zero;
            Show();
            Fresh(tab);
        }

        /// <summary>
        /// Stripe colour for a biome's pick slot, chosen by its localisation key. Unknown keys use
        /// the rule colour.
        /// </summary>
        private static Color BiomeInk(string key)
        {
            switch (key)
            {
                case "biome.Shore": return new Color32(242, 193, 78, 255);
                case "biome.Tropics": return new Color32(63, 181, 107, 255);
                case "biome.Roots": return new Color32(155, 107, 79, 255);
                case "biome.Alpine": return new Color32(142, 202, 230, 255);
                case "biome.Mesa": return new Color32(224, 122, 63, 255);
            }
            return FinalAscentUiKit.Rule;
        }

        /// <summary>
        /// Ascent colour by grade band. Negative, 0, 1–4, 5–7, 8 and above 8 each have their own
        /// colour.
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
                return new Color32(201, 142, 10, 255);
            }
            if (grade <= 7)
            {
                return new Color32(210, 59, 51, 255);
            }
            return grade == 8 ? new Color32(106, 85, 214, 255) : new Color32(155, 79, 224, 255);
        }

        /// <summary>
        /// Adds a dark outline once; labels that already have an outline are skipped. Any exception
        /// is logged and ignored.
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
            catch (Exception e)
            {
                Plugin.Log.LogInfo("[FinalAscent] Daily map: name outline could not be set (" + e.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Horizontal rule 2 units tall, centred on (x, y).
        /// </summary>
        private static void Line(Transform parent, float x, float y, float w)
        {
            GameObject line = FinalAscentUiKit.Node("Line", parent);
            FinalAscentUiKit.Place(line, x, y, w, 2f);
            FinalAscentUiKit.Box(line, FinalAscentUiKit.Rule).raycastTarget = false;
        }

        /// <summary>
        /// Single-line label that takes no clicks. Its height is three times the font size, so text
        /// of any size fits without wrapping.
        /// </summary>
        private static TextMeshProUGUI Text(Transform parent, float size, Color color, float x, float y, float w, TextAlignmentOptions align)
        {
            TextMeshProUGUI label = FinalAscentUiKit.Label(parent, "", size, align, color);
            FinalAscentUiKit.Place(label.gameObject, x, y, w, size * 3f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Header caption: 17-point dim text in a box 54 tall, with no wrapping.
        /// </summary>
        private static TextMeshProUGUI Column(Transform parent, string caption, float x, float y, float w, TextAlignmentOptions align)
        {
            TextMeshProUGUI label = FinalAscentUiKit.Label(parent, caption, 17f, align, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(label.gameObject, x, y, w, 54f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Row cell centred on the row's vertical middle. Its 63-unit height is taller than the
        /// 34-unit row, and overflow is allowed so text is never clipped.
        /// </summary>
        private static TextMeshProUGUI Cell(Transform row, float x, float w, TextAlignmentOptions align)
        {
            TextMeshProUGUI label = FinalAscentUiKit.Label(row, "", 21f, align, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Place(label.gameObject, x, 0f, w, 63f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            return label;
        }

        private void OpenWebsite()
        {
            // A trailing slash on the configured base is removed before the tab path is added, so
            // "base/" plus "/board" becomes "base/board". A null setting gives an empty base.
            string url = (Plugin.ScoreboardUrl?.Value ?? "").TrimEnd('/') + WebPaths[_tab];
            // The URL is opened only when both FinalAscentScoreboard.Allowed and SafeBase are
            // true.
            if (FinalAscentScoreboard.Allowed && FinalAscentScoreboard.SafeBase)
            {
                Application.OpenURL(url);
            }
        }

        /// <summary>
        /// Ignored while the current tab is already fetching or the cooldown is still running. The
        /// cooldown starts before the request is sent.
        /// </summary>
        private void Refresh()
        {
            if (_sheets[_tab].Fetching || Time.unscaledTime < _refreshFree)
            {
                return;
            }
            _refreshFree = Time.unscaledTime + RefreshCooldown;
            Fetch(_tab);
        }

        /// <summary>
        /// Runs every frame. Properties are written only when they change, so the UI is not marked
        /// dirty needlessly.
        /// </summary>
        private void ShowRefresh()
        {
            // Seconds left, rounded up: 29.2 seconds left shows 30. It reaches 0 once unscaled
            // time passes _refreshFree.
            int wait = Mathf.Max(0, Mathf.CeilToInt(_refreshFree - Time.unscaledTime));
            // The button is clickable only when the cooldown is over, the current tab is not
            // fetching and the scoreboard is allowed.
            bool ready = wait == 0 && !_sheets[_tab].Fetching && FinalAscentScoreboard.Allowed;
            if (_web.interactable != FinalAscentScoreboard.Allowed)
            {
                _web.interactable = FinalAscentScoreboard.Allowed;
            }
            if (_refresh.interactable != ready)
            {
                _refresh.interactable = ready;
            }
            if (wait != _refreshShown)
            {
                _refreshShown = wait;
                _refreshIcon.enabled = wait == 0;
                _refreshWait.text = wait > 0 ? wait.ToString(CultureInfo.InvariantCulture) : "";
            }
        }

        /// <summary>
        /// Loads the current day. It is called when the page opens and again by Tick when the day
        /// changes.
        /// </summary>
        internal void Open()
        {
            _day = FinalAscentDaily.CurrentDay;
            int seed = FinalAscentDaily.SeedOf(_day);
            Built = Find(seed);
            _date.text = LongDate(_day);
            _seedShown = seed;

            Dictionary<string, string> stored = new Dictionary<string, string>();
            if (Built != null)
            {
                // Choices holds "key=value" pairs separated by '|'. Pairs with no '=' or an empty
                // key are skipped, and a repeated key keeps its last value.
                string[] lines = Built.Choices.Split('|');
                foreach (string line in lines)
                {
                    int cut = line.IndexOf('=');
                    if (cut > 0)
                    {
                        stored[line.Substring(0, cut)] = line.Substring(cut + 1);
                    }
                }
            }
            // Variant indices predicted from the seed. They are used for biomes that the cached
            // map has no stored choice for.
            Dictionary<string, int> predicted = new Dictionary<string, int>();
            foreach (KeyValuePair<FinalAscentSetup.BiomeVariants, int> one in FinalAscentSetup.Predict(seed))
            {
                predicted[one.Key.Key] = one.Value;
            }
            for (int i = 0; i < _biomes.Count; i++)
            {
                FinalAscentSetup.BiomeVariants biome = _biomes[i];
                int index;
                // A stored name beats the prediction. A stored name that is not in biome.Names
                // gives index -1, which shows as "?".
                if (stored.TryGetValue(biome.Key, out string picked))
                    index = Array.IndexOf(biome.Names, picked);
                else if (predicted.TryGetValue(biome.Key, out int predict))
                    index = predict;
                else
                    index = -1;
                _picks[i].text = index >= 0 ? FinalAscentText.VariantLabel(biome, index) : "?";
            }

            // Local best: time and grade title, then either the companions wrapped in noparse so
            // their names are not read as rich text, or the solo text.
            FinalAscentDaily.Best local = FinalAscentDaily.TodaysBest();
            _best.text = local == null
                ? FinalAscentText.Get("daily.none")
                : FinalAscentText.Format("daily.best", FinalAscentDaily.Clock(local.Seconds), FinalAscentDifficulty.TitleOf(local.Grade)) +
                  "  -  " +
                  (local.With.Count > 0
                      ? FinalAscentText.Format("daily.with", "<noparse>" + string.Join(", ", local.With) + "</noparse>")
                      : FinalAscentText.Get("daily.solo"));
            _best.color = local == null ? FinalAscentUiKit.InkDim : FinalAscentUiKit.Ink;

            // The status turns green only when a matching cached map was found.
            _state.text = FinalAscentText.Get(Built != null ? "daily.ready" : "daily.fresh");
            _state.color = Built != null ? new Color(0.16f, 0.6f, 0.24f, 1f) : FinalAscentUiKit.InkDim;

            // Reads the own name again and resets _shownSecond so Tick redraws the clock. Show
            // then draws the cached sheet and Fresh refetches it if it is stale.
            _own = OwnName();
            _shownSecond = -1;
            Tick();
            Show();
            Fresh(_tab);
            FinalAscentAccent.Refresh();
        }

        /// <summary>
        /// Uses the Photon nickname, or the Steam persona name if the nickname is empty. A failing
        /// Steam call gives "". A non-empty name goes through FinalAscentMapTransfer.PlayerName
        /// before IsOwn compares it.
        /// </summary>
        private static string OwnName()
        {
            string name = PhotonNetwork.LocalPlayer?.NickName;
            if (string.IsNullOrEmpty(name))
            {
                try
                {
                    name = Steamworks.SteamFriends.GetPersonaName();
                }
                catch (Exception)
                {
                    name = "";
                }
            }
            return string.IsNullOrEmpty(name) ? "" : FinalAscentMapTransfer.PlayerName(name);
        }

        /// <summary>
        /// Called every frame from Update and on open or tab switch. The Today and Week sheets
        /// refetch when they belong to another seed, and any sheet refetches when its last result
        /// is 60 seconds old. A sheet whose fetch is in flight is left alone.
        /// </summary>
        private void Fresh(int tab)
        {
            Sheet one = _sheets[tab];
            if (one.Fetching)
            {
                return;
            }
            if ((tab != TabTop && one.Seed != _seedShown) || Time.unscaledTime - one.At >= RefetchEvery)
            {
                Fetch(tab);
            }
        }

        /// <summary>
        /// Marks the sheet as fetching before the request is sent, so Fresh and Refresh will not
        /// start a second one.
        /// </summary>
        private void Fetch(int tab)
        {
            Sheet sheet = _sheets[tab];
            if (sheet.Fetching)
            {
                return;
            }
            sheet.Fetching = true;
            // When the seed changes, the Today and Week sheets drop the previous day's board so it
            // is not shown under the new date. The all-time sheet keeps its data.
            if (sheet.Seed != _seedShown && tab != TabTop)
            {
                sheet.Data = null;
                sheet.Error = null;
            }

            sheet.Seed = _seedShown;
            string limit = MaxRows.ToString(CultureInfo.InvariantCulture);
            // With seed 12345, Today requests "/v1/daily/12345?limit=50", Week requests
            // "/v1/daily/week?limit=50", and the all-time route has no limit.
            string route = tab == TabWeek
                ? "/v1/daily/week?limit=" + limit
                : tab == TabToday
                    ? "/v1/daily/" + _seedShown.ToString(CultureInfo.InvariantCulture) + "?limit=" + limit
                    : "/v1/alltime";

            // Redraws at once so the current tab shows its loading state.
            if (tab == _tab)
            {
                Show();
            }

            // The callback only stores its result under the lock and sets Done. The widgets and
            // the remaining sheet fields are updated later by TakeFetch on the Update path.
            FinalAscentScoreboard.Get<FinalAscentScoreboard.Board>(route, (FinalAscentScoreboard.Board board, string error) =>
            {
                lock (_lock)
                {
                    sheet.Arrived = board;
                    sheet.ArrivedError = error;
                    sheet.Done = true;
                }
            });
        }

        /// <summary>
        /// Once per frame, takes in every sheet whose response has arrived. The handed-over values
        /// are copied inside the lock and everything else is done outside it.
        /// </summary>
        private void TakeFetch()
        {
            for (int tab = 0; tab < _sheets.Length; tab++)
            {
                Sheet sheet = _sheets[tab];
                FinalAscentScoreboard.Board arrived;
                string error;
                lock (_lock)
                {
                    if (!sheet.Done)
                    {
                        continue;
                    }
                    sheet.Done = false;
                    arrived = sheet.Arrived;
                    error = sheet.ArrivedError;
                    sheet.Arrived = null;
                }

                // At is updated on failure as well as on success, so a failed tab is tried again
                // after RefetchEvery rather than every frame.
                sheet.Fetching = false;
                sheet.At = Time.unscaledTime;
                if (arrived != null)
                {
                    sheet.Data = arrived;
                    sheet.Error = null;
                }
                else
                {
                    // On failure the previous board stays in place. A null error becomes "", so
                    // Show can tell "failed" apart from "never fetched". Data is dropped only when
                    // the scoreboard is not allowed.
                    sheet.Error = error ?? "";
                    if (!FinalAscentScoreboard.Allowed)
                    {
                        sheet.Data = null;
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"[FinalAscent] Leaderboard tab {tab} unreachable ({error}).");
                    }
                }

                if (tab == _tab)
                {
                    Show();
                }
            }
        }

        /// <summary>
        /// Draws the current tab's sheet. When the scoreboard is not allowed, the sheet is treated
        /// as having no data.
        /// </summary>
        private void Show()
        {
            Sheet sheet = _sheets[_tab];
            FinalAscentScoreboard.Board data = FinalAscentScoreboard.Allowed ? sheet.Data : null;
            List<FinalAscentScoreboard.Entry> rows = data != null ? data.top : null;
            int visible = rows == null ? 0 : Mathf.Min(rows.Count, MaxRows);

            for (int i = 0; i < _rows.Count; i++)
            {
                Row one = _rows[i];
                one.Entry = i < visible ? rows[i] : null;
                one.Root.SetActive(one.Entry != null);
                if (one.Entry != null)
                {
                    Fill(one, i);
                }
            }

            // Content height follows the number of shown rows: 12 entries give 432.
            float height = visible * RowStep;
            _content.sizeDelta = new Vector2(0f, height);

            if (!FinalAscentScoreboard.Allowed)
            {
                _topState.text = FinalAscentText.Get("daily.top.off");
            }
            else if (data == null)
            {
                // It shows loading while a fetch is in flight or before any error is known.
                // Otherwise the error string chooses between the maintenance text, the missing
                // text and the general offline text.
                _topState.text = sheet.Fetching || sheet.Error == null
                    ? FinalAscentText.Get("daily.top.loading")
                    : FinalAscentText.Get(sheet.Error == "maintenance" ? "daily.top.maintenance" : sheet.Error == "missing" ? "daily.top.missing" : "daily.top.offline");
            }
            else
            {
                // When data exists, the overlay is empty if there are rows, or shows the tab's own
                // "empty" message if there are none.
                _topState.text = visible > 0 ? "" : FinalAscentText.Get(_tab == TabWeek ? "daily.top.empty.week" : _tab == TabTop ? "daily.top.empty.top50" : "daily.top.empty");
            }
            _sub.text = data == null ? "" : Subtitle(data);
            FinalAscentAccent.Refresh();
        }

        /// <summary>
        /// For Week, the range runs from board.monday to six days later, both in the UI culture's
        /// month-day format. If monday cannot be parsed, both dates are empty.
        /// </summary>
        private string Subtitle(FinalAscentScoreboard.Board board)
        {
            if (_tab == TabWeek)
            {
                DateTime monday;
                string from = "", to = "";
                if (DayOf(board.monday, out monday))
                {
                    from = monday.ToString("M", Culture());
                    to = monday.AddDays(6.0).ToString("M", Culture());
                }
                return FinalAscentText.Format("daily.sub.week", board.week, from, to, board.count);
            }
            if (_tab == TabTop)
            {
                return FinalAscentText.Format("daily.sub.top50", board.count);
            }
            return FinalAscentText.Format("daily.top.count", board.count);
        }

        /// <summary>
        /// Own rows get the blue tint and left mark. Other rows alternate a faint stripe (even
        /// indices) with clear.
        /// </summary>
        private void Fill(Row row, int index)
        {
            FinalAscentScoreboard.Entry entry = row.Entry;
            bool own = IsOwn(entry);
            row.Back.color = own ? OwnBack : (index % 2 == 0 ? Stripe : Clear);
            row.Mark.enabled = own;

            // Ranks 1 to 3 get a gold, silver or bronze plate with white rank text. Other ranks
            // are dim with no plate.
            bool medal = entry.rank >= 1 && entry.rank <= 3;
            row.Medal.enabled = medal;
            if (medal)
            {
                row.Medal.color = entry.rank == 1 ? Gold : entry.rank == 2 ? Silver : Bronze;
            }
            row.Rank.text = entry.rank.ToString(CultureInfo.InvariantCulture);
            row.Rank.color = medal ? Color.white : FinalAscentUiKit.InkDim;

            Outline(row.Group);
            row.Group.text = Names(entry);
            // The run count appears only for more than one run.
            row.Runs.text = entry.runs > 1 ? FinalAscentText.Format("daily.runs", entry.runs) : "";
            // The day column is empty on Today, shows the weekday abbreviation on Week, and shows
            // a short date on the all-time tab.
            row.Day.text = _tab == TabToday ? "" : DayText(entry.day, _tab == TabWeek ? "ddd" : "d");
            row.Time.text = FinalAscentDailyRun.Clock(entry.seconds);
            row.Time.fontStyle = own ? FontStyles.Bold : FontStyles.Normal;
            row.Ascent.text = GradeName(entry.grade, entry.gradeTitle);
            row.Ascent.color = GradeInk(entry.grade);
        }

        /// <summary>
        /// Returns false when there is no own name or no players. Names are compared ordinally, so
        /// case matters.
        /// </summary>
        private bool IsOwn(FinalAscentScoreboard.Entry entry)
        {
            if (_own.Length == 0 || entry.players == null)
            {
                return false;
            }
            // On the all-time tab, a valid me index narrows the check to that one member.
            // Otherwise any member with the own name counts.
            if (_tab == TabTop && entry.me >= 0 && entry.me < entry.players.Count)
            {
                return string.Equals(entry.players[entry.me].name, _own, StringComparison.Ordinal);
            }
            foreach (FinalAscentScoreboard.Member one in entry.players)
            {
                if (string.Equals(one.name, _own, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// If any member is alive, dead members are left out. If none is alive, everyone is listed.
        /// </summary>
        private string Names(FinalAscentScoreboard.Entry entry)
        {
            bool reached = entry.players.Exists((FinalAscentScoreboard.Member p) => p.alive);
            // Only on the all-time tab with a valid me index does that member lead, followed by
            // the others in dimmed "with" text.
            FinalAscentScoreboard.Member me = _tab == TabTop && entry.me >= 0 && entry.me < entry.players.Count ? entry.players[entry.me] : null;
            List<string> others = new List<string>();
            foreach (FinalAscentScoreboard.Member one in entry.players)
            {
                if (reached && !one.alive)
                {
                    continue;
                }
                if (one == me)
                {
                    continue;
                }
                string name = Named(one);
                // In every other case the host's name is bold. For example, host A alive, B dead
                // and C alive gives "<b>A</b>, C", with each name in its noparse or link wrapping.
                others.Add(one.host && me == null ? "<b>" + name + "</b>" : name);
            }
            if (me == null)
            {
                return string.Join(", ", others);
            }
            if (others.Count != 0)
            {
                // The alpha tags dim the "with" part to 0x80 and then restore full opacity.
                return Named(me) + "<alpha=#80>  " + FinalAscentText.Format("daily.with", string.Join(", ", others)) + "<alpha=#FF>";
            }
            return Named(me);
        }

        /// <summary>
        /// Lists every member one per line, dead ones included. A null entry or player list gives
        /// "".
        /// </summary>
        private static string GroupTip(FinalAscentScoreboard.Entry entry)
        {
            if (entry?.players == null)
            {
                return "";
            }
            List<string> lines = new List<string>();
            foreach (FinalAscentScoreboard.Member one in entry.players)
            {
                lines.Add(Named(one));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Only entries with more than one run get this tooltip. It has a header, then each listed
        /// try as number, time and grade.
        /// </summary>
        private string RunsTip(FinalAscentScoreboard.Entry entry)
        {
            if (entry == null || entry.runs <= 1)
            {
                return "";
            }
            StringBuilder text = new StringBuilder(FinalAscentText.Format("daily.runs.tip", entry.runs));
            int tries = entry.tries == null ? 0 : entry.tries.Count;
            for (int i = 0; i < tries; i++)
            {
                FinalAscentScoreboard.Try one = entry.tries[i];
                // On Today the time of day is shown. On other tabs the weekday and month-day are
                // shown. An empty result is left off that line.
                string when = _tab == TabToday ? TimeOfDay(one.at) : DayText(one.day, "ddd") + " " + DayText(one.day, "M");
                text.Append('\n').Append(i + 1).Append(".  ").Append(FinalAscentDailyRun.Clock(one.seconds)).Append("  ·  ").Append(GradeName(one.grade, one.gradeTitle));
                if (when.Trim().Length > 0)
                {
                    text.Append("  ·  ").Append(when);
                }
            }
            // When the server lists fewer tries than runs, a closing line gives how many tries are
            // listed.
            if (tries > 0 && entry.runs > tries)
            {
                text.Append('\n').Append(FinalAscentText.Format("daily.runs.more", tries));
            }
            return text.ToString();
        }

        /// <summary>
        /// Grades up to 8, or grades with no title, use the local title. Grades above 8 that have a
        /// title show the server's title after Clean.
        /// </summary>
        private static string GradeName(int grade, string title)
        {
            if (grade <= 8 || string.IsNullOrEmpty(title))
            {
                return FinalAscentDifficulty.TitleOf(grade);
            }
            return FinalAscentMapTransfer.Clean(title);
        }

        /// <summary>
        /// Formats a "yyyy-MM-dd" day string in the UI culture, or returns "" if it cannot be
        /// parsed.
        /// </summary>
        private static string DayText(string day, string format)
        {
            DateTime parsed;
            if (!DayOf(day, out parsed))
            {
                return "";
            }
            return parsed.ToString(format, Culture());
        }

        private static bool DayOf(string day, out DateTime parsed)
        {
            // Exact invariant parse. A null day is treated as empty, and the parse fails.
            return DateTime.TryParseExact(day ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        }

        /// <summary>
        /// A timestamp with no zone is read as UTC. It is then converted to local time and shown in
        /// the UI culture's short time pattern. Anything that cannot be parsed gives "".
        /// </summary>
        private static string TimeOfDay(string at)
        {
            DateTime parsed;
            if (!DateTime.TryParse(at ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return "";
            }
            return parsed.ToLocalTime().ToString("t", Culture());
        }

        private static string Named(FinalAscentScoreboard.Member one)
        {
            // Style numbers that are not defined in NameStyle fall back to Default. Plain and Off
            // show the bare name; every other style wraps the name in a link whose id comes from
            // AscentTitle.NameLink.
            NameStyle style = Enum.IsDefined(typeof(NameStyle), one.style) ? (NameStyle)one.style : NameStyle.Default;
            return style == NameStyle.Plain || style == NameStyle.Off
                ? Plain(one.name)
                : "<link=\"" + AscentTitle.NameLink(style) + "\">" + Plain(one.name) + "</link>";
        }

        /// <summary>
        /// Removes any closing noparse from the name so it cannot end the noparse block early. A
        /// null name gives an empty block.
        /// </summary>
        private static string Plain(string name)
        {
            return "<noparse>" + (name ?? "").Replace("</noparse>", "") + "</noparse>";
        }

        /// <summary>
        /// Returns the first cached map that has this seed, no variants, lava set to "lava", and
        /// CountsForDaily true. Returns null if there is none.
        /// </summary>
        private static FinalAscentMapCache.Entry Find(int seed)
        {
            foreach (FinalAscentMapCache.Entry one in FinalAscentMapCache.Entries())
            {
                if (one.Seed == seed && one.Variants.Length == 0 && one.Lava == "lava" && FinalAscentMapCache.CountsForDaily(one))
                {
                    return one;
                }
            }
            return null;
        }

        private static string LongDate(DateTime day)
        {
            CultureInfo culture = Culture();
            // Uses the culture's long date pattern. The invariant culture falls back to
            // "yyyy-MM-dd".
            return culture != CultureInfo.InvariantCulture ? day.ToString("D", culture) : day.ToString("yyyy-MM-dd", culture);
        }

        /// <summary>
        /// A short language code maps to a culture tag, and any other code is used as the tag
        /// itself. An unknown tag gives the invariant culture, which is also cached until the code
        /// changes.
        /// </summary>
        private static CultureInfo Culture()
        {
            string code = FinalAscentText.Current;
            if (_culture != null && code == _cultureCode)
            {
                return _culture;
            }
            string tag = code == "cn" ? "zh-CN" : code == "tw" ? "zh-TW" : code == "jp" ? "ja-JP" : code == "kr" ? "ko-KR" : code == "br" ? "pt-BR" : code == "latam" ? "es-MX" : code == "ua" ? "uk-UA" : code;
            try
            {
                _culture = new CultureInfo(tag);
            }
            catch (Exception)
            {
                _culture = CultureInfo.InvariantCulture;
            }
            _cultureCode = code;
            return _culture;
        }

        private void Tick()
        {
            DateTime now = DateTime.UtcNow;
            // When the day rolls over, the page reloads. Open sets _day before it calls Tick, so
            // the nested call does not reload again.
            if (FinalAscentDaily.CurrentDay != _day)
            {
                Open();
                return;
            }
            TimeSpan left = FinalAscentDaily.NextChange - now;
            // Seconds left are cut down to whole seconds, and the clock is redrawn only when that
            // number changes.
            int second = (int)left.TotalSeconds;
            if (second == _shownSecond)
            {
                return;
            }
            _shownSecond = second;
            // Hours come from TotalHours, so a wait longer than a day still shows in full. For 1 h
            // 2 m 3.7 s the clock shows "01:02:03".
            _clock.text = FinalAscentText.Format("maps.seed", _seedShown) + "   ·   " + FinalAscentText.Format("daily.next", ((int)left.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + left.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + left.Seconds.ToString("00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Per-frame order: Tick may reload the page first, TakeFetch applies arrived results, and
        /// the button state is updated after that. Finally Fresh starts any refetch that is due.
        /// </summary>
        private void Update()
        {
            Tick();
            TakeFetch();
            ShowRefresh();
            foreach (Row one in _rows)
            {
                // For rows whose text is not waiting to regenerate, PaintNames is applied to the
                // existing text info. Only the vertex colours are uploaded when it reports a
                // change.
                if (one.Entry != null && one.Group.isActiveAndEnabled && !one.Group.havePropertiesChanged && AscentTitle.PaintNames(one.Group.textInfo))
                {
                    one.Group.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
                }
            }
            Fresh(_tab);
        }

        /// <summary>
        /// Widgets of one pooled leaderboard row. Entry is the entry it shows, or null while the
        /// row is hidden.
        /// </summary>
        private sealed class Row
        {
            internal GameObject Root;
            internal Image Back;
            internal Image Mark;
            internal Image Medal;
            internal TextMeshProUGUI Rank;
            internal TextMeshProUGUI Group;
            internal TextMeshProUGUI Runs;
            internal TextMeshProUGUI Day;
            internal TextMeshProUGUI Time;
            internal TextMeshProUGUI Ascent;
            internal FinalAscentScoreboard.Entry Entry;
        }

        /// <summary>
        /// Cached state for one tab. Data, Error, Seed, Fetching and At are used on the Update
        /// path. Arrived, ArrivedError and Done are the callback handover and are read and written
        /// only under _lock.
        /// </summary>
        private sealed class Sheet
        {
            internal FinalAscentScoreboard.Board Data;
            internal string Error;
            internal int Seed;
            internal bool Fetching;
            /// <summary>
            /// Starting far in the past means the first Fresh always fetches.
            /// </summary>
            internal float At = -1000f;
            internal FinalAscentScoreboard.Board Arrived;
            internal string ArrivedError;
            internal bool Done;
        }
    }
}
