using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Keeps the climb anchor still while the local player hangs motionless on a climbable wall.
    //
    // Each frame CharacterClimbing.SampleWall re-derives CharacterData.climbPos from a fresh wall
    // hit. At large coordinates, float rounding makes that position wobble by a few ULPs from
    // frame to frame. While nothing is trying to move the body, a new climbPos that lies within a
    // small ULP-sized band of the stored anchor is replaced by that anchor.
    //
    // Guard rails:
    //  - Only while still: no stick input, no climb slide, no slip, no climb modifier, no climb
    //    handle, not right after a climb jump or a friend grab, and with some stamina left.
    //  - The band scales with FinalAscentStandHold.BuilderRamp and is zero where the ramp is off.
    //  - Hits on a rigidbody are never held.
    //  - Any exception disables the hold for the rest of the session.
    //  - Only the local character is touched.
    [HarmonyPatch(typeof(CharacterClimbing), "SampleWall")]
    internal static class FinalAscentClimbHold
    {
        // Band width in ULPs at the weakest ramp strength.
        private const float BandLeast = 1.5f;

        // Band width in ULPs at full ramp strength.
        private const float Band = 3f;

        // Set after the first failure; the hold then stays off for the session.
        private static bool _failed;

        /// <summary>
        /// _held says whether _anchor is valid to compare against. Any frame that isn't still
        /// clears it, so the next still frame takes a fresh anchor.
        /// </summary>
        private static bool _held;
        private static Vector3 _anchor;

        /// <summary>
        /// Counts the frames in which climbPos was replaced by the anchor.
        /// </summary>
        internal static int Holds;

        /// <summary>
        /// __result is the hit that SampleWall returned, and ___character is the private field of
        /// that name.
        /// </summary>
        private static void Postfix(CharacterClimbing __instance, Character ___character, RaycastHit __result)
        {
            if (_failed || ___character == null || !___character.IsLocal)
            {
                return;
            }

            try
            {
                Hold(__instance, ___character, __result);
            }
            catch (System.Exception e)
            {
                _failed = true;
                _held = false;
                Plugin.Log.LogWarning(
                    "[FinalAscent] Climb hold off for this session: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Hold(CharacterClimbing climb, Character me, RaycastHit hit)
        {
            // A hit on a rigidbody is a moving body; holding the point there would pin a prop.
            if (hit.transform == null || hit.rigidbody != null || !Still(climb, me))
            {
                _held = false;
                return;
            }

            // This is the climbPos that SampleWall has just written for this frame.
            Vector3 climbPos = me.data.climbPos;

            float strength = FinalAscentStandHold.BuilderRamp(climbPos);
            float bandUlp = Ulp(Largest(climbPos));
            float band = BandFor(bandUlp, strength);

            // A held frame leaves the anchor where it is. Slow drift therefore adds up until it
            // leaves the band and a new anchor is taken, rather than the anchor creeping along
            // with it.
            if (_held && Within(_anchor, climbPos, band))
            {
                me.data.climbPos = _anchor;
                Holds++;
                return;
            }

            // A zero band never anchors, so nothing is held where the ramp is off.
            _held = band > 0f;
            _anchor = climbPos;
        }

        // Nothing is trying to move the climbing body.
        private static bool Still(CharacterClimbing climb, Character me)
        {
            CharacterData d = me.data;
            if (d == null || me.input == null) return false;
            // The stick length must be under 0.01 and the slide under 0.001. sinceClimbJump and
            // sinceGrabFriend must both exceed 0.5.
            return d.isClimbing && !d.dead && !me.warping
                && me.input.movementInput.sqrMagnitude < 0.0001f
                && climb.playerSlide.sqrMagnitude < 0.000001f
                && d.slippy <= 0f
                && d.climbMod == null
                && d.currentClimbHandle == null
                && d.sinceClimbJump > 0.5f
                && d.sinceGrabFriend > 0.5f
                && (d.currentStamina >= 0.005f || d.extraStamina >= 0.001f);
        }

        // The snap band for a ramp strength, or zero for no band. Zero, negative and NaN
        // strengths all give zero.
        internal static float BandFor(float ulp, float strength)
        {
            // Example: strength 0.5 gives Lerp(1.5, 3, 0.5) = 2.25 ULP, which is about 2.2 mm at a
            // coordinate of 13723.
            return strength > 0f ? ulp * Mathf.Lerp(BandLeast, Band, strength) : 0f;
        }

        // Compares squared distances, so no square root is taken.
        internal static bool Within(Vector3 anchor, Vector3 now, float band)
        {
            // A band of zero or less holds nothing, even when the distance is zero.
            return band > 0f && (now - anchor).sqrMagnitude <= band * band;
        }

        // The largest absolute coordinate, whose ULP bounds the rounding of all three.
        internal static float Largest(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }

        // The gap between |x| and the next representable float away from zero; zero for NaN
        // and infinity.
        internal static float Ulp(float x)
        {
            // Abs clears the sign bit, so adding one to the bits always steps away from zero.
            // Example: 5000 lies in [4096, 8192), so its ULP is 2^-11 = 0.000488.
            x = System.Math.Abs(x);
            if (float.IsNaN(x) || float.IsInfinity(x)) return 0f;
            return System.BitConverter.Int32BitsToSingle(
                System.BitConverter.SingleToInt32Bits(x) + 1) - x;
        }

        // Pure-maths checks of the ULP formula and the hold test.
        internal static System.Collections.Generic.List<string> SelfTest()
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            void Check(string what, bool ok) => lines.Add((ok ? "ok " : "FAIL ") + "climb hold: " + what);

            Check("ulp at 5000 is 0.49 mm", System.Math.Abs(Ulp(5000f) - 4.8828125e-4f) < 1e-9f);
            // The negative input checks that the sign is dropped.
            Check("ulp at 13723 is 0.98 mm", System.Math.Abs(Ulp(-13723f) - 9.765625e-4f) < 1e-9f);
            Check("ulp at 20000 is 1.95 mm", System.Math.Abs(Ulp(20000f) - 1.953125e-3f) < 1e-9f);

            // One ULP of drift at the widest band is held; a centimetre is real motion.
            Vector3 rest = new Vector3(0.25f, 13723f, 13240f);
            // 3 × 0.000977 is about 2.9 mm here, so one centimetre lies well outside the band.
            float band = Band * Ulp(Largest(rest));
            Check("one ULP step is held", Within(rest, rest - new Vector3(0f, Ulp(13723f), 0f), band));
            Check("a centimetre is real movement", !Within(rest, rest - new Vector3(0f, 0.01f, 0f), band));
            Check("zero band never holds", !Within(rest, rest, 0f));

            // A weak ramp strength still holds one ULP; a zero strength holds nothing.
            Vector3 knee = new Vector3(3f, 1805.2f, 5133.5f);
            // Lerp(1.5, 3, 0.12) = 1.68 ULP, which is just above the one-ULP step tested next.
            float kneeBand = BandFor(Ulp(Largest(knee)), 0.12f);
            Check("weak strength still holds one ULP",
                Within(knee, knee + new Vector3(0f, 0f, Ulp(5133.5f)), kneeBand));
            Check("off holds nothing", BandFor(Ulp(5133.5f), 0f) == 0f);

            return lines;
        }
    }
}
