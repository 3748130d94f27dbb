/*
 * Decides how islands in a generated layout are dressed. Assign deals special roles to eligible
 * plain islands in an order shuffled by the seed. KitMaskOf and KitWeightsOf choose which of eight
 * kit bits an island gets and how strongly each one is weighted. Further passes place cove
 * capybaras, rim arches and sea-serpent lines between islands, testing spacing against treasures,
 * bridges, dams, canyons and the shared KeepOff list. Each placed item can add to KeepOff, so
 * later passes keep clear of earlier ones, and the call order matters. DressSummary and PrintDress
 * report the result as a text line and as an ordered list of values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Rejects a jungle spot closer than 3 units to any treasure, closer than 5 units to either
        /// end of any bridge, or inside any KeepOff circle grown by 1. Squared distances are
        /// compared, so no square root is taken.
        /// </summary>
        private static bool JungleClear(Layout lay, float x, float z)
        {
            foreach (Treasure t in lay.Treasures)
            {
                float tx = t.X - x, tz = t.Z - z;
                if ((tx * tx) + (tz * tz) < 9f) return false;
            }
            foreach (Bridge b in lay.Bridges)
            {
                float[] px = { b.From[0], b.To[0] }, pz = { b.From[2], b.To[2] };
                for (int e = 0; e < 2; e++)
                {
                    float bx = px[e] - x, bz = pz[e] - z;
                    if ((bx * bx) + (bz * bz) < 25f) return false;
                }
            }
            foreach (Vector3 k in lay.KeepOff)
            {
                // KeepOff entries pack a circle as (x, z, radius) in the vector's x, y and z.
                float kx = k.x - x, kz = k.y - z, r = k.z + 1f;
                if ((kx * kx) + (kz * kz) < r * r) return false;
            }
            return true;
        }

        /// <summary>
        /// Gives role to at most want islands from those still Plain, not Refuge, not Wreck and
        /// accepted by fits. If fewer qualify, all of them get the role.
        /// </summary>
        private static void Assign(Layout lay, uint seed, int k, IslandRole role, int want, Func<int, bool> fits)
        {
            List<int> pool = new List<int>();
            for (int i = 0; i < lay.Islands.Count; i++)
                if (lay.Roles[i] == IslandRole.Plain && !lay.Islands[i].Refuge && !lay.Islands[i].Wreck && fits(i)) pool.Add(i);
            // Sorts by a roll seeded from seed, island index and k, so each k yields its own
            // repeatable order. Equal rolls fall back to index order, which keeps the unstable
            // List.Sort deterministic.
            pool.Sort((p, q) =>
            {
                float a = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)p, (uint)k), 1);
                float b = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)q, (uint)k), 1);
                return a == b ? p.CompareTo(q) : a.CompareTo(b);
            });
            for (int i = 0; i < pool.Count && i < want; i++) lay.Roles[pool[i]] = role;
        }

        /// <summary>
        /// Requires the island top, taken 0.5 below Top, to stand at least over above TideHigh.
        /// </summary>
        private static bool DryTop(Island c, float over)
        {
            return c.Top - 0.5f >= TideHigh + over;
        }

        private static bool GroveFits(Island c)
        {
            return c.Large && (c.Kind == IslandKind.Plain || c.Kind == IslandKind.Dune) && c.Radius >= 18f && DryTop(c, 2f) && Mathf.Abs(c.X) <= 120f;
        }

        private static bool CastawayFits(Island c)
        {
            return c.Large && c.Kind == IslandKind.Plain && c.Radius >= 15f && c.Radius <= 24f && DryTop(c, 2f) && Mathf.Abs(c.X) <= 120f;
        }

        private static bool CoveFits(Island c)
        {
            return c.Large && c.Kind == IslandKind.Plain && c.Radius >= 16f && DryTop(c, 3.5f) && Mathf.Abs(c.X) <= 100f;
        }

        /// <summary>
        /// A reef island must be Plain, have a radius of at least 10 and a top between 8.75 and 10.
        /// It must also keep every treasure outside its Reach plus 2.
        /// </summary>
        private static bool ReefFits(Layout lay, int i)
        {
            Island c = lay.Islands[i];
            float top = c.Top - 0.5f;
            if (c.Kind != IslandKind.Plain || c.Radius < 10f || top < 8.75f || top > 10f || Mathf.Abs(c.X) > FishHalf) return false;
            foreach (Treasure t in lay.Treasures)
            {
                float dx = t.X - c.X, dz = t.Z - c.Z;
                float reach = c.Reach + 2f;
                if ((dx * dx) + (dz * dz) < reach * reach) return false;
            }
            return true;
        }

        private static bool MoleFits(Island c)
        {
            float top = c.Top - 0.5f;
            return c.Kind == IslandKind.Plain && c.Radius >= 7f && top >= 9.5f && top <= MoleHigh && Mathf.Abs(c.X) <= 120f;
        }

        /// <summary>
        /// Makes one roll per CanyonFromPercent-sized bucket of percent, each passing below 5
        /// percent. The last, partial bucket has its chance scaled down: 30 percent left over gives
        /// 0.05 × 0.3 = 1.5 percent. A percent of 0 runs no roll and returns false.
        /// </summary>
        internal static bool CoveRolled(uint seed, int percent)
        {
            for (int c = 0; CanyonFromPercent * c < percent; c++)
            {
                float bucket = Mathf.Min(1f, (percent - CanyonFromPercent * c) / 100f);
                if (FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed ^ 51867u, (uint)c, 1u), 1) < 0.05f * bucket) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a bitmask of kits. Refuge islands and stacks or large islands without a dry top
        /// (1.5 over) get 0. Non-stack islands also get 0 if they are not Large or have a radius
        /// under 12. Stacks are tested before the role, so a stack's mask never depends on it.
        /// </summary>
        internal static int KitMaskOf(Island c, IslandRole role, uint roll)
        {
            if (c.Refuge) return 0;
            if (c.Kind == IslandKind.Stack)
            {
                if (!DryTop(c, 1.5f)) return 0;
                return KitGrass | 32;
            }
            if (!c.Large || !DryTop(c, 1.5f) || c.Radius < 12f) return 0;
            switch (role)
            {
                case IslandRole.Grove: return 16 | KitGrass;
                case IslandRole.Castaway: return 1 | 16 | KitGrass;
                case IslandRole.Cove: return 16 | KitGrass;
                default:
                    if (c.Kind == IslandKind.Organ) return 1 | 2 | 4;
                    if (c.Kind == IslandKind.Dune || c.Kind == IslandKind.Lagoon) return 16 | 32 | KitGrass;
                    // For an unassigned plain island, each candidate bit gets a roll, with bit 64
                    // damped to 35 percent so it is chosen less often. The top scores win.
                    int[] bits = { 1, 2, 4, 16, 32, 64, KitGrass };
                    float[] score = new float[bits.Length];
                    for (int i = 0; i < bits.Length; i++) score[i] = FinalAscentSummitScree.Roll(roll, 10 + i) * (bits[i] == 64 ? 0.35f : 1f);
                    // Picks 3 kits, plus up to 2 more from the roll, capped at 5.
                    int kits3 = 3 + Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 1) * 3f));
                    int mask = 0;
                    // Greedy selection: each pass takes the highest-scoring bit not yet in the
                    // mask. With 7 candidates and at most 5 passes, best is always found.
                    for (int i = 0; i < kits3; i++)
                    {
                        int best = -1;
                        for (int j = 0; j < bits.Length; j++)
                            if ((mask & bits[j]) == 0 && (best < 0 || score[j] > score[best])) best = j;
                        mask |= bits[best];
                    }
                    return mask;
            }
        }

        /// <summary>
        /// Builds eight weights, one per bit 1&lt;&lt;t. Set bits start at 2 and clear bits at 0.
        /// Returns null when the island has no kits or lies past the Kits array. The branch order
        /// follows KitMaskOf, stack first and then role, so the boosted bits are the ones that mask
        /// grants.
        /// </summary>
        internal static float[] KitWeightsOf(Layout lay, int i)
        {
            int mask = lay.Kits != null && i < lay.Kits.Length ? lay.Kits[i] : 0;
            if (mask == 0) return null;
            Island c = lay.Islands[i];
            float[] w = new float[8];
            for (int t = 0; t < 8; t++) w[t] = (mask & (1 << t)) != 0 ? 2f : 0f;
            IslandRole role = lay.Roles[i];
            if (c.Kind == IslandKind.Stack) { Weigh(w, 32, 6f); Weigh(w, KitGrass, 3f); }
            else if (role == IslandRole.Grove) { Weigh(w, KitGrass, 1.5f); Weigh(w, 16, 1f); }
            else if (role == IslandRole.Castaway) { Weigh(w, 1, 1f); Weigh(w, 16, 1.5f); Weigh(w, KitGrass, 1.5f); }
            else if (role == IslandRole.Cove) { Weigh(w, KitGrass, 2f); Weigh(w, 16, 1.5f); }
            else if (c.Kind == IslandKind.Organ) { Weigh(w, 1, 1.5f); Weigh(w, 2, 3f); Weigh(w, 4, 2.5f); }
            else if (c.Kind == IslandKind.Dune) { Weigh(w, KitGrass, 3f); Weigh(w, 32, 1.5f); Weigh(w, 16, 1f); }
            else if (c.Kind == IslandKind.Lagoon) { Weigh(w, 32, 2.5f); Weigh(w, KitGrass, 2f); Weigh(w, 16, 1.5f); }
            return w;
        }

        /// <summary>
        /// Overwrites the weight of the slot whose bit equals 1&lt;&lt;t. A bit that is not a
        /// single power of two below 256 changes nothing.
        /// </summary>
        private static void Weigh(float[] w, int bit, float factor)
        {
            for (int t = 0; t < 8; t++) if (bit == 1 << t) w[t] = factor;
        }

        /// <summary>
        /// Tries 8 of the 16 directions, stepping by 2 from a rolled start. Each try probes a point
        /// share × Radius out from the center. The point and four neighbours 3.5 away in directions
        /// 0, 4, 8 and 12 must all stand within 0.6 of the island Top.
        /// </summary>
        private static bool FlatSpotOn(Layout lay, int i, uint roll, float share, out Landmark spot)
        {
            Island isle = lay.Islands[i];
            int start = Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 2) * 16f) & 15;
            for (int step = 0; step < 8; step++)
            {
                int d = (start + 2 * step) & 15;
                float x = FinalAscentGrow.Round16(isle.X + DirX[d] * share * isle.Radius);
                float z = FinalAscentGrow.Round16(isle.Z + DirZ[d] * share * isle.Radius);
                bool up = true;
                for (int r = 0; r < 16 && up; r += 4)
                    up &= Height(lay, x + DirX[r] * 3.5f, z + DirZ[r] * 3.5f) >= isle.Top - 0.6f;
                if (up && Height(lay, x, z) >= isle.Top - 0.6f)
                {
                    // Dir is the opposite compass index, (d + 8) & 15, so the landmark faces back
                    // toward the island center.
                    spot = new Landmark { X = x, Z = z, Dir = (d + 8) & 15, Island = i };
                    return true;
                }
            }
            spot = default(Landmark);
            return false;
        }

        /// <summary>
        /// Lines up 2 or 3 capybaras along the island rim at height 15.5, tried over 8 directions.
        /// The first direction where every spot stays at least 14.75 high is committed, with a
        /// keep-off circle of 2.5 per capybara. If no direction passes, nothing is added.
        /// </summary>
        private static void CoveSpots(Layout lay, int i, uint roll)
        {
            Island isle = lay.Islands[i];
            int d0 = Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 3) * 16f) & 15;
            int n = 2 + Mathf.Min(1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 4) * 2f));
            const float level = 15.5f;
            for (int step = 0; step < 8; step++)
            {
                int d = (d0 + 2 * step) & 15;
                float s;
                if (!RimAt(lay, isle, d, level, out s)) continue;
                // Steps 1.5 inward from the rim, but never nearer the center than 0.3 × Radius.
                s = Mathf.Max(0.3f * isle.Radius, s - 1.5f);
                float tx = -DirZ[d], tz = DirX[d];
                bool up = true;
                List<Landmark> spots = new List<Landmark>();
                for (int k = 0; k < n; k++)
                {
                    // Offsets are centered on the rim point, 2.2 apart: n = 3 gives -2.2, 0 and
                    // 2.2, and n = 2 gives -1.1 and 1.1, along the tangent (-DirZ, DirX).
                    float off = (k - 0.5f * (n - 1)) * 2.2f;
                    float x = FinalAscentGrow.Round16(isle.X + DirX[d] * s + tx * off), z = FinalAscentGrow.Round16(isle.Z + DirZ[d] * s + tz * off);
                    up &= Height(lay, x, z) >= level - 0.75f;
                    // Even k faces d - 1 and odd k faces d + 1, so neighbours turn slightly apart.
                    // The added 16 keeps the index non-negative before masking.
                    spots.Add(new Landmark { X = x, Z = z, Dir = (d + ((k & 1) * 2 - 1) + 16) & 15, Island = i });
                }
                if (up) { foreach (Landmark q in spots) { lay.Capybaras.Add(q); lay.KeepOff.Add(new Vector3(q.X, q.Z, 2.5f)); } return; }
            }
        }

        /// <summary>
        /// Walks outward from 0.4 × Radius in 0.5 steps up to Reach and returns the first distance
        /// where the ground is at or below level. With a radius of 20 the first probe is at 8. On
        /// failure, s holds the last distance tried.
        /// </summary>
        private static bool RimAt(Layout lay, Island c, int d, float level, out float s)
        {
            s = 0.4f * c.Radius;
            while (s <= c.Reach)
            {
                if (Height(lay, c.X + DirX[d] * s, c.Z + DirZ[d] * s) <= level) return true;
                s += 0.5f;
            }
            return false;
        }

        /// <summary>
        /// Places up to want arches, one per island at most. Candidates are large, dry, non-wreck
        /// plain islands whose role is Plain, Grove or Castaway, in seed-shuffled order.
        /// </summary>
        private static void ArchesOf(Layout lay, uint seed)
        {
            // With Percent 100, 0.6 rounds to 1; with 300, 1.8 rounds to 2. There is always at
            // least 1.
            int want = Mathf.Max(1, Mathf.RoundToInt(0.6f * lay.Percent / 100f));
            List<int> order = new List<int>();
            for (int i = 0; i < lay.Islands.Count; i++)
            {
                Island c = lay.Islands[i];
                IslandRole role = lay.Roles[i];
                if (c.Large && c.Kind == IslandKind.Plain && c.Radius >= 16f && DryTop(c, 2f) && !c.Wreck && (role == IslandRole.Plain || role == IslandRole.Grove || role == IslandRole.Castaway))
                    order.Add(i);
            }
            order.Sort((p, q) =>
            {
                float a = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)p, 2636u), 1);
                float b = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)q, 2636u), 1);
                return a == b ? p.CompareTo(q) : a.CompareTo(b);
            });
            const float level = 9.75f;
            foreach (int i in order)
            {
                if (lay.Arches.Count >= want) return;
                Island c = lay.Islands[i];
                int start = Mathf.FloorToInt(FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)i, 2637u), 1) * 16f) & 15;
                // Tries four directions 4 apart, a quarter turn each, starting from a rolled
                // index. The first rim point at height 9.75 that passes ArchClear is used.
                for (int step = 0; step < 4; step++)
                {
                    int d = (start + 4 * step) & 15;
                    float s;
                    if (RimAt(lay, c, d, level, out s))
                    {
                        float x = FinalAscentGrow.Round16(c.X + DirX[d] * s), z = FinalAscentGrow.Round16(c.Z + DirZ[d] * s);
                        // Radius 10 marks this as an arch in KeepOff. ArchClear treats circles of
                        // 10 or more with an extra 40 of margin.
                        if (ArchClear(lay, i, x, z, d)) { lay.Arches.Add(new Landmark { X = x, Z = z, Dir = d, Island = i }); lay.KeepOff.Add(new Vector3(x, z, 10f)); break; }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects arch points with |x| over 100, high ground 10 units further out, a dam within
        /// 17, a canyon within 16, or a bridge end whose squared distance falls below
        /// CanyonBoxHalf.
        /// </summary>
        private static bool ArchClear(Layout lay, int i, float x, float z, int d)
        {
            if (Mathf.Abs(x) > 100f) return false;
            if (Height(lay, x + DirX[d] * 10f, z + DirZ[d] * 10f) > 9.75f) return false;
            if (DamDistance(lay, x, z) < 17f) return false;
            if (InCanyon(lay, x, z, 16f)) return false;
            foreach (Bridge b in lay.Bridges) { if ((b.From[0] - x) * (b.From[0] - x) + (b.From[2] - z) * (b.From[2] - z) < CanyonBoxHalf || (b.To[0] - x) * (b.To[0] - x) + (b.To[2] - z) * (b.To[2] - z) < CanyonBoxHalf) return false; }
            foreach (Vector3 k in lay.KeepOff)
            {
                // Clearance is the circle radius plus 10 plus 2, or plus 40 for radius 10 and
                // above. Another arch (10) must therefore lie 60 away, and a capybara circle (2.5)
                // 14.5 away.
                float kx = k.x - x, kz = k.y - z, r = k.z + 10f + (k.z >= 10f ? 40f : 2f);
                if (kx * kx + kz * kz < r * r) return false;
            }
            return true;
        }

        /// <summary>
        /// Collects every island pair whose solid edges are 24 to 50 apart, skipping refuges and
        /// skerries. Each pair becomes a serpent line from edge to edge. Candidates are then taken
        /// in rolled order until want lines exist.
        /// </summary>
        private static void SerpentsOf(Layout lay, uint seed)
        {
            int want = Mathf.Max(1, Mathf.RoundToInt(1f * lay.Percent / 100f));
            List<Serpent> pool = new List<Serpent>();
            List<float> rank = new List<float>();
            int n = lay.Islands.Count;
            for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                Island a = lay.Islands[i], b = lay.Islands[j];
                if (a.Refuge || b.Refuge || a.Kind == IslandKind.Skerry || b.Kind == IslandKind.Skerry) continue;
                float d = Distance(a.X, a.Z, b.X, b.Z), gap = d - SolidOf(a) - SolidOf(b);
                // d < 1 also guards the division used for the unit vector u below.
                if (d < 1f || gap < 24f || gap > 50f) continue;
                Vector2 u = new Vector2((b.X - a.X) / d, (b.Z - a.Z) / d), s = new Vector2(a.X, a.Z) + u * SolidOf(a), e = new Vector2(b.X, b.Z) - u * SolidOf(b);
                if (Mathf.Abs(s.x) > 120f || Mathf.Abs(e.x) > 120f) continue;
                if (!SerpentClear(lay, i, j, s, e)) continue;
                uint r = FinalAscentSummitScree.Mix(seed ^ 24143u, (uint)i, (uint)j);
                // Each line gets 3 or 4 humps on an even roll, and Common on a roll under 0.3. The
                // endpoints are rounded through FinalAscentGrow.Round16.
                pool.Add(new Serpent { A = new Vector2(FinalAscentGrow.Round16(s.x), FinalAscentGrow.Round16(s.y)), B = new Vector2(FinalAscentGrow.Round16(e.x), FinalAscentGrow.Round16(e.y)), Humps = FinalAscentSummitScree.Roll(r, 2) < 0.5f ? 3 : 4, Common = FinalAscentSummitScree.Roll(r, 3) < 0.3f, From = i, To = j });
                rank.Add(FinalAscentSummitScree.Roll(r, 1));
            }
            List<int> order = new List<int>();
            for (int k = 0; k < pool.Count; k++) order.Add(k);
            order.Sort((p, q) => rank[p] == rank[q] ? p.CompareTo(q) : rank[p].CompareTo(rank[q]));
            HashSet<int> used = new HashSet<int>();
            foreach (int k in order)
            {
                if (lay.Serpents.Count >= want) return;
                Serpent c = pool[k];
                // An island anchors at most one serpent, and lines must pass at least 12 from
                // every accepted line.
                if (used.Contains(c.From) || used.Contains(c.To)) continue;
                bool clear = true;
                foreach (Serpent t in lay.Serpents) clear &= SegmentsDistance(c.A, c.B, t.A, t.B) >= 12f;
                if (!clear) continue;
                lay.Serpents.Add(c);
                used.Add(c.From); used.Add(c.To);
            }
        }

        /// <summary>
        /// A serpent line must clear every other island's axis segment by its solid radius plus 5,
        /// the Rest island by its Reach plus 8, canyons by 6 and bridges by 6. It must also stay
        /// 11.75 from dams at 9 evenly spaced points, ends included, and 10 from each Drift point.
        /// </summary>
        private static bool SerpentClear(Layout lay, int i, int j, Vector2 s, Vector2 e)
        {
            for (int k = 0; k < lay.Islands.Count; k++)
            {
                if (k == i || k == j) continue;
                Island c = lay.Islands[k];
                Vector2 ca, cb;
                Axis(c, out ca, out cb);
                if (SegmentsDistance(s, e, ca, cb) < SolidOf(c) + 5f) return false;
            }
            if (lay.Rest != null && SegmentDistance(new Vector2(lay.Rest.X, lay.Rest.Z), s, e) < lay.Rest.Reach + 8f) return false;
            if (CanyonNearSegment(lay, s, e, 6f)) return false;
            for (int t = 0; t <= 8; t++)
            {
                Vector2 m = Vector2.Lerp(s, e, t / 8f);
                if (DamDistance(lay, m.x, m.y) < 11.75f) return false;
            }
            foreach (Bridge b in lay.Bridges)
            {
                Bridge blong = b;
                if (SegmentsDistance(s, e, new Vector2(blong.From[0], blong.From[2]), new Vector2(blong.To[0], blong.To[2])) < 6f) return false;
            }
            // Drift points are read as (x, z) from the vector's x and z, not packed like KeepOff.
            foreach (Vector3 d in lay.Drift) if (SegmentDistance(new Vector2(d.x, d.z), s, e) < 10f) return false;
            return true;
        }

        /// <summary>
        /// Masking with 15 wraps any index, so -1 gives direction 15 and 16 gives direction 0.
        /// </summary>
        internal static Vector3 Compass(int d) { return new Vector3(DirX[d & 15], 0f, DirZ[d & 15]); }

        internal static float ReefPlates(Island one, float x, float z) { return FinalAscentExitLip.Plate(x, z, one.Seed ^ 24303u, 8f, 8f, 0.9f, 0.08f, 0.3f); }

        /// <summary>
        /// Looks only at islands listed in the z-bucket containing z. Points outside the bucket
        /// range, or where buckets are missing, are never reef. A point counts as reef when a Reef
        /// island there rises above 2.
        /// </summary>
        internal static bool ReefAt(FinalAscentShoreFlat.Layout lay, float x, float z)
        {
            if (lay.Buckets == null || lay.Buckets.Length == 0) return false;
            int key = Mathf.FloorToInt((z - FrontZ) / Bucket);
            if (key < 0 || key >= lay.Buckets.Length || lay.Buckets[key] == null) return false;
            foreach (int i in lay.Buckets[key])
            {
                Island c = lay.Islands[i];
                if (c.Reef && IslandHeight(c, x, z, 0.5f) > 2f) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts kit islands, and among them those with Plain role and Plain kind, which are the
        /// ones whose mix KitMaskOf rolls. The text reports roles[1], roles[2] and roles[4] as
        /// groves, castaways and reefs.
        /// </summary>
        internal static string DressSummary(Layout lay)
        {
            int kits = 0, reefs = 0;
            int[] roles = new int[6];
            for (int i = 0; i < lay.Islands.Count && lay.Kits != null; i++)
            {
                kits += lay.Kits[i] != 0 ? 1 : 0;
                reefs += lay.Kits[i] != 0 && lay.Roles[i] == IslandRole.Plain && lay.Islands[i].Kind == IslandKind.Plain ? 1 : 0;
                roles[(int)lay.Roles[i]]++;
            }
            int commonCurves = 0, tropics = 0;
            foreach (Serpent s in lay.Serpents) commonCurves += s.Common ? 1 : 0;
            for (int i = 0; lay.Tropic != null && i < lay.Tropic.Length; i++) tropics += lay.Tropic[i] ? 1 : 0;
            return string.Format(CultureInfo.InvariantCulture,
                "island dress: {0} kit islands ({1} rolled mixes), {2} grove(s) ({3} camp), {4} castaway(s) ({5} shelter, {6} bags), cove {7} ({8} capybaras), {9} reef(s), mole {10}, {11} arch(es), {12} serpent line(s) ({13} on every variant), {14} tropics island(s) with {15} jungle spot(s)",
                kits, reefs, roles[1], lay.Camps.Count, roles[2], lay.Shelters.Count, lay.CastawayBags.Count, lay.Cove >= 0 ? "yes" : "no", lay.Capybaras.Count, roles[4],
                lay.Mole >= 0 ? "yes" : "no", lay.Arches.Count, lay.Serpents.Count, commonCurves, tropics, lay.Jungle.Count);
        }

        /// <summary>
        /// Appends the dress state to parts in a fixed order, with counts before each
        /// variable-length list. Anything comparing these lists relies on this exact order.
        /// </summary>
        private static void PrintDress(Layout lay, List<object> parts)
        {
            if (lay.Kits == null) return;
            for (int i = 0; i < lay.Kits.Length; i++) { parts.Add(lay.Kits[i]); parts.Add((int)lay.Roles[i]); }
            foreach (List<Landmark> p in new List<Landmark>[] { lay.Arches, lay.Camps, lay.Shelters, lay.Capybaras })
            {
                parts.Add(p.Count);
                // Landmarks are packed as (X, Dir, Z), with the direction index in the middle
                // component.
                foreach (Landmark l in p) parts.Add(new Vector3(l.X, l.Dir, l.Z));
            }
            foreach (Vector2 b in lay.CastawayBags) parts.Add(b);
            foreach (Serpent l in lay.Serpents) { parts.Add(l.A); parts.Add(l.B); parts.Add(l.Humps); parts.Add(l.Common); }
            parts.Add(lay.Mole);
            parts.Add(lay.Cove);
            for (int i = 0; lay.Tropic != null && i < lay.Tropic.Length; i++) parts.Add(lay.Tropic[i]);
            parts.Add(lay.Jungle.Count);
            // Jungle plants are packed as (X, Kind, Z), with the kind cast to float.
            foreach (JunglePlant j in lay.Jungle) parts.Add(new Vector3(j.X, (float)j.Kind, j.Z));
        }
    }
}
