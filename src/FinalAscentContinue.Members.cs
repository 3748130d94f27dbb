using System;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The carry of the Apocalypse climb report across a continue: with every save memo the
    /// report of the run (FinalAscentApoClimb.Export) is kept beside it under the run id, and the
    /// resumed run asks for it by that id.
    /// </summary>
    internal static partial class FinalAscentContinue
    {
        private const string CarryFile = "continue-climb.json";

        [Serializable]
        private sealed class Carry
        {
            public string runId;
            public string report;
        }

        private static string CarryPath => FinalAscentStore.State(CarryFile);

        // Written with the memo; a run without a report (none recorded yet) leaves the last one in place.
        private static void KeepCarry(string runId)
        {
            try
            {
                string report = FinalAscentApoClimb.Export();
                if (string.IsNullOrEmpty(runId) || report == null) return;
                System.IO.File.WriteAllText(CarryPath, JsonUtility.ToJson(new Carry { runId = runId, report = report }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Climb report for the save not written: " + e.Message);
            }
        }

        /// <summary>The kept climb report of this run, null when none was kept for it.</summary>
        internal static string CarryFor(string runId)
        {
            try
            {
                if (string.IsNullOrEmpty(runId) || !System.IO.File.Exists(CarryPath)) return null;
                Carry kept = JsonUtility.FromJson<Carry>(System.IO.File.ReadAllText(CarryPath));
                return kept != null && kept.runId == runId && !string.IsNullOrEmpty(kept.report) ? kept.report : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
