/*
 * Shows a kick prompt on the HUD while the local character can kick a Deep Freeze ice block, and
 * patches two game methods so local kicks and pass-outs reach the Deep Freeze props and statue.
 * Tick reruns its eligibility check at most every LookEvery seconds and caches the result in _show
 * and the key label in _key, but shows or hides the HUD on every call. The HUD object is built on
 * first need under the game's HUD canvas and afterwards only toggled. The kick patch waits the
 * kick delay in a coroutine before reporting, and the faint patch uses a prefix snapshot so only a
 * fresh pass-out is reported.
 */
using Photon.Pun;
using TMPro;
using Zorro.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent
{
    /// <summary>
    /// "[F] Kick" prompt shown while looking at a Deep Freeze ice block that can be kicked.
    /// Built once on demand under the HUD canvas, then only toggled.
    /// </summary>
    internal static class FinalAscentDeepFreezeHint
    {
        /// <summary>
        /// Canvas units between the bottom edge of the HUD canvas and the bottom of the prompt box,
        /// since the prompt's pivot and anchor sit at bottom-centre.
        /// </summary>
        private const float PromptUp = 122f;
        /// <summary>
        /// Seconds between eligibility checks, so Target runs at most ten times per second.
        /// </summary>
        private const float LookEvery = 0.1f;

        private static GameObject _hud;
        private static TextMeshProUGUI _prompt;
        private static float _lookAt;
        private static bool _show;
        /// <summary>
        /// Label last shown, compared against the new label so the text is only rewritten when it
        /// changes.
        /// </summary>
        private static string _key;

        /// <summary>Hint timing + auto-show.</summary>
        internal static void Tick()
        {
            if (Time.time >= _lookAt)
            {
                _lookAt = Time.time + LookEvery;
                Character c = Character.localCharacter;
                string key = null;
                // The && chain short-circuits: KickKey runs only after the cheap state checks
                // pass, and Target only when a label exists, so a null key hides the prompt
                // without a target lookup.
                bool show = FinalAscentDeepFreezeProps.Active && c != null && c.data != null
                    && c.data.fullyConscious
                    && !c.data.isClimbingAnything
                    && !FinalAscentBallBody.IsBall(c)
                    && (key = KickKey()) != null
                    && FinalAscentDeepFreezeProps.Target(c, out _, out _);
                _show = show;
                // While _prompt is null the text is skipped here and filled in when the HUD is
                // first activated below.
                if (show && key != _key && _prompt != null)
                    _prompt.text = key + " " + FinalAscentText.Get("deepfreeze.kick");
                // Updated only while showing, so _key keeps the last visible label through hidden
                // periods.
                if (show)
                    _key = key;
            }
            // _show changes only at the throttled check, so hiding or showing can lag up to
            // LookEvery seconds.
            if (!_show)
            {
                if (_hud != null && _hud.activeSelf) _hud.SetActive(false);
                return;
            }
            // Build returns false without assigning _hud when the HUD canvas is missing, so the
            // next call tries again.
            if (_hud == null && !Build()) return;
            if (!_hud.activeSelf)
            {
                // Build leaves the text empty, so this also fills it on first display.
                _prompt.text = _key + " " + FinalAscentText.Get("deepfreeze.kick"); // heal a clobbered prompt
                _hud.SetActive(true);
            }
        }

        /// <summary>The label for the kick input: the secondary-use bind when swing-to-kick is on,
        /// otherwise the configured Kick hotkey (null when the hotkey is off or unbound).</summary>
        private static string KickKey()
        {
            // Swing-to-kick wins outright; the local and room hotkey switches are not consulted in
            // that case.
            if (RunSettings.GetValue(RunSettings.SETTINGTYPE.SwingToKick, false) == 1)
                return Icon(CharacterInput.action_useSecondary, "[RMB]"); // swing to kick → the swing bind
            // A missing config entry counts as enabled.
            if (Plugin.KickHotkeyOn != null && !Plugin.KickHotkeyOn.Value)
                return null;
            // The room can turn the Kick hotkey off for everyone.
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom?.CustomProperties != null
                && Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("TFAkick", out object vAsc)
                && vAsc is bool && !(bool)vAsc)
                return null;
            // Falls back to F when no key is configured.
            Key k = Plugin.KickKey != null ? Plugin.KickKey.Value : Key.F;
            // A null return hides the prompt entirely.
            if (k == Key.None || (k == Key.F && FinalAscentDarkSky.Wanted)) return null;
            string name = k.ToString();
            // Builds an input-system control path by lowercasing the first letter, e.g.
            // Key.LeftShift gives "<Keyboard>/leftShift" and Key.F gives "<Keyboard>/f".
            string kbPath = "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
            try
            {
                InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
                string icon = sprites != null ? sprites.GetSpriteTagFromInputPathKeyboard(kbPath) : null;
                // A tag containing "sprite=124" is rejected, as is an empty one, and the bracketed
                // name is used instead.
                if (!string.IsNullOrEmpty(icon) && !icon.Contains("sprite=124")) return icon;
            }
            catch (System.Exception) { }
            // For example "[F]".
            return "[" + name + "]";
        }

        /// <summary>Keyboard/mouse icon for an input action from InputSpriteData.
        /// Falls back to the bracketed label.</summary>
        private static string Icon(InputAction action, string fallback)
        {
            try
            {
                InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
                if (action != null && sprites != null)
                    foreach (InputBinding b in action.bindings)
                    {
                        string path = b.effectivePath;
                        // Gamepad and other bindings are skipped; the first keyboard or mouse
                        // binding that yields an icon wins, in binding order.
                        if (!string.IsNullOrEmpty(path) && (path.StartsWith("<Keyboard>") || path.StartsWith("<Mouse>")))
                        {
                            string icon = sprites.GetSpriteTagFromInputPathKeyboard(path);
                            if (!string.IsNullOrEmpty(icon)) return icon;
                        }
                    }
            }
            catch (System.Exception) { }
            return fallback;
        }

        // ── HUD prompt: TMP + the game's own font/material + keyboard sprites ──

        private static bool Build()
        {
            GUIManager gui = GUIManager.instance;
            // Nothing is created on failure, so a later retry starts clean.
            if (gui == null || gui.hudCanvas == null) return false;

            _hud = FinalAscentUiKit.Node("FA_DeepFreezeHint", gui.hudCanvas.transform);
            RectTransform hudRt = FinalAscentUiKit.Rect(_hud);
            // Stretches the container over the whole canvas.
            hudRt.anchorMin = Vector2.zero; hudRt.anchorMax = Vector2.one;
            hudRt.offsetMin = Vector2.zero; hudRt.offsetMax = Vector2.zero;
            // Keeps the overlay from swallowing clicks aimed at UI beneath it.
            _hud.AddComponent<CanvasGroup>().blocksRaycasts = false;

            GameObject po = FinalAscentUiKit.Node("Prompt", _hud.transform);
            TextMeshProUGUI prompt = po.AddComponent<TextMeshProUGUI>();
            // Prefers the game's interact-prompt font, then the kit font; with neither,
            // TextMeshPro's default font stays.
            if (gui.interactPromptText != null)
            {
                prompt.font = gui.interactPromptText.font;
                prompt.fontSharedMaterial = gui.interactPromptText.fontSharedMaterial;
            }
            else if (FinalAscentUiKit.Font != null)
            {
                prompt.font = FinalAscentUiKit.Font;
                prompt.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
            }
            try
            {
                InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
                if (sprites != null && sprites.keyboardSprites != null)
                    prompt.spriteAsset = sprites.keyboardSprites; // [F] / [RMB] render as key icons
            }
            catch (System.Exception) { }
            prompt.fontSize = 26f; prompt.alignment = TextAlignmentOptions.Center;
            prompt.raycastTarget = false; prompt.color = FinalAscentUiKit.Chalk;
            RectTransform pr = FinalAscentUiKit.Rect(po);
            // Anchored bottom-centre with a 640 by 34 box whose bottom edge sits PromptUp units
            // above the canvas bottom.
            pr.anchorMin = new Vector2(0.5f, 0f); pr.anchorMax = new Vector2(0.5f, 0f);
            pr.pivot = new Vector2(0.5f, 0f);
            pr.sizeDelta = new Vector2(640f, 34f);
            pr.anchoredPosition = new Vector2(0f, PromptUp);
            _prompt = prompt;

            // Starts hidden; Tick then sees it inactive on the same call, sets the text and
            // activates it.
            _hud.SetActive(false);
            return true;
        }
    }

    /// <summary>After a local kick is cast, reports it to the Deep Freeze props once the kick delay has passed.</summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterGrabbing), "KickCast")]
    internal static class FinalAscentDeepFreezeKick
    {
        private static void Postfix(CharacterGrabbing __instance, Character ___character)
        {
            // Runs only for the local character and only while the props are active.
            if (!FinalAscentDeepFreezeProps.Active || ___character == null || !___character.IsLocal) return;
            // Strike at contact, after the kick delay.
            __instance.StartCoroutine(Impact(___character, __instance.kickDelay));
        }

        private static System.Collections.IEnumerator Impact(Character me, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Exceptions are logged as warnings rather than thrown out of the coroutine.
            try { FinalAscentDeepFreezeProps.Kicked(me); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[FinalAscent] Deep Freeze: kick failed: " + e.Message); }
        }
    }

    /// <summary>When the local character passes out during Deep Freeze, the statue is told about it.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class FinalAscentDeepFreezeFaint
    {
        private static void Prefix(Character __instance, out bool __state)
        {
            // Captured before the original method runs, so the postfix knows the character was
            // local, alive and not already passed out.
            __state = __instance.IsLocal && __instance.data != null
                && !__instance.data.passedOut && !__instance.data.dead;
        }

        private static void Postfix(Character __instance, bool __state)
        {
            // Repeated pass-out calls while already passed out give a false state and are not
            // reported again.
            if (__state && FinalAscentShockFrost.Deep) FinalAscentDeepFreezeStatue.PassedOut(__instance);
        }
    }
}
