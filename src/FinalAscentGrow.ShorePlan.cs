/*
 * Builds and applies the shore lowering for a chain placement. ShoreSquashWith is a continuous
 * piecewise height mapping that leaves everything below 44 alone and compresses bands above it,
 * then shifts the rest by a constant. ShorePlan turns one spawner row into a ShoreJob that either
 * moves it whole or splits its spawn count across height bands. ShoreLower squashes the mesh
 * chunks, moves the camp and wall, and runs ShorePlan on each row to clone, move, window and
 * recount spawners. TongueFunnel builds a separate stepped, funnel-shaped surface as a RestSoup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent {
    internal static partial class FinalAscentGrow {
        /// <summary>
        /// Builds a staircase profile and sweeps it across x in 2-unit strips, sinking each strip
        /// by a funnel depth that grows with distance from the centre line.
        /// </summary>
        private static RestSoup TongueFunnel(float landing) {
            float[] half = new float[] { 6.8f, 10.4f, 13.8f, 18.6f, 25.4f, TongueShellMost, 50f, 150f };
            float[] outAt = new float[] { 0f, 8f, 15.5f, 27f, 40f, ShelterLean, 77f, TongueSeatBand };
            List<Vector2> profile = new List<Vector2>();
            // Piecewise-linear depth lookup on |x|. Width 9 stops at i=1 and gives
            // 8*(9-6.8)/(10.4-6.8) ≈ 4.89. Widths under 6.8 interpolate below zero and are clamped
            // to 0. Widths past the second-to-last breakpoint extrapolate along the last segment.
            float Out(float x) {
                float width = Mathf.Abs(x);
                int i = 1;
                for (; i < half.Length - 1 && width > half[i]; i++) {
                }
                return Mathf.Max(0f, outAt[i - 1] + (outAt[i] - outAt[i - 1]) * (width - half[i - 1]) / (half[i] - half[i - 1]));
            }
            Vector3 P(float px, int i) => new Vector3(px, profile[i].x, profile[i].y - Out(px));
            // Six landing points, one for each k from -2 to 3, and five intermediate points give
            // 11 points and 10 faces. With landing 0, k=-2 yields (-198.5, -37.92) then (-101.75,
            // -31.96). The next landing at (-99.25, -18.96) forms a short, steep riser 2.5 long
            // and 13 high.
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
                    // Each quad joins two neighbouring profile points across one 2-unit strip, so
                    // the surface covers every face for every strip.
                    Vector3[] corners = TongueQuad(P(x, i), P(x + 2f, i), P(x + 2f, i + 1), P(x, i + 1), new Vector3(0f, 1f, -1f));
                    soup.Add(corners, new int[] { 0, 1, 2, 3, 4, 5 }, -100000f, 100000f);
                }
            }
            return soup;
        }

        /// <summary>
        /// Continuous at every breakpoint: 110 maps to carvedLow, ShoreSliceHigh to
        /// carvedLow+sliceKeep, and ShoreSquashHigh to restLow. Above that, heights only shift.
        /// With slopeShare 0.5, y=77 gives 44+0.5*33=60.5.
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
            // Height at which the compressed upper band ends; everything above ShoreSquashHigh is
            // offset so it starts here.
            float restLow = carvedLow + sliceKeep + slopeShare * (ShoreSquashHigh - ShoreSliceHigh);
            if (y <= ShoreSquashHigh) {
                return carvedLow + sliceKeep + slopeShare * (y - ShoreSliceHigh);
            }
            return y + (restLow - ShoreSquashHigh);
        }

        /// <summary>
        /// The same ShoreJob instance starts as a no-op and is filled in and returned on every
        /// path. Original defaults to the full count.
        /// </summary>
        internal static ShoreJob ShorePlan(ShoreRow row, int percent, int count, StairPlan stairs = null, float rho = float.NaN, ShoreSquashMap map = null) {
            ShoreJob none = new ShoreJob {
                Row = row,
                Action = ShoreAction.None,
                Original = count
            };
            float rise = map != null ? map.Rise : ShoreRise(percent);
            Func<float, float> squash = map != null ? map.F : ShoreSquash;
            float share = map != null ? map.Share : ShoreSquashShare;
            // A zero rise, or a missing row, leaves the row untouched.
            if (row == null || rise == 0f) {
                return none;
            }
            // A stair plan is only relevant when rising; it is built from the percent if none is
            // passed, and is dropped when lowering.
            stairs = rise > 0f ? stairs ?? StairPlanOf(ChainKind.Shore, percent) : null;
            if (row.Class == ShoreClass.Statue) {
                none.Action = ShoreAction.Statue;
                // When rising, statues move by a fixed share of the rise. When lowering, they move
                // by how far the squash displaces their middle height.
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
            // Rows lying almost entirely below the squash floor, or with no middle height, stay
            // put as Foot.
            if (row.BelowLow >= 0.98f || float.IsNaN(row.Middle)) {
                none.Action = ShoreAction.Foot;
                return none;
            }
            // Splits the spawn count by height fraction. Count 50 with BelowLow 0.4, BelowHigh 0.8
            // and share 0.5 gives Original 20, Band 10 and Top 10. Band is scaled by share because
            // the band is compressed.
            none.Original = Mathf.RoundToInt((float)count * row.BelowLow);
            none.Band = Mathf.RoundToInt((float)count * share * (row.BelowHigh - row.BelowLow));
            none.Top = row.BelowHigh < 0.98f ? Mathf.RoundToInt((float)count * (1f - row.BelowHigh)) : 0;
            none.Shift = Round16(squash(row.Middle) - row.Middle);
            // With nothing below the floor, the original spawner itself becomes the band, so no
            // clone is needed.
            none.Action = none.Original > 0 ? ShoreAction.Split : ShoreAction.Band;
            return none;
        }

        /// <summary>
        /// Squashes mesh chunks, then moves the camp, wall and spawners to match. carry lifts the
        /// top chunks and top spawners by dH, and back pushes along z by map.Run.
        /// </summary>
        private static void ShoreLower(ChainInstance place, int percent, float dH, Transform segment, Transform camp, List<MeshFilter> bottomChunks, List<MeshFilter> topChunks, PhysicsMaterial physics, int dropped, List<ShoreJob> jobs, int tilesBefore, ShoreSquashMap map = null) {
            Vector3 carry = new Vector3(0f, dH, 0f);
            Vector3 back = new Vector3(0f, 0f, map != null ? map.Run : 0f);
            Func<float, float> squash = map != null ? map.F : ShoreSquash;
            List<MeshFilter> everything = new List<MeshFilter>(bottomChunks);
            everything.AddRange(topChunks);
            // Seams are computed across bottom and top chunks together, before either list is
            // squashed.
            string seams = SquashSeams(everything, squash, 44f);
            // Bottom chunks are squashed in place; top chunks get the extra carry offset.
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
            // Upper limit of the squashed range. It is the top window for the band and the floor
            // window for the top tile.
            float fit = map != null ? Round16(squash(ShoreSquashHigh)) : ShoreSquashTop;
            foreach (ShoreRow row in ShoreRowsFor(pick)) {
                Transform current = ShoreFind(segment, row.Path);
                PropSpawner spawner = current != null ? current.GetComponent<PropSpawner>() : null;
                if (spawner == null) {
                    Plugin.Log.LogWarning($"{Tag} Grow Shore slot {place.Index + 1}: spawner '{row.Path}' not found - skipped.");
                    continue;
                }
                // No stair plan or rho is passed, so ShorePlan derives them itself.
                ShoreJob job = ShorePlan(row, percent, spawner.nrOfSpawns, null, float.NaN, map);
                jobs.Add(job);
                if (job.Action == ShoreAction.Statue) {
                    Move(place, current, new Vector3(0f, job.Shift, back.z), true);
                } else if (job.Action == ShoreAction.Split || job.Action == ShoreAction.Band) {
                    PropSpawner high = job.Top > 0 ? MakeTile(place, spawner, "t").GetComponent<PropSpawner>() : null;
                    // In a Band job the original spawner is reused as the middle tile. In a Split
                    // job a clone is made only if Band is above zero.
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
                    // Only in a Split job does the original spawner remain to cover heights below
                    // 44 with its share of the count.
                    if (mid != spawner) {
                        if (mid != null) {
                            ShorePaint(segment, current, mid.transform);
                        }
                        Window(spawner, float.NegativeInfinity, 44f);
                        SetCount(spawner, job.Original);
                        // With a map, non-Foot originals are also pushed back on z and re-windowed
                        // from map.Wash upward.
                        if (map != null && row.Class != ShoreClass.Foot) {
                            Move(place, spawner.transform, back, true);
                            Window(spawner, map.Wash, float.PositiveInfinity);
                        }
                    }
                }
            }
            // Counts only the tiles added during this call, by taking the difference from the
            // count passed in.
            int tilesAdded = TileCountOf(place) - tilesBefore;
            uint print = Print(before, after, tilesAdded, remapped, ShorePrintOf(jobs), dH);
            if (map != null) {
                print = Print(print, map.Run, map.Wash);
            }
            LogPrint(place, $"squash [{ShoreNum(44f)}, {ShoreNum(ShoreSquashHigh)}] -> {ShoreNum(fit)} dH {ShoreNum(dH)} chunks {bottomChunks.Count}/{topChunks.Count} tiles {tilesAdded} (limits {remapped}, colliders {colliders}, vanilla off {dropped}, deleters {deleters}, variants {(pick > 0 ? pick.ToString(CultureInfo.InvariantCulture) : "all")}) {seams}" + (map != null ? " back " + ShoreNum(map.Run) : ""), print);
        }
    }
}
