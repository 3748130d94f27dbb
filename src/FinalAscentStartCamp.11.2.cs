/*
 * Lays out the start plateau from the plot's seeded rolls: stepping stones and a two-rock gate
 * along the path, tilted rocks on the back rim behind the crest line, and the rim's stepped height
 * profile. Each placement draws its numbers from p.Roll with a fixed salt, index and channel, so
 * one seed always gives the same layout. Standing pieces are reserved on the plot so later
 * placements avoid them. Detach must run first: it parks the crash site under an inactive
 * container, which ParkedDeleter and Parks then read. ClearRidge fills RazedRidges for Razed, and
 * Scatter temporarily points the plot's group at its holder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// The start plateau's path down (stepping stones, gate), the rocks on the back rim behind the crest
/// line, the detached crash site, clearing the base ridge, and the scatter dispatcher.
/// </summary>
internal static partial class FinalAscentStartCamp
{
    /// <summary>
    /// Plants stepping stones along the path, alternating sides, on fairly flat ground clear of the
    /// hull and of other reservations. Returns how many stood.
    /// </summary>
    private static int PlaceStones(
        FinalAscentStartPlot p, Field f, PathPlan plan, FinalAscentSummitScree.Look look, ref int skipped)
    {
        // One face of the one look serves every stone; only its scale, yaw and height change per
        // stone.
        FinalAscentStartPool.Face body = FinalAscentStartPool.Flattest(look);
        int placed = 0;
        // Picks the first stone's side: a roll below 0.5 starts on the negative-x side, and the
        // side flips after every slot.
        int panel = p.Roll(SaltStones, 0, 0) < 0.5f ? -1 : 1;
        float z = plan.From + 2f;
        // At most 40 slots, and none within 4 m of the plot's far edge f.Zf.
        for (int t = 1; t <= 40 && z <= f.Zf - 4f; t++)
        {
            // Stone radius ranges from 0.7 to 1.1 m.
            float r = 0.7f + 0.4f * p.Roll(SaltStones, t, 0);
            float x = PathX(f, z) + panel * 2.5f;
            float lz = z;
            // The side flips and z advances before the checks, so a skipped slot still uses its
            // place; stones land every 5-7 m, e.g. the first at From + 2 and the next between From
            // + 7 and From + 9.
            panel = -panel;
            z += 5f + 2f * p.Roll(SaltStones, t, 1);
            Vector3 guardNormal = Vector3.up;
            // NaN marks ground the plot has not laid; a normal with y below 0.85 rejects slopes
            // steeper than about 32 degrees.
            float baseY = p.Laid(x, lz) ? p.MeshHeight(x, lz, out guardNormal) : float.NaN;
            if (float.IsNaN(baseY) || guardNormal.y < 0.85f || !PathOthersFree(f, plan, x, lz, r)
                || PathNearHull(p, x, lz, r + 6f))
            { skipped++; continue; }
            // Scale that makes the chosen face's radius equal r.
            float k = r / body.Radius;
            float lift = StoneLiftMin + 0.09f * p.Roll(SaltStones, t, 2);
            // never lift the stone above the lowest point of its own footprint
            float y = Mathf.Min(
                baseY + lift, PathMeshLowest(p, x, lz, r) + 0.15f);
            float yaw = p.Roll(SaltStones, t, 3) * 360f;
            // Moves the pivot down by the scaled Low + Tall, so that level of the face lands at
            // the target height y.
            Vector3 at = new(x, y - ((body.Low + body.Tall) * k), lz);
            Transform stone = p.Put(look.Source, "FA_StartStepStone", at, yaw, 0f, Vector3.zero,
                body.Turn, k, StartKeep.None, true, false, p.Style.RockMaterial, "rock", 'r');
            // A refused copy counts as skipped and reserves nothing.
            if (stone == null)
            {
                skipped++;
                continue;
            }
            // Reserved only once the stone stands, so later stones and other placements keep clear
            // of it.
            p.Reserve(x, lz, r, true, "stepping stone");
            placed++;
        }
        return placed;
    }

    /// <summary>
    /// Two upright rocks flanking the path at the gate, 6-12 m tall, set on the lowest point of their
    /// footprint. Returns the audit text.
    /// </summary>
    private static string PlaceGate(
        FinalAscentStartPlot p, Field f, PathPlan plan, List<FinalAscentSummitScree.Look> rocks)
    {
        // Gate rocks named in the style are preferred; without any, both sides use the single most
        // upright rock.
        List<FinalAscentSummitScree.Look> named = PathNamed(
            p.Place, rocks, p.Style.GateRocks);
        FinalAscentSummitScree.Look upright = PathUpright(rocks);
        float xs = PathX(f, plan.GateZ);
        List<string> wrote = new();
        for (int g = 0; g < 2; g++)
        {
            // Each side mixes its own index into the seed, so the two sides draw independently and
            // may get the same look.
            FinalAscentSummitScree.Look look = named.Count > 0
                ? FinalAscentSummitScree.Pick(named,
                    FinalAscentSummitScree.Mix(p.Seed, SaltGate, (uint)(g + 1)), true, true)
                : upright;
            if (look == null) continue;
            FinalAscentStartPool.Face body = FinalAscentStartPool.Tallest(look);
            float ratio = body.Tall / body.Radius;
            float postH = 6f + 6f * p.Roll(SaltGate, g + 1, 0);
            // Radius chosen so three quarters of the rock's full height equals postH; the quarter
            // below is sunk at floorY. Example: postH 9 with height/radius ratio 2 gives radius 6,
            // full height 12, and 9 m showing.
            float rScale = postH / 0.75f / ratio;
            // The offset keeps the rock's edge at least 4.5 m from the path centre, or uses the
            // plan's own gate width if that is wider.
            float off = Mathf.Max(g == 0 ? plan.GateLeft : plan.GateRight,
                rScale + 4f + 0.5f);
            // Pins the offset at 18 m, resets the radius so the edge stays 4.5 m off the path, and
            // recomputes postH. Example: ratio 1.2 gives radius 13.5 and postH 12.15.
            if (off > 18f)
            {
                off = 18f;
                rScale = off - 4f - 0.5f;
                postH = rScale * ratio * 0.75f;
            }
            float x = xs + (g == 0 ? -off : off);
            if (!p.Laid(x, plan.GateZ))
            {
                wrote.Add("off the ground");
                continue;
            }
            float k = rScale / body.Radius;
            // Takes the lowest ground over 60% of the radius, sinks a quarter of the scaled
            // height, then subtracts the face's low offset to get the pivot height.
            float floorY = (p.Lowest(x, plan.GateZ, rScale * 0.6f) - 0.25f * body.Tall * k)
                - body.Low * k;
            float yaw = p.Roll(SaltGate, g + 1, 1) * 360f;
            Vector3 at = new(x, floorY, plan.GateZ);
            if (p.Put(look.Source, "FA_StartGateRock", at, yaw, 0f, Vector3.zero, body.Turn,
                    k, StartKeep.None, true, true, p.Style.RockMaterial, "rock", 'r') == null)
            { wrote.Add("refused"); continue; }
            // Reserves the full radius, wider than the footprint used for the floor height.
            p.Reserve(x, plan.GateZ, rScale, true, "gate rock");
            wrote.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:F1} m high at dx {2:F1}", look.Name, postH, off));
        }
        return string.Format(CultureInfo.InvariantCulture, "gate at z {0:F0} ({1})",
            plan.GateZ, wrote.Count > 0 ? string.Join(" / ", wrote) : "no rock template");
    }

    /// <summary>First of the requested rock names, else the flattest looked rock.</summary>
    private static FinalAscentSummitScree.Look PathFlattest(
        ChainInstance place, List<FinalAscentSummitScree.Look> rocks, string[] names)
    {
        List<FinalAscentSummitScree.Look> named = PathNamed(place, rocks, names);
        // Named rocks win in list order; without any, the smallest height/radius ratio on each
        // rock's flattest face decides. An empty list gives null.
        if (named.Count > 0) return named[0];
        FinalAscentSummitScree.Look best = null;
        float bestRatio = float.MaxValue;
        foreach (FinalAscentSummitScree.Look l in rocks)
        {
            FinalAscentStartPool.Face b = FinalAscentStartPool.Flattest(l);
            float ratio = b.Tall / b.Radius;
            if (best == null || ratio < bestRatio) { best = l; bestRatio = ratio; }
        }
        return best;
    }

    /// <summary>The looked rock with the highest height-to-radius ratio - the gate's fallback.</summary>
    private static FinalAscentSummitScree.Look PathUpright(List<FinalAscentSummitScree.Look> rocks)
    {
        // Compares each rock's tallest face; the first of equal ratios is kept, and an empty list
        // gives null.
        FinalAscentSummitScree.Look best = null;
        float bestRatio = float.MinValue;
        foreach (FinalAscentSummitScree.Look l in rocks)
        {
            FinalAscentStartPool.Face b = FinalAscentStartPool.Tallest(l);
            float ratio = b.Tall / b.Radius;
            if (best == null || ratio > bestRatio) { best = l; bestRatio = ratio; }
        }
        return best;
    }

    // Name collection shared by the stepping stone and gate choosers.
    private static List<FinalAscentSummitScree.Look> PathNamed(
        ChainInstance place, List<FinalAscentSummitScree.Look> rocks, string[] names)
    {
        // Pool names are tried first; only when none resolve does a manual match run, where a
        // trailing * matches by prefix and Contains blocks duplicates.
        if (names == null) return new List<FinalAscentSummitScree.Look>();
        List<FinalAscentSummitScree.Look> all = FinalAscentStartPool.Named(place, names);
        if (all.Count > 0) return all;
        foreach (string raw in names)
        {
            bool prefix = raw.EndsWith("*");
            string name = prefix ? raw.Substring(0, raw.Length - 1) : raw;
            foreach (FinalAscentSummitScree.Look l in rocks)
                if ((prefix ? l.Name.StartsWith(name) : l.Name == name) && !all.Contains(l)) all.Add(l);
        }
        return all;
    }

    /// <summary>True when no reservation outside this plan's own range overlaps the circle.</summary>
    private static bool PathOthersFree(Field f, PathPlan plan, float x, float z, float r)
    {
        for (int i = 0; i < f.KeepOut.Count; i++)
        {
            // Skips the plan's own reservations, the half-open index range KeepFrom to KeepTo, so
            // the path does not block its own stones.
            if (i >= plan.KeepFrom && i < plan.KeepTo) continue;
            FinalAscentStartCamp.Spot s = f.KeepOut[i];
            float dx = s.X - x, dz = s.Z - z, gap = s.R + r;
            // Strict overlap test: circles that only touch count as free.
            if (dx * dx + dz * dz < gap * gap) return false;
        }
        return true;
    }

    /// <summary>Within the margin of the hull - its parts when known, else its bounding box.</summary>
    private static bool PathNearHull(FinalAscentStartPlot p, float x, float z, float margin)
    {
        // HullMin and HullMax are 2D, with their y holding world z.
        if (p.HullParts != null) return p.HullGap(x, z) < margin;
        return x > p.HullMin.x - margin && x < p.HullMax.x + margin
            && z > p.HullMin.y - margin && z < p.HullMax.y + margin;
    }

    // Lowest mesh height at the centre and four points at distance r.
    private static float PathMeshLowest(FinalAscentStartPlot p, float x, float z, float r)
    {
        Vector3 none;
        // Samples the centre and four axis points at distance r; the normals are discarded.
        return Mathf.Min(p.MeshHeight(x, z, out none),
            p.MeshHeight(x - r, z, out none), p.MeshHeight(x + r, z, out none),
            p.MeshHeight(x, z - r, out none), p.MeshHeight(x, z + r, out none));
    }

    /// <summary>The crest strip's height at x, read off its own wave.</summary>
    private static float CrestHeight(PathPlan plan, float x) =>
        plan.CrestLow + (plan.CrestHigh - plan.CrestLow)
            * Clamp01(0.5f + 1.6f * (FinalAscentSummitScree.Noise(x / CrestScale, 0.5f, plan.CrestWave) - 0.5f));

    /// <summary>
    /// Back-rim height at a point: the crest wave up to 8 m behind the crest line, then noisy steps
    /// down to nothing 36 m behind it.
    /// </summary>
    private static float CrestAt(Field f, float x, float z)
    {
        PathPlan plan = PathOf(f);
        // Without a path plan the rim is a quadratic fade of BackFade, up to 14 m.
        if (plan == null) { float b = BackFade(f, z); return 14f * b * b; }
        float depth = z - f.Z0;
        if (depth >= 36f) return 0f;
        float wave = CrestHeight(plan, x);
        if (depth <= 8f) return wave;
        // The 28 m between depth 8 and 36 is split into steps + 1 flat treads and steps risers;
        // each riser is slope metres long and step metres high. Example: wave 6, plan.Steps 2
        // gives 3 steps of 2 m, rim 1.2, slope 1.67 m and treads of 5.75 m.
        int steps = plan.Steps + 1;
        float run = 28f;
        float step = wave / steps;
        float rim = Mathf.Max(1.2f, wave / (run - (steps + 1) * 0.75f));
        float slope = step / rim;
        float tread = (run - steps * slope) / (steps + 1);
        float wade = Mathf.Min(3f, WadeSpan * tread);
        float toRim = 36f - depth;
        float wreck = 0f;
        // Counting from the 36 m edge inward, riser i starts after i + 1 treads and i risers and
        // climbs over slope metres. Noise, varying with x, shifts each riser by up to plus or
        // minus wade. At depth 8 all risers are complete, so the height meets the wave without a
        // jump.
        for (int i = 0; i < steps; i++)
        {
            float noise = wade * (2f * FinalAscentSummitScree.Noise(x / 34f, 0.5f + 3.7f * i, plan.CrestWave ^ (uint)(40503 + i)) - 1f);
            wreck += step * Clamp01((toRim - (tread + i * (slope + tread) + noise)) / slope);
        }
        return wreck;
    }

    /// <summary>
    /// Rocks on the back rim behind the crest line: 20-30 attempts spread over strips across the
    /// plot, 5-12.5 m tall, tilted, skipped rather than floated.
    /// </summary>
    private static void PlaceCrestRocks(FinalAscentStartPlot p, Field f, PathPlan plan)
    {
        List<FinalAscentSummitScree.Look> rocks = FinalAscentStartPool.Rocks(p.Place, p.Style);
        List<FinalAscentSummitScree.Look> crest = PathNamed(p.Place, rocks, p.Style.BackRocks);
        // Uses the style's back rocks when any resolve, else every rock.
        crest = crest.Count > 0 ? crest : rocks;
        // Resets the height range so plan.Rocks can grow from this run; RockLow stays at MaxValue
        // if nothing stands.
        plan.RockLow = float.MaxValue;
        plan.RockHigh = 0f;
        if (crest.Count == 0) { plan.RockNote = "no rock template"; return; }
        // Between 20 and 30 attempts.
        int tried = 20 + (int)(p.Roll(SaltCrest, 0, 1) * 11f);
        // Keeps a 20 m margin inside each side edge.
        float left = p.Left + 14f + 3f * 2f, right = p.Right - 14f - 3f * 2f;
        int untaken = 0;
        for (int t = 0; t < tried; t++)
        {
            if (!FinalAscentStartBudget.Fits("rock"))
            {
                FinalAscentStartBudget.Refused("rock", tried - t);
                plan.RockNote = "budget closed after " + plan.Rocks;
                break;
            }
            int placed = 0;
            // Each attempt gets its own strip and up to eight retries. Seed index (t + 1) * 16 +
            // retry never collides between attempts because retry stays below 16. A -1 also ends
            // the retries, and the next attempt's budget check then stops the run.
            for (int retry = 0; retry < 8 && placed == 0; retry++)
                placed = CrestRock(p, f, plan, crest, (t + 1) * 16 + retry,
                    left + (right - left) * t / tried, (right - left) / tried);
            untaken += placed != 1 ? 1 : 0;
        }
        // A budget note is kept in preference to the count of misses.
        if (plan.RockNote == null && untaken > 0)
            plan.RockNote = untaken + " did not fit";
    }

    // 1 placed, 0 did not fit, -1 the budget closed.
    private static int CrestRock(FinalAscentStartPlot p, Field f, PathPlan plan,
        List<FinalAscentSummitScree.Look> looks, int t, float strip, float width)
    {
        // Target height ranges from 5 to 12.5 m; PickBySize is asked with half of it.
        float targetTall = 5f + 7.5f * p.Roll(SaltCrest, t, 2);
        FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(
            looks, 0.5f * targetTall, p.Seed ^ SaltCrest, t);
        if (look == null) return 0;
        FinalAscentStartPool.Face body = FinalAscentStartPool.Tumbled(look, p.Roll(SaltCrest, t, 9));
        if (body.Tall < 0.01f || body.Radius < 0.01f) return 0;
        float rScale = targetTall / body.Tall;
        // Caps the footprint radius at 9 m and shrinks the height to match.
        if (body.Radius * rScale > 9f) { rScale = 9f / body.Radius; targetTall = body.Tall * rScale; }
        float reach = body.Radius * rScale;
        // The footprint, taken as 0.8 of the reach, stays clear of the 8 m crest strip with 1 m
        // spare, and the rock stays 2 m inside the 36 m rim. With reach 9, z runs from Z0 + 16.2
        // to Z0 + 34.
        float near = f.Z0 + 8f + 0.8f * reach + 1f;
        float far = f.Z0 + 36f - 2f;
        if (targetTall < 5f || near >= far) return 0;
        float x = strip + width * p.Roll(SaltCrest, t, 0);
        float z = near + (far - near) * p.Roll(SaltCrest, t, 1);
        if (!p.Laid(x, z) || PathNearHull(p, x, z, reach + 6f)) return 0;
        float floorY = Mathf.Min(p.MeshHeight(x, z, out _), p.Lowest(x, z, 0.6f * reach));
        float sinkTarget = 0.25f + FieldSeeds * p.Roll(SaltCrest, t, 4);
        // Tallest rock whose part above the floor, after sinking, still reaches the ground height
        // at the crest strip. Example: ground 10 m above the floor with sink 0.3 gives 14.3 m, so
        // a 12 m target stays; 4 m gives 5.7 m, so the target shrinks; 3 m gives 4.3 m, which is
        // rejected.
        float fit = (p.MeshHeight(x, f.Z0 + 4f, out _) - floorY) / (1f - sinkTarget);
        if (fit < targetTall)
        {
            if (fit < 5f) return 0;
            targetTall = fit;
            rScale = targetTall / body.Tall;
            reach = body.Radius * rScale;
        }
        if (!p.IsFree(x, z, 0.8f * reach, true)) return 0;
        float tilt = p.Style.RockTiltMax;
        // Lean and roll each range over plus or minus RockTiltMax; their combined magnitude
        // becomes the tilt angle.
        float lean = (p.Roll(SaltCrest, t, 6) - 0.5f) * 2f * tilt;
        float roll = (p.Roll(SaltCrest, t, 7) - 0.5f) * 2f * tilt;
        Vector3 at = new(x, floorY - (sinkTarget * targetTall) - (body.Low * rScale), z);
        if (p.Put(look.Source, "FA_StartBackRock", at, p.Roll(SaltCrest, t, 5) * 360f,
                Mathf.Sqrt(lean * lean + roll * roll), new Vector3(lean, 0f, roll), body.Turn, rScale,
                StartKeep.None, true, true, p.Style.RockMaterial, "rock", 'r') == null)
        {
            // Tells a refused copy apart from a closed budget so the caller can stop.
            return FinalAscentStartBudget.Fits("rock") ? 0 : -1;
        }
        // Reserves 0.8 of the reach, the same circle IsFree checked.
        p.Reserve(x, z, 0.8f * reach, true, "back rock");
        plan.Rocks++;
        plan.RockLow = Mathf.Min(plan.RockLow, targetTall);
        plan.RockHigh = Mathf.Max(plan.RockHigh, targetTall);
        return 1;
    }

    /// <summary>Audit line for the scattered rocks on the back rim and how they stand against the crest line.</summary>
    private static string CrestRimLine(Field f, PathPlan plan)
    {
        Transform holder = f.Plot != null ? f.Plot.Holder : null;
        Transform scatter = holder != null ? holder.Find("FA_StartScatter") : null;
        int onSteps = 0, onStrip = 0, above = 0;
        float highest = float.NegativeInfinity;
        for (int i = 0; scatter != null && i < scatter.childCount; i++)
        {
            Transform rock = scatter.GetChild(i);
            float depth = rock.position.z - f.Z0;
            // Only FA_StartRock children lying between the crest line and 36 m behind it are
            // counted; under 8 m counts as the crest strip.
            if (rock.name != "FA_StartRock" || depth < 0f || depth > 36f) continue;
            onStrip += depth < 8f ? 1 : 0;
            onSteps += depth < 8f ? 0 : 1;
            float top = rock.position.y;
            // Includes inactive renderers, so a rock's top is its highest bounds point or its
            // pivot.
            foreach (Renderer r in rock.GetComponentsInChildren<Renderer>(true))
                top = Mathf.Max(top, r.bounds.max.y);
            // Positive when the top stands above the crest line at the rock's x; plan must be
            // non-null here.
            float over = top - (f.Floor + f.Lift + CrestHeight(plan, rock.position.x));
            above += over > 0f ? 1 : 0;
            highest = Mathf.Max(highest, over);
        }
        return string.Format(CultureInfo.InvariantCulture,
            "{0} Start back rim rocks: {1} on the steps, {2} on the crest strip, {3} above the crest line{4}.",
            Tag, onSteps, onStrip, above,
            onSteps + onStrip > 0
                ? string.Format(CultureInfo.InvariantCulture, " (highest top {0:+0.0;-0.0} m to the line)", highest)
                : "");
    }

    /// <summary>The prop deleter under the parked crash site, if it is parked.</summary>
    internal static PropDeleter ParkedDeleter
        => (_parking != null && _wreck != null) ? _wreck.GetComponentInChildren<PropDeleter>(true) : null;

    /// <summary>True for whatever sits under the parked crash site's container.</summary>
    internal static bool Parks(Transform member) =>
        _parking != null && member != null && member.IsChildOf(_parking.transform);

    /// <summary>
    /// Records the beach spawn group, then, when the crash site is wanted, lifts it out of
    /// `Beach_Segment` into an inactive container under the map handler, keeping its world position.
    /// </summary>
    internal static void Detach(LevelGeneration levelGen)
    {
        // Recorded even when no crash site is wanted.
        _spawnGroup = SpawnGroupOf(levelGen);
        if (!NeedsWreck) return;
        MapHandler beach = Singleton<MapHandler>.Instance;
        GameObject oldBiome = FinalAscentBuilder.FindBiomeRoot(levelGen, Biome.BiomeType.Shore);
        _sand = oldBiome != null ? FinalAscentGapFill.GroundMaterial(oldBiome, TerrainLayer) : null;
        Transform wreck = oldBiome != null ? WreckUnder(oldBiome.transform) : null;
        if (beach == null || wreck == null)
        {
            Plugin.Log.LogError($"{Tag} Builder: no wreck under Beach_Segment - the start stays without a crash site.");
            return;
        }
        // The container is deactivated before the wreck joins it, so the wreck goes inactive as it
        // is moved.
        _parking = new GameObject("FA_Start");  // inactive - nothing generates in it
        _parking.SetActive(false);
        _parking.transform.SetParent(beach.transform, true);
        wreck.SetParent(_parking.transform, true);                     // keeps its authored world position
        _wreck = wreck;
        Plugin.Log.LogInfo($"{Tag} Builder: crash site detached from Beach_Segment - after generation it lies in front of " +
                           $"{FinalAscentChain.Run[0].Kind}.");
    }

    /// <summary>
    /// The beach spawn group: `Misc/SpawnPoints` when it holds points, else the first `SpawnPoints`
    /// child of `Beach_Segment` that does. The choice is only logged.
    /// </summary>
    private static Transform SpawnGroupOf(LevelGeneration levelGen)
    {
        GameObject misc = GameObject.Find("Misc/SpawnPoints");
        Transform misc_t = misc != null ? misc.transform : null;
        // Falls back to the shore biome's Beach_Segment only when Misc/SpawnPoints is missing or
        // has no indexed points.
        if (BeachPoints(misc_t) == 0)
        {
            GameObject oldBiome = FinalAscentBuilder.FindBiomeRoot(levelGen, Biome.BiomeType.Shore);
            Transform beach = oldBiome != null
                ? FinalAscentBuilder.DeepFindPublic(oldBiome.transform, "Beach_Segment") : null;
            misc_t = null;
            for (int i = 0; beach != null && i < beach.childCount && misc_t == null; i++)
            {
                Transform ch = beach.GetChild(i);
                // Takes the first direct child with the spawn-group name that holds indexed
                // points; the loop stops once one is found.
                misc_t = FinalAscentNames.Plain(ch.name) == SpawnGroupName && BeachPoints(ch) > 0 ? ch : null;
            }
        }
        int indexed = BeachPoints(misc_t);
        if (misc_t == null)
            Plugin.Log.LogWarning($"{Tag} Builder: beach spawn group not found (Misc/{SpawnGroupName}, Beach_Segment/{SpawnGroupName}).");
        else
            Plugin.Log.LogInfo($"{Tag} Builder: beach spawn group '{HierarchyPath(misc_t)}' with {indexed} vanilla points.");
        return misc_t;
    }

    /// <summary>Child spawn points with an index from 1 to 4.</summary>
    private static int BeachPoints(Transform group)
    {
        int c = 0;
        // Counts only direct children, and a null group gives 0.
        for (int i = 0; group != null && i < group.childCount; i++)
        {
            SpawnPoint sp = group.GetChild(i).GetComponent<SpawnPoint>();
            if (sp != null && sp.index >= 1 && sp.index <= 4) c++;
        }
        return c;
    }

    /// <summary>
    /// Joins names from the scene root down with slashes; needs a non-null transform.
    /// </summary>
    private static string HierarchyPath(Transform at)
    {
        string path = at.name;
        for (Transform up = at.parent; up != null; up = up.parent) path = up.name + "/" + path;
        return path;
    }

    /// <summary>The crash site - a direct child of `Beach_Segment` under the biome root.</summary>
    private static Transform WreckUnder(Transform root)
    {
        Transform placeholder = FinalAscentBuilder.DeepFindPublic(root, "Beach_Segment");
        if (placeholder == null) return null;
        // Only direct children of Beach_Segment are checked, and the first plain-name match wins.
        for (int i = 0; i < placeholder.childCount; i++)
            if (FinalAscentNames.Plain(placeholder.GetChild(i).name) == WreckName) return placeholder.GetChild(i);
        return null;
    }
    #region The base's ridge

    /// <summary>
    /// Hides the start copy's configured ridges, keeping and reporting any match that is not safe
    /// to hide. Hidden ones are remembered for `Razed`.
    /// </summary>
    internal static void ClearRidge()
    {
        if (!NeedsPlateau) return;
        ChainInstance h = FinalAscentChain.Instances.Count > 0 ? FinalAscentChain.Instances[0] : null;
        // Runs only for the first chain instance when it is the base game's first copy.
        if (h == null || h.Root == null || h.ModId != null || h.Copy != 0) return;
        string[] ridges = FinalAscentStartStyles.Of(h).Ridges;
        if (ridges == null) return;
        // Entry point that centres the window Unsafe checks.
        Vector3 toCrest = FinalAscentChain.StartEntry();
        foreach (string path in ridges)
        {
            List<Transform> matches = PathsUnder(h.Root.transform, path);
            if (matches.Count == 0) { Plugin.Log.LogWarning($"{Tag} Start ridge '{path}' in {h.Kind}: missing - left standing."); continue; }
            List<string> kept = new();
            foreach (Transform t in matches)
            {
                string unsafeBecause = Unsafe(t, toCrest);
                if (unsafeBecause == null)
                {
                    t.gameObject.SetActive(false);
                    // Each hidden ridge is recorded once for Razed, even if several paths match
                    // it.
                    if (!RazedRidges.Contains(t)) RazedRidges.Add(t);
                }
                else kept.Add($"'{t.name}' {unsafeBecause}");
            }
            string count = matches.Count == 1 ? "1 match" : matches.Count + " matches";
            if (kept.Count == 0) Plugin.Log.LogInfo($"{Tag} Start ridge '{path}' in {h.Kind}: removed ({count}).");
            else Plugin.Log.LogWarning($"{Tag} Start ridge '{path}' in {h.Kind}: removed {matches.Count - kept.Count} of {count}, " +
                    $"left standing: {string.Join("; ", kept)}.");
        }
    }

    /// <summary>Slash-separated names, plain-name compared per level; `*` takes any child. Results sorted by their path.</summary>
    internal static List<Transform> PathsUnder(Transform root, string path)
    {
        // Only the first step is searched at any depth, and only its first match; every later step
        // looks at direct children only.
        string[] steps = path.Split('/');
        List<Transform> level = new();
        Transform first = FinalAscentBuilder.DeepFindPublic(root, steps[0]);
        if (first != null) level.Add(first);
        for (int i = 1; i < steps.Length && level.Count > 0; i++)
        {
            List<Transform> next = new();
            foreach (Transform t in level)
                for (int c = 0; c < t.childCount; c++)
                    if (steps[i] == "*" || FinalAscentNames.Plain(t.GetChild(c).name) == steps[i]) next.Add(t.GetChild(c));
            level = next;
        }
        string[] keys = new string[level.Count];
        int[] order = new int[level.Count];
        for (int i = 0; i < level.Count; i++)
        {
            string key = FinalAscentNames.Plain(level[i].name);
            // A key joins plain names below the first match, without it; a one-step path keys on
            // its own name.
            for (Transform up = level[i].parent; up != null && up != first && level[i] != first; up = up.parent)
                key = FinalAscentNames.Plain(up.name) + "/" + key;
            keys[i] = key;
            order[i] = i;
        }
        Array.Sort(order, (a, b) => a == b ? 0 : string.CompareOrdinal(keys[a], keys[b]) != 0
            ? string.CompareOrdinal(keys[a], keys[b]) : a.CompareTo(b));
        List<Transform> sorted = new(level.Count);
        foreach (int i in order) sorted.Add(level[i]);
        return sorted;
    }

    /// <summary>First match under the root, same syntax as `PathsUnder` without `*`.</summary>
    internal static Transform PathUnder(Transform root, string path)
    {
        string[] steps = path.Split('/');
        // Returns null as soon as any step has no match.
        Transform at = FinalAscentBuilder.DeepFindPublic(root, steps[0]);
        for (int i = 1; i < steps.Length && at != null; i++)
        {
            Transform found = null;
            for (int c = 0; c < at.childCount && found == null; c++)
                if (FinalAscentNames.Plain(at.GetChild(c).name) == steps[i]) found = at.GetChild(c);
            at = found;
        }
        return at;
    }

    /// <summary>True for anything under a ridge the start ridge removal hid.</summary>
    internal static bool Razed(Transform member)
    {
        foreach (Transform ridge in RazedRidges)
            if (ridge != null && member != null && member.IsChildOf(ridge)) return true;
        return false;
    }

    /// <summary>
    /// Why a ridge must not be hidden: it carries network objects, or a child lies outside the
    /// biome-start window (20 m behind the entry, 160 m ahead). Null when it is safe.
    /// </summary>
    private static string Unsafe(Transform ridge, Vector3 entry)
    {
        // Includes inactive children.
        if (ridge.GetComponentInChildren<PhotonView>(true) != null) return "carries network objects";
        // Checks every transform, the ridge included, against a z window from 20 m behind the
        // entry to 160 m ahead of it.
        foreach (Transform c in ridge.GetComponentsInChildren<Transform>(true))
        {
            float z = c.position.z;
            if (z < entry.z - 20f || z > entry.z + 160f)
                return $"not at the biome start ('{c.name}' at z {z:F0})";
        }
        return null;
    }

    #endregion

    /// <summary>
    /// Scatters rocks, plants and, where enabled, the front fill over the plateau into the given
    /// holder, then logs the audit lines. Returns the rock count.
    /// </summary>
    private static int Scatter(Field f, Form m, ChainInstance place, Transform holder, uint seed,
        FinalAscentStartSpots taken, StartPrint print, bool decorDone,
        out int grown, out string names, out string ridge)
    {
        List<FinalAscentSummitScree.Look> all = FinalAscentStartPool.Rocks(place, f.Style);
        List<FinalAscentSummitScree.Look> plants = FinalAscentStartPool.Plants(place, f.Style);
        names = Names(all, plants);
        grown = 0;
        ridge = "";
        PlateauPlot plot = f.Plot;
        // Returns before the group swap, so nothing needs restoring.
        if (plot == null) return 0;
        Transform target = plot.Group;
        // The scatter helpers place into plot.Group, so it points at the holder until the restore
        // below.
        plot.Group = holder;
        ScatterTally tally = new();
        // Two rock passes differing only in the bool flag; together they give the returned count.
        int n = ScatterRocks(f, m, plot, all, seed, true, taken, tally) + ScatterRocks(f, m, plot, all, seed, false, taken, tally);
        // Plants are skipped when decor is already done, leaving grown at 0.
        grown = decorDone ? 0 : ScatterDecor(f, m, plot, plants, seed, taken, tally);
        // The front fill runs only for a base-game place whose style enables it.
        bool thisFill = place.ModId == null && f.Style.FrontFill;
        int strip = 0;
        int stripPlants = thisFill
            ? ScatterRidge(f, m, plot, all, plants, seed, taken, tally, f.Style.FillRocks, _layerFill == 0, out strip)
            : 0;
        // Front-fill text is added only when the field has a ridge.
        if (f.RidgeNz > 0)
            ridge = thisFill
                ? $", in the front fill {_layerFill} layer copies, {stripPlants} rocks and {strip} plants"
                : ", front fill off";
        plot.Group = target;
        Plugin.Log.LogInfo($"{Tag} Start sight cone: {tally.Rocks} rocks and {tally.Plants} plants moved out, {tally.Blocked} attempts " +
                  $"blocked, {(tally.Inside == 0 ? "none" : tally.Inside.ToString())} above 6 m inside (gate, landmarks, " +
                  "stepping stones exempt)" + (tally.Refused > 0 ? $", {tally.Refused} copies refused" : "") + ".");
        Plugin.Log.LogInfo($"{Tag} {SafetyLine(f, taken)}");
        Plugin.Log.LogInfo($"{Tag} {taken.Line()}");
        return n;
    }
}
