/*
 * Takes over TowerStacker's Execute coroutine while FinalAscent.Active is set. It picks each
 * floor's part with FinalAscentFloorDice, places a copy at the stacker's spacing with a random
 * turn, and runs that copy's own generation steps. Each floor is written to a "part:turn" plan
 * string kept per stacker, which StackWith can replay on another stacker to rebuild the same
 * floors. Grow must be called before Execute runs, because Stack only reads FirstAdded to choose
 * between trap-weighted dice and the plain vanilla-order dice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Peak;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// Replaces TowerStacker.Execute while the mod is active. Pieces are placed
    /// at their stacker's spacing with a random turn, and each stacker's
    /// sequence is kept so it can be rebuilt elsewhere.
    [HarmonyPatch(typeof(TowerStacker), nameof(TowerStacker.Execute))]
    static class FinalAscentTowerStackerPatch
    {
        /// <summary>
        /// When set, finished pieces are queued here with a true flag instead of being activated at
        /// once; when null they are activated on the spot.
        /// </summary>
        internal static List<KeyValuePair<GameObject, bool>> WakeSink = null;

        /// Wake or defer a finished piece.
        static void WakeOrDefer(GameObject piece)
        {
            if (WakeSink != null)
                WakeSink.Add(new KeyValuePair<GameObject, bool>(piece, true));
            else
                piece.SetActive(true);
        }

        /// Each stacker's sequence, so the launching peer can ship exactly what it
        /// built.
        static readonly Dictionary<TowerStacker, string> _plans =
            new Dictionary<TowerStacker, string>();

        /// <summary>
        /// Prefix for log lines, the same tag the other classes use.
        /// </summary>
        const string Tag = "[FinalAscent]";

        /// <summary>
        /// Returns null until Stack or StackWith has stored a plan for this stacker.
        /// </summary>
        internal static string PlanOf(TowerStacker stacker) =>
            stacker != null && _plans.TryGetValue(stacker, out var plan) ? plan : null;

        /// Floors added after vanilla's own, and where each extension begins.
        static readonly Dictionary<TowerStacker, int> _grown =
            new Dictionary<TowerStacker, int>();

        /// <summary>
        /// Grow must run before Execute for its floors to count as added.
        /// </summary>
        internal static void Grow(TowerStacker stacker, int added)
        {
            if (stacker == null || added <= 0) return;
            // Only the first call records the vanilla height, so repeated growth keeps one
            // boundary: for height 7, Grow(10) and then Grow(9) give FirstAdded 7 and stackHeight
            // 26.
            if (!_grown.ContainsKey(stacker)) _grown[stacker] = stacker.stackHeight;
            stacker.stackHeight += added;
        }

        /// <summary>
        /// A result of -1 means the stacker was never grown, and FinalAscentFloorDice then repeats
        /// the vanilla shuffle for every floor.
        /// </summary>
        internal static int FirstAdded(TowerStacker stacker) =>
            stacker != null && _grown.TryGetValue(stacker, out var h) ? h : -1;

        internal static void ForgetGrown() => _grown.Clear();

        /// Trap weight per part: arrow shooters and axes count 1, saw blades 1.5,
        /// spike rollers 2, and any spike trap adds 4; a missing part is -1.
        internal static float[] DangerOf(List<GameObject> parts)
        {
            var danger = new float[parts.Count];
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // A negative weight keeps a missing part from being picked as the safest part, and
                // Plan clamps it to 0.
                if (part == null) { danger[i] = -1f; continue; }
                // For example, two arrow shooters, one saw blade and any number of spike traps
                // give 2 + 1.5 + 4 = 7.5.
                danger[i] = part.GetComponentsInChildren<ArrowShooter>(true).Length
                            + part.GetComponentsInChildren<SwingingAxe>(true).Length
                            + 1.5f * part.GetComponentsInChildren<MovingSawBlade>(true).Length
                            + 2f * part.GetComponentsInChildren<SpikeRoller>(true).Length
                            + (part.GetComponentsInChildren<SpikeTrap>(true).Length != 0 ? 4f : 0f);
            }
            return danger;
        }

        static bool Prefix(TowerStacker __instance, ref IEnumerator __result)
        {
            if (!FinalAscent.Active) return true;
            // Returning false skips the original Execute, so the game runs Stack as the coroutine
            // instead.
            __result = Stack(__instance);
            return false;
        }

        /// Destroys what a previous generation left in the stack and tells
        /// whether there is anything to stack.
        static bool Ready(TowerStacker stacker)
        {
            if (stacker.stack == null) stacker.stack = new List<GameObject>();
            // Goes backwards because the entries are destroyed at once, before the list is
            // cleared.
            for (var i = stacker.stack.Count - 1; i >= 0; i--)
                if (stacker.stack[i] != null) Object.DestroyImmediate(stacker.stack[i]);
            stacker.stack.Clear();
            return stacker.parts != null && stacker.parts.Count > 0 && stacker.stackHeight > 0;
        }

        static GameObject Place(TowerStacker stacker, GameObject part,
                                int floor, float turn)
        {
            // Instantiate copies the source's active state, so the source is switched off to make
            // the clone start inactive. The finally block restores the source even if Instantiate
            // throws.
            bool wasActive = part.activeSelf;
            GameObject placed;
            try
            {
                part.SetActive(false);
                placed = UnityEngine.Object.Instantiate(part, stacker.transform);
            }
            finally { part.SetActive(wasActive); }
            placed.name = part.name;
            // Floor 3 with an offset of 45 lands 135 units from the stacker along its direction.
            placed.transform.position = stacker.transform.position
                                        + stacker.direction * stacker.offset * floor;
            // Transform.Rotate with no space argument turns the piece about its own up axis.
            placed.transform.Rotate(Vector3.up, turn);
            WakeOrDefer(placed);
            stacker.stack.Add(placed);
            return placed;
        }

        static IEnumerator Stack(TowerStacker stacker)
        {
            if (!Ready(stacker))
            {
                // Ready has already emptied the stack, so leftovers from a previous generation are
                // gone even on this early exit.
                Plugin.Log.LogWarning($"{Tag}   Stacker '{stacker.name}' has nothing to stack " + 
                    $"({(stacker.parts != null ? stacker.parts.Count : 0)} parts, " +
                    $"height {stacker.stackHeight}).");
                yield break;
            }

            // Floors added after vanilla's own are weighted by trap danger;
            // without added floors the dice follow vanilla's shuffled order.
            var first = FirstAdded(stacker);
            // Floors per block, from the stacker's spacing.
            int opens = Mathf.RoundToInt(405f / stacker.offset);
            // With a spacing of 45 this gives 9 floors per block. A block below 2 or a flat danger
            // table makes the dice fall back to the unweighted cycle.
            var dice = first >= 0
                ? new FinalAscentFloorDice(stacker.parts.Count, first,
                                           () => UnityEngine.Random.value,
                                           DangerOf(stacker.parts), opens,
                                           stacker.stackHeight)
                : new FinalAscentFloorDice(stacker.parts.Count, first,
                                           () => UnityEngine.Random.value);

            var plan = new StringBuilder();
            int built = 0, inner = 0, props = 0, asleep = 0;
            for (int i = 0; i < stacker.stackHeight; i++)
            {
                var piece = stacker.parts[dice.Next(i)];
                // Comes from a null entry in stacker.parts. The floor stays empty but still takes
                // a plan entry so floor numbers stay aligned.
                if (piece == null)
                {
                    if (i > 0) plan.Append(',');
                    plan.Append("-1:0");
                    continue;
                }

                // The turn is written with the "R" format so that StackWith parses back the same
                // float.
                var turn = UnityEngine.Random.value * 360f;
                var placed = Place(stacker, piece, i, turn);
                // Entries are "part:turn" joined by commas; skipped floors add a "-1:0" entry, so a
                // rebuild leaves the same floors empty.
                if (i > 0) plan.Append(',');
                plan.Append(stacker.parts.IndexOf(piece)).Append(':')
                    .Append(turn.ToString("R", System.Globalization.CultureInfo
                                                 .InvariantCulture));
                built++;
                // Counts pieces placed under an inactive parent, which the closing warning
                // reports.
                if (!placed.activeInHierarchy) asleep++;

                // Run the piece's own generation steps to completion.
                foreach (var step in placed.GetComponentsInChildren<LevelGenStep>(true))
                {
                    if (step == null) continue;
                    // Draining MoveNext runs each step synchronously, so every inner step finishes
                    // before the next floor is placed; the search includes inactive children.
                    var runner = step.Execute();
                    while (runner.MoveNext()) { }
                    inner++;
                    props += step.transform.childCount;
                }

                // Yields one frame per placed floor. Skipped floors continue without yielding.
                yield return null;
            }
            // Stored only after the last floor, so a coroutine stopped early records no plan.
            _plans[stacker] = plan.ToString();

            Plugin.Log.LogInfo($"{Tag}   Stacker '{stacker.name}': {built} floors, " +
                $"{inner} inner steps, {props} objects placed in them." +
                (dice.Weighted ? " " + dice.Describe(i => stacker.parts[i] != null
                    ? stacker.parts[i].name : "-") : string.Empty) +
                (asleep > 0 ? $" WARNING: {asleep} floors were in " +
                              "a disabled branch when populated - their rays hit nothing." : string.Empty));
        }

        /// Builds a stacker from a host's sequence, the entries in its own order.
        internal static int StackWith(TowerStacker stacker, string plan)
        {
            if (!Ready(stacker)) return 0;
            // Each entry's position is its floor number, so a skipped or unreadable entry leaves
            // that floor empty without shifting the later ones.
            var entries = plan.Split(',');
            int built = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                var colon = entries[i].IndexOf(':');
                // An entry with no part index, such as ":5", is rejected here.
                if (colon <= 0 ||
                    !int.TryParse(entries[i].Substring(0, colon), out var part) ||
                    !float.TryParse(entries[i].Substring(colon + 1),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var turn))
                    continue;
                // This also skips the "-1:0" entries that Stack writes for null parts.
                if (part < 0 || part >= stacker.parts.Count) continue;
                var piece = stacker.parts[part];
                if (piece == null) continue;
                Place(stacker, piece, i, turn);
                built++;
            }
            // Stores the host's string unchanged, so PlanOf on this peer returns exactly what it
            // was given.
            _plans[stacker] = plan;
            Plugin.Log.LogInfo($"{Tag}   Stacker '{stacker.name}': {built} floors " +
                               "from the host's dice sequence.");
            return built;
        }
    }
}
