using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Fog reach: on raised stages the global MAXFOG is stretched beyond the
    // distance vanilla writes for the frame. The postfix on
    // AmbienceManager.Update replaces the value the Update has already
    // written, scaled by the stage's percent and eased between stages.
    //
    // The reach blends against ambience.maxFog: the full reach lands only
    // where vanilla could already see far, and it is held back inside dome
    // interiors and in the Kiln ambience.
    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    internal static class FinalAscentFogReach
    {
        private const string Tag = "[FinalAscent]";
        private const float Pace = 0.5f;

        private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
        private static readonly AccessTools.FieldRef<SpecialDayManager, float> StartFog =
            StartFogField();
        private static float _factor = 1f;
        /// <summary>
        /// int.MinValue means no stage seen yet in this run, kept apart from -1, which means no
        /// current stage.
        /// </summary>
        private static int _place = int.MinValue;
        /// <summary>
        /// Stays true until the first stage of a run has been taken, and is set again on every
        /// reset.
        /// </summary>
        private static bool _snap = true;
        private static bool _wasInside;
        private static float _inside;
        private static bool _wasKiln;
        private static float _kiln;
        /// <summary>
        /// The zones array last scanned; KilnZones is rebuilt only when the manager hands out a
        /// different array.
        /// </summary>
        private static SpecialDayZone[] _zoneList;
        private static bool _broken;

        internal static bool Scaling { get; private set; }
        internal static float Share { get; private set; } = 1f;
        internal static float FactorNow { get { return _factor; } }
        internal static float InsideNow { get { return _inside; } }
        internal static float KilnNow { get { return _kiln; } }

        internal static float FactorFor(int percent)
        {
            // Stages at or below 100 % keep factor 1; above it every 400 points add one, so 200 %
            // gives 1.25 and 500 % gives 2.
            return percent > 100 ? 1f + (percent - 100) / 400f : 1f;
        }

        // Dome interior proximity over every Kiln / Citadel instance, taken
        // from the camera position.
        private static float Inside()
        {
            Transform camera = MainCamera.instance != null
                ? MainCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            if (camera == null) return 0f;
            float inside = 0f;
            foreach (ChainInstance instance in FinalAscentChain.Instances)
            {
                if (instance.Kind != ChainKind.Kiln && instance.Kind != ChainKind.Citadel) continue;
                if (instance.Root == null || !instance.Root.activeInHierarchy) continue;
                // Depth expects this position relative to the instance; a negative Grow.y is
                // floored at 0 so it never lowers the ceiling.
                Vector3 relative =
                    camera.position - instance.Root.transform.position -
                    FinalAscentGrow.Lead(instance);
                // The deepest dome wins: overlapping interiors take the maximum and never add up.
                inside = Mathf.Max(inside, FinalAscentDomeInside.Depth(
                    instance.Kind, relative, Mathf.Max(0f, instance.Grow.y)));
            }
            return inside;
        }

        private static readonly List<SpecialDayZone> KilnZones = new List<SpecialDayZone>();

        // The Kiln ambience weight: how strongly the observed character is
        // inside one of the volcano SpecialDay zones (the basin, the shaft or
        // the dome), easing out over the zone's blend size.
        private static float KilnAmbience()
        {
            SpecialDayManager manager = SpecialDayManager.instance;
            Character observed = Character.observedCharacter;
            if (manager == null || manager.zones == null || observed == null) return 0f;
            if (manager.zones != _zoneList)
            {
                _zoneList = manager.zones;
                KilnZones.Clear();
                foreach (SpecialDayZone zone in manager.zones)
                {
                    if (zone == null || zone.globalZone) continue;
                    // Names must match exactly, and global zones never count.
                    if (zone.name == "SpecialDay Volcano" || zone.name == "SpecialDay Volcano Shaft" || zone.name == "SpecialDay Volcano Dome")
                        KilnZones.Add(zone);
                }
            }
            Vector3 center = observed.Center;
            float weight = 0f;
            foreach (SpecialDayZone zone in KilnZones)
            {
                if (zone == null || !zone.gameObject.activeInHierarchy) continue;
                if (!zone.ObservedCharWithinBounds()) continue;
                float distance = Vector3.Distance(center, zone.bounds.ClosestPoint(center));
                // blendSize is floored at 0.01 so a zero blend size cannot divide by zero.
                float outside = distance / Mathf.Max(0.01f, zone.blendSize);
                // The weight reaches 0 at half the blend size out; with blend 20 and distance 5,
                // it is 1 - 0.25 * 2 = 0.5.
                weight = Mathf.Max(weight, Mathf.Clamp01(1f - outside * 2f));
            }
            return weight;
        }

        // The blend itself, kept as a pure function so a test can hold it:
        // the full reach lands only where vanilla could already see as far as
        // `clear`; where vanilla is choked the stock distance stays.
        internal static float Reach(float sight, float clear, float factor)
        {
            // A choked vanilla distance or a factor of 1 or below leaves the distance as it is.
            if (clear <= 1f || factor <= 1f) return sight;
            float weight = Mathf.Clamp01(sight / clear);
            // Squared weight, so partial sight gains little: sight 200, clear 400, factor 2 gives
            // 250, while sight 400 gives 800.
            return sight * (1f + (factor - 1f) * weight * weight);
        }

        // Priority Last puts this postfix behind any other MAXFOG writer.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(AmbienceManager __instance)
        {
            // One failure turns the reach off for the rest of the session.
            if (_broken) return;
            try
            {
                Apply(__instance);
            }
            catch (Exception ex)
            {
                _broken = true;
                Scaling = false;
                Plugin.Log.LogError(Tag + " Fog reach failed and is off for this session: " + ex);
            }
        }

        private static void Apply(AmbienceManager ambience)
        {
            List<ChainBlock> run = FinalAscentChain.Run;
            bool active = FinalAscentBuilder.ChainBuild && FinalAscentBuilder.Ready
                && !FinalAscentBuilder.Building && FinalAscentChain.HasScale(run)
                && Zorro.Core.Singleton<MapHandler>.Instance != null;
            if (!active)
            {
                // Leaving the mode must not leave a stale reach behind: the
                // next run's first stage may sit on the same slot index at a
                // different percent, which would start from the old factor.
                if (Scaling || _place != int.MinValue)
                {
                    Scaling = false;
                    Share = 1f;
                    _factor = 1f;
                    _inside = 0f;
                    _wasInside = false;
                    _kiln = 0f;
                    _wasKiln = false;
                    // Clearing the cached array forces the zone list to be rebuilt in the next
                    // run.
                    _zoneList = null;
                    KilnZones.Clear();
                    _place = int.MinValue;
                    _snap = true;
                }
                return;
            }
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            // Without a stage, or with an ordinal outside the run, place is -1 and the percent
            // falls back to 100, which is factor 1.
            int place = stage != null && stage.Ordinal >= 0 && stage.Ordinal < run.Count
                ? stage.Ordinal : -1;
            int percent = place >= 0 ? run[place].Percent : 100;
            float target = FactorFor(percent);
            // Dome interior only on raised stages.
            _inside = target > 1f ? Inside() : 0f;
            float shared = FinalAscentDomeInside.Factor(target, _inside);
            // The Kiln ambience keeps vanilla: factor 1 (vanilla fog
            // distance) where the basin weight is full, eased back to the
            // reach outside the basin.
            _kiln = target > 1f ? KilnAmbience() : 0f;
            shared = FinalAscentDomeInside.KilnVanilla(shared, _kiln);
            // This is vanilla's distance for the frame, used as the clear reference and in the
            // log.
            float here = ambience.maxFog;
            // After a stage change, the factor holds for that one frame and eases from the next.
            if (place != _place)
            {
                _place = place;
                // First frame of a run: the eased factor starts at the
                // destination instead of walking in from plain weather.
                if (_snap)
                {
                    _factor = shared;
                    _snap = false;
                }
                Note(stage, place, percent, shared, here);
            }
            else
            {
                // Eased: never a hard wall between stages.
                _factor = Mathf.MoveTowards(_factor, shared, Pace * Time.unscaledDeltaTime);
            }
            // The log names entering and leaving dome interiors.
            if (_wasInside ? _inside < 0.4f : _inside > 0.6f)
            {
                _wasInside = !_wasInside;
                Plugin.Log.LogInfo(Tag + " Fog reach: " + (_wasInside ? "inside" : "out of") +
                    " a dome interior, target factor " + shared.ToString("F2", CultureInfo.InvariantCulture) + ".");
            }
            // Same cadence for the basin weight: the log names the handover
            // onto vanilla fog distance, both ways.
            if (_wasKiln ? _kiln < 0.4f : _kiln > 0.6f)
            {
                _wasKiln = !_wasKiln;
                Plugin.Log.LogInfo(Tag + (_wasKiln
                    ? " Fog reach: Kiln ambience, vanilla fog distance (target factor " +
                      shared.ToString("F2", CultureInfo.InvariantCulture) + ")."
                    : " Fog reach: left the Kiln ambience, target factor " +
                      shared.ToString("F2", CultureInfo.InvariantCulture) + "."));
            }
            // Before adjusting, record how much of the maxFog vanilla writes
            // the global value holds.
            float value = Shader.GetGlobalFloat(MaxFog);
            // Another writer's value is respected: both Share and Reach start from the current
            // global, not from maxFog.
            Share = here > 1f ? Mathf.Clamp01(value / here) : 1f;
            Scaling = true;
            // At factor 1, nothing is written, and the global stays as the frame left it.
            if (_factor > 1f)
                Shader.SetGlobalFloat(MaxFog, Reach(value, here, _factor));
        }

        private static void Note(FinalAscentStage stage, int place, int percent, float factor, float here)
        {
            SpecialDayManager manager = SpecialDayManager.instance;
            // -1 drops the open-sky part of the log when the manager or the field is missing.
            float sky = manager != null && StartFog != null ? StartFog(manager) : -1f;
            string spot = stage != null ? string.Format("{0} slot {1}", stage.Kind, place + 1) : "no stage";
            string vanilla = sky > 0f
                ? "open sky " + F(sky) + " -> " + F(sky * factor) + ", "
                : "";
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Fog reach: {1} at {2} %, factor {3}, {4}" +
                "fog here {5} -> {6} (Caldera zone {7} -> {8}, Kiln {9} kept); weather sight unchanged.",
                Tag, spot, percent, factor.ToString("F2", CultureInfo.InvariantCulture),
                vanilla, F(here), F(here * factor), F(400), F(400 * factor), F(250)));
        }

        private static string F(float value)
        {
            return value.ToString("F0", CultureInfo.InvariantCulture);
        }

        // The start sky fog of the SpecialDayManager; null when the field
        // cannot be found.
        private static AccessTools.FieldRef<SpecialDayManager, float> StartFogField()
        {
            try
            {
                // The field is looked up first, so the accessor is built only when the field
                // exists; any other failure also returns null.
                return AccessTools.Field(typeof(SpecialDayManager), "startFog") != null
                    ? AccessTools.FieldRefAccess<SpecialDayManager, float>("startFog") : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
