/*
 * Shows a fading on-screen prompt whenever FinalAscentSizeFlutter offers its move to the local
 * character. Install creates one persistent holder object. Its Update polls the offer every frame
 * and eases a fade value. On the first frame the prompt must appear, it builds the prompt under
 * the game's HUD canvas. The prompt shows the space key's input sprite (or localized key text)
 * followed by the localized flutter label, and its colour shows whether the flutter is currently
 * on.
 */
using System;
using TMPro;
using UnityEngine;

namespace TrueFinalAscent
{
    [DefaultExecutionOrder(500)]
    internal sealed class FinalAscentFlutterHint : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const float PromptUp = 54f;
        private static FinalAscentFlutterHint _instance;
        private GameObject _hud;
        private TextMeshProUGUI _prompt;
        private CanvasGroup _group;
        /// <summary>
        /// Fade level from 0 (hidden) to 1 (fully shown), also used directly as the group alpha.
        /// </summary>
        private float _lift;

        internal static void Install()
        {
            // Only one holder is ever created, and DontDestroyOnLoad keeps it alive across scene
            // loads.
            if (_instance != null)
            {
                return;
            }
            GameObject holder = new GameObject("FA_FlutterHint");
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<FinalAscentFlutterHint>();
        }

        private void Update()
        {
            bool offered = FinalAscentSizeFlutter.Offer(Character.localCharacter);
            // Moves at 4 per second, so a full fade in or out takes a quarter second; at 60 fps
            // each frame changes it by about 0.067.
            _lift = Mathf.MoveTowards(_lift, offered ? 1f : 0f, Time.deltaTime * 4f);
            // Below the threshold the HUD is switched off instead of drawn at near-zero alpha; it
            // is not destroyed, so it is reused when the offer returns.
            if (_lift <= 0.001f)
            {
                if (_hud != null && _hud.activeSelf)
                {
                    _hud.SetActive(false);
                }
                return;
            }
            // If the HUD canvas does not exist yet, Build returns false and the next frame tries
            // again.
            if (_hud == null && !Build())
            {
                return;
            }
            _hud.SetActive(true);
            _group.alpha = _lift;
            // Full chalk colour while the flutter is on, otherwise the dim chalk tint at 75%
            // alpha, further multiplied by the group fade.
            _prompt.color = FinalAscentSizeFlutter.On ? FinalAscentUiKit.Chalk : new Color(FinalAscentUiKit.ChalkDim.r, FinalAscentUiKit.ChalkDim.g, FinalAscentUiKit.ChalkDim.b, 0.75f);
        }

        private bool Build()
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null || gui.hudCanvas == null)
            {
                return false;
            }
            // The root stretches over the whole canvas so the prompt's anchors refer to the full
            // screen; its CanvasGroup fades everything at once and never blocks clicks.
            _hud = FinalAscentUiKit.Node("FA_Flutter", gui.hudCanvas.transform);
            RectTransform full = FinalAscentUiKit.Rect(_hud);
            full.anchorMin = Vector2.zero;
            full.anchorMax = Vector2.one;
            full.offsetMin = Vector2.zero;
            full.offsetMax = Vector2.zero;
            _group = _hud.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            GameObject node = FinalAscentUiKit.Node("Prompt", _hud.transform);
            TextMeshProUGUI text = node.AddComponent<TextMeshProUGUI>();
            // Copies the game's interact prompt font and material when available so the hint
            // matches it.
            TextMeshProUGUI game = gui.interactPromptText;
            if (game != null)
            {
                text.font = game.font;
                text.fontSharedMaterial = game.fontSharedMaterial;
            }
            // Errors while reading the input sprite singleton are ignored; the check below then
            // uses the game prompt's sprite asset.
            try
            {
                InputSpriteData sprites = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
                if (sprites != null && sprites.keyboardSprites != null)
                {
                    text.spriteAsset = sprites.keyboardSprites;
                }
            }
            catch (Exception)
            {
            }
            if (text.spriteAsset == null && game != null)
            {
                text.spriteAsset = game.spriteAsset;
            }
            else if (FinalAscentUiKit.Font != null)
            {
                text.font = FinalAscentUiKit.Font;
                text.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
            }
            text.fontSize = 26f;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.text = Icon() + " " + FinalAscentText.Get("size.flutter");
            _prompt = text;
            RectTransform place = FinalAscentUiKit.Rect(node);
            // Anchored and pivoted at bottom centre: a 520×34 box whose bottom edge sits PromptUp
            // (54) units above the screen bottom.
            place.anchorMin = new Vector2(0.5f, 0f);
            place.anchorMax = new Vector2(0.5f, 0f);
            place.pivot = new Vector2(0.5f, 0f);
            place.sizeDelta = new Vector2(520f, 34f);
            place.anchoredPosition = new Vector2(0f, PromptUp);
            return true;
        }

        /// <summary>
        /// Resolves the keyboard space binding to a rich-text sprite tag; if the lookup throws or
        /// yields nothing, the localized 'key.space' text is used, and only a thrown exception is
        /// logged.
        /// </summary>
        private static string Icon()
        {
            try
            {
                InputSpriteData sprites = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
                if (sprites != null)
                {
                    string tag = sprites.GetSpriteTagFromInputPathKeyboard("<Keyboard>/space");
                    if (!string.IsNullOrEmpty(tag))
                    {
                        return tag;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Flutter: could not fetch the key icon (" + e.Message + ").");
            }
            return FinalAscentText.Get("key.space");
        }
    }
}
