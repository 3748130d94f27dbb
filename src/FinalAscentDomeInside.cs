using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    // Inside the two Caldera domes the extra fog reach is held back half
    // way: the over-vanilla reach is halved while the camera is inside a
    // dome interior. The interior is a drum around each dome's axis, faded
    // in and out smoothly along the radius and the height.
    internal static class FinalAscentDomeInside
    {
        // The share of the over-vanilla reach that is taken away inside a
        // dome: half.
        private const float Share = 0.5f;

        // factor 1 + (factor - 1) * Share at full inside weight.
        internal static float Factor(float factor, float inside)
        {
            // Factor(2, 1) gives 1.5; the weight is clamped, and factor 1 always stays 1.
            return 1f + (factor - 1f) * (1f - Share * Mathf.Clamp01(inside));
        }

        // The Kiln ambience: the reach goes back to vanilla (factor 1)
        // wherever the basin weight is full, eased back to the plain reach
        // by the weight anywhere else.
        internal static float KilnVanilla(float target, float kiln)
        {
            // KilnVanilla(2, 0.5) gives 1.5; a weight outside 0..1 is clamped and cannot
            // overshoot.
            return Mathf.Lerp(target, 1f, Mathf.Clamp01(kiln));
        }

        /// <summary>
        /// Each result line starts with "ok" or "FAIL", so a caller can scan them.
        /// </summary>
        internal static List<string> KilnFogSelfTest()
        {
            List<string> lines = new List<string>();
            void Check(string what, bool ok, string detail)
            {
                lines.Add((ok ? "ok   " : "FAIL ") + "Kiln fog: " + what + " -> " + detail);
            }
            Check("full Kiln zone weight keeps vanilla distance",
                KilnVanilla(2f, 1f) == 1f, KilnVanilla(2f, 1f).ToString("0.###", CultureInfo.InvariantCulture));
            Check("no Kiln zone keeps the reach",
                KilnVanilla(1.5f, 0f) == 1.5f, KilnVanilla(1.5f, 0f).ToString("0.###", CultureInfo.InvariantCulture));
            Check("half weight halves the extra reach", Mathf.Abs(KilnVanilla(2f, 0.5f) - 1.5f) < 0.00001f,
                KilnVanilla(2f, 0.5f).ToString("0.###", CultureInfo.InvariantCulture));
            bool monotone = true;
            float last = float.MaxValue;
            // Weights outside 0..1 are included to prove the clamp holds the result between x1 and
            // x2.
            for (float w = -0.25f; w <= 1.25f; w += 0.05f)
            {
                float v = KilnVanilla(2f, w);
                monotone &= v <= last + 0.000001f && v >= 1f && v <= 2f;
                last = v;
            }
            Check("monotone and bounded over the weight", monotone, "x2 .. x1");
            return lines;
        }

        // The interior weight of one chain instance: 1 inside the inner
        // radius and between the floor and ceiling heights, fading to 0
        // outside them. `local` is the position relative to the instance,
        // `rise` the block's rise, which lifts the ceiling.
        internal static float Depth(ChainKind kind, Vector3 local, float rise)
        {
            // Any other kind has no interior and weighs 0.
            float[] inside = kind == ChainKind.Kiln ? KilnInside
                : kind == ChainKind.Citadel ? CitadelInside : null;
            if (inside == null) return 0f;
            Vector2 axis = kind == ChainKind.Kiln ? FinalAscentGrow.KilnAxis : FinalAscentGrow.CitadelAxis;
            // The axis stores its z coordinate in the Vector2's y.
            float dx = local.x - axis.x, dz = local.z - axis.y;
            // For the Citadel, a radius of 110 sits mid-fade: InverseLerp gives 0.5, and
            // SmoothStep 0.5.
            float span = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inside[0], inside[1], Mathf.Sqrt(dx * dx + dz * dz)));
            float cap = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inside[2], inside[3], local.y));
            // The ceiling fade moves up by the rise; the floor never does.
            cap *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inside[4] + rise, inside[5] + rise, local.y));
            // Both the radius and the height must hold; a fade in either one lowers the weight.
            return span * cap;
        }

        internal static void SelfTest(Action<string, bool, string> check)
        {
            // A large rise shows the same point is inside with the rise and outside without it.
            const float rise = 1620f;
            Vector3 citadel = new Vector3(FinalAscentGrow.CitadelAxis.x, 0f, FinalAscentGrow.CitadelAxis.y);
            Vector3 kiln = new Vector3(FinalAscentGrow.KilnAxis.x, 0f, FinalAscentGrow.KilnAxis.y);
            bool ok =
                Mathf.Abs(Factor(2f, 1f) - 1.5f) < 0.00001f &&
                Factor(2f, 0f) == 2f &&
                Factor(1f, 1f) == 1f &&
                Depth(ChainKind.Citadel, citadel + new Vector3(30f, 1000f, 0f), 0f) == 1f &&
                Depth(ChainKind.Citadel, citadel + new Vector3(0f, 1100f + rise, 60f), rise) == 1f &&
                Depth(ChainKind.Citadel, citadel + new Vector3(0f, 1100f + rise, 60f), 0f) == 0f &&
                Depth(ChainKind.Citadel, citadel + new Vector3(125f, 1000f, 0f), 0f) == 0f &&
                Depth(ChainKind.Citadel, citadel + new Vector3(0f, 1190f + rise, 0f), rise) == 0f &&
                Depth(ChainKind.Kiln, kiln + new Vector3(20f, 900f, 0f), 0f) == 1f &&
                Depth(ChainKind.Kiln, kiln + new Vector3(0f, 1150f + rise, 20f), rise) == 1f &&
                Depth(ChainKind.Kiln, kiln + new Vector3(0f, 1000f, 150f), 0f) == 0f &&
                Depth(ChainKind.Gloom, citadel + new Vector3(0f, 1000f, 0f), 0f) == 0f;
            // smooth going out: no step along the radius heading out of the axis
            float previous = 1f;
            // This walk crosses the Citadel radius fade from 100 to 120 in 2.5 steps.
            for (float r = 90f; r <= 130f; r += 2.5f)
            {
                float d = Depth(ChainKind.Citadel, citadel + new Vector3(r, 1000f, 0f), 0f);
                ok &= d <= previous;
                previous = d;
            }
            check("Fog reach inside domes: half the extra reach in the Kiln shaft and the Citadel drum, smooth, full outside", ok,
                string.Format(CultureInfo.InvariantCulture, "inside x{0:0.00}, outside x{1:0.00} at 500 %",
                    Factor(2f, 1f), Factor(2f, 0f)));
        }

        // Inner radius fade, floor fade and ceiling fade (before the rise):
        // Kiln 55-75 / 660-690 / 1160-1190, Citadel 100-120 / 765-785 / 1162-1182.
        private static readonly float[] KilnInside = { 55f, 75f, 660f, 690f, 1160f, 1190f };
        /// <summary>
        /// Depth reads these by index: radius fade, floor fade, then ceiling fade, in pairs.
        /// </summary>
        private static readonly float[] CitadelInside = { 100f, 120f, 765f, 785f, 1162f, 1182f };
    }
}
