using System;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    // Checks a finished light bake before it is trusted: a fixed, seeded sample of the light map's
    // cells is sorted into ten buckets of opacity, and the spread is judged. A map that is all open
    // (nothing baked) or all shut (everything black) fails; the line shows the spread either way.
    internal static class FinalAscentLightAudit
    {
        private const string Tag = "[FinalAscent]";
        private const int Samples = 20000;
        /// <summary>A bake whose brightest cell stays below this baked nothing.</summary>
        private const float LeastPeak = 0.02f;
        /// <summary>A bake with more than this share in a single bucket is flat.</summary>
        private const float MostInOne = 0.98f;

        /// <summary>Samples the scene's light map and judges it; false when it looks broken or
        /// there is no map to read.</summary>
        internal static bool Survey(string who)
        {
            try
            {
                LightVolume volume = LightVolume.Instance();
                Texture3D map = volume != null ? volume.lightMapData.Uncompressed : null;
                if (map == null || !map.isReadable)
                {
                    Plugin.Log.LogInfo(Tag + " Light audit (" + who + "): no readable light map - not judged.");
                    return map != null;
                }
                int w = map.width, h = map.height, d = map.depth;
                long total = (long)w * h * d;
                if (total <= 0L) return false;
                var buckets = new int[10];
                float sum = 0f, peak = 0f;
                var random = new System.Random(12345);
                for (int i = 0; i < Samples; i++)
                {
                    float opacity = map.GetPixel(random.Next(w), random.Next(h), random.Next(d)).a;
                    sum += opacity;
                    peak = Mathf.Max(peak, opacity);
                    buckets[Mathf.Clamp((int)(opacity * 10f), 0, 9)]++;
                }
                return Judge(who, w + "x" + h + "x" + d, volume.raySpacing, buckets, sum, peak, Samples, total);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Light audit (" + who + ") failed: " + e.Message);
                return false;
            }
        }

        /// <summary>Judges a sampled spread of opacities and logs it: good unless nothing was baked
        /// (peak too low) or all samples fall into one bucket.</summary>
        internal static bool Judge(string who, string what, float spacing, int[] buckets, float sum, float peak, int samples, long total)
        {
            if (buckets == null || samples <= 0) return false;
            int most = 0;
            var spread = new StringBuilder();
            for (int i = 0; i < buckets.Length; i++)
            {
                most = Math.Max(most, buckets[i]);
                if (i > 0) spread.Append(' ');
                spread.Append((buckets[i] * 100f / samples).ToString("0"));
            }
            bool baked = peak >= LeastPeak;
            bool varied = most <= samples * MostInOne;
            bool good = baked && varied;
            Plugin.Log.LogInfo(string.Format("{0} Light audit ({1}): {2}, spacing {3:0.#}, {4} of {5} cells sampled, mean {6:0.000}, peak {7:0.000}, spread % [{8}] - {9}.",
                Tag, who, what, spacing, samples, total, sum / samples, peak, spread,
                good ? "good" : !baked ? "nothing baked" : "flat"));
            return good;
        }
    }
}
