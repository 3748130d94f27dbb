using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Der <see cref="Scoutmaster"/> verfolgt den Spieler bis 825 Einheiten Höhe -
    /// bei der vanillischen Karte 1200 * (11/16) über <c>maxAggroHeight</c>.
    /// Auf einem Berg anderer Höhe passt diese Grenze nicht mehr.
    /// <para>
    /// Die Aggrogrenze wird auf 11/16 der tatsächlichen Gipfelhöhe gesetzt - das hält
    /// das vanillische Verhältnis unabhängig von der generierten Bergkette.
    /// </para>
    /// </summary>
    internal static class FinalAscentScoutmaster
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Example: a summit of 1600 gives an aggro limit of 1100; the vanilla summit gives 825.
        /// </summary>
        private const float VanillaShare = 0.6875f;   // 825/1200 = 11/16

        private static readonly FieldInfo AggroField =
            AccessTools.Field(typeof(Scoutmaster), "maxAggroHeight");

        /// <summary>Limit last applied; the target checks reapply it
        /// (see <see cref="FinalAscentScoutmasterNadir"/>).</summary>
        internal static float Raised;

        /// <summary>One-off scan: raise 'maxAggroHeight' on all Scoutmaster
        /// instances in the scene.</summary>
        internal static void Raise()
        {
            if (AggroField == null)
            {
                Plugin.Log.LogWarning(Tag + " Scoutmaster: field 'maxAggroHeight' not found - he stays stuck below 825 units and never shows up.");
                return;
            }
            // When the mod is inactive, Summit is the vanilla 1200, so the limit comes out at the
            // vanilla 825.
            float limit = FinalAscentHeights.Summit * VanillaShare;
            // Stored even when no instance is found, so the target-check prefix can apply it to
            // instances that appear later.
            Raised = limit;

            int changed = 0;
            // Only the last instance's previous value reaches the log line.
            float before = 0f;
            foreach (var sc in UnityEngine.Object.FindObjectsByType<Scoutmaster>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sc == null) continue;
                try
                {
                    before = (float)AggroField.GetValue(sc);
                    // Tolerance of 0.5 units, so instances already at the limit are not counted as
                    // changed.
                    if (Mathf.Abs(before - limit) < 0.5f) continue;   // already set this way
                    AggroField.SetValue(sc, limit);
                    changed++;
                }
                catch (Exception e)
                {
                    Plugin.Detail(Tag + "   Scoutmaster '" + sc.name + "': " + e.Message);
                }
            }
            Plugin.Log.LogInfo(Tag + " Scoutmaster: aggro limit raised "
                + changed + "x from " + before.ToString("F0") + " to " + limit.ToString("F0")
                + " (summit " + FinalAscentHeights.Summit.ToString("F0") + ", vanilla's ratio 825/"
                + FinalAscentHeights.VanillaSummit.ToString("F0") + "). Below it he hunts as usual, "
                + "above it he gives up - just on our mountain instead of the daily map.");
        }
    }
}
