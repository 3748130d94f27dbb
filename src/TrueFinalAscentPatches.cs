/*
 * Two Harmony patches. The first wraps the ExecuteImmediately of each concrete generation step
 * that declares one: it ticks FinalAscentKeepAlive and, while FinalAscentLoadProbe.Running is set,
 * times the step. The second skips AchievementManager.TestTimeAchievements while
 * FinalAscentRehearsal.Running is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;

namespace TrueFinalAscent
{
    [HarmonyPatch]
    internal static class FinalAscentStepHeartbeatPatch
    {
        /// <summary>
        /// Harmony calls this to collect the targets; types that fail to load come back as null and
        /// are skipped.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> targets = new List<MethodBase>();
            Type[] types;
            try
            {
                types = typeof(LevelGenStep).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException failure)
            {
                types = failure.Types;
            }
            foreach (Type type in types)
            {
                if (type == null || type.IsAbstract || !typeof(LevelGenStep).IsAssignableFrom(type))
                {
                    continue;
                }
                // allDeclared limits this to steps that declare their own ExecuteImmediately.
                MethodInfo method = type.GetMethod("ExecuteImmediately", AccessTools.allDeclared, null, Type.EmptyTypes, null);
                if (method != null && !method.IsAbstract)
                {
                    targets.Add(method);
                }
            }
            Plugin.Log.LogInfo(string.Format("[FinalAscent] Heartbeat applied to {0} types of generation steps.", targets.Count));
            return targets;
        }

        private static void Prefix(out Stopwatch __state)
        {
            FinalAscentKeepAlive.Tick();
            // __state carries the stopwatch from Prefix to Postfix; it is null when the probe is
            // off, which Postfix checks.
            __state = FinalAscentLoadProbe.Running ? Stopwatch.StartNew() : null;
        }

        private static void Postfix(LevelGenStep __instance, Stopwatch __state)
        {
            if (__state == null)
            {
                return;
            }
            FinalAscentLoadProbe.Piece(__instance != null ? "Sofortschritt " + __instance.name : "Sofortschritt", __state.Elapsed.TotalMilliseconds);
        }
    }

    [HarmonyPatch(typeof(AchievementManager), "TestTimeAchievements")]
    internal static class FinalAscentRehearsalQuiet
    {
        /// <summary>
        /// Returning false skips the original method while the rehearsal is running.
        /// </summary>
        private static bool Prefix()
        {
            return !FinalAscentRehearsal.Running;
        }
    }
}
