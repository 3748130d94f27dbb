/*
 * Builds and runs one modal setup window on the canvas that holds a boarding pass. The window has
 * three tabs: a setup page, a daily page and a maps page. The setup page shows either per-biome
 * variant pickers or, in builder mode, an editable list of chain blocks with a size-and-form
 * popup. Show builds the window once, then calls SetKind, Fill and ShowTab. Edits write into
 * FinalAscentSetup and go through ChainChanged, SyncEnabled and RefreshChain, while Update polls
 * keys for moving rows and for the popup. The three launch paths check their preconditions, save
 * and hide the window, set the static flags, call StartGame and reset the flags in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// Only one instance exists at a time, reached through the static _instance. Show reuses it
    /// between openings and destroys and rebuilds it only when the loaded text has changed. Its
    /// nodes are created once in Build, and later calls only repaint or toggle them.
    /// </summary>
    internal sealed class FinalAscentSetupWindow : MonoBehaviour
    {
        /// <summary>
        /// Prefix for every log line this window writes, so its entries can be picked out of the
        /// shared plugin log.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        // Window size and margin.
        private const float Width = 1560f;
        private const float Height = 900f;
        private const float Margin = 90f;

        /// <summary>
        /// Tab numbers kept in _tab, _builderTab and _classicTab. The builder window has no daily
        /// tab, so ShowTab turns TabDaily into TabSetup there.
        /// </summary>
        private const int TabSetup = 0;
        private const int TabDaily = 1;
        private const int TabMaps = 2;

        // Builder list layout.
        private const float ListX = 340f;
        private const float ListY = -18f;
        private const float ListW = 700f;
        private const float ListH = 456f;
        private const float RowHigh = 46f;
        private const float PeakLocalY = 203f;
        private const float AddLocalY = 153f;
        private const float ViewTop = 126f;
        private const float ViewBottom = -226f;
        /// <summary>
        /// Rows sit in the scroll content at y = RowBase + slot * RowStep, measured up from the
        /// content's bottom edge, so slot 3 is at 25 + 150 = 175. InContent, GlideRows, Arrived and
        /// Step all use this formula, and Metres divides by RowStep, so changing it moves rows and
        /// changes the metre figures too.
        /// </summary>
        private const float RowStep = 50f;
        private const float RowBase = 25f;
        private const float ColNumber = 8f;
        private const float ColLink = 30f;
        private const float LinkW = 8f;
        private const float ColBiome = 154f;
        private const float ColVariant = 367f;
        private const float ColGrip = 483f;
        private const float GripW = 46f;
        private const float ColSize = 544f;
        private const float SizeW = 64f;
        private const float ColRemove = 605f;
        private const float ColDupe = 657f;
        private const float DropWide = 240f;
        private const float VariantWide = 170f;
        private const float BarX = 345f;
        private const float PeakX = 357f;
        private const float PeakW = 646f;
        /// <summary>
        /// Separator placed between the items on one line of the estimate and popup texts.
        /// </summary>
        private const string Dot = "  ·  ";

        // Edit popup layout.
        private const float PanelX = 243f;
        private const float PanelW = 418f;
        private const float AxisW = 66f;
        private const float StepsLeft = -129f;
        private const float StepsRight = 203f;
        private const float StepGap = 4f;
        private const float StepHigh = 34f;
        private const float PopW = 640f;
        private const float PopH = 360f;
        private const float PopLabelW = 120f;
        private const float PopLabelX = -240f;
        private const float PopStepsLeft = -170f;
        private const float PopStepsRight = 300f;
        private const float PopStepHigh = 42f;
        private const float PopSizeY = 70f;
        private const float PopFormY = 15f;
        private const float PopInfoY = -45f;
        private const float DownArrowSize = 18f;

        /// <summary>
        /// The single live window. The static members read or drive it and treat null as "no window
        /// built".
        /// </summary>
        private static FinalAscentSetupWindow _instance;

        /// <summary>
        /// True only while a launch method is inside its StartGame call; each launch path sets it
        /// just before the call and clears it in a finally block, even if StartGame throws.
        /// </summary>
        internal static bool Confirmed { get; private set; }
        internal static bool DailyRun { get; private set; }
        internal static bool DailyApocalypse { get; private set; }

        /// <summary>
        /// Open means the window exists, its root node exists and that root is active in the
        /// hierarchy; Hide deactivates the root rather than destroying it.
        /// </summary>
        internal static bool IsOpen =>
            _instance != null && _instance._root != null && _instance._root.activeInHierarchy;

        /// <summary>
        /// True while a row is being moved or the edit popup is up on an open window, which tells
        /// callers that EndTopOverlay has something to close.
        /// </summary>
        internal static bool HasOverlay
        {
            get { return _instance != null && (_instance._grabbed != null || _instance._scaleRow != null) && IsOpen; }
        }

        /// <summary>
        /// Closes one layer per call: the edit popup first, and only if none is open, the row grab.
        /// Two calls are needed when a caller wants both gone.
        /// </summary>
        internal static void EndTopOverlay()
        {
            if (_instance == null)
                return;
            if (_instance._scaleRow != null)
            {
                _instance.CloseScale();
                return;
            }
            _instance.EndGrab();
        }

        internal static void CloseWithPass()
        {
            if (IsOpen)
                _instance.Hide();
        }

        /// <summary>
        /// CloseWithPass on the apocalypse window runs first, so the two windows are not open
        /// together. When the loaded text has changed, the old window is destroyed and built again
        /// so that labels created in Build show the new text.
        /// </summary>
        internal static void Show(BoardingPass pass)
        {
            FinalAscentApoWindow.CloseWithPass();
            if (_instance != null && FinalAscentText.Changed())
            {
                FinalAscentText.Load();
                Object.Destroy(_instance.gameObject);
                _instance = null;
            }
            if (_instance == null)
            {
                // The window is parented to the nearest canvas above the pass, or to the pass
                // itself when there is none, so it is drawn in the pass's UI space.
                var canvas = pass.GetComponentInParent<Canvas>();
                var go = new GameObject("FA_SetupWindow");
                go.transform.SetParent(canvas != null ? canvas.transform : pass.transform, false);
                _instance = go.AddComponent<FinalAscentSetupWindow>();
                _instance._pass = pass;
                _instance.Build();
            }
            // The pass is stored on every call, since a reused window can be opened from a
            // different boarding pass than the one it was built with.
            _instance._pass = pass;
            // SetKind must come before Fill, because Fill ends in SyncEnabled, which reads
            // FinalAscentSetup.ChainOn to pick the classic or the builder part.
            _instance.SetKind(FinalAscentMode.IsBuilder(pass));
            _instance.Fill();
            _instance._root.SetActive(true);
            // Reopens the tab last used by this kind of window; each kind remembers its own tab.
            _instance.ShowTab(_instance._builder ? _instance._builderTab : _instance._classicTab);
            // As the last sibling it is drawn above the canvas's other windows, also when reopened.
            _instance.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Switches the window between classic and builder mode. The mode is mirrored into
        /// FinalAscentSetup.ChainOn, and a change marks the chain dirty so that Hide saves it. The
        /// daily tab is hidden in builder mode and the two remaining tabs are moved to -160 and
        /// +160. In classic mode they stand at 0 and 320 around the daily tab, which Build put at
        /// -320.
        /// </summary>
        private void SetKind(bool builder)
        {
            _builder = builder;
            if (FinalAscentSetup.ChainOn != builder)
            {
                FinalAscentSetup.ChainOn = builder;
                _chainDirty = true;
            }
            _tabDaily.gameObject.SetActive(!builder);
            // Height / 2 - 62 = 388, the same row Build uses for the tabs (top - 62).
            float tabY = Height / 2f - 62f;
            FinalAscentUiKit.Rect(_tabSetup.gameObject).anchoredPosition = new Vector2(builder ? -160f : 0f, tabY);
            FinalAscentUiKit.Rect(_tabMaps.gameObject).anchoredPosition = new Vector2(builder ? 160f : 320f, tabY);
            // The maps page is told the mode as well, since it is built once and shared by both
            // kinds of window.
            _maps.Builder = builder;
        }

        private BoardingPass _pass;
        private GameObject _root;
        private TMP_InputField _seed;
        private Toggle _randomSeed;
        private Toggle _randomVariants;
        private bool _builder;
        private TextMeshProUGUI _title;
        private GameObject _classicPart;
        private GameObject _chainPart;
        private RectTransform _chainContent;
        private FinalAscentChainScroll _chainScroll;
        private GameObject _peakRow;
        private Button _add;
        private TextMeshProUGUI _estimate;
        private TextMeshProUGUI _code;
        private Button _copy;
        private Button _paste;
        // The current problem key of the chain and the row it points at; null when the chain is fine.
        private string _chainProblem;
        /// <summary>
        /// Row index of the current problem, or -1; ReasonText and RefreshChain use it to name and
        /// tint the offending row.
        /// </summary>
        private int _chainProblemAt = -1;
        /// <summary>
        /// Frame on which a row was grabbed. A confirm press seen on that same frame is the one
        /// that grabbed the row, so PollGrab does not let it drop the row again.
        /// </summary>
        private int _grabFrame = -1;
        /// <summary>
        /// Frame on which a confirm press let go of a row. ToggleGrab ignores a click for that same
        /// row on that frame, so the release does not grab it again.
        /// </summary>
        private int _confirmEndFrame = -1;
        private TextMeshProUGUI _warning;
        /// <summary>
        /// The row whose biome caption was tinted as the problem on the last refresh. A quick
        /// refresh repaints it too, so the tint is removed once the problem moves elsewhere.
        /// </summary>
        private FinalAscentSetupWindow.ChainRow _culprit;
        // A short note over the warning line after a copy or paste.
        private string _codeNote;
        /// <summary>
        /// Whether the note is an error, which keeps the warning line in the accent colour instead
        /// of plain ink.
        /// </summary>
        private bool _codeNoteBad;
        /// <summary>
        /// Unscaled time at which Update drops the note and redraws the warning line.
        /// </summary>
        private float _codeNoteUntil;
        // Whether the chain changed since it was last saved.
        private static bool _chainDirty;
        /// <summary>
        /// The row being moved by keys or wheel, or null. _lastGrabbed keeps the last one after
        /// release for the same-frame regrab guard.
        /// </summary>
        private FinalAscentSetupWindow.ChainRow _grabbed;
        private FinalAscentSetupWindow.ChainRow _lastGrabbed;
        /// <summary>
        /// Direction held when the last step was taken, and the time the next repeat step is due;
        /// together they give the first step at once and the repeats after RepeatAfter.
        /// </summary>
        private int _heldDir;
        private float _repeatAt;
        /// <summary>
        /// Unspent mouse wheel movement, in steps. PollGrab turns each whole step into a move and
        /// keeps the rest within -1 to 1.
        /// </summary>
        private float _wheel;
        // Whether the rows are still easing to their places.
        private bool _gliding;
        /// <summary>
        /// Whether the duplicate buttons were usable on the last refresh. Null before the first
        /// refresh, so the first comparison always counts as a change.
        /// </summary>
        private bool? _dupeRoom;
        /// <summary>
        /// Colour of the custom difficulty entry and its pencil buttons; Build replaces it with the
        /// pass's custom colour when that colour has a non-zero alpha.
        /// </summary>
        private Color _custom = new Color(0.55f, 0.32f, 0.85f, 1f);
        /// <summary>
        /// _drops, _dropLabels, _heads and _shown are parallel lists with one entry per catalogue
        /// biome shown on the classic page. _heads holds null where a biome has no mod biomes to
        /// swap in.
        /// </summary>
        private readonly List<TMP_Dropdown> _drops = new List<TMP_Dropdown>();
        private readonly List<TMP_Text> _dropLabels = new List<TMP_Text>();
        private readonly List<TMP_Dropdown> _heads = new List<TMP_Dropdown>();
        private readonly List<FinalAscentSetup.BiomeVariants> _shown = new List<FinalAscentSetup.BiomeVariants>();
        private readonly List<FinalAscentSetupWindow.ChainRow> _rows = new List<FinalAscentSetupWindow.ChainRow>();
        /// <summary>
        /// The entries of every builder row's biome dropdown, in option order. A dropdown value
        /// indexes this list, so it is rebuilt by RefreshChain before any row is refilled.
        /// </summary>
        private List<FinalAscentSetupWindow.RowPick> _picks = new List<FinalAscentSetupWindow.RowPick>();
        /// <summary>
        /// Every difficulty dropdown on the classic, builder, maps and daily pages. ShowGrade keeps
        /// them all showing the same choice.
        /// </summary>
        private readonly List<TMP_Dropdown> _grades = new List<TMP_Dropdown>();
        /// <summary>
        /// The dropdowns that carry the extra custom entry after the highest grade.
        /// </summary>
        private readonly HashSet<TMP_Dropdown> _withCustom = new HashSet<TMP_Dropdown>();
        private readonly List<Button> _pens = new List<Button>();
        /// <summary>
        /// The input system's "Navigate" action, looked up on first use; keyboard keys are read
        /// directly while it cannot be found.
        /// </summary>
        private InputAction _navigate;
        // The step buttons of the edit popup and their labels.
        private readonly List<Button> _notchButtons = new List<Button>();

        /// <summary>
        /// Labels of the popup's step buttons, kept at the same indices as _notchButtons.
        /// </summary>
        private readonly List<TextMeshProUGUI> _notchTexts = new List<TextMeshProUGUI>();

        /// <summary>
        /// The size steps graded for the row in the popup. Only the first _notches.Count buttons
        /// are used; the others are hidden.
        /// </summary>
        private readonly List<FinalAscentSetupWindow.Notch> _notches = new List<FinalAscentSetupWindow.Notch>();

        // The row being edited and the edited copy of its block.
        private FinalAscentSetupWindow.ChainRow _scaleRow;
        /// <summary>
        /// _draft is changed freely while the popup is open and is written into the chain only by
        /// ApplyEdit; closing the popup any other way drops it.
        /// </summary>
        private ChainBlock _draft;
        /// <summary>
        /// Directions held when the popup opened or last acted. Size steps repeat while a key is
        /// held; form steps happen only when a key is first pressed.
        /// </summary>
        private int _scaleHeld;
        /// <summary>
        /// Frames on which the popup opened and on which a confirm press closed it. The first keeps
        /// the opening click from closing or applying at once; the second keeps the closing click
        /// from reopening it.
        /// </summary>
        private int _scaleOpenFrame = -1;
        private int _scaleCloseFrame = -1;
        private float _scaleRepeatAt;
        private int _formHeld;
        private FinalAscentSetupWindow.ChainRow _lastScaleRow;
        // Key repeat: first step at once, then repeating after a short delay.
        private const float RepeatAfter = 0.38f;

        private const float RepeatEvery = 0.075f;

        /// <summary>
        /// Full-screen dimmer under the popup; it catches clicks so controls behind the popup
        /// cannot be used.
        /// </summary>
        private GameObject _backdrop;

        private GameObject _card;
        /// <summary>
        /// Dimmer laid over the card itself, shown together with the backdrop while the popup is
        /// open.
        /// </summary>
        private GameObject _cardDim;
        private GameObject _panel;
        private RectTransform _panelRect;

        private TextMeshProUGUI _popupTitle;
        private TextMeshProUGUI _popupInfo;
        private TextMeshProUGUI _axisLabel;
        private TextMeshProUGUI _noSize;

        private Button _formUp;

        private Button _formDown;

        private Button _formFlat;

        private TextMeshProUGUI _formLabel;

        // The glide's speed toward the places the rows stand at.
        private const float GlideSpeed = 16f;

        private GameObject _setupPage;
        private FinalAscentMapsPage _maps;
        private FinalAscentDailyPage _daily;
        private Button _tabSetup;
        private Button _tabDaily;
        private Button _tabMaps;
        // The last open tab of each kind of window.
        private int _tab = 1;
        private int _builderTab;
        private int _classicTab = 1;
        /// <summary>
        /// Whether the start button is currently tinted as unranked, and the next time Update may
        /// check this again.
        /// </summary>
        private bool _red;
        private float _redAt;
        private Button _start;
        private TextMeshProUGUI _startLabel;
        private TextMeshProUGUI _status;

        private static readonly Color Amber = new Color(0.82f, 0.56f, 0.04f, 1f);

        /// <summary>
        /// The ten selectable biome kinds, in the order they follow the Random entry in the
        /// builder's dropdown. AnyKindOpen walks the same list.
        /// </summary>
        private static readonly ChainKind[] RowKinds =
        {
            ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa,
            ChainKind.Caldera, ChainKind.Kiln, ChainKind.Gloom, ChainKind.Citadel, ChainKind.Nadir
        };

        /// <summary>
        /// Breakdown of the climb, descent and length lines, written by Extents each time the
        /// estimate is rebuilt and read by the estimate's tooltip. It is empty when there is only
        /// one part.
        /// </summary>
        private static string _extentTip = "";

        // ---------------------------------------------------------------- per-frame behaviour

        private void Update()
        {
            // Key and click polling for the grab and for the popup runs before the glide, so a
            // step taken this frame already starts easing on this frame.
            PollGrab();
            PollScale();
            GlideRows();
            // A copy or paste note lasts four seconds; when it runs out, the warning line falls
            // back to its normal text.
            if (_codeNote != null && Time.unscaledTime >= _codeNoteUntil)
            {
                _codeNote = null;
                ApplyWarning();
            }
            // The unranked tint below is checked at most twice a second.
            if (_start == null || Time.unscaledTime < _redAt)
                return;
            _redAt = Time.unscaledTime + 0.5f;
            // Only the daily tab can be unranked, when the allow list is out of date or reports
            // issues; every other tab keeps the blue button.
            bool unranked = _tab == TabDaily && (FinalAscentAllowList.Outdated || FinalAscentAllowList.Issues().Count > 0);
            if (unranked != _red)
            {
                _red = unranked;
                _start.image.color = unranked ? FinalAscentModsWindow.Unranked : FinalAscentUiKit.Blue;
            }
        }

        /// <summary>
        /// Strips the fixed "biome." prefix from a catalogue key, so "biome.X" gives "X". The
        /// prefix length is removed without checking that the key really starts with it.
        /// </summary>
        private static string StageOf(FinalAscentSetup.BiomeVariants biome)
        {
            return biome.Key.Substring("biome.".Length);
        }

        // ---------------------------------------------------------------- building

        private void Hide()
        {
            // Any grab or popup is dropped without repainting the warning line, since the whole
            // window is about to be hidden. The chain is saved only when something changed since
            // the last save.
            EndGrab(true);
            CloseScale(false);
            if (_chainDirty)
            {
                FinalAscentSetupMemory.Save();
                _chainDirty = false;
            }
            if (_root != null)
                _root.SetActive(false);
        }

        /// <summary>
        /// Creates every node of the window once: the root and shade, then a card with bands,
        /// title, tabs and theme switch. Inside the card come three stretched pages, a footer with
        /// start, cancel, warning and status, and an outline. The setup page holds the seed
        /// controls, the classic variant part and the builder part. The maps and daily pages start
        /// hidden; ShowTab later switches between all three pages.
        /// </summary>
        private void Build()
        {
            FinalAscentUiKit.Sample(_pass);
            // The pass's custom colour wins over the purple default when its alpha is above zero.
            if (_pass != null && _pass.customColor.a > 0f)
                _custom = _pass.customColor;
            _root = FinalAscentUiKit.Node("Window", transform);
            FinalAscentUiKit.Stretch(_root, 0f, 0f, 0f, 0f);
            var shade = FinalAscentUiKit.Node("Shade", _root.transform);
            FinalAscentUiKit.Stretch(shade, 0f, 0f, 0f, 0f);
            FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.78f), null);
            var card = FinalAscentUiKit.Node("Card", _root.transform);
            FinalAscentUiKit.Place(card, 0f, 0f, Width, Height);
            FinalAscentUiKit.Box(card, FinalAscentUiKit.Card, FinalAscentUiKit.CardSprite);
            Transform parent = card.transform;
            _card = card;
            // All positions below are card-local, so top = 450 is the card's upper edge and -top
            // its lower one.
            float top = Height / 2f;

            var bandTop = FinalAscentUiKit.Node("BandTop", parent);
            FinalAscentUiKit.Place(bandTop, 0f, top - 62f, Width, 124f);
            FinalAscentUiKit.Box(bandTop, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);
            var bandBottom = FinalAscentUiKit.Node("BandBottom", parent);
            FinalAscentUiKit.Place(bandBottom, 0f, -top + 40f, Width, 80f);
            FinalAscentUiKit.Box(bandBottom, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);

            _title = FinalAscentUiKit.Label(parent, FinalAscentText.Get("window.title"), 80f, TextAlignmentOptions.Center, FinalAscentUiKit.Accent);
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            FinalAscentUiKit.Place(_title.gameObject, 0f, top - 176f, 1380f, 84f);
            var rule = FinalAscentUiKit.Node("Rule", parent);
            FinalAscentUiKit.Place(rule, 0f, top - 228f, 1380f, 3f);
            FinalAscentUiKit.Box(rule, FinalAscentUiKit.Rule, null);
            // Left content edge: -780 + 90 = -690.
            float left = -Width / 2f + Margin;

            // Tabs start at -320 (daily), 0 (setup) and 320 (maps), the classic layout; SetKind
            // moves setup and maps for the builder.
            _tabSetup = FinalAscentMapsPage.IconButton(parent, 0f, top - 62f, 300f, 66f, FinalAscentGlyphs.Gear(), FinalAscentText.Get("tab.setup"), FinalAscentUiKit.Card, FinalAscentUiKit.Blue);
            _tabSetup.onClick.AddListener(() => ShowTab(TabSetup));
            // The setup tab's tooltip is chosen when it is shown, so it follows the current mode
            // without rebuilding.
            FinalAscentTip.Attach(_tabSetup.gameObject, () => FinalAscentTipBox.Lookup(_builder ? "tip.fa.builder" : "tip.tab.setup"));
            _tabDaily = FinalAscentMapsPage.IconButton(parent, -320f, top - 62f, 300f, 66f, FinalAscentGlyphs.Calendar(), FinalAscentText.Get("tab.daily"), FinalAscentUiKit.Card, FinalAscentUiKit.Blue);
            _tabDaily.onClick.AddListener(() => ShowTab(TabDaily));
            FinalAscentTip.Attach(_tabDaily.gameObject, "tip.tab.daily");
            _tabMaps = FinalAscentMapsPage.IconButton(parent, 320f, top - 62f, 300f, 66f, FinalAscentGlyphs.Map(), FinalAscentText.Get("tab.maps"), FinalAscentUiKit.Card, FinalAscentUiKit.Blue);
            _tabMaps.onClick.AddListener(() => ShowTab(TabMaps));
            FinalAscentTip.Attach(_tabMaps.gameObject, "tip.tab.maps");
            FinalAscentTheme.Switch(parent, 710f, top - 62f, 62f, new Color(1f, 1f, 1f, 0.16f), Color.white);

            // From here, seed controls, the classic part and the builder part go under the setup
            // page, so hiding that page hides them all.
            Transform cardRoot = parent;
            _setupPage = FinalAscentUiKit.Node("SetupPage", cardRoot);
            FinalAscentUiKit.Stretch(_setupPage, 0f, 0f, 0f, 0f);
            parent = _setupPage.transform;
            var mapsPage = FinalAscentUiKit.Node("MapsPage", cardRoot);
            FinalAscentUiKit.Stretch(mapsPage, 0f, 0f, 0f, 0f);
            mapsPage.SetActive(false);
            var dailyPage = FinalAscentUiKit.Node("DailyPage", cardRoot);
            FinalAscentUiKit.Stretch(dailyPage, 0f, 0f, 0f, 0f);
            dailyPage.SetActive(false);

            var seedLabel = FinalAscentUiKit.Label(parent, FinalAscentText.Get("seed.label"), 38f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(seedLabel.gameObject, left + 66f, top - 290f, 140f, 44f);
            FinalAscentTip.Attach(seedLabel.gameObject, "tip.fa.seed");
            _seed = FinalAscentUiKit.Input(parent, left + 340f, top - 290f, 360f, 62f);
            FinalAscentTip.Attach(_seed.gameObject, "tip.fa.seed");
            _randomSeed = FinalAscentUiKit.Check(parent, left + 340f, top - 364f, 360f, 48f, FinalAscentText.Get("seed.random"), 34f, null);
            // Each toggle calls SyncEnabled, which greys the seed field or the variant pickers to
            // match.
            _randomSeed.onValueChanged.AddListener(on => SyncEnabled());
            FinalAscentTip.Attach(_randomSeed.gameObject, "tip.fa.seed.random");
            _randomVariants = FinalAscentUiKit.Check(parent, left + 400f, top - 430f, 480f, 48f, FinalAscentText.Get("variants.random"), 34f, null);
            _randomVariants.onValueChanged.AddListener(on => SyncEnabled());
            FinalAscentTip.Attach(_randomVariants.gameObject, "tip.fa.variants.random");

            _classicPart = FinalAscentUiKit.Node("Classic", parent);
            FinalAscentUiKit.Stretch(_classicPart, 0f, 0f, 0f, 0f);
            Transform classic = _classicPart.transform;
            var heading = FinalAscentUiKit.Label(classic, FinalAscentText.Get("variants.heading"), 36f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(heading.gameObject, left + 200f, top - 506f, 440f, 42f);
            FinalAscentTip.Attach(heading.gameObject, "tip.fa.variants");
            var rule2 = FinalAscentUiKit.Node("Rule2", classic);
            FinalAscentUiKit.Place(rule2, 0f, top - 534f, 1380f, 3f);
            FinalAscentUiKit.Box(rule2, FinalAscentUiKit.Rule, null);

            // Biomes whose kind is None get no column. The remaining ones share 1380 units evenly:
            // with 6 biomes each slot is 230 wide and the first centre is -690 + 115 = -575.
            // Mathf.Max(1, count) keeps the division defined when there are none.
            var shown = new List<FinalAscentSetup.BiomeVariants>();
            foreach (var biome in FinalAscentSetup.Catalogue)
                if (biome.Kind != FinalAscentSetup.Kind.None)
                    shown.Add(biome);
            int count = shown.Count;
            float span = 1380f;
            float slot = span / Mathf.Max(1, count);
            float first = -span * 0.5f + slot * 0.5f;
            for (int s = 0; s < count; s++)
            {
                var biome = shown[s];
                float x = first + s * slot;
                string stage = StageOf(biome);
                // Head returns null when no mod biome can replace this stage; the heading is then
                // a plain centred label instead of a dropdown.
                TMP_Dropdown head = Head(classic, biome, stage, x, top - 584f, slot - 18f);
                TMP_Text label = head != null
                    ? head.captionText
                    : FinalAscentUiKit.Label(classic, FinalAscentText.Get(biome.Key), 32f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
                if (head == null)
                    FinalAscentUiKit.Place(label.gameObject, x, top - 586f, slot - 14f, 40f);
                _dropLabels.Add(label);
                _heads.Add(head);
                var drop = FinalAscentUiKit.Drop(classic, x, top - 640f, slot - 18f, 54f);
                // Option 0 is random and option v + 1 is the biome's variant v, the layout Fill
                // and Remember rely on.
                var options = new List<string> { FinalAscentText.Get("pick.random") };
                for (int v = 0; v < biome.Names.Length; v++)
                    options.Add(FinalAscentText.VariantLabel(biome, v));
                drop.ClearOptions();
                drop.AddOptions(options);
                string biomeName = FinalAscentText.Get(biome.Key);
                FinalAscentTip.Attach(drop.gameObject, () => Named(FinalAscentTipBox.Lookup("tip.fa.variant"), biomeName));
                if (head == null)
                    FinalAscentTip.Attach(label.gameObject, () => Named(FinalAscentTipBox.Lookup("tip.fa.variant"), biomeName));
                // Option tips follow the same layout: index 0 is random, index i is variant i - 1,
                // and anything past the names gets no tip.
                FinalAscentTipBox.Options(drop, i => i == 0
                    ? FinalAscentTipBox.Lookup("tip.fa.variant.random")
                    : i - 1 < biome.Names.Length
                        ? FinalAscentTipBox.Lookup("tip." + FinalAscentText.VariantKey(biome, biome.Names[i - 1]))
                        : "");
                drop.value = 0;
                drop.RefreshShownValue();
                var remembered = biome;
                // The listener writes the choice into FinalAscentSetup straight away, without
                // waiting for the start button.
                drop.onValueChanged.AddListener(chosen => Remember(remembered, chosen));
                _drops.Add(drop);
                _shown.Add(biome);
            }

            var ascentLabel = FinalAscentUiKit.Label(classic, FinalAscentText.Get("ascent.title"), 32f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
            // gradeX = 780 - 90 - 130 = 560, near the card's right edge.
            float gradeX = Width / 2f - Margin - 130f;
            FinalAscentUiKit.Place(ascentLabel.gameObject, gradeX, top - 380f, 260f, 40f);
            FinalAscentTip.Attach(ascentLabel.gameObject, "tip.fa.ascent");
            // The classic page's difficulty picker puts its pencil on the left (penSide -1); the
            // other pages put it on the right.
            Grades(classic, gradeX, top - 434f, 260f, true, -1f);
            BuildChain(parent, left, top, 260f);

            // One start button serves all tabs: on maps it plays the selected map, on daily it
            // starts the daily run (first asking about the apocalypse when that is wanted), and on
            // setup it calls Launch.
            _start = FinalAscentUiKit.Push(cardRoot, 550f, -top + 130f, 280f, 76f, FinalAscentText.Get("button.start"), FinalAscentUiKit.Blue, Color.white, 38f);
            _startLabel = _start.GetComponentInChildren<TextMeshProUGUI>();
            _start.onClick.AddListener(() =>
            {
                if (_tab == TabMaps)
                {
                    _maps.Play();
                    return;
                }
                if (_tab == TabDaily)
                {
                    if (FinalAscentApocalypse.Wanted)
                    {
                        FinalAscentModsWindow.AskApocalypse(LaunchDailyApocalypse, StartDaily);
                        return;
                    }
                    StartDaily();
                    return;
                }
                Launch();
            });
            FinalAscentTip.Attach(_start.gameObject, () =>
            {
                // On the setup tab a blocked chain explains itself in the start button's tooltip,
                // using the same text as the warning line.
                if (_tab == TabSetup && ChainBlocked)
                    return ReasonText();
                string key;
                if (_tab == TabDaily)
                    key = _red
                        ? (FinalAscentAllowList.Outdated ? "tip.daily.start.outdated" : "tip.daily.start.unranked")
                        : FinalAscentApocalypse.Wanted ? "tip.daily.start.apocalypse"
                        : FinalAscentCustomRun.Chosen ? "tip.daily.start.custom"
                        : "tip.daily.start";
                else
                    key = _tab == TabSetup ? "tip.fa.start" : "tip.maps.play";
                return FinalAscentTipBox.Lookup(key);
            });

            // Warning and status share the footer area; ShowTab shows the warning only on the
            // setup tab and the status only on the maps tab.
            _warning = FinalAscentUiKit.Label(cardRoot, FinalAscentText.Get("warning.load"), 28f, TextAlignmentOptions.Left, FinalAscentUiKit.Accent);
            FinalAscentUiKit.Place(_warning.gameObject, left + 380f, -top + 130f, 760f, 84f);
            _status = FinalAscentUiKit.Label(cardRoot, "", 26f, TextAlignmentOptions.Left, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Place(_status.gameObject, left + 540f, -top + 130f, 500f, 84f);
            _status.gameObject.SetActive(false);

            _maps = mapsPage.AddComponent<FinalAscentMapsPage>();
            // The maps page writes its messages into the shared status label.
            _maps.Build(this, _status, top);
            var mapsAscent = FinalAscentUiKit.Label(mapsPage.transform, FinalAscentText.Get("ascent.title"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(mapsAscent.gameObject, left + 130f, -top + 184f, 260f, 30f);
            FinalAscentTip.Attach(mapsAscent.gameObject, "tip.fa.ascent");
            Grades(mapsPage.transform, left + 130f, -top + 130f, 260f, true, 1f);

            _daily = dailyPage.AddComponent<FinalAscentDailyPage>();
            _daily.Build(top);
            var dailyAscent = FinalAscentUiKit.Label(dailyPage.transform, FinalAscentText.Get("ascent.title"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(dailyAscent.gameObject, left + 130f, -top + 184f, 260f, 30f);
            FinalAscentTip.Attach(dailyAscent.gameObject, "tip.fa.ascent");
            Grades(dailyPage.transform, left + 130f, -top + 130f, 260f, true, 1f);

            var cancel = FinalAscentUiKit.Push(cardRoot, 250f, -top + 130f, 260f, 76f, FinalAscentText.Get("button.cancel"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 38f);
            cancel.onClick.AddListener(Hide);
            FinalAscentTip.Attach(cancel.gameObject, "tip.fa.cancel");
            // The outline and the accent theme are applied last, after every node they may touch
            // exists under the root.
            FinalAscentUiKit.Outline(_root.transform, Width, Height);
            FinalAscentAccent.Theme(_root.transform);
        }

        /// <summary>
        /// Builds one difficulty dropdown with entries for grades -1 through HighestOffered, so the
        /// entry index is grade + 1, plus a coloured custom entry when asked. A choice of the
        /// custom entry sets FinalAscentCustomRun.Chosen and leaves FinalAscentDifficulty.Chosen as
        /// it was. Any other entry clears Chosen and stores index - 1. ShowGrade then brings every
        /// other grade dropdown into line.
        /// </summary>
        private void Grades(Transform parent, float x, float y, float width, bool custom, float penSide)
        {
            var drop = FinalAscentUiKit.Drop(parent, x, y, width, 54f);
            var options = new List<string>();
            int highest = FinalAscentMode.HighestOffered();
            for (int ascent = -1; ascent <= highest; ascent++)
                options.Add(FinalAscentDifficulty.TitleOf(ascent));
            if (custom)
            {
                options.Add("<color=#" + ColorUtility.ToHtmlStringRGB(_custom) + ">" + FinalAscentText.Get("ascent.custom") + "</color>");
                _withCustom.Add(drop);
            }
            // The grades run from -1, so the custom entry follows the highest grade's index.
            int customIndex = highest + 2;
            drop.ClearOptions();
            drop.AddOptions(options);
            FinalAscentTip.Attach(drop.gameObject, "tip.fa.ascent");
            // Entry i maps back to grade i - 1 for its tip, except the custom index.
            FinalAscentTipBox.Options(drop, i => i == customIndex ? FinalAscentTipBox.Lookup("tip.ascent.custom") : GradeTip(i - 1));
            drop.onValueChanged.AddListener(picked =>
            {
                if (custom && picked == customIndex)
                {
                    FinalAscentCustomRun.Chosen = true;
                }
                else
                {
                    FinalAscentCustomRun.Chosen = false;
                    FinalAscentDifficulty.Chosen = picked - 1;
                }
                ShowGrade();
            });
            _grades.Add(drop);
            if (custom)
            {
                // The pencil stands beside the dropdown on the side given by penSide; for a 260
                // wide dropdown its centre is 130 + 40 = 170 from the dropdown's centre.
                var pen = FinalAscentMapsPage.IconButton(parent, x + penSide * (width * 0.5f + 40f), y, 58f, 54f,
                    FinalAscentApocalypsePanel.Pencil() ?? FinalAscentGlyphs.Pen(), null, _custom, Color.white);
                pen.onClick.AddListener(EditCustom);
                FinalAscentTip.Attach(pen.gameObject, "tip.fa.customize");
                _pens.Add(pen);
            }
            // Run once at creation so a new dropdown shows the current grade and the pencils'
            // visibility matches it.
            ShowGrade();
        }

        /// <summary>
        /// Opens the pass's custom options window. The seed and random toggles are first stored in
        /// FinalAscentSetup so they are not lost while another window is in front. The entered seed
        /// is kept only when it parses as a positive integer; otherwise the stored seed stays.
        /// </summary>
        private void EditCustom()
        {
            if (_pass == null || _pass.customOptionsWindow == null)
                return;
            FinalAscentSetup.RandomSeed = _randomSeed.isOn;
            FinalAscentSetup.RandomVariants = _randomVariants.isOn;
            if (int.TryParse(_seed.text, out int seed) && seed > 0)
                FinalAscentSetup.ChosenSeed = seed;
            FinalAscentCustomRun.Editing = true;
            _pass.OpenCustom();
        }

        /// <summary>
        /// Sets every difficulty dropdown to the current choice. Dropdowns with the custom entry
        /// show it when a custom run is chosen, and the rest show the grade. SetValueWithoutNotify
        /// keeps this from calling the change listeners again, and the pencils show only while a
        /// custom run is chosen.
        /// </summary>
        private void ShowGrade()
        {
            int chosen = FinalAscentDifficulty.Chosen + 1;
            int customIndex = FinalAscentMode.HighestOffered() + 2;
            foreach (var drop in _grades)
            {
                int value = FinalAscentCustomRun.Chosen && _withCustom.Contains(drop) ? customIndex : chosen;
                if (drop.value != value)
                {
                    drop.SetValueWithoutNotify(value);
                    drop.RefreshShownValue();
                }
            }
            foreach (var pen in _pens)
                pen.gameObject.SetActive(FinalAscentCustomRun.Chosen);
        }

        /// <summary>
        /// Puts a name into the "{0}" slot of a tip; a missing or empty tip gives "" instead of a
        /// bare name.
        /// </summary>
        private static string Named(string text, string what)
        {
            return string.IsNullOrEmpty(text) ? "" : text.Replace("{0}", what);
        }

        /// <summary>
        /// Tip key by grade: -1 or lower is the tenderfoot tip, 0 the peak tip and n
        /// "tip.ascent.n". When no such tip text exists, the extra grade's own description from
        /// FinalAscentDifficulty is used if it has one.
        /// </summary>
        private static string GradeTip(int ascent)
        {
            string tip = FinalAscentTipBox.Lookup(ascent <= -1 ? "tip.ascent.tenderfoot" : ascent == 0 ? "tip.ascent.peak" : "tip.ascent." + ascent);
            if (string.IsNullOrEmpty(tip) && FinalAscentDifficulty.Extra(ascent, out string title, out string text))
                return text ?? "";
            return tip;
        }

        // ---------------------------------------------------------------- behaviour

        private void ShowTab(int tab)
        {
            // Moving rows and the edit popup belong to the setup page, so they are closed before
            // any tab change.
            EndGrab(true);
            CloseScale(false);
            // A builder window has no daily tab.
            if (_builder && tab == TabDaily)
                tab = TabSetup;
            // The tab is remembered for the current kind of window only, so classic and builder
            // each reopen on their own last tab.
            _tab = tab;
            if (_builder)
                _builderTab = tab;
            else
                _classicTab = tab;
            // The grade dropdowns on the new page are brought up to date before it is shown.
            ShowGrade();
            _setupPage.SetActive(tab == TabSetup);
            _daily.gameObject.SetActive(tab == TabDaily);
            _maps.gameObject.SetActive(tab == TabMaps);
            _warning.gameObject.SetActive(tab == TabSetup);
            _status.gameObject.SetActive(tab == TabMaps);
            PaintTab(_tabSetup, tab == TabSetup);
            PaintTab(_tabDaily, tab == TabDaily);
            PaintTab(_tabMaps, tab == TabMaps);
            PaintHeader();
            // The daily tab uses the calm accent.
            FinalAscentAccent.Calm(_root.transform, tab == TabDaily);
            // Opening the maps tab clears any earlier status text before the page opens; the daily
            // page is opened each time it is shown.
            if (tab == TabMaps)
            {
                _status.text = "";
                _maps.Open();
            }
            else if (tab == TabDaily)
            {
                _daily.Open();
            }
            // The same control now answers for another tab.
            FooterChanged();
        }

        /// <summary>
        /// An active tab gets the card colour behind blue ink; an inactive one a faint white
        /// background behind white ink. Every child graphic except the button's own background
        /// takes the ink.
        /// </summary>
        private static void PaintTab(Button tab, bool active)
        {
            Color ink = active ? FinalAscentUiKit.Blue : Color.white;
            tab.targetGraphic.color = active ? FinalAscentUiKit.Card : new Color(1f, 1f, 1f, 0.16f);
            foreach (var graphic in tab.GetComponentsInChildren<Graphic>(true))
                if (graphic != tab.targetGraphic)
                    graphic.color = ink;
        }

        // The start button's label and state follow the open tab.
        internal void FooterChanged()
        {
            // Runs before the footer exists during Build, so it returns early until _start and
            // _maps are set.
            if (_start == null || _maps == null)
                return;
            _startLabel.text = FinalAscentText.Get(_tab == TabSetup ? "button.start" : "maps.play");
            // Maps enables the button from the page's CanPlay, setup only while the chain is not
            // blocked, and daily always.
            _start.interactable = _tab == TabMaps ? _maps.CanPlay : (_tab != TabSetup || !ChainBlocked);
        }

        // The chosen values into the window's controls.
        private void Fill()
        {
            // Copies the stored choices into the controls without going through their listeners,
            // then runs one SyncEnabled to match greying and the builder list.
            _randomSeed.isOn = FinalAscentSetup.RandomSeed;
            _randomVariants.isOn = FinalAscentSetup.RandomVariants;
            _seed.text = FinalAscentSetup.ChosenSeed.ToString();
            for (int i = 0; i < _drops.Count; i++)
            {
                var biome = _shown[i];
                string pick = FinalAscentSetup.PickOf(biome);
                // Option 0 is "random", the variants follow in their catalogue order.
                int chosen = 0;
                for (int v = 0; v < biome.Names.Length; v++)
                    if (biome.Names[v] == pick)
                    {
                        chosen = v + 1;
                        break;
                    }
                _drops[i].SetValueWithoutNotify(chosen);
                _drops[i].RefreshShownValue();
            }
            SyncEnabled();
            _chainScroll.Jump(0f);
        }

        /// <summary>
        /// The shared refresh after any change that affects what can be edited. Open overlays are
        /// closed without repainting, since ApplyWarning runs at the end anyway. The classic or
        /// builder part is chosen from ChainOn. The seed field and variant pickers are greyed, and
        /// biome headings are set from the current swaps. In builder mode the rows are rebuilt,
        /// then the warning line, footer and accent follow.
        /// </summary>
        private void SyncEnabled()
        {
            EndGrab(false);
            CloseScale(false);
            bool chain = FinalAscentSetup.ChainOn;
            if (_classicPart != null && _chainPart != null)
            {
                _classicPart.SetActive(!chain);
                _chainPart.SetActive(chain);
            }
            bool manual = !_randomSeed.isOn;
            _seed.interactable = manual;
            _seed.image.color = manual ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
            _seed.textComponent.color = manual ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
            // The biome pickers grey out while everything rolls anyway.
            bool picking = !_randomVariants.isOn;
            // Picks are normalized before any stage's swap is looked up below.
            FinalAscentModBiomes.Normalize(FinalAscentSetup.Picks);
            for (int i = 0; i < _drops.Count; i++)
            {
                string stage = StageOf(_shown[i]);
                TfaBiome pick = FinalAscentModBiomes.Find(FinalAscentSetup.SwapOf(stage));
                // A variant picker stays usable only while variants are chosen by hand and no mod
                // biome replaces that stage.
                bool usable = picking && pick == null;
                _drops[i].interactable = usable;
                _drops[i].image.color = usable ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
                _drops[i].captionText.color = usable ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
                if (_heads[i] != null)
                {
                    var mods = FinalAscentModBiomes.For(stage);
                    // The heading shows the swapped mod at its index + 1, or 0 for the vanilla
                    // biome. A swap not among this stage's mods gives IndexOf -1, which also shows
                    // 0.
                    _heads[i].SetValueWithoutNotify(pick != null ? mods.IndexOf(pick) + 1 : 0);
                    _heads[i].RefreshShownValue();
                }
                else
                    _dropLabels[i].color = picking ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
            }
            // The full, non-gliding rebuild: rows snap to their places.
            if (chain)
                RefreshChain(false);
            ApplyWarning();
            FooterChanged();
            FinalAscentAccent.Refresh();
        }

        // A biome's heading as a picker between the vanilla biome and the mod biomes that replace it.
        private TMP_Dropdown Head(Transform parent, FinalAscentSetup.BiomeVariants biome, string stage, float x, float y, float w)
        {
            // With no mod biomes for the stage there is nothing to choose, and the caller falls
            // back to a plain label.
            List<TfaBiome> mods = FinalAscentModBiomes.For(stage);
            if (mods.Count == 0)
                return null;
            var drop = FinalAscentUiKit.Drop(parent, x, y, w, 46f);
            FinalAscentUiKit.Stretch(drop.captionText.gameObject, 30f, 0f, 30f, 0f);
            Shrinking(drop.captionText, 32f);
            Shrinking(drop.itemText, 26f);
            var options = new List<string> { FinalAscentText.Get(biome.Key) };
            foreach (var mod in mods)
                options.Add("<color=#" + ColorUtility.ToHtmlStringRGB(mod.Ink) + "><noparse>" + FinalAscentModBiomes.NameOf(mod) + "</noparse></color>");
            drop.ClearOptions();
            drop.AddOptions(options);
            drop.onValueChanged.AddListener(chosen =>
            {
                // Index 0 clears the stage's swap with an empty id; index n stores the id of
                // mods[n - 1]. SyncEnabled then greys or frees that stage's variant picker.
                FinalAscentSetup.SetSwap(stage, chosen <= 0 ? "" : mods[chosen - 1].Id);
                SyncEnabled();
            });
            FinalAscentTip.Attach(drop.gameObject, () => FinalAscentTipBox.Lookup("tip.fa.swap"));
            return drop;
        }

        /// <summary>
        /// Centres a label on one line and lets it shrink from the given size down to 16 so long
        /// names fit.
        /// </summary>
        private static void Shrinking(TMP_Text text, float size)
        {
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = 16f;
        }

        private void Remember(FinalAscentSetup.BiomeVariants biome, int chosen)
        {
            // Option 0 is stored as "*", meaning random; option n as the name of variant n - 1.
            FinalAscentSetup.SetPick(biome, chosen <= 0 ? "*" : biome.Names[chosen - 1]);
        }

        private void PaintHeader()
        {
            if (_title == null)
                return;
            _title.text = FinalAscentText.Get(_builder ? "builder.mode.title" : "window.title");
            _title.color = _builder ? FinalAscentUiKit.Green : FinalAscentUiKit.Accent;
        }

        /// <summary>
        /// Only a builder chain can block the start; the classic setup has no problem key.
        /// </summary>
        private bool ChainBlocked
        {
            get { return FinalAscentSetup.ChainOn && _chainProblem != null; }
        }

        // ---------------------------------------------------------------- builder chain

        private static List<FinalAscentSetupWindow.RowPick> RowPicks(IList<ChainBlock> chain)
        {
            // Builds the builder's biome options in a fixed order: Random, the ten RowKinds, then
            // each mod biome offered for the builder. A mod's kind is taken from its first
            // Replaces entry. Mods used by the chain but not in that list are appended last, so
            // every row's own choice has an entry. For those, Mod is whatever Find returns,
            // possibly null.
            var picks = new List<FinalAscentSetupWindow.RowPick> { new FinalAscentSetupWindow.RowPick { Kind = ChainKind.Random } };
            foreach (var kind in RowKinds)
                picks.Add(new FinalAscentSetupWindow.RowPick { Kind = kind });
            foreach (var mod in FinalAscentModBiomes.ForBuilder())
                picks.Add(new FinalAscentSetupWindow.RowPick
                {
                    Kind = FinalAscentModBiomes.FrameKind(mod.Replaces[0]),
                    ModId = mod.Id,
                    Mod = mod
                });
            foreach (var block in chain)
            {
                if (block.Mod != null && !picks.Exists(p => p.ModId == block.Mod))
                    picks.Add(new FinalAscentSetupWindow.RowPick
                    {
                        Kind = block.Kind,
                        ModId = block.Mod,
                        Mod = FinalAscentModBiomes.Find(block.Mod)
                    });
            }
            return picks;
        }

        /// <summary>
        /// A vanilla entry belongs to a block with no mod and the same kind; a mod entry belongs to
        /// any block with that mod id, whatever frame kind it stands on.
        /// </summary>
        private static bool IsOwn(FinalAscentSetupWindow.RowPick pick, ChainBlock head)
        {
            if (pick.ModId == null)
                return head.Mod == null && pick.Kind == head.Kind;
            return pick.ModId == head.Mod;
        }

        /// <summary>
        /// A vanilla entry (no id) has no mod tip. A mod that cannot be found is shown by its id
        /// with "?" in place of the version.
        /// </summary>
        private static string ModTip(TfaBiome mod, string id)
        {
            if (id == null)
                return "";
            string name = mod != null ? FinalAscentModBiomes.NameOf(mod) : id;
            return FinalAscentTipBox.Lookup("tip.chain.mod").Replace("{0}", name).Replace("{1}", mod != null ? mod.Version : "?");
        }

        private static string PickTitle(FinalAscentSetupWindow.RowPick pick)
        {
            return FinalAscentChain.TitleOf(pick.Kind);
        }

        /// <summary>
        /// Tip for the link bar between block index and the block after it. It is empty for an
        /// index out of range or for the last block, which has nothing after it.
        /// </summary>
        private static string LinkTip(int index)
        {
            var chain = FinalAscentSetup.Chain;
            if (index < 0 || index + 1 >= chain.Count)
                return "";
            return FinalAscentTipBox.Lookup("tip.chain.linked")
                .Replace("{0}", FinalAscentChain.TitleOf(chain[index].Kind))
                .Replace("{1}", FinalAscentChain.TitleOf(chain[index + 1].Kind));
        }

        /// <summary>
        /// Builds the builder part under the setup page. It holds a list box with a masked,
        /// vertically scrolling viewport and a bottom-anchored content rect, and a scrollbar. Rows
        /// are pooled, the edit popup is built next, and above the list come a peak label and the
        /// add button. The estimate text, share code with copy and paste, and a difficulty picker
        /// follow, and the part starts hidden.
        /// </summary>
        private void BuildChain(Transform parent, float left, float top, float hardWidth)
        {
            _chainPart = FinalAscentUiKit.Node("Builder", parent);
            FinalAscentUiKit.Stretch(_chainPart, 0f, 0f, 0f, 0f);
            Transform part = _chainPart.transform;
            var list = FinalAscentUiKit.Node("Chain", part);
            FinalAscentUiKit.Place(list, ListX, ListY, ListW, ListH);
            FinalAscentUiKit.Box(list, new Color(0f, 0f, 0f, 0.05f), null);
            Transform listRoot = list.transform;

            var viewport = FinalAscentUiKit.Node("Viewport", listRoot);
            RectTransform viewRect = FinalAscentUiKit.Place(viewport, 0f, -50f, ListW, 352f);
            viewport.AddComponent<RectMask2D>();
            FinalAscentUiKit.Box(viewport, new Color(1f, 1f, 1f, 0f), null).raycastTarget = true;
            var content = FinalAscentUiKit.Node("Content", viewport.transform);
            _chainContent = FinalAscentUiKit.Rect(content);
            // Content is anchored to the viewport's bottom with its pivot at the bottom, so row 0
            // sits lowest and later blocks stack upward toward the peak row.
            _chainContent.anchorMin = new Vector2(0f, 0f);
            _chainContent.anchorMax = new Vector2(1f, 0f);
            _chainContent.pivot = new Vector2(0.5f, 0f);
            _chainContent.anchoredPosition = Vector2.zero;
            // 352 matches the viewport height; RefreshChain grows the content only when the rows
            // need more.
            _chainContent.sizeDelta = new Vector2(0f, 352f);
            var scroll = viewport.AddComponent<ScrollRect>();
            scroll.content = _chainContent;
            scroll.viewport = viewRect;
            scroll.horizontal = false;
            // Scrolling is vertical only and clamped, so the content cannot be pulled past its
            // ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = true;

            var bar = FinalAscentUiKit.Node("Bar", listRoot);
            FinalAscentUiKit.Place(bar, BarX, -50f, 6f, 344f);
            FinalAscentUiKit.Box(bar, new Color(0f, 0f, 0f, 0.05f), null);
            var sliding = FinalAscentUiKit.Node("Sliding Area", bar.transform);
            FinalAscentUiKit.Stretch(sliding, 0f, 0f, 0f, 0f);
            var handle = FinalAscentUiKit.Node("Handle", sliding.transform);
            RectTransform handleRect = FinalAscentUiKit.Stretch(handle, 0f, 0f, 0f, 0f);
            Image handleImage = FinalAscentUiKit.Box(handle, new Color(0.07f, 0.07f, 0.08f, 0.32f), null);
            var scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // Bottom-to-top matches the bottom-anchored content, and navigation is off so gamepad
            // or keyboard navigation does not stop on the scrollbar.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.colors = FinalAscentUiKit.Tint();
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _chainScroll = viewport.AddComponent<FinalAscentChainScroll>();
            // The chain scroll helper is given RowStep as its step size; Step, AddBlock, Fill and
            // PasteCode drive scrolling through it.
            _chainScroll.Install(scroll, RowStep);

            // One pooled row per block of the classic chain is built up front; RefreshChain adds
            // rows when the chain grows past that.
            for (int i = 0; i < FinalAscentChain.Classic.Length; i++)
                _rows.Add(BuildRow(content.transform));
            // The popup is built after the rows, under the window root, so it is not clipped by
            // the list's mask.
            BuildScalePanel();

            _peakRow = FinalAscentUiKit.Node("Peak", listRoot);
            // The peak label sits above the viewport: the list is 456 high, so its top edge is at
            // 228 and the row centre at 203 leaves a 2 unit gap.
            FinalAscentUiKit.Place(_peakRow, 17f, PeakLocalY, PeakW, RowHigh);
            FinalAscentUiKit.Box(_peakRow, FinalAscentUiKit.Rule, null);
            var peak = FinalAscentUiKit.Label(_peakRow.transform, FinalAscentText.Get("chain.peak"), 26f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Stretch(peak.gameObject, 0f, 0f, 0f, 0f);
            peak.textWrappingMode = TextWrappingModes.NoWrap;
            FinalAscentTip.Attach(_peakRow, "tip.chain.peak");

            _add = FinalAscentMapsPage.IconButton(listRoot, -186f, AddLocalY, DropWide, RowHigh, FinalAscentGlyphs.Plus(), FinalAscentText.Get("chain.add"), FinalAscentUiKit.Blue, Color.white);
            Fit(_add);
            _add.onClick.AddListener(AddBlock);
            FinalAscentTip.Attach(_add.gameObject, "tip.chain.add");

            _estimate = FinalAscentUiKit.Label(part, "", 24f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.Ink);
            _estimate.richText = true;
            _estimate.enableAutoSizing = true;
            _estimate.fontSizeMin = 16f;
            _estimate.fontSizeMax = 24f;
            FinalAscentUiKit.Place(_estimate.gameObject, left + 320f, top - 559f, 640f, 170f);
            // The estimate tooltip appends the climb, descent and length breakdown only when
            // Extents found more than one part.
            FinalAscentTip.Attach(_estimate.gameObject, () => _extentTip.Length > 0
                ? FinalAscentTipBox.Lookup("tip.chain.estimate") + "\n\n" + _extentTip
                : FinalAscentTipBox.Lookup("tip.chain.estimate"));

            _code = FinalAscentUiKit.Label(part, "", 22f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_code.gameObject, left + 150f, top - 674f, 300f, 48f);
            _code.textWrappingMode = TextWrappingModes.NoWrap;
            _code.overflowMode = TextOverflowModes.Ellipsis;
            _code.enableAutoSizing = true;
            _code.fontSizeMin = 16f;
            _code.fontSizeMax = 22f;
            // The tooltip shows the full code, which the label may cut short with an ellipsis.
            FinalAscentTip.Attach(_code.gameObject, () => FinalAscentText.Format("chain.code", ChainCode()));

            _copy = FinalAscentMapsPage.IconButton(part, left + 385f, top - 674f, 140f, 48f, FinalAscentGlyphs.Copy(), FinalAscentText.Get("chain.copy"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            Fit(_copy);
            _copy.onClick.AddListener(CopyCode);
            FinalAscentTip.Attach(_copy.gameObject, "tip.chain.copy");
            _paste = FinalAscentMapsPage.IconButton(part, left + 535f, top - 674f, 140f, 48f, FinalAscentGlyphs.Paste(), FinalAscentText.Get("chain.paste"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            Fit(_paste);
            _paste.onClick.AddListener(PasteCode);
            FinalAscentTip.Attach(_paste.gameObject, "tip.chain.paste");

            var ascentLabel = FinalAscentUiKit.Label(part, FinalAscentText.Get("ascent.title"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(ascentLabel.gameObject, left + 130f, -top + 184f, hardWidth, 30f);
            FinalAscentTip.Attach(ascentLabel.gameObject, "tip.fa.ascent");
            Grades(part, left + 130f, -top + 130f, hardWidth, true, 1f);
            // The builder part starts hidden; SyncEnabled shows it when ChainOn is set.
            _chainPart.SetActive(false);
        }

        /// <summary>
        /// Creates one pooled list row: number, biome dropdown, variant dropdown with a dash label
        /// in the same spot, grip, size button with icon, percent text and arrow, remove and
        /// duplicate buttons, and a link bar. Listeners and tooltips capture the row object, not an
        /// index. Step swaps row objects together with their blocks and RefreshChain rewrites
        /// Index, so the captured row follows its block. Rows start inactive.
        /// </summary>
        private FinalAscentSetupWindow.ChainRow BuildRow(Transform content)
        {
            var row = new FinalAscentSetupWindow.ChainRow();
            row.Root = FinalAscentUiKit.Node("Row", content);
            InContent(row.Root, 0f, 0, ListW);
            row.Rect = row.Root.GetComponent<RectTransform>();
            Transform rowRoot = row.Root.transform;

            row.Number = FinalAscentUiKit.Label(rowRoot, "", 24f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(row.Number.gameObject, -332f, 0f, 36f, RowHigh);
            row.Number.textWrappingMode = TextWrappingModes.NoWrap;

            row.Biome = FinalAscentUiKit.Drop(rowRoot, -186f, 0f, DropWide, RowHigh);
            RowText(row.Biome);
            int pickCount = 1 + RowKinds.Length + FinalAscentModBiomes.ForBuilder().Count;
            // The open list shows at most 10 entries before it scrolls. Example: 1 + 10 + 3 mod
            // biomes = 14 entries, capped at 10, so 10 * 46 + 8 = 468 units.
            row.Biome.template.sizeDelta = new Vector2(0f, Mathf.Min(pickCount, 10) * RowHigh + 8f);

            int mostVariants = 0;
            foreach (var biome in FinalAscentSetup.Catalogue)
                mostVariants = Mathf.Max(mostVariants, biome.Names.Length);
            row.Variant = FinalAscentUiKit.Drop(rowRoot, 27f, 0f, VariantWide, RowHigh);
            RowText(row.Variant);
            // Tall enough to list the largest variant set of any catalogue biome, plus the random
            // entry.
            row.Variant.template.sizeDelta = new Vector2(0f, (mostVariants + 1) * RowHigh + 8f);

            // The dash label stands in the variant spot when a block has no variants, is random or
            // is a mod with a single frame; RefreshChain shows one or the other.
            row.Dash = FinalAscentUiKit.Label(rowRoot, FinalAscentText.Get("chain.novariant"), 24f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(row.Dash.gameObject, 27f, 0f, VariantWide, RowHigh);
            row.Dash.textWrappingMode = TextWrappingModes.NoWrap;
            row.Dash.fontSizeMax = 24f;
            row.Dash.fontSizeMin = 14f;
            row.Dash.enableAutoSizing = true;

            row.Grip = FinalAscentMapsPage.IconButton(rowRoot, 143f, 0f, GripW, RowHigh, FinalAscentGlyphs.UpDown(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            row.Size = FinalAscentMapsPage.IconButton(rowRoot, 204f, 0f, SizeW, RowHigh, SizeGlyph(ScaleAxis.Height), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            // The size button's icon is found by its child name "Icon", which Inked also uses to
            // pick graphics to recolour.
            row.SizeIcon = row.Size.transform.Find("Icon").GetComponent<Image>();
            row.SizeText = FinalAscentUiKit.Label(row.Size.transform, "", 26f, TextAlignmentOptions.Center, Color.white);
            FinalAscentUiKit.Stretch(row.SizeText.gameObject, 2f, 0f, 2f, 0f);
            row.SizeText.textWrappingMode = TextWrappingModes.NoWrap;
            row.SizeText.enableAutoSizing = true;
            row.SizeText.fontSizeMax = 26f;
            row.SizeText.fontSizeMin = 14f;
            row.SizeText.gameObject.SetActive(false);

            // The arrow is anchored to the button's right edge at first; PaintSize recentres it
            // when no percent is shown beside it.
            var arrow = FinalAscentUiKit.Node("DownArrow", row.Size.transform);
            RectTransform arrowRect = FinalAscentUiKit.Rect(arrow);
            var anchor = new Vector2(1f, 0.5f);
            arrowRect.anchorMax = anchor;
            arrowRect.anchorMin = anchor;
            arrowRect.pivot = new Vector2(1f, 0.5f);
            arrowRect.sizeDelta = new Vector2(DownArrowSize, DownArrowSize);
            row.SizeArrow = arrow.AddComponent<Image>();
            row.SizeArrow.sprite = FinalAscentGlyphs.Down();
            row.SizeArrow.preserveAspect = true;
            row.SizeArrow.color = Color.white;
            row.SizeArrow.raycastTarget = false;
            arrow.SetActive(false);

            row.Remove = FinalAscentMapsPage.IconButton(rowRoot, 265f, 0f, 46f, RowHigh, FinalAscentGlyphs.Cross(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            row.Dupe = FinalAscentMapsPage.IconButton(rowRoot, 317f, 0f, 46f, RowHigh, FinalAscentGlyphs.Copy(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);

            row.Link = FinalAscentUiKit.Node("Link", rowRoot);
            // The link bar is raised by RowBase and 96 tall around a row centre, while rows are 50
            // apart, so it reaches up toward the next row. PaintLinks decides when it shows.
            FinalAscentUiKit.Place(row.Link, -310f, RowBase, LinkW, 96f);
            FinalAscentUiKit.Box(row.Link, new Color(1f, 1f, 1f, 0f), null);
            var linkBar = FinalAscentUiKit.Node("Bar", row.Link.transform);
            FinalAscentUiKit.Place(linkBar, 0f, 0f, 3f, 90f);
            FinalAscentUiKit.Box(linkBar, FinalAscentUiKit.Blue, null).raycastTarget = false;

            var held = row;
            row.Biome.onValueChanged.AddListener(chosen => SetKind(held, chosen));
            row.Variant.onValueChanged.AddListener(chosen => SetVariant(held, chosen));
            row.Grip.onClick.AddListener(() => ToggleGrab(held));
            row.Size.onClick.AddListener(() => ToggleScale(held));
            row.Remove.onClick.AddListener(() => Remove(held));
            row.Dupe.onClick.AddListener(() => Duplicate(held));

            FinalAscentTip.Attach(row.Biome.gameObject, () =>
            {
                if (held.HeadMod != null)
                    return ModTip(FinalAscentModBiomes.Find(held.HeadMod), held.HeadMod);
                var chain = FinalAscentSetup.Chain;
                bool inChain = held.Index >= 0 && held.Index < chain.Count;
                // The first matching case gives the tip: random, a descending shore, a flat shore,
                // the first block, a shore further up, the nadir, and otherwise the general biome
                // tip. The shore form cases need the row's block to still be in the chain.
                string key = held.HeadKind == ChainKind.Random ? "tip.chain.random"
                    : held.HeadKind == ChainKind.Shore && inChain && chain[held.Index].Down ? "tip.chain.shoredown"
                    : held.HeadKind == ChainKind.Shore && inChain && chain[held.Index].Flat ? "tip.chain.shoreflat"
                    : held.Index == 0 ? "tip.chain.first"
                    : held.HeadKind == ChainKind.Shore ? "tip.chain.shoremid"
                    : held.HeadKind == ChainKind.Nadir ? "tip.chain.nadir"
                    : "tip.chain.biome";
                return FinalAscentTipBox.Lookup(key);
            });
            FinalAscentTipBox.Options(row.Biome, i =>
            {
                // Option tips read _picks when hovered, so they follow the list RefreshChain built
                // last.
                if (i < 0 || i >= _picks.Count)
                    return "";
                if (_picks[i].ModId == null && _picks[i].Kind == ChainKind.Random)
                    return FinalAscentTipBox.Lookup("tip.chain.random");
                return ModTip(_picks[i].Mod, _picks[i].ModId);
            });
            FinalAscentTip.Attach(row.Variant.gameObject, () => held.HeadMod != null
                ? FinalAscentTipBox.Lookup("tip.chain.frame")
                : held.ShownKind.HasValue
                    ? Named(FinalAscentTipBox.Lookup("tip.fa.variant"), FinalAscentChain.TitleOf(held.ShownKind.Value))
                    : "");
            FinalAscentTip.Attach(row.Dash.gameObject, () => held.HeadMod != null
                ? FinalAscentTipBox.Lookup("tip.chain.frame")
                : held.HeadKind == ChainKind.Random ? FinalAscentTipBox.Lookup("tip.fa.variant.random") : "");
            FinalAscentTipBox.Options(row.Variant, i =>
            {
                // A row whose variant spot lists frames for a mod gets no option tips.
                if (held.ShownMod != null)
                    return "";
                var variants = held.ShownKind.HasValue ? FinalAscentChain.VariantsOf(held.ShownKind.Value) : null;
                if (i == 0)
                    return FinalAscentTipBox.Lookup("tip.fa.variant.random");
                if (variants == null || i - 1 >= variants.Names.Length)
                    return "";
                return FinalAscentTipBox.Lookup("tip." + FinalAscentText.VariantKey(variants, variants.Names[i - 1]));
            });
            FinalAscentTip.Attach(row.Grip.gameObject, () => FinalAscentTipBox.Lookup(_grabbed == held ? "tip.chain.move.on" : "tip.chain.move"));
            FinalAscentTip.Attach(row.Size.gameObject, () => SizeTip(held));
            FinalAscentTip.Attach(row.Remove.gameObject, "tip.chain.remove");
            FinalAscentTip.Attach(row.Dupe.gameObject, "tip.chain.dupe");
            FinalAscentTip.Attach(row.Link, () => LinkTip(held.Index));
            // Rows stay hidden until RefreshChain assigns them a block.
            row.Root.SetActive(false);
            return row;
        }

        /// <summary>
        /// Caption and item text keep their built size as the largest size and shrink down to 14 on
        /// one line.
        /// </summary>
        private static void RowText(TMP_Dropdown drop)
        {
            foreach (var text in new[] { drop.captionText, drop.itemText })
            {
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = 14f;
                text.enableAutoSizing = true;
            }
        }

        /// <summary>
        /// Lets a button's label shrink from its built size down to 14 when it does not fit.
        /// </summary>
        private static void Fit(Button button)
        {
            var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = 14f;
                text.enableAutoSizing = true;
            }
        }

        private static void InContent(GameObject go, float x, int slot, float w)
        {
            RectTransform rect = FinalAscentUiKit.Rect(go);
            var anchor = new Vector2(0.5f, 0f);
            rect.anchorMax = anchor;
            rect.anchorMin = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Example: slot 2 gives y = 25 + 2 * 50 = 125 above the content's bottom edge.
            rect.anchoredPosition = new Vector2(x, RowBase + slot * RowStep);
            rect.sizeDelta = new Vector2(w, RowHigh);
        }

        /// <summary>
        /// Rebuilds the builder list from FinalAscentSetup.Chain. It first clears Down and Flat
        /// flags that are no longer allowed where they stand, then probes the chain for the first
        /// problem and its row. It grows the row pool and fills each used row. With glide true,
        /// rows keep their positions for GlideRows. With glide false, they snap to their slots. The
        /// size buttons, add button, copy button, estimate and code follow.
        /// </summary>
        private void RefreshChain(bool glide = false)
        {
            var chain = FinalAscentSetup.Chain;
            for (int i = 0; i < chain.Count; i++)
            {
                // Each block is copied, changed and stored back, and any change marks the chain
                // dirty so Hide saves it.
                if (chain[i].Down && !FinalAscentChain.DownAllowed(chain, i))
                {
                    var block = chain[i];
                    block.Down = false;
                    chain[i] = block;
                    _chainDirty = true;
                }
                if (chain[i].Flat && !FinalAscentChain.FlatAllowed(chain, i))
                {
                    var block = chain[i];
                    block.Flat = false;
                    chain[i] = block;
                    _chainDirty = true;
                }
            }
            // The problem is found on the probe, and its index names a row in the visible list.
            var probe = FinalAscentChain.Probe(chain);
            _chainProblem = FinalAscentChain.ProblemHere(probe, out _chainProblemAt);
            int count = chain.Count;
            int rows = FinalAscentChain.Rows(chain);
            bool variants = !_randomVariants.isOn;
            bool grow = CanGrow(rows);
            var picks = RowPicks(chain);
            // While rows only glide past each other, the pickers can stay as they are.
            bool quick = glide && SamePicks(picks, _picks) && count <= _rows.Count;
            _picks = picks;
            var modUses = new Dictionary<string, int>();
            // Uses per mod id are counted for FillBiomes to grey mods at their per-run limit, so
            // the count is skipped on the quick path, which does not refill options.
            if (!quick)
            {
                foreach (var block in chain)
                {
                    if (block.Mod != null)
                    {
                        modUses.TryGetValue(block.Mod, out int uses);
                        modUses[block.Mod] = uses + 1;
                    }
                }
            }
            while (_rows.Count < count)
                _rows.Add(BuildRow(_chainContent));
            var culprit = _chainProblemAt >= 0 && _chainProblemAt < count ? _rows[_chainProblemAt] : null;
            // Example: 10 blocks need 10 * 50 = 500 units, more than the 352 unit viewport, so the
            // list scrolls; fewer than 8 blocks keep 352.
            _chainContent.sizeDelta = new Vector2(0f, Mathf.Max(352f, count * RowStep));
            _gliding = glide;
            // The first refresh always counts as a change, because _dupeRoom starts as null.
            bool roomChanged = _dupeRoom != grow;
            _dupeRoom = grow;
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                bool used = i < count;
                if (!quick)
                    row.Root.SetActive(used);
                int was = row.Index;
                row.Index = used ? i : -1;
                if (!used)
                    continue;
                var block = chain[i];
                row.HeadKind = block.Kind;
                row.HeadMod = block.Mod;
                // Without gliding the row jumps to its slot and its link bar is set at once; while
                // gliding, GlideRows moves the row and PaintLinks sets the link bar.
                if (!glide)
                {
                    InContent(row.Root, 0f, i, ListW);
                    row.Link.SetActive(FinalAscentChain.SharesRoot(chain, i + 1));
                }
                if (was != i || !quick)
                    row.Number.text = (i + 1).ToString();
                if (!quick)
                    FillBiomes(row.Biome, block, modUses, _picks);
                // The problem row's biome caption turns the accent colour, and the row tinted last
                // time is repainted, which removes the old tint.
                if (!quick || row == culprit || row == _culprit)
                    Usable(row.Biome, true, row == culprit ? FinalAscentUiKit.Accent : (Color?)null);
                if (quick)
                {
                    if (roomChanged)
                        Usable(row.Dupe, grow);
                    continue;
                }
                // The variant spot shows one of three things: frames for a mod block, a dash label
                // for kinds without variants, or a variant dropdown rebuilt only when the row last
                // showed another kind.
                var choices = block.Mod == null ? FinalAscentChain.VariantsOf(block.Kind) : null;
                if (block.Mod != null)
                {
                    ShowFrames(row, block);
                }
                else if (choices == null)
                {
                    row.Variant.gameObject.SetActive(false);
                    row.Dash.gameObject.SetActive(true);
                    row.Dash.text = FinalAscentText.Get(block.Kind == ChainKind.Random ? "pick.random" : "chain.novariant");
                    row.ShownKind = null;
                    row.ShownMod = null;
                }
                else
                {
                    row.Variant.gameObject.SetActive(true);
                    row.Dash.gameObject.SetActive(false);
                    if (row.ShownKind != block.Kind || row.ShownMod != null)
                    {
                        var options = new List<string> { FinalAscentText.Get("pick.random") };
                        for (int v = 0; v < choices.Names.Length; v++)
                            options.Add(FinalAscentText.VariantLabel(choices, v));
                        row.Variant.ClearOptions();
                        row.Variant.AddOptions(options);
                        row.ShownKind = block.Kind;
                        row.ShownMod = null;
                    }
                    // A stored variant outside 1..count shows as 0, the random entry.
                    row.Variant.SetValueWithoutNotify(block.Variant > 0 && block.Variant <= choices.Names.Length ? block.Variant : 0);
                    row.Variant.RefreshShownValue();
                    // Variant dropdowns are greyed while the random-variants box is ticked.
                    Usable(row.Variant, variants);
                }
                // A single block has nowhere to move, so its grip is greyed unless it is the
                // grabbed row.
                PaintGrip(row, count > 1);
                Usable(row.Remove, true);
                Usable(row.Dupe, grow);
            }
            _culprit = culprit;
            // The popup closes when its row no longer holds a block, for example after the chain
            // got shorter.
            if (_scaleRow != null && _scaleRow.Index < 0)
                CloseScale(false);
            for (int i = 0; i < count && i < _rows.Count; i++)
                PaintSize(_rows[i]);
            // A cost problem or too many blocks turns the row count red in the estimate.
            bool tooBig = FinalAscentChain.IsCostProblem(_chainProblem) || _chainProblem == "chain.toomany";
            PaintAdd(grow);
            Usable(_copy, chain.Count > 0);
            _estimate.text = EstimateText(chain, probe, rows, tooBig);
            _code.text = FinalAscentText.Format("chain.code", ChainCode());
            if (glide)
                PaintLinks();
        }

        /// <summary>
        /// Two pick lists are the same when they have equal length and the same kind and mod id at
        /// each index; the TfaBiome references are not compared.
        /// </summary>
        private static bool SamePicks(List<FinalAscentSetupWindow.RowPick> a, List<FinalAscentSetupWindow.RowPick> b)
        {
            if (a == null || b == null || a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Kind != b[i].Kind || a[i].ModId != b[i].ModId)
                    return false;
            return true;
        }

        private static string ChainCode()
        {
            // The share code is built from the canonical form of the chain, which also takes the
            // random-variants checkbox as the window shows it.
            bool randomVariants = _instance != null && _instance._randomVariants != null
                ? _instance._randomVariants.isOn
                : FinalAscentSetup.RandomVariants;
            return FinalAscentChain.Format(FinalAscentChain.Canonical(FinalAscentSetup.Chain, randomVariants));
        }

        /// <summary>
        /// Fills a row's biome dropdown from the pick list and selects the block's own entry, or 0
        /// (Random) when none matches. A mod entry is greyed when the mod cannot be found, is not
        /// offered in the builder, or other rows already use it MaxPerRun times. The row's own
        /// entry is not greyed for the use count. Greying is only a colour; the entry can still be
        /// chosen.
        /// </summary>
        private static void FillBiomes(TMP_Dropdown drop, ChainBlock head, Dictionary<string, int> modUses, List<FinalAscentSetupWindow.RowPick> picks)
        {
            var options = new List<string>(picks.Count);
            int chosen = 0;
            for (int i = 0; i < picks.Count; i++)
            {
                var pick = picks[i];
                bool own = IsOwn(pick, head);
                if (own)
                    chosen = i;
                if (pick.ModId == null)
                {
                    options.Add(PickTitle(pick));
                }
                else
                {
                    modUses.TryGetValue(pick.ModId, out int uses);
                    bool grey = pick.Mod == null || !pick.Mod.InBuilder || (!own && uses >= pick.Mod.MaxPerRun);
                    string name = "<noparse>" + (pick.Mod != null ? FinalAscentModBiomes.NameOf(pick.Mod) : pick.ModId) + "</noparse>";
                    // pick.Mod.Ink is read only when the entry is not grey, and grey is set
                    // whenever Mod is null, so the colour is never taken from a missing mod.
                    options.Add("<color=#" + (grey ? "77777D" : ColorUtility.ToHtmlStringRGB(pick.Mod.Ink)) + ">" + name + "</color>");
                }
            }
            drop.ClearOptions();
            drop.AddOptions(options);
            drop.SetValueWithoutNotify(chosen);
            drop.RefreshShownValue();
        }

        // A mod row's variant picker chooses which vanilla biome it stands in for.
        private static void ShowFrames(FinalAscentSetupWindow.ChainRow row, ChainBlock head)
        {
            TfaBiome mod = FinalAscentModBiomes.Find(head.Mod);
            string[] frames = mod != null ? mod.Replaces : new string[0];
            bool several = frames.Length > 1;
            row.Variant.gameObject.SetActive(several);
            row.Dash.gameObject.SetActive(!several);
            row.Dash.text = FinalAscentText.Format("chain.frame", FinalAscentChain.TitleOf(head.Kind));
            row.ShownKind = null;
            if (!several)
            {
                row.ShownMod = null;
                return;
            }
            if (row.ShownMod != head.Mod)
            {
                var options = new List<string>(frames.Length);
                foreach (string frame in frames)
                    options.Add(FinalAscentText.Format("chain.frame", FinalAscentChain.TitleOf(FinalAscentModBiomes.FrameKind(frame))));
                row.Variant.ClearOptions();
                row.Variant.AddOptions(options);
                row.ShownMod = head.Mod;
            }
            // The block's kind is matched against the frames by its enum name; a kind not among
            // them selects frame 0.
            row.Variant.SetValueWithoutNotify(Mathf.Max(0, Array.IndexOf(frames, head.Kind.ToString())));
            row.Variant.RefreshShownValue();
            Usable(row.Variant, true);
        }

        private static void Usable(TMP_Dropdown drop, bool usable, Color? ink = null)
        {
            drop.interactable = usable;
            drop.image.color = usable ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
            // An explicit ink colour, used for the problem row, overrides the usable or greyed
            // caption colour.
            drop.captionText.color = ink ?? (usable ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim);
        }

        private static void Usable(Button button, bool usable)
        {
            button.interactable = usable;
            Inked(button, usable ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim);
        }

        private void PaintAdd(bool usable)
        {
            _add.interactable = usable;
            _add.targetGraphic.color = usable ? FinalAscentUiKit.Blue : FinalAscentUiKit.InsetOff;
            Inked(_add, usable ? Color.white : FinalAscentUiKit.InkDim);
        }

        private static void Inked(Button button, Color ink)
        {
            // Only text and children named "Icon" are recoloured; the button's own background
            // keeps its colour.
            foreach (var graphic in button.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic != button.targetGraphic && (graphic is TextMeshProUGUI || graphic.name == "Icon"))
                    graphic.color = ink;
            }
        }

        /// <summary>
        /// Builds the three-line builder estimate from the probe. The first line has the row count
        /// and the share of the budget used, capped at 999 percent, and is coloured by thresholds:
        /// red for a too-big chain, orange from 0.85, amber from 0.6. Example: a use of 0.72 shows
        /// 72 in amber. An empty probe gives only that line. Otherwise the lines add the total
        /// height, the load and RAM, and a small grey line of notes.
        /// </summary>
        private static string EstimateText(List<ChainBlock> chain, List<ChainBlock> probe, int rows, bool tooBig)
        {
            int blocks = probe.Count;
            FinalAscentChain.Cost cost = FinalAscentChain.CostOf(probe);
            float used = FinalAscentChain.Used(cost);
            string counted = FinalAscentText.Format("chain.count", rows, Mathf.Min(999, Mathf.CeilToInt(used * 100f)));
            if (tooBig)
                counted = Tinted(counted, FinalAscentUiKit.Accent);
            else if (used >= 0.85f)
                counted = Tinted(counted, FinalAscentUiKit.Orange);
            else if (used >= 0.6f)
                counted = Tinted(counted, Amber);
            if (blocks == 0)
                return counted;

            FinalAscentChain.Guess guess = FinalAscentChain.Estimate(probe);
            // Load 0 or lower reads low, 1 mid, 2 high and anything higher max.
            string load = FinalAscentText.Get(guess.Load <= 0 ? "chain.load.low" : guess.Load == 1 ? "chain.load.mid" : guess.Load == 2 ? "chain.load.high" : "chain.load.max");
            string ram = FinalAscentText.Format("chain.ram", FinalAscentChain.Gb(cost.RamMb));
            bool classic = FinalAscentChain.IsClassic(chain);
            // RAM is tinted when use passes the 0.6 mark of the limit, in red once it passes 0.85.
            // Classic chains skip these RAM marks and the room checks.
            bool ramStops = !classic && FinalAscentChain.RamStops(cost.RamMb, 0.85f, cost.SoftBake);
            bool ramTight = !classic && FinalAscentChain.RamStops(cost.RamMb, 0.6f, cost.SoftBake);
            if (ramTight)
                ram = Tinted(ram, ramStops ? FinalAscentUiKit.Accent : FinalAscentUiKit.Orange);

            var notes = new List<string>();
            RoomNotes(notes, probe, cost, classic);
            if (ramTight && !ramStops)
                notes.Add(Tinted(FinalAscentText.Format("chain.ram.warn", FinalAscentChain.Gb(cost.RamMb), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb)), FinalAscentUiKit.Orange));
            notes.Add(FinalAscentText.Get(classic ? "chain.classic" : "chain.notice"));
            // The sum of block sizes is compared against 4.999 rather than 5, which leaves room
            // for float rounding.
            if (!classic && FinalAscentChain.SizeSum(probe) < 4.999f)
                notes.Add(FinalAscentText.Format("chain.notice.few", 5));
            if (!classic && FinalAscentChain.BelowVanilla(cost))
                notes.Add(FinalAscentText.Format("chain.notice.low", Thousands(Metres(FinalAscentChain.VanillaClimb))));
            if (!classic && FinalAscentChain.FewKinds(chain, true))
                notes.Add(FinalAscentText.Format("chain.notice.kinds", 3));
            // 35 rows or more add the stronger warning; 20 to 34 rows add the hint.
            if (rows >= 35)
                notes.Add(FinalAscentText.Get("chain.warn"));
            else if (rows >= 20)
                notes.Add(FinalAscentText.Get("chain.hint"));
            if (FinalAscentSetup.SerializeSwaps().Length > 0)
                notes.Add(FinalAscentText.Get("chain.swapsasblocks"));
            if (chain.Exists(block => block.Kind == ChainKind.Nadir))
                notes.Add(FinalAscentText.Get("chain.nadir"));
            if (FinalAscentChain.HasRandom(chain))
                notes.Add(FinalAscentText.Get("chain.random.note"));

            return counted + Dot + Extents(probe, cost, guess) + "\n"
                + FinalAscentText.Format("chain.load", load) + Dot + ram + "\n"
                + "<size=80%><color=#77777D>" + string.Join(" ", notes) + "</color></size>";
        }

        /// <summary>
        /// Builds the total height shown in the estimate. When any block descends, the climb and
        /// descent come from the cost. Otherwise the climb comes from the guess and the descent is
        /// 0, and the flat length is added either way. Example: climb 2,400, descent 300 and no
        /// length give 2,700, with a two-line breakdown. As a side effect it stores that breakdown
        /// in _extentTip, or "" when there is only the climb.
        /// </summary>
        private static string Extents(List<ChainBlock> probe, FinalAscentChain.Cost cost, FinalAscentChain.Guess guess)
        {
            bool descends = probe.Exists(block => block.Down);
            int up = descends ? Metres(cost.Ascent) : guess.Meters;
            int down = descends ? Metres(cost.Descent) : 0;
            int length = Metres(cost.FlatLength);
            var parts = new List<string> { FinalAscentText.Format("chain.est.up", Thousands(up)) };
            if (descends)
                parts.Add(FinalAscentText.Format("chain.est.down", Thousands(down)));
            if (length > 0)
                parts.Add(FinalAscentText.Format("chain.est.length", Thousands(length)));
            _extentTip = parts.Count > 1 ? string.Join("\n", parts) : "";
            return FinalAscentText.Format("chain.height", Thousands(up + down + length));
        }

        // World units in metres, rounded to fifty.
        private static int Metres(float units)
        {
            // Example: 1,010 units * 1.6 = 1,616, / 50 = 32.32, rounded to 32, * 50 = 1,600
            // metres.
            return Mathf.RoundToInt(units * 1.6f / RowStep) * 50;
        }

        /// <summary>
        /// Adds room notes only in a non-classic chain while in a room. Each remote player with a
        /// known RAM figure is checked; the local player, null entries and players
        /// FinalAscentPropGuard marks as foreign count as unknown. If no one is known, no notes are
        /// added. A room that does not fit gets a red note naming who, the lowest RAM among players
        /// over their limit and the RAM needed. A fitting room with a key gets an orange note, and
        /// a room minimum adds a plain note.
        /// </summary>
        private static void RoomNotes(List<string> notes, List<ChainBlock> probe, FinalAscentChain.Cost cost, bool classic)
        {
            if (classic || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
                return;
            bool anyKnown = false;
            // 0 means no player was over their limit yet; the first such player's RAM replaces it,
            // later ones only lower it.
            int lowest = 0;
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                int ram = player == null || player.IsLocal || FinalAscentPropGuard.Foreign(player) ? 0 : FinalAscentChain.RamOf(player);
                anyKnown |= ram > 0;
                if (ram > 0 && cost.RamMbSoft > FinalAscentChain.RamLimitMb(ram, 0.85f, true))
                    lowest = lowest <= 0 ? ram : Mathf.Min(lowest, ram);
            }
            if (!anyKnown)
                return;
            if (!FinalAscentChain.RoomFits(probe, true, out string key, out string who))
                notes.Add(Tinted(FinalAscentText.Format(key, who, FinalAscentChain.Gb(lowest), FinalAscentChain.Gb(cost.RamMbSoft / 0.85f)), FinalAscentUiKit.Accent));
            else if (key != null)
                notes.Add(Tinted(FinalAscentText.Format(key, who), FinalAscentUiKit.Orange));
            int roomMin = FinalAscentChain.RoomMinRamMb();
            if (roomMin > 0)
                notes.Add(FinalAscentText.Format("chain.notice.room", FinalAscentChain.Gb(roomMin)));
        }

        private static string Tinted(string text, Color color)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        /// <summary>
        /// Formats with invariant grouping, so 12345 gives "12,345"; the German text swaps the
        /// commas for dots, giving "12.345".
        /// </summary>
        internal static string Thousands(int value)
        {
            string text = value.ToString("N0", CultureInfo.InvariantCulture);
            return FinalAscentText.Current == "de" ? text.Replace(',', '.') : text;
        }

        /// <summary>
        /// Writes the footer warning line. Outside builder mode it is a fixed load warning on the
        /// left. In builder mode it is narrower and shrinks to fit, showing the first that applies:
        /// the chain's problem, a copy or paste note, the block being moved, the popup's scale
        /// line, or the load warning. It is plain ink for a good note, moving or scaling without a
        /// problem, and accent otherwise.
        /// </summary>
        private void ApplyWarning()
        {
            if (_warning == null)
                return;
            float y = -320f;
            if (!FinalAscentSetup.ChainOn)
            {
                FinalAscentUiKit.Place(_warning.gameObject, -310f, y, 760f, 84f);
                _warning.enableAutoSizing = false;
                _warning.fontSize = 28f;
                _warning.text = FinalAscentText.Get("warning.load");
                _warning.color = FinalAscentUiKit.Accent;
                return;
            }
            FinalAscentUiKit.Place(_warning.gameObject, -120f, y, 460f, 84f);
            _warning.fontSizeMin = 18f;
            _warning.fontSizeMax = 28f;
            _warning.enableAutoSizing = true;
            bool moving = _chainProblem == null && _codeNote == null && _grabbed != null;
            bool scaling = _chainProblem == null && _codeNote == null && _scaleRow != null;
            bool calm = _chainProblem == null && ((_codeNote != null && !_codeNoteBad) || moving || scaling);
            _warning.text = _chainProblem == null
                ? _codeNote ?? (moving ? MovingText() : scaling ? ScaleLine(_scaleRow.Index) : FinalAscentText.Get("warning.load"))
                : ReasonText();
            _warning.color = calm ? FinalAscentUiKit.Ink : FinalAscentUiKit.Accent;
        }

        /// <summary>
        /// Names the grabbed block in the line shown while moving it. A mod title is wrapped in
        /// noparse so it is shown as plain text.
        /// </summary>
        private string MovingText()
        {
            var chain = FinalAscentSetup.Chain;
            int index = _grabbed != null ? _grabbed.Index : -1;
            if (index < 0 || index >= chain.Count)
                return "";
            string title = FinalAscentChain.BlockTitle(chain[index]);
            return FinalAscentText.Format("chain.moving", chain[index].Mod != null ? "<noparse>" + title + "</noparse>" : title);
        }

        /// <summary>
        /// Turns the problem key into a sentence, filling in the names and limits that key's text
        /// expects. Cost keys are built from a fresh cost, mod keys from the problem block, and an
        /// unknown key uses its text as is.
        /// </summary>
        private string ReasonText()
        {
            if (_chainProblem == null)
                return "";
            switch (_chainProblem)
            {
                case "chain.cost.reach":
                case "chain.cost.depth":
                case "chain.cost.light":
                case "chain.cost.height":
                case "chain.cost.length":
                case "chain.cost.ids":
                case "chain.cost.ram":
                case "chain.cost.package":
                    return CostReason();
                case "chain.scale.kind":
                case "chain.scale.closed":
                    return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt));
                case "chain.scale.notch":
                    return ScaleNotchReason();
                case "chain.short":
                    return FinalAscentText.Format(_chainProblem, 1);
                case "chain.toolong":
                    return FinalAscentText.Format(_chainProblem, FinalAscentChain.MostRows);
                case "chain.kiln":
                    return FinalAscentText.Format(_chainProblem, FinalAscentChain.TitleOf(ChainKind.Kiln), FinalAscentChain.TitleOf(ChainKind.Caldera));
                case "chain.citadel":
                    return FinalAscentText.Format(_chainProblem, FinalAscentChain.TitleOf(ChainKind.Citadel), FinalAscentChain.TitleOf(ChainKind.Gloom));
                case "chain.notfirst":
                    return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt));
                case "chain.dome":
                    return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt), TitleAt(_chainProblemAt - 1));
                case "chain.toomany":
                    return FinalAscentText.Format(_chainProblem, 1024);
                case "chain.modmissing":
                case "chain.modclassic":
                case "chain.modframe":
                case "chain.modstart":
                case "chain.modnofit":
                case "chain.modmax":
                    return ModReason();
                default:
                    return FinalAscentText.Get(_chainProblem);
            }
        }

        /// <summary>
        /// Title of the block at an index, or "?" when the index is outside the chain.
        /// </summary>
        private static string TitleAt(int index)
        {
            var chain = FinalAscentSetup.Chain;
            if (index < 0 || index >= chain.Count)
                return "?";
            return FinalAscentChain.BlockTitle(chain[index]);
        }

        private string CostReason()
        {
            // The cost is computed again from a fresh probe of the stored chain instead of reusing
            // the refresh's result.
            return CostReason(_chainProblem, FinalAscentChain.CostOf(FinalAscentChain.Probe(FinalAscentSetup.Chain)));
        }

        /// <summary>
        /// Formats one cost problem as the chain's value against its limit. cell is the spacing
        /// times 1.6, the factor this file also uses in Metres and MetresOf. Keys not named here,
        /// such as "chain.cost.ids", fall to the last branch, which reports view ids.
        /// </summary>
        private static string CostReason(string key, FinalAscentChain.Cost cost)
        {
            float cell = cost.Spacing * 1.6f;
            switch (key)
            {
                case "chain.cost.reach":
                    return FinalAscentText.Format(key, Thousands(Mathf.RoundToInt(cost.LongestCells * cell)), Thousands(Mathf.RoundToInt(2000f * cell)));
                case "chain.cost.height":
                    return FinalAscentText.Format(key, Thousands(FinalAscentChain.ClimbMetres(cost)), Thousands(Metres(FinalAscentChain.MostTop - cost.Start)));
                case "chain.cost.depth":
                    return FinalAscentText.Format(key, Thousands(Metres(cost.Start - cost.Bottom)), Thousands(Metres(FinalAscentChain.MostTop + cost.Start)));
                case "chain.cost.length":
                    return FinalAscentText.Format(key, Thousands(Metres(cost.Reach)), Thousands(Metres(FinalAscentChain.MostTop)));
                case "chain.cost.light":
                    return FinalAscentText.Format(key, Mathf.CeilToInt(cost.Voxels / 1e6f), 130L);
                case "chain.cost.ram":
                    return FinalAscentText.Format(key, FinalAscentChain.Gb(cost.RamMb), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb));
                case "chain.cost.package":
                    return FinalAscentText.Format(key, Mathf.CeilToInt(cost.PackageMb));
                default:
                    return FinalAscentText.Format(key, Thousands(cost.ViewIds), Thousands(27996));
            }
        }

        /// <summary>
        /// Names the block, its current percent and the allowed steps joined with commas; without a
        /// valid row it falls back to the bare text.
        /// </summary>
        private string ScaleNotchReason()
        {
            var chain = FinalAscentSetup.Chain;
            if (_chainProblemAt < 0 || _chainProblemAt >= chain.Count)
                return FinalAscentText.Get(_chainProblem);
            var block = chain[_chainProblemAt];
            return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt), block.Percent, string.Join(", ", FinalAscentChain.NotchesOf(block.Kind)));
        }

        /// <summary>
        /// Formats mod-related problems. An index outside the chain uses a default block, so the
        /// name comes from BlockTitle of that block. For the per-run limit, an unknown mod reports
        /// 1.
        /// </summary>
        private string ModReason()
        {
            var chain = FinalAscentSetup.Chain;
            ChainBlock block = _chainProblemAt < 0 || _chainProblemAt >= chain.Count ? default(ChainBlock) : chain[_chainProblemAt];
            TfaBiome mod = block.Mod != null ? FinalAscentModBiomes.Find(block.Mod) : null;
            string name = "<noparse>" + FinalAscentChain.BlockTitle(block) + "</noparse>";
            switch (_chainProblem)
            {
                case "chain.modframe":
                    return FinalAscentText.Format(_chainProblem, name, FinalAscentChain.TitleOf(block.Kind));
                case "chain.modmax":
                    return FinalAscentText.Format(_chainProblem, name, mod == null ? 1 : mod.MaxPerRun);
                case "chain.modstart":
                    return FinalAscentText.Format(_chainProblem, name, FinalAscentChain.TitleOf(ChainKind.Kiln), FinalAscentChain.TitleOf(ChainKind.Citadel), FinalAscentChain.TitleOf(ChainKind.Nadir));
                default:
                    return FinalAscentText.Format(_chainProblem, name);
            }
        }

        /// <summary>
        /// Every chain edit goes through here: the chain is marked for saving, then everything is
        /// refreshed.
        /// </summary>
        private void ChainChanged()
        {
            _chainDirty = true;
            SyncEnabled();
        }

        /// <summary>
        /// Applies a biome dropdown choice to a row's block. Out-of-range rows or choices are
        /// ignored. Choosing the entry the block already has, or a mod that cannot be found,
        /// changes nothing but resyncs, which puts the dropdown back on the block's real entry. A
        /// mod choice replaces the block with no size or form. A vanilla choice keeps what
        /// KeepModifiers allows.
        /// </summary>
        private void SetKind(FinalAscentSetupWindow.ChainRow row, int chosen)
        {
            var chain = FinalAscentSetup.Chain;
            if (row.Index < 0 || row.Index >= chain.Count || chosen < 0 || chosen >= _picks.Count)
                return;
            var pick = _picks[chosen];
            if (IsOwn(pick, chain[row.Index]) || (pick.ModId != null && pick.Mod == null))
            {
                SyncEnabled();
                return;
            }
            if (pick.ModId != null)
                chain[row.Index] = new ChainBlock(pick.Kind, pick.ModId);
            else
                chain[row.Index] = KeepModifiers(chain, row.Index, new ChainBlock(pick.Kind, 0));
            ChainChanged();
        }

        // A new biome for a row keeps the old size and form where they still fit.
        private static ChainBlock KeepModifiers(List<ChainBlock> chain, int index, ChainBlock next)
        {
            // The new block starts plain, and a block that held a mod has no size or form to keep.
            // Down is kept only if the new kind can descend, Flat only if it can go flat,
            // otherwise Up. The size is kept when its percent is one of the new kind's steps,
            // either with the plain form or with the kept form.
            var old = chain[index];
            if (old.Mod != null)
                return next;
            ChainForm form = old.Down && FinalAscentChain.CanDescend(next.Kind) ? ChainForm.Down
                : old.Flat && FinalAscentChain.CanFlat(next.Kind) ? ChainForm.Flat
                : ChainForm.Up;
            bool size = SizeFits(old, next) || SizeFits(old, next.WithForm(form));
            bool shaped = form != ChainForm.Up;
            if (!size && !shaped)
                return next;
            var trial = new List<ChainBlock>(chain);
            trial[index] = next;
            // When the plain new block already makes the chain fail, the kept size and form are
            // returned without testing them, since the plain block is no better.
            if (FinalAscentChain.ProblemHere(FinalAscentChain.Probe(trial), out _) != null)
                return Shaped(old, next, size, form);
            // Otherwise three versions are tried in order: size and form, size with the Up form,
            // then form without size. Attempts that would keep nothing new are skipped, and the
            // first one with no problem wins. If all fail, the plain block is returned.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt == 1 && !size)
                    continue;
                if (attempt == 2 && !shaped)
                    continue;
                var candidate = Shaped(old, next, size && attempt != 2, attempt == 1 ? ChainForm.Up : form);
                trial[index] = candidate;
                if (FinalAscentChain.ProblemHere(FinalAscentChain.Probe(trial), out _) == null)
                    return candidate;
            }
            return next;
        }

        /// <summary>
        /// A size carries over only when it is not the default 100, the new block has an axis to
        /// scale and the old percent is one of its steps.
        /// </summary>
        private static bool SizeFits(ChainBlock old, ChainBlock next)
        {
            return old.Percent != 100 && FinalAscentChain.AxisOf(next) != ScaleAxis.None && Contains(FinalAscentChain.NotchesOf(next), old.Percent);
        }

        private static ChainBlock Shaped(ChainBlock old, ChainBlock next, bool size, ChainForm form)
        {
            // The form is set first, because the allowed steps can depend on it; the size is then
            // added only if it is still a step of the shaped block.
            var shaped = next.WithForm(form);
            if (!size || !SizeFits(old, shaped))
                return shaped;
            return shaped.WithScale(old.Percent);
        }

        private static bool Contains(IReadOnlyList<int> steps, int percent)
        {
            for (int i = 0; i < steps.Count; i++)
                if (steps[i] == percent)
                    return true;
            return false;
        }

        /// <summary>
        /// Applies a variant dropdown choice. For a mod block the choice indexes the mod's Replaces
        /// list and moves the block to that frame kind, keeping the mod; an unknown mod or an
        /// out-of-range index is ignored. For a vanilla block the choice is the variant, with 0
        /// meaning random.
        /// </summary>
        private void SetVariant(FinalAscentSetupWindow.ChainRow row, int chosen)
        {
            var chain = FinalAscentSetup.Chain;
            if (row.Index < 0 || row.Index >= chain.Count)
                return;
            var block = chain[row.Index];
            if (block.Mod != null)
            {
                TfaBiome mod = FinalAscentModBiomes.Find(block.Mod);
                if (mod == null || chosen < 0 || chosen >= mod.Replaces.Length)
                    return;
                chain[row.Index] = new ChainBlock(FinalAscentModBiomes.FrameKind(mod.Replaces[chosen]), block.Mod);
            }
            else
            {
                chain[row.Index] = block.WithVariant(chosen);
            }
            ChainChanged();
        }

        // ---------------------------------------------------------------- moving rows

        private void ToggleGrab(FinalAscentSetupWindow.ChainRow row)
        {
            // Grabs a row for moving, or drops it when it is already the grabbed row. Grabbing
            // first drops any other row and closes the popup. The direction already held is stored
            // as held, so a key still down does not step at once. The scroll view is frozen and
            // the grip's navigation turned off, so arrow keys move the block rather than the
            // selection. The row is moved to the last sibling so it draws above the others while
            // gliding.
            if (row.Index < 0 || row.Index >= FinalAscentSetup.Chain.Count)
                return;
            if (_grabbed == row)
            {
                EndGrab(true);
                return;
            }
            // The click that carried the confirm which let go of this row does not grab it again.
            if (_confirmEndFrame == Time.frameCount && _lastGrabbed == row)
                return;
            EndGrab(false);
            CloseScale(false);
            _grabbed = row;
            _lastGrabbed = row;
            _grabFrame = Time.frameCount;
            _wheel = 0f;
            _heldDir = ReadDir();
            _repeatAt = Time.unscaledTime + RepeatAfter;
            _chainScroll.Frozen = true;
            row.Grip.navigation = new Navigation { mode = Navigation.Mode.None };
            row.Root.transform.SetAsLastSibling();
            PaintGrip(row, true);
            ApplyWarning();
            FinalAscentAccent.Refresh();
        }

        /// <summary>
        /// Drops the grabbed row and restores the scroll view and grip navigation. With refresh
        /// false the warning line and accent are left for the caller, which repaints them anyway.
        /// </summary>
        private void EndGrab(bool refresh = true)
        {
            var row = _grabbed;
            if (row == null)
                return;
            _grabbed = null;
            _heldDir = 0;
            _wheel = 0f;
            if (_chainScroll != null)
                _chainScroll.Frozen = false;
            row.Grip.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // After release the grip's usability again depends on the chain having more than one
            // block.
            PaintGrip(row, FinalAscentSetup.Chain.Count > 1);
            if (refresh)
            {
                ApplyWarning();
                FinalAscentAccent.Refresh();
            }
        }

        /// <summary>
        /// The grabbed row's grip is painted active and stays clickable even when its chain has
        /// only one block, so it can still be released.
        /// </summary>
        private void PaintGrip(FinalAscentSetupWindow.ChainRow row, bool usable)
        {
            bool grabbed = _grabbed == row;
            row.Grip.interactable = usable || grabbed;
            FinalAscentMapsPage.Paint(row.Grip, grabbed);
            if (!usable && !grabbed)
                Inked(row.Grip, FinalAscentUiKit.InkDim);
        }

        private int ReadDir()
        {
            return ReadNav(false);
        }

        private int ReadSide()
        {
            return ReadNav(true);
        }

        /// <summary>
        /// Returns 1, -1 or 0 for one axis of navigation. The Navigate action counts only beyond
        /// 0.5 either way. Without that action, arrow keys and WASD are read directly, and pressing
        /// both directions or neither gives 0.
        /// </summary>
        private int ReadNav(bool side)
        {
            if (_navigate == null && InputSystem.actions != null)
                _navigate = InputSystem.actions.FindAction("Navigate", false);
            if (_navigate != null)
            {
                Vector2 nav = _navigate.ReadValue<Vector2>();
                float value = side ? nav.x : nav.y;
                return value > 0.5f ? 1 : value < -0.5f ? -1 : 0;
            }
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return 0;
            bool plus = side
                ? keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed
                : keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed;
            bool minus = side
                ? keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed
                : keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed;
            if (plus == minus)
                return 0;
            return plus ? 1 : -1;
        }

        /// <summary>
        /// Runs the grab each frame. It ends when the window is hidden, the tab or mode changes, or
        /// the row lost its block. It also ends on a click outside the grip, or on a confirm press
        /// on a later frame than the grab; that frame is recorded for ToggleGrab. Held keys step
        /// once at once, again after RepeatAfter, then every RepeatEvery. The mouse wheel adds more
        /// steps.
        /// </summary>
        private void PollGrab()
        {
            if (_grabbed == null)
                return;
            if (_root == null || !_root.activeInHierarchy || _tab != TabSetup || !FinalAscentSetup.ChainOn || _grabbed.Index < 0)
            {
                EndGrab(true);
                return;
            }
            var mouse = Mouse.current;
            // The click test requires the pointer to be over the grip and inside the list's
            // viewport, so a grip scrolled under the mask does not count as hit.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && !OverGrip(_grabbed.Grip, mouse.position.ReadValue()))
            {
                EndGrab(true);
                return;
            }
            var input = Singleton<UIInputHandler>.Instance;
            if (input != null && input.confirmWasPressed && Time.frameCount != _grabFrame)
            {
                _confirmEndFrame = Time.frameCount;
                EndGrab(true);
                return;
            }
            int dir = ReadDir();
            if (dir == 0)
            {
                // Releasing the key resets the held direction, so the next press steps at once.
                _heldDir = 0;
            }
            else if (dir != _heldDir)
            {
                _heldDir = dir;
                _repeatAt = Time.unscaledTime + RepeatAfter;
                Step(dir, false);
            }
            else if (Time.unscaledTime >= _repeatAt)
            {
                _repeatAt = Time.unscaledTime + RepeatEvery;
                Step(dir, false);
            }
            if (mouse != null && _grabbed != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                // Readings larger than 1 in size are divided by 120, so a reading of 120 counts as
                // one step. Each frame adds at most one step either way.
                if (Mathf.Abs(scroll) > 1f)
                    scroll /= 120f;
                _wheel += Mathf.Clamp(scroll, -1f, 1f);
                int steps = 0;
                // At most four steps are taken per frame in total. Wheel up is a positive step,
                // which moves the block to a higher index and so upward in the bottom-anchored
                // list.
                while (_wheel >= 1f && steps++ < 4)
                {
                    _wheel--;
                    Step(1, true);
                }
                while (_wheel <= -1f && steps++ < 4)
                {
                    _wheel++;
                    Step(-1, true);
                }
                // Leftover movement is kept within -1 and 1, so a burst of wheel input cannot
                // queue steps for later frames.
                _wheel = Mathf.Clamp(_wheel, -1f, 1f);
            }
        }

        private bool OverGrip(Button grip, Vector2 screen)
        {
            Camera camera = UiCamera();
            var view = _chainScroll != null ? _chainScroll.transform as RectTransform : null;
            return RectTransformUtility.RectangleContainsScreenPoint(grip.transform as RectTransform, screen, camera)
                && (view == null || RectTransformUtility.RectangleContainsScreenPoint(view, screen, camera));
        }

        /// <summary>
        /// Moves the grabbed block one place. The blocks are swapped in the chain and the row
        /// objects in _rows, so the grabbed row object stays with its block, and RefreshChain then
        /// glides the rows. It does nothing at the ends, past the pooled rows, or when the row at
        /// the block's index is not the grabbed one. A wheel step also scrolls by one row.
        /// </summary>
        private void Step(int dir, bool follow = false)
        {
            var chain = FinalAscentSetup.Chain;
            int from = _grabbed != null ? _grabbed.Index : -1;
            int to = from + dir;
            if (from < 0 || to < 0 || to >= chain.Count || to >= _rows.Count || _rows[from] != _grabbed)
                return;
            var block = chain[from];
            chain[from] = chain[to];
            chain[to] = block;
            var row = _rows[to];
            _rows[to] = _rows[from];
            _rows[from] = row;
            _chainDirty = true;
            RefreshChain(true);
            ApplyWarning();
            FooterChanged();
            float y = RowBase + to * RowStep;
            if (follow)
                _chainScroll.Nudge(dir * RowStep);
            // The target slot's span, 23 units either side of its centre (about half a row), is
            // kept in view.
            _chainScroll.RevealRange(y - 23f, y + 23f);
        }

        /// <summary>
        /// Eases every used row toward its slot each frame while gliding. The fraction is t = 1 -
        /// e^(-16 * dt), about 0.235 at 60 frames a second, so the same speed holds at any frame
        /// rate. A row within 0.25 units snaps to its slot, and gliding ends on the first frame no
        /// row moved.
        /// </summary>
        private void GlideRows()
        {
            if (!_gliding)
                return;
            float t = 1f - Mathf.Exp(-GlideSpeed * Time.unscaledDeltaTime);
            bool moving = false;
            foreach (var row in _rows)
            {
                if (row.Index < 0 || !row.Root.activeSelf)
                    continue;
                Vector2 position = row.Rect.anchoredPosition;
                float target = RowBase + row.Index * RowStep;
                if (Mathf.Abs(position.y - target) > 0.25f)
                {
                    position.y = Mathf.Lerp(position.y, target, t);
                    moving = true;
                }
                else
                {
                    position.y = target;
                }
                row.Rect.anchoredPosition = position;
            }
            _gliding = moving;
            PaintLinks();
        }

        // Links between rows only show once both rows have arrived.
        private void PaintLinks()
        {
            var chain = FinalAscentSetup.Chain;
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                if (row.Index < 0)
                    continue;
                // A link on row i means block i + 1 shares a root with block i. While gliding it
                // shows only once both rows are within 4 units of their slots; otherwise it
                // follows the chain directly.
                bool linked = FinalAscentChain.SharesRoot(chain, i + 1);
                if (linked && _gliding)
                    linked = Arrived(row) && i + 1 < _rows.Count && Arrived(_rows[i + 1]);
                if (row.Link.activeSelf != linked)
                    row.Link.SetActive(linked);
            }
        }

        private static bool Arrived(FinalAscentSetupWindow.ChainRow row)
        {
            return Mathf.Abs(row.Rect.anchoredPosition.y - (RowBase + row.Index * RowStep)) < 4f;
        }

        // ---------------------------------------------------------------- sizes and forms

        private static bool AnyKindOpen()
        {
            foreach (var kind in RowKinds)
            {
                var spec = FinalAscentGrow.Of(kind);
                if (spec.Open || spec.LowOpen)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The size buttons show when some kind can be resized at all, or when a block in the chain
        /// already has a size set.
        /// </summary>
        private static bool SizeShown()
        {
            return AnyKindOpen() || FinalAscentChain.HasScale(FinalAscentSetup.Chain);
        }

        /// <summary>
        /// Paints a row's size button from its block. The button shows its axis icon when nothing
        /// changed, a percent text when the form is Up or the size is not 100, and an arrow for the
        /// down or flat form. When both show, the arrow moves to the right edge. Everything that
        /// affects the look is packed into one number, and painting is skipped when it equals the
        /// last one.
        /// </summary>
        private void PaintSize(FinalAscentSetupWindow.ChainRow row)
        {
            var chain = FinalAscentSetup.Chain;
            if (row.Size == null || row.Index < 0 || row.Index >= chain.Count)
                return;
            var block = chain[row.Index];
            ScaleAxis axis = FinalAscentChain.AxisOf(block);
            bool shown = SizeShown();
            bool editable = shown && Editable(chain, row.Index);
            bool changed = editable && (block.Percent != 100 || block.Form != ChainForm.Up);
            bool open = _scaleRow == row;
            // Bits 0 to 3 hold shown, editable, changed and open, then the axis is shifted by 4,
            // down is 64, flat is 128 and the percent is shifted by 8. Example: shown, editable
            // and changed, axis value 1, down, percent 80 gives 1 + 2 + 4 + 16 + 64 + 20480 =
            // 20567.
            int state = (shown ? 1 : 0) | (editable ? 2 : 0) | (changed ? 4 : 0) | (open ? 8 : 0)
                | (int)axis << 4 | (block.Down ? 64 : 0) | (block.Flat ? 128 : 0) | block.Percent << 8;
            if (state == row.SizeState)
                return;
            row.SizeState = state;
            row.Size.gameObject.SetActive(shown);
            row.SizeIcon.sprite = SizeGlyph(axis);
            row.SizeIcon.gameObject.SetActive(!changed);
            bool arrow = changed && block.Form != ChainForm.Up;
            bool percent = changed && (block.Form == ChainForm.Up || block.Percent != 100);
            row.SizeText.gameObject.SetActive(percent);
            row.SizeArrow.gameObject.SetActive(arrow);
            if (arrow)
                row.SizeArrow.sprite = block.Flat ? FinalAscentGlyphs.Lagoon() : FinalAscentGlyphs.Down();
            if (percent)
                row.SizeText.text = block.Percent + "%";
            if (arrow)
            {
                var arrowRect = (RectTransform)row.SizeArrow.transform;
                var anchor = new Vector2(percent ? 1f : 0.5f, 0.5f);
                arrowRect.anchorMax = anchor;
                arrowRect.anchorMin = anchor;
                arrowRect.pivot = new Vector2(percent ? 1f : 0.5f, 0.5f);
                arrowRect.anchoredPosition = new Vector2(percent ? -4f : 0f, 0f);
            }
            row.SizeText.rectTransform.offsetMax = new Vector2(percent && arrow ? -24f : -2f, 0f);
            // A button that cannot be edited still works while its popup is open, so it can close
            // it.
            row.Size.interactable = editable || open;
            FinalAscentMapsPage.Paint(row.Size, editable && (changed || open));
            if (!editable)
                Inked(row.Size, FinalAscentUiKit.InkDim);
        }

        /// <summary>
        /// Ruler icon, horizontal for length and vertical for height, with a drawn glyph when no
        /// icon is available.
        /// </summary>
        private static Sprite SizeGlyph(ScaleAxis axis)
        {
            bool width = axis == ScaleAxis.Length;
            Sprite sprite = FinalAscentIcons.Ruler(width);
            return sprite != null ? sprite : width ? FinalAscentGlyphs.Length() : FinalAscentGlyphs.Height();
        }

        /// <summary>
        /// Tooltip for a row's size button. Mod and random blocks explain why they cannot be sized.
        /// A block without an axis gets the kiln or dome tip, the kiln one only when the citadel
        /// has an axis. Kinds that can change form lead with the edit tip. A kind that cannot
        /// change size and is at 100 gets the closed tip. Otherwise the axis tip is given, plus the
        /// scale line when a size is set. The form line comes last.
        /// </summary>
        private string SizeTip(FinalAscentSetupWindow.ChainRow row)
        {
            var chain = FinalAscentSetup.Chain;
            if (row.Index < 0 || row.Index >= chain.Count)
                return "";
            var block = chain[row.Index];
            if (block.Mod != null)
                return FinalAscentTipBox.Lookup("tip.chain.size.off.mod");
            if (block.Kind == ChainKind.Random)
                return FinalAscentTipBox.Lookup("tip.chain.size.off.random");
            ScaleAxis axis = FinalAscentChain.AxisOf(block);
            string formLine = block.Down ? "\n" + FinalAscentText.Get("chain.form.downline")
                : block.Flat ? "\n" + FinalAscentText.Get("chain.form.flatline")
                : "";
            if (axis == ScaleAxis.None)
            {
                bool sized = FinalAscentChain.AxisOf(new ChainBlock(ChainKind.Citadel, 0)) != ScaleAxis.None;
                return FinalAscentTipBox.Lookup(block.Kind == ChainKind.Kiln && sized ? "tip.chain.size.off.kiln" : "tip.chain.size.off.dome");
            }
            var spec = FinalAscentGrow.Of(block.Kind);
            string edit = FinalAscentChain.CanDescend(block.Kind) || FinalAscentChain.CanFlat(block.Kind)
                ? FinalAscentTipBox.Lookup("tip.chain.edit") + "\n"
                : "";
            if (!spec.Open && !spec.LowOpen && block.Percent == 100)
                return edit + FinalAscentTipBox.Lookup("tip.chain.size.closed") + formLine;
            string tip = FinalAscentTipBox.Lookup(axis == ScaleAxis.Length ? "tip.chain.length"
                : FinalAscentChain.IsDome(block.Kind) ? "tip.chain.height.dome"
                : "tip.chain.height");
            return edit + (block.Percent != 100 ? tip + "\n" + ScaleLine(row.Index) : tip) + formLine;
        }

        // Metres of a block at a given size, rounded to ten.
        private static int MetresOf(ChainBlock block, int percent)
        {
            // Example: a block whose plan measures 1,000 units at 120 percent gives 1,000 * 1.2 *
            // 1.6 = 1,920, / 10 = 192, * 10 = 1,920 metres.
            return Mathf.RoundToInt(FinalAscentGrow.PlanOf(block).Whole * percent / 100f * 1.6f / 10f) * 10;
        }

        /// <summary>
        /// One line naming the block, its axis, its percent and its walk or climb distance at that
        /// percent; "" for an index outside the chain.
        /// </summary>
        private static string ScaleLine(int index)
        {
            var chain = FinalAscentSetup.Chain;
            if (index < 0 || index >= chain.Count)
                return "";
            var block = chain[index];
            bool length = FinalAscentChain.AxisOf(block) == ScaleAxis.Length;
            string title = FinalAscentChain.BlockTitle(block);
            return FinalAscentText.Format("chain.scale.line",
                block.Mod != null ? "<noparse>" + title + "</noparse>" : title,
                FinalAscentText.Get(length ? "chain.scale.length" : "chain.scale.height"),
                block.Percent,
                FinalAscentText.Format(length ? "chain.scale.walk" : "chain.scale.climb", Thousands(MetresOf(block, block.Percent))));
        }

        private void ToggleScale(FinalAscentSetupWindow.ChainRow row)
        {
            if (row.Index < 0 || row.Index >= FinalAscentSetup.Chain.Count)
                return;
            if (_scaleRow == row)
            {
                CloseScale(true);
                return;
            }
            // The click that carried the confirm which applied this row's popup does not reopen
            // it.
            if (_scaleCloseFrame == Time.frameCount && _lastScaleRow == row)
                return;
            OpenScale(row);
        }

        /// <summary>
        /// A row can be edited when it is a vanilla, non-random block that has an axis and can
        /// change size or already has one, or when it has or can take the down or flat form.
        /// </summary>
        private static bool Editable(IList<ChainBlock> chain, int index)
        {
            var block = chain[index];
            if (block.Mod != null || block.Kind == ChainKind.Random)
                return false;
            var spec = FinalAscentGrow.Of(block.Kind);
            return (FinalAscentChain.AxisOf(block) != ScaleAxis.None && (spec.Open || spec.LowOpen || block.Percent != 100))
                || block.Down || block.Flat
                || FinalAscentChain.CanDescend(block.Kind) || FinalAscentChain.CanFlat(block.Kind);
        }

        /// <summary>
        /// Opens the popup for an editable row, using a copy of its block as the draft. The
        /// directions already held are stored, so keys still down do not act at once. The steps are
        /// graded and laid out first. The card dim, backdrop and panel are then raised to the last
        /// sibling in that order, so the panel sits above both dimmers. The size button's
        /// navigation is turned off while the popup is up.
        /// </summary>
        private void OpenScale(FinalAscentSetupWindow.ChainRow row)
        {
            var chain = FinalAscentSetup.Chain;
            if (_panel == null || !Editable(chain, row.Index))
                return;
            EndGrab(false);
            CloseScale(false);
            _draft = chain[row.Index];
            _scaleRow = row;
            _lastScaleRow = row;
            _scaleOpenFrame = Time.frameCount;
            _scaleHeld = ReadSide();
            _formHeld = ReadNav(false);
            _scaleRepeatAt = Time.unscaledTime + RepeatAfter;
            GradeNotches(row.Index, _draft);
            LayoutPanel();
            _backdrop.SetActive(true);
            _panel.SetActive(true);
            if (_cardDim != null)
            {
                _cardDim.SetActive(true);
                _cardDim.transform.SetAsLastSibling();
            }
            _backdrop.transform.SetAsLastSibling();
            _panel.transform.SetAsLastSibling();
            row.Size.navigation = new Navigation { mode = Navigation.Mode.None };
            SyncPanel();
            PaintSize(row);
            ApplyWarning();
            FinalAscentAccent.Refresh();
        }

        /// <summary>
        /// Hides the popup and discards the draft; ApplyEdit writes the draft before calling this.
        /// With refresh false the warning line is left for the caller.
        /// </summary>
        private void CloseScale(bool refresh = true)
        {
            var row = _scaleRow;
            if (row == null)
                return;
            _scaleRow = null;
            _scaleHeld = 0;
            _formHeld = 0;
            if (_panel != null)
            {
                _panel.SetActive(false);
                _backdrop.SetActive(false);
                if (_cardDim != null)
                    _cardDim.SetActive(false);
            }
            row.Size.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            PaintSize(row);
            if (refresh)
            {
                ApplyWarning();
                FinalAscentAccent.Refresh();
            }
        }

        /// <summary>
        /// Writes the draft into the chain only when its percent or form differ from the stored
        /// block, then clears any code note and refreshes with a glide. A row that lost its block
        /// just closes the popup.
        /// </summary>
        private void ApplyEdit()
        {
            var row = _scaleRow;
            var chain = FinalAscentSetup.Chain;
            if (row == null || row.Index < 0 || row.Index >= chain.Count)
            {
                CloseScale(true);
                return;
            }
            var block = chain[row.Index];
            if (block.Percent != _draft.Percent || block.Form != _draft.Form)
            {
                chain[row.Index] = _draft;
                _chainDirty = true;
                _codeNote = null;
                RefreshChain(true);
                FooterChanged();
            }
            CloseScale(true);
        }

        /// <summary>
        /// Resets the draft to 100 percent and the Up form. Steps are graded again only when the
        /// form was changed, since GradeNotches tests each step with the draft's form.
        /// </summary>
        private void ResetEdit()
        {
            if (_scaleRow == null)
                return;
            bool wasShaped = _draft.Form != ChainForm.Up;
            _draft = _draft.WithScale(100).WithForm(ChainForm.Up);
            if (wasShaped)
            {
                GradeNotches(_scaleRow.Index, _draft);
                LayoutPanel();
            }
            SyncPanel();
        }

        /// <summary>
        /// The probe of the stored chain with the draft's size and form applied to the popup's row,
        /// so costs and form checks see the edit before it is applied.
        /// </summary>
        private List<ChainBlock> DraftChain()
        {
            var probe = FinalAscentChain.Probe(FinalAscentSetup.Chain);
            if (_scaleRow != null && _scaleRow.Index >= 0 && _scaleRow.Index < probe.Count)
                probe[_scaleRow.Index] = probe[_scaleRow.Index].WithScale(_draft.Percent).WithForm(_draft.Form);
            return probe;
        }

        /// <summary>
        /// Up is always allowed. Down and Flat are checked on the draft chain with the candidate
        /// form put in the popup's row.
        /// </summary>
        private bool DraftMay(ChainForm form)
        {
            if (_scaleRow == null)
                return false;
            if (form == ChainForm.Up)
                return true;
            var probe = DraftChain();
            probe[_scaleRow.Index] = probe[_scaleRow.Index].WithForm(form);
            return form == ChainForm.Down
                ? FinalAscentChain.DownAllowed(probe, _scaleRow.Index)
                : FinalAscentChain.FlatAllowed(probe, _scaleRow.Index);
        }

        /// <summary>
        /// Grades every size step of a block. Steps below 100 are Off unless the kind can shrink,
        /// and steps above 100 Off unless it can grow. 100 and the allowed steps are tested on the
        /// probe with the block's current form: a cost problem marks a step Over and keeps its
        /// reason. Blocks without an axis get no steps.
        /// </summary>
        private void GradeNotches(int index, ChainBlock block)
        {
            var spec = FinalAscentGrow.Of(block.Kind);
            var probe = FinalAscentChain.Probe(FinalAscentSetup.Chain);
            _notches.Clear();
            if (FinalAscentChain.AxisOf(block) == ScaleAxis.None)
                return;
            foreach (int percent in FinalAscentChain.NotchesOf(block))
            {
                var notch = new FinalAscentSetupWindow.Notch { Percent = percent };
                // The conditional binds looser than &&, so for steps of 100 or more the test reads
                // percent > 100 && !spec.Open, and 100 itself is never Off.
                if (percent < 100 ? !spec.LowOpen : percent > 100 && !spec.Open)
                {
                    notch.State = FinalAscentSetupWindow.NotchState.Off;
                    notch.Reason = "chain.scale.closed";
                }
                else
                {
                    var trial = new List<ChainBlock>(probe);
                    trial[index] = probe[index].WithScale(percent).WithForm(block.Form);
                    notch.Reason = FinalAscentChain.ScaleCostProblem(trial);
                    notch.State = notch.Reason != null ? FinalAscentSetupWindow.NotchState.Over : FinalAscentSetupWindow.NotchState.Ok;
                }
                _notches.Add(notch);
            }
        }

        private int NotchIndexOf(int percent)
        {
            for (int i = 0; i < _notches.Count; i++)
                if (_notches[i].Percent == percent)
                    return i;
            return -1;
        }

        /// <summary>
        /// Sets the popup title and lays the step buttons evenly over 470 units, adding pooled
        /// buttons when a block has more steps than exist. Example: 5 steps are each (470 - 16) / 5
        /// = 90.8 wide, centred from -170 + 45.4 in strides of 94.8. Off steps are shown struck
        /// through. A block with no steps shows the "cannot be sized" line instead.
        /// </summary>
        private void LayoutPanel()
        {
            var block = FinalAscentSetup.Chain[_scaleRow.Index];
            _popupTitle.text = FinalAscentText.Format("chain.edit.title", FinalAscentChain.BlockTitle(block));
            int count = _notches.Count;
            while (_notchButtons.Count < count)
                AddStep(_notchButtons.Count);
            _axisLabel.gameObject.SetActive(count > 0);
            float width = (PopStepsRight - PopStepsLeft - StepGap * (count - 1)) / Mathf.Max(1, count);
            for (int i = 0; i < _notchButtons.Count; i++)
            {
                bool used = i < count;
                _notchButtons[i].gameObject.SetActive(used);
                if (!used)
                    continue;
                float x = PopStepsLeft + width * 0.5f + i * (width + StepGap);
                FinalAscentUiKit.Place(_notchButtons[i].gameObject, x, PopSizeY, width, PopStepHigh);
                var notch = _notches[i];
                _notchTexts[i].text = notch.State != FinalAscentSetupWindow.NotchState.Off
                    ? notch.Percent + "%"
                    : "<s>" + notch.Percent + "%</s>";
            }
            _noSize.gameObject.SetActive(count == 0);
            if (count == 0)
                _noSize.text = FinalAscentText.Format("chain.scale.kind", FinalAscentChain.TitleOf(block.Kind));
        }

        /// <summary>
        /// Repaints the popup from the draft. The current step is blue, or accent when it is over a
        /// limit, and the other steps are dimmed unless Ok. The form buttons show only for vanilla
        /// kinds that can descend or go flat, with the flat button only for kinds that can go flat.
        /// Down and flat are painted unavailable when not allowed. The info line gives the distance
        /// and form, or the cost reason when the current step is over.
        /// </summary>
        private void SyncPanel()
        {
            var chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count)
                return;
            ScaleAxis axis = FinalAscentChain.AxisOf(_draft);
            int current = NotchIndexOf(_draft.Percent);
            _axisLabel.text = FinalAscentText.Get(axis == ScaleAxis.Length ? "chain.scale.length" : "chain.scale.height");
            // A draft percent that is not among the steps leaves current at -1, so no step is
            // highlighted and nothing counts as over.
            bool over = current >= 0 && _notches[current].State == FinalAscentSetupWindow.NotchState.Over;
            for (int i = 0; i < _notches.Count; i++)
            {
                var button = _notchButtons[i];
                if (i == current)
                {
                    button.targetGraphic.color = over ? FinalAscentUiKit.Accent : FinalAscentUiKit.Blue;
                    _notchTexts[i].color = Color.white;
                }
                else
                {
                    button.targetGraphic.color = FinalAscentUiKit.Inset;
                    _notchTexts[i].color = _notches[i].State == FinalAscentSetupWindow.NotchState.Ok ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
                }
            }
            bool forms = _draft.Mod == null && (FinalAscentChain.CanDescend(_draft.Kind) || FinalAscentChain.CanFlat(_draft.Kind));
            _formLabel.gameObject.SetActive(forms);
            _formUp.gameObject.SetActive(forms);
            _formDown.gameObject.SetActive(forms);
            bool flat = forms && FinalAscentChain.CanFlat(_draft.Kind);
            _formFlat.gameObject.SetActive(flat);
            LayoutForms(flat);
            FormFace(_formUp, _draft.Form == ChainForm.Up, true);
            FormFace(_formDown, _draft.Form == ChainForm.Down, DraftMay(ChainForm.Down));
            FormFace(_formFlat, _draft.Form == ChainForm.Flat, DraftMay(ChainForm.Flat));
            string info = axis == ScaleAxis.None
                ? ""
                : FinalAscentText.Format(axis == ScaleAxis.Length ? "chain.scale.walk" : "chain.scale.climb", Thousands(MetresOf(_draft, _draft.Percent)));
            string formLine = _draft.Down ? FinalAscentText.Get("chain.form.downline")
                : _draft.Flat ? FinalAscentText.Get("chain.form.flatline")
                : "";
            if (formLine.Length > 0)
                info = info.Length > 0 ? info + Dot + formLine : formLine;
            string problem = over ? CostReason(_notches[current].Reason, FinalAscentChain.CostOf(DraftChain())) : null;
            _popupInfo.text = problem ?? info;
            _popupInfo.color = problem != null ? FinalAscentUiKit.Accent : FinalAscentUiKit.InkDim;
        }

        /// <summary>
        /// Chosen forms are blue with white ink, available ones inset with normal ink, and
        /// unavailable ones greyed; the icon added by WithIcon follows the ink.
        /// </summary>
        private static void FormFace(Button button, bool chosen, bool can)
        {
            button.targetGraphic.color = chosen ? FinalAscentUiKit.Blue : can ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
            Color ink = chosen ? Color.white : can ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
            var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
                text.color = ink;
            var icon = button.transform.Find("FormIcon");
            if (icon != null)
                icon.GetComponent<Image>().color = ink;
        }

        /// <summary>
        /// Splits 470 units into two or three columns. With three, each is (470 - 8) / 3 = 154 wide
        /// and the flat button keeps its place from BuildScalePanel. With two, up and down each
        /// take (470 - 4) / 2 = 233.
        /// </summary>
        private void LayoutForms(bool flat)
        {
            int count = flat ? 3 : 2;
            float width = (PopStepsRight - PopStepsLeft - (count - 1) * StepGap) / count;
            FinalAscentUiKit.Place(_formUp.gameObject, PopStepsLeft + width * 0.5f, PopFormY, width, PopStepHigh);
            FinalAscentUiKit.Place(_formDown.gameObject, PopStepsLeft + width * 1.5f + StepGap, PopFormY, width, PopStepHigh);
        }

        /// <summary>
        /// Puts an icon left of the centred label: the label moves 28 units right, and the icon
        /// sits half the text width plus 3 left of the centre. Nothing is added without a label or
        /// sprite.
        /// </summary>
        private static void WithIcon(Button button, Sprite sprite)
        {
            var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text == null || sprite == null)
                return;
            float textWidth = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;
            FinalAscentUiKit.Stretch(text.gameObject, 28f, 0f, 0f, 0f);
            var icon = FinalAscentUiKit.Node("FormIcon", button.transform).AddComponent<Image>();
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            FinalAscentUiKit.Place(icon.gameObject, -textWidth * 0.5f - 3f, 0f, 22f, 22f);
        }

        /// <summary>
        /// Picks a step for the draft. An Off step leaves the draft alone and shows its reason as
        /// an error note; picking the current step repaints nothing.
        /// </summary>
        private void Pick(int index)
        {
            var chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || index < 0 || index >= _notches.Count || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count)
                return;
            var notch = _notches[index];
            if (notch.State == FinalAscentSetupWindow.NotchState.Off)
            {
                Note(FinalAscentText.Format(notch.Reason, FinalAscentChain.TitleOf(chain[_scaleRow.Index].Kind)), true);
                return;
            }
            if (_draft.Percent != notch.Percent)
            {
                _draft = _draft.WithScale(notch.Percent);
                SyncPanel();
            }
        }

        /// <summary>
        /// Switches the draft's form. A form not allowed here shows the "never" tip as an error
        /// note, when that tip has text, and changes nothing. A percent that is not a step of the
        /// new form is snapped to one. Steps are graded again when the axis changes or when flat is
        /// left or entered, since those can change the steps.
        /// </summary>
        private void PickForm(ChainForm form)
        {
            if (_scaleRow == null || _draft.Form == form)
                return;
            if (!DraftMay(form))
            {
                string never = FinalAscentTipBox.Lookup(form == ChainForm.Flat ? "tip.chain.form.flat.never" : "tip.chain.form.down.never");
                if (never.Length > 0)
                    Note(never, true);
                return;
            }
            var before = _draft;
            _draft = _draft.WithForm(form);
            if (!Contains(FinalAscentChain.NotchesOf(_draft), _draft.Percent))
                _draft = _draft.WithScale(FinalAscentChain.SnapScale(_draft, _draft.Percent));
            if (FinalAscentChain.AxisOf(before) != FinalAscentChain.AxisOf(_draft) || before.Form == ChainForm.Flat || form == ChainForm.Flat)
            {
                GradeNotches(_scaleRow.Index, _draft);
                LayoutPanel();
            }
            SyncPanel();
        }

        /// <summary>
        /// Moves through the forms as numbers 0 to 2 in the given direction and picks the first one
        /// allowed. When none is allowed, the next form is picked anyway, so PickForm shows why it
        /// cannot be used.
        /// </summary>
        private void StepForm(int dir)
        {
            int current = (int)_draft.Form;
            for (int form = current + dir; form >= 0 && form <= 2; form += dir)
            {
                if (DraftMay((ChainForm)form))
                {
                    PickForm((ChainForm)form);
                    return;
                }
            }
            int next = current + dir;
            if (next >= 0 && next <= 2)
                PickForm((ChainForm)next);
        }

        /// <summary>
        /// Moves to the next step in the given direction that is not Off, skipping Off ones. From a
        /// percent that is not a step the search starts at -1, so a move up begins at the first
        /// step.
        /// </summary>
        private void Nudge(int dir)
        {
            if (_scaleRow == null)
                return;
            for (int i = NotchIndexOf(_draft.Percent) + dir; i >= 0 && i < _notches.Count; i += dir)
            {
                if (_notches[i].State != FinalAscentSetupWindow.NotchState.Off)
                {
                    Pick(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs the popup each frame. It closes when the window, tab or mode goes away, and a click
        /// outside the panel closes it without applying. A confirm press applies the draft, except
        /// on the opening frame or when it came from a mouse click, so clicking a button inside the
        /// panel does not count as confirm. Up and down change the form once per press, with down
        /// moving to the next higher form number. Left and right step the size and repeat like the
        /// grab.
        /// </summary>
        private void PollScale()
        {
            if (_scaleRow == null)
                return;
            if (_root == null || !_root.activeInHierarchy || _tab != TabSetup || !FinalAscentSetup.ChainOn || _scaleRow.Index < 0)
            {
                CloseScale(true);
                return;
            }
            var mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && Time.frameCount != _scaleOpenFrame && !Over(_panelRect, mouse.position.ReadValue()))
            {
                CloseScale(true);
                return;
            }
            var input = Singleton<UIInputHandler>.Instance;
            if (input != null && input.confirmWasPressed && Time.frameCount != _scaleOpenFrame
                && (mouse == null || !mouse.leftButton.wasPressedThisFrame))
            {
                _scaleCloseFrame = Time.frameCount;
                ApplyEdit();
                return;
            }
            int vertical = ReadNav(false);
            if (vertical != _formHeld)
            {
                _formHeld = vertical;
                if (vertical != 0)
                    StepForm(vertical < 0 ? 1 : -1);
            }
            int side = ReadSide();
            if (side == 0)
            {
                _scaleHeld = 0;
                return;
            }
            if (side != _scaleHeld)
            {
                _scaleHeld = side;
                _scaleRepeatAt = Time.unscaledTime + RepeatAfter;
                Nudge(side);
                return;
            }
            if (Time.unscaledTime >= _scaleRepeatAt)
            {
                _scaleRepeatAt = Time.unscaledTime + RepeatEvery;
                Nudge(side);
            }
        }

        /// <summary>
        /// The camera the pointer tests need: none for an overlay canvas, otherwise the root
        /// canvas's world camera.
        /// </summary>
        private Camera UiCamera()
        {
            Canvas canvas = _root != null ? _root.GetComponentInParent<Canvas>() : null;
            canvas = canvas != null ? canvas.rootCanvas : null;
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;
            return canvas.worldCamera;
        }

        private bool Over(RectTransform rect, Vector2 screen)
        {
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, screen, UiCamera());
        }

        /// <summary>
        /// True when the rect's world corners overlap the list viewport's, or when either is
        /// missing.
        /// </summary>
        private bool InView(RectTransform rect)
        {
            var view = _chainScroll != null ? _chainScroll.transform as RectTransform : null;
            if (view == null || rect == null)
                return true;
            var viewCorners = new Vector3[4];
            var corners = new Vector3[4];
            view.GetWorldCorners(viewCorners);
            rect.GetWorldCorners(corners);
            return corners[2].y > viewCorners[0].y && corners[0].y < viewCorners[2].y
                && corners[2].x > viewCorners[0].x && corners[0].x < viewCorners[2].x;
        }

        /// <summary>
        /// Builds the popup once, hidden: a backdrop over the window and a dimmer over the card,
        /// both catching clicks, then the panel. The panel has a title, an axis label and a size
        /// line that steps on the mouse wheel, and a "cannot be sized" label. Below these are the
        /// form buttons with icons, the info line, reset and done, and six step buttons;
        /// LayoutPanel adds more steps when needed. Navigation is off on its buttons, so keys reach
        /// PollScale rather than moving the selection.
        /// </summary>
        private void BuildScalePanel()
        {
            _backdrop = FinalAscentUiKit.Node("EditBackdrop", _root.transform);
            FinalAscentUiKit.Stretch(_backdrop, 0f, 0f, 0f, 0f);
            FinalAscentUiKit.Box(_backdrop, new Color(0f, 0f, 0f, 0.5f), null).raycastTarget = true;
            _backdrop.SetActive(false);
            if (_card != null)
            {
                _cardDim = FinalAscentUiKit.Node("EditDim", _card.transform);
                FinalAscentUiKit.Stretch(_cardDim, 0f, 0f, 0f, 0f);
                FinalAscentUiKit.Box(_cardDim, new Color(0f, 0f, 0f, 0.45f), FinalAscentUiKit.CardSprite).raycastTarget = true;
                _cardDim.SetActive(false);
            }
            _panel = FinalAscentUiKit.Node("EditPopup", _root.transform);
            _panelRect = FinalAscentUiKit.Place(_panel, 0f, 0f, PopW, PopH);
            FinalAscentUiKit.Box(_panel, FinalAscentUiKit.Card, null).raycastTarget = true;
            FinalAscentUiKit.Edge(_panel.transform, 4f);

            _popupTitle = FinalAscentUiKit.Label(_panel.transform, "", 34f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Place(_popupTitle.gameObject, 0f, 138f, 600f, 48f);
            _popupTitle.textWrappingMode = TextWrappingModes.NoWrap;
            _popupTitle.enableAutoSizing = true;
            _popupTitle.fontSizeMax = 34f;
            _popupTitle.fontSizeMin = 18f;

            _axisLabel = FinalAscentUiKit.Label(_panel.transform, "", 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_axisLabel.gameObject, PopLabelX, PopSizeY, PopLabelW, 40f);
            _axisLabel.textWrappingMode = TextWrappingModes.NoWrap;
            _axisLabel.enableAutoSizing = true;
            _axisLabel.fontSizeMax = 24f;
            _axisLabel.fontSizeMin = 12f;

            var sizeLine = FinalAscentUiKit.Node("SizeLine", _panel.transform);
            FinalAscentUiKit.Place(sizeLine, 0f, PopSizeY, 620f, 50f);
            FinalAscentUiKit.Box(sizeLine, new Color(0f, 0f, 0f, 0f), null).raycastTarget = true;
            FinalAscentTip.Attach(sizeLine, "tip.chain.steps");
            sizeLine.AddComponent<FinalAscentWheelStep>().OnStep = Nudge;

            _noSize = FinalAscentUiKit.Label(_panel.transform, "", 22f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_noSize.gameObject, 0f, PopSizeY, 600f, 40f);

            _formLabel = FinalAscentUiKit.Label(_panel.transform, FinalAscentText.Get("chain.form"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_formLabel.gameObject, PopLabelX, PopFormY, PopLabelW, 40f);
            _formLabel.textWrappingMode = TextWrappingModes.NoWrap;
            _formLabel.enableAutoSizing = true;
            _formLabel.fontSizeMax = 24f;
            _formLabel.fontSizeMin = 12f;

            // Three equal columns over 470 units with two 4 unit gaps, 154 wide each; LayoutForms
            // widens up and down when the flat button is hidden.
            float formWidth = (PopStepsRight - PopStepsLeft - 2f * StepGap) / 3f;
            _formUp = FinalAscentUiKit.Push(_panel.transform, PopStepsLeft + formWidth * 0.5f, PopFormY, formWidth, PopStepHigh, FinalAscentText.Get("chain.form.up"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 22f);
            _formDown = FinalAscentUiKit.Push(_panel.transform, PopStepsLeft + formWidth * 1.5f + StepGap, PopFormY, formWidth, PopStepHigh, FinalAscentText.Get("chain.form.down"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 22f);
            _formFlat = FinalAscentUiKit.Push(_panel.transform, PopStepsRight - formWidth * 0.5f, PopFormY, formWidth, PopStepHigh, FinalAscentText.Get("chain.form.flat"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 22f);
            WithIcon(_formUp, FinalAscentGlyphs.Mountain());
            WithIcon(_formDown, FinalAscentGlyphs.Down());
            WithIcon(_formFlat, FinalAscentGlyphs.Lagoon());
            _formUp.navigation = new Navigation { mode = Navigation.Mode.None };
            _formDown.navigation = new Navigation { mode = Navigation.Mode.None };
            _formFlat.navigation = new Navigation { mode = Navigation.Mode.None };
            _formUp.onClick.AddListener(() => PickForm(ChainForm.Up));
            _formDown.onClick.AddListener(() => PickForm(ChainForm.Down));
            _formFlat.onClick.AddListener(() => PickForm(ChainForm.Flat));
            FinalAscentTip.Attach(_formUp.gameObject, "tip.chain.form.up");
            FinalAscentTip.Attach(_formDown.gameObject, () => FinalAscentTipBox.Lookup(_scaleRow != null && !DraftMay(ChainForm.Down) ? "tip.chain.form.down.never" : "tip.chain.form.down"));
            FinalAscentTip.Attach(_formFlat.gameObject, () => FinalAscentTipBox.Lookup(_scaleRow != null && !DraftMay(ChainForm.Flat) ? "tip.chain.form.flat.never" : "tip.chain.form.flat"));

            _popupInfo = FinalAscentUiKit.Label(_panel.transform, "", 22f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_popupInfo.gameObject, 0f, PopInfoY, 600f, 56f);

            var reset = FinalAscentUiKit.Push(_panel.transform, -150f, -134f, 270f, 58f, FinalAscentText.Get("chain.edit.reset"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 28f);
            reset.navigation = new Navigation { mode = Navigation.Mode.None };
            reset.onClick.AddListener(ResetEdit);
            FinalAscentTip.Attach(reset.gameObject, "tip.chain.edit.reset");
            var done = FinalAscentUiKit.Push(_panel.transform, 150f, -134f, 270f, 58f, FinalAscentText.Get("chain.edit.done"), FinalAscentUiKit.Blue, Color.white, 28f);
            done.navigation = new Navigation { mode = Navigation.Mode.None };
            done.onClick.AddListener(ApplyEdit);
            FinalAscentTip.Attach(done.gameObject, "tip.chain.edit.done");

            for (int i = 0; i < 6; i++)
                AddStep(i);
            _panel.SetActive(false);
        }

        /// <summary>
        /// Adds a hidden step button. The step index is captured for the click and the tooltip, so
        /// a button always stands for the same position in _notches.
        /// </summary>
        private void AddStep(int step)
        {
            var button = FinalAscentUiKit.Push(_panel.transform, 0f, PopSizeY, 50f, PopStepHigh, "", FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 22f);
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => Pick(step));
            var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            FinalAscentUiKit.Stretch(text.gameObject, 2f, 0f, 2f, 0f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMax = 22f;
            text.fontSizeMin = 12f;
            text.richText = true;
            _notchButtons.Add(button);
            _notchTexts.Add(text);
            FinalAscentTip.Attach(button.gameObject, () => NotchTip(step));
            button.gameObject.SetActive(false);
        }

        /// <summary>
        /// Tooltip for one step: closed steps get the closed tip, steps over a limit name the
        /// percent and the cost reason tested with the draft's form, and allowed steps name the
        /// percent and the distance.
        /// </summary>
        private string NotchTip(int step)
        {
            var chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count || step >= _notches.Count)
                return "";
            int index = _scaleRow.Index;
            var notch = _notches[step];
            if (notch.State == FinalAscentSetupWindow.NotchState.Off)
                return FinalAscentTipBox.Lookup("tip.chain.size.closed");
            if (notch.State == FinalAscentSetupWindow.NotchState.Over)
            {
                var probe = FinalAscentChain.Probe(chain);
                probe[index] = probe[index].WithScale(notch.Percent).WithForm(_draft.Form);
                return FinalAscentTipBox.Lookup("tip.chain.scale.over")
                    .Replace("{0}", notch.Percent.ToString())
                    .Replace("{1}", CostReason(notch.Reason, FinalAscentChain.CostOf(probe)));
            }
            string distance = FinalAscentText.Format(FinalAscentChain.AxisOf(_draft) == ScaleAxis.Length ? "chain.scale.walk" : "chain.scale.climb", Thousands(MetresOf(_draft, notch.Percent)));
            return FinalAscentTipBox.Lookup("tip.chain.scale.notch").Replace("{0}", notch.Percent.ToString()).Replace("{1}", distance);
        }

        // ---------------------------------------------------------------- adding and removing

        private void Remove(FinalAscentSetupWindow.ChainRow row)
        {
            // Removes the row's block. Focus is recorded before the change, because after it the
            // row objects show different blocks. Focus then goes to the first of these that is
            // usable: the next row's remove button (the row now at this index), the previous row's
            // remove button, the add button, then the previous row's biome dropdown.
            var chain = FinalAscentSetup.Chain;
            int index = row.Index;
            if (index < 0 || index >= chain.Count)
                return;
            bool ours = OursSelected();
            chain.RemoveAt(index);
            ChainChanged();
            var next = RowOf(index);
            var previous = RowOf(index - 1);
            Refocus(ours, next != null ? next.Remove : null, previous != null ? previous.Remove : null, _add, previous != null ? previous.Biome : null);
        }

        /// <summary>
        /// The chain may grow while there is no cost or too-many problem and the row count is below
        /// the most allowed.
        /// </summary>
        private bool CanGrow(int rowCount)
        {
            return !FinalAscentChain.IsCostProblem(_chainProblem) && _chainProblem != "chain.toomany" && rowCount < FinalAscentChain.MostRows;
        }

        private void AddBlock()
        {
            var chain = FinalAscentSetup.Chain;
            if (!CanGrow(FinalAscentChain.Rows(chain)))
                return;
            bool ours = OursSelected();
            int index = chain.Count;
            // A new block is a shore with variant 0, added at the end, which is the top of the
            // list; the scroll then glides to it.
            chain.Add(new ChainBlock(ChainKind.Shore, 0));
            ChainChanged();
            _chainScroll.Glide(_chainScroll.Room);
            var row = RowOf(index);
            Refocus(ours, _add, row != null ? row.Biome : null);
        }

        // Duplicates the row, together with the row it shares its root with.
        private void Duplicate(FinalAscentSetupWindow.ChainRow row)
        {
            var chain = FinalAscentSetup.Chain;
            int index = row.Index;
            if (index < 0 || index >= chain.Count || !CanGrow(FinalAscentChain.Rows(chain)))
                return;
            bool ours = OursSelected();
            // Example: if block 4 shares its root with block 3, duplicating 4 gives start 3 and
            // length 2. Copies of 3 and 4 go in at 5 and 6, and the copy of the clicked block is
            // at index + length = 6.
            int start = FinalAscentChain.SharesRoot(chain, index) ? index - 1 : index;
            int length = FinalAscentChain.SharesRoot(chain, start + 1) ? 2 : 1;
            chain.InsertRange(start + length, chain.GetRange(start, length));
            ChainChanged();
            var copy = RowOf(index + length);
            if (copy != null)
                _chainScroll.Reveal(copy.Root.transform as RectTransform);
            Refocus(ours, copy != null ? copy.Dupe : null, row.Dupe, copy != null ? copy.Biome : null);
        }

        private void CopyCode()
        {
            // Copies the share code as ChainCode builds it, which takes the random-variants box
            // into account.
            GUIUtility.systemCopyBuffer = ChainCode();
            Note(FinalAscentText.Get("chain.copied"), false);
        }

        private void PasteCode()
        {
            // A code that does not parse shows an error note and leaves the chain untouched. A
            // good one replaces the chain's contents in the same list, and a note says how many
            // blocks came in and whether sizes were changed.
            if (!FinalAscentChain.ParseCode(GUIUtility.systemCopyBuffer, out List<ChainBlock> parsed, out bool scaled))
            {
                Note(FinalAscentText.Get("chain.badcode"), true);
                return;
            }
            FinalAscentSetup.Chain.Clear();
            FinalAscentSetup.Chain.AddRange(parsed);
            _codeNote = FinalAscentText.Format("chain.pasted", parsed.Count) + (scaled ? " " + FinalAscentText.Get("chain.paste.scaled") : "");
            _codeNoteBad = false;
            _codeNoteUntil = Time.unscaledTime + 4f;
            ChainChanged();
            _chainScroll.Jump(0f);
        }

        private void Note(string text, bool bad)
        {
            // Any note lasts four seconds from now before Update drops it.
            _codeNote = text;
            _codeNoteBad = bad;
            _codeNoteUntil = Time.unscaledTime + 4f;
            ApplyWarning();
        }

        private FinalAscentSetupWindow.ChainRow RowOf(int index)
        {
            // Null for an index outside the pool or a hidden row, which holds no block.
            if (index < 0 || index >= _rows.Count || !_rows[index].Root.activeSelf)
                return null;
            return _rows[index];
        }

        /// <summary>
        /// True when the selected object is inside this window; Refocus then forces the selection,
        /// rather than leaving focus somewhere else.
        /// </summary>
        private bool OursSelected()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && _root != null && selected.transform.IsChildOf(_root.transform);
        }

        private static void Refocus(bool ours, params Selectable[] targets)
        {
            // Selects the first target that is active and interactable. Errors from the game's
            // selection helper are swallowed, and when focus was inside the window the EventSystem
            // selection is also set directly if it did not take.
            Selectable target = null;
            foreach (var candidate in targets)
            {
                if (candidate != null && candidate.gameObject.activeInHierarchy && candidate.IsInteractable())
                {
                    target = candidate;
                    break;
                }
            }
            if (target == null)
                return;
            try
            {
                UIInputHandler.SetSelectedObject(target.gameObject);
            }
            catch (Exception)
            {
            }
            var events = EventSystem.current;
            if (ours && events != null && events.currentSelectedGameObject != target.gameObject)
                events.SetSelectedGameObject(target.gameObject);
        }

        // ---------------------------------------------------------------- starting

        private static bool CustomRunBlocked()
        {
            // A custom run is refused with a warning when any player runs an older mod version
            // than this check asks for.
            if (FinalAscentCustomRun.Chosen && FinalAscentVersions.AnyOlder("2.6.0"))
            {
                FinalAscentRunToast.Warn("custom.oldplayers");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a setup-tab run. The checks come in order: custom run, apocalypse, chain
        /// problems, known blocks, room RAM, random blocks, mod availability, or swaps for a
        /// classic run. Any failure stops the start. The seed is drawn or taken from the field, and
        /// a chain with random blocks is rolled with that seed and checked again. The setup is
        /// saved and the window hidden. StartGame then runs with Confirmed and Pending set, and
        /// both are cleared in finally.
        /// </summary>
        private void Launch()
        {
            if (CustomRunBlocked())
                return;
            if (FinalAscentApocalypse.Wanted && !FinalAscentBallMode.AllKnow())
                return;
            var chain = FinalAscentSetup.ChainOn ? FinalAscentSetup.Chain : null;
            if (chain != null)
            {
                var probe = FinalAscentChain.Probe(chain);
                if (FinalAscentChain.ProblemHere(probe, out _) != null)
                {
                    // A problem found here resyncs the window, so the warning line shows it.
                    SyncEnabled();
                    return;
                }
                if (!FinalAscentChain.IsClassic(chain) && !FinalAscentChain.AllKnow(probe))
                    return;
                // The room RAM check is skipped for chains with random blocks here and done on the
                // rolled chain below.
                if (!FinalAscentChain.IsClassic(chain) && !FinalAscentChain.HasRandom(chain) && !FinalAscentChain.RoomFits(probe, false, out _, out _))
                    return;
                if (FinalAscentChain.HasRandom(chain) && !FinalAscentChain.AllKnowLevel(17, "chain.oldplayers"))
                    return;
                if (!FinalAscentModBiomes.AllHave(chain))
                    return;
            }
            else if (!FinalAscentSetup.SwapsReady())
            {
                return;
            }
            FinalAscentSetup.RandomSeed = _randomSeed.isOn;
            FinalAscentSetup.RandomVariants = _randomVariants.isOn;
            if (FinalAscentSetup.RandomSeed)
            {
                // Random.Range with ints excludes its upper bound, so drawn seeds run from 1 to
                // 999998.
                FinalAscentSetup.ChosenSeed = Random.Range(1, 999999);
            }
            else if (!int.TryParse(_seed.text, out int seed) || seed <= 0)
            {
                FinalAscentSetup.ChosenSeed = Random.Range(1, 999999);
                Plugin.Log.LogInfo($"{Tag} No usable seed entered - drawing one ({FinalAscentSetup.ChosenSeed}).");
            }
            else
            {
                FinalAscentSetup.ChosenSeed = seed;
            }
            if (chain != null && FinalAscentChain.HasRandom(chain))
            {
                // The canonical chain is rolled with the chosen seed, so the check sees the blocks
                // the run will use.
                var rolled = FinalAscentChain.Roll(FinalAscentChain.Canonical(chain, FinalAscentSetup.RandomVariants), FinalAscentSetup.ChosenSeed, new List<int>());
                if (!FinalAscentChain.AllKnow(rolled) || (!FinalAscentChain.IsClassic(rolled) && !FinalAscentChain.RoomFits(rolled, false, out _, out _)))
                    return;
            }
            Plugin.Log.LogInfo($"{Tag} Start with seed {FinalAscentSetup.ChosenSeed} "
                + "(" + (FinalAscentSetup.RandomSeed ? "drawn" : "entered") + "), variants "
                + (FinalAscentSetup.RandomVariants ? "random" : "chosen: " + FinalAscentSetup.Serialize())
                + (chain != null ? ", Builder " + FinalAscentChain.Format(chain) + "." : "."));
            FinalAscentSetupMemory.Save();
            _chainDirty = false;
            Hide();
            Confirmed = true;
            FinalAscentCustomRun.Pending = FinalAscentCustomRun.Chosen;
            try
            {
                _pass.StartGame();
            }
            finally
            {
                Confirmed = false;
                FinalAscentCustomRun.Pending = false;
            }
        }

        /// <summary>
        /// Starts the daily run from the start button. An outdated allow list or allow-list issues
        /// first show their window and then start unranked. Otherwise the run is ranked unless a
        /// custom run is chosen.
        /// </summary>
        private void StartDaily()
        {
            var issues = FinalAscentAllowList.Issues();
            if (FinalAscentAllowList.Outdated)
            {
                FinalAscentModsWindow.ShowOutdated(() => LaunchDaily(true, false));
                return;
            }
            if (issues.Count > 0)
            {
                FinalAscentModsWindow.Show(issues, () => LaunchDaily(true, false));
                return;
            }
            LaunchDaily(FinalAscentCustomRun.Chosen, false);
        }

        /// <summary>
        /// The daily apocalypse run is refused with a warning when any player is on an older
        /// version than this check asks for, and it waits until all players know the ball mode. It
        /// is always unranked.
        /// </summary>
        private void LaunchDailyApocalypse()
        {
            if (FinalAscentVersions.AnyOlder("3.4.0"))
            {
                FinalAscentRunToast.WarnAgain("daily.apo.oldplayers", "3.4.0");
                return;
            }
            if (!FinalAscentBallMode.AllKnow())
                return;
            LaunchDaily(true, true);
        }

        /// <summary>
        /// Starts the daily map with today's seed. The allow list is marked unranked when the run
        /// is unranked, apocalypse or custom. DailyRun and DailyApocalypse are set only for the
        /// StartGame call and cleared in finally.
        /// </summary>
        private void LaunchDaily(bool unranked, bool apocalypse = false)
        {
            if (CustomRunBlocked())
                return;
            FinalAscentAllowList.MarkStart(unranked || apocalypse || FinalAscentCustomRun.Chosen);
            FinalAscentSetup.ChosenSeed = FinalAscentDaily.Today;
            Plugin.Log.LogInfo($"{Tag} Start of the daily map: seed {FinalAscentSetup.ChosenSeed}"
                + (apocalypse ? ", with Apocalypse (unranked)" : "")
                + (_daily.Built != null ? ", in the map cache (" + Path.GetFileName(_daily.Built.Path) + ")." : ", being built."));
            Hide();
            Confirmed = true;
            DailyRun = true;
            DailyApocalypse = apocalypse;
            FinalAscentCustomRun.Pending = FinalAscentCustomRun.Chosen;
            try
            {
                _pass.StartGame();
            }
            finally
            {
                Confirmed = false;
                DailyRun = false;
                DailyApocalypse = false;
                FinalAscentCustomRun.Pending = false;
            }
        }

        /// <summary>
        /// Starts a saved map from the maps tab. A map that carries a chain line must parse, have
        /// every block known, fit the room and pass the RAM check. Its swaps must then be ready.
        /// The entry is pinned in the map cache and its seed used. After StartGame the pin is
        /// cleared unless loading started during this call.
        /// </summary>
        internal void LaunchMap(FinalAscentMapCache.Entry entry)
        {
            if (CustomRunBlocked())
                return;
            if (FinalAscentApocalypse.Wanted && !FinalAscentBallMode.AllKnow())
                return;
            if (FinalAscentChain.InLine(entry.Variants) != null)
            {
                var chain = FinalAscentChain.FromLine(entry.Variants);
                if (chain == null)
                {
                    FinalAscentRunToast.WarnAgain("maps.bad.chain");
                    return;
                }
                if (!FinalAscentChain.AllKnow(chain) || !FinalAscentChain.RoomFits(chain, false, out _, out _))
                    return;
                var cost = FinalAscentChain.CostOf(chain);
                if (FinalAscentChain.RamProblem(cost) != null)
                {
                    FinalAscentRunToast.WarnAgain("chain.cost.ram", FinalAscentChain.Gb(cost.RamMb), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb));
                    return;
                }
            }
            if (!FinalAscentSetup.SwapsReady(entry.Choices) || !FinalAscentSetup.SwapsReady(entry.Variants))
                return;
            bool wasLoading = LoadingScreenHandler.loading;
            FinalAscentMapCache.Pin(entry);
            FinalAscentSetup.ChosenSeed = entry.Seed;
            Plugin.Log.LogInfo($"{Tag} Start with saved map: seed {entry.Seed}, {Path.GetFileName(entry.Path)}"
                + (entry.Foreign ? " (built with mod " + entry.Mod + " / PEAK " + entry.Game + ")." : "."));
            Hide();
            Confirmed = true;
            FinalAscentCustomRun.Pending = FinalAscentCustomRun.Chosen;
            try
            {
                _pass.StartGame();
            }
            finally
            {
                Confirmed = false;
                FinalAscentCustomRun.Pending = false;
                // The pin stays only when the loading screen was off before the call and on after
                // it; in every other case it is cleared.
                if (wasLoading || !LoadingScreenHandler.loading)
                    FinalAscentMapCache.Pin(null);
            }
        }

        // ---------------------------------------------------------------- types

        private sealed class ChainRow
        {
            /// <summary>
            /// A pooled list row's nodes and the state used to repaint it cheaply; Index ties it to
            /// a block.
            /// </summary>
            internal GameObject Root;
            internal TextMeshProUGUI Number;
            internal TMP_Dropdown Biome;
            internal TMP_Dropdown Variant;
            internal TextMeshProUGUI Dash;
            internal Button Grip;
            internal RectTransform Rect;
            internal Button Size;
            internal Image SizeIcon;
            internal TextMeshProUGUI SizeText;
            internal Image SizeArrow;
            internal Button Remove;
            internal Button Dupe;
            internal GameObject Link;
            /// <summary>
            /// What the variant spot currently lists: a vanilla kind's variants or a mod's frames.
            /// RefreshChain and ShowFrames rebuild the options only when these differ from the
            /// block.
            /// </summary>
            internal ChainKind? ShownKind;
            internal string ShownMod;
            /// <summary>
            /// Copies of the row's block kind and mod, set on each refresh and read by tooltips.
            /// </summary>
            internal ChainKind HeadKind;
            internal string HeadMod;
            /// <summary>
            /// The last packed look painted by PaintSize; -1 forces the first paint.
            /// </summary>
            internal int SizeState = -1;
            /// <summary>
            /// The block index this row shows, or -1 while the row is unused and hidden.
            /// </summary>
            internal int Index = -1;
        }

        private struct Notch
        {
            /// <summary>
            /// One size step in the popup: its percent, whether it is allowed, over a cost limit or
            /// closed, and the text key explaining why.
            /// </summary>
            internal int Percent;
            internal NotchState State;
            internal string Reason;
        }

        private enum NotchState : byte
        {
            /// <summary>
            /// Ok can be picked freely, Over can be picked but is shown in the accent colour with
            /// its cost reason, and Off cannot be picked.
            /// </summary>
            Ok = 0,
            Over = 1,
            Off = 2,
        }

        private struct RowPick
        {
            /// <summary>
            /// One entry of the builder's biome dropdown: a kind, plus a mod id and mod for mod
            /// biomes. Mod is null when the id cannot be found.
            /// </summary>
            internal ChainKind Kind;
            internal string ModId;
            internal TfaBiome Mod;
        }
    }
}
