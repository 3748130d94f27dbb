using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// A short plate at the top of the screen when a TFA badge is unlocked: the badge's picture and
/// its name. Badges won together queue and show one after another.
/// </summary>
internal static class FinalAscentBadgeToast
{
    private const string Tag = "[FinalAscent]";
    private const float Shown = 5f;
    private const float Fade = 0.6f;

    private static GameObject _root;
    private static Canvas _canvas;
    private static CanvasGroup _group;
    private static RawImage _icon;
    private static TextMeshProUGUI _label;
    private static float _since = -1000f;
    private static readonly Queue<FinalAscentBadge> Waiting = new Queue<FinalAscentBadge>();

    /// <summary>The badge on screen now, or null.</summary>
    internal static FinalAscentBadge Current { get; private set; }

    /// <summary>Badges still waiting for their turn.</summary>
    internal static int Queued => Waiting.Count;

    /// <summary>Builds the plate once, hidden, on a canvas that survives scene loads.</summary>
    internal static void Ensure()
    {
        if (_root != null) return;
        _root = new GameObject("FA_BadgeToastCanvas");
        Object.DontDestroyOnLoad(_root);
        _canvas = _root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the run toast (60).
        _canvas.sortingOrder = 61;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;
        _group = _root.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = false;
        _group.interactable = false;

        var plate = new GameObject("Plate", typeof(RectTransform), typeof(Image));
        plate.transform.SetParent(_root.transform, false);
        var image = plate.GetComponent<Image>();
        image.color = new Color(0.08f, 0.08f, 0.12f, 0.86f);
        image.raycastTarget = false;
        var rect = (RectTransform)plate.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -40f);
        rect.sizeDelta = new Vector2(720f, 120f);

        var icon = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
        icon.transform.SetParent(plate.transform, false);
        _icon = icon.GetComponent<RawImage>();
        _icon.raycastTarget = false;
        var iconRect = (RectTransform)icon.transform;
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.anchoredPosition = new Vector2(14f, 0f);
        iconRect.sizeDelta = new Vector2(96f, 96f);

        _label = FinalAscentUiKit.Label(plate.transform, "", 32f, TextAlignmentOptions.Left, Color.white);
        var labelRect = _label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(126f, 0f);
        labelRect.offsetMax = new Vector2(-20f, 0f);
        _label.raycastTarget = false;

        _root.SetActive(false);
        // The driver has to tick while the plate is hidden, so it lives on an object of its own.
        var clock = new GameObject("FA_BadgeToastClock");
        Object.DontDestroyOnLoad(clock);
        clock.AddComponent<Driver>();
    }

    /// <summary>Queues the toast of a badge just unlocked; it shows at once when nothing else is up.</summary>
    internal static void Show(FinalAscentBadge badge)
    {
        if (badge == null) return;
        Ensure();
        Waiting.Enqueue(badge);
        if (Current == null) Next();
    }

    /// <summary>Moves the plate on: fades the current toast and brings up the next one.</summary>
    internal static void Tick()
    {
        if (_root == null || Current == null) return;
        float age = Time.unscaledTime - _since;
        if (age > Shown + Fade)
        {
            Next();
            return;
        }
        _group.alpha = age <= Shown ? 1f : 1f - (age - Shown) / Fade;
    }

    private static void Next()
    {
        if (Waiting.Count == 0)
        {
            Current = null;
            if (_root != null) _root.SetActive(false);
            return;
        }
        Current = Waiting.Dequeue();
        string name = FinalAscentText.Get("badge." + Current.Key + ".name");
        _label.text = FinalAscentText.Format("badge.toast", name);
        Texture picture = null;
        try { picture = Current.Data != null ? Current.Data.icon : null; }
        catch (System.Exception e) { Plugin.Log.LogWarning($"{Tag} Badge toast: no picture for '{Current.Key}' ({e.Message})."); }
        _icon.texture = picture;
        _icon.enabled = picture != null;
        _since = Time.unscaledTime;
        _group.alpha = 1f;
        _root.SetActive(true);
        FinalAscentUiKit.PutOnTop(_canvas);
    }

    private sealed class Driver : MonoBehaviour
    {
        private void Update() => Tick();
    }
}
