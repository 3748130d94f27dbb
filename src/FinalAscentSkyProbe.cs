using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// How exposed a point is to the sky, measured with a fan of upward rays against the solid layers.
    /// Answers are kept per cell for a short while so neighbouring questions share one measurement.
    /// </summary>
    internal static class FinalAscentSkyProbe
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// More rays smooth the answer but each costs one raycast per uncached question.
        /// </summary>
        private const int Rays = 24;

        /// <summary>How far a ray looks for a roof.</summary>
        private const float Reach = 60f;

        /// <summary>
        /// Openness below 0.25 reads as fully sheltered and above 0.75 as fully exposed; 0.5 maps
        /// to 0.5.
        /// </summary>
        private const float Sheltered = 0.25f;
        private const float Open = 0.75f;
        /// <summary>
        /// Points within about one 2 m cell of each other share a key; (3.1, 0, 0) and (2.9, 0, 0)
        /// both round to x = 1.5→2 and 1.45→1, so cell edges fall on odd metres.
        /// </summary>
        private const float CellSize = 2f;
        /// <summary>
        /// A cell is re-measured after 0.4 s, so a moving player gets a fresh value several times a
        /// second.
        /// </summary>
        private const float Keep = 0.4f;

        private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");
        private static Vector3[] _fan;
        private static float _lastTold;
        private static float _sweep;

        private static readonly Dictionary<Vector3Int, Seen> Known = new Dictionary<Vector3Int, Seen>();
        private static readonly List<Vector3Int> Stale = new List<Vector3Int>();

        /// <summary>
        /// 0 = hard under roof, 1 = out under sky.
        /// </summary>
        internal static float Exposure(Vector3 point)
        {
            Vector3Int key = new Vector3Int(
                Mathf.RoundToInt(point.x / CellSize),
                Mathf.RoundToInt(point.y / CellSize),
                Mathf.RoundToInt(point.z / CellSize));

            // A stale entry is reused as the slot for the new value instead of allocating another.
            if (Known.TryGetValue(key, out Seen old) && Time.time - old.When < Keep)
            {
                return old.Value;
            }

            float above = Openness(point);
            float value = Mathf.Clamp01(Mathf.InverseLerp(Sheltered, Open, above));

            if (old == null)
            {
                old = new Seen();
                Known[key] = old;
            }

            old.Value = value;
            old.When = Time.time;
            // Pruning runs only after a fresh measurement, so a cache that is only read never
            // shrinks.
            Forgetful();

            Tell(above, value);
            return value;
        }

        // Share of the upward fan, weighted by height, that escapes without hitting solid ground.
        // The fan is turned a little every call so repeated questions do not reuse the same bearings.
        private static float Openness(Vector3 point)
        {
            if (_fan == null)
            {
                Fan();
            }

            // Adding the golden-ratio fraction each call turns the fan by about 222.5°, which
            // spreads successive bearings evenly around the vertical.
            _sweep += 0.618f;
            Quaternion spin = Quaternion.AngleAxis(_sweep * 360f, Vector3.up);

            float free = 0f;
            float all = 0f;
            for (int i = 0; i < _fan.Length; i++)
            {
                Vector3 ray = spin * _fan[i];
                float up = ray.y;
                if (up <= 0f)
                {
                    continue;
                }

                // Rays are weighted by their upward component, so a steep roof overhead counts
                // more than a low obstruction near the horizon.
                all += up;

                if (!Physics.Raycast(point, ray, Reach, Solid))
                {
                    free += up;
                }
            }

            // With no upward ray there is nothing to judge, and the point counts as fully open.
            return all <= 0f ? 1f : free / all;
        }

        // Fibonacci spiral over the upper half-sphere.
        private static void Fan()
        {
            _fan = new Vector3[Rays];

            float smear = 3.1415927f * (3f - Mathf.Sqrt(5f)); // about 2.4 rad, about 137.5°

            for (int i = 0; i < Rays; i++)
            {
                // Heights run from 1/48 to 47/48, never exactly 0 or 1, so every ray has a
                // positive upward part and none points straight up.
                float y = (i + 0.5f) / Rays;
                float ring = Mathf.Sqrt(1f - (y * y));
                float spin = smear * i;
                _fan[i] = new Vector3(Mathf.Cos(spin) * ring, y, Mathf.Sin(spin) * ring).normalized;
            }
        }

        /// <summary>Drop cells older than four seconds - the cache must not grow for the whole session.</summary>
        private static void Forgetful()
        {
            // Below 512 cells nothing is dropped; at or above, only cells untouched for more than
            // four seconds are removed, so the map can stay larger if all are recent.
            if (Known.Count < 512)
            {
                return;
            }

            Stale.Clear();
            foreach (KeyValuePair<Vector3Int, Seen> entry in Known)
            {
                if ((Time.time - entry.Value.When) > 4f)
                {
                    Stale.Add(entry.Key);
                }
            }

            for (int i = 0; i < Stale.Count; i++)
            {
                Known.Remove(Stale[i]);
            }
        }

        /// <summary>Report a measurement at most every five seconds.</summary>
        private static void Tell(float open, float exposed)
        {
            // Unscaled time keeps the log rate the same when the game is paused or slowed.
            if (Time.unscaledTime - _lastTold < 5f)
            {
                return;
            }

            _lastTold = Time.unscaledTime;
            Plugin.Log.LogInfo($"{Tag} Sky probe: {open * 100f:0}% open, reaches me "
                + $"{exposed * 100f:0}% ({Rays} rays, {Reach:0}m). The light grid "
                + "is not consulted - it is not baked for this mountain.");
        }

        private sealed class Seen
        {
            internal float Value;

            internal float When;
        }
    }

    /// <summary>
    /// Answers the wind intensity at a point from the sky probe at the airport, and on our levels
    /// where no light grid is baked.
    /// </summary>
    [HarmonyPatch(typeof(WindChillZone), "GetWindIntensityAtPoint")]
    internal static class FinalAscentSkyProbePatch
    {
        private static bool Prefix(Vector3 point, ref float __result)
        {
            // Vanilla answers unless at the airport, or on our levels when no light grid is baked.
            if (!FinalAscentPlace.AtAirport() && (FinalAscentLight.Baked || !FinalAscent.Active))
            {
                return true;
            }

            __result = FinalAscentSkyProbe.Exposure(point);
            return false;
        }
    }
}
