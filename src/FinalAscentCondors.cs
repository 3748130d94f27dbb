using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Supervises the condors.
    ///
    /// <para>A condor flies its circle around <c>_initPos</c>, the spot it stood on when it
    /// woke up. If it woke up before the offset, that centre stays at the old place.</para>
    /// </summary>
    internal static class FinalAscentCondors
    {
        private const string Tag = "[FinalAscent]";

        private static readonly Type Kind = AccessTools.TypeByName("Condor");
        private static readonly FieldInfo InitPos = Kind != null ? AccessTools.Field(Kind, "_initPos") : null;
        private static readonly FieldInfo LastPos = Kind != null ? AccessTools.Field(Kind, "_lastPos") : null;
        private static readonly FieldInfo Radius = Kind != null ? AccessTools.Field(Kind, "radius") : null;

        /// <summary>Added on top of the orbit reach as margin; also stands in for the radius when that field is missing.</summary>
        private const float Slack = 20f;

        /// <summary>
        /// Moves a condor's anchor to where it currently stands if the anchor lies farther away
        /// than twice its flight radius plus <see cref="Slack"/>.
        ///
        /// <para>A condor whose anchor is still zero has not woken up yet and is left alone;
        /// it takes its anchor when it wakes.</para>
        /// </summary>
        internal static void Recentre()
        {
            if (Kind == null || InitPos == null)
            {
                Plugin.Log.LogInfo($"{Tag} Condors: this PEAK does not know them (before 2.04.a) - nothing to adjust.");
                return;
            }

            int seen = 0, off = 0, straight = 0;

            try
            {
                foreach (Component condor in UnityEngine.Object.FindObjectsByType(Kind, FindObjectsInactive.Include,
                                                                                  FindObjectsSortMode.None))
                {
                    if (condor == null || condor.gameObject.scene.IsValid() is false) continue;
                    seen++;

                    var was = (Vector3)InitPos.GetValue(condor);

                    // Zero is the unset default of the field, so a condor sitting exactly at the
                    // origin would also be treated as not awake.
                    if (was == Vector3.zero)
                    {
                        // Not awake yet: the anchor is set on waking.
                        off++;
                        continue;
                    }

                    Vector3 now = condor.transform.position;
                    // With radius 30 the reach is 2 * 30 + 20 = 80 m; without the field it is 2 *
                    // 20 + 20 = 60 m.
                    float reach = 2f * (Radius != null ? (float)Radius.GetValue(condor) : Slack) + Slack;
                    float dist = (was - now).magnitude;

                    if (dist <= reach) continue; // the anchor is close enough

                    straight++;
                    Plugin.Log.LogWarning(
                        $"{Tag}   Condor '{condor.name}' circled around {FinalAscentBuilder.Fmt(was)}, but stands at " +
                        $"{FinalAscentBuilder.Fmt(now)} - {dist:0} m off, " +
                        $"orbit reaches only {reach:0} m. Anchor set.");
                    // The last position is reset too, so the bird does not start from its old spot
                    // after the move.
                    InitPos.SetValue(condor, now);
                    if (LastPos != null) LastPos.SetValue(condor, now);
                }
            }
            catch (Exception e)
            {
                // Aborts the pass; condors already re-anchored keep their new centre.
                Plugin.Log.LogWarning($"{Tag} Condor supervision failed: {e.Message}");
                return;
            }

            if (seen == 0)
            {
                Plugin.Log.LogInfo($"{Tag} Condors: none in the scene. In the Caldera they ride on the lava columns that 'Rocks/UltraTall' places; without a column there is no bird either.");
                return;
            }

            Plugin.Log.LogInfo(
                $"{Tag} Condor supervision: {seen} in the scene, {off} of them " +
                $"disabled (anchor comes on waking), {seen - off - straight} " +
                $"on their orbit correctly, {straight} straightened out.");
        }
    }
}
