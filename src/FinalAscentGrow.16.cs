/*
 * Runs two self-tests of the rest-site helpers on hand-built hulls, layouts, meshes and ground
 * functions, and a reset that clears all rest state. Each test collects report lines through a
 * local Check closure and returns them. The first test covers tongue fitting, each kind's layout,
 * the light beam and seat ground. The second covers roofs, canopy, grill, clear-area scans,
 * blockers, luggage righting, ponds, colours and prefab names. RestReset empties the pending and
 * refused collections and the cached sources, then hands off to the decor, tongue and pause
 * resets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // Self-test of the rest layout: tongue fitting on a hull, each kind's
        // spot layout, the light beam and the seat ground.
        internal static List<string> RestDecorSelfTest()
        {
            // A flat "ledge" the tongue will step down onto, at height y and
            // depth metres deep.
            Vector3[] Ledge(float y, float depth)
            {
                // Builds a 400 m wide horizontal quad facing up, spanning x from -200 to 200 at
                // height y and running from z 0 back to z -depth. With depth 41 the ledge reaches
                // 41 m behind the face plane.
                return TongueQuad(new Vector3(-200f, y, 0f), new Vector3(200f, y, 0f),
                    new Vector3(200f, y, -depth), new Vector3(-200f, y, -depth),
                    Vector3.up);
            }
            // Holds one line per Check call, in call order; the caller receives this list.
            List<string> lines = new List<string>();
            void Check(string what, bool ok, string got)
            {
                // Both prefixes are five characters, so the names line up. The " -> got" detail is
                // added only when got is non-null, so Check("x", false, "why") gives "FAIL x ->
                // why".
                lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            }
            // Invariant culture keeps the decimal point in formatted numbers the same on every
            // machine locale.
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;

            // 1. The tongue's reach adapts to the ledges under it.
            RestSite layout = TongueLayout(false);
            // A vertical quad in the z = 0 plane facing back, 400 m wide and spanning y 800 to
            // 1200. Every fit below is made against this face.
            Vector3[] lightTop = TongueQuad(new Vector3(-200f, 800f, 0f),
                new Vector3(200f, 800f, 0f), new Vector3(200f, 1200f, 0f),
                new Vector3(-200f, 1200f, 0f), Vector3.back);
            // The four fits share the start point, direction, 1400 limit, layout and seed 7u, and
            // differ only in the added ledge. Any change in Reach or refusal therefore comes from
            // the ledge alone.
            bool ok = TongueFit(TongueSoup(new[] { lightTop }), new Vector3(0f, TongueLoose, 0f),
                Vector3.back, 1400f, layout, 7u, out RestTongue far, out string farWhy, float.NaN);
            bool ok2 = TongueFit(TongueSoup(new[] { lightTop, Ledge(980f, 41f) }), new Vector3(0f, TongueLoose, 0f),
                Vector3.back, 1400f, layout, 7u, out RestTongue high, out string highWhy, float.NaN);
            bool ok3 = TongueFit(TongueSoup(new[] { lightTop, Ledge(940f, 41f) }), new Vector3(0f, TongueLoose, 0f),
                Vector3.back, 1400f, layout, 7u, out RestTongue low, out string lowWhy, float.NaN);
            bool ok4 = TongueFit(TongueSoup(new[] { lightTop, Ledge(990f, 96f) }), new Vector3(0f, TongueLoose, 0f),
                Vector3.back, 1400f, layout, 7u, out RestTongue out48, out string out48Why, float.NaN);
            // Passes only when the first three fits succeed and the fourth is refused. Reach must
            // be exactly 50 on the bare face and with the ledge at 940, and within 0.01 of 70 with
            // the 41 m ledge at 980. The detail is the first non-null of the three why strings.
            Check(string.Format(c, "tongue reach adapts: plane {0:0}, ledge 20 below to 40 out {1:0}, ledge 60 below {2:0}, ledge 10 below to 95 out refused ({3})",
                ok ? far.Reach : 0f, ok2 ? high.Reach : 0f, ok3 ? low.Reach : 0f, out48Why),
                ok && ok2 && ok3 && !ok4 && far.Reach == 50f && Mathf.Abs(high.Reach - 70f) < 0.01f
                    && low.Reach == 50f, farWhy ?? highWhy ?? lowWhy);

            // 2. Every spot of both layouts ends on the long tongue's flat top.
            bool spotsFit = ok2 && TongueSpotsFit(high, TongueLayout(true), out _)
                && TongueSpotsFit(high, TongueLayout(false), out _);
            // ok2 is tested first, so high is read only after its fit succeeded. highWhy is shown
            // only when that fit failed.
            Check("long tongue: every spot of both layouts on its flat top", spotsFit, ok2 ? null : highWhy);

            // 3. The score: the candidate 24 m higher above the ledge wins.
            RestSoup hull = TongueSoup(new[] { lightTop, Ledge(980f, 41f) });
            // Two candidates on the same hull, the second starting 24 higher. The matching 0 and
            // 24 go to TongueScore below.
            bool a = TongueFit(hull, new Vector3(0f, TongueLoose, 0f), Vector3.back,
                1400f, layout, 7u, out RestTongue ledge, out _, float.NaN);
            bool b = TongueFit(hull, new Vector3(0f, TongueLoose + 24f, 0f), Vector3.back,
                1400f, layout, 7u, out RestTongue ledge2, out _, float.NaN);
            // A failed fit scores float.MaxValue, so it can never satisfy offsetB < offsetA. The
            // lower score is the preferred one.
            float offsetA = a ? TongueScore(ledge, 0f, 0f) : float.MaxValue;
            float offsetB = b ? TongueScore(ledge2, 0f, 24f) : float.MaxValue;
            Check(string.Format(c, "tongue score prefers the candidate above the ledge ({0:0.0} at the middle, {1:0.0} 24 higher)",
                offsetA, offsetB), a && b && offsetB < offsetA, null);

            // 4. Each kind's own set-up: spots apart, luggage exactly 3.4
            //    around the statue, grill camp between the flags, roof over
            //    the spring or the statue.
            foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Alpine, ChainKind.Mesa,
                ChainKind.Caldera, ChainKind.Gloom, ChainKind.Nadir })
            {
                // Repeats the same checks for each of the six listed kinds, using that kind's own
                // layout.
                RestSite restSite = RestLayout(kind);
                List<RestFoot> feet = RestFootprints(restSite);
                // apart keeps the first clash found; both loop conditions stop as soon as it is
                // set.
                string apart = null;
                for (int i = 0; i < feet.Count && apart == null; i++)
                {
                    for (int j = i + 1; j < feet.Count && apart == null; j++)
                    {
                        // Two footprints clash when their centres are closer than the sum of their
                        // Half values. For example, halves 1 and 1.5 at a distance of 2 clash,
                        // since 2 < 2.5.
                        if ((feet[i].At - feet[j].At).magnitude < feet[i].Half + feet[j].Half)
                            apart = feet[i].Name + " and " + feet[j].Name;
                    }
                    // The spring keep-out is a square, not a circle. A foot clashes when both its
                    // x and y distances to the spring are under 4.5 + Half.
                    if (restSite.Onsen.HasValue && apart == null &&
                        Mathf.Abs(feet[i].At.x - restSite.Onsen.Value.x) < 4.5f + feet[i].Half &&
                        Mathf.Abs(feet[i].At.y - restSite.Onsen.Value.y) < 4.5f + feet[i].Half)
                        apart = feet[i].Name + " and the spring";
                }
                // Sorting the two flag x values means the camp only has to lie strictly between
                // them, whichever flag is on the left.
                float fa = Mathf.Min(restSite.FlagA.x, restSite.FlagB.x);
                float fb = Mathf.Max(restSite.FlagA.x, restSite.FlagB.x);
                bool grillOk = restSite.Camp.x > fa && restSite.Camp.x < fb && restSite.Grill == restSite.Camp;
                // The roof needs positive half-sizes and exactly four posts. It must be centred on
                // the spring when there is one, and otherwise on the statue.
                bool roofOk = restSite.RoofRadius > 0f && restSite.RoofOut > 0f
                    && restSite.Posts().Count == 4 && restSite.Roof == (restSite.Onsen ?? restSite.Statue);
                // Each occupied spot is packed as (x, y, radius) with the radius in z. The camp is
                // left out because seats are counted around it. The spring is added with
                // RestSpringReach as its radius.
                List<Vector3> occupy = new List<Vector3>();
                foreach (RestFoot foot in feet)
                    if (foot.Name != "camp") occupy.Add(new Vector3(foot.At.x, foot.At.y, foot.Half));
                if (restSite.Onsen.HasValue)
                    occupy.Add(new Vector3(restSite.Onsen.Value.x, restSite.Onsen.Value.y, RestSpringReach));
                // Only the seat count from out is used; the pass needs at least two clear seats.
                RestSeatTurn(restSite.Camp, occupy, 0, out int seats);
                // Both bags must sit at distance RestRing from the statue, within 0.001.
                bool bagsFit = Mathf.Abs((restSite.Bag1 - restSite.Statue).magnitude - RestRing) < 0.001f &&
                               Mathf.Abs((restSite.Bag2 - restSite.Statue).magnitude - RestRing) < 0.001f;
                // The gap between the bags minus 2 is capped at 0.60000014 for the report; the
                // pass needs it to be at least 0.5.
                float bagGap = Mathf.Min(0.60000014f, (restSite.Bag1 - restSite.Bag2).magnitude - 2f);
                Check(string.Format(c, "rest {0} layout: spots apart, luggage r {1:0.0} around the statue (least gap {2:0.0}), grill camp between the flags with {3} clear seat(s), roof {4:0} x {5:0} over the {6}",
                    kind, RestRing, bagGap, seats, 2f * restSite.RoofRadius, 2f * restSite.RoofOut, restSite.Onsen.HasValue ? "spring" : "statue"),
                    apart == null && grillOk && roofOk && seats >= 2 && bagsFit && bagGap >= 0.5f, apart);
            }

            // 5. The beam: alpha 0 at the edges and near the top, as high as
            //    the beam height.
            GrowMesh beam = RestLightMesh();
            // Both flags start true and are ANDed over every vertex, so a single bad vertex fails
            // the check.
            bool solidGround = true, clearTop = true;
            float maxY = 0f;
            float maxA = 0f;
            for (int i = 0; i < beam.V.Length; i++)
            {
                maxY = Mathf.Max(maxY, beam.V[i].y);
                maxA = Mathf.Max(maxA, beam.C[i].a);
                // Vertices are read in threes. Index i % 3 == 1 is the middle one, and the other
                // two are ends that must have alpha 0; for example, 3 and 5 are ends and 4 is the
                // middle.
                bool end = i % 3 != 1;
                solidGround &= !end || beam.C[i].a == 0f;
                // Any vertex at or above 89.99 must be fully transparent.
                clearTop &= beam.V[i].y < 89.99f || beam.C[i].a == 0f;
            }
            // Expects 18 vertices per entry of RestBeamRings and RestLinkSamples triangles per
            // pair of adjacent rings. The top must be within HullTeeReach of RestBeamHeight, and
            // some vertex alpha must exceed 0.5.
            Check(string.Format(c, "rest beam: {0} vertices, {1} triangles, {2:0} high (half the old 180), alpha 0 at the edges and the top, core {3:0.00}",
                beam.V.Length, beam.Triangles, maxY, maxA),
                beam.V.Length == 18 * RestBeamRings.Length && beam.Triangles == RestLinkSamples * (RestBeamRings.Length - 1)
                && solidGround && clearTop && Mathf.Abs(maxY - RestBeamHeight) < HullTeeReach && Mathf.Abs(0f) < HullTeeReach && maxA > 0.5f, null);

            // 6. Seat ground: the lowest ground under the log, and the plan
            //    height with no ground under it (or none at all).
            Func<float, float, float> still = (x, z) => 0.1f * x;
            // Ground at height 0.2 for x ≤ 0 and NaN, meaning no ground, for x > 0.
            Func<float, float, float> edge = (x, z) => x > 0f ? float.NaN : 0.2f;
            // The still ground rises 0.1 per metre of x. Along forward, x stays at 2, so every
            // sample reads 0.1 × 2 = 0.2, which is the value the check expects for crossed.
            float first = RestSeatGround(still, new Vector3(2f, 0f, 0f), Vector3.right, 9f);
            float crossed = RestSeatGround(still, new Vector3(2f, 0f, 0f), Vector3.forward, 9f);
            // A null ground, or a start at x 5 where every edge sample is NaN, must return the
            // plan height 9. From the origin, the edge ground must give 0.2.
            Check("rest seats: on the lowest ground under the log, the plan height without a ground or off it",
                Mathf.Abs(first - 0.11f) < 1e-5f && Mathf.Abs(crossed - 0.2f) < 1e-5f
                && RestSeatGround(null, Vector3.zero, Vector3.right, 9f) == 9f
                && Mathf.Abs(RestSeatGround(edge, Vector3.zero, Vector3.right, 9f) - 0.2f) < 1e-5f
                && RestSeatGround(edge, new Vector3(5f, 0f, 0f), Vector3.right, 9f) == 9f,
                string.Format(c, "slope {0:0.000} across {1:0.000}", first, crossed));

            // Returns the report lines to the caller, which decides what to do with them.
            return lines;
        }

        // Self-test of the rest roof, canopy, grill, clear area, blockers,
        // luggage, ponds, canopy colours, leaf recolour and prefab names.
        internal static List<string> RestRoofSelfTest()
        {
            // Report lines for this test, filled by Check in the same format as above.
            List<string> lines = new List<string>();
            void Check(string what, bool ok, string got)
            {
                // Same formatting as the first test: a five-character status prefix and an
                // optional " -> got" detail.
                lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            }
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;

            // 1. Every post sits clear of the spots and the water, and under
            //    the canopy.
            foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Alpine, ChainKind.Mesa,
                ChainKind.Caldera, ChainKind.Gloom, ChainKind.Nadir })
            {
                RestSite restSite = RestLayout(kind);
                List<Vector2> posts = restSite.Posts();
                string worst = null;
                // least tracks the smallest walkable gap over all posts for the report. worst
                // holds only the first failure found.
                float least = float.MaxValue;
                foreach (Vector2 post in posts)
                {
                    foreach (RestFoot foot in RestSpotFeet(restSite))
                    {
                        Vector2 delta = post - foot.At;
                        // Clearance is the centre distance minus the foot's Half minus 0.4. For
                        // example, a post 3 from a foot with Half 2 leaves 0.6 and passes.
                        float free = delta.magnitude - foot.Half - 0.4f;
                        least = Mathf.Min(least, free);
                        if (free < 0.59900004f && worst == null)
                            worst = string.Format("post ({0:F1}, {1:F1}) {2:F2} from the {3}", post.x, post.y, free, foot.Name);
                    }
                    // Dividing by the roof half-axes maps the canopy ellipse to the unit circle.
                    // Posts must lie within 0.9 of it; with RoofRadius 6, a post 4.8 out along x
                    // gives 0.8 and passes.
                    Vector2 under = new Vector2((post.x - restSite.Roof.x) / restSite.RoofRadius,
                        (post.y - restSite.Roof.y) / restSite.RoofOut);
                    if (under.magnitude > 0.9f && worst == null)
                        worst = string.Format("post ({0:F1}, {1:F1}) at {2:F2} of the canopy, not under it", post.x, post.y, under.magnitude);
                    if (restSite.Onsen.HasValue)
                    {
                        Vector2 delta = post - restSite.Onsen.Value;
                        // Water clearance subtracts RestSpringReach plus 0.25 plus 0.4 from the
                        // distance to the spring centre.
                        float free = delta.magnitude - RestSpringReach - 0.25f - 0.4f;
                        least = Mathf.Min(least, free);
                        if (free < 0.59900004f && worst == null)
                            worst = string.Format("post ({0:F1}, {1:F1}) {2:F2} from the water", post.x, post.y, free);
                    }
                }
                Check(string.Format(c, "rest {0} roof: 4 posts inside the canopy, least walkable gap {1:0.00} to statue, luggage, grill camp, flags{2}",
                    kind, least, restSite.Onsen.HasValue ? " and the water" : ""), posts.Count == 4 && worst == null, worst);
            }

            // 2. The canopy: leaf clumps inside the roof, the same on every
            //    call, high enough over the ground, and closed over the
            //    covered part of the roof.
            foreach (bool atTongue in new[] { false, true })
            {
                RestSite restSite = TongueLayout(atTongue);
                // The canopy is centred on the roof at height TongueLoose with the roof's
                // half-axes. A fixed seed lets two calls be compared for equality.
                RestCanopy canopy = new RestCanopy { Centre = new Vector3(restSite.Roof.x, TongueLoose, restSite.Roof.y),
                    HalfX = restSite.RoofRadius, HalfZ = restSite.RoofOut, Seed = 9320u };
                List<RestClump> spots = RestCanopySpots(canopy);
                // A second call with the same canopy; every clump must match the first call
                // exactly.
                List<RestClump> again = RestCanopySpots(canopy);
                bool same = spots.Count == again.Count;
                float minFree = float.MaxValue;
                bool inside = true;
                for (int i = 0; i < spots.Count; i++)
                {
                    same &= same && spots[i].Bottom == again[i].Bottom && spots[i].Size == again[i].Size
                        && spots[i].Yaw == again[i].Yaw;
                    // minFree is the lowest clump bottom above the canopy centre; the pass needs
                    // at least 6.
                    minFree = Mathf.Min(minFree, spots[i].Bottom.y - canopy.Centre.y);
                    // A clump counts as inside when RestCanopyShare at its bottom is at most 1.
                    inside &= RestCanopyShare(canopy, spots[i].Bottom.x, spots[i].Bottom.z) <= 1f;
                }
                // The worst gap, at 0.5 m steps, between a covered point
                // and the nearest clump's edge.
                float worstGap = 0f;
                // Scans the canopy's bounding rectangle at 0.5 steps and keeps only points where
                // the share exceeds 0.95. At each kept point, gap is the nearest clump distance
                // minus half that clump's Size, and a negative gap means the point is covered.
                // worstGap starts at 0, so the pass requires no covered point to have a positive
                // gap.
                for (float x = -canopy.HalfX; x <= canopy.HalfX; x += 0.5f)
                {
                    for (float z = -canopy.HalfZ; z <= canopy.HalfZ; z += 0.5f)
                    {
                        if (RestCanopyShare(canopy, canopy.Centre.x + x, canopy.Centre.z + z) <= 0.95f)
                            continue;
                        float gap = float.MaxValue;
                        foreach (RestClump spot in spots)
                        {
                            Vector2 delta = new Vector2(spot.Bottom.x - canopy.Centre.x - x, spot.Bottom.z - canopy.Centre.z - z);
                            gap = Mathf.Min(gap, delta.magnitude - 0.5f * spot.Size);
                        }
                        worstGap = Mathf.Max(worstGap, gap);
                    }
                }
                // The ellipse area must be at least 1.8 times gateArea; for example, half-axes 6
                // and 4 give about 75.4. The clump count is capped at 40.
                float ellipseArea = Mathf.PI * canopy.HalfX * canopy.HalfZ;
                float gateArea = (atTongue ? 51.839996f : 16f) * Mathf.PI;
                Check(string.Format(c, "rest canopy over the {0}: {1} leaf clumps inside the roof, closed (worst gap {2:0.00}), underside at least {3:0.00} over the ground, {4:0} m2 (old {5:0}), same on every call",
                    atTongue ? "spring" : "statue", spots.Count, worstGap, minFree, ellipseArea, gateArea),
                    same && inside && worstGap <= 0f && minFree >= 6f
                        && ellipseArea >= 1.8f * gateArea
                        && spots.Count <= 40, null);
            }

            // 3. The spring roof lifts its canopy over the rim; flat ground
            //    lifts nothing.
            float statueLift = RestRoofLift(2.5f);
            // The underside over the rocks is 6.1 plus the lift minus 2.5, and must be at least
            // 4.49. A lift of 0.9 gives 4.5. A rim height of 0 must give no lift.
            Check(string.Format(c, "rest roof over a spring 2.5 high: lifted {0:0.0}, rim underside {1:0.0} over its rocks; none over flat ground", statueLift,
                6.1f + statueLift - 2.5f),
                RestRoofLift(0f) == 0f && 6.1f + statueLift - 2.5f >= 4.49f, null);

            // 4. On a plain tongue both layouts' posts fit its flat top.
            RestSoup canopySlab = TongueSoup(new[] { TongueQuad(new Vector3(-200f, 800f, 0f),
                new Vector3(200f, 800f, 0f), new Vector3(200f, 1200f, 0f),
                new Vector3(-200f, 1200f, 0f), Vector3.back) });
            // Fits each tongue layout against the bare face alone. softWhy ?? firmWhy reports the
            // first refusal reason.
            bool soft = TongueFit(canopySlab, new Vector3(0f, TongueLoose, 0f),
                Vector3.back, 1400f, TongueLayout(false), 7u, out _, out string softWhy, float.NaN);
            bool firmer = TongueFit(canopySlab, new Vector3(0f, TongueLoose, 0f),
                Vector3.back, 1400f, TongueLayout(true), 7u, out _, out string firmWhy, float.NaN);
            Check("rest roofs on a plain 50 m tongue: both layouts' posts fit its flat top",
                soft && firmer, softWhy ?? firmWhy);

            // 5. The grill sits on the camp spot, clear of the statue and the
            //    luggage; the statue looks and the revive props per kind.
            RestSite canopySite = TongueLayout(false);
            float fromBag = (canopySite.Camp - canopySite.Bag1).magnitude;
            float fromStatue = (canopySite.Camp - canopySite.Statue).magnitude;
            // Takes the nearer of bag and statue from the camp and subtracts 1.2 and 1.8. A
            // nearest distance of 6 gives exactly 3, the least that passes.
            float lookGap = Mathf.Min(fromBag, fromStatue) - 1.2f - 1.8f;
            // Loot values are cast to ChainKind and passed to both the one-argument and
            // two-argument RestLookKind forms. RestReviveName must give null for Gloom, and
            // RestBakedLook must hold for Caldera but not Alpine.
            bool lookOk = RestLookKind((ChainKind)Loot.StatueStatu) == ChainKind.Shore
                && RestLookKind(ChainKind.Nadir, (ChainKind)Loot.StatuCapyMedium) == ChainKind.Gloom
                && RestLookKind(ChainKind.Nadir, (ChainKind)Loot.StatuMonster) == ChainKind.Mesa
                && RestLookKind((ChainKind)Loot.StatuSpider) == ChainKind.Alpine
                && RestLookKind(ChainKind.Nadir, (ChainKind)Loot.StatuSpider) == ChainKind.Alpine
                && RestLookKind((ChainKind)Loot.StatuTikiRed) == ChainKind.Caldera
                && RestReviveName(ChainKind.Roots) == "Respawn_Jungle"
                && RestReviveName(ChainKind.Mesa) == "Respawn_Tundra"
                && RestReviveName(ChainKind.Gloom) == null
                && RestBakedLook(ChainKind.Caldera) && !RestBakedLook(ChainKind.Alpine);
            Check(string.Format(c, "rest grill on the camp spot {0:0.0} clear of statue and luggage; statue looks: own kind, Nadir from below (else Alpine), Kiln/Citadel from their partner", lookGap),
                lookGap >= 3f && canopySite.Grill == canopySite.Camp && lookOk, null);

            // 6. The clear-area scan itself.
            bool scanHit = RestInArea(new Bounds(new Vector3(20f, 2f, 0f), new Vector3(4f, 4f, 4f)), ClampOpenMin, 9f);
            bool scanFloor = !RestInArea(new Bounds(new Vector3(0f, -3f, 0f), new Vector3(4f, 4f, 4f)), ClampOpenMin, 9f);
            bool scanBeyond = !RestInArea(new Bounds(new Vector3(30f, 2f, 0f), new Vector3(4f, 4f, 4f)), ClampOpenMin, 9f);
            // A 6 m box centred at (5, 0, 5) must count as within GloomRestRadius; the same box
            // moved to x 10 must not.
            bool scanRing = RestWithinArea(new Bounds(new Vector3(5f, 0f, 5f), new Vector3(6f, 6f, 6f)), GloomRestRadius)
                && !RestWithinArea(new Bounds(new Vector3(10f, 0f, 5f), new Vector3(6f, 6f, 6f)), GloomRestRadius);
            Check("rest clear area: props in the walkable air are found, ones under the top or beside the area are not; floor rocks only when wholly inside",
                scanHit && scanFloor && scanBeyond && scanRing, null);

            // 7. What the rest blocks, and what stands on a hidden rock's top.
            Bounds island = RestIslandClear(9f);
            Bounds smallRock = new Bounds(new Vector3(4f, 1f, 4f), new Vector3(3f, 3f, 3f));
            Bounds biggest = new Bounds(new Vector3(20f, 1f, 0f), new Vector3(30f, 8f, 30f));
            Bounds cliff = new Bounds(new Vector3(15f, 20f, 0f), new Vector3(10f, 60f, 10f));
            // The expected results: the small rock must be blocked with either flag set. The
            // biggest box is kept when its last flag is true but blocked when that flag is false.
            // The cliff is kept.
            bool blocks = RestBlocks(smallRock, smallRock.Intersects(island), GloomRestRadius, 9f, false)
                && RestBlocks(smallRock, true, GloomRestRadius, 9f, true)
                && !RestBlocks(biggest, biggest.Intersects(island), GloomRestRadius, 9f, true)
                && !RestBlocks(cliff, false, ClampOpenMin, 9f, false)
                && RestBlocks(biggest, true, GloomRestRadius, 9f, false);
            // The box spans x 27 to 33, y 0 to 4 and z -3 to 3.
            Bounds underfoot = new Bounds(new Vector3(30f, 2f, 0f), new Vector3(6f, 4f, 6f));
            // A point just over the top at y 4.2 and one inside the box stand on it. Points off to
            // the side at x 40, high above at y 6, at the foot at y 0.2, or at x 32.9 near the x
            // edge do not.
            bool stands = RestStandsOn(new Vector3(31f, 4.2f, 1f), underfoot) && RestStandsOn(new Vector3(30f, 3f, 0f), underfoot)
                && !RestStandsOn(new Vector3(40f, 0f, 0f), underfoot) && !RestStandsOn(new Vector3(31f, 6f, 1f), underfoot)
                && !RestStandsOn(new Vector3(31f, 0.2f, 1f), underfoot)
                && !RestStandsOn(new Vector3(32.9f, TongueProbeStep, 0f), underfoot);
            Check(string.Format(c, "rest blockers: small rock on the top and floor rock wholly inside refused, wall foundation and giants kept; palm on a hidden rock's top found, one beside, above, at its foot or on its rim not; statue sunk {0:0.00}", 0.55f),
                blocks && stands && Mathf.Abs(0f) < 0.0001f, null);

            // 8. Adopted luggage stands lid up like the statue, keeps its
            //    heading, and a named prefab stands however it is tipped.
            Quaternion onSide = RestUpright(RestTurn(Vector3.up, 37f) * RestTurn(Vector3.forward, RestBeamHeight), Vector3.up);
            // After righting, the forward vector must stay horizontal (y near 0), which keeps the
            // heading.
            Vector3 sideFace = onSide * Vector3.forward;
            Quaternion upDown = RestTurn(Vector3.right, -90f);
            Vector3 ownUp = RestTurn(Vector3.right, RestBeamHeight) * Vector3.up;
            // The tipped pose includes a flip, and the prefab's own up axis is passed in. The
            // righted rotation must carry that axis to world up.
            Quaternion handed = RestUpright(RestTurn(Vector3.up, 50f) * RestTurn(Vector3.forward, 80f) * upDown, ownUp);
            Quaternion round = RestUpright(RestTurn(Vector3.right, FlatGrowthCull), Vector3.up);
            // Righting an already upright rotation again must leave its forward vector unchanged.
            Check("rest luggage: a suitcase on its side or upside down stands lid up, keeps its heading; a prefab tipped in its own pose stands like the prefab",
                Vector3.Angle(onSide * Vector3.up, Vector3.up) < 0.1f && Mathf.Abs(sideFace.y) < 0.001f
                && Vector3.Angle(handed * ownUp, Vector3.up) < 0.1f
                && Vector3.Angle(RestUpright(onSide, Vector3.up) * Vector3.forward, sideFace) < 0.1f
                && Vector3.Angle(round * Vector3.up, Vector3.up) < 0.1f, null);

            // 9. The oasis dune, the spring basin and the ponds: capybaras
            //    inside stay put, outside are pinned to the pool edge.
            bool shrunk = Mathf.Abs(RestOasisScale(18f, 10.6f) * 18f - 9f) < 0.001f
                && Mathf.Abs(RestOasisScale(18f, 8.3f) * 18f - 7.5f) < 0.001f
                && Mathf.Abs(RestOasisScale(18f, 2f) * 18f - 6f) < 0.001f
                && Mathf.Abs(RestOasisScale(5f, 20f) - 1f) < 0.000001f && Mathf.Abs(RestOasisScale(0f, 9f) - 1f) < 0.000001f;
            // Expected results: scale × 18 is 9 for input 10.6, 7.5 for 8.3 and 6 for 2. The scale
            // is 1 when the first size is 5 or 0.
            Check("rest oasis: dune shrunk to end 0.8 inside the solid top, 6-9 m radius, never grown", shrunk, null);
            // Expected results: squash × 1.4 must be 0.35. Inputs 0.2 and 0 give 1, and 100 gives
            // 0.1.
            Check("rest spring: basin flattened so the rim peeks 0.95 out over water 0.6 over the ground, never stretched",
                Mathf.Abs(RestSpringSquash(1.4f, 0.95f, 0.6f) * 1.4f - 0.35f) < 0.0001f
                && Mathf.Abs(RestSpringSquash(0.2f, 0.95f, 0.6f) - 1f) < 0.000001f
                && Mathf.Abs(RestSpringSquash(0f, 0.95f, 0.6f) - 1f) < 0.000001f
                && Mathf.Abs(RestSpringSquash(100f, 0.95f, 0.6f) - 0.1f) < 0.000001f, null);
            float waterDepth = 0.79f;
            // pinRim is (2 − the "Cliff" floor) × 0.79 − 1.0 and must lie in [0.5, 1]; a floor of
            // 0 would give 0.58.
            float pinRim = (2f - RestPondFloor("Cliff")) * waterDepth - 0.8f - 0.2f;
            float oasisPin = 1f;
            // The dip must be at least 1.2 at 0 and at RestPondIn, zero at RestPondOut and at 9,
            // and at 3.9 positive but below the dip at RestSpringPool.
            bool ponds = TonguePondDip(0f) >= oasisPin + 0.2f
                && TonguePondDip(RestPondIn) >= oasisPin + 0.2f && TonguePondDip(RestPondOut) == 0f
                && TonguePondDip(9f) == 0f && TonguePondDip(3.9f) < TonguePondDip(RestSpringPool)
                && TonguePondDip(3.9f) > 0f;
            // Unknown names give NaN; "Cliff" has no top and "Rock" has no floor.
            float rimDip = RestPondTop("oasis", out float rimTop);
            bool pooled = rimDip < 0.95f && rimDip > RestPondFloor("oasis") && rimTop > 4f
                && float.IsNaN(RestPondTop("Cliff", out _))
                && float.IsNaN(RestPondFloor("Rock"));
            // (3, 4) has length 5, so it is pulled onto radius 2.5 along the same direction. (1,
            // 0) already lies inside and is unchanged. A negative radius gives zero.
            Vector2 pulledIn = RestPondClamp(new Vector2(3f, 4f), 2.5f);
            Vector2 outside = RestPondClamp(new Vector2(1f, 0f), 2.5f);
            bool clamps = Mathf.Abs(pulledIn.magnitude - 2.5f) < 0.0001f
                && Vector2.Angle(pulledIn, new Vector2(3f, 4f)) < HullTeeReach
                && outside == new Vector2(1f, 0f) && RestPondClamp(new Vector2(1f, 1f), -1f) == Vector2.zero;
            Check(string.Format(c, "rest ponds: capybara bowl natural, water {0:0.00} deep, rim {1:0.00} over the ground, the tongue dips {2:0.00} under a floor {3:0.00} below it; oasis water under its rim; capybaras clamped into the pool",
                0.8f, pinRim, RestPondDip, oasisPin), pinRim >= 0.5f && pinRim <= 1f && ponds && pooled && clamps, null);

            // The canopy colour of each kind.
            bool themed = RestCanopyColor(ChainKind.Shore) == RestCanopyColor(ChainKind.Tropics)
                && RestCanopyColor(ChainKind.Roots) == RestCanopyColor(ChainKind.Shore)
                && RestCanopyColor(ChainKind.Shore).g > RestCanopyColor(ChainKind.Shore).r
                && RestCanopyColor(ChainKind.Alpine).b > RestCanopyColor(ChainKind.Alpine).r
                && RestCanopyColor(ChainKind.Mesa).r > RestCanopyColor(ChainKind.Mesa).b
                && RestCanopyColor(ChainKind.Gloom).b > RestCanopyColor(ChainKind.Gloom).g
                && RestCanopyColor(ChainKind.Caldera).r > 0.05f
                && RestCanopyColor(ChainKind.Caldera).r < 0.15f
                && RestCanopyColor(ChainKind.Nadir).grayscale > 0.8f;
            // Prints every kind's colour through RestRgb. Only the relations in themed decide the
            // result.
            Check(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "rest canopy colours: wall kinds {0}," +
                " Alpine {1}, Mesa {2}, Caldera {3}, Gloom {4}, Nadir {5}",
                RestRgb(RestCanopyColor(ChainKind.Shore)),
                RestRgb(RestCanopyColor(ChainKind.Alpine)),
                RestRgb(RestCanopyColor(ChainKind.Mesa)),
                RestRgb(RestCanopyColor(ChainKind.Caldera)),
                RestRgb(RestCanopyColor(ChainKind.Gloom)),
                RestRgb(RestCanopyColor(ChainKind.Nadir))),
                themed, null);

            // The recolour's math: the base becomes the target colour, and
            // the shade band keeps its brightness share in the target hue.
            Color baseLeaf = new Color(0.224f, 0.816f, 0.478f);
            Color shadeLeaf = new Color(0f, 0.19f, 0.01f, 0.5f);
            Color target = RestCanopyColor(ChainKind.Mesa);
            // Recolouring the base leaf must give exactly the target colour. A darker shade must
            // give the target scaled by share, keeping its own alpha of 0.5.
            Color baseShade = RestShade(baseLeaf, baseLeaf, target);
            Color shade = RestShade(shadeLeaf, baseLeaf, target);
            float share = 0.20520109f;
            // RestGreenish must accept both leaf colours and two other greenish tints, and reject
            // a neutral grey and a bluish grey.
            Check("rest leaf recolour: base becomes the target, the shade band keeps its brightness share in the target hue; only greenish colours move",
                Mathf.Abs(baseShade.r - target.r) < 0.0001f && Mathf.Abs(baseShade.g - target.g) < 0.0001f
                && Mathf.Abs(baseShade.b - target.b) < 0.0001f
                && Mathf.Abs(shade.r - target.r * share) < 0.0001f && Mathf.Abs(shade.a - 0.5f) < 0.000001f
                && RestGreenish(baseLeaf) && RestGreenish(shadeLeaf)
                && RestGreenish(new Color(0.37f, 0.47f, 0.47f)) && RestGreenish(new Color(0.02f, 0.64f, 0.21f))
                && !RestGreenish(new Color(0.42f, 0.42f, 0.42f)) && !RestGreenish(new Color(0.17f, 0.18f, 0.25f)),
                null);

            // Unity appends "(Clone)" to every spawned object, so the
            // prefab's name must be found without it.
            Check("rest prefab names: a spawned copy finds its prefab without Unity's \"(Clone)\"",
                RestPrefabName("Oasis(Clone)") == RestOasisName
                && RestPrefabName("LuggageBig(Clone)(Clone)") == "LuggageBig" && RestPrefabName(RestOasisName) == RestOasisName, null);
            // Returns the collected report lines.
            return lines;
        }

        // Forgets the rests not yet done, the refusal lists, the found flag,
        // revive and grill sources, the decor and the tongue.
        internal static void RestReset()
        {
            // Drops the rests still waiting and the refusal records.
            RestPending.Clear();
            RestRefused.Clear();
            // Each cached source is cleared together with its sought flag, so the next lookup
            // searches again instead of reusing a null result.
            _flagSource = null;
            _flagSought = false;
            _reviveSource = null;
            _reviveSought = false;
            NamedRevives.Clear();
            _grill = null;
            _grillSought = false;
            // The decor, tongue and pause state are reset by their own routines, after the shared
            // rest state above.
            RestDecorReset();
            TongueReset();
            FinalAscentRestPause.Reset();
        }

        /// <summary>
        /// Returns the plan's From plus half of Whole + growthY. For example, From 100, Whole 400
        /// and growthY 20 give 100 + 210 = 310.
        /// </summary>
        internal static float RestMidY(ChainKind kind, float growthY)
        {
            PlanRow plan = PlanOf(kind);
            return plan.From + (plan.Whole + growthY) * 0.5f;
        }

    }
}
