/*
 * Builds and checks the grown levels of the chain. CitadelPlace copies a Citadel slice mesh into a
 * target part at a planned height, turn and face radius, and CitadelTrapCheck and
 * CitadelFeatureSelfTest report on that placement as text lines. The lookups (PlanOf, Of,
 * GrowthOf, Back, Lead, Frame) turn per-kind plan rows and cached Specs into growth offsets and
 * frames. Apply and AfterGeneration walk every growing place in FinalAscentChain.Instances and
 * send each to its kind's grow and rest steps, logging each failure so the other places still run.
 * RegisterTile and Order then keep tiled generation steps right after their originals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Appends every vertex of slice.Part to the target part and returns the sum of each
        /// sub-mesh index count divided by three (a sub of 12 indices adds 4). Slice indices refer
        /// to source vertices, so each one is shifted by the target's vertex count taken before the
        /// copy.
        /// </summary>
        private static int CitadelPlace(CitadelSkin skin, CitadelCourse slice, CitadelFeatureSlot slot,
            float yLow, float yHigh, float faceLow, float faceHigh, KilnPart to,
            List<Material> materials, List<List<int>> subs)
        {
            KilnPart from = slice.Part;
            int vertexBase = to.P.Count;
            float height = slice.High - slice.Low;
            // The self-test checks this against cos and sin of Turn·2π/32, so each turn step is
            // 11.25 degrees.
            CitadelTurn(slot.Turn, out float cos, out float sin);
            float[] rimLow = null;
            float[] rimHigh = null;
            // Only Pieces slices get per-vertex rims, worked out at the new heights yLow and
            // yHigh. Other slices use the single radial face in the else branch below, which never
            // reads cos or sin, so their slot Turn has no effect.
            if (slice.Pieces)
            {
                CitadelRims(skin, slice, FaceCut(skin, yLow), FaceCut(skin, yHigh),
                    faceLow, faceHigh, cos, sin, out rimLow, out rimHigh);
            }
            int verticalQuads = 0;
            for (int i = 0; i < from.P.Count; i++)
            {
                Vector3 skinSpace = skin.ToWorld.MultiplyPoint3x4(from.P[i]);
                // t is the vertex's place within the slice's own height band, clamped to 0..1.
                // With RootY 0, Low 10, High 14 and vertex y 12, t is 0.5.
                float t = Mathf.Clamp01((skinSpace.y - skin.RootY - slice.Low) / height);
                float offX = skinSpace.x - skin.Axis.x;
                float offZ = skinSpace.z - skin.Axis.z;
                // Moves the vertex by Base minus Low, so it keeps its offset inside the slice.
                // With Low 10, Base 25 and y 12 it lands at 27.
                float outY = skinSpace.y + (slot.Base - slice.Low);
                Vector3 outSpace;
                if (slice.Pieces)
                {
                    Vector2 dir = CitadelTurned(slice.Dirs[i], cos, sin);
                    // Rotates the horizontal offset by the turn, then moves it along the turned
                    // vertex direction by the new rim minus the old rim at the same t. An extra
                    // 0.15 pulls it inward.
                    float reach = Mathf.Lerp(rimLow[i], rimHigh[i], t)
                                - Mathf.Lerp(slice.RimLow[i], slice.RimHigh[i], t) - 0.15f;
                    float outX = cos * offX - sin * offZ + dir.x * reach;
                    float outZ = sin * offX + cos * offZ + dir.y * reach;
                    outSpace = new Vector3(skin.Axis.x + outX, outY, skin.Axis.z + outZ);
                }
                else
                {
                    // Plain slices scale the radial offset so the vertex's depth behind the old
                    // face is kept on the new face, plus 0.15. With horizontal 5, old face 4 and
                    // new face 6, want is 7.15 and push is 1.43. A vertex on the axis (horizontal
                    // 0) is left there.
                    float horizontal = Mathf.Sqrt(offX * offX + offZ * offZ);
                    float now = horizontal - Mathf.Lerp(slice.FaceLow, slice.FaceHigh, t);
                    float want = Mathf.Lerp(faceLow, faceHigh, t) + now + 0.15f;
                    float push = horizontal > 0f ? want / horizontal : 1f;
                    outSpace = new Vector3(skin.Axis.x + offX * push, outY, skin.Axis.z + offZ * push);
                }
                to.P.Add(skin.ToLocal.MultiplyPoint3x4(outSpace));
                if (to.N != null)
                    to.N.Add(slice.Pieces ? CitadelTurnLocal(skin, from.N[i], cos, sin).normalized : from.N[i]);
                if (to.T != null)
                {
                    // The tangent direction follows the same rule as the normal. Its w
                    // (handedness) is copied unchanged.
                    Vector4 t4 = from.T[i];
                    Vector3 tan = slice.Pieces
                        ? CitadelTurnLocal(skin, new Vector3(t4.x, t4.y, t4.z), cos, sin).normalized
                        : new Vector3(t4.x, t4.y, t4.z);
                    to.T.Add(new Vector4(tan.x, tan.y, tan.z, t4.w));
                }
                // Optional channels are filled only when the target has them, and the source must
                // then have the same channel for every vertex.
                to.C?.Add(from.C[i]);
                for (int ch = 0; ch < 8; ch++) to.Uv[ch]?.Add(from.Uv[ch][i]);
            }
            for (int s = 0; s < slice.Subs.Count; s++)
            {
                // Sub-meshes are merged by material: a material already in the list gets the
                // indices added to its list, and a new one adds a parallel list. materials and
                // subs must stay the same length and in the same order.
                int index = materials.IndexOf(slice.Materials[s]);
                if (index < 0)
                {
                    index = materials.Count;
                    materials.Add(slice.Materials[s]);
                    subs.Add(new List<int>());
                }
                foreach (int v in slice.Subs[s]) subs[index].Add(vertexBase + v);
                verticalQuads += slice.Subs[s].Count / 3;
            }
            return verticalQuads;
        }

        /// <summary>
        /// Builds one report line about traps near the outer features. It takes the model's
        /// position as the axis, finds the smallest horizontal radius and the height range of every
        /// vertex in the sibling feature meshes, then counts the axes and saw blades under root
        /// whose reach meets that region. near returns that count.
        /// </summary>
        private static string CitadelTrapCheck(Transform root, out int near)
        {
            near = 0;
            Transform model = root.Find(CitadelModelPath);
            // Without the model or its parent nothing is measured: near stays 0 and the line is
            // just "traps -".
            if (model == null || model.parent == null) return "traps -";
            Vector3 axis = model.position;
            float inner = float.PositiveInfinity, low = float.PositiveInfinity,
                  high = float.NegativeInfinity;
            for (int i = 0; i < model.parent.childCount; i++)
            {
                Transform child = model.parent.GetChild(i);
                MeshFilter mesh = child.name.StartsWith(CitadelFeatureName, StringComparison.Ordinal)
                    ? child.GetComponent<MeshFilter>() : null;
                if (mesh == null || mesh.sharedMesh == null) continue;
                Matrix4x4 world = child.localToWorldMatrix;
                foreach (Vector3 vertex in mesh.sharedMesh.vertices)
                {
                    Vector3 p = world.MultiplyPoint3x4(vertex);
                    inner = Mathf.Min(inner, Mathf.Sqrt((p.x - axis.x) * (p.x - axis.x)
                                                      + (p.z - axis.z) * (p.z - axis.z)));
                    low = Mathf.Min(low, p.y); high = Mathf.Max(high, p.y);
                }
            }
            // inner is still infinite only when no sibling matched the feature name with a mesh.
            if (float.IsInfinity(inner)) return "traps: no outer features";
            int axes = 0, saws = 0;
            float far = 0f;
            foreach (SwingingAxe a in root.GetComponentsInChildren<SwingingAxe>(true))
            {
                axes++;
                near += CitadelTrapNear(a.transform.position, 8f, axis, inner, low, high, ref far) ? 1 : 0;
            }
            foreach (Peak.MovingSawBlade b in root.GetComponentsInChildren<Peak.MovingSawBlade>(true))
            {
                saws++;
                // An axe reaches 8 m. A saw reaches 8 m plus its path length, with a negative path
                // counted as 0.
                float reach = 8f + Mathf.Max(0f, b.pathLength);
                near += CitadelTrapNear(b.transform.position, reach, axis, inner, low, high, ref far) ? 1 : 0;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "traps {0} axes / {1} saws out to r {2:0.0}, outer features from r {3:0.0}: {4} in reach",
                axes, saws, far, inner, near);
        }

        /// <summary>
        /// A trap counts as near when its height lies within the feature height range widened by
        /// reach on both sides and its horizontal distance plus reach passes the innermost feature
        /// radius. With inner 20, distance 13 and reach 8, 21 &gt; 20 counts. far keeps the largest
        /// distance of every trap checked, near or not.
        /// </summary>
        private static bool CitadelTrapNear(Vector3 at, float reach, Vector3 axis,
            float inner, float low, float high, ref float far)
        {
            float horizontal = Mathf.Sqrt((at.x - axis.x) * (at.x - axis.x)
                                        + (at.z - axis.z) * (at.z - axis.z));
            far = Mathf.Max(far, horizontal);
            return at.y > low - reach && at.y < high + reach && horizontal + reach > inner;
        }

        /// <summary>
        /// Returns one line per checked growth limit plus one for the turn table. Each line starts
        /// "ok   " or "FAIL " and holds at most four detail lines.
        /// </summary>
        internal static List<string> CitadelFeatureSelfTest()
        {
            var results = new List<string>();
            float[] boundaries = Of(ChainKind.Citadel).Bands;
            float[] thicknesses = { CitadelCourseHigh[0] - CitadelCourseLow[0],
                                    CitadelCourseHigh[1] - CitadelCourseLow[1] };
            float[] dropDepth = new float[CitadelFeatureLow.Length];
            for (int s = 0; s < dropDepth.Length; s++)
                dropDepth[s] = CitadelFeatureHigh[s] - CitadelFeatureLow[s];
            // Limits go from GiantFrom to 500 in steps of 100. The Growth indexer throws if the
            // Citadel row has no entry for a limit visited.
            for (int limit = GiantFrom; limit <= 500; limit += 100)
            {
                float grown = PlanOf(ChainKind.Citadel).Growth[limit].y;
                bool windowsHold = true, stable = true, salted = false;
                int planks = 0, gold = 0;
                float added = 0f, tightest = float.PositiveInfinity;
                var lines = new List<string>();
                // Boundaries are read in pairs (low, high). An odd last boundary is not checked.
                for (int j = 0; j + 1 < boundaries.Length; j += 2)
                {
                    float low = DomeRaise(boundaries, grown, boundaries[j]);
                    float high = DomeRaise(boundaries, grown, boundaries[j + 1]);
                    added += high - low;
                    var rings = new List<Vector2>();
                    foreach (CitadelRingSlot r in CitadelRingPlan(low, high, thicknesses, CitadelRingSaltOf(3, j / 2)))
                        rings.Add(new Vector2(r.Base, r.Base + thicknesses[r.Course]));
                    // The same bounds and salt are planned twice. Any difference in count, slice,
                    // base or turn marks the plan unstable.
                    List<CitadelFeatureSlot> quiet = CitadelFeaturePlan(low, high, rings, dropDepth, CitadelFeatureSaltOf(3, j / 2));
                    List<CitadelFeatureSlot> again = CitadelFeaturePlan(low, high, rings, dropDepth, CitadelFeatureSaltOf(3, j / 2));
                    stable &= quiet.Count == again.Count;
                    for (int k = 0; stable && k < quiet.Count; k++)
                        stable &= quiet[k].Slice == again[k].Slice && quiet[k].Base == again[k].Base && quiet[k].Turn == again[k].Turn;
                    // Salt 4 instead of 3 must change the count or the first slot's base or turn
                    // in at least one band of this limit; otherwise the line reports NOT SALTED.
                    bool moved = CitadelFeaturePlan(low, high, rings, dropDepth, CitadelFeatureSaltOf(4, j / 2)) is var other
                                 && (other.Count != quiet.Count
                                     || (quiet.Count > 0 && (other[0].Base != quiet[0].Base || other[0].Turn != quiet[0].Turn)));
                    salted |= moved;
                    // others starts as the ring intervals and gets each checked feature appended,
                    // so later features are also held clear of earlier ones. wantRings tells the
                    // two apart in messages.
                    var others = new List<Vector2>(rings);
                    int wantRings = rings.Count;
                    CitadelFeatureSlot prior = default;
                    bool havePrior = false;
                    foreach (CitadelFeatureSlot f in quiet)
                    {
                        float fh = f.Base + dropDepth[f.Slice];
                        // Each feature must sit at least 2 m inside both band edges, with
                        // AlpineColourJitter of slack on each side.
                        if (f.Base < low + 2f - AlpineColourJitter
                            || fh > high - 2f + AlpineColourJitter)
                        { windowsHold = false; lines.Add(string.Format(CultureInfo.InvariantCulture,
                            "slice {0} at {1:0.0} outside band {2:0.0}-{3:0.0}", f.Slice, f.Base, low, high)); }
                        // Turns must lie in 0..31, and slice 8 must be unturned.
                        if (f.Turn < 0 || f.Turn >= 32 || (f.Slice == 8 && f.Turn != 0))
                        { windowsHold = false; lines.Add(string.Format("turn {0} of slice {1}", f.Turn, f.Slice)); }
                        for (int o = 0; o < others.Count; o++)
                        {
                            // clear is the gap between the two intervals and is negative when they
                            // overlap. An other at 10..12 and a feature at 14..15 give max(-5, 2)
                            // = 2, which fails the 2.93 m limit.
                            float clear = Mathf.Max(others[o].x - fh, f.Base - others[o].y);
                            tightest = Mathf.Min(tightest, clear);
                            if (clear < 2.93f)
                            { windowsHold = false; lines.Add(string.Format(CultureInfo.InvariantCulture,
                                "slice {0} at {1:0.0} {2:0.00} from {3} {4:0.0}", f.Slice, f.Base, clear,
                                o < wantRings ? "ring" : "feature", others[o].x)); }
                        }
                        // Slices below 8 count as plank rows and all others as gold. prior is set
                        // only by planks, so a gold slot between two planks does not break their
                        // row check.
                        if (f.Slice < 8)
                        {
                            // Two planks in a row in the same group of four slices (0-3 or 4-7)
                            // with the same turn must rise in slice number. Their base gap must
                            // also be at least the gap between their CitadelFeatureLow values,
                            // less the jitter.
                            if (havePrior && prior.Slice < 8 && prior.Slice / 4 == f.Slice / 4
                                && prior.Turn == f.Turn)
                            {
                                if (f.Slice <= prior.Slice || f.Base - prior.Base < CitadelFeatureLow[f.Slice] - CitadelFeatureLow[prior.Slice] - AlpineColourJitter)
                                { windowsHold = false; lines.Add(string.Format("row {0} after {1} out of order or under pitch", f.Slice, prior.Slice)); }
                            }
                            planks++;
                            prior = f;
                            havePrior = true;
                        }
                        else gold++;
                        others.Add(new Vector2(f.Base, fh));
                    }
                }
                // The least number of plank rows is the grown band height over the 0-to-4 slice
                // pitch, times 4/3 and floored. With added 60 and step 15 that is 5.
                float step = CitadelFeatureLow[4] - CitadelFeatureLow[0];
                int mostPlanks = Mathf.FloorToInt(added / step * 4f / 3f);
                // From limit 300 on, at least two gold bands are also needed.
                if (planks < mostPlanks || (limit >= 300 && gold < 2))
                { windowsHold = false; lines.Add(string.Format("only {0} rows (least {1}) and {2} gold bands",
                    planks, mostPlanks, gold)); }
                results.Add((windowsHold && stable && salted ? "ok   " : "FAIL ")
                    + string.Format(CultureInfo.InvariantCulture,
                    "Citadel features Z*{0}: {1} plank rows, {2} gold bands on {3:0} m of grown bands, "
                    + "tightest clearance {4:0.00} m, {5}, {6}", limit, planks, gold, added, tightest,
                    stable ? "deterministic" : "UNSTABLE", salted ? "salted per place" : "NOT SALTED")
                    + (lines.Count > 0 ? " - " + string.Join("; ", lines.GetRange(0, Math.Min(4, lines.Count))) : ""));
            }
            // Turns -32..63 cover negative turns and a second full revolution. The worst gap to
            // double-precision cos and sin, or from unit length, must stay under 2e-7.
            float wobble = 0f;
            for (int t = -32; t < 64; t++)
            {
                CitadelTurn(t, out float c, out float s);
                double angle = t * Math.PI * 2d / 32d;
                wobble = Mathf.Max(wobble, Mathf.Abs(c - (float)Math.Cos(angle)),
                    Mathf.Abs(s - (float)Math.Sin(angle)), Mathf.Abs(c * c + s * s - 1f));
            }
            // Turn 0 must give exactly cos 1 and sin 0, not just a close value.
            CitadelTurn(0, out float lead, out float lag);
            bool leadExact = lead == 1f && lag == 0f;
            results.Add((wobble < 2e-7f && leadExact ? "ok   " : "FAIL ")
                + string.Format(CultureInfo.InvariantCulture,
                "Citadel facet turns: 32 exact steps of 11.25 degrees, worst error {0:E1}, "
                + "turn 0 bit-exact {1}", wobble, leadExact));
            return results;
        }

        /// <summary>
        /// Builds a growth table along z only, keyed low, GiantFrom, 300, RestFrom and 500. The
        /// collection initializer throws on a repeated key, so low must differ from the other four.
        /// </summary>
        private static Dictionary<int, Vector3> Long(int low, float least, float two, float three, float four, float five)
        {
            return new Dictionary<int, Vector3> { { low, new Vector3(0f, 0f, least) }, { GiantFrom, new Vector3(0f, 0f, two) }, { 300, new Vector3(0f, 0f, three) }, { RestFrom, new Vector3(0f, 0f, four) }, { 500, new Vector3(0f, 0f, five) } };
        }

        /// <summary>
        /// Growth along y in whole multiples of step: 1, 2, 3 and 4 steps at GiantFrom, 300,
        /// RestFrom and 500.
        /// </summary>
        private static Dictionary<int, Vector3> Dome(float step)
        {
            return new Dictionary<int, Vector3> { { GiantFrom, new Vector3(0f, step, 0f) }, { 300, new Vector3(0f, 2f * step, 0f) }, { RestFrom, new Vector3(0f, 3f * step, 0f) }, { 500, new Vector3(0f, 4f * step, 0f) } };
        }

        internal static PlanRow PlanOf(ChainKind kind)
        {
            // Kinds with no row fall back to FixedRow.
            return Rows.TryGetValue(kind, out var plan) ? plan : FixedRow;
        }

        internal static int PropsPer100Of(ChainKind kind, int variant)
        {
            PlanRow row = PlanOf(kind);
            return ByVariant(row.PropsPer100ByVariant, variant, row.PropsPer100);
        }

        internal static int ViewsPer100Of(ChainKind kind, int variant)
        {
            PlanRow row = PlanOf(kind);
            return ByVariant(row.ViewsPer100ByVariant, variant, row.ViewsPer100);
        }

        /// <summary>
        /// variant is 1-based. A null table or a variant out of 1..Length gives worst; a table of 3
        /// with variant 2 gives table[1].
        /// </summary>
        private static int ByVariant(int[] table, int variant, int worst)
        {
            return table != null && variant >= 1 && variant <= table.Length ? table[variant - 1] : worst;
        }

        internal static Vector3 GrowthOf(ChainBlock block)
        {
            // Scale 0 never grows.
            if (block.Scale == 0) return Vector3.zero;
            // A flat Shore grows along its layout only, so its exit stays on the flats.
            if (FinalAscentShoreFlat.IsFlat(block)) return new Vector3(0f, 0f, Round16((block.Percent / 100f - 1f) * FlatWhole));
            PlanRow row = PlanOf(block.Kind);
            // Otherwise the percent must match a table key exactly. A missing key, a Mod on the
            // block or a row without a table gives no growth.
            return row.Growth != null && block.Mod == null && row.Growth.TryGetValue(block.Percent, out Vector3 g) ? g : Vector3.zero;
        }

        /// <summary>
        /// Specs are built once per kind and cached. Kinds outside the switch get a default Spec
        /// with only the Open flags set.
        /// </summary>
        internal static Spec Of(ChainKind kind)
        {
            if (Specs.TryGetValue(kind, out Spec spec)) return spec;
            spec = new Spec();
            switch (kind)
            {
                case ChainKind.Shore: FillShore(spec); break;
                case ChainKind.Tropics: FillTropics(spec); break;
                case ChainKind.Roots: FillRoots(spec); break;
                case ChainKind.Alpine: FillAlpine(spec); break;
                case ChainKind.Mesa: FillMesa(spec); break;
                case ChainKind.Nadir: FillNadir(spec); break;
                case ChainKind.Caldera: FillCaldera(spec); break;
                case ChainKind.Gloom: FillGloom(spec); break;
                case ChainKind.Kiln: FillKiln(spec); break;
                case ChainKind.Citadel: FillCitadel(spec); break;
            }
            spec.Open = OpenKinds.Contains(kind);
            spec.LowOpen = LowOpenKinds.Contains(kind);
            // Probe sees LowOpen before it is narrowed. LowOpen then stays set only when the
            // growth table has a key below 100.
            Probe(kind, spec);
            spec.LowOpen &= HasLowStep(kind);
            Specs[kind] = spec;
            return spec;
        }

        private static bool HasLowStep(ChainKind kind)
        {
            // The kind's row must have a Growth table, since iterating a null one throws.
            foreach (int below in PlanOf(kind).Growth.Keys)
            {
                if (below < 100) return true;
            }
            return false;
        }

        internal static Vector3 Back(ChainInstance place)
        {
            return place != null ? place.Grow : Vector3.zero;
        }

        internal static Vector3 Lead(ChainInstance place)
        {
            // Gives the owner's growth only when another place owns this one and the owner index
            // is within Instances; a self-owned place or a bad index gives zero.
            return place != null && place.Owner != place.Index && place.Owner >= 0
                   && place.Owner < FinalAscentChain.Instances.Count
                 ? FinalAscentChain.Instances[place.Owner].Grow : Vector3.zero;
        }

        internal static Vector3 Frame(ChainInstance place)
        {
            if (place == null) return Vector3.zero;
            // An owned place without a Root uses its owner's Offset, not its own. Either way its
            // own growth is added, and an owned place also adds the owner's growth.
            return place.Owner != place.Index && place.Owner >= 0 && place.Owner < FinalAscentChain.Instances.Count
                 ? (place.Root != null ? place.Root.transform.position : FinalAscentChain.Instances[place.Owner].Offset) + Lead(place) + Back(place)
                 : (place.Root != null ? place.Root.transform.position : place.Offset) + Back(place);
        }

        internal static Vector3 GrowthOfStage(FinalAscentStage stage)
        {
            if (stage == null || !FinalAscentBuilder.ChainBuild) return Vector3.zero;
            // Outside a chain build, or with an ordinal outside Instances, the stage gets no
            // growth.
            return stage.Ordinal >= 0 && stage.Ordinal < FinalAscentChain.Instances.Count
                ? FinalAscentChain.Instances[stage.Ordinal].Grow : Vector3.zero;
        }

        internal static bool ShrunkStage(FinalAscentStage stage)
        {
            // A zero growth short-circuits first, which also keeps the Instances index below in
            // range.
            return GrowthOfStage(stage) != Vector3.zero && FinalAscentChain.Instances[stage.Ordinal].Percent < 100;
        }

        internal static string LayoutSuffix(IList<ChainBlock> run)
        {
            // Runs with no scale give an empty suffix. Otherwise "g" is followed, in StampOrder,
            // by the letter and Rev of each kind that has a scaled block, each kind once. A scaled
            // Alpine adds its letter and 19.
            if (!FinalAscentChain.HasScale(run)) return "";
            var builder = new StringBuilder("g");
            foreach (ChainKind kind in StampOrder)
            {
                foreach (ChainBlock block in run)
                {
                    if (block.Kind == kind && block.Scale != 0)
                    {
                        builder.Append(FinalAscentChain.LetterOf(kind)).Append(Of(kind).Rev);
                        break;
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Grows every growing place once. A run that is no longer scaled, or whose first instance
        /// is not the remembered one, clears Grown, TilesOf and OriginalOf first.
        /// </summary>
        internal static void Apply()
        {
            // A flat Shore is built at any percent, so its run counts as scaled.
            bool scaled = FinalAscentBuilder.ChainBuild && (FinalAscentChain.HasScale(FinalAscentChain.Run) || FinalAscentShoreFlat.Places.Count > 0);
            // The first instance is compared by reference, so a rebuilt run with new instance
            // objects resets the bookkeeping even when its contents match.
            if (!scaled || !ReferenceEquals(FinalAscentChain.Instances.Count > 0 ? FinalAscentChain.Instances[0] : null, _grownPlan))
            {
                _grownPlan = scaled ? FinalAscentChain.Instances[0] : null;
                Grown.Clear();
                TilesOf.Clear();
                OriginalOf.Clear();
            }
            if (!scaled) return;
            foreach (ChainInstance place in Scaled())
            {
                // A root and kind already grown are skipped with a warning, and their rest step is
                // skipped too.
                if (!Grown.Add(GrownKey(place.Root.GetInstanceID(), place.Kind)))
                {
                    Plugin.Log.LogWarning(Tag + " Grow " + place.Kind + " slot " + (place.Index + 1) + ": root already grown - skipped.");
                    continue;
                }
                try
                {
                    switch (place.Kind)
                    {
                        case ChainKind.Shore: if (place.Flat) GrowShoreFlat(place); else GrowShore(place, place.Percent); break;
                        case ChainKind.Tropics: GrowTropics(place, place.Percent); break;
                        case ChainKind.Roots: GrowRoots(place, place.Percent); break;
                        case ChainKind.Alpine: GrowAlpine(place, place.Percent); break;
                        case ChainKind.Mesa: GrowMesa(place, place.Percent); break;
                        case ChainKind.Nadir: GrowNadir(place, place.Percent); break;
                        case ChainKind.Caldera: GrowCaldera(place, place.Percent); break;
                        case ChainKind.Gloom: GrowGloom(place, place.Percent); break;
                        case ChainKind.Kiln:
                            // The Kiln dome lift must move exactly one rising hazard. Any other
                            // count only warns, and the Kiln still grows.
                            int frames = GrowDome(place);
                            if (frames != 1)
                                Plugin.Log.LogWarning(Tag + " Grow Kiln slot " + (place.Index + 1) + ": " + frames
                                    + " rising hazards lifted, expected 1 (the lava).");
                            GrowKiln(place, place.Percent);
                            break;
                        case ChainKind.Citadel:
                            // The Citadel dome lift count is not checked.
                            GrowDome(place);
                            GrowCitadel(place, place.Percent);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Fail("Apply", place, e);
                }
                // Rests run in their own try, so they still run after a failed kind growth.
                try { RestFor(place); }
                catch (Exception e) { Fail("Rest", place, e); }
            }
            // RestSeal runs once after all places, and its failure only warns.
            try { RestSeal(); }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Grow: rest keep-off failed - rests stand without it: " + e); }
        }

        internal static void AfterGeneration()
        {
            // && binds tighter than ||, so this returns outside a chain build, or when the run has
            // no scale and no flat Shores.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.HasScale(FinalAscentChain.Run) && FinalAscentShoreFlat.Places.Count == 0) return;
            foreach (ChainInstance place in Scaled())
            {
                try
                {
                    switch (place.Kind)
                    {
                        // Mesa and Gloom have no kind step here; ForestLedges still runs for them.
                        case ChainKind.Shore: if (place.Flat) AfterGenerationShoreFlat(place); else AfterGenerationShore(place, place.Percent); break;
                        case ChainKind.Tropics: AfterGenerationTropics(place, place.Percent); break;
                        case ChainKind.Roots: AfterGenerationRoots(place, place.Percent); break;
                        case ChainKind.Alpine: AfterGenerationAlpine(place, place.Percent); break;
                        case ChainKind.Nadir: AfterGenerationNadir(place, place.Percent); break;
                        case ChainKind.Caldera: AfterGenerationCaldera(place, place.Percent); break;
                        case ChainKind.Kiln: AfterGenerationKiln(place, place.Percent); break;
                        case ChainKind.Citadel: AfterGenerationCitadel(place, place.Percent); break;
                    }
                    // ForestLedges runs only when the kind step did not throw.
                    ForestLedges(place);
                }
                catch (Exception e)
                {
                    Fail("AfterGeneration", place, e);
                }
                try
                {
                    // The three rest steps share one try, so a throw in RestAfter skips RestLinks
                    // and RestAreaAudit.
                    RestAfter(place);
                    RestLinks(place);
                    RestAreaAudit(place);
                }
                catch (Exception e)
                {
                    Fail("RestAfter", place, e);
                }
            }
        }

        private static List<ChainInstance> Scaled()
        {
            // Lists the places that grow and still have a Root, in Instances order.
            var places = new List<ChainInstance>();
            foreach (ChainInstance place in FinalAscentChain.Instances)
            {
                if (Grows(place) && place.Root != null) places.Add(place);
            }
            return places;
        }

        internal static bool Grows(ChainInstance place)
        {
            // Only unmodded places whose size is not 100 grow, and flat Shores at any size. They must
            // own themselves, except dome kinds, which grow even when owned by another place.
            return place != null && (place.Percent != 100 || place.Flat) && place.ModId == null
                && (place.Owner == place.Index || FinalAscentChain.IsDome(place.Kind));
        }

        /// <summary>
        /// True only in a chain build with at least one place that Grows accepts.
        /// </summary>
        internal static bool AnyGrown => FinalAscentBuilder.ChainBuild && FinalAscentChain.Instances.Exists(Grows);

        internal static long GrownKey(int root, ChainKind kind)
        {
            // Packs the root id above the kind's low byte. Root 5 and kind 3 give 5·256+3 = 1283.
            // Kind values above 255 are truncated to one byte.
            return ((long)root << 8) | (byte)kind;
        }

        internal static void RegisterTile(LevelGenStep original, LevelGenStep tile)
        {
            // A tile keeps the first original it was registered with. Nulls, a step registered as
            // its own tile and later registrations of the same tile are ignored.
            if (original == null || tile == null || ReferenceEquals(original, tile) || OriginalOf.ContainsKey(tile)) return;
            if (!TilesOf.TryGetValue(original, out var tiles))
            {
                tiles = new List<LevelGenStep>();
                TilesOf[original] = tiles;
            }
            tiles.Add(tile);
            OriginalOf[tile] = original;
        }

        /// <summary>
        /// Returns the input list as it is when nothing is registered. Otherwise it builds a new
        /// list with each tile right after its original, and tiles of tiles after those. Tiles
        /// whose original is absent stay in place. [T1, B, A] with T1 a tile of A becomes [B, A,
        /// T1].
        /// </summary>
        internal static List<LevelGenStep> Order(List<LevelGenStep> steps)
        {
            if (steps == null || OriginalOf.Count == 0 || !FinalAscentBuilder.ChainBuild) return steps;
            var present = new HashSet<LevelGenStep>(steps);
            var placed = new HashSet<LevelGenStep>();
            var ordered = new List<LevelGenStep>(steps.Count);
            foreach (LevelGenStep step in steps)
            {
                if (OriginalOf.TryGetValue(step, out LevelGenStep original) && present.Contains(original)) continue;
                Emit(step, present, placed, ordered);
            }
            return ordered;
        }

        private static void Emit(LevelGenStep step, HashSet<LevelGenStep> present, HashSet<LevelGenStep> placed,
            List<LevelGenStep> ordered)
        {
            // The placed set stops a step, or a loop of registrations, from being added twice.
            if (!placed.Add(step)) return;
            ordered.Add(step);
            if (!TilesOf.TryGetValue(step, out var tiles)) return;
            foreach (LevelGenStep tile in tiles)
            {
                // Only tiles present in the input list are added, so Order never adds steps.
                if (present.Contains(tile)) Emit(tile, present, placed, ordered);
            }
        }

        private static void Fail(string hook, ChainInstance place, Exception ex)
        {
            // Slot numbers in logs are 1-based.
            Plugin.Log.LogError(Tag + " Grow " + place.Kind + " slot " + (place.Index + 1) + ": " + hook + " failed: " + ex);
        }

        private static void FillShore(Spec spec)
        {
            // Cut and Rev are set for each kind; LayoutSuffix puts Rev in the stamp.
            spec.Cut = 170f;
            spec.Rev = 14;
        }

        private static void FillTropics(Spec spec)
        {
            spec.Cut = Tropics.Cut;
            spec.Rev = AlpineFlankColumns;
        }

        private static void FillRoots(Spec spec)
        {
            spec.Cut = Roots.Cut;
            spec.Rev = TongueUnder;
        }

        private static void FillAlpine(Spec spec)
        {
            spec.Cut = 700f;
            spec.Rev = 19;
        }

        private static void FillMesa(Spec spec)
        {
            spec.Cut = 700f;
            spec.Rev = 15;
        }

        private static void FillNadir(Spec spec)
        {
            spec.Cut = NadirFloor;
            spec.Rev = 8;
        }

        private static void FillCaldera(Spec spec)
        {
            spec.Rev = 8;
            spec.Cut = CalderaCut;
        }

        private static void FillGloom(Spec spec)
        {
            spec.Cut = GloomCut;
            spec.Rev = 9;
        }

        private static void FillKiln(Spec spec)
        {
            spec.Bands = KilnBands;
            // Banded kinds cut at their first band boundary.
            spec.Cut = KilnBands[0];
            spec.Rev = 6;
        }

        private static void FillCitadel(Spec spec)
        {
            spec.Bands = CitadelBands;
            spec.Cut = CitadelBands[0];
            spec.Rev = 8;
        }

        /// <summary>
        /// Grows a non-flat Shore to percent. No rise, missing parts or no staircase leaves it as
        /// built; a positive rise takes the taller path and a negative one the lower path.
        /// </summary>
        private static void GrowShore(ChainInstance place, int percent)
        {
            float rise = ShoreRise(percent);
            if (rise == 0f)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1) + ": no growth for " + percent + " % - left as built.");
                return;
            }
            Transform root = place.Root.transform;
            Transform segment = ShoreFind(root, ShoreSegmentName);
            Transform camp = ShoreFind(root, ShoreCampName);
            Transform bottom = ShoreFind(root, ShoreBottomPath);
            Transform top = ShoreFind(root, ShoreTopPath);
            if (segment == null || camp == null || bottom == null || top == null)
            {
                Plugin.Log.LogError(Tag + " Grow Shore slot " + (place.Index + 1) + ": parts missing (segment " + (segment != null)
                    + ", camp " + (camp != null) + ", WallBottom " + (bottom != null) + ", WallTop " + (top != null) + ") - left as built.");
                return;
            }
            // A root far from y 0 only warns, and growing goes on.
            if (Mathf.Abs(root.position.y) > HullTeeReach)
            {
                Plugin.Log.LogWarning(Tag + " Grow Shore slot " + (place.Index + 1) + ": root at y " + root.position.y.ToString("0.00")
                    + ", not the level4 frame.");
            }
            List<MeshFilter> bottomChunks = ShoreChunks(bottom);
            List<MeshFilter> topChunks = ShoreChunks(top);
            MeshCollider wallCollider = bottom.GetComponent<MeshCollider>();
            // The physics material is read before DropCollider runs, so the rebuilt collider can
            // reuse it.
            PhysicsMaterial material = wallCollider != null ? wallCollider.sharedMaterial : null;
            // changed counts colliders dropped from both walls and is passed on to the taller or
            // lower step.
            int changed = DropCollider(bottom.gameObject) + DropCollider(top.gameObject);
            var jobs = new List<ShoreJob>();
            int tiles = TileCountOf(place);
            if (rise > 0f)
            {
                StairPlan plan = StairPlanOf(ChainKind.Shore, percent, SaltOf(place, "stairs"));
                if (plan == null)
                {
                    Plugin.Log.LogError(Tag + " Grow Shore slot " + (place.Index + 1) + ": no staircase for " + percent + " % - left as built.");
                    return;
                }
                ShoreTaller(place, percent, plan, segment, camp, bottom, bottomChunks, topChunks, material, changed, jobs, tiles);
            }
            else
            {
                ShoreLower(place, percent, rise, segment, camp, bottomChunks, topChunks, material, changed, jobs, tiles);
            }
        }

        /// <summary>
        /// Tropics and Roots share GrowForest and differ only in the settings passed.
        /// </summary>
        private static void GrowTropics(ChainInstance place, int percent) => GrowForest(place, percent, Tropics);

        private static void GrowRoots(ChainInstance place, int percent) => GrowForest(place, percent, Roots);
    }
}
