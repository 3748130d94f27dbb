using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// The end screen measures heights in units above y = 0 and converts them to
    /// meters with <c>CharacterStats.unitsToMeters</c>. The vanilla summit is at
    /// 1200 units - recording and the end screen hardcode that.
    /// <para>
    /// On a mountain of another height the recorded heights would be capped at
    /// the vanilla summit and the curve scaled to it; this class replaces those
    /// numbers with the measured summit.
    /// </para>
    /// Everything is read, not guessed: the summit is determined from the level's
    /// progress points and geometry, the camera limit is derived from it. The
    /// patches keep the vanilla values without the flag.
    /// </summary>
    internal static class FinalAscentHeights
    {
        private const string Tag = "[FinalAscent]";

        internal const float VanillaSummit = 1200f;
        // Vanilla's end-screen camera limit.
        private const float VanillaDrawCap = 1300f;
        private const float NadirCeiling = 1015f;
        /// <summary>
        /// Plays two roles: the lowest accepted summit on a closed chain day, and the margin Cap
        /// keeps above the chain's highest point.
        /// </summary>
        private const float MinSummit = 100f;

        /// <summary>
        /// Vanilla until Measure accepts a summit, so every getter reads vanilla values before
        /// that.
        /// </summary>
        private static float _summit = VanillaSummit;

        /// Summit height in world units above y = 0.
        internal static float Summit => FinalAscent.Active ? _summit : VanillaSummit;

        /// <summary>
        /// What the game may SAY about a height: on chain days its distance
        /// above the spawn level (at least 10 units), otherwise the summit.
        /// </summary>
        internal static float ShownSummit =>
            FinalAscentBuilder.ChainBuild
                ? Mathf.Max(Summit - FinalAscentSpawnZero.Zero, 10f)
                : Summit;

        /// <summary>Camera limit: summit + 300 units, but never below 1115
        /// and never below the chain's highest point + 100.</summary>
        internal static float Cap =>
            Mathf.Max(Mathf.Max(Summit + 300f, 1115f), ChainHigh() + MinSummit);

        /// <summary>Highest exit or top of the chain's fragments; 0 when
        /// no chain is built.</summary>
        private static float ChainHigh()
        {
            // Starts at 0, so a chain lying entirely below y = 0 adds nothing beyond the 1115
            // floor.
            float high = 0f;
            if (FinalAscentBuilder.ChainBuild)
                foreach (var one in FinalAscentChain.Instances)
                    high = Mathf.Max(high,
                        Mathf.Max(one.Exit.y, one.Top.y));
            return high;
        }

        /// <summary>Raw heights recorded by a run are capped here
        /// (<see cref="CharacterStats.Record"/>).</summary>
        internal static float RecordCap =>
            FinalAscent.Active ? Cap : VanillaSummit;

        /// <summary>Camera limit in <see cref="EndScreen.TimelineRoutine"/>.
        /// Raising it lets the camera reach our summit and therefore the
        /// peak node.</summary>
        internal static float DrawCap =>
            FinalAscent.Active ? Cap : VanillaDrawCap;

        /// Called for every new run start before the mountain is rebuilt -
        /// otherwise the old summit would be applied to the new positions.
        internal static void Reset()
        {
            _summit = VanillaSummit;
        }

        /// <summary>
        /// Called after the mountain has been spawned. The highest progress
        /// point (on chain days only the peak's) or, if higher, the highest
        /// walkable point becomes the summit - unless it is implausibly low.
        /// </summary>
        internal static void Measure()
        {
            var mph = Singleton<MountainProgressHandler>.Instance;
            var progressPoints = mph?.progressPoints;
            if (progressPoints == null)
            {
                Plugin.Log.LogWarning(Tag + " No MountainProgressHandler - the end screen keeps using "
                    + VanillaSummit.ToString("F0") + " units.");
                return;
            }
            bool chainDay = FinalAscentBuilder.ChainBuild;

            // Negative infinity also fails the open-chain test below (-inf <= -inf), so a mountain
            // with no points at all keeps the old summit.
            float summit = float.NegativeInfinity;
            string who = "?";
            foreach (var mpp in progressPoints)
            {
                if (mpp?.transform == null) continue;
                // Chain days: only the peak's own progress points count.
                if (chainDay && mpp.biome != Biome.BiomeType.Peak) continue;
                float height = mpp.transform.position.y;
                if (height > summit) { summit = height; who = mpp.title; }
            }

            // A walkable point above every progress point wins.
            var foothold = HighestFootholdPoint();
            float footholdY = foothold.HasValue ? foothold.Value.y : float.NegativeInfinity;
            if (footholdY > summit)
            {
                Plugin.Log.LogInfo(Tag + " Highest progress point '" + who + "' at " + summit.ToString("F0")
                    + ", highest walkable point at " + footholdY.ToString("F0")
                    + " - the walkable one wins.");
                summit = footholdY;
                who = "Gipfelfels";
            }
            // A chain day with a downward or flat fragment takes any summit;
            // other chain days need MinSummit, all other days more than
            // the vanilla summit.
            bool chainOpen = chainDay && FinalAscentChain.Instances.Exists(
                one => one.Down || one.Flat);
            // Non-chain days must beat 1200, so lower mountains keep the vanilla end screen. Open
            // chain days accept any found height, and closed ones need more than 100.
            if (summit <= (chainDay
                    ? (chainOpen ? float.NegativeInfinity : MinSummit)
                    : VanillaSummit))
            {
                Plugin.Log.LogInfo(Tag + " Summit at " + summit.ToString("F0") + " units - "
                    + (chainDay ? "implausible, the end screen keeps using 1200."
                                : "not higher than the daily map, the end screen stays as is."));
                return;
            }

            _summit = summit;
            string above = chainDay ? ", " + (ShownSummit * CharacterStats.unitsToMeters).ToString("F0") + " m above the spawn" : "";
            Plugin.Log.LogInfo(Tag + " Summit '" + who + "' at " + summit.ToString("F0") + " units (" + (summit * CharacterStats.unitsToMeters).ToString("F0") + " m" + above + "). "
                + "Vanilla uses " + VanillaSummit.ToString("F0") + " (" + (VanillaSummit * CharacterStats.unitsToMeters).ToString("F0") + " m) - "
                + "recording, curve and altitude meters now run to the top.");
        }

        // -----------------------------------------------------------------------
        // Height reference replacement in existing IL: find all ldc.r4
        // equal to the wanted value and replace them with a static getter.

        private static IEnumerable<CodeInstruction> Swap(
            IEnumerable<CodeInstruction> instructions, float wanted,
            MethodInfo replacement, string where)
        {
            var list = new List<CodeInstruction>(instructions);
            int n = 0;
            // Each match is swapped for a call to a parameterless static float getter, so the
            // evaluation stack keeps its shape. A count other than 1 only logs, and every match is
            // still patched.
            for (int i = 0; i < list.Count; i++)
                if (list[i].opcode == OpCodes.Ldc_R4
                    && list[i].operand is float value && value == wanted)
                {   // an exact match decides, never a rounded one
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = replacement;
                    n++;
                }
            if (n != 1)
                Plugin.Log.LogWarning(Tag + " " + where + ": " + wanted.ToString("F0")
                    + " occurs " + n + "x, expected 1x. "
                    + "The end screen may calculate wrongly as a result.");
            return list;
        }

        /// <summary>
        /// Highest walkable point in world units: the top of the highest solid
        /// collider under PeakHandler outside its staged roots. 0 if none was
        /// found.
        /// </summary>
        internal static float HighestFoothold()
        {
            var pos = HighestFootholdPoint();
            return pos.HasValue ? pos.Value.y : 0f;
        }

        /// <summary>
        /// Where that highest foothold STANDS (same rule); null if there is
        /// none above y = 0.
        /// </summary>
        internal static Vector3? HighestFootholdPoint()
        {
            var peak = Singleton<PeakHandler>.Instance;
            if (peak == null) return null;
            var staged = new HashSet<Transform>();
            // Cutscene and staged objects are excluded so that a prop shown at the end cannot
            // become the summit.
            foreach (var root in new GameObject[] { peak.peakSequence, peak.endCutscene,
                peak.endCutsceneFinal, peak.endCutsceneFinalSpecialDay,
                peak.scoutmaster, peak.flareBox })
                if (root != null) staged.Add(root.transform);
            if (peak.enableOnEndCutsceneFinal != null)
                foreach (var root in peak.enableOnEndCutsceneFinal)
                    if (root != null) staged.Add(root.transform);

            Vector3? best = null;
            // PeakHandler's whole subtree, every solid collider.
            foreach (var col in peak.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                if (!OnStage(col.transform, peak.transform, staged)) continue;
                var b = col.bounds;
                if (best == null || b.max.y > best.Value.y)
                    best = new Vector3(b.center.x, b.max.y, b.center.z);
            }
            // A top at or below y = 0 counts as no foothold.
            return best.HasValue && best.Value.y > 0f ? best : null;
        }

        /// <summary>True if every transform from here up to the root is
        /// active and none of them is a staged root.</summary>
        private static bool OnStage(Transform at, Transform root,
            HashSet<Transform> staged)
        {
            // The walk stops at PeakHandler itself, so the root's own active state is not checked.
            while (at != null && at != root)
            {
                if (!at.gameObject.activeSelf || staged.Contains(at)) return false;
                at = at.parent;
            }
            return true;
        }

        /// <summary>
        /// Scale the end-screen curve needs: the span of the readings when
        /// a run went below the spawn, otherwise <see cref="ShownSummit"/>.
        /// </summary>
        internal static float GraphScale
        {
            get
            {
                // A positive span means some reading went below the spawn; then the curve sizes
                // its axis to the lifted range.
                if (FinalAscentSignedTimeline.Span > 0f) return FinalAscentSignedTimeline.Span;
                return ShownSummit;
            }
        }

        private static readonly MethodInfo SummitGetter =
            AccessTools.PropertyGetter(typeof(FinalAscentHeights), nameof(ShownSummit));
        private static readonly MethodInfo RecordCapGetter =
            AccessTools.PropertyGetter(typeof(FinalAscentHeights), nameof(RecordCap));
        private static readonly MethodInfo DrawCapGetter =
            AccessTools.PropertyGetter(typeof(FinalAscentHeights), nameof(DrawCap));
        private static readonly MethodInfo ScaleGetter =
            AccessTools.PropertyGetter(typeof(FinalAscentHeights), nameof(GraphScale));

        // ---- CharacterStats.Record: cap recorded heights ----
        [HarmonyPatch(typeof(CharacterStats), "Record")]
        internal static class RecordPatch
        {
            /// <summary>
            /// Record caps with Cap on the mod's mountain. FixLastEntry uses ShownSummit and
            /// UnitsToMeters uses RecordCap.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => Swap(instructions,
                VanillaSummit, RecordCapGetter, "CharacterStats.Record");
        }

        // ---- CharacterStats.FixLastEntry: summit = 1200 ----
        [HarmonyPatch(typeof(CharacterStats), "FixLastEntry")]
        internal static class FixLastEntryPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => Swap(instructions,
                VanillaSummit, SummitGetter, "CharacterStats.FixLastEntry");
        }

        // ---- CharacterStats.UnitsToMeters: height clamped to 1200 ----
        [HarmonyPatch(typeof(CharacterStats), "UnitsToMeters")]
        internal static class UnitsToMetersPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => Swap(instructions,
                VanillaSummit, RecordCapGetter, "CharacterStats.UnitsToMeters");
        }

        // ---- EndScreen.TimelineRoutine: camera limit ----
        [HarmonyPatch]
        internal static class TimelineRoutinePatch
        {
            // private IEnumerator TimelineRoutine() - its state machine's MoveNext.
            private static MethodBase TargetMethod() =>
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(EndScreen), "TimelineRoutine"));

            /// <summary>
            /// Swap and Signed touch different instructions (the 1300 constant versus height getter
            /// calls), so their order does not change the result.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => FinalAscentSignedTimeline.Signed(
                Swap(instructions, VanillaDrawCap, DrawCapGetter,
                    "EndScreen.TimelineRoutine"), "EndScreen.TimelineRoutine");
        }

        // ---- EndScreen.DrawPip: curve scale ----
        [HarmonyPatch(typeof(EndScreen), "DrawPip")]
        internal static class DrawPipPatch
        {
            /// <summary>
            /// DrawPip's 1200 becomes GraphScale, the same axis height the lifted readings are
            /// measured against.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => FinalAscentSignedTimeline.Signed(
                Swap(instructions, VanillaSummit, ScaleGetter, "EndScreen.DrawPip"),
                "EndScreen.DrawPip");
            // The pip uses the same lifted height as the peak check (see
            // FinalAscentSignedTimeline).
            private static void Prefix(ref EndScreen.TimelineInfo info)
                => info = FinalAscentSignedTimeline.Lifted(info, false);
        }
    }
}
