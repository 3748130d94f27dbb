/*
 * Builds and runs a host-only F9 weather menu for apocalypse manual mode, and its one persistent
 * object's Update also drives many other systems' per-frame and once-a-second ticks. Every tick
 * goes through Guard, which counts consecutive failures per method and throttles the warnings they
 * log. Install creates the object. The first F9 press lazily calls Build, which makes the canvas
 * and window. Fill then rebuilds the weather rows and the controls below them on each open or AUTO
 * switch, and Paint recolours and relabels them from the live weather state. A row click goes
 * through Click, which starts a weather at once, or through the StartAfter coroutine after a
 * warning, or stops the running one.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    // F9 - "FA_WeatherMenu". Custom Canvas, own palette, MenuWindow open/close
    // so the mouse cursor gets free. Host only, apocalypse mode, manual mode.
    //
    // The rows are the weathers of three card piles. Weathers the run does
    // not have simply do not show up. A running weather is marked and a
    // second click takes it off again.
    //
    // Vane left/right is the wind direction - the row sets the vane itself.
    //
    // Under the pile: the level picker, the span, FIERCE and AUTO.
    internal sealed class FinalAscentWeatherMenu : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Runs one tick and keys its bookkeeping by the delegate's MethodInfo, so every method
        /// group has its own failure count and warning clock. With giveUp above zero, a method that
        /// has failed that many times in a row is skipped from then on. For example, with giveUp 3
        /// the fourth call after three straight failures returns here at once. With giveUp 0, as
        /// every call in Update passes, it is never skipped.
        /// </summary>
        internal static void Guard(System.Action step, int giveUp = 0)
        {
            MethodInfo who = step.Method;
            float at;
            int had;
            if (!Failed.TryGetValue(who, out had)) had = 0;
            if (giveUp > 0 && had >= giveUp) return;
            try
            {
                step();
                // A success clears the streak, but only touches the dictionary when there was one.
                if (had > 0) Failed[who] = 0;
            }
            catch (System.Exception ex)
            {
                Failed[who] = had + 1;
                string name = who.DeclaringType?.Name + "." + who.Name;
                // The first failure logs the full exception. Later ones log only type and message,
                // and at most once per 60 seconds. Failures inside that window return without
                // logging anything, including the give-up notice below.
                if (!WarnAt.TryGetValue(who, out at))
                    Plugin.Log.LogWarning($"{Tag} Tick ({name}): {ex}");
                else if (Time.unscaledTime >= at)
                    Plugin.Log.LogWarning($"{Tag} Tick ({name}), again: {ex.GetType().Name}: {ex.Message}");
                else return;
                // Opens the next 60-second quiet window, measured in unscaled time so pauses and
                // time scale do not stretch it.
                WarnAt[who] = Time.unscaledTime + 60f;
                if (giveUp > 0 && had + 1 >= giveUp)
                    Plugin.Log.LogWarning($"{Tag} Tick ({name}): disabled after {giveUp} consecutive failures.");
            }
        }
        /// <summary>
        /// Same as Guard with no give-up limit. It marks the ticks of the online systems in Update.
        /// </summary>
        private static void Online(System.Action step) { Guard(step, 0); }
        /// <summary>
        /// Per method, the unscaled time from which its next failure may log again. Static, so it
        /// outlives any menu instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<MethodInfo, float> WarnAt = new System.Collections.Generic.Dictionary<MethodInfo, float>();
        /// <summary>
        /// Per method, the count of consecutive failures; Guard resets it on success.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<MethodInfo, int> Failed = new System.Collections.Generic.Dictionary<MethodInfo, int>();
        private const Key OpenKey = Key.F9;
        private const float Width = 720f;
        private const float RowHeight = 38f;
        private const float RowFace = 34f;
        private RectTransform _levelRow;
        private Transform _accentRoot;
        private const float Pad = 18f;
        private const float RailWidth = 4f;
        private const float ListGap = 6f;
        /// <summary>
        /// Lower end of both sliders, in seconds.
        /// </summary>
        private const float SpanLeast = 5f;
        /// <summary>
        /// Span values above this mean "no end": SpanChosen turns them into 0.
        /// </summary>
        private const float SpanMost = 300f;
        /// <summary>
        /// Top of the span slider. The stretch from 300 to 320 is the "forever" zone, so slider 310
        /// gives span 0 and the label shows the forever text.
        /// </summary>
        private const float SpanForever = 320f;

        private static readonly Color Pane = new Color(0.086f, 0.086f, 0.098f, 0.97f);
        private static readonly Color Head = new Color(0.13f, 0.13f, 0.148f, 1f);
        private static readonly Color Row = new Color(0.16f, 0.16f, 0.18f, 1f);
        /// <summary>
        /// Fill for a running weather row and for the live level tile.
        /// </summary>
        private static readonly Color RowOn = new Color(0.23f, 0.14f, 0.04f, 1f);
        /// <summary>
        /// Fill for rows the level's pick switched off or that are locked.
        /// </summary>
        private static readonly Color RowOff = new Color(0.12f, 0.12f, 0.13f, 1f);
        private static readonly Color Faint = new Color(0.52f, 0.52f, 0.56f, 1f);
        private static readonly Color RailInk = new Color(1f, 1f, 1f, 0.08f);

        /// <summary>
        /// The single menu object set by Install. The static entry points reach the window through
        /// it.
        /// </summary>
        private static FinalAscentWeatherMenu _instance;
        /// <summary>
        /// MenuWindow's Open and Close found by reflection in Build and invoked on _window. Null
        /// until Build has run.
        /// </summary>
        private static MethodInfo _open;
        private static MethodInfo _close;
        private readonly List<Button> _rows = new List<Button>();
        /// <summary>
        /// Parallel to _rows, _states and _names: index i in each belongs to the same weather. Fill
        /// clears all four together so the indices stay matched.
        /// </summary>
        private readonly List<WeatherEffect> _shown = new List<WeatherEffect>();
        private readonly List<TextMeshProUGUI> _states = new List<TextMeshProUGUI>();
        // The name label per row, so the FIERCE tint has somewhere to go.
        private readonly List<TextMeshProUGUI> _names = new List<TextMeshProUGUI>();
        // The level row, one slot per level.
        private readonly List<Button> _levels = new List<Button>();
        /// <summary>
        /// Parallel to _levels. Paint reads slot i as level (ApoLevel)(i + 1), which matches the
        /// Levels loop only while that loop's first level has the value 1.
        /// </summary>
        private readonly List<TextMeshProUGUI> _levelTexts = new List<TextMeshProUGUI>();
        /// <summary>
        /// The AUTO cadence in seconds. Auto seeds it from AutoRest whenever the rest slider is
        /// built, and the AUTO switch passes it to SetAuto.
        /// </summary>
        private float _restValue = 60f;
        /// <summary>
        /// The raw span slider value. It is an instance field, so it survives Fill's rebuilds and
        /// the new slider is set back to it.
        /// </summary>
        private float _spanValue = 60f;
        private Canvas _canvas;
        private FinalAscentWeatherWindow _window;
        private RectTransform _list, _weathers, _view, _rail, _into;
        private TextMeshProUGUI _footer;
        private Slider _span;
        private Toggle _auto;
        private Toggle _fierce;
        /// <summary>
        /// Static, so the FIERCE choice outlives rebuilds of the switch.
        /// </summary>
        private static bool _fierceOn;
        /// <summary>
        /// The pending delayed start, if any. Click stops it before anything else, so at most one
        /// is pending.
        /// </summary>
        private Coroutine _delayed;
        private Slider _rest;
        private TextMeshProUGUI _restText;
        // Set by the AUTO switch, the rows get rebuilt in the next Update.
        private bool _refill;
        private TextMeshProUGUI _spanText, _vaneText;

        /// <summary>
        /// Unscaled time of the last once-a-second batch in Update. Starting at 0, the first batch
        /// runs once a second of unscaled time has passed.
        /// </summary>
        private float _lastTick;
        private float _lastPaint;
        /// <summary>
        /// Keeps the scene hook from being added twice if the component is disabled and enabled
        /// again.
        /// </summary>
        private bool _hooked;

        // Opens the menu for a tool; false when it cannot open.
        internal static bool OpenForTool()
        {
            // Checks the same conditions as the F9 path, plus that Install has run.
            if (_instance == null) return false;
            if (!FinalAscentApocalypse.Active || !Host) return false;
            if (!FinalAscentApoLevel.Manual) return false;
            if (Character.localCharacter == null) return false;
            // Only opens: an already open window stays open. The method still returns true if
            // Build could not make the window.
            if (_instance._window == null || !_instance._window.isOpen) _instance.Toggle();
            return true;
        }

        // Why the tool is refused, or null when it is allowed.
        internal static string ToolBlock()
        {
            // Checked in this order, so a client outside apocalypse mode is told APOCALYPSE ONLY,
            // not HOST ONLY. Unlike OpenForTool, no character is required.
            if (!FinalAscentApocalypse.Active) return "APOCALYPSE ONLY";
            if (!Host) return "HOST ONLY";
            if (!FinalAscentApoLevel.Manual) return "MANUAL MODE ONLY";
            return null;
        }

        internal static void Install()
        {
            // Install is idempotent: later calls do nothing once the object exists.
            if (_instance != null) return;
            // Weathers need to know who owns them - ask before the menu opens.
            FinalAscentWeatherOwn.Register();
            GameObject go = new GameObject("FA_WeatherMenu");
            // Survives scene loads, so the ticks in Update keep running across scenes.
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentWeatherMenu>();
            Plugin.Log.LogInfo($"{Tag} Weather tool ready - F9 menu (host, manual mode). Apocalypse mode only.");
        }

        private void OnEnable()
        {
            // Subscribes once. The handler is static, so it does not depend on this instance.
            if (_hooked) return;
            _hooked = true;
            // Weather state is reset when the scene changes.
            SceneManager.activeSceneChanged += SceneChanged;
        }

        private static void SceneChanged(Scene from, Scene to)
        {
            // Resets the encore, the cycle and the API state, in that order, and passes the new
            // scene's name as the reason.
            FinalAscentWeatherEncore.Reset();
            FinalAscentWeatherCycle.Reset("scene change to " + to.name);
            FinalAscentWeatherApi.Reset("scene change to " + to.name);
            // An open rest called off with its scene.
            Guard(FinalAscentRestPause.Leave);
        }

        /// <summary>
        /// Offline play counts as host; in a Photon room only the master client does.
        /// </summary>
        private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        private void Update()
        {
            // Per-frame ticks. An exception in one is logged by Guard and the rest of the list
            // still runs.
            Guard(FinalAscentWeatherHarm.Frame);
            Guard(FinalAscentWeatherApi.Frame);
            Guard(FinalAscentCampfirePause.Frame);
            FinalAscentRehearsal.Watch();
            Guard(FinalAscentWeatherCycle.DebugKey);
            Guard(FinalAscentTestMenu.Frame);
            Online(FinalAscentAuth.Frame);
            Online(FinalAscentOutbox.Frame);
            Online(FinalAscentRunPass.Frame);
            Online(FinalAscentAllowList.Frame);
            Online(FinalAscentDailyRun.Frame);
            Online(FinalAscentTrace.Frame);
            Online(FinalAscentMapDigest.Frame);
            Online(FinalAscentRunClock.Tick);
            Online(FinalAscentRunToast.Tick);
            Online(FinalAscentVanillaDeaths.Tick);
            Online(FinalAscentSaveLink.Frame);
            Online(FinalAscentApoClimb.Frame);
            Online(FinalAscentApoRun.Frame);
            Online(FinalAscentLive.Frame);
            Online(FinalAscentSummitClimb.Frame);
            Online(FinalAscentSummitFire.Frame);
            Online(FinalAscentSummitHud.Tick);
            Guard(FinalAscentRestHud.Tick);
            Guard(FinalAscentCampfireHud.Tick);
            Online(FinalAscentSummitPanel.Refresh);
            Online(FinalAscentVersions.Frame);
            Online(FinalAscentModFlag.Ensure);
            Online(FinalAscentChainGate.Frame);
            Guard(FinalAscentGhostVote.Frame);
            Guard(FinalAscentGhostVoteWindow.Tick);
            Guard(FinalAscentWorldGuard.Frame);
            Guard(FinalAscentAudioCensus.Frame);
            Guard(FinalAscentDriftProbe.Frame);
            Guard(FinalAscentAbToggle.Frame);
            Guard(FinalAscentAudioGovernor.Frame);
            Guard(FinalAscentBadgeRun.Frame);
            Guard(FinalAscentModBiomes.Frame);
            Guard(FinalAscentNadirBlock.Frame);
            Guard(FinalAscentBadgeWeather.Frame);
            Guard(FinalAscentBadgeMoves.Frame);
            // Once a second.
            if (Time.unscaledTime - _lastTick >= 1f)
            {
                _lastTick = Time.unscaledTime;
                Guard(FinalAscentWeather.Watch);
                Guard(FinalAscentWeatherApi.Tick);
                Guard(FinalAscentWindStorm.HushVanilla);
                Guard(FinalAscentWeatherCycle.Tick);
                Guard(FinalAscentMesaSun.Tick);
                Guard(FinalAscentLateGrace.Tick);
                Guard(FinalAscentWeatherTally.Tick);
            }
            // Rows rebuilt here when a switch asked for it.
            if (_window != null && _window.isOpen && _refill)
            {
                _refill = false;
                Fill();
            }
            // If the manual pick was switched off while this menu stood open
            // the window closes.
            if (_window != null && _window.isOpen)
            {
                // Closes through the reflected MenuWindow.Close, so the cursor is handed back the
                // same way as on F9.
                if (!FinalAscentApoLevel.Manual) _close?.Invoke(_window, null);
                // Repainted once a second so the footer stays current.
                else if (Time.unscaledTime - _lastPaint >= 1f)
                {
                    _lastPaint = Time.unscaledTime;
                    Paint();
                }
            }
            // No keyboard device means no F9 check at all.
            if (Keyboard.current == null) return;
            if (!FinalAscentApocalypse.Active || !Host) return;
            if (!Keyboard.current[OpenKey].wasPressedThisFrame) return;
            // Without manual mode the menu stays closed.
            if (!FinalAscentApoLevel.Manual)
            {
                Plugin.Detail($"{Tag} F9 without manual mode - the menu only exists there.");
                return;
            }
            // The menu needs a local character; without one, F9 is ignored.
            if (Character.localCharacter != null) Toggle();
        }

        private void Toggle()
        {
            // Build runs lazily. If it bailed out because Open or Close was missing, _window stays
            // null and the next press tries again.
            if (_window == null) Build();
            if (_window == null) return;
            if (_window.isOpen) { _close?.Invoke(_window, null); return; }
            // Rows are refilled before every open, so the list reflects the weathers of the
            // current run.
            Fill();
            // Raises the canvas above the other overlays before opening.
            FinalAscentUiKit.PutOnTop(_canvas);
            _open?.Invoke(_window, null);
        }

        // --- construction --------------------------------------------------

        private void Build()
        {
            // AccessTools also finds non-public methods; null means the method is not there at
            // all.
            _open = AccessTools.Method(typeof(MenuWindow), "Open");
            _close = AccessTools.Method(typeof(MenuWindow), "Close");
            // MenuWindow carries the cursor release: without Open the screen
            // cannot be clicked and the player is locked in the game.
            if (_open == null || _close == null)
            {
                Plugin.Log.LogWarning($"{Tag} MenuWindow.Open/Close not found - the weather tool stays closed. Without them the mouse cursor would stay locked.");
                return;
            }

            GameObject cgo = new GameObject("FA_WeatherCanvas");
            Object.DontDestroyOnLoad(cgo);
            _canvas = cgo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = cgo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Reference 1920x1080 with a 0.5 match. Fill repeats this scaling to measure the
            // screen in canvas units, so both must change together.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            cgo.AddComponent<GraphicRaycaster>();

            GameObject panel = FinalAscentUiKit.Node("FA_WeatherWindow", cgo.transform);
            RectTransform panelRt = FinalAscentUiKit.Rect(panel);
            panelRt.anchorMin = panelRt.anchorMax = panelRt.pivot = new Vector2(0.5f, 0.5f);
            // The 620 height is a placeholder that Fill replaces with the measured height.
            panelRt.sizeDelta = new Vector2(Width, 620f);
            panelRt.anchoredPosition = Vector2.zero;
            FinalAscentUiKit.Box(panel, Pane);

            GameObject head = FinalAscentUiKit.Node("Head", panel.transform);
            RectTransform headRt = FinalAscentUiKit.Rect(head);
            headRt.anchorMin = new Vector2(0f, 1f);
            headRt.anchorMax = new Vector2(1f, 1f);
            headRt.pivot = new Vector2(0.5f, 1f);
            // The 54-unit header. The 64 used below for the scroll area and the list is this
            // header plus a 10-unit gap.
            headRt.sizeDelta = new Vector2(0f, 54f);
            headRt.anchoredPosition = Vector2.zero;
            FinalAscentUiKit.Box(head, Head);
            FinalAscentUiKit.Stretch(FinalAscentUiKit.Label(head.transform,
                FinalAscentText.Get("weather.title"), 28f,
                TextAlignmentOptions.Left, FinalAscentUiKit.Orange).gameObject, Pad, 0f, Pad, 0f);

            // --- the weather pile, rolling
            // The pile gets its own rolling area, shortened to whatever the
            // screen leaves free.
            GameObject view = FinalAscentUiKit.Node("WeatherScroll", panel.transform);
            _view = FinalAscentUiKit.Rect(view);
            _view.anchorMin = new Vector2(0f, 1f);
            _view.anchorMax = new Vector2(1f, 1f);
            _view.pivot = new Vector2(0.5f, 1f);
            // Placeholder height; Fill sets the real one to rollHeight.
            _view.sizeDelta = new Vector2(0f, 100f);
            _view.anchoredPosition = new Vector2(0f, -64f);

            GameObject wcontent = FinalAscentUiKit.Node("Weathers", view.transform);
            _weathers = FinalAscentUiKit.Rect(wcontent);
            _weathers.anchorMin = new Vector2(0f, 1f);
            _weathers.anchorMax = new Vector2(1f, 1f);
            _weathers.pivot = new Vector2(0.5f, 1f);
            _weathers.sizeDelta = Vector2.zero;
            _weathers.anchoredPosition = Vector2.zero;

            Roll(view, panel.transform);

            // --- the list under the pile: vane, levels, span, FIERCE, AUTO.
            GameObject body = FinalAscentUiKit.Node("List", panel.transform);
            _list = FinalAscentUiKit.Rect(body);
            _list.anchorMin = new Vector2(0f, 1f);
            _list.anchorMax = new Vector2(1f, 1f);
            _list.pivot = new Vector2(0.5f, 1f);
            _list.sizeDelta = Vector2.zero;
            // Placeholder position; Fill moves the list below the scroll area once its height is
            // known.
            _list.anchoredPosition = new Vector2(0f, -64f);
            _footer = FinalAscentUiKit.Label(panel.transform, "", 19f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
            RectTransform footRt = FinalAscentUiKit.Rect(_footer.gameObject);
            footRt.anchorMin = new Vector2(0f, 0f);
            footRt.anchorMax = new Vector2(1f, 0f);
            footRt.pivot = new Vector2(0.5f, 0f);
            // The 66-unit footer band that Fill counts into fixedHeight, inset 18 on each side.
            footRt.sizeDelta = new Vector2(-36f, 66f);
            footRt.anchoredPosition = new Vector2(0f, 10.8f);

            // Added last, once the panel and its children exist.
            _window = panel.AddComponent<FinalAscentWeatherWindow>();
            _accentRoot = cgo.transform;
            // On the first Build, _levelRow is still unset because Levels has not run. Each later
            // Levels call registers its fresh row itself, once _accentRoot is set here.
            FinalAscentAccent.AddRoot(cgo.transform, _levelRow);
        }

        // The rolling area under the rows, with its own thin vertical rail.
        private void Roll(GameObject view, Transform pane)
        {
            // A fully transparent Image still makes the empty parts of the area catch drags and
            // scroll wheel input.
            view.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            // Clips rows that are scrolled outside the visible area.
            view.AddComponent<RectMask2D>();
            ScrollRect roll = view.AddComponent<ScrollRect>();
            roll.content = _weathers;
            roll.viewport = _view;
            roll.horizontal = false;
            roll.vertical = true;
            // Clamped keeps the content from being pulled past its ends.
            roll.movementType = ScrollRect.MovementType.Clamped;
            // Smooth, not inertial.
            roll.inertia = false;
            // Inertia is off above so this smoothing is the only motion applied to scrolling.
            FinalAscentSmoothRoll.Install(roll);

            // The rail sits outside the rolling area, at the pane's right edge.
            GameObject bar = FinalAscentUiKit.Node("Scrollbar", pane);
            _rail = FinalAscentUiKit.Rect(bar);
            _rail.anchorMin = _rail.anchorMax = new Vector2(1f, 1f);
            _rail.pivot = new Vector2(1f, 1f);
            // 7 units in from the right edge and level with the scroll area's top at -64. Fill
            // sets its height to match the scroll area.
            _rail.anchoredPosition = new Vector2(-7f, -64f);
            _rail.sizeDelta = new Vector2(4f, 100f);
            FinalAscentUiKit.Box(bar, RailInk);
            GameObject area = FinalAscentUiKit.Node("Sliding Area", bar.transform);
            FinalAscentUiKit.Stretch(area, 0f, 0f, 0f, 0f);
            GameObject handle = FinalAscentUiKit.Node("Handle", area.transform);
            RectTransform handleRt = FinalAscentUiKit.Stretch(handle, 0f, 0f, 0f, 0f);
            Image handleImg = FinalAscentUiKit.Box(handle, FinalAscentUiKit.ChalkDim);
            Scrollbar bar2 = bar.AddComponent<Scrollbar>();
            bar2.handleRect = handleRt;
            bar2.targetGraphic = handleImg;
            // Bottom-to-top is the direction ScrollRect expects for a vertical bar.
            bar2.direction = Scrollbar.Direction.BottomToTop;
            roll.verticalScrollbar = bar2;
            // Permanent visibility is set here; Fill hides the whole rail when the pile fits.
            roll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        private void Fill()
        {
            // Refreshes the run's weather set first, so Section's Find calls reflect the current
            // run.
            FinalAscentWeather.Rebuild();
            // Both areas are cleared before the rows are built again.
            foreach (RectTransform area in new[] { _list, _weathers })
                for (int i = area.childCount - 1; i >= 0; i--)
                {
                    GameObject old = area.GetChild(i).gameObject;
                    // Destroy only takes effect at the end of the frame. Deactivating first keeps
                    // the old rows from drawing or taking clicks alongside the new ones until
                    // then.
                    old.SetActive(false);
                    Object.Destroy(old);
                }
            // All parallel lists are cleared together so new rows start again at index 0.
            _rows.Clear();
            _shown.Clear();
            _states.Clear();
            _names.Clear();
            _levels.Clear();
            _levelTexts.Clear();

            // The pile: section labels and rows, covering however many the run
            // actually has.
            _into = _weathers;
            // Layout runs downward from 0, so ty ends negative. For example, one heading (26),
            // three rows (3 × 38) and the 4-unit gap end at -144.
            float ty = 0f;
            // The clusters are laid out in this fixed order. A cluster whose weathers the run
            // lacks still gets its heading.
            foreach (WeatherCluster cluster in new[] { WeatherCluster.Normal, WeatherCluster.Rare, WeatherCluster.Special })
                ty = Section(ty, cluster);
            float wholePile = -ty;
            // Everything built after this goes into the list below the scroll area.
            _into = _list;

            // The switches, the span and the level rows after it - one column.
            float y = 0f;
            // Each builder takes the current y and returns the y below its block.
            y = Vane(y);
            y = Levels(y);
            y = Span(y);
            y = Fierce(y);
            y = Auto(y);
            // Everything besides the pile: header, list, pad, footer band.
            float fixedHeight = 70f + -y + Pad + 66f;
            // The rolling area is at most the pile and as short as the screen
            // allows; the rows beyond it roll rather than push off the display.
            // The screen height is measured in canvas units of the scaler.
            float matched = Mathf.Pow(2f, Mathf.Lerp(
                Mathf.Log(Screen.width / 1920f, 2f),
                Mathf.Log(Screen.height / 1080f, 2f), 0.5f)); // match 0.5
            // The 0.01 floor keeps a zero-sized screen from dividing by zero.
            float screenHigh = Screen.height / Mathf.Max(0.01f, matched);
            // The pile gets what the screen leaves after a 60-unit margin and the fixed parts, but
            // never less than 180 and never more than the pile itself. At 1080 high with
            // fixedHeight 408: 1080 - 60 - 408 = 612, so a 500-unit pile shows whole.
            float rollHeight = Mathf.Min(wholePile, Mathf.Max(180f, screenHigh - 60f - fixedHeight));
            _weathers.sizeDelta = new Vector2(0f, wholePile);
            _view.sizeDelta = new Vector2(0f, rollHeight);
            _rail.sizeDelta = new Vector2(4f, rollHeight);
            // The rail shows only when the pile is more than half a unit taller than the area, so
            // rounding alone does not show it.
            _rail.gameObject.SetActive(wholePile > rollHeight + 0.5f);
            // Puts the list 6 units below the scroll area.
            _list.anchoredPosition = new Vector2(0f, -64f - rollHeight - 6f);
            _window.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, fixedHeight + rollHeight);
            Paint();
        }

        private RectTransform Line(string name, float y, float height)
        {
            // Parents the row under whichever area is being filled, falling back to the list.
            GameObject row = FinalAscentUiKit.Node(name, _into != null ? _into : _list);
            RectTransform rt = FinalAscentUiKit.Rect(row);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The -36 width insets the row by Pad on each side.
            rt.sizeDelta = new Vector2(-36f, height);
            rt.anchoredPosition = new Vector2(0f, y);
            return rt;
        }

        private float Heading(float y, string text)
        {
            // The font size reuses Pad, 18.
            RectTransform rt = FinalAscentUiKit.Rect(FinalAscentUiKit.Label(_into != null ? _into : _list, text,
                Pad, TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim).gameObject);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(-36f, 24f);
            rt.anchoredPosition = new Vector2(0f, y);
            // 24 for the label plus a 2-unit gap.
            return y - 26f;
        }

        private float Section(float y, WeatherCluster cluster)
        {
            y = Heading(y, FinalAscentWeatherBook.ClusterName(cluster));
            // Rows follow the book's order, filtered to this cluster.
            foreach (WeatherEntry entry in FinalAscentWeatherBook.All)
            {
                if (entry.Cluster != cluster) continue;
                // Weathers the run does not have are skipped.
                if (FinalAscentWeather.Find(entry.Key) is not WeatherEffect effect) continue;
                // 34 high on a 38 step, which leaves 4 units between rows.
                GameObject go = Line("Row", y, RowFace).gameObject;
                Image image = FinalAscentUiKit.Box(go, Row);
                TextMeshProUGUI label = FinalAscentUiKit.Label(go.transform, effect.Label, 21f, TextAlignmentOptions.Left, FinalAscentUiKit.Chalk);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.enableAutoSizing = true;
                label.fontSizeMin = 14f;
                label.fontSizeMax = 21f;
                // The 200-unit right margin keeps the name clear of the state word. Auto-sizing
                // between 14 and 21 shrinks long names instead of wrapping them.
                FinalAscentUiKit.Stretch(label.gameObject, 16f, 0f, 200f, 0f);
                _names.Add(label);
                TextMeshProUGUI state = FinalAscentUiKit.Label(go.transform, "", Pad, TextAlignmentOptions.Right, Faint);
                FinalAscentUiKit.Stretch(state.gameObject, 0f, 0f, 16f, 0f);
                _states.Add(state);
                Button button = go.AddComponent<Button>();
                button.targetGraphic = image;
                button.colors = FinalAscentUiKit.Tint();
                WeatherEffect held = effect;
                // Paint runs right after each click, so the row colour and state word change at
                // once.
                button.onClick.AddListener(() => { Click(held); Paint(); });
                _rows.Add(button);
                _shown.Add(effect);
                FinalAscentClickSound.Attach(go);
                y -= RowHeight;
            }
            return y - 4f;
        }

        private void Click(WeatherEffect effect)
        {
            // A locked row does nothing.
            if (Locked(effect)) return;
            // A click wins over a pending start.
            if (_delayed != null) { StopCoroutine(_delayed); _delayed = null; }
            // A second click takes a running weather off.
            if (FinalAscentWeather.IsRunning(effect)) { FinalAscentWeather.Stop(); return; }
            // 0 here means no end; see SpanChosen.
            float span = SpanChosen();
            WeatherEntry entry = FinalAscentWeatherBook.Of(effect.Key);
            // The FIERCE switch arms the storm: warned, and it strikes ten
            // seconds later; a sand storm takes a span of its own. Under Perma
            // the switch is dark and the click runs the plain weather.
            if (_fierceOn && !FinalAscentPerma.Active && FinalAscentFierce.Has(effect.Key))
            {
                // Only a sand-based fierce weather rewrites the span; other fierce weathers keep
                // the slider's span.
                if (FinalAscentFierce.Base(effect.Key) == "sand")
                    span = FinalAscentFierce.Span(effect.Key, span);
                FinalAscentFierce.Warn("menu", FinalAscentWeatherCycle.Now());
                // Hold 10 with extreme set. A fierce weather that also warns is announced again
                // inside StartAfter, so it starts 13 seconds after the click.
                _delayed = StartCoroutine(StartAfter(effect.Key, span, 10f, true));
                return;
            }
            // A weather that warns first is announced and starts after the lead.
            if (FinalAscentWeatherBook.WarnsNow(entry))
            {
                FinalAscentWeather.Announce(entry);
                // Hold 0 means StartAfter waits its 3-second lead after this announcement.
                _delayed = StartCoroutine(StartAfter(effect.Key, span, 0f, false));
                return;
            }
            Begin(effect.Key, span, false);
        }

        private static void Begin(string key, float span, bool extreme)
        {
            // The span passes through WithLead before both calls, so the weather and the cycle
            // record the same value.
            span = FinalAscentWeatherBook.WithLead(key, span);
            FinalAscentWeather.Start(key, span, extreme);
            FinalAscentWeatherCycle.Handled(key, span, extreme);
        }

        private System.Collections.IEnumerator StartAfter(string key, float span, float hold, bool extreme)
        {
            // Timeline: with hold > 0, wait hold, then announce and wait 3 more only if the
            // weather warns. Without hold, wait 3. So 10 or 13 seconds for FIERCE, 3 for a plain
            // warning weather.
            if (hold > 0f)
            {
                yield return new WaitForSeconds(hold);
                // Its own announcement once more before the weather starts.
                var entry = FinalAscentWeatherBook.Of(key);
                if (FinalAscentWeatherBook.WarnsNow(entry))
                {
                    FinalAscentWeather.Announce(entry);
                    yield return new WaitForSeconds(3f);
                }
            }
            else yield return new WaitForSeconds(3f);
            // Cleared before the check, so a start that is refused still leaves no stale handle.
            _delayed = null;
            // Only when nothing else runs or holds the weather meanwhile.
            if (FinalAscentApocalypse.Active && FinalAscentWeather.Chosen.Length == 0
                && !FinalAscentWeatherApi.Blocks(key))
                Begin(key, span, extreme);
        }

        /// <summary>
        /// Slider values above 300 give 0, meaning no end. Others are rounded, so 59.6 gives 60.
        /// </summary>
        private float SpanChosen() => _spanValue > SpanMost ? 0f : Mathf.Round(_spanValue);

        // The wind direction row.
        private float Vane(float y)
        {
            GameObject go = Line("VaneRow", y, RowFace).gameObject;
            Image image = FinalAscentUiKit.Box(go, Row);
            FinalAscentUiKit.Stretch(FinalAscentUiKit.Label(go.transform, FinalAscentText.Get("weather.from"), 21f,
                TextAlignmentOptions.Left, FinalAscentUiKit.Chalk).gameObject, 16f, 0f, 96f, 0f);
            _vaneText = FinalAscentUiKit.Label(go.transform, "", Pad, TextAlignmentOptions.Right, FinalAscentUiKit.Orange);
            FinalAscentUiKit.Stretch(_vaneText.gameObject, 0f, 0f, 16f, 0f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.colors = FinalAscentUiKit.Tint();
            // Sets the vane to the other side.
            button.onClick.AddListener(() =>
            {
                // Each click flips the side the wind blows from.
                FinalAscentWeather.SetDirection(!FinalAscentWeather.BlowsLeft);
                Paint();
            });
            FinalAscentClickSound.Attach(go);
            // Row step plus a 4-unit gap before the next block.
            return y - RowHeight - 4f;
        }

        // The level is pressed, never cycled - all levels side by side,
        // coloured like the level's own symbols.
        private float Levels(float y)
        {
            y = Heading(y, FinalAscentText.Get("weather.level"));
            RectTransform panel = Line("LevelRow", y, RowFace);
            _levelRow = panel;
            // The accent follows the level row into every rebuild.
            if (_accentRoot != null) FinalAscentAccent.AddRoot(_accentRoot, panel);

            // (720 - 36 - 24) / 5 = 132 per tile, with the 24 being the four 6-unit gaps between
            // five tiles. More levels than five would run past the row.
            float slot = (Width - Pad * 2f - 24f) / 5f; // 6px between the tiles
            int at = 0;
            for (ApoLevel which = ApoLevel.Relaxed; which <= ApoLevel.Nightmare; which++)
            {
                GameObject go = FinalAscentUiKit.Node("Level", panel);
                RectTransform rt = FinalAscentUiKit.Rect(go);
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 0.5f);
                // Each tile steps by slot plus gap, 138, so the third tile sits at x = 276.
                rt.anchoredPosition = new Vector2(at * (slot + 6f), 0f);
                rt.sizeDelta = new Vector2(slot, 0f);
                Image image = FinalAscentUiKit.Box(go, Row);
                TextMeshProUGUI label = FinalAscentUiKit.Label(go.transform, FinalAscentApoLevel.TitleOf(which), 20f,
                    TextAlignmentOptions.Center, FinalAscentApoLevel.ColorOf(which));
                FinalAscentUiKit.Stretch(label.gameObject, 0f, 0f, 0f, 0f);
                // Nightmare's name gets its own ink.
                if (which == ApoLevel.Nightmare)
                    FinalAscentNightInk.Attach(label, null);
                Button button = go.AddComponent<Button>();
                button.targetGraphic = image;
                button.colors = FinalAscentUiKit.Tint();
                ApoLevel held = which;
                // Switches the level at once and repaints, so the underline and fills follow.
                button.onClick.AddListener(() => { FinalAscentApoLevel.Switch(held); Paint(); });
                _levels.Add(button);
                _levelTexts.Add(label);
                FinalAscentClickSound.Attach(go);
                at++;
            }
            return y - RowHeight - 4f;
        }

        private float Span(float y)
        {
            // The span label above its slider.
            _spanText = FinalAscentUiKit.Label(_list, "", Pad, TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
            RectTransform tpos = FinalAscentUiKit.Rect(_spanText.gameObject);
            tpos.anchorMin = new Vector2(0f, 1f);
            tpos.anchorMax = new Vector2(1f, 1f);
            tpos.pivot = new Vector2(0.5f, 1f);
            tpos.sizeDelta = new Vector2(-36f, 24f);
            tpos.anchoredPosition = new Vector2(0f, y);
            y -= 26f;
            RectTransform hostRot = Line("SpanRow", y, 30f);
            _span = FinalAscentUiKit.Slide(hostRot, 0f, 0f, Width - Pad * 2f, 24f);
            _span.minValue = SpanLeast;
            _span.maxValue = SpanForever;
            // Restores the kept value without firing the listener.
            _span.SetValueWithoutNotify(_spanValue);
            // Stores the raw value; rounding and the forever cut happen in SpanChosen, called by
            // PaintSpan.
            _span.onValueChanged.AddListener(value => { _spanValue = value; PaintSpan(); });
            return y - RowFace;
        }

        // The FIERCE switch.
        private float Fierce(float y)
        {
            RectTransform fierceRot = Line("FierceRow", y, RowHeight);
            _fierce = FinalAscentUiKit.Check(fierceRot, 0f, 0f, Width - Pad * 2f, RowFace,
                FinalAscentText.Get("weather.xbox"), 20f, FinalAscentFierce.Ink);
            FinalAscentUiKit.SetCheck(_fierce, _fierceOn);
            // Repaints only the names, since FIERCE changes nothing else on the rows.
            _fierce.onValueChanged.AddListener(on => { _fierceOn = on; PaintNames(); });
            FinalAscentClickSound.Attach(_fierce.gameObject);
            return y - RowHeight - 4f;
        }

        // The AUTO switch: on, its cadence slider shows below; off, the
        // manual pick above is the run.
        private float Auto(float y)
        {
            RectTransform autoRot = Line("AutoRow", y, RowHeight);
            _auto = FinalAscentUiKit.Check(autoRot, 0f, 0f, Width - Pad * 2f, RowFace,
                FinalAscentText.Get("weather.auto"), 20f, FinalAscentUiKit.Chalk);
            FinalAscentUiKit.SetCheck(_auto, FinalAscentApoLevel.AutoManual);
            // Hands over the current cadence and marks the rows for a rebuild in the next Update,
            // which adds or removes the rest slider below.
            _auto.onValueChanged.AddListener(on => { FinalAscentApoLevel.SetAuto(on, _restValue); _refill = true; });
            FinalAscentClickSound.Attach(_auto.gameObject);
            y -= RowHeight + 4f;
            if (!FinalAscentApoLevel.AutoManual)
            {
                // With AUTO off, the rest controls are cleared so PaintAuto skips them.
                _restText = null;
                _rest = null;
                return y;
            }
            // Each rebuild starts from the cadence the level system holds.
            _restValue = FinalAscentApoLevel.AutoRest;
            _restText = FinalAscentUiKit.Label(_list, "", Pad, TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
            RectTransform aposlot = FinalAscentUiKit.Rect(_restText.gameObject);
            aposlot.anchorMin = new Vector2(0f, 1f);
            aposlot.anchorMax = new Vector2(1f, 1f);
            aposlot.pivot = new Vector2(0.5f, 1f);
            aposlot.sizeDelta = new Vector2(-36f, 24f);
            aposlot.anchoredPosition = new Vector2(0f, y);
            y -= 26f;
            RectTransform apoSlotRot = Line("RestRow", y, 30f);
            _rest = FinalAscentUiKit.Slide(apoSlotRot, 0f, 0f, Width - Pad * 2f, 24f);
            _rest.minValue = SpanLeast;
            // The cadence ends at 300; unlike the span, it has no forever zone.
            _rest.maxValue = SpanMost;
            _rest.SetValueWithoutNotify(_restValue);
            _rest.onValueChanged.AddListener(value =>
            {
                // Rounded here, so whole seconds are stored and sent live to SetAuto.
                _restValue = Mathf.Round(value);
                // Live while it runs, like the span row.
                FinalAscentApoLevel.SetAuto(true, _restValue);
                PaintAuto();
            });
            return y - RowFace;
        }

        private void PaintAuto()
        {
            // Catches the switch turning itself off under the menu - the
            // check says the truth.
            if (_auto != null && _auto.isOn != FinalAscentApoLevel.AutoManual)
                FinalAscentUiKit.SetCheck(_auto, FinalAscentApoLevel.AutoManual);
            if (_restText != null)
                _restText.text = FinalAscentText.Get("weather.cycle") + "  " + FinalAscentWeatherBook.Seconds(_restValue);
        }

        private void PaintSpan()
        {
            if (_spanText == null) return;
            float shown = SpanChosen();
            _spanText.text = FinalAscentText.Get("weather.span") + "  " +
                             (shown > 0f ? FinalAscentWeatherBook.Seconds(shown) : FinalAscentText.Get("weather.forever"));
        }

        // Rows another rule holds: greyed, named and inert.
        private static bool Locked(WeatherEffect effect)
        {
            // Locked when the scout hunt blocks the watch weather, when a ball run rules out
            // cactus rain, or when the weather API blocks the key.
            return (effect.Key == "watch" && FinalAscentScoutHunt.Blocked())
                   || (effect.Key == "cactusrain" && FinalAscentSize.BallRun)
                   || FinalAscentWeatherApi.Blocks(effect.Key);
        }

        private static string LockText(WeatherEffect effect)
        {
            // A held modded weather names its owner right here.
            string holder = FinalAscentWeatherApi.Holder(effect.Key) ?? FinalAscentWeatherApi.PhaseHolder(effect.Key);
            if (holder != null)
                return FinalAscentText.Get("weather.api.owner").Replace("{0}", holder);
            if (effect.Key == "watch" && FinalAscentScoutHunt.Blocked())
                return FinalAscentText.Get("weather.noscout").ToUpperInvariant();
            if (effect.Key == "cactusrain" && FinalAscentSize.BallRun)
                return FinalAscentText.Get("weather.noball").ToUpperInvariant();
            // Null when no reason is named, even if Locked is true. Paint then keeps the plain
            // state word.
            return null;
        }

        // The name labels only - FIERCE flips them to the fierce title and
        // ink. Separate so the state can change without any row being rebuilt.
        private void PaintNames()
        {
            // Perma switches the fierce look off, just as it makes Click ignore FIERCE.
            bool fierce = _fierceOn && !FinalAscentPerma.Active;
            // Bounded by both lists, so a short list never indexes out of range.
            for (int i = 0; i < _names.Count && i < _shown.Count; i++)
            {
                if (_names[i] == null) continue;
                bool fierced = fierce && FinalAscentFierce.Has(_shown[i].Key);
                string name = fierced ? FinalAscentFierce.Title(FinalAscentFierce.Of(_shown[i].Key)) : _shown[i].Label;
                if (_names[i].text != name) _names[i].text = name;
                _names[i].color = fierced ? FinalAscentFierce.Ink : FinalAscentUiKit.Chalk;
            }
        }

        private void Paint()
        {
            PaintNames();
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] == null) continue;
                // A row also counts as running when it is the weather applied through the API.
                bool running = FinalAscentWeather.IsRunning(_shown[i]) || FinalAscentWeather.AppliedApi == _shown[i].Key;
                // The level's own pick can switch one weather off - the row dims.
                bool picked = FinalAscentApoPicks.Enabled(_shown[i].Key);
                bool locked = Locked(_shown[i]);
                ((Image)_rows[i].targetGraphic).color = running ? RowOn : picked && !locked ? Row : RowOff;
                _rows[i].interactable = !locked;
                // Greyed, named and inert.
                var alpha = _rows[i].GetComponent<CanvasGroup>() ?? _rows[i].gameObject.AddComponent<CanvasGroup>();
                alpha.alpha = locked ? 0.4f : 1f;
                if (i < _states.Count && _states[i] != null)
                {
                    string word = FinalAscentText.Get(running ? "weather.on" : "weather.off");
                    string lockWord = locked ? LockText(_shown[i]) : null;
                    // The state word's priority: the lock reason, then "off" put in front of
                    // on/off, then the plain on/off.
                    if (lockWord != null) word = lockWord;
                    else if (!picked) word = FinalAscentText.Get("apo.level.off").ToUpperInvariant() + "  ·  " + word;
                    _states[i].text = word;
                    _states[i].color = running ? FinalAscentUiKit.Orange : Faint;
                }
            }
            ApoLevel live = FinalAscentApoLevel.Shown;
            for (int i = 0; i < _levels.Count; i++)
            {
                // Slot i is level i + 1; the live one gets the RowOn fill.
                ApoLevel slot = (ApoLevel)(i + 1);
                if (_levels[i] != null)
                    ((Image)_levels[i].targetGraphic).color = slot == live ? RowOn : Row;
                // The live level is underlined in its own colour.
                if (i < _levelTexts.Count && _levelTexts[i] != null)
                {
                    string title = FinalAscentApoLevel.TitleOf(slot);
                    // TextMeshPro rich text underlines the live level in its own colour as RRGGBB
                    // hex.
                    _levelTexts[i].text = slot == live
                        ? "<u color=#" + ColorUtility.ToHtmlStringRGB(FinalAscentApoLevel.ColorOf(slot)) + ">" + title + "</u>"
                        : title;
                }
            }
            PaintSpan();
            PaintAuto();
            if (_vaneText != null)
                _vaneText.text = FinalAscentText.Get(FinalAscentWeather.BlowsLeft ? "weather.left" : "weather.right");

            if (_footer == null) return;
            WeatherEffect current = null;
            // The footer names the first running weather among the shown rows.
            foreach (var weather in _shown)
                if (FinalAscentWeather.IsRunning(weather)) { current = weather; break; }

            _footer.text = current != null
                ? FinalAscentText.Get("weather.running") + " " + current.Label +
                  (FinalAscentWeather.Span > 0f ? "  (" + FinalAscentWeatherBook.Seconds(FinalAscentWeather.Span) + ")" : "")
                : FinalAscentText.Get("weather.idle");
            // A picked modded weather names itself and its owner in the footer.
            WeatherEffect api = FinalAscentWeather.Find(FinalAscentWeather.AppliedApi);
            if (api != null)
                _footer.text += "  ·  " + api.Label + "  (" + FinalAscentText.Get("weather.api.owner").Replace("{0}", FinalAscentWeather.AppliedApiOwner) + ")";
            // What the cycle does next.
            _footer.text += "\n" + FinalAscentWeatherCycle.Describe();
        }
    }
}
