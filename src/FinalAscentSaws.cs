using System;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Re-seeds the saw blades from their final position.
    ///
    /// <para>The phase offset of every blade is set to the sum of its world position
    /// coordinates, so that every machine computes the same value for the same blade.</para>
    /// </summary>
    internal static class FinalAscentSaws
    {
        private const string Tag = "[FinalAscent]";

        private static readonly System.Reflection.FieldInfo AnchorField =
            AccessTools.Field(typeof(MovingSawBlade), "randomOffset");

        /// <summary>
        /// Sets <c>randomOffset</c> of every blade in the scene to x + y + z of its position.
        /// </summary>
        internal static void Reanchor()
        {
            if (AnchorField == null)
            {
                Plugin.Log.LogWarning($"{Tag} Saws: no field 'randomOffset' found - the phase stays as it arose on waking.");
                return;
            }

            int fixedUp = 0, right = 0;
            foreach (MovingSawBlade saw in UnityEngine.Object.FindObjectsByType<MovingSawBlade>(
                                                  FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (saw == null) continue;
                try
                {
                    Vector3 p = saw.transform.position;
                    // Only the position is used, so the value is the same on every machine; for
                    // example (10, 5, -3) gives 12.
                    float final = p.x + p.y + p.z;
                    float had = (float)AnchorField.GetValue(saw);

                    // The tolerance absorbs float rounding, so blades that already carry their
                    // final value are counted and not rewritten.
                    if (Mathf.Abs(final - had) < 0.0001f) { right++; continue; }

                    AnchorField.SetValue(saw, final);
                    fixedUp++;
                }
                catch (Exception e)
                {
                    // One bad blade is logged and skipped; the rest are still handled.
                    Plugin.Detail($"{Tag}   Saw '{saw.name}' could not be re-anchored: {e.Message}");
                }
            }

            Plugin.Log.LogInfo(
                $"{Tag} Saws re-anchored: {fixedUp} of {fixedUp + right} blades " +
                "set to their final position (the rest was already right). This way all machines compute the same phase - regardless of when the blade woke.");
        }
    }
}
