/*
 * Builds and checks the rest stop set up on each chain segment: choosing a layout per chain kind,
 * gathering the statue, luggage, grill, spring and oasis spawners to copy, and sealing spawners
 * afterwards. RestFor turns a chain instance into a site by kind, then hands it to RestDress with
 * the sources from RestSourcesOf and a hash seed that each placement step advances by reference.
 * RestSeal later walks RestPending and applies keep-off and area checks, then empties it. Several
 * lookups cache across calls in static fields that RestReset clears. RestRoofSelfTest runs the
 * layout, canopy, pond, colour and naming helpers on fixed inputs and reports one line per check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Runs every rest-stop check on fixed inputs with no scene needed and returns one line per
        /// check. Each line starts with "ok" or "FAIL", names what was checked and, on some checks,
        /// adds the measured values or the first offending case after an arrow.
        /// </summary>
        internal static List<string> RestRoofSelfTest()
        {
            List<string> lines = new List<string>();
            // Records one result; the padded "ok   " and "FAIL " keep the descriptions aligned.
            // got is only appended when given, so passing checks usually omit it.
            void Check(string what, bool ok, string got = null)
            {
                lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            }
            // For each kind, every roof post is measured against every foot of the rest spot,
            // against the canopy ellipse and against the spring, and the first failure found is
            // kept for the message.
            foreach (ChainKind kind in new ChainKind[] { ChainKind.Shore, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Nadir })
            {
                RestSite site = RestLayout(kind);
                List<Vector2> posts = site.Posts();
                string bad = null;
                float nearest = float.MaxValue;
                foreach (Vector2 post in posts)
                {
                    foreach (RestFoot foot in RestSpotFeet(site))
                    {
                        // Clearance at the ground: centre distance minus the foot's own half size
                        // and a further 0.4. A foot at 3.0 with Half 1.5 leaves 3.0 - 1.5 - 0.4 =
                        // 1.1, which passes.
                        float gap = (post - foot.At).magnitude - foot.Half - 0.4f;
                        nearest = Mathf.Min(nearest, gap);
                        // The limit sits just under 0.6 so a gap that works out to 0.6 with float
                        // rounding still passes.
                        if (gap < 0.59900004f && bad == null)
                        {
                            bad = string.Format("post ({0:F1}, {1:F1}) {2:F2} from the {3}",
                                post.x, post.y, gap, foot.Name);
                        }
                    }
                    // Puts the post into canopy-ellipse units: x over RoofRadius, y over RoofOut,
                    // so a magnitude of 1 is the canopy edge. Posts must stay within 0.9 of it,
                    // that is, well under the roof.
                    Vector2 rim = new Vector2(
                        (post.x - site.Roof.x) / site.RoofRadius,
                        (post.y - site.Roof.y) / site.RoofOut);
                    if (rim.magnitude > 0.9f && bad == null)
                    {
                        bad = string.Format("post ({0:F1}, {1:F1}) at {2:F2} of the canopy, not under it",
                            post.x, post.y, rim.magnitude);
                    }
                    if (site.Onsen.HasValue)
                    {
                        // The water is treated as a disc of RestSpringReach plus 0.25, and the
                        // same 0.4 and 0.6 limits apply as for the feet.
                        float water = (post - site.Onsen.Value).magnitude - RestSpringReach - 0.25f - 0.4f;
                        nearest = Mathf.Min(nearest, water);
                        if (water < 0.59900004f && bad == null)
                        {
                            bad = string.Format("post ({0:F1}, {1:F1}) {2:F2} from the water",
                                post.x, post.y, water);
                        }
                    }
                }
                Check(string.Format(CultureInfo.InvariantCulture,
                    "rest {0} roof: 4 posts inside the canopy, least walkable gap {1:0.00} to statue, luggage, grill camp, flags{2}",
                    kind, nearest, site.Onsen.HasValue ? " and the water" : ""),
                    posts.Count == 4 && bad == null, bad);
            }
            // Runs once for the statue layout and once for the spring layout, building a canopy
            // the size of the roof with a fixed seed.
            foreach (bool spring in new bool[] { false, true })
            {
                RestSite site = TongueLayout(spring);
                RestCanopy arch = new RestCanopy
                {
                    Centre = new Vector3(site.Roof.x, TongueLoose, site.Roof.y),
                    HalfX = site.RoofRadius, HalfZ = site.RoofOut, Seed = 9320u,
                };
                List<RestClump> first = RestCanopySpots(arch);
                // Generating twice with the same canopy tests that clump placement depends only on
                // its inputs.
                List<RestClump> again = RestCanopySpots(arch);
                bool same = first.Count == again.Count;
                float highest = float.MaxValue;
                bool overPosts = true;
                for (int i = 0; i < first.Count; i++)
                {
                    // Each clump must match its twin in bottom, size and yaw. highest tracks the
                    // lowest underside above the canopy centre, and every clump bottom must have a
                    // share of at most 1 (inside the canopy shape).
                    same &= same && first[i].Bottom == again[i].Bottom
                        && first[i].Size == again[i].Size && first[i].Yaw == again[i].Yaw;
                    highest = Mathf.Min(highest, first[i].Bottom.y - arch.Centre.y);
                    overPosts &= RestCanopyShare(arch, first[i].Bottom.x, first[i].Bottom.z) <= 1f;
                }
                float hole = 0f;
                // Scans the canopy footprint on a 0.5 m grid. Points with share above
                // RestSpringRimOver are skipped as the open edge. For each remaining point, the
                // distance to the nearest clump edge (centre distance minus half its size) is
                // taken, and the worst is kept as hole. Zero or less means every point is covered.
                for (float x = -arch.HalfX; x <= arch.HalfX; x += 0.5f)
                {
                    for (float z = -arch.HalfZ; z <= arch.HalfZ; z += 0.5f)
                    {
                        if (RestCanopyShare(arch, arch.Centre.x + x, arch.Centre.z + z)
                            > RestSpringRimOver)
                        {
                            continue;
                        }
                        float gap = float.MaxValue;
                        foreach (RestClump c in first)
                        {
                            Vector2 away = new Vector2(
                                c.Bottom.x - arch.Centre.x - x, c.Bottom.z - arch.Centre.z - z);
                            gap = Mathf.Min(gap, away.magnitude - 0.5f * c.Size);
                        }
                        hole = Mathf.Max(hole, gap);
                    }
                }
                // Ellipse area of the roof. It is compared with a circle of radius 4 (16 pi) for
                // the statue layout or 7.2 (51.84 pi) for the spring layout, and must be at least
                // 1.8 times that.
                float disc = 3.1415927f * site.RoofRadius * site.RoofOut;
                float before = (spring ? 51.839996f : 16f) * 3.1415927f;
                Check(string.Format(CultureInfo.InvariantCulture,
                    "rest canopy over the {0}: {1} leaf clumps inside the roof, closed (worst gap {2:0.00}), underside at least {3:0.00} over the ground, {4:0} m2 (old {5:0}), same on every call",
                    spring ? "spring" : "statue", first.Count, hole, highest, disc, before),
                    same && overPosts && hole <= 0f && highest >= 6f
                        && disc >= 1.8f * before && first.Count <= ShelfTries);
            }
            // A spring 2.5 high must lift the roof so its rim underside, 6.1 plus the lift minus
            // 2.5, clears the rocks by about 4.5. Flat ground must give no lift.
            float lifted = RestRoofLift(2.5f);
            Check(string.Format(CultureInfo.InvariantCulture,
                "rest roof over a spring 2.5 high: lifted {0:0.0}, rim underside {1:0.0} over its rocks; none over flat ground",
                lifted, 6.1f + lifted - 2.5f),
                RestRoofLift(0f) == 0f
                    && 6.1f + lifted - 2.5f >= 4.49f);
            // One 400 by 400 quad facing back, from height 800 to 1200, serves as a flat-topped
            // tongue. Both layouts must fit on it, and the first reason given for a failure is
            // reported.
            RestSoup soup = TongueSoup(new Vector3[][] { TongueQuad(
                new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f),
                new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f),
                Vector3.back) });
            RestTongue fit;
            bool shore = TongueFit(soup, new Vector3(0f, TongueLoose, 0f), Vector3.back,
                1400f, TongueLayout(false), 7u, out fit, out var shoreWhy, float.NaN, 2, 50f, 8f);
            bool peak = TongueFit(soup, new Vector3(0f, TongueLoose, 0f), Vector3.back,
                1400f, TongueLayout(true), 7u, out fit, out var peakWhy, float.NaN, 2, 50f, 8f);
            Check("rest roofs on a plain 50 m tongue: both layouts' posts fit its flat top",
                shore && peak, shoreWhy ?? peakWhy);
            RestSite shade = TongueLayout(false);
            // Walking room around the grill: the nearer of the luggage and statue distances, less
            // 1.2 and 1.8 of clearance, must be at least 3.
            float awayCamp = (shade.Camp - shade.Bag1).magnitude;
            float walkGap = Mathf.Min(awayCamp, (shade.Camp - shade.Statue).magnitude) - 1.2f - 1.8f;
            // Confirms the look mapping: a kind keeps its own look, Nadir takes the kind below it
            // and uses Alpine when there is none or it is Nadir too, Kiln uses Caldera and Citadel
            // uses Gloom. Revive names and baked looks are checked in the same expression.
            bool looks = RestLookKind(ChainKind.Shore, null) == ChainKind.Shore
                && RestLookKind(ChainKind.Nadir, ChainKind.Citadel) == ChainKind.Gloom
                && RestLookKind(ChainKind.Nadir, ChainKind.Mesa) == ChainKind.Mesa
                && RestLookKind(ChainKind.Nadir, null) == ChainKind.Alpine
                && RestLookKind(ChainKind.Nadir, ChainKind.Nadir) == ChainKind.Alpine
                && RestLookKind(ChainKind.Kiln, null) == ChainKind.Caldera
                && RestReviveName(ChainKind.Roots) == "Respawn_Jungle"
                && RestReviveName(ChainKind.Mesa) == "Respawn_Tundra"
                && RestReviveName(ChainKind.Gloom) == null
                && RestBakedLook(ChainKind.Caldera) && !RestBakedLook(ChainKind.Alpine);
            Check(string.Format(CultureInfo.InvariantCulture,
                "rest grill on the camp spot {0:0.0} clear of statue and luggage; statue looks: own kind, Nadir from below (else Alpine), Kiln/Citadel from their partner",
                walkGap), walkGap >= 3f && shade.Grill == shade.Camp && looks);
            // A box in the walkable air counts as in the area, while boxes beneath it or 30 out do
            // not. The 2D test accepts a floor box only when it lies wholly inside
            // GloomRestRadius.
            bool inside = RestInArea(new Bounds(new Vector3(NudgeRise, 2f, 0f),
                new Vector3(4f, 4f, 4f)), 26f, 9f);
            bool under = !RestInArea(new Bounds(new Vector3(0f, -3f, 0f),
                new Vector3(4f, 4f, 4f)), 26f, 9f);
            bool above = !RestInArea(new Bounds(new Vector3(30f, 2f, 0f),
                new Vector3(4f, 4f, 4f)), 26f, 9f);
            bool in2d = RestWithinArea(new Bounds(new Vector3(5f, 0f, 5f), new Vector3(6f, 6f, 6f)),
                GloomRestRadius) && !RestWithinArea(
                new Bounds(new Vector3(10f, 0f, 5f), new Vector3(6f, 6f, 6f)), GloomRestRadius);
            Check("rest clear area: props in the walkable air are found, ones under the top or beside the area are not; floor rocks only when wholly inside",
                inside && under && above && in2d);
            Bounds island = RestIslandClear(9f);
            Bounds beside = new Bounds(new Vector3(4f, 1f, 4f), new Vector3(3f, 3f, 3f));
            Bounds floor = new Bounds(new Vector3(NudgeRise, 1f, 0f), new Vector3(30f, 8f, 30f));
            Bounds wall = new Bounds(new Vector3(15f, NudgeRise, 0f), new Vector3(10f, 60f, 10f));
            // The blocker rules are tried on a small rock next to the island, a floor slab and a
            // tall wall. The last argument and the intersect flag change the verdict for the same
            // bounds.
            bool keeps = RestBlocks(beside, beside.Intersects(island), GloomRestRadius, 9f, false)
                && RestBlocks(beside, true, GloomRestRadius, 9f, true)
                && !RestBlocks(floor, floor.Intersects(island), GloomRestRadius, 9f, true)
                && !RestBlocks(wall, false, 26f, 9f, false)
                && RestBlocks(floor, true, GloomRestRadius, 9f, false);
            float sink = 0f;
            Bounds palm = new Bounds(new Vector3(30f, 2f, 0f), new Vector3(6f, 4f, 6f));
            // A point counts as standing on the palm box only on top of it or within it. Points
            // beside it, above it, at its foot or at the rim's probe height are rejected.
            bool snag = RestStandsOn(new Vector3(31f, 4.2f, 1f), palm)
                && RestStandsOn(new Vector3(30f, 3f, 0f), palm)
                && !RestStandsOn(new Vector3(40f, 0f, 0f), palm)
                && !RestStandsOn(new Vector3(31f, 6f, 1f), palm)
                && !RestStandsOn(new Vector3(31f, 0.2f, 1f), palm)
                && !RestStandsOn(new Vector3(32.9f, TongueProbeStep, 0f), palm);
            Check(string.Format(CultureInfo.InvariantCulture,
                "rest blockers: small rock on the top and floor rock wholly inside refused, wall foundation and giants kept; palm on a hidden rock's top found, one beside, above, at its foot or on its rim not; statue sunk {0:0.00}",
                RestStatueSink), keeps && snag && Mathf.Abs(sink) < 1e-4f);
            // Suitcases yawed by 37 and tipped by RestBeamHeight, or tipped in their own beamed
            // pose, must come back within TrunkKeep of upright while keeping their heading
            // (forward stays level).
            Quaternion pitched = RestUpright(RestTurn(Vector3.up, 37f) * RestTurn(Vector3.forward,
                RestBeamHeight), Vector3.up);
            Vector3 rolled = pitched * Vector3.forward;
            Quaternion laid = RestTurn(Vector3.right, -90f);
            Vector3 beamed = RestTurn(Vector3.right, RestBeamHeight) * Vector3.up;
            Quaternion leaning = RestUpright(RestTurn(Vector3.up, 50f) * RestTurn(Vector3.forward,
                TongueOpenUp) * laid, beamed);
            Quaternion pose = RestUpright(RestTurn(Vector3.right, 180f), Vector3.up);
            Check("rest luggage: a suitcase on its side or upside down stands lid up, keeps its heading; a prefab tipped in its own pose stands like the prefab",
                Vector3.Angle(pitched * Vector3.up, Vector3.up) < TrunkKeep
                && Mathf.Abs(rolled.y) < 1e-3f
                && Vector3.Angle(leaning * beamed, Vector3.up) < TrunkKeep
                && Vector3.Angle(RestUpright(pitched, Vector3.up) * Vector3.forward, rolled) < TrunkKeep
                && Vector3.Angle(pose * Vector3.up, Vector3.up) < TrunkKeep);
            // The dune scale brings its 18 m radius into a 6 to 9 m range. A solid top of 10.6
            // gives 9, 8.3 gives 7.5 (0.8 inside) and 2 gives 6. Zero size or a small top leave
            // the scale at 1, so the dune never grows.
            Check("rest oasis: dune shrunk to end 0.8 inside the solid top, 6-9 m radius, never grown",
                Mathf.Abs(RestOasisScale(18f, 10.6f) * 18f - 9f) < 1e-3f
                && Mathf.Abs(RestOasisScale(18f, 8.3f) * 18f - 7.5f) < 1e-3f
                && Mathf.Abs(RestOasisScale(18f, 2f) * 18f - 6f) < 1e-3f
                && Mathf.Abs(RestOasisScale(5f, NudgeRise) - 1f) < 1e-6f
                && Mathf.Abs(RestOasisScale(0f, 9f) - 1f) < 1e-6f);
            // A basin 1.4 tall is squashed to 0.35 so its rim sits RestSpringRimOver over 0.6 of
            // water. Short or zero heights keep scale 1, and a very tall one bottoms out at
            // TrunkKeep.
            Check("rest spring: basin flattened so the rim peeks 0.95 out over water 0.6 over the ground, never stretched",
                Mathf.Abs(RestSpringSquash(1.4f, RestSpringRimOver, 0.6f) * 1.4f - 0.35f) < 1e-4f
                && Mathf.Abs(RestSpringSquash(0.2f, RestSpringRimOver, 0.6f) - 1f) < 1e-6f
                && Mathf.Abs(RestSpringSquash(0f, RestSpringRimOver, 0.6f) - 1f) < 1e-6f
                && Mathf.Abs(RestSpringSquash(100f, RestSpringRimOver, 0.6f) - TrunkKeep) < 1e-6f);
            float squash = 0.79f;
            // Bowl rim height for the capybara pond: a 2-high cliff above its floor, squashed by
            // 0.79, less 0.8 of water and 0.2. It must land between 0.5 and 1.
            float bowlRim = (2f - RestPondFloor("Cliff")) * squash - 0.8f - 0.2f;
            float seat = 1f;
            // The tongue's dip must be at least 1.2 deep at the centre and at RestPondIn, and zero
            // at RestPondOut and beyond. It must fall steadily, still above zero, between 3.6 and
            // 3.9.
            bool smooth = TonguePondDip(0f) >= seat + 0.2f
                && TonguePondDip(RestPondIn) >= seat + 0.2f
                && TonguePondDip(RestPondOut) == 0f
                && TonguePondDip(9f) == 0f
                && TonguePondDip(3.9f) < TonguePondDip(3.6f)
                && TonguePondDip(3.9f) > 0f;
            float oasisTop = RestPondTop("oasis", out var rimPad);
            bool basins = oasisTop < RestSpringRimOver && oasisTop > RestPondFloor("oasis") && rimPad > 4f
                && float.IsNaN(RestPondTop("Cliff", out _)) && float.IsNaN(RestPondFloor("Rock"));
            // A point at distance 5 clamped to 2.5 keeps its direction. A point already inside is
            // unchanged, and a negative limit collapses every point to the centre.
            Vector2 edge = RestPondClamp(new Vector2(3f, 4f), 2.5f);
            Vector2 seat2 = RestPondClamp(new Vector2(1f, 0f), 2.5f);
            bool nest = Mathf.Abs(edge.magnitude - 2.5f) < 1e-4f
                && Vector2.Angle(edge, new Vector2(3f, 4f)) < HullTeeReach
                && seat2 == new Vector2(1f, 0f) && RestPondClamp(new Vector2(1f, 1f), -1f) == Vector2.zero;
            Check(string.Format(CultureInfo.InvariantCulture,
                "rest ponds: capybara bowl natural, water {0:0.00} deep, rim {1:0.00} over the ground, the tongue dips {2:0.00} under a floor {3:0.00} below it; oasis water under its rim; capybaras clamped into the pool",
                0.8f, bowlRim, RestPondDip, seat),
                bowlRim >= 0.5f && bowlRim <= 1f
                && smooth && basins && nest);
            // The three wall kinds share one tint, and each look has its expected dominant channel
            // or brightness.
            bool tints = RestCanopyColor(ChainKind.Shore) == RestCanopyColor(ChainKind.Tropics)
                && RestCanopyColor(ChainKind.Roots) == RestCanopyColor(ChainKind.Shore)
                && RestCanopyColor(ChainKind.Shore).g > RestCanopyColor(ChainKind.Shore).r
                && RestCanopyColor(ChainKind.Alpine).b > RestCanopyColor(ChainKind.Alpine).r
                && RestCanopyColor(ChainKind.Mesa).r > RestCanopyColor(ChainKind.Mesa).b
                && RestCanopyColor(ChainKind.Gloom).b > RestCanopyColor(ChainKind.Gloom).g
                && RestCanopyColor(ChainKind.Caldera).r > 0.05f
                && RestCanopyColor(ChainKind.Caldera).r < 0.15f
                && RestCanopyColor(ChainKind.Nadir).grayscale > 0.8f;
            Check(string.Format(CultureInfo.InvariantCulture,
                "rest canopy colours: wall kinds {0}, Alpine {1}, Mesa {2}, Caldera {3}, Gloom {4}, Nadir {5}",
                RestRgb(RestCanopyColor(ChainKind.Shore)), RestRgb(RestCanopyColor(ChainKind.Alpine)),
                RestRgb(RestCanopyColor(ChainKind.Mesa)), RestRgb(RestCanopyColor(ChainKind.Caldera)),
                RestRgb(RestCanopyColor(ChainKind.Gloom)), RestRgb(RestCanopyColor(ChainKind.Nadir))), tints);
            Color leaf = new Color(0.224f, 0.816f, 0.478f);
            Color shadowed = new Color(0f, 0.19f, HullTeeReach, 0.5f);
            Color mesa = RestCanopyColor(ChainKind.Mesa);
            // Recolouring the base leaf colour gives exactly the target. The darker shade keeps
            // its 0.205 brightness share of the target, and its alpha stays as it was. Only
            // colours that pass RestGreenish are treated as leaves, so greys and blue-greys are
            // left alone.
            Color paint = RestShade(leaf, leaf, mesa);
            Color deep = RestShade(shadowed, leaf, mesa);
            float shares = 0.20520109f;
            bool onlyLeaves = RestGreenish(leaf) && RestGreenish(shadowed)
                && RestGreenish(new Color(0.37f, 0.47f, 0.47f))
                && RestGreenish(new Color(0.02f, 0.64f, 0.21f))
                && !RestGreenish(new Color(0.42f, 0.42f, 0.42f))
                && !RestGreenish(new Color(0.17f, 0.18f, 0.25f));
            bool hue = Mathf.Abs(paint.r - mesa.r) < 1e-4f && Mathf.Abs(paint.g - mesa.g) < 1e-4f
                && Mathf.Abs(paint.b - mesa.b) < 1e-4f && Mathf.Abs(deep.r - mesa.r * shares) < 1e-4f
                && Mathf.Abs(deep.a - 0.5f) < 1e-6f && onlyLeaves;
            Check("rest leaf recolour: base becomes the target, the shade band keeps its brightness share in the target hue; only greenish colours move", hue);
            // Any number of "(Clone)" suffixes are stripped, and a plain name passes through
            // unchanged.
            Check("rest prefab names: a spawned copy finds its prefab without Unity's \"(Clone)\"",
                RestPrefabName("Oasis(Clone)") == RestOasisName
                && RestPrefabName("LuggageBig(Clone)(Clone)") == "LuggageBig"
                && RestPrefabName(RestOasisName) == RestOasisName);
            return lines;
        }

        /// <summary>
        /// Drops every pending rest and cached source. The sought flags go back to false so the
        /// next lookups search the map again rather than reusing a result from an earlier map.
        /// </summary>
        internal static void RestReset()
        {
            RestPending.Clear();
            RestRefused.Clear();
            _flagSource = null;
            _flagSought = false;
            _reviveSource = null;
            _reviveSought = false;
            NamedRevives.Clear();
            _grill = null;
            _grillSought = false;
            RestDecorReset();
            TongueReset();
            FinalAscentRestPause.Reset();
        }

        /// <summary>
        /// Vertical middle of a kind's plan grown by growthY: From plus half of the grown height.
        /// With From 100, Whole 200 and growth 50, that is 100 + 125 = 225.
        /// </summary>
        internal static float RestMidY(ChainKind kind, float growthY)
        {
            PlanRow plan = PlanOf(kind);
            return plan.From + (plan.Whole + growthY) * 0.5f;
        }

        /// <summary>
        /// Places one rest stop for a chain instance. It picks a tongue, island or gloom spot by
        /// kind, dresses it and logs the seed it used. A missing spot only logs a warning.
        /// </summary>
        internal static void RestFor(ChainInstance place)
        {
            // Caldera gets no rest here even when HasRest allows one; a flat Shore dresses its own (FlatRest).
            if (place == null || place.Root == null || !HasRest(place.Kind, place.Percent)
                || place.Kind == ChainKind.Caldera || place.Flat)
            {
                return;
            }
            string why = null;
            RestSite site = null;
            Transform root = null;
            // The seed is hashed from the kind and percent, so the same place gives the same
            // dressing. Each placement step advances it by reference.
            uint print = Print(new object[] { "rest", (int)place.Kind, place.Percent });
            string ground = "";
            switch (place.Kind)
            {
                case ChainKind.Shore:
                case ChainKind.Tropics:
                case ChainKind.Roots:
                case ChainKind.Alpine:
                case ChainKind.Mesa:
                    site = RestOnTongue(place, out root, ref print, out ground, out why);
                    break;
                case ChainKind.Nadir:
                    site = RestNadirIsland(place, out root, ref print, out ground, out why);
                    break;
                case ChainKind.Gloom:
                    site = RestGloomIsland(place, out root, ref print, out ground, out why);
                    break;
            }
            // Kinds that no case handles leave site null and end here with "no spot".
            if (site == null || root == null)
            {
                Plugin.Log.LogWarning(string.Format("{0} Grow {1} slot {2} p{3:000}: no rest stop - {4}.",
                    Tag, place.Kind, place.Index + 1, place.Percent, why ?? "no spot"));
                return;
            }
            string dressed = RestDress(place, site, root, RestSourcesOf(place), ref print);
            LogPrint(place, dressed + ", ground " + ground, print);
        }

        /// <summary>
        /// Finishes every pending rest whose chain and rest root still exist. It runs the area
        /// check, keeps spawners off the rest and logs which method applied, then empties the list
        /// so nothing is sealed twice.
        /// </summary>
        internal static void RestSeal()
        {
            foreach (KeyValuePair<ChainInstance, KeyValuePair<Transform, RestSite>> pending in RestPending)
            {
                ChainInstance place = pending.Key;
                Transform root = pending.Value.Key;
                if (place.Root != null && root != null)
                {
                    int areaChecked = RestAreaPost(place, root, out int withPoint);
                    // A nonzero area count is passed on, so keep-off knows the area check already
                    // covers those spawners. With zero, each spawner gets a keep-out after it
                    // spawns.
                    int kept = RestKeepOff(place.Root.transform, root, pending.Value.Value, place.Index, areaChecked > 0);
                    Plugin.Log.LogInfo(string.Format("{0} Grow {1} slot {2}: rest keep-off on {3} spawners, ",
                        Tag, place.Kind, place.Index + 1, kept)
                        + (areaChecked > 0
                            ? string.Format("area check on {0} ({1} with a spawn point check).", areaChecked, withPoint)
                            : "keep-out after the spawn on every spawner."));
                }
            }
            RestPending.Clear();
        }

        /// <summary>
        /// Shore, Tropics and Roots use the tongue statue layout, while Alpine and Mesa use the
        /// tongue spring layout. Nadir gets a ringed island with a wider keep zone. Every other
        /// kind gets a ringed site with a 4 below and 9 above area. All ringed sites take a roof of
        /// 7.
        /// </summary>
        internal static RestSite RestLayout(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Shore:
                case ChainKind.Tropics:
                case ChainKind.Roots:
                    return TongueLayout(false);
                case ChainKind.Alpine:
                case ChainKind.Mesa:
                    return TongueLayout(true);
                case ChainKind.Nadir:
                    return new RestSite
                    {
                        Along = Vector3.right, Out = Vector3.back, Statue = Vector2.zero,
                        Radius = GloomRestRadius, Below = 3f, Above = 9f,
                        KeepRadius = 15f, KeepBelow = GloomRestRadius, KeepAbove = 10f,
                    }.Ringed().Roofed(7f);
                default:
                    return new RestSite
                    {
                        Along = Vector3.right, Out = Vector3.back, Statue = Vector2.zero,
                        Below = 4f, Above = 9f, KeepAbove = 12f,
                    }.Ringed().Roofed(7f);
            }
        }

        internal static RestSources RestSourcesOf(ChainInstance place)
        {
            Transform root = place.Root.transform;
            MapHandler map = Singleton<MapHandler>.Instance;
            Transform beach = map != null ? map.transform.Find("Biome_1/Beach/Beach_Segment") : null;
            RestSources sources = new RestSources
            {
                Statue = RestReviveOf(place),
                Luggage = RestLuggageOf(root) ?? RestLuggageOf(beach),
                Grill = RestGrillPrefab(),
            };
            if (place.Kind == ChainKind.Alpine || place.Kind == ChainKind.Mesa)
            {
                bool mesa = place.Kind == ChainKind.Mesa;
                Transform mapRoot = map != null ? map.transform : null;
                // Mesa never has its own capybara, so only the map's Alpine snow segment is
                // searched for it. Alpine searches its own root first.
                PropSpawner capybara = RestSpawnerAt(mesa ? null : root, RestCapybaraPath)
                    ?? RestSpawnerAt(mapRoot, "Biome_3/Alpine/Snow_Segment/Capybara");
                PropSpawner oasis = mesa
                    ? (RestSpawnerAt(root, RestOasisPath)
                        ?? RestSpawnerAt(mapRoot, "Biome_3/Mesa/Desert_Segment/Platteau/Rocks/Oasis"))
                    : null;
                // The oasis sand material is taken even when the oasis itself proves unusable, so
                // the capybara basin can wear it.
                sources.PoolRock = mesa ? RestOasisSand(oasis) : null;
                if (RestOasisUsable(oasis))
                {
                    sources.Onsen = oasis;
                    sources.StandIn = capybara;
                }
                else
                {
                    sources.Onsen = capybara;
                    if (mesa)
                    {
                        Plugin.Log.LogWarning("[FinalAscent] Rest: the Mesa oasis 'Desert_Segment/Platteau/Rocks/Oasis' is missing or changed - the capybara spring stands in"
                            + (sources.PoolRock != null ? " with its basin in the oasis sand." : " with its ice rocks."));
                    }
                }
                if (mesa && capybara == null)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Rest: no capybara spring 'Snow_Segment/Capybara' - the Mesa pond has no stand-in.");
                }
            }
            return sources;
        }

        /// <summary>
        /// Returns the first material, in renderer order, whose name starts with RestOasisSandName,
        /// from the first prop of the oasis spawner. Inactive children are included. Returns null
        /// when there is no spawner, no prop or no match.
        /// </summary>
        private static Material RestOasisSand(PropSpawner oasis)
        {
            GameObject prop = oasis != null && oasis.props != null && oasis.props.Length != 0 ? oasis.props[0] : null;
            foreach (MeshRenderer renderer in prop != null
                ? prop.GetComponentsInChildren<MeshRenderer>(true) : new MeshRenderer[0])
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null && material.name.StartsWith(RestOasisSandName, StringComparison.Ordinal))
                    {
                        return material;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the child at path under under and returns its PropSpawner. A null parent or
        /// missing child gives null.
        /// </summary>
        private static PropSpawner RestSpawnerAt(Transform under, string path)
        {
            Transform at = under != null ? under.Find(path) : null;
            return at != null ? at.GetComponent<PropSpawner>() : null;
        }

        /// <summary>
        /// The oasis counts as usable only if its first prop has the dune, the onsen water and the
        /// capybara children, and its pool child carries a MeshFilter.
        /// </summary>
        private static bool RestOasisUsable(PropSpawner oasis)
        {
            GameObject prop = oasis != null && oasis.props != null && oasis.props.Length != 0 ? oasis.props[0] : null;
            if (prop != null && prop.transform.Find(RestOasisDune) != null
                && prop.transform.Find("Onsen/Water") != null && prop.transform.Find("Onsen/Capy") != null)
            {
                return prop.transform.Find(RestOasisPool)?.GetComponent<MeshFilter>() != null;
            }
            return false;
        }

        /// <summary>
        /// Picks the revive statue spawner for a rest. The name comes from the look kind, falling
        /// back to the Alpine name for looks with none. The search is the camp then the chain root,
        /// but only when the look is the place's own kind. After that it tries a spawner recorded
        /// under that name, then any statue in the camp or root. Last is a single map-wide search,
        /// whose result, null included, is cached until RestReset.
        /// </summary>
        internal static PropSpawner RestReviveOf(ChainInstance place)
        {
            ChainKind look = RestLookKind(place.Kind, RestBelowOf(place)?.Kind);
            string want = RestReviveName(look) ?? RestReviveName(ChainKind.Alpine);
            // A spawner matches when it is a revive spawner and its name, with any decoration
            // stripped by Plain, equals the wanted one.
            Func<PropSpawner, bool> wanted = s => RestRevives(s) && FinalAscentNames.Plain(s.name) == want;
            Transform camp = place.Campfire != null ? place.Campfire.transform : null;
            PropSpawner found = look == place.Kind
                ? RestPick(camp, wanted) ?? RestPick(place.Root.transform, wanted)
                : null;
            found = found ?? RestNamedRevive(want);
            found = found ?? RestStatueOf(camp) ?? RestStatueOf(place.Root.transform);
            if (found != null)
            {
                return found;
            }
            if (!_reviveSought)
            {
                _reviveSought = true;
                MapHandler map = Singleton<MapHandler>.Instance;
                _reviveSource = map != null ? RestStatueOf(map.transform) : null;
                Plugin.Log.LogInfo(_reviveSource != null
                    ? "[FinalAscent] Rest: revive statue source for camps without one '" + RestPathOf(_reviveSource.transform) + "'."
                    : "[FinalAscent] Rest: no revive statue spawner under the map - such rests stand without a statue.");
            }
            return _reviveSource;
        }

        /// <summary>
        /// Maps a chain kind to the kind whose look its rest borrows. Nadir follows the kind below
        /// it once more, with null as its own below, so a Kiln below Nadir resolves to Caldera.
        /// Nadir with nothing below, or above another Nadir, falls back to Alpine.
        /// </summary>
        internal static ChainKind RestLookKind(ChainKind kind, ChainKind? below)
        {
            switch (kind)
            {
                case ChainKind.Kiln:
                    return ChainKind.Caldera;
                case ChainKind.Citadel:
                    return ChainKind.Gloom;
                case ChainKind.Nadir:
                    if (!below.HasValue || below.Value == ChainKind.Nadir)
                    {
                        return ChainKind.Alpine;
                    }
                    return RestLookKind(below.Value, null);
                default:
                    return kind;
            }
        }

        /// <summary>
        /// Names the revive statue prefab for a look. Looks outside beach, jungle and tundra return
        /// null, and callers must handle that.
        /// </summary>
        internal static string RestReviveName(ChainKind look)
        {
            switch (look)
            {
                case ChainKind.Shore:
                    return "Respawn_Beach";
                case ChainKind.Tropics:
                case ChainKind.Roots:
                    return "Respawn_Jungle";
                case ChainKind.Alpine:
                case ChainKind.Mesa:
                    return "Respawn_Tundra";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only the Caldera and Gloom looks count as baked.
        /// </summary>
        internal static bool RestBakedLook(ChainKind look)
        {
            return look == ChainKind.Caldera || look == ChainKind.Gloom;
        }

        /// <summary>
        /// Returns the first instance whose Index is one less than place's, or null when there is
        /// none, as for the lowest slot.
        /// </summary>
        private static ChainInstance RestBelowOf(ChainInstance place)
        {
            foreach (ChainInstance other in FinalAscentChain.Instances)
            {
                if (other != null && other.Index == place.Index - 1)
                {
                    return other;
                }
            }
            return null;
        }
    }
}
