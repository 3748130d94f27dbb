/*
 * A lazily built dialog that lives across scene loads and shows a title, a body and two or three
 * buttons, each of which runs a stored callback. Show, ShowOutdated and AskApocalypse all go
 * through Instance(), which builds the canvas once, and then Open, which fills in the text, stores
 * the callbacks and tip keys, and lays out the buttons. The window is opened and closed by calling
 * MenuWindow's Open and Close through reflection. If those methods are not found, Build leaves
 * _window null, and Open then runs the fallback or start action at once instead of showing
 * anything. Go and the second choice both close the window before running their action, while
 * cancel only closes it.
 */
using HarmonyLib;
using PEAKLib.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

internal sealed class FinalAscentModsWindow: MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// The one shared instance, created by Instance() on first use.
    /// </summary>
    private static FinalAscentModsWindow _instance;

    private Canvas _canvas;
    private FinalAscentOnlineMenu _window;
    /// <summary>
    /// Found by reflection in Build; if either is missing, the canvas is never built.
    /// </summary>
    private MethodInfo _open, _close;
    private TextMeshProUGUI _title, _body, _goLabel, _altLabel;
    private Button _go, _alt, _cancel;
    /// <summary>
    /// These tip keys and the two actions are replaced on every Open, so the listeners that Build
    /// adds only once always read the latest request.
    /// </summary>
    private string _goTip, _altTip;
    private Action _start, _other;

    private static readonly Color Pane = new(0.086f, 0.086f, 0.098f, 0.98f);
    private static readonly Color Head = new(0.130f, 0.130f, 0.148f, 1f);
    private static readonly Color Knob = new(0.200f, 0.200f, 0.230f, 1f);
    internal static readonly Color Unranked = new(0.78f, 0.20f, 0.20f, 1f);

    internal static void Show(List<string> issues, Action startUnranked)
    {
        // Issue lines are joined with newlines into the single placeholder of the body text.
        Instance().Open(
            FinalAscentText.Get("daily.mods.title"),
            FinalAscentText.Format("daily.mods.body", string.Join("\n", issues)),
            startUnranked);
    }

    // The client is older than the board's minimum version: name both and
    // offer an unranked start.
    internal static void ShowOutdated(Action startUnranked)
    {
        Instance().Open(
            FinalAscentText.Get("daily.version.title"),
            FinalAscentText.Format("daily.version.body", Plugin.ModVersion, FinalAscentAllowList.MinVersion ?? "?"),
            startUnranked);
    }

    // The day can be played with Apocalypse on top or without it. Without the
    // window, the day goes on without Apocalypse.
    internal static void AskApocalypse(Action withApocalypse, Action without) =>
        Instance().Open(
            FinalAscentText.Get("daily.apo.title"),
            FinalAscentText.Get("daily.apo.body"),
            withApocalypse, without,
            "daily.apo.with", "tip.daily.apo.with",
            "daily.apo.without", "tip.daily.apo.without",
            fallback: without);

    /// <summary>
    /// Build runs only here, right after the component is created, so a failed lookup is never
    /// tried again and every later request takes the no-window path in Open.
    /// </summary>
    private static FinalAscentModsWindow Instance()
    {
        if (_instance == null)
        {
            GameObject host = new("FA_Mods");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentModsWindow>();
            _instance.Build();
        }
        return _instance;
    }

    private void Open(string title, string body, Action start, Action other = null,
                      string startKey = "daily.mods.start", string startTip = "tip.daily.mods.start",
                      string otherKey = null, string otherTip = null, Action fallback = null)
    {
        // With no window there is nothing to show, so the request is answered at once:
        // AskApocalypse passes without as its fallback, so the day goes on without Apocalypse,
        // while Show and ShowOutdated pass no fallback, so their unranked start runs.
        if (_window == null)
        {
            Action run = fallback ?? start;
            run?.Invoke();
            return;
        }

        _start = start;
        _other = other;
        _goTip = startTip;
        _altTip = otherTip;
        _title.text = title;
        _body.text = body;
        _goLabel.text = FinalAscentText.Get(startKey);

        // With two choices the three buttons are 280 wide at x -320, 0 and 320; otherwise cancel
        // and go are 320 wide at x -190 and 190, the same spots Build gives them.
        bool choice = other != null;
        _alt.gameObject.SetActive(choice);
        if (choice)
        {
            _altLabel.text = FinalAscentText.Get(otherKey);
            FinalAscentUiKit.Place(_cancel.gameObject, -320f, -220f, 280f, 76f);
            FinalAscentUiKit.Place(_alt.gameObject, 0f, -220f, 280f, 76f);
            FinalAscentUiKit.Place(_go.gameObject, 320f, -220f, 280f, 76f);
        }
        else
        {
            FinalAscentUiKit.Place(_cancel.gameObject, -190f, -220f, 320f, 76f);
            FinalAscentUiKit.Place(_go.gameObject, 190f, -220f, 320f, 76f);
        }

        // If the window is already open, only its text and callbacks change, so a second request
        // replaces the first and the earlier actions are never run.
        if (!_window.isOpen)
        {
            FinalAscentUiKit.PutOnTop(_canvas);
            _open?.Invoke(_window, null);
        }
    }

    /// <summary>
    /// The isOpen check keeps a second click, or a close after Open bailed out, from calling Close
    /// on a window that is not open.
    /// </summary>
    private void Close()
    {
        if (_window != null && _window.isOpen)
        {
            _close?.Invoke(_window, null);
        }
    }

    private void Build()
    {
        _open = AccessTools.Method(typeof(MenuWindow), "Open");
        _close = AccessTools.Method(typeof(MenuWindow), "Close");
        // Returning here leaves _window null, and Open checks exactly that.
        if (_open == null || _close == null)
        {
            Plugin.Log.LogWarning($"{Tag} Mods window: MenuWindow.Open/Close not found.");
            return;
        }

        GameObject host = new("FA_ModsCanvas");
        UnityEngine.Object.DontDestroyOnLoad(host);
        _canvas = host.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout numbers are in a 1920×1080 reference space, and a match value of 0.5 scales the
        // canvas by both screen width and height.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        host.AddComponent<GraphicRaycaster>();

        GameObject shade = FinalAscentUiKit.Node("Shade", host.transform);
        FinalAscentUiKit.Stretch(shade, 0f, 0f, 0f, 0f);
        // The shade spans the whole screen and catches raycasts, so clicks cannot reach the UI
        // behind the dialog.
        FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.55f)).raycastTarget = true;
        // Take the game's own fonts before any label is stamped.
        FinalAscentUiKit.SampleScene();

        GameObject pane = FinalAscentUiKit.Node("FA_ModsWindow", shade.transform);
        FinalAscentUiKit.Place(pane, 0f, 0f, 1000f, 610f);
        FinalAscentUiKit.Box(pane, Pane);

        GameObject head = FinalAscentUiKit.Node("Head", pane.transform);
        RectTransform headRect = FinalAscentUiKit.Rect(head);
        headRect.anchorMin = new Vector2(0f, 1f);
        headRect.anchorMax = new Vector2(1f, 1f);
        headRect.pivot = new Vector2(0.5f, 1f);
        headRect.sizeDelta = new Vector2(0f, 70f);
        headRect.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(head, Head);
        // The title text set here is replaced by Open on every request.
        _title = FinalAscentUiKit.Label(head.transform, FinalAscentText.Get("daily.mods.title"), 36f, TextAlignmentOptions.Left, FinalAscentUiKit.Orange);
        FinalAscentUiKit.Stretch(_title.gameObject, 30f, 0f, 30f, 0f);

        _body = FinalAscentUiKit.Label(pane.transform, "", 22f, TextAlignmentOptions.Center, FinalAscentUiKit.ChalkDim);
        FinalAscentUiKit.Place(_body.gameObject, 0f, 40f, 920f, 360f);
        _body.textWrappingMode = TextWrappingModes.Normal;
        // Long issue lists first shrink the font from 22 down to 13, and only then get cut off
        // with an ellipsis.
        _body.overflowMode = TextOverflowModes.Ellipsis;
        _body.enableAutoSizing = true;
        _body.fontSizeMin = 13f;
        _body.fontSizeMax = 22f;

        _go = FinalAscentUiKit.Push(pane.transform, 190f, -220f, 320f, 76f, FinalAscentText.Get("daily.mods.start"), Unranked, Color.white, 30f);
        _goLabel = _go.GetComponentInChildren<TextMeshProUGUI>();
        Fit(_goLabel);
        // Close runs before the stored action. The action may be null, in which case the click
        // just closes the window.
        _go.onClick.AddListener(() => { Close(); _start?.Invoke(); });
        FinalAscentTip.Attach(_go.gameObject, () => FinalAscentTipBox.Lookup(_goTip));

        _alt = FinalAscentUiKit.Push(pane.transform, 0f, -220f, 280f, 76f, "", FinalAscentUiKit.Blue, Color.white, 30f);
        _altLabel = _alt.GetComponentInChildren<TextMeshProUGUI>();
        Fit(_altLabel);
        _alt.onClick.AddListener(() => { Close(); _other?.Invoke(); });
        // The null check falls back to an empty key while no second choice has been set.
        FinalAscentTip.Attach(_alt.gameObject, () => FinalAscentTipBox.Lookup(_altTip ?? ""));
        _alt.gameObject.SetActive(false);

        _cancel = FinalAscentUiKit.Push(pane.transform, -190f, -220f, 320f, 76f, FinalAscentText.Get("button.cancel"), Knob, FinalAscentUiKit.Chalk, 34f);
        _cancel.onClick.AddListener(Close);
        FinalAscentTip.Attach(_cancel.gameObject, "tip.daily.mods.cancel");

        // The window component is added last, so it exists only when every step above has
        // finished.
        _window = shade.AddComponent<FinalAscentOnlineMenu>();
    }

    // Button labels keep the size the game gives them, and shorten only when the
    // translated text is too wide to fit beside the other choices.
    private static void Fit(TextMeshProUGUI label)
    {
        if (label == null)
        {
            return;
        }

        // Leaves 12 units of padding on each side so the shrunk text stays inside the button.
        FinalAscentUiKit.Stretch(label.gameObject, 12f, 0f, 12f, 0f);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.enableAutoSizing = true;
        // The font size the button was created with becomes the upper limit, so a label made at 30
        // can shrink to anywhere between 16 and 30.
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = 16f;
    }
}
