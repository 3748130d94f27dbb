/*
 * Runs the citadel's self-tests and builds the skin that the citadel's wall tiles are read into.
 * The tests step through altitudes 200 to 500. They check the floor grid, zone boxes, floor dice,
 * ring plans and the grown hull mesh, and hand each result to a callback or return it as text.
 * CitadelSkinOf sorts each outward wall triangle into a course, a feature slice or a free face,
 * and only then measures face radii from the collected faces. It then splits the first eight
 * feature slices into pieces whose bearings and rims CitadelPieces and CitadelRims work out from
 * the wall's cut chords.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Reports each result through check(name, passed, detail) and then hands the same callback to
    /// the ring and dome-inside tests.
    /// </summary>
    internal static void CitadelSelfTest(Action<string, bool, string?> check)
    {
        var bands = Of(ChainKind.Citadel).Bands;
        var floors = true;
        var floorless = true;
        // Four altitudes are tested: 200, 300, 400 and 500.
        for (var alt = 200; alt <= 500; alt += 100)
        {
            var growth = PlanOf(ChainKind.Citadel).Growth[alt].y;
            // Growth must sit on both the 45 m and the 22.5 m grid.
            floors &= Mathf.RoundToInt(growth / 45f) * 45f == growth && Mathf.RoundToInt(growth / 22.5f) * 22.5f == growth;
            // One slot per 22.5 m of growth on top of 14. For example, a growth of 90 gives 14 + 4
            // = 18 slots, the last at 839.1 + 22.5 * 18 = 1244.1 before lowering.
            var slots = 14 + Mathf.RoundToInt(growth / 22.5f);
            for (var n = 0; n < slots; n++)
            {
                var world = 839.1f + 22.5f * (n + 1);
                // Every grown slot, lowered through the dome, must stay within the drum's top (1149.11 m) plus 5 m.
                floorless &= DomeLower(bands, growth, world) <= 1154.11f;
            }
        }
        check("Citadel floors: growth on the 45 and 22.5 grids, every grown Floors slot within vanilla's drum room", floors && floorless, null);
        // The zone spans are taken once, outside the altitude loop, with CitadelStep as the
        // growth.
        ZoneSpan(bands, CitadelStep, 874.3f, 260f, out var moodFoot, out var moodGrowth);
        ZoneSpan(bands, CitadelStep, 962.1f, 500f, out var reverbFoot, out var reverbGrowth);
        // With a centre of 874.3 and a height of 260, the mood box's foot is 874.3 - 130 = 744.3.
        // It stays there only if the centre moves up by half the added height, so moodFoot must be
        // about moodGrowth / 2.
        var zones = Mathf.Abs(874.3f + moodFoot - (260f + moodGrowth) * 0.5f - 744.3f) < HullTeeReach
                    && Mathf.Abs(reverbGrowth - CitadelStep) < HullTeeReach
                    && Mathf.Abs(reverbFoot - 202.5f) < HullTeeReach;
        // The detail text is formatted invariantly, so the decimal point does not follow the
        // machine's locale.
        check("Citadel zones: foot kept, reverb box grows by the whole growth", zones, FormattableString.Invariant($"mood +{moodGrowth:0.0}, reverb +{reverbGrowth:0.0}"));
        check("Citadel floor dice: classic cycle unchanged, each added cycle holds every part once, no repeat at a seam",
            FinalAscentFloorDice.SelfTest(), null);
        check("Citadel floor dice: grown tower starts each 9-floor block quiet, same part counts, traps weighted up, no repeat",
            FinalAscentFloorDice.WeightedSelfTest(out var odds), odds);
        CitadelRingSelfTest(check);
        FinalAscentDomeInside.SelfTest(check);
    }

    /// <summary>
    /// Plans the rings for every band pair at every tested altitude and checks them. Each plan must
    /// be deterministic, must change with its salt, and must leave walls of at least 8.93 m between
    /// courses that keep 2 m (less the jitter) clear of both band planes.
    /// </summary>
    private static void CitadelRingSelfTest(Action<string, bool, string?> check)
    {
        var bands = Of(ChainKind.Citadel).Bands;
        // court holds the height of course 0 and course 1, used to step past each placed course.
        var court = new[] { CitadelCourseHigh[0] - CitadelCourseLow[0], CitadelCourseHigh[1] - CitadelCourseLow[1] };
        var accepted = true;
        var widest = 0f;
        var narrowest = float.PositiveInfinity;
        var pieces = 0;
        var broken = 0;
        var lengths = new HashSet<int>();
        var decorrelated = false;
        for (var alt = 200; alt <= 500; alt += 100)
        {
            var growth = PlanOf(ChainKind.Citadel).Growth[alt].y;
            // bands holds lower and upper planes in pairs, so band / 2 is the pair's index used in
            // the salt.
            for (var band = 0; band + 1 < bands.Length; band += 2)
            {
                var lower = DomeRaise(bands, growth, bands[band]);
                var upper = DomeRaise(bands, growth, bands[band + 1]);
                var ring = CitadelRingPlan(lower, upper, court, CitadelRingSaltOf(3, band / 2));
                // A second plan with the same salt must match the first slot for slot, while a
                // plan with salt 4 only has to differ somewhere across all bands and altitudes.
                var again = CitadelRingPlan(lower, upper, court, CitadelRingSaltOf(3, band / 2));
                var other = CitadelRingPlan(lower, upper, court, CitadelRingSaltOf(4, band / 2));
                accepted &= ring.Count == again.Count;
                for (var k = 0; accepted && k < ring.Count; k++)
                    accepted &= ring[k].Base == again[k].Base && ring[k].Course == again[k].Course
                                && ring[k].Cut == again[k].Cut;
                decorrelated |= other.Count != ring.Count || ring.Count > 0 && other[0].Base != ring[0].Base;
                // at walks up from the lower plane. Each slot's wall is the gap from at to its
                // Base, and at then jumps past the course by its height. For example, lower 1000,
                // Base 1010 and a course height of 4.5 give a 10 m wall and at = 1014.5.
                var at = lower;
                foreach (var slot in ring)
                {
                    var length = slot.Base - at;
                    accepted &= slot.Base >= lower + 2f - AlpineColourJitter && length >= 8.93f;
                    narrowest = Mathf.Min(narrowest, length);
                    widest = Mathf.Max(widest, length);
                    lengths.Add(Mathf.RoundToInt(length));
                    at = slot.Base + court[slot.Course];
                    // Ring and broken-ring counts are only taken at altitude 500, for the detail
                    // text.
                    pieces += alt == 500 ? 1 : 0;
                    broken += alt == 500 && slot.Cut <= 1f ? 1 : 0;
                }
                // The last wall, from the top course to the upper plane, counts towards widest but
                // not towards narrowest or the set of distinct lengths.
                accepted &= at <= upper - 2f + AlpineColourJitter;
                widest = Mathf.Max(widest, upper - at);
            }
        }
        // At least six distinct rounded wall lengths are required, so the rings cannot all be
        // evenly spaced.
        accepted &= widest < RestBeamHeight && lengths.Count >= 6 && decorrelated;
        check("Citadel rings: irregular walls inside each band, storeys and single rings, deterministic, salted per place",
            accepted, FormattableString.Invariant($"walls {narrowest:0.0}-{widest:0.0} m, {lengths.Count} lengths, Z*500 {pieces} rings ({broken} broken)"));
    }

    /// <summary>Checks the citadel hull grown at each altitude from 200 to 500: the T-junction cracks left, the open
    /// edges between the band planes against vanilla's, a print that is the same over two passes, the foot unmoved,
    /// the top at plane + growth, the arch spans rising as one, no sideways drift and sane factors.</summary>
    internal static List<string> CitadelHullSelfTest(List<float[]> positions, List<int[]> triangles, string? dump)
    {
        var results = new List<string>();
        var bands = Of(ChainKind.Citadel).Bands;
        var footY = bands[0];
        var topY = bands[bands.Length - 1];
        // The frame points up the world Y axis from height 0, and the identity kiln frame measures
        // open edges in the mesh coordinates as given.
        var frame = new HullFrame { Up = Vector3.up, Y0 = 0f, Lift = Vector3.up };
        var ident = new KilnFrame(Matrix4x4.identity, Matrix4x4.identity);
        var parts = new List<HullPart>();
        // Each input position list becomes one part with a single submesh made of the matching
        // triangle list.
        for (var i = 0; i < positions.Count; i++)
            parts.Add(new HullPart { Pos = KilnVectors(positions[i]), Subs = [triangles[i]] });
        // Vanilla's own T-junctions and open edges between the band planes, taken before any growth.
        var vanillaOpen = HullTees(parts, frame, bands);
        var vanillaPlain = KilnOpenEdges(KilnVectorsAll(positions), KilnTrianglesAll(triangles), ident, bands);
        for (var alt = 200; alt <= 500; alt += 100)
        {
            var growth = PlanOf(ChainKind.Citadel).Growth[alt].y;
            var kept = 0f;
            // Each vanilla T-junction is raised together with the ends of the edge it sits on
            // (corner Edge to the next corner of the triangle starting at Tri). The widest
            // remaining gap becomes the unsealed crack in the report.
            foreach (var tee in vanillaOpen)
            {
                var tri = parts[tee.Part].Subs[tee.Sub];
                var a = HullRaise(parts[tee.Part].Pos[tri[tee.Tri + tee.Edge]], frame, bands, growth);
                var b = HullRaise(parts[tee.Part].Pos[tri[tee.Tri + (tee.Edge + 1) % 3]], frame, bands, growth);
                kept = Mathf.Max(kept, KilnGap(HullRaise(tee.Point, frame, bands, growth), a, b));
            }
            // Twice, and compared bit by bit.
            uint print = 0;
            var stable = true;
            KilnHull? hull = null;
            long passMs = 0;
            // Each pass builds from fresh test parts. Only the first pass is timed and kept, and
            // the second pass only supplies a print to compare.
            for (var pass = 0; pass < 2; pass++)
            {
                var test = KilnTestParts(positions, triangles);
                var passWatch = System.Diagnostics.Stopwatch.StartNew();
                var made = CitadelHullCore(test, frame, bands, growth, true);
                passMs = pass == 0 ? passWatch.ElapsedMilliseconds : passMs;
                // Every print value is folded from the same fixed seed, so two passes that make
                // the same hull give the same 32-bit value.
                uint folded = 2166136261;
                foreach (var value in made.Prints) folded = FinalAscentSummitScree.Fold(folded, unchecked((int)value));
                if (pass == 0) { print = folded; hull = made; }
                else stable = folded == print;
            }
            var Hull = hull!;
            // Open edges after growth: one on a vanilla opening is kept, one with another open edge near it is a seam
            // whose width is measured after the map, and any other is new.
            var after = KilnOpenEdges(Hull.Tessellated, KilnSubsAll(Hull), ident, bands);
            var sound = true;
            var openExtra = new List<string>();
            var newOpen = 0;
            var widened = 0;
            var seam = 0f;
            foreach (var pair in after)
            {
                var atVanilla = false;
                // An open edge within 0.002 of a vanilla open edge at both ends counts as kept and
                // is not judged further.
                foreach (var ring in vanillaPlain)
                    if (KilnGap(pair.Key, ring.Key, ring.Value) < 0.002f && KilnGap(pair.Value, ring.Key, ring.Value) < 0.002f)
                    { atVanilla = true; break; }
                if (atVanilla) continue;
                // Nearest other open edge after growth.
                var near = float.PositiveInfinity;
                KeyValuePair<Vector3, Vector3> twin = default;
                // The nearest other edge is scored by the worse of the two endpoint gaps, and the
                // edge itself is skipped by exact equality.
                foreach (var ring in after)
                {
                    if (ring.Key.Equals(pair.Key) && ring.Value.Equals(pair.Value)) continue;
                    var g = Mathf.Max(KilnGap(pair.Key, ring.Key, ring.Value), KilnGap(pair.Value, ring.Key, ring.Value));
                    if (g < near) { near = g; twin = ring; }
                }
                // Two open edges lying within 0.002 of each other are a hairline pair. Their gap
                // is measured again after both are raised by the map, and any mapped gap over
                // 0.001 fails the test.
                if (near < 0.002f)
                {
                    widened++;
                    var tx = HullRaise(twin.Key, frame, bands, growth); var ty = HullRaise(twin.Value, frame, bands, growth);
                    seam = Mathf.Max(seam, Mathf.Max(KilnGap(HullRaise(pair.Key, frame, bands, growth), tx, ty),
                        KilnGap(HullRaise(pair.Value, frame, bands, growth), tx, ty)));
                    continue;
                }
                newOpen++;
                openExtra.Add(FormattableString.Invariant($"open {pair.Key.x:F3} {pair.Key.y:F3} {pair.Key.z:F3} - {pair.Value.x:F3} {pair.Value.y:F3} {pair.Value.z:F3} gap {near:F4}"));
            }
            // Each vertex's factor from the map must stay between 0.999 and the loose limit.
            var factors = HullFactors(Hull.Tessellated, KilnSubsAll(Hull), frame, bands, growth);
            var out3 = 0f;
            var bent = 0f;
            var footMoved = 0;
            var topWrong = 0;
            var drift = 0f;
            float archY = float.NaN, archR = float.NaN;
            for (var p = 0; p < Hull.Parts.Count; p++)
            {
                // Tessellated holds each vertex before the map and P holds it after. rise is
                // therefore how far P lifted the vertex, and drift is any change in x or z.
                var raised = Hull.Tessellated[p];
                var module = Hull.Parts[p].P;
                // The longest edge anywhere, and the tallest triangle whose middle lies within a band.
                foreach (var tri in Hull.Parts[p].Subs)
                    for (var t = 0; t + 2 < tri.Length; t += 3)
                    {
                        var a0 = module[tri[t]]; var bb = module[tri[t + 1]]; var c0 = module[tri[t + 2]];
                        bent = Mathf.Max(bent, Mathf.Max((a0 - bb).magnitude, Mathf.Max((bb - c0).magnitude, (c0 - a0).magnitude)));
                        var mid = (raised[tri[t]].y + raised[tri[t + 1]].y + raised[tri[t + 2]].y) / 3f;
                        var stepped = false;
                        // A triangle counts only if its pre-map middle height lies strictly
                        // between a lower and an upper band plane. Its height span after the map
                        // must then stay at or under 10.05 m.
                        for (var k = 0; k + 1 < bands.Length; k += 2) stepped |= mid > bands[k] && mid < bands[k + 1];
                        if (!stepped) continue;
                        out3 = Mathf.Max(out3, Mathf.Max(a0.y, Mathf.Max(bb.y, c0.y)) - Mathf.Min(a0.y, Mathf.Min(bb.y, c0.y)));
                    }
                for (var v = 0; v < module.Count; v++)
                {
                    var ry = raised[v].y;
                    var rise = module[v].y - ry;
                    drift = Mathf.Max(new[] { drift, Mathf.Abs(module[v].x - raised[v].x), Mathf.Abs(module[v].z - raised[v].z) });
                    var f = factors[p][v];
                    // A NaN factor, one below 0.999 or one above TongueLoose fails the test, and
                    // its height is noted.
                    if (float.IsNaN(f) || f < 0.999f || f > TongueLoose) { sound = false; openExtra.Add($"factor {f} at y {ry}"); }
                    // Vertices at or below the lowest band plane must be bit-for-bit unchanged.
                    if (ry <= footY) { if (!module[v].Equals(raised[v])) footMoved++; }
                    // The top is the vanilla plane + growth.
                    if (ry >= topY && Mathf.Abs(rise - growth) > HullTeeReach) topWrong++;
                    // Each arch span rises as one piece.
                    if (ry >= 971.9f && ry <= 979.45f)
                    {
                        archY = float.IsNaN(archY) ? rise : archY;
                        sound &= Mathf.Abs(rise - archY) < 0.002f;
                    }
                    if (ry >= 1001.05f && ry <= 1008.95f)
                    {
                        archR = float.IsNaN(archR) ? rise : archR;
                        sound &= Mathf.Abs(rise - archR) < 0.002f;
                    }
                }
            }
            // These two reasons are inserted at the front because only the first four notes reach
            // the report line.
            if (newOpen > 0) { sound = false; openExtra.Insert(0, $"{newOpen} new open edges between the band planes"); }
            if (seam > 1e-3f) { sound = false; openExtra.Insert(0, $"hairline seam {seam:0.0000} after the map"); }
            if (out3 > 10.05f) { sound = false; openExtra.Add($"band triangle {out3:0.00} tall"); }
            if (bent >= 500f) { sound = false; openExtra.Add($"edge {bent:0.0} long"); }
            if (footMoved > 0) { sound = false; openExtra.Add($"{footMoved} foot vertices moved"); }
            if (topWrong > 0) { sound = false; openExtra.Add($"{topWrong} top vertices off + growth"); }
            if (drift > 0f) { sound = false; openExtra.Add($"vertices moved sideways by {drift}"); }
            // "ok   " is padded to the width of "FAIL " so the report lines stay aligned.
            results.Add((sound && stable ? "ok   " : "FAIL ") +
                        FormattableString.Invariant($"Citadel hull Z*{alt}: {vanillaOpen.Count} T-junctions on bent edges (unsealed crack up to {kept:0.000}), {Hull.Hosts} hosts sealed; open edges between ") +
                        FormattableString.Invariant($"the band planes {vanillaPlain.Count} vanilla, {after.Count} after, {newOpen} new, {widened} hairlines (widest {seam:0.0000} mapped); ") +
                        FormattableString.Invariant($"{Hull.TrianglesBefore} -> {Hull.TrianglesAfter} triangles, {Hull.Rows} rows, tallest band triangle {out3:0.00}, longest edge ") +
                        FormattableString.Invariant($"{bent:0.0}, core {passMs} ms; foot bit-exact, top + {growth:0}, arch reveals rigid, radius kept, factors sane, ") +
                        FormattableString.Invariant($"print {print:X8} {(stable ? "stable" : "UNSTABLE")}") + (openExtra.Count > 0 ? " - " + string.Join("; ", openExtra.GetRange(0, Math.Min(4, openExtra.Count))) : ""));
            // A dump folder, if given, gets one binary file per altitude.
            if (dump != null) KilnDump(Path.Combine(dump, $"citadel_hull_{alt}.bin"), Hull);
        }
        return results;
    }

    /// <summary>
    /// For example, with axis x = 10 and a core spanning -100 to 30 in x, the hall spans -50 to 30
    /// in x. The y span is never narrowed.
    /// </summary>
    internal static Bounds CitadelColumn(Bounds core, Vector3 axis)
    {
        // Narrows the core bounds to a hall about the column's axis.
        var min = core.min;
        var max = core.max;
        min.x = Mathf.Max(min.x, axis.x - 60f);
        max.x = Mathf.Min(max.x, axis.x + 60f);
        min.z = Mathf.Max(min.z, axis.z - CitadelColumnHall);
        max.z = Mathf.Min(max.z, axis.z + 60f);
        // If clamping leaves no width in x or z, or either comparison meets NaN, the core bounds
        // are returned unchanged.
        if (!(max.x > min.x) || !(max.z > min.z)) return core;
        var hall = new Bounds();
        hall.SetMinMax(min, max);
        return hall;
    }

    /// <summary>How much to lengthen a ray against one of the citadel's wall meshes: 1 outside the shaft's swing,
    /// otherwise the arc share of the wall at that width, blended in by the bias.</summary>
    internal static float CitadelWallFactor(string plain, bool rayCast, float coreWidth, float bias)
    {
        // The negated comparison also returns 1 when coreWidth is NaN.
        if (!rayCast || Array.IndexOf(CitadelWallLines, plain) < 0 ||
            !(coreWidth > CitadelShaftReach) || coreWidth >= 40.699997f) return 1f;
        var phase = Mathf.Clamp01(bias);
        // angle is the arc cosine of the width's place in the swing, scaled to 0..1. At coreWidth
        // = CitadelShaftMid it is 0.5, so bias 1 gives a factor of 2, bias 0.5 gives 1 / 0.75 ≈
        // 1.33, and bias 0 gives 1.
        var angle = Mathf.Acos(Mathf.Clamp((coreWidth - CitadelShaftMid) / CitadelShaftSwing, -1f, 1f)) / Mathf.PI;
        return 1f / (phase * angle + 1f - phase);
    }

    /// <summary>
    /// Returns null without tiles or a model. Transforms, renderer, collider and layer all come
    /// from the first tile, and that tile's ToWorld is applied to every tile's vertices.
    /// </summary>
    private static CitadelSkin? CitadelSkinOf(List<MeshFilter> tiles, Transform? model, float[] bands, float rootY)
    {
        if (tiles.Count == 0 || model == null) return null;
        var skin = new CitadelSkin { ToWorld = tiles[0].transform.localToWorldMatrix, ToLocal = tiles[0].transform.worldToLocalMatrix,
            Axis = model.position, RootY = rootY,
            Look = tiles[0].GetComponent<MeshRenderer>(), Wall = tiles[0].GetComponent<MeshCollider>(), Layer = tiles[0].gameObject.layer };
        for (var i = 0; i < CitadelCourseLow.Length; i++)
            skin.Courses.Add(new CitadelCourse { Low = CitadelCourseLow[i], High = CitadelCourseHigh[i] });
        // Each feature gets two cut heights, 0.25 m below its low and 0.25 m above its high. Only
        // the first eight features are split into pieces.
        var featureCuts = new float[2 * CitadelFeatureLow.Length];
        for (var i = 0; i < CitadelFeatureLow.Length; i++)
        {
            skin.Features.Add(new CitadelCourse { Low = CitadelFeatureLow[i], High = CitadelFeatureHigh[i], Pieces = i < 8 });
            featureCuts[2 * i] = CitadelFeatureLow[i] - 0.25f;
            featureCuts[2 * i + 1] = CitadelFeatureHigh[i] + 0.25f;
        }
        foreach (var tile in tiles)
        {
            var mesh = tile.sharedMesh;
            var renderer = tile.GetComponent<MeshRenderer>();
            // Tiles whose mesh is missing or unreadable, or that have no renderer, are skipped
            // whole.
            if (mesh == null || !mesh.isReadable || renderer == null) continue;
            var part = KilnPart.Read(mesh);
            var materials = renderer.sharedMaterials;
            // Each vertex relative to the axis and the root height, and how far its normal points outward.
            var rootRelative = new Vector3[part.P.Count];
            var alongXZ = new float[part.P.Count];
            for (var v = 0; v < part.P.Count; v++)
            {
                var world = skin.ToWorld.MultiplyPoint3x4(part.P[v]);
                rootRelative[v] = new Vector3(world.x - skin.Axis.x, world.y - rootY, world.z - skin.Axis.z);
                var worldXZ = part.N != null ? skin.ToWorld.MultiplyVector(part.N[v]) : Vector3.zero;
                var radius = Mathf.Sqrt(rootRelative[v].x * rootRelative[v].x + rootRelative[v].z * rootRelative[v].z);
                // alongXZ is the world normal's part along the horizontal outward direction from
                // the axis. It is 0 when the mesh has no normals or the vertex sits on the axis.
                alongXZ[v] = radius > 0f ? (worldXZ.x * rootRelative[v].x + worldXZ.z * rootRelative[v].z) / radius : 0f;
            }
            var courses = new Dictionary<int, int>[skin.Courses.Count];
            var ribbons = new Dictionary<int, int>[skin.Features.Count];
            for (var si = 0; si < part.Subs.Length; si++)
            {
                // Submeshes past the last material reuse the last one, and with no materials the
                // look is empty, so no feature can match it.
                var material = materials.Length > 0 ? materials[Mathf.Min(si, materials.Length - 1)] : null;
                var look = material != null ? material.name : "";
                var tris = part.Subs[si];
                for (var k = 0; k + 2 < tris.Length; k += 3)
                {
                    Vector3 a = rootRelative[tris[k]], b = rootRelative[tris[k + 1]], c = rootRelative[tris[k + 2]];
                    // A triangle is skipped if Flat of any of its corners is 60 or less.
                    if (Flat(a) <= 60f || Flat(b) <= 60f || Flat(c) <= 60f) continue;
                    var low = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                    var high = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                    // Courses are tried before features and features before free faces, so a
                    // triangle fitting both a course and a feature goes to the course. Triangles
                    // the add rejects are only counted in Skipped.
                    var course = CourseOf(skin, low, high);
                    if (course >= 0)
                    {
                        if (!AddCourseTriangle(skin, skin.Courses[course], ref courses[course], part, material, tris[k], tris[k + 1], tris[k + 2]))
                            skin.Skipped++;
                        continue;
                    }
                    var feature = FeatureOf(skin, look, low, high);
                    if (feature >= 0)
                    {
                        if (!AddCourseTriangle(skin, skin.Features[feature], ref ribbons[feature], part, material, tris[k], tris[k + 1], tris[k + 2]))
                            skin.Skipped++;
                        continue;
                    }
                    // Free geometry that crosses a band or a feature's cut and faces outward.
                    if (!(CrossesBand(bands, low, high) || CrossesAt(featureCuts, low, high))) continue;
                    // The three corners' outward parts must sum to more than 0.9. For example, 0.4
                    // each gives 1.2 and is kept, and a NaN sum is rejected.
                    if (!(alongXZ[tris[k]] + alongXZ[tris[k + 1]] + alongXZ[tris[k + 2]] > 0.9f)) continue;
                    skin.Faces.Add(a);
                    skin.Faces.Add(b);
                    skin.Faces.Add(c);
                }
            }
        }
        // Face radii are read only after every tile's free faces are collected, since FaceRadius
        // works from skin.Faces.
        foreach (var slice in skin.Courses)
        {
            slice.FaceLow = FaceRadius(skin, slice.Low - 0.25f);
            slice.FaceHigh = FaceRadius(skin, slice.High + 0.25f);
        }
        foreach (var stripe in skin.Features)
        {
            // A feature that throws while being measured or split loses its Part and is logged,
            // and the remaining features still go ahead.
            try
            {
                stripe.FaceLow = FaceRadius(skin, stripe.Low - 0.25f);
                stripe.FaceHigh = FaceRadius(skin, stripe.High + 0.25f);
                if (stripe.Pieces && stripe.Part != null && !float.IsNaN(stripe.FaceLow) && !float.IsNaN(stripe.FaceHigh))
                    CitadelPieces(skin, stripe);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Citadel: feature slice {stripe.Low:0.0} unreadable ({e.GetBaseException().Message}) - left out.");
                stripe.Part = null;
            }
        }
        return skin;
    }

    /// <summary>
    /// Plank-look triangles can match only piece features and gold-look ones only the others. The
    /// triangle must lie within the slice with 0.02 m of slack, and the first match wins; -1 means
    /// none.
    /// </summary>
    private static int FeatureOf(CitadelSkin skin, string look, float low, float high)
    {
        for (var i = 0; i < skin.Features.Count; i++)
        {
            var slice = skin.Features[i];
            if (!look.StartsWith(slice.Pieces ? CitadelPlankLook : CitadelGoldLook, StringComparison.Ordinal)) continue;
            if (low >= slice.Low - 0.02f && high <= slice.High + 0.02f) return i;
        }
        return -1;
    }

    /// <summary>
    /// Only a strict straddle counts, so a triangle with a corner exactly on a height does not
    /// cross it.
    /// </summary>
    private static bool CrossesAt(float[] heights, float low, float high)
    {
        foreach (var h in heights)
            if (low < h && high > h) return true;
        return false;
    }

    /// <summary>Splits a feature slice into its pieces (vertices welded by place and joined along triangles), gives
    /// each piece its outward bearing from the axis, and sets its rims from the wall's cuts just below and above.</summary>
    private static void CitadelPieces(CitadelSkin skin, CitadelCourse slice)
    {
        var part = slice.Part;
        var positions = part.P;
        // root begins with each vertex as its own piece before the welds and triangle joins merge
        // them.
        var root = new int[positions.Count];
        for (var v = 0; v < root.Length; v++) root[v] = v;
        // Weld vertices that share a place, then join along the triangles.
        var byKey = new Dictionary<Vector3Int, int>();
        for (var v = 0; v < positions.Count; v++)
        {
            var key = HullKey(positions[v]);
            // Vertices with equal HullKey are joined to the first vertex seen with that key.
            if (byKey.TryGetValue(key, out var other)) PieceJoin(root, v, other);
            else byKey[key] = v;
        }
        foreach (var tris in slice.Subs)
            for (var k = 0; k + 2 < tris.Count; k += 3)
            {
                // Joining the first corner to each of the other two is enough to put all three
                // corners in one piece.
                PieceJoin(root, tris[k], tris[k + 1]);
                PieceJoin(root, tris[k], tris[k + 2]);
            }
        // Each piece's bearing, summed about the axis.
        var sum = new Vector2[positions.Count];
        for (var v = 0; v < positions.Count; v++)
        {
            var world = skin.ToWorld.MultiplyPoint3x4(positions[v]);
            sum[PieceRoot(root, v)] += new Vector2(world.x - skin.Axis.x, world.z - skin.Axis.z);
        }
        var cutLow = FaceCut(skin, slice.Low - 0.25f);
        var cutHigh = FaceCut(skin, slice.High + 0.25f);
        slice.Roots = new int[positions.Count];
        slice.Dirs = new Vector2[positions.Count];
        slice.RimLow = new float[positions.Count];
        slice.RimHigh = new float[positions.Count];
        for (var v = 0; v < positions.Count; v++)
        {
            var pivot = PieceRoot(root, v);
            slice.Roots[v] = pivot;
            // A non-root vertex copies values that are written only when the loop reaches its
            // root. The loop therefore relies on each root having a lower index than the other
            // vertices of its piece.
            if (pivot != v)
            {
                slice.Dirs[v] = slice.Dirs[pivot];
                slice.RimLow[v] = slice.RimLow[pivot];
                slice.RimHigh[v] = slice.RimHigh[pivot];
            }
            else
            {
                var d = sum[pivot];
                var r = Mathf.Sqrt(d.x * d.x + d.y * d.y);
                slice.Dirs[v] = r > 0f ? d / r : Vector2.zero;
                // The cut's radius along the bearing is the rim where it lies within 1 m of the face radius;
                // otherwise the face radius is kept.
                var room = CutRadius(cutLow, slice.Dirs[v], slice.FaceLow);
                var above = CutRadius(cutHigh, slice.Dirs[v], slice.FaceHigh);
                // For example, with FaceLow 20 a cut radius of 20.6 becomes the rim, while 22 is
                // more than 1 m away, so 20 is kept.
                slice.RimLow[v] = Mathf.Abs(room - slice.FaceLow) <= 1f ? room : slice.FaceLow;
                slice.RimHigh[v] = Mathf.Abs(above - slice.FaceHigh) <= 1f ? above : slice.FaceHigh;
            }
        }
    }

    /// <summary>Every piece's rims once the wall has turned by (cos, sin): the nearest the cuts come along its
    /// vertices, or a cut corner within its sideways span. Instanced copies carry their root's rims; a piece that
    /// found none keeps the face radius.</summary>
    private static void CitadelRims(CitadelSkin skin, CitadelCourse slice,
        List<Vector4> cutLow, List<Vector4> cutHigh, float faceLow, float faceHigh, float cos, float sin,
        out float[] rimLow, out float[] rimHigh)
    {
        var positions = slice.Part.P;
        rimLow = new float[positions.Count];
        rimHigh = new float[positions.Count];
        // Start unbounded before the loop below takes a min.
        var from = new float[positions.Count];
        var to = new float[positions.Count];
        for (var v = 0; v < positions.Count; v++)
        {
            rimLow[v] = float.PositiveInfinity;
            rimHigh[v] = float.PositiveInfinity;
            from[v] = float.PositiveInfinity;
            to[v] = float.NegativeInfinity;
        }
        for (var v = 0; v < positions.Count; v++)
        {
            var world = skin.ToWorld.MultiplyPoint3x4(positions[v]);
            var dx = world.x - skin.Axis.x;
            var dz = world.z - skin.Axis.z;
            // The vertex's offset from the axis is turned by (cos, sin) and normalised, and
            // vertices on the axis are skipped. The nearest cut radius found along any vertex is
            // gathered on its piece's root.
            var outside = new Vector2(cos * dx - sin * dz, sin * dx + cos * dz);
            var radius = Mathf.Sqrt(outside.x * outside.x + outside.y * outside.y);
            if (!(radius > 0f)) continue;
            outside /= radius;
            var pivot = slice.Roots[v];
            rimLow[pivot] = Mathf.Min(rimLow[pivot], CutRadius(cutLow, outside, faceLow));
            rimHigh[pivot] = Mathf.Min(rimHigh[pivot], CutRadius(cutHigh, outside, faceHigh));
            var before = CitadelTurned(slice.Dirs[v], cos, sin);
            // side is the cross product of the turned bearing and the vertex direction, the sine
            // of the angle between them. from and to hold the piece's sideways span in the same
            // sign convention that CutCorners uses.
            var side = before.x * outside.y - before.y * outside.x;
            from[pivot] = Mathf.Min(from[pivot], side);
            to[pivot] = Mathf.Max(to[pivot], side);
        }
        // A cut corner within a piece's sideways span, no more than 8 m inside the face, bounds its rim too.
        for (var pivot = 0; pivot < positions.Count; pivot++)
        {
            // The corner pass runs only for roots whose low rim was found, and the corner floors
            // lie 8 m inside each face radius.
            if (slice.Roots[pivot] != pivot || float.IsInfinity(rimLow[pivot])) continue;
            var before = CitadelTurned(slice.Dirs[pivot], cos, sin);
            rimLow[pivot] = Mathf.Min(rimLow[pivot], CutCorners(cutLow, before, from[pivot], to[pivot], faceLow - 8f));
            rimHigh[pivot] = Mathf.Min(rimHigh[pivot], CutCorners(cutHigh, before, from[pivot], to[pivot], faceHigh - 8f));
        }
        for (var v = 0; v < positions.Count; v++)
        {
            var pivot = slice.Roots[v];
            // Any rim still unbounded falls back to the face radius.
            rimLow[v] = float.IsInfinity(rimLow[pivot]) ? faceLow : rimLow[pivot];
            rimHigh[v] = float.IsInfinity(rimHigh[pivot]) ? faceHigh : rimHigh[pivot];
        }
    }

    /// <summary>
    /// Turns d counter-clockwise by the angle whose cosine and sine are given. For example, (1, 0)
    /// with cos 0 and sin 1 becomes (0, 1).
    /// </summary>
    private static Vector2 CitadelTurned(Vector2 d, float cos, float sin) =>
        new(cos * d.x - sin * d.y, sin * d.x + cos * d.y);

    /// <summary>
    /// Each chord holds two horizontal end points, (x, y) and (z, w). Ends behind the axis or at
    /// the origin are ignored. An end counts if its sideways offset, the cross product divided by
    /// its radius, falls within [from, to] and its radius is at least floor. The smallest such
    /// radius is returned, or infinity if none counts.
    /// </summary>
    private static float CutCorners(List<Vector4> cut, Vector2 axis, float from, float to, float floor)
    {
        var reach = float.PositiveInfinity;
        foreach (var chord in cut)
            for (var c = 0; c < 2; c++)
            {
                var p = c == 0 ? new Vector2(chord.x, chord.y) : new Vector2(chord.z, chord.w);
                var r = Mathf.Sqrt(p.x * p.x + p.y * p.y);
                if (!(r > 0f) || axis.x * p.x + axis.y * p.y <= 0f) continue;
                // For example, with axis (1, 0) the corner (10, 1) has r ≈ 10.05 and along ≈
                // 0.0995, so it bounds the rim if the span covers 0.0995 and floor is at most
                // 10.05.
                var along = (axis.x * p.y - axis.y * p.x) / r;
                if (along >= from && along <= to && r >= floor) reach = Mathf.Min(reach, r);
            }
        return reach;
    }
}
