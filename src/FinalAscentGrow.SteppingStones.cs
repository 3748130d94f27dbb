/*
 * Plans, lays and strings the extra footings and vines that let a rest island's chains reach
 * outward. A stepping stone is found by trying prop templates along a set of headings, sizing and
 * placing each one outward from the island, and keeping the first that does not crowd an existing
 * anchor and that the link picker gives a chain. Laying copies the chosen template into a group
 * with fresh view IDs and its behaviours stripped, then rescales it to the planned size. Vine
 * links are copied the same way and built at once, or deferred while inactive. A self-test returns
 * ok/FAIL lines for the picker and placement, and the rest shapes tongue widths, depths and top
 * vertices and a pond's sunken cell mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // Stepping stones: each family's templates, at most
        // RestStepTemplates of them, are ordered by the longer side of
        // their footprint (ties keep their order). Then, heading by heading,
        // the first template that can lay its top at the target without
        // crowding an anchor and that gets a chain becomes the plan.
        private static FinalAscentGrow.RestStepPlan RestStepFind(Transform root,
            Vector3 o, RestIsland island, RestLinkRule rule, List<RestLinkAnchor> anchors,
            string[] groups, string[] families, float target, float ground,
            Dictionary<Mesh, Vector3[]> cache, out List<RestLink> links)
        {
            // The list is created before any early exit, so a null plan still leaves the caller an
            // empty list rather than null.
            links = new List<RestLink>();
            // templates and contours are parallel lists: index i in one always matches index i in
            // the other.
            var templates = new List<Transform>();
            var contours = new List<List<Vector3>>();
            foreach (var family in families)
            {
                var byWidth = new List<KeyValuePair<float, int>>();
                // from marks where this family's block starts, so only that block is reordered and
                // earlier families keep their places.
                var from = templates.Count;
                foreach (var prop in RestLinkProps(root, groups, new[] { family }))
                {
                    // Only templates that actually produced a contour count toward the cap,
                    // because props whose mesh is unreadable are skipped before anything is added.
                    if (templates.Count - from >= RestStepTemplates)
                        break;
                    var mf = RestLinkReadable(prop);
                    if (mf == null) continue;
                    var rel = RestLinkWorld(mf, prop.position, cache);
                    var west = float.MaxValue;
                    var east = float.MinValue;
                    var south = float.MaxValue;
                    var north = float.MinValue;
                    // The footprint comes from the contour's x and z extents. Its width is the
                    // longer side, so a 4 by 6 footprint sorts as 6.
                    foreach (var v in rel)
                    {
                        west = Mathf.Min(west, v.x); east = Mathf.Max(east, v.x);
                        south = Mathf.Min(south, v.z); north = Mathf.Max(north, v.z);
                    }
                    // The key pairs the rounded width with the template's absolute index, which
                    // the sort uses to break ties.
                    byWidth.Add(new KeyValuePair<float, int>(
                        Round16(Mathf.Max(east - west, north - south)), templates.Count));
                    templates.Add(prop);
                    contours.Add(rel);
                }
                // List.Sort is not stable, so equal widths fall back to comparing indices, which
                // keeps their gathering order.
                byWidth.Sort((a, b) =>
                    a.Key == b.Key ? a.Value.CompareTo(b.Value) : a.Key.CompareTo(b.Key));
                var ordered = new List<Transform>();
                var cs = new List<List<Vector3>>();
                foreach (var pick in byWidth) { ordered.Add(templates[pick.Value]); cs.Add(contours[pick.Value]); }
                // The family block is always at the tail of both lists, so removing it and
                // appending the sorted copies puts it back in the same slots in width order.
                templates.RemoveRange(from, templates.Count - from);
                contours.RemoveRange(from, contours.Count - from);
                templates.AddRange(ordered);
                contours.AddRange(cs);
            }
            // Every template is tried at one heading before the next heading is tried. Within a
            // family the narrowest template comes first, and the families keep the order they were
            // given in.
            foreach (var heading in RestStepHeadings)
                for (var i = 0; i < templates.Count; i++)
                {
                    // A template is skipped when it is too short, would need a scale over 2.5, or
                    // RestLinkCap gives no landing.
                    if (!RestStepPlace(island, rule, contours[i], target, ground, heading,
                        out var pivot, out var scale, out var stone)) continue;
                    if (RestStepCrowds(stone, anchors)) continue;
                    // The id is the index the stone would have if appended, so its link can be
                    // found by matching Anchor against it.
                    stone.Id = anchors.Count;
                    // The picker runs on a copy, so the caller's anchor list is never changed by a
                    // trial.
                    var widened = new List<RestLinkAnchor>(anchors) { stone };
                    // A throwaway tally keeps this trial's refusal counts out of any caller's
                    // tally. Links found for the other anchors are discarded, and only the stone's
                    // own link matters.
                    var pick = RestLinkPick(island, widened, rule, new RestLinkTally())
                        .Find(l => l.Anchor == stone.Id);
                    if (pick == null) continue;
                    links.Add(pick);
                    return new RestStepPlan
                    {
                        Template = templates[i],
                        Pivot = pivot,
                        Scale = scale,
                        Heading = heading,
                        Anchor = stone,
                    };
                }
            return null;
        }

        /// <summary>
        /// Sizes and places one template contour so its top lands at target, centred past the
        /// rule's clearance along heading. It returns RestLinkCap's verdict on the placed contour.
        /// On any failure pivot, scale and anchor keep the defaults set first.
        /// </summary>
        internal static bool RestStepPlace(RestIsland island, RestLinkRule rule,
            List<Vector3> rel, float target, float ground, float heading,
            out Vector3 pivot, out float scale, out RestLinkAnchor anchor)
        {
            pivot = Vector3.zero;
            scale = 1f;
            anchor = default(RestLinkAnchor);
            if (rel == null || rel.Count == 0) return false;
            var top = float.MinValue;
            var bottom = float.MaxValue;
            var west = float.MaxValue;
            var east = float.MinValue;
            var south = float.MaxValue;
            var north = float.MinValue;
            foreach (var v in rel)
            {
                top = Mathf.Max(top, v.y); bottom = Mathf.Min(bottom, v.y);
                west = Mathf.Min(west, v.x); east = Mathf.Max(east, v.x);
                south = Mathf.Min(south, v.z); north = Mathf.Max(north, v.z);
            }
            // A template too short to scale up to the climb is refused.
            if (top - bottom < 0.5f) return false;
            // scaleUp is the stretch needed for the template's height to cover the drop from
            // target to ground. Example: target 20, ground 10, height 5 gives 2, raised by 0.03125
            // before rounding. A template already tall enough keeps scale 1 and is never shrunk.
            var scaleUp = (target - ground) / (top - bottom);
            scale = scaleUp > 1f ? Round16(scaleUp + 0.03125f) : 1f;
            if (scale > 2.5f) return false;
            // half is half the scaled longer footprint side. Example: an 8 by 6 footprint at scale
            // 1.5 gives 6.
            var half = 0.5f * Mathf.Max(east - west, north - south) * scale;
            // The stone's centre lies past the rule's clearance along the
            // heading: 0 is +z, 90 is +x.
            var clear = rule.Clear + 1.5f + half;
            var head = heading * Mathf.Deg2Rad;
            var cx = island.X + Mathf.Sin(head) * clear;
            var cz = island.Z + Mathf.Cos(head) * clear;
            // The scaled contour centre is subtracted so the footprint is centred on (cx, cz). The
            // y term puts the scaled top exactly at target; a contour whose top is 0 gets pivot.y
            // equal to target.
            pivot = new Vector3(
                Round16(cx - 0.5f * (west + east) * scale),
                Round16(target - top * scale),
                Round16(cz - 0.5f * (south + north) * scale));
            // The contour is rebuilt at the planned pivot and scale so RestLinkCap judges the
            // stone where it will actually stand.
            var world = new List<Vector3>(rel.Count);
            foreach (var v in rel)
                world.Add(pivot + v * scale);
            return RestLinkCap(world, island.X, island.Z, out anchor);
        }

        /// <summary>
        /// True when the stone's centre is within its own radius plus half the other anchor's
        /// radius of any anchor. Example: stone R 3 and anchor R 4 give 5, so centres 4.9 apart
        /// crowd and centres exactly 5 apart do not. An empty list never crowds.
        /// </summary>
        private static bool RestStepCrowds(RestLinkAnchor stone,
            List<RestLinkAnchor> anchors)
        {
            foreach (var a in anchors)
            {
                var dx = stone.Cx - a.Cx;
                var dz = stone.Cz - a.Cz;
                var side = stone.R + 0.5f * a.R;
                if (dx * dx + dz * dz < side * side) return true;
            }
            return false;
        }


        /// <summary>
        /// Builds the stone from a plan made by RestStepFind. o must be the same offset the plan's
        /// Pivot is measured from.
        /// </summary>
        private static GameObject RestStepLay(RestStepPlan step, Transform group, Vector3 o)
        {
            var template = step.Template;
            var made = UnityEngine.Object.Instantiate(template.gameObject, Cradle(), false);
            made.name = "TFA_RestStep";
            FinalAscentSegments.FreshViewIDs(made);
            // Every MonoBehaviour on the copy and its children is destroyed at once, leaving its
            // geometry and non-behaviour components.
            foreach (var behaviour in made.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
            made.transform.SetParent(group, false);
            // The copy takes the template's world rotation, not a rotation derived from the plan's
            // Heading.
            made.transform.SetPositionAndRotation(o + step.Pivot, template.rotation);
            // The scale is reset to the template's local scale and then corrected so the copy's
            // world x-scale equals the template's world x-scale times Scale under the new parent.
            // Example: template lossy x 2, Scale 1.5, copy lossy x 4 after reparenting gives a
            // factor 0.75 and a lossy x of 3.
            made.transform.localScale = template.localScale;
            var xs = made.transform.lossyScale.x;
            // A near-zero world scale skips the correction rather than dividing by it.
            if (Mathf.Abs(xs) > 1e-6f)
                made.transform.localScale = template.localScale
                    * (template.lossyScale.x * step.Scale / xs);
            return made;
        }

        /// <summary>
        /// Copies a vine prefab into group at at, aims its start point along fromUp and moves its
        /// endcap to to, aimed along toUp. The copy is handed back through made even when it has no
        /// JungleVine and null is returned.
        /// </summary>
        private static JungleVine RestLinkMake(GameObject prefab, Transform group,
            string name, Vector3 at, Vector3 to, Vector3 fromUp, Vector3 toUp,
            ref GameObject made)
        {
            made = UnityEngine.Object.Instantiate(prefab, Cradle(), false);
            made.name = name;
            FinalAscentSegments.FreshViewIDs(made);
            // Berry clusters and the children's colliders come off the copy.
            foreach (var behaviour in made.GetComponentsInChildren<BerryVine>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            // Child colliders take their whole GameObjects with them. A collider on the root
            // object itself is kept.
            foreach (var collider in made.GetComponentsInChildren<Collider>(true))
                if (collider != null && collider.gameObject != made)
                    UnityEngine.Object.DestroyImmediate(collider.gameObject);
            made.transform.SetParent(group, false);
            made.transform.SetPositionAndRotation(at, Quaternion.identity);
            var vine = made.GetComponent<JungleVine>();
            if (vine != null && vine.startPoint != null) vine.startPoint.transform.forward = fromUp;
            if (vine != null && vine.endcap != null)
            {
                vine.endcap.transform.position = to;
                vine.endcap.transform.forward = toUp;
            }
            return vine;
        }

        // A vine under an inactive object is built late, once it is live;
        // an active one is built at once.
        private static bool RestLinkString(JungleVine vine, Vector3 from,
            Vector3 to, float hang, Vector3 mid)
        {
            // Inactive case: the points are stored in the vine's local space, so they follow the
            // object if it moves before it goes live. The false return tells the caller nothing
            // has been built yet.
            if (!((Component)vine).gameObject.activeInHierarchy)
            {
                var late = ((Component)vine).gameObject.AddComponent<FinalAscentRestLinkLate>();
                var local = ((Component)vine).transform;
                late.From = local.InverseTransformPoint(from);
                late.To = local.InverseTransformPoint(to);
                late.Mid = local.InverseTransformPoint(mid);
                late.Hang = hang;
                return false;
            }

            // The flag is raised only for the duration of the build and is lowered in finally,
            // even if ForceBuildVine throws.
            FinalAscentVineLog.Replaying = true;
            try
            {
                vine.ForceBuildVine(from, to, hang, mid);
            }
            finally
            {
                FinalAscentVineLog.Replaying = false;
            }

            return true;
        }

        /// <summary>
        /// Geometry contract of `RestLinkPick`: both end landings on laid
        /// island surfaces, spans and sags in the rule, the whole curve over
        /// the floor; the rim lift; far/low/thin/unreachable anchors
        /// refused; the choice independent of the anchors' list order.
        /// </summary>
        internal static List<string> RestLinkSelfTest()
        {
            // A box's eight corners plus a grid on its top, as world
            // contours.
            List<Vector3> Box(float ax, float az, float size,
                float low, float top)
            {
                // Bit 0 of i picks the x side, bit 1 the height and bit 2 the z side; i = 5 gives
                // +x, low, +z. The 5 by 5 top grid brings the total to 33 points.
                var pts = new List<Vector3>();
                for (var i = 0; i < 8; i++)
                    pts.Add(new Vector3(ax + ((i & 1) != 0 ? 0.5f : -0.5f) * size,
                        (i & 2) != 0 ? top : low,
                        az + ((i & 4) != 0 ? 0.5f : -0.5f) * size));
                for (var u = 0; u <= 4; u++)
                    for (var v = 0; v <= 4; v++)
                        pts.Add(new Vector3(ax - 0.5f * size + size * u / 4f, top,
                            az - 0.5f * size + size * v / 4f));
                return pts;
            }
            var lines = new List<string>();
            // Each check appends one line: "ok" or "FAIL", the description, and the observed value
            // when one is given.
            Action<string, bool, string> check = (what, ok, got) =>
                lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            var inv = CultureInfo.InvariantCulture;
            var island = new RestIsland
            {
                X = 0f, Z = 0f, Top = NudgeRise, Radius = 14f, Seed = 7u,
            };
            var rule = new RestLinkRule
            {
                Clear = 26f, Reach = 53.5f, Floor = 12f, MinSpan = 6f,
                MaxSpan = 30f, SagShare = TrunkKeep, SagMin = 0.6f,
                SagMax = 3f, Rise = 10f,
            };
            // north and east are the cosine and sine of 20°, placing anchor 4 at the same range as
            // anchor 1 but 20° off its axis, so the check accepts exactly one of the two.
            var north = Mathf.Cos(20f * Mathf.Deg2Rad);
            var east = Mathf.Sin(20f * Mathf.Deg2Rad);
            var anchors = new List<RestLinkAnchor>
            {
                Anchor(0, -22f, 5f, 18f, 3f, 2f),
                Anchor(1, 36f, 0f, 17f, 3f, 2f),
                Anchor(2, 0f, 60f, 18f, 3f, 2f),
                Anchor(3, -36f, 0f, 10f, 3f, 2f),
                Anchor(4, 38f * north, 38f * east, 17f, 3f, 2f),
                Anchor(5, 0f, -40f, 17f, 3f, 2f),
                Anchor(6, 0f, -30f, 40f, 2.5f, 2f),
                Anchor(7, 0f, 35f, 22f, 3f, 2f),
                Anchor(8, -30f, -30f, 18f, 3f, 0.5f),
            };
            var tally = new RestLinkTally();
            // The check expects two picks and exactly one refusal in each of the seven tally
            // counters.
            var picked = RestLinkPick(island, anchors, rule, tally);
            var picks = new List<int>();
            foreach (var pick in picked) picks.Add(pick.Anchor);
            picks.Sort();
            check("rest links: pause area, far, low, thin, steep, blocked and crowded anchors refused; east (or its neighbour) and north chosen",
                picked.Count == 2 && picks.Contains(7) && picks.Contains(1) ^ picks.Contains(4)
                && tally.Inside == 1 && tally.Far == 1 && tally.Low == 1 && tally.Thin == 1
                && tally.Steep == 1 && tally.Blocked == 1 && tally.Crowded == 1,
                string.Join(",", picks) + " | " + tally);

            // The island end must sit at the surface plus Lift and lie radially between 0.82 and
            // 1.18 of the radius, widened by Inset and the jitter; with radius 14 that is 11.48 to
            // 16.52. Hang must equal minus twice Sag.
            var surfaced = true;
            var aloft = true;
            var floor = float.MaxValue;
            foreach (var pick in picked)
            {
                var anchor = anchors[pick.Anchor];
                var flat = Mathf.Sqrt(pick.From.x * pick.From.x + pick.From.z * pick.From.z);
                var want = Round16(RestSurface(island, pick.From.x, pick.From.z) + rule.Lift);
                surfaced &= Mathf.Abs(pick.From.y - want) < 1e-4f
                    && flat > 0.82f * island.Radius - rule.Inset - AlpineColourJitter
                    && flat < 1.18f * island.Radius + rule.Inset + AlpineColourJitter
                    && Mathf.Abs(pick.To.y - Round16(anchor.Top + rule.Lift)) < 1e-4f
                    && RestLinkRimLift(island, pick.From, pick.Mid, pick.To, rule) <= 0f
                    && pick.FromUp.y > 0.9f
                    && Mathf.Abs(pick.Hang + 2f * pick.Sag) < 1e-4f
                    && pick.Sag >= rule.SagMin - 1e-4f
                    && pick.Span >= rule.MinSpan && pick.Span <= rule.MaxSpan;
                // Thirty-three evenly spaced samples, t = 0 to 1, check the curve against the
                // floor less HullTeeReach.
                for (var i = 0; i <= 32; i++)
                {
                    var y = RestLinkPoint(pick.From, pick.Mid, pick.To, i / 32f).y;
                    floor = Mathf.Min(floor, y);
                    aloft &= y >= rule.Floor - HullTeeReach;
                }
            }
            check("rest links: island end on the laid surface up to the flank's lip, far end over the anchor top, sag and span in the rule, the curve over the island surface",
                surfaced, null);
            check("rest links: the whole curve stays over the floor", aloft && picked.Count > 0, floor.ToString("F2", inv));

            // The rim lift: positive for a curve sagging into the island
            // top, zero once it clears it.
            var riding = RestLinkRimLift(island, new Vector3(0f, 20.5f, 0f),
                new Vector3(15f, 16.5f, 0f), new Vector3(30f, 20.5f, 0f), rule);
            var bridged = RestLinkRimLift(island, new Vector3(0f, 23.5f, 0f),
                new Vector3(15f, 19.5f, 0f), new Vector3(30f, 23.5f, 0f), rule);
            check("rest links: a curve sagging into the island top needs its end lifted, one over it none",
                riding > 0.2f && bridged == 0f,
                string.Format(inv, "cut {0:0.00}", riding));

            // Order independence: the same anchors reversed list the same
            // chains.
            var reversed = new List<RestLinkAnchor>(anchors);
            // Chains are compared position by position, so the returned list's order must match as
            // well as its contents.
            reversed.Reverse();
            var again = RestLinkPick(island, reversed, rule, new RestLinkTally());
            var sameOrder = again.Count == picked.Count;
            for (var i = 0; sameOrder && i < picked.Count; i++)
                sameOrder = again[i].Anchor == picked[i].Anchor
                    && again[i].From == picked[i].From && again[i].To == picked[i].To
                    && again[i].Hang == picked[i].Hang;
            check("rest links: the choice ignores the anchors' order", sameOrder, null);

            // Four anchors sit on the four axes. The check passes only when exactly three chains
            // are dealt.
            var spread = new List<RestLinkAnchor>
            {
                Anchor(0, AlpineFlankFoot, 0f, 18f, 3f, 2f),
                Anchor(1, 0f, AlpineFlankFoot, 18f, 3f, 2f),
                Anchor(2, -34f, 0f, 18f, 3f, 2f),
                Anchor(3, 0f, -34f, 18f, 3f, 2f),
            };
            var dealt = RestLinkPick(island, spread, rule, new RestLinkTally());
            var two = "rest links: at most three per rest";
            var three = dealt.Count == 3;
            {
                var n = dealt.Count;
                check(two, three, n.ToString(inv));
            }

            var looking = new RestIsland
            {
                X = 0f, Z = 0f, Top = Round16(CalderaLowTide + CalderaRestAbove(10f)),
                Foot = 767f, Radius = 14f, Seed = 3u,
            };
            var slow = RestLinkRuleOf(ChainKind.Caldera, looking, 25.5f, 10f);
            var hush = CalderaHighTide;
            check("rest links Caldera rule: floor over the high tide plus 0.3 of the heat and a body, under the island top, chains up to 45 m, reach inside the eruption hush",
                slow.Floor >= hush + 3f + slow.Body - AlpineColourJitter
                && slow.Floor < looking.Top - 1f && slow.MaxSpan >= 45f
                && slow.Reach <= 70.5f && slow.Clear > 25.5f,
                string.Format(inv, "floor {0:0.00} top {1:0.00}", slow.Floor, looking.Top));
            var oasis = new RestIsland
            {
                X = 0f, Z = 0f, Top = Round16(790f),
                Radius = GloomRestRadius, Seed = 3u,
            };
            var shade = RestLinkRuleOf(ChainKind.Gloom, oasis, 29f, 10f);
            check("rest links Gloom rule: a hanging scout's head clears the sleep field top, floor under the island top, vines up to 50 m",
                shade.Floor - RestOasisCapyLeast >= 784f
                && shade.Floor < oasis.Top && shade.MaxSpan >= 50f,
                string.Format(inv, "floor {0:0.00} top {1:0.00}", shade.Floor, oasis.Top));

            // A 6 m box centred at x 40 has its near face at 37. The assertion expects the landing
            // at 38, one metre inside that face, at top 18, with R 3 and Low 0 from the box's
            // vertices.
            var caspStone = RestLinkCap(Box(40f, 0f, 6f, 0f, 18f), 0f, 0f, out var stone);
            check("rest links: an anchor's landing lies a step inside its top's near edge, at the top; footprint and bottom from all vertices",
                caspStone && stone.X == 38f && stone.Z == 0f
                && stone.Top == 18f && stone.Pull == 0f
                && Mathf.Abs(stone.Half - 4.25f) < AlpineColourJitter
                && stone.R == 3f && stone.Cx == 40f && stone.Low == 0f,
                string.Format(inv, "{0:0.00}/{1:0.00} top {2:0.00} half {3:0.00}",
                    stone.X, stone.Z, stone.Top, stone.Half));

            // The pillar stands 52 m out, with its top 2 m under the island top and its foot far
            // below.
            RestLinkCap(Box(52f, 0f, 6f, 770f, looking.Top - 2f), looking.X, looking.Z, out var reach);
            var rimTally = new RestLinkTally();
            var far = RestLinkPick(looking, new List<RestLinkAnchor> { reach }, slow, rimTally);
            var flies = far.Count == 1;
            for (var i = 0; flies && i <= 32; i++)
                flies = RestLinkPoint(far[0].From, far[0].Mid, far[0].To, i / 32f).y
                    >= slow.Floor - HullTeeReach;
            check("rest links Caldera: a pillar 52 m out gets a chain over 30 m long that stays over the heat floor",
                flies && far[0].Span > 30f && far[0].Span <= slow.MaxSpan,
                far.Count > 0 ? far[0].Span.ToString("F1", inv) : rimTally.ToString());

            const float lavaTop = 777f;
            const float side = 8f;
            // A 20 m tall template needs no stretch at heading 0, so the check expects scale 1, a
            // landing on +z, and a run from the centre past Clear plus 1.5.
            var ok = RestStepPlace(looking, slow, Box(0f, 0f, side, -20f, 0f),
                looking.Top - 1f, lavaTop, 0f, out var pivot, out var scale, out var landing);
            var run = Mathf.Sqrt(landing.Cx * landing.Cx + landing.Cz * landing.Cz) - landing.R;
            var bite = new RestLinkTally();
            var chains = RestLinkPick(looking, new List<RestLinkAnchor> { landing }, slow, bite);
            check("rest links stepping stone: ahead (+z) wholly beyond the pause area, top at the target, foot under the lava, carries a chain",
                ok && scale == 1f && landing.Cz > 0f
                && Mathf.Abs(landing.Cx) < AlpineColourJitter
                && run >= slow.Clear + 1.5f - AlpineColourJitter
                && landing.Top == Round16(looking.Top - 1f)
                && pivot.y - NudgeRise * scale <= lavaTop + AlpineColourJitter
                && chains.Count == 1,
                string.Format(inv, "pivot {0:0.00}/{1:0.00}/{2:0.00} scale {3:0.00} links {4} ({5})",
                    pivot.x, pivot.y, pivot.z, scale, chains.Count, bite));

            // The 10 m template must be stretched by between 1.8 and 2.5, while the 5 m one should
            // be refused because the stretch it would need is too large.
            var aloof = RestStepPlace(looking, slow, Box(0f, 0f, side, -10f, 0f),
                looking.Top - 1f, lavaTop, RestBeamHeight, out var pivot2, out var scale2, out var beam);
            var late = RestStepPlace(looking, slow, Box(0f, 0f, side, -5f, 0f),
                looking.Top - 1f, lavaTop, 0f, out _, out _, out _);
            check("rest links stepping stone: a short template scales up to reach under the lava (heading 90 lies east), a much shorter one is refused",
                aloof && scale2 > 1.8f && scale2 <= 2.5f
                && pivot2.y - 10f * scale2 <= lavaTop
                && beam.Cx > 0f && !late,
                string.Format(inv, "scale {0:0.00}", scale2));

            return lines;
        }

        /// <summary>The tongue's planned half-width at distance s along it.</summary>
        internal static float TonguePlanned(RestTongue g, float s, int side)
        {
            // The half-width tapers linearly from 14 at the root to 9 at Reach, with up to 3 more
            // that fades quadratically over the first 8 m. Example: with Reach 40, s = 4 gives
            // 13.5 + 0.75 = 14.25 before the seeded per-side factor.
            var along = Mathf.Clamp01(s / g.Reach);
            var half = 14f - 5f * along;
            var near = 1f - Mathf.Clamp01(s / 8f);
            half += 3f * near * near;
            half *= 1f + 0.08f * FinalAscentExitLip.Signed(s * 0.09f + side * 13.7f,
                side * 5.3f, g.Seed ^ 2017u);
            // Over the last 9 m a quarter-ellipse rounds the tip, with a floor of 0.22. Halfway
            // into it, e = 0.5 scales by about 0.866; at or past Reach it scales by 0.22.
            var tipStart = g.Reach - 9f;
            if (s > tipStart)
            {
                var e = Mathf.Min(1f, (s - tipStart) / 9f);
                half *= Mathf.Max(0.22f, Mathf.Sqrt(Mathf.Max(0f, 1f - e * e)));
            }
            return half;
        }

        internal static float TongueHalf(RestTongue g, int k, int side)
        {
            var planned = TonguePlanned(g, g.S(k), side);
            // Per-side limit arrays, when present, cap the planned width section by section. A
            // null array or an index past its end leaves the planned width unchanged.
            var limits = side < 0 ? g.Left : g.Right;
            if (limits == null || k >= limits.Length) return planned;
            return Mathf.Min(planned, limits[k]);
        }

        internal static float TongueHalfAt(RestTongue g, float s, int side)
        {
            var sections = g.Sections;
            // This maps s to a fractional section, with s = -Back giving 0 and s = Reach - 0.5
            // giving Sections. Example: Back 2, Reach 40.5 and 20 sections turn s = 19 into 10;
            // values between sections are linearly blended.
            var f = (s + g.Back) / (g.Reach - 0.5f + g.Back) * sections;
            if (f <= 0f) return TongueHalf(g, 0, side);
            if (f >= sections) return TongueHalf(g, sections, side);
            var k = Mathf.FloorToInt(f);
            var t = f - k;
            return TongueHalf(g, k, side) * (1f - t) + TongueHalf(g, k + 1, side) * t;
        }

        internal static float TongueDepth(RestTongue g, float s)
        {
            // The depth grows by TongueSlope per metre back from the tip, starting at 4 there. A
            // 6% seeded factor is applied, and the result is clamped to 4 through 60.
            return Mathf.Clamp((4f + TongueSlope * (g.Reach - s))
                * (1f + 0.06f * FinalAscentExitLip.Signed(s * 0.07f, 3.1f, g.Seed ^ 61u)),
                4f, 60f);
        }

        private static Vector3 TonguePoint(RestTongue g, float s, float t, float y)
        {
            // Out steps along the tongue and Along across it. The height is set outright rather
            // than added.
            var p = g.Root + g.Out * s + g.Along * t;
            p.y = y;
            return p;
        }

        internal static float TongueTopAt(RestTongue g, Vector3 p)
        {
            // The top height varies by 0.15 times a seeded signed value of the point's x and z,
            // each scaled by 0.27.
            return g.Top + 0.15f * FinalAscentExitLip.Signed(p.x * 0.27f, p.z * 0.27f, g.Seed ^ 81u);
        }

        private static Vector3 TongueTopVertex(RestTongue g, int k, int j)
        {
            // Column j's signed offset picks the side whose half-width applies. Columns with zero
            // drop get the varied top height; the others sit their fixed drop below Top.
            var q = TongueTopQ[j];
            var half = TongueHalf(g, k, q < 0f ? -1 : 1);
            var p = TonguePoint(g, g.S(k), q * half, g.Top - TongueTopDrop[j]);
            if (TongueTopDrop[j] == 0f) p.y = TongueTopAt(g, p);
            return p;
        }

        /// <summary>The pond's sink over the distance from its centre.</summary>
        internal static float TonguePondDip(float r)
        {
            // The dip is full inside RestPondIn, zero from RestPondOut, and eased between them
            // with a smoothstep. Example: halfway, t = 0.5 gives half the dip.
            if (r <= RestPondIn) return RestPondDip;
            if (r >= RestPondOut) return 0f;
            var t = (r - RestPondIn) / (RestPondOut - RestPondIn);
            return RestPondDip * (1f - t * t * (3f - 2f * t));
        }

        private static bool TonguePondCellNear(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector3 pond)
        {
            // The cell's bounding circle is centred on the mean of its four xz corners. A cell
            // counts as near when that circle comes within 0.5 of the pond's outer radius.
            var mid = (new Vector2(a.x + b.x + c.x + d.x, a.z + b.z + c.z + d.z)) * 0.25f;
            var radius = 0f;
            foreach (var v in new[] { a, b, c, d })
                radius = Mathf.Max(radius, (new Vector2(v.x, v.z) - mid).magnitude);
            return (mid - new Vector2(pond.x, pond.z)).magnitude
                < RestPondOut + radius + 0.5f;
        }

        // A cell's points on a 6x6 grid, sunk by the pond's dip.
        private static Vector3 TonguePondPoint(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            int i, int k, Vector3 pond)
        {
            var s = i / 6f;
            var t = k / 6f;
            Vector3 v;
            // Corners are used exactly and edges are interpolated along their own side, so
            // neighbouring cells share matching border points.
            if (i == 0 && k == 0) v = a;
            else if (i == 6 && k == 0) v = b;
            else if (i == 6 && k == 6) v = c;
            else if (i == 0 && k == 6) v = d;
            else if (k == 6) v = d + s * (c - d);
            else if (k == 0) v = a + s * (b - a);
            else if (i == 6) v = b + t * (c - b);
            else if (i == 0) v = a + t * (d - a);
            else v = t <= s ? a + s * (b - a) + t * (c - b) : a + t * (d - a) + s * (c - d);
            // The dip uses only the horizontal distance to the pond centre.
            v.y -= TonguePondDip(
                new Vector2(v.x - pond.x, v.z - pond.z).magnitude);
            return v;
        }

        // One pond cell's tiles, facing +Y.
        private static void TonguePondCell(List<Vector3> v, List<Vector2> u,
            List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 pond)
        {
            // Each cell adds 7 by 7 = 49 vertices, with UVs taken from world x and z times
            // TrunkKeep.
            const int n = 6;
            var start = v.Count;
            for (var i = 0; i <= n; i++)
                for (var k = 0; k <= n; k++)
                {
                    var p = TonguePondPoint(a, b, c, d, i, k, pond);
                    v.Add(p);
                    u.Add(new Vector2(p.x, p.z) * TrunkKeep);
                }
            var row = n + 1;
            for (var i = 0; i < n; i++)
                for (var k = 0; k < n; k++)
                {
                    // q is the vertex at row i, column k. Each grid square becomes two triangles
                    // oriented toward +Y, 72 in all per cell.
                    var q = start + i * row + k;
                    RestTri(v, t, q, q + row, q + row + 1, Vector3.up);
                    RestTri(v, t, q, q + row + 1, q + 1, Vector3.up);
                }
        }
    }
}
