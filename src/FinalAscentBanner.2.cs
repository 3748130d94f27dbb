using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// Static banners for FINAL ASCENT, built as a copy of a title template: the copy's texts, colours and
    /// glow gradients are rewritten, a stinger is played, and the copy is destroyed after a few seconds.
    /// </summary>
    internal static class FinalAscentBanner
    {
        private const string Tag = "[FinalAscent]";
        private const float Seconds = 4f;
        private const float Shade = 0.85f;

        /// <summary>
        /// Instantiates <paramref name="template"/> (default: the game's own GUIManager.fogRises), rewrites its
        /// title text, recolours every TextUmamiEffect and TextFogEffect gradient, plays the stinger through
        /// GUIManager.ForcePlayStinger, and destroys the copy after <paramref name="seconds"/>.
        /// </summary>
        /// <param name="stinger">The stinger to play, or null for silence.</param>
        /// <param name="template">The title look to copy, or null for GUIManager.fogRises.</param>
        /// <param name="seconds">How long the copy lives; 0 keeps the 4 s default.</param>
        /// <param name="hush">True to disable the copy's own AudioSources.</param>
        /// <param name="fade">When set, the colour the gradients end on instead of the darkened colour.</param>
        /// <param name="ramp">When set, this ramp replaces both gradients outright.</param>
        /// <param name="dress">Applied to the copy last.</param>
        internal static void Show(string text, Color colour, AudioClip stinger, GameObject template = null,
            float seconds = 0f, bool hush = false, Color? fade = null, Gradient ramp = null,
            System.Action<GameObject> dress = null)
        {
            var guiManager = GUIManager.instance;
            // An explicit template wins, but the GUIManager is still required, because it plays
            // the stinger.
            var source = template != null ? template : guiManager != null ? guiManager.fogRises : null;
            if (guiManager == null || source == null)
            {
                Plugin.Log.LogWarning($"{Tag} Cannot show banner - GUIManager or template missing.");
                return;
            }

            // The template's own look, component by component - logged once per template.
            if (_described.Add(source.GetInstanceID()))
            {
                string parts = "";
                foreach (var part in source.GetComponentsInChildren<Component>(true))
                {
                    if (part == null || part is Transform || part is RectTransform) continue;
                    parts += (parts.Length > 0 ? ", " : "") + part.GetType().Name;
                }
                string gradient = "";
                foreach (var wave in source.GetComponentsInChildren<TextUmamiEffect>(true))
                    gradient += Describe(wave.colorGradient);
                foreach (var fog in source.GetComponentsInChildren<TextFogEffect>(true))
                    gradient += Describe(fog.colorGradient);
                Plugin.Log.LogInfo($"{Tag} Template '{source.name}' carries: {parts}." +
                                   (gradient.Length > 0 ? " Template gradient:" + gradient + "." : ""));
            }

            // Sibling of the template so layout groups around it still apply.
            var go = Object.Instantiate(source, source.transform.parent, false);
            go.name = "FA_Banner";

            if (hush)
            {
                // Done before activation, so playOnAwake cannot fire when the copy wakes.
                foreach (var audio in go.GetComponentsInChildren<AudioSource>(true))
                {
                    audio.playOnAwake = false;
                    audio.enabled = false;
                }
            }

            // The template may be inactive; the copy is switched on before its texts are set.
            go.SetActive(true);

            int texts = 0;
            foreach (var tmp in go.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                tmp.text = text;
                tmp.color = colour;
                texts++;
            }
            foreach (var legacy in go.GetComponentsInChildren<Text>(true))
            {
                legacy.text = text;
                legacy.color = colour;
                texts++;
            }


            int recoloured = 0;
            foreach (var wave in go.GetComponentsInChildren<TextUmamiEffect>(true))
            {
                // Each effect gets its own Gradient; a shared instance would let one effect's
                // later edits reach the others.
                wave.colorGradient = ramp != null ? Copy(ramp) : Tinted(colour, wave.colorGradient, fade);
                recoloured++;
            }
            foreach (var fog in go.GetComponentsInChildren<TextFogEffect>(true))
            {
                fog.colorGradient = ramp != null ? Copy(ramp) : Tinted(colour, fog.colorGradient, fade);
                recoloured++;
            }

            if (dress != null) dress(go);

            if (stinger != null)
            {
                guiManager.ForcePlayStinger(stinger);
            }

            // Zero or negative seconds fall back to the 4 s default.
            Object.Destroy(go, seconds > 0f ? seconds : Seconds);
            Plugin.Log.LogInfo($"{Tag} Banner '{text}' - {texts} text(s) rewritten, " +
                               $"colour #{ColorUtility.ToHtmlStringRGB(colour)} ({recoloured} gradient(s) replaced), " +
                               $"sound {(stinger != null ? stinger.name : "none")}.");
        }

        /// <summary>A fresh copy of <paramref name="ramp"/>, keys and mode.</summary>
        private static Gradient Copy(Gradient ramp)
        {
            var copy = new Gradient();
            // SetKeys copies the keys out of ramp, so later changes to ramp do not reach the copy.
            copy.SetKeys(ramp.colorKeys, ramp.alphaKeys);
            copy.mode = ramp.mode;
            return copy;
        }

        /// <summary>
        /// A gradient from <paramref name="colour"/> to <paramref name="fade"/> (or the colour darkened),
        /// keeping the alpha keys of the template's own gradient.
        /// </summary>
        private static Gradient Tinted(Color colour, Gradient vanilla, Color? fade = null)
        {
            var alphas = vanilla != null ? vanilla.alphaKeys : null;
            // A template without alpha keys gets a flat alpha at the colour's own opacity.
            if (alphas == null || alphas.Length == 0)
            {
                alphas = new[] { new GradientAlphaKey(colour.a, 0f), new GradientAlphaKey(colour.a, 1f) };
            }

            var gradient = new Gradient();
            gradient.SetKeys(new[]
            {
                new GradientColorKey(colour, 0f),
                new GradientColorKey(fade ?? new Color(colour.r * Shade, colour.g * Shade, colour.b * Shade, colour.a), 1f),
            }, alphas);
            return gradient;
        }

        /// <summary>The template's own colour ramp, human-readable - for the template dump.</summary>
        private static string Describe(Gradient ramp)
        {
            if (ramp == null) return " (keiner)";
            string keys = "";
            foreach (var key in ramp.colorKeys)
                keys += $" #{ColorUtility.ToHtmlStringRGB(key.color)}@{key.time:0.00}";
            return keys;
        }

        /// <summary>Every template already dumped.</summary>
        private static readonly HashSet<int> _described = new HashSet<int>();
    }

}
