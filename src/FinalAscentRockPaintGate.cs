/*
 * Holds back RockMaterialSwapper.Start during a final-ascent build and repaints the rocks in one
 * pass afterwards. The prefix skips Start and remembers each swapper in Waiting. PaintNow sets
 * _replaying so that any Start passes through. It gives each active swapper's material to every
 * mesh renderer under its parents, then sweeps the enclosing biome or biome variant for renderers
 * still wearing the placeholder material. Waiting is only counted for the log and is cleared at
 * the end.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(RockMaterialSwapper), "Start")]
    internal static class FinalAscentRockPaintGate
    {
        private const string Tag = "[FinalAscent]";
        private static bool _replaying;
        private static readonly List<RockMaterialSwapper> Waiting = new List<RockMaterialSwapper>();

        private const string Placeholder = "M_SaltRock";

        private static bool Prefix(RockMaterialSwapper __instance)
        {
            if (_replaying || !FinalAscent.Active || !FinalAscentBuilder.Building)
            {
                return true;
            }
            if (!Waiting.Contains(__instance))
            {
                Waiting.Add(__instance);
            }
            return false;
        }

        internal static void PaintNow()
        {
            _replaying = true;
            try
            {
                var found = 0;
                var painted = 0;
                var strays = 0;

                foreach (var one in UnityEngine.Object.FindObjectsByType<RockMaterialSwapper>(
                             FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    // Swappers without parents or a material are skipped and are not counted in
                    // found.
                    if (one == null || one.parents == null || one.mat == null)
                    {
                        continue;
                    }
                    foreach (var parent in one.parents)
                    {
                        if (parent == null)
                        {
                            continue;
                        }
                        // The true argument includes inactive children, so renderers under
                        // disabled parts are painted too.
                        foreach (var renderer in parent.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            if (renderer == null) continue;
                            renderer.sharedMaterial = one.mat;
                            painted++;
                        }
                    }
                    found++;
                    strays += Leftovers(one);
                }

                Plugin.Log.LogInfo($"{Tag} Rock recolored: {found} painters, {painted} renderers " +
                                   $"({Waiting.Count} of them were due during the build), " +
                                   $"plus {strays} stragglers with the placeholder color.");
            }
            finally
            {
                // This runs in finally so that an exception mid-pass still resets _replaying; left
                // true, it would let every later Start through even during a build.
                Waiting.Clear();
                _replaying = false;
            }
        }

        /// <summary>
        /// A prefix match with one exclusion: a name like "M_SaltRock2" counts as placeholder,
        /// while "M_SaltRockX1" does not.
        /// </summary>
        private static bool IsPlaceholder(Material mat)
        {
            return mat != null
                && mat.name.StartsWith(Placeholder, StringComparison.Ordinal)
                && !mat.name.StartsWith("M_SaltRockX", StringComparison.Ordinal);
        }

        private static int Leftovers(RockMaterialSwapper one)
        {
            // A swapper whose own material is the placeholder would only repaint the placeholder
            // with itself, so it is skipped.
            if (one == null || one.mat == null || IsPlaceholder(one.mat))
            {
                return 0;
            }
            var scope = ScopeOf(one.transform);
            if (scope == null)
            {
                return 0;
            }
            // if the scope is a BiomeVariant, we also visit the disabled ones.
            var varied = scope.GetComponent<BiomeVariant>() != null;
            var strays = 0;
            // When the scope is a plain Biome, inactive renderers are left untouched.
            foreach (var renderer in scope.GetComponentsInChildren<MeshRenderer>(varied))
            {
                if (renderer == null) continue;
                if (IsPlaceholder(renderer.sharedMaterial))
                {
                    renderer.sharedMaterial = one.mat;
                    strays++;
                }
            }
            if (strays > 0)
            {
                Plugin.Log.LogInfo($"{Tag}   {strays} rocks under '{scope.name}' still wore " +
                                   $"'{Placeholder}' and were switched to '{one.mat.name}' ({(varied ? "disabled ones included" : "visible only")}).");
            }
            return strays;
        }

        /// <summary>
        /// The nearest BiomeVariant ancestor wins over a Biome, and inactive ones are included.
        /// When neither is found the result is null, and Leftovers then changes nothing.
        /// </summary>
        private static Transform ScopeOf(Transform from)
        {
            var byVariant = from.GetComponentInParent<BiomeVariant>(true);
            if (byVariant != null)
            {
                return byVariant.transform;
            }
            var byBiome = from.GetComponentInParent<Biome>(true);
            return byBiome != null ? byBiome.transform : null;
        }
    }
}
