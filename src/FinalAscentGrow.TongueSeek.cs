/*
 * Finds a wall face near a campfire where a rest tongue fits, builds it, and records the area it
 * claims. RestOnTongue uses TongueAim to choose the route line and front for the chain kind. It
 * then estimates how far the wall rocks stick out and runs TongueSeek up to four times: near,
 * landings (Alpine only), wide, then near again at any grade. Every pass shares one TongueSearch,
 * so the best pick and the counters carry over from pass to pass. After a pick is made, the tongue
 * and its area parts are stored per place index; RestAreaPost reads them later, and TongueReset
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// <summary>
/// Grows a rest tongue out of the wall beside a campfire (the Alpine pad, the mesa wall and the
/// staircases' ledges), keeps the ledges under it, and tells the prop spawners where the rest area is.
/// </summary>
internal static partial class FinalAscentGrow
{
    private static void TongueSeek(TongueSearch search, TongueAsk ask, RestSoup soup, float routeX, float frontZ, float span, float mid, float roof, float floor, RestSite site, uint seed, float[] xs, float[] ys, int worst)
    {
        // The cap is relative to the fits already counted in this shared search, so each pass may
        // make up to ask.Fits more TongueFit calls. For example, 30 fits already spent plus 48
        // allowed gives a cap of 78. When ask.Fits is int.MaxValue, no addition is done, so the
        // sum cannot overflow.
        int cap = ask.Fits == int.MaxValue ? int.MaxValue : search.Fits + ask.Fits;
        foreach (float dy in ys)
        {
            // The vertical part of the position cost alone can no longer beat the best score, so
            // this row is abandoned and so are all later ones. This only prunes correctly when ys
            // lists offsets by growing magnitude, as TongueSeatYs does for its landings.
            if (0.25f * Mathf.Abs(dy) >= search.Score)
            {
                break;
            }
            foreach (float dx in xs)
            {
                FinalAscentKeepAlive.Tick();
                if (search.Fits >= cap)
                {
                    return;
                }
                // Index counts every visited candidate, including ones rejected below, and
                // BestIndex later records it for the log.
                search.Index++;
                // off is a lower bound on the position part of the cost. Once it reaches the best
                // score, the rest of this row is skipped, which again assumes xs grows in
                // magnitude.
                float off = 0.5f * Mathf.Abs(dx) + 0.25f * Mathf.Abs(dy);
                if (off >= search.Score)
                {
                    break;
                }
                float y = Round16(mid + dy);
                // The height must lie between floor and 10 below roof; heights outside that band
                // never reach the cast.
                if (y < floor || y > roof - 10f)
                {
                    continue;
                }
                Vector3 enter = new Vector3(routeX + dx, y, frontZ);
                // A cast runs forward from the front line for up to span. The face is accepted
                // only when its normal points back toward the route (z at most -0.35) and is not
                // mostly up or down (|y| at most 0.85). A normal of (0, 0.9, -0.4), for example,
                // is refused as too flat.
                if (!soup.Cast(enter, Vector3.forward, span, out float length, out Vector3 wallN, true)
                    || wallN.z > -0.35f || Mathf.Abs(wallN.y) > 0.85f)
                {
                    continue;
                }
                // Tried counts only faces that passed the cast and normal test; the failure
                // summary reports it as "faces tried".
                search.Tried++;
                Vector3 face = NadirRound16(enter + Vector3.forward * length);
                float front = TongueFront(soup, face, Vector3.back, ask.Below);
                // This is a cheap bound checked before the costly TongueFit, applied only when
                // front + 30 is at most 110. For example, with front 40, Least 50 and off 5, the
                // bound is Round16(max(50, 50, 70)) - 50 + 5 = 25. If the best score is already
                // 20, the candidate is skipped.
                if (front + 30f <= 110f && Round16(Mathf.Max(Mathf.Max(50f, ask.Least), front + 30f)) - 50f + off >= search.Score)
                {
                    continue;
                }
                // The allowed grade is limited both by this pass's worst and by the best pick so
                // far. A later pick may equal the best grade but never be worse.
                int atMost = search.Best != null ? Mathf.Min(worst, search.Best.Grade) : worst;
                // On a seat ask, a ground front within 30 pushes the wall distance to at least
                // Round16(front + 2). A front of 20, for example, gives at least 22.
                float wallOut = ask.Seat && front <= 30f ? Mathf.Max(ask.Wall, Round16(front + 2f)) : ask.Wall;
                // Fits is counted before the fit, so failed fits also use up the cap.
                search.Fits++;
                if (!TongueFit(soup, face, Vector3.back, roof, site, seed, out RestTongue pick, out string tonguePick, front, atMost, ask.Least, wallOut))
                {
                    // Failure messages are sorted into counters by their wording. The Contains
                    // tests come before the "wall" prefix test, so a wall message that mentions
                    // inside rock lands in bucket 0, not bucket 3.
                    search.Last = tonguePick;
                    if (tonguePick.StartsWith("ground below", StringComparison.Ordinal))
                    search.Length++;
                    else if (tonguePick.StartsWith("rest area", StringComparison.Ordinal) || tonguePick.StartsWith("wall", StringComparison.Ordinal) || tonguePick.StartsWith("view", StringComparison.Ordinal))
                    {
                        search.Area++;
                        // The Areas buckets are: 0 inside rock, 1 not free at, 2 beside, 3 any
                        // other wall message, and 4 any other rest area or view message.
                        search.Areas[tonguePick.Contains("inside rock") ? 0 : tonguePick.Contains("not free at") ? 1 : tonguePick.Contains("beside") ? 2 : tonguePick.StartsWith("wall", StringComparison.Ordinal) ? 3 : 4]++;
                    }
                    else
                    {
                        // Every message that is not about the ground below or the area is tallied
                        // as a shape failure.
                        search.Shape++;
                    }
                    continue;
                }
                search.Fitted++;
                pick.Props = ask.Props;
                // Props is set on the pick before TongueClosed measures how enclosed it is.
                pick.Closed01 = TongueClosed(soup, pick);
                // Enclosure is added to the cost, 30 per unit of Closed01, so more enclosed
                // tongues rank lower.
                float score = TongueScore(pick, dx, dy) + 30f * pick.Closed01;
                // Only a strictly lower score replaces the best, so on a tie the earlier candidate
                // is kept.
                if (score >= search.Score)
                {
                    continue;
                }
                search.Score = score;
                search.Best = pick;
                search.Face = face;
                search.X = dx;
                search.Y = dy;
                search.BestIndex = search.Index;
            }
        }
    }

    /// <summary>
    /// The heights, relative to the route middle, of every landing step whose top near the
    /// route lies within <see cref="TongueSeatBand"/>; nearest first.
    /// </summary>
    private static float[] TongueSeatYs(ChainInstance place, float routeX, float mid)
    {
        // Returns an empty array when the place has no ledges, so the landing pass is skipped.
        List<float> offsets = new List<float>();
        if (!Ledges.TryGetValue(place.Index, out StairLedges ledges) || ledges == null)
        {
            return offsets.ToArray();
        }
        // Cell 0 is never sampled; only cells from 1 up count as landing steps.
        for (int i = 1; i < ledges.Cells.Count; i++)
        {
            Rect box = ledges.Box[i];
            float top = float.MinValue;
            // Only the part of the box within 24 of the route line is sampled, every 4 in x and
            // every 2 in z (the Rect's y is world z). A box entirely outside that strip leaves top
            // at float.MinValue and is dropped below.
            for (float x = Mathf.Max(box.xMin, routeX - 24f); x <= Mathf.Min(box.xMax, routeX + 24f); x += 4f)
            {
                for (float z = box.yMin; z <= box.yMax; z += 2f)
                {
                    float height = ledges.Height(i, x, z);
                    top = float.IsNaN(height) ? top : Mathf.Max(top, height);
                }
            }
            // The sample point sits 1 above the step top. For example, a top of 99 with mid 120
            // gives an offset of -20, which is kept only if 20 is within TongueSeatBand.
            if (top <= float.MinValue || Mathf.Abs(top + 1f - mid) > TongueSeatBand)
            {
                continue;
            }
            offsets.Add(Round16(top + 1f - mid));
        }
        // Offsets are sorted by magnitude, which is the ordering TongueSeek's early breaks rely
        // on.
        offsets.Sort((a, b) => Mathf.Abs(a).CompareTo(Mathf.Abs(b)));
        return offsets.ToArray();
    }

    /// <summary>
    /// One soup for a whole search: the geometry around the route, from the front line out
    /// past the span, between the given heights.
    /// </summary>
    private static RestSoup TongueSoupOf(List<Transform> under, HashSet<Transform> spawned, float routeX, float frontZ, float span, float low, float high)
    {
        // The area spans 140 each side of the route line. In z it runs from 110 plus NudgeRise
        // before the front line out to the full cast span, so faces behind the start and the
        // ground in front of them are included.
        Rect area = Rect.MinMaxRect(routeX - 140f, frontZ - 110f - NudgeRise, routeX + 140f, frontZ + span);
        return RestSoupOf(under, low, high, area, spawned);
    }

    /// <summary>
    /// Searches the wall beside the campfire for a face a tongue fits on (near, then on the
    /// landings, then wide, then near over ground), builds it and returns its rest site.
    /// </summary>
    private static RestSite RestOnTongue(ChainInstance place, out Transform parent, ref uint print, out string ground, out string why)
    {
        parent = null;
        ground = "";
        Transform holder = place.Root.transform;
        PlanRow row = PlanOf(place.Kind);
        // mid is the height the search is centred on. roof and floor bound the tried heights, and
        // floor sits 70 above the plan row's start.
        float mid = holder.position.y + RestMidY(place.Kind, place.Grow.y);
        float roof = holder.position.y + row.From + row.Whole + place.Grow.y;
        float floor = holder.position.y + row.From + 60f + 10f;
        // TongueAim sets why itself when the kind has no usable wall.
        if (!TongueAim(place, mid, out float routeX, out float frontZ, out parent, out Material rock, out why))
        {
            return null;
        }

        // span is the length of every forward cast in the near and landing passes; the wide pass
        // adds 300 to it.
        const float span = 900f;
        float roofLimit = TongueTryY[TongueTryY.Length - 1];

        // The terrain is added only when it is not already under the holder, so its geometry is
        // not gathered twice.
        List<Transform> under = new List<Transform> { holder };
        if (place.Terrain != null && !place.Terrain.transform.IsChildOf(holder))
        {
            under.Add(place.Terrain.transform);
        }
        HashSet<Transform> spawned = RestSpawners(under);
        // The margins 60+40+10 below and 40+4 above pad every soup's height band in this method:
        // here around the last TongueTryY entry, and later around the landing band and the far
        // heights.
        RestSoup soup = TongueSoupOf(under, spawned, routeX, frontZ, span, mid + roofLimit - 60f - 40f - 10f
            , mid - roofLimit + 40f + 4f);
        if (soup.Count == 0)
        {
            why = "no readable wall mesh at the route middle";
            return null;
        }

        RestSite seed = TongueLayout(place.Kind == ChainKind.Alpine || place.Kind == ChainKind.Mesa);
        uint salt = SaltOf(place, "rest");

        // Alpine tongues sit on the bank: they look for ground only 10 below instead of 40 and use
        // seat asks, which widen the wall distance at a close ground front.
        bool onBank = place.Kind == ChainKind.Alpine;
        TongueAsk first = new TongueAsk { Below = onBank ? 10f : 40f, Seat = onBank };
        string found;
        TongueSearch search;
        Stopwatch watch;
        long nearMs;
        string how;

        if (place.Kind == ChainKind.Mesa)
        {
            int wallRocks;
            // On the mesa, the rock shell depth sets the wall distance (at least 8) and the least
            // reach. For example, a 20 deep shell gives Least 65, unless 110 - TonguePush[1] is
            // smaller.
            float mostOut = TongueShellOf(holder, mid, out wallRocks, out float wallRaw);
            first.Wall = Mathf.Max(8f, mostOut);
            first.Props = mostOut;
            first.Least = Mathf.Min(110f - TonguePush[1], mostOut + 45f);
            found = FormattableString.Invariant($", rock shell {mostOut:0} deep (estimate {wallRaw:0}, {wallRocks} spawner(s))");
        }
        else
        {
            int wallRocks;
            // On other kinds, Wall keeps its default. Least comes from the wall rock reach plus 45
            // and is floored at 50, so a reach of 0 still asks for 50.
            float bodyRaw = TongueFrontOf(holder, mid, out wallRocks, out string mostBase, out float bodyEstimate);
            float mostOut = bodyRaw;
            first.Props = mostOut;
            first.Least = Mathf.Max(50f, Mathf.Min(110f - TonguePush[1], mostOut + 45f));
            found = FormattableString.Invariant($", wall rocks {mostOut:0} out (estimate {bodyEstimate:0}, {wallRocks} spawner(s){(mostBase.Length > 0 ? ", most '" + mostBase + "'" : "")})");
        }
        search = new TongueSearch();
        first.Fits = TongueNearFits;
        watch = Stopwatch.StartNew();
        // The near pass accepts grades up to 2 only; later passes open up to the last grade.
        TongueSeek(search, first, soup, routeX, frontZ, span, mid, roof, floor, seed, salt, TongueTryX, TongueTryY, 2);
        // nearMs is taken after the near pass alone, while the watch keeps running through the
        // later passes for the total.
        nearMs = watch.ElapsedMilliseconds;
        how = "near";

        // On the bank, try the heights of the landing steps next.
        if (search.Best == null && onBank)
        {
            float[] landings = TongueSeatYs(place, routeX, mid);
            if (landings.Length > 0)
            {
                RestSoup landingSoup = TongueSoupOf(under, spawned, routeX, frontZ, span, mid - TongueSeatBand - 60f - 40f - 10f, mid + TongueSeatBand + 40f + 4f);
                // Each later pass is allowed 48 more fits on top of those already spent.
                first.Fits = 48;
                TongueSeek(search, first, landingSoup, routeX, frontZ, span, mid, roof, floor, seed, salt, TongueTryX, landings, TongueGrades.Length - 1);
                how = "landing";
            }
        }

        // Then a wider lattice from further out, and last the near lattice down to every grade.
        if (search.Best == null)
        {
            // The wide pass starts 300 further back and casts 300 further, so it reaches the same
            // far depth as the near pass while covering more of the route side.
            float wideZ = frontZ - 300f;
            float farUp = TongueFarY[TongueFarY.Length - 1];
            RestSoup wideSoup = TongueSoupOf(under, spawned, routeX, wideZ, span + 300f, mid - Mathf.Abs(farUp) - 60f - 40f - 10f, mid + Mathf.Abs(farUp) + 40f + 4f);
            first.Fits = 48;
            TongueSeek(search, first, wideSoup, routeX, wideZ, span + 300f, mid, roof, floor, seed, salt, TongueFarX, TongueFarY, 2);
            how = "wide";
            if (search.Best == null)
            {
                first.Fits = 48;
                TongueSeek(search, first, soup, routeX, frontZ, span, mid, roof, floor, seed, salt, TongueTryX, TongueTryY, TongueGrades.Length - 1);
                how = "near, over ground";
            }
        }
        // The total time is added only when a pass after the near one ran; how names the last pass
        // that ran.
        string why2 = FormattableString.Invariant($", {search.Fits} fit(s), near {nearMs} ms{(how == "near" ? "" : $", all {watch.ElapsedMilliseconds} ms")}{found}");
        if (search.Best == null)
        {
            // Nothing was found: why carries the last failure message with the tallies from all
            // passes.
            why = $"{search.Last} ({search.Tried} faces tried: {search.Length} too long, {search.Shape} shape, {search.Area} area not free" + " [" + search.AreaTally + "]" + why2 + ")";
            return null;
        }
        RestTongue pick = search.Best;
        Vector3 face2 = search.Face;
        // A tint is taken within 16 of the face. A wider search at 64 is made only to find a
        // material, and only when the wall has none of its own.
        Color? tint = RestTintNear(under, face2, 16f, spawned, out Material faceRock);
        if (rock == null && faceRock == null)
        {
            RestTintNear(under, face2, 64f, spawned, out faceRock);
        }
        rock = rock ?? faceRock;
        // Grass comes from the terrain's layer, falling back to the map layer on the root.
        Material grass = FinalAscentGapFill.GroundMaterial(place.Terrain != null ? place.Terrain : place.Root, TerrainLayer) ?? FinalAscentGapFill.GroundMaterial(place.Root, FinalAscentGapFill.MapLayer);
        // A pond position from the layout is shifted along the tongue by the site's distance along
        // it.
        pick.Pond = seed.Onsen.HasValue ? new Vector2?(new Vector2(seed.Onsen.Value.x, TongueSiteS(pick) + seed.Onsen.Value.y)) : null;
        GrowMesh m = TongueTwoFaced(RestTongueMesh(pick, tint, out int rings), rings);
        // The top uses grass when there is grass and the sides use rock, each falling back to the
        // other when one is missing.
        GameObject gap = LayRestMesh(m, parent, "TFA_RestGround Tongue", grass ?? rock, rock ?? grass);
        RestSite site = seed;
        site.Out = pick.Out;
        site.Along = pick.Along;
        // The centre sits on the tongue's middle line, at the site's distance along it, at the top
        // height.
        site.Centre = TonguePoint(pick, TongueSiteS(pick), 0f, pick.Top);
        site.Ground = p => TongueTopAt(pick, p);
        site.Radius = pick.Radius;
        site.KeepBox = TongueKeepBox(pick, site);
        site.Clear = TongueClearBox(pick, site);
        TongueKeepLedges(place, pick, site.Radius);
        // Both entries are keyed by place index. RestAreaPost reads TongueAreas, so this must run
        // before it for the same place.
        TongueBuilt[place.Index] = pick;
        TongueAreas[place.Index] = TongueAreaParts(pick, site).ToArray();
        float shallowHalf = float.MaxValue, widestHalf = 0f;
        // Widths are measured only from the root out to 9 short of the tip. If no section falls in
        // that range, the log shows shallowHalf as float.MaxValue and widestHalf as 0.
        for (int i = 0; i <= pick.Sections; i++)
        {
            if (pick.S(i) >= 0f && pick.S(i) <= pick.Reach - 9f)
            {
                shallowHalf = Mathf.Min(shallowHalf, Mathf.Min(TongueHalf(pick, i, -1), TongueHalf(pick, i, 1)));
                widestHalf = Mathf.Max(widestHalf, Mathf.Max(TongueHalf(pick, i, -1), TongueHalf(pick, i, 1)));
            }
        }
        print = Print(print, face2 - holder.position, pick.Reach, pick.Back, shallowHalf, widestHalf, m.Triangles, tint.HasValue, grass != null, pick.Gapped, pick.Grade);
        ground = FormattableString.Invariant($"tongue {pick.Reach:0} out of the wall at y {face2.y - holder.position.y:0} (ground below {pick.Front:0} out, root {pick.Back:0.0} deep, half width {shallowHalf:0.0}-{widestHalf:0.0}, keel {TongueDepth(pick, 0f):0}{(pick.Gapped ? ", climbing gap beside it" : pick.Closed ? ", slot closed (no room for a gap)" : "")}, walkable from {TongueWalk(pick):0} out), {m.Triangles} triangles{(gap == null ? " (NOT LAID)" : rock == null ? " (no rock material)" : "")}{(tint.HasValue ? "" : " (no tint)")}{(grass != null ? ", top '" + grass.name + "'" : " (top in rock)")}, {(pick.Grade == 0 ? $"grade 0: pause area r {pick.Radius:0} free of laid geometry" : $"grade {pick.Grade}: pause area r {pick.Radius:0} free of laid geometry (better grades: {pick.Touch})")}");
        site.How = FormattableString.Invariant($"on a tongue at x {search.X:+0;-0} from the route, y {search.Y:+0;-0} from the route middle {mid - holder.position.y:0} ({how} search, candidate {search.BestIndex}, score {search.Score:0.0}, {search.Tried} faces tried, {search.Fitted} fitted, enclosed {pick.Closed01:0.00}{why2})");
        why = null;
        return site;
    }

    /// <summary>
    /// How deep the mesa wall's rock shell is: the widest piece of the shell rock spawners
    /// near the route middle (or all of them when none is near), scaled by their random scale.
    /// </summary>
    private static float TongueShellOf(Transform root, float mid, out int count, out float raw)
    {
        count = 0;
        raw = 0f;
        // The shell rocks are looked up at one fixed path; when that group is missing, the depth
        // is 0 with no spawners counted.
        Transform group = root.Find("Desert_Segment/Wall/Rocks");
        if (group == null)
        {
            return 0f;
        }

        List<PropSpawner> near = new List<PropSpawner>();
        List<PropSpawner> all = new List<PropSpawner>();
        foreach (PropSpawner spawner in group.GetComponentsInChildren<PropSpawner>(true))
        {
            string nm = FinalAscentNames.Plain(spawner.name);
            // Everything from the first '~' on is cut off before the name is matched against
            // TongueShellRocks.
            int em = nm.IndexOf('~');
            nm = em >= 0 ? nm.Substring(0, em) : nm;
            if (Array.IndexOf(TongueShellRocks, nm) >= 0)
            {
                all.Add(spawner);
                // Spawners within LandmarkOver of mid are preferred; when none are near, all
                // matching spawners are used.
                if (Mathf.Abs(spawner.transform.position.y - mid) <= LandmarkOver)
                {
                    near.Add(spawner);
                }
            }
        }

        List<PropSpawner> members = near.Count > 0 ? near : all;
        count = members.Count;
        Dictionary<GameObject, float> reaches = new Dictionary<GameObject, float>();
        float widest = 0f;
        foreach (PropSpawner spawner in members)
        {
            // Here the scale is the largest top of any single active random-scale modifier, never
            // below 1, not a product of them.
            float largest = 1f;
            foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (mod is PSM_RandomScale scale && !mod.mute)
                {
                    largest = Mathf.Max(largest, Mathf.Max(scale.minScaleMult, scale.maxScaleMult) * scale.globalScaleMult);
                }
            }

            // An override list replaces the spawner's own props when it is enabled.
            GameObject[] subpixel = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
            foreach (GameObject user in subpixel ?? new GameObject[0])
            {
                if (user == null)
                {
                    continue;
                }
                // Reach is cached per prefab, because many spawners share the same props.
                if (!reaches.TryGetValue(user, out float core))
                {
                    core = RestPropReach(user.transform);
                    reaches[user] = core;
                }
                widest = Mathf.Max(widest, core * largest);
            }
        }

        // The returned depth is capped at TongueShellMost, while raw keeps the uncapped value for
        // the log.
        raw = Round16(widest);
        return Mathf.Min(TongueShellMost, raw);
    }

    /// <summary>
    /// Whether a spawner is a wall rock: one of the wall rock sizes, directly under one of the
    /// wall rock groups, somewhere below a "... Segment" holder.
    /// </summary>
    internal static bool TongueWallRock(Transform spawner)
    {
        string nm = FinalAscentNames.Plain(spawner.name);
        int em = nm.IndexOf('~');
        nm = em >= 0 ? nm.Substring(0, em) : nm;
        // The name is checked with the suffix cut at '~'. The spawner must have a parent whose
        // plain name is one of the wall rock groups.
        if (Array.IndexOf(TongueWallRockSizes, nm) < 0 || spawner.parent == null || Array.IndexOf(TongueWallRockGroups, FinalAscentNames.Plain(spawner.parent.name)) < 0)
        {
            return false;
        }
        // The search for a Segment holder starts at the group's parent and matches the raw name,
        // case-sensitively.
        for (Transform at = spawner.parent.parent; at != null; at = at.parent)
        {
            if (at.name.IndexOf("Segment", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The largest scale a spawner's piece can come out at: the product of the tops of its
    /// active random-scale modifiers.
    /// </summary>
    internal static float TongueLargestScale(PropSpawner spawner)
    {
        // The result starts at 1 and multiplies in each active modifier's top, so modifiers of 1.2
        // and 1.5 give 1.8. Muted modifiers are skipped, and no modifiers gives 1.
        float largest = 1f;
        foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
        {
            if (mod is PSM_RandomScale scale && !mod.mute)
            {
                largest *= TongueScaleTop(scale.minScaleMult, scale.maxScaleMult, scale.globalScaleMult);
            }
        }

        return largest;
    }

    /// <summary>The largest scale one random-scale modifier can give, never below zero.</summary>
    internal static float TongueScaleTop(float min, float max, float global)
    {
        // Taking the larger of min and max tolerates swapped limits. For example, min 0.8, max 1.4
        // and global 2 give 2.8, and a negative global gives 0.
        return Mathf.Max(0f, Mathf.Max(min, max) * global);
    }

    /// <summary>
    /// How far out the wall rock props reach: the widest scaled piece of the wall rock
    /// spawners near the route middle (or all of them when none is near), and which one it is.
    /// </summary>
    private static float TongueFrontOf(Transform root, float mid, out int count, out string most, out float raw)
    {
        count = 0;
        most = "";
        List<PropSpawner> near = new List<PropSpawner>();
        List<PropSpawner> all = new List<PropSpawner>();
        foreach (PropSpawner spawner in root.GetComponentsInChildren<PropSpawner>(true))
        {
            // The parent of a spawner accepted here is never null, which the name built below
            // depends on.
            if (spawner == null || !TongueWallRock(spawner.transform))
            {
                continue;
            }

            all.Add(spawner);
            if (Mathf.Abs(spawner.transform.position.y - mid) <= LandmarkOver)
            {
                near.Add(spawner);
            }
        }

        List<PropSpawner> members = near.Count > 0 ? near : all;
        count = members.Count;
        Dictionary<GameObject, float> reaches = new Dictionary<GameObject, float>();
        float widest = 0f;
        foreach (PropSpawner spawner in members)
        {
            float largest = TongueLargestScale(spawner);
            GameObject[] meshes = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
            foreach (GameObject prop in meshes ?? new GameObject[0])
            {
                if (prop == null)
                {
                    continue;
                }
                if (!reaches.TryGetValue(prop, out float core))
                {
                    core = RestPropReach(prop.transform);
                    reaches[prop] = core;
                }
                // A strictly greater test keeps the first spawner found at the widest reach as the
                // one named.
                if (core * largest > widest)
                {
                    widest = core * largest;
                    most = FinalAscentNames.Plain(spawner.transform.parent.name) + "/" + FinalAscentNames.Plain(spawner.name);
                }
            }
        }

        raw = Round16(widest);
        // The reach is capped at TongueFrontMost for the search; raw is kept for the log.
        return Mathf.Min(TongueFrontMost, raw);
    }

    /// <summary>
    /// How far a prop's mesh reaches from its own transform: its mesh filters' local
    /// bounds run through the world-to-local corners, the biggest distance of the eight.
    /// </summary>
    internal static float RestPropReach(Transform prop)
    {
        // World to prop-local, then the prop's own local scale reapplied. Distances come out in
        // the prop's scaled frame, measured from its pivot, without its position or rotation.
        Matrix4x4 localToProp = Matrix4x4.Scale(prop.localScale) * prop.worldToLocalMatrix;
        float farthest = 0f;
        // Inactive children count too; a prop with no meshes has a reach of 0.
        foreach (MeshFilter filter in prop.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            farthest = Mathf.Max(farthest, RestBoxReach(localToProp * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds));
        }

        return farthest;
    }

    /// <summary>The farthest of a box's eight corners from the origin after the transform.</summary>
    internal static float RestBoxReach(Matrix4x4 m, Bounds local)
    {
        float far = 0f;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z. Corner 5, for
            // example, is (+, -, +) times the extents.
            Vector3 p = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
            far = Mathf.Max(far, p.magnitude);
        }

        return far;
    }

    /// <summary>
    /// Where this kind's wall stands: the route line the search runs along, the front it
    /// starts from, the holder the tongue goes under, and the wall's material where known.
    /// </summary>
    private static bool TongueAim(ChainInstance place, float mid, out float routeX, out float frontZ, out Transform parent, out Material rock, out string why)
    {
        Transform root = place.Root.transform;
        // By default, the route line passes through the campfire (or the root when there is none),
        // and the search starts 400 before it in z.
        Vector3 camp = place.Campfire != null ? place.Campfire.transform.position : root.position;
        routeX = camp.x;
        frontZ = camp.z - 400f;
        parent = null;
        rock = null;
        why = null;
        switch (place.Kind)
        {
            case ChainKind.Shore:
            case ChainKind.Tropics:
            case ChainKind.Roots:
                if (!Ledges.TryGetValue(place.Index, out StairLedges ledges) || ledges?.Grid?.P == null)
                {
                    why = "no staircase grid";
                    return false;
                }
                Vector3[,] sample = ledges.Grid.P;
                float west = float.MaxValue, east = float.MinValue, rimZ = float.MaxValue;
                foreach (Vector3 grid in sample)
                {
                    west = Mathf.Min(west, grid.x);
                    east = Mathf.Max(east, grid.x);
                }
                // A grid wider than 200 keeps the route line at least 100 inside its edges. A
                // narrower one uses its middle, so a grid from 0 to 150 gives 75.
                routeX = east - west > 200f ? Mathf.Clamp(camp.x, west + 100f, east - 100f) : 0.5f * (west + east);
                foreach (Vector3 grid in sample)
                {
                    // The rim is the nearest grid z within TongueOpenUp of mid and within 60 of
                    // the route line. When no point qualifies, the default front is kept.
                    if (Mathf.Abs(grid.y - mid) < TongueOpenUp && Mathf.Abs(grid.x - routeX) < 60f)
                    {
                        rimZ = Mathf.Min(rimZ, grid.z);
                    }
                }
                if (rimZ < float.MaxValue)
                {
                    frontZ = rimZ - TongueOpenUp;
                }

                parent = RestSegmentOf(place);
                return true;
            case ChainKind.Alpine:
                Transform snow = AlpineAt(root, AlpineSegment);
                if (snow == null)
                {
                    why = "no Snow_Segment";
                    return false;
                }
                List<Transform> slabs = new List<Transform>();
                foreach (string side in AlpineSides)
                {
                    Transform slab = AlpineAt(snow, "WallSnow_" + side + "/WallSnow_" + side + "_Bot");
                    if (slab != null)
                    {
                        slabs.Add(slab);
                    }
                }

                Transform capy = AlpineAt(snow, "Capybara");
                routeX = capy != null ? capy.position.x : root.position.x;
                // The front is 400 before whichever of the campfire and the capybara is nearer in
                // z.
                frontZ = Mathf.Min(camp.z, capy != null ? capy.position.z : camp.z) - 400f;
                rock = RestWallMaterial(slabs);
                parent = snow;
                return true;
            case ChainKind.Mesa:
                Transform wall = root.Find("Desert_Campfire/WallMesh");
                if (wall == null)
                {
                    why = "no WallMesh";
                    return false;
                }
                // The route line is kept 60 inside the mesa's half width on each side.
                routeX = Mathf.Clamp(camp.x, root.position.x - MesaHalfWidth + 60f, root.position.x + MesaHalfWidth - 60f);
                frontZ = camp.z - 400f;
                rock = RestWallMaterial(new List<Transform> { wall });
                // Without Desert_Segment, the tongue goes directly under the root.
                parent = root.Find("Desert_Segment") ?? root;
                return true;
            default:
                why = "not a wall kind";
                return false;
            }
    }

    /// <summary>
    /// Keeps the ledges under the tongue: every spot along it, from where it is walkable to
    /// past its tip, whose ledge top reaches up near the tongue's keel.
    /// </summary>
    private static void TongueKeepLedges(ChainInstance place, RestTongue pick, float radius)
    {
        if (!Ledges.TryGetValue(place.Index, out StairLedges ledges) || ledges == null)
        {
            return;
        }
        // Samples run from where the tongue is walkable to 4 past its tip, at most 8 apart. For
        // example, from 20 to 100 gives 10 steps, every 8.
        float far = pick.Reach + 4f;
        float near = TongueWalk(pick);
        int steps = Mathf.Max(1, Mathf.CeilToInt((far - near) / 8f));
        for (int k = 0; k <= steps; k++)
        {
            float s = near + (far - near) * k / steps;
            // Width and keel depth are read at a clamped distance, while the spot itself uses the
            // unclamped one, so samples past the tip reuse the tip's shape.
            float inside = Mathf.Clamp(s, 0f, pick.Reach);
            Vector3 spot = pick.Root + pick.Out * s;

            float half = Mathf.Max(TongueHalfAt(pick, inside, -1), TongueHalfAt(pick, inside, 1));
            // A ledge is kept when its top reaches within 15 of the keel's underside. The entry
            // packs x, z and a radius of 3 more than the half width.
            if (LedgeTop(ledges, spot.x, spot.z, half) >= pick.Top - TongueDepth(pick, inside) - 15f)
            {
                ledges.Keep.Add(new Vector3(spot.x, spot.z, half + 3f));
            }
        }
    }

    /// <summary>
    /// The highest ledge top over the centre and eight points around it at
    /// <see cref="RestOasisCapyLeast"/> times the radius.
    /// </summary>
    private static float LedgeTop(StairLedges ledges, float x, float z, float r)
    {
        float lowest = float.MinValue;
        for (int point = 0; point < 9; point++)
        {
            // Point 0 is the centre; the other eight use RestDir indices 0, 3, and so on up to 21.
            Vector2 dir = point == 0 ? Vector2.zero : RestDir(3 * (point - 1)) * (RestOasisCapyLeast * r);
            for (int cell = 1; cell < ledges.Cells.Count; cell++)
            {
                float height = ledges.Height(cell, x + dir.x, z + dir.y);
                if (!float.IsNaN(height))
                {
                    // This takes the highest non-NaN height over every cell from 1 up. When every
                    // height is NaN, the result stays float.MinValue, so the keep test in
                    // TongueKeepLedges fails.
                    lowest = Mathf.Max(lowest, height);
                }
            }
        }
        return lowest;
    }

    /// <summary>
    /// Clearing both per-place tables means RestAreaPost finds no area for places from an earlier
    /// build.
    /// </summary>
    internal static void TongueReset()
    {
        TongueBuilt.Clear();
        TongueAreas.Clear();
    }

    /// <summary>
    /// Adds the rest area's pre and post constraints to every prop spawner of the place that
    /// is not under the holder; returns how many got one.
    /// </summary>
    internal static int RestAreaPost(ChainInstance place, Transform holder, out int points)
    {
        points = 0;
        // A place with no built tongue gets no constraints, and 0 is returned.
        if (!TongueAreas.TryGetValue(place.Index, out Bounds[] pieces))
        {
            return 0;
        }
        Bounds area = TongueEnvelope(new List<Bounds>(pieces));
        Dictionary<GameObject, float> cache = new Dictionary<GameObject, float>();
        int posts = 0;
        foreach (PropSpawner spawner in place.Root.transform.GetComponentsInChildren<PropSpawner>(true))
        {
            // The tongue's own spawners under the holder are left out, so the area does not block
            // its own props.
            if (spawner == null || spawner.transform.IsChildOf(holder))
            {
                continue;
            }
            if (spawner.postConstraints == null)
            {
                spawner.postConstraints = new List<PropSpawnerConstraintPost>();
            }
            // Each call adds another post and pre constraint; nothing here checks for ones already
            // added.
            spawner.postConstraints.Add(new FinalAscentRestAreaPost { Centre = holder, Area = area, Parts = pieces, Place = place.Index });
            posts++;
            if (spawner.constraints == null)
            {
                spawner.constraints = new List<PropSpawnerConstraint>();
            }
            // The margin cache is shared across all spawners in one call, so each prefab's core is
            // measured once.
            spawner.constraints.Add(new FinalAscentRestAreaPre { Centre = holder, Area = area, Parts = pieces, Margin = RestAreaMargin(spawner, cache), Place = place.Index });
            points++;
        }
        return posts;
    }

    /// <summary>The margin for a spawner: from the smallest core of the props it can place.</summary>
    internal static float RestAreaMargin(PropSpawner spawner, Dictionary<GameObject, float> cache)
    {
        GameObject[] meshes = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
        float least = float.MaxValue;
        foreach (GameObject prop in meshes ?? new GameObject[0])
        {
            if (prop == null)
            {
                continue;
            }
            if (!cache.TryGetValue(prop, out float core))
            {
                core = RestPropCore(prop.transform);
                cache[prop] = core;
            }
            least = Mathf.Min(least, core);
        }

        // A spawner with no usable props gets a margin of 0.
        return least == float.MaxValue ? 0f : RestMarginOf(least);
    }

    /// <summary>Half the core, capped at 2 and floored to a sixteenth.</summary>
    internal static float RestMarginOf(float core)
    {
        // For example, a core of 3 gives 1.5, a core of 5 is capped at 2, and a core of 0.7 gives
        // 0.35, floored to 0.3125.
        return Mathf.Floor(Mathf.Clamp(0.5f * core, 0f, 2f) * 16f) / 16f;
    }
}
