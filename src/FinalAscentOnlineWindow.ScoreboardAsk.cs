/*
 * Asks the player, from the main menu, whether to turn on online scores and whether to appear on
 * the scoreboard, then stores the answer. A Harmony postfix on MainMenu.Start calls AskOnce, which
 * opens the window only while no answer has been saved or postponed; Show opens it
 * unconditionally. The window is built once on a scene-persistent canvas. Each Open copies the
 * stored choices into the two tick boxes and relabels the secondary button. Save passes both boxes
 * to FinalAscentScoreboard.Decide, Later postpones only an unanswered question, and both close the
 * window through the reflected MenuWindow Close.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using Steamworks;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using GameObject = UnityEngine.GameObject;

namespace TrueFinalAscent
{
    /// <summary>Menu window that shows the cursor and blocks player input while open,
    /// and stays open on a UI cancel or a pause.</summary>
    internal sealed class FinalAscentOnlineMenu : MenuWindow
    {
        /// <summary>
        /// With openOnStart false the menu stays shut until the owning window invokes Open, and
        /// with selectOnOpen false no control is focused when it appears.
        /// </summary>
        public override bool openOnStart        => false;
        public override bool showCursorWhileOpen => true;
        public override bool blocksPlayerInput   => true;
        public override bool closeOnUICancel     => false;
        public override bool closeOnPause        => false;
        public override bool selectOnOpen        => false;
    }

    /// <summary>The online-scoreboard switch, put to the player once from the main menu.</summary>
    internal sealed class FinalAscentOnlineWindow : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        private static FinalAscentOnlineWindow? _instance;

        private Canvas?               _canvas;
        private FinalAscentOnlineMenu? _window;
        private MethodInfo?           _open;
        private MethodInfo?           _close;
        private Toggle?               _online;
        private Toggle?               _board;
        private TextMeshProUGUI?      _laterLabel;

        private static readonly Color Pane = new(0.086f, 0.086f, 0.098f, 0.98f);
        private static readonly Color Head = new(0.13f, 0.13f, 0.148f, 1f);
        private static readonly Color Knob = new(0.2f, 0.2f, 0.23f, 1f);

        private static readonly Color BoxFace  = new(0.17f, 0.17f, 0.2f, 1f);
        private static readonly Color BoxEdge  = new(1f, 1f, 1f, 0.22f);
        private static readonly Color TickInk  = new(0.55f, 1f, 0.55f, 1f);

        /// <summary>Called from the main-menu hook: put the question only when the player
        /// has neither answered nor postponed it.</summary>
        internal static void AskOnce()
        {
            // Online is a nullable flag where null means never answered, so a stored yes or no
            // suppresses the question just as a postponement does.
            if (FinalAscentScoreboard.Online == null && !FinalAscentScoreboard.Later)
                Show();
        }

        /// <summary>
        /// Unlike AskOnce, this opens whatever has been answered, which lets an earlier choice be
        /// changed.
        /// </summary>
        internal static void Show()
        {
            if (_instance == null)
            {
                var root = new GameObject("FA_Online");
                UnityEngine.Object.DontDestroyOnLoad(root);
                _instance = root.AddComponent<FinalAscentOnlineWindow>();
                _instance.Build();
            }
            _instance.Open();
        }

        private void Open()
        {
            // There is nothing to show when Build failed to find MenuWindow's Open and Close.
            if (_window == null) return;
            // The boxes are set from stored state on every opening, so edits left unsaved by an
            // earlier cancel are discarded; only a stored true ticks a box.
            FinalAscentUiKit.SetCheck(_online!, FinalAscentScoreboard.Online == true);
            FinalAscentUiKit.SetCheck(_board!, FinalAscentScoreboard.Joined == true);
            Revive();
            // This runs after the boxes are set, so the board option is enabled or dimmed to match
            // the online box.
            Usable(_online!.isOn);
            // Before any answer the left button postpones; once an answer exists it only cancels,
            // which matches what Later does.
            _laterLabel!.text = FinalAscentText.Get(FinalAscentScoreboard.Online == null ? "online.later" : "button.cancel");
            if (_window.isOpen) return;
            FinalAscentUiKit.PutOnTop(_canvas);
            _open?.Invoke(_window, null);
        }

        // Texts whose shared material went missing get their font's material back.
        private void Revive()
        {
            if (_canvas == null) return;
            // The true argument includes inactive children, so hidden labels are repaired too.
            foreach (var text in _canvas.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (text.font != null && text.fontSharedMaterial == null)
                    text.fontSharedMaterial = text.font.material;
        }

        private void Close()
        {
            if (_window != null && _window.isOpen)
                _close?.Invoke(_window, null);
        }

        private void Save()
        {
            // The board choice only counts when online is on: with online off and board ticked,
            // the call saves false, false.
            FinalAscentScoreboard.Decide(_online!.isOn, _online.isOn && _board!.isOn);
            Close();
        }

        private void Later()
        {
            // An existing answer is left untouched, so Later acts as a plain cancel once the
            // question has been answered.
            if (FinalAscentScoreboard.Online == null)
                FinalAscentScoreboard.Postpone();
            Close();
        }

        private void Build()
        {
            _open  = AccessTools.Method(typeof(MenuWindow), "Open");
            _close = AccessTools.Method(typeof(MenuWindow), "Close");
            if (_open == null || _close == null)
            {
                Plugin.Log.LogWarning(Tag + " Online window: MenuWindow.Open/Close not found.");
                return;
            }

            // Half sizes: the pane is 1000 by 700 reference units, with its edges at y 350 and
            // -350.
            const float hw = 500f, hh = 350f;

            var root = new GameObject("FA_OnlineCanvas");
            UnityEngine.Object.DontDestroyOnLoad(root);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight  = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            var shade = FinalAscentUiKit.Node("Shade", root.transform);
            FinalAscentUiKit.Stretch(shade, 0f, 0f, 0f, 0f);
            // The raycast target on the dim layer catches clicks meant for anything behind the
            // window.
            FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.55f)).raycastTarget = true;
            FinalAscentUiKit.SampleScene();

            var pane = FinalAscentUiKit.Node("FA_OnlineWindow", shade.transform);
            FinalAscentUiKit.Place(pane, 0f, 0f, hw * 2f, hh * 2f);
            FinalAscentUiKit.Box(pane, Pane);

            var head = FinalAscentUiKit.Node("Head", pane.transform);
            var headRect = FinalAscentUiKit.Rect(head);
            headRect.anchorMin        = new Vector2(0f, 1f);
            headRect.anchorMax        = new Vector2(1f, 1f);
            headRect.pivot            = new Vector2(0.5f, 1f);
            headRect.sizeDelta        = new Vector2(0f, 70f);
            headRect.anchoredPosition = Vector2.zero;
            FinalAscentUiKit.Box(head, Head);
            FinalAscentUiKit.Stretch(FinalAscentUiKit.Label(head.transform, FinalAscentText.Get("online.title"), 36f,
                TextAlignmentOptions.Left, FinalAscentUiKit.Orange).gameObject, 30f, 0f, 30f, 0f);

            var body = FinalAscentUiKit.Label(pane.transform, FinalAscentText.Get("online.body"), 23f,
                TextAlignmentOptions.Center, FinalAscentUiKit.Chalk);
            FinalAscentUiKit.Place(body.gameObject, 0f, 195f, 920f, 150f);
            body.textWrappingMode = TextWrappingModes.Normal;

            // The button shows the configured scoreboard location in a short form and opens its
            // board page when clicked.
            var site = FinalAscentUiKit.Push(pane.transform, 0f, 78f, 620f, 76f, Address(),
                Knob, FinalAscentUiKit.Orange, 40f);
            site.onClick.AddListener(OpenSite);
            FinalAscentTip.Attach(site.gameObject, "tip.online.site");

            var note = FinalAscentUiKit.Label(pane.transform, FinalAscentText.Get("online.note"), 18f,
                TextAlignmentOptions.Center, FinalAscentUiKit.ChalkDim);
            FinalAscentUiKit.Place(note.gameObject, 0f, -12f, 900f, 92f);
            note.textWrappingMode = TextWrappingModes.Normal;

            _online = Tickbox(pane.transform, -95f, FinalAscentText.Get("online.enable"));
            FinalAscentTip.Attach(_online.gameObject, "tip.online.enable");
            // Unticking online also clears the board box before dimming it, so the board box never
            // shows ticked while it cannot be used.
            _online.onValueChanged.AddListener(on =>
            {
                if (!on) FinalAscentUiKit.SetCheck(_board!, false);
                Usable(on);
            });
            _board = Tickbox(pane.transform, -157f, FinalAscentText.Get("online.board"));
            FinalAscentTip.Attach(_board.gameObject, "tip.online.board");

            var save = FinalAscentUiKit.Push(pane.transform, 190f, -265f, 320f, 76f,
                FinalAscentText.Get("online.save"), FinalAscentUiKit.Blue, Color.white, 34f);
            save.onClick.AddListener(Save);
            FinalAscentTip.Attach(save.gameObject, "tip.online.save");

            var cancel = FinalAscentUiKit.Push(pane.transform, -190f, -265f, 320f, 76f,
                FinalAscentText.Get("online.later"), Knob, FinalAscentUiKit.Chalk, 34f);
            // The label is kept so Open can swap the caption between postpone and cancel.
            _laterLabel = cancel.GetComponentInChildren<TextMeshProUGUI>();
            cancel.onClick.AddListener(Later);
            FinalAscentTip.Attach(cancel.gameObject, "tip.online.later");

            // This is added last, so a non-null _window means the whole layout exists.
            _window = shade.AddComponent<FinalAscentOnlineMenu>();
        }

        private static string Address()
        {
            // Whitespace and trailing slashes are trimmed first, and a missing setting becomes an
            // empty string.
            string raw = (Plugin.ScoreboardUrl?.Value ?? "").Trim().TrimEnd('/');
            // Text that does not parse as an absolute URI is shown as trimmed.
            if (!System.Uri.TryCreate(raw, System.UriKind.Absolute, out var address))
                return raw;
            // Authority plus path drops the scheme, query and fragment and keeps the host and any
            // non-default port; the path's trailing slash is trimmed again.
            return address.Authority + address.AbsolutePath.TrimEnd('/');
        }

        private static void OpenSite()
        {
            // Nothing opens unless FinalAscentScoreboard.SafeBase is true, and the page opened is
            // the trimmed setting plus /board.
            if (FinalAscentScoreboard.SafeBase)
                Application.OpenURL((Plugin.ScoreboardUrl?.Value ?? "").Trim().TrimEnd('/') + "/board");
        }

        /// <summary>A switch drawn as a box with its check inside and the caption beside it.</summary>
        private static Toggle Tickbox(Transform parent, float y, string caption)
        {
            // The kit builds the toggle, and the rest of this method only recolours it.
            var toggle = FinalAscentUiKit.Check(parent, 0f, y, 700f, 50f, caption, 28f, FinalAscentUiKit.Chalk);
            var bar = toggle.targetGraphic as UnityEngine.UI.Image;
            // If the target graphic is not an Image, the kit's own colours are kept.
            if (bar != null)
            {
                bar.color = BoxFace;
                // Children are matched by object name: Edge gets the border colour, Mark, Short
                // and Long get the tick colour, and any other child keeps its colour.
                foreach (var image in bar.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                    if (image.gameObject.name == "Edge")      image.color = BoxEdge;
                    else if (image.gameObject.name == "Mark"
                          || image.gameObject.name == "Short"
                          || image.gameObject.name == "Long") image.color = TickInk;
            }
            return toggle;
        }

        private void Usable(bool on)
        {
            // Besides blocking clicks, every label under the board box, hidden ones included, is
            // set to 40 percent opacity when off and full opacity when on.
            _board!.interactable = on;
            foreach (var text in _board!.GetComponentsInChildren<TextMeshProUGUI>(true))
                text.alpha = on ? 1f : 0.4f;
        }
    }

    /// <summary>Ask about the online scoreboard when the main menu starts.</summary>
    [HarmonyPatch(typeof(MainMenu), "Start")]
    internal static class FinalAscentOnlineAsk
    {
        /// <summary>
        /// This runs after each MainMenu.Start, and AskOnce decides whether the question still
        /// needs asking.
        /// </summary>
        private static void Postfix() => FinalAscentOnlineWindow.AskOnce();
    }
}
