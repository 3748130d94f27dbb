using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent {
    internal static partial class FinalAscentGrow {
        /// <summary>
        /// True when magnitudes never shrink. Empty and single-step arrays pass.
        /// </summary>
        internal static bool TongueOutward(float[] steps) {
            for (int i = 1; i < steps.Length; i++) {
                if (Mathf.Abs(steps[i]) < Mathf.Abs(steps[i - 1])) {
                    return false;
                }
            }
            return true;
        }

        private static int TongueInward(RestTongue g, GrowMesh m) {
            int[] t = m.Sub[0];
            int inward = 0;
            // Trailing indices short of a full triangle are ignored.
            for (int v = 0; v + 2 < t.Length; v += 3) {
                Vector3 a = m.V[t[v]];
                Vector3 b = m.V[t[v + 1]];
                Vector3 c = m.V[t[v + 2]];
                Vector3 normal = Vector3.Cross(b - a, c - a);
                // Degenerate triangles have no usable normal and are skipped.
                if (normal.sqrMagnitude < 1e-10f) {
                    continue;
                }
                Vector3 centroid = (a + b + c) / 3f;
                // The clamp keeps the sample point 0.5 inside both ends of the tongue.
                float along = Mathf.Clamp(Vector3.Dot(centroid - g.Root, g.Out), -g.Back + 0.5f, g.Reach - 0.5f);
                // A triangle counts as inward when its normal points toward the core line at its
                // own distance along the tongue.
                if (Vector3.Dot(normal, centroid - TongueCore(g, along)) < 0f) {
                    inward++;
                }
            }
            return inward;
        }

        /// <summary>
        /// Winds both triangles so the first one's cross product does not point against front. This
        /// needs a, b, c, d in order around a flat quad.
        /// </summary>
        private static Vector3[] TongueQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 front) {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), front) >= 0f) {
                return new Vector3[] { a, b, c, a, c, d };
            }
            return new Vector3[] { a, c, b, a, d, c };
        }

        /// <summary>
        /// Min must not exceed max on any axis. Otherwise each face, still wound toward its fixed
        /// axis, ends up facing into the box.
        /// </summary>
        private static List<Vector3[]> TongueBlock(Vector3 min, Vector3 max) {
            Vector3 P(int x, int y, int z) => new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
            return new List<Vector3[]> { TongueQuad(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0), Vector3.back), TongueQuad(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1), Vector3.forward), TongueQuad(P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1), Vector3.left), TongueQuad(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1), Vector3.right), TongueQuad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1), Vector3.down), TongueQuad(P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1), Vector3.up) };
        }

        private static RestSoup TongueFunnel(float landing) {
            float[] half = new float[] { 6.8f, 10.4f, 13.8f, 18.6f, 25.4f, TongueShellMost, 50f, 150f };
            float[] outAt = new float[] { 0f, 8f, 15.5f, 27f, 40f, ShelterLean, 77f, TongueSeatBand };
            List<Vector2> profile = new List<Vector2>();
            // Piecewise-linear in |x| over the half/outAt tables, so half must be strictly
            // increasing. Widths past the last entry extrapolate the last segment. Widths under
            // 6.8 go negative and clamp to 0. Example: width 12 lies between 10.4 and 13.8, giving
            // 8 + 7.5 * 1.6 / 3.4 ≈ 11.53.
            float Out(float x) {
                float width = Mathf.Abs(x);
                int i = 1;
                for (; i < half.Length - 1 && width > half[i]; i++) {
                }
                return Mathf.Max(0f, outAt[i - 1] + (outAt[i] - outAt[i - 1]) * (width - half[i - 1]) / (half[i] - half[i - 1]));
            }
            // Profile x becomes the world height and profile y becomes the depth. Out pushes each
            // point back in z by the funnel offset for its width.
            Vector3 P(float px, int i) => new Vector3(px, profile[i].x, profile[i].y - Out(px));
            // There are six levels, each 99.25 up and 18.96 back. Each level gets a 96.75-high
            // face that moves 5.96 back, then a 2.5-high shelf over the remaining 13 of depth.
            // That makes 11 profile points and 10 bands per 2-unit strip.
            for (int k = -2; k <= 3; k++) {
                float xl = landing + k * 99.25f;
                float y = k * 18.96f;
                profile.Add(new Vector2(xl, y));
                if (k < 3) {
                    profile.Add(new Vector2(xl + 99.25f - 2.5f, y + 5.96f));
                }
            }
            RestSoup soup = new RestSoup();
            for (float x = -CitadelColumnHall; x < CitadelColumnHall; x += 2f) {
                for (int i = 0; i + 1 < profile.Count; i++) {
                    Vector3[] corners = TongueQuad(P(x, i), P(x + 2f, i), P(x + 2f, i + 1), P(x, i + 1), new Vector3(0f, 1f, -1f));
                    soup.Add(corners, new int[] { 0, 1, 2, 3, 4, 5 }, -100000f, 100000f);
                }
            }
            return soup;
        }

        private static RestSoup TongueSoup(IEnumerable<Vector3[]> quads) {
            RestSoup soup = new RestSoup();
            foreach (Vector3[] quad in quads) {
                soup.Add(quad, new int[] { 0, 1, 2, 3, 4, 5 }, -100000f, 100000f);
            }
            return soup;
        }

        internal static List<string> RootsTableSelfTest() {
            ForestRole? RoleOf(string path) {
                // The first row with the path wins; later duplicates are not checked.
                foreach (SpawnerRow row in Roots.Table) {
                    if (row.Path == path) {
                        return row.Role;
                    }
                }
                return null;
            }
            List<string> lines = new List<string>();
            // Both prefixes are five characters, so the paths line up.
            void Check(string what, bool ok, string got) => lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            foreach (string path in RootsPlateauOnly) {
                ForestRole? role = RoleOf(path);
                Check("roots plateau-only row is Foot: " + path.Trim(), role == ForestRole.Foot, role?.ToString() ?? "missing");
            }
            foreach (string path in RootsWallBody) {
                ForestRole? role = RoleOf(path);
                Check("roots wall row keeps tiling: " + path, role == ForestRole.Body, role?.ToString() ?? "missing");
            }
            return lines;
        }

        internal static float ShoreRise(int percent) {
            PlanRow row = PlanOf(ChainKind.Shore);
            // 100 percent is the unchanged size. A missing growth table or a missing percent also
            // gives 0, which ShorePlan treats as no change.
            if (percent == 100 || row.Growth == null || !row.Growth.TryGetValue(percent, out Vector3 climb)) {
                return 0f;
            }
            return climb.y;
        }

        /// <summary>
        /// Heights below 44 are unchanged. From 44 to 110 the slope is 0.75, so 110 lands on 93.5
        /// and 80 lands on 71. From 110 to ShoreSliceHigh the span is squeezed into ShoreSliceKeep.
        /// Up to ShoreSquashHigh the 0.75 slope resumes. Above that, heights are offset by the 50
        /// percent shore rise.
        /// </summary>
        internal static float ShoreSquash(float y) {
            if (y <= 44f) {
                return y;
            }
            float carvedLow = 44f + 0.75f * (110f - 44f);
            if (y <= 110f) {
                return 44f + 0.75f * (y - 44f);
            }
            if (y <= ShoreSliceHigh) {
                return carvedLow + ShoreSliceKeep * (y - 110f) / (ShoreSliceHigh - 110f);
            }
            if (y <= ShoreSquashHigh) {
                return carvedLow + ShoreSliceKeep + 0.75f * (y - ShoreSliceHigh);
            }
            return y + ShoreRise(50);
        }

        internal static float ShoreSquashTop => Round16(ShoreSquash(ShoreSquashHigh));

        /// <summary>
        /// Same curve with the slope and slice as parameters; 0.75 and ShoreSliceKeep reproduce
        /// ShoreSquash up to ShoreSquashHigh. Above it the offset is restLow minus ShoreSquashHigh,
        /// so the two pieces meet there. The curve is increasing whenever slopeShare &gt; 0 and
        /// sliceKeep &gt;= 0.
        /// </summary>
        internal static float ShoreSquashWith(float y, float slopeShare, float sliceKeep) {
            if (y <= 44f) {
                return y;
            }
            float carvedLow = 44f + slopeShare * (110f - 44f);
            if (y <= 110f) {
                return 44f + slopeShare * (y - 44f);
            }
            if (y <= ShoreSliceHigh) {
                return carvedLow + sliceKeep * (y - 110f) / (ShoreSliceHigh - 110f);
            }
            float restLow = carvedLow + sliceKeep + slopeShare * (ShoreSquashHigh - ShoreSliceHigh);
            if (y <= ShoreSquashHigh) {
                return carvedLow + sliceKeep + slopeShare * (y - ShoreSliceHigh);
            }
            return y + (restLow - ShoreSquashHigh);
        }

        internal static ShoreJob ShorePlan(ShoreRow row, int percent, int count, StairPlan stairs = null, float rho = float.NaN, ShoreSquashMap map = null) {
            ShoreJob none = new ShoreJob {
                Row = row,
                Action = ShoreAction.None,
                Original = count
            };
            float rise = map != null ? map.Rise : ShoreRise(percent);
            Func<float, float> squash = map != null ? map.F : ShoreSquash;
            float share = map != null ? map.Share : ShoreSquashShare;
            if (row == null || rise == 0f) {
                return none;
            }
            // A stair plan is looked up only when rising. Lowering drops any plan that was passed
            // in.
            stairs = rise > 0f ? stairs ?? StairPlanOf(ChainKind.Shore, percent) : null;
            if (row.Class == ShoreClass.Statue) {
                none.Action = ShoreAction.Statue;
                // Rising moves statues by a fixed share of the rise. Lowering moves them by where
                // the curve sends their middle height. Run is the stair face depth at the statue's
                // height above the 170 cut.
                none.Shift = rise > 0f ? Round16(ShoreStatueShare * rise) : Round16(squash(row.Middle) - row.Middle);
                none.Run = stairs != null ? stairs.FaceZ(row.Middle + none.Shift - 170f) : 0f;
                return none;
            }
            if (rise > 0f) {
                switch (row.Class) {
                    case ShoreClass.Top:
                        none.Action = ShoreAction.Top;
                        none.Shift = rise;
                        none.Run = stairs != null ? stairs.Run : 0f;
                        break;
                    case ShoreClass.Body:
                        none.Action = ShoreAction.Window;
                        none.Window = WindowPlan(170f, rise, row.Below, float.IsNaN(rho) ? row.Rho : rho, count, float.NaN, stairs != null ? stairs.Bound : null);
                        none.Original = none.Window.Original;
                        break;
                    default:
                        none.Action = ShoreAction.Foot;
                        break;
                }
                return none;
            }
            // At 0.98 or more below the low mark, or with no middle height, the row is left as a
            // foot.
            if (row.BelowLow >= 0.98f || float.IsNaN(row.Middle)) {
                none.Action = ShoreAction.Foot;
                return none;
            }
            // Lowering splits count by height. The below-low fraction stays, the middle fraction
            // is scaled by share because its band is shorter, and the rest rides on top. Example:
            // 40 spawns with BelowLow 0.25, BelowHigh 0.75 and share 0.75 give 10, 15 and 10.
            // Mathf.RoundToInt sends .5 to the even integer, so the parts can differ from count by
            // one.
            none.Original = Mathf.RoundToInt((float)count * row.BelowLow);
            none.Band = Mathf.RoundToInt((float)count * share * (row.BelowHigh - row.BelowLow));
            none.Top = row.BelowHigh < 0.98f ? Mathf.RoundToInt((float)count * (1f - row.BelowHigh)) : 0;
            none.Shift = Round16(squash(row.Middle) - row.Middle);
            // With nothing below the low mark, the spawner itself becomes the band instead of a
            // separate tile.
            none.Action = none.Original > 0 ? ShoreAction.Split : ShoreAction.Band;
            return none;
        }

        internal static List<ShoreRow> ShoreRowsFor(int pick) {
            string name = null;
            foreach (FinalAscentSetup.BiomeVariants entry in FinalAscentSetup.Catalogue) {
                // pick is 1-based into the shore entry's names. A pick of 0 or out of range leaves
                // name null, and every row is taken. If several entries match, the last one wins.
                if (entry.Segment == ShoreSegmentName && pick > 0 && pick <= entry.Names.Length) {
                    name = entry.Names[pick - 1];
                }
            }
            List<ShoreRow> rows = new List<ShoreRow>();
            foreach (ShoreRow row in ShoreRows) {
                // Statues are kept whatever the variant.
                if (name == null || row.Class == ShoreClass.Statue || row.Variant == name) {
                    rows.Add(row);
                }
            }
            return rows;
        }

        internal static uint ShorePrintOf(List<ShoreJob> jobs) {
            List<object> items = new List<object>();
            foreach (ShoreJob j in jobs) {
                items.Add(j.Row.Path);
                items.Add(j.Action);
                items.Add(j.Shift);
                // Run is added only when nonzero, so a zero run adds nothing. The order of items
                // is part of the fingerprint, and reordering changes every logged print.
                if (j.Run != 0f) {
                    items.Add(j.Run);
                }
                items.Add(j.Original);
                items.Add(j.Band);
                items.Add(j.Top);
                if (j.Window != null) {
                    items.Add(j.Window.Top);
                    foreach (BandTile band in j.Window.Bands) {
                        items.Add(band.Shift);
                        items.Add(band.Count);
                    }
                }
            }
            return Print(items.ToArray());
        }

        private static void ShoreTaller(ChainInstance place, int percent, StairPlan stairs, Transform segment, Transform camp, Transform bottom, List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, PhysicsMaterial physics, int dropped, List<ShoreJob> jobs, int tilesBefore) {
            float dH = stairs.Height;
            List<CutPoint> points = new List<CutPoint>();
            List<MeshFilter> pieces = new List<MeshFilter>();
            List<Transform> highs = new List<Transform>();
            int lowTris = 0, highTris = 0;
            // Pieces cut from top chunks are collected for colliders but never shifted. Only
            // pieces cut from bottom chunks go into highs and climb with the stairs.
            foreach (MeshFilter chunk in topChunks) {
                ShoreTally(ClipChunk(chunk, 170f, true, bottom, points), pieces, null, ref lowTris, ref highTris);
            }
            foreach (MeshFilter chunk in bottomChunks) {
                ShoreTally(ClipChunk(chunk, 170f, false, bottom, points), pieces, highs, ref lowTris, ref highTris);
            }
            Contour contour = ContourOf(points, 170f);
            float length = LengthOf(contour.Main);
            // A contour that misses the plan is only logged. The stairs are still built from it.
            if (contour.Lines.Count != 1 || (contour.Main?.Count ?? 0) != ShoreContourPoints || Mathf.Abs(length - ShoreContourLength) > 0.05f) {
                Plugin.Log.LogError($"{Tag} Grow Shore slot {place.Index + 1} p{percent:000}: contour {contour.Lines.Count} lines {contour.Main?.Count ?? 0} points {length.ToString("0.0", CultureInfo.InvariantCulture)} u, plan 1/{ShoreContourPoints}/{ShoreContourLength.ToString("0.0", CultureInfo.InvariantCulture)}.");
            }
            RibbonStyle style = ShoreStyle(bottomChunks, topChunks, physics);
            string ribbonSalt = SaltOf(place, "ribbon");
            List<GameObject> patches = Stairs(contour, stairs, bottom, style, ribbonSalt, out RibbonGrid grid, out uint sheetPrint, out int ribbonPieces);
            StairLedges ledges = grid != null ? LedgesOf(grid, stairs, place.Root.transform.position) : null;
            KeepLedges(place, ledges);
            int colliders = 0;
            // Colliders are built before the high pieces move, and ShiftWithColliders carries them
            // along.
            foreach (MeshFilter piece in ShoreVisible(bottomChunks, topChunks, pieces)) {
                colliders += ShoreCollider(piece, physics);
            }
            Vector3 climb = new Vector3(0f, dH, stairs.Run);
            foreach (Transform tile in highs) {
                ShiftWithColliders(tile, climb);
            }
            Move(place, camp, climb, true);
            int deleters = ShoreDestroyers(place, segment, y => y + dH, stairs.Run);
            int pick = place.Pick;
            List<KeyValuePair<PropSpawner, float>> luggage = new List<KeyValuePair<PropSpawner, float>>();
            foreach (ShoreRow row in ShoreRowsFor(pick)) {
                Transform current = row.Class == ShoreClass.Body ? ShoreFind(segment, row.Path) : null;
                PropSpawner spawner = current != null ? current.GetComponent<PropSpawner>() : null;
                if (spawner != null && PlacesLuggage(spawner)) {
                    luggage.Add(new KeyValuePair<PropSpawner, float>(spawner, row.Rho));
                }
            }
            Dictionary<PropSpawner, float> rowRho = LuggageRhos(ChainKind.Shore, segment, camp, luggage);
            int rowsUp = 0;
            foreach (ShoreRow row in ShoreRowsFor(pick)) {
                Transform current = ShoreFind(segment, row.Path);
                PropSpawner spawner = current != null ? current.GetComponent<PropSpawner>() : null;
                if (spawner == null) {
                    Plugin.Log.LogWarning($"{Tag} Grow Shore slot {place.Index + 1}: spawner '{row.Path}' not found - skipped.");
                    continue;
                }
                // A luggage rho replaces the row's own only when larger. NaN makes ShorePlan fall
                // back to row.Rho.
                float rho = rowRho.TryGetValue(spawner, out float north) && north > row.Rho ? north : float.NaN;
                rowsUp += !float.IsNaN(rho) ? 1 : 0;
                ShoreJob job = ShorePlan(row, percent, spawner.nrOfSpawns, stairs, rho);
                jobs.Add(job);
                switch (job.Action) {
                    case ShoreAction.Statue:
                        Move(place, current, new Vector3(0f, job.Shift, job.Run), true);
                        break;
                    case ShoreAction.Top:
                        Move(place, current, new Vector3(0f, job.Shift, job.Run), false);
                        Remap(current, Lift(170f, dH));
                        break;
                    case ShoreAction.Window:
                        WindowTiles made = TileWindow(place, spawner, job.Window, 170f, dH, 0.2f, stairs);
                        ShorePaint(segment, current, made.Top != null ? made.Top.transform : null);
                        foreach (PropSpawner band in made.Bands) {
                            ShorePaint(segment, current, band.transform);
                        }
                        break;
                }
            }
            // tilesBefore comes from the caller, so tiles made before this call are excluded.
            int tilesAdded = TileCountOf(place) - tilesBefore;
            int ledgeBoxes = 0;
            // Rungs count from 1, so Box must hold Steps + 1 entries, and index 0 is never
            // counted.
            for (int rung = 1; ledges != null && rung <= stairs.Steps; rung++) {
                ledgeBoxes += ledges.Box[rung].width > 0f ? 1 : 0;
            }
            int ledgeFaces = ledges != null ? ledges.Faces : 0;
            uint print = Print(PrintOf(contour), sheetPrint, lowTris, highTris, tilesAdded, ShorePrintOf(jobs), dH, stairs.Run, ledgeBoxes, ledgeFaces);
            LogPrint(place, $"cut {ShoreNum(170f)} dH {ShoreNum(dH)} dZ {ShoreNum(stairs.Run)} stairs {stairs.Steps} steps depth " + ShoreNum(stairs.Depth) + " pitch " + ShoreNum(stairs.Pitch) + " rise:run " + ShoreNum(dH / stairs.Run) + $" ledges {ledgeBoxes} ({ledgeFaces} faces) contour {contour.Main?.Count ?? 0}/{length.ToString("0.0", CultureInfo.InvariantCulture)} ribbon {ribbonPieces} pieces {lowTris}/{highTris} tiles {tilesAdded} " + $"(patches {patches.Count}, colliders {colliders}, vanilla off {dropped}, deleters {deleters}, variants " + $"{(pick > 0 ? pick.ToString(CultureInfo.InvariantCulture) : "all")}, luggage raised {rowsUp})", print);
        }

        private static void ShoreLower(ChainInstance place, int percent, float dH, Transform segment, Transform camp, List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, PhysicsMaterial physics, int dropped, List<ShoreJob> jobs, int tilesBefore, ShoreSquashMap map = null) {
            Vector3 carry = new Vector3(0f, dH, 0f);
            Vector3 back = new Vector3(0f, 0f, map != null ? map.Run : 0f);
            Func<float, float> squash = map != null ? map.F : ShoreSquash;
            List<MeshFilter> everything = new List<MeshFilter>(bottomChunks);
            everything.AddRange(topChunks);
            // Seams are measured before Squash rewrites the vertices.
            string seams = SquashSeams(everything, squash, 44f);
            // Bottom chunks follow the curve alone; top chunks also take the carry.
            uint before = Squash(bottomChunks, squash, default);
            uint after = Squash(topChunks, squash, carry);
            int colliders = 0;
            foreach (MeshFilter piece in ShoreVisible(bottomChunks, topChunks, null)) {
                colliders += ShoreCollider(piece, physics);
            }
            int remapped = ShoreRemap(segment, squash);
            Move(place, camp, carry + back, true);
            if (map != null && map.Wall != null) {
                Move(place, map.Wall, back, true);
            }
            int deleters = ShoreDestroyers(place, segment, squash, back.z);
            int pick = place.Pick;
            // With a map, the top of the curve is recomputed from map.F, because the cached
            // ShoreSquashTop follows the default curve.
            float fit = map != null ? Round16(squash(ShoreSquashHigh)) : ShoreSquashTop;
            foreach (ShoreRow row in ShoreRowsFor(pick)) {
                Transform current = ShoreFind(segment, row.Path);
                PropSpawner spawner = current != null ? current.GetComponent<PropSpawner>() : null;
                if (spawner == null) {
                    Plugin.Log.LogWarning($"{Tag} Grow Shore slot {place.Index + 1}: spawner '{row.Path}' not found - skipped.");
                    continue;
                }
                ShoreJob job = ShorePlan(row, percent, spawner.nrOfSpawns, null, float.NaN, map);
                jobs.Add(job);
                if (job.Action == ShoreAction.Statue) {
                    Move(place, current, new Vector3(0f, job.Shift, back.z), true);
                } else if (job.Action == ShoreAction.Split || job.Action == ShoreAction.Band) {
                    // Both Split and Band get a "t" tile for spawns above fit. It moves with the
                    // camp by carry plus back.
                    PropSpawner high = job.Top > 0 ? MakeTile(place, spawner, "t").GetComponent<PropSpawner>() : null;
                    PropSpawner mid = job.Action == ShoreAction.Band ? spawner : job.Band > 0 ? MakeTile(place, spawner, "s").GetComponent<PropSpawner>() : null;
                    if (high != null) {
                        Move(place, high.transform, carry + back, false);
                        Window(high, fit, float.PositiveInfinity);
                        SetCount(high, job.Top);
                        ShorePaint(segment, current, high.transform);
                    }
                    if (mid != null) {
                        Move(place, mid.transform, new Vector3(0f, job.Shift, back.z), false);
                        Window(mid, 44f, fit);
                        SetCount(mid, job.Band);
                    }
                    // Only Split reaches here. With a zero band, mid is null and no band tile is
                    // painted. The original spawner keeps only spawns below 44, at its Original
                    // count.
                    if (mid != spawner) {
                        if (mid != null) {
                            ShorePaint(segment, current, mid.transform);
                        }
                        Window(spawner, float.NegativeInfinity, 44f);
                        SetCount(spawner, job.Original);
                        if (map != null && row.Class != ShoreClass.Foot) {
                            Move(place, spawner.transform, back, true);
                            Window(spawner, map.Wash, float.PositiveInfinity);
                        }
                    }
                }
            }
            int tilesAdded = TileCountOf(place) - tilesBefore;
            // The order of parts is fixed. A map also folds in Run and Wash.
            uint print = Print(before, after, tilesAdded, remapped, ShorePrintOf(jobs), dH);
            if (map != null) {
                print = Print(print, map.Run, map.Wash);
            }
            LogPrint(place, $"squash [{ShoreNum(44f)}, {ShoreNum(ShoreSquashHigh)}] -> {ShoreNum(fit)} dH {ShoreNum(dH)} chunks {bottomChunks.Count}/{topChunks.Count} tiles {tilesAdded} (limits {remapped}, colliders {colliders}, vanilla off {dropped}, deleters {deleters}, variants {(pick > 0 ? pick.ToString(CultureInfo.InvariantCulture) : "all")}) {seams}" + (map != null ? " back " + ShoreNum(map.Run) : ""), print);
        }

        // Up to two decimals, never a bare decimal point.
        private static string ShoreNum(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private static Transform ShoreFind(Transform from, string path) {
            Transform current = from;
            // Each segment matches the first child whose Plain name equals it. Any missing step
            // returns null.
            foreach (string name in path.Split('/')) {
                Transform next = null;
                for (int i = 0; current != null && i < current.childCount; i++) {
                    Transform child = current.GetChild(i);
                    if (FinalAscentNames.Plain(child.name) == name) {
                        next = child;
                        break;
                    }
                }
                current = next;
                if (current == null) {
                    return null;
                }
            }
            return current;
        }

        private static List<MeshFilter> ShoreChunks(Transform wall) {
            List<MeshFilter> found = new List<MeshFilter>();
            // Inactive children are included. The wall's own filter and any filter named with the
            // TFA_ prefix are skipped.
            foreach (MeshFilter filter in wall.GetComponentsInChildren<MeshFilter>(true)) {
                if (filter.transform != wall && !filter.name.StartsWith("TFA_", StringComparison.Ordinal)) {
                    found.Add(filter);
                }
            }
            return found;
        }

        private static void ShoreTally(ClipResult clip, List<MeshFilter> pieces, List<Transform> highs, ref int low, ref int high) {
            if (clip == null) {
                return;
            }
            low += clip.LowTriangles;
            high += clip.HighTriangles;
            if (clip.Made != null) {
                pieces.Add(clip.Made.GetComponent<MeshFilter>());
                highs?.Add(clip.Made.transform);
            }
        }

        /// <summary>
        /// The check uses activeSelf, not activeInHierarchy, so a filter under an inactive parent
        /// still counts. Unity's null check also drops destroyed filters.
        /// </summary>
        private static IEnumerable<MeshFilter> ShoreVisible(List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, List<MeshFilter> pieces) {
            foreach (List<MeshFilter> list in new List<MeshFilter>[] { bottomChunks, topChunks, pieces }) {
                if (list != null) {
                    foreach (MeshFilter filter in list) {
                        if (filter != null && filter.sharedMesh != null && filter.gameObject.activeSelf) {
                            yield return filter;
                        }
                    }
                }
            }
        }

        private static int ShoreCollider(MeshFilter piece, PhysicsMaterial physics) {
            MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
            // Without a renderer, the collider gets an empty material list.
            Material[] materials = renderer != null ? renderer.sharedMaterials : new Material[0];
            return ColliderFor(piece.transform, piece.sharedMesh, materials, physics) != null ? 1 : 0;
        }
    }
}
