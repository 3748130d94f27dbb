/*
 * A one-time prompt on the main menu that asks whether to go online and whether to join the
 * scoreboard, and which can be opened again later. The Harmony postfix on MainMenu.Start calls
 * AskOnce, which does nothing once the player has chosen or put the choice off. Show builds a
 * canvas that survives scene loads on first use, and opens a FinalAscentOnlineMenu through
 * reflected MenuWindow.Open and Close, the same way the mods window does. Open syncs both
 * tickboxes with the stored scoreboard state, puts back font materials that were lost, greys out
 * the board tickbox while online is off, and renames the left button once a choice exists. Save
 * stores both choices, and the board choice counts only with online on. Later puts off the
 * question only while nothing has been decided.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using PEAKLib.Core;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

// The menu window the mod's own dialogs open through: it shows the cursor,
// blocks player input, and is not closed by cancel or pause.
internal sealed class FinalAscentOnlineMenu: MenuWindow
{
    /// <summary>
    /// Not opened by itself, so it appears only when Open is called through reflection.
    /// </summary>
    public override bool openOnStart => false;
    public override bool showCursorWhileOpen => true;
    public override bool blocksPlayerInput => true;
    // Escape is not an answer.
    public override bool closeOnUICancel => false;
    /// <summary>
    /// Pausing leaves it open too, and opening it does not move the selection.
    /// </summary>
    public override bool closeOnPause => false;
    public override bool selectOnOpen => false;
}

internal sealed class FinalAscentOnlineWindow: MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    private static FinalAscentOnlineWindow _instance;

    private Canvas _canvas;
    private FinalAscentOnlineMenu _window;
    private MethodInfo _open, _close;
    private Toggle _online, _board;
    private TextMeshProUGUI _laterLabel;

    private static readonly Color Pane = new(0.086f, 0.086f, 0.098f, 0.98f);
    private static readonly Color Head = new(0.130f, 0.130f, 0.148f, 1f);
    private static readonly Color Knob = new(0.200f, 0.200f, 0.230f, 1f);
    private static readonly Color BoxFace = new(0.170f, 0.170f, 0.200f, 1f);
    private static readonly Color BoxEdge = new(1f, 1f, 1f, 0.22f);
    private static readonly Color TickInk = new(0.55f, 1f, 0.55f, 1f);

    /// <summary>
    /// Online having any value counts as answered; Later is true after the question was put off.
    /// </summary>
    internal static void AskOnce()
    {
        if (FinalAscentScoreboard.Online.HasValue || FinalAscentScoreboard.Later)
        {
            return;
        }

        Show();
    }

    // Callable at any time; the window is built on first use.
    internal static void Show()
    {
        // A failed Build is not tried again, and every later Open then returns early.
        if (_instance == null)
        {
            GameObject host = new("FA_Online");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentOnlineWindow>();
            _instance.Build();
        }

        _instance.Open();
    }

    private void Open()
    {
        // Without a window this prompt is silently skipped, since unlike the mods window it has no
        // action to fall back on.
        if (_window == null)
        {
            return;
        }

        // Online and Joined are nullable, so an unanswered value, compared with true, shows as
        // unticked.
        FinalAscentUiKit.SetCheck(_online, FinalAscentScoreboard.Online == true);
        FinalAscentUiKit.SetCheck(_board, FinalAscentScoreboard.Joined == true);
        Revive();
        // Sets whether the board tickbox can be used from the restored online tick.
        Usable(_online.isOn);
        // The left button reads Cancel once a choice exists, which matches Later, because Later
        // then only closes the window.
        _laterLabel.text = FinalAscentText.Get(FinalAscentScoreboard.Online.HasValue ? "button.cancel" : "online.later");

        if (!_window.isOpen)
        {
            FinalAscentUiKit.PutOnTop(_canvas);
            _open?.Invoke(_window, null);
        }
    }

    // Labels that have a font but lost its material get the font's own back.
    private void Revive()
    {
        if (_canvas == null)
        {
            return;
        }

        // Passing true also reaches labels on inactive objects.
        foreach (TextMeshProUGUI text in _canvas.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (text.font != null && text.fontSharedMaterial == null)
            {
                text.fontSharedMaterial = text.font.material;
            }
        }
    }

    private void Close()
    {
        if (_window != null && _window.isOpen)
        {
            _close?.Invoke(_window, null);
        }
    }

    private void Save()
    {
        // Board is saved as online && board, so joining the board can never be stored with online
        // off.
        FinalAscentScoreboard.Decide(_online.isOn, _online.isOn && _board.isOn);
        Close();
    }

    private void Later()
    {
        // Putting the question off applies only while nothing was decided, so Later never
        // overwrites a saved answer.
        if (!FinalAscentScoreboard.Online.HasValue)
        {
            FinalAscentScoreboard.Postpone();
        }

        Close();
    }

    private void Build()
    {
        _open = AccessTools.Method(typeof(MenuWindow), "Open");
        _close = AccessTools.Method(typeof(MenuWindow), "Close");
        // Returning here leaves _window null, and Open checks for that.
        if (_open == null || _close == null)
        {
            Plugin.Log.LogWarning($"{Tag} Online window: MenuWindow.Open/Close not found.");
            return;
        }

        GameObject host = new("FA_OnlineCanvas");
        UnityEngine.Object.DontDestroyOnLoad(host);
        _canvas = host.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        host.AddComponent<GraphicRaycaster>();

        GameObject shade = FinalAscentUiKit.Node("Shade", host.transform);
        FinalAscentUiKit.Stretch(shade, 0f, 0f, 0f, 0f);
        FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.55f)).raycastTarget = true;
        // Take the game's own fonts before any label is stamped.
        FinalAscentUiKit.SampleScene();

        GameObject pane = FinalAscentUiKit.Node("FA_OnlineWindow", shade.transform);
        FinalAscentUiKit.Place(pane, 0f, 0f, 1000f, 700f);
        FinalAscentUiKit.Box(pane, Pane);

        GameObject head = FinalAscentUiKit.Node("Head", pane.transform);
        RectTransform headRect = FinalAscentUiKit.Rect(head);
        headRect.anchorMin = new Vector2(0f, 1f);
        headRect.anchorMax = new Vector2(1f, 1f);
        headRect.pivot = new Vector2(0.5f, 1f);
        headRect.sizeDelta = new Vector2(0f, 70f);
        headRect.anchoredPosition = Vector2.zero;
        FinalAscentUiKit.Box(head, Head);
        TextMeshProUGUI title = FinalAscentUiKit.Label(head.transform, FinalAscentText.Get("online.title"), 36f, TextAlignmentOptions.Left, FinalAscentUiKit.Orange);
        FinalAscentUiKit.Stretch(title.gameObject, 30f, 0f, 30f, 0f);

        TextMeshProUGUI body = FinalAscentUiKit.Label(pane.transform, FinalAscentText.Get("online.body"), 23f, TextAlignmentOptions.Center, FinalAscentUiKit.Chalk);
        FinalAscentUiKit.Place(body.gameObject, 0f, 195f, 920f, 150f);
        body.textWrappingMode = TextWrappingModes.Normal;

        // The board's address; clicking it opens the board in the browser.
        Button site = FinalAscentUiKit.Push(pane.transform, 0f, 78f, 620f, 76f, Address(), Knob, FinalAscentUiKit.Orange, 40f);
        // OpenSite does nothing unless the scoreboard reports a usable base address.
        site.onClick.AddListener(OpenSite);
        FinalAscentTip.Attach(site.gameObject, "tip.online.site");

        TextMeshProUGUI note = FinalAscentUiKit.Label(pane.transform, FinalAscentText.Get("online.note"), 18f, TextAlignmentOptions.Center, FinalAscentUiKit.ChalkDim);
        FinalAscentUiKit.Place(note.gameObject, 0f, -12f, 900f, 92f);
        note.textWrappingMode = TextWrappingModes.Normal;

        _online = Tickbox(pane.transform, -95f, FinalAscentText.Get("online.enable"));
        FinalAscentTip.Attach(_online.gameObject, "tip.online.enable");
        // Unticking online clears and disables the board tickbox; ticking it again enables the
        // board tickbox but leaves it unticked.
        _online.onValueChanged.AddListener(on =>
        {
            if (!on)
            {
                // Joining the board needs online, so clear it.
                FinalAscentUiKit.SetCheck(_board, false);
            }
            Usable(on);
        });

        _board = Tickbox(pane.transform, -157f, FinalAscentText.Get("online.board"));
        FinalAscentTip.Attach(_board.gameObject, "tip.online.board");

        // Save and later sit at x 190 and -190, with the same size as the two-button layout in the
        // mods window.
        Button save = FinalAscentUiKit.Push(pane.transform, 190f, -265f, 320f, 76f, FinalAscentText.Get("online.save"), FinalAscentUiKit.Blue, Color.white, 34f);
        save.onClick.AddListener(Save);
        FinalAscentTip.Attach(save.gameObject, "tip.online.save");

        Button later = FinalAscentUiKit.Push(pane.transform, -190f, -265f, 320f, 76f, FinalAscentText.Get("online.later"), Knob, FinalAscentUiKit.Chalk, 34f);
        _laterLabel = later.GetComponentInChildren<TextMeshProUGUI>();
        later.onClick.AddListener(Later);
        FinalAscentTip.Attach(later.gameObject, "tip.online.later");

        // Added last, so a window exists only when the build finished.
        _window = shade.AddComponent<FinalAscentOnlineMenu>();
    }

    private static string Address()
    {
        // Surrounding spaces and trailing slashes are removed. A value that parses as an absolute
        // URI is shown as authority plus path, without the scheme and with no trailing slash, and
        // any other value is shown trimmed as it is.
        string raw = (Plugin.ScoreboardUrl?.Value ?? "").Trim().TrimEnd('/');
        return Uri.TryCreate(raw, UriKind.Absolute, out Uri uri) ? uri.Authority + uri.AbsolutePath.TrimEnd('/') : raw;
    }

    private static void OpenSite()
    {
        if (FinalAscentScoreboard.SafeBase)
        {
            // Trimmed the same way as in Address, so "/board" is joined to the address with
            // exactly one slash.
            Application.OpenURL($"{(Plugin.ScoreboardUrl?.Value ?? "").Trim().TrimEnd('/')}/board");
        }
    }

    // A bordered tickbox in the menu's own dark slate.
    private static Toggle Tickbox(Transform parent, float y, string caption)
    {
        Toggle toggle = FinalAscentUiKit.Check(parent, 0f, y, 700f, 50f, caption, 28f, FinalAscentUiKit.Chalk);
        // Recolors only when the toggle's target graphic is an Image; otherwise the toggle keeps
        // the colors Check gave it.
        if (toggle.targetGraphic is Image face)
        {
            face.color = BoxFace;
            foreach (Image child in face.GetComponentsInChildren<Image>(true))
            {
                // Child images are matched by their object names: Edge gets the faint border
                // color, Mark, Short and Long get the green tick color, and any other child keeps
                // its color.
                switch (child.gameObject.name)
                {
                    case "Edge":
                        child.color = BoxEdge;
                        break;
                    case "Mark" or "Short" or "Long":
                        child.color = TickInk;
                        break;
                }
            }
        }
        return toggle;
    }

    private void Usable(bool on)
    {
        // While online is off, the board tickbox cannot be clicked and its captions fade to 40%
        // opacity.
        _board.interactable = on;
        foreach (TextMeshProUGUI text in _board.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            text.alpha = on ? 1f : 0.4f;
        }
    }
}

// Asks on the main menu, unless already answered or put off.
[HarmonyPatch(typeof(MainMenu), "Start")]
internal static class FinalAscentOnlineAsk
{
    /// <summary>
    /// Runs after every MainMenu.Start, and AskOnce decides whether to show anything.
    /// </summary>
    private static void Postfix() => FinalAscentOnlineWindow.AskOnce();
}
