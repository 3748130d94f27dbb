using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // At large coordinates a climber who hangs still on a wall can creep by single
    // representable float steps (ULPs) from frame to frame. While the local player is
    // at rest on the wall, this patch pins the climb position to the remembered spot
    // as long as the new one stays within a few ULPs of it. Anything larger counts as
    // real movement and is passed through.
    [HarmonyPatch(typeof(CharacterClimbing), "SampleWall")]
    internal static class FinalAscentClimbHold
    {
        private const float Band = 3f;
        private const float BandLeast = 1.5f;

        // The first exception turns the hold off for the rest of the session, back to
        // the plain game.
        private static bool _failed;
        private static bool _held;
        private static Vector3 _anchor;

        // How often the hold actually pinned the position.
        internal static int Holds;

        private static void Postfix(CharacterClimbing __instance, Character ___character, RaycastHit __result)
        {
            if (_failed || ___character == null || !___character.IsLocal) return;
            try
            {
                Hold(__instance, ___character, __result);
            }
            catch (Exception e)
            {
                // Dropping the anchor too means no stale position is ever written back after the
                // failure.
                _failed = true;
                _held = false;
                Plugin.Log.LogWarning("[FinalAscent] Climb hold off for this session: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Hold(CharacterClimbing climb, Character me, RaycastHit hit)
        {
            // Nothing to hold on: nothing hit, a rigidbody, or a player who is not at rest.
            if (hit.transform == null || hit.rigidbody != null || !Still(climb, me))
            {
                _held = false;
                return;
            }

            Vector3 now = me.data.climbPos;
            // The band scales with the ULP at the largest coordinate, since that axis rounds
            // coarsest; a zero builder ramp gives a zero band and so no hold.
            float band = BandFor(Ulp(Largest(now)), FinalAscentStandHold.BuilderRamp(now));
            if (_held && Within(_anchor, now, band))
            {
                // Writing the anchor back cancels the sub-millimetre drift; a step of a centimetre
                // or more falls outside the band and moves the anchor instead.
                me.data.climbPos = _anchor;
                Holds++;
                return;
            }
            // A fresh anchor is armed only when a band exists; with no band the next frame starts
            // over instead of pinning.
            _held = band > 0f;
            _anchor = now;
        }

        // The player came to rest: actually climbing, alive, not warping, holding the
        // stick at zero, not sliding, not slippery, no climb modifier or handle, no
        // recent climb jump or friend grab, and with stamina left. Anything else is
        // passed through unmodified apart from forgetting the anchor.
        private static bool Still(CharacterClimbing climb, Character me)
        {
            CharacterData data = me.data;
            return data != null
                && me.input != null
                && data.isClimbing
                && !data.dead
                && !me.warping
                && me.input.movementInput.sqrMagnitude < 0.0001f
                && climb.playerSlide.sqrMagnitude < 0.000001f
                && data.slippy <= 0f
                && data.climbMod == null
                && data.currentClimbHandle == null
                && data.sinceClimbJump > 0.5f
                && data.sinceGrabFriend > 0.5f
                && (data.currentStamina >= 0.005f || data.extraStamina >= 0.001f);
        }

        // How far the remembered position may drift from the one just computed and
        // still count as rounding: between one and a half and three ULPs, depending on
        // the strength. No strength, no band.
        internal static float BandFor(float ulp, float strength)
        {
            if (!(strength > 0f)) return 0f;
            return ulp * Mathf.Lerp(BandLeast, Band, strength);
        }

        internal static bool Within(Vector3 anchor, Vector3 now, float band)
        {
            // Comparing squared lengths avoids a square root; a zero or negative band never holds,
            // even for identical positions.
            return band > 0f && (now - anchor).sqrMagnitude <= band * band;
        }

        internal static float Largest(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }

        // The exact step between adjacent representable floats at this magnitude —
        // at 13700 it is 2⁻¹⁰ = 0.9766 mm for both signs, larger above 16384.
        internal static float Ulp(float x)
        {
            // The bit trick below needs a non-negative value, where adding one to the bits moves
            // away from zero; taking the magnitude first gives the same step for both signs.
            x = Math.Abs(x);
            // NaN or infinity has no next float, so the band collapses to zero and nothing is
            // held.
            if (float.IsNaN(x) || float.IsInfinity(x)) return 0f;
            // Example: 13723 lies in [8192, 16384), so the next float is 13723 + 1/1024.
            return BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(x) + 1) - x;
        }

        // The band's promises, worked through at the magnitudes this is for.
        internal static List<string> SelfTest()
        {
            var lines = new List<string>();
            void Check(string what, bool ok) => lines.Add((ok ? "ok " : "FAIL ") + "climb hold: " + what);

            Check("ulp at 5000 is 0.49 mm", Math.Abs(Ulp(5000f) - 1f / 2048f) < 1e-9f);
            Check("ulp at 13723 is 0.98 mm", Math.Abs(Ulp(-13723f) - 1f / 1024f) < 1e-9f);
            Check("ulp at 20000 is 1.95 mm", Math.Abs(Ulp(20000f) - 1f / 512f) < 1e-9f);

            Vector3 climb = new Vector3(0.25f, 13723f, 13240f);
            // At the full strength the band is three ULPs, about 2.9 mm here, well under the
            // centimetre checked below.
            float band = Band * Ulp(Largest(climb));
            Check("one ULP step is held", Within(climb, climb + new Vector3(0, -Ulp(13723f), 0), band));
            Check("a centimetre is real movement", !Within(climb, climb + new Vector3(0, -0.01f, 0), band));
            Check("zero band never holds", !Within(climb, climb, 0));

            // With a weak strength the band narrows towards one and a half ULPs and still
            // holds a single one.
            Vector3 start = new Vector3(3f, 1805.2f, 5133.5f);
            // Strength 0.12 gives Lerp(1.5, 3, 0.12) = 1.68 ULPs, still above the single ULP
            // tested.
            float narrow = BandFor(Ulp(Largest(start)), 0.12f);
            Check("weak strength still holds one ULP", Within(start, start + new Vector3(0, 0, Ulp(5133.5f)), narrow));
            Check("off holds nothing", BandFor(Ulp(5133.5f), 0f) == 0f);
            return lines;
        }
    }
}
