using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TrueFinalAscent;

internal static partial class FinalAscentLightBudget
{
    /// <summary>
    /// Remembers a bake that went through as this machine's proven level, for Ladder to start
    /// from next time: chunks, rays and voxels of the plan, and how many clean bakes in a row
    /// (the kept count plus one). The compute and hardware paths keep separate files.
    /// </summary>
    internal static void Proven(Plan plan)
    {
        string path = Where(plan.Hardware ? ProvenHardwareFile : ProvenFile);
        if (path == null) return;
        try
        {
            int clean = 0;
            if (File.Exists(path))
            {
                Dictionary<string, int> kept = Fields(path);
                if (kept.TryGetValue("clean", out int before)) clean = before;
            }
            string line = string.Format(CultureInfo.InvariantCulture, "chunks={0};rays={1};voxels={2};clean={3}",
                Math.Max(1, plan.Chunks), plan.Rays, plan.Voxels, clean + 1);
            File.WriteAllText(path, line);
            Plugin.Log.LogInfo($"{Tag} Ladder: proven level kept ({line}).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} Ladder: proven level not kept ({e.Message}).");
        }
    }
}
