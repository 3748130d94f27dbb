/*
 * Swaps the global fog cutout shader values for a crater cut above a Kiln stage while the run is
 * in one, and puts the earlier values back afterwards. FinalAscentKilnCrater holds the pure maths:
 * where the crater sits for a fork's frame and grow, how strongly fog is cut at a given distance,
 * and how the cut amount hands over from the earlier cutout to the crater. FinalAscentKilnCut.Tick
 * runs every frame and finds the current Kiln stage. When it takes ownership, it snapshots the
 * existing cutout, then fades a level from 0 to 2 and back, writing blended globals each frame.
 * Release or Stop write the snapshot back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal static class FinalAscentKilnCrater
    {
        /// <summary>
        /// Fog is cut by the full CraterAmount within CraterMin of the point and not at all beyond
        /// CraterMax. CraterFor widens both radii by a fork's upward grow.
        /// </summary>
        internal const float CraterMin = 200f, CraterMax = 550f;
        internal const float CraterAmount = 0.6f;

        // vanilla's own summit cutout spot, relative to the fork's root frame.
        internal static readonly Vector3 CraterPoint = new Vector3(14.2f, 1208.8f, 2008.7f);

        // where its crater would sit with a fork's grow added.
        internal static Vector3 CraterFor(Vector3 frame, Vector3 grow, out float min, out float max)
        {
            // Only upward grow widens the radii, so a negative y leaves them at their base values,
            // while the point still moves by the full grow vector. For example, grow.y 1460 gives
            // min 1660 and max 2010.
            min = CraterMin + Mathf.Max(0f, grow.y);
            max = CraterMax + Mathf.Max(0f, grow.y);
            return frame + CraterPoint + grow;
        }

        /// <summary>
        /// Returns the fog multiplier at a distance: 1 - amount inside min, 1 beyond max, and a
        /// smoothstep between. With the crater constants, distance 0 gives 0.4 and 600 gives 1. The
        /// midpoint 375 gives t 0.5, smoothstep 0.5, and so 0.7.
        /// </summary>
        internal static float CutFactor(float distance, float min, float max, float amount)
        {
            // The 0.01 floor keeps the division finite when max is not above min; the factor then
            // jumps from the inner value to 1 right at min.
            float t = Mathf.Clamp01((distance - min) / Mathf.Max(0.01f, max - min));
            return Mathf.Lerp(1f - amount, 1f, t * t * (3f - 2f * t));
        }

        /// <summary>
        /// Maps the 0..2 fade level to a cut amount. Below 1, the previous owner's amount fades
        /// linearly to zero; from 1 to 2, the crater amount rises from zero. With theirs 0.5: level
        /// 0.5 gives 0.25, level 1 gives 0, level 1.5 gives 0.3 and level 2 gives 0.6. The amount
        /// is zero at level 1, where Write switches position, so the switch happens while the cut
        /// has no effect.
        /// </summary>
        internal static float AmountAt(float level, float theirs)
        {
            return level < 1f ? theirs * (1f - Mathf.Clamp01(level)) : CraterAmount * Mathf.Clamp01(level - 1f);
        }

        /// <summary>
        /// Reports each check through the callback as a label, a pass result and optional detail
        /// text. The camp point is about 351.5 from CraterPoint, giving t 0.433 and a factor near
        /// 0.64. The shaft point is about 164.7 away, inside min, so it gets 0.4.
        /// </summary>
        internal static void SelfTest(Action<string, bool, string> check)
        {
            float campDist = CutFactor(Vector3.Distance(new Vector3(-1.3f, 861.6f, 1955.9f), CraterPoint), CraterMin, CraterMax, CraterAmount);
            float shaftDist = CutFactor(Vector3.Distance(new Vector3(3.1f, 1050f, 2051f), CraterPoint), CraterMin, CraterMax, CraterAmount);
            bool steps = Mathf.Abs(CutFactor(0f, CraterMin, CraterMax, CraterAmount) - 0.4f) < 1e-5f
                && CutFactor(CraterMax + 50f, CraterMin, CraterMax, CraterAmount) == 1f
                && Mathf.Abs(CutFactor((CraterMin + CraterMax) * .5f, CraterMin, CraterMax, CraterAmount) - .7f) < 1e-5f;
            bool smooth = true;
            float prev = 0f;
            // Samples every 25 units out to 700 and requires that the factor never falls as
            // distance grows.
            for (float d = 0f; d <= 700f; d += 25f)
            {
                float f = CutFactor(d, CraterMin, CraterMax, CraterAmount);
                smooth &= f >= prev - 1e-6f;
                prev = f;
            }
            check("Kiln crater cut: vanilla cut 0.4 inside min, none past max, smooth between; camp ~0.64, upper shaft 0.4", steps & smooth
                && Mathf.Abs(campDist - 0.64f) < 0.02f && Mathf.Abs(shaftDist - 0.4f) < 1e-4f,
                string.Format(CultureInfo.InvariantCulture, "camp {0:0.###}, shaft {1:0.###}", campDist, shaftDist));

            bool over = AmountAt(0f, 0.5f) == 0.5f && AmountAt(1f, 0.5f) == 0f && Mathf.Abs(AmountAt(.5f, 0.5f) - .25f) < 1e-6f && Mathf.Abs(AmountAt(1.5f, 0.5f) - .3f) < 1e-6f && Mathf.Abs(AmountAt(2f, .5f) - CraterAmount) < 1e-6f;
            check("Kiln crater cut: hand-over fades theirs out, then the crater cut in", over, null);

            Vector3 frame = new Vector3(10f, 900f, 3000f);
            Vector3 flat = CraterFor(frame, Vector3.zero, out float flatMin, out float flatMax);
            // A grow of 1460 on y must lift the point by exactly that much and add it to both
            // radii, giving 1660 and 2010.
            Vector3 grown = CraterFor(frame, new Vector3(0f, 1460f, 0f), out float grownMin, out float grownMax);
            check("Kiln crater cut: point on the root frame, a grown crater rises with widened radii",
                flat == frame + CraterPoint && flatMin == CraterMin && flatMax == CraterMax
                && grown == flat + new Vector3(0f, 1460f, 0f) && grownMin == 1660f && grownMax == 2010f, null);
        }
    }

    internal static class FinalAscentKilnCut
    {
        private const string Tag = "[FinalAscent]";
        private const float Fade = 1f;
        /// <summary>
        /// Set from the first Tick that has an aim until Release, Stop or a scene change. While it
        /// is set, the _under fields hold the cutout to restore.
        /// </summary>
        private static bool _owning;
        /// <summary>
        /// Runs from 0 to 2. At 0 the earlier cutout is untouched, at 1 there is no cut at all, and
        /// at 2 the full crater cut applies.
        /// </summary>
        private static float _level;
        /// <summary>
        /// Handle of the active scene at takeover; Tick drops ownership when the handle differs.
        /// </summary>
        private static int _scene;
        private static FinalAscentStage _aimedAt;
        /// <summary>
        /// _stage is the throttled lookup result. _seen is the stage last handed to Aim, so Aim
        /// runs only when the stage changes.
        /// </summary>
        private static FinalAscentStage _seen, _stage;
        private static float _nextCheck;
        private const float CheckEvery = 0.25f;
        private static Vector4 _underPos;
        private static float _underMin, _underMax, _underAmount;

        // what THIS owner last wrote, so an OTHER owner is caught and absorbed.
        private static Vector4 _wrotePos;
        private static float _wroteMin, _wroteMax, _wroteAmount;
        private static readonly int PositionId = Shader.PropertyToID("FogCutoutPosition");
        private static readonly int MinId = Shader.PropertyToID("FogCutoutMin");
        private static readonly int MaxId = Shader.PropertyToID("FogCutoutMax");
        private static readonly int AmountId = Shader.PropertyToID("FogCutoutAmount");

        /// <summary>
        /// Set by Aim and read by Write; they keep their last values after the aim is cleared.
        /// </summary>
        internal static float Min { get; private set; } = 200f;
        internal static float Max { get; private set; } = 550f;

        internal static Vector3 Crater { get; private set; }

        internal static bool Aimed => _aimedAt != null;

        /// <summary>
        /// Reads 0 whenever nothing is owned, even if _level still holds an old value.
        /// </summary>
        internal static float Level => _owning ? _level : 0f;

        /// <summary>
        /// The stage lookup runs at most every 0.25 s of unscaled time, but runs every frame once
        /// FinalAscent is inactive, so the stage clears without delay.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime >= _nextCheck || !FinalAscent.Active)
            {
                _nextCheck = Time.unscaledTime + CheckEvery;
                _stage = FinalAscent.Active && FinalAscentPlace.InRun() ? FinalAscentSegments.CurrentStage : null;
                if (_stage != null && _stage.Kind != ChainKind.Kiln) _stage = null;
            }
            FinalAscentStage stage = _stage;
            int scene = SceneManager.GetActiveScene().handle;
            // On a scene change, ownership is dropped without restoring the snapshot. Clearing
            // _seen makes the same stage run Aim again below, which leads to a fresh snapshot in
            // the new scene.
            if (_owning && scene != _scene)
            {
                _owning = false;
                _aimedAt = null;
                _seen = null;
                Plugin.Log.LogInfo("[FinalAscent] Kiln crater cut: scene changed, dropped without writing back.");
            }
            if (!ReferenceEquals(stage, _seen))
            {
                _seen = stage;
                Aim(stage);
            }
            // Takeover starts at level 0 and snapshots the four globals as they are now. While
            // owning, Notice folds in changes made by others instead.
            if (!_owning)
            {
                if (_aimedAt == null) return;
                _owning = true;
                _scene = scene;
                _level = 0f;
                _underPos = Shader.GetGlobalVector(PositionId);
                _underMin = Shader.GetGlobalFloat(MinId);
                _underMax = Shader.GetGlobalFloat(MaxId);
                _underAmount = Shader.GetGlobalFloat(AmountId);
                Plugin.Log.LogInfo($"[FinalAscent] Kiln crater cut: taking over from the cutout at {V(_underPos)} (min {F(_underMin)}, max {F(_underMax)}, amount {F(_underAmount)}).");
            }
            else
            {
                Notice();
            }
            // Once FinalAscent is off and nothing is aimed, the snapshot is restored at once
            // rather than faded.
            if (!FinalAscent.Active && _aimedAt == null) { Release(); return; }
            // Fade is seconds per level unit, so a full hand-over from 0 to 2 takes two seconds of
            // scaled frame time.
            _level = Mathf.MoveTowards(_level, _aimedAt != null ? 2f : 0f, Time.deltaTime / Fade);
            if (_level <= 0f && _aimedAt == null) { Release(); return; }
            Write();
        }

        /// <summary>
        /// Restores the snapshot at once, without fading or logging. Clearing _seen lets a later
        /// Tick aim again at the same stage.
        /// </summary>
        internal static void Stop()
        {
            if (_owning)
            {
                _owning = false;
                Shader.SetGlobalVector(PositionId, _underPos);
                Shader.SetGlobalFloat(MinId, _underMin);
                Shader.SetGlobalFloat(MaxId, _underMax);
                Shader.SetGlobalFloat(AmountId, _underAmount);
            }
            _aimedAt = null;
            _seen = null;
        }

        /// <summary>
        /// Clearing the aim first means a stage without a usable frame makes Tick fade back toward
        /// the snapshot rather than keep the old crater.
        /// </summary>
        private static void Aim(FinalAscentStage stage)
        {
            _aimedAt = null;
            if (stage == null || !Frame(stage, out Vector3 frame, out Vector3 grow))
            {
                if (_owning)
                    Plugin.Log.LogInfo($"[FinalAscent] Kiln crater cut: left the Kiln, fading back to the cutout at {V(_underPos)}.");
                return;
            }
            _aimedAt = stage;
            Crater = FinalAscentKilnCrater.CraterFor(frame, grow, out float min, out float max);
            Min = min;
            Max = max;
            Plugin.Log.LogInfo($"[FinalAscent] Kiln crater cut: {(stage.Ordinal >= 0 ? $"Kiln slot {stage.Ordinal + 1}" : "classic Kiln")} gets vanilla's summit cutout at {V(Crater)} (min {F(min)}, max {F(max)}, amount {F(FinalAscentKilnCrater.CraterAmount)}).");
        }

        /// <summary>
        /// Stages with Ordinal 0 or more take their frame from the matching chain instance's root
        /// plus FinalAscentGrow.Lead, and their grow from FinalAscentGrow.Back. A negative Ordinal
        /// uses the stage's own root with no grow. Returns false when no root can be found.
        /// </summary>
        private static bool Frame(FinalAscentStage stage, out Vector3 frame, out Vector3 grow)
        {
            frame = Vector3.zero;
            grow = Vector3.zero;
            if (stage.Ordinal >= 0)
            {
                List<ChainInstance> instances = FinalAscentChain.Instances;
                ChainInstance chain = stage.Ordinal < instances.Count ? instances[stage.Ordinal] : null;
                if (chain == null || chain.Kind != ChainKind.Kiln || chain.Root == null) return false;
                frame = chain.Root.transform.position + FinalAscentGrow.Lead(chain);
                grow = FinalAscentGrow.Back(chain);
                return true;
            }
            if (stage.Root == null) return false;
            frame = stage.Root.transform.position;
            return true;
        }

        /// <summary>
        /// A global that differs from what Write last set was changed by someone else, so it
        /// replaces the snapshot. The fade below level 1 and the final restore then use that newer
        /// value.
        /// </summary>
        private static void Notice()
        {
            Vector4 pos = Shader.GetGlobalVector(PositionId);
            if (pos != _wrotePos) _underPos = pos;
            float min = Shader.GetGlobalFloat(MinId);
            if (min != _wroteMin) _underMin = min;
            float max = Shader.GetGlobalFloat(MaxId);
            if (max != _wroteMax) _underMax = max;
            float amount = Shader.GetGlobalFloat(AmountId);
            if (amount != _wroteAmount) _underAmount = amount;
        }

        private static void Write()
        {
            // Below level 1, the earlier position and radii stay in place while their amount
            // fades; from 1 on, the crater's values are used. Recording each written value in the
            // _wrote fields lets Notice tell these writes apart from others'.
            bool ours = _level >= 1f;
            _wrotePos = ours ? (Vector4)Crater : _underPos;
            _wroteMin = ours ? Min : _underMin;
            _wroteMax = ours ? Max : _underMax;
            _wroteAmount = FinalAscentKilnCrater.AmountAt(_level, _underAmount);
            Shader.SetGlobalVector(PositionId, _wrotePos);
            Shader.SetGlobalFloat(MinId, _wroteMin);
            Shader.SetGlobalFloat(MaxId, _wroteMax);
            Shader.SetGlobalFloat(AmountId, _wroteAmount);
        }

        private static void Release()
        {
            _owning = false;
            Shader.SetGlobalVector(PositionId, _underPos);
            Shader.SetGlobalFloat(MinId, _underMin);
            Shader.SetGlobalFloat(MaxId, _underMax);
            Shader.SetGlobalFloat(AmountId, _underAmount);
            Plugin.Log.LogInfo($"[FinalAscent] Kiln crater cut: released, cutout back at {V(_underPos)} (amount {F(_underAmount)}).");
        }

        private static string F(float value)
        {
            // Invariant culture keeps a dot as the decimal separator in any locale, with up to
            // three decimals.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string V(Vector4 v)
        {
            return "(" + F(v.x) + " / " + F(v.y) + " / " + F(v.z) + ")";
        }
    }
}
