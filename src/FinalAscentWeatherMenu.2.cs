/*
 * Runs the mod's per-frame and once-per-second steps, and hosts an F9 weather window that only the
 * host can open, and only in manual Apocalypse mode. Update calls each step through Guard, so a
 * step that throws is logged with throttling and the steps after it still run. Build creates the
 * canvas once and looks up MenuWindow's Open and Close by reflection. Fill tears down and rebuilds
 * every row each time the window opens, or after the auto switch changes. Paint recolours and
 * relabels those rows after each click and once a second while the window is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TrueFinalAscent;

// The host's weather tool: an F9 window with one button per effect, the wind
// direction, the Apocalypse level, the duration slider and the auto switch.
// It opens the game's own MenuWindow, which is what frees the cursor while it is up.
internal sealed class FinalAscentWeatherMenu : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    private const Key OpenKey = Key.F9;

    /// <summary>
    /// Rows are inset 18pt on each side, so the usable row width is 720 - 36 = 684, the figure the
    /// level cells and sliders are laid out against.
    /// </summary>
    private const float Width = 720f;
    /// <summary>
    /// RowHeight is the step from one row to the next, and RowFace is the row's visible height,
    /// leaving a 4pt gap between rows.
    /// </summary>
    private const float RowHeight = 38f;
    private const float RowFace = 34f;

    /// <summary>
    /// Set by Levels each time Fill rebuilds the level row, so on the very first Build it is still
    /// unset.
    /// </summary>
    private RectTransform _levelRow;

    /// <summary>
    /// Set at the end of Build; once it is set, Levels registers each newly built level row with
    /// FinalAscentAccent itself.
    /// </summary>
    private Transform _accentRoot;
    /// <summary>
    /// Also used as the font size of headings and state labels, not only as padding.
    /// </summary>
    private const float Pad = 18f;

    private const float RailWidth = 4f;
    private const float ListGap = 6f;
    /// <summary>
    /// SpanChosen turns any slider value above SpanMost into 0, which means no timer; below that it
    /// rounds to whole seconds.
    /// </summary>
    private const float SpanLeast = 5f;
    private const float SpanMost = 300f; // slider edge — beyond that the timer is off
    private const float SpanForever = 320f; // the slider's own top notch; >300 reads as ∞

    /// <summary>
    /// Guards Install, so repeated calls create only one persistent object.
    /// </summary>
    private static FinalAscentWeatherMenu _instance;
    /// <summary>
    /// Both are null until the first Build, which is why Update and Toggle call them with ?.Invoke.
    /// </summary>
    private static MethodInfo _open, _close;

    private Canvas _canvas;
    private FinalAscentWeatherWindow _window;
    /// <summary>
    /// _weathers is the scrolled content inside the _view viewport; _list holds the fixed controls
    /// placed under the viewport.
    /// </summary>
    private RectTransform _list, _weathers, _view;
    private RectTransform _rail;
    private RectTransform _into; // section rows go here (list or weathers)
    private TextMeshProUGUI _footer;
    private Slider _span;
    private Toggle _auto;
    private Slider _rest;
    private TextMeshProUGUI _restText;
    /// <summary>
    /// Raised by the auto checkbox; Update consumes it, and rebuilds, only on a frame when the
    /// window is open.
    /// </summary>
    private bool _refill;
    private TextMeshProUGUI _spanText, _vaneText;
    /// <summary>
    /// Compared against unscaled time, so the one-second steps and repaints keep going even if the
    /// game's time scale is changed.
    /// </summary>
    private float _lastTick, _lastPaint;
    private bool _hooked;

    // A step that throws is logged once, then again at most once a minute; with
    // giveUp it is skipped after that many consecutive failures.
    private const float RewarnSeconds = 60f;
    /// <summary>
    /// Both dictionaries are keyed by the delegate's MethodInfo, so each step method keeps its own
    /// failure count and next-warning time.
    /// </summary>
    private static readonly Dictionary<MethodInfo, float> WarnAt = new Dictionary<MethodInfo, float>();
    private static readonly Dictionary<MethodInfo, int> Failed = new Dictionary<MethodInfo, int>();

    /// <summary>
    /// Skips the step once giveUp consecutive failures are reached. A success resets the count to
    /// zero. The first failure logs the full exception. Later ones log only the type and message,
    /// and no sooner than RewarnSeconds after the last logged one. Every call in Update passes no
    /// giveUp, so those steps keep being invoked however often they throw.
    /// </summary>
    internal static void Guard(Action step, int giveUp = 0)
    {
        MethodInfo method = step.Method;
        Failed.TryGetValue(method, out int count);
        if (giveUp > 0 && count >= giveUp) return;
        try
        {
            step.Invoke();
            // Writes only when there was a failure streak, so the common success path avoids a
            // dictionary write each frame.
            if (count > 0) Failed[method] = 0;
        }
        catch (Exception ex)
        {
            Failed[method] = count + 1;
            // A method with no declaring type yields a name that starts with a bare dot.
            string name = method.DeclaringType?.Name + "." + method.Name;
            if (!WarnAt.TryGetValue(method, out float warnAt))
            {
                Plugin.Log.LogWarning($"{Tag} Tick ({name}): {ex}");
            }
            else if (UnityEngine.Time.unscaledTime >= warnAt)
            {
                Plugin.Log.LogWarning($"{Tag} Tick ({name}), again: {ex.GetType().Name}: {ex.Message}");
            }
            else
            {
                return;
            }
            // The re-warn window restarts only when a warning was actually written; suppressed
            // failures fall through at the return above.
            WarnAt[method] = UnityEngine.Time.unscaledTime + RewarnSeconds;
            if (giveUp > 0 && count + 1 >= giveUp) Plugin.Log.LogWarning($"{Tag} Tick ({name}): disabled after {giveUp} consecutive failures.");
        }
    }

    /// <summary>
    /// Forwards to Guard with no failure limit, so these steps behave exactly like the Guard calls
    /// beside them.
    /// </summary>
    private static void Online(Action step) => Guard(step);

    /// <summary>
    /// The object is kept across scene loads, so Update and the scene hook outlive the scene the
    /// mod started in.
    /// </summary>
    internal static void Install()
    {
        if (_instance != null) return;
        FinalAscentWeatherOwn.Register();
        var go = new GameObject("FA_WeatherMenu");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<FinalAscentWeatherMenu>();
        Plugin.Log.LogInfo($"{Tag} Weather tool ready - F9 menu (host, manual mode). Apocalypse mode only.");
    }

    private void OnEnable()
    {
        // _hooked keeps the static scene handler subscribed once, even if the component is
        // disabled and enabled again; nothing unsubscribes it.
        if (!_hooked)
        {
            _hooked = true;
            SceneManager.activeSceneChanged += SceneChanged;
        }
    }

    /// <summary>
    /// Runs on every active-scene change and clears weather state before the new scene plays. Only
    /// the rest-pause exit is wrapped in Guard, so it is the only one whose exception is caught and
    /// throttled.
    /// </summary>
    private static void SceneChanged(Scene from, Scene to)
    {
        FinalAscentWeatherEncore.Reset();
        FinalAscentWeatherCycle.Reset("scene change to " + to.name);
        FinalAscentWeatherApi.Reset("scene change to " + to.name);
        Guard(FinalAscentRestPause.Leave);
    }

    /// <summary>
    /// True when playing offline or as the room's master client.
    /// </summary>
    private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Order per frame: the per-frame steps, then the once-a-second batch, then any pending
    /// rebuild, then the open-window upkeep, and last the F9 handling. FinalAscentRehearsal.Watch
    /// is called directly rather than through Guard, so an exception there ends this Update before
    /// the steps after it.
    /// </summary>
    private void Update()
    {
        Guard(FinalAscentWeatherHarm.Frame);
        Guard(FinalAscentWeatherApi.Frame);
        FinalAscentRehearsal.Watch();
        Guard(FinalAscentWeatherCycle.DebugKey);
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
        Online(FinalAscentApoClimb.Frame);
        Online(FinalAscentApoRun.Frame);
        Online(FinalAscentLive.Frame);
        Online(FinalAscentSummitClimb.Frame);
        Online(FinalAscentSummitFire.Frame);
        Online(FinalAscentSummitHud.Tick);
        Guard(FinalAscentRestHud.Tick);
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

        // _lastTick starts at 0, so the first batch runs once unscaled time reaches one second,
        // and then at most once per second.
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

        // A rebuild asked for while the window was closed lands now, so opening
        // always shows this round's roll.
        if (_window != null && _window.isOpen && _refill) { _refill = false; Fill(); }

        if (_window != null && _window.isOpen)
        {
            // Leaving manual mode closes an open window, because the menu only works in that mode;
            // otherwise it repaints once a second.
            if (!FinalAscentApoLevel.Manual) _close?.Invoke(_window, null);
            else if (Time.unscaledTime - _lastPaint >= 1f) { _lastPaint = Time.unscaledTime; Paint(); }
        }

        // F9 is ignored without a keyboard, outside Apocalypse mode, or on a non-host client.
        if (Keyboard.current == null || !FinalAscentApocalypse.Active || !Host) return;
        if (!Keyboard.current[OpenKey].wasPressedThisFrame) return;
        if (!FinalAscentApoLevel.Manual)
        {
            Plugin.Detail($"{Tag} F9 without manual mode - the menu only exists there.");
            return;
        }
        // Without a local character the window is not toggled, even in manual mode.
        if (Character.localCharacter == null) return;
        Toggle();
    }

    /// <summary>
    /// Builds lazily on the first press. If the reflection lookup failed, _window stays null and
    /// the key does nothing. Every open runs Fill first, so the rows match the current roll, then
    /// lifts the canvas above others before MenuWindow.Open.
    /// </summary>
    private void Toggle()
    {
        if (_window == null) Build();
        if (_window == null) return;
        if (_window.isOpen) { _close?.Invoke(_window, null); return; }
        Fill();
        FinalAscentUiKit.PutOnTop(_canvas);
        _open?.Invoke(_window, null);
    }

    /// <summary>
    /// Lays out a window centred on screen: a 54pt header, a scroll viewport 64pt below the top,
    /// the control list, and a 66pt footer at the bottom. The 620pt height and 100pt viewport are
    /// placeholders that Fill replaces.
    /// </summary>
    private void Build()
    {
        _open = AccessTools.Method(typeof(MenuWindow), "Open");
        _close = AccessTools.Method(typeof(MenuWindow), "Close");
        if (_open == null || _close == null)
        {
            // Without them the mouse cursor would stay locked over a panel nobody can
            // close — refuse rather than strand the player.
            Plugin.Log.LogWarning($"{Tag} MenuWindow.Open/Close not found - the weather tool stays closed. Without them the mouse cursor would stay locked.");
            return;
        }

        var canvas = new GameObject("FA_WeatherCanvas");
        UnityEngine.Object.DontDestroyOnLoad(canvas);
        _canvas = canvas.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // A 1920x1080 reference with a 0.5 width/height match; Fill repeats this same scale
        // calculation to size the viewport.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvas.AddComponent<GraphicRaycaster>();

        var win = FinalAscentUiKit.Node("FA_WeatherWindow", canvas.transform);
        var wr = FinalAscentUiKit.Rect(win);
        wr.anchorMin = new Vector2(0.5f, 0.5f); wr.anchorMax = new Vector2(0.5f, 0.5f);
        wr.pivot = new Vector2(0.5f, 0.5f);
        wr.sizeDelta = new Vector2(Width, 620f); wr.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(win, Pane, null);

        var head = FinalAscentUiKit.Node("Head", win.transform);
        var hr = FinalAscentUiKit.Rect(head);
        hr.anchorMin = new Vector2(0f, 1f); hr.anchorMax = new Vector2(1f, 1f);
        hr.pivot = new Vector2(0.5f, 1f);
        hr.sizeDelta = new Vector2(0f, 54f); hr.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(head, Head, null);
        FinalAscentUiKit.Stretch(FinalAscentUiKit.Label(head.transform, FinalAscentText.Get("weather.title"), 28f, TextAlignmentOptions.Left,
            FinalAscentUiKit.Orange).gameObject, Pad, 0f, Pad, 0f);

        var scroll = FinalAscentUiKit.Node("WeatherScroll", win.transform);
        _view = FinalAscentUiKit.Rect(scroll);
        _view.anchorMin = new Vector2(0f, 1f); _view.anchorMax = new Vector2(1f, 1f);
        _view.pivot = new Vector2(0.5f, 1f);
        _view.sizeDelta = new Vector2(0f, 100f); _view.anchoredPosition = new Vector2(0f, -64f);

        var weathers = FinalAscentUiKit.Node("Weathers", scroll.transform);
        _weathers = FinalAscentUiKit.Rect(weathers);
        _weathers.anchorMin = new Vector2(0f, 1f); _weathers.anchorMax = new Vector2(1f, 1f);
        _weathers.pivot = new Vector2(0.5f, 1f);
        _weathers.sizeDelta = Vector2.zero; _weathers.anchoredPosition = Vector2.zero;
        Roll(scroll, win.transform);

        var list = FinalAscentUiKit.Node("List", win.transform);
        _list = FinalAscentUiKit.Rect(list);
        _list.anchorMin = new Vector2(0f, 1f); _list.anchorMax = new Vector2(1f, 1f);
        _list.pivot = new Vector2(0.5f, 1f);
        _list.sizeDelta = Vector2.zero; _list.anchoredPosition = new Vector2(0f, -64f);

        _footer = FinalAscentUiKit.Label(win.transform, "", 19f, TextAlignmentOptions.TopLeft, FinalAscentUiKit.ChalkDim);
        var fr = FinalAscentUiKit.Rect(_footer.gameObject);
        fr.anchorMin = new Vector2(0f, 0f); fr.anchorMax = new Vector2(1f, 0f);
        fr.pivot = new Vector2(0.5f, 0f);
        // The footer's 66pt height matches the 66 that Fill adds to the window frame.
        fr.sizeDelta = new Vector2(-36f, 66f); fr.anchoredPosition = new Vector2(0f, 10.8f);

        _window = win.AddComponent<FinalAscentWeatherWindow>();
        _accentRoot = canvas.transform;
        FinalAscentAccent.AddRoot(canvas.transform, new Component[] { _levelRow });
    }

    /// <summary>
    /// The fully transparent Image gives the viewport a graphic that can receive pointer input, and
    /// RectMask2D clips rows outside it. The scrollbar is parented to the pane, not the viewport,
    /// so it is not clipped; its top sits at the same -64 and Fill sets its height.
    /// </summary>
    private void Roll(GameObject view, Transform pane)
    {
        view.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        view.AddComponent<RectMask2D>();
        var scroll = view.AddComponent<ScrollRect>();
        scroll.content = _weathers;
        scroll.viewport = _view;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        FinalAscentSmoothRoll.Install(scroll);

        var bar = FinalAscentUiKit.Node("Scrollbar", pane);
        _rail = FinalAscentUiKit.Rect(bar);
        _rail.anchorMin = _rail.anchorMax = new Vector2(1f, 1f);
        _rail.pivot = new Vector2(1f, 1f);
        _rail.anchoredPosition = new Vector2(-7f, -64f);
        _rail.sizeDelta = new Vector2(RailWidth, 100f);
        FinalAscentUiKit.Box(bar, RailInk, null);
        var area = FinalAscentUiKit.Node("Sliding Area", bar.transform);
        FinalAscentUiKit.Stretch(area, 0f, 0f, 0f, 0f);
        var handle = FinalAscentUiKit.Node("Handle", area.transform);
        var handleRect = FinalAscentUiKit.Stretch(handle, 0f, 0f, 0f, 0f);
        var handleInk = FinalAscentUiKit.Box(handle, FinalAscentUiKit.ChalkDim, null);
        var scrollbar = bar.AddComponent<Scrollbar>();
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleInk;
        // BottomToTop matches the vertical ScrollRect, where value 1 is the top of the list.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    // -------- rows --------
    private readonly List<Button> _rows = new List<Button>();
    private readonly List<WeatherEffect> _shown = new List<WeatherEffect>(); // row order matches _rows
    /// <summary>
    /// One state label per weather row, appended in step with _rows and _shown.
    /// </summary>
    private readonly List<TextMeshProUGUI> _states = new List<TextMeshProUGUI>();

    /// <summary>
    /// Rebuilds both containers from scratch. Children are deactivated before Destroy because
    /// Destroy only takes effect at the end of the frame. Weather sections are stacked downward
    /// from y = 0 into _weathers, and the four controls into _list. The window height is then
    /// worked out from the fixed frame plus a viewport height that fits the screen.
    /// </summary>
    private void Fill()
    {
        FinalAscentWeather.Rebuild();
        foreach (RectTransform list in new[] { _list, _weathers })
        {
            for (int i = list.childCount - 1; i >= 0; i--)
            {
                var go = list.GetChild(i).gameObject;
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
        }
        // _levels and _levelTexts are cleared here too, because Levels refills them during this
        // rebuild.
        _rows.Clear(); _shown.Clear(); _states.Clear(); _levels.Clear(); _levelTexts.Clear();

        _into = _weathers;
        float y = 0f;
        foreach (var cluster in new[] { WeatherCluster.Normal, WeatherCluster.Rare, WeatherCluster.Special })
            y = Section(y, cluster);
        // Section returns a negative running y, so its negation is the total content height.
        float listHeight = -y;

        _into = _list;
        float below = 0f;
        below = Vane(below);
        below = Levels(below);
        below = Span(below);
        below = Auto(below);

        // 70 for header and gaps, plus the controls, Pad and the footer. With auto off the
        // controls take 212 (42 + 68 + 60 + 42), giving 70 + 212 + 18 + 66 = 366; with auto on the
        // rest slider adds 60, giving 426.
        float frame = 70f - below + Pad + 66f;
        // The geometric mean of the width and height ratios, which is what ScaleWithScreenSize
        // with match 0.5 uses. For 2560x1440 this is 1.333, so screen comes out at 1080 reference
        // units.
        float scale = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(Screen.width / 1920f, 2f), Mathf.Log(Screen.height / 1080f, 2f), 0.5f));
        float screen = Screen.height / Mathf.Max(0.01f, scale);
        // The viewport is never taller than the list, and never shorter than 180 unless the list
        // itself is. For example, screen 1080 and frame 366 allow 654, so a 500pt list shows in
        // full and the rail is hidden.
        float viewHeight = Mathf.Min(listHeight, Mathf.Max(180f, screen - 60f - frame));

        _weathers.sizeDelta = new Vector2(0f, listHeight);
        _view.sizeDelta = new Vector2(0f, viewHeight);
        _rail.sizeDelta = new Vector2(RailWidth, viewHeight);
        // The rail appears only when the list overflows by more than half a point, which absorbs
        // float noise.
        _rail.gameObject.SetActive(listHeight > viewHeight + 0.5f);
        _list.anchoredPosition = new Vector2(0f, -64f - viewHeight - ListGap);
        _window.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, frame + viewHeight);
        Paint();
    }

    /// <summary>
    /// Makes a top-anchored row, inset 18pt on each side, at y under the current container, falling
    /// back to _list when _into is unset.
    /// </summary>
    private RectTransform Line(string name, float y, float height)
    {
        var row = FinalAscentUiKit.Rect(FinalAscentUiKit.Node(name, _into != null ? _into : _list));
        row.anchorMin = new Vector2(0f, 1f); row.anchorMax = new Vector2(1f, 1f);
        row.pivot = new Vector2(0.5f, 1f);
        row.sizeDelta = new Vector2(-36f, height); row.anchoredPosition = new Vector2(0f, y);
        return row;
    }

    /// <summary>
    /// The label is 24pt tall, and the next item starts 26pt lower.
    /// </summary>
    private float Heading(float y, string text)
    {
        var sub = FinalAscentUiKit.Rect(FinalAscentUiKit.Label(_into != null ? _into : _list, text, Pad,
            TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim).gameObject);
        sub.anchorMin = new Vector2(0f, 1f); sub.anchorMax = new Vector2(1f, 1f);
        sub.pivot = new Vector2(0.5f, 1f);
        sub.sizeDelta = new Vector2(-36f, 24f); sub.anchoredPosition = new Vector2(0f, y);
        return y - 26f;
    }

    /// <summary>
    /// Adds one row per book entry in this cluster, in book order, skipping effects that Find does
    /// not return. Each row adds its button, effect and state label to the three parallel lists
    /// together, so index i refers to the same row in each.
    /// </summary>
    private float Section(float y, WeatherCluster cluster)
    {
        y = Heading(y, FinalAscentWeatherBook.ClusterName(cluster));
        foreach (var entry in FinalAscentWeatherBook.All)
        {
            if (entry.Cluster != cluster) continue;
            var effect = FinalAscentWeather.Find(entry.Key);
            if (effect == null) continue; // a mod it names is not installed

            var go = Line("Row", y, RowFace).gameObject;
            var bg = FinalAscentUiKit.Box(go, Row, null);
            // The 200pt right inset keeps the name clear of the right-aligned state text.
            FinalAscentUiKit.Stretch(FinalAscentUiKit.Label(go.transform, effect.Label, 21f, TextAlignmentOptions.Left,
                FinalAscentUiKit.Chalk).gameObject, 16f, 0f, 200f, 0f);
            var state = FinalAscentUiKit.Label(go.transform, "", Pad, TextAlignmentOptions.Right, Faint);
            FinalAscentUiKit.Stretch(state.gameObject, 0f, 0f, 16f, 0f);
            _states.Add(state);

            var button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            button.colors = FinalAscentUiKit.Tint();
            var held = effect;
            button.onClick.AddListener(() => { Click(held); Paint(); });
            _rows.Add(button); _shown.Add(effect);
            FinalAscentClickSound.Attach(go);
            y -= RowHeight;
        }
        return y - 4f;
    }

    /// <summary>
    /// Locked effects do nothing. A running effect is stopped instead of restarted. A warning
    /// effect is announced first and started after 3 seconds, with the span read at the moment of
    /// the click.
    /// </summary>
    private void Click(WeatherEffect effect)
    {
        if (Locked(effect)) return;
        if (FinalAscentWeather.IsRunning(effect))
        {
            FinalAscentWeather.Stop();
            return;
        }
        float span = SpanChosen();
        var entry = FinalAscentWeatherBook.Of(effect.Key);
        if (FinalAscentWeatherBook.WarnsNow(entry))
        {
            FinalAscentWeather.Announce(entry);
            StartCoroutine(StartAfter(effect.Key, span, 3f));
            return;
        }
        Begin(effect.Key, span);
    }

    /// <summary>
    /// The lead time from the book is added before starting, and the cycle is told the same
    /// lengthened span.
    /// </summary>
    private static void Begin(string key, float span)
    {
        span = FinalAscentWeatherBook.WithLead(key, span);
        FinalAscentWeather.Start(key, span);
        FinalAscentWeatherCycle.Handled(key, span);
    }

    private static IEnumerator StartAfter(string key, float span, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // Rechecked after the delay: the start is dropped if Apocalypse ended, Chosen is no longer
        // empty, or the API now blocks the key.
        if (FinalAscentApocalypse.Active && FinalAscentWeather.Chosen.Length == 0 && !FinalAscentWeatherApi.Blocks(key))
            Begin(key, span);
    }

    private float SpanChosen()
    {
        // For example, 310 returns 0 (no timer), and 59.6 returns 60.
        return _spanValue > SpanMost ? 0f : Mathf.Round(_spanValue);
    }

    // -------- wind direction --------
    private float Vane(float y)
    {
        // The whole row is the button; each click flips the wind side and repaints the right-hand
        // caption.
        var go = Line("VaneRow", y, RowFace).gameObject;
        var bg = FinalAscentUiKit.Box(go, Row, null);
        FinalAscentUiKit.Stretch(FinalAscentUiKit.Label(go.transform, FinalAscentText.Get("weather.from"), 21f, TextAlignmentOptions.Left,
            FinalAscentUiKit.Chalk).gameObject, 16f, 0f, 96f, 0f);
        _vaneText = FinalAscentUiKit.Label(go.transform, "", Pad, TextAlignmentOptions.Right, FinalAscentUiKit.Orange);
        FinalAscentUiKit.Stretch(_vaneText.gameObject, 0f, 0f, 16f, 0f);
        var button = go.AddComponent<Button>();
        button.targetGraphic = bg;
        button.colors = FinalAscentUiKit.Tint();
        button.onClick.AddListener(() => { FinalAscentWeather.SetDirection(!FinalAscentWeather.BlowsLeft); Paint(); });
        FinalAscentClickSound.Attach(go);
        return y - RowHeight - 4f;
    }

    // -------- Apocalypse level (manual mode) --------
    // One button per level, in climbing order, across the 684pt row.
    private readonly List<Button> _levels = new List<Button>();
    private readonly List<TextMeshProUGUI> _levelTexts = new List<TextMeshProUGUI>(); // captions, for the current-level underline

    /// <summary>
    /// The cell width assumes five levels: (684 - 24) / 5 = 132, so five cells plus four 6pt gaps
    /// fill the 684pt row. Buttons and captions are added in enum order, which Paint relies on to
    /// map index k back to a level.
    /// </summary>
    private float Levels(float y)
    {
        y = Heading(y, FinalAscentText.Get("weather.level"));
        var row = Line("LevelRow", y, RowFace);
        _levelRow = row;
        if (_accentRoot != null) FinalAscentAccent.AddRoot(_accentRoot, new Component[] { row });
        float cellW = (684f - 24f) / 5f;
        int column = 0;
        for (ApoLevel level = ApoLevel.Relaxed; level <= ApoLevel.Nightmare; level++)
        {
            var cell = FinalAscentUiKit.Node("Level", row);
            var cr = FinalAscentUiKit.Rect(cell);
            cr.anchorMin = new Vector2(0f, 0f); cr.anchorMax = new Vector2(0f, 1f);
            cr.pivot = new Vector2(0f, 0.5f);
            cr.anchoredPosition = new Vector2(column * (cellW + 6f), 0f);
            cr.sizeDelta = new Vector2(cellW, 0f);
            var bg = FinalAscentUiKit.Box(cell, Row, null);
            var label = FinalAscentUiKit.Label(cell.transform, FinalAscentApoLevel.TitleOf(level), 20f, TextAlignmentOptions.Center,
                FinalAscentApoLevel.ColorOf(level));
            FinalAscentUiKit.Stretch(label.gameObject, 0f, 0f, 0f, 0f);
            // Only the Nightmare caption gets FinalAscentNightInk attached.
            if (level == ApoLevel.Nightmare) FinalAscentNightInk.Attach(label, null, null);

            var button = cell.AddComponent<Button>();
            button.targetGraphic = bg;
            button.colors = FinalAscentUiKit.Tint();
            var held = level;
            button.onClick.AddListener(() => { FinalAscentApoLevel.Switch(held); Paint(); });
            _levels.Add(button);
            _levelTexts.Add(label);
            FinalAscentClickSound.Attach(cell);
            column++;
        }
        return y - RowHeight - 4f;
    }

    /// <summary>
    /// The label and slider are parented to _list directly. The slider starts from _spanValue, so
    /// the chosen duration survives rebuilds, and the listener stores the raw value because
    /// SpanChosen does the rounding.
    /// </summary>
    private float Span(float y)
    {
        _spanText = FinalAscentUiKit.Label(_list, "", Pad, TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
        var br = FinalAscentUiKit.Rect(_spanText.gameObject);
        br.anchorMin = new Vector2(0f, 1f); br.anchorMax = new Vector2(1f, 1f);
        br.pivot = new Vector2(0.5f, 1f);
        br.sizeDelta = new Vector2(-36f, 24f); br.anchoredPosition = new Vector2(0f, y);
        y -= 26f;

        var row = Line("SpanRow", y, 30f);
        _span = FinalAscentUiKit.Slide(row, 0f, 0f, 684f, 24f);
        _span.minValue = SpanLeast;
        // The range runs past SpanMost to SpanForever, so the notches above 300 select no timer.
        _span.maxValue = SpanForever;
        _span.SetValueWithoutNotify(_spanValue);
        _span.onValueChanged.AddListener(value => { _spanValue = value; PaintSpan(); });
        return y - RowFace;
    }

    /// <summary>
    /// Changing the checkbox applies auto mode with the current rest value and asks for a rebuild.
    /// The rest slider, which exists only while auto is on, then appears or disappears on the next
    /// frame.
    /// </summary>
    private float Auto(float y)
    {
        var row = Line("AutoRow", y, RowHeight);
        _auto = FinalAscentUiKit.Check(row, 0f, 0f, 684f, RowFace, FinalAscentText.Get("weather.auto"), 20f, FinalAscentUiKit.Chalk);
        FinalAscentUiKit.SetCheck(_auto, FinalAscentApoLevel.AutoManual);
        _auto.onValueChanged.AddListener(on => { FinalAscentApoLevel.SetAuto(on, _restValue); _refill = true; });
        FinalAscentClickSound.Attach(_auto.gameObject);
        y -= 42f;

        if (!FinalAscentApoLevel.AutoManual)
        {
            // The fields are cleared so PaintAuto stops writing to labels destroyed by this
            // rebuild.
            _restText = null; _rest = null;
            return y;
        }

        // Reloaded from the stored rest value on every rebuild, overriding the field's default.
        _restValue = FinalAscentApoLevel.AutoRest;
        _restText = FinalAscentUiKit.Label(_list, "", Pad, TextAlignmentOptions.Left, FinalAscentUiKit.ChalkDim);
        var tr = FinalAscentUiKit.Rect(_restText.gameObject);
        tr.anchorMin = new Vector2(0f, 1f); tr.anchorMax = new Vector2(1f, 1f);
        tr.pivot = new Vector2(0.5f, 1f);
        tr.sizeDelta = new Vector2(-36f, 24f); tr.anchoredPosition = new Vector2(0f, y);
        y -= 26f;

        var restRow = Line("RestRow", y, 30f);
        _rest = FinalAscentUiKit.Slide(restRow, 0f, 0f, 684f, 24f);
        _rest.minValue = SpanLeast;
        // Capped at SpanMost, with no never-ending notch as the span slider has.
        _rest.maxValue = SpanMost;
        _rest.SetValueWithoutNotify(_restValue);
        _rest.onValueChanged.AddListener(value =>
        {
            // Rounded to whole seconds, and every change is pushed straight to
            // FinalAscentApoLevel.
            _restValue = Mathf.Round(value);
            FinalAscentApoLevel.SetAuto(true, _restValue);
            PaintAuto();
        });
        return y - RowFace;
    }

    private void PaintAuto()
    {
        // Syncs the checkbox only when auto mode was changed elsewhere, avoiding a redundant
        // update.
        if (_auto != null && _auto.isOn != FinalAscentApoLevel.AutoManual)
            FinalAscentUiKit.SetCheck(_auto, FinalAscentApoLevel.AutoManual);
        if (_restText != null)
            _restText.text = FinalAscentText.Get("weather.cycle") + "  " + FinalAscentWeatherBook.Seconds(_restValue);
    }

    private void PaintSpan()
    {
        if (_spanText == null) return;
        float span = SpanChosen();
        _spanText.text = FinalAscentText.Get("weather.span") + "  " +
            (span > 0f ? FinalAscentWeatherBook.Seconds(span) : FinalAscentText.Get("weather.forever"));
    }

    /// <summary>
    /// Two effects are locked by local game states; every other lock comes from the weather API.
    /// </summary>
    private static bool Locked(WeatherEffect effect)
    {
        if (effect.Key == "watch" && FinalAscentScoutHunt.Blocked()) return true;
        if (effect.Key == "cactusrain" && FinalAscentSize.BallRun) return true;
        return FinalAscentWeatherApi.Blocks(effect.Key);
    }

    private static string LockText(WeatherEffect effect)
    {
        // An API holder takes precedence over the local reasons. If Locked is true but none of
        // these apply, this returns null and Paint keeps the plain on/off text.
        string holder = FinalAscentWeatherApi.Holder(effect.Key) ?? FinalAscentWeatherApi.PhaseHolder(effect.Key);
        if (holder != null) return FinalAscentText.Get("weather.api.owner").Replace("{0}", holder);
        if (effect.Key == "watch" && FinalAscentScoutHunt.Blocked())
            return FinalAscentText.Get("weather.noscout").ToUpperInvariant();
        if (effect.Key == "cactusrain" && FinalAscentSize.BallRun)
            return FinalAscentText.Get("weather.noball").ToUpperInvariant();
        return null;
    }

    /// <summary>
    /// A row counts as running if the weather system runs it or the API applied it. Colour
    /// precedence is running, then enabled and unlocked, then off. Locked rows are made
    /// non-interactive and faded through a CanvasGroup added on first use.
    /// </summary>
    private void Paint()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_rows[i] == null) continue;
            var effect = _shown[i];
            bool running = FinalAscentWeather.IsRunning(effect) || FinalAscentWeather.AppliedApi == effect.Key;
            bool enabled = FinalAscentApoPicks.Enabled(effect.Key);
            bool locked = Locked(effect);
            _rows[i].targetGraphic.color = running ? RowOn : enabled && !locked ? Row : RowOff;
            _rows[i].interactable = !locked;
            (_rows[i].GetComponent<CanvasGroup>() ?? _rows[i].gameObject.AddComponent<CanvasGroup>()).alpha = locked ? 0.4f : 1f;
            if (i < _states.Count && _states[i] != null)
            {
                string text = FinalAscentText.Get(running ? "weather.on" : "weather.off");
                string lockText = locked ? LockText(effect) : null;
                if (lockText != null) text = lockText;
                else if (!enabled) text = FinalAscentText.Get("apo.level.off").ToUpperInvariant() + "  ·  " + text;
                _states[i].text = text;
                _states[i].color = running ? FinalAscentUiKit.Orange : Faint;
            }
        }

        ApoLevel shown = FinalAscentApoLevel.Shown;
        for (int k = 0; k < _levels.Count; k++)
        {
            // Relies on _levels having been filled in enum order, starting from Relaxed.
            ApoLevel level = ApoLevel.Relaxed + k;
            if (_levels[k] != null) _levels[k].targetGraphic.color = level == shown ? RowOn : Row;
            if (k < _levelTexts.Count && _levelTexts[k] != null)
            {
                string title = FinalAscentApoLevel.TitleOf(level);
                // TextMeshPro rich text: the current level is underlined in its own colour.
                _levelTexts[k].text = level == shown
                    ? "<u color=#" + ColorUtility.ToHtmlStringRGB(FinalAscentApoLevel.ColorOf(level)) + ">" + title + "</u>"
                    : title;
            }
        }

        PaintSpan();
        PaintAuto();
        if (_vaneText != null)
            _vaneText.text = FinalAscentText.Get(FinalAscentWeather.BlowsLeft ? "weather.left" : "weather.right");

        if (_footer == null) return;
        // The footer names the first running effect in row order, looking only at effects that
        // have a row.
        WeatherEffect current = null;
        foreach (var effect in _shown)
        {
            if (FinalAscentWeather.IsRunning(effect)) { current = effect; break; }
        }
        string line = current != null
            ? FinalAscentText.Get("weather.running") + " " + current.Label +
              (FinalAscentWeather.Span > 0f ? "  (" + FinalAscentWeatherBook.Seconds(FinalAscentWeather.Span) + ")" : "")
            : FinalAscentText.Get("weather.idle");
        var api = FinalAscentWeather.Find(FinalAscentWeather.AppliedApi);
        if (api != null)
            line = line + "  ·  " + api.Label + "  (" + FinalAscentText.Get("weather.api.owner").Replace("{0}", FinalAscentWeather.AppliedApiOwner) + ")";
        // The second footer line always carries the cycle's own description.
        _footer.text = line + "\n" + FinalAscentWeatherCycle.Describe();
    }

    /// <summary>
    /// Component fields, so both sliders keep their values across rebuilds; both start at 60
    /// seconds.
    /// </summary>
    private float _restValue = 60f;
    private float _spanValue = 60f;

    /// <summary>
    /// Window palette: RowOn marks the running or current item, and RowOff marks disabled or locked
    /// rows.
    /// </summary>
    private static readonly Color Pane = new Color(0.086f, 0.086f, 0.098f, 0.97f);
    private static readonly Color Head = new Color(0.13f, 0.13f, 0.148f, 1f);
    private static readonly Color Row = new Color(0.16f, 0.16f, 0.18f, 1f);
    private static readonly Color RowOn = new Color(0.23f, 0.14f, 0.04f, 1f);
    private static readonly Color RowOff = new Color(0.12f, 0.12f, 0.13f, 1f);
    private static readonly Color Faint = new Color(0.52f, 0.52f, 0.56f, 1f);
    private static readonly Color RailInk = new Color(1f, 1f, 1f, 0.08f);
}
