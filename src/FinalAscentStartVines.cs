/*
 * Strings hanging vines between the tall trees of the Start camp. Place picks pairs of trees and
 * plans a sagging line for each pair, then copies the pool's vine template onto each line that
 * passes. Wake later builds the planned curves and logs a summary. Place orders trees and partners
 * by rolls seeded from the plot's seed and the style's salt, and refuses lines that are too steep,
 * leave the laid ground, cross a bed or the fan, or pass too low over ground, rocks or other
 * trunks. The planned strands and the summary live in static fields shared by both calls, so Place
 * must run before Wake, and Wake empties them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Hanging plants in the Start camp, strung between tall trees the way the Jungle's canopy vines are.
    // Built from the pool's JungleVine with its own BerryVines removed.
    internal static class FinalAscentStartVines
    {
        private const string Tag = "[FinalAscent]";
        private const string PrefabName = "JungleVine";

        /// <summary>
        /// Caps of 2 m and 5 m passed to RocksWithin; together with the uncapped count they choose
        /// one of the three clearances in RockClear.
        /// </summary>
        private static readonly float[] RockRadius = { 2f, 5f };
        private static readonly float[] RockClear = { 3.5f, 7f, 12f };

        // Grid the ends and the sag are snapped to.
        private const float Q = 16f;

        // No strand hangs from a hold shorter than this.
        private const float MinTall = 7f;

        // Every sagging line is sampled at this many points; also caps the strands wanted.
        private const int Samples = 24;

        // Rise over run allowed between the two ends.
        private const float Steep = 0.6f;

        /// <summary>
        /// A trunk nearer a sample than TrunkGap times its scale (at least 1) lifts the line to
        /// TrunkTop of that tree's height above its root.
        /// </summary>
        private const float TrunkGap = 1.5f;
        private const float TrunkTop = 0.75f;
        /// <summary>
        /// Reach passed to InFanSector; any sample inside it refuses the strand.
        /// </summary>
        private const float FanReach = 30f;
        /// <summary>
        /// Height to pass over a blocked spot that still has open ground 4 m away along some axis.
        /// </summary>
        private const float OverHard = 8f;
        private const float DeepHard = 4f;
        /// <summary>
        /// At most this many partners are tried per tree per turn.
        /// </summary>
        private const int Tries = 4;

        /// <summary>
        /// Summary of the last Place; Wake logs it and sets it back to null.
        /// </summary>
        private static string _plan;

        /// <summary>
        /// Strands built by Place and waiting for Wake; a second Place before Wake drops the first
        /// list.
        /// </summary>
        private static readonly List<Strand> Strands = new List<Strand>();

        internal static int Place(FinalAscentStartPlot p)
        {
            // State starts empty, so an early return leaves Wake nothing to do; the one exception
            // is a missing template, where _plan records why.
            Strands.Clear();
            _plan = null;
            StartVineSpan span = p != null && p.Style != null ? p.Style.Vines : null;
            if (span == null || span.Most <= 0 || p.Group == null) return 0;
            GameObject prefab = FinalAscentStartPool.Prefab(p.Place, PrefabName);
            if (prefab == null || prefab.GetComponent<JungleVine>() == null)
            {
                _plan = "no JungleVine template in the pool";
                return 0;
            }

            // Unmade or inactive holds are skipped. Every active tree is a trunk to clear, but
            // only trees at least MinTall tall can hold an end; held, Order and Partners all index
            // into forRoots.
            List<StartHold> all = FinalAscentStartDecor.Holds;
            var forRoots = new List<Tree>();
            var trunks = new List<Tree>(all.Count);
            foreach (StartHold one in all)
            {
                if (one.Made == null || !one.Made.activeSelf) continue;
                Tree tree = TreeOf(p, one);
                // Every standing tree is a trunk the strands must clear.
                trunks.Add(tree);
                if (one.Height >= MinTall) forRoots.Add(tree);
            }
            // Each tree takes 2 ends unless the style says otherwise; the total is capped at
            // Samples, so a Most of 40 yields at most 24 strands.
            int perHold = span.PerHold > 0 ? span.PerHold : 2;
            int most = Mathf.Min(span.Most, Samples);
            int[] held = new int[forRoots.Count];
            var paired = new HashSet<long>();
            int[] order = Order(p.Seed, span.Salt, forRoots.Count);
            var stats = new Stats();

            // A tree may start at most one strand per sweep, and a tree already holding more than
            // the sweep number waits. With perHold 2, every tree gets a first chance before any
            // tree gets a second.
            for (int sweep = 0; sweep < perHold && Strands.Count < most; sweep++)
            {
                foreach (int from in order)
                {
                    if (Strands.Count >= most) break;
                    if (stats.Budget) break;
                    if (!(held[from] <= sweep) || !(held[from] < perHold)) continue;
                    // Each tried pair is marked paired even when refused, so it is never planned
                    // again. The first partner that plans and builds ends the turn, and a failed
                    // Make means the budget has closed.
                    foreach (int to in Partners(p.Seed, span, forRoots, held, perHold, paired, from))
                    {
                        long key = Key(from, to);
                        paired.Add(key);
                        Strand strand = Plan(p, span, forRoots, trunks, from, to, stats);
                        if (strand == null) continue;
                        if (!Make(p, prefab, strand, stats)) break;
                        held[from]++;
                        held[to]++;
                        break;
                    }
                }
            }
            _plan = string.Format("{0} of {1} wanted between {2} holds of {3:F0} m and more ({4} holds), ",
                    Strands.Count, most, forRoots.Count, MinTall, all.Count) + stats.Text() +
                string.Format(", refused: bed/fan {0}, off the plateau {1}, too low {2}, too steep {3}, ",
                    stats.Fan, stats.Edge, stats.Low, stats.SteepRefused) +
                string.Format("landmark/pond {0}", stats.Landmark);
            if (stats.Budget) _plan += ", budget closed";
            return Strands.Count;
        }

        internal static void Wake()
        {
            if (_plan == null && Strands.Count == 0) return;
            // _plan is still null here with strands present only if Place stopped before writing
            // its summary.
            _plan = _plan ?? Strands.Count + " made before the plan broke off";
            int strung = 0;
            int viewed = 0;
            int later = 0;
            foreach (Strand made in Strands)
            {
                if (made.Vine == null) continue;
                if (!made.Vine.gameObject.activeInHierarchy)
                {
                    // Inactive vines are strung by their own component when they wake.
                    FinalAscentStartVineLate late = made.Vine.gameObject.AddComponent<FinalAscentStartVineLate>();
                    late.From = made.From;
                    late.To = made.To;
                    late.Hang = made.Hang;
                    late.Mid = made.Mid;
                    later++;
                    continue;
                }
                // Replaying is raised only around each build and lowered in finally even when
                // ForceBuildVine throws; a vine that throws is logged and the rest still build.
                FinalAscentVineLog.Replaying = true;
                try
                {
                    made.Vine.ForceBuildVine(made.From, made.To, made.Hang, made.Mid);
                    strung++;
                    // Counts strung vines that carry a PhotonView, for the log line.
                    if (made.Vine.GetComponent<PhotonView>() != null) viewed++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(Tag + " Start vine at " + FinalAscentBuilder.Fmt(made.From) +
                        " not strung: " + e.Message);
                }
                finally { FinalAscentVineLog.Replaying = false; }
            }
            Plugin.Log.LogInfo(Tag + " Start vines: " + _plan + "; " + strung + " strung at waking" +
                (later > 0 ? ", " + later + " asleep (strung when they wake)" : "") + ", " + viewed +
                " PhotonViews wait for path view IDs.");
            // Clearing here lets the next Place start fresh and makes a repeated Wake do nothing.
            _plan = null;
            Strands.Clear();
        }

        private static Strand Plan(FinalAscentStartPlot p, StartVineSpan span, List<Tree> trees,
            List<Tree> trunks, int i, int j, Stats stats)
        {
            // Ordering the pair makes the coin the same whichever tree starts, so a pair rolls the
            // same result either way; roll 0 and roll 1 set the end heights and roll 2 sets the
            // sag.
            int lowEnd = Mathf.Min(i, j);
            int highEnd = Mathf.Max(i, j);
            uint coin = FinalAscentSummitScree.Mix(p.Seed, span.Salt + 2u, (uint)Key(lowEnd, highEnd));
            Tree a = trees[lowEnd];
            Tree b = trees[highEnd];
            // Each end hangs at a rolled fraction of its tree's height between FromMin and
            // FromMax, both clamped to 0..1. For example, bounds 0.6 and 0.8 with roll 0.5 on a 10
            // m tree rooted at y 100 give 107 before snapping.
            float lowFrom = Mathf.Clamp01(span.FromMin);
            float highFrom = Mathf.Max(Mathf.Clamp01(span.FromMax), lowFrom);
            Vector3 from = Snap(new Vector3(a.X, a.At.y + a.Height * (lowFrom + (highFrom - lowFrom) * FinalAscentSummitScree.Roll(coin, 0)), a.Z));
            Vector3 to = Snap(new Vector3(b.X, b.At.y + b.Height * (lowFrom + (highFrom - lowFrom) * FinalAscentSummitScree.Roll(coin, 1)), b.Z));
            float runX = to.x - from.x;
            float runZ = to.z - from.z;
            float span2d = Mathf.Sqrt(runX * runX + runZ * runZ);
            // A 20 m horizontal run allows a 12 m height difference, so ends 13 m apart are
            // refused.
            if (Mathf.Abs(to.y - from.y) > Steep * span2d) { stats.SteepRefused++; return null; }
            float lowest = float.MaxValue;
            // Only the 23 inner points of the straight chord are tested, at f from 1/24 to 23/24;
            // the ends themselves are not.
            for (int step = 1; step < Samples; step++)
            {
                float f = step / (float)Samples;
                float sx = from.x + runX * f;
                float sz = from.z + runZ * f;
                float sy = from.y + (to.y - from.y) * f;
                if (!p.Laid(sx, sz) || p.ZoneAt(sx, sz) == StartZone.Fill) { stats.Edge++; return null; }
                if (p.ZoneAt(sx, sz) == StartZone.Bed || p.InFanSector(sx, sz, 1f, FanReach)) { stats.Fan++; return null; }
                Vector3 normal;
                float ground = p.MeshHeight(sx, sz, out normal);
                // Whatever the style asks, the line keeps at least 2.5 m over the ground.
                float need = ground + Mathf.Max(span.Clear, 2.5f);
                // Near either end tree the ground clearance alone applies.
                if (!Near(a, sx, sz) && !Near(b, sx, sz))
                {
                    float body = Obstacle(p, sx, sz);
                    if (float.IsPositiveInfinity(body)) { stats.Landmark++; return null; }
                    need = Mathf.Max(need, ground + body);
                    // A trunk the strand passes beside must be cleared above its upper part.
                    foreach (Tree tree in trunks)
                    {
                        float x = tree.At.x - sx;
                        float z = tree.At.z - sz;
                        float gap = TrunkGap * Mathf.Max(tree.Scale, 1f);
                        // Same skips the two end trees, which the Near check already exempts.
                        if (x * x + z * z >= gap * gap || Same(tree, a) || Same(tree, b)) continue;
                        need = Mathf.Max(need, tree.At.y + TrunkTop * tree.Height);
                    }
                }
                // The straight chord must clear on its own, because the sag only lowers the line
                // further.
                if (sy < need) { stats.Low++; return null; }
                // A line sagging by s at its middle droops s·4f(1−f) at fraction f, so this
                // quotient is the largest sag that keeps this point clear. For example, 1 m of
                // slack at f = 1/24 allows about 6.3 m of sag, while the same slack at the middle
                // allows only 1 m.
                lowest = Mathf.Min(lowest, (sy - need) / (4f * f * (1f - f)));
            }
            float minSag = Mathf.Max(span.HangMin, 0f);
            float maxSag = Mathf.Max(span.HangMax, minSag);
            // Rolled between the style's bounds, capped by the clearance, snapped to the grid.
            float sag = Mathf.Min(minSag + (maxSag - minSag) * FinalAscentSummitScree.Roll(coin, 2), lowest);
            // Flooring rather than rounding keeps the snapped sag from exceeding lowest; 1.23 m
            // becomes 1.1875 m.
            sag = Mathf.Floor(sag * Q) / Q;
            // A sag that clearance cuts below half the style's minimum counts as too low.
            if (sag < 0.5f * minSag) { stats.Low++; return null; }
            // Mid sits 2·sag below the chord's midpoint. A quadratic Bézier with Mid as its
            // control point then has its middle exactly sag below the chord, the same 4f(1−f)
            // shape that the bound above uses.
            float hang = -2f * sag;
            var mid = new Vector3((from.x + to.x) * 0.5f, (from.y + to.y) * 0.5f + hang, (from.z + to.z) * 0.5f);
            // Records the span, the sag and each end's height above the ground for the summary.
            stats.Note(span2d, sag, from.y - p.MeshHeight(from.x, from.z, out _),
                to.y - p.MeshHeight(to.x, to.z, out _));
            return new Strand { From = from, To = to, Mid = mid, Hang = hang };
        }

        /// <summary>
        /// Builds the strand as a Jungle canopy vine, copied under an inactive stage when the group is active,
        /// and records it in the start print.
        /// </summary>
        private static bool Make(FinalAscentStartPlot p, GameObject prefab, Strand plan, Stats stats)
        {
            if (!FinalAscentStartBudget.Allow("vine")) { stats.Budget = true; return false; }
            Transform on = p.Group;
            GameObject stage = null;
            // The copy is instantiated under an inactive stage so it does not wake in an active
            // group before its view IDs are fresh and its BerryVines are gone. It then moves to
            // the group and the stage is destroyed.
            if (on.gameObject.activeInHierarchy)
            {
                stage = new GameObject("FA_StartCopyStage");
                stage.SetActive(false);
            }
            GameObject vine = UnityEngine.Object.Instantiate(prefab, stage != null ? stage.transform : on, false);
            vine.name = "FA_StartVine";
            FinalAscentSegments.FreshViewIDs(vine);
            // The pool piece's own BerryVines go.
            foreach (BerryVine own in vine.GetComponentsInChildren<BerryVine>(true))
            {
                UnityEngine.Object.DestroyImmediate(own);
            }
            FinalAscentStartPool.Paint(vine, prefab);
            if (stage != null)
            {
                vine.transform.SetParent(on, false);
                UnityEngine.Object.Destroy(stage);
            }
            // The vine is placed at the from end with no rotation; the curve itself is built in
            // Wake.
            vine.transform.SetPositionAndRotation(plan.From, Quaternion.identity);
            plan.Vine = vine.GetComponent<JungleVine>();
            FinalAscentStartBudget.Count("vine", vine, prefab);
            if (p.Print != null)
            {
                // The ends and the hang go on the print.
                p.Print.Add('x', (int)FinalAscentStartCamp.StartPrint.HashOf(prefab));
                p.Print.At('x', plan.From.x);
                p.Print.At('x', plan.From.y);
                p.Print.At('x', plan.From.z);
                p.Print.At('x', plan.To.x);
                p.Print.At('x', plan.To.y);
                p.Print.At('x', plan.To.z);
                p.Print.At('x', plan.Hang);
            }
            // Only built strands reach Strands, and this is where the planned strand gains its
            // Vine.
            Strands.Add(plan);
            return true;
        }

        /// <summary>
        /// At is the hold's root, used for heights and trunk tests. X and Z are the pool piece's
        /// centre, scaled by the hold and turned by its yaw, added to the root; when the piece is
        /// not found they equal the root.
        /// </summary>
        private static Tree TreeOf(FinalAscentStartPlot p, StartHold one)
        {
            FinalAscentSummitScree.Look look = FinalAscentStartPool.Find(p.Place, one.Name);
            Vector3 centre = look != null ? FinalAscentStartPool.Centre(look) * one.Scale : Vector3.zero;
            float sx, sz;
            FinalAscentStartCamp.Yawed(one.Yaw, centre.x, centre.z, out sx, out sz);
            return new Tree { X = one.At.x + sx, Z = one.At.z + sz, At = one.At, Height = one.Height, Scale = one.Scale };
        }

        /// <summary>Unpaired trees within the span bounds that still have room, in seeded order per pair, at most
        /// <see cref="Tries"/> of them.</summary>
        private static List<int> Partners(uint seed, StartVineSpan span, List<Tree> trees, int[] held,
            int perHold, HashSet<long> paired, int i)
        {
            var ranked = new List<KeyValuePair<float, int>>();
            Tree one = trees[i];
            // The minimum distance is at least 1 m, and the maximum is at least the minimum.
            float lowest = Mathf.Max(span.SpanMin, 1f);
            float highest = Mathf.Max(span.SpanMax, lowest);
            for (int j = 0; j < trees.Count; j++)
            {
                if (j == i || held[j] >= perHold || paired.Contains(Key(i, j))) continue;
                float dx = trees[j].X - one.X;
                float dz = trees[j].Z - one.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 < lowest * lowest || d2 > highest * highest) continue;
                // The rank roll is seeded by salt+1 and the pair key, so it is the same from
                // either tree.
                ranked.Add(new KeyValuePair<float, int>(FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, span.Salt + 1u, (uint)Key(i, j)), 0), j));
            }
            // Candidates are sorted by highest roll first, with ties going to the lower index, so
            // the pick depends only on seed, salt and tree order.
            ranked.Sort((x, y) => x.Key != y.Key ? y.Key.CompareTo(x.Key) : x.Value.CompareTo(y.Value));
            var some = new List<int>(Tries);
            for (int k = 0; k < ranked.Count && k < Tries; k++) some.Add(ranked[k].Value);
            return some;
        }

        /// <summary>
        /// Shuffles 0..count−1 by sorting on a seeded roll per index, with ties broken by index;
        /// the same seed and salt always give the same order.
        /// </summary>
        private static int[] Order(uint seed, uint salt, int count)
        {
            var keys = new float[count];
            var order = new int[count];
            for (int i = 0; i < count; i++)
            {
                keys[i] = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, salt, (uint)i), 0);
                order[i] = i;
            }
            Array.Sort(order, (x, y) => keys[x] != keys[y] ? keys[x].CompareTo(keys[y]) : x.CompareTo(y));
            return order;
        }

        /// <summary>How high above the ground the line must pass at this point because of blocked spots and rocks;
        /// Infinity means the point is no use at all.</summary>
        private static float Obstacle(FinalAscentStartPlot p, float x, float z)
        {
            // Without spots there is no obstacle, and only the ground clearance applies.
            if (p.Spots == null) return 0f;
            if (p.Spots.Blocked(x, z, 0.3f, float.MaxValue))
            {
                // Blocked all the way around: refused. Otherwise it is passed over.
                if (p.Spots.Blocked(x + 4f, z, 0.1f, float.MaxValue) && p.Spots.Blocked(x - 4f, z, 0.1f, float.MaxValue)
                    && p.Spots.Blocked(x, z + 4f, 0.1f, float.MaxValue) && p.Spots.Blocked(x, z - 4f, 0.1f, float.MaxValue))
                    return float.PositiveInfinity;
                // The spot has open ground 4 m away along some axis, so the line passes over it at
                // OverHard.
                return OverHard;
            }
            // Rocks are counted with no cap, then with caps of 5 m and 2 m. Any rock counted only
            // without a cap gives 12 m, all rocks under the 2 m cap give 3.5 m, and otherwise the
            // clearance is 7 m; counts of 3, 3 and 1 give 7 m.
            int inner = p.Spots.RocksWithin(x, z, 0.5f, float.MaxValue);
            if (inner == 0) return 0f;
            int near = p.Spots.RocksWithin(x, z, 0.5f, RockRadius[1]);
            if (inner > near) return RockClear[2];
            if (near <= p.Spots.RocksWithin(x, z, 0.5f, RockRadius[0])) return RockClear[0];
            return RockClear[1];
        }

        /// <summary>Within three radii of the tree, scaled, measured from its root and its centre.</summary>
        private static bool Near(Tree tree, float x, float z)
        {
            float a = tree.At.x - x;
            float b = tree.At.z - z;
            float c = tree.X - x;
            float d = tree.Z - z;
            float gap = 3f * Mathf.Max(tree.Scale, 1f);
            return a * a + b * b < gap * gap || c * c + d * d < gap * gap;
        }

        /// <summary>
        /// Trees match by root position and height; this is how the end trees are found among the
        /// trunks.
        /// </summary>
        private static bool Same(Tree x, Tree y) { return x.At == y.At && x.Height == y.Height; }

        /// <summary>
        /// Order-independent pair key with the smaller index in the upper bits: Key(5, 2) = 2·65536
        /// + 5 = 131077.
        /// </summary>
        private static long Key(int i, int j)
        {
            return i < j ? (long)i << 16 | (uint)j : (long)j << 16 | (uint)i;
        }

        /// <summary>
        /// Rounds each coordinate to 1/16 m, so 3.03 becomes 3.0.
        /// </summary>
        private static Vector3 Snap(Vector3 v)
        {
            return new Vector3(Mathf.Round(v.x * Q) / Q, Mathf.Round(v.y * Q) / Q, Mathf.Round(v.z * Q) / Q);
        }

        /// <summary>One Start vine: its ends, its middle point and its hang. `Vine == null` before it is built.</summary>
        private sealed class Strand
        {
            internal JungleVine Vine;
            internal Vector3 From;
            internal Vector3 To;
            internal Vector3 Mid;
            internal float Hang;
        }

        // Strings a vine that was inactive at waking once it wakes, then removes itself.
        internal sealed class FinalAscentStartVineLate : MonoBehaviour
        {
            internal Vector3 From;
            internal Vector3 To;
            internal float Hang;
            internal Vector3 Mid;

            /// <summary>
            /// Awake runs when the object first becomes active, so the curve is built then; the
            /// component destroys itself after one try, whether the build succeeds or not.
            /// </summary>
            private void Awake()
            {
                JungleVine vine = GetComponent<JungleVine>();
                FinalAscentVineLog.Replaying = true;
                try
                {
                    if (vine != null) vine.ForceBuildVine(From, To, Hang, Mid);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(Tag + " Start vine at " + FinalAscentBuilder.Fmt(From) +
                        " not strung on waking: " + e.Message);
                }
                finally { FinalAscentVineLog.Replaying = false; }
                UnityEngine.Object.Destroy(this);
            }
        }

        /// <summary>
        /// Holds refusal counts by reason, the budget flag, and the ranges of span, sag and end
        /// height over the planned strands.
        /// </summary>
        private sealed class Stats
        {
            internal int Fan, Edge, Low, SteepRefused, Landmark;
            internal bool Budget;
            private int _count;
            private float _spanMin = float.MaxValue;
            private float _spanMax;
            private float _sagMin = float.MaxValue;
            private float _sagMax;
            private float _endMin = float.MaxValue;
            private float _endMax;

            internal void Note(float span, float sag, float endA, float endB)
            {
                _count++;
                _spanMin = Mathf.Min(_spanMin, span);
                _spanMax = Mathf.Max(_spanMax, span);
                _sagMin = Mathf.Min(_sagMin, sag);
                _sagMax = Mathf.Max(_sagMax, sag);
                _endMin = Mathf.Min(_endMin, Mathf.Min(endA, endB));
                _endMax = Mathf.Max(_endMax, Mathf.Max(endA, endB));
            }

            internal string Text()
            {
                if (_count == 0) return "none planned";
                // Invariant culture keeps a point as the decimal mark in the log.
                return string.Format(CultureInfo.InvariantCulture,
                    "spans {0:F0}-{1:F0} m, sag {2:F1}-{3:F1} m, ends {4:F1}-{5:F1} m over the ground",
                    _spanMin, _spanMax, _sagMin, _sagMax, _endMin, _endMax);
            }
        }

        /// <summary>
        /// X and Z are the centre where ends hang; At is the root used for heights and trunk gaps.
        /// </summary>
        private struct Tree
        {
            internal float X, Z;
            internal Vector3 At;
            internal float Height, Scale;
        }
    }
}
