/*
 * Shows the daily run's elapsed time as H:MM:SS on its own overlay canvas at the top centre, kept
 * across scene loads. Tick hides it and clears any freeze outside a daily run or in the Airport
 * scene. Otherwise it builds the canvas on first use, handles the toggle key and picks the time in
 * this order: a frozen value, the run's recorded seconds, then the span from the start to Photon
 * network time. Freeze pins the current value until the run start changes, and the label is
 * rewritten only when the whole second changes.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TrueFinalAscent;

internal static class FinalAscentRunClock
{
    private static GameObject _root;
    private static Canvas _canvas;
    private static TextMeshProUGUI _label;
    /// <summary>
    /// Last whole second written; -1 forces the next write.
    /// </summary>
    private static long _shown = -1;

    // The time the clock holds once frozen, and the run start it was frozen for; a different
    // run start releases it.
    private static double? _frozen;
    private static double _frozenFor;

    internal static void Freeze()
    {
        double? began = FinalAscentDaily.Running ? FinalAscentDailyRun.Start : null;
        // Only the first call freezes; later calls keep the held value.
        if (began != null && _frozen == null)
        {
            _frozen = FinalAscentDailyRun.Seconds ?? FinalAscentDailyRun.Between(began.Value, PhotonNetwork.Time);
            _frozenFor = began.Value;
        }
    }

    internal static void Tick()
    {
        if (!FinalAscentDaily.Running || FinalAscentPlace.ActiveSceneName() == "Airport")
        {
            _frozen = null;
            // Resetting _shown makes the text be rewritten when the clock shows again.
            if (_root != null && _root.activeSelf) { _root.SetActive(false); _shown = -1; }
            return;
        }
        if (_root == null) Build();
        if (!_root.activeSelf) _root.SetActive(true);
        Toggle();
        // A missing config entry counts as shown.
        bool shown = Plugin.RunClockShown == null || Plugin.RunClockShown.Value;
        if (_canvas.enabled != shown) _canvas.enabled = shown;
        double? began = FinalAscentDailyRun.Start;
        // Releases the freeze when the run start is gone or has changed.
        if (_frozen != null && (began == null || began.Value != _frozenFor)) _frozen = null;
        double seconds = began == null ? 0d : _frozen ?? FinalAscentDailyRun.Seconds ?? FinalAscentDailyRun.Between(began.Value, PhotonNetwork.Time);
        // Floors to whole seconds and clamps below zero to 0.
        long now = (long)System.Math.Max(0d, System.Math.Floor(seconds));
        if (now == _shown) return;
        _shown = now;
        // Example: 3725 gives 1, 2 and 5, shown as "1:02:05"; hours do not wrap, so 90000 shows
        // 25:00:00.
        long hours = now / 3600, minutes = now / 60 % 60, whole = now % 60;
        _label.text = $"{hours}:{minutes:00}:{whole:00}";
    }

    private static void Toggle()
    {
        Key key = Plugin.RunClockKey != null ? Plugin.RunClockKey.Value : Key.None;
        // Nothing to toggle without a bound key and a config entry to flip.
        if (key == Key.None || Plugin.RunClockShown == null) return;
        if (Keyboard.current == null || !Keyboard.current[key].wasPressedThisFrame) return;
        if (KickHotkey.InputBlocked()) return;
        Plugin.RunClockShown.Value = !Plugin.RunClockShown.Value;
        Plugin.Log.LogInfo($"[FinalAscent] Run timer {(Plugin.RunClockShown.Value ? "shown" : "hidden")} at the top ({key}).");
    }

    private static void Build()
    {
        _root = new GameObject("FA_RunClockCanvas");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        _canvas = canvas;
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Matching fully on height scales the plate with screen height only.
        scaler.matchWidthOrHeight = 1f;
        var plate = new GameObject("Plate", typeof(RectTransform), typeof(Image));
        plate.transform.SetParent(_root.transform, false);
        var image = plate.GetComponent<Image>();
        image.color = new Color(0.08f, 0.08f, 0.12f, 0.72f);
        image.raycastTarget = false;
        var rectangle = (RectTransform)plate.transform;
        rectangle.anchorMin = rectangle.anchorMax = new Vector2(0.5f, 1f);
        rectangle.pivot = new Vector2(0.5f, 1f);
        rectangle.anchoredPosition = new Vector2(0f, -16f);
        rectangle.sizeDelta = new Vector2(230f, 62f);
        _label = FinalAscentUiKit.Label(plate.transform, "", 40f, TextAlignmentOptions.Center, Color.white);
        var rect = _label.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMax = rect.offsetMin = Vector2.zero;
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        _label.overflowMode = TextOverflowModes.Overflow;
        _label.characterSpacing = 4f;
        _label.raycastTarget = false;
    }
}
