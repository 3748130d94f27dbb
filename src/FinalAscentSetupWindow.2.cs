using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;
using UnityTime = UnityEngine.Time;

namespace TrueFinalAscent
{
    /// <summary>
    /// Replacement for PEAK's boarding-pass dialog. Two ways to play, one Start:
    /// the classic ascent with per-biome variants, or a Builder that stacks up to
    /// fifty biome segments and can scale any of them.
    /// </summary>
    internal sealed class FinalAscentSetupWindow : MonoBehaviour
    {
        // ---- singleton lifecycle -------------------------------------------------

        private static FinalAscentSetupWindow _instance;

        // ---- tabs ------------------------------------------------------------------

        private const int TabSetup = 0;
        private const int TabDaily = 1;
        private const int TabMaps = 2;

        // ---- state -----------------------------------------------------------------

        private BoardingPass _pass;
        private GameObject _root;
        private TMP_InputField _seed;
        private Toggle _randomSeed, _randomVariants;

        private readonly List<TMP_Dropdown> _drops = new List<TMP_Dropdown>();
        private readonly List<TMP_Text> _dropLabels = new List<TMP_Text>();

        /// <summary>A number with grouped thousands - commas, dots in German.</summary>
        internal static string Thousands(int value)
        {
            string text = value.ToString("N0", CultureInfo.InvariantCulture);
            // The invariant format always groups with commas, so German gets dots in their place.
            // For example, 12,345 becomes 12.345.
            return FinalAscentText.Current == "de" ? text.Replace(',', '.') : text;
        }

        /// <summary>Mod-supplied twins of the vanilla heads, null where no pack adds one.</summary>
        private readonly List<TMP_Dropdown> _heads = new List<TMP_Dropdown>();

        // ---- mode and chain -----------------------------------------------------------

        private const int ModeClassic = 0;
        private const int ModeBuilder = 1;

        private readonly List<Button> _modes = new List<Button>();

        // The window title, hidden on the Setup page where the mode tiles take its place.
        private TextMeshProUGUI _title;

        private GameObject _classicPart;
        private GameObject _chainPart;

        private RectTransform _chainContent;
        private FinalAscentChainScroll _chainScroll;
        private readonly List<ChainRow> _rows = new List<ChainRow>();

        private GameObject _peakRow;
        private Button _add;
        private TextMeshProUGUI _estimate;
        private TextMeshProUGUI _code;
        private Button _copy, _paste;

        /// <summary>What stops the current chain, or null when Start stands offered.</summary>
        private string _chainProblem;
        /// <summary>Row the problem sits on, -1 when it rests on the chain as a whole.</summary>
        private int _chainProblemAt = -1;
        private ChainRow _culprit;

        private string _codeNote;
        private bool _codeNoteBad;
        private float _codeNoteUntil;

        /// <summary>Whether the chain changed since it was last saved; closing the window saves it then.</summary>
        private static bool _chainDirty;

        /// <summary>Whether there was room for another row on the last refresh, so the copy
        /// buttons only repaint when that changes.</summary>
        private bool? _dupeRoom;

        /// <summary>The same move keys PEAK uses elsewhere, taken from its own actions so a
        /// remapped stick follows along.</summary>
        private InputAction _navigate;

        // A row held for moving glides along instead of jumping a whole row.
        private ChainRow _grabbed, _lastGrabbed;
        private int _heldDir;
        private float _repeatAt;
        private float _wheel;
        private bool _gliding;
        /// <summary>The frame a grab started or ended on, so the same press does not reopen it.</summary>
        private int _grabFrame = -1, _confirmEndFrame = -1;

        private const float RepeatAfter = 0.38f;
        private const float RepeatEvery = 0.075f;
        private const float GlideSpeed = 16f;

        // The stepping panel that hangs on a row's size button, with one notch per
        // stop on the chosen axis.
        private ChainRow _scaleRow, _lastScaleRow;
        private GameObject _panel;
        private RectTransform _panelRect;
        private TextMeshProUGUI _axisLabel;
        private readonly List<Button> _notchButtons = new List<Button>();
        private readonly List<TextMeshProUGUI> _notchTexts = new List<TextMeshProUGUI>();
        private readonly List<Notch> _notches = new List<Notch>();
        private int _scaleHeld;
        private float _scaleRepeatAt;
        private int _scaleOpenFrame = -1, _scaleCloseFrame = -1;

        /// <summary>The page shown, kept between opens; the Daily page on the first.</summary>
        private int _tab = TabDaily;
        /// <summary>The three pages the tabs swap between. Start acts on whichever one is up.</summary>
        private GameObject _setupPage;
        private FinalAscentMapsPage _maps;
        private FinalAscentDailyPage _daily;
        private Button _tabSetup, _tabDaily, _tabMaps;

        // The ascent selectors on every page, the ones offering the custom ascent, and their edit pens.
        private readonly List<TMP_Dropdown> _grades = new List<TMP_Dropdown>();
        private readonly HashSet<TMP_Dropdown> _withCustom = new HashSet<TMP_Dropdown>();
        private readonly List<Button> _pens = new List<Button>();
        private Color _custom = new Color(0.55f, 0.32f, 0.85f, 1f);

        /// <summary>Whether Start is painted red, checked twice a second.</summary>
        private bool _red;
        private float _redAt;

        /// <summary>The biomes behind the classic dropdowns, in the same order.</summary>
        private readonly List<FinalAscentSetup.BiomeVariants> _shown = new List<FinalAscentSetup.BiomeVariants>();
        private Button _start;
        private TextMeshProUGUI _startLabel, _warning, _status;

        /// <summary>What the row biome dropdowns currently offer, in option order.</summary>
        private List<RowPick> _picks = new List<RowPick>();

        // ---- layout ------------------------------------------------------------------

        private const float Width = 1560f, Height = 900f;

        private const float Margin = 90f;

        // The mode tiles and their row.
        private const float ModeW = 540f, ModeH = 64f, ModeGap = 16f, ModeFont = 38f;

        // The Builder's chain list and the rows inside it.
        private const float ListX = 340f, ListY = -18f, ListW = 700f, ListH = 456f;
        private const float RowHigh = 46f;
        private const float PeakLocalY = 203f;
        private const float AddLocalY = 153f;
        private const float ViewTop = 126f;
        private const float ViewBottom = -226f;
        private const float RowStep = 50f;
        private const float RowBase = 25f;
        private const float ColNumber = 8f, ColLink = 30f, LinkW = 8f;
        private const float ColBiome = 154f, ColVariant = 367f, ColGrip = 483f, GripW = 46f;
        private const float ColSize = 544f, SizeW = 64f, ColRemove = 605f, ColDupe = 657f;
        private const float DropWide = 240f, VariantWide = 170f;
        private const float BarX = 345f;
        private const float PeakX = 357f, PeakW = 646f;
        private const string Dot = "  ·  ";
        private static readonly string[] ModeTitles =
        {
            "window.title", "chain.title"
        };
        private static readonly string[] ModeTips =
        {
            "tip.fa.mode.classic", "tip.fa.builder"
        };

        /// <summary>The estimator's middle band.</summary>
        private static readonly Color Amber = new Color(0.82f, 0.56f, 0.04f, 1f);

        /// <summary>In board order, the order the Builder lists them in.</summary>
        private static readonly ChainKind[] RowKinds =
        {
            ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa,
            ChainKind.Caldera, ChainKind.Kiln, ChainKind.Gloom, ChainKind.Citadel, ChainKind.Nadir
        };

        private const string Tag = "[FinalAscent]";

        private const float PanelX = 243f;
        private const float PanelW = 418f;
        private const float AxisW = 66f;
        private const float StepsLeft = -129f;
        private const float StepsRight = 203f;
        private const float StepGap = 4f;
        private const float StepHigh = 34f;

        private sealed class ChainRow
        {
            internal GameObject Root;
            internal TextMeshProUGUI Number;
            internal TMP_Dropdown Biome, Variant;
            internal TextMeshProUGUI Dash;
            internal Button Grip;
            internal RectTransform Rect;
            internal Button Size;
            internal Image SizeIcon;
            internal TextMeshProUGUI SizeText;
            internal Button Remove, Dupe;
            internal GameObject Link;
            internal ChainKind? ShownKind;
            /// <summary>Which mod the frame dropdown is showing, so it only refills when the
            /// frame changes.</summary>
            internal string ShownMod, HeadMod;
            internal ChainKind HeadKind;
            /// <summary>-1 while the row holds no block, so stale delegates cannot reach it.</summary>
            internal int Index = -1;
            /// <summary>What the Size button is showing, so it only repaints on a change.</summary>
            internal int SizeState = -1;
        }

        private struct Notch
        {
            internal int Percent;
            internal NotchState State;
            internal string Reason;
        }

        private enum NotchState : byte { Ok, Over, Off }

        /// <summary>What a row's biome dropdown offers at a position: one biome, a Random,
        /// or a synthetic option for a pick a removed pack left behind.</summary>
        private struct RowPick
        {
            internal ChainKind Kind;
            /// <summary>The pack id, null for a vanilla frame or Random.</summary>
            internal string ModId;
            /// <summary>The running pack, null when ModId names a pick we cannot roll.</summary>
            internal TrueFinalAscent.Api.TfaBiome Mod;
        }

        // ---- settings hooks ------------------------------------------------------------

        internal static bool Confirmed { get; private set; }

        /// <summary>Whether the run being confirmed is the daily map.</summary>
        internal static bool DailyRun { get; private set; }

        // ---- lifecycle -----------------------------------------------------------------

        private void Update()
        {
            PollGrab();
            PollScale();
            GlideRows();
            if (_codeNote != null && UnityTime.unscaledTime >= _codeNoteUntil)
            {
                _codeNote = null;
                ApplyWarning();
            }

            // The half-second throttle sits below the note expiry, so notes still clear on time.
            if (_start == null || UnityTime.unscaledTime < _redAt)
            {
                return;
            }

            _redAt = UnityTime.unscaledTime + 0.5f;
            // This is polled twice a second rather than every frame, because Issues() builds a
            // list on each call.
            bool red = _tab == TabDaily && (FinalAscentAllowList.Outdated || FinalAscentAllowList.Issues().Count > 0);
            if (red != _red)
            {
                _red = red;
                // Painted only on a change.
                _start.image.color = red ? FinalAscentModsWindow.Unranked : FinalAscentUiKit.Blue;
            }
        }

        /// <summary>The stage name behind a biome's text key.</summary>
        private static string StageOf(FinalAscentSetup.BiomeVariants biome) =>
            biome.Key.Substring("biome.".Length);

        /// <summary>Whether the window is up.</summary>
        internal static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeInHierarchy;

        /// <summary>
        /// Whether one of the window's own overlays is up, for the main menu's Escape - a
        /// held row or an open size panel. Escape folds the overlay back instead of closing
        /// the window.
        /// </summary>
        internal static bool HasOverlay => _instance != null
                                           && (_instance._grabbed != null || _instance._scaleRow != null)
                                           && IsOpen;

        /// <summary>
        /// Folds back the topmost overlay without closing the window, the way Escape meant
        /// it. A size panel is the later thing on screen, so it goes first.
        /// </summary>
        internal static void EndTopOverlay()
        {
            if (_instance == null)
            {
                return;
            }

            if (_instance._scaleRow != null)
            {
                _instance.CloseScale();
            }
            else
            {
                _instance.EndGrab();
            }
        }

        /// <summary>Closes the window if it is open, for when the boarding pass closes.</summary>
        internal static void CloseWithPass()
        {
            if (IsOpen)
            {
                _instance.Hide();
            }
        }

        /// <summary>
        /// Opens the window over the boarding pass, the way the apocalypse menu does. One
        /// menu at a time: the apocalypse window closes first.
        /// </summary>
        internal static void Show(BoardingPass pass)
        {
            FinalAscentApoWindow.CloseWithPass();
            // A changed language is applied by rebuilding the window, since the texts are set once
            // in Build.
            if (_instance != null && FinalAscentText.Changed())
            {
                // Rebuilt once for a changed language, on the next open.
                FinalAscentText.Load();
                Destroy(_instance.gameObject);
                _instance = null;
            }

            if (_instance == null)
            {
                Canvas canvas = pass.GetComponentInParent<Canvas>();
                GameObject host = new GameObject("FA_SetupWindow");
                host.transform.SetParent(canvas != null ? canvas.transform : pass.transform, false);
                _instance = host.AddComponent<FinalAscentSetupWindow>();
                _instance._pass = pass;
                _instance.Build();
            }

            _instance._pass = pass;
            _instance.Fill();
            _instance._root.SetActive(true);
            // Back on the page it was left on.
            _instance.ShowTab(_instance._tab);
            // Last, so the dim card buries the boarding pass behind it.
            _instance.transform.SetAsLastSibling();
        }

        private void Hide()
        {
            EndGrab();
            CloseScale(refresh: false);
            if (_chainDirty)
            {
                // Closing saves only when something changed since the last save.
                FinalAscentSetupMemory.Save();
                _chainDirty = false;
            }

            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        // ============================================================================
        // Layout
        // ============================================================================

        /// <summary>Builds the card, its tabs and all three pages.</summary>
        private void Build()
        {
            FinalAscentUiKit.Sample(_pass);
            // The pass's custom color is used only when it is set, since zero alpha means unset.
            if (_pass != null && _pass.customColor.a > 0f)
            {
                _custom = _pass.customColor;
            }

            _root = FinalAscentUiKit.Node("Window", transform);
            FinalAscentUiKit.Stretch(_root, 0, 0, 0, 0);

            GameObject shadeObject = FinalAscentUiKit.Node("Shade", _root.transform);
            FinalAscentUiKit.Stretch(shadeObject, 0, 0, 0, 0);
            FinalAscentUiKit.Box(shadeObject, new Color(0f, 0f, 0f, 0.78f));

            GameObject cardObject = FinalAscentUiKit.Node("Card", _root.transform);
            FinalAscentUiKit.Place(cardObject, 0f, 0f, Width, Height);
            FinalAscentUiKit.Box(cardObject, FinalAscentUiKit.Card, FinalAscentUiKit.CardSprite);

            Transform cardF = cardObject.transform;

            // Full-width dark bands: one across the top for the tabs, one across the bottom
            // behind the Start row.
            const float bandTop = 450f;
            const float left = -690f;
            GameObject bandTopObject = FinalAscentUiKit.Node("BandTop", cardF);
            FinalAscentUiKit.Place(bandTopObject, 0f, bandTop - 62f, Width, 124f);
            FinalAscentUiKit.Box(bandTopObject, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);
            GameObject bandBottomObject = FinalAscentUiKit.Node("BandBottom", cardF);
            FinalAscentUiKit.Place(bandBottomObject, 0f, -bandTop + 40f, Width, 80f);
            FinalAscentUiKit.Box(bandBottomObject, FinalAscentUiKit.Band, FinalAscentUiKit.CardSprite);

            // The title and its rule under the top band.
            const float headFont = 80f;
            _title = FinalAscentUiKit.Label(cardF, FinalAscentText.Get("window.title"),
                headFont, TextAlignmentOptions.Center, FinalAscentUiKit.Accent);
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            FinalAscentUiKit.Place(_title.gameObject, 0f, bandTop - 176f, 1380f, 84f);

            GameObject ruleObject = FinalAscentUiKit.Node("Rule", cardF);
            FinalAscentUiKit.Place(ruleObject, 0f, bandTop - 228f, 1380f, 3f);
            FinalAscentUiKit.Box(ruleObject, FinalAscentUiKit.Rule);

            // The tabs: Setup, Daily and Maps, each with its icon.
            const float modeIcon = 62f;
            _tabSetup = FinalAscentMapsPage.IconButton(cardF, 0f, bandTop - 62f, 300f, 66f,
                FinalAscentGlyphs.Gear(), FinalAscentText.Get("tab.setup"), FinalAscentUiKit.Card, FinalAscentUiKit.Blue);
            _tabSetup.onClick.AddListener(() => ShowTab(TabSetup));
            FinalAscentTip.Attach(_tabSetup.gameObject, "tip.tab.setup");

            _tabDaily = FinalAscentMapsPage.IconButton(cardF, -320f, bandTop - 62f, 300f, 66f,
                FinalAscentGlyphs.Calendar(), FinalAscentText.Get("tab.daily"), FinalAscentUiKit.Card, FinalAscentUiKit.Blue);
            _tabDaily.onClick.AddListener(() => ShowTab(TabDaily));
            FinalAscentTip.Attach(_tabDaily.gameObject, "tip.tab.daily");

            _tabMaps = FinalAscentMapsPage.IconButton(cardF, 320f, bandTop - 62f, 300f, 66f,
                FinalAscentGlyphs.Map(), FinalAscentText.Get("tab.maps"), FinalAscentUiKit.Card, FinalAscentUiKit.Blue);
            _tabMaps.onClick.AddListener(() => ShowTab(TabMaps));
            FinalAscentTip.Attach(_tabMaps.gameObject, "tip.tab.maps");

            FinalAscentTheme.Switch(cardF, 710f, bandTop - 62f, modeIcon,
                new Color(1f, 1f, 1f, 0.16f), Color.white);

            // --- the Setup page ---------------------------------------------------------------

            Transform c = cardF;
            _setupPage = FinalAscentUiKit.Node("SetupPage", c);
            FinalAscentUiKit.Stretch(_setupPage, 0, 0, 0, 0);
            c = _setupPage.transform;

            // Classic or Builder, as the first row under the band.
            BuildModes(c, bandTop);

            // The Maps and Daily pages, each filling the whole card.
            GameObject mapsPageObject = FinalAscentUiKit.Node("MapsPage", cardF);
            FinalAscentUiKit.Stretch(mapsPageObject, 0f, 0f, 0f, 0f);
            mapsPageObject.SetActive(false);

            GameObject dailyPageObject = FinalAscentUiKit.Node("DailyPage", cardF);
            FinalAscentUiKit.Stretch(dailyPageObject, 0f, 0f, 0f, 0f);
            dailyPageObject.SetActive(false);

            // --- the seed --------------------------------------------------------------------

            TextMeshProUGUI seedLabel = FinalAscentUiKit.Label(c, FinalAscentText.Get("seed.label"), ModeFont, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(seedLabel.gameObject, left + 66f, bandTop - 290f, 140f, 44f);
            FinalAscentTip.Attach(seedLabel.gameObject, "tip.fa.seed");

            _seed = FinalAscentUiKit.Input(c, left + 340f, bandTop - 290f, 360f, 62f);
            FinalAscentTip.Attach(_seed.gameObject, "tip.fa.seed");

            _randomSeed = FinalAscentUiKit.Check(c, left + 340f, bandTop - 364f, 360f, 48f, FinalAscentText.Get("seed.random"), StepHigh);
            _randomSeed.onValueChanged.AddListener(_ => SyncEnabled());
            FinalAscentTip.Attach(_randomSeed.gameObject, "tip.fa.seed.random");

            _randomVariants = FinalAscentUiKit.Check(c, left + 400f, bandTop - 430f, 480f, 48f, FinalAscentText.Get("variants.random"), StepHigh);
            _randomVariants.onValueChanged.AddListener(_ => SyncEnabled());
            FinalAscentTip.Attach(_randomVariants.gameObject, "tip.fa.variants.random");

            // --- the run setup ----------------------------------------------------------------

            _classicPart = FinalAscentUiKit.Node("Classic", c);
            FinalAscentUiKit.Stretch(_classicPart, 0, 0, 0, 0);
            Transform cl = _classicPart.transform;
            TextMeshProUGUI typesHeader = FinalAscentUiKit.Label(cl, FinalAscentText.Get("variants.heading"), 36f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(typesHeader.gameObject, left + 200f, bandTop - 506f, 440f, 42f);
            FinalAscentTip.Attach(typesHeader.gameObject, "tip.fa.variants");

            // Rule between the heading and the dropdowns below.
            GameObject rule2Object = FinalAscentUiKit.Node("Rule2", cl);
            FinalAscentUiKit.Place(rule2Object, 0f, bandTop - 534f, 1380f, 3f);
            FinalAscentUiKit.Box(rule2Object, FinalAscentUiKit.Rule);

            // One dropdown per biome that has variants, spread evenly across the card.
            List<FinalAscentSetup.BiomeVariants> classicA = new List<FinalAscentSetup.BiomeVariants>();
            foreach (FinalAscentSetup.BiomeVariants b in FinalAscentSetup.Catalogue)
            {
                if (b.Kind != FinalAscentSetup.Kind.None)
                {
                    classicA.Add(b);
                }
            }

            int classicCount = classicA.Count;
            const float classicSpan = 1380f;
            // The span is split evenly, and the Max guard covers a catalogue without variants. For
            // example, five biomes give 276 each, with the first centred at -690 + 138 = -552.
            float classicWidth = classicSpan / Mathf.Max(1, classicCount);
            float classicLeft = -classicSpan * 0.5f + classicWidth * 0.5f;
            for (int i = 0; i < classicCount; i++)
            {
                FinalAscentSetup.BiomeVariants biome = classicA[i];
                int col = i;
                float x = classicLeft + col * classicWidth;
                string stage = StageOf(biome);
                // A pack swap picker stands in for the biome's name where a pack offers one.
                TMP_Dropdown head = Head(cl, biome, stage, x, bandTop - 584f, classicWidth - 18f);
                TMP_Text label = head?.captionText
                                 ?? FinalAscentUiKit.Label(cl, FinalAscentText.Get(biome.Key),
                                     32f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
                if (head == null)
                {
                    FinalAscentUiKit.Place(label.gameObject, x, bandTop - 586f, classicWidth - 14f, 40f);
                }

                _dropLabels.Add(label);
                _heads.Add(head);

                TMP_Dropdown drop = FinalAscentUiKit.Drop(cl, x, bandTop - 640f, classicWidth - 18f, 54f);

                // Entry 0 is the random pick, the rest follow the array in order.
                var options = new List<string> { FinalAscentText.Get("pick.random") };
                for (int v = 0; v < biome.Names.Length; v++)
                {
                    options.Add(FinalAscentText.VariantLabel(biome, v));
                }

                drop.ClearOptions();
                drop.AddOptions(options);

                string biomeName = FinalAscentText.Get(biome.Key);
                FinalAscentTip.Attach(drop.gameObject, () => Named(FinalAscentTipBox.Lookup("tip.fa.variant"), biomeName));
                if (head == null)
                {
                    FinalAscentTip.Attach(label.gameObject, () => Named(FinalAscentTipBox.Lookup("tip.fa.variant"), biomeName));
                }

                FinalAscentTipBox.Options(drop, option => option == 0 ? FinalAscentTipBox.Lookup("tip.fa.variant.random")
                    : option - 1 < biome.Names.Length ? FinalAscentTipBox.Lookup("tip." + FinalAscentText.VariantKey(biome, biome.Names[option - 1])) : "");

                drop.value = 0;
                drop.RefreshShownValue();
                FinalAscentSetup.BiomeVariants remembered = biome;
                drop.onValueChanged.AddListener(chosen => Remember(remembered, chosen));
                _drops.Add(drop);
                _shown.Add(biome);
            }

            // The ascent selector, to the right of the seed.
            TextMeshProUGUI ascentHeader = FinalAscentUiKit.Label(cl, FinalAscentText.Get("ascent.title"), 32f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
            const float gradeWidth = 260f;
            float gradeX = 690f - 130f;
            FinalAscentUiKit.Place(ascentHeader.gameObject, gradeX, bandTop - 380f, gradeWidth, 40f);
            FinalAscentTip.Attach(ascentHeader.gameObject, "tip.fa.ascent");
            Grades(cl, gradeX, bandTop - 434f, gradeWidth, custom: true, penSide: -1f);

            // --- the Builder --------------------------------------------------------------

            BuildChain(c, left, bandTop, gradeWidth);

            // --- the controls -------------------------------------------------------------

            _start = FinalAscentUiKit.Push(cardF, 550f, -bandTop + 130f, 280f, 76f, FinalAscentText.Get("button.start"), FinalAscentUiKit.Blue, Color.white, ModeFont);
            _startLabel = _start.GetComponentInChildren<TextMeshProUGUI>();
            _start.onClick.AddListener(() =>
            {
                if (_tab == TabMaps)
                {
                    _maps.Play();
                }
                else if (_tab == TabDaily)
                {
                    var issues = FinalAscentAllowList.Issues();
                    if (FinalAscentAllowList.Outdated)
                    {
                        FinalAscentModsWindow.ShowOutdated(() => LaunchDaily(unranked: true));
                    }
                    else if (issues.Count > 0)
                    {
                        FinalAscentModsWindow.Show(issues, () => LaunchDaily(unranked: true));
                    }
                    else
                    {
                        LaunchDaily(unranked: false);
                    }
                }
                else
                {
                    Launch();
                }
            });
            FinalAscentTip.Attach(_start.gameObject, () =>
            {
                if (_tab == TabSetup && ChainBlocked)
                {
                    return ReasonText();
                }

                return FinalAscentTipBox.Lookup(_tab == TabDaily ? _red
                    ? FinalAscentAllowList.Outdated ? "tip.daily.start.outdated" : "tip.daily.start.unranked" : "tip.daily.start"
                    : _tab == TabSetup ? "tip.fa.start" : "tip.maps.play");
            });

            _warning = FinalAscentUiKit.Label(cardF, FinalAscentText.Get("warning.load"), 28f, TextAlignmentOptions.Left, FinalAscentUiKit.Accent);
            FinalAscentUiKit.Place(_warning.gameObject, left + 380f, -bandTop + 130f, 760f, 84f);

            // The Maps page's result line.
            _status = FinalAscentUiKit.Label(cardF, "", 26f, TextAlignmentOptions.Left, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Place(_status.gameObject, left + 540f, -bandTop + 130f, 500f, 84f);
            _status.gameObject.SetActive(false);

            _maps = mapsPageObject.AddComponent<FinalAscentMapsPage>();
            _maps.Build(this, _status, bandTop);

            TextMeshProUGUI mapsHeader = FinalAscentUiKit.Label(mapsPageObject.transform, FinalAscentText.Get("ascent.title"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(mapsHeader.gameObject, left + 130f, -bandTop + 184f, 260f, 30f);
            FinalAscentTip.Attach(mapsHeader.gameObject, "tip.fa.ascent");
            Grades(mapsPageObject.transform, left + 130f, -bandTop + 130f, 260f, custom: true, penSide: 1f);

            // --- the Daily page -----------------------------------------------------------

            _daily = dailyPageObject.AddComponent<FinalAscentDailyPage>();
            _daily.Build(bandTop);

            TextMeshProUGUI dailyHeader = FinalAscentUiKit.Label(dailyPageObject.transform, FinalAscentText.Get("ascent.title"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(dailyHeader.gameObject, left + 130f, -bandTop + 184f, 260f, 30f);
            FinalAscentTip.Attach(dailyHeader.gameObject, "tip.fa.ascent");
            Grades(dailyPageObject.transform, left + 130f, -bandTop + 130f, 260f, custom: false, penSide: 0f);

            Button cancel = FinalAscentUiKit.Push(cardF, 250f, -bandTop + 130f, 260f, 76f, FinalAscentText.Get("button.cancel"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, ModeFont);
            cancel.onClick.AddListener(Hide);
            FinalAscentTip.Attach(cancel.gameObject, "tip.fa.cancel");

            FinalAscentUiKit.Outline(_root.transform, Width, Height);
            FinalAscentAccent.Theme(_root.transform);
        }

        /// <summary>
        /// One ascent selector plus, optionally, its custom pen - shared by the three pages.
        /// </summary>
        private void Grades(Transform parent, float x, float y, float width, bool custom, float penSide)
        {
            TMP_Dropdown grade = FinalAscentUiKit.Drop(parent, x, y, width, 54f);

            var options = new List<string>();
            int highest = FinalAscentDifficulty.Highest;
            for (int i = -1; i <= highest; i++)
            {
                options.Add(FinalAscentDifficulty.TitleOf(i));
            }

            if (custom)
            {
                options.Add("<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(_custom) + ">" +
                            FinalAscentText.Get("ascent.custom") + "</color>");
                _withCustom.Add(grade);
            }

            // The options start at difficulty -1, so difficulty d sits at index d + 1. Custom
            // comes after the highest, at highest + 2. For example, with highest 7 there are
            // indexes 0 to 8, and custom is 9.
            int customIndex = highest + 2;
            grade.ClearOptions();
            grade.AddOptions(options);
            FinalAscentTip.Attach(grade.gameObject, "tip.fa.ascent");
            FinalAscentTipBox.Options(grade, i => i == customIndex ? FinalAscentTipBox.Lookup("tip.ascent.custom")
                : GradeTip(i - 1));

            grade.onValueChanged.AddListener(picked =>
            {
                if (custom && picked == customIndex)
                {
                    FinalAscentCustomRun.Chosen = true;
                }
                else
                {
                    FinalAscentCustomRun.Chosen = false;
                    // Index to difficulty is the reverse of the +1 in ShowGrade.
                    FinalAscentDifficulty.Chosen = picked - 1;
                }

                ShowGrade();
            });
            _grades.Add(grade);

            if (custom)
            {
                Button pen = FinalAscentMapsPage.IconButton(parent, x + penSide * (width * 0.5f + 40f),
                    y, 58f, 54f, FinalAscentApocalypsePanel.Pencil() ?? FinalAscentGlyphs.Pen(),
                    null, _custom, Color.white);
                pen.onClick.AddListener(EditCustom);
                FinalAscentTip.Attach(pen.gameObject, "tip.fa.customize");
                _pens.Add(pen);
            }

            ShowGrade();
        }

        /// <summary>Opens PEAK's own options window over this card with the sliders enabled.</summary>
        private void EditCustom()
        {
            if (_pass == null || _pass.customOptionsWindow == null)
            {
                return;
            }

            // The seed inputs are kept, so the run after the edit is the one in front of the player.
            FinalAscentSetup.RandomSeed = _randomSeed.isOn;
            FinalAscentSetup.RandomVariants = _randomVariants.isOn;
            if (int.TryParse(_seed.text, out int typed) && typed > 0)
            {
                FinalAscentSetup.ChosenSeed = typed;
            }
            FinalAscentCustomRun.Editing = true;

            _pass.OpenCustom();
        }

        /// <summary>Writes the chosen difficulty to every ascent selector.</summary>
        private void ShowGrade()
        {
            // The index is difficulty + 1, because index 0 stands for -1.
            int classic = FinalAscentDifficulty.Chosen + 1;
            int custom = FinalAscentDifficulty.Highest + 2;
            foreach (TMP_Dropdown drop in _grades)
            {
                // Selectors without a custom entry show the classic difficulty even while custom
                // is chosen.
                int want = FinalAscentCustomRun.Chosen && _withCustom.Contains(drop) ? custom : classic;
                if (drop.value != want)
                {
                    // Writing without notify keeps the listeners from setting Chosen back.
                    drop.SetValueWithoutNotify(want);
                    drop.RefreshShownValue();
                }
            }

            foreach (Button pen in _pens)
            {
                pen.gameObject.SetActive(FinalAscentCustomRun.Chosen);
            }
        }

        /// <summary>
        /// A tip's text with its noun filled in. Some languages inflect it, so the
        /// placeholder sits wherever the translation puts it.
        /// </summary>
        private static string Named(string text, string what) =>
            string.IsNullOrEmpty(text) ? "" : text.Replace("{0}", what);

        /// <summary>The tip behind one row of the ascent selector.</summary>
        private static string GradeTip(int ascent)
        {
            string key = ascent <= -1 ? "tip.ascent.tenderfoot"
                : ascent == 0 ? "tip.ascent.peak"
                : "tip.ascent." + ascent;
            string text = FinalAscentTipBox.Lookup(key);
            return string.IsNullOrEmpty(text) && FinalAscentDifficulty.Extra(ascent, out _, out string added)
                ? added ?? ""
                : text;
        }

        // ============================================================================
        // Tabs
        // ============================================================================

        /// <summary>
        /// Shows one of the three pages and fills in its inputs.
        /// </summary>
        private void ShowTab(int tab)
        {
            EndGrab();
            CloseScale(refresh: false);
            _tab = tab;
            ShowGrade();
            _setupPage.SetActive(tab == TabSetup);
            _daily.gameObject.SetActive(tab == TabDaily);
            _maps.gameObject.SetActive(tab == TabMaps);
            _warning.gameObject.SetActive(tab == TabSetup);
            // The result line belongs to the Maps page.
            _status.gameObject.SetActive(tab == TabMaps);
            PaintTab(_tabSetup, tab == TabSetup);
            PaintTab(_tabDaily, tab == TabDaily);
            PaintTab(_tabMaps, tab == TabMaps);
            PaintHeader();

            FinalAscentAccent.Calm(_root.transform, tab == TabDaily);
            if (tab == TabMaps)
            {
                _status.text = "";
                _maps.Open();
            }
            else if (tab == TabDaily)
            {
                _daily.Open();
            }

            FooterChanged();
        }

        /// <summary>The chosen tab solid, the others flat, their icons matched to the text.</summary>
        private static void PaintTab(Button tab, bool active)
        {
            Color ink = active ? FinalAscentUiKit.Blue : Color.white;
            tab.targetGraphic.color = active ? FinalAscentUiKit.Card : new Color(1, 1, 1, 0.16f);
            foreach (Graphic graphic in tab.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic != tab.targetGraphic)
                {
                    graphic.color = ink;
                }
            }
        }

        // ============================================================================
        // Refresh
        // ============================================================================

        /// <summary>Sets Start's label and whether it can be pressed for the page that is up.</summary>
        internal void FooterChanged()
        {
            if (_start == null || _maps == null)
            {
                return;
            }

            _startLabel.text = FinalAscentText.Get(_tab == TabSetup ? "button.start" : "maps.play");
            _start.interactable = _tab == TabMaps ? _maps.CanPlay : _tab != TabSetup || !ChainBlocked;
        }

        /// <summary>Loads the saved settings into the inputs.</summary>
        private void Fill()
        {
            _randomSeed.isOn = FinalAscentSetup.RandomSeed;
            _randomVariants.isOn = FinalAscentSetup.RandomVariants;
            _seed.text = FinalAscentSetup.ChosenSeed.ToString();

            for (int i = 0; i < _drops.Count; i++)
            {
                FinalAscentSetup.BiomeVariants biome = _shown[i];
                string pick = FinalAscentSetup.PickOf(biome);

                // The saved name's position, or Random when it is not among the variants.
                int value = 0;
                // A saved name no longer among the variants falls back to Random at 0.
                for (int j = 0; j < biome.Names.Length; j++)
                {
                    if (biome.Names[j] == pick)
                    {
                        value = j + 1;
                        break;
                    }
                }

                _drops[i].SetValueWithoutNotify(value);
                _drops[i].RefreshShownValue();
            }

            SyncEnabled();

            // Always the top of the list on opening.
            _chainScroll.Jump(0f);
        }

        /// <summary>Greys out the inputs the chosen options make moot.</summary>
        private void SyncEnabled()
        {
            // The chain can change underneath a held row or an open size panel -
            // closing first keeps both honest about what they show.
            EndGrab(refresh: false);
            CloseScale(refresh: false);

            bool chain = FinalAscentSetup.ChainOn;
            if (_classicPart != null && _chainPart != null)
            {
                _classicPart.SetActive(!chain);
                _chainPart.SetActive(chain);
            }

            bool seedOpen = !_randomSeed.isOn;
            _seed.interactable = seedOpen;
            _seed.image.color = seedOpen ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
            _seed.textComponent.color = seedOpen ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;

            bool varsOpen = !_randomVariants.isOn;
            FinalAscentModBiomes.Normalize(FinalAscentSetup.Picks);
            for (int i = 0; i < _drops.Count; i++)
            {
                string stage = StageOf(_shown[i]);
                TrueFinalAscent.Api.TfaBiome mod = FinalAscentModBiomes.Find(FinalAscentSetup.SwapOf(stage));
                // A biome whose stage has a pack swap chosen keeps its variant dropdown locked.
                bool dropOpen = varsOpen && mod == null;
                _drops[i].interactable = dropOpen;
                _drops[i].image.color = dropOpen ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
                _drops[i].captionText.color = dropOpen ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;

                if (_heads[i] != null)
                {
                    // The head shows the chosen pack swap, or the vanilla biome.
                    _heads[i].SetValueWithoutNotify(mod != null
                        ? FinalAscentModBiomes.For(stage).IndexOf(mod) + 1 : 0);
                    _heads[i].RefreshShownValue();
                }
                else
                {
                    _dropLabels[i].color = varsOpen ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
                }
            }

            if (chain)
            {
                RefreshChain();
            }

            ApplyWarning();
            FooterChanged(); // Start follows whichever rules the settings just moved
            FinalAscentAccent.Refresh();
        }

        // ============================================================================
        // The mode
        // ============================================================================

        /// <summary>A biome's pack swap picker, or null when no pack offers one for its stage.</summary>
        private TMP_Dropdown Head(Transform parent, FinalAscentSetup.BiomeVariants biome, string stage, float x, float y, float w)
        {
            List<TrueFinalAscent.Api.TfaBiome> mods = FinalAscentModBiomes.For(stage);
            if (mods.Count == 0)
            {
                return null;
            }

            TMP_Dropdown drop = FinalAscentUiKit.Drop(parent, x, y, w, 46f);

            FinalAscentUiKit.Stretch(drop.captionText.gameObject, 30, 0, 30, 0);

            Shrinking(drop.captionText, 32f);
            Shrinking(drop.itemText, 26f);

            var options = new List<string> { FinalAscentText.Get(biome.Key) };
            foreach (TrueFinalAscent.Api.TfaBiome mod in mods)
            {
                options.Add("<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(mod.Ink) + "><noparse>" + FinalAscentModBiomes.NameOf(mod) + "</noparse></color>");
            }

            drop.ClearOptions();
            drop.AddOptions(options);
            drop.onValueChanged.AddListener(chosen =>
            {
                // Entry 0 is vanilla, stored as an empty swap.
                FinalAscentSetup.SetSwap(stage, chosen <= 0 ? "" : mods[chosen - 1].Id);
                SyncEnabled();
            });
            FinalAscentTip.Attach(drop.gameObject, () => FinalAscentTipBox.Lookup("tip.fa.swap"));
            return drop;
        }

        /// <summary>
        /// Shrinks a picker's entries to fit its width, without growing the ones that
        /// already fit.
        /// </summary>
        private static void Shrinking(TMP_Text text, float size)
        {
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = 16f;
        }

        /// <summary>
        /// Remembers one biome's pick. 0 is Random, stored as such.
        /// </summary>
        private void Remember(FinalAscentSetup.BiomeVariants biome, int chosen)
        {
            // "*" is the stored form of Random.
            FinalAscentSetup.SetPick(biome, chosen <= 0 ? "*" : biome.Names[chosen - 1]);
        }

        /// <summary>Classic is the default and just never writes a chain.</summary>
        private static int CurrentMode => FinalAscentSetup.ChainOn ? ModeBuilder : ModeClassic;

        /// <summary>A mode's icon - only ever called for the two modes the tile row draws.</summary>
        private static Sprite ModeGlyph(int mode) =>
            mode == ModeBuilder ? FinalAscentGlyphs.Blocks() : FinalAscentGlyphs.Mountain();

        /// <summary>
        /// The two mode tiles, side by side under the top band.
        /// </summary>
        private void BuildModes(Transform parent, float top)
        {
            int count = ModeTitles.Length;
            // Two tiles: (1380 - 16) / 2 = 682 is capped at 540, and the centres land at ±278.
            float w = Mathf.Min(ModeW, (1380f - (count - 1) * ModeGap) / count);
            for (int i = 0; i < count; i++)
            {
                float x = (i - (count - 1) * 0.5f) * (w + ModeGap);
                Button button = FinalAscentMapsPage.IconButton(parent, x, top - 176f, w, ModeH,
                    ModeGlyph(i), FinalAscentText.Get(ModeTitles[i]), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
                button.GetComponentInChildren<TextMeshProUGUI>(true).fontSize = ModeFont;
                Fit(button);
                int mode = i;
                button.onClick.AddListener(() => SetMode(mode));
                FinalAscentTip.Attach(button.gameObject, ModeTips[i]);
                _modes.Add(button);
            }
        }

        /// <summary>
        /// The title off on the Setup page, where the mode tiles stand instead, and the
        /// current mode's tile painted as chosen.
        /// </summary>
        private void PaintHeader()
        {
            if (_title == null)
            {
                return;
            }

            _title.gameObject.SetActive(_tab != TabSetup);
            for (int i = 0; i < _modes.Count; i++)
            {
                FinalAscentMapsPage.Paint(_modes[i], i == CurrentMode);
            }
        }

        /// <summary>Switches between Classic and Builder, leaving the classic rows intact.</summary>
        private void SetMode(int mode)
        {
            bool chain = mode == ModeBuilder;
            if (chain != FinalAscentSetup.ChainOn)
            {
                FinalAscentSetup.ChainOn = chain;
                _chainDirty = true;
                SyncEnabled();
                _chainScroll.Jump(0f);
            }

            PaintHeader();
        }

        /// <summary>Builder chosen, but the chain will not start a run yet.</summary>
        private bool ChainBlocked => FinalAscentSetup.ChainOn && _chainProblem != null;

        // ============================================================================
        // The chain
        // ============================================================================

        /// <summary>
        /// What a row's biome dropdown offers: Random, the vanilla biomes, the running pack
        /// biomes, then any pack pick in the chain whose pack is no longer offered.
        /// </summary>
        private static List<RowPick> RowPicks(IList<ChainBlock> chain)
        {
            List<RowPick> picks = new List<RowPick> { new RowPick { Kind = ChainKind.Random } };
            foreach (ChainKind kind in RowKinds)
            {
                picks.Add(new RowPick { Kind = kind });
            }

            foreach (TrueFinalAscent.Api.TfaBiome modBiome in FinalAscentModBiomes.ForBuilder())
            {
                picks.Add(new RowPick { Kind = FinalAscentModBiomes.FrameKind(modBiome.Replaces[0]), ModId = modBiome.Id, Mod = modBiome });
            }

            foreach (ChainBlock block in chain)
            {
                // Pack picks already listed are skipped. A pick whose pack is gone is added once,
                // so the row still shows its own entry.
                if (block.Mod == null || picks.Exists(p => p.ModId == block.Mod))
                {
                    continue;
                }

                picks.Add(new RowPick { Kind = block.Kind, ModId = block.Mod, Mod = FinalAscentModBiomes.Find(block.Mod) });
            }

            return picks;
        }

        /// <summary>Whether a block sits on this dropdown entry, gone or not.</summary>
        private static bool IsOwn(RowPick pick, ChainBlock head)
        {
            // A vanilla entry matches on kind and only for a block with no pack. A pack entry
            // matches on pack id alone, whatever frame it replaces.
            return pick.ModId == null ? head.Mod == null && pick.Kind == head.Kind : pick.ModId == head.Mod;
        }

        /// <summary>A picker's hover line for a pack pick, empty for the vanilla entries.</summary>
        private static string ModTip(TrueFinalAscent.Api.TfaBiome mod, string id)
        {
            if (id == null)
            {
                return "";
            }

            string name = mod != null ? FinalAscentModBiomes.NameOf(mod) : id;
            return FinalAscentTipBox.Lookup("tip.chain.mod").Replace("{0}", name).Replace("{1}", mod != null ? mod.Version : "?");
        }

        private static string PickTitle(RowPick pick)
        {
            return FinalAscentChain.TitleOf(pick.Kind);
        }

        /// <summary>A link strip's hover line, naming the linked pair.</summary>
        private static string LinkTip(int index)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (index < 0 || index + 1 >= chain.Count)
            {
                return "";
            }

            return FinalAscentTipBox.Lookup("tip.chain.linked")
                .Replace("{0}", FinalAscentChain.TitleOf(chain[index].Kind))
                .Replace("{1}", FinalAscentChain.TitleOf(chain[index + 1].Kind));
        }

        // ---- the chain block ---------------------------------------------------------------

        /// <summary>
        /// The Builder page: the scrolling list of rows, the peak row, Add, the estimate,
        /// the code line with Copy and Paste, and the ascent selector.
        /// </summary>
        private void BuildChain(Transform p, float left, float top, float hardWidth)
        {
            _chainPart = FinalAscentUiKit.Node("Builder", p);
            FinalAscentUiKit.Stretch(_chainPart, 0f, 0f, 0f, 0f);
            Transform c = _chainPart.transform;

            // The list card everything inside sits on.
            GameObject chainObject = FinalAscentUiKit.Node("Chain", c);
            FinalAscentUiKit.Place(chainObject, ListX, ListY, ListW, ListH);
            FinalAscentUiKit.Box(chainObject, new Color(0f, 0f, 0f, 0.05f));
            Transform cw = chainObject.transform;

            // The viewport, and the content that glides inside it as the list scrolls.
            GameObject viewport = FinalAscentUiKit.Node("Viewport", cw);
            RectTransform viewRect = FinalAscentUiKit.Place(viewport, 0f, -50f, ListW, 352f);
            viewport.AddComponent<RectMask2D>();

            // An invisible graphic, so drags anywhere in the viewport reach the scroll rect.
            Image hole = FinalAscentUiKit.Box(viewport, new Color(1f, 1f, 1f, 0f));
            hole.raycastTarget = true;

            GameObject contentObject = FinalAscentUiKit.Node("Content", viewport.transform);
            _chainContent = FinalAscentUiKit.Rect(contentObject);
            _chainContent.anchorMin = new Vector2(0f, 0f);
            _chainContent.anchorMax = new Vector2(1f, 0f);
            _chainContent.pivot = new Vector2(0.5f, 0f);
            _chainContent.anchoredPosition = Vector2.zero;
            _chainContent.sizeDelta = new Vector2(0f, 352f);

            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.content = _chainContent;
            scroll.viewport = viewRect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = true;

            // The scrollbar at the list's right.
            GameObject bar = FinalAscentUiKit.Node("Bar", cw);
            FinalAscentUiKit.Place(bar, BarX, -50f, 6f, 344f);
            FinalAscentUiKit.Box(bar, new Color(0f, 0f, 0f, 0.05f));

            GameObject sliding = FinalAscentUiKit.Node("Sliding Area", bar.transform);
            FinalAscentUiKit.Stretch(sliding, 0, 0, 0, 0);
            GameObject handle = FinalAscentUiKit.Node("Handle", sliding.transform);
            RectTransform handleRect = FinalAscentUiKit.Stretch(handle, 0, 0, 0, 0);
            Image thumb = FinalAscentUiKit.Box(handle, new Color(0.07f, 0.07f, 0.08f, 0.32f));

            Scrollbar bar2 = bar.AddComponent<Scrollbar>();
            bar2.handleRect = handleRect;
            bar2.targetGraphic = thumb;
            bar2.direction = Scrollbar.Direction.BottomToTop;
            bar2.colors = FinalAscentUiKit.Tint();
            bar2.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            scroll.verticalScrollbar = bar2;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            _chainScroll = viewport.AddComponent<FinalAscentChainScroll>();
            _chainScroll.Install(scroll, RowStep);

            for (int i = 0; i < FinalAscentChain.Classic.Length; i++)
            {
                _rows.Add(BuildRow(contentObject.transform));
            }

            // The stepping panel, reparented into a row when that row's size button opens it.
            BuildScalePanel();

            // The fixed peak row above the rows - the run's end, ruled to read as NOT one
            // of them.
            _peakRow = FinalAscentUiKit.Node("Peak", cw);
            FinalAscentUiKit.Place(_peakRow, 17f, PeakLocalY, PeakW, RowHigh);
            FinalAscentUiKit.Box(_peakRow, FinalAscentUiKit.Rule);

            TextMeshProUGUI peak = FinalAscentUiKit.Label(_peakRow.transform, FinalAscentText.Get("chain.peak"), 26f, TextAlignmentOptions.Center, FinalAscentUiKit.Ink);
            FinalAscentUiKit.Stretch(peak.gameObject, 0, 0, 0, 0);
            peak.textWrappingMode = TextWrappingModes.NoWrap;
            FinalAscentTip.Attach(_peakRow, "tip.chain.peak");

            const float addOffset = -186f;
            _add = FinalAscentMapsPage.IconButton(cw, addOffset, AddLocalY, DropWide, 46f, FinalAscentGlyphs.Plus(),
                FinalAscentText.Get("chain.add"), FinalAscentUiKit.Blue, Color.white);
            Fit(_add);
            _add.onClick.AddListener(AddBlock);
            FinalAscentTip.Attach(_add.gameObject, "tip.chain.add");

            // The estimator: size, height, load, memory and notes.
            _estimate = FinalAscentUiKit.Label(c, "",
                24f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.Ink);
            _estimate.richText = true;
            _estimate.enableAutoSizing = true;
            _estimate.fontSizeMin = 16f;
            _estimate.fontSizeMax = 24f;
            FinalAscentUiKit.Place(_estimate.gameObject, left + 320f, top - 559f, 640f, 170f);
            FinalAscentTip.Attach(_estimate.gameObject, "tip.chain.estimate");

            // The code line with its copy and paste buttons.
            _code = FinalAscentUiKit.Label(c, "",
                22f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_code.gameObject, left + 150f, top - 674f, 300f, 48f);
            _code.textWrappingMode = TextWrappingModes.NoWrap;
            _code.overflowMode = TextOverflowModes.Ellipsis;
            _code.enableAutoSizing = true; // steps down before the ellipsis ever decides
            _code.fontSizeMin = 16f;
            _code.fontSizeMax = 22f;
            FinalAscentTip.Attach(_code.gameObject, () => FinalAscentText.Format("chain.code", ChainCode()));

            _copy = FinalAscentMapsPage.IconButton(c, left + 385f, top - 674f, 140f,
                48f, FinalAscentGlyphs.Copy(), FinalAscentText.Get("chain.copy"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            Fit(_copy);
            _copy.onClick.AddListener(CopyCode);
            FinalAscentTip.Attach(_copy.gameObject, "tip.chain.copy");

            _paste = FinalAscentMapsPage.IconButton(c, left + 535f, top - 674f, 140f,
                48f, FinalAscentGlyphs.Paste(), FinalAscentText.Get("chain.paste"), FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            Fit(_paste);
            _paste.onClick.AddListener(PasteCode);
            FinalAscentTip.Attach(_paste.gameObject, "tip.chain.paste");

            // The Builder's own ascent selector.
            TextMeshProUGUI chainHeader = FinalAscentUiKit.Label(c,
                FinalAscentText.Get("ascent.title"), 24f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(chainHeader.gameObject, left + 130f, -top + 184f, hardWidth, 30f);
            FinalAscentTip.Attach(chainHeader.gameObject, "tip.fa.ascent");
            Grades(c, left + 130f, -top + 130f, hardWidth, custom: true, penSide: 1f);

            _chainPart.SetActive(false);
        }

        /// <summary>
        /// One row of the list: its number, its biome (or a Random), a grip that grabs it
        /// for moving, a size button that opens the stepper, and the link bar to the next
        /// row down. The bar shows exactly while the two rows share a decoration.
        /// </summary>
        private ChainRow BuildRow(Transform content)
        {
            ChainRow row = new ChainRow();
            row.Root = FinalAscentUiKit.Node("Row", content);
            InContent(row.Root, 0f, 0, ListW);
            row.Rect = row.Root.GetComponent<RectTransform>();
            Transform rw = row.Root.transform;

            row.Number = FinalAscentUiKit.Label(rw, "", 24f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(row.Number.gameObject, -332f, 0f, 36f, RowHigh);
            row.Number.textWrappingMode = TextWrappingModes.NoWrap;

            row.Biome = FinalAscentUiKit.Drop(rw, -186f, 0f, DropWide, RowHigh);
            RowText(row.Biome);

            int modBiomeRow = 1 + RowKinds.Length + FinalAscentModBiomes.ForBuilder().Count;
            // The biome list is sized to at most ten entries and scrolls beyond that.
            row.Biome.template.sizeDelta = new Vector2(0f, Mathf.Min(modBiomeRow, 10) * RowHigh + 8f);

            int wide = 0;
            foreach (FinalAscentSetup.BiomeVariants v in FinalAscentSetup.Catalogue)
            {
                wide = Mathf.Max(wide, v.Names.Length);
            }

            row.Variant = FinalAscentUiKit.Drop(rw, 27f, 0f, VariantWide, RowHigh);
            RowText(row.Variant);
            // Plus one for the Random entry ahead of the widest biome's variants.
            row.Variant.template.sizeDelta = new Vector2(0f, (wide + 1) * RowHigh + 8f);

            // The variant cell's stand-in for a biome with none to pick from.
            row.Dash = FinalAscentUiKit.Label(rw, FinalAscentText.Get("chain.novariant"), 24f, TextAlignmentOptions.Center, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(row.Dash.gameObject, 27f, 0f, VariantWide, RowHigh);
            row.Dash.textWrappingMode = TextWrappingModes.NoWrap;
            row.Dash.fontSizeMax = 24f;
            row.Dash.fontSizeMin = 14f;
            row.Dash.enableAutoSizing = true;

            row.Grip = FinalAscentMapsPage.IconButton(rw, 143f, 0f, RowHigh, RowHigh, FinalAscentGlyphs.UpDown(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            row.Size = FinalAscentMapsPage.IconButton(rw, 204f, 0f, SizeW, RowHigh, SizeGlyph(ScaleAxis.Height), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            row.SizeIcon = row.Size.transform.Find("Icon").GetComponent<Image>();
            row.SizeText = FinalAscentUiKit.Label(row.Size.transform, "", 26f, TextAlignmentOptions.Center, Color.white);
            FinalAscentUiKit.Stretch(row.SizeText.gameObject, 2f, 0f, 2f, 0f);
            // The percent replaces the icon only when the scale is not 100%.
            row.SizeText.textWrappingMode = TextWrappingModes.NoWrap;
            row.SizeText.enableAutoSizing = true;
            row.SizeText.fontSizeMax = 26f;
            row.SizeText.fontSizeMin = 14f;
            row.SizeText.gameObject.SetActive(false);

            row.Remove = FinalAscentMapsPage.IconButton(rw, 265f, 0f, RowHigh, RowHigh, FinalAscentGlyphs.Cross(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);
            row.Dupe = FinalAscentMapsPage.IconButton(rw, 317f, 0f, RowHigh, RowHigh, FinalAscentGlyphs.Copy(), null, FinalAscentUiKit.Inset, FinalAscentUiKit.Ink);

            row.Link = FinalAscentUiKit.Node("Link", rw);
            FinalAscentUiKit.Place(row.Link, -310f, RowBase, LinkW, 96f);
            FinalAscentUiKit.Box(row.Link, new Color(1f, 1f, 1f, 0f));

            // A solid 3px accent bar centered in the 8px slot - the filled piece of the link.
            GameObject linkBar = FinalAscentUiKit.Node("Bar", row.Link.transform);
            FinalAscentUiKit.Place(linkBar, 0f, 0f, 3f, Margin);
            Image linkFill = FinalAscentUiKit.Box(linkBar, FinalAscentUiKit.Blue);
            linkFill.raycastTarget = false;

            ChainRow held = row;
            row.Biome.onValueChanged.AddListener(chosen => SetKind(held, chosen));
            row.Variant.onValueChanged.AddListener(chosen => SetVariant(held, chosen));
            row.Grip.onClick.AddListener(() => ToggleGrab(held));
            row.Size.onClick.AddListener(() => ToggleScale(held));
            row.Remove.onClick.AddListener(() => Remove(held));
            row.Dupe.onClick.AddListener(() => Duplicate(held));
            FinalAscentTip.Attach(row.Biome.gameObject, () =>
            {
                if (held.HeadMod != null)
                {
                    return ModTip(FinalAscentModBiomes.Find(held.HeadMod), held.HeadMod);
                }

                return FinalAscentTipBox.Lookup(held.HeadKind == ChainKind.Random ? "tip.chain.random"
                    : held.Index == 0 ? "tip.chain.first"
                    : held.HeadKind == ChainKind.Shore ? "tip.chain.shoremid"
                    : held.HeadKind == ChainKind.Nadir ? "tip.chain.nadir" : "tip.chain.biome");
            });
            FinalAscentTipBox.Options(row.Biome, i => i >= 0 && i < _picks.Count
                ? _picks[i].ModId == null && _picks[i].Kind == ChainKind.Random
                    ? FinalAscentTipBox.Lookup("tip.chain.random")
                    : ModTip(_picks[i].Mod, _picks[i].ModId)
                : "");
            FinalAscentTip.Attach(row.Variant.gameObject, () => held.HeadMod != null
                ? FinalAscentTipBox.Lookup("tip.chain.frame")
                : held.ShownKind.HasValue ? Named(FinalAscentTipBox.Lookup("tip.fa.variant"), FinalAscentChain.TitleOf(held.ShownKind.Value)) : "");
            FinalAscentTip.Attach(row.Dash.gameObject, () => held.HeadMod != null
                ? FinalAscentTipBox.Lookup("tip.chain.frame")
                : held.HeadKind == ChainKind.Random ? FinalAscentTipBox.Lookup("tip.fa.variant.random") : "");
            FinalAscentTipBox.Options(row.Variant, i =>
            {
                if (held.ShownMod != null)
                {
                    // A pack block's entries are frame names, with no tip of their own.
                    return "";
                }

                FinalAscentSetup.BiomeVariants biome = held.ShownKind.HasValue
                    ? FinalAscentChain.VariantsOf(held.ShownKind.Value) : null;
                if (i == 0)
                {
                    return FinalAscentTipBox.Lookup("tip.fa.variant.random");
                }

                return biome != null && i - 1 < biome.Names.Length
                    ? FinalAscentTipBox.Lookup("tip." + FinalAscentText.VariantKey(biome, biome.Names[i - 1]))
                    : "";
            });
            FinalAscentTip.Attach(row.Grip.gameObject, () => FinalAscentTipBox.Lookup(_grabbed == held ? "tip.chain.move.on" : "tip.chain.move"));
            FinalAscentTip.Attach(row.Size.gameObject, () => SizeTip(held));
            FinalAscentTip.Attach(row.Remove.gameObject, "tip.chain.remove");
            FinalAscentTip.Attach(row.Dupe.gameObject, "tip.chain.dupe");
            FinalAscentTip.Attach(row.Link, () => LinkTip(held.Index));

            row.Root.SetActive(false);
            return row;
        }

        /// <summary>Lets a dropdown's entries shrink to fit instead of cutting off.</summary>
        private static void RowText(TMP_Dropdown drop)
        {
            foreach (TMP_Text text in new TMP_Text[] { drop.captionText, drop.itemText })
            {
                text.textWrappingMode = TextWrappingModes.NoWrap;
                // The font's own size is the ceiling, growing past it would move centered
                // labels against everything else in the row.
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = 14f;
                text.enableAutoSizing = true;
            }
        }

        /// <summary>Lets a button's label shrink to its own width instead of spilling over its neighbours.</summary>
        private static void Fit(Button button)
        {
            TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = 14f;
                text.enableAutoSizing = true;
            }
        }

        /// <summary>Pins an object to one content slot, counted up from the bottom of the content.</summary>
        private static void InContent(GameObject go, float x, int slot, float w)
        {
            RectTransform rect = FinalAscentUiKit.Rect(go);
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Slots count up from the content's bottom. For example, slot 2 sits at 25 + 2·50 =
            // 125.
            rect.anchoredPosition = new Vector2(x, RowBase + slot * RowStep);
            rect.sizeDelta = new Vector2(w, RowHigh);
        }

        /// <summary>Refreshes the rows, estimator, add gate and link bars after any change.</summary>
        private void RefreshChain(bool glide = false)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            List<ChainBlock> probe = FinalAscentChain.Probe(chain);
            _chainProblem = FinalAscentChain.ProblemHere(probe, out _chainProblemAt);

            int count = chain.Count;
            int rowsFull = FinalAscentChain.Rows(chain);
            bool scattered = !_randomVariants.isOn;
            bool canAdd = CanGrow(rowsFull);

            var picks = RowPicks(chain);
            // A glide with unchanged picks only moves rows, so most of each row stays as it is.
            bool friend = glide && SamePicks(picks, _picks) && count <= _rows.Count;
            _picks = picks;
            var modUses = new Dictionary<string, int>();
            // Pack uses are counted only on a full refresh, because FillBiomes, the only reader,
            // runs only then.
            if (!friend)
            {
                foreach (ChainBlock used in chain)
                {
                    if (used.Mod != null)
                    {
                        modUses.TryGetValue(used.Mod, out int uses);
                        modUses[used.Mod] = uses + 1;
                    }
                }
            }

            while (_rows.Count < count)
            {
                _rows.Add(BuildRow(_chainContent));
            }

            // The row the problem sits on carries the accent caption.
            ChainRow warned = _chainProblemAt >= 0 && _chainProblemAt < count ? _rows[_chainProblemAt] : null;

            // The content never gets shorter than the viewport, so a short chain stays pinned at
            // the bottom.
            _chainContent.sizeDelta = new Vector2(0f, Mathf.Max(352f, count * RowStep));
            _gliding = glide;

            bool changedRoom = _dupeRoom != canAdd;
            _dupeRoom = canAdd;

            for (int i = 0; i < _rows.Count; i++)
            {
                ChainRow row = _rows[i];
                bool active = i < count;
                if (!friend)
                {
                    row.Root.SetActive(active);
                }

                int before = row.Index;
                row.Index = active ? i : -1;

                if (!active)
                {
                    continue;
                }

                ChainBlock block = chain[i];
                row.HeadKind = block.Kind;
                row.HeadMod = block.Mod;
                if (!glide)
                {
                    // Gliding re-slots every row over the next frames.
                    InContent(row.Root, 0f, i, ListW);
                    row.Link.SetActive(FinalAscentChain.SharesRoot(chain, i + 1));
                }

                // The number is rewritten only when the row moved to another slot or on a full
                // refresh, which keeps a glide from touching every label.
                if (before != i || !friend)
                {
                    row.Number.text = (i + 1).ToString();
                }

                if (!friend)
                {
                    FillBiomes(row.Biome, block, modUses, picks);
                }

                // On a glide this still repaints the warned row and the row warned last time, so
                // the accent caption moves to the new culprit and leaves the old one.
                if (!friend || row == warned || row == _culprit)
                {
                    Usable(row.Biome, true, row == warned ? FinalAscentUiKit.Accent : (Color?)null);
                }

                if (friend)
                {
                    // On a glide the copy buttons are repainted only when the room to add flips,
                    // which is what _dupeRoom tracks.
                    if (changedRoom)
                    {
                        Usable(row.Dupe, canAdd);
                    }

                    continue;
                }

                FinalAscentSetup.BiomeVariants vs = block.Mod == null
                    ? FinalAscentChain.VariantsOf(block.Kind) : null;
                if (block.Mod != null)
                {
                    ShowFrames(row, block);
                }
                else if (vs == null)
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
                        for (int v = 0; v < vs.Names.Length; v++)
                        {
                            options.Add(FinalAscentText.VariantLabel(vs, v));
                        }

                        row.Variant.ClearOptions();
                        row.Variant.AddOptions(options);
                        row.ShownKind = block.Kind;
                        row.ShownMod = null;
                    }

                    // A variant out of range shows as Random, at entry 0.
                    row.Variant.SetValueWithoutNotify(block.Variant > 0 && block.Variant <= vs.Names.Length ? block.Variant : 0);
                    row.Variant.RefreshShownValue();
                    Usable(row.Variant, scattered);
                }

                PaintGrip(row, count > 1);
                Usable(row.Remove, true);
                Usable(row.Dupe, canAdd);
            }

            _culprit = warned;
            if (_scaleRow != null && _scaleRow.Index < 0)
            {
                CloseScale(refresh: false);
            }

            for (int i = 0; i < count && i < _rows.Count; i++)
            {
                PaintSize(_rows[i]);
            }

            // The block color also covers a chain over fifty rows or with too many identities, not
            // only a cost problem.
            bool costBlock = FinalAscentChain.IsCostProblem(_chainProblem) ||
                             _chainProblem == "chain.toomany" || rowsFull > 50;
            PaintAdd(canAdd);
            Usable(_copy, chain.Count > 0);

            _estimate.text = EstimateText(chain, probe, rowsFull, costBlock);
            _code.text = FinalAscentText.Format("chain.code", ChainCode());

            if (glide)
            {
                PaintLinks();
            }
        }

        /// <summary>Whether two pick lists carry the same entries in the same order.</summary>
        private static bool SamePicks(List<RowPick> a, List<RowPick> b)
        {
            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Kind != b[i].Kind || a[i].ModId != b[i].ModId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The chain's game code, canonicalized like a pasted one, with the random-variants checkbox as the window shows it.</summary>
        private static string ChainCode()
        {
            bool randomVariants = _instance != null && _instance._randomVariants != null
                ? _instance._randomVariants.isOn
                : FinalAscentSetup.RandomVariants;
            return FinalAscentChain.Format(FinalAscentChain.Canonical(FinalAscentSetup.Chain, randomVariants));
        }

        /// <summary>Fills a row's biome dropdown, greying the packs that cannot be picked there.</summary>
        private static void FillBiomes(TMP_Dropdown drop, ChainBlock head, Dictionary<string, int> modUses, List<RowPick> picks)
        {
            var entries = new List<string>(picks.Count);
            int shown = 0;
            for (int i = 0; i < picks.Count; i++)
            {
                RowPick pick = picks[i];
                bool own = IsOwn(pick, head);
                if (own)
                {
                    shown = i;
                }

                if (pick.ModId == null)
                {
                    entries.Add(PickTitle(pick));
                }
                else
                {
                    modUses.TryGetValue(pick.ModId, out int uses);
                    // A pack is greyed when it is gone, kept out of the Builder, or at its run
                    // limit. A row already holding that pack is exempt from the limit.
                    bool blocked = pick.Mod == null || !pick.Mod.InBuilder || (!own && uses >= pick.Mod.MaxPerRun);
                    string name = "<noparse>" + (pick.Mod != null ? FinalAscentModBiomes.NameOf(pick.Mod) : pick.ModId) + "</noparse>";
                    // When Mod is null, blocked is always true, so pick.Mod.Ink is never reached.
                    entries.Add("<color=#" + (blocked ? "77777D" : UnityEngine.ColorUtility.ToHtmlStringRGB(pick.Mod.Ink)) + ">" + name + "</color>");
                }
            }

            drop.ClearOptions();
            drop.AddOptions(entries);
            drop.SetValueWithoutNotify(shown);
            drop.RefreshShownValue();
        }

        /// <summary>A mod block's variant cell: the frames it can replace.</summary>
        private static void ShowFrames(ChainRow row, ChainBlock head)
        {
            TrueFinalAscent.Api.TfaBiome mod = FinalAscentModBiomes.Find(head.Mod);
            string[] replaces = mod != null ? mod.Replaces : new string[0];
            bool choice = replaces.Length > 1;
            row.Variant.gameObject.SetActive(choice);
            row.Dash.gameObject.SetActive(!choice);
            row.Dash.text = FinalAscentText.Format("chain.frame", FinalAscentChain.TitleOf(head.Kind));
            row.ShownKind = null;
            if (!choice)
            {
                row.ShownMod = null;
                return;
            }

            if (row.ShownMod != head.Mod)
            {
                var lines = new List<string>(replaces.Length);
                foreach (string frame in replaces)
                {
                    lines.Add(FinalAscentText.Format("chain.frame", FinalAscentChain.TitleOf(FinalAscentModBiomes.FrameKind(frame))));
                }

                row.Variant.ClearOptions();
                row.Variant.AddOptions(lines);
                row.ShownMod = head.Mod;
            }

            // If the block's kind is not among the frames, IndexOf gives -1, which is clamped to
            // show the first frame.
            row.Variant.SetValueWithoutNotify(Mathf.Max(0, Array.IndexOf(replaces, head.Kind.ToString())));
            row.Variant.RefreshShownValue();
            Usable(row.Variant, true);
        }

        /// <summary>Greys a dropdown out while its settings make it moot, keeping its text.</summary>
        private static void Usable(TMP_Dropdown drop, bool usable, Color? ink = null)
        {
            drop.interactable = usable;
            drop.image.color = usable ? FinalAscentUiKit.Inset : FinalAscentUiKit.InsetOff;
            drop.captionText.color = ink ?? (usable ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim);
        }

        /// <summary>Greys a button out - its icon and label always go with it.</summary>
        private static void Usable(Button button, bool usable)
        {
            button.interactable = usable;
            Inked(button, usable ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim);
        }

        /// <summary>The add strip's own paint, swapped to the dim inset while it cannot take any more.</summary>
        private void PaintAdd(bool usable)
        {
            _add.interactable = usable;
            _add.targetGraphic.color = usable ? FinalAscentUiKit.Blue : FinalAscentUiKit.InsetOff;
            Inked(_add, usable ? Color.white : FinalAscentUiKit.InkDim);
        }

        /// <summary>Paints a button's own icon and label - every graphic under it but its own backdrop.</summary>
        private static void Inked(Button button, Color ink)
        {
            foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic != button.targetGraphic && (graphic is TextMeshProUGUI || graphic.name == "Icon"))
                {
                    graphic.color = ink;
                }
            }
        }

        /// <summary>The estimator's lines: what the chain costs, what the run will be, and the notes.</summary>
        private static string EstimateText(List<ChainBlock> chain, List<ChainBlock> probe, int rows, bool tooBig)
        {
            int estimated = probe.Count;
            FinalAscentChain.Cost cost = FinalAscentChain.CostOf(probe);
            float used = FinalAscentChain.Used(cost);

            // The budget percent is capped at 999 so an extreme chain cannot widen the line.
            string received = FinalAscentText.Format("chain.count", rows, Mathf.Min(999, Mathf.CeilToInt(used * 100f)), 50);
            if (tooBig)
            {
                received = Tinted(received, FinalAscentUiKit.Accent);
            }
            else if (used >= 0.85f)
            {
                received = Tinted(received, FinalAscentUiKit.Orange);
            }
            else if (used >= 0.6f)
            {
                received = Tinted(received, Amber);
            }

            if (estimated == 0)
            {
                return received;
            }

            FinalAscentChain.Guess estimate = FinalAscentChain.Estimate(probe);
            string load = FinalAscentText.Get(estimate.Load <= 0 ? "chain.load.low" : estimate.Load == 1 ? "chain.load.mid" : estimate.Load == 2 ? "chain.load.high" : "chain.load.max");

            string ram = FinalAscentText.Format("chain.ram", FinalAscentChain.Gb(cost.RamMb));
            bool classic = FinalAscentChain.IsClassic(chain);
            // A classic chain skips the memory warnings, since it is the stock run.
            bool badRam = !classic && FinalAscentChain.RamStops(cost.RamMb, 0.85f, cost.SoftBake);
            bool warnRam = !classic && FinalAscentChain.RamStops(cost.RamMb, 0.6f, cost.SoftBake);
            if (warnRam)
            {
                ram = Tinted(ram, badRam ? FinalAscentUiKit.Accent : FinalAscentUiKit.Orange);
            }

            var notes = new List<string>();

            // The room's own limits come first.
            RoomNotes(notes, probe, cost, classic);

            if (warnRam && !badRam)
            {
                notes.Add(Tinted(FinalAscentText.Format("chain.ram.warn", FinalAscentChain.Gb(cost.RamMb), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb)), FinalAscentUiKit.Orange));
            }

            notes.Add(FinalAscentText.Get(classic ? "chain.classic" : "chain.notice"));
            if (!classic && FinalAscentChain.SizeSum(probe) < 4.999f)
            {
                notes.Add(FinalAscentText.Format("chain.notice.few", 5));
            }

            // A climb below the vanilla one.
            if (!classic && FinalAscentChain.BelowVanilla(cost))
            {
                notes.Add(FinalAscentText.Format("chain.notice.low", Thousands(
                    Mathf.RoundToInt(FinalAscentChain.VanillaClimb * 1.6f / RowStep) * 50)));
            }

            if (!classic && FinalAscentChain.FewKinds(chain, true))
            {
                notes.Add(FinalAscentText.Format("chain.notice.kinds", 3));
            }

            if (rows >= 35)
            {
                notes.Add(FinalAscentText.Get("chain.warn"));
            }
            else if (rows >= 20)
            {
                notes.Add(FinalAscentText.Get("chain.hint"));
            }

            // Classic biome swaps do not apply while the chain runs.
            if (FinalAscentSetup.SerializeSwaps().Length > 0)
            {
                notes.Add(FinalAscentText.Get("chain.swapsasblocks"));
            }

            if (chain.Exists(block => block.Kind == ChainKind.Nadir))
            {
                notes.Add(FinalAscentText.Get("chain.nadir"));
            }

            if (FinalAscentChain.HasRandom(chain))
            {
                notes.Add(FinalAscentText.Get("chain.random.note"));
            }

            return received + Dot + FinalAscentText.Format("chain.height", Thousands(estimate.Meters))
                   + "\n" + FinalAscentText.Format("chain.load", load) + Dot + ram
                   + "\n<size=80%><color=#77777D>" + string.Join(" ", notes) + "</color></size>";
        }

        /// <summary>
        /// The notes on whether the chain fits the other players in the room, measured
        /// against the memory each of them reports.
        /// </summary>
        private static void RoomNotes(List<string> notes, List<ChainBlock> probe, FinalAscentChain.Cost cost, bool classic)
        {
            if (classic || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
            {
                return;
            }

            bool any = false;
            int smallest = 0;
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                // Only other players who pass the property guard count. Zero means nothing
                // readable was reported.
                int words = (object)player != null && !player.IsLocal && !FinalAscentPropGuard.Foreign(player)
                    ? FinalAscentChain.RamOf(player) : 0;
                any |= words > 0;
                // The smallest memory is taken only among players the chain would not fit, for the
                // failure note.
                if (words > 0 && cost.RamMbSoft > FinalAscentChain.RamLimitMb(words, 0.85f, true))
                {
                    smallest = smallest <= 0 ? words : Mathf.Min(smallest, words);
                }
            }

            if (!any)
            {
                // With no readable player the room checks would compare against nothing, so they
                // are skipped.
                return; // no readable players
            }

            if (!FinalAscentChain.RoomFits(probe, true, out string key, out string sizing))
            {
                notes.Add(Tinted(FinalAscentText.Format(key, sizing, FinalAscentChain.Gb(smallest), FinalAscentChain.Gb(cost.RamMbSoft / 0.85f)), FinalAscentUiKit.Accent));
            }
            else if (key != null)
            {
                notes.Add(Tinted(FinalAscentText.Format(key, sizing), FinalAscentUiKit.Orange));
            }

            int klimit = FinalAscentChain.RoomMinRamMb();
            if (klimit > 0)
            {
                notes.Add(FinalAscentText.Format("chain.notice.room", FinalAscentChain.Gb(klimit)));
            }
        }

        /// <summary>A text wrapped in the window's own tint markup.</summary>
        private static string Tinted(string text, Color color)
        {
            return "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        /// <summary>The line left of Start: the load warning, or in the Builder the chain's problem, a note, or what is being moved or scaled.</summary>
        private void ApplyWarning()
        {
            if (_warning == null)
            {
                return;
            }

            const float y = -320f;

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

            // A chain problem outranks a note, and a note outranks the move or scale lines.
            bool moving = _chainProblem == null && _codeNote == null && _grabbed != null;
            bool stepping = _chainProblem == null && _codeNote == null && _scaleRow != null;
            bool plain = _chainProblem == null && (_codeNote != null && !_codeNoteBad
                || moving || stepping);
            _warning.text = _chainProblem != null ? ReasonText()
                : _codeNote ?? (moving ? MovingText() : stepping ? ScaleLine(_scaleRow.Index) : FinalAscentText.Get("warning.load"));
            _warning.color = plain ? FinalAscentUiKit.Ink : FinalAscentUiKit.Accent;
        }

        /// <summary>The line under the estimator while a block is being moved.</summary>
        private string MovingText()
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            int index = _grabbed != null ? _grabbed.Index : -1;
            if (index < 0 || index >= chain.Count)
            {
                return "";
            }

            string title = FinalAscentChain.BlockTitle(chain[index]);
            return FinalAscentText.Format("chain.moving", chain[index].Mod != null ? "<noparse>" + title + "</noparse>" : title);
        }

        /// <summary>The plain-language reason behind the current chain problem.</summary>
        private string ReasonText()
        {
            if (_chainProblem == null)
            {
                return "";
            }

            switch (_chainProblem)
            {
                case "chain.cost.reach":
                case "chain.cost.light":
                case "chain.cost.height":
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
                    return FinalAscentText.Format(_chainProblem, 50);
                case "chain.kiln":
                    return FinalAscentText.Format(_chainProblem, FinalAscentChain.TitleOf(ChainKind.Kiln), FinalAscentChain.TitleOf(ChainKind.Caldera));
                case "chain.citadel":
                    return FinalAscentText.Format(_chainProblem, FinalAscentChain.TitleOf(ChainKind.Citadel), FinalAscentChain.TitleOf(ChainKind.Gloom));
                case "chain.notfirst":
                    return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt));
                case "chain.dome":
                    return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt), TitleAt(_chainProblemAt - 1));
                case "chain.toomany":
                    return FinalAscentText.Format(_chainProblem, 64);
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

        private static string TitleAt(int index)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            return index >= 0 && index < chain.Count ? FinalAscentChain.BlockTitle(chain[index]) : "?";
        }

        /// <summary>Cost warning text for the chain under edit.</summary>
        private string CostReason()
        {
            FinalAscentChain.Cost cost = FinalAscentChain.CostOf(FinalAscentChain.Probe(FinalAscentSetup.Chain));
            return CostReason(_chainProblem, cost);
        }

        private static string CostReason(string key, FinalAscentChain.Cost cost)
        {
            float meters = cost.Spacing * 1.6f;
            switch (key)
            {
                case "chain.cost.reach":
                    return FinalAscentText.Format(key, Thousands(Mathf.RoundToInt(cost.LongestCells * meters)),
                        Thousands(Mathf.RoundToInt(2000f * meters)));
                case "chain.cost.height":
                    return FinalAscentText.Format(key, Thousands(FinalAscentChain.ClimbMetres(cost)),
                        Thousands(Mathf.RoundToInt((20000f - cost.Start) *
                            1.6f / RowStep) * 50));
                case "chain.cost.light":
                    return FinalAscentText.Format(key, Mathf.CeilToInt(cost.Voxels / 1000000f), 130L);
                case "chain.cost.ram":
                    return FinalAscentText.Format(key, FinalAscentChain.Gb(cost.RamMb), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb));
                case "chain.cost.package":
                    return FinalAscentText.Format(key, Mathf.CeilToInt(cost.PackageMb));
                default:
                    return FinalAscentText.Format(key, Thousands(cost.ViewIds), Thousands(27996));
            }
        }

        /// <summary>The over-budget notch's reason, naming the attempted size.</summary>
        private string ScaleNotchReason()
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (_chainProblemAt < 0 || _chainProblemAt >= chain.Count)
            {
                return FinalAscentText.Get(_chainProblem);
            }

            ChainBlock block = chain[_chainProblemAt];
            return FinalAscentText.Format(_chainProblem, TitleAt(_chainProblemAt), block.Percent,
                string.Join(", ", FinalAscentChain.NotchesOf(block.Kind)));
        }

        /// <summary>The pack-block reason, naming what broke — the frame, the limit, or the chain's own spot.</summary>
        private string ModReason()
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            // With no valid row the block is default, and its null Mod leads to a null pack.
            ChainBlock block = _chainProblemAt >= 0 && _chainProblemAt < chain.Count ? chain[_chainProblemAt] : default;
            TrueFinalAscent.Api.TfaBiome mod = block.Mod != null ? FinalAscentModBiomes.Find(block.Mod) : null;
            string quoted = "<noparse>" + FinalAscentChain.BlockTitle(block) + "</noparse>";
            switch (_chainProblem)
            {
                case "chain.modframe":
                    return FinalAscentText.Format(_chainProblem, quoted, FinalAscentChain.TitleOf(block.Kind));
                case "chain.modmax":
                    return FinalAscentText.Format(_chainProblem, quoted, mod != null ? mod.MaxPerRun : 1);
                case "chain.modstart":
                    return FinalAscentText.Format(_chainProblem, quoted,
                        FinalAscentChain.TitleOf(ChainKind.Kiln), FinalAscentChain.TitleOf(ChainKind.Citadel), FinalAscentChain.TitleOf(ChainKind.Nadir));
                default:
                    return FinalAscentText.Format(_chainProblem, quoted);
            }
        }

        /// <summary>Marks the chain changed and refreshes everything that depends on it.</summary>
        private void ChainChanged()
        {
            _chainDirty = true;
            SyncEnabled();
        }

        private void SetKind(ChainRow row, int chosen)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            // A stale or unassigned row has an Index of -1, so the listeners of a freed row do
            // nothing.
            if (row.Index < 0 || row.Index >= chain.Count || chosen < 0 || chosen >= _picks.Count)
            {
                return;
            }

            RowPick pick = _picks[chosen];
            // Picking the row's own entry, or a pack that is no longer running, writes nothing.
            // The refresh only snaps the dropdown back.
            if (IsOwn(pick, chain[row.Index]) || (pick.ModId != null && pick.Mod == null))
            {
                SyncEnabled();
                return;
            }

            if (pick.ModId != null)
            {
                chain[row.Index] = new ChainBlock(pick.Kind, pick.ModId); // a pack block keeps no scale
            }
            else
            {
                ChainBlock prior = chain[row.Index];
                ChainBlock fresh = new ChainBlock(pick.Kind);
                ScaleAxis priorAxis = FinalAscentChain.AxisOf(prior);
                // The scale survives a kind change only for a vanilla block whose axis stays the
                // same. Otherwise the new block starts at its default scale.
                chain[row.Index] = prior.Mod == null && priorAxis != ScaleAxis.None && priorAxis == FinalAscentChain.AxisOf(fresh)
                    ? fresh.WithScale(prior.Percent) : fresh;
            }

            ChainChanged();
        }

        private void SetVariant(ChainRow row, int chosen)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (row.Index < 0 || row.Index >= chain.Count)
            {
                return;
            }

            ChainBlock block = chain[row.Index];
            if (block.Mod != null)
            {
                // A mod block's variant cell swaps WHICH frame it replaces.
                TrueFinalAscent.Api.TfaBiome mod = FinalAscentModBiomes.Find(block.Mod);
                // Entries in a pack block's variant cell are indexes into Replaces, and anything
                // out of range is ignored.
                if (mod == null || chosen < 0 || chosen >= mod.Replaces.Length)
                {
                    return;
                }

                chain[row.Index] = new ChainBlock(FinalAscentModBiomes.FrameKind(mod.Replaces[chosen]), block.Mod);
            }
            else
            {
                chain[row.Index] = block.WithVariant(chosen);
            }

            ChainChanged();
        }

        // ---- gripping and moving -------------------------------------------------------

        /// <summary>First click takes a grip, the second click or keyboard confirm puts it down.</summary>
        private void ToggleGrab(ChainRow row)
        {
            if (row.Index < 0 || row.Index >= FinalAscentSetup.Chain.Count)
            {
                return;
            }

            if (_grabbed == row)
            {
                EndGrab();
                return;
            }

            // The confirm press that ended a grip must not reopen it on the same row.
            if (_confirmEndFrame == UnityTime.frameCount && _lastGrabbed == row)
            {
                return;
            }

            EndGrab(refresh: false);
            CloseScale(refresh: false);
            _grabbed = row;
            _lastGrabbed = row;
            _grabFrame = UnityTime.frameCount;
            _wheel = 0f;
            _heldDir = ReadDir();
            _repeatAt = UnityTime.unscaledTime + RepeatAfter;
            // The scroll is frozen while a row is held. Every path out runs through EndGrab, which
            // unfreezes it.
            _chainScroll.Frozen = true;

            // Gripped, a row gives up navigation so the move keys are free to read.
            row.Grip.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };

            // Above every row, so a row on its way walks behind nothing.
            row.Root.transform.SetAsLastSibling();
            PaintGrip(row, true);
            ApplyWarning();
            FinalAscentAccent.Refresh();
        }

        /// <summary>Stops gliding and hands the buttons back their arrow-key moves.</summary>
        /// <param name="refresh">Off while the caller refreshes once anyway.</param>
        private void EndGrab(bool refresh = true)
        {
            ChainRow row = _grabbed;
            if (row == null)
            {
                return;
            }

            _grabbed = null;
            _heldDir = 0;
            _wheel = 0f;
            if (_chainScroll != null)
            {
                _chainScroll.Frozen = false;
            }

            row.Grip.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
            PaintGrip(row, FinalAscentSetup.Chain.Count > 1);
            if (refresh)
            {
                ApplyWarning();
                FinalAscentAccent.Refresh();
            }
        }

        /// <summary>A held grip stays clickable - it is the way back out of the grab.</summary>
        private void PaintGrip(ChainRow row, bool usable)
        {
            bool grabbed = _grabbed == row;
            // A held grip stays clickable even alone in the list, because clicking it is one way
            // to let go.
            row.Grip.interactable = usable || grabbed;
            FinalAscentMapsPage.Paint(row.Grip, grabbed);
            if (!usable && !grabbed)
            {
                Inked(row.Grip, FinalAscentUiKit.InkDim);
            }
        }

        /// <summary>The move keys on the vertical axis, the Navigate action first and plain keys otherwise.</summary>
        private int ReadDir()
        {
            return ReadNav(false);
        }

        /// <summary>The same keys on the horizontal axis - right is the larger step.</summary>
        private int ReadSide()
        {
            return ReadNav(true);
        }

        private int ReadNav(bool side)
        {
            if (_navigate == null && InputSystem.actions != null)
            {
                _navigate = InputSystem.actions.FindAction("Navigate");
            }

            if (_navigate != null)
            {
                Vector2 nav = _navigate.ReadValue<Vector2>();
                float axis = side ? nav.x : nav.y;
                // The stick needs more than half deflection, so a resting drift does not move
                // rows.
                return axis > 0.5f ? 1 : axis < -0.5f ? -1 : 0;
            }

            Keyboard keys = Keyboard.current;
            if (keys == null)
            {
                return 0;
            }

            // Arrows and WASD both count; both directions at once count as none.
            bool positive = side ? keys.rightArrowKey.isPressed || keys.dKey.isPressed
                : keys.upArrowKey.isPressed || keys.wKey.isPressed;
            bool negative = side ? keys.leftArrowKey.isPressed || keys.aKey.isPressed
                : keys.downArrowKey.isPressed || keys.sKey.isPressed;

            if (positive == negative)
            {
                return 0;
            }

            return positive ? 1 : -1;
        }

        /// <summary>Moves the held row with the keys and the wheel, and lets go when it should.</summary>
        private void PollGrab()
        {
            if (_grabbed == null)
            {
                return;
            }

            // The window closed under the grip, which would leave the scroll frozen.
            if (_root == null || !_root.activeInHierarchy || _tab != TabSetup
                || !FinalAscentSetup.ChainOn || _grabbed.Index < 0)
            {
                EndGrab();
                return;
            }

            // A click down on anything but the held row's own grip puts it down where it is.
            Mouse mouse = Mouse.current;
            // The press counts as on the grip only inside the viewport, because a clipped part of
            // the grip is not visible.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame
                && !OverGrip(_grabbed.Grip, mouse.position.ReadValue()))
            {
                EndGrab();
                return;
            }

            UIInputHandler confirm = Singleton<UIInputHandler>.Instance;
            // This skips the frame the grab started on, so the confirm press that opened the grip
            // does not close it again at once.
            if (confirm != null && confirm.confirmWasPressed && UnityTime.frameCount != _grabFrame)
            {
                _confirmEndFrame = UnityTime.frameCount;
                EndGrab();
                return;
            }

            int dir = ReadDir();
            if (dir == 0)
            {
                _heldDir = 0;
            }
            else if (dir != _heldDir)
            {
                _heldDir = dir;
                _repeatAt = UnityTime.unscaledTime + RepeatAfter;
                Step(dir);
            }
            else if (UnityTime.unscaledTime >= _repeatAt)
            {
                _repeatAt = UnityTime.unscaledTime + RepeatEvery;
                Step(dir);
            }

            if (mouse != null && _grabbed != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 1f)
                {
                    // A value above one is taken to be a raw delta and is turned into notches. For
                    // example, 240 becomes 2, and the clamp below then caps it at one step per
                    // frame.
                    scroll /= 120f; // some devices report one notch as 120
                }
                _wheel += Mathf.Clamp(scroll, -1f, 1f);
                int guard = 0;
                // The guard is shared by both loops and allows at most four steps per frame. A
                // large wheel burst therefore cannot move a row across the whole list in a single
                // frame.
                while (_wheel >= 1f && guard++ < 4)
                {
                    _wheel -= 1f;
                    Step(1, follow: true);
                }

                while (_wheel <= -1f && guard++ < 4)
                {
                    _wheel += 1f;
                    Step(-1, follow: true);
                }

                // Leftover wheel travel is clamped to one notch, so a burst spent under the guard
                // does not keep stepping over the next frames.
                _wheel = Mathf.Clamp(_wheel, -1f, 1f);
            }
        }

        /// <summary>Whether a screen point sits on the grip and inside the viewport that clips it.</summary>
        private bool OverGrip(Button grip, Vector2 screen)
        {
            Camera cam = UiCamera();
            RectTransform viewport = _chainScroll != null ? _chainScroll.transform as RectTransform : null;
            return RectTransformUtility.RectangleContainsScreenPoint(grip.transform as RectTransform, screen, cam)
                   && (viewport == null || RectTransformUtility.RectangleContainsScreenPoint(viewport, screen, cam));
        }

        /// <summary>Swaps the grabbed row one slot up (+1) or down (-1), row and block both.</summary>
        private void Step(int dir, bool follow = false)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            int a = _grabbed != null ? _grabbed.Index : -1;
            int b = a + dir;
            if (a < 0 || b < 0 || b >= chain.Count || b >= _rows.Count || _rows[a] != _grabbed)
            {
                return;
            }

            ChainBlock mine = chain[a];
            chain[a] = chain[b];
            chain[b] = mine;

            ChainRow other = _rows[b];
            _rows[b] = _rows[a];
            _rows[a] = other;

            _chainDirty = true;
            RefreshChain(glide: true);
            ApplyWarning();
            FooterChanged();

            // The slot centre is revealed with half a row either side.
            float target = RowBase + b * RowStep;
            if (follow)
            {
                // A wheel step also scrolls one row, so the held row stays under the pointer.
                _chainScroll.Nudge(dir * RowStep);
            }

            _chainScroll.RevealRange(target - RowHigh * 0.5f, target + RowHigh * 0.5f);
        }

        /// <summary>Eases every row toward its slot.</summary>
        private void GlideRows()
        {
            if (!_gliding)
            {
                return;
            }

            // This is an exponential ease, so rows settle at the same speed whatever the frame
            // rate. At 60 fps, dt is about 0.0167, so 1 - e^(-16·0.0167) is about 0.23 of the gap
            // closed each frame.
            float lerp = 1f - Mathf.Exp(-GlideSpeed * UnityTime.unscaledDeltaTime);
            bool moving = false;

            foreach (ChainRow row in _rows)
            {
                if (row.Index < 0 || !row.Root.activeSelf)
                {
                    continue;
                }

                Vector2 at = row.Rect.anchoredPosition;
                float target = RowBase + row.Index * RowStep;
                // Within a quarter unit the row snaps to its slot, so the glide ends instead of
                // creeping toward the target forever.
                if (Mathf.Abs(at.y - target) > 0.25f)
                {
                    at.y = Mathf.Lerp(at.y, target, lerp);
                    moving = true;
                }
                else
                {
                    at.y = target;
                }

                row.Rect.anchoredPosition = at;
            }

            // Gliding stops once no row moved this frame. PaintLinks then shows the bars between
            // rows that are settled.
            _gliding = moving;
            PaintLinks();
        }

        /// <summary>Shows exactly the links between rows that share a decoration, only between settled rows while gliding.</summary>
        private void PaintLinks()
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            for (int i = 0; i < _rows.Count; i++)
            {
                ChainRow row = _rows[i];
                if (row.Index < 0)
                {
                    continue;
                }

                bool shown = FinalAscentChain.SharesRoot(chain, i + 1);
                if (shown && _gliding)
                {
                    // Mid-glide a bar would otherwise point at mismatched rows.
                    shown = Arrived(row) && i + 1 < _rows.Count && Arrived(_rows[i + 1]);
                }

                if (row.Link.activeSelf != shown)
                {
                    row.Link.SetActive(shown);
                }
            }
        }

        /// <summary>Whether a row has finished gliding to its slot.</summary>
        private static bool Arrived(ChainRow row)
        {
            return Mathf.Abs(row.Rect.anchoredPosition.y - (RowBase + row.Index * RowStep)) < 4f;
        }

        /// <summary>Whether any biome kind can grow or shrink at all.</summary>
        private static bool AnyKindOpen()
        {
            foreach (ChainKind kind in RowKinds)
            {
                FinalAscentGrow.Spec s = FinalAscentGrow.Of(kind);
                if (s.Open || s.LowOpen)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether the size column shows: some kind can scale, or a row already carries a scale.</summary>
        private static bool SizeShown()
        {
            return AnyKindOpen() || FinalAscentChain.HasScale(FinalAscentSetup.Chain);
        }

        /// <summary>Paints one row's size button for the block it carries - skipping every write when nothing it shows has changed.</summary>
        private void PaintSize(ChainRow row)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (row.Size == null || row.Index < 0 || row.Index >= chain.Count)
            {
                return;
            }

            ChainBlock block = chain[row.Index];
            ScaleAxis axis = FinalAscentChain.AxisOf(block);
            FinalAscentGrow.Spec spec = FinalAscentGrow.Of(block.Kind);
            bool shown = SizeShown();
            // A block scaled off 100% stays usable after its kind closes, so the scale can be
            // brought back.
            bool usable = shown && axis != ScaleAxis.None && (spec.Open || spec.LowOpen || block.Percent != 100);
            bool number = usable && block.Percent != 100;
            bool open = _scaleRow == row;

            // Packs everything the button shows into one int so a repaint can be skipped when
            // nothing changed. Bits 0-3 are the shown, usable, number and open flags, bits 4-7
            // hold the axis, and the percent starts at bit 8. For example, shown, usable and
            // numbered at 150% is 1|2|4 plus 150<<8, which is 7 + 38400 = 38407 before the axis
            // bits. The axis value has to stay below 16 or it would spill into the percent.
            int state = (shown ? 1 : 0) | (usable ? 2 : 0) | (number ? 4 : 0) | (open ? 8 : 0)
                        | ((int)axis << 4) | (block.Percent << 8);
            if (state == row.SizeState)
            {
                return;
            }

            row.SizeState = state;
            row.Size.gameObject.SetActive(shown);
            row.SizeIcon.sprite = SizeGlyph(axis);
            row.SizeIcon.gameObject.SetActive(!number);
            row.SizeText.gameObject.SetActive(number);
            if (number)
            {
                row.SizeText.text = block.Percent + "%";
            }

            row.Size.interactable = usable || open;
            FinalAscentMapsPage.Paint(row.Size, usable && number || open);
            if (!usable)
            {
                Inked(row.Size, FinalAscentUiKit.InkDim);
            }
        }

        /// <summary>The ruler icon for the axis, the plain arrows when the icon set is absent.</summary>
        private static Sprite SizeGlyph(ScaleAxis axis)
        {
            bool width = axis == ScaleAxis.Length;
            Sprite sprite = FinalAscentIcons.Ruler(width);
            return sprite != null ? sprite : width ? FinalAscentGlyphs.Length() : FinalAscentGlyphs.Height();
        }

        /// <summary>The size button's hover line, saying what grows or why there is nothing to grow.</summary>
        private string SizeTip(ChainRow row)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (row.Index < 0 || row.Index >= chain.Count)
            {
                return "";
            }

            ChainBlock block = chain[row.Index];
            if (block.Mod != null)
            {
                return FinalAscentTipBox.Lookup("tip.chain.size.off.mod");
            }

            if (block.Kind == ChainKind.Random)
            {
                return FinalAscentTipBox.Lookup("tip.chain.size.off.random");
            }
            ScaleAxis axis = FinalAscentChain.AxisOf(block);
            if (axis == ScaleAxis.None)
            {
                bool kiln = block.Kind == ChainKind.Kiln
                    && FinalAscentChain.AxisOf(new ChainBlock(ChainKind.Caldera)) != ScaleAxis.None;
                return FinalAscentTipBox.Lookup(kiln ? "tip.chain.size.off.kiln" : "tip.chain.size.off.dome");
            }

            FinalAscentGrow.Spec spec = FinalAscentGrow.Of(block.Kind);
            if (!spec.Open && !spec.LowOpen && block.Percent == 100)
            {
                return FinalAscentTipBox.Lookup("tip.chain.size.closed");
            }

            string baseTip = FinalAscentTipBox.Lookup(axis == ScaleAxis.Length ? "tip.chain.length"
                : FinalAscentChain.IsDome(block.Kind) ? "tip.chain.height.dome" : "tip.chain.height");
            return block.Percent == 100 ? baseTip : baseTip + "\n" + ScaleLine(row.Index);
        }

        /// <summary>A block's length or height in meters at a scale, rounded to ten.</summary>
        private static int MetresOf(ChainKind kind, int percent)
        {
            int whole = FinalAscentGrow.PlanOf(kind).Whole;
            // Meters are whole × percent × 1.6, rounded to ten. For example, a whole of 1,000 at
            // 150% gives 2,400, so 2,400. At 75% it gives 1,200.
            return Mathf.RoundToInt(whole * percent / 100f * 1.6f / 10f) * 10;
        }

        /// <summary>The line naming a row's scale and what it makes of the block.</summary>
        private static string ScaleLine(int index)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (index < 0 || index >= chain.Count)
            {
                return "";
            }

            ChainBlock block = chain[index];
            bool width = FinalAscentChain.AxisOf(block) == ScaleAxis.Length;
            string title = FinalAscentChain.BlockTitle(block);
            return FinalAscentText.Format("chain.scale.line",
                block.Mod != null ? "<noparse>" + title + "</noparse>" : title,
                FinalAscentText.Get(width ? "chain.scale.length" : "chain.scale.height"), block.Percent,
                FinalAscentText.Format(width ? "chain.scale.walk" : "chain.scale.climb", Thousands(MetresOf(block.Kind, block.Percent))));
        }

        // ---- the stepping panel ----------------------------------------------------------

        private void ToggleScale(ChainRow row)
        {
            if (row.Index < 0 || row.Index >= FinalAscentSetup.Chain.Count)
            {
                return;
            }

            if (_scaleRow == row)
            {
                CloseScale();
                return;
            }

            // The same press that closed the panel must not reopen it.
            if (_scaleCloseFrame == UnityTime.frameCount && _lastScaleRow == row)
            {
                return;
            }

            OpenScale(row);
        }

        /// <summary>Opens the stepper on a row, its notches graded against the current chain.</summary>
        private void OpenScale(ChainRow row)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (_panel == null || FinalAscentChain.AxisOf(chain[row.Index]) == ScaleAxis.None)
            {
                return; // nothing to step on this block
            }

            EndGrab(refresh: false);
            CloseScale(refresh: false);
            GradeNotches(row.Index);

            _scaleRow = row;
            _lastScaleRow = row;
            _scaleOpenFrame = UnityTime.frameCount;
            _scaleHeld = ReadSide();
            _scaleRepeatAt = UnityTime.unscaledTime + RepeatAfter;

            _panel.transform.SetParent(row.Root.transform, false);
            FinalAscentUiKit.Place(_panel, -97f, 0f, PanelW, RowHigh);
            _panel.transform.SetAsLastSibling();

            // Open, the panel owns the side keys.
            row.Size.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };

            LayoutPanel();
            _panel.SetActive(true);
            SyncPanel();
            PaintSize(row);
            _chainScroll.Reveal(row.Root.transform as RectTransform);
            ApplyWarning();
            FinalAscentAccent.Refresh();
        }

        /// <summary>Hides the panel and gives its button the arrow keys back.</summary>
        private void CloseScale(bool refresh = true)
        {
            ChainRow row = _scaleRow;
            if (row == null)
            {
                return;
            }

            _scaleRow = null;
            _scaleHeld = 0;
            if (_panel != null)
            {
                _panel.SetActive(false);
                // The panel is moved back under the content, so a row that is later hidden or
                // reused does not carry it along.
                _panel.transform.SetParent(_chainContent, false); // out of the row that took it in
            }

            row.Size.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
            PaintSize(row);
            if (refresh)
            {
                ApplyWarning();
                FinalAscentAccent.Refresh();
            }
        }

        /// <summary>Grades every stop on the row's axis as open, over budget or unavailable, each probed on a copy of the chain.</summary>
        private void GradeNotches(int index)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            ChainBlock block = chain[index];
            FinalAscentGrow.Spec spec = FinalAscentGrow.Of(block.Kind);
            List<ChainBlock> baseProbe = FinalAscentChain.Probe(chain);
            _notches.Clear();
            foreach (int stop in FinalAscentChain.NotchesOf(block.Kind))
            {
                Notch notch = new Notch { Percent = stop };
                // The 100% stop is never closed. Stops below it need LowOpen, and stops above it
                // need Open.
                bool closed = stop < 100 ? !spec.LowOpen : stop > 100 && !spec.Open;
                if (closed)
                {
                    notch.State = NotchState.Off;
                    notch.Reason = "chain.scale.closed";
                }
                else
                {
                    // Each stop is costed on its own copy of the probe with only this row
                    // rescaled, so grading never touches the live chain.
                    List<ChainBlock> probe = new List<ChainBlock>(baseProbe) { [index] = baseProbe[index].WithScale(stop) };
                    notch.Reason = FinalAscentChain.ScaleCostProblem(probe);
                    notch.State = notch.Reason != null ? NotchState.Over : NotchState.Ok;
                }

                _notches.Add(notch);
            }
        }

        private int NotchIndexOf(int percent)
        {
            for (int i = 0; i < _notches.Count; i++)
            {
                if (_notches[i].Percent == percent)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Lays the step buttons out evenly over the panel's width, growing the pool when needed.</summary>
        private void LayoutPanel()
        {
            int count = _notches.Count;
            while (_notchButtons.Count < count)
            {
                AddStep(_notchButtons.Count);
            }

            // The notch widths share the span from StepsLeft to StepsRight minus the gaps. For
            // example, six notches get (203 + 129 - 5·4) / 6 = 52 each, with the first centred at
            // -129 + 26 = -103.
            float width = (StepsRight - StepsLeft - StepGap * (count - 1)) / Mathf.Max(1, count);
            for (int i = 0; i < _notchButtons.Count; i++)
            {
                bool used = i < count;
                _notchButtons[i].gameObject.SetActive(used);
                if (used)
                {
                    float x = StepsLeft + width * 0.5f + i * (width + StepGap);
                    FinalAscentUiKit.Place(_notchButtons[i].gameObject, x, 0f, width, StepHigh);
                    // An unavailable notch shows its percent struck through.
                    _notchTexts[i].text = _notches[i].State != NotchState.Off
                        ? _notches[i].Percent.ToString() : "<s>" + _notches[i].Percent + "</s>";
                }
            }
        }

        /// <summary>Paints the panel for the current row.</summary>
        private void SyncPanel()
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count)
            {
                return;
            }

            ChainBlock block = chain[_scaleRow.Index];
            int current = NotchIndexOf(block.Percent);

            _axisLabel.text = FinalAscentText.Get(FinalAscentChain.AxisOf(block) == ScaleAxis.Length ? "chain.scale.length" : "chain.scale.height");
            // The current notch also turns red while any cost problem is open, even when its own
            // grade was fine.
            bool overAtCurrent = (current >= 0 && _notches[current].State == NotchState.Over)
                                 || FinalAscentChain.IsCostProblem(_chainProblem);
            for (int i = 0; i < _notches.Count; i++)
            {
                Button button = _notchButtons[i];
                if (i == current)
                {
                    button.targetGraphic.color = overAtCurrent ? FinalAscentUiKit.Accent : FinalAscentUiKit.Blue;
                    _notchTexts[i].color = Color.white;
                }
                else
                {
                    button.targetGraphic.color = FinalAscentUiKit.Inset;
                    _notchTexts[i].color = _notches[i].State == NotchState.Ok ? FinalAscentUiKit.Ink : FinalAscentUiKit.InkDim;
                }
            }
        }

        /// <summary>Writes a notch's scale into the open row, or says why it cannot have it.</summary>
        private void Pick(int index)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || index < 0 || index >= _notches.Count || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count)
            {
                return;
            }

            Notch notch = _notches[index];
            if (notch.State == NotchState.Off)
            {
                Note(FinalAscentText.Format(notch.Reason, FinalAscentChain.TitleOf(chain[_scaleRow.Index].Kind)), bad: true);
                return;
            }

            if (chain[_scaleRow.Index].Percent != notch.Percent)
            {
                SetScale(_scaleRow, notch.Percent);
            }
        }

        /// <summary>Steps the open row one notch up (+1) or down (-1), skipping what cannot be reached.</summary>
        private void Nudge(int dir)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count)
            {
                return;
            }

            ChainBlock block = chain[_scaleRow.Index];
            // A notch that is missing from the list gives -1, so stepping +1 starts at the first
            // notch and stepping -1 ends the loop at once. Off notches are skipped, and the step
            // stops at either end.
            for (int i = NotchIndexOf(block.Percent) + dir; i >= 0 && i < _notches.Count; i += dir)
            {
                if (_notches[i].State != NotchState.Off)
                {
                    Pick(i);
                    return;
                }
            }
        }

        /// <summary>Writes a scale into a row's block and refreshes everything showing it.</summary>
        private void SetScale(ChainRow row, int percent)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (row.Index < 0 || row.Index >= chain.Count)
            {
                return;
            }

            chain[row.Index] = chain[row.Index].WithScale(percent);
            _chainDirty = true;
            // A change clears any note so the line shows the chain's current state.
            _codeNote = null; // a pasted code's own note should not outlive the change underneath it
            RefreshChain(glide: true);
            ApplyWarning();
            FooterChanged();
            SyncPanel();
            PaintSize(row);
        }

        private void PollScale()
        {
            if (_scaleRow == null)
            {
                return;
            }

            if (_root == null || !_root.activeInHierarchy || _tab != TabSetup
                || !FinalAscentSetup.ChainOn || _scaleRow.Index < 0 || !InView(_panelRect))
            {
                CloseScale();
                return;
            }

            // A press off both the panel and its own size button closes it.
            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                Vector2 down = mouse.position.ReadValue();
                if (!Over(_panelRect, down) && !Over(_scaleRow.Size.transform as RectTransform, down))
                {
                    CloseScale();
                    return;
                }
            }

            UIInputHandler confirm = Singleton<UIInputHandler>.Instance;
            // This skips the opening frame, so the confirm that opened the panel does not close
            // it.
            if (confirm != null && confirm.confirmWasPressed && UnityTime.frameCount != _scaleOpenFrame)
            {
                _scaleCloseFrame = UnityTime.frameCount;
                CloseScale();
                return;
            }

            int dir = ReadSide();
            if (dir == 0)
            {
                _scaleHeld = 0;
            }
            else if (dir != _scaleHeld)
            {
                _scaleHeld = dir;
                _scaleRepeatAt = UnityTime.unscaledTime + RepeatAfter;
                Nudge(dir);
            }
            else if (UnityTime.unscaledTime >= _scaleRepeatAt)
            {
                _scaleRepeatAt = UnityTime.unscaledTime + RepeatEvery;
                Nudge(dir);
            }
        }

        /// <summary>The camera the root canvas maps through, null for an overlay canvas.</summary>
        private Camera UiCamera()
        {
            Canvas canvas = _root != null ? _root.GetComponentInParent<Canvas>() : null;
            canvas = canvas != null ? canvas.rootCanvas : null;
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        /// <summary>Whether a screen point sits on a rect.</summary>
        private bool Over(RectTransform rect, Vector2 screen)
        {
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, screen, UiCamera());
        }

        /// <summary>Whether a rect overlaps the scroll view.</summary>
        private bool InView(RectTransform rect)
        {
            RectTransform view = _chainScroll != null ? _chainScroll.transform as RectTransform : null;
            if (view == null || rect == null)
            {
                return true;
            }

            Vector3[] clip = new Vector3[4];
            Vector3[] shown = new Vector3[4];
            view.GetWorldCorners(clip);
            rect.GetWorldCorners(shown);
            // World corners come in the order bottom-left, top-left, top-right, bottom-right, so
            // indexes 0 and 2 are the min and max. Touching edges do not count as overlap.
            return shown[2].y > clip[0].y && shown[0].y < clip[2].y
                   && shown[2].x > clip[0].x && shown[0].x < clip[2].x;
        }

        /// <summary>
        /// The step panel: a box with its axis label at the left and the steps tiled over
        /// the rest.
        /// </summary>
        private void BuildScalePanel()
        {
            _panel = FinalAscentUiKit.Node("SizePanel", _chainContent);
            _panelRect = FinalAscentUiKit.Place(_panel, -97f, 0f, PanelW, RowHigh);
            FinalAscentUiKit.Box(_panel, FinalAscentUiKit.Card).raycastTarget = true;
            FinalAscentUiKit.Edge(_panel.transform, 4f);
            FinalAscentTip.Attach(_panel, "tip.chain.steps");

            // The wheel steps the row's block a notch at a time while the panel is up.
            _panel.AddComponent<FinalAscentWheelStep>().OnStep = Nudge;

            _axisLabel = FinalAscentUiKit.Label(_panel.transform, "", 20f, TextAlignmentOptions.Left, FinalAscentUiKit.InkDim);
            FinalAscentUiKit.Place(_axisLabel.gameObject, -168f, 0f, AxisW, 40f);
            _axisLabel.textWrappingMode = TextWrappingModes.NoWrap;
            _axisLabel.enableAutoSizing = true;
            _axisLabel.fontSizeMax = 20f;
            _axisLabel.fontSizeMin = 12f;

            // Six buttons are built up front, and LayoutPanel adds more when a kind has more
            // stops.
            for (int i = 0; i < 6; i++)
            {
                AddStep(i);
            }

            _panel.SetActive(false);
        }

        /// <summary>
        /// One step button in the panel, placed by LayoutPanel.
        /// </summary>
        private void AddStep(int step)
        {
            // Frameless: the panel is the frame.
            Button button = FinalAscentUiKit.Push(_panel.transform, 0f, 0f, RowStep, StepHigh, "", FinalAscentUiKit.Inset, FinalAscentUiKit.Ink, 20);
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // Each button picks by its pool slot, which LayoutPanel lines up with the notch at
            // that position.
            button.onClick.AddListener(() => Pick(step));
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            FinalAscentUiKit.Stretch(label.gameObject, 2f, 0f, 2f, 0f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.enableAutoSizing = true;
            label.fontSizeMax = 20f;
            label.fontSizeMin = 12f;
            label.richText = true;
            _notchButtons.Add(button);
            _notchTexts.Add(label);
            FinalAscentTip.Attach(button.gameObject, () => NotchTip(step));
            button.gameObject.SetActive(false);
        }

        /// <summary>
        /// A step notch's hover line: closed, over budget with the reason, or the size it
        /// would give.
        /// </summary>
        private string NotchTip(int step)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (_scaleRow == null || _scaleRow.Index < 0 || _scaleRow.Index >= chain.Count || step >= _notches.Count)
            {
                return "";
            }

            int index = _scaleRow.Index;
            ChainBlock block = chain[index];
            Notch notch = _notches[step];
            if (notch.State == NotchState.Off)
            {
                return FinalAscentTipBox.Lookup("tip.chain.size.closed");
            }

            if (notch.State == NotchState.Over)
            {
                List<ChainBlock> probe = FinalAscentChain.Probe(chain);
                probe[index] = probe[index].WithScale(notch.Percent);
                return FinalAscentTipBox.Lookup("tip.chain.scale.over").Replace("{0}", notch.Percent.ToString())
                    .Replace("{1}", CostReason(notch.Reason, FinalAscentChain.CostOf(probe)));
            }

            string size = FinalAscentText.Format(FinalAscentChain.AxisOf(block) == ScaleAxis.Length ? "chain.scale.walk" : "chain.scale.climb",
                Thousands(MetresOf(block.Kind, notch.Percent)));
            return FinalAscentTipBox.Lookup("tip.chain.scale.notch").Replace("{0}", notch.Percent.ToString()).Replace("{1}", size);
        }

        private void Remove(ChainRow row)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            int index = row.Index;
            if (index < 0 || index >= chain.Count)
            {
                return;
            }

            bool ours = OursSelected();
            chain.RemoveAt(index);
            ChainChanged();

            // Focus moves to a neighbour, since the removed row's slot may now be empty.
            ChainRow sit = RowOf(index); // what took the removed row's slot
            ChainRow below = RowOf(index - 1);
            Refocus(ours, sit != null ? sit.Remove : null, below != null ? below.Remove : null, _add, below != null ? below.Biome : null);
        }

        /// <summary>
        /// Whether another row may be added: no cost problem, not too many identities, and
        /// fewer than fifty rows.
        /// </summary>
        private bool CanGrow(int rowCount)
        {
            // Fifty is the row cap, and it matches the limits named in EstimateText and
            // ReasonText.
            return !FinalAscentChain.IsCostProblem(_chainProblem) && _chainProblem != "chain.toomany" && rowCount < 50;
        }

        /// <summary>Adds a fresh row to the end of the list, focus rides along when ours.</summary>
        private void AddBlock()
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            if (!CanGrow(FinalAscentChain.Rows(chain)))
            {
                return;
            }

            bool ours = OursSelected();
            int index = chain.Count;
            // New rows start as Shore. The list then glides to its end to show them.
            chain.Add(new ChainBlock(ChainKind.Shore));
            ChainChanged();

            _chainScroll.Glide(_chainScroll.Room);

            ChainRow end = RowOf(index);
            Refocus(ours, _add, end != null ? end.Biome : null);
        }

        private void Duplicate(ChainRow row)
        {
            List<ChainBlock> chain = FinalAscentSetup.Chain;
            int source = row.Index;
            if (source < 0 || source >= chain.Count || !CanGrow(FinalAscentChain.Rows(chain)))
            {
                return;
            }

            bool ours = OursSelected();

            // A linked pair is copied whole, so the copy never lands inside it.
            int start = FinalAscentChain.SharesRoot(chain, source) ? source - 1 : source;
            int size = FinalAscentChain.SharesRoot(chain, start + 1) ? 2 : 1;
            chain.InsertRange(start + size, chain.GetRange(start, size));
            ChainChanged();

            // The copy lands at start + size. For a single row that is source + 1. For a pair it
            // is the slot after the copied pair, counted from the row that was clicked.
            ChainRow copy = RowOf(source + size);
            if (copy != null)
            {
                _chainScroll.Reveal(copy.Root.transform as RectTransform);
            }

            Refocus(ours, copy != null ? copy.Dupe : null, row.Dupe, copy != null ? copy.Biome : null);
        }

        /// <summary>Puts the chain's code on the clipboard.</summary>
        private void CopyCode()
        {
            GUIUtility.systemCopyBuffer = ChainCode();
            Note(FinalAscentText.Get("chain.copied"), false);
        }

        /// <summary>
        /// Takes a code off the clipboard and replaces the chain with it.
        /// </summary>
        private void PasteCode()
        {
            if (!FinalAscentChain.ParseCode(GUIUtility.systemCopyBuffer, out List<ChainBlock> read, out bool capped))
            {
                Note(FinalAscentText.Get("chain.badcode"), bad: true);
                return;
            }

            FinalAscentSetup.Chain.Clear();
            FinalAscentSetup.Chain.AddRange(read);
            // The scaled flag from parsing adds a second sentence to the four-second note.
            _codeNote = FinalAscentText.Format("chain.pasted", read.Count) + (capped ? " " + FinalAscentText.Get("chain.paste.scaled") : "");
            _codeNoteBad = false;
            _codeNoteUntil = UnityTime.unscaledTime + 4f;
            ChainChanged();

            _chainScroll.Jump(0f);
        }

        /// <summary>A temporary line left of Start, plain or red (bad), retired by Update once its time is up.</summary>
        private void Note(string text, bool bad)
        {
            _codeNote = text;
            _codeNoteBad = bad;
            _codeNoteUntil = UnityTime.unscaledTime + 4f;
            ApplyWarning();
        }

        /// <summary>The row at an index if it still holds a block.</summary>
        private ChainRow RowOf(int index)
        {
            return index >= 0 && index < _rows.Count && _rows[index].Root.activeSelf ? _rows[index] : null;
        }

        /// <summary>Whether the selection is on one of the window's own controls right now.</summary>
        private bool OursSelected()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && _root != null && selected.transform.IsChildOf(_root.transform);
        }

        /// <summary>Selects the first usable target; the event system's own selection follows only when ours held it.</summary>
        private static void Refocus(bool ours, params Selectable[] targets)
        {
            Selectable pick = null;
            foreach (Selectable target in targets)
            {
                if (target != null && target.gameObject.activeInHierarchy && target.IsInteractable())
                {
                    pick = target;
                    break;
                }
            }

            if (pick == null)
            {
                return;
            }

            // This is wrapped because the game's own selector may throw while the menu changes.
            // The event system below is the fallback.
            try
            {
                UIInputHandler.SetSelectedObject(pick.gameObject);
            }
            catch (Exception)
            {
            }

            EventSystem selection = EventSystem.current;
            // Selection is moved only when the window already held it, so focus elsewhere is not
            // taken away.
            if (ours && selection != null && selection.currentSelectedGameObject != pick.gameObject)
            {
                selection.SetSelectedGameObject(pick.gameObject);
            }
        }

        /// <summary>
        /// Blocks a custom-ascent run while any player runs a version older than 2.6.0.
        /// </summary>
        private static bool CustomRunBlocked()
        {
            if (FinalAscentCustomRun.Chosen && FinalAscentVersions.AnyOlder("2.6.0"))
            {
                FinalAscentRunToast.Warn("custom.oldplayers");
                return true;
            }

            return false;
        }

        // ============================================================================
        // Start of run
        // ============================================================================

        /// <summary>Runs one configured ascent: remembers the settings and lets PEAK boot normally.</summary>
        private void Launch()
        {
            if (CustomRunBlocked() || FinalAscentApocalypse.Wanted && !FinalAscentBallMode.AllKnow())
            {
                return;
            }

            List<ChainBlock> chain = FinalAscentSetup.ChainOn ? FinalAscentSetup.Chain : null;
            if (chain != null)
            {
                List<ChainBlock> probe = FinalAscentChain.Probe(chain);
                // This is checked again at launch, because the Start button's state is only as
                // fresh as the last refresh.
                if (FinalAscentChain.ProblemHere(probe, out _) != null)
                {
                    SyncEnabled(); // the dimmed Start should never have been reachable
                    return;
                }

                if (!FinalAscentChain.IsClassic(chain))
                {
                    if (!FinalAscentChain.AllKnow(probe))
                    {
                        return;
                    }

                    string head;
                    string body;
                    if (!FinalAscentChain.HasRandom(chain) && !FinalAscentChain.RoomFits(probe, false, out head, out body))
                    {
                        return;
                    }
                }

                // Random rows need every player on level 17 or later.
                if (FinalAscentChain.HasRandom(chain) && !FinalAscentChain.AllKnowLevel(17, "chain.oldplayers"))
                {
                    return;
                }

                if (!FinalAscentModBiomes.AllHave(chain))
                {
                    return;
                }
            }
            else if (!FinalAscentSetup.SwapsReady())
            {
                return;
            }

            FinalAscentSetup.RandomSeed = _randomSeed.isOn;
            FinalAscentSetup.RandomVariants = _randomVariants.isOn;

            if (FinalAscentSetup.RandomSeed)
            {
                // The upper bound of the int overload of Random.Range is exclusive, so the seed
                // falls in 1 to 999998.
                FinalAscentSetup.ChosenSeed = UnityEngine.Random.Range(1, 999999);
            }
            else if (!int.TryParse(_seed.text, out int typed) || typed <= 0)
            {
                // An empty or unusable seed gets a drawn one.
                FinalAscentSetup.ChosenSeed = UnityEngine.Random.Range(1, 999999);
                // An empty or unusable seed is drawn rather than rejected.
                Plugin.Log.LogInfo($"{Tag} No usable seed entered - drawing one " + $"({FinalAscentSetup.ChosenSeed}).");
            }
            else
            {
                FinalAscentSetup.ChosenSeed = typed;
            }

            // The Random rows rolled on the chosen seed, so the check sees the run that would start.
            if (chain != null && FinalAscentChain.HasRandom(chain))
            {
                // Random rows are rolled on the seed just chosen, so these checks judge the chain
                // that would actually load, not the one with Random still in it. This is why the
                // seed has to be settled above first.
                List<ChainBlock> rolled = FinalAscentChain.Roll(FinalAscentChain.Canonical(chain, FinalAscentSetup.RandomVariants), FinalAscentSetup.ChosenSeed, new List<int>());
                if (!FinalAscentChain.AllKnow(rolled) || (!FinalAscentChain.IsClassic(rolled)
                    && !FinalAscentChain.RoomFits(rolled, false, out _, out _)))
                {
                    return;
                }
            }

            Plugin.Log.LogInfo(Tag + " Start with seed " + FinalAscentSetup.ChosenSeed + " " + $"({(FinalAscentSetup.RandomSeed ? "drawn" : "entered")}), variants " +
                               (FinalAscentSetup.RandomVariants
                                   ? "random" : "chosen: " + FinalAscentSetup.Serialize()) + (chain != null ? ", Builder " + FinalAscentChain.Format(chain) + "." : "."));
            FinalAscentSetupMemory.Save();
            _chainDirty = false;
            Hide();
            Confirmed = true;

            FinalAscentCustomRun.Pending = FinalAscentCustomRun.Chosen;
            // Confirmed and Pending stay raised only for the length of StartGame. The finally
            // block drops them even if StartGame throws, so a later boarding-pass start does not
            // pass as confirmed.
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

        /// <summary>Starts the day's map from whatever the daily page has cached for it.</summary>
        private void LaunchDaily(bool unranked)
        {
            // The daily run is marked ranked or unranked before the load, from whichever path the
            // Start click took.
            FinalAscentAllowList.MarkStart(unranked);
            FinalAscentSetup.ChosenSeed = FinalAscentDaily.Today;
            Plugin.Log.LogInfo(Tag + $" Start of the daily map: seed {FinalAscentSetup.ChosenSeed}" +
                               (_daily.Built != null ? ", in the map cache (" + Path.GetFileName(_daily.Built.Path) + ")." : ", being built."));

            Hide();
            Confirmed = true;
            DailyRun = true;
            try
            {
                _pass.StartGame();
            }
            finally
            {
                Confirmed = false;
                DailyRun = false;
            }
        }

        /// <summary>Starts one saved map exactly, pinning it for the load.</summary>
        internal void LaunchMap(FinalAscentMapCache.Entry entry)
        {
            if (CustomRunBlocked() || FinalAscentApocalypse.Wanted && !FinalAscentBallMode.AllKnow())
            {
                return;
            }

            if (FinalAscentChain.InLine(entry.Variants) != null)
            {
                List<ChainBlock> chain = FinalAscentChain.FromLine(entry.Variants);
                if (chain == null)
                {
                    FinalAscentRunToast.WarnAgain("maps.bad.chain");
                    return;
                }

                if (!FinalAscentChain.AllKnow(chain) || !FinalAscentChain.RoomFits(chain, false, out _, out _))
                {
                    return;
                }

                FinalAscentChain.Cost cost = FinalAscentChain.CostOf(chain);
                if (FinalAscentChain.RamProblem(cost) != null)
                {
                    // A saved map that needs more memory than this PC has.
                    FinalAscentRunToast.WarnAgain("chain.cost.ram",
                        FinalAscentChain.Gb(cost.RamMb), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb));
                    return;
                }
            }

            // Both the classic choices and the variants line are checked for swaps, since a saved
            // map may carry pack swaps in either.
            if (!FinalAscentSetup.SwapsReady(entry.Choices) || !FinalAscentSetup.SwapsReady(entry.Variants))
            {
                return;
            }

            bool loadingOnEntry = LoadingScreenHandler.loading;
            FinalAscentMapCache.Pin(entry);
            FinalAscentSetup.ChosenSeed = entry.Seed;
            Plugin.Log.LogInfo(Tag + $" Start with saved map: seed {entry.Seed}, {Path.GetFileName(entry.Path)}" +
                               (entry.Foreign ? " (built with mod " + entry.Mod + " / PEAK " + entry.Game + ")." : "."));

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
                // The pin is cleared unless this call is the one that started a load. If a load
                // was already running on entry, or StartGame did not begin loading, nothing will
                // consume the pin, so it is dropped here.
                if (loadingOnEntry || !LoadingScreenHandler.loading)
                {
                    FinalAscentMapCache.Pin(null);
                }
            }
        }
    }
}
