using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>
    /// The mod's run of the level's generation steps: the mountain's prop grouper and the Void's blocks,
    /// step by step over frames, with the bookkeeping of which steps were cleared, and the stable hashes
    /// and seeds that make copies generate alike on every client.
    /// </summary>
    internal static class FinalAscentGeneration
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>Milliseconds of generation per frame before the run yields.</summary>
        private const long FrameBudgetMs = 12;

        /// <summary>The steps whose output was cleared by the mod (by instance id), until forgotten.</summary>
        private static readonly HashSet<int> Cleared = new HashSet<int>();

        /// <summary>The parameterless ExecuteImmediately of each step type, looked up once.</summary>
        private static readonly Dictionary<Type, MethodInfo> Executes = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// A 32-bit FNV-1a hash of the text's UTF-16 code units: the same on every machine and run
        /// (string.GetHashCode is not). Null hashes like "".
        /// </summary>
        internal static int StableHash(string text)
        {
            uint h = 2166136261u;
            if (text != null)
            {
                foreach (char c in text)
                {
                    h ^= (byte)c;
                    h *= 16777619u;
                    h ^= (byte)(c >> 8);
                    h *= 16777619u;
                }
            }
            return unchecked((int)h);
        }

        /// <summary>The transform's path from its root, names joined by '/': the same for a part on every client.</summary>
        internal static string PathOf(Transform t)
        {
            if (t == null) return "";
            var names = new List<string>();
            for (Transform at = t; at != null; at = at.parent) names.Add(at.name);
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Seeds the engine's random numbers for a copied step from the run's seed and the step's path,
        /// so a copy generates the same on every client without taking from the shared sequence.
        /// </summary>
        internal static void SeedFor(Component owner)
        {
            if (owner == null) return;
            UnityEngine.Random.InitState(FinalAscent.Seed ^ StableHash(PathOf(owner.transform) + "|" + owner.GetType().Name));
        }

        /// <summary>Whether the mod cleared this step's output (and has not forgotten it since).</summary>
        internal static bool WasCleared(LevelGenStep step)
        {
            return step != null && Cleared.Contains(step.GetInstanceID());
        }

        /// <summary>Forgets which steps were cleared; returns how many notes were dropped.</summary>
        internal static int ForgetCleared()
        {
            int count = Cleared.Count;
            Cleared.Clear();
            return count;
        }

        /// <summary>
        /// Clears what every step under the grouper spawned (the Void's own steps too), before a received
        /// map is unpacked in its place; each cleared step is noted.
        /// </summary>
        internal static void ClearEverything(PropGrouper grouper)
        {
            if (grouper == null) return;
            int count = 0;
            foreach (LevelGenStep step in grouper.GetComponentsInChildren<LevelGenStep>(true))
            {
                if (ClearOne(step)) count++;
            }
            Plugin.Log.LogInfo(Tag + " Generation: " + count + " step(s) cleared before unpacking.");
        }

        /// <summary>After a map is unpacked: the clear notes of steps that are gone are dropped.</summary>
        internal static void PostUnpackCleanup()
        {
            var alive = new HashSet<int>();
            foreach (LevelGenStep step in Object.FindObjectsByType<LevelGenStep>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (step != null) alive.Add(step.GetInstanceID());
            int before = Cleared.Count;
            Cleared.IntersectWith(alive);
            Plugin.Log.LogInfo(Tag + " Generation: unpack done, " + Cleared.Count + " cleared step(s) kept on record ("
                + (before - Cleared.Count) + " gone).");
        }

        /// <summary>
        /// The mountain's generation: every step under the grouper but the Void's, in the mod's order
        /// (tiles right after their originals), each cleared and then run; yields whenever a frame's
        /// budget is spent.
        /// </summary>
        internal static IEnumerator Run(PropGrouper grouper)
        {
            if (grouper == null) yield break;
            var steps = new List<LevelGenStep>(grouper.GetComponentsInChildren<LevelGenStep>(false));
            steps = FinalAscentGrow.Order(steps) ?? steps;
            // The loading screen's units: each step counts under the place key of the block it stands in.
            var counts = new Dictionary<string, int>();
            foreach (string place in FinalAscentLoadHud.MapPlaces()) counts[place] = 0;
            foreach (LevelGenStep step in steps)
            {
                if (step == null || FinalAscentVoid.Owns(step.transform)) continue;
                string key = UnitOf(step);
                if (key.Length == 0) continue;
                counts.TryGetValue(key, out int n);
                counts[key] = n + 1;
            }
            FinalAscentLoadHud.Biomes(new List<KeyValuePair<string, int>>(counts));
            var clock = Stopwatch.StartNew();
            int ran = 0, failed = 0;
            // Giant blocks: the short spawner cutoff, and each giant's steps run with only its near roots solid; a solo
            // block's late-hidden parts are solid for its own steps only.
            FinalAscentGiants.Begin();
            FinalAscentGiants.PassBegins();
            FinalAscentSolo.ShieldLateHides();
            foreach (LevelGenStep step in steps)
            {
                if (step == null || FinalAscentVoid.Owns(step.transform)) continue;
                string unit = UnitOf(step);
                FinalAscentLoadHud.BiomeBegin(unit);
                FinalAscentLoadHud.DetailBiome(unit, step.name);
                FinalAscentSolo.ShieldFor(step.transform);
                FinalAscentGiants.IsolateFor(step.transform);
                if (RunOne(step)) ran++;
                else failed++;
                FinalAscentLoadHud.BiomeStep(unit);
                if (clock.ElapsedMilliseconds >= FrameBudgetMs)
                {
                    yield return null;
                    clock.Restart();
                }
            }
            FinalAscentSolo.UnshieldLateHides();
            FinalAscentGiants.End();
            Plugin.Log.LogInfo(Tag + " Generation: " + ran + " step(s) run" + (failed > 0 ? ", " + failed + " failed" : "") + ".");
        }

        /// <summary>The loading screen's unit of a step: its place key, else the type of the biome it stands in.</summary>
        private static string UnitOf(LevelGenStep step)
        {
            Biome biome = step.GetComponentInParent<Biome>(true);
            return FinalAscentLoadHud.KeyOf(step.transform, biome != null ? biome.biomeType.ToString() : "");
        }

        /// <summary>
        /// A Void block's generation: every step under root, cleared and run, but those standing on
        /// <paramref name="keep"/> (the way to the parts that must survive), which are left as they are.
        /// With <paramref name="loud"/> every step is logged.
        /// </summary>
        internal static IEnumerator RunVoid(Transform root, HashSet<Transform> keep, bool loud)
        {
            if (root == null) yield break;
            var steps = new List<LevelGenStep>(root.GetComponentsInChildren<LevelGenStep>(false));
            var clock = Stopwatch.StartNew();
            int ran = 0, kept = 0;
            foreach (LevelGenStep step in steps)
            {
                if (step == null) continue;
                if (keep != null && keep.Contains(step.transform))
                {
                    kept++;
                    continue;
                }
                bool ok = RunOne(step);
                if (ok) ran++;
                if (loud) Plugin.Log.LogInfo(Tag + " Void step " + step.GetType().Name + " on '" + PathOf(step.transform) + "' " + (ok ? "run." : "failed."));
                if (clock.ElapsedMilliseconds >= FrameBudgetMs)
                {
                    yield return null;
                    clock.Restart();
                }
            }
            Plugin.Log.LogInfo(Tag + " Void generation in '" + root.name + "': " + ran + " step(s) run, " + kept + " kept.");
        }

        /// <summary>Counts the statues standing in the level and logs them by name.</summary>
        internal static void CountStatues()
        {
            var byName = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int total = 0;
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                string name = t.name;
                if (name.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A statue counts once: its parts named alike under it do not.
                if (t.parent != null && t.parent.name.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string plain = name.Replace("(Clone)", "").Trim();
                byName.TryGetValue(plain, out int n);
                byName[plain] = n + 1;
                total++;
            }
            var text = new StringBuilder();
            foreach (KeyValuePair<string, int> pair in byName)
                text.Append(text.Length > 0 ? ", " : "").Append(pair.Key).Append(" x").Append(pair.Value);
            Plugin.Log.LogInfo(Tag + " Statues: " + total + (total > 0 ? " (" + text + ")" : "") + ".");
        }

        private static bool ClearOne(LevelGenStep step)
        {
            if (step == null) return false;
            try
            {
                step.Clear();
                Cleared.Add(step.GetInstanceID());
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Generation: clearing " + step.GetType().Name + " on '" + PathOf(step.transform) + "' throws: " + e);
                return false;
            }
        }

        private static bool RunOne(LevelGenStep step)
        {
            if (!ClearOne(step)) return false;
            MethodInfo execute;
            Type type = step.GetType();
            if (!Executes.TryGetValue(type, out execute))
            {
                execute = AccessTools.Method(type, "ExecuteImmediately", Type.EmptyTypes);
                Executes[type] = execute;
            }
            if (execute == null) return false;
            try
            {
                execute.Invoke(step, null);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Generation: " + type.Name + " on '" + PathOf(step.transform) + "' throws: " + (e.InnerException ?? e));
                return false;
            }
        }
    }
}
