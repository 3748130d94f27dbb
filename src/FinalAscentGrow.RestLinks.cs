/*
 * Chooses and lays hanging vine or chain links from a Caldera or Gloom rest island out to nearby
 * props. RestLinks guards the place and logs the outcome, and RestLinksLay gathers everything it
 * needs: the island plan, the rule, the vine prefab, and anchors read from prop meshes.
 * RestLinkPick then filters the anchors, tries a curved link for each through RestLinkTry, and
 * keeps the cheapest links whose headings differ. Each kept link is a quadratic curve (from, mid,
 * to) that RestLinkPoint samples for the rim and obstacle checks. When no link fits, a stepping
 * stone stands in. A per-call dictionary of mesh vertices is shared between anchor reading and the
 * stone search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    //--------------------------------------------------------- rest: picking

    /// <summary>The links worth stringing: each anchor in reach is tried at every
    /// inset, the rejects are counted by reason, and the cheapest fits win as long
    /// as no two head the same way.</summary>
    internal static List<RestLink> RestLinkPick(RestIsland island, List<RestLinkAnchor> anchors, RestLinkRule rule,
        RestLinkTally tally)
    {
        // Works on a sorted copy so that the results, and the self index passed to RestLinkFree,
        // depend only on anchor values and not on the caller's list order.
        var sorted = new List<RestLinkAnchor>(anchors);
        sorted.Sort(RestLinkOrder);
        var fit = new List<RestLink>();
        var owner = new List<RestLinkAnchor>();
        for (int i = 0; i < sorted.Count; i++)
        {
            RestLinkAnchor anchor = sorted[i];
            // Positions are horizontal offsets from the island's axis.
            float dx = anchor.X - island.X, dz = anchor.Z - island.Z;
            float away = Mathf.Sqrt(dx * dx + dz * dz);
            if (away <= rule.Clear)
            {
                tally.Inside++;
                continue;
            }

            if (away > rule.Reach)
            {
                tally.Far++;
                continue;
            }

            // An anchor whose lifted top cannot sit at least SagMin above the floor could never
            // hold a sagging link.
            if (anchor.Top + rule.Lift < rule.Floor + rule.SagMin)
            {
                tally.Low++;
                continue;
            }

            if (anchor.Half < rule.MinHalf)
            {
                tally.Thin++;
                continue;
            }

            // Guards the division by the distance in RestLinkTry.
            if (dx * dx + dz * dz < 1e-6f)
            {
                tally.Inside++;
                continue;
            }

            RestLink link = null;
            // Keeps the reason from the first inset tried, so a failing anchor is tallied once,
            // under that first reason.
            int first = 0;
            foreach (float share in RestLinkInsets)
            {
                RestLink tried;
                // Each share scales rule.Inset, moving the start further in from the island's
                // edge.
                int why = RestLinkTry(island, anchor, rule, rule.Inset * share, out tried);
                if (why == 0)
                {
                    link = tried;
                    break;
                }

                first = first == 0 ? why : first;
                // Only a rim hit (5) goes on to the next inset; any other reason ends the tries
                // for this anchor.
                if (why != 5)
                {
                    break;
                }
            }

            if (link == null)
            {
                switch (first)
                {
                    case 1: tally.Short++; break;
                    case 2: tally.Long++; break;
                    case 3: tally.Steep++; break;
                    case 4: tally.Low++; break;
                    case 5: tally.Rim++; break;
                }
            }
            else if (!RestLinkFree(link.From, link.Mid, link.To, sorted, i, rule))
            {
                tally.Blocked++;
            }
            else
            {
                link.Anchor = anchor.Id;
                fit.Add(link);
                // owner runs in step with fit, so index p of either list belongs to the same
                // anchor for the tie-break below.
                owner.Add(anchor);
            }
        }

        int[] order = new int[fit.Count];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }

        // Sorts cheapest score first; equal scores fall back to the anchor order, so the pick is
        // repeatable.
        Array.Sort(order, (p, q) => fit[p].Score != fit[q].Score
            ? fit[p].Score.CompareTo(fit[q].Score) : RestLinkOrder(owner[p], owner[q]));

        var picked = new List<RestLink>();
        foreach (int index in order)
        {
            // Caps the number of links at rule.Most.
            if (picked.Count >= rule.Most)
            {
                break;
            }

            RestLink candidate = fit[index];
            Vector2 heading = RestLinkHeading(candidate);
            bool crowded = false;
            foreach (RestLink other in picked)
            {
                // A dot product above Apart means the headings are too close. For example, Apart
                // 0.5 refuses a link within 60 degrees of one already picked.
                crowded |= Vector2.Dot(heading, RestLinkHeading(other)) > rule.Apart;
            }

            // Crowded candidates are skipped, not kept as backups, so a more costly link in a free
            // direction can still take the slot.
            if (crowded)
            {
                tally.Crowded++;
            }
            else
            {
                picked.Add(candidate);
            }
        }

        return picked;
    }

    /// <summary>One link from the island's edge (pulled in by the inset) to the
    /// anchor. 0 when it fits; else why not: 1 short, 2 long, 3 steep, 4 no room
    /// to sag, 5 through the island's rim.</summary>
    private static int RestLinkTry(RestIsland island, RestLinkAnchor a, RestLinkRule rule, float inset, out RestLink link)
    {
        link = null;
        float dx = a.X - island.X, dz = a.Z - island.Z;
        float away = Mathf.Sqrt(dx * dx + dz * dz);
        // away is above zero here because RestLinkPick has already dropped anchors at the axis.
        float ux = dx / away, uz = dz / away;
        // RestEdge gives the island's edge distance along this direction, and the inset pulls the
        // start back inside it.
        float edge = RestEdge(island, dx, dz, away) - inset;
        float pull = a.Pull;
        float fx = Round16(island.X + ux * edge);
        float fz = Round16(island.Z + uz * edge);
        Vector3 from = new Vector3(fx, Round16(RestSurface(island, fx, fz) + rule.Lift), fz);
        // The end sits Pull back from the anchor toward the island, at the anchor's top plus Lift.
        Vector3 to = new Vector3(Round16(a.X - ux * pull), Round16(a.Top + rule.Lift), Round16(a.Z - uz * pull));

        float sx = to.x - from.x, sz = to.z - from.z;
        // span is horizontal only; the height difference is judged apart from it, as rise.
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
        // The allowed rise is the smaller of a fixed cap and a slope times span. For example, Rise
        // 4, Steep 0.5 and span 6 allow 3.
        if (Mathf.Abs(rise) > Mathf.Min(rule.Rise, rule.Steep * span))
        {
            return 3;
        }

        // room is how far the lower end stands above the floor, which bounds how deep the link may
        // sag.
        float room = Mathf.Min(from.y, to.y) - rule.Floor;
        // The sag is SagShare of the span, clamped to [SagMin, SagMax], capped by room and floored
        // to a sixteenth. For example, 0.1 x 20 = 2, with room 1.5, gives 1.5 (24/16).
        float sag = Mathf.Floor(Mathf.Min(Mathf.Clamp(rule.SagShare * span, rule.SagMin, rule.SagMax), room) * 16f) / 16f;
        // Less than half of SagMin is too shallow to count as a hanging link.
        if (sag < 0.5f * rule.SagMin)
        {
            return 4;
        }

        // A quadratic curve passes through 0.25 from + 0.5 mid + 0.25 to at t = 0.5. With mid
        // lowered by hang = -2 sag below the chord's midpoint, the curve's middle hangs exactly
        // sag below the chord.
        float hang = -2f * sag;
        Vector3 mid = new Vector3(0.5f * (from.x + to.x), 0.5f * (from.y + to.y) + hang, 0.5f * (from.z + to.z));
        // Any nonzero lift means some sample lies closer than the skin to the island surface.
        if (RestLinkRimLift(island, from, mid, to, rule) > 0f)
        {
            return 5;
        }

        link = new RestLink
        {
            From = from, To = to, Mid = mid, Hang = hang, Span = span, Sag = sag,
            Score = span + 0.5f * Mathf.Abs(rise),
            FromUp = RestSurfaceUp(island, fx, fz),
            ToUp = a.Up.sqrMagnitude > 1e-6f ? a.Up.normalized : Vector3.up,
        };
        return 0;
    }

    /// <summary>How far the link's start must rise so that its curve clears the
    /// island's surface by the skin; 0 when it already does.</summary>
    internal static float RestLinkRimLift(RestIsland island, Vector3 from, Vector3 mid, Vector3 to, RestLinkRule rule)
    {
        // Returns the largest requirement over all samples; only whether it is above zero matters
        // in RestLinkTry.
        float lift = 0f;
        float reach = island.Reach * island.Reach;
        // Samples t = 1/48 to 47/48, leaving out both ends, since the start sits on the surface by
        // design.
        for (int i = 1; i < 48; i++)
        {
            float t = i / 48f;
            Vector3 p = RestLinkPoint(from, mid, to, t);
            float dx = p.x - island.X, dz = p.z - island.Z;
            // Samples outside the island's horizontal reach cannot touch its surface and are
            // skipped.
            if (dx * dx + dz * dz > reach)
            {
                continue;
            }

            float under = RestSurface(island, p.x, p.z) + rule.Skin - p.y;
            if (under > 0f)
            {
                // The shortfall is divided by (1 - t), so the same shortfall asks more lift
                // further from the start. For example, 0.2 short at t = 0.5 asks for 0.4.
                lift = Mathf.Max(lift, under / (1f - t));
            }
        }

        return lift;
    }

    /// <summary>The island surface's normal at a point, from central differences.</summary>
    internal static Vector3 RestSurfaceUp(RestIsland island, float x, float z)
    {
        // Samples half a unit either side, so the difference over one unit is the slope.
        float slopeX = (RestSurface(island, x + 0.5f, z) - RestSurface(island, x - 0.5f, z)) / 1f;
        float slopeZ = (RestSurface(island, x, z + 0.5f) - RestSurface(island, x, z - 0.5f)) / 1f;
        // A height field's normal is (-dh/dx, 1, -dh/dz), normalised.
        return new Vector3(-slopeX, 1f, -slopeZ).normalized;
    }

    /// <summary>True when the link's curve stays above the floor and clear of
    /// every other anchor's prop.</summary>
    private static bool RestLinkFree(Vector3 from, Vector3 mid, Vector3 to, List<RestLinkAnchor> all, int self,
        RestLinkRule rule)
    {
        for (int i = 1; i < RestLinkSamples; i++)
        {
            Vector3 p = RestLinkPoint(from, mid, to, i / (float)RestLinkSamples);
            // Fails as soon as any sample falls more than HullTeeReach below the floor.
            if (p.y < rule.Floor - HullTeeReach)
            {
                return false;
            }

            for (int k = 0; k < all.Count; k++)
            {
                RestLinkAnchor other = all[k];
                // An obstacle counts only when the link's body and the prop overlap in height: the
                // band runs from the prop's Low - 0.5 up to its Top + 0.3 + Body. The link's own
                // anchor is skipped through its index in the same sorted list.
                if (k == self || p.y - rule.Body >= other.Top + 0.3f || p.y + 0.5f <= other.Low)
                {
                    continue;
                }

                float dx = p.x - other.Cx, dz = p.z - other.Cz;
                // Each prop is treated as a vertical cylinder of its footprint radius plus half a
                // unit.
                float r = other.R + 0.5f;
                if (dx * dx + dz * dz < r * r)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Quadratic Bezier point: from at t = 0, to at t = 1, pulled toward mid between them.
    /// </summary>
    internal static Vector3 RestLinkPoint(Vector3 from, Vector3 mid, Vector3 to, float t)
    {
        float u = 1f - t;
        return from * (u * u) + mid * (2f * u * t) + to * (t * t);
    }

    private static Vector2 RestLinkHeading(RestLink one)
    {
        Vector2 d = new Vector2(one.To.x - one.From.x, one.To.z - one.From.z);
        // A link with no horizontal length falls back to +x, so the heading comparison always has
        // a unit vector.
        return d.sqrMagnitude > 1e-6f ? d.normalized : Vector2.right;
    }

    /// <summary>A fixed order over anchors, so the pick never hangs on the
    /// hierarchy's order.</summary>
    private static int RestLinkOrder(RestLinkAnchor a, RestLinkAnchor b)
    {
        // A lexicographic comparison over the footprint centre, top, anchor point, radius, half
        // width and low. It returns 0 only when every one of these fields is equal.
        int c = a.Cx.CompareTo(b.Cx);
        c = c != 0 ? c : a.Cz.CompareTo(b.Cz);
        c = c != 0 ? c : a.Top.CompareTo(b.Top);
        c = c != 0 ? c : a.X.CompareTo(b.X);
        c = c != 0 ? c : a.Z.CompareTo(b.Z);
        c = c != 0 ? c : a.R.CompareTo(b.R);
        c = c != 0 ? c : a.Half.CompareTo(b.Half);
        return c != 0 ? c : a.Low.CompareTo(b.Low);
    }

    //----------------------------------------------------------------- the rest

    /// <summary>Strings links from a Caldera or Gloom rest island out to the props
    /// around it. A failure is logged and the rest stands without them.</summary>
    internal static void RestLinks(ChainInstance place)
    {
        // Returns quietly unless the place exists, has a rest, and is a Caldera or a Gloom.
        if (place == null || place.Root == null || !HasRest(place.Kind, place.Percent)
            || place.Kind != ChainKind.Caldera && place.Kind != ChainKind.Gloom)
        {
            return;
        }

        string name = string.Format("{0} slot {1}", place.Kind, place.Index + 1);
        // Any exception while laying is logged as a warning and goes no further, so the place
        // keeps its rest without links.
        try
        {
            var told = RestLinksLay(place);
            Plugin.Log.LogInfo("[FinalAscent] Rest links " + name + ": " + told + ".");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(string.Format("{0} Rest links {1} failed - the rest stands without them: {2}",
                Tag, name, ex));
        }
    }

    /// <summary>Lays the links (or a stepping stone when none fit) and tells what
    /// it did, for the log.</summary>
    private static string RestLinksLay(ChainInstance place)
    {
        Transform root = place.Root.transform;
        Vector3 o = root.position;
        // The rest's plan must already be built, with both an island and a holder, before any link
        // can be laid.
        RestDecorPlan placed = RestBuilt.Find(p => ReferenceEquals(p.Place, place)
                                                   && p.Island != null && p.Holder != null);
        FinalAscentRestArea room = placed != null
            ? placed.Holder.GetComponent<FinalAscentRestArea>() : null;
        if (room == null)
        {
            return "no rest island";
        }

        bool caldera = place.Kind == ChainKind.Caldera;
        RestIsland island = placed.Island;
        Transform stream = caldera ? root.Find(CalderaRiverPath) : null;
        Lava lava = stream != null ? stream.GetComponent<Lava>() : null;
        // Without a lava component, the lava surface is taken as 10 above the root.
        float lavaSurface = lava != null ? lava.height : 10f;
        RestLinkRule rule = RestLinkRuleOf(place.Kind, island, room.Radius, lavaSurface);

        GameObject prefab = RestLinkPrefab(root.Find(caldera ? CalderaLinkVines : GloomLinkVines));
        if (prefab == null)
        {
            return "no vine prefab under '" + (caldera ? CalderaLinkVines : GloomLinkVines) + "'";
        }

        string[] groups = caldera ? CalderaLinkGroups : GloomLinkGroups;
        var meshes = new Dictionary<Mesh, Vector3[]>();
        var names = new List<string>();
        // Props are gathered 60 beyond the rule's reach. RestLinkPick tallies these as Far, while
        // they still serve as obstacles in RestLinkFree. names and anchors grow together, indexed
        // by anchor Id.
        var anchors = RestLinkAnchors(root, groups, caldera ? CalderaLinkFamilies : GloomLinkFamilies,
            o, island, rule.Reach + 60f, names, meshes);

        var rejected = new RestLinkTally();
        var builds = RestLinkPick(island, anchors, rule, rejected);

        CultureInfo CI = CultureInfo.InvariantCulture;
        string kind = caldera ? "chain" : "vine";

        // nothing fits: a stepping stone stands in
        RestStepPlan step = null;
        if (builds.Count == 0)
        {
            // The stone must lie at least 2 below the island: under the lava-based rest height for
            // Caldera, under the pool surface for Gloom.
            float below = (caldera ? island.Top - CalderaRestAbove(lavaSurface) : RestGloomWater(root, island)) - 2f;
            // RestStepFind fills builds through its out parameter; that list may come back empty,
            // which is handled just below.
            step = RestStepFind(root, o, island, rule, anchors, groups,
                caldera ? CalderaStepFamilies : GloomStepFamilies, island.Top - 1f, below, meshes, out builds);
        }

        string told1 = string.Format(CI, "{0} prop(s) near, refused: {1}", anchors.Count, rejected);
        if (builds.Count == 0)
        {
            return string.Format(CI,
                "no {0} - {1}; no stepping stone fits (floor {2:0.0}, top {3:0.0})",
                kind, told1, rule.Floor, island.Top);
        }

        GameObject holder = new GameObject("TFA_RestLinks");
        // The links hang under the rest area's object, without keeping their world pose, since all
        // points are computed from o.
        holder.transform.SetParent(room.transform, false);
        holder.transform.SetAsLastSibling();

        // print is a running fingerprint; each laid piece folds its values into the previous
        // print.
        uint print = Print(new object[] { "links", prefab.name, builds.Count });
        string span = "";
        if (step != null)
        {
            RestStepLay(step, holder.transform, o);
            names.Add("stepping stone '" + step.Template.name + "'");
            print = Print(new object[] { print, step.Pivot, step.Scale, step.Heading });
            // The heading format shows an explicit sign, for example +12 or -7.
            span = string.Format(CI, "; stepping stone from '{0}' at x {1:0.0} z {2:0.0} (heading {3:+0;-0;0} from the route ahead, scale {4:0.00})",
                RestPathOf(step.Template), step.Pivot.x, step.Pivot.z, step.Heading, step.Scale);
        }

        var names1 = new List<string>();
        int belts = 0, asleep = 0, removed = 0;
        string notTold = null;
        for (int i = 0; i < builds.Count; i++)
        {
            RestLink build = builds[i];
            GameObject made = null;
            try
            {
                JungleVine vine = RestLinkMake(prefab, holder.transform, "TFA_RestLink" + (i + 1).ToString(CI),
                    o + build.From, o + build.To, build.FromUp, build.ToUp, ref made);
                if (vine == null)
                {
                    throw new InvalidOperationException("copy without a JungleVine");
                }

                // RestLinkString returning false counts the vine as asleep, which the log reports
                // as strung when it wakes.
                if (RestLinkString(vine, o + build.From, o + build.To, build.Hang, o + build.Mid))
                {
                    belts++;
                }
                else
                {
                    asleep++;
                }
            }
            catch (Exception ex)
            {
                // A failed link is removed, including any partial copy, and only the first error
                // is kept for the log; the others still go on.
                removed++;
                notTold = notTold ?? ex.GetType().Name + ": " + ex.Message;
                if (made != null)
                {
                    UnityEngine.Object.DestroyImmediate(made);
                }
                continue;
            }
            // Only links that were made are folded into the print and named.
            print = Print(new object[] { print, build.From, build.To, build.Hang });
            names1.Add(string.Format(CI, "{0} span {1:0.0} rise {2:+0.0;-0.0} sag {3:0.0}",
                names[build.Anchor], build.Span, build.To.y - build.From.y, build.Sag));
        }

        string told = string.Format(CI,
            "{0} {1}(s) '{2}' - {3}{4}; {5} strung{6}{7}; floor {8:0.0}, top {9:0.0}, {10} print {11:x8}",
            builds.Count, kind, prefab.name, string.Join("; ", names1.ToArray()), span,
            belts, asleep > 0 ? string.Format(", {0} asleep (strung when they wake)", asleep) : "",
            removed > 0 ? string.Format(", {0} FAILED and removed ({1})", removed, notTold) : "",
            rule.Floor, island.Top, told1, print);
        return told;
    }

    /// <summary>Gloom's pool surface height above the root.</summary>
    private static float RestGloomWater(Transform root, RestIsland island)
    {
        Transform water = root.Find(GloomWaterPath);
        // Without the water object, the surface is estimated from the island top.
        return water != null ? water.position.y - root.position.y : island.Top - 6f - GloomSleepOverWater;
    }

    //--------------------------------------------------------- rest: the links

    private static GameObject RestLinkPrefab(Transform at)
    {
        PropSpawner spawner = at != null ? at.GetComponent<PropSpawner>() : null;
        if (spawner == null)
        {
            return null;
        }

        // Reads the override list when the spawner uses one, else its plain props.
        GameObject[] list = spawner.overrideProps && spawner.overridePropsList != null
            ? spawner.overridePropsList.gameObjects : spawner.props;
        if (list == null)
        {
            list = Array.Empty<GameObject>();
        }

        foreach (GameObject candidate in list)
        {
            JungleVine vine = candidate != null ? candidate.GetComponent<JungleVine>() : null;
            // Takes the first entry that has a sphere-collider JungleVine and a child named
            // "Mesh"; null when none does.
            if (vine != null && vine.colliderType == JungleVine.ColliderType.Sphere
                && candidate.transform.Find("Mesh") != null)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Every prop within reach of the island that gives an anchor; its
    /// name goes to names at the anchor's Id.</summary>
    private static List<RestLinkAnchor> RestLinkAnchors(Transform root, string[] groups, string[] families,
        Vector3 o, RestIsland island, float reach, List<string> names, Dictionary<Mesh, Vector3[]> cache)
    {
        var anchors = new List<RestLinkAnchor>();
        foreach (Transform step in RestLinkProps(root, groups, families))
        {
            // Props are measured relative to the root, the same frame as the island.
            Vector3 r = step.position - root.position;
            float dx = r.x - island.X, dz = r.z - island.Z;
            if (dx * dx + dz * dz > reach * reach)
            {
                continue;
            }

            RestLinkAnchor anchor;
            if (RestLinkShape(step, o, island, cache, out anchor))
            {
                // Id is the anchor's index, which keeps anchors and names in step.
                anchor.Id = anchors.Count;
                anchors.Add(anchor);
                names.Add(RestLinkFamily(step.parent) + " '" + step.name + "'");
            }
        }

        return anchors;
    }

    /// <summary>Every prop under the named groups whose plain name is in the named
    /// families, skipping whatever a run has hidden.</summary>
    private static IEnumerable<Transform> RestLinkProps(Transform root, string[] groups, string[] families)
    {
        // Lazy iterator: root.Find and the filters run as the caller enumerates.
        foreach (string path in groups)
        {
            Transform holder = root.Find(path);
            if (holder == null)
            {
                continue;
            }

            foreach (Transform step in holder)
            {
                // Each direct child of a group is a generation step; only steps in a listed family
                // with a LevelGenStep that is not hidden are used.
                if (Array.IndexOf(families, RestLinkFamily(step)) < 0
                    || step.GetComponent<LevelGenStep>() == null
                    || FinalAscentSolo.UnderHidden(step))
                {
                    continue;
                }

                foreach (Transform child in step)
                {
                    if (!child.gameObject.activeSelf
                        || child.GetComponentInChildren<Photon.Pun.PhotonView>(true) != null
                        || child.GetComponentInChildren<Item>(true) != null)
                    {
                        continue;   // never from an inactive, networked or item-holding prop
                    }

                    yield return child;
                }
            }
        }
    }

    /// <summary>Which family a prop stands for: its plain name up to any '~'.</summary>
    private static string RestLinkFamily(Transform step)
    {
        // For example, a plain name "Rock~2" gives the family "Rock".
        string name = FinalAscentNames.Plain(step.name);
        int dot = name.IndexOf('~');
        return dot >= 0 ? name.Substring(0, dot) : name;
    }

    /// <summary>One prop's anchor: the cap of its largest READABLE mesh, read from
    /// world vertices. Without one, the highest face of the largest mesh's box
    /// stands in, with the bounds of all its meshes as the footprint.</summary>
    private static bool RestLinkShape(Transform prop, Vector3 o, RestIsland island, Dictionary<Mesh, Vector3[]> cache,
        out RestLinkAnchor a)
    {
        MeshFilter readable = RestLinkReadable(prop);
        // The vertex cap is preferred; the box fallback below runs only with no readable mesh.
        if (readable != null && RestLinkCap(RestLinkWorld(readable, o, cache), island.X, island.Z, out a))
        {
            return true;
        }

        a = default(RestLinkAnchor);
        // lo and hi grow into a root-relative box around all of the prop's meshes, active or not.
        Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        MeshFilter main = null;
        float volume = -1f;
        foreach (MeshFilter mf in prop.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = mf.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            Matrix4x4 m = mf.transform.localToWorldMatrix;
            Bounds b = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, covering all
                // eight box corners.
                Vector3 c = b.center + new Vector3((i & 1) != 0 ? b.extents.x : -b.extents.x,
                    (i & 2) != 0 ? b.extents.y : -b.extents.y, (i & 4) != 0 ? b.extents.z : -b.extents.z);
                Vector3 w = m.MultiplyPoint3x4(c) - o;
                lo = Vector3.Min(lo, w);
                hi = Vector3.Max(hi, w);
            }

            float v = RestLinkVolume(m, b);
            if (v > volume)
            {
                volume = v;
                main = mf;
            }
        }

        if (main == null)
        {
            return false;
        }

        Matrix4x4 c2 = main.transform.localToWorldMatrix;
        Bounds box = main.sharedMesh.bounds;
        Vector3 tip = Vector3.zero, outward = Vector3.up;
        int axis = -1;
        // Of the main mesh's six face centres, the one highest in world space becomes the tip; its
        // local axis and side give the outward direction.
        for (int d = 0; d < 3; d++)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 face = box.center;
                face[d] += side * box.extents[d];
                Vector3 point = c2.MultiplyPoint3x4(face) - o;
                if (axis < 0 || point.y > tip.y)
                {
                    tip = point;
                    axis = d;
                    outward = Vector3.zero;
                    outward[d] = side;
                }
            }
        }

        // Normals go through the inverse transpose, so the face's world direction stays correct
        // under non-uniform scale.
        Matrix4x4 inv = c2.inverse.transpose;
        Vector3 touch = inv.MultiplyVector(outward);
        Vector3 across = Vector3.zero, along = Vector3.zero;
        // The two box sizes at right angles to the chosen axis, taken in world units below.
        across[(axis + 1) % 3] = main.sharedMesh.bounds.size[(axis + 1) % 3];
        along[(axis + 2) % 3] = main.sharedMesh.bounds.size[(axis + 2) % 3];
        const float HalfTurn = 1f / 2f;          // half an instance's width
        // half is half the narrower of the top face's two world widths.
        float half = HalfTurn * Mathf.Min(c2.MultiplyVector(across).magnitude,
            c2.MultiplyVector(along).magnitude);
        a = new RestLinkAnchor
        {
            X = Round16(tip.x), Z = Round16(tip.z), Top = Round16(tip.y),
            Half = Round16(half), Pull = Round16(Mathf.Min(0.5f * half, 1.5f)),
            Cx = Round16(0.5f * (lo.x + hi.x)), Cz = Round16(0.5f * (lo.z + hi.z)),
            R = Round16(0.5f * Mathf.Max(hi.x - lo.x, hi.z - lo.z)), Low = Round16(lo.y),
            Up = touch.sqrMagnitude > 1e-8f ? touch.normalized : Vector3.up,
        };
        return true;
    }

    private static float RestLinkVolume(Matrix4x4 m, Bounds b)
    {
        // Multiplies the world lengths of the box's three edges, so the transform's scale counts
        // in the volume.
        return m.MultiplyVector(new Vector3(b.size.x, 0f, 0f)).magnitude * m.MultiplyVector(new Vector3(0f, b.size.y, 0f)).magnitude * m.MultiplyVector(new Vector3(0f, 0f, b.size.z)).magnitude;
    }

    /// <summary>The prop's largest READABLE mesh, or null; within 1% of the
    /// largest volume, the one with more vertices wins.</summary>
    private static MeshFilter RestLinkReadable(Transform prop)
    {
        MeshFilter main = null;
        float volume = -1f;
        int tris = -1;
        foreach (MeshFilter mf in prop.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = mf.sharedMesh;
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0)
            {
                continue;
            }

            float v = RestLinkVolume(mf.transform.localToWorldMatrix, mesh.bounds);
            // A mesh over 1% larger wins outright; within 1% of the largest, more vertices win.
            // For example, volumes 100 and 100.5 with 50 and 80 vertices pick the second. volume
            // keeps the largest seen, so a near tie never lowers it.
            if (v > volume * 1.01f || v >= volume * 0.99f && mesh.vertexCount > tris)
            {
                main = mf;
                volume = Mathf.Max(volume, v);
                tris = mesh.vertexCount;
            }
        }

        return main;
    }

    private static List<Vector3> RestLinkWorld(MeshFilter mf, Vector3 o, Dictionary<Mesh, Vector3[]> cache)
    {
        Mesh mesh = mf.sharedMesh;
        Vector3[] raw;
        // mesh.vertices returns a fresh array on each call, so each shared mesh is read once per
        // cache.
        if (!cache.TryGetValue(mesh, out raw))
        {
            raw = mesh.vertices;
            cache[mesh] = raw;
        }

        Matrix4x4 m = mf.transform.localToWorldMatrix;
        var world = new List<Vector3>(raw.Length);
        foreach (Vector3 v in raw)
        {
            // Points are made relative to o, like every other position here.
            world.Add(m.MultiplyPoint3x4(v) - o);
        }

        return world;
    }

    /// <summary>One prop's cap from its mesh VERTICES: the vertices within 2 m of
    /// the top. The anchor sits on the cap vertex nearest the island's axis,
    /// moved up to 1 m toward the cap's centre, at the height of the highest cap
    /// vertex within 1.5 m of that point.</summary>
    internal static bool RestLinkCap(List<Vector3> v, float ix, float iz, out RestLinkAnchor a)
    {
        a = default(RestLinkAnchor);
        if (v == null || v.Count == 0)
        {
            return false;
        }

        float top = float.MinValue, bottom = float.MaxValue;
        float x0 = float.MaxValue, x1 = float.MinValue;
        float z0 = float.MaxValue, z1 = float.MinValue;
        foreach (Vector3 p in v)
        {
            top = Mathf.Max(top, p.y);
            bottom = Mathf.Min(bottom, p.y);
            x0 = Mathf.Min(x0, p.x);
            x1 = Mathf.Max(x1, p.x);
            z0 = Mathf.Min(z0, p.z);
            z1 = Mathf.Max(z1, p.z);
        }

        // The cap is every vertex within 2 below the top; the top vertex itself is included, so n
        // is at least 1 below.
        float drop = top - 2f;
        float sx = 0f, sz = 0f;
        int n = 0;
        Vector3 nearest = Vector3.zero;
        float nearestSq = float.MaxValue;
        foreach (Vector3 p in v)
        {
            if (p.y >= drop)
            {
                sx += p.x;
                sz += p.z;
                n++;
                // Distance on the horizontal plane to the island's axis picks the cap vertex
                // facing the island.
                float d = (p.x - ix) * (p.x - ix) + (p.z - iz) * (p.z - iz);
                if (d < nearestSq)
                {
                    nearestSq = d;
                    nearest = p;
                }
            }
        }

        float cx = sx / n, cz = sz / n;
        float half = 0f;
        foreach (Vector3 p in v)
        {
            if (p.y >= drop)
            {
                // half is the farthest any cap vertex lies from the cap centroid.
                half = Mathf.Max(half, Mathf.Sqrt((p.x - cx) * (p.x - cx) + (p.z - cz) * (p.z - cz)));
            }
        }

        // from the cap's nearest vertex, in toward its centre
        float rx = cx - nearest.x, rz = cz - nearest.z;
        float along = Mathf.Sqrt(rx * rx + rz * rz);
        const float PullBack = 1f;
        // Moves by at most 1, so a nearest vertex 0.6 from the centroid lands exactly on it.
        float face = Mathf.Min(PullBack, along);
        float qx = along > 1e-4f ? nearest.x + rx / along * face : nearest.x;
        float qz = along > 1e-4f ? nearest.z + rz / along * face : nearest.z;

        // the top of the rock around that point
        float rocked = nearest.y;
        foreach (Vector3 p in v)
        {
            if (p.y >= drop && p.y > rocked && (p.x - qx) * (p.x - qx) + (p.z - qz) * (p.z - qz) <= 1.5f * 1.5f)
            {
                rocked = p.y;
            }
        }

        a = new RestLinkAnchor
        {
            X = Round16(qx), Z = Round16(qz), Top = Round16(rocked),
            Half = Round16(half), Pull = 0f,
            Cx = Round16(0.5f * (x0 + x1)), Cz = Round16(0.5f * (z0 + z1)),
            R = Round16(0.5f * Mathf.Max(x1 - x0, z1 - z0)), Low = Round16(bottom), Up = Vector3.up,
        };
        return true;
    }
}
