/*
 * Checks the rest slab mesh, tests rest placement and ray casts, and lays links from a rest island
 * to nearby props. RestLinks is the entry point. It calls RestLinksLay, which finds the built rest
 * plan and derives a RestLinkRule. It then gathers anchors from the props under the group paths
 * and lets RestLinkPick filter, try, clear-check, score and space the candidate links. If no link
 * fits, a stepping stone search may supply links instead. Every link is a quadratic Bezier through
 * From, Mid and To, evaluated by RestLinkPoint, and one mesh-vertex cache is shared by the anchor
 * and stepping-stone searches.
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
        /// <summary>
        /// Checks a rest slab mesh: the expected triangle count, outward winding,
        /// no open edges, a flat top near the centre and enough depth below it.
        /// </summary>
        private static bool RestSlabShape(RestSlab s, out string got)
        {
            GrowMesh mesh = RestSlabMesh(s);
            int[] tris = mesh.Sub[0];
            // Number of quads the slab should have. The expected triangle count below is two
            // triangles per quad plus 48 more.
            int quads = RestLinkSamples * (2 * (RestRings.Length - 2) + 1);
            // The slab must have exactly that many triangles, and RestWound must find no triangle
            // facing in towards the vertex average.
            bool counted = tris.Length / 3 == 2 * quads + 48 && RestWound(mesh);
            int open = RestOpenEdges(mesh);
            // Number of top-surface vertices. Vertex 0 is the centre, followed by RestLinkSamples
            // groups of RestRings.Length - 1 ring vertices. The matching underside vertex sits
            // ring places later, which is why the loop reads V[i + ring].
            int ring = 1 + RestLinkSamples * (RestRings.Length - 1);
            float topOff = 0f;
            float under = float.MaxValue;
            for (int i = 0; i < ring; i++)
            {
                // Maps a vertex index to its ring. The centre maps to ring 0, and the others cycle
                // through rings 1 to Length - 1. For example, with four rings, i = 1, 2, 3 map to
                // rings 1, 2, 3, and i = 4 maps back to ring 1.
                int r = i == 0 ? 0 : 1 + (i - 1) % (RestRings.Length - 1);
                // Only rings at 0.75 or less count toward the flat-top check, so outer rings may
                // curve away from the centre height.
                if (RestRings[r] <= 0.75f)
                {
                    topOff = Mathf.Max(topOff, Mathf.Abs(mesh.V[i].y - s.Centre.y));
                }
                // Keeps the smallest vertical gap between a top vertex and the underside vertex
                // below it.
                under = Mathf.Min(under, mesh.V[i].y - mesh.V[i + ring].y);
            }
            got = string.Format(CultureInfo.InvariantCulture,
                "{0} triangles, {1} open edges, top within {2:0.00}, underside {3:0.0} below",
                tris.Length / 3, open, topOff, under);
            // Passes only with the exact count and winding, no open edge, every inner top vertex
            // within 0.121 of the centre height, and at least 0.4 of depth everywhere.
            return counted && open == 0 && topOff <= 0.121f && under >= 0.4f;
        }

        /// <summary>
        /// Counts edges that are not shared by exactly two triangles. An edge used once, or three
        /// or more times, counts as open. Vertices are matched by rounded position rather than
        /// index, so split vertices at the same spot still join.
        /// </summary>
        private static int RestOpenEdges(GrowMesh m)
        {
            int[] tris = m.Sub[0];
            Dictionary<string, int> edges = new Dictionary<string, int>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    string from = RestKey(m.V[tris[t + k]]);
                    string to = RestKey(m.V[tris[t + (k + 1) % 3]]);
                    // Orders the two ends ordinally so that edge A-B and edge B-A give the same
                    // key.
                    string key = string.CompareOrdinal(from, to) < 0 ? from + "|" + to : to + "|" + from;
                    int seen;
                    // A missing key leaves seen at 0, so a new edge starts at a count of 1.
                    edges.TryGetValue(key, out seen);
                    edges[key] = seen + 1;
                }
            }
            int open = 0;
            foreach (int uses in edges.Values)
            {
                open += uses != 2 ? 1 : 0;
            }
            return open;
        }

        /// <summary>
        /// Builds the position key from coordinates rounded to three decimals, using the invariant
        /// culture so that a decimal comma cannot clash with the separator. Points whose rounded
        /// strings match are treated as one.
        /// </summary>
        private static string RestKey(Vector3 p)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return p.x.ToString("F3", inv) + "," + p.y.ToString("F3", inv) + "," + p.z.ToString("F3", inv);
        }

        private static bool RestWound(GrowMesh m)
        {
            // Uses the average of all vertices as the reference point. Max(1, ...) keeps an empty
            // vertex array from dividing by zero.
            Vector3 centre = Vector3.zero;
            foreach (Vector3 v in m.V)
            {
                centre += v;
            }
            centre /= Mathf.Max(1, m.V.Length);
            int[] tris = m.Sub[0];
            int inward = 0;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 p0 = m.V[tris[t]];
                Vector3 p1 = m.V[tris[t + 1]];
                Vector3 p2 = m.V[tris[t + 2]];
                Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
                // Skips degenerate triangles. A triangle counts as inward when its normal points
                // from its own centre back toward the average vertex.
                if (normal.sqrMagnitude >= 1e-12f && Vector3.Dot(normal, (p0 + p1 + p2) / 3f - centre) < 0f)
                {
                    inward++;
                }
            }
            return inward == 0;
        }

        /// <summary>
        /// Runs the plan checks at RestFrom and at 500 percent, reporting each result through
        /// check(label, passed, null).
        /// </summary>
        internal static void RestPlanSelfTest(Action<string, bool, string> check)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (int percent in new int[] { RestFrom, 500 })
            {
                Vector3 route = PlanOf(ChainKind.Nadir).Growth[percent];
                Vector3 centre = new Vector3(0f, 870f, FlatCanyonLodFar);
                Vector3 normal = new Vector3(0f, NadirAxisY, NadirAxisZ).normalized;
                Vector3 nadir = RestNadirPoint(centre, normal, route);
                // Expected Nadir island height: halfway between NadirFloor and NadirWhole plus the
                // grown route height.
                float middle = NadirFloor + (NadirWhole + route.y) * 0.5f;
                check(string.Format("rest Nadir {0} %: island at y {1} = middle of the grown route {2}",
                        percent, nadir.ToString("F1", inv), middle.ToString("F1", inv)),
                    Mathf.Abs(nadir.y - middle) < AlpineColourJitter && Mathf.Abs(nadir.x) < 0.001f, null);

                float routeZ = PlanOf(ChainKind.Gloom).Growth[percent].z;
                float sleep = 787.65f;
                RestIsland island = RestGloomPlan(routeZ, 780f, sleep, 0xABCDu);
                // Runs the same plan with the sleep field below the water (770 against 780), so
                // the top should fall back to GloomRestAbove over the water.
                RestIsland low = RestGloomPlan(routeZ, 780f, 770f, 0xABCDu);
                // The Gloom island should sit midway along z between 3266 and the route's z at
                // this percent.
                float midWalk = (3266f + routeZ) * 0.5f;
                check(string.Format("rest Gloom {0} %: island z {1} mid-walk, x {2}, top ",
                            percent, island.Z.ToString("F0", inv), island.X.ToString("F1", inv))
                        + (island.Top - sleep).ToString("F2", inv) + " over the sleep field and "
                        + (island.Top - 780f).ToString("F2", inv) + " over the water, foot under the water",
                    Mathf.Abs(island.Z - midWalk) < AlpineColourJitter
                        && Mathf.Abs(island.X - 8f) <= 25.07f
                        && island.Top >= sleep + 6f - AlpineColourJitter
                        && island.Top >= 783.18f
                        && island.Foot < 778f
                        && Mathf.Abs(low.Top - 780f - GloomRestAbove) < AlpineColourJitter, null);
            }

            // Builds a 40-radius, 100-high tube around the y axis. The expected hit distances
            // follow from that radius: 40 from the centre, 100 - 40 = 60 from x 100 to the near
            // wall, and 100 + 40 = 140 to the far wall.
            RestSoup tube = RestTube(40f, RestLinkSamples);
            bool inside = tube.Cast(new Vector3(0f, 50f, 0f), Vector3.right, 100f, out float inDist, out Vector3 inNormal, false)
                && Mathf.Abs(inDist - 40f) < 0.6f && inNormal.x < -0.9f;
            bool outside = tube.Cast(new Vector3(100f, 50f, 0f), Vector3.left, 200f, out float outDist, out Vector3 outNormal, false)
                && Mathf.Abs(outDist - 60f) < 0.6f;
            // With front-only set, the ray from outside passes the near wall and stops at the far
            // wall 140 away, so the near wall's faces must point away from the outside ray.
            bool frontOnly = tube.Cast(new Vector3(100f, 50f, 0f), Vector3.left, 200f, out float backDist, out Vector3 backNormal, true)
                && Mathf.Abs(backDist - 140f) < 0.6f;
            check("rest soup: two-sided rays hit the tube from inside and outside, normals turned to the origin, front-only skips back faces",
                inside & outside & frontOnly, null);
        }

        /// <summary>
        /// Builds an open tube with one quad per side. Each quad's corners lie along the bisector
        /// of two neighbouring RestDir directions, scaled to radius r, from height 0 to 100.
        /// </summary>
        private static RestSoup RestTube(float r, int sides)
        {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                Vector2 from = (RestDir(i) + RestDir(i + 1)).normalized * r;
                Vector2 to = (RestDir(i + 1) + RestDir(i + 2)).normalized * r;
                int first = verts.Count;
                verts.Add(new Vector3(from.x, 0f, from.y));
                verts.Add(new Vector3(to.x, 0f, to.y));
                verts.Add(new Vector3(to.x, 100f, to.y));
                verts.Add(new Vector3(from.x, 100f, from.y));
                tris.AddRange(new int[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            RestSoup soup = new RestSoup();
            // Adds the mesh together with the values -10 and 110, which bracket the tube's 0 to
            // 100 height.
            soup.Add(verts.ToArray(), tris.ToArray(), -10f, 110f);
            return soup;
        }

        /// <summary>
        /// Derives the link limits from the chain kind, the island, the rest area radius (pause)
        /// and the lava height (heat). Body, Lift, Steep, Inset, Most, Apart, Skin and MinHalf are
        /// not set here, so they keep RestLinkRule's own values.
        /// </summary>
        internal static RestLinkRule RestLinkRuleOf(ChainKind kind, RestIsland island, float pause, float heat)
        {
            // Anchors within Clear of the island centre count as inside the rest area and are
            // never linked.
            RestLinkRule rule = new RestLinkRule { Clear = pause + 0.5f };
            if (kind == ChainKind.Caldera)
            {
                // Lava level is the island top minus CalderaRestAbove(heat), plus a fixed offset.
                // The floor adds 0.3 of heat and rule.Body above it, snapped by Round16.
                float lava = island.Top - CalderaRestAbove(heat) + 6.299988f;
                rule.MinSpan = 6f;
                rule.MaxSpan = 45f;
                rule.Reach = pause + 45f - 2f;
                rule.Floor = Round16(lava + 0.3f * heat + rule.Body);
                rule.SagShare = 0.1f;
                rule.SagMin = 0.6f;
                rule.SagMax = 5f;
                rule.Rise = 10f;
            }
            else
            {
                // Gloom water lies 6 below the island top, and the floor is 1 above the water. For
                // example, an island top of 790 gives water at 784 and a floor of 785.
                float water = island.Top - 6f;
                rule.MinSpan = 8f;
                rule.MaxSpan = 50f;
                rule.Reach = pause + 40f;
                rule.Floor = Round16(water + 1f);
                rule.SagShare = 0.12f;
                rule.SagMin = 0.8f;
                rule.SagMax = 6f;
                rule.Rise = 12f;
            }
            return rule;
        }

        internal static List<RestLink> RestLinkPick(RestIsland island, List<RestLinkAnchor> anchors, RestLinkRule rule, RestLinkTally tally)
        {
            // Sorts a copy by RestLinkOrder, so the results do not depend on the order the anchors
            // came in. The caller's list is left as it was.
            List<RestLinkAnchor> sorted = new List<RestLinkAnchor>(anchors);
            sorted.Sort(RestLinkOrder);
            List<RestLink> fit = new List<RestLink>();
            List<RestLinkAnchor> owner = new List<RestLinkAnchor>();
            for (int i = 0; i < sorted.Count; i++)
            {
                RestLinkAnchor anchor = sorted[i];
                float dx = anchor.X - island.X;
                float dz = anchor.Z - island.Z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Each refused anchor is tallied under the first test it fails, in this order:
                // inside, far, low, thin.
                if (dist <= rule.Clear)
                {
                    tally.Inside++;
                }
                else if (dist > rule.Reach)
                {
                    tally.Far++;
                }
                else if (anchor.Top + rule.Lift < rule.Floor + rule.SagMin)
                {
                    tally.Low++;
                }
                else if (anchor.Half < rule.MinHalf)
                {
                    tally.Thin++;
                }
                else if (dx * dx + dz * dz < 1e-06f)
                {
                    tally.Inside++;
                }
                else
                {
                    RestLink found = null;
                    int firstFault = 0;
                    // Tries each inset share in turn. Only a rim cut (fault 5) moves on to the
                    // next share; any other fault ends the attempt at once, because a different
                    // inset would not help.
                    foreach (float share in RestLinkInsets)
                    {
                        int fault = RestLinkTry(island, anchor, rule, rule.Inset * share, out RestLink tried);
                        if (fault == 0)
                        {
                            found = tried;
                            break;
                        }
                        firstFault = firstFault == 0 ? fault : firstFault;
                        if (fault != 5)
                        {
                            break;
                        }
                    }
                    if (found == null)
                    {
                        // Tallies the refusal by the first fault seen. If RestLinkInsets is empty,
                        // firstFault stays 0 and nothing is tallied.
                        tally.Short += firstFault == 1 ? 1 : 0;
                        tally.Long += firstFault == 2 ? 1 : 0;
                        tally.Steep += firstFault == 3 ? 1 : 0;
                        tally.Low += firstFault == 4 ? 1 : 0;
                        tally.Rim += firstFault == 5 ? 1 : 0;
                    }
                    else if (!RestLinkFree(found.From, found.Mid, found.To, sorted, i, rule))
                    {
                        tally.Blocked++;
                    }
                    else
                    {
                        found.Anchor = anchor.Id;
                        fit.Add(found);
                        owner.Add(anchor);
                    }
                }
            }

            // Sorts an index array rather than fit itself, so that fit and owner stay aligned.
            // Lower Score wins, and ties fall back to the anchor order.
            int[] order = new int[fit.Count];
            for (int n = 0; n < order.Length; n++)
            {
                order[n] = n;
            }
            Array.Sort(order, (p, q) => fit[p].Score != fit[q].Score
                ? fit[p].Score.CompareTo(fit[q].Score)
                : RestLinkOrder(owner[p], owner[q]));

            List<RestLink> picked = new List<RestLink>();
            foreach (int n in order)
            {
                // Picks greedily up to rule.Most links, taking the best score first.
                if (picked.Count >= rule.Most)
                {
                    break;
                }
                RestLink link = fit[n];
                Vector2 heading = RestLinkHeading(link);
                bool crowded = false;
                foreach (RestLink other in picked)
                {
                    // Rejects a link whose horizontal heading is too close to one already picked.
                    // For example, with Apart at 0.9, any link within about 26 degrees of a picked
                    // one is counted as crowded.
                    crowded |= Vector2.Dot(heading, RestLinkHeading(other)) > rule.Apart;
                }
                if (crowded)
                {
                    tally.Crowded++;
                }
                else
                {
                    picked.Add(link);
                }
            }
            return picked;
        }

        /// <summary>
        /// Tries one link from the island rim to an anchor. Returns 0 on success,
        /// else 1 too short, 2 too long, 3 too steep, 4 too low to sag, 5 cuts the rim.
        /// </summary>
        private static int RestLinkTry(RestIsland island, RestLinkAnchor anchor, RestLinkRule rule, float inset, out RestLink link)
        {
            link = null;
            // The caller has already excluded a zero distance, so the divisions below are defined.
            float dx = anchor.X - island.X;
            float dz = anchor.Z - island.Z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            float ux = dx / dist;
            float uz = dz / dist;
            // The start lies on the island edge toward the anchor, moved back toward the centre by
            // the inset.
            float edge = RestEdge(island, dx, dz, dist) - inset;
            float pull = anchor.Pull;
            float fromX = Round16(island.X + ux * edge);
            float fromZ = Round16(island.Z + uz * edge);
            Vector3 from = new Vector3(fromX, Round16(RestSurface(island, fromX, fromZ) + rule.Lift), fromZ);
            // The end is pulled back from the anchor toward the island by anchor.Pull and raised
            // to the anchor top plus Lift. All coordinates go through Round16.
            Vector3 to = new Vector3(Round16(anchor.X - ux * pull), Round16(anchor.Top + rule.Lift), Round16(anchor.Z - uz * pull));
            float sx = to.x - from.x;
            float sz = to.z - from.z;
            float span = Mathf.Sqrt(sx * sx + sz * sz);
            if (span < rule.MinSpan)
            {
                return 1;
            }
            if (span > rule.MaxSpan)
            {
                return 2;
            }
            float rise = to.y - from.y;
            // The rise must stay within both the absolute Rise limit and Steep times the span.
            if (Mathf.Abs(rise) > Mathf.Min(rule.Rise, rule.Steep * span))
            {
                return 3;
            }
            float room = Mathf.Min(from.y, to.y) - rule.Floor;
            // The sag is SagShare of the span, clamped to SagMin..SagMax, capped by the room above
            // the floor, then rounded down to a sixteenth. For example, with Gloom, a span of 30
            // gives 3.6. If the room is only 2.03, that becomes 2.0.
            float sag = Mathf.Floor(Mathf.Min(Mathf.Clamp(rule.SagShare * span, rule.SagMin, rule.SagMax), room) * 16f) / 16f;
            if (sag < 0.5f * rule.SagMin)
            {
                return 4;
            }
            // A quadratic Bezier passes half way to its middle control point at t = 0.5. Lowering
            // Mid by 2 * sag therefore drops the curve's centre by exactly sag.
            float hang = -2f * sag;
            Vector3 mid = new Vector3(0.5f * (from.x + to.x), 0.5f * (from.y + to.y) + hang, 0.5f * (from.z + to.z));
            if (RestLinkRimLift(island, from, mid, to, rule) > 0f)
            {
                return 5;
            }
            link = new RestLink
            {
                From = from,
                To = to,
                Mid = mid,
                Hang = hang,
                Span = span,
                Sag = sag,
                Score = span + 0.5f * Mathf.Abs(rise),
                FromUp = RestSurfaceUp(island, fromX, fromZ),
                ToUp = anchor.Up.sqrMagnitude > 1e-06f ? anchor.Up.normalized : Vector3.up
            };
            return 0;
        }

        /// <summary>
        /// Returns how far the curve dips under the island surface plus Skin, or 0 if it never
        /// does. It samples 47 interior points and only considers those within island.Reach of the
        /// centre horizontally.
        /// </summary>
        internal static float RestLinkRimLift(RestIsland island, Vector3 from, Vector3 mid, Vector3 to, RestLinkRule rule)
        {
            float lift = 0f;
            float reach = island.Reach * island.Reach;
            for (int i = 1; i < 48; i++)
            {
                float t = i / 48f;
                Vector3 p = RestLinkPoint(from, mid, to, t);
                float dx = p.x - island.X;
                float dz = p.z - island.Z;
                if (dx * dx + dz * dz <= reach)
                {
                    float under = RestSurface(island, p.x, p.z) + rule.Skin - p.y;
                    if (under > 0f)
                    {
                        // Divides each dip by 1 - t, so dips nearer the anchor end weigh more. For
                        // example, a dip of 0.2 at t = 0.5 gives 0.4.
                        lift = Mathf.Max(lift, under / (1f - t));
                    }
                }
            }
            return lift;
        }

        /// <summary>
        /// Estimates the surface normal from height differences over one unit in x and in z. For
        /// example, a surface rising 0.2 per unit in x gives the normalised vector (-0.2, 1, 0).
        /// </summary>
        internal static Vector3 RestSurfaceUp(RestIsland island, float x, float z)
        {
            float slopeX = RestSurface(island, x + 0.5f, z) - RestSurface(island, x - 0.5f, z);
            float slopeZ = RestSurface(island, x, z + 0.5f) - RestSurface(island, x, z - 0.5f);
            return new Vector3(-slopeX, 1f, -slopeZ).normalized;
        }

        /// <summary>
        /// Samples the curve at t = i / 24 for i from 1 to RestLinkSamples - 1. The link is refused
        /// if any sample falls below the floor by more than HullTeeReach.
        /// </summary>
        private static bool RestLinkFree(Vector3 from, Vector3 mid, Vector3 to, List<RestLinkAnchor> all, int self, RestLinkRule rule)
        {
            for (int i = 1; i < RestLinkSamples; i++)
            {
                Vector3 p = RestLinkPoint(from, mid, to, i / 24f);
                if (p.y < rule.Floor - HullTeeReach)
                {
                    return false;
                }
                for (int k = 0; k < all.Count; k++)
                {
                    RestLinkAnchor other = all[k];
                    // A sample collides with another anchor when its band from p.y - Body to p.y +
                    // 0.5 overlaps that prop's Low to Top + 0.3 range, and it lies within R + 0.5
                    // of the prop's centre horizontally.
                    if (k != self && p.y - rule.Body < other.Top + 0.3f && p.y + 0.5f > other.Low)
                    {
                        float dx = p.x - other.Cx;
                        float dz = p.z - other.Cz;
                        float r = other.R + 0.5f;
                        if (dx * dx + dz * dz < r * r)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Evaluates the quadratic Bezier. At t = 0 it returns from, at t = 1 it returns to, and at
        /// t = 0.5 it returns from/4 + mid/2 + to/4.
        /// </summary>
        internal static Vector3 RestLinkPoint(Vector3 from, Vector3 mid, Vector3 to, float t)
        {
            float u = 1f - t;
            return from * (u * u) + mid * (2f * u * t) + to * (t * t);
        }

        private static Vector2 RestLinkHeading(RestLink one)
        {
            Vector2 flat = new Vector2(one.To.x - one.From.x, one.To.z - one.From.z);
            // A link with no horizontal length gets +x as its heading, so the crowding dot product
            // stays defined.
            if (flat.sqrMagnitude <= 1e-06f)
            {
                return Vector2.right;
            }
            return flat.normalized;
        }

        /// <summary>
        /// Orders anchors by centre x, centre z, top, x, z, R, Half and then Low. Only anchors
        /// equal in all of these compare as 0.
        /// </summary>
        private static int RestLinkOrder(RestLinkAnchor first, RestLinkAnchor second)
        {
            int c = first.Cx.CompareTo(second.Cx);
            c = c != 0 ? c : first.Cz.CompareTo(second.Cz);
            c = c != 0 ? c : first.Top.CompareTo(second.Top);
            c = c != 0 ? c : first.X.CompareTo(second.X);
            c = c != 0 ? c : first.Z.CompareTo(second.Z);
            c = c != 0 ? c : first.R.CompareTo(second.R);
            c = c != 0 ? c : first.Half.CompareTo(second.Half);
            if (c == 0)
            {
                return first.Low.CompareTo(second.Low);
            }
            return c;
        }

        internal static void RestLinks(ChainInstance place)
        {
            // Only Caldera and Gloom places that have a rest at their percent get links.
            if (place == null || place.Root == null || !HasRest(place.Kind, place.Percent)
                || (place.Kind != ChainKind.Caldera && place.Kind != ChainKind.Gloom))
            {
                return;
            }
            string label = string.Format("{0} slot {1}", place.Kind, place.Index + 1);
            // Any exception is logged as a warning and goes no further, so the rest area is kept
            // without links. The slot number in the label is one-based.
            try
            {
                Plugin.Log.LogInfo(Tag + " Rest links " + label + ": " + RestLinksLay(place) + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("{0} Rest links {1} failed - the rest stands without them: {2}", Tag, label, ex));
            }
        }

        private static string RestLinksLay(ChainInstance place)
        {
            Transform root = place.Root.transform;
            Vector3 origin = root.position;
            // Uses the first built plan for this place that has both an island and a holder.
            RestDecorPlan plan = RestBuilt.Find(p => p.Place == place && p.Island != null && p.Holder != null);
            FinalAscentRestArea area = plan != null ? plan.Holder.GetComponent<FinalAscentRestArea>() : null;
            if (area == null)
            {
                return "no rest island";
            }
            bool caldera = place.Kind == ChainKind.Caldera;
            RestIsland island = plan.Island;
            Transform river = caldera ? root.Find(CalderaRiverPath) : null;
            Lava lava = river != null ? river.GetComponent<Lava>() : null;
            // Takes the heat from the Lava component on the Caldera river, or uses 10 when there
            // is none.
            float heat = lava != null ? lava.height : 10f;
            RestLinkRule rule = RestLinkRuleOf(place.Kind, island, area.Radius, heat);
            string vinePath = caldera ? CalderaLinkVines : GloomLinkVines;
            GameObject vine = RestLinkPrefab(root.Find(vinePath));
            if (vine == null)
            {
                return "no vine prefab under '" + vinePath + "'";
            }
            string[] groups = caldera ? CalderaLinkGroups : GloomLinkGroups;
            Dictionary<Mesh, Vector3[]> cache = new Dictionary<Mesh, Vector3[]>();
            List<string> names = new List<string>();
            // Collects anchors from within Reach + 60 of the island. names is filled in step with
            // the anchors, so an anchor's Id indexes its name.
            List<RestLinkAnchor> anchors = RestLinkAnchors(root, groups, caldera ? CalderaLinkFamilies : GloomLinkFamilies,
                origin, island, rule.Reach + 60f, names, cache);
            RestLinkTally tally = new RestLinkTally();
            List<RestLink> links = RestLinkPick(island, anchors, rule, tally);
            CultureInfo inv = CultureInfo.InvariantCulture;
            string what = caldera ? "chain" : "vine";
            RestStepPlan stone = null;
            if (links.Count == 0)
            {
                // If no link fits, looks for a stepping stone between 1 below the island top and 2
                // below the lava or water level. The search also hands back links through its out
                // parameter.
                float stoneTop = (caldera ? island.Top - CalderaRestAbove(heat) : RestGloomWater(root, island)) - 2f;
                stone = RestStepFind(root, origin, island, rule, anchors, groups, caldera ? CalderaStepFamilies : GloomStepFamilies,
                    island.Top - 1f, stoneTop, cache, out links);
            }
            string refused = string.Format(inv, "{0} prop(s) near, refused: {1}", anchors.Count, tally);
            if (links.Count == 0)
            {
                return string.Format(inv, "no {0} - {1}; no stepping stone fits (floor {2:0.0}, top {3:0.0})",
                    what, refused, rule.Floor, island.Top);
            }

            GameObject holder = new GameObject("TFA_RestLinks");
            // The link holder is placed under the rest area as its last child.
            holder.transform.SetParent(area.transform, false);
            holder.transform.SetAsLastSibling();
            // The print is built up step by step: vine name and count, then the stone's pose, then
            // each link that is laid. Each step folds in the previous value.
            uint print = Print(new object[] { "links", vine.name, links.Count });
            string stoneNote = "";
            if (stone != null)
            {
                RestStepLay(stone, holder.transform, origin);
                names.Add("stepping stone '" + stone.Template.name + "'");
                print = Print(new object[] { print, stone.Pivot, stone.Scale, stone.Heading });
                stoneNote = string.Format(inv,
                    "; stepping stone from '{0}' at x {1:0.0} z {2:0.0} (heading {3:+0;-0;0} from the route ahead, scale {4:0.00})",
                    RestPathOf(stone.Template), stone.Pivot.x, stone.Pivot.z, stone.Heading, stone.Scale);
            }

            List<string> parts = new List<string>();
            int strung = 0;
            int asleep = 0;
            int failed = 0;
            string firstError = null;
            for (int i = 0; i < links.Count; i++)
            {
                RestLink link = links[i];
                GameObject made = null;
                try
                {
                    // made is passed by ref so that a partly built copy can be destroyed if a
                    // later step throws.
                    JungleVine copy = RestLinkMake(vine, holder.transform, "TFA_RestLink" + (i + 1).ToString(inv),
                        origin + link.From, origin + link.To, link.FromUp, link.ToUp, ref made);
                    if (copy == null)
                    {
                        throw new InvalidOperationException("copy without a JungleVine");
                    }
                    // A false result from RestLinkString counts the vine as asleep rather than as
                    // failed.
                    if (RestLinkString(copy, origin + link.From, origin + link.To, link.Hang, origin + link.Mid))
                    {
                        strung++;
                    }
                    else
                    {
                        asleep++;
                    }
                }
                catch (Exception ex)
                {
                    // Only the first error's type and message are kept for the summary.
                    failed++;
                    firstError = firstError ?? ex.GetType().Name + ": " + ex.Message;
                    if (made != null)
                    {
                        UnityEngine.Object.DestroyImmediate(made);
                    }
                    continue;
                }
                print = Print(new object[] { print, link.From, link.To, link.Hang });
                parts.Add(string.Format(inv, "{0} span {1:0.0} rise {2:+0.0;-0.0} sag {3:0.0}",
                    names[link.Anchor], link.Span, link.To.y - link.From.y, link.Sag));
            }
            return string.Format(inv,
                "{0} {1}(s) '{2}' - {3}{4}; {5} strung{6}{7}; floor {8:0.0}, top {9:0.0}, {10} print {11:x8}",
                links.Count, what, vine.name, string.Join("; ", parts), stoneNote, strung,
                asleep > 0 ? string.Format(", {0} asleep (strung when they wake)", asleep) : "",
                failed > 0 ? string.Format(", {0} FAILED and removed ({1})", failed, firstError) : "",
                rule.Floor, island.Top, refused, print);
        }

        private static float RestGloomWater(Transform root, RestIsland island)
        {
            Transform water = root.Find(GloomWaterPath);
            if (water == null)
            {
                return island.Top - 6f - GloomSleepOverWater;
            }
            // Returns the water height relative to the chain root. Without a water object, it
            // falls back to 6 plus GloomSleepOverWater below the island top.
            return water.position.y - root.position.y;
        }

        private static GameObject RestLinkPrefab(Transform at)
        {
            PropSpawner spawner = at != null ? at.GetComponent<PropSpawner>() : null;
            if (spawner == null)
            {
                return null;
            }
            // Reads the override list when the spawner has one and it is set, and otherwise reads
            // its props array. A null array becomes empty.
            GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects
                : spawner.props;
            if (props == null)
            {
                props = new GameObject[0];
            }
            foreach (GameObject prop in props)
            {
                JungleVine vine = prop != null ? prop.GetComponent<JungleVine>() : null;
                // Returns the first prop that has a JungleVine with the default collider type and
                // a child named "Mesh".
                if (vine != null && vine.colliderType == default(JungleVine.ColliderType) && prop.transform.Find("Mesh") != null)
                {
                    return prop;
                }
            }
            return null;
        }

        private static List<RestLinkAnchor> RestLinkAnchors(Transform root, string[] groups, string[] families, Vector3 o,
            RestIsland island, float reach, List<string> names, Dictionary<Mesh, Vector3[]> cache)
        {
            List<RestLinkAnchor> found = new List<RestLinkAnchor>();
            foreach (Transform prop in RestLinkProps(root, groups, families))
            {
                Vector3 local = prop.position - root.position;
                float dx = local.x - island.X;
                float dz = local.z - island.Z;
                // Filters by horizontal distance from the island centre, measured from the root,
                // before RestLinkShape builds the anchor.
                if (dx * dx + dz * dz <= reach * reach && RestLinkShape(prop, o, island, cache, out RestLinkAnchor anchor))
                {
                    // The Id is the anchor's index in found, and it matches the name added just
                    // after.
                    anchor.Id = found.Count;
                    found.Add(anchor);
                    names.Add(RestLinkFamily(prop.parent) + " '" + prop.name + "'");
                }
            }
            return found;
        }

        /// <summary>
        /// Lazily yields candidate props. It walks each group path, keeps steps whose family is
        /// listed, that have a LevelGenStep and that FinalAscentSolo.UnderHidden does not flag, and
        /// yields their active children.
        /// </summary>
        private static IEnumerable<Transform> RestLinkProps(Transform root, string[] groups, string[] families)
        {
            foreach (string path in groups)
            {
                Transform group = root.Find(path);
                if (group == null)
                {
                    continue;
                }
                foreach (Transform step in group)
                {
                    if (Array.IndexOf(families, RestLinkFamily(step)) < 0
                        || step.GetComponent<LevelGenStep>() == null
                        || FinalAscentSolo.UnderHidden(step))
                    {
                        continue;
                    }
                    foreach (Transform prop in step)
                    {
                        // Skips props with a PhotonView or an Item anywhere below them, including
                        // inactive children.
                        if (prop.gameObject.activeSelf
                            && prop.GetComponentInChildren<PhotonView>(true) == null
                            && prop.GetComponentInChildren<Item>(true) == null)
                        {
                            yield return prop;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The family is the plain step name up to its first '~'. For example, "Rock~3" gives
        /// "Rock", and a name without '~' is returned whole.
        /// </summary>
        private static string RestLinkFamily(Transform step)
        {
            string name = FinalAscentNames.Plain(step.name);
            int cut = name.IndexOf('~');
            if (cut < 0)
            {
                return name;
            }
            return name.Substring(0, cut);
        }
    }
}
