using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TrueFinalAscent
{
    /// <summary>The light and dark theme of the mod's windows, flipped by a
    /// square switch.</summary>
    internal static class FinalAscentTheme
    {
        internal static bool Dark { get { return Plugin.DarkMode != null && Plugin.DarkMode.Value; } }

        private static readonly List<Image> Switches = new List<Image>();

        /// <summary>Flips between dark and light. Every switch takes its glyph
        /// at once; the themed windows follow on the next scan.</summary>
        internal static void Toggle()
        {
            if (Plugin.DarkMode == null) return;
            Plugin.DarkMode.Value = !Plugin.DarkMode.Value;
            Plugin.Log.LogInfo("[FinalAscent] Windows now " + (Dark ? "dark" : "light") + ".");
            // Switches destroyed with their windows are dropped before the others are updated.
            Switches.RemoveAll(delegate(Image img) { return img == null; });
            foreach (Image img in Switches) img.sprite = Glyph();
            // Without a rescan, graphics only become themed at the next half-second tick.
            FinalAscentAccent.Refresh();
        }

        private static Sprite Glyph()
        {
            return Dark ? FinalAscentGlyphs.Sun() : FinalAscentGlyphs.Moon();
        }

        /// <summary>Maps one colour into the dark theme, keeping its hue.
        /// Glyphs are lifted towards light; other colours have their brightness
        /// mirrored.</summary>
        internal static Color Map(Color c, bool glyph)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Saturated glyphs are raised to at least v 0.72 (0.6 times 1.2), capped at 1, and
            // lose a fifth of their saturation.
            if (s >= 0.25f && glyph)
            {
                v = Mathf.Min(1.0f, Mathf.Max(v, 0.60f) * 1.2f);
                s *= 0.8f;
            }
            else if (s >= 0.25f)
            {
                // Saturated fills darker than 0.55 move 60% of the way to 0.70, so 0.3 becomes
                // 0.54; brighter ones drop by a fifth.
                v = v < 0.55f ? Mathf.Lerp(v, 0.70f, 0.60f) : v * 0.8f;
            }
            else if (glyph)
            {
                // Dark grey glyphs flip to light: v 0.2 becomes 0.80, with most of their
                // saturation removed.
                if (v < 0.6f) { v = 0.92f - v * 0.6f; s *= 0.3f; }
            }
            else if (v >= 0.15f)
            {
                // Grey fills are inverted into the range 0.10 to 0.80: white becomes 0.10 and v
                // 0.5 becomes 0.51; near-black fills under 0.15 keep their value.
                v = 0.10f + (1.0f - v) * 0.82f;
            }
            Color mapped = Color.HSVToRGB(h, s, v);
            mapped.a = c.a;
            return mapped;
        }

        /// <summary>Whether a graphic reads as a glyph: rules, texts, raw
        /// images, and simple or filled sprite images.</summary>
        internal static bool IsGlyph(Graphic g)
        {
            if (g.name.StartsWith("Rule")) return true;
            Image img = g as Image;
            // Sliced and tiled images are treated as panels and frames, not glyphs.
            if (img != null) return img.sprite != null
                && (img.type == Image.Type.Simple || img.type == Image.Type.Filled);
            return g is TMP_Text || g is Text || g is RawImage;
        }

        /// <summary>Builds the square theme switch with its sun or moon glyph
        /// and tooltip.</summary>
        internal static Button Switch(Transform parent, float x, float y, float size, Color face, Color light)
        {
            Button b = FinalAscentMapsPage.IconButton(parent, x, y, size, size, Glyph(), null, face, light);
            Image mark = b.transform.Find("Icon").GetComponent<Image>();
            Switches.Add(mark);
            b.onClick.AddListener(Toggle);
            FinalAscentTip.Attach(b.gameObject, "tip.theme");
            return b;
        }
    }

    /// <summary>Themes the boarding pass and adds the theme switch beside its
    /// logo or close button.</summary>
    [HarmonyPatch(typeof(BoardingPass), "UpdateAscent")]
    internal static class FinalAscentThemePassPatch
    {
        private const string Name = "FA_ThemeSwitch";

        private static void Postfix(BoardingPass __instance)
        {
            FinalAscentAccent.Theme(__instance.transform);

            // The theme switch, once, left of the pass's logo or close button.
            RectTransform closeRect = __instance.closeButton != null
                ? __instance.closeButton.transform as RectTransform : null;
            Transform under = closeRect != null ? closeRect.parent : __instance.transform;
            // UpdateAscent runs repeatedly, so an existing switch stops a second one being built.
            if (under.Find(Name) != null) return;
            FinalAscentUiKit.Sample(__instance);
            // Sized from the close button's height within 40 to 90, or 56 without one.
            float side = closeRect != null ? Mathf.Clamp(closeRect.rect.height, 40f, 90f) : 56f;
            Button theme = FinalAscentTheme.Switch(under, 0f, 0f, side, new Color(1f, 1f, 1f, 0.16f), Color.white);
            theme.name = Name;
            RectTransform rect = FinalAscentUiKit.Rect(theme.gameObject);
            RectTransform logo = Logo(__instance) ?? closeRect;
            if (logo != null)
            {
                Vector3[] corners = new Vector3[4];
                logo.GetWorldCorners(corners);
                // Corners 0 and 1 are bottom-left and top-left, so the switch sits at the logo's
                // left edge and mid-height, moved a further 0.9 of its size to the left.
                Vector3 mid = (corners[0] + corners[1]) * 0.5f;
                Vector3 inParent = under.InverseTransformPoint(mid);
                rect.localPosition = new Vector3(inParent.x - side * 0.9f, inParent.y, 0f);
            }
            Plugin.Log.LogInfo("[FinalAscent] Light/dark switch on the Boarding Pass next to '"
                + (logo != null ? logo.name : "-") + "'.");
        }

        /// <summary>The pass's own logo, where the current layout carries
        /// one — matched by sprite, or by the object's own name.</summary>
        private static RectTransform Logo(BoardingPass pass)
        {
            foreach (Image image in pass.GetComponentsInChildren<Image>(true))
            {
                string spriteName = image.sprite != null ? image.sprite.name.ToLowerInvariant() : "";
                if (spriteName.Contains("bingbong") || spriteName.Contains("airline")
                    || image.name.ToLowerInvariant().Contains("logo"))
                    return image.rectTransform;
            }
            return null;
        }
    }
}
