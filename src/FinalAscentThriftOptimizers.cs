/*
 * Replaces each GenericOptimizer's range check with one that reads cached character centres, but
 * only during an ItemOptimizationManager update. That update's prefix calls Begin, which stores
 * the Center of every character not marked dead and opens the pass, and its finalizer calls End on
 * every exit to close it. While the pass is open, each UpdateOptimization prefix asks Run, which
 * switches scripts itself and then skips the game's method. A false answer lets the game's method
 * run unchanged, and a fault in either prefix closes the pass and goes to FinalAscentThrift.Fail.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The optimizer pass asks every GenericOptimizer whether any living character is
    /// inside its range. The living characters' centres are cached once per pass, and
    /// each optimizer's check reads that cache and switches its scripts as the game would.
    /// </summary>
    internal static class FinalAscentThriftOptimizers
    {
        private const string Name = "optimizers";
        internal static HarmonyLib.AccessTools.FieldRef<GenericOptimizer, bool> ScriptsEnabled;
        private static int _count;
        /// <summary>
        /// True only between a successful Begin and the next End; Run answers only while it is set.
        /// </summary>
        private static bool _pass;
        private static long _fast;
        internal static FinalAscentThrift.Part Fix;

        internal static bool Ready()
        {
            // Both Prepare methods call Ready, so a second call returns here without joining a
            // second part.
            if (ScriptsEnabled != null) return true;
            if (!FinalAscentThrift.Can("optimizer pass", typeof(GenericOptimizer), nameof(GenericOptimizer.UpdateOptimization), "scriptsEnabled")) return false;
            ScriptsEnabled = AccessTools.FieldRefAccess<GenericOptimizer, bool>("scriptsEnabled");
            Fix = FinalAscentThrift.Join(Name, null, null, null, Census);
            return true;
        }

        // Caches the centre of every living character for this pass.
        internal static void Begin()
        {
            // Closed first, so a dead part or a fault leaves every check to the game.
            _pass = false;
            if (!FinalAscentThrift.Live(Fix) || ScriptsEnabled == null) return;
            try
            {
                _count = 0;
                List<Character> all = Character.AllCharacters;
                for (int i = 0; i < all.Count; i++)
                {
                    Character character = all[i];
                    if (character.data.dead) continue;
                    // The array is kept across passes and only grows: with 8 slots, a ninth living
                    // character resizes it to 16.
                    if (_count == _living.Length) Array.Resize(ref _living, _living.Length * 2);
                    _living[_count++] = character.Center;
                }
                _pass = true;
            }
            catch (Exception) { _pass = false; } // the game's own range branch then runs
        }

        internal static void End()
        {
            _pass = false;
        }

        /// <summary>Answers for the optimizer, or false to let the game's branch run.</summary>
        internal static bool Run(GenericOptimizer optimizer)
        {
            if (!_pass || Fix.Failed || optimizer.GetType() != typeof(GenericOptimizer)) return false; // subclasses keep their own rule
        // Squared distances avoid a square root. With a range of 10 the limit is 100, so a
        // character 9 units away (81) counts as near, and one exactly 10 away does not.
        float limit = optimizer.rangeToDisableScripts * optimizer.rangeToDisableScripts;
        Vector3 centre = optimizer.transform.position;
            bool near = false;
        for (int i = 0; i < _count; i++)
            if ((_living[i] - centre).sqrMagnitude < limit) { near = true; break; }
            // The stored flag is written through the ref alongside SetScriptsEnabled, so the next
            // check compares against what was just applied.
            ref bool enabled = ref ScriptsEnabled(optimizer);
            if (enabled && !near)
            {
                optimizer.SetScriptsEnabled(false);
                enabled = false;
            }
            else if (!enabled && near)
            {
                optimizer.SetScriptsEnabled(true);
                enabled = true;
            }
            _fast++;
            return true;
        }

        private static string Census(float seconds)
        {
            // Counts are reset on each report, so the rate covers only the seconds since the last
            // one.
            string line = "optimizer checks on cached centres " + FinalAscentThrift.Rate(_fast, seconds) + "/s";
            _fast = 0;
            return line;
        }

        private static Vector3[] _living = new Vector3[8];
    }

    [HarmonyPatch(typeof(ItemOptimizationManager), nameof(ItemOptimizationManager.Update))]
    internal static class FinalAscentThriftOptimizerPass
    {
        private static bool Prepare(System.Reflection.MethodBase original) { return original != null || (FinalAscentThrift.Can("optimizer pass", typeof(ItemOptimizationManager), nameof(ItemOptimizationManager.Update)) && FinalAscentThriftOptimizers.Ready()); }
        private static void Prefix()
        {
            try { FinalAscentThriftOptimizers.Begin(); }
            catch (Exception e) { FinalAscentThriftOptimizers.End(); FinalAscentThrift.Fail(FinalAscentThriftOptimizers.Fix, e); }
        }

        /// <summary>
        /// The finalizer runs whether Update returns or throws, and it hands the exception back
        /// unchanged so it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            // every exit leaves the skip closed: a stale window would answer after the pass ended
            FinalAscentThriftOptimizers.End();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GenericOptimizer), nameof(GenericOptimizer.UpdateOptimization))]
    internal static class FinalAscentThriftOptimizerCheck
    {
        private static bool Prepare(System.Reflection.MethodBase original) { return original != null || FinalAscentThriftOptimizers.Ready(); }
        private static bool Prefix(GenericOptimizer __instance)
        {
            // A true answer from Run means the check was handled, so the prefix returns false and
            // the game's method is skipped.
            try { return !FinalAscentThriftOptimizers.Run(__instance); }
            catch (Exception e) { FinalAscentThriftOptimizers.End(); FinalAscentThrift.Fail(FinalAscentThriftOptimizers.Fix, e); return true; }
        }
    }
}
