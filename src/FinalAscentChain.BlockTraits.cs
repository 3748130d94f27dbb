/*
 * Answers rule questions about a chain, which is an ordered list of ChainBlock rows. It picks
 * scale notches, compares a chain's climb and its count of kinds with the vanilla island, and
 * checks cost, extent, memory, package and group limits. It works out which domes ride a Caldera's
 * or Gloom's root and groups instances into sections. It maps kinds to biome types, titles, spawn
 * pools, catalogue keys and map segments, and folds many feature tests into the lowest mod level a
 * player needs. VanillaTop and VanillaClimb are computed once and then reused, while
 * BlocksVanilla, HasMods, Repeating and RepeatingGloom recompute only when Run refers to a
 * different list object.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentChain
    {
        /// <summary>
        /// Height-scaled kinds take the dome or tall notches, length-scaled kinds the Caldera or
        /// long notches, and any other axis the fixed notch. KindAxis is called once per branch, so
        /// a kind on neither axis is tested twice before it falls to FixedNotch.
        /// </summary>
        internal static IReadOnlyList<int> NotchesOf(ChainKind kind) =>
            KindAxis(kind) == ScaleAxis.Height
                ? (IsDome(kind) ? DomeNotches : TallNotches)
                : KindAxis(kind) == ScaleAxis.Length
                    ? (kind == ChainKind.Caldera ? CalderaNotches : LongNotches)
                    : FixedNotch;

        /// <summary>
        /// Uses the flat notches only for a flat block with no mod whose own axis is Length. Any
        /// other block, including a flat mod block, falls back to its kind's notches.
        /// </summary>
        internal static IReadOnlyList<int> NotchesOf(ChainBlock block) =>
            block.Flat && block.Mod == null && AxisOf(block) == ScaleAxis.Length
                ? FlatNotches
                : NotchesOf(block.Kind);

        /// <summary>
        /// Returns true as soon as one block has a nonzero Scale. A null or empty run has no scale.
        /// </summary>
        internal static bool HasScale(IList<ChainBlock> run)
        {
            if (run != null)
                for (int i = 0; i < run.Count; i++)
                    if (run[i].Scale != 0) return true;
            return false;
        }

        /// <summary>
        /// Integer percents are summed first and divided once, so blocks at 100, 150 and 50 give
        /// 300, which becomes 3.0. A null run gives 0.
        /// </summary>
        internal static float SizeSum(IList<ChainBlock> run)
        {
            int sum = 0;
            if (run != null)
                for (int i = 0; i < run.Count; i++) sum += run[i].Percent;
            return sum / 100f;
        }

        /// <summary>
        /// NaN marks "not yet computed", so the first read costs out a freshly built island chain
        /// and later reads return the stored top. A cost whose top were itself NaN would be
        /// recomputed on every read.
        /// </summary>
        internal static float VanillaTop
        {
            get
            {
                if (float.IsNaN(_vanillaTop))
                    _vanillaTop = CostOf(VanillaIslandChain()).Top;
                return _vanillaTop;
            }
        }

        /// <summary>
        /// Filled the same lazy way as VanillaTop, but from its own island list and its own CostOf
        /// call.
        /// </summary>
        internal static float VanillaClimb
        {
            get
            {
                if (float.IsNaN(_vanillaClimb))
                    _vanillaClimb = CostOf(VanillaIslandChain()).Climb;
                return _vanillaClimb;
            }
        }

        /// <summary>
        /// Builds a new list on each call, with one plain block per kind in VanillaIsland order, so
        /// no two callers share it.
        /// </summary>
        static List<ChainBlock> VanillaIslandChain()
        {
            var chain = new List<ChainBlock>();
            foreach (ChainKind kind in VanillaIsland) chain.Add(new ChainBlock(kind));
            return chain;
        }

        /// <summary>
        /// A null or empty run is never reported below vanilla, so it is not blocked by this test.
        /// </summary>
        internal static bool BelowVanilla(IList<ChainBlock> run) =>
            run != null && run.Count > 0 && BelowVanilla(CostOf(run));

        /// <summary>
        /// The 0.05 margin keeps rounding from blocking the island's own climb. With a vanilla
        /// climb of 100, a climb of 99.96 passes and 99.94 is below.
        /// </summary>
        internal static bool BelowVanilla(Cost cost) =>
            cost.Climb < VanillaClimb - 0.05f;

        /// <summary>Distinct mountain kinds in a chain. Random rows count as none, or each as a
        /// new kind when randomNew is set.</summary>
        internal static int KindsIn(IList<ChainBlock> run, bool randomNew = false)
        {
            // A null chain has no kinds.
            if (run == null) return 0;
            // Built-in blocks are keyed by their kind name and mod blocks by "mod:" plus the mod
            // id. Two mod blocks with different ids count as two kinds, and no mod can collide
            // with a built-in name.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            int unknown = 0;
            foreach (ChainBlock block in run)
                if (block.Kind == ChainKind.Random) unknown += randomNew ? 1 : 0;
                else seen.Add(block.Mod == null ? block.Kind.ToString() : "mod:" + block.Mod);
            return seen.Count + unknown;
        }

        /// <summary>
        /// Three kinds are the least a chain needs. Random rows count only when randomNew is set.
        /// </summary>
        internal static bool FewKinds(IList<ChainBlock> run, bool randomNew = false) =>
            KindsIn(run, randomNew) < 3;

        /// <summary>Climbing less than the island, or counting fewer than three kinds, blocks
        /// vanilla progress.</summary>
        internal static bool BlocksVanilla
        {
            get
            {
                // Vanilla progress is never blocked unless a chain build is active.
                if (!FinalAscentBuilder.ChainBuild) return false;
                var run = Run;
                // The cache is keyed on the identity of the Run list. Changing that same list in
                // place keeps the old answer until a different list is assigned to Run.
                if (!ReferenceEquals(run, _belowOf))
                {
                    _belowOf = run;
                    // FewKinds is called with randomNew false here, so Random rows add no kinds
                    // when deciding the block.
                    _below = BelowVanilla(run) || FewKinds(run);
                }
                return _below;
            }
        }

        /// <summary>Pure rules, no game scene: the island sits at zero offsets and defines the
        /// vanilla top and climb; lower chains and chains of fewer than three kinds block vanilla
        /// progress; and a random row may count as a new kind.</summary>
        internal static List<string> VanillaTopSelfTest()
        {
            // Each check adds one line starting with "ok   " or "FAIL ", followed by the value
            // that was actually seen when one is given.
            var lines = new List<string>();
            void Check(string what, bool ok, string got = null) =>
                lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));

            // The island is planned with the known exit and grown. Its peak and every offset must
            // come out at the zero vector for it to sit in the vanilla position.
            var island = VanillaIslandChain();
            var plan = Plan(island, true, KnownExit);
            GrowPlan(plan, island);
            bool zero = plan.Peak == Vector3.zero;
            foreach (Vector3 offset in plan.Offsets) zero &= offset == Vector3.zero;
            Check("vanilla island " + Format(island) + " in vanilla position", zero,
                FinalAscentBuilder.Fmt(plan.Peak));

            // The island's costed top must match the summit box's top within 0.01.
            float top = VanillaTop;
            Check("vanilla top is the summit box top " + PeakMax.y.ToString("F1", CultureInfo.InvariantCulture),
                Mathf.Abs(top - PeakMax.y) < 0.01f, top.ToString("F2", CultureInfo.InvariantCulture));
            // Top minus climb must equal the beach bed height, which shows that the climb is
            // measured from the shore bed.
            Check("vanilla climb starts at the beach bed",
                Mathf.Abs(top - VanillaClimb - ShoreBedY) < 0.01f, VanillaClimb.ToString("F2", CultureInfo.InvariantCulture));

            // Both the classic mountain and the island must reach vanilla height, while a lone
            // Shore must fall short.
            var classic = new List<ChainBlock>();
            foreach (ChainKind kind in Classic) classic.Add(new ChainBlock(kind));
            Check("classic mountain counts", !BelowVanilla(classic));
            Check("island itself counts", !BelowVanilla(island));
            Check("single Shore is lower",
                BelowVanilla(new List<ChainBlock> { new ChainBlock(ChainKind.Shore) }));

            // Each row holds a chain string and its expected count of kinds. Only rows expecting
            // "3" should escape FewKinds. The sakura row expects its suffixed entry to count apart
            // from the plain one.
            foreach (string[] row in new[]
            {
                new[] { "S*500,S*500",  "1" },
                new[] { "S,T*500,S",    "2" },
                new[] { "S,T,A",        "3" },
                new[] { "C,K,G",        "3" },
                new[] { "S,T:sakura,T", "3" },
            })
            {
                // A row that fails to parse gets a count of -1 and reports "no parse", so it
                // always fails its check.
                bool parsed = TryParse(row[0], out List<ChainBlock> chain);
                int count = parsed ? KindsIn(chain) : -1;
                bool below = row[1] != "3";
                Check("kinds " + row[0] + ": " + row[1] + " different, "
                    + (below ? "no" : "with") + " vanilla progress",
                    parsed && count.ToString(CultureInfo.InvariantCulture) == row[1] && FewKinds(chain) == below,
                    parsed ? count.ToString(CultureInfo.InvariantCulture) : "no parse");
            }
            // Shore plus two Random rows counts 1 kind by default, which is blocked, and 3 kinds
            // when each Random may be new, which is open.
            var unknown = new List<ChainBlock>
                { new ChainBlock(ChainKind.Shore), new ChainBlock(ChainKind.Random), new ChainBlock(ChainKind.Random) };
            Check("kinds S,random,random: blocked when counted known, open when each random row may be new",
                FewKinds(unknown) && !FewKinds(unknown, randomNew: true));
            Check("classic mountain has enough biomes", !FewKinds(classic));
            return lines;
        }

        /// <summary>How much climbing block i itself adds.</summary>
        internal static float ClimbUnits(IList<ChainBlock> run, int i)
        {
            // Returns 0 for a null run, an index out of range, or a block that cannot scale.
            // Otherwise the grow plan's Whole is scaled by the block's percent: Whole 40 at
            // Percent 150 gives 60.
            if (run == null || i < 0 || i >= run.Count || AxisOf(run[i]) == ScaleAxis.None) return 0f;
            return FinalAscentGrow.PlanOf(run[i]).Whole * run[i].Percent / 100f;
        }

        /// <summary>Checks a trial chain against the cost, extent, memory and package limits the
        /// applier uses.</summary>
        internal static string ScaleCostProblem(IList<ChainBlock> trial)
        {
            // A null or empty trial is reported as having no problem.
            if (trial == null || trial.Count == 0) return null;
            Cost cost = CostOf(trial);
            // The first problem found wins, in this order: cost, extent, memory, then package. A
            // memory problem is always reported by the fixed key rather than by RamProblem's own
            // text.
            string bad = CostProblem(cost) ?? ExtentProblem(cost);
            if (bad != null) return bad;
            if (RamProblem(cost) != null) return "chain.cost.ram";
            return PackageProblem(cost);
        }

        internal static string ExtentProblem(Cost cost)
        {
            // One limit, MostTop, bounds the height, the depth below zero and the reach. If
            // MostTop were 1000, a top of 1001 would report height and a bottom of -1001 would
            // report depth.
            if (cost.Top > MostTop) return "chain.cost.height";
            if (cost.Bottom < -MostTop) return "chain.cost.depth";
            return cost.Reach > MostTop ? "chain.cost.length" : null;
        }

        internal static string PackageProblem(Cost cost) =>
            cost.PackageMb > MostPackageMb ? "chain.cost.package" : null;

        /// <summary>The first refusal for a chain: its own rules, then extent, memory and package
        /// cost, then group size, then mod biomes.</summary>
        internal static string ProblemHere(IList<ChainBlock> blocks, out int at)
        {
            // The chain's own rules are checked first and set at to the offending row. The cost
            // checks run only when those rules pass on a non-empty chain, and they set at to -1
            // because they concern the whole chain.
            string bad = Problem(blocks, out at);
            if (bad == null && blocks != null && blocks.Count > 0)
            {
                Cost cost = CostOf(blocks);
                string extent = ExtentProblem(cost);
                if (extent != null) { at = -1; return extent; }
                // The classic chain is exempt from the memory limit here, unlike in
                // ScaleCostProblem.
                if (RamProblem(cost) != null && !IsClassic(blocks))
                { at = -1; return "chain.cost.ram"; }
                if (PackageProblem(cost) != null) { at = -1; return "chain.cost.package"; }
            }
            // When the group limit is passed, at becomes the first row over the limit. Because ||
            // stops early, an earlier problem keeps the at set by Problem.
            if (bad == null && MostStagesInGroup(blocks, out at) > MostGroupStages) return "chain.toomany";
            // With no earlier problem, the mod biome check has the last word and sets at itself.
            return bad ?? FinalAscentModBiomes.ChainProblem(blocks, out at);
        }

        /// <summary>
        /// Exactly four kinds count as frame kinds: Tropics, Roots, Alpine and Mesa.
        /// </summary>
        internal static bool IsFrame(ChainKind kind) =>
            kind == ChainKind.Tropics || kind == ChainKind.Roots
            || kind == ChainKind.Alpine || kind == ChainKind.Mesa;

        /// <summary>
        /// Index i may equal Count, which asks about the slot after the last block. The first slot
        /// never has a camp before it, and neither does a slot after a Kiln, Citadel or Nadir.
        /// </summary>
        internal static bool CampBefore(IList<ChainBlock> blocks, int i)
        {
            if (i <= 0 || i > blocks.Count) return false;
            switch (blocks[i - 1].Kind)
            {
                case ChainKind.Kiln:
                case ChainKind.Citadel:
                case ChainKind.Nadir: return false;
                default: return true;
            }
        }

        /// <summary>
        /// A mod block shows its registered biome's name, or its raw mod id when no biome is
        /// registered under that id.
        /// </summary>
        internal static string BlockTitle(ChainBlock block)
        {
            if (block.Mod == null) return TitleOf(block.Kind);
            Api.TfaBiome biome = FinalAscentModBiomes.Find(block.Mod);
            return biome == null ? block.Mod : FinalAscentModBiomes.NameOf(biome);
        }

        internal static bool AnyMod(IList<ChainBlock> blocks)
        {
            if (blocks != null)
                foreach (ChainBlock block in blocks)
                    if (block.Mod != null) return true;
            return false;
        }

        internal static bool HasMods
        {
            get
            {
                var run = Run;
                // The cache is keyed on the Run list's identity, as in BlocksVanilla.
                if (!ReferenceEquals(run, _modsOf)) { _modsOf = run; _mods = AnyMod(run); }
                return _mods;
            }
        }

        internal static bool SharesRoot(IList<ChainBlock> run, int i)
        {
            // The first block has nothing above it to share with.
            if (run == null || i <= 0 || i >= run.Count) return false;
            ChainKind kind = run[i].Kind, above = run[i - 1].Kind;
            // A block rides the previous block's root only as a Kiln directly after a Caldera or a
            // Citadel directly after a Gloom, with both upright. In "C,K" the Kiln at index 1
            // shares the root, but in "K,C" nothing does.
            return kind == ChainKind.Kiln && above == ChainKind.Caldera && !run[i].Down && !run[i - 1].Down
                || kind == ChainKind.Citadel && above == ChainKind.Gloom && !run[i].Down && !run[i - 1].Down;
        }

        /// <summary>A mountain that shares no root: a Caldera or Gloom with no dome riding it, or
        /// a Kiln or Citadel that rides no Caldera or Gloom.</summary>
        internal static bool IsSolo(IList<ChainBlock> run, int i)
        {
            // For a Caldera or Gloom the next block is tested. SharesRoot returns false past the
            // end, so a Caldera in the last place is solo.
            if (run == null || i < 0 || i >= run.Count) return false;
            switch (run[i].Kind)
            {
                case ChainKind.Caldera:
                case ChainKind.Gloom: return !SharesRoot(run, i + 1);
                case ChainKind.Kiln:
                case ChainKind.Citadel: return !SharesRoot(run, i);
                default: return false;
            }
        }

        /// <summary>
        /// Returns true if any block is solo. A null or empty run has none.
        /// </summary>
        internal static bool HasSolo(IList<ChainBlock> run)
        {
            if (run != null)
                for (int i = 0; i < run.Count; i++)
                    if (IsSolo(run, i)) return true;
            return false;
        }

        internal static bool HasMidPair(IList<ChainBlock> run)
        {
            // The index stops one short of the end, so only a shared pair with at least one block
            // after its dome counts.
            if (run != null)
                for (int i = 1; i < run.Count - 1; i++)
                    if (SharesRoot(run, i)) return true;
            return false;
        }

        /// <summary>The Kiln and the Citadel: the domes that may ride the Caldera's and the
        /// Gloom's roots.</summary>
        internal static bool IsDome(ChainKind kind) => kind == ChainKind.Kiln || kind == ChainKind.Citadel;

        /// <summary>True when the chain starts with an upright dome.</summary>
        internal static bool DomeFirst(IList<ChainBlock> run) =>
            run != null && run.Count > 0 && IsDome(run[0].Kind) && !run[0].Down;

        /// <summary>The Kiln directly after the Citadel, both upright.</summary>
        internal static bool CitadelThenKiln(IList<ChainBlock> run, int i) =>
            run != null && i > 0 && i < run.Count
            && run[i].Kind == ChainKind.Kiln && run[i - 1].Kind == ChainKind.Citadel
            && !run[i].Down && !run[i - 1].Down;

        /// <summary>
        /// Scans every adjacent pair for an upright Kiln directly after an upright Citadel.
        /// </summary>
        internal static bool HasCitadelThenKiln(IList<ChainBlock> run)
        {
            if (run != null)
                for (int i = 1; i < run.Count; i++)
                    if (CitadelThenKiln(run, i)) return true;
            return false;
        }

        internal static ChainKind Before(ChainKind kind)
        {
            // Each dome maps to the mountain whose root it rides.
            switch (kind)
            {
                case ChainKind.Kiln: return ChainKind.Caldera;
                case ChainKind.Citadel: return ChainKind.Gloom;
                default:
                    // Other kinds go by slot: slot 2 gives Roots, slot 1 gives Shore, and any
                    // other slot gives Alpine. So Mesa gives Roots, Tropics gives Shore, and both
                    // Shore and Caldera give Alpine.
                    switch (Slot(kind))
                    {
                        case 2: return ChainKind.Roots;
                        case 1: return ChainKind.Shore;
                        default: return ChainKind.Alpine;
                    }
            }
        }

        /// <summary>
        /// Reads the built instances, not the blocks. It is false outside a chain build and for any
        /// index outside Instances.
        /// </summary>
        internal static bool SoloAt(int i) =>
            FinalAscentBuilder.ChainBuild && i >= 0 && i < Instances.Count && Instances[i].Solo;

        /// <summary>How many instances one pass over the chain builds.</summary>
        internal static int Rows(IList<ChainBlock> blocks)
        {
            int n = 0;
            // A block that rides the previous root adds no instance of its own, so "C,K,G" builds
            // 2 instances.
            for (int i = 0; i < blocks.Count; i++) if (!SharesRoot(blocks, i)) n++;
            return n;
        }

        /// <summary>True when two instances that share no root would have the same root
        /// type.</summary>
        internal static bool Repeats(IList<ChainBlock> blocks)
        {
            // A null list has no repeats.
            if (blocks == null) return false;
            var seen = new HashSet<Biome.BiomeType>();
            for (int i = 0; i < blocks.Count; i++)
            {
                // Only blocks that build their own instance are compared. A Kiln riding a Caldera
                // is skipped, although alone both map to the Caldera type.
                if (SharesRoot(blocks, i)) continue;
                // Gloom, Citadel and any kind not listed in RootType all map to Trench. A Gloom
                // and a solo Citadel therefore repeat, while "C,K" does not.
                if (!seen.Add(RootType(blocks[i].Kind))) return true;
            }
            return false;
        }

        internal static bool Repeating
        {
            get
            {
                var run = Run;
                // The cache is keyed on the Run list's identity, as in BlocksVanilla.
                if (!ReferenceEquals(run, _repeatsOf)) { _repeatsOf = run; _repeats = Repeats(run); }
                return _repeats;
            }
        }

        /// <summary>Gloom instances, counting a Citadel that rides no Gloom as one.</summary>
        internal static int GloomCount(IList<ChainBlock> blocks)
        {
            // Every Gloom counts, and so does a Citadel that does not ride the Gloom directly
            // before it. "G,Ci" counts 1 and "G,S,Ci" counts 2.
            int n = 0;
            if (blocks != null)
                for (int i = 0; i < blocks.Count; i++)
                    if (blocks[i].Kind == ChainKind.Gloom
                        || blocks[i].Kind == ChainKind.Citadel && !SharesRoot(blocks, i)) n++;
            return n;
        }

        internal static bool GloomRepeats(IList<ChainBlock> blocks) => GloomCount(blocks) > 1;

        internal static bool RepeatingGloom
        {
            get
            {
                var run = Run;
                // The cache is keyed on the Run list's identity, as in BlocksVanilla.
                if (!ReferenceEquals(run, _gloomRepeatsOf))
                { _gloomRepeatsOf = run; _gloomRepeats = GloomRepeats(run); }
                return _gloomRepeats;
            }
        }

        /// <summary>True when the last block is an upright Citadel built on a catalogue
        /// copy.</summary>
        internal static bool SummitOnCopy(IList<ChainBlock> blocks) =>
            blocks != null && blocks.Count > 0 && blocks[blocks.Count - 1].Kind == ChainKind.Citadel
            && !blocks[blocks.Count - 1].Down && CopiesOf(blocks)[blocks.Count - 1] > 0;

        /// <summary>The most adjacent instances in one section group, and in over the first index
        /// where a group passes the limit: that is the row to refuse.</summary>
        internal static int MostStagesInGroup(IList<ChainBlock> blocks, out int over)
        {
            // over stays -1 when no group passes the limit. A null or empty list returns 0.
            over = -1;
            if (blocks == null || blocks.Count == 0) return 0;
            var groups = Groups(blocks);
            int most = 0, start = 0;
            for (int i = 0; i < groups.Length; i++)
            {
                // start moves to the first index of each run of equal group numbers, so i - start
                // + 1 is the position within the current group.
                if (groups[i] != groups[start]) start = i;
                most = Mathf.Max(most, i - start + 1);
                // If the limit were 2, groups 0,0,0,1 would give a most of 3 and mark index 2 as
                // over.
                if (over < 0 && i - start >= MostGroupStages) over = i;
            }
            return most;
        }

        /// <summary>
        /// Slot orders kinds up the mountain. Kiln, Citadel, Random and any other unlisted kind all
        /// share the top slot, 4.
        /// </summary>
        internal static int Slot(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Shore: return 0;
                case ChainKind.Tropics:
                case ChainKind.Roots: return 1;
                case ChainKind.Alpine:
                case ChainKind.Mesa: return 2;
                case ChainKind.Caldera:
                case ChainKind.Gloom:
                case ChainKind.Nadir: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// The Kiln shares the Caldera's type. The Nadir takes the type cast from StartLevel, and
        /// every unlisted kind, Gloom and Citadel included, gets Trench.
        /// </summary>
        internal static Biome.BiomeType RootType(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Shore: return Biome.BiomeType.Shelf;
                case ChainKind.Tropics: return Biome.BiomeType.Tropics;
                case ChainKind.Roots: return Biome.BiomeType.Desert;
                case ChainKind.Alpine: return Biome.BiomeType.Alpine;
                case ChainKind.Mesa: return Biome.BiomeType.Rime;
                case ChainKind.Caldera:
                case ChainKind.Kiln: return Biome.BiomeType.Caldera;
                case ChainKind.Nadir: return (Biome.BiomeType)StartLevel;
                default: return Biome.BiomeType.Trench;
            }
        }

        /// <summary>
        /// Only the Citadel's stage type differs from its root type, using Temple in place of
        /// Trench.
        /// </summary>
        internal static Biome.BiomeType StageType(ChainKind kind) =>
            kind == ChainKind.Citadel ? Biome.BiomeType.Temple : RootType(kind);

        /// <summary>True for the Shore and the Kiln, and for a Caldera or Gloom with a dome riding
        /// its root.</summary>
        internal static bool TerrainOnly(IList<ChainBlock> run, int i)
        {
            if (run == null || i < 0 || i >= run.Count) return false;
            switch (run[i].Kind)
            {
                case ChainKind.Shore:
                case ChainKind.Kiln: return true;
                case ChainKind.Caldera:
                // A Caldera or Gloom is terrain only when the next block rides its root.
                case ChainKind.Gloom: return SharesRoot(run, i + 1);
                default: return false;
            }
        }

        /// <summary>The parent add-ons hang on: the instance's terrain if it has any, else its
        /// stage root.</summary>
        internal static Transform AddOnParent(ChainInstance place) =>
            place.Terrain != null ? place.Terrain.transform : place.Root.transform;

        /// <summary>
        /// Fixed upper-case labels, unlike the text from TitleOf. The Citadel label is the default
        /// branch.
        /// </summary>
        internal static string Title(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Shore: return "SHORE";
                case ChainKind.Tropics: return "TROPICS";
                case ChainKind.Roots: return "ROOTS";
                case ChainKind.Alpine: return "ALPINE";
                case ChainKind.Mesa: return "MESA";
                case ChainKind.Caldera: return "CALDERA";
                case ChainKind.Kiln: return "THE KILN";
                case ChainKind.Gloom: return "GLOOM";
                case ChainKind.Nadir: return "AREA_VOID";
                default: return "THE CITADEL";
            }
        }

        /// <summary>
        /// Each kind's title comes from its place, and Random gets its own text entry. Every other
        /// unlisted kind gets the Citadel's title.
        /// </summary>
        internal static string TitleOf(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Shore: return FinalAscentPlace.TitleOf(Place.Shore);
                case ChainKind.Tropics: return FinalAscentPlace.TitleOf(Place.Tropics);
                case ChainKind.Roots: return FinalAscentPlace.TitleOf(Place.Roots);
                case ChainKind.Alpine: return FinalAscentPlace.TitleOf(Place.Alpine);
                case ChainKind.Mesa: return FinalAscentPlace.TitleOf(Place.Mesa);
                case ChainKind.Caldera: return FinalAscentPlace.TitleOf(Place.Caldera);
                case ChainKind.Kiln: return FinalAscentPlace.TitleOf(Place.Kiln);
                case ChainKind.Gloom: return FinalAscentPlace.TitleOf(Place.Gloom);
                case ChainKind.Nadir: return FinalAscentPlace.TitleOf(Place.Nadir);
                case ChainKind.Random: return FinalAscentText.Get("chain.random");
                default: return FinalAscentPlace.TitleOf(Place.Citadel);
            }
        }

        /// <summary>
        /// The Kiln shares the Caldera's spawn pool, and the default Temple pool covers the
        /// Citadel.
        /// </summary>
        internal static SpawnPool LuggagePool(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Shore: return SpawnPool.Beach;
                case ChainKind.Tropics: return SpawnPool.Tropics;
                case ChainKind.Roots: return SpawnPool.Roots;
                case ChainKind.Alpine: return SpawnPool.Alpine;
                case ChainKind.Mesa: return SpawnPool.Mesa;
                case ChainKind.Caldera:
                case ChainKind.Kiln: return SpawnPool.Caldera;
                case ChainKind.Gloom: return SpawnPool.Gloom;
                case ChainKind.Nadir: return SpawnPool.Void;
                default: return SpawnPool.Temple;
            }
        }

        /// <summary>
        /// Four kinds have fixed keys, and the Kiln's key uses Volcano. The rest use "biome." plus
        /// the enum name, so Alpine gives "biome.Alpine".
        /// </summary>
        internal static string CatalogueKey(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Caldera: return "biome.Caldera";
                case ChainKind.Gloom: return "biome.Gloom";
                case ChainKind.Kiln: return "biome.Volcano";
                case ChainKind.Citadel: return "biome.Temple";
                default: return "biome." + kind;
            }
        }

        internal static FinalAscentSetup.BiomeVariants VariantsOf(ChainKind kind)
        {
            string key = CatalogueKey(kind);
            // Only the first entry with a matching key is considered. A match whose Kind is None
            // or that has no names gives null, and so does no match at all.
            foreach (FinalAscentSetup.BiomeVariants entry in FinalAscentSetup.Catalogue)
                if (entry.Key == key)
                    return entry.Kind == FinalAscentSetup.Kind.None || entry.Names.Length == 0
                        ? null : entry;
            return null;
        }

        /// <summary>The Roots, Mesa, Gloom and Citadel come from the variant segments, the rest
        /// from the ordinary ones; the Nadir's segment is read off its live void biome.</summary>
        internal static MapHandler.MapSegment SegmentOf(MapHandler map, ChainKind kind)
        {
            // The segments come from the live MapHandler, so a map missing either array gives no
            // segment.
            if (map == null || map.segments == null || map.variantSegments == null) return null;
            if (kind == ChainKind.Nadir)
            {
                // The Nadir's segment is taken from the VoidBiome component on the void object
                // found in the scene. If either is missing the result is null.
                GameObject void_ = FinalAscentVoid.Find();
                Peak.VoidBiome voidBiome = void_ != null ? void_.GetComponent<Peak.VoidBiome>() : null;
                return voidBiome != null ? voidBiome.segment : null;
            }
            MapHandler.MapSegment[] source;
            int index;
            switch (kind)
            {
                case ChainKind.Shore: source = map.segments; index = 0; break;
                case ChainKind.Tropics: source = map.segments; index = 1; break;
                case ChainKind.Roots: source = map.variantSegments; index = 1; break;
                case ChainKind.Alpine: source = map.segments; index = 2; break;
                case ChainKind.Mesa: source = map.variantSegments; index = 0; break;
                case ChainKind.Caldera: source = map.segments; index = 3; break;
                case ChainKind.Kiln: source = map.segments; index = 4; break;
                case ChainKind.Gloom: source = map.variantSegments; index = 2; break;
                default: source = map.variantSegments; index = 3; break;
            }
            // An index past the end of the chosen array gives null rather than an error.
            return index < source.Length ? source[index] : null;
        }

        /// <summary>Each instance's section group: a new group starts wherever the slot steps
        /// forward, so a repeat continues its predecessor's group.</summary>
        internal static int[] Groups(IList<ChainBlock> blocks)
        {
            // Group numbers start at 0 and go up by one only where the slot strictly rises.
            // "S,T,T,A" gives 0,1,1,2, and "S,T,S" gives 0,1,1. An empty list gives an empty
            // array.
            var groups = new int[blocks.Count];
            for (int i = 1; i < blocks.Count; i++)
                groups[i] = groups[i - 1] + (Slot(blocks[i].Kind) > Slot(blocks[i - 1].Kind) ? 1 : 0);
            return groups;
        }

        /// <summary>
        /// Lists root types in order of first appearance in Run, each type once.
        /// </summary>
        internal static List<Biome.BiomeType> RootOrder()
        {
            var order = new List<Biome.BiomeType>();
            var run = Run;
            if (run != null)
                foreach (ChainBlock block in run)
                {
                    Biome.BiomeType type = RootType(block.Kind);
                    if (!order.Contains(type)) order.Add(type);
                }
            return order;
        }

        /// <summary>True for a member of a climb biome the chain left out, or of the temple when
        /// the chain has no Citadel.</summary>
        internal static bool OutsideChain(Transform member)
        {
            // Nothing is outside the chain unless the chain is active. GetComponentInParent with
            // true also finds a Biome on an inactive parent.
            if (!Active || member == null) return false;
            Biome biome = member.GetComponentInParent<Biome>(true);
            if (biome == null) return false;
            switch (biome.biomeType)
            {
                case Biome.BiomeType.Shelf:
                case Biome.BiomeType.Tropics:
                case Biome.BiomeType.Alpine:
                case Biome.BiomeType.Caldera:
                case Biome.BiomeType.Rime:
                case Biome.BiomeType.Desert:
                // RootOrder is rebuilt on each call, so a climb biome counts as outside whenever
                // its type is missing from the current Run.
                case Biome.BiomeType.Trench: return !RootOrder().Contains(biome.biomeType);
                case Biome.BiomeType.Temple: return !Has(ChainKind.Citadel);
                default: return false;
            }
        }

        /// <summary>
        /// The local player is always given 86. A remote player's level is read from their custom
        /// properties under KnowsKey, and a missing or non-int value gives 0.
        /// </summary>
        internal static int LevelOf(Photon.Realtime.Player one)
        {
            if (one == null) return 0;
            if (one.IsLocal) return 86;
            return one.CustomProperties != null
                && one.CustomProperties.TryGetValue(KnowsKey, out object raw) && raw is int n ? n : 0;
        }

        /// <summary>The lowest mod level a player needs to join this chain.</summary>
        internal static int Needs(IList<ChainBlock> blocks)
        {
            // The base is 20 for a non-empty chain that does not start with the Shore, and
            // SeamLevel otherwise, including for a null or empty chain.
            int needed = blocks != null && blocks.Count > 0 && !ShoreFirst(blocks) ? 20 : SeamLevel;
            // Each later step only raises the level through Mathf.Max, so the order of steps does
            // not matter. The result is the highest threshold among the features present; for
            // example, a chain starting with an unmodded Alpine needs at least 27.
            needed = HasSolo(blocks) ? Mathf.Max(needed, SinglesLevel) : needed;
            needed = DomeFirst(blocks) || HasCitadelThenKiln(blocks) ? Mathf.Max(needed, DomesLevel) : needed;
            needed = NadirSeamAfter(blocks) || NadirAfterLip(blocks) ? Mathf.Max(needed, NadirSeamLevel) : needed;
            needed = NadirBeforeBlock(blocks) || MidNadir(blocks) ? Mathf.Max(needed, 27) : needed;
            needed = blocks != null && blocks.Count > 0 && blocks[0].Kind == ChainKind.Alpine && blocks[0].Mod == null ? Mathf.Max(needed, 27) : needed;
            needed = HasKind(blocks, ChainKind.Citadel) ? Mathf.Max(needed, 27) : needed;
            needed = NoCampSpawner(blocks) ? Mathf.Max(needed, CampBagLevel) : needed;
            needed = HasScale(blocks) ? Mathf.Max(needed, ScaleLevel) : needed;
            needed = HasRestRow(blocks)
                || HasIceFall(blocks) ? Mathf.Max(needed, RestLevel)
                : needed;
            needed = HasAlpineRest(blocks) ? Mathf.Max(needed, AlpineRestLevel) : needed;
            needed = HasDown(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = blocks != null && blocks.Count > 0 && blocks[blocks.Count - 1].Down
                ? Mathf.Max(needed, 63) : needed;
            needed = HasShoreDown(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = HasDownDome(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = HasDownNadir(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = HasDescentJoin(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = HasDescentLink(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = HasKilnThenCitadel(blocks) ? Mathf.Max(needed, DomeFloorLevel) : needed;
            needed = FinalAscentGiants.Any(blocks) ? Mathf.Max(needed, 57) : needed;
            needed = HasGrownBags(blocks) ? Mathf.Max(needed, 57) : needed;
            needed = HasKilnOwnCamp(blocks) ? Mathf.Max(needed, KilnCampLevel) : needed;
            needed = Repeats(blocks) ? Mathf.Max(needed, 63) : needed;
            needed = HasFlat(blocks) ? Mathf.Max(needed, 86) : needed;
            // && binds tighter than ||, so the final raise to GrowLevel applies to a one-block
            // chain, a chain with stairs, or a chain with a grown dome.
            return blocks != null && blocks.Count == 1 || HasStairs(blocks) || HasGrownDome(blocks) ? Mathf.Max(needed, GrowLevel) : needed;
        }

        /// <summary>
        /// Applies the same giant and repeat raises that Needs uses, on top of the level passed in.
        /// </summary>
        static int WithGiant(IList<ChainBlock> run, int level)
        {
            level = FinalAscentGiants.Any(run) ? Mathf.Max(level, 57) : level;
            return Repeats(run) ? Mathf.Max(level, 63) : level;
        }

        /// <summary>A descent joined to the climb: below an upright dome or an upright Nadir, a
        /// block after a down dome or a down Nadir, or a down Alpine or Shore below a solo
        /// Gloom.</summary>
        internal static bool HasDescentJoin(IList<ChainBlock> run)
        {
            if (run == null) return false;
            // joined records that an upright dome appeared earlier in the chain.
            bool joined = false;
            for (int i = 0; i < run.Count; i++)
            {
                ChainKind kind = run[i].Kind;
                // Any down block after an earlier upright dome, or directly after an upright
                // Nadir, makes a join. In "C,K,S" with the Shore down, the Kiln sets joined and
                // the Shore then returns true.
                if (run[i].Down && (joined || UpNadir(run, i - 1))) return true;
                // An upright Shore or Nadir directly after a down dome, or a dome directly after a
                // down Nadir, also joins.
                if (i > 0 && DownDome(run, i - 1) && !run[i].Down && (kind == ChainKind.Shore || kind == ChainKind.Nadir)) return true;
                if (i > 0 && DownNadir(run, i - 1) && IsDome(kind)) return true;
                if (run[i].Down && (kind == ChainKind.Alpine || kind == ChainKind.Shore)
                    && i > 0 && run[i - 1].Kind == ChainKind.Gloom && run[i - 1].Mod == null
                    && IsSolo(run, i - 1)) return true;
                // joined is updated only after the checks, so a dome never counts as joined to
                // itself.
                joined |= IsDome(kind) && !run[i].Down;
            }
            return false;
        }

        internal static bool HasKilnOwnCamp(IList<ChainBlock> run)
        {
            // Starts at index 1, so a Kiln in first place never counts here. Only an upright,
            // unmodded Kiln that rides no Caldera does.
            if (run != null)
                for (int i = 1; i < run.Count; i++)
                    if (run[i].Kind == ChainKind.Kiln && !run[i].Down && run[i].Mod == null && IsSolo(run, i)) return true;
            return false;
        }

        internal static bool HasKilnThenCitadel(IList<ChainBlock> run)
        {
            // Needs an upright, unmodded Citadel directly after an upright, unmodded Kiln.
            if (run != null) for (int i = 1; i < run.Count; i++)
                if (run[i].Kind == ChainKind.Citadel && !run[i].Down && run[i-1].Kind == ChainKind.Kiln && !run[i-1].Down && run[i].Mod == null && run[i-1].Mod == null) return true;
            return false;
        }

        internal static bool HasDescentLink(IList<ChainBlock> run)
        {
            if (run == null) return false;
            for (int i = 0; i < run.Count; i++)
            {
                ChainBlock block = run[i];
                // A down, scaled Shore at any percent other than 100 counts wherever it stands,
                // including first place.
                if (block.Down && block.Kind == ChainKind.Shore && block.Scale != 0 && block.Percent != 100) return true;
                if (i == 0) continue;
                ChainBlock above = run[i - 1];
                bool dome = block.Down && IsDome(block.Kind), nadir = block.Down && block.Kind == ChainKind.Nadir;
                // A down dome or down Nadir directly after a dome or Nadir links the two, as does
                // a down Nadir directly after a solo Caldera or Gloom, or a down dome directly
                // after a down Shore.
                if ((dome || nadir) && (IsDome(above.Kind) || above.Kind == ChainKind.Nadir)) return true;
                if (nadir && ((above.Kind == ChainKind.Caldera || above.Kind == ChainKind.Gloom) && IsSolo(run, i - 1))
                    || (dome && above.Down && above.Kind == ChainKind.Shore)) return true;
                // After a down dome, a dome or a down Shore links, and after a down Nadir so does
                // any Nadir.
                if (above.Down && IsDome(above.Kind) && (IsDome(block.Kind) || block.Down && block.Kind == ChainKind.Shore)) return true;
                if (above.Down && above.Kind == ChainKind.Nadir && block.Kind == ChainKind.Nadir) return true;
            }
            return false;
        }
    }
}
