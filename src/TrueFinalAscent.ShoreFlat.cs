/*
 * Plans and animates the fish schools of a shore-flat room, with every roll derived from the
 * layout's seed. FishPlan caches one plan per place alongside the layout it was built from.
 * SchoolsOf creates the schools for each role and gives each a first home loop through Shape.
 * FishCheck must run on a school before FishAt: it retries Shape against the terrain, fills the
 * ground-height table, may add a visit loop around a nearby island, and rolls offsets for each
 * fish. FishAt then places one fish at a time on the closed path, easing toward the visit loop by
 * w and keeping the fish between the ground and the water level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        internal static List<FishSchool> FishPlan(int place)
        {
            // Only chain builds at a shore-flat place get fish; every other case returns Empty.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place)) return Empty;
            Layout lay = LayoutFor(FinalAscentChain.Instances[place]);
            if (lay == null) return Empty;
            KeyValuePair<Layout, List<FishSchool>> kept;
            // The stored plan is reused only when its layout compares equal to the current one, so
            // a new layout for this place replaces the plan.
            if (FishKept.TryGetValue(place, out kept) && kept.Key == lay) return kept.Value;
            List<FishSchool> banks = SchoolsOf(lay);
            FishKept[place] = new KeyValuePair<Layout, List<FishSchool>>(lay, banks);
            return banks;
        }
        internal static Layout FishLayout(int place)
        {
            KeyValuePair<Layout, List<FishSchool>> kept;
            // Gives the layout the cached plan for this place was built from, or null before
            // FishPlan has built one.
            return FishKept.TryGetValue(place, out kept) ? kept.Key : null;
        }
        internal static List<FishSchool> SchoolsOf(Layout lay)
        {
            List<FishSchool> banks = new List<FishSchool>();
            // Each role draws its rolls from this value with its own second key and its own index,
            // but each school's Seed comes from its slot in the list.
            uint pick = lay.Seed ^ FishSalt;
            // Reference basin size: a layout whose Basin equals it gets about 54 open schools, and
            // 90 open and shore schools together.
            float basin = FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole);
            int opens = OpenCount(lay);
            for (int k = 0; k < opens; k++)
            {
                uint roll = FinalAscentSummitScree.Mix(pick, (uint)k, 0u);
                banks.Add(School(lay, banks.Count, FishRole.Open, SpeciesOf(FinalAscentSummitScree.Roll(roll, 1)), roll));
            }
            // Shore schools fill the rest of a total that scales with the basin: at full size 90 -
            // 54 = 36, at half size round(45) - 27 = 18. A negative result adds none, and rooms
            // without islands or corals get none.
            int littles = Mathf.RoundToInt(90f * lay.Basin / basin) - opens;
            for (int its = 0; its < littles && lay.Islands.Count + lay.Corals.Count > 0; its++)
            {
                uint roll = FinalAscentSummitScree.Mix(pick, 0x5402u, (uint)its);
                banks.Add(School(lay, banks.Count, FishRole.Shore, SpeciesOf(FinalAscentSummitScree.Roll(roll, 1)), roll));
            }
            // Three rest schools, only when the layout has a rest spot.
            if (lay.Rest != null)
            {
                for (int its = 0; its < 3; its++)
                {
                    uint roll = FinalAscentSummitScree.Mix(pick, 0x5E57u, (uint)its);
                    banks.Add(School(lay, banks.Count, FishRole.Rest, SpeciesOf(FinalAscentSummitScree.Roll(roll, 1)), roll));
                }
            }
            // Both counts come from one roll value on channels 1 and 2, and the loop interleaves
            // them per index, species 5 first and species 6 second.
            uint side = FinalAscentSummitScree.Mix(pick, 0x0B16u, 0u);
            int left = BigCount(0.45f, lay.Percent, FinalAscentSummitScree.Roll(side, 1));
            int right = BigCount(0.45f, lay.Percent, FinalAscentSummitScree.Roll(side, 2));
            for (int its = 0; its < Mathf.Max(left, right); its++)
            {
                uint roll = FinalAscentSummitScree.Mix(pick, 0x0B16u, (uint)(its + 1));
                if (its < left) banks.Add(School(lay, banks.Count, FishRole.Single, 5, FinalAscentSummitScree.Mix(roll, 1u, 0u)));
                if (its < right) banks.Add(School(lay, banks.Count, FishRole.Single, 6, FinalAscentSummitScree.Mix(roll, 2u, 0u)));
            }
            // The statue's pair
            Vector2 at;
            // A fixed pair of species 3 at the statue; the count School rolled is overridden to
            // exactly two.
            if (StatueSpot(lay, out at))
            {
                FishSchool pair = School(lay, banks.Count, FishRole.Statue, 3, FinalAscentSummitScree.Mix(pick, 0x57A7u, 0u));
                pair.Count = 2;
                banks.Add(pair);
            }
            int puffers = PufferCount(lay);
            for (int k = 0; k < puffers; k++)
            {
                FishSchool puffer = School(lay, banks.Count, FishRole.Puffer, 7, FinalAscentSummitScree.Mix(pick, 0x9FF1u, (uint)k));
                // Rank lets Shape spread the puffers one per equal band along the basin.
                puffer.Rank = k;
                banks.Add(puffer);
            }
            // Every school gets a first home loop at reroll 0; the result is ignored here, and
            // FishCheck shapes it again with its own retries.
            foreach (FishSchool bank in banks) 
                Shape(lay, bank, 0);
            return banks;
        }
        // Expected count per hundred, stochastically rounded by a roll of its
        // own so the same room picks the same one.
        private static int BigCount(float per100, int percent, float roll)
        {
            // Example: per100 0.45 at percent 300 gives an expected 1.35, so the count is 1, or 2
            // when roll < 0.35.
            float expected = per100 * percent / 100f;
            int floor = Mathf.FloorToInt(expected);
            return floor + (roll < expected - floor ? 1 : 0);
        }
        internal static int OpenCount(Layout lay)
        {
            float basin = FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole);
            // Never below 1; a basin half the reference size gives round(27.000002) = 27.
            return Mathf.Max(1, Mathf.RoundToInt(54.000004f * lay.Basin / basin));
        }
        private static int SpeciesOf(float roll)
        {
            float total = 0f;
            for (int s = 0; s < FishKinds.Length; s++) total += FishKinds[s].Weight;
            // Weighted pick: scale the roll by the total weight and walk down the table until the
            // remainder goes negative. With weights 2, 0, 1 and roll 0.7, pick starts at 2.1,
            // drops to 0.1, stays there through the zero weight, and goes negative at index 2. A
            // zero weight is never chosen, and species 0 is returned when the remainder never goes
            // negative.
            float pick = roll * total;
            for (int s = 0; s < FishKinds.Length; s++)
            {
                pick -= FishKinds[s].Weight;
                if (pick < 0f && FishKinds[s].Weight > 0f) return s;
            }
            return 0;
        }
        private static FishSchool School(Layout lay, int slot, FishRole role, int species, uint roll)
        {
            FishKind kind = FishKinds[species];
            // Count is uniform over Least..Most inclusive; the Min stops a roll of exactly 1 from
            // landing one past Most. With Least 3 and Most 6, a roll of 0.99 gives floor(3.96) =
            // 3, so 6 fish.
            int extra = kind.Least + Mathf.Min(kind.Most - kind.Least,
                Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 2) * (kind.Most - kind.Least + 1)));
            // The school Seed depends on its slot alone, not on roll, so all later rolls for the
            // school (shape, visit, each fish) follow from its place in the list. Speed varies by
            // ±15% around the kind's speed.
            return new FishSchool
            {
                Slot = slot,
                Role = role,
                Species = species,
                Count = extra,
                Seed = FinalAscentSummitScree.Mix(lay.Seed ^ FishSalt, 0xF1u, (uint)slot),
                Spread = kind.Spread,
                Speed = kind.Speed * (0.85f + 0.30f * FinalAscentSummitScree.Roll(roll, 3)),
                Depth = Mathf.Lerp(kind.DepthLow, kind.DepthHigh, FinalAscentSummitScree.Roll(roll, 4)),
                Start = FinalAscentSummitScree.Roll(roll, 5),
            };
        }
        internal static void FishCheck(Layout lay, FishSchool bank)
        {
            // State 0 means unchecked. It is set to -1 before trying, so a school that fails every
            // retry stays at -1 and is not checked again, while 1 marks success.
            if (bank.State != 0) return;
            bank.State = -1;
            // Up to 16 attempts. Each reroll shrinks default and shore loops and turns shore rings
            // to another direction, until the loop and its three-probe band fit the terrain.
            for (int retry = 0; retry < 16; retry++)
            {
                if (!Shape(lay, bank, retry)) continue;
                // Five rows of 32 samples around the loop: row 0 for the home loop, rows 1 to 4
                // for the loop eased a quarter, half, three quarters and all the way toward the
                // visit ring.
                float[] ground = new float[5 * 32];
                if (HomeFits(lay, bank, ground))
                {
                    bank.Ground = ground;
                    bank.State = 1;
                    break;
                }
            }
            if (bank.State != 1) return;
            // Only open, shore and puffer schools may get a visit loop; a failed VisitOf clears
            // Visit, though it may already have written some rows of Ground.
            if (bank.Role == FishRole.Open || bank.Role == FishRole.Shore || bank.Role == FishRole.Puffer)
                 if (!VisitOf(lay, bank)) bank.Visit = null;

            // Without a visit, rows 1 to 4 copy the home row, overwriting whatever a failed
            // VisitOf left there, so GroundAt gives the home ground for any w.
            for (int r = 1; r < 5; r++)
                if (bank.Visit == null) Array.Copy(bank.Ground, 0, bank.Ground, r * 32, 32);
            bank.Length = LoopLength(bank);
            // Statue rings reach their radius plus 2; spline loops use ReachOf.
            bank.Reach = bank.Ring > 0f ? bank.Ring + 2f : ReachOf(bank);
            FishRolls(bank);
        }
        private static bool Shape(Layout lay, FishSchool bank, int reroll)
        {
            // Each reroll gets its own roll stream from the school seed, so attempt n always tries
            // the same candidate for a given seed.
            uint roll = FinalAscentSummitScree.Mix(bank.Seed, 0x5A9Eu, (uint)reroll);
            // Loops must stay on z between StarLeast and 10 units short of the basin end.
            float floor = StarLeast, end = lay.BasinEnd - 10f;
            float radius, cx, cz;
            switch (bank.Role)
            {
                case FishRole.Rest:
                {
                    if (lay.Rest == null) return false;
                    // Rest loops ring the rest spot 6 to 12 units past its reach; the centre
                    // jitters by up to ±reroll units per axis, so attempt 0 sits exactly on the
                    // spot.
                    radius = FinalAscentGrow.Round16(lay.Rest.Reach + Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(roll, 1)));
                    cx = FinalAscentGrow.Round16(lay.Rest.X + 2f * reroll * (FinalAscentSummitScree.Roll(roll, 2) - 0.5f));
                    cz = FinalAscentGrow.Round16(lay.Rest.Z + 2f * reroll * (FinalAscentSummitScree.Roll(roll, 3) - 0.5f));
                    break;
                }
                case FishRole.Statue:
                {
                    Vector2 at;
                    // The statue ring is fixed at radius 1.8 around the statue spot, with no home
                    // points, and only attempt 0 succeeds.
                    if (!StatueSpot(lay, out at) || reroll > 0) return false;
                    bank.CX = at.x; bank.CZ = at.y; bank.Ring = 1.8f; bank.Home = null; return true;
                }
                case FishRole.Shore:
                    if (!ShoreSpot(lay, bank, reroll, roll, out cx, out cz, out radius)) return false;
                    break;
                default:
                {
                    // Base radius 8 to 24, shrunk by FishLoopShrink per reroll; singles get 1.6
                    // times that and puffers 0.7.
                    radius = Mathf.Lerp(8f, 24f, FinalAscentSummitScree.Roll(roll, 1)) * (1f - FishLoopShrink * reroll);
                    if (bank.Role == FishRole.Single) radius *= 1.6f;
                    else if (bank.Role == FishRole.Puffer) radius *= 0.7f;
                    // Capped at half the usable z span less 1, and at 128; a loop smaller than 4
                    // fails the attempt.
                    radius = FinalAscentGrow.Round16(Mathf.Min(new[] { radius, 0.5f * (end - floor) - 1f, 128f }));
                    if (radius < 4f) return false;
                    int openTotal = OpenCount(lay);
                    // Puffers by rank and open schools by slot each take one equal band along the
                    // basin, with a random offset inside it: slot 10 of 54 with roll 0.5 sits at
                    // 10.5/54 ≈ 0.194. Other schools get a plain random fraction.
                    float along = bank.Role == FishRole.Puffer
                        ? (bank.Rank + FinalAscentSummitScree.Roll(roll, 2)) / PufferCount(lay)
                        : bank.Role == FishRole.Open && bank.Slot < openTotal
                            ? (bank.Slot + FinalAscentSummitScree.Roll(roll, 2)) / openTotal
                            : FinalAscentSummitScree.Roll(roll, 2);
                    cz = FinalAscentGrow.Round16(CanyonSkipInside(lay, floor + radius, end - radius, radius + 6f, along));
                    // Across the room, the whole radius stays inside ±FishHalf.
                    cx = FinalAscentGrow.Round16(Mathf.Lerp(-FishHalf + radius, FishHalf - radius, FinalAscentSummitScree.Roll(roll, 3)));
                    break;
                }
            }
            // A coin roll picks which axis keeps the full radius; the other shrinks to 60–100%.
            // Tilt shears x by up to ±0.25 of z, and rest loops are never sheared.
            float shrink = Mathf.Lerp(0.6f, 1f, FinalAscentSummitScree.Roll(roll, 4));
            bool widened = FinalAscentSummitScree.Roll(roll, 5) < 0.5f;
            float hx = widened ? radius : radius * shrink;
            float hz = widened ? radius * shrink : radius;
            float tilt = bank.Role == FishRole.Rest ? 0f : 0.5f * (FinalAscentSummitScree.Roll(roll, 6) - 0.5f);
            float[] home = new float[16];
            // Eight control points, each scaled by 0.8 to 1.2 (exactly 1 for rest loops) and
            // snapped with Round16; LoopAt runs a closed spline through them.
            for (int q = 0; q < 8; q++)
            {
                float wander = bank.Role == FishRole.Rest ? 1f : 0.8f + 0.4f * FinalAscentSummitScree.Roll(roll, 10 + q);
                float dx = CornerX[q] * wander, dz = CornerZ[q] * wander;
                home[2 * q] = FinalAscentGrow.Round16(cx + hx * dx + tilt * hz * dz);
                home[2 * q + 1] = FinalAscentGrow.Round16(cz + hz * dz);
            }
            bank.CX = cx;
            bank.CZ = cz;
            bank.Home = home;
            // Ring 0 marks a spline loop; only statue schools use a ring.
            bank.Ring = 0f;
            return true;
        }
        // A ring beside an island or a coral, out past its own reach.
        private static bool ShoreSpot(Layout lay, FishSchool bank, int reroll, uint roll, out float cx, out float cz, out float radius)
        {
            // The salt changes every four rerolls, so attempts 0–3 stay on the same island or
            // coral and later groups may pick another.
            uint salt = FinalAscentSummitScree.Mix(bank.Seed, 0xA4C0u, (uint)(reroll / 4));
            float onx, onz, reach;
            // An island is picked about two times in three when both kinds exist, and always when
            // there are no corals.
            if (lay.Corals.Count == 0 || (lay.Islands.Count > 0 && FinalAscentSummitScree.Roll(salt, 1) < 0.67f))
            {
                // The Min keeps a roll of exactly 1 from indexing past the list.
                Island island = lay.Islands[Mathf.Min(lay.Islands.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(salt, 2) * lay.Islands.Count))];
                onx = island.X; onz = island.Z; reach = island.Reach;
            }
            else
            {
                FloorSpot spot = lay.Corals[Mathf.Min(lay.Corals.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(salt, 2) * lay.Corals.Count))];
                onx = spot.X; onz = spot.Z; reach = spot.R + 0.5f;
            }
            radius = Mathf.Lerp(6f, 13f, FinalAscentSummitScree.Roll(roll, 1)) * (1f - FishLoopShrink * reroll);
            radius = FinalAscentGrow.Round16(Mathf.Max(radius, 4f));
            FishKind kind = bank.Kind;
            // Distance from the feature to the ring centre: its reach plus 1.2 times the ring
            // radius, the school's spread and half size, and a 4.5 margin.
            float stand = reach + 1.2f * radius + kind.Spread + kind.Half + 3f + 1.5f;
            // One of sixteen directions; each reroll steps 5 around, so a start of 3 gives 3, 8,
            // 13, then 2.
            int which = (Mathf.FloorToInt(FinalAscentSummitScree.Roll(salt, 3) * 16f) + 5 * reroll) & 15;
            cx = FinalAscentGrow.Round16(onx + DirX[which] * stand);
            cz = FinalAscentGrow.Round16(onz + DirZ[which] * stand);
            // Succeeds only if the ring's bounding square fits inside ±FishHalf across and inside
            // the z range Shape uses.
            return Mathf.Abs(cx) + radius <= FishHalf && cz - radius >= StarLeast && cz + radius <= lay.BasinEnd - 10f;
        }
        private static bool HomeFits(Layout lay, FishSchool bank, float[] ground)
        {
            FishKind kind = bank.Kind;
            float floor = StarLeast, end = lay.BasinEnd - 10f;
            // Half-width of the swept band: spread plus the kind's half size, with a margin of 3
            // for schools of four or more and 0.5 otherwise.
            float across = bank.Spread + kind.Half + (bank.Count >= 4 ? 3f : 0.5f);
            // Statue schools skip the height, blocking and collider checks and keep only the
            // bounds check.
            bool rec = bank.Role == FishRole.Statue;
            float enclosed = float.NegativeInfinity;
            for (int seg = 0; seg < 32; seg++)
            {
                float x, z, tx, tz;
                // Sample 32 points of the home loop (w 0), probing the centre line and both edges
                // of the band.
                PathAt(bank, 0f, seg / 32f, out x, out z, out tx, out tz);
                float nx, nz;
                Across(tx, tz, out nx, out nz);
                float skin = float.NegativeInfinity;
                for (int pane = -1; pane <= 1; pane++)
                {
                    float sx = x + nx * across * pane, sz = z + nz * across * pane;
                    if (Mathf.Abs(sx) > FishHalf || sz < floor || sz > end) return false;
                    float top = Mathf.Max(Height(lay, sx, sz), FloorDecorTop(lay, sx, sz));
                    if (!rec && (top > FishOpenMax || FishBlocked(lay, sx, sz))) return false;
                    skin = Mathf.Max(skin, top);
                }
                // Each ground sample is the highest of the three probes plus 0.25.
                ground[seg] = skin + 0.25f;
                enclosed = Mathf.Max(enclosed, ground[seg]);
                // Any collider within the band, from 0.6 above that ground up to height 6.3,
                // rejects the loop.
                if (!rec && SolidIn(x, z, ground[seg] + 0.6f, 6.3f, across)) return false;
            }
            // The 1.05 matches the 0.6 floor gap and 0.45 surface gap FishAt keeps, so TopMin
            // above the highest ground must leave both gaps plus the body.
            return TopMin - enclosed >= 1.05f + kind.Body;
        }
        internal static bool SolidIn(float x, float z, float lo, float hi, float r)
        {
            // Coordinates are local to SolidOrigin; with no origin, or an empty height range,
            // nothing counts as solid.
            if (!SolidOrigin.HasValue || hi <= lo) return false;
            // Box from lo to hi in height and ±r around the point, tested against terrainMapMask
            // with triggers ignored.
            return Physics.CheckBox(SolidOrigin.Value + new Vector3(x, 0.5f * (lo + hi), z),
                new Vector3(r, 0.5f * (hi - lo), r), Quaternion.identity,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }
        private static bool FishBlocked(Layout lay, float x, float z)
        {
            // A probe is blocked within 6 of a canyon, within 6 + 6 × scale of any piece, or
            // within 7 of the statue (49 is 7 squared).
            if (InCanyon(lay, x, z, 6f)) return true;
            foreach (Piece piece in lay.Pieces)
            {
                float dx = x - piece.X, dz = z - piece.Z;
                float keep = 6f + 6f * piece.Scale;
                if (dx * dx + dz * dz < keep * keep) return true;
            }
            Vector2 at;
            if (StatueSpot(lay, out at))
            {
                float dx = x - at.x, dz = z - at.y;
                if (dx * dx + dz * dz < 49f) return true;
            }
            return false;
        }
        private static bool VisitOf(Layout lay, FishSchool bank)
        {
            // Half of schools, chosen by their seed, never get a visit.
            if (FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(bank.Seed, 0x7151u, 0u), 1) >= 0.5f) return false;
            // Takes the nearest island whose centre is within 40 of the school centre (1600 is 40
            // squared), skipping refuges and islands whose Top is above 12.
            int pick = -1; float near = 1600f;
            for (int q = 0; q < lay.Islands.Count; q++)
            {
                Island island = lay.Islands[q];
                if (island.Refuge || island.Top - 0.5f > 11.5f) continue;
                float dx = island.X - bank.CX, dz = island.Z - bank.CZ, dist = dx * dx + dz * dz;
                if (dist < near) { near = dist; pick = q; }
            }
            if (pick < 0) return false;
            Island use = lay.Islands[pick];
            // Visit ring: half the island's radius, at least 4, with eight unjittered points
            // around the island's centre.
            float radius = FinalAscentGrow.Round16(Mathf.Max(4f, 0.5f * use.Radius));
            float[] visit = new float[16];
            for (int q = 0; q < 8; q++)
            {
                visit[2 * q] = FinalAscentGrow.Round16(use.X + radius * CornerX[q]);
                visit[2 * q + 1] = FinalAscentGrow.Round16(use.Z + radius * CornerZ[q]);
            }
            FishKind kind = bank.Kind;
            float floor = StarLeast, end = lay.BasinEnd - 10f;
            // Same band as HomeFits with the small 0.5 margin, but only terrain Height is sampled
            // here.
            float across = bank.Spread + kind.Half + 0.5f;
            float visitFloor = float.NegativeInfinity;
            // Fills rows 1 to 4 of Ground for w = 0.25, 0.5, 0.75 and 1. Any probe out of bounds
            // or blocked, or any collider from 0.6 above the ground up to 12.55, abandons the
            // visit.
            for (int seg = 1; seg < 5; seg++)
            {
                float w = seg / 4f;
                for (int u = 0; u < 32; u++)
                {
                    float x, z, tx, tz;
                    LoopAt(bank, visit, w, u / 32f, out x, out z, out tx, out tz);
                    float nx, nz;
                    Across(tx, tz, out nx, out nz);
                    float skin = float.NegativeInfinity;
                    for (int pane = -1; pane <= 1; pane++)
                    {
                        float sx = x + nx * across * pane, sz = z + nz * across * pane;
                        if (Mathf.Abs(sx) > FishHalf || sz < floor || sz > end || FishBlocked(lay, sx, sz))
                            return false;
                        skin = Mathf.Max(skin, Height(lay, sx, sz));
                    }
                    bank.Ground[seg * 32 + u] = skin + 0.25f;
                    visitFloor = Mathf.Max(visitFloor, skin + 0.25f);
                    if (SolidIn(x, z, skin + 0.25f + 0.6f, 12.55f, across)) return false;
                }
            }
            // VisitNeed is the level where FishVisit starts: the highest visit ground plus both
            // gaps, the body and 0.5. The visit is refused when full weight, reached 3 above that,
            // would need a level over 13.
            float need = visitFloor + 0.6f + 0.45f + kind.Body + 0.5f;
            if (need + 3f > 13f) return false;
            bank.Visit = visit;
            bank.VisitNeed = need;
            return true;
        }
        private static void FishRolls(FishSchool bank)
        {
            int n = bank.Count;
            bank.Along = new float[n]; bank.Side = new float[n]; bank.Lift = new float[n];
            bank.Size = new float[n]; bank.Stray = new float[n]; bank.Phase = new float[n];
            for (int k = 0; k < n; k++)
            {
                uint roll = FinalAscentSummitScree.Mix(bank.Seed, 0x5157u, (uint)k);
                // A point in the square [-1,1]², pulled onto the unit circle when outside it, so
                // offsets fill a disc with extra weight on its rim.
                float ax = 2f * FinalAscentSummitScree.Roll(roll, 1) - 1f;
                float bz = 2f * FinalAscentSummitScree.Roll(roll, 2) - 1f;
                float q = ax * ax + bz * bz;
                if (q > 1f) { float m = Mathf.Sqrt(q); ax /= m; bz /= m; }
                bank.Along[k] = bank.Role == FishRole.Statue ? k * 0.7f : ax * bank.Spread * 1.4f;
                bank.Side[k] = bank.Role == FishRole.Statue ? 0f : bz * bank.Spread;
                bank.Lift[k] = FinalAscentSummitScree.Roll(roll, 3) - 0.5f;
                bank.Size[k] = 0.85f + 0.30f * FinalAscentSummitScree.Roll(roll, 4);
                // Only schools of four or more have strays: about 15% of fish, each with a stray
                // cycle of 25 to 45 seconds.
                bank.Stray[k] = n >= 4 && FinalAscentSummitScree.Roll(roll, 5) < 0.15f
                    ? 25f + 20f * FinalAscentSummitScree.Roll(roll, 6) : 0f;
                bank.Phase[k] = 6.2831855f * FinalAscentSummitScree.Roll(roll, 7);
            }
        }
        private static float LoopLength(FishSchool bank)
        {
            // A ring's length is its circumference. Otherwise the home loop is summed as 32
            // chords, and the last chord returns to the start point.
            if (bank.Ring > 0f) return 6.2831855f * bank.Ring;
            float total = 0f;
            float ox, oz, t0, t1;
            LoopAt(bank, null, 0f, 0f, out ox, out oz, out t0, out t1);
            for (int q = 1; q <= 32; q++)
            {
                float x, z;
                LoopAt(bank, null, 0f, (q % 32) / 32f, out x, out z, out t1, out t0);
                float dx = x - ox, dz = z - oz;
                total += Mathf.Sqrt(dx * dx + dz * dz);
                ox = x; oz = z;
            }
            // At least 1, since FishAt divides by it.
            return Mathf.Max(total, 1f);
        }
        private static float ReachOf(FishSchool bank)
        {
            float far = 0f;
            for (int q = 0; q < 8; q++)
            {
                // Farthest control point of the home and visit loops from the centre; margins for
                // spread, half size and 3 are added after, plus 3.5 for puffers.
                far = Mathf.Max(far, Dist(bank.Home[2 * q] - bank.CX, bank.Home[2 * q + 1] - bank.CZ));
                if (bank.Visit != null)
                    far = Mathf.Max(far, Dist(bank.Visit[2 * q] - bank.CX, bank.Visit[2 * q + 1] - bank.CZ));
            }
            return far + bank.Spread + 3f + bank.Kind.Half + (bank.Role == FishRole.Puffer ? 3.5f : 0f);
        }
        private static float Dist(float x, float z) { return Mathf.Sqrt(x * x + z * z); }
        // The loop's own path: the home ring, eased toward the visit ring by w,
        // with the tangent to face along it.
        private static void LoopAt(FishSchool bank, float[] visit, float w, float u, out float x, out float z, out float tx, out float tz)
        {
            // Closed uniform Catmull-Rom spline over the eight points: segment i = floor(8u) with
            // local f, weighting four neighbours. u = 0.3 gives t 2.4, segment 2 and f 0.4, using
            // points 1 to 4; at f = 0 the weights are 0, 1, 0, 0, so the curve passes through
            // point i.
            float t = u * 8f;
            int i = Mathf.FloorToInt(t);
            float f = t - i, f2 = f * f, f3 = f2 * f;
            // Wraps any u outside [0,1) back onto the loop.
            i = ((i % 8) + 8) % 8;
            x = 0f; z = 0f; tx = 0f; tz = 0f;
            for (int q = -1; q <= 2; q++)
            {
                int k = (i + q + 8) % 8;
                float x0 = bank.Home[2 * k], z0 = bank.Home[2 * k + 1];
                // Each point moves toward its visit counterpart by w before it is weighted.
                if (visit != null && w > 0f)
                {
                    x0 += (visit[2 * k] - x0) * w;
                    z0 += (visit[2 * k + 1] - z0) * w;
                }
                float coef, d;
                switch (q)
                {
                    // d is each weight's derivative in f, so the tangent is per segment and not
                    // unit length.
                    case -1: coef = 0.5f * (-f3 + 2f * f2 - f); d = 0.5f * (-3f * f2 + 4f * f - 1f); break;
                    case 0: coef = 0.5f * (3f * f3 - 5f * f2 + 2f); d = 0.5f * (9f * f2 - 10f * f); break;
                    case 1: coef = 0.5f * (-3f * f3 + 4f * f2 + f); d = 0.5f * (-9f * f2 + 8f * f + 1f); break;
                    default: coef = 0.5f * (f3 - f2); d = 0.5f * (3f * f2 - 2f * f); break;
                }
                x += x0 * coef; z += z0 * coef;
                tx += x0 * d; tz += z0 * d;
            }
        }
        private static void Across(float tx, float tz, out float nx, out float nz)
        {
            // Unit normal: the tangent turned a quarter turn in the x-z plane; a near-zero tangent
            // falls back to +x.
            float len = Mathf.Sqrt(tx * tx + tz * tz);
            if (len < 1e-5f) { nx = 1f; nz = 0f; return; }
            nx = -tz / len; nz = tx / len;
        }
        private static void PathAt(FishSchool bank, float w, float u, out float x, out float z, out float tx, out float tz)
        {
            // Statue rings follow an exact circle with a unit tangent, and w has no effect.
            if (bank.Ring > 0f)
            {
                double seg = Math.PI * 2.0 * u;
                float cos = (float)Math.Cos(seg), sin = (float)Math.Sin(seg);
                x = bank.CX + bank.Ring * cos; z = bank.CZ + bank.Ring * sin;
                tx = -sin; tz = cos;
                return;
            }
            // Spline schools pass their visit points, if any, eased by w.
            LoopAt(bank, bank.Visit, w, u, out x, out z, out tx, out tz);
        }
        private static float GroundAt(FishSchool bank, float w, float u)
        {
            // Bilinear read of the 5×32 Ground table: along u between neighbouring samples (31
            // wraps to 0) and across w between rows. w 0.6 gives wf 2.4, so rows 2 and 3 at 0.4; w
            // 1 clamps p to 3 with c 1, which reads row 4.
            float t = u * 32f;
            int i = Mathf.FloorToInt(t);
            float f = t - i;
            int a = ((i % 32) + 32) % 32, b = (a + 1) % 32;
            float wf = Mathf.Clamp01(w) * 4f;
            int p = Mathf.Min(Mathf.FloorToInt(wf), 3);
            float c = wf - p;
            float g0 = Mathf.Lerp(bank.Ground[p * 32 + a], bank.Ground[p * 32 + b], f);
            float g1 = Mathf.Lerp(bank.Ground[(p + 1) * 32 + a], bank.Ground[(p + 1) * 32 + b], f);
            return Mathf.Lerp(g0, g1, c);
        }
        internal static float FishVisit(FishSchool bank, float level, float window)
        {
            if (bank.Visit == null) return 0f;
            // Weight 0 until level reaches VisitNeed, rising to 1 over the next 3 units, and never
            // above window: need 8 and level 9.5 give 0.5, or 0.3 with window 0.3.
            return Mathf.Min(window, Mathf.Clamp01((level - bank.VisitNeed) / 3f));
        }
        internal static void FishAt(FishSchool bank, int k, double t, float level, float w, bool frozen,
            out Vector3 pos, out Vector3 fwd, out float size, out float phase)
        {
            FishKind kind = bank.Kind;
            // Loop fraction: Start plus distance travelled over loop length. Length is the home
            // loop's, so pace along a visit loop may differ.
            double along = bank.Start + t * bank.Speed / bank.Length;
            float side = bank.Side[k], rise = bank.Along[k];
            double rock = t + bank.Phase[k];
            // Slow sways of ±0.25 sideways and ±0.3 along the path, offset for each fish by its
            // phase.
            side += 0.25f * (float)Math.Sin(rock * 0.9);
            rise += 0.3f * (float)Math.Sin(rock * 0.6 + 1.3);
            if (bank.Stray[k] > 0f)
            {
                // Strays run a cycle of Stray[k] seconds, and 0.159 ≈ 1/2π turns the phase into a
                // cycle offset. During the bump, even fish swing 3 to one side and odd fish to the
                // other, and both drop 1.5 back.
                double roam = t / bank.Stray[k] + bank.Phase[k] * 0.159;
                float dip = Bump((float)(roam - Math.Floor(roam)));
                side += (k % 2 == 0 ? 1f : -1f) * 3f * dip;
                rise -= 1.5f * dip;
            }
            // The along-path offset in units becomes a loop fraction through Length.
            double reach = along + rise / bank.Length;
            float s = (float)(reach - Math.Floor(reach));
            float px, pz, tx, tz;
            PathAt(bank, w, s, out px, out pz, out tx, out tz);
            float nx, nz;
            Across(tx, tz, out nx, out nz);
            float x = px + nx * side, z = pz + nz * side;
            float ground = GroundAt(bank, w, s);
            // Swimming room: water height above ground less the 0.6 floor gap, the 0.45 surface
            // gap and the body; statue fish use at most 1.6 of it.
            float top = level - ground - 0.6f - 0.45f - kind.Body;
            if (bank.Role == FishRole.Statue) top = Mathf.Min(top, 1.6f);
            float depth = Mathf.Clamp01(bank.Depth + 0.30f * bank.Lift[k] + 0.10f * (float)Math.Sin(rock * 0.37));
            // y = ground + 0.6 + depth × room. It is then capped below the surface (0.8 when
            // frozen, else 0.45, plus half the body), and the floor bound comes last, so it wins
            // in shallow water.
            float y = ground + 0.6f + depth * Mathf.Max(top, 0f);
            y = Mathf.Min(y, level - (frozen ? 0.8f : 0.45f) - 0.5f * kind.Body);
            y = Mathf.Max(y, ground + 0.6f);
            pos = new Vector3(x, y, z);
            float nod = 0.12f * (float)Math.Sin(rock * 1.1);
            float tlen = Mathf.Sqrt(tx * tx + tz * tz);
            // Heading: unit tangent nudged by up to ±0.12 along the normal and flattened to
            // horizontal; a degenerate tangent faces +z.
            fwd = tlen > 1e-5f ? new Vector3(tx / tlen + nx * nod, 0f, tz / tlen + nz * nod).normalized : Vector3.forward;
            // Fish shrink in shallows: with body 0.6 and water 0.7 above ground, size is 0.5 /
            // 1.0, so half; at 0.2 or less it is zero.
            size = bank.Size[k] * Mathf.Clamp01((level - ground - 0.2f) / (kind.Body + 0.4f));
            // Tail beat counted in cycles from the kind's rate plus the fish's phase; only the
            // fraction is kept and returned in radians.
            double beat = t * FinalAscentSeaLife.RateOf(kind.Look) / (Math.PI * 2.0) + bank.Phase[k] * 0.159;
            phase = 6.2831855f * (float)(beat - Math.Floor(beat));
        }
        private static float Bump(float f)
        {
            // Stray pulse over the first 0.3 of a cycle: a smooth rise over 0–0.1, a hold at 1,
            // and a smooth fall over 0.2–0.3, so f 0.15 gives 1.
            if (f >= 0.30f) return 0f;
            float rise = FinalAscentExitLip.Smooth(Mathf.Clamp01(f / 0.10f));
            float fall = 1f - FinalAscentExitLip.Smooth(Mathf.Clamp01((f - 0.20f) / 0.10f));
            return Mathf.Min(rise, fall);
        }
        internal static bool StatueSpot(Layout lay, out Vector2 at)
        {
            // A statue counts only when the layout exists and its z, stored in y, is at or beyond
            // BasinFrom.
            at = lay != null ? lay.Statue : Vector2.zero;
            return lay != null && at.y >= BasinFrom;
        }
    }
}
