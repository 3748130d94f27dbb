using System;
using System.Collections.Generic;
using System.Globalization;

namespace TrueFinalAscent
{
    /// <summary>
    /// Helpers for what the Kiln frames show: the fog share at a distance under a
    /// given fog ceiling, and a coarse red/orange/yellow summary of a captured screen.
    /// </summary>
    internal static class FinalAscentKilnLook
    {
        // Histogram buckets.
        internal const int Red = 0;
        internal const int Orange = 1;
        internal const int Yellow = 2;
        internal const int Other = 3;
        internal const int Grey = 4;

        /// <summary>
        /// Share of fog at distance <paramref name="d"/> under a fog ceiling of
        /// <paramref name="maxFog"/>: one minus the square of what is left after a
        /// smoothstep of <c>d / maxFog</c>. At 150 m a ceiling of 250 m gives 88 %,
        /// one of 375 m gives 58 %.
        /// </summary>
        internal static float FogShare(float d, float maxFog)
        {
            // The ceiling is floored at 0.01 m so a zero maxFog cannot divide by zero; beyond the
            // ceiling the ratio is clamped to 1.
            float fog = 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01(d / UnityEngine.Mathf.Max(0.01f, maxFog)));
            // Squaring what remains makes the fog rise fast near the camera: d/maxFog = 0.6 gives
            // smoothstep 0.648, 0.352 left, 1 - 0.124 = 0.876.
            return 1f - fog * fog;
        }

        /// <summary>The five buckets a screen shows against its sky.</summary>
        internal static int Bucket(byte r, byte g, byte b)
        {
            int max = UnityEngine.Mathf.Max(r, UnityEngine.Mathf.Max(g, b));
            int min = UnityEngine.Mathf.Min(r, UnityEngine.Mathf.Min(g, b));
            int chroma = max - min;
            // Very dark pixels (max below 16) and those with chroma under 15 % of max count as
            // grey, before any hue is worked out.
            if (max < 16 || chroma < 0.15f * max) { return Grey; }
            float hue;
            // Standard hex hue; the red case can come out negative and is wrapped below, e.g.
            // (255, 0, 40) gives -9.4, then 350.6, which is red.
            if (max == r) { hue = 60f * (g - b) / chroma; }
            else if (max == g) { hue = 60f * (2f + (float)(b - r) / chroma); }
            else { hue = 60f * (4f + (float)(r - g) / chroma); }
            if (hue < 0f) { hue += 360f; }
            // Red spans the wrap, from 345 up to 12 degrees.
            if (hue < 12f || hue >= 345f) { return Red; }
            if (hue < 40f) { return Orange; }
            if (hue < 65f) { return Yellow; }
            return Other;
        }

        /// <summary>
        /// Mean sRGB and the hue-bucket shares of an RGBA32 image, read from the rows
        /// between the top fifth and the bottom fifth.
        /// </summary>
        internal static string ScreenSummary(byte[] rgba, int width, int height)
        {
            // Rows in the top fifth and bottom fifth are skipped; with height 36 rows 7 to 28 are
            // read.
            int from = height / 5, to = height - height / 5;
            double r = 0, g = 0, b = 0;
            int[] buckets = new int[5];
            int pixels = 0;
            for (int y = from; y < to; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * 4;
                    // A buffer shorter than width x height x 4 ends the row early rather than
                    // reading past its end.
                    if (o + 2 >= rgba.Length) { break; }
                    byte pr = rgba[o], pg = rgba[o + 1], pb = rgba[o + 2];
                    r += pr; g += pg; b += pb;
                    buckets[Bucket(pr, pg, pb)]++;
                    pixels++;
                }
            }
            if (pixels == 0) { return "no pixels"; }
            float mr = (float)(r / pixels / 255.0), mg = (float)(g / pixels / 255.0), mb = (float)(b / pixels / 255.0);
            float luma = 0.2126f * mr + 0.7152f * mg + 0.0722f * mb;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "mean sRGB ({0:0.###}, {1:0.###}, {2:0.###}), luma {3:0.###}, hue share red <12 deg {4:0.##}, orange 12-40 {5:0.##}, yellow 40-65 {6:0.##}, other {7:0.##}, grey/dark {8:0.##} ({9} px)",
                mr, mg, mb, luma,
                buckets[Red] / (float)pixels, buckets[Orange] / (float)pixels,
                buckets[Yellow] / (float)pixels, buckets[Other] / (float)pixels, buckets[Grey] / (float)pixels, pixels);
        }

        internal static List<string> SelfTest()
        {
            List<string> lines = new List<string>();
            void check(string what, bool ok, string detail) { lines.Add((ok ? "ok   " : "FAIL ") + "Kiln probe: " + what + " -> " + detail); }
            void report(string what, bool ok, string detail) { lines.Add((ok ? "ok   " : "FAIL ") + what + (detail != null ? " -> " + detail : "")); }

            // Fog share at 150 m: 88 % under a 250 m ceiling, 58 % under 375 m.
            float at250 = FogShare(150f, 250f), at375 = FogShare(150f, 375f);
            check("fog share at 150 m: 88 % for vanilla 250, 58 % for 375",
                UnityEngine.Mathf.Abs(at250 - 0.876f) < 0.005f
                    && UnityEngine.Mathf.Abs(at375 - 0.58f) < 0.005f
                    && FogShare(0f, 250f) == 0f && FogShare(300f, 250f) == 1f,
                at250.ToString("0.###", CultureInfo.InvariantCulture) + " / " + at375.ToString("0.###", CultureInfo.InvariantCulture));

            bool buckets = Bucket(255, 20, 0) == Red && Bucket(255, 120, 20) == Orange && Bucket(255, 220, 40) == Yellow
                && Bucket(40, 90, 255) == Other && Bucket(128, 128, 128) == Grey && Bucket(8, 0, 0) == Grey
                && Bucket(255, 0, 40) == Red;
            check("hue buckets red, orange, yellow, other, grey", buckets, buckets ? "as expected" : "wrong bucket");

            // 4x5 image, the first 10 px red and the last 10 orange; rows 1..3 hold
            // 12 px, half of them red and half orange.
            byte[] line = new byte[4 * 5 * 4];
            for (int x = 0; x < 20; x++)
            {
                line[x * 4] = 255;
                line[x * 4 + 1] = (byte)(x < 10 ? 20 : 120);
                line[x * 4 + 2] = 0;
                line[x * 4 + 3] = 255;
            }
            string summary = ScreenSummary(line, 4, 5);
            check("screen summary over the middle rows",
                summary.Contains("(12 px)") && summary.Contains("red <12 deg 0.5,")
                    && summary.Contains("orange 12-40 0.5,"), summary);

            FinalAscentKilnCrater.SelfTest(new Action<string, bool, string>(report));
            return lines;
        }
    }
}
