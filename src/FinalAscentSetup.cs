using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // Which variant of a biome the Final Ascent shows, and which exist.
    internal static partial class FinalAscentSetup
    {
        private const string Tag = "[FinalAscent]";

        // The player's choice. Concrete variants plus the random option.
        internal const string RandomChoice = "*";
        /// <summary>
        /// Set only by Adopt: true when the delivered package was null or empty, which makes Apply
        /// draw every biome at random and RunSerialize return an empty line.
        /// </summary>
        private static bool _runRandom;

        internal sealed class BiomeVariants
        {
            internal string Key;
            internal Kind Kind;
            internal string Segment;
            internal string[] Names;
            internal string[] Labels;
        }

        // How the variants of a biome are marked in the scene.
        internal enum Kind
        {
            BiomeVariant,
            VariantObject,
            None
        }

        /// <summary>
        /// The order of this array is the order Apply and Predict roll the dice in, so reordering
        /// or inserting entries changes which variants every existing seed produces.
        /// </summary>
        internal static readonly BiomeVariants[] Catalogue =
       {
            new BiomeVariants
            {
                Key = "biome.Shore", Kind = Kind.BiomeVariant,
                Segment = "Segment_Biome_Derelict",
                Names = catalog_derelict_Names,
                Labels = catalog_derelict_Labels
            },

            new BiomeVariants
            {
                Key = "biome.Tropics", Kind = Kind.BiomeVariant,
                Segment = "Segment_Biome_Jungle",
                Names = catalog_jungle_Names,
                Labels = catalog_jungle_Labels
            },

            new BiomeVariants
            {
                Key = "biome.Roots", Kind = Kind.VariantObject,
                Segment = "Segment_Biome_Cave",
                Names = catalog_cave_Names,
                Labels = catalog_cave_Labels
            },

            new BiomeVariants
            {
                Key = "biome.Mesa", Kind = Kind.BiomeVariant,
                Segment = "Segment_Biome_Mesa",
                Names = catalog_mesa_Names,
                Labels = catalog_mesa_Labels
            },

            new BiomeVariants
            {
                Key = "biome.Caldera", Kind = Kind.BiomeVariant,
                Segment = "Segment_Biome_Caldera",
                Names = catalog_caldera_Names,
                Labels = catalog_caldera_Labels
            }
        };

        // The player's picks, by biome key.
        internal static readonly Dictionary<string, string> Picks = new Dictionary<string, string>();

        internal static readonly List<ChainBlock> Chain = new List<ChainBlock>();

        // What this run plays, and which variant each biome ended up with.
        private static readonly Dictionary<string, string> RunPicks = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> Chosen = new Dictionary<string, string>();
        private static System.Random _dice;

        /// <summary>
        /// Every biome that has variants starts on the random option, so a biome with no saved pick
        /// is drawn rather than left unset.
        /// </summary>
        static FinalAscentSetup()
        {
            foreach (BiomeVariants biome in Catalogue)
            {
                if (biome.Kind != Kind.None)
                {
                    Picks[biome.Key] = RandomChoice;
                }
            }
        }

        internal static bool RandomSeed { get; set; }

        internal static bool RandomVariants { get; set; }

        internal static int ChosenSeed { get; set; }

        internal static bool ChainOn { get; set; }

        // One line for the chain of a Final Ascent goal. Random rows are rolled with the given
        // seed; a classic chain turns into plain biome picks. Null without a chain, empty when
        // no biome is pinned.
        internal static string ChainLine(int seed)
        {
            // Null means "no chain at all"; callers can tell this apart from the empty string
            // returned further down when a classic chain pins nothing.
            if (!ChainOn || Chain.Count == 0) return null;

            List<ChainBlock> chain = FinalAscentChain.Canonical(Chain, RandomVariants);

            // Random rows are resolved here, so the line carries concrete blocks plus the hidden
            // places, and every reader replays the same chain.
            if (FinalAscentChain.HasRandom(chain))
            {
                List<int> hidden = new List<int>();
                List<ChainBlock> rolled = FinalAscentChain.Roll(chain, seed, hidden);
                Plugin.Log.LogInfo($"{Tag} TFA Builder: random rows of {FinalAscentChain.Format(chain)} rolled to " +
                    $"{FinalAscentChain.Format(rolled)} (seed {seed}, hidden places {FinalAscentChain.HiddenToken(hidden)}).");
                return "ch=" + FinalAscentChain.Format(rolled) + "|cq=" + FinalAscentChain.HiddenToken(hidden) + CenterPart();
            }

            if (!FinalAscentChain.IsClassic(chain))
            {
                return "ch=" + FinalAscentChain.Format(chain) + CenterPart();
            }

            List<string> parts = new List<string>();
            bool pinned = false;

            foreach (ChainBlock block in chain)
            {
                BiomeVariants biome = FinalAscentChain.VariantsOf(block.Kind);
                if (biome == null) continue;

                // Variant is 1-based with 0 meaning random: Variant 2 becomes Names[1], and
                // Variant 0 is written as the random choice.
                pinned |= block.Variant > 0;
                parts.Add(biome.Key + "=" + (block.Variant > 0 ? biome.Names[block.Variant - 1] : RandomChoice));
            }

            // A classic chain with every block on random adds nothing over the default picks, so
            // it produces an empty line.
            if (!pinned) return "";

            return string.Join("|", parts);
        }

        // The chain travels in the line by itself, never drawn locally.
        private static string CenterPart() => "|cz=never";

        internal static Dictionary<string, string> RunPicksView => RunPicks;

        // Takes a run's package as this run's picks; an empty one means every variant is drawn.
        internal static void Adopt(string packed)
        {
            // Parse clears RunPicks first, so a new package never mixes with the picks of the
            // previous run.
            _runRandom = string.IsNullOrEmpty(packed);
            Parse(packed, RunPicks);
        }

        // This run's picks as one line - the chain when there is one, else the biome picks.
        // Empty when the run draws everything at random.
        internal static string RunSerialize()
        {
            string rise = FinalAscentModBiomes.RiseParts(RunPicks);
            // The rise parts go at the end of whichever form is returned, separated by '|'.
            string tail = rise.Length > 0 ? "|" + rise : "";

            // An entry with the key "ch" takes precedence over plain biome picks; its hidden
            // places are carried along only when they are non-empty.
            if (RunPicks.TryGetValue("ch", out string chain) && chain.Length > 0)
            {
                string hidden = RunPicks.TryGetValue("cq", out string places) && places.Length > 0 ? "|cq=" + places : "";
                return "ch=" + chain + hidden + CenterPart() + tail;
            }

            // A random run returns an empty line even when rise parts exist, because the caller
            // reads empty as "draw everything".
            if (!_runRandom)
            {
                return Serialize(RunPicks) + tail;
            }

            return "";
        }

        internal static bool RunRandom => _runRandom;

        internal static string SerializeChosen()
        {
            List<string> parts = new List<string>();

            foreach (BiomeVariants biome in Catalogue)
            {
                if (biome.Kind != Kind.None && Chosen.TryGetValue(biome.Key, out string picked))
                {
                    parts.Add(biome.Key + "=" + picked);
                }
            }

            string extra = FinalAscentModBiomes.SerializeSwaps(RunPicks);
            if (extra.Length > 0)
            {
                parts.Add(extra);
            }

            string extras = FinalAscentModBiomes.RiseParts(RunPicks);
            if (extras.Length > 0)
            {
                parts.Add(extras);
            }

            // The chain of this run, written back in full - blocks, hidden places and the
            // variants its copies turned out to be, so pasting it back replays this exact run.
            List<ChainBlock> chain = FinalAscentChain.Run;
            // A chain is written back only when FinalAscentChain.Run is non-null, so a run without
            // a chain serialises to biome picks and swaps only.
            if (chain != null)
            {
                parts.Add("ch=" + FinalAscentChain.Format(chain));

                HashSet<int> hidden = FinalAscentChain.HiddenPlaces;
                if (hidden.Count > 0)
                {
                    parts.Add("cq=" + FinalAscentChain.HiddenToken(hidden));
                }

                // The rolled chain is written out concretely now - the rolling already happened.
                parts.Add("cz=never");

                // Which variant each duplicate turned out to be.
                if (FinalAscentChain.HasCopies)
                {
                    parts.Add("cw=" + FinalAscentChain.ChosenToken());
                }
            }

            return string.Join("|", parts);
        }

        // What this run plays for one biome.

        internal static string RunSwapOf(string stage) =>
            FinalAscentModBiomes.SwapOf(RunPicks, stage);

        // Biome swaps of the player's picks.

        internal static string SwapOf(string stage) =>
            FinalAscentModBiomes.SwapOf(Picks, stage);

        internal static void SetSwap(string stage, string id) =>
            FinalAscentModBiomes.SetSwap(Picks, stage, id);

        internal static string SerializeSwaps() => FinalAscentModBiomes.SerializeSwaps(Picks);

        internal static bool SwapsReady() => FinalAscentModBiomes.AllHave(Picks);

        /// <summary>
        /// Checks a package without touching Picks or RunPicks, by parsing it into a throwaway
        /// dictionary.
        /// </summary>
        internal static bool SwapsReady(string packed)
        {
            Dictionary<string, string> picks = new Dictionary<string, string>();
            Parse(packed, picks);
            return FinalAscentModBiomes.AllHave(picks);
        }

        // Adopts a delivered package and applies it; a chain that differs from the run's is logged.
        internal static void ApplyDelivered(string choices, LevelGeneration levelGen)
        {
            // Read before Adopt replaces the run's picks, so the comparison is between the package
            // and the chain the run held before delivery.
            string wanted = FinalAscentChain.RunToken;

            Adopt(choices);

            string got = FinalAscentChain.TokenOf(choices);
            // A mismatch is only logged; the package is applied regardless.
            if (got != wanted) Plugin.Log.LogError($"{Tag} Chain in package '{got}' does not match the run's chain '{wanted}'.");

            Apply(levelGen);
        }

        // Which variant the player picked.

        internal static string PickOf(BiomeVariants biome) => PickOf(biome, Picks);

        /// <summary>
        /// A biome missing from the dictionary counts as random, so partial packages are valid.
        /// </summary>
        private static string PickOf(BiomeVariants biome, Dictionary<string, string> from) =>
            from.TryGetValue(biome.Key, out string pick) ? pick : RandomChoice;

        internal static void SetPick(BiomeVariants biome, string name) => Picks[biome.Key] = name;

        // One run: biome variants and biome swaps.

        internal static string Serialize() => Serialize(Picks);

        private static string Serialize(Dictionary<string, string> from)
        {
            List<string> parts = new List<string>();

            foreach (BiomeVariants biome in Catalogue)
            {
                if (biome.Kind != Kind.None)
                {
                    parts.Add(biome.Key + "=" + PickOf(biome, from));
                }
            }

            string extra = FinalAscentModBiomes.SerializeSwaps(from);
            if (extra.Length > 0)
            {
                parts.Add(extra);
            }

            return string.Join("|", parts);
        }

        internal static void Deserialize(string packed) => Parse(packed, Picks);

        // A draft is one line of the same kind of pairs.

        internal static Dictionary<string, string> ParseLine(string packed)
        {
            Dictionary<string, string> lines = new Dictionary<string, string>();
            Parse(packed, lines);
            return lines;
        }

        /// <summary>
        /// The target is cleared even for null or empty input. Parts without '=' or starting with
        /// '=' are skipped, a repeated key keeps its last value, and only the first '=' splits:
        /// "a=b=c" stores a -&gt; "b=c".
        /// </summary>
        private static void Parse(string packed, Dictionary<string, string> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed)) return;

            foreach (string part in packed.Split('|'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                {
                    into[part.Substring(0, eq)] = part.Substring(eq + 1);
                }
            }
        }

        // Which variant each biome would show with a given seed - the same order and the same
        // call Apply makes, so the options screen can say what a seed is going to bring.
        internal static List<KeyValuePair<BiomeVariants, int>> Predict(int seed)
        {
            // The forecast matches Apply only when every segment is found, all catalogue variants
            // exist and no biome is pinned, because Apply skips missing segments, draws from the
            // number found, and consumes no roll for a pinned biome.
            System.Random dice = new System.Random(seed);
            List<KeyValuePair<BiomeVariants, int>> result = new List<KeyValuePair<BiomeVariants, int>>();

            foreach (BiomeVariants biome in Catalogue)
            {
                if (biome.Kind != Kind.None && biome.Names.Length > 0)
                {
                    result.Add(new KeyValuePair<BiomeVariants, int>(biome, dice.Next(biome.Names.Length)));
                }
            }

            return result;
        }

        internal static void Apply(LevelGeneration levelGen)
        {
            if (levelGen == null) return;

            // The seed is fixed here for the whole run, so every client draws the same variant.
            _dice = new System.Random(FinalAscent.Seed);

            foreach (BiomeVariants biome in Catalogue)
            {
                // Biomes of kind None consume no roll here or in Predict, which keeps both in
                // step.
                if (biome.Kind == Kind.None) continue;

                Transform segment = FinalAscentBuilder.DeepFindPublic(levelGen.transform, biome.Segment);
                if (segment == null)
                {
                    Plugin.Log.LogWarning($"{Tag} '{biome.Segment}' not found - {FinalAscentText.Get(biome.Key)} keeps its variant.");
                    continue;
                }

                // Only the catalogue members.
                List<GameObject> found = Collect(segment, biome);
                if (found.Count == 0)
                {
                    Plugin.Log.LogWarning($"{Tag} None of the expected variants found under '{biome.Segment}'.");
                    continue;
                }

                // What this run holds.
                string wanted = _runRandom ? RandomChoice : PickOf(biome, RunPicks);

                // Without a pick of its own, the chain's pick applies.
                if (wanted == RandomChoice)
                {
                    // The run's own pick wins; the chain's pick is used only when the run leaves
                    // the biome on random.
                    wanted = FinalAscentChain.PickFor(biome) ?? RandomChoice;
                }

                GameObject winner = null;
                if (wanted != RandomChoice)
                {
                    // Matched by exact object name; a pick that names no found object falls
                    // through to a random draw.
                    winner = found.Find(o => o.name == wanted);
                }

                if (winner == null)
                {
                    // A roll is used only when no winner was fixed, so pinning one biome shifts
                    // the rolls for every later biome in catalogue order.
                    winner = found[_dice.Next(found.Count)];
                }

                Chosen[biome.Key] = winner.name;

                foreach (GameObject o in found)
                {
                    // Exactly one catalogue variant stays on; objects outside the catalogue are
                    // not touched here.
                    o.SetActive(o == winner);
                }

                Plugin.Log.LogInfo($"{Tag} {FinalAscentText.Get(biome.Key)}: '{winner.name}' ({(wanted == RandomChoice ? "drawn from " + found.Count : "chosen")}).");

                CheckOnlyOne(segment, biome, winner);
            }

            // A chain duplicate plays the variant delivered for it, or else the planned one.
            if (FinalAscentChain.HasCopies) ApplyCopies();
        }

        // Variants of a chain occurrence that is not the first one of its biome.
        private static void ApplyCopies()
        {
            List<ChainBlock> delivered = DeliveredWinners();

            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                // Only the owning occurrence of a chain instance is handled; the other occurrences
                // are skipped.
                BiomeVariants biome = inst.Owner == inst.Index ? FinalAscentChain.VariantsOf(inst.Kind) : null;
                if (biome == null || inst.Root == null) continue;

                // Copy 0 is the scene Apply already switched, so its choice is copied from Chosen
                // rather than applied a second time.
                if (inst.Copy == 0)
                {
                    // The first occurrence IS the source scene - Apply already picked it.
                    inst.Chosen = Chosen.TryGetValue(biome.Key, out string first) ? first : null;
                    continue;
                }

                Transform segment = FinalAscentBuilder.DeepFindPublic(inst.Root.transform, biome.Segment);
                List<GameObject> found = segment != null ? Collect(segment, biome) : new List<GameObject>();
                if (found.Count == 0)
                {
                    Plugin.Log.LogWarning($"{Tag} Copy '{inst.Root.name}': no variant found under '{biome.Segment}'.");
                    continue;
                }

                // The delivered variant for this slot if there is one, else the planned one.
                int pin = delivered != null ? delivered[inst.Index].Variant : 0;
                string wanted = pin > 0 && pin <= biome.Names.Length ? biome.Names[pin - 1] : inst.Variant;
                // If neither the delivered nor the planned name exists, the first variant in
                // catalogue order is used, so a copy always shows something.
                GameObject winner = found.Find(o => o.name == wanted) ?? found[0];
                inst.Chosen = winner.name;

                foreach (GameObject o in found) o.SetActive(o == winner);

                Plugin.Log.LogInfo($"{Tag} {FinalAscentText.Get(biome.Key)} (slot {inst.Index + 1}, '{inst.Root.name}'): " +
                    $"'{winner.name}' ({(delivered != null ? "delivered" : "planned")}).");
                CheckOnlyOne(segment, biome, winner);
            }
        }

        // The variants delivered with the run's cw= entry, one per chain occurrence. Null when
        // there are none or they do not match the chain.
        private static List<ChainBlock> DeliveredWinners()
        {
            if (!RunPicks.TryGetValue("cw", out string wanted) || string.IsNullOrEmpty(wanted)) return null;

            // Delivered variants are positional, so they must match the chain's instances in both
            // count and kind, or the whole list is discarded.
            if (!FinalAscentChain.TryParse(wanted, out List<ChainBlock> items) || items.Count != FinalAscentChain.Instances.Count)
            {
                Plugin.Log.LogError($"{Tag} Delivered variants '{wanted}' do not match the chain - the plan applies.");
                return null;
            }

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Kind != FinalAscentChain.Instances[i].Kind)
                {
                    Plugin.Log.LogError($"{Tag} Delivered variants '{wanted}' do not match the chain - the plan applies.");
                    return null;
                }
            }

            return items;
        }

        // After the run: per biome, how many renderers are visible in the segment and how many
        // of them in its active variant.
        internal static void CountWhenDone(LevelGeneration levelGen)
        {
            if (levelGen == null) return;

            foreach (BiomeVariants biome in Catalogue)
            {
                if (biome.Kind == Kind.None) continue;

                Transform segment = FinalAscentBuilder.DeepFindPublic(levelGen.transform, biome.Segment);
                if (segment == null) continue;

                Transform winner = ActiveVariant(segment, biome);
                string name = winner != null ? winner.name : "-";
                int rendered = winner != null ? Renderers(winner, onlyVisible: true) : 0;
                int total = Renderers(segment, onlyVisible: true);

                Plugin.Log.LogInfo($"{Tag} Done - {FinalAscentText.Get(biome.Key)}: {total} visible in the segment, of which {rendered} in variant '{name}'.");

                // Visible renderers that are NOT part of the winning variant, named object by
                // object, and whether that object is another variant of the catalogue.
                if (total - rendered > 0)
                {
                    foreach (Transform child in segment)
                    {
                        if (child == winner) continue;
                        int here = Renderers(child, onlyVisible: true);
                        // When the winner is nested inside this child, its renderers are
                        // subtracted so they are not counted as outside the variant.
                        if (winner != null && winner.IsChildOf(child)) here -= rendered;
                        if (here <= 0) continue;

                        bool inCatalogue = System.Array.IndexOf(biome.Names, child.name) >= 0;
                        Plugin.Log.LogInfo($"{Tag}   outside the variant: '{child.name}' with {here} visible" + (inCatalogue ? " - THIS IS ANOTHER VARIANT" : " (shared piece)") + ".");
                    }
                }
            }
        }

        private static Transform ActiveVariant(Transform segment, BiomeVariants biome)
        {
            // This must use the same rules as Collect: a BiomeVariant counts only as a direct
            // child of the segment, whereas a VariantObject can sit at any depth.
            if (biome.Kind == Kind.BiomeVariant)
            {
                foreach (BiomeVariant v in segment.GetComponentsInChildren<BiomeVariant>(true))
                {
                    if (v.transform.parent == segment && v.gameObject.activeSelf && System.Array.IndexOf(biome.Names, v.name) >= 0)
                    {
                        return v.transform;
                    }
                }
            }
            else
            {
                foreach (VariantObject v in segment.GetComponentsInChildren<VariantObject>(true))
                {
                    if (v.gameObject.activeSelf && System.Array.IndexOf(biome.Names, v.name) >= 0)
                    {
                        return v.transform;
                    }
                }
            }

            return null;
        }

        // THE FINAL CHECK: among the segment's variant switches - catalogue members
        // AND others - exactly one may stay on. Every other one that is on is named, with
        // whether it is in the catalogue and where it stands.
        private static void CheckOnlyOne(Transform segment, BiomeVariants biome, GameObject winner)
        {
            List<string> active = new List<string>();
            List<string> strangers = new List<string>();

            void Note(GameObject what, Transform where, string kind)
            {
                // activeInHierarchy, so a switch that is on under a parent that is off does not
                // count as active.
                if (!what.activeInHierarchy) return;

                active.Add(what.name);
                bool inCatalogue = System.Array.IndexOf(biome.Names, what.name) >= 0;
                bool direct = where.parent == segment;
                if (!inCatalogue || !direct)
                {
                    strangers.Add(what.name + " (" + kind + ", " +
                        (inCatalogue ? "in the catalogue" : "NOT in the catalogue") + ", " +
                        (direct ? "directly under the segment" : "nested deeper") + ")");
                }
            }

            foreach (BiomeVariant v in segment.GetComponentsInChildren<BiomeVariant>(true))
            {
                Note(v.gameObject, v.transform, "BiomeVariant");
            }

            foreach (VariantObject v in segment.GetComponentsInChildren<VariantObject>(true))
            {
                Note(v.gameObject, v.transform, "VariantObject");
            }

            if (Plugin.Diagnosing) Describe(segment, biome);

            // Zero or one active switch passes; only two or more are reported.
            if (active.Count <= 1) return;

            Plugin.Log.LogWarning($"{Tag} {FinalAscentText.Get(biome.Key)}: {active.Count} variants are " +
                $"ACTIVE AT THE SAME TIME - '{string.Join("', '", active)}'. Only '{winner.name}' was intended. " +
                "The landscape looks like two on top of each other.");

            foreach (string stranger in strangers)
            {
                Plugin.Log.LogWarning($"{Tag}   Not switched off: {stranger}");
            }
        }

        // ---- DIAGNOSIS: what exists under a segment and what is actually rendered --------

        private static int Renderers(Transform where, bool onlyVisible)
        {
            // The true argument includes inactive objects, so the count without onlyVisible covers
            // everything present.
            Renderer[] all = where.GetComponentsInChildren<Renderer>(true);
            if (!onlyVisible) return all.Length;

            int visible = 0;
            foreach (Renderer r in all)
            {
                // A renderer counts as visible only when it is enabled and its object is active in
                // the hierarchy.
                if (r != null && r.enabled && r.gameObject.activeInHierarchy) visible++;
            }
            return visible;
        }

        private static void Describe(Transform segment, BiomeVariants biome)
        {
            Plugin.Log.LogInfo($"{Tag} Under '{segment.name}' there are {segment.childCount} objects:");
            for (int i = 0; i < segment.childCount; i++)
            {
                Transform child = segment.GetChild(i);
                // A variant can be switched on and still show nothing, because it is itself made
                // of children that carry the objects - the pair both numbers are here for.
                Plugin.Log.LogInfo($"{Tag}   {(child.gameObject.activeSelf ? "ON " : "off")} " +
                    $"{child.name} ({Renderers(child, false)} present, " +
                    $"{Renderers(child, true)} visible)");
            }
        }

        // The variant objects of this biome that exist under the segment, in catalogue order
        // (the dice must draw the same way on every client). An object that is NOT among the
        // catalogue names is left alone.
        private static List<GameObject> Collect(Transform segment, BiomeVariants biome)
        {
            List<GameObject> gameObjects = new List<GameObject>();

            if (biome.Kind == Kind.BiomeVariant)
            {
                foreach (BiomeVariant v in segment.GetComponentsInChildren<BiomeVariant>(true))
                {
                    // Only direct children of the segment count as variants.
                    if (v.transform.parent == segment && System.Array.IndexOf(biome.Names, v.name) >= 0)
                    {
                        gameObjects.Add(v.gameObject);
                    }
                }
            }
            else
            {
                foreach (VariantObject v in segment.GetComponentsInChildren<VariantObject>(true))
                {
                    if (System.Array.IndexOf(biome.Names, v.name) >= 0)
                    {
                        gameObjects.Add(v.gameObject);
                    }
                }
            }

            // Catalogue order: the dice must draw the same way on every client for this run.
            gameObjects.Sort((left, right) => System.Array.IndexOf(biome.Names, left.name).CompareTo(System.Array.IndexOf(biome.Names, right.name)));

            // A count below the catalogue means missing objects; a count above means duplicate
            // names. In both cases the rolls stop lining up with Predict.
            if (gameObjects.Count != biome.Names.Length)
            {
                Plugin.Log.LogWarning($"{Tag} {FinalAscentText.Get(biome.Key)}: {gameObjects.Count} of {biome.Names.Length} variants found - the catalogue list no longer matches the scene.");
            }
            return gameObjects;
        }
    }
}
