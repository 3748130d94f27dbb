using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The arrow traps fire from where they stood BEFORE the offset.
    ///
    /// <para>An <c>ArrowShooter</c> keeps its spot and its aim in its own fields <c>pos</c> and
    /// <c>forward</c>. Moving the transform leaves those copies where they were.</para>
    ///
    /// <para>The fix copies both again from the muzzle transform, so nothing about the
    /// traps has to be stored in the code.</para>
    /// </summary>
    internal static class FinalAscentArrows
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Resolved by name so the mod still loads when the type is missing; every member below is
        /// null then.
        /// </summary>
        private static readonly Type Kind = AccessTools.TypeByName("ArrowShooter");
        private static readonly FieldInfo Pos = Kind != null ? AccessTools.Field(Kind, "pos") : null;
        private static readonly FieldInfo Forward = Kind != null ? AccessTools.Field(Kind, "forward") : null;
        private static readonly FieldInfo Muzzle = Kind != null ? AccessTools.Field(Kind, "shooter") : null;
        /// <summary>
        /// Optional, because a trap is still re-aimed without the warning-line redraw.
        /// </summary>
        private static readonly MethodInfo Redraw = Kind != null ? AccessTools.Method(Kind, "DrawWarningLine") : null;

        /// <summary>Everything there is for it; if not, it says so and leaves things as they are.</summary>
        internal static bool Usable => Kind != null && Pos != null && Forward != null && Muzzle != null;

        /// <summary>
        /// Re-aims one trap: its stored spot goes where the muzzle now stands, and
        /// the firing direction follows the muzzle too.
        ///
        /// <para>Returns how far the stored spot moved, or -1 if the trap could not be re-aimed.</para>
        /// </summary>
        internal static float Reaim(Component shooter)
        {
            if (!Usable || shooter == null) return -1f;

            var muzzle = Muzzle.GetValue(shooter) as Transform;
            if (muzzle == null) return -1f;

            // The old spot is read only so the distance moved can be reported.
            var before = (Vector3)Pos.GetValue(shooter);

            // No offset here: the muzzle has already moved along with the level.
            Vector3 after = muzzle.position;

            Pos.SetValue(shooter, after);
            // The stored aim is replaced as well, so a rotated muzzle fires along its new
            // direction.
            Forward.SetValue(shooter, muzzle.forward);

            // Redraw the warning line so it starts from the new spot.
            if (Redraw != null) Redraw.Invoke(shooter, null);

            return (before - after).magnitude;
        }

        /// <summary>
        /// Every trap in the scene, including the ones that are switched off.
        /// </summary>
        internal static void ReaimAll()
        {
            if (!Usable)
            {
                Plugin.Log.LogInfo($"{Tag} Arrow traps: this PEAK does not know them or has rebuilt them - nothing to adjust.");
                return;
            }

            int found = 0, moved = 0;
            float largest = 0f;
            string where = null;

            try
            {
                foreach (Component shooter in UnityEngine.Object.FindObjectsByType(Kind, FindObjectsInactive.Include,
                                                                                   FindObjectsSortMode.None))
                {
                    // Skips objects that belong to no valid scene, such as prefab assets that the
                    // inactive search can return.
                    if (shooter == null || shooter.gameObject.scene.IsValid() is false) continue;
                    found++;
                    float d = Reaim(shooter);
                    // Movements of 1 cm or less, and failed re-aims (-1), count as found but not
                    // as moved.
                    if (d <= 0.01f) continue;
                    moved++;
                    if (d > largest) { largest = d; where = shooter.name; }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Re-aiming arrow traps failed: {e.Message}");
                // One failure abandons the whole pass; traps already handled keep their new aim.
                return;
            }

            if (found == 0)
            {
                Plugin.Log.LogInfo($"{Tag} Arrow traps: none in the scene.");
                return;
            }

            Plugin.Log.LogInfo(
                $"{Tag} Arrow traps re-aimed: {found} found, {moved} still aimed at their spot BEFORE the offset" +
                (where != null ? $" (farthest '{where}' at {largest:0.0} m)." : ".") +
                " Laser and tripwire match again.");
        }
    }

    /// <summary>
    /// Re-aims an arrow trap that has woken up.
    ///
    /// <para>Only while the mod is active.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class FinalAscentArrowWakePatch
    {
        private static MethodBase TargetMethod()
        {
            Type kind = AccessTools.TypeByName("ArrowShooter");
            return kind != null ? AccessTools.Method(kind, "OnEnable") : null;
        }

        /// <summary>
        /// Without the fields the patch is not applied at all.
        /// </summary>
        private static bool Prepare() => FinalAscentArrows.Usable;

        // Runs after OnEnable, so the spot it stored is replaced by the current one.
        private static void Postfix(Component __instance)
        {
            // Keeps vanilla behaviour whenever the mod is inactive, even though the patch stays
            // installed.
            if (!FinalAscent.Active) return;
            FinalAscentArrows.Reaim(__instance);
        }
    }
}
