using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Dresses the Nadir tongues with the next block's rocks: a few boulders on each tongue's crest, off
    /// its walk path and inside its brink, placed from the tongue's seed so every client dresses alike.
    /// </summary>
    internal static class FinalAscentNadirLipDecor
    {
        private const string Tag = "[FinalAscent]";
        private const string RockName = "FA_NadirLipRock";
        private const uint RockSalt = 0x11D5u;
        /// <summary>Boulders per tongue, per 10 m of walk path.</summary>
        private const float RocksPerTen = 1.5f;

        /// <summary>Dresses every tongue laid in this build; logs one line.</summary>
        internal static void Build()
        {
            var lines = new List<string>();
            foreach (FinalAscentNadirLips.Laid lip in FinalAscentNadirLips.All)
            {
                if (lip == null || lip.Form != FinalAscentNadirLips.Form.Tongue || lip.Body == null) continue;
                List<FinalAscentSummitScree.Look> rocks = FinalAscentSummitScree.Rocks(lip.Next);
                if (rocks.Count == 0)
                {
                    lines.Add("slot " + (lip.Place + 1) + " no rocks");
                    continue;
                }
                Transform hold = FinalAscentExitLip.Asleep(lip.Body.transform, "Dressing");
                int want = Mathf.Max(1, Mathf.RoundToInt(RocksPerTen * (lip.Path != null ? lip.Path.Count : 10) / 10f));
                Bounds box = lip.Box;
                uint print = FinalAscentSummitScree.FnvBasis;
                FinalAscentNadirLips.Laid one = lip;
                int placed = FinalAscentExitLip.Place(one.TopAt, (x, z) => hold, Vector3.zero, rocks, new FinalAscentExitLip.Scatter
                {
                    Name = RockName, Salt = RockSalt, Want = want,
                    XMin = box.min.x, XMax = box.max.x, ZMin = box.min.z, ZMax = box.max.z,
                    Allow = (x, z, r) => OnCrest(one, x, z, r),
                    Rock = true, RMin = 0.6f, RMax = 1.6f, SinkMin = 0.3f, SinkMax = 0.5f
                }, lip.Seed, new List<FinalAscentExitLip.Spot>(), ref print);
                hold.gameObject.SetActive(true);
                lines.Add(string.Format(CultureInfo.InvariantCulture, "slot {0} {1} rocks, print {2:X8}", lip.Place + 1, placed, print));
            }
            if (lines.Count > 0) Plugin.Log.LogInfo(Tag + " Nadir lips dressed: " + string.Join("; ", lines) + ".");
        }

        /// <summary>On the tongue within its brink (Beyond at most -r), and clear of its walk path by the lane's half width.</summary>
        private static bool OnCrest(FinalAscentNadirLips.Laid lip, float x, float z, float r)
        {
            if (float.IsNaN(lip.TopAt(x, z))) return false;
            if (lip.Beyond != null && lip.Beyond(x - lip.Tip.x, z - lip.Tip.z) > -r) return false;
            if (lip.Path == null) return true;
            float clear = lip.LaneHalf + r;
            foreach (Vector3 p in lip.Path)
            {
                float dx = p.x - x, dz = p.z - z;
                if (dx * dx + dz * dz < clear * clear) return false;
            }
            return true;
        }
    }
}
