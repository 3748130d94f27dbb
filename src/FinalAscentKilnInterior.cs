/*
 * Keeps the height fog amount at zero while the run is inside a Kiln stage. It checks the stage
 * every 0.25 s of unscaled time but clears the global every frame. While the Sleeping Fog lift is
 * above zero, it leaves the fog alone. On entry it logs the fog values and profiles; on exit it
 * logs how many frames it cleared and the largest amount it saw.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentKilnInterior
    {
        private const string Tag = "[FinalAscent]";
        private static readonly int Amount = Shader.PropertyToID("HeightFogAmount");
        private static readonly int Height = Shader.PropertyToID("HeightFogHeight");
        private static readonly int Soften = Shader.PropertyToID("GloomSoften");
        private static readonly int Deep = Shader.PropertyToID("DeepFogColor");

        private const float CheckEvery = 0.25f;
        private static float _nextCheck;
        /// <summary>
        /// int.MinValue means outside any Kiln; otherwise it holds the stage key from
        /// FinalAscentSegments.KeyOf.
        /// </summary>
        private static int _kiln = int.MinValue;
        private static string _label;
        private static int _cleared;
        private static float _peak;

        internal static void Tick()
        {
            if (!FinalAscent.Active) { Leave(); return; }
            float now = Time.unscaledTime;
            if (now >= _nextCheck) { _nextCheck = now + CheckEvery; Look(); }
            if (_kiln == int.MinValue || FinalAscentSleepFogSky.Lift > 0f) return;
            float fog = Shader.GetGlobalFloat(Amount);
            // A zero amount needs no write and is not counted, so _cleared and _peak reflect only
            // frames where a nonzero amount was found and zeroed.
            if (fog == 0f) return;
            Shader.SetGlobalFloat(Amount, 0f);
            // Only the first cleared frame of each visit is logged; later frames just add to the
            // count and peak reported by Leave.
            if (_cleared == 0)
                Plugin.Log.LogInfo($"[FinalAscent] Kiln interior: height fog {F(fog)} cleared in {_label} (profile {Profiles()}).");
            _cleared++;
            _peak = Mathf.Max(_peak, fog);
        }

        private static void Look()
        {
            FinalAscentStage stage = FinalAscentPlace.InRun() ? FinalAscentSegments.CurrentStage : null;
            if (stage == null || stage.Kind != ChainKind.Kiln) { Leave(); return; }
            int key = FinalAscentSegments.KeyOf(stage);
            if (key == _kiln) return;
            // Leave first, so a move from one fork's Kiln to another's never reads
            // as "still inside" - the gate key is the stage, not the kind.
            Leave();
            _kiln = key;
            _label = stage.Ordinal >= 0 ? $"Kiln slot {stage.Ordinal + 1}" : $"{stage.Type} (classic)";
            Color c = Shader.GetGlobalColor(Deep);
            Plugin.Log.LogInfo($"[FinalAscent] Kiln interior: {_label} entered - height fog forced to 0 while inside (was {F(Shader.GetGlobalFloat(Amount))} at {F(Shader.GetGlobalFloat(Height))}, soften {F(Shader.GetGlobalFloat(Soften))}, deep ({F(c.r)}, {F(c.g)}, {F(c.b)}); profile {Profiles()}{(FinalAscentSleepFogSky.Lift > 0f ? "; Sleeping Fog holds it for now" : "")}).");
        }

        private static void Leave()
        {
            if (_kiln == int.MinValue) return;
            Plugin.Log.LogInfo($"{Tag} Kiln interior: left {_label} - height fog cleared in {_cleared} frame(s){(_cleared > 0 ? ", peak " + F(_peak) : "")}.");
            _kiln = int.MinValue; _cleared = 0; _peak = 0f;
        }

        private static string Profiles()
        {
            var mgr = DayNightManager.instance;
            return mgr == null ? "n/a" : $"'{(mgr.currentProfile != null ? mgr.currentProfile.name : "-")}' -> '{(mgr.newProfile != null ? mgr.newProfile.name : "-")}'";
        }

        private static string F(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
