/*
 * Shows a modal warning before a daily run when the mod list or version check fails, and lets the
 * player either start the run unranked or back out. Show and ShowOutdated fill in localized title
 * and body text and pass a start callback to one lazily built, scene-persistent instance. Build
 * creates an overlay canvas, a dimming shade and a pane, then hangs a FinalAscentOnlineMenu on the
 * shade. Open and Close drive that menu through MenuWindow's Open and Close, which are found by
 * reflection. The start button closes the window first and then runs the callback that Open stored
 * last.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>Warning before a daily run when the installed mods or this mod's version
    /// do not fit the allowed list; the player may start unranked or cancel. Opening
    /// goes through MenuWindow.Open.</summary>
    internal sealed class FinalAscentModsWindow : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        private static FinalAscentModsWindow? _instance;

        private Canvas?               _canvas;
        private FinalAscentOnlineMenu? _window;
        private MethodInfo?           _open;
        private MethodInfo?           _close;
        private TextMeshProUGUI?      _titleLabel;
        private TextMeshProUGUI?      _bodyLabel;
        private Action?               _start;

        private static readonly Color Pane      = new(0.086f, 0.086f, 0.098f, 0.98f);
        private static readonly Color Head      = new(0.13f, 0.13f, 0.148f, 1f);
        private static readonly Color Knob      = new(0.2f, 0.2f, 0.23f, 1f);
        internal static readonly Color Unranked = new(0.78f, 0.2f, 0.2f, 1f);

        /// <summary>Listed mods the mod does not know about, before a game starts. The start button runs it unranked.</summary>
        internal static void Show(List<string> issues, Action startUnranked)
        {
            // The issues are joined one per line into the body's format argument, so an empty list
            // gives an empty argument.
            Instance().Open(FinalAscentText.Get("daily.mods.title"),
                FinalAscentText.Format("daily.mods.body", string.Join("\n", issues)), startUnranked);
        }

        /// <summary>The installed build is older than the one the allowed-mods list asks for.</summary>
        internal static void ShowOutdated(Action startUnranked)
        {
            // A null MinVersion is shown as a question mark.
            Instance().Open(FinalAscentText.Get("daily.version.title"),
                FinalAscentText.Format("daily.version.body",
                    "3.0.4", FinalAscentAllowList.MinVersion ?? "?"), startUnranked);
        }

        /// <summary>
        /// Creates the object and builds its UI on first use only, and DontDestroyOnLoad keeps both
        /// across scene loads.
        /// </summary>
        private static FinalAscentModsWindow Instance()
        {
            if (_instance == null)
            {
                var root = new GameObject("FA_Mods");
                UnityEngine.Object.DontDestroyOnLoad(root);
                _instance = root.AddComponent<FinalAscentModsWindow>();
                _instance.Build();
            }
            return _instance;
        }

        private void Open(string title, string body, Action startUnranked)
        {
            // A null _window means Build gave up because the reflected methods were missing, so
            // the warning is skipped and the run starts unranked at once.
            if (_window == null)
            {
                if (startUnranked != null) startUnranked();
                return;
            }
            // The callback and texts are replaced even when the window is already open, so a
            // second call shows its own message and its start action is the one that runs.
            _start = startUnranked;
            _titleLabel!.text = title;
            _bodyLabel!.text = body;
            if (_window.isOpen)
                return;
            FinalAscentUiKit.PutOnTop(_canvas);
            _open?.Invoke(_window, null);
        }

        private void Close()
        {
            // The isOpen guard means a second cancel, or a click after closing, does not call
            // Close again.
            if (_window != null && _window.isOpen)
                _close?.Invoke(_window, null);
        }

        private void Build()
        {
            _open  = AccessTools.Method(typeof(MenuWindow), "Open");
            _close = AccessTools.Method(typeof(MenuWindow), "Close");
            // Without both methods no UI is built and _window stays null, which Open treats as a
            // signal to start straight away.
            if (_open == null || _close == null)
            {
                Plugin.Log.LogWarning(Tag + " Mods window: MenuWindow.Open/Close not found.");
                return;
            }

            // Half sizes: the pane is 1000 by 610 reference units, so its bottom edge sits at y
            // -305.
            const float hw = 500f, hh = 305f;

            var root = new GameObject("FA_ModsCanvas");
            UnityEngine.Object.DontDestroyOnLoad(root);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight  = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            // Full-screen block: every control under it is dead while the menu is up.
            var shade = FinalAscentUiKit.Node("Shade", root.transform);
            FinalAscentUiKit.Stretch(shade, 0f, 0f, 0f, 0f);
            var dim = FinalAscentUiKit.Box(shade, new Color(0f, 0f, 0f, 0.55f));
            dim.raycastTarget = true;
            FinalAscentUiKit.SampleScene();

            var pane = FinalAscentUiKit.Node("FA_ModsWindow", shade.transform);
            FinalAscentUiKit.Place(pane, 0f, 0f, hw * 2f, hh * 2f);
            FinalAscentUiKit.Box(pane, Pane);

            var head = FinalAscentUiKit.Node("Head", pane.transform);
            var headRect = FinalAscentUiKit.Rect(head);
            // The bar is anchored to the pane's top edge across its full width with a top pivot,
            // so a zero position puts the 70-unit bar flush with the top.
            headRect.anchorMin        = new Vector2(0f, 1f);
            headRect.anchorMax        = new Vector2(1f, 1f);
            headRect.pivot            = new Vector2(0.5f, 1f);
            headRect.sizeDelta        = new Vector2(0f, 70f);
            headRect.anchoredPosition = Vector2.zero;
            FinalAscentUiKit.Box(head, Head);
            _titleLabel = FinalAscentUiKit.Label(head.transform, FinalAscentText.Get("daily.mods.title"), 36f,
                TextAlignmentOptions.Left, FinalAscentUiKit.Orange);
            FinalAscentUiKit.Stretch(_titleLabel.gameObject, 30f, 0f, 30f, 0f);

            _bodyLabel = FinalAscentUiKit.Label(pane.transform, "", 22f,
                TextAlignmentOptions.Center, FinalAscentUiKit.ChalkDim);
            FinalAscentUiKit.Place(_bodyLabel.gameObject, 0f, 40f, 920f, 360f);
            _bodyLabel.textWrappingMode = TextWrappingModes.Normal;
            _bodyLabel.overflowMode     = TextOverflowModes.Ellipsis;
            // A long issues list first shrinks the text from 22 down to 13 points, and only then
            // is it cut off with an ellipsis inside the 920 by 360 box.
            _bodyLabel.enableAutoSizing = true;
            _bodyLabel.fontSizeMin      = 13f;
            _bodyLabel.fontSizeMax      = 22f;

            // Start sits on the right and cancel on the left, each 190 units off centre; at y -220
            // with height 76 their bottoms reach -258, inside the pane's -305 edge.
            var action = FinalAscentUiKit.Push(pane.transform, 190f, -220f, 320f, 76f,
                FinalAscentText.Get("daily.mods.start"), Unranked, Color.white, 30f);
            // Closing comes before the callback, so the window is already shut when the unranked
            // run starts.
            action.onClick.AddListener(() => { Close(); _start?.Invoke(); });
            FinalAscentTip.Attach(action.gameObject, "tip.daily.mods.start");

            var cancel = FinalAscentUiKit.Push(pane.transform, -190f, -220f, 320f, 76f,
                FinalAscentText.Get("button.cancel"), Knob, FinalAscentUiKit.Chalk, 34f);
            cancel.onClick.AddListener(Close);
            FinalAscentTip.Attach(cancel.gameObject, "tip.daily.mods.cancel");

            // This is added last, so a non-null _window tells Open that the whole layout exists.
            _window = shade.AddComponent<FinalAscentOnlineMenu>();
        }
    }
}
