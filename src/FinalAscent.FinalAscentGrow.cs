/*
 * Reshapes the walls, props and spawners of one climbing section by height. It measures each wall
 * chunk's world-space height range and sorts the chunk against either a single cut height of 700
 * or a band from AlpineBandLow to AlpineBandHigh. It then clips chunks that cross the cut, moves
 * the upper parts, rebuilds colliders and tallies the work in an AlpineWallLog. The cut points are
 * turned into contours, which are joined by a ribbon, stair or zipper mesh. AlpineWallCut must run
 * first: it returns an AlpineEndJob, or null when there are no chunks, and AlpineWallWeave reads
 * that job's Contour, Chunks, Physics, Bot and Log. The other methods are pure per-name lookup
 * tables and small geometry helpers (squash, split, quad growth, stair run, ledge trimming) used
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    static partial class FinalAscentGrow
    {
        /// <summary>
        /// Visits each vertex at most once, even when several submeshes share it, and records the
        /// lowest and highest world Y. Vertices that no triangle indexes are ignored. Returns false
        /// for a null mesh or null vertex array, and also when no index was visited, because low
        /// then stays at MaxValue and high at MinValue.
        /// </summary>
        internal static bool AlpineRangeOf(FinalAscentGrow.GrowMesh mesh, UnityEngine.Matrix4x4 toWorld, out float low, out float high)
        {
            low = Single.MaxValue;
            high = Single.MinValue;
            if (mesh == null || mesh.V == null)
            {
                return false;
            }

            bool[] vertices = new Boolean[mesh.V.Length];
            foreach (int[] submesh in mesh.Sub)
            {
                foreach (int vertex in submesh)
                {
                    if (vertices[vertex])
                    {
                        continue;
                    }

                    vertices[vertex] = true;
                    float y = toWorld.MultiplyPoint3x4(mesh.V[vertex]).y;
                    low = UnityEngine.Mathf.Min(low, y);
                    high = UnityEngine.Mathf.Max(high, y);
                }
            }

            return low <= high;
        }

        /// <summary>
        /// Classifies a height range against one cut. A range that ends exactly on the cut counts
        /// as Below, and one that starts exactly on it counts as Straddle. With cut 700: 650..700
        /// gives Below, 700..750 gives Straddle, and 701..750 gives Above.
        /// </summary>
        internal static FinalAscentGrow.AlpineSide AlpineSideOf(float low, float high, float cut)
        {
            if (high <= cut)
            {
                return FinalAscentGrow.AlpineSide.Below;
            }

            if (low > cut)
            {
                return FinalAscentGrow.AlpineSide.Above;
            }

            return FinalAscentGrow.AlpineSide.Straddle;
        }

        /// <summary>
        /// Classifies a range against the band a..b, which must satisfy a &lt;= b. The outer checks
        /// come first, so a range touching neither band edge that passes them is Inside. Example
        /// with a=100 and b=200: 50..250 gives Both, 50..150 gives StraddleLow, 150..250 gives
        /// StraddleHigh, 120..180 gives Inside, and 210..300 gives Above.
        /// </summary>
        internal static FinalAscentGrow.AlpineBand AlpineBandOf(float low, float high, float a, float b)
        {
            if (high <= a)
            {
                return FinalAscentGrow.AlpineBand.Below;
            }

            if (low > b)
            {
                return FinalAscentGrow.AlpineBand.Above;
            }

            bool floor = low <= a;
            bool ceiling = high > b;
            if (floor && ceiling)
            {
                return FinalAscentGrow.AlpineBand.Both;
            }

            if (floor)
            {
                return FinalAscentGrow.AlpineBand.StraddleLow;
            }

            if (ceiling)
            {
                return FinalAscentGrow.AlpineBand.StraddleHigh;
            }

            return FinalAscentGrow.AlpineBand.Inside;
        }

        /// <summary>
        /// Lookup table from a prop's parent path and plain name to a pitch value, where 0 means no
        /// entry. slanted is true only for the WallProps Pine, DeadTree, LuggageSpawner and Bridges
        /// entries and for the root-level LavaRivers entry. It is false for every other result,
        /// including the 0 results.
        /// </summary>
        internal static float AlpinePitchOf(string parent, string name, out bool slanted)
        {
            slanted = false;
            if (parent == "Rocks/IceRockSpawn_L" || parent == "Rocks/IceRockSpawn_R")
            {
                if (name == "Big")
                {
                    return 200f;
                }

                if (name == "Spiky")
                {
                    return 237f;
                }

                if (name == "Small" || name == "FlashPlant" || name == "ColdMedium" || name == "ShittyPiton" || name == "LuggageSpawner" || name == "NapBerry" || name == "Geysers" || name == "Cold" || name == "Medium")
                {
                    return 300f;
                }
            }

            if (parent == "Rocks")
            {
                if (name == "Big (1)" || name == "Medium" || name == "Small" || name == "Cold")
                {
                    return 324f;
                }

                if (name == "Spiky")
                {
                    return 237f;
                }

                if (name == "Bridges")
                {
                    return 200f;
                }
            }

            if (parent == "Lights" && name == "Light")
            {
                return 300f;
            }

            // The Icicle entry covers only these two names. "Icicle (1)" is routed by
            // AlpineSquashFootOf instead.
            bool icicle = name == "Icicle" || name == "Icicle (2)";
            if (parent == "WallProps/IcicleSpawners" && icicle)
            {
                return 351f;
            }

            // Any parent other than WallProps either matches root-level LavaRivers or falls
            // through to 0 without setting slanted.
            if (!(parent == "WallProps"))
            {
                if (parent == "")
                {
                    slanted = name == "LavaRivers";
                    return slanted ? 232f : 0f;
                }

                return 0f;
            }

            // Set to true up front for the three WallProps matches below, then reset to false at
            // the end when none of them matches.
            slanted = true;
            if (name == "Pine" || name == "DeadTree")
            {
                return 234f;
            }

            if (name == "LuggageSpawner")
            {
                return 164f;
            }

            if (name == "Bridges")
            {
                return 172f;
            }

            slanted = false;
            return 0f;
        }

        /// <summary>
        /// Per-name count table for the same props that AlpinePitchOf marks as slanted. -1 means no
        /// entry, and 0 is a real entry for LuggageSpawner and Bridges, so callers must test for -1
        /// and not for 0.
        /// </summary>
        internal static int AlpineLowCountOf(string parent, string name)
        {
            if (!(parent == "WallProps"))
            {
                if (parent == "" && name == "LavaRivers")
                {
                    return 1;
                }

                return -1;
            }

            if (name == "Pine")
            {
                return 7;
            }

            if (name == "DeadTree")
            {
                return 3;
            }

            if (name == "LuggageSpawner" || name == "Bridges")
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Maps a world Y through a piecewise-linear squash. Heights up to AlpineBandLow are
        /// unchanged. Heights inside the band are compressed towards AlpineBandLow by the factor
        /// 0.074592076. Heights above the band are moved down by a fixed 198.5.
        /// </summary>
        internal static float AlpineSquash(float y)
        {
            if (y <= AlpineBandLow)
            {
                return y;
            }

            if (y <= AlpineBandHigh)
            {
                return AlpineBandLow + (y - AlpineBandLow) * 0.074592076f;
            }

            return y - 198.5f;
        }

        /// <summary>
        /// Squashes both ends of a vertical extent and returns three results. shift is the move of
        /// the extent's centre. share is the new length as a fraction of the old one, taken as 1
        /// when the extent is zero or negative. keep is the spawn count scaled by that share.
        /// </summary>
        internal static void AlpineSquashRectOf(float centre, float extent, int count, out float shift, out float share, out int keep)
        {
            // Example: with the whole extent inside the band, share is 0.074592076, so a count of
            // 40 gives keep = RoundToInt(2.98) = 3. With the whole extent below the band, t and u
            // are unchanged, share is 1 and keep equals count.
            float t = AlpineSquash(centre - extent * 0.5f);
            float u = AlpineSquash(centre + extent * 0.5f);
            shift = Round16((t + u) * 0.5f - centre);
            share = extent > 0f ? (u - t) / extent : 1f;
            keep = UnityEngine.Mathf.RoundToInt((float)count * share);
        }

        /// <summary>
        /// The one icicle spawner that is squashed at its foot, as opposed to being pitched through
        /// AlpinePitchOf.
        /// </summary>
        internal static bool AlpineSquashFootOf(string parent, string name)
        {
            return parent == "WallProps/IcicleSpawners" && name == "Icicle (1)";
        }

        internal static bool AlpineTopOf(string parent, string name)
        {
            // && binds tighter than ||, so this matches the three Rocks End pieces or the
            // root-level "LavaRivers (1)".
            return parent == "Rocks" && (name == "End" || name == "End_R" || name == "End_L") || parent == "" && name == "LavaRivers (1)";
        }

        /// <summary>
        /// Splits a spawner area along its axis into a top quarter and a lower three quarters that
        /// tile the original exactly. Example: height 40 and count 12 give a top part of height 10
        /// shifted +15, covering +10..+20 from the old centre, with 3 spawns. The lower part has
        /// height 30, is shifted -5 to cover -20..+10, and gets the other 9 spawns. lowCount takes
        /// the remainder, so the total count is always preserved.
        /// </summary>
        internal static void AlpineSplitOf(float height, int count, out float topHeight, out float topShift, out int topCount, out float lowHeight, out float lowShift, out int lowCount)
        {
            topHeight = height * 0.25f;
            topShift = height * 0.375f;
            topCount = UnityEngine.Mathf.RoundToInt((float)count * 0.25f);
            lowHeight = height * 0.75f;
            lowShift = -height * 0.125f;
            lowCount = count - topCount;
        }

        /// <summary>
        /// Grows the Y scale by dH and raises the centre by half of dH. When one unit of Y scale
        /// spans one world unit, the lower edge stays where it was. Example: scale 10 at centre 50
        /// with dH 4 gives scale 14 at centre 52.
        /// </summary>
        internal static void AlpineQuadOf(float scaleY, float centreY, float dH, out float newScale, out float newCentre)
        {
            newScale = scaleY + dH;
            newCentre = centreY + dH * 0.5f;
        }

        /// <summary>
        /// First pass over one wall object. Each direct child chunk is sorted against the cut at
        /// 700. Chunks below keep their place, chunks above are moved by up, and chunks crossing
        /// the cut are clipped, with the made piece moved by up. The triangles below and above the
        /// cut are gathered into the job, and the cut points are collected for the contour that
        /// AlpineWallWeave later bridges.
        /// </summary>
        static FinalAscentGrow.AlpineEndJob AlpineWallCut(ChainInstance place, UnityEngine.Transform bot, UnityEngine.Vector3 up, FinalAscentGrow.AlpineWallLog log)
        {
            List<UnityEngine.MeshFilter> parts = AlpineChunks(bot);
            if (!AlpineHasChunks(bot, parts))
            {
                return null;
            }

            // The physics material comes from the wall object's own MeshCollider, and DropCollider
            // runs on that same object afterwards.
            UnityEngine.PhysicsMaterial physics = AlpinePhysicsOf(bot);
            FinalAscentGrow.AlpineEndJob job = new FinalAscentGrow.AlpineEndJob
            {
                Bot = bot,
                Log = log,
                Chunks = parts,
                Physics = physics
            };
            log.Dropped = DropCollider(((UnityEngine.Component)bot).gameObject);
            List<FinalAscentGrow.CutPoint> cutPoints = new List<FinalAscentGrow.CutPoint>();
            // A chunk whose mesh cannot be read, or that has no indexed vertex, is counted as
            // Unread and is otherwise left alone.
            foreach (UnityEngine.MeshFilter hole in parts)
            {
                FinalAscentGrow.GrowMesh data = FinalAscentGrow.Read(hole.sharedMesh);
                float low;
                float high;
                if (data == null || !AlpineRangeOf(data, ((UnityEngine.Component)hole).transform.localToWorldMatrix, out low, out high))
                {
                    log.Unread++;
                    continue;
                }

                // A chunk crossing 700 passes both tests, so its triangles go to both lists.
                // AlpineKeep only lifts the list for the part above the cut.
                if (low < 700f)
                {
                    AlpineKeep(data, ((UnityEngine.Component)hole).transform.localToWorldMatrix, false, UnityEngine.Vector3.zero, job.Tris);
                }

                if (high > 700f)
                {
                    AlpineKeep(data, ((UnityEngine.Component)hole).transform.localToWorldMatrix, true, up, job.Above);
                }

                // The Below and Above cases continue the loop. Only Straddle falls through to the
                // clipping below.
                switch (AlpineSideOf(low, high, 700f))
                {
                    case FinalAscentGrow.AlpineSide.Below:
                        {
                            log.Colliders += AlpineCollider(hole, physics);
                            ++log.Below;
                            continue;
                        }
                    case FinalAscentGrow.AlpineSide.Above:
                        {
                            log.Colliders += AlpineCollider(hole, physics);
                            ShiftWithColliders(((UnityEngine.Component)hole).transform, up);
                            ++log.Above;
                            continue;
                        }
                }

                // ClipChunk adds the points where it cut this chunk to cutPoints, which is shared
                // across all chunks so that ContourOf sees the whole cut line at 700.
                FinalAscentGrow.ClipResult piece = FinalAscentGrow.ClipChunk(hole, 700f, false, null, cutPoints);
                log.Colliders += AlpineCollider(hole, physics);
                // The original chunk always gets a collider. The piece made by the clip gets a
                // collider and the shift only when it exists. A null result counts as Unread, and
                // a result without a made piece is still counted as Straddle.
                if ((UnityEngine.Object)((piece != null) ? piece.Made : null) != (UnityEngine.Object)null)
                {
                    log.Colliders += AlpineCollider(piece.Made.GetComponent<UnityEngine.MeshFilter>(), physics);
                    ShiftWithColliders(piece.Made.transform, up);
                }
                else if (piece == null)
                {
                    log.Unread++;
                }

                ++log.Straddle;
            }

            // AlpineNote records the contour's line count, point count and length in the first log
            // slot, and logs an error when the contour differs from the expected single chain.
            job.Contour = FinalAscentGrow.ContourOf(cutPoints, 700f);
            AlpineNote(job.Contour, log, false);
            job.Line = job.Contour.Main;
            return job;
        }

        /// <summary>
        /// Second pass. Builds the mesh that bridges the cut at 700, using either stairs or a plain
        /// ribbon, then corrects its facing and stores the grid and style in the job. The serac,
        /// colour and ribbon salts use distinct keys. The ribbon key includes log.Side only on the
        /// ribbon path.
        /// </summary>
        static void AlpineWallWeave(ChainInstance place, FinalAscentGrow.AlpineEndJob job, FinalAscentGrow.StairPlan stairs, float mirror)
        {
            FinalAscentGrow.AlpineWallLog log = job.Log;
            FinalAscentGrow.RibbonStyle style = AlpineStyle(job.Chunks, job.Physics);
            style.SeracSeed = SaltOf(place, "serac");
            style.ColourDrift = 45f;
            style.ColourJitter = AlpineColourJitter;
            style.ColourSeed = SaltOf(place, "colour");
            List<UnityEngine.GameObject> line;
            FinalAscentGrow.RibbonGrid grid;
            List<FinalAscentGrow.CutPoint> span = job.Contour == null ? null : job.Contour.Main;
            // The stair path needs a plan and a main contour line of at least two points.
            // Otherwise it falls back to a ribbon over the whole contour, rising by place.Grow.y.
            if (stairs != null && span != null && span.Count >= 2)
            {
                style.LedgeRow = 3f;
                // Stairs get a fresh contour holding only the line from AlpineShoulderLast, at the
                // same plane height as the cut contour.
                FinalAscentGrow.Contour contour = new FinalAscentGrow.Contour
                {
                    Plane = job.Contour.Plane
                };
                contour.Lines.Add(AlpineShoulderLast(span, mirror));
                line = FinalAscentGrow.Stairs(contour, stairs, job.Bot, style, SaltOf(place, "ribbon"), out grid, out log.Ribbon, out log.Triangles);
                job.Line = contour.Main;
                // job.Stairs stays null when Stairs built no grid, so later steps can tell whether
                // stairs really exist.
                job.Stairs = grid != null ? stairs : null;
            }
            else
            {
                line = FinalAscentGrow.Ribbon(job.Contour, place.Grow.y, job.Bot, style, SaltOf(place, "ribbon " + log.Side), out log.Ribbon, out log.Triangles, out grid);
            }

            AlpineFace(job.Bot, line);
            // One collider is counted for each object in the list that was generated.
            log.Colliders += line.Count;
            job.Grid = grid;
            job.Style = style;
        }

        /// <summary>
        /// Appends the world-space corners of every triangle that has at least one corner past 700
        /// on the requested side. The test is strict, so a triangle lying exactly on 700 matches
        /// neither side. Corners are added in their original order, so triangle winding is kept.
        /// lift is added to every corner.
        /// </summary>
        static void AlpineKeep(FinalAscentGrow.GrowMesh data, UnityEngine.Matrix4x4 toWorld, bool above, UnityEngine.Vector3 lift, List<UnityEngine.Vector3> into)
        {
            foreach (int[] submesh in data.Sub)
            {
                for (int corner = 0; corner + 2 < submesh.Length; corner += 3)
                {
                    UnityEngine.Vector3 a = toWorld.MultiplyPoint3x4(data.V[submesh[corner]]);
                    UnityEngine.Vector3 b = toWorld.MultiplyPoint3x4(data.V[submesh[corner + 1]]);
                    UnityEngine.Vector3 c = toWorld.MultiplyPoint3x4(data.V[submesh[corner + 2]]);
                    bool any = above ? UnityEngine.Mathf.Max(a.y, UnityEngine.Mathf.Max(b.y, c.y)) > 700f : UnityEngine.Mathf.Min(a.y, UnityEngine.Mathf.Min(b.y, c.y)) < 700f;
                    if (any)
                    {
                        into.Add(a + lift);
                        into.Add(b + lift);
                        into.Add(c + lift);
                    }
                }
            }
        }

        /// <summary>
        /// Band version of the wall pass. Chunks are sorted against AlpineBandLow and
        /// AlpineBandHigh, and the geometry inside the band is removed. Whatever lies above the
        /// band is moved by shift. The cut lines at both band edges are then joined by a zipper
        /// mesh.
        /// </summary>
        static void AlpineWallLow(ChainInstance place, UnityEngine.Transform bot, UnityEngine.Vector3 shift, FinalAscentGrow.AlpineWallLog log)
        {
            List<UnityEngine.MeshFilter> parts = AlpineChunks(bot);
            if (!AlpineHasChunks(bot, parts))
            {
                return;
            }

            UnityEngine.PhysicsMaterial physics = AlpinePhysicsOf(bot);
            log.Dropped = DropCollider(((UnityEngine.Component)bot).gameObject);
            List<FinalAscentGrow.CutPoint> cutsLow = new List<FinalAscentGrow.CutPoint>();
            List<FinalAscentGrow.CutPoint> cutsHigh = new List<FinalAscentGrow.CutPoint>();
            foreach (UnityEngine.MeshFilter t in parts)
            {
                FinalAscentGrow.GrowMesh data = FinalAscentGrow.Read(t.sharedMesh);
                float low;
                float high;
                if (data == null || !AlpineRangeOf(data, ((UnityEngine.Component)t).transform.localToWorldMatrix, out low, out high))
                {
                    log.Unread++;
                    continue;
                }

                // Each named case continues the loop, so only AlpineBand.Both reaches the
                // two-stage clip after the switch.
                switch (AlpineBandOf(low, high, AlpineBandLow, AlpineBandHigh))
                {
                    case FinalAscentGrow.AlpineBand.Below:
                        {
                            log.Colliders += AlpineCollider(t, physics);
                            ++log.Below;
                            continue;
                        }
                    case FinalAscentGrow.AlpineBand.Above:
                        {
                            log.Colliders += AlpineCollider(t, physics);
                            ShiftWithColliders(((UnityEngine.Component)t).transform, shift);
                            ++log.Above;
                            continue;
                        }
                    case FinalAscentGrow.AlpineBand.Inside:
                        {
                            Deactivate(((UnityEngine.Component)t).gameObject);
                            ++log.Inside;
                            continue;
                        }
                    // Clipped at the low edge only, and the piece that ClipChunk makes is
                    // deactivated through AlpineDrop. The cut points go to cutsLow.
                    case FinalAscentGrow.AlpineBand.StraddleLow:
                        {
                            AlpineDrop(FinalAscentGrow.ClipChunk(t, AlpineBandLow, false, null, cutsLow), log);
                            log.Colliders += AlpineCollider(t, physics);
                            ++log.Straddle;
                            continue;
                        }
                    // Clipped at the high edge with bot passed to ClipChunk. The made piece is
                    // deactivated, and the remaining chunk is moved up by shift.
                    case FinalAscentGrow.AlpineBand.StraddleHigh:
                        {
                            AlpineDrop(FinalAscentGrow.ClipChunk(t, AlpineBandHigh, true, bot, cutsHigh), log);
                            log.Colliders += AlpineCollider(t, physics);
                            ShiftWithColliders(((UnityEngine.Component)t).transform, shift);
                            ++log.Straddle;
                            continue;
                        }
                }

                // The Both case works in two stages. The chunk is first clipped at the low edge,
                // and the piece made there is clipped again at the high edge. The second made
                // piece is dropped and the shoulder is moved. If the first clip makes nothing, the
                // chunk counts as Unread, but it is still counted as Straddle.
                FinalAscentGrow.ClipResult first = FinalAscentGrow.ClipChunk(t, AlpineBandLow, false, null, cutsLow);
                log.Colliders += AlpineCollider(t, physics);
                UnityEngine.MeshFilter shoulder = (UnityEngine.Object)((first != null) ? first.Made : null) != (UnityEngine.Object)null ? first.Made.GetComponent<UnityEngine.MeshFilter>() : null;
                if ((UnityEngine.Object)shoulder != (UnityEngine.Object)null)
                {
                    AlpineDrop(FinalAscentGrow.ClipChunk(shoulder, AlpineBandHigh, true, bot, cutsHigh), log);
                    log.Colliders += AlpineCollider(shoulder, physics);
                    ShiftWithColliders(((UnityEngine.Component)shoulder).transform, shift);
                }
                else
                {
                    log.Unread++;
                }

                ++log.Straddle;
            }

            FinalAscentGrow.Contour contourLow = FinalAscentGrow.ContourOf(cutsLow, AlpineBandLow);
            FinalAscentGrow.Contour contourHigh = FinalAscentGrow.ContourOf(cutsHigh, AlpineBandHigh);
            AlpineNote(contourLow, log, false);
            AlpineNote(contourHigh, log, true);
            // The zipper joins the contour at the low edge to the contour at the high edge offset
            // by shift. It uses a style taken from these chunks and the key "0".
            UnityEngine.GameObject zipper = FinalAscentGrow.Zipper(contourLow, contourHigh, shift, bot, AlpineStyle(parts, physics), "0");
            if ((UnityEngine.Object)zipper != (UnityEngine.Object)null)
            {
                AlpineFace(bot, new List<UnityEngine.GameObject> { zipper });
                UnityEngine.Mesh mesh = zipper.GetComponent<UnityEngine.MeshFilter>()?.sharedMesh;
                if ((UnityEngine.Object)mesh != (UnityEngine.Object)null)
                {
                    // triangles holds three indices per triangle, so dividing its length by 3
                    // gives the triangle count. Only the zipper's mesh is counted here.
                    log.Triangles = mesh.triangles.Length / 3;
                    log.Ribbon = Print(log.Triangles, mesh.vertexCount, mesh.bounds.center, mesh.bounds.size);
                }

                ++log.Colliders;
            }
        }

        /// <summary>
        /// Squashes one spawner into the band coordinates. The rectangle is measured along world Y
        /// as area.y times |up.y|, so a tilted spawner counts only its vertical share. The anchor
        /// is moved by the centre shift, then remapped through AlpineSquash, and its area height is
        /// scaled by share. The spawn count is reduced to keep unless keepCount is set.
        /// </summary>
        static void AlpineSquashSpawner(ChainInstance place, PropSpawner spawner, bool keepCount)
        {
            UnityEngine.Transform anchor = ((UnityEngine.Component)spawner).transform;
            float shift;
            float share;
            int keep;
            AlpineSquashRectOf(anchor.position.y, spawner.area.y * UnityEngine.Mathf.Abs(anchor.up.y), spawner.nrOfSpawns, out shift, out share, out keep);
            Move(place, anchor, new UnityEngine.Vector3(0f, shift, 0f), false);
            Remap(anchor, new Func<float, float>(AlpineSquash));
            spawner.area = new UnityEngine.Vector2(spawner.area.x, spawner.area.y * share);
            if (!keepCount)
            {
                SetCount(spawner, keep);
            }
        }

        /// <summary>
        /// A null clip result counts as Unread. A made piece is deactivated instead of destroyed.
        /// </summary>
        static void AlpineDrop(FinalAscentGrow.ClipResult clip, FinalAscentGrow.AlpineWallLog log)
        {
            if (clip == null)
            {
                log.Unread++;
                return;
            }

            if ((UnityEngine.Object)clip.Made != (UnityEngine.Object)null)
            {
                Deactivate(clip.Made);
            }
        }

        /// <summary>
        /// second selects the log slot: false for the cut or low contour, true for the high one. An
        /// error is logged unless the contour has exactly one line and its main length is within 15
        /// units of AlpineContourLength. A null Main records 0 points.
        /// </summary>
        static void AlpineNote(FinalAscentGrow.Contour contour, FinalAscentGrow.AlpineWallLog log, bool second)
        {
            int lines = contour.Lines.Count;
            int points = contour.Main?.Count ?? 0;
            float length = LengthOf(contour.Main);
            uint print = PrintOf(contour);
            if (second)
            {
                log.Lines2 = lines;
                log.Points2 = points;
                log.Length2 = length;
                log.Contour2 = print;
            }
            else
            {
                log.Lines = lines;
                log.Points = points;
                log.Length = length;
                log.Contour = print;
            }

            if (lines != 1 || UnityEngine.Mathf.Abs(length - AlpineContourLength) > 15f)
            {
                Plugin.Log.LogError(string.Format("{0} Grow Alpine: wall {1} contour at {2} has {3} lines, main ", Tag, log.Side, contour.Plane.ToString("0.###", CultureInfo.InvariantCulture), lines) + string.Format("{0} u (plan: one chain of ~{1} u).", length.ToString("0.0", CultureInfo.InvariantCulture), AlpineContourLength));
            }
        }

        /// <summary>
        /// Only direct children that have a MeshFilter with a mesh are collected, in child order.
        /// Deeper descendants are not searched.
        /// </summary>
        static List<UnityEngine.MeshFilter> AlpineChunks(UnityEngine.Transform bot)
        {
            List<UnityEngine.MeshFilter> chunks = new List<UnityEngine.MeshFilter>();
            for (int child = 0; child < bot.childCount; child++)
            {
                UnityEngine.MeshFilter filter = bot.GetChild(child).GetComponent<UnityEngine.MeshFilter>();
                if ((UnityEngine.Object)filter != (UnityEngine.Object)null && (UnityEngine.Object)filter.sharedMesh != (UnityEngine.Object)null)
                {
                    chunks.Add(filter);
                }
            }

            return chunks;
        }

        /// <summary>
        /// With no chunks, the error is logged and callers return at once, leaving the wall
        /// unchanged.
        /// </summary>
        static bool AlpineHasChunks(UnityEngine.Transform bot, List<UnityEngine.MeshFilter> chunks)
        {
            if (chunks.Count > 0)
            {
                return true;
            }

            Plugin.Log.LogError(Tag + " Grow Alpine: '" + bot.name + "' has no wall chunks - left unscaled.");
            return false;
        }

        static UnityEngine.PhysicsMaterial AlpinePhysicsOf(UnityEngine.Transform bot)
        {
            UnityEngine.MeshCollider collider = bot.GetComponent<UnityEngine.MeshCollider>();
            return (UnityEngine.Object)collider != (UnityEngine.Object)null ? collider.sharedMaterial : null;
        }

        /// <summary>
        /// Returns 1 when ColliderFor produced a collider and 0 otherwise, which lets callers add
        /// the result straight into log.Colliders. A missing filter or mesh gives 0 without calling
        /// ColliderFor.
        /// </summary>
        static int AlpineCollider(UnityEngine.MeshFilter piece, UnityEngine.PhysicsMaterial physics)
        {
            if ((UnityEngine.Object)piece == (UnityEngine.Object)null || (UnityEngine.Object)piece.sharedMesh == (UnityEngine.Object)null)
            {
                return 0;
            }

            UnityEngine.MeshRenderer renderer = piece.GetComponent<UnityEngine.MeshRenderer>();
            return ColliderFor(piece.transform, piece.sharedMesh, (UnityEngine.Object)renderer != (UnityEngine.Object)null ? renderer.sharedMaterials : null, physics) != null ? 1 : 0;
        }

        /// <summary>
        /// Takes the materials and shadow settings from the first chunk whose renderer has at least
        /// one material. If none has any, the fields set by AlpineStyleCore are left as they are.
        /// </summary>
        static FinalAscentGrow.RibbonStyle AlpineStyle(List<UnityEngine.MeshFilter> chunks, UnityEngine.PhysicsMaterial physics)
        {
            FinalAscentGrow.RibbonStyle style = AlpineStyleCore();
            style.Physics = physics;
            foreach (UnityEngine.MeshFilter chunk in chunks)
            {
                UnityEngine.MeshRenderer renderer = chunk.GetComponent<UnityEngine.MeshRenderer>();
                if ((UnityEngine.Object)renderer != (UnityEngine.Object)null && renderer.sharedMaterials.Length != 0)
                {
                    style.Materials = renderer.sharedMaterials;
                    style.Shadows = renderer.shadowCastingMode;
                    style.ReceiveShadows = renderer.receiveShadows;
                    break;
                }
            }

            return style;
        }

        /// <summary>
        /// Fixed shape parameters shared by every alpine ribbon. Callers fill in materials,
        /// physics, seeds and colour settings afterwards.
        /// </summary>
        internal static FinalAscentGrow.RibbonStyle AlpineStyleCore()
        {
            return new FinalAscentGrow.RibbonStyle
            {
                Row = 8f,
                Amplitude = 4.5f,
                Wave = 7f,
                WaveRise = 36f,
                Octave = 0.4f,
                Drift = 5f,
                DriftWave = 50f,
                DriftRise = 90f,
                Serac = 7f,
                SeracRise = 32f,
                SeracTop = 12f
            };
        }

        /// <summary>
        /// Majority vote over triangles. Each triangle's winding normal, the cross product of its
        /// two edges, is compared with the sum of its three vertex normals. The mesh is inside-out
        /// only when more triangles disagree than agree, so a tie returns false. Missing normals,
        /// or normals whose count differs from the vertices, end the loop at once and give false.
        /// </summary>
        internal static bool AlpineInsideOut(UnityEngine.Vector3[] v, UnityEngine.Vector3[] n, int[] tris)
        {
            int vote = 0;
            for (int corner = 0; n != null && n.Length == v.Length && corner + 2 < tris.Length; corner += 3)
            {
                float facing = UnityEngine.Vector3.Dot(UnityEngine.Vector3.Cross(v[tris[corner + 1]] - v[tris[corner]], v[tris[corner + 2]] - v[tris[corner]]), n[tris[corner]] + n[tris[corner + 1]] + n[tris[corner + 2]]);
                vote += facing > 0f ? 1 : facing < 0f ? -1 : 0;
            }

            return vote < 0;
        }

        static void AlpineFace(UnityEngine.Transform parent, List<UnityEngine.GameObject> pieces)
        {
            if ((UnityEngine.Object)parent == (UnityEngine.Object)null || pieces == null)
            {
                return;
            }

            foreach (UnityEngine.GameObject piece in pieces)
            {
                UnityEngine.MeshFilter filter = (UnityEngine.Object)piece != (UnityEngine.Object)null ? piece.GetComponent<UnityEngine.MeshFilter>() : null;
                UnityEngine.Mesh mesh = (UnityEngine.Object)filter != (UnityEngine.Object)null ? filter.sharedMesh : null;
                // Pieces that are null, have no mesh, or already face the right way are skipped.
                if ((UnityEngine.Object)mesh == (UnityEngine.Object)null || !AlpineInsideOut(mesh.vertices, mesh.normals, mesh.triangles))
                {
                    continue;
                }

                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    int[] tris = mesh.GetTriangles(submesh);
                    for (int corner = 0; corner + 2 < tris.Length; corner += 3)
                    {
                        // Swapping the second and third corners reverses the winding of the
                        // triangle, which flips the side it faces.
                        int swap = tris[corner + 1];
                        tris[corner + 1] = tris[corner + 2];
                        tris[corner + 2] = swap;
                    }

                    // Bounds are not recalculated here, because the vertex positions do not
                    // change.
                    mesh.SetTriangles(tris, submesh, false);
                }

                // RecalculateTangents is only called when there is one UV per vertex.
                if (mesh.uv != null && mesh.uv.Length == mesh.vertexCount)
                {
                    mesh.RecalculateTangents();
                }

                Refit(piece.transform, mesh);
            }
        }

        /// <summary>
        /// Splits the "snow piles" spawner with AlpineSplitOf. A copy made with MakeTile takes the
        /// top quarter and is moved by shift, while the original shrinks to the lower three
        /// quarters. Both offsets are along the pile's own up axis, taken before either part is
        /// moved. Without the spawner nothing changes.
        /// </summary>
        static void AlpineSplitPiles(ChainInstance place, UnityEngine.Transform root, UnityEngine.Vector3 shift)
        {
            PropSpawner pile = AlpineAt(root, "snow piles")?.GetComponent<PropSpawner>();
            if ((UnityEngine.Object)pile == (UnityEngine.Object)null)
            {
                return;
            }

            float upHeight;
            float upShift;
            int upCount;
            float lowHeight;
            float lowShift;
            int lowCount;
            AlpineSplitOf(pile.area.y, pile.nrOfSpawns, out upHeight, out upShift, out upCount, out lowHeight, out lowShift, out lowCount);
            UnityEngine.Vector3 axis = ((UnityEngine.Component)pile).transform.up;
            PropSpawner top = MakeTile(place, pile, null).GetComponent<PropSpawner>();
            top.area = new UnityEngine.Vector2(top.area.x, upHeight);
            top.transform.position += axis * upShift;
            SetCount(top, upCount);
            pile.area = new UnityEngine.Vector2(pile.area.x, lowHeight);
            pile.transform.position += axis * lowShift;
            SetCount(pile, lowCount);
            Move(place, top.transform, shift, true);
        }

        /// <summary>
        /// Stretches each named quad found under segment by dH through AlpineQuadOf and returns how
        /// many were found. Names not found are skipped.
        /// </summary>
        static int AlpineGrowQuads(UnityEngine.Transform segment, float dH, float run)
        {
            int count = 0;
            string[] array = FinalAscentGrow.AlpineQuads;
            foreach (string quad in array)
            {
                UnityEngine.Transform instance = AlpineAt(segment, quad);
                if (!((UnityEngine.Object)instance == (UnityEngine.Object)null))
                {
                    float scale;
                    float centre;
                    AlpineQuadOf(instance.localScale.y, instance.position.y, dH, out scale, out centre);
                    instance.localScale = new UnityEngine.Vector3(instance.localScale.x, scale, instance.localScale.z);
                    instance.position = new UnityEngine.Vector3(instance.position.x, centre, instance.position.z);
                    // With a run, the quad is moved along world Z. If the quad's right axis points
                    // mostly along Z, it is also widened. widen is a world length, so it is
                    // divided by the world size of one local X unit, lossyScale.x / localScale.x.
                    // The sign of localScale.x is kept so that a mirrored quad stays mirrored.
                    if (run > 0f)
                    {
                        float widen;
                        instance.position += AlpineQuadRunOf(instance.right, run, out widen);
                        float weave = instance.localScale.x != 0f ? UnityEngine.Mathf.Abs(instance.lossyScale.x / instance.localScale.x) : 0f;
                        if (widen > 0f && weave > 0f)
                        {
                            instance.localScale = new UnityEngine.Vector3(instance.localScale.x + UnityEngine.Mathf.Sign(instance.localScale.x) * widen / weave, instance.localScale.y, instance.localScale.z);
                        }
                    }

                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Follows a slash-separated path one level at a time, taking the first direct child whose
        /// plain name matches the segment exactly. The search stops with null as soon as a segment
        /// has no match.
        /// </summary>
        static UnityEngine.Transform AlpineAt(UnityEngine.Transform from, string path)
        {
            string[] parts = path.Split('/');
            foreach (string name in parts)
            {
                UnityEngine.Transform found = null;
                for (int child = 0; (UnityEngine.Object)from != (UnityEngine.Object)null && child < from.childCount; child++)
                {
                    if (string.Equals(FinalAscentNames.Plain(from.GetChild(child).name), name, StringComparison.Ordinal))
                    {
                        found = from.GetChild(child);
                        break;
                    }
                }

                from = found;
                if ((UnityEngine.Object)from == (UnityEngine.Object)null)
                {
                    return null;
                }
            }

            return from;
        }

        /// <summary>
        /// Builds the path of plain names from group down to part, excluding group itself. It
        /// returns "" when part is group, and runs up to the scene root when group is not an
        /// ancestor of part.
        /// </summary>
        static string AlpinePathBelow(UnityEngine.Transform part, UnityEngine.Transform group)
        {
            string path = "";
            for (UnityEngine.Transform step = part; (UnityEngine.Object)step != (UnityEngine.Object)null && (UnityEngine.Object)step != (UnityEngine.Object)group; step = step.parent)
            {
                string link = FinalAscentNames.Plain(step.name);
                path = path.Length > 0 ? link + "/" + path : link;
            }

            return path;
        }

        /// <summary>
        /// True when part and every ancestor below group are active themselves. The active state of
        /// group and its own parents is not checked.
        /// </summary>
        static bool AlpineLive(UnityEngine.Transform part, UnityEngine.Transform group)
        {
            for (UnityEngine.Transform step = part; (UnityEngine.Object)step != (UnityEngine.Object)null && (UnityEngine.Object)step != (UnityEngine.Object)group; step = step.parent)
            {
                if (!step.gameObject.activeSelf)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Converts a height above the cut into a stair depth. A rise that is zero, negative or NaN
        /// gives 0, since !(rise &gt; 0) catches NaN. A rise at or above the plan height gives the
        /// full Run, and anything in between is looked up through FaceZ.
        /// </summary>
        internal static float AlpineStackRun(FinalAscentGrow.StairPlan stairs, float rise)
        {
            if (stairs == null || !(rise > 0f))
            {
                return 0f;
            }

            return rise >= stairs.Height ? stairs.Run : stairs.FaceZ(rise);
        }

        /// <summary>
        /// Fixed target heights for the same slanted props. NaN means no target, and AlpineTileRise
        /// tests for it.
        /// </summary>
        internal static float AlpineAimOf(string parent, string name)
        {
            if (parent == "WallProps")
            {
                if (name == "Pine" || name == "DeadTree")
                {
                    return 645f;
                }

                if (name == "LuggageSpawner")
                {
                    return 620f;
                }

                if (name == "Bridges")
                {
                    return 592f;
                }
            }

            if (!(parent == "") || !(name == "LavaRivers"))
            {
                return Single.NaN;
            }

            return 658f;
        }

        /// <summary>
        /// A real aim overrides the spawner. Without one, a spawner whose right axis is nearly
        /// along X (|right.x| &gt;= 0.9) is measured at the bottom of its squashed thickness, and
        /// any other spawner at its anchor height.
        /// </summary>
        static float AlpineTileRise(PropSpawner spawner, float share, float aim)
        {
            if (!Single.IsNaN(aim))
            {
                return aim;
            }

            UnityEngine.Transform anchor = ((UnityEngine.Component)spawner).transform;
            float halfThick = 0.5f * spawner.area.y * share * UnityEngine.Mathf.Abs(anchor.up.y);
            return UnityEngine.Mathf.Abs(anchor.right.x) >= 0.9f ? anchor.position.y - halfThick : anchor.position.y;
        }

        /// <summary>
        /// Without stairs, this is a plain upward TileStack. With stairs, each tile with spawns is
        /// copied and moved up by its shift, then pushed along Z by the stair run at the tile's
        /// height above 700. Its area is extended by its share, its count is set and its noise is
        /// keyed by the tile index.
        /// </summary>
        static void AlpineTileStack(ChainInstance place, PropSpawner spawner, float pitch, float dH, FinalAscentGrow.StairPlan stairs, float aim)
        {
            if (stairs == null)
            {
                TileStack(place, spawner, UnityEngine.Vector3.up, pitch, dH, FinalAscentGrow.StackExtent.AreaY, 0f, 0f);
                return;
            }

            foreach (FinalAscentGrow.LineTile tile in StackPlan(pitch, dH, spawner.nrOfSpawns))
            {
                if (tile.Count > 0)
                {
                    float rise = AlpineStackRun(stairs, AlpineTileRise(spawner, tile.Share, aim) + tile.Shift - 700f);
                    PropSpawner instance = MakeTile(place, spawner, null).GetComponent<PropSpawner>();
                    Move(place, instance.transform, new UnityEngine.Vector3(0f, tile.Shift, rise), true);
                    Extend(instance, FinalAscentGrow.StackExtent.AreaY, tile.Share);
                    SetCount(instance, tile.Count);
                    Noise(instance, tile.Index, 0f, 0f);
                }
            }
        }

        /// <summary>
        /// Removes from each ledge column the quads whose centre lies on the wrong side of mirrorX.
        /// side gives the kept direction: with mirrorX 0 and side 1, a centre at x = -3 gives -3 *
        /// 1 &lt; 0 and is removed. Returns the number of quads removed and takes two faces off the
        /// count for each one.
        /// </summary>
        internal static int AlpineLedgesOwnSide(FinalAscentGrow.StairLedges ledges, float mirrorX, float side)
        {
            if (ledges == null || ledges.Grid == null || ledges.Grid.P == null)
            {
                return 0;
            }

            UnityEngine.Vector3[,] mesh = ledges.Grid.P;
            Func<int, float> centreX = (int quad) =>
            {
                // A quad id packs its column in the bits above AlpineFlankColumns and its row in
                // the low 12 bits. The centre is the mean X of its four grid corners.
                int col = quad >> FinalAscentGrow.AlpineFlankColumns; int row = quad & 4095;
                return 0.25f * ((mesh[col, row].x + mesh[col + 1, row].x) + mesh[col + 1, row + 1].x + mesh[col, row + 1].x);
            };
            int shed = 0;
            Func<int, bool> otherHalf = (int quad) => (centreX(quad) - mirrorX) * side < 0f;
            // Column 0 is never trimmed.
            for (int column = 1; column < ledges.Cells.Count; column++)
            {
                Dictionary<long, List<int>> cell = ledges.Cells[column];
                HashSet<int> rightHalf = new HashSet<int>();
                HashSet<int> keep = new HashSet<int>();
                List<long> drop = new List<long>();
                foreach (KeyValuePair<long, List<int>> pair in cell)
                {
                    foreach (int quad in pair.Value)
                    {
                        (otherHalf(quad) ? rightHalf : keep).Add(quad);
                    }

                    // rightHalf gathers removals across every key in the column. A quad listed
                    // under several keys is removed from each of them but counted once, and keys
                    // left empty are deleted after the loop.
                    pair.Value.RemoveAll(rightHalf.Contains);
                    if (pair.Value.Count == 0)
                    {
                        drop.Add(pair.Key);
                    }
                }

                foreach (long key in drop)
                {
                    cell.Remove(key);
                }

                // The column's box is rebuilt only when something was removed. It becomes the X/Z
                // bounds of the kept quads' corners, or an empty rect when no quads are kept or
                // their X range has no width.
                if (rightHalf.Count != 0)
                {
                    shed += rightHalf.Count; ledges.Faces -= 2 * rightHalf.Count;
                    float low = Single.MaxValue; float high = Single.MinValue;
                    float flat = Single.MaxValue; float flat2 = Single.MinValue;
                    foreach (int quad in keep)
                    {
                        int col = quad >> FinalAscentGrow.AlpineFlankColumns;
                        int row = quad & 4095;
                        foreach (UnityEngine.Vector3 corner in new[] { mesh[col, row], mesh[col + 1, row], mesh[col + 1, row + 1], mesh[col, row + 1] })
                        {
                            low = UnityEngine.Mathf.Min(low, corner.x); high = UnityEngine.Mathf.Max(high, corner.x);
                            flat = UnityEngine.Mathf.Min(flat, corner.z); flat2 = UnityEngine.Mathf.Max(flat2, corner.z);
                        }
                    }

                    ledges.Box[column] = high > low ? UnityEngine.Rect.MinMaxRect(low, flat, high, flat2) : new UnityEngine.Rect(0f, 0f, 0f, 0f);
                }
            }

            return shed;
        }

        /// <summary>
        /// If the quad's right axis is mostly along Z, it moves half the run along Z and is widened
        /// by the full run. Otherwise it moves the full run along Z and widen is 0. Example: right
        /// (0, 0, 1) with run 6 gives an offset of (0, 0, 3) and widen 6.
        /// </summary>
        internal static UnityEngine.Vector3 AlpineQuadRunOf(UnityEngine.Vector3 right, float run, out float widen)
        {
            bool along = UnityEngine.Mathf.Abs(right.z) > UnityEngine.Mathf.Abs(right.x);
            widen = along ? run : 0f;
            return new UnityEngine.Vector3(0f, 0f, along ? run * 0.5f : run);
        }
    }
}
