using System;
using System.Reflection;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Moves <c>Lava</c>'s heat zone to the mesh's final position.
    ///
    /// <para>The heat zone is stored in the field <c>bounds</c>, which is measured once and
    /// does not follow the transform. After the offset it is measured again from the lava's
    /// own mesh renderer.</para>
    /// </summary>
    internal static class FinalAscentLava
    {
        private const string Tag = "[FinalAscent]";

        private static readonly FieldInfo BoundsField = AccessTools.Field(typeof(Lava), "bounds");

        /// <summary>
        /// Measures the box of every piece of lava again in its current position and stores it as <c>bounds</c>.
        ///
        /// <para>The box is taken from the first <c>MeshRenderer</c> found in the lava's children,
        /// inactive ones included. Lava without a mesh is skipped.</para>
        /// </summary>
        internal static void Remeasure()
        {
            if (BoundsField == null)
            {
                Plugin.Log.LogWarning($"{Tag} Lava: no field 'bounds' found - the heat zone stays where it was measured on waking.");
                return;
            }

            int moved = 0, right = 0, unresolved = 0;
            float biggest = 0f;

            foreach (Lava lava in UnityEngine.Object.FindObjectsByType<Lava>(FindObjectsInactive.Include,
                                                                             FindObjectsSortMode.None))
            {
                if (lava == null) continue;
                try
                {
                    // Passing true includes inactive children, so lava that is asleep is still
                    // measured.
                    MeshRenderer mesh = lava.GetComponentInChildren<MeshRenderer>(true);
                    if (mesh == null) { unresolved++; continue; }

                    Bounds want = mesh.bounds;
                    var have = (Bounds)BoundsField.GetValue(lava);

                    // Already right only if the centre matches and the box is not empty.
                    float delta = Vector3.Distance(have.center, want.center);
                    // An empty stored box is rewritten even when its centre happens to match.
                    if (delta < 0.01f && have.size.sqrMagnitude > 0.0001f)
                    { right++; continue; }

                    BoundsField.SetValue(lava, want);
                    moved++;
                    // Only boxes actually rewritten count toward the largest offset.
                    biggest = Mathf.Max(biggest, delta);

                    Plugin.Detail(
                        $"{Tag}   Lava '{lava.name}'{(lava.isKiln ? " (Kiln)" : "")}: heat zone was at " +
                        $"{FinalAscentBuilder.Fmt(have.center)}, now at {FinalAscentBuilder.Fmt(want.center)} " +
                        $"(size {FinalAscentBuilder.Fmt(want.size)}).");
                }
                catch (Exception e)
                {
                    // One failing lava is logged and skipped; the rest are still handled.
                    Plugin.Detail($"{Tag}   Lava '{lava.name}' could not be re-measured: {e.Message}");
                }
            }

            Plugin.Log.LogInfo(
                $"{Tag} Lava re-measured: {moved} heat zones adjusted " +
                $"(largest offset {biggest:F0} units), {right} were already right" +
                (unresolved > 0 ? $", {unresolved} without mesh skipped" : "") +
                ". Without this neither Caldera nor Kiln lava gives heat - their box would stay where the lava stood before the offset.");
        }
    }
}
