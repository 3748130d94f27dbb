using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TrueFinalAscent
{
    /// <summary>
    /// A finale banner that shows its own text, in its own colour, with its own sound.
    /// It is a copy of a template banner that gets restyled and is then destroyed after
    /// a while.
    /// </summary>
    internal static class FinalAscentBanner
    {
        private const string Tag = "[FinalAscent]";

        private const float Seconds = 4f;
        private const float Shade = 0.85f;

        private static readonly HashSet<int> _described = new HashSet<int>();

        /// <summary>
        /// Copies the template banner (by default GUIManager's fog banner) and gives the
        /// copy the text, the colour and a colour ramp for its text effects. The gradient
        /// setup of each template is logged once.
        /// </summary>
        /// <param name="hush">Switch off every AudioSource in the copy.</param>
        /// <param name="fade">The ramp's end colour. If it is not given, a darker shade of <paramref name="colour"/> is used.</param>
        /// <param name="ramp">A ready-made gradient, used instead of the tinted one.</param>
        /// <param name="dress">Called on the copy once its style has been applied.</param>
        /// <param name="seconds">How long the banner lives. 0 means 4 s.</param>
        internal static void Show(string text, Color colour, AudioClip stinger = null, GameObject template = null,
            float seconds = 0f, bool hush = false, Color? fade = null, Gradient ramp = null,
            System.Action<GameObject> dress = null)
        {
            GUIManager gui = GUIManager.instance;
            GameObject source = template != null ? template : (gui != null ? gui.fogRises : null);
            if (gui == null || source == null)
            {
                Plugin.Log.LogWarning(Tag + " Cannot show banner - GUIManager or template missing.");
                return;
            }

            // The set is keyed by instance id, so each template is described only once.
            if (_described.Add(source.GetInstanceID()))
            {
                string parts = "";
                foreach (Component c in source.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is RectTransform)
                    {
                        continue;
                    }
                    parts += (parts.Length > 0 ? ", " : "") + c.GetType().Name;
                }
                // logged once per template
                string gradients = "";
                foreach (TextUmamiEffect umami in source.GetComponentsInChildren<TextUmamiEffect>(true))
                {
                    gradients += Describe(umami.colorGradient);
                }
                foreach (TextFogEffect fog in source.GetComponentsInChildren<TextFogEffect>(true))
                {
                    gradients += Describe(fog.colorGradient);
                }
                Plugin.Log.LogInfo(Tag + " Template '" + source.name + "' carries: " + parts + "."
                    + (gradients.Length > 0 ? " Template gradient:" + gradients + "." : ""));
            }

            // The copy goes under the template's own parent and keeps its local layout.
            GameObject banner = Object.Instantiate(source, source.transform.parent, false);
            banner.name = "FA_Banner";

            if (hush)
            {
                // Sources are switched off before the copy is activated, so none with playOnAwake
                // starts when SetActive runs.
                foreach (AudioSource audio in banner.GetComponentsInChildren<AudioSource>(true))
                {
                    audio.playOnAwake = false;
                    audio.enabled = false;
                }
            }

            // the prefab can ship disabled; the banner must show
            banner.SetActive(true);

            // f and g only count what was changed, for the log line.
            int f = 0;
            foreach (TextMeshProUGUI label in banner.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                label.text = text;            // TMP lays its mesh on the next Rebuild
                label.color = colour;
                f++;
            }
            foreach (Text legacy in banner.GetComponentsInChildren<Text>(true))
            {
                legacy.text = text;
                legacy.color = colour;
                f++;
            }

            // the text effects' own gradients, replaced by the given ramp or re-coloured in the hue
            int g = 0;
            foreach (TextUmamiEffect umami in banner.GetComponentsInChildren<TextUmamiEffect>(true))
            {
                // Each effect gets its own copy of ramp, so no two effects share one Gradient
                // instance.
                umami.colorGradient = ramp != null ? Copy(ramp) : Tinted(colour, umami.colorGradient, fade);
                g++;
            }
            foreach (TextFogEffect fog in banner.GetComponentsInChildren<TextFogEffect>(true))
            {
                fog.colorGradient = ramp != null ? Copy(ramp) : Tinted(colour, fog.colorGradient, fade);
                g++;
            }

            // dressing goes on after the style has been applied
            if (dress != null)
            {
                dress(banner);
            }

            if (stinger != null)
            {
                gui.ForcePlayStinger(stinger);
            }

            // A seconds value of 0 or less falls back to 4 s.
            Object.Destroy(banner, seconds > 0f ? seconds : Seconds);

            Plugin.Log.LogInfo(string.Format(
                "{0} Banner '{1}' - {2} text(s) rewritten, ", Tag, text, f) +
                string.Format("colour #{0} ({1} gradient(s) replaced), ", ColorUtility.ToHtmlStringRGB(colour), g) +
                "sound " + (stinger != null ? stinger.name : "none") + ".");
        }

        /// <summary>A private copy of a gradient.</summary>
        private static Gradient Copy(Gradient ramp)
        {
            var copy = new Gradient();
            copy.SetKeys(ramp.colorKeys, ramp.alphaKeys);
            // SetKeys does not carry the mode, so the mode is copied separately.
            copy.mode = ramp.mode;
            return copy;
        }

        /// <summary>
        /// The template's own ramp, re-coloured. The template's alpha keys are kept, or the
        /// colour's own alpha is used if there are none. The colour runs from the hue to
        /// <paramref name="fade"/>, or to a darker shade of the hue.
        /// </summary>
        private static Gradient Tinted(Color colour, Gradient vanilla, Color? fade = null)
        {
            GradientAlphaKey[] alpha = vanilla != null ? vanilla.alphaKeys : null;
            // Without alpha keys, the ramp stays at the colour's alpha from end to end.
            if (alpha == null || alpha.Length == 0)
            {
                alpha = new[] { new GradientAlphaKey(colour.a, 0f), new GradientAlphaKey(colour.a, 1f) };
            }

            // When no fade is given, the end colour is the colour at 85% brightness with alpha
            // unchanged. For example, #FF8040 ends at about #D96D36.
            Color deep = fade ?? new Color(colour.r * Shade, colour.g * Shade, colour.b * Shade, colour.a);
            var ramp = new Gradient();
            ramp.SetKeys(new[]
            {
                new GradientColorKey(colour, 0f),
                new GradientColorKey(deep, 1f)
            }, alpha);
            return ramp;
        }

        private static string Describe(Gradient ramp)
        {
            if (ramp == null) return " (keiner)";
            string s = "";
            foreach (GradientColorKey key in ramp.colorKeys)
            {
                s += string.Format(" #{0}@{1:0.00}", ColorUtility.ToHtmlStringRGB(key.color), key.time);
            }
            return s;
        }
    }
}
