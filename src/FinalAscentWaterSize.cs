/*
 * Keeps water zones and flower fields in step with the rebuilt map. A postfix on WaterZone.Awake,
 * plus FitAll and Refit, recentre each zone's private bounds on its transform at the size first
 * recorded for it and raise the top to just above its water plane. A staggered postfix on
 * WaterZone.Update refits each zone once every 128 frames and drops destroyed characters from its
 * tracked dictionary. FinalAscentFlowers.Regather has every active SimpleDrawMesh gather its pools
 * again and logs how far its drawn centre moved.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Fit each WaterZone's bounds to its water plane after Final Ascent rebuilds the vanilla geometry.
    [HarmonyPatch]
    internal static class FinalAscentWaterFit
    {
        private const float Above = 0.08f;
        /// <summary>
        /// Each zone's size as first seen, keyed by component; Prune removes entries for destroyed
        /// zones.
        /// </summary>
        private static readonly Dictionary<Component, Vector3> Original = new();
        private static FieldInfo _bounds, _plane;

        /// <summary>On a scene change: forgets the zones that were destroyed; returns how many.</summary>
        internal static int Prune()
        {
            var gone = new List<Component>();
            foreach (Component zone in Original.Keys)
                if (zone == null) gone.Add(zone);
            foreach (Component zone in gone) Original.Remove(zone);
            return gone.Count;
        }

        /// <summary>
        /// Without a WaterZone type the patch is not applied.
        /// </summary>
        private static bool Prepare() => AccessTools.TypeByName("WaterZone") != null;

        /// <summary>
        /// Also caches the private fields that Fit reads and writes.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            System.Type type = AccessTools.TypeByName("WaterZone");
            _bounds = AccessTools.Field(type, "zoneBounds");
            _plane = AccessTools.Field(type, "waterPlane");
            return AccessTools.Method(type, "Awake");
        }

        private static void Postfix(Component __instance) => Fit(__instance);

        internal static void FitAll()
        {
            System.Type type = AccessTools.TypeByName("WaterZone");
            if (type == null) return;
            foreach (Object zone in Object.FindObjectsByType(type, FindObjectsInactive.Include, FindObjectsSortMode.None))
                Fit(zone as Component);
        }

        internal static void Refit(Component zone) => Fit(zone);

        private static void Fit(Component zone)
        {
            // Does nothing while the mode is inactive or when either field was not found.
            if (!FinalAscent.Active || zone == null || _bounds == null || _plane == null) return;
            MeshRenderer plane = _plane.GetValue(zone) as MeshRenderer;
            if (plane == null) return;

            Bounds bounds = (Bounds)_bounds.GetValue(zone);
            // The first size is kept so repeated fits never grow the box from an already raised
            // top.
            if (!Original.TryGetValue(zone, out Vector3 size))
                Original[zone] = size = bounds.size;
            bounds = new Bounds(zone.transform.position, size);
            // Example: a zone centred at y 0 with height 4 tops out at 2; a plane topping at 3
            // raises max.y to 3.08 while min.y stays at -2.
            float need = plane.bounds.max.y + Above;
            // A top already above the plane is left as is, never lowered.
            if (bounds.max.y < need) bounds.SetMinMax(bounds.min, new Vector3(bounds.max.x, need, bounds.max.z));
            _bounds.SetValue(zone, bounds);
        }
    }

    /// Once every 128 frames per zone: refit the bounds and drop destroyed characters from the tracked set.
    [HarmonyPatch]
    internal static class FinalAscentWaterPrune
    {
        private static readonly List<object> Gone = new();
        private static FieldInfo _tracked;

        private static bool Prepare() => AccessTools.TypeByName("WaterZone") != null;

        private static MethodBase TargetMethod()
        {
            System.Type type = AccessTools.TypeByName("WaterZone");
            _tracked = AccessTools.Field(type, "trackedCharacters");
            return AccessTools.Method(type, "Update");
        }

        private static void Postfix(Component __instance)
        {
            // Adding the instance ID spreads zones over different frames; the & 127 test passes
            // once per 128 frames for each zone.
            if (!FinalAscent.Active || _tracked == null || ((Time.frameCount + __instance.GetInstanceID()) & 127) != 0) return;
            FinalAscentWaterFit.Refit(__instance);
            if (!(_tracked.GetValue(__instance) is IDictionary tracked)) return;

            // Keys are collected first and removed afterwards, since the dictionary cannot change
            // while its keys are enumerated.
            Gone.Clear();
            foreach (object key in tracked.Keys)
            {
                // Destroyed characters stay behind as Unity-null keys.
                if (key is Object current && current == null)
                    Gone.Add(key);
            }
            foreach (object key in Gone) tracked.Remove(key);
        }
    }

    /// Re-gather flower fields after the map was rebuilt.
    internal static class FinalAscentFlowers
    {
        private const string Tag = "[FinalAscent]";

        // Flowers on the summit chain get a longer cull distance so they stay visible from afar.
        private const float ChainCull = 140f;

        /// Re-gather every flower field; report the largest snapshot offset solely as a map diagnostic.
        internal static void Regather()
        {
            int gathered = 0;
            float worst = 0f;
            foreach (SimpleDrawMesh meadow in Object.FindObjectsByType<SimpleDrawMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (meadow == null || meadow.drawPools == null || !meadow.isActiveAndEnabled) continue;
                // The centre is taken before and after gathering to measure how far the old
                // snapshot sat from the current flowers.
                Vector3 snapshot = Centre(meadow);
                meadow.GatherPools();
                Vector3 now = Centre(meadow);
                // A NaN centre, meaning no matrices were found, counts as no offset.
                float gap = float.IsNaN(snapshot.x) || float.IsNaN(now.x) ? 0f : Vector3.Distance(snapshot, now);
                worst = Mathf.Max(worst, gap);

                // Only fields under the summit keeper in a chain build get a cull distance of at
                // least 140.
                if (FinalAscentBuilder.ChainBuild && FinalAscentBuilder.SummitKeeper != null && meadow.transform.IsChildOf(FinalAscentBuilder.SummitKeeper.transform))
                    meadow.cullDistance = Mathf.Max(meadow.cullDistance, ChainCull);

                gathered++;
                Plugin.Detail($"{Tag}   Blumenfeld '{meadow.transform.parent?.name}/{meadow.name}': Foto lag {gap:F1} daneben, Sichtweite {meadow.cullDistance:F0}.");
            }
            Plugin.Log.LogInfo($"{Tag} Flower fields regathered: {gathered}, old snapshot was off by up to {worst:F1} units.");
        }

        private static Vector3 Centre(SimpleDrawMesh draw)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (DrawPool pool in draw.drawPools)
            {
                if (pool?.matricies == null) continue;
                // Index 0 of each pool is skipped.
                for (int i = 1; i < pool.matricies.Length; i++)
                {
                    // Column 3 of a transform matrix holds its translation.
                    sum += (Vector3)pool.matricies[i].GetColumn(3);
                    count++;
                }
            }
            return count > 0 ? sum / count : new Vector3(float.NaN, float.NaN, float.NaN);
        }
    }
}
