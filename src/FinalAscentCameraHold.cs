using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // While the ground under the climber is being raised, the camera follows its target
    // by a closed-form step of the offset, clamped to the vanilla max distance, instead
    // of the vanilla Lerp. If it ever throws, the hold disables itself for the session.
    [HarmonyPatch(typeof(MainCameraMovement), "CharacterCam")]
    internal static class FinalAscentCameraHold
    {
        /// <summary>
        /// Set on the first exception and never cleared, so the hold stays off for the rest of the
        /// session.
        /// </summary>
        private static bool _failed;

        private static bool _have;
        private static int _frame;
        private static Vector3 _target;
        private static Vector3 _offset;
        private static Vector3 _written;
        internal static int Frames;
        internal static int Resyncs;
        internal static float Shift;
        internal static int ShiftFrame = -1;

        private static void Prefix(MainCameraMovement __instance, out Vector3 __state)
        {
            // The position from before vanilla ran, used to tell whether anything else moved the
            // camera since the hold's last write.
            __state = __instance != null ? __instance.transform.position : Vector3.zero;
        }

        private static void Postfix(MainCameraMovement __instance, Vector3 __state,
            Vector3 ___targetPlayerPovPosition)
        {
            // Once failed, vanilla camera motion stands on its own.
            if (_failed) return;
            try { Follow(__instance, __state, ___targetPlayerPovPosition); }
            catch (Exception problem)
            {
                _failed = true;
                _have = false;
                Plugin.Log.LogWarning($"[FinalAscent] Camera hold off for this session: {problem.GetType().Name}: {problem.Message}");
            }
        }

        private static void Follow(MainCameraMovement cam, Vector3 before, Vector3 target)
        {
            float ramp = Character.localCharacter != null ? FinalAscentStandHold.BuilderRamp(target) : 0f;
            // Outside a builder ramp the continuity chain breaks, so the next ramp starts from a
            // resync.
            if (ramp <= 0f) { _have = false; return; }
            var transform = cam.transform;
            // Corrections accumulate on the camera's previously written position;
            // any external write resyncs.
            bool continuous = _have && _frame == Time.frameCount - 1 && before == _written;
            var offset = continuous
                ? Step(_target, _offset, target, cam.characterPovMaxDistance,
                    Time.deltaTime * cam.characterPovLerpRate)
                : transform.position - target;
            if (!continuous) Resyncs++;
            var corrected = target + offset;
            // At ramp 1 the corrected position is written as is; below it, blended in.
            var live = transform.position;
            // Blending by ramp lets the hold fade in and out without a jump at the ramp's edges.
            transform.position = ramp >= 1f ? corrected : Vector3.Lerp(live, corrected, ramp);
            if (FinalAscentJitterProbe.Live)
            {
                Shift = (transform.position - live).magnitude;
                ShiftFrame = Time.frameCount;
            }
            _have = true;
            _frame = Time.frameCount;
            _target = target;
            _offset = offset;
            _written = transform.position;
            Frames++;
        }

        // Closed-form step of the offset: carried over from the last target, clamped to
        // the max distance, then shrunk by the frame's lerp factor.
        internal static Vector3 Step(Vector3 lastTarget, Vector3 lastOffset, Vector3 target,
            float most, float t)
        {
            // The previous offset is carried onto the new target by adding how far the target
            // moved: target moving 0.05 up with offset 0 gives an offset of -0.05.
            var offset = lastTarget - target + lastOffset;
            if (offset.magnitude > most) offset = offset.normalized * most;
            // t is clamped to at most 1, so a long frame brings the offset to zero but never past
            // it.
            return offset * (1f - Mathf.Clamp01(t));
        }

        // Offline checks of the model against a simulated vanilla follow.
        internal static List<string> SelfTest()
        {
            var lines = new List<string>();
            void Check(string what, bool ok) => lines.Add((ok ? "ok " : "FAIL ") + "camera hold: " + what);
            var start = new Vector3(0f, 13723f, 13240f);
            var target = start;
            double vanilla = 13723.0;
            var lastPresented = start;
            var heldOffset = Vector3.zero;
            // About 1/8.6, standing in for deltaTime times the lerp rate in every frame.
            var rate = 0.11627907f;
            double lagVanilla = 0, lagHeld = 0;
            for (int frame = 0; frame < 400; frame++)
            {
                // The target wobbles 3 mm and creeps 0.2 mm per frame, a few ULPs near 13.7 km
                // where a float step is about 0.98 mm.
                var at = new Vector3(0f, (float)(13723.0 + 0.003 * Math.Sin(frame * 0.15) + 0.0002 * frame), 13240f);
                vanilla += (at.y - vanilla) * rate;
                target = Vector3.Lerp(target, at, rate);
                heldOffset = Step(lastPresented, heldOffset, at, 0.1f, rate);
                lastPresented = at;
                var corrected = at + heldOffset;
                // The first 40 frames are skipped so start-up settling does not count as lag.
                if (frame >= 40)
                {
                    lagVanilla = Math.Max(lagVanilla, Math.Abs(target.y - vanilla));
                    lagHeld = Math.Max(lagHeld, Math.Abs(corrected.y - vanilla));
                }
            }
            Check("vanilla lerp strays over 2 mm (" + (lagVanilla * 1000).ToString("F2") + " mm)", lagVanilla > 0.002);
            // 9.765625E-4 is the float spacing between 8192 and 16384, so this allows one ULP at
            // this height.
            Check("held camera within one ULP (" + (lagHeld * 1000).ToString("F2") + " mm)", lagHeld <= 9.765625E-4);
            // With t 0, an offset of 1 m must clamp to exactly the 0.1 m max distance.
            var held2 = Step(start, Vector3.zero, start + new Vector3(0f, 1f, 0f), 0.1f, 0f);
            Check("offset clamps to the vanilla 0.1 m", Mathf.Abs(held2.magnitude - 0.1f) < 1e-5f);
            return lines;
        }
    }
}
