using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// Tells the player whether the daily run's time was sent and counted, or why not, and shows
/// short warnings on the same plate near the bottom of the screen.
/// </summary>
internal static class FinalAscentRunToast
{
    private const float Shown = 10f;
    private const float Fade = 1f;
    private const float Patience = 20f; // past this a run still sending is saying "slow", not "soon"
    private const float Widest = 1700f;
    private static GameObject _root;
    private static Canvas _canvas;
    private static CanvasGroup _group;
    private static TextMeshProUGUI _label;
    private static RectTransform _plate;
    private static string _verdict = "";
    private static bool _late;
    private static float _since;
    private static string _warn = "";
    private static float _warnSince = -1000f;
    private static bool _warnShown;
    private static bool _verdictCut;

    /// <summary>
    /// Shows a warning in place of the verdict. The same message is not shown again within
    /// thirty seconds.
    /// </summary>
    internal static void Warn(string key, params object[] args)
    {
        string message = args != null && args.Length > 0 ? FinalAscentText.Format(key, args) : FinalAscentText.Get(key);
        // The same text within 30 s is dropped. WarnAgain clears _warn to get past this.
        if (message == _warn && Time.unscaledTime - _warnSince < 30f) return;
        // The verdict is only marked as cut when a warning covers a verdict that is still on
        // screen. A second warning in a row does not mark it again.
        if (!_warnShown && _root != null && _root.activeSelf && _verdict.Length > 0 &&
            Time.unscaledTime - _since <= Shown + Fade)
            _verdictCut = true;
        _warn = message;
        _warnShown = true;
        _warnSince = Time.unscaledTime;
        if (_root == null) Build();
        _label.text = message;
        _label.color = new Color32(255, 214, 89, 255);
        Fit(message);
        _group.alpha = 1f;
        _root.SetActive(true);
        FinalAscentUiKit.PutOnTop(_canvas);
    }

    /// <summary>
    /// Shows the warning even if the same message was shown a moment ago.
    /// </summary>
    internal static void WarnAgain(string key, params object[] args)
    {
        _warn = "";
        Warn(key, args);
    }

    internal static void Tick()
    {
        // While a warning is fresh it owns the plate and verdict updates wait. _warnSince starts
        // at -1000 so this never blocks at start-up.
        float warned = Time.unscaledTime - _warnSince;
        if (warned <= Shown + Fade)
        {
            // Fully opaque for Shown seconds, then fading linearly to zero over Fade.
            _group.alpha = warned <= Shown ? 1f : 1f - (warned - Shown) / Fade;
            return;
        }
        if (_warnShown)
        {
            _warnShown = false;
            // Hiding first means a verdict that has not changed stays hidden, unless it was cut.
            _root.SetActive(false);
            if (_verdictCut)
            {
                // A value no verdict has, so the verdict the warning cut short is shown again.
                _verdictCut = false;
                _verdict = "\u0001";
            }
        }
        string verdict = FinalAscentDaily.Running ? FinalAscentDailyRun.Verdict : "";
        if (verdict != _verdict)
        {
            _verdict = verdict;
            _late = false;
            _since = Time.unscaledTime;
            if (verdict.Length > 0) Show();
        }
        else if (verdict == "sending" && !_late && Time.unscaledTime - _since > Patience)
        {
            _late = true;
            _since = Time.unscaledTime;
            Show();
        }
        if (_root == null || !_root.activeSelf) return;
        float age = Time.unscaledTime - _since;
        // An empty verdict hides the plate at once, as does a toast older than Shown plus Fade
        // seconds.
        if (verdict.Length == 0 || age > Shown + Fade)
        {
            _root.SetActive(false);
            return;
        }
        _group.alpha = age <= Shown ? 1f : 1f - (age - Shown) / Fade;
    }

    private static void Show()
    {
        if (_root == null) Build();
        Color color = Color.white;
        string message;
        if (_verdict == "sending")
        {
            message = FinalAscentText.Get(_late ? "daily.toast.pending" : "daily.toast.sending");
        }
        else if (_verdict == "unranked") { message = FinalAscentText.Get("daily.toast.unranked"); color = new Color32(255, 214, 89, 255); }
        else if (_verdict.StartsWith("unranked:")) { message = FinalAscentText.Get("daily.toast.unranked." + _verdict.Substring("unranked:".Length)); color = new Color32(255, 214, 89, 255); }
        else if (_verdict == "sent") { message = FinalAscentText.Get("daily.toast.sent"); color = new Color32(120, 222, 140, 255); }
        else
        {
            // Any unrecognised verdict counts as rejected, with reason "other".
            string reason = _verdict.StartsWith("rejected:") ? _verdict.Substring("rejected:".Length) : "other";
            message = FinalAscentText.Format("daily.toast.rejected", FinalAscentText.Get("daily.reason." + reason));
            color = new Color32(255, 112, 98, 255);
        }
        double? seconds = FinalAscentDailyRun.Seconds;
        if (seconds != null)
            message += "\n<size=80%><color=#FFFFFF>" + FinalAscentText.Format("daily.toast.time", FinalAscentDailyRun.Clock(seconds.Value)) + "</color></size>";
        _label.text = message;
        _label.color = color;
        Fit(message);
        _group.alpha = 1f;
        _root.SetActive(true);
        FinalAscentUiKit.PutOnTop(_canvas);
    }

    /// <summary>
    /// One line when that fits, so the plate is only as wide as the text; past the widest plate
    /// the text wraps and the plate grows taller instead.
    /// </summary>
    private static void Fit(string text)
    {
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        Vector2 wanted = _label.GetPreferredValues(text);
        // 64 is the label's 24 px side insets plus room to spare. 1652 is Widest minus 48, the
        // width the label actually has when the plate is widest.
        if (wanted.x + 64f > Widest)
        {
            _label.textWrappingMode = TextWrappingModes.Normal;
            wanted = _label.GetPreferredValues(text, 1652f, 0f);
        }
        // The plate is between 360 and 1700 wide and at least 76 tall.
        _plate.sizeDelta = new Vector2(Mathf.Clamp(wanted.x + 64f, 360f, Widest), Mathf.Max(76f, wanted.y + 30f));
    }

    private static void Build()
    {
        _root = new GameObject("FA_RunToastCanvas");
        // Survives scene loads, so the toast stays alive across level changes.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn above the run clock's canvas, which uses order 50.
        canvas.sortingOrder = 60;
        _canvas = canvas;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scales with height only, so sizes keep their height on any aspect ratio.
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
        _plate.anchorMin = _plate.anchorMax = new Vector2(0.5f, 0f);
        _plate.pivot = new Vector2(0.5f, 0f);
        _plate.anchoredPosition = new Vector2(0f, 120f);
        _plate.sizeDelta = new Vector2(900f, 76f);
        _label = FinalAscentUiKit.Label(plate.transform, "", 34f, TextAlignmentOptions.Center, Color.white);
        var rect = _label.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(24f, 0f);
        rect.offsetMax = new Vector2(-24f, 0f);
        // A message owns its own lines (the time goes under the verdict) and the plate grows to
        // fit, so wrapping here can only re-break those lines.
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        _label.overflowMode = TextOverflowModes.Overflow;
        _label.raycastTarget = false;
        _root.SetActive(false);
    }
}
