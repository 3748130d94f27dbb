/*
 * Rewrites CharacterAfflictions.UpdateNormalStatuses with a Harmony transpiler so that its one
 * read of maxProgressPointReached becomes a call to ReachedCold. ReachedCold takes the handler
 * that was already on the stack. It returns int.MaxValue during mild nights or while the local
 * climber's head is under the flood; otherwise it returns Reached, which in an active run swaps
 * the point index for the segment number or chain slot. A separate Citadel recount sums the
 * children of known prop spawners against a table of expected counts and logs one summary, per
 * Citadel slot when the chain repeats or solos. The static fields here only make a log line fire
 * on change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The cold night reads the reached progress point; in a chain that index counts the chain's
    /// points and not vanilla's five, so the threshold is read through
    /// <see cref="FinalAscentColdNight.ReachedCold"/> instead.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateNormalStatuses))]
    internal static class FinalAscentColdNightPatch
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Works all-or-nothing: the rewritten list is returned only when the getter was found and
        /// replaced exactly once; in every other case the untouched copy goes back.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // The input is copied once so the same list can be returned unchanged on any bail-out
            // after enumeration has started.
            var original = new List<CodeInstruction>(code);
            var reached = AccessTools.PropertyGetter(typeof(MountainProgressHandler), nameof(MountainProgressHandler.maxProgressPointReached));
            var cold = AccessTools.Method(typeof(FinalAscentColdNight), nameof(FinalAscentColdNight.ReachedCold));

            if (reached == null || cold == null)
            {
                Plugin.Log.LogWarning($"{Tag} Cold night: query not found - keeping vanilla's threshold.");
                return original;
            }

            var result = new List<CodeInstruction>(original.Count);
            int hits = 0;
            foreach (var instruction in original)
            {
                // Calls matches a call or callvirt whose operand is the getter.
                if (instruction.Calls(reached))
                {
                    hits++;
                    // The getter is an instance call that consumes the handler reference;
                    // ReachedCold is static and takes that same handler as its one argument, so
                    // the stack stays balanced.
                    result.Add(new CodeInstruction(OpCodes.Call, cold));
                }
                else
                {
                    result.Add(instruction);
                }
            }

            // Zero hits means the read moved elsewhere and several hits would be ambiguous; both
            // keep vanilla.
            if (hits != 1)
            {
                Plugin.Log.LogWarning($"{Tag} Cold night: 'maxProgressPointReached' occurs {hits}x, " +
                    $"expected exactly once - nothing changed, keeping vanilla's threshold.");
                return original;
            }

            Plugin.Log.LogInfo($"{Tag} Cold night ends at the Mesa campfire: the threshold now " +
                $"counts in segments instead of progress points. Vanilla's '< 3' again means " +
                $"'before the Caldera' - with ten points instead of five the same 3 used to mean " +
                $"'before Alpine'.");
            return result;
        }
    }
    /// <summary>
    /// Where the climber is for the cold night. Bare vanilla: the point index. With a chain: the
    /// segment number, or the current stage's slot in the chain.
    /// </summary>
    internal static class FinalAscentColdNight
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// int.MinValue serves as a no-value marker so that the first segment computed gets logged.
        /// </summary>
        private static int _told = int.MinValue;
        /// <summary>
        /// Remembers the last mild state so the on/off message is logged only when it flips; it
        /// starts false, so nothing is logged until mild nights first turn on.
        /// </summary>
        private static bool _mild;

        /// <summary>
        /// With «Mild nights» (<see cref="FinalAscentModBiomes.MildNights"/>) or a climber whose
        /// head is under the flood the count is int.MaxValue, past every threshold; otherwise
        /// <see cref="Reached"/>.
        /// </summary>
        internal static int ReachedCold(MountainProgressHandler handler)
        {
            bool mild = FinalAscentModBiomes.MildNights;
            if (mild != _mild)
            {
                _mild = mild;
                Plugin.Detail(mild
                    ? $"{Tag} Cold night off: mod biome '{FinalAscentModBiomes.IdHere}' has mild nights."
                    : $"{Tag} Cold night back on.");
            }

            if (mild)
            {
                // int.MaxValue fails every "less than" check, so a threshold such as 3 never
                // counts the climber as early enough for the cold.
                return int.MaxValue;
            }

            Character local = Character.localCharacter;
            // Only the local character is checked, and a missing character falls through to the
            // normal count.
            if (local != null && FinalAscentFlood.Covers(local.Head))
            {
                return int.MaxValue;
            }

            return Reached(handler);
        }

        /// <summary>
        /// Returns 0 for a null handler and the bare point index when no run is active, so the
        /// transpiled vanilla code sees vanilla values.
        /// </summary>
        internal static int Reached(MountainProgressHandler handler)
        {
            int point = handler != null ? handler.maxProgressPointReached : 0;
            if (!FinalAscent.Active)
            {
                return point;
            }

            // In a chain the running segment, or the slot of the stage the climber is in, takes
            // the place of the point index.
            try
            {
                // Without a MapHandler singleton there is no segment to read, so the point index
                // stands.
                if (Zorro.Core.Singleton<MapHandler>.Instance == null)
                {
                    return point;
                }

                int segment = (int)MapHandler.CurrentSegmentNumber;

                // Inside a chain build and outside the Nadir, the peak yields 3, a known chain
                // kind yields its slot, and an unknown kind keeps the segment number. For example,
                // at the peak the value is 3, so vanilla's "< 3" is false just as from the Caldera
                // on.
                if (FinalAscentBuilder.ChainBuild && !Zorro.Core.Singleton<MapHandler>.Instance.inNadir)
                {
                    var kind = FinalAscentChain.CurrentKind;
                    segment = FinalAscentPlace.Current() == Place.Peak
                        ? 3 // the peak counts as the Caldera's threshold
                        : kind.HasValue ? FinalAscentChain.Slot(kind.Value) : segment;
                }

                // Logs once per change of value, not once per frame.
                if (segment != _told)
                {
                    _told = segment;
                    Plugin.Detail($"{Tag} Cold night now counts in segments: {segment} " +
                        $"(vanilla's threshold 3 = from the Caldera on, i.e. from the " +
                        $"Mesa campfire). Point index would have been {point}.");
                }

                return segment;
            }
            catch
            {
                return point;
            }
        }
    }
    /// <summary>
    /// Recounts the props of the placed Citadels against the counts of the delivered maps.
    /// </summary>
    internal static class FinalAscentCitadel
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Chooses between three routes: skip when the chain has no Citadel, recount per placed
        /// copy when gloom repeats or the run is soloed, and otherwise recount every PropSpawner in
        /// the scene (inactive ones included) as one Citadel with its summit rows.
        /// </summary>
        internal static void Check()
        {
            if (FinalAscentBuilder.ChainBuild && !FinalAscentChain.Has(ChainKind.Citadel))
            {
                Plugin.Detail($"{Tag} No Citadel in the chain - nothing to recount.");
                return;
            }

            if (FinalAscentBuilder.ChainBuild
                && (FinalAscentChain.RepeatingGloom || FinalAscentChain.HasSolo(FinalAscentChain.Run)))
            {
                CheckPlaces();
                return;
            }

            Recount(Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None), "", true);
        }

        private static void CheckPlaces()
        {
            // The index of the last chain instance; only the Citadel in that slot counts the
            // summit rows.
            int last = FinalAscentChain.Instances.Count - 1;
            foreach (var instance in FinalAscentChain.Instances)
            {
                // Skips other kinds, copies without terrain and copies sitting under a hidden
                // object.
                if (instance.Kind != ChainKind.Citadel || instance.Terrain == null
                    || FinalAscentSolo.UnderHidden(instance.Terrain.transform))
                {
                    continue;
                }

                // Only the last slot carries the summit; its spawners are counted with it.
                bool summit = instance.Index == last;
                IEnumerable<PropSpawner> spawners = instance.Terrain.GetComponentsInChildren<PropSpawner>(true);
                PeakHandler keeper = FinalAscentBuilder.SummitKeeper;
                // The keeper's spawners are added only when the keeper lies outside this terrain;
                // under it, GetComponentsInChildren already found them, and adding them again
                // would count them twice.
                if (summit && keeper != null && !keeper.transform.IsChildOf(instance.Terrain.transform))
                {
                    spawners = spawners.Concat(keeper.GetComponentsInChildren<PropSpawner>(true));
                }

                // Slot numbers in the label are 1-based; a missing root shows as "?".
                Recount(spawners, string.Format(" (slot {0}, '{1}')", instance.Index + 1,
                    instance.Root != null ? instance.Root.name : "?"), summit);
            }
        }

        /// <summary>
        /// One recount, with the summit's rows only where asked for.
        /// </summary>
        private static void Recount(IEnumerable<PropSpawner> all, string label, bool summit)
        {
            // numbers holds the summed child count per key, so spawners sharing one parent/name
            // path add up; sample keeps the first spawner per key for the state column.
            var numbers = new Dictionary<string, int>();
            var sample = new Dictionary<string, PropSpawner>();
            foreach (var spawner in all)
            {
                if (spawner == null || spawner.transform.parent == null)
                {
                    continue;
                }
                var key = spawner.transform.parent.name + "/" + spawner.name;
                // Only keys listed in Baked are counted.
                if (!Baked.ContainsKey(key))
                {
                    continue; // somebody else's spawners
                }
                if (!summit && IsSummitRow(key))
                {
                    continue;
                }
                // TryGetValue leaves before at 0 for a new key, so the first spawner simply sets
                // the count.
                numbers.TryGetValue(key, out var before);
                numbers[key] = before + spawner.transform.childCount;
                if (!sample.ContainsKey(key))
                {
                    sample[key] = spawner;
                }
            }

            // left sums the props found, total the props expected, full the rows at three quarters
            // or more, and entries the rows checked.
            int left = 0, total = 0, full = 0, entries = 0;
            var empty = new List<string>();
            var low = new List<string>();
            foreach (var row in Baked)
            {
                if (!summit && IsSummitRow(row.Key))
                {
                    continue;
                }
                entries++;
                total += row.Value;
                // A row with no spawner at all is listed as missing and adds nothing to left.
                if (!numbers.TryGetValue(row.Key, out var has))
                {
                    empty.Add($"{row.Key,-40} SPAWNER MISSING (expected {row.Value})");
                    continue;
                }
                left += has;
                // Integer math: 170 * 3 / 4 = 127, so 127 props count as full; for the expected 1
                // of LuggageSpawner, 1 * 3 / 4 = 0, so that row is full whenever its spawner
                // exists.
                if (has >= row.Value * 3 / 4)
                {
                    full++;
                    continue;
                }
                var line = $"{row.Key,-40} {has,5} of {row.Value,5}   {Why(sample[row.Key])}";
                // Rows from half up to just under three quarters (85 to 126 of 170) land in
                // neither list and are not counted full.
                if (has == 0)
                {
                    empty.Add(line);
                }
                else if (has < row.Value / 2)
                {
                    low.Add(line);
                }
            }

            var summary = new System.Text.StringBuilder();
            // The total > 0 guard avoids dividing by zero; since a spawner may hold more than
            // expected, the percentage can exceed 100.
            summary.Append($"{Tag} CITADEL RECOUNTED{label}: {left} of {total} props that the " +
                $"delivered maps have there " +
                $"({(total > 0 ? 100f * left / total : 0f):0} %). " +
                $"{full} of {entries} spawners are full.\n");
            if (empty.Count > 0)
            {
                summary.Append($"    LEFT EMPTY ({empty.Count}):\n");
                foreach (var line in empty)
                {
                    summary.Append("      " + line + "\n");
                }
            }
            if (low.Count > 0)
            {
                summary.Append($"    BELOW HALF ({low.Count}):\n");
                foreach (var line in low)
                {
                    summary.Append("      " + line + "\n");
                }
            }
            if (empty.Count == 0 && low.Count == 0)
            {
                summary.Append("    Nothing missing.");
            }

            // Only empty or missing spawners raise the level to a warning; rows below half alone
            // are logged as info.
            if (empty.Count > 0)
            {
                Plugin.Log.LogWarning(summary.ToString());
            }
            else
            {
                Plugin.Log.LogInfo(summary.ToString());
            }
        }

        /// <summary>
        /// The Wildflowers rows belong to the summit, so they count only where the summit is part
        /// of the recount.
        /// </summary>
        private static bool IsSummitRow(string key) =>
            key.StartsWith("Wildflowers/", System.StringComparison.Ordinal);

        /// <summary>One spawner's state - active or not, and its unmuted constraints.</summary>
        private static string Why(PropSpawner spawner)
        {
            if (spawner == null)
            {
                return "?";
            }

            // Active state is taken in the hierarchy, so an active spawner under an inactive
            // parent reads "AUS".
            var active = spawner.gameObject.activeInHierarchy ? "an" : "AUS";
            // Muted constraints are left out and the "PSC_" prefix is dropped; no constraints
            // gives "-", while all-muted constraints give an empty string.
            var constraints = spawner.constraints == null || spawner.constraints.Count == 0
                ? "-"
                : string.Join("+", spawner.constraints
                    .Where(c => c != null && !c.mute)
                    .Select(c => c.GetType().Name.Replace("PSC_", "")));
            return $"({active}, {constraints})";
        }

        // Spawner path (parent/name) and the number of props the delivered map has there.
        private static readonly Dictionary<string, int> Baked = new()
        {
            { "Spawners/Arrow Shooter", 170 },
            { "Spawners/Chains", 60 },
            { "Spawners/Floor", 120 },
            { "Spawners/Floor Small", 140 },
            { "Spawners/Frozen Scouts", 75 },
            { "Spawners/Petrify Crystals", 100 },
            { "Spawners/Petrify Crystals Bridge", 35 },
            { "Spawners/Rubble Chunk", 27 },
            { "Spawners/Saw Blades", 15 },
            { "Spawners/Torches (1)", 20 },
            { "Small Architecture/Bridges", 40 },
            { "Small Architecture/Bridges inner", 29 },
            { "Small Architecture/Chains Inner", 60 },
            { "Small Architecture/Ladders", 38 },
            { "Small Architecture/Ladders Inner", 26 },
            { "Small Architecture/Lamps", 22 },
            { "Small Architecture/Lamps Inner", 16 },
            { "Small Architecture/Loose Bricks", 400 },
            { "Small Architecture/Loose Bricks Inner", 100 },
            { "Small Architecture/posts", 100 },
            { "Small Architecture/posts Inner", 50 },
            { "Wildflowers/Grass", 2000 },
            { "Wildflowers/WildFlower Blue", 1000 },
            { "Wildflowers/WildFlower Pink", 1000 },
            { "Wildflowers/WildFlower Purple", 500 },
            { "Wildflowers/WildFlower Red", 700 },
            { "Wildflowers/WildFlower White", 500 },
            { "Wildflowers/WildFlower Yellow", 1000 },
            { "Central Tower Entrance/LuggageSpawner", 1 },
        };

        /// <summary>Spawner places that stay empty in vanilla as well.</summary>
        internal static readonly string[] DeadInVanilla =
        {
            "Central Tower maze",
            "Temple Entrance",
            "Floor Small (1)",
        };
    }
}
