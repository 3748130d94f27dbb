/*
 * Measures how long physics raycasts and sphere overlaps take while props are being placed, and
 * writes the timings to the log. Begin switches the probe on only when the trigger file exists
 * beside the store. The Harmony postfix calls Placed on each successful spawn, which records the
 * first and latest spawn positions. Each Tick call checks the stopwatch and, at most every five
 * seconds, measures at both positions. All state is static and shared, so nothing happens until
 * Begin has run, and End logs a summary and switches the probe off.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Profiling;

namespace TrueFinalAscent
{
    // BUILD PROBE - misst, was Strahl- und Kugelabfragen beim Aufbauen kosten.
    //
    // Ausgeloest wird es mit einer Datei buildprobe.txt im Ordner des Mods,
    // mit `refresh` als Wort drin zusaetzlich mit Versuchen, den Suchbaum
    // zu erneuern. Ohne Datei bleibt die Probe aus.
    //
    // Gemessen wird an zwei Orten: am ersten platzierten Teil und am zuletzt
    // platzierten.
    internal static class FinalAscentBuildProbe
    {
        private const string Tag = "[FinalAscent]";

        private const string FileName = "buildprobe.txt";

        /// <summary>
        /// Seconds between two probes, measured on the _since stopwatch rather than on frame time.
        /// </summary>
        private const float Every = 5f;
        private const int   RefreshEvery = 12;    // eine Minute
        /// <summary>
        /// Rays and Spheres are the calls made per measurement; the offset table is sized to the
        /// larger of the two so both loops can index it.
        /// </summary>
        private const int   Rays   = 400;
        private const int   Spheres = 200;
        /// <summary>
        /// Half-width of the square the sample points spread over, and also the height above a
        /// sample point where each ray starts.
        /// </summary>
        private const float Spread = 60f;

        private static bool      _on;
        private static bool      _refresh;
        /// <summary>
        /// Stopwatch time in seconds at which the next probe is due; Begin sets it to 0, so the
        /// first Tick after Begin probes at once.
        /// </summary>
        private static float     _nextAt;
        private static int       _probes;
        private static Stopwatch _since;
        /// <summary>
        /// _here is the latest placed position and _beach the first one; both stay at the origin
        /// until something is placed.
        /// </summary>
        private static Vector3   _here;
        private static Vector3   _beach;
        private static long      _placed;
        private static Vector3[] _offsets;

        /// <summary>
        /// Shared result buffer for the overlap calls; its contents are never read, because only
        /// the time the calls take is measured.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];

        /// <summary>Whether the probe file (beside the store) names this word; false without the file.</summary>
        internal static bool Says(string word)
        {
            try
            {
                if (FinalAscentStore.Folder == null || string.IsNullOrEmpty(word)) return false;
                string file = Path.Combine(FinalAscentStore.Folder, FileName);
                // Any exception while reading counts as no file, and the match is a
                // case-insensitive substring test, so the word also matches inside longer text.
                return File.Exists(file) && File.ReadAllText(file).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception) { return false; }
        }

        internal static void Begin()
        {
            // Cleared first, so a missing file or a read error leaves the probe off.
            _on = false;
            try
            {
                string file = Path.Combine(FinalAscentStore.Folder ?? "", FileName);
                if (FinalAscentStore.Folder == null || !File.Exists(file))
                    return;
                _refresh = File.ReadAllText(file).IndexOf("refresh", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception) { return; }

            _on      = true;
            _probes  = 0;
            _placed  = 0;
            _since   = Stopwatch.StartNew();
            _nextAt  = 0f;
            // The fixed seed gives the same offsets in every session, so measurements stay
            // comparable between runs; each offset lies in [-60, 60) on X and Z, with Y at zero.
            System.Random rand = new System.Random(12345);
            _offsets = new Vector3[Math.Max(Rays, Spheres)];
            for (int i = 0; i < _offsets.Length; i++)
                _offsets[i] = new Vector3((float)(rand.NextDouble() * 2 - 1) * Spread, 0f,
                                          (float)(rand.NextDouble() * 2 - 1) * Spread);

            _beach = Vector3.zero;
            _here  = Vector3.zero;
            Plugin.Log.LogInfo(Tag + " Build probe ON (" + (_refresh ? "with" : "without") + " query tree refresh attempts).");
        }

        internal static void End()
        {
            if (_on)
                Plugin.Log.LogInfo(string.Format("{0} Build probe: {1} probes over {2:F0} s, {3} props placed.",
                    Tag, _probes, _since.Elapsed.TotalSeconds, _placed));
            _on = false;
        }

        // Von PropSpawner.TryToSpawn aus, nach jedem erfolgreichen Platzieren.
        internal static void Placed(Vector3 at)
        {
            if (!_on)
                return;
            // Only the first placement after Begin sets the beach point.
            if (_placed == 0)
                _beach = at;
            _placed++;
            _here = at;
        }

        internal static void Tick()
        {
            // Example: a probe at 12.3 s makes the next one due at 17.3 s, and every call before
            // then returns at once.
            if (!_on || _since.Elapsed.TotalSeconds < _nextAt)
                return;
            _nextAt = (float)_since.Elapsed.TotalSeconds + Every;
            _probes++;

            Plugin.Log.LogInfo(string.Format("{0} Build probe #{1} at {2:F0} s: {3}, {4} props, ",
                Tag, _probes, _since.Elapsed.TotalSeconds, Measure(), _placed) +
                string.Format("GC {0}, heap {1} MB.", GC.CollectionCount(0), Profiler.GetMonoUsedSizeLong() / (1024 * 1024)));

            // With a probe every 5 s, a refresh runs on probes 12, 24 and so on, but only if the
            // trigger file contained the word refresh.
            if (_refresh && _probes % RefreshEvery == 0)
                Refresh();
        }

        private static string Measure()
        {
            // Four timings: rays and overlaps around the latest spawn, then rays and overlaps
            // around the first spawn.
            return string.Format("here ray {0:F1} us / overlap {1:F1} us, beach ray {2:F1} us / overlap ",
                RayCost(_here), OverlapCost(_here), RayCost(_beach)) +
                string.Format("{0:F1} us", OverlapCost(_beach));
        }

        // Mikrosekunden je Aufruf.
        private static double RayCost(Vector3 center)
        {
            // Each ray starts 60 units above its sample point and is cast 200 units down against
            // the terrain mask only, ignoring triggers.
            int mask = (int)HelperFunctions.terrainMapMask;
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < Rays; i++)
                UnityEngine.Physics.Raycast(center + _offsets[i] + Vector3.up * Spread,
                    Vector3.down, out RaycastHit _, 200f, mask, QueryTriggerInteraction.Ignore);
            // Converts total milliseconds to microseconds per call; for example, 2 ms over 400
            // rays gives 5 us.
            return sw.Elapsed.TotalMilliseconds * 1000.0 / Rays;
        }

        private static double OverlapCost(Vector3 center)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Each overlap tests a sphere of radius 1.5 at the sample point against every layer,
            // ignoring triggers.
            for (int i = 0; i < Spheres; i++)
                UnityEngine.Physics.OverlapSphereNonAlloc(center + _offsets[i], 1.5f, Hits,
                    ~0, QueryTriggerInteraction.Ignore);
            return sw.Elapsed.TotalMilliseconds * 1000.0 / Spheres;
        }

        // Versucht nacheinander, den Suchbaum zu erneuern, und misst nach jedem Schritt.
        private static void Refresh()
        {
            Plugin.Log.LogInfo(Tag + "   refresh: before " + Measure());
            // A measurement follows each step, so the log shows which step, if any, lowers the
            // query cost.
            UnityEngine.Physics.SyncTransforms();
            Plugin.Log.LogInfo(Tag + "   refresh: after SyncTransforms " + Measure());

            try
            {
                // Runs only the prepare and publish stages of a tiny step; if this throws, the
                // error is logged and the steps that follow still run.
                UnityEngine.Physics.defaultPhysicsScene.RunSimulationStages(0.0001f,
                    SimulationStage.PrepareSimulation | SimulationStage.PublishSimulationResults,
                    SimulationOption.None);
                Plugin.Log.LogInfo(Tag + "   refresh: after prepare+publish " + Measure());
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo(Tag + "   refresh: prepare+publish failed (" + e.Message + ").");
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Runs 200 very short simulation steps and logs the elapsed time plus a measurement
            // after every 25th step, which gives eight log lines.
            for (int step = 1; step <= Spheres; step++)
            {
                UnityEngine.Physics.Simulate(0.0001f);
                if (step % 25 == 0)
                    Plugin.Log.LogInfo(string.Format("{0}   refresh: after {1} Simulate steps ({2:F0} ms) {3}",
                        Tag, step, sw.Elapsed.TotalMilliseconds, Measure()));
            }

            // Die Simulationsschritte duerfen nichts in Bewegung lassen.
            int calmed = 0;
            // Kinematic bodies are skipped; only non-kinematic ones have their linear and angular
            // velocity zeroed and are counted.
            foreach (Rigidbody body in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body != null && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    calmed++;
                }
            }
            Plugin.Log.LogInfo(string.Format("{0}   refresh: {1} bodies calmed.", Tag, calmed));
        }
    }

    [HarmonyPatch(typeof(PropSpawner), "TryToSpawn")]
    internal static class FinalAscentBuildProbePlaced
    {
        private static void Postfix(PropSpawner __instance, bool __result)
        {
            // Only successful spawns count, and the spawner's own transform position is used as
            // the placement point.
            if (__result && __instance != null)
                FinalAscentBuildProbe.Placed(__instance.transform.position);
        }
    }
}
