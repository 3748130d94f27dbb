/*
 * Works out the seeded placement, timing and geometry rules for the canyon: bladder kelp patches,
 * bubbles released from cracks, cave air pockets and bag spots, warmth near hot springs, how low
 * sharks may swim, angler fish motion and bites, rope climb points and meshes, and padded bounds
 * for rock features. Random values come from FinalAscentSummitScree.Mix and Roll keyed on slot,
 * crack, rope or canyon seeds, so the same layout and inputs rebuild the same results. Several
 * helpers build on each other: CanyonCaveHole reads CanyonCavePocket, CanyonCaveBagSpot searches
 * outward from that hole, BubbleOf uses BubbleDelay and BubbleAt, and AnglerLure uses AnglerPoint.
 * Output lists passed in are only appended to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Plans the bladder kelp patches: two stalks per slot, leaning out of the wall
        /// and with the flow, and five to eight air bladders shared between them.
        /// </summary>
        internal static void CanyonBladderPlan(Canyon c, List<CanyonStalk> stalks, List<KelpBladder> bladders)
        {
            // A missing canyon leaves both output lists untouched.
            if (c == null) {
                return;
            }
            // Counts bladder kelp slots only; it feeds the seeds and makes bladder Ids patch * 16
            // + i, which stay apart between patches because the count below is capped at 8.
            int patch = 0;
            foreach (CanyonSlot slot in c.Slots) {
                if (slot.Kind != CanyonSlotKind.BladderKelp) {
                    continue;
                }
                uint patchSeed = FinalAscentSummitScree.Mix(slot.Seed, 45485u, (uint)patch);
                Vector3 side = Vector3.Cross(Vector3.up, slot.Out).normalized;
                // The patch's two stalks start at this index, so bladders point at the right
                // stalks even when the shared list already held earlier patches.
                int firstStalk = stalks.Count;
                for (int j = 0; j < 2; j++) {
                    uint stalkSeed = FinalAscentSummitScree.Mix(patchSeed, 1u, (uint)j);
                    // Before jitter, stalk 0 sits 0.55 m to one side of the slot and stalk 1 0.55
                    // m to the other; the roll moves each by up to 0.3 m if it falls in 0..1.
                    float offset = (j - 0.5f) * 1.1f + 0.3f * (2f * FinalAscentSummitScree.Roll(stalkSeed, 1) - 1f);
                    // Both stalks of a patch share one axis: mostly up, tipped 0.32 outward from
                    // the wall and 0.12 along the flow direction.
                    Vector3 axis = (Vector3.up + slot.Out * 0.32f + Vector3.right * (c.FlowDir * 0.12f)).normalized;
                    stalks.Add(new CanyonStalk {
                        Patch = patch,
                        Foot = R16v(slot.At + side * offset - slot.Out * 0.25f),
                        Axis = axis,
                        Height = FinalAscentGrow.Round16(Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(stalkSeed, 2))),
                        Phase = 6.2832f * FinalAscentSummitScree.Roll(stalkSeed, 3)
                    });
                }
                // A roll of 0.6 gives floor(2.4) = 2, so 7 bladders; Min keeps the count at 8 or
                // fewer.
                int bladderCount = 5 + Mathf.Min(3, Mathf.FloorToInt(FinalAscentSummitScree.Roll(patchSeed, 9) * 4f));
                for (int i = 0; i < bladderCount; i++) {
                    uint bladderSeed = FinalAscentSummitScree.Mix(patchSeed, 2u, (uint)i);
                    // Even bladders go on the patch's first stalk and odd ones on the second.
                    int stalkIndex = firstStalk + i % 2;
                    CanyonStalk stalk = stalks[stalkIndex];
                    // Integer i / 2 puts each pair at the same level. With 7 bladders the divisor
                    // is ceil(3.5) = 4, so bladder 4 with no jitter gets (2 + 0.5) / 4 = 0.625,
                    // which maps to 0.3 + 0.62 * 0.625 = 0.6875 of the stalk's height.
                    float along = Mathf.Lerp(0.3f, 0.92f,
                        (i / 2 + 0.5f + 0.35f * (FinalAscentSummitScree.Roll(bladderSeed, 1) - 0.5f)) / Mathf.Ceil(bladderCount / 2f));
                    // Even and odd bladders are pushed 0.28 m to opposite sides across the stalk.
                    Vector3 sway = Vector3.Cross(stalk.Axis, slot.Out).normalized * ((i & 1) == 0 ? 0.28f : -0.28f);
                    bladders.Add(new KelpBladder {
                        Id = patch * 16 + i,
                        Stalk = stalkIndex,
                        Along = along,
                        At = R16v(stalk.Foot + stalk.Axis * (stalk.Height * along) + sway + slot.Out * 0.2f),
                        R = Mathf.Lerp(0.25f, 0.35f, FinalAscentSummitScree.Roll(bladderSeed, 2))
                    });
                }
                patch++;
            }
        }

        /// <summary>Popped bladders are tracked in 30 s buckets.</summary>
        internal static int BladderBucketOf(double raw)
        {
            // Floor keeps negative times in their own bucket, so -1 maps to bucket -1, not 0; 75 s
            // maps to bucket 2.
            return (int)Math.Floor(raw / 30d);
        }

        /// <summary>A popped bladder stays gone for its own bucket and the next one.</summary>
        internal static bool BladderGone(int popped, int now)
        {
            // Popped in bucket 5, the bladder is gone in buckets 5 and 6 and back in 7; an earlier
            // bucket such as 4 never counts as gone.
            return now >= popped && now < popped + 2;
        }

        internal static int BladderKey(int place, int id)
        {
            // Shifts bind before the bitwise ops, so this is (place << 12) | (id & 4095): the id
            // keeps its low 12 bits and the place sits above them. Bladder Ids stay under 4096
            // while patch is below 256.
            return place << 12 | id & 4095;
        }

        internal static float BubbleDelay(CanyonSlot crack)
        {
            // The delay depends only on the crack's seed, so each crack keeps the same offset into
            // every turn.
            return FinalAscentGrow.Round16(8f * FinalAscentSummitScree.Roll(crack.Seed ^ 45233u, 1));
        }

        /// <summary>
        /// The bubble a crack releases on the given turn, picked from the cycle nearest
        /// to the current phase.
        /// </summary>
        internal static CanyonBubble BubbleOf(CanyonSlot crack, int k, int turn, float phase, long cycle, float[] turns, float cycleLength)
        {
            // Start time of this crack's bubble within the cycle: the turn's time plus the crack's
            // fixed delay.
            float start = turns[turn] + BubbleDelay(crack);
            float age = phase - start;
            long bubbleCycle = cycle;
            // Folds age into the half-cycle window around now so the nearest release is used; with
            // cycleLength 20, phase 1 and start 15, age -14 becomes 6 and the bubble belongs to
            // the previous cycle.
            if (age < -0.5f * cycleLength) {
                age += cycleLength;
                bubbleCycle--;
            } else if (age >= 0.5f * cycleLength) {
                age -= cycleLength;
                bubbleCycle++;
            }
            // Numbers every release across all cycles, so one bubble keeps the same seed, life and
            // wobble phases however often it is asked for.
            long release = bubbleCycle * turns.Length + turn;
            uint seed = FinalAscentSummitScree.Mix(crack.Seed ^ 45234u, (uint)k, (uint)release);
            // Life is a value from 18 to 36 divided by 3, so about 6 to 12 time units.
            float life = FinalAscentGrow.Round16(Mathf.Lerp(18f, 36f, FinalAscentSummitScree.Roll(seed, 1))) / 3f;
            float phaseA = 6.2832f * FinalAscentSummitScree.Roll(seed, 2);
            float phaseB = 6.2832f * FinalAscentSummitScree.Roll(seed, 3);
            // Centre clamps age, holding the bubble at its start point before release and at the
            // burst point after its life; Burst is always the point at full life.
            return new CanyonBubble {
                Crack = k,
                Age = age,
                Life = life,
                Release = release,
                Centre = BubbleAt(crack, Mathf.Clamp(age, 0f, life), phaseA, phaseB),
                Burst = BubbleAt(crack, life, phaseA, phaseB)
            };
        }

        private static Vector3 BubbleAt(CanyonSlot crack, float age, float phaseA, float phaseB)
        {
            // The sideways wobble grows from nothing over the first 1.5 units of age, so a bubble
            // leaves the crack straight, starting 1 m above it and rising 3 m per unit of age.
            float wobble = Mathf.Clamp01(age / 1.5f);
            return crack.At + new Vector3(
                0.8f * wobble * Mathf.Sin(1.3f * age + phaseA),
                1f + 3f * age,
                0.48000002f * wobble * Mathf.Sin(0.9f * age + phaseB));
        }

        /// <summary>A burst reaches a head within 2.9 m.</summary>
        internal static bool BubbleReaches(Vector3 head, Vector3 burst)
        {
            // 8.41 is 2.9 squared, so comparing squared lengths needs no square root.
            return (head - burst).sqrMagnitude <= 8.410001f;
        }

        internal static float BubbleGrant(float air, float airMax)
        {
            // Each burst adds 45 air, never past the maximum.
            return Mathf.Min(airMax, air + 45f);
        }

        /// <summary>The cave's air pocket: chamber centre, floor height and height (xyz, w).</summary>
        internal static Vector4 CanyonCavePocket(CanyonCave cave)
        {
            // The pocket floor sits a quarter metre below the cave floor.
            float floor = FinalAscentGrow.Round16(cave.FloorY - 0.25f);
            // Height runs from that floor to 0.3 m above the top of the chamber's radius.
            float height = cave.Chamber.y + cave.ChamberRV + 0.3f - floor;
            // Height is at least 4 and rounded up to a sixteenth: 3.2 becomes 4, and 5.03 becomes
            // 81 / 16 = 5.0625.
            return new Vector4(cave.Chamber.x, floor, cave.Chamber.z, Mathf.Ceil(Mathf.Max(height, 4f) * 16f) / 16f);
        }

        /// <summary>Where the cave's path crosses the pocket's floor.</summary>
        internal static Vector3 CanyonCaveHole(CanyonCave cave)
        {
            Vector4 pocket = CanyonCavePocket(cave);
            // Needs a path of at least two points; only its last segment is used.
            Vector3 before = cave.Path[cave.Path.Length - 2];
            Vector3 last = cave.Path[cave.Path.Length - 1];
            // Fraction along the last segment where it reaches the pocket floor; a flat segment
            // falls back to the last point.
            float t = Mathf.Abs(last.y - before.y) > 0.0001f ? Mathf.Clamp01((pocket.y - before.y) / (last.y - before.y)) : 1f;
            Vector3 hole = Vector3.Lerp(before, last, t);
            // The y is snapped to the pocket floor so the hole lies exactly on it.
            return new Vector3(hole.x, pocket.y, hole.z);
        }

        internal static List<Vector4> CanyonCavePockets(Layout lay)
        {
            List<Vector4> pockets = new List<Vector4>();
            if (lay != null && lay.Canyon != null) {
                foreach (CanyonCave cave in lay.Canyon.Caves) {
                    pockets.Add(CanyonCavePocket(cave));
                }
            }
            return pockets;
        }

        /// <summary>
        /// A spot on the chamber floor away from the hole with open water above it and
        /// rock under it all round; the cave's own bag spot when none is found.
        /// </summary>
        internal static Vector3 CanyonCaveBagSpot(CanyonCave cave)
        {
            // A probe holding only this cave, so CanyonCaveRho here ignores every other cave.
            CanyonProbe probe = new CanyonProbe();
            probe.Caves.Add(cave);
            Vector3 hole = CanyonCaveHole(cave);
            Vector3 away = new Vector3(cave.Chamber.x - hole.x, 0f, cave.Chamber.z - hole.z);
            // When the chamber centre sits right over the hole, the search heads against the
            // mouth's outward direction instead.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -cave.MouthOut;
            float[] distances = new float[] { 3f, 2.6f, 3.4f, 2.2f, 3.8f };
            // Tries directions from straight away from the hole out to 60 degrees either side, and
            // for each the distances nearest 3 m first; the first fitting spot of the 25 wins.
            foreach (float angle in new float[] { 0f, 30f, -30f, 60f, -60f }) {
                float cos = Mathf.Cos(angle * Mathf.Deg2Rad);
                float sin = Mathf.Sin(angle * Mathf.Deg2Rad);
                // Rotates the away direction about the vertical by the angle.
                Vector3 dir = new Vector3(away.x * cos + away.z * sin, 0f, -away.x * sin + away.z * cos);
                foreach (float distance in distances) {
                    Vector3 spot = new Vector3(cave.Chamber.x, cave.FloorY, cave.Chamber.z) + dir * distance;
                    // Room above: both 0.5 m and 1.2 m over the spot must read below -0.3.
                    bool fits = CanyonCaveRho(probe, spot.x, spot.y + 0.5f, spot.z) < -0.3f
                        && CanyonCaveRho(probe, spot.x, spot.y + 1.2f, spot.z) < -0.3f;
                    // Rock under: the spot and four points 0.6 m around it must each read above
                    // 0.2 at 0.6 m down.
                    foreach (Vector3 step in new Vector3[] { Vector3.zero, Vector3.left, Vector3.right, Vector3.forward, Vector3.back }) {
                        Vector3 under = spot + step * 0.6f;
                        fits &= CanyonCaveRho(probe, under.x, under.y - 0.6f, under.z) > 0.2f;
                    }
                    if (fits) {
                        return R16v(spot);
                    }
                }
            }
            // No candidate passed, so the stored bag position is used.
            return cave.Bag;
        }

        /// <summary>Luggage slots (w = size 1 or 2) and the bag spots of caves that hold one.</summary>
        internal static List<Vector4> CanyonBagSpots(Layout lay)
        {
            List<Vector4> spots = new List<Vector4>();
            if (lay == null || lay.Canyon == null) {
                return spots;
            }
            foreach (CanyonSlot slot in CanyonSlotsOf(lay, CanyonSlotKind.Luggage)) {
                // Slots of size 2 or more become size 2, all others size 1; cave bag spots below
                // are always size 1.
                spots.Add(new Vector4(slot.At.x, slot.At.y, slot.At.z, slot.Size >= 2f ? 2f : 1f));
            }
            foreach (CanyonCave cave in lay.Canyon.Caves) {
                if (cave.HasBag) {
                    Vector3 spot = CanyonCaveBagSpot(cave);
                    spots.Add(new Vector4(spot.x, spot.y, spot.z, 1f));
                }
            }
            return spots;
        }

        internal static float CanyonEdgeFactor(Layout lay, float x, float y, float z)
        {
            // The negated test also returns 1 when the edge distance is infinite, which marks
            // points outside the canyon; within 18.75 m the factor runs from 1 to 2 with the cold
            // ease.
            if (!(CanyonEdge3(lay, x, y, z) <= 18.75f)) {
                return 1f;
            }
            return 1f + 1f * CanyonColdEase(lay, x, y, z);
        }

        /// <summary>Eases from 0 at the cold line to 1 six metres above it, inside the canyon only.</summary>
        internal static float CanyonColdEase(Layout lay, float x, float y, float z)
        {
            // Returns 1 when there is no canyon, away from it, or 6 m or more above the cold line,
            // so callers can multiply by it without checks.
            if (lay == null || lay.Canyon == null || y >= CanyonColdY + 6f || !InCanyon(lay, x, z, 2f)) {
                return 1f;
            }
            return SmoothStep(0f, 6f, y - CanyonColdY);
        }

        internal static float CanyonPullAt(Layout lay, float x, float y, float z)
        {
            if (lay == null || lay.Canyon == null) {
                return 0f;
            }
            // Three factors multiplied: closeness by CanyonD across 18.75 m, depth below the lip
            // across 20 m, and the cold ease, so any one at zero removes the pull.
            return (1f - SmoothStep(0f, 18.75f, CanyonD(lay.Canyon, x, z)))
                * (1f - SmoothStep(0f, 20f, lay.Canyon.LipY - y))
                * CanyonColdEase(lay, x, y, z);
        }

        internal static float CanyonEdge3(Layout lay, float x, float y, float z)
        {
            float across = CanyonEdge(lay, x, z);
            // Infinity from CanyonEdge marks a point out of range and is passed on unchanged.
            if (float.IsPositiveInfinity(across)) {
                return across;
            }
            // Only depth below the lip adds to the distance; above the lip just the horizontal
            // part counts. Across 3 and below 4 give 5.
            float below = Mathf.Max(0f, lay.Canyon.LipY - y);
            return Mathf.Sqrt(across * across + below * below);
        }

        internal static bool CanyonDeep(float yRoot)
        {
            return yRoot < CanyonColdY;
        }

        internal static Vector3 CanyonVentOf(CanyonSlot spring)
        {
            // The vent is 0.6 m above the spring's slot point; CanyonWarm measures from here.
            return spring.At + Vector3.up * 0.6f;
        }

        /// <summary>Within 4.5 m across and from 1 m under to 7 m over a hot spring vent.</summary>
        internal static bool CanyonWarm(Layout lay, Vector3 p)
        {
            // Nothing more than 20 m above the cold line is warm, so spring slots are not scanned.
            if (lay == null || lay.Canyon == null || p.y > CanyonColdY + 20f) {
                return false;
            }
            foreach (CanyonSlot slot in lay.Canyon.Slots) {
                if (slot.Kind != CanyonSlotKind.HotSpring) {
                    continue;
                }
                Vector3 vent = CanyonVentOf(slot);
                float dx = p.x - vent.x;
                float dz = p.z - vent.z;
                float dy = p.y - vent.y;
                // 20.25 is 4.5 squared; the vertical window reaches 7 m up but only 1 m down.
                if (dx * dx + dz * dz <= 20.25f && dy <= 7f && dy >= -1f) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Four or five rocks ringing a spring: x, height, z and yaw.</summary>
        internal static List<Vector4> CanyonSpringRocks(CanyonSlot spring)
        {
            List<Vector4> rocks = new List<Vector4>();
            // Five rocks when the roll is 0.5 or more, else four.
            int count = 4 + (FinalAscentSummitScree.Roll(spring.Seed, 1) >= 0.5f ? 1 : 0);
            float startAngle = 360f * FinalAscentSummitScree.Roll(spring.Seed, 2);
            for (int i = 0; i < count; i++) {
                uint seed = FinalAscentSummitScree.Mix(spring.Seed, 23409u, (uint)i);
                // Rocks are spaced evenly from a random start angle, each pushed forward by up to
                // 0.35 of a step so neighbours keep their order.
                float angle = Mathf.Deg2Rad * (startAngle + 360f * (i + 0.35f * FinalAscentSummitScree.Roll(seed, 1)) / count);
                // Radius 1.35 m scaled by 0.85 to 1.2, so about 1.15 to 1.62 m from the spring.
                float radius = 1.35f * Mathf.Lerp(0.85f, 1.2f, FinalAscentSummitScree.Roll(seed, 2));
                float height = Mathf.Lerp(0.9f, 1.9f, FinalAscentSummitScree.Roll(seed, 3));
                // The y component holds the rock's height, not a position; w is its yaw in
                // degrees.
                rocks.Add(new Vector4(spring.At.x + radius * Mathf.Cos(angle), height, spring.At.z + radius * Mathf.Sin(angle),
                    360f * FinalAscentSummitScree.Roll(seed, 4)));
            }
            return rocks;
        }

        /// <summary>
        /// The lowest a shark may swim inside the canyon: above the cold line, above the
        /// sloping floor, and clear of ledges, juts and the wreck on the nearer wall.
        /// Negative infinity outside the canyon.
        /// </summary>
        internal static float CanyonSharkLow(Canyon c, float x, float z)
        {
            // A cheap box test on x and on z about the canyon centre skips CanyonD for far points.
            if (c == null || Mathf.Abs(x) > CanyonBoxHalf || Mathf.Abs(z - c.Zc) > 0.5f * c.Width + CanyonLeadMax + 3f + 1f) {
                return float.NegativeInfinity;
            }
            float d = CanyonD(c, x, z);
            // CanyonD is negative inside the canyon; zero or more counts as outside.
            if (d >= 0f) {
                return float.NegativeInfinity;
            }
            float low = CanyonColdY + 2f;
            float lean = CanyonLeanAt(c, x);
            // Metres past the first 8 m in from the edge; up to there the floor limit is 1 m above
            // the lip.
            float inward = -d - 8f;
            float floor = inward <= 0f
                ? c.LipY + 1f
                : c.LipY - (c.LipY - c.FloorBottom) * Mathf.Clamp01(inward / Mathf.Max(lean, CanyonWeld));
            low = Mathf.Max(low, floor);
            // Only the obstacles on the nearer wall raise the limit.
            int wall = CanyonWallOf(c, z);
            foreach (CanyonLedge ledge in c.Ledges) {
                // Ledges count across their span widened by 4 m at each end.
                if (ledge.Wall == wall && !(x < ledge.X0 - 4f) && !(x > ledge.X1 + 4f)) {
                    float face = CanyonFaceD(c, x, ledge.Top);
                    // Closer to the wall than the ledge's reach plus a 4 m margin, the shark must
                    // stay 4 m over the ledge top.
                    if (d > face - ledge.Reach - 4f) {
                        low = Mathf.Max(low, ledge.Top + 4f);
                    }
                }
            }
            foreach (CanyonJut jut in c.Juts) {
                if (jut.Wall != wall || Mathf.Abs(x - jut.X) > jut.Half + 2.5f) {
                    continue;
                }
                float face = CanyonFaceD(c, x, jut.Top - jut.Low);
                // Only the band between the jut's rim and 1.35 times its reach out from the face
                // is affected; farther out the jut is ignored.
                if (!(d <= face - jut.Base - 1.35f * jut.Reach - 2.5f) && d > face - jut.Base - CanyonJutRim(jut, x, 2.5f) - 2.5f) {
                    low = Mathf.Max(low, jut.Top + jut.High + 2.5f);
                }
            }
            CanyonWreck wreck = c.Wreck;
            // Within 18 m of the wreck along x and 15 m of the face at its height, the limit is
            // 9.5 m above the wreck's point.
            if (wreck != null && wreck.Wall == wall && Mathf.Abs(x - wreck.At.x) < 18f && d > CanyonFaceD(c, x, wreck.At.y) - 11f - 4f) {
                low = Mathf.Max(low, wreck.At.y + 5.5f + 4f);
            }
            return low;
        }

        /// <summary>Deep in the canyon a shark lurks 9.375 m off its nearer wall.</summary>
        internal static float CanyonSharkLurkZ(Canyon c, float x, float z)
        {
            // Shallower than 18.75 m in, or past the canyon's end in x, the given z is kept.
            if (c == null || Mathf.Abs(x) > c.XEnd || CanyonD(c, x, z) >= -18.75f) {
                return z;
            }
            return CanyonWallZ(c, CanyonWallOf(c, z), x, -9.375f);
        }

        /// <summary>Up to eight anglers, one per angler slot, facing out of their wall.</summary>
        internal static List<CanyonAngler> CanyonAnglersOf(Layout lay)
        {
            List<CanyonAngler> anglers = new List<CanyonAngler>();
            if (lay == null || lay.Canyon == null) {
                return anglers;
            }
            Canyon canyon = lay.Canyon;
            foreach (CanyonSlot slot in lay.Canyon.Slots) {
                // The cap of 8 matches AnglerKeyOf, which gives each place eight indices.
                if (slot.Kind == CanyonSlotKind.Angler && anglers.Count < 8) {
                    // A negative wall value is read as wall 0 when finding the facing direction.
                    Vector3 face = CanyonOutAt(canyon, slot.At.x, CanyonWallZ(canyon, Mathf.Max(0, slot.Wall), slot.At.x, 0f));
                    anglers.Add(new CanyonAngler {
                        Index = anglers.Count,
                        Wall = slot.Wall,
                        Home = slot.At + Vector3.up * 3f,
                        Face = face,
                        Seed = slot.Seed
                    });
                }
            }
            return anglers;
        }

        internal static int AnglerKeyOf(int place, int index)
        {
            return place * 8 + index;
        }

        /// <summary>The angler's drifting figure-eight about its home and its swaying heading at time t.</summary>
        internal static void AnglerPose(CanyonAngler a, double t, out Vector3 pos, out Vector3 fwd)
        {
            // The three phases depend only on the seed, so each angler moves the same way every
            // time for the same t.
            float driftPhase = 6.2832f * FinalAscentSummitScree.Roll(a.Seed, 1);
            float bobPhase = 6.2832f * FinalAscentSummitScree.Roll(a.Seed, 2);
            float turnPhase = 6.2832f * FinalAscentSummitScree.Roll(a.Seed, 3);
            float drift = Wrap(t * 0.13368510638297873 + driftPhase);
            float bob = Wrap(t * 0.9666461538461538 + bobPhase);
            float turn = Wrap(t * 0.2731826086956522 + turnPhase);
            // Horizontal direction at right angles to the facing.
            Vector3 side = new Vector3(a.Face.z, 0f, -a.Face.x);
            // One sideways swing per cycle and two forward-back swings trace a figure-eight, with
            // a 0.3 m bob on its own period.
            pos = a.Home + side * (1.4f * Mathf.Sin(drift)) + a.Face * (0.8f * Mathf.Sin(2f * drift)) + Vector3.up * (0.3f * Mathf.Sin(bob));
            float yaw = 0.45f * Mathf.Sin(turn);
            // The heading sways up to 0.45 radians about the vertical and tips slightly downward
            // before normalising.
            fwd = new Vector3(
                a.Face.x * Mathf.Cos(yaw) - a.Face.z * Mathf.Sin(yaw),
                -0.06f,
                a.Face.x * Mathf.Sin(yaw) + a.Face.z * Mathf.Cos(yaw)).normalized;
        }

        /// <summary>A point given in the fish's own frame (right, up, forward), scaled by its size.</summary>
        internal static Vector3 AnglerPoint(Vector3 pos, Vector3 fwd, float size, Vector3 local)
        {
            // A zero heading falls back to world forward, and a vertical one to world right for
            // the side axis below.
            Vector3 forward = fwd.sqrMagnitude > 1e-06f ? fwd.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            right = right.sqrMagnitude > 1e-06f ? right.normalized : Vector3.right;
            // Up is built from forward and right so the three axes stay at right angles.
            Vector3 up = Vector3.Cross(forward, right);
            return pos + (right * local.x + up * local.y + forward * local.z) * size;
        }

        internal static Vector3 AnglerStalkDir(Vector3 fwd, uint seed, double t)
        {
            // The stalk sways up to 0.45 radians either side of the flat heading and lifts by 0.25
            // plus up to 0.12.
            float swing = 0.45f * Mathf.Sin(Wrap(t * 3.3069474099177736 + 6.2832f * FinalAscentSummitScree.Roll(seed, 4)));
            float lift = 0.12f * Mathf.Sin(Wrap(t * 1.4378032217033798 + 1.3));
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
            flat = flat.sqrMagnitude > 1e-06f ? flat.normalized : Vector3.forward;
            Vector3 side = new Vector3(flat.z, 0f, -flat.x);
            return (flat * Mathf.Cos(swing) + side * Mathf.Sin(swing) + Vector3.up * (0.25f + lift)).normalized;
        }

        internal static Vector3 AnglerLure(Vector3 pos, Vector3 fwd, float size, Vector3 stalk)
        {
            // The lure hangs off the stalk's base point in the fish frame, reaching out along the
            // stalk by its length, both scaled by size.
            return AnglerPoint(pos, fwd, size, AnglerStalkAt) + stalk * (AnglerStalkLong * size);
        }

        /// <summary>Bites a head within 2.2 m of the mouth, or within 3 m of the lure and 35 degrees of its heading.</summary>
        internal static bool AnglerBites(Vector3 mouth, Vector3 lure, Vector3 fwd, Vector3 head)
        {
            // 4.84 is 2.2 squared.
            if ((head - mouth).sqrMagnitude <= 4.84f) {
                return true;
            }
            Vector3 toHead = head - mouth;
            // The angle is taken from the mouth to the head, while the 3 m (9 squared) test is
            // from the lure.
            return (head - lure).sqrMagnitude <= 9f && toHead.sqrMagnitude > 1e-06f && Vector3.Angle(fwd, toHead) <= 35f;
        }

        /// <summary>Climb points up the rope, at most 1.5 m apart.</summary>
        internal static Vector3[] CanyonRopeLine(CanyonRope r)
        {
            // Climbing starts one radius above the foot, and the top is kept at least 0.1 m
            // higher.
            float bottom = r.Foot.y + r.Radius;
            float top = Mathf.Max(r.TopY, bottom + 0.1f);
            // The small epsilon stops an exact multiple adding a segment: foot 0, radius 0.5 and
            // top 5 give a span of 4.5, so 3 segments and 4 points.
            int segments = Mathf.Max(1, Mathf.CeilToInt((top - bottom) / 1.5f - 0.0001f));
            Vector3[] points = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++) {
                points[i] = new Vector3(r.Foot.x, Mathf.Lerp(bottom, top, (float)i / (float)segments), r.Foot.z);
            }
            return points;
        }

        /// <summary>
        /// The rope's mesh in its own space: a tapering twisted six-sided strand with a
        /// capped top, and a bulb and a leaf every 1.1 m, bent with the flow.
        /// </summary>
        internal static void CanyonRopeStrand(CanyonRope r, int flow, List<Vector3> v, List<int> t)
        {
            // The strand runs 0.6 m past the top and is at least 1 m long.
            float length = Mathf.Max(1f, r.TopY - r.Foot.y + 0.6f);
            // Rings are at most 1.5 m apart, with at least two; each holds six vertices, so ring r
            // starts at index r * 6.
            int rings = Mathf.Max(2, Mathf.CeilToInt(length / 1.5f) + 1);
            for (int ring = 0; ring < rings; ring++) {
                float height = length * ring / (rings - 1);
                // The radius tapers from 0.345 at the foot to 0.225 at the top, and each ring
                // turns 0.35 radians more.
                float radius = 0.3f * Mathf.Lerp(1.15f, 0.75f, height / length);
                float twist = 0.35f * ring;
                for (int i = 0; i < 6; i++) {
                    float angle = twist + 6.2832f * i / 6f;
                    v.Add(new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
                }
            }
            for (int ring = 0; ring + 1 < rings; ring++) {
                int lower = ring * 6;
                int upper = lower + 6;
                for (int i = 0; i < 6; i++) {
                    int next = (i + 1) % 6;
                    // Each side between two rings becomes two triangles.
                    t.AddRange(new int[] { lower + i, upper + i, lower + next, lower + next, upper + i, upper + next });
                }
            }
            int tip = v.Count;
            // A point 0.2 m above the top ring closes the strand as a fan of six triangles.
            v.Add(new Vector3(0f, length + 0.2f, 0f));
            for (int i = 0; i < 6; i++) {
                int last = (rings - 1) * 6;
                t.AddRange(new int[] { last + i, tip, last + (i + 1) % 6 });
            }
            // One leaf slot per 1.1 m; the loop stops early when a jittered height would come
            // within 0.3 m of the top.
            int leaves = Mathf.FloorToInt(length / 1.1f);
            for (int i = 0; i < leaves; i++) {
                uint seed = FinalAscentSummitScree.Mix(r.Seed, 2842u, (uint)i);
                float height = 0.6f + 1.1f * i + 0.3f * FinalAscentSummitScree.Roll(seed, 1);
                if (height > length - 0.3f) {
                    break;
                }
                // Stepping 2.4 radians per leaf spreads successive leaves around the strand.
                float angle = 2.4f * i + 0.6f * FinalAscentSummitScree.Roll(seed, 2);
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Leaves bend 0.35 along x per unit of flow.
                Vector3 drift = new Vector3(0.35f * flow, 0f, 0f);
                float leafLength = Mathf.Lerp(1.1f, 1.9f, FinalAscentSummitScree.Roll(seed, 3));
                float leafWidth = Mathf.Lerp(0.22f, 0.34f, FinalAscentSummitScree.Roll(seed, 4));
                Vector3 root = dir * 0.3f + Vector3.up * height;
                Vector3 across = Vector3.Cross(dir, Vector3.up).normalized * leafWidth;
                Vector3 middle = root + (dir * 0.55f + Vector3.up * 0.35f + drift) * (0.5f * leafLength);
                Vector3 end = root + (dir * 0.75f + Vector3.up * 0.75f + drift) * leafLength;
                // A bulb of five vertices and six triangles sits where each leaf joins.
                int bulb = v.Count;
                Vector3 bulbAt = root + dir * 0.12f;
                v.Add(bulbAt + Vector3.up * 0.14f);
                v.Add(bulbAt - Vector3.up * 0.1f);
                v.Add(bulbAt + dir * 0.12f);
                v.Add(bulbAt - dir * 0.08f + across * 0.4f);
                v.Add(bulbAt - dir * 0.08f - across * 0.4f);
                t.AddRange(new int[] {
                    bulb, bulb + 2, bulb + 3, bulb, bulb + 4, bulb + 2, bulb, bulb + 3, bulb + 4,
                    bulb + 1, bulb + 3, bulb + 2, bulb + 1, bulb + 2, bulb + 4, bulb + 1, bulb + 4, bulb + 3
                });
                int leaf = v.Count;
                v.Add(root - across * 0.3f);
                v.Add(root + across * 0.3f);
                v.Add(middle - across);
                v.Add(middle + across);
                v.Add(end);
                // Each leaf is listed twice with opposite winding so it shows from both sides.
                t.AddRange(new int[] { leaf, leaf + 2, leaf + 1, leaf + 1, leaf + 2, leaf + 3, leaf + 2, leaf + 4, leaf + 3 });
                t.AddRange(new int[] { leaf, leaf + 1, leaf + 2, leaf + 1, leaf + 3, leaf + 2, leaf + 2, leaf + 3, leaf + 4 });
            }
        }

        private static Bounds BoulderBox(CanyonBoulder b)
        {
            // The box spans the boulder's radii with 2 m spare on every side.
            return new Bounds(b.C, 2f * b.R + Vector3.one * 4f);
        }

        private static Bounds SpireBox(CanyonSpire s)
        {
            float reach = s.R0 + 2f;
            // Centred half way up the spire, padded by its base radius plus 2 m.
            return new Bounds(s.Foot + Vector3.up * (0.5f * s.Height), new Vector3(2f * reach, s.Height + 2f * reach, 2f * reach));
        }

        private static Bounds BulgeBox(CanyonBulge b)
        {
            return new Bounds(b.C, Vector3.one * (2f * b.R));
        }

        private static Bounds LedgeBox(Canyon c, CanyonLedge l)
        {
            Vector3 mid = l.Mid;
            float width = l.X1 - l.X0;
            // Depth is used on both sides of the ledge's mid z, and covers reach, thickness, porch
            // depth and 12 m spare.
            float depth = l.Reach + l.Thick + l.PorchIn + 12f;
            // Height spans from the deepest underside to the highest porch, with 3 m spare each
            // way.
            float bottom = l.Top - CanyonLedgeDeepest(l) - 3f;
            float top = l.Top + CanyonPorchHighest(l) + 3f;
            return new Bounds(new Vector3(0.5f * (l.X0 + l.X1), 0.5f * (bottom + top), mid.z), new Vector3(width + 4f, top - bottom, 2f * depth));
        }

        internal static float CanyonLedgeDeepest(CanyonLedge l)
        {
            return l.Thick + 4.5f + 2.5f;
        }

        internal static float CanyonPorchHighest(CanyonLedge l)
        {
            return l.Porch + 2f + 1.6f;
        }

        private static uint CanyonLedgeSeed(Canyon c, CanyonLedge l)
        {
            // The seed is keyed on the ledge's start x and top at sixteenths of a metre, with the
            // wall added after doubling the top, so ledges at the same spot on walls 0 and 1
            // differ.
            return FinalAscentSummitScree.Mix(c.Seed ^ 7894u, (uint)Mathf.RoundToInt(l.X0 * 16f), (uint)(Mathf.RoundToInt(l.Top * 16f) * 2 + l.Wall));
        }

        /// <summary>
        /// How far the ledge reaches out at x: a noisy reach with bites taken out of it,
        /// never short of a minimum shelf that tapers off at the ledge's ends.
        /// </summary>
        internal static float CanyonLedgeReach(Canyon c, CanyonLedge l, float x)
        {
            uint seed = CanyonLedgeSeed(c, l);
            float noise = 2.6f * FinalAscentExitLip.Signed(x / 6.1f, 0.7f, seed) + 1.1f * FinalAscentExitLip.Signed(x / 2.7f, 2.1f, seed ^ 1u);
            float bite = 2.5f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / 6.1f, 3.3f, seed ^ 2u) - 0.7f) / 0.12f);
            // Outward noise is capped at 2.5 m and the bites are subtracted after.
            float reach = l.Reach + Mathf.Min(2.5f, noise) - bite;
            float endTaper = FinalAscentExitLip.Smooth((Mathf.Min(x - l.X0, l.X1 - x) - 0.5f) / 1.5f);
            // Wreck ledges keep a shelf just short of their own reach; others keep 7.4 m plus up
            // to 1.2 m of noise.
            float shelf = (l.ForWreck ? l.Reach - 0.25f : 7.4f) + 0.6f * (1f + FinalAscentExitLip.Signed(x / 1.9f, 4.4f, seed ^ 10u));
            // Near the ends the taper shrinks the shelf so the noisy reach can show through.
            return Mathf.Max(reach, shelf * endTaper);
        }

        private static float RoundIn(float a, float b, float r)
        {
            // With either value at r or more this is a plain minimum.
            if (a >= r || b >= r) {
                return Mathf.Min(a, b);
            }
            float da = r - a;
            float db = r - b;
            // Otherwise the corner is rounded: a = b = 0 with r = 1 gives 1 - sqrt(2), about
            // -0.414.
            return r - Mathf.Sqrt(da * da + db * db);
        }
    }
}
