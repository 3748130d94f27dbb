/*
 * Holds the shore-segment work of the partial class, plus mesh and table checks used alongside it.
 * Heights are changed in one of two ways. ShoreTaller clips the wall chunks at 170, builds a stair
 * ribbon along the cut contour and shifts everything above the cut. ShoreLower compresses heights
 * above 44 through the piecewise ShoreSquash map. Both paths then move the camp and destroyers,
 * plan a ShoreJob for each spawner row from ShoreRowsFor, and apply it by moving, windowing or
 * tiling spawners. Finally they fold the results into a Print fingerprint that is passed to
 * LogPrint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
internal static partial class FinalAscentGrow
{
    /// <summary>
    /// True when the absolute step sizes never shrink from one entry to the next; an empty or
    /// one-element array passes. For example, {1, -2, 2} passes but {2, 1} fails.
    /// </summary>
    internal static bool TongueOutward(float[] steps)
    {
        for (int i = 1; i < steps.Length; i++)
            if (Mathf.Abs(steps[i]) < Mathf.Abs(steps[i - 1])) return false;
        return true;
    }
    /// <summary>
    /// Counts the triangles of submesh 0 whose face normal points back toward the tongue's core
    /// line. Degenerate triangles are skipped. The position along the tongue is clamped half a unit
    /// inside [-Back, Reach], so TongueCore is never sampled at or past the tongue's ends.
    /// </summary>
    static int TongueInward(RestTongue tongue, GrowMesh mesh)
    {
        int[] tris = mesh.Sub[0];
        int inward = 0;
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            Vector3 p0 = mesh.V[tris[t]], p1 = mesh.V[tris[t + 1]], p2 = mesh.V[tris[t + 2]];
            Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
            if (normal.sqrMagnitude < 1e-10f) continue;
            Vector3 centre = (p0 + p1 + p2) / 3f;
            float along = Mathf.Clamp(Vector3.Dot(centre - tongue.Root, tongue.Out), -tongue.Back + 0.5f, tongue.Reach - 0.5f);
            if (Vector3.Dot(normal, centre - TongueCore(tongue, along)) < 0f) inward++;
        }
        return inward;
    }
    /// <summary>
    /// Winds the quad as two triangles (a,b,c) and (a,c,d), reversing both when the cross product
    /// faces away from front, so the result always faces the given side.
    /// </summary>
    static Vector3[] TongueQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 front)
    {
        return Vector3.Dot(Vector3.Cross(b - a, c - a), front) >= 0f
            ? new[] { a, b, c, a, c, d }
            : new[] { a, c, b, a, d, c };
    }
    /// <summary>
    /// Builds the six faces of the axis-aligned box between min and max, each wound to face
    /// outward. P picks min or max per axis from the 0/1 flags.
    /// </summary>
    static List<Vector3[]> TongueBlock(Vector3 min, Vector3 max)
    {
        Vector3 P(int x, int y, int z) { return new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z); }
        return new List<Vector3[]> {
            TongueQuad(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0), Vector3.back),
            TongueQuad(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1), Vector3.forward),
            TongueQuad(P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1), Vector3.left),
            TongueQuad(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1), Vector3.right),
            TongueQuad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1), Vector3.down),
            TongueQuad(P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1), Vector3.up),
        };
    }
    /// <summary>
    /// Each quad is added with its six corners in order. The ±100000 arguments serve as limits so
    /// wide that they do not cut any quad.
    /// </summary>
    static RestSoup TongueSoup(IEnumerable<Vector3[]> quads)
    {
        RestSoup soup = new RestSoup();
        foreach (Vector3[] quad in quads) soup.Add(quad, new[] { 0, 1, 2, 3, 4, 5 }, -100000f, 100000f);
        return soup;
    }

    /// <summary>
    /// Returns one "ok" or "FAIL" line per listed path, so a missing row shows up as a failure
    /// reading "missing" rather than as an exception.
    /// </summary>
    internal static List<string> RootsTableSelfTest()
    {
        // The first table row with this exact path wins; null means the path is absent.
        ForestRole? RoleOf(string path)
        {
            foreach (SpawnerRow row in Roots.Table) if (row.Path == path) return row.Role;
            return null;
        }
        List<string> lines = new List<string>();
        void Check(string what, bool ok, string got) { lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : "")); }
        // The label shows the trimmed path, but the lookup uses the path exactly as listed.
        foreach (string path in RootsPlateauOnly)
            Check("roots plateau-only row is Foot: " + path.Trim(), RoleOf(path) == ForestRole.Foot, RoleOf(path)?.ToString() ?? "missing");
        foreach (string path in RootsWallBody)
            Check("roots wall row keeps tiling: " + path, RoleOf(path) == ForestRole.Body, RoleOf(path)?.ToString() ?? "missing");
        return lines;
    }

    /// <summary>
    /// Vertical growth the Shore plan records for this percent. It is 0 at 100 percent, when the
    /// plan has no growth table, or when the percent has no entry.
    /// </summary>
    internal static float ShoreRise(int percent)
    {
        PlanRow stone = PlanOf(ChainKind.Shore);
        return percent == 100 || stone.Growth == null || !stone.Growth.TryGetValue(percent, out Vector3 move) ? 0f : move.y;
    }

    /// <summary>
    /// Piecewise height map that leaves y up to 44 unchanged. From 44 to 110 it scales by 0.75, so
    /// 60 maps to 56 and 110 maps to sliceStart = 93.5. Up to ShoreSliceHigh it adds ShoreSliceKeep
    /// scaled by (y - 110)/132. Up to ShoreSquashHigh it resumes the 0.75 slope. Above that it
    /// offsets y by the 50 percent ShoreRise.
    /// </summary>
    internal static float ShoreSquash(float y)
    {
        if (y <= 44f) return y;
        float sliceStart = 44f + 0.75f * (110f - 44f);
        if (y <= 110f) return 44f + 0.75f * (y - 44f);
        if (y <= ShoreSliceHigh) return sliceStart + ShoreSliceKeep * (y - 110f) / 132f;
        if (y <= ShoreSquashHigh) return sliceStart + ShoreSliceKeep + 0.75f * (y - ShoreSliceHigh);
        return y + ShoreRise(50);
    }
    /// <summary>
    /// Where ShoreSquashHigh lands after squashing, passed through Round16. ShoreLower uses it as
    /// the boundary between band tiles and top tiles.
    /// </summary>
    internal static float ShoreSquashTop => Round16(ShoreSquash(ShoreSquashHigh));
    /// <summary>
    /// A pick from 1 to the variant count selects that variant's name from the shore route. Statue
    /// rows are kept regardless, and a pick of 0 or one out of range keeps every row. If several
    /// catalogue routes match the shore segment, the last one decides.
    /// </summary>
    internal static List<ShoreRow> ShoreRowsFor(int pick)
    {
        string only = null;
        foreach (FinalAscentSetup.BiomeVariants route in FinalAscentSetup.Catalogue)
            if (route.Segment == ShoreSegmentName && pick > 0 && pick <= route.Names.Length) only = route.Names[pick - 1];
        List<ShoreRow> rows = new List<ShoreRow>();
        foreach (ShoreRow row in ShoreRows)
            if (only == null || row.Class == ShoreClass.Statue || row.Variant == only) rows.Add(row);
        return rows;
    }
    /// <summary>
    /// Optional values are only added when present: a zero Run and a null Window add no tokens.
    /// This keeps the token sequence of jobs without them unchanged.
    /// </summary>
    internal static uint ShorePrintOf(List<ShoreJob> jobs)
    {
        List<object> tokens = new List<object>();
        foreach (ShoreJob job in jobs)
        {
            tokens.Add(job.Row.Path);
            tokens.Add(job.Action);
            tokens.Add(job.Shift);
            if (job.Run != 0f) tokens.Add(job.Run);
            tokens.Add(job.Original);
            tokens.Add(job.Band);
            tokens.Add(job.Top);
            if (job.Window != null)
            {
                tokens.Add(job.Window.Top);
                foreach (BandTile band in job.Window.Bands)
                {
                    tokens.Add(band.Shift);
                    tokens.Add(band.Count);
                }
            }
        }
        return Print(tokens.ToArray());
    }

    /// <summary>
    /// Order matters. Clipping must finish before the contour can be traced from the collected cut
    /// points. The stairs need that contour, and the ledges need the stair grid. Shifts and spawner
    /// jobs come last, using dH up and stairs.Run along z.
    /// </summary>
    static void ShoreTaller(ChainInstance place, int percent, StairPlan stairs, Transform segment, Transform camp, Transform bottom,
        List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, PhysicsMaterial physics, int dropped, List<ShoreJob> jobs, int tilesBefore)
    {
        float dH = stairs.Height;
        List<CutPoint> cut = new List<CutPoint>();
        List<MeshFilter> pieces = new List<MeshFilter>();
        List<Transform> highs = new List<Transform>();
        int low = 0, high = 0;
        // Pieces clipped from top chunks are not collected into highs; only those from bottom
        // chunks are, and those are what gets moved afterwards.
        foreach (MeshFilter chunk in topChunks) ShoreTally(ClipChunk(chunk, 170f, true, bottom, cut), pieces, null, ref low, ref high);
        foreach (MeshFilter chunk in bottomChunks) ShoreTally(ClipChunk(chunk, 170f, false, bottom, cut), pieces, highs, ref low, ref high);
        Contour contour = ContourOf(cut, 170f);
        float length = LengthOf(contour.Main);
        // A contour that does not match the planned single line, point count and length (within
        // 0.05) is only logged; the build still proceeds with it.
        if (contour.Lines.Count != 1 || (contour.Main?.Count ?? 0) != ShoreContourPoints || Mathf.Abs(length - ShoreContourLength) > 0.05f)
            Plugin.Log.LogError(Tag + $" Grow Shore slot {place.Index + 1} p{percent:000}: contour {contour.Lines.Count} lines " +
                $"{contour.Main?.Count ?? 0} points {length.ToString("0.0", CultureInfo.InvariantCulture)} u, plan " +
                $"{1}/{ShoreContourPoints}/{ShoreContourLength.ToString("0.0", CultureInfo.InvariantCulture)}.");
        RibbonStyle style = ShoreStyle(bottomChunks, topChunks, physics);

        List<GameObject> patches = Stairs(contour, stairs, bottom, style, SaltOf(place, "ribbon"),
            out RibbonGrid grid, out uint posture, out int strips);
        // Without a ribbon grid there are no ledges, so strap stays null; the ledge and face
        // counts below then come out as 0.
        StairLedges strap = grid != null ? LedgesOf(grid, stairs, place.Root.transform.position) : null;
        KeepLedges(place, strap);
        int colliders = 0;
        foreach (MeshFilter piece in ShoreVisible(bottomChunks, topChunks, pieces)) colliders += ShoreCollider(piece, physics);
        Vector3 move = new Vector3(0f, dH, stairs.Run);
        foreach (Transform tongue in highs) ShiftWithColliders(tongue, move);
        Move(place, camp, move, true);
        int deleters = ShoreDestroyers(place, segment, y => y + dH, stairs.Run);
        int variant = place.Pick;
        foreach (ShoreRow row in ShoreRowsFor(variant))
        {
            Transform instance = ShoreFind(segment, row.Path);
            PropSpawner spawner = instance != null ? instance.GetComponent<PropSpawner>() : null;
            if (spawner == null) { Plugin.Log.LogWarning(Tag + $" Grow Shore slot {place.Index + 1}: spawner '{row.Path}' not found - skipped."); continue; }
            ShoreJob job = ShorePlan(row, percent, spawner.nrOfSpawns, stairs);
            jobs.Add(job);
            switch (job.Action)
            {
                case ShoreAction.Statue:
                    Move(place, instance, new Vector3(0f, job.Shift, job.Run), true);
                    break;
                case ShoreAction.Top:
                    Move(place, instance, new Vector3(0f, job.Shift, job.Run), false);
                    // Top jobs keep the spawner's own colliders in place (the false flag) and
                    // remap its height limits through Lift with the cut height and dH.
                    Remap(instance, Lift(170f, dH));
                    break;
                case ShoreAction.Window:
                    WindowTiles made = TileWindow(place, spawner, job.Window, 170f, dH, 0.2f, stairs);
                    ShorePaint(segment, instance, made.Top != null ? made.Top.transform : null);
                    foreach (PropSpawner band in made.Bands) ShorePaint(segment, instance, band.transform);
                    break;
            }
        }
        int tilesAdded = TileCountOf(place) - tilesBefore;
        int ledges = 0;
        // Ledge indices run from 1 to Steps, and only boxes with positive width count.
        for (int s = 1; strap != null && s <= stairs.Steps; s++) if (strap.Box[s].width > 0f) ledges++;
        int strings = strap != null ? strap.Faces : 0;
        uint stonePrint = Print(PrintOf(contour), posture, low, high, tilesAdded, ShorePrintOf(jobs),
            dH, stairs.Run, ledges, strings);
        LogPrint(place, $"cut {ShoreNum(170f)} dH {ShoreNum(dH)} dZ {ShoreNum(stairs.Run)} stairs {stairs.Steps} steps " +
            $"depth {ShoreNum(stairs.Depth)} pitch {ShoreNum(stairs.Pitch)} rise:run {ShoreNum(dH / stairs.Run)} " +
            $"ledges {ledges} ({strings} faces) contour {contour.Main?.Count ?? 0}/" +
            $"{length.ToString("0.0", CultureInfo.InvariantCulture)} ribbon {strips} pieces {low}/{high} tiles {tilesAdded} " +
            $"(patches {patches.Count}, colliders {colliders}, vanilla off {dropped}, deleters {deleters}, variants " +
            $"{(variant > 0 ? variant.ToString(CultureInfo.InvariantCulture) : "all")})", stonePrint);
    }

    /// <summary>
    /// The vertical shift is pure y, unlike ShoreTaller's stair run. Bottom chunks are squashed
    /// with no offset, while top chunks are squashed and then shifted by dH.
    /// </summary>
    static void ShoreLower(ChainInstance place, int percent, float dH, Transform segment, Transform camp,
        List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, PhysicsMaterial physics, int dropped, List<ShoreJob> jobs, int tilesBefore)
    {
        Vector3 shift = new Vector3(0f, dH, 0f);
        Func<float, float> squash = ShoreSquash;
        List<MeshFilter> all = new List<MeshFilter>(bottomChunks); all.AddRange(topChunks);
        string seams = SquashSeams(all, squash, 44f);
        uint bottomP = Squash(bottomChunks, squash, default(Vector3));
        uint topP = Squash(topChunks, squash, shift);

        int colliders = 0;
        foreach (MeshFilter piece in ShoreVisible(bottomChunks, topChunks, null)) colliders += ShoreCollider(piece, physics);
        int limits = ShoreRemap(segment);
        Move(place, camp, shift, true);
        // No run argument is passed here, so destroyers move only vertically, to squash(y).
        int deleters = ShoreDestroyers(place, segment, squash);
        int variant = place.Pick;
        float high = ShoreSquashTop;

        foreach (ShoreRow row in ShoreRowsFor(variant))
        {
            Transform instance = ShoreFind(segment, row.Path);
            PropSpawner spawner = instance != null ? instance.GetComponent<PropSpawner>() : null;
            if (spawner == null) { Plugin.Log.LogWarning(Tag + $" Grow Shore slot {place.Index + 1}: spawner '{row.Path}' not found - skipped."); continue; }
            ShoreJob job = ShorePlan(row, percent, spawner.nrOfSpawns);
            jobs.Add(job);
            if (job.Action == ShoreAction.Statue)
            {
                Move(place, instance, new Vector3(0f, job.Shift, 0f), true);
            }
            else if (job.Action == ShoreAction.Split || job.Action == ShoreAction.Band)
            {
                // A top tile is only made when the plan gives it a positive count. A Split job
                // only gets an "s" band tile when its Band count is positive.
                PropSpawner top = job.Top > 0 ? MakeTile(place, spawner, "t").GetComponent<PropSpawner>() : null;
                PropSpawner band = job.Action == ShoreAction.Band ? spawner :
                    job.Band > 0 ? MakeTile(place, spawner, "s").GetComponent<PropSpawner>() : null;
                if (top != null)
                {
                    Move(place, top.transform, shift, false);
                    Window(top, high, float.PositiveInfinity);
                    SetCount(top, job.Top);
                    ShorePaint(segment, instance, top.transform);
                }
                if (band != null)
                {
                    Move(place, band.transform, new Vector3(0f, job.Shift, 0f), false);
                    Window(band, 44f, high);
                    SetCount(band, job.Band);
                }
                if (band != spawner && band != null) ShorePaint(segment, instance, band.transform);
                // For a Split job this narrows the original spawner even when no band tile was
                // made.
                if (band != spawner) { Window(spawner, float.NegativeInfinity, 44f); SetCount(spawner, job.Original); }
            }
        }
        int tilesAdded = TileCountOf(place) - tilesBefore;
        uint stonePrint = Print(bottomP, topP, tilesAdded, limits, ShorePrintOf(jobs),
            dH);
        LogPrint(place, "squash [" + ShoreNum(44f) + ", " + ShoreNum(ShoreSquashHigh) + "] -> " + ShoreNum(high) +
            $" dH {ShoreNum(dH)} chunks {bottomChunks.Count}/{topChunks.Count} tiles {tilesAdded} (limits {limits}, colliders {colliders}, vanilla off " +
            $"{dropped}, deleters {deleters}, variants {(variant > 0 ? variant.ToString(CultureInfo.InvariantCulture) : "all")}) " + seams, stonePrint);
    }
    /// <summary>
    /// Up to two decimals with the invariant culture, so 2.5 prints as "2.5" and 3 as "3".
    /// </summary>
    static string ShoreNum(float value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Walks the slash-separated path one level at a time, comparing each child's name as returned
    /// by FinalAscentNames.Plain. The first matching child is taken, and null is returned as soon
    /// as any step has no match.
    /// </summary>
    static Transform ShoreFind(Transform from, string path)
    {
        Transform cursor = from;
        foreach (string step in path.Split('/'))
        {
            Transform hit = null;
            for (int i = 0; cursor != null && i < cursor.childCount; i++)
            {
                Transform child = cursor.GetChild(i);
                if (FinalAscentNames.Plain(child.name) == step) { hit = child; break; }
            }
            cursor = hit;
            if (cursor == null) return null;
        }
        return cursor;
    }
    /// <summary>
    /// Includes inactive children, but excludes the wall's own filter and any object whose name
    /// starts with "TFA_".
    /// </summary>
    static List<MeshFilter> ShoreChunks(Transform wall)
    {
        List<MeshFilter> chunks = new List<MeshFilter>();
        foreach (MeshFilter mesh in wall.GetComponentsInChildren<MeshFilter>(true))
            if (mesh.transform != wall && !mesh.name.StartsWith("TFA_", StringComparison.Ordinal)) chunks.Add(mesh);
        return chunks;
    }
    /// <summary>
    /// A null clip adds nothing. When highs is given, the made piece is also recorded there so it
    /// can be shifted later.
    /// </summary>
    static void ShoreTally(ClipResult clip, List<MeshFilter> pieces, List<Transform> highs, ref int low, ref int high)
    {
        if (clip == null) return;
        low += clip.LowTriangles;
        high += clip.HighTriangles;
        if (clip.Made != null) { pieces.Add(clip.Made.GetComponent<MeshFilter>()); if (highs != null) highs.Add(clip.Made.transform); }
    }
    /// <summary>
    /// Lazily yields filters from the three lists in order, skipping null lists, null filters,
    /// filters without a mesh and objects that are themselves inactive.
    /// </summary>
    static IEnumerable<MeshFilter> ShoreVisible(List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, List<MeshFilter> pieces)
    {
        foreach (List<MeshFilter> list in new[] { bottomChunks, topChunks, pieces })
        {
            if (list == null) continue;
            foreach (MeshFilter piece in list)
                if (piece != null && piece.sharedMesh != null && piece.gameObject.activeSelf) yield return piece;
        }
    }
    /// <summary>
    /// Returns 1 when ColliderFor produced a collider, else 0, so callers can sum the results. A
    /// missing renderer yields an empty material list.
    /// </summary>
    static int ShoreCollider(MeshFilter piece, PhysicsMaterial physics)
    {
        MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
        Material[] materials = renderer != null ? renderer.sharedMaterials : new Material[0];
        return ColliderFor(piece.transform, piece.sharedMesh, materials, physics) != null ? 1 : 0;
    }
    /// <summary>
    /// The noise settings are fixed. Materials and shadow settings come from the first chunk
    /// renderer with a non-null first material, checking bottom chunks before top chunks. If there
    /// is none, those fields are left unset.
    /// </summary>
    static RibbonStyle ShoreStyle(List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, PhysicsMaterial physics)
    {
        RibbonStyle style = new RibbonStyle { Physics = physics, Amplitude = 4f,
            Octave = 0.45f, Drift = 4f };
        foreach (List<MeshFilter> chunks in new[] { bottomChunks, topChunks })
            foreach (MeshFilter mesh in chunks)
            {
                MeshRenderer renderer = mesh != null ? mesh.GetComponent<MeshRenderer>() : null;
                if (renderer != null && renderer.sharedMaterials.Length != 0 && renderer.sharedMaterials[0] != null)
                {
                    style.Materials = renderer.sharedMaterials;
                    style.Shadows = renderer.shadowCastingMode;
                    style.ReceiveShadows = renderer.receiveShadows;
                    return style;
                }
            }
        return style;
    }
    /// <summary>
    /// Each shore variant's "Destroyer (2)" is moved so its new height is map(y), rounded by
    /// Round16, plus run along z. Variants without that object are skipped and not counted.
    /// </summary>
    static int ShoreDestroyers(ChainInstance place, Transform segment, Func<float, float> map, float run = 0f)
    {
        int moved = 0;
        foreach (FinalAscentSetup.BiomeVariants route in FinalAscentSetup.Catalogue)
        {
            if (route.Segment != ShoreSegmentName) continue;
            foreach (string variant in route.Names)
            {
                Transform destroyer = ShoreFind(segment, variant + "/WallRocks/Destroyer (2)");
                if (destroyer == null) continue;
                float y = destroyer.position.y;
                Move(place, destroyer, new Vector3(0f, Round16(map(y) - y), run), true);
                moved++;
            }
        }
        return moved;
    }
    /// <summary>
    /// Only finite height bounds above 44 that FinalAscentNever.Above does not reject are squashed.
    /// The return value counts each changed bound, so one constraint can add 2.
    /// </summary>
    static int ShoreRemap(Transform segment)
    {
        int touched = 0;
        foreach (PropSpawner entry in segment.GetComponentsInChildren<PropSpawner>(true))
        {
            if (entry.constraints == null) continue;
            foreach (PropSpawnerConstraint constraint in entry.constraints)
            {
                var height = constraint as PSC_Height;
                if (height == null) continue;
                if (height.minHeight > 44f && !float.IsInfinity(height.minHeight) && !FinalAscentNever.Above(height.minHeight)) { height.minHeight = Round16(ShoreSquash(height.minHeight)); touched++; }
                if (height.maxHeight > 44f && !float.IsInfinity(height.maxHeight) && !FinalAscentNever.Above(height.maxHeight)) { height.maxHeight = Round16(ShoreSquash(height.maxHeight)); touched++; }
            }
        }
        return touched;
    }
    /// <summary>
    /// Adds the tile to every swapper that already lists the original and does not list the tile
    /// yet, so a repeated call adds nothing twice.
    /// </summary>
    static void ShorePaint(Transform segment, Transform original, Transform tile)
    {
        if (tile == null) return;
        foreach (RockMaterialSwapper swapper in segment.GetComponentsInChildren<RockMaterialSwapper>(true))
            if (swapper.parents != null && Array.IndexOf(swapper.parents, original) >= 0 && Array.IndexOf(swapper.parents, tile) < 0)
                swapper.AddParent(tile);
    }

    /// <summary>
    /// Keeps the top 24 bits of the mixed hash and divides by 2^24, giving a value in [0, 1); the
    /// largest hash, 0xFFFFFFFF, gives 16777215/16777216.
    /// </summary>
    internal static float StairUnit(uint salt, int a, int b)
    {
        return (float)(FinalAscentSummitScree.Mix(salt, (uint)a, (uint)b) >> 8) * (1f / 16777216f);
    }
    /// <summary>
    /// Same as the three-argument overload with a salt of 0.
    /// </summary>
    internal static StairPlan StairPlanOf(ChainKind kind, int percent) { return StairPlanOf(kind, percent, 0u); }
}
}
