/*
 * Reshapes an alpine wall section and its props. Wall meshes are split at a fixed height or across
 * a band, the parts above are moved, and the gap is filled with ribbon, stair or zipper geometry.
 * Chunks are measured in world space by AlpineRangeOf, sorted by AlpineSideOf or AlpineBandOf, and
 * clipped through ClipChunk; the cut points gathered on the way become contours that AlpineNote
 * records and checks. AlpineWallCut must run before AlpineWallWeave, because the weave reads the
 * job's chunks, physics material and contour. Prop spawners are adjusted through lookup tables
 * keyed on parent path and name, plus helpers that squash, split or stack them, while per-wall
 * counts build up in an AlpineWallLog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Finds the world-space vertical range of only the vertices that some triangle index uses,
        /// so unreferenced vertices are ignored. The seen flags make each vertex count once even
        /// when several submeshes share it. Returns false for a null mesh or vertex array, and also
        /// when no index is found at all, since low then stays at float.MaxValue, above high.
        /// </summary>
        internal static bool AlpineRangeOf(GrowMesh mesh, Matrix4x4 toWorld, out float low, out float high)
        {
            low = float.MaxValue;
            high = float.MinValue;
            if (mesh == null || mesh.V == null) return false;
            bool[] seen = new bool[mesh.V.Length];
            foreach (int[] sub in mesh.Sub)
            {
                foreach (int index in sub)
                {
                    if (seen[index]) continue;
                    seen[index] = true;
                    float y = toWorld.MultiplyPoint3x4(mesh.V[index]).y;
                    low = Mathf.Min(low, y);
                    high = Mathf.Max(high, y);
                }
            }
            return low <= high;
        }

        /// <summary>Side of the wall's line a piece's vertical range sits on.</summary>
        internal static AlpineSide AlpineSideOf(float low, float high, float cut)
        {
            // A range that only reaches the cut from below (high == cut) counts as Below, while
            // one starting exactly at the cut straddles it. With cut 700: [650, 700] is Below,
            // [700, 720] is Straddle and [701, 720] is Above.
            if (high <= cut) return AlpineSide.Below;
            return low > cut ? AlpineSide.Above : AlpineSide.Straddle;
        }

        /// <summary>
        /// Where a piece's vertical range meets the wall's band [a, b].
        /// </summary>
        internal static AlpineBand AlpineBandOf(float low, float high, float a, float b)
        {
            // Each edge follows the same rule as AlpineSideOf. With a = 10 and b = 20: [5, 25] is
            // Both, [5, 15] is StraddleLow, [12, 25] is StraddleHigh and [12, 18] is Inside. [10,
            // 15] is StraddleLow, because low equal to a counts as crossing the low edge.
            if (high <= a) return AlpineBand.Below;
            if (low > b) return AlpineBand.Above;
            bool crossesLow = low <= a;
            bool crossesHigh = high > b;
            if (crossesLow && crossesHigh) return AlpineBand.Both;
            if (crossesLow) return AlpineBand.StraddleLow;
            return crossesHigh ? AlpineBand.StraddleHigh : AlpineBand.Inside;
        }

        /// <summary>
        /// Looks up a fixed pitch by parent path and prop name, and returns 0 for any pair that is
        /// not listed. slanted ends up true only for the four named WallProps entries and for
        /// LavaRivers with an empty parent; every other path leaves it false, including unknown
        /// WallProps names.
        /// </summary>
        internal static float AlpinePitchOf(string parent, string name, out bool slanted)
        {
            slanted = false;
            switch (parent)
            {
                case "Rocks/IceRockSpawn_L":
                case "Rocks/IceRockSpawn_R":
                    switch (name)
                    {
                        case "Big":
                            return 200f;
                        case "Spiky":
                            return 237f;
                        case "Small":
                        case "FlashPlant":
                        case "ColdMedium":
                        case "ShittyPiton":
                        case "LuggageSpawner":
                        case "NapBerry":
                        case "Geysers":
                        case "Cold":
                        case "Medium":
                            return 300f;
                        default:
                            return 0f;
                    }
                case "Rocks":
                    switch (name)
                    {
                        case "Big (1)":
                        case "Medium":
                        case "Small":
                        case "Cold":
                            return 324f;
                        case "Spiky":
                            return 237f;
                        case "Bridges":
                            return 200f;
                        default:
                            return 0f;
                    }
                case "Lights":
                    return name == "Light" ? 300f : 0f;
                case "WallProps/IcicleSpawners":
                    return name == "Icicle" || name == "Icicle (2)" ? 351f : 0f;
                case "WallProps":
                    slanted = true;
                    switch (name)
                    {
                        case "Pine":
                        case "DeadTree":
                            return 234f;
                        case "LuggageSpawner":
                            return 164f;
                        case "Bridges":
                            return 172f;
                        default:
                            slanted = false;
                            return 0f;
                    }
                case "":
                    slanted = name == "LavaRivers";
                    return slanted ? 232f : 0f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Gives a fixed count for the listed WallProps names and for LavaRivers with an empty
        /// parent, and -1 for everything else. Callers can therefore tell an explicit 0
        /// (LuggageSpawner, Bridges) apart from no entry.
        /// </summary>
        internal static int AlpineLowCountOf(string parent, string name)
        {
            if (parent == "WallProps")
            {
                switch (name)
                {
                    case "Pine":
                        return 7;
                    case "DeadTree":
                        return 3;
                    case "LuggageSpawner":
                        return 0;
                    case "Bridges":
                        return 0;
                }
            }
            return parent == "" && name == "LavaRivers" ? 1 : -1;
        }

        /// <summary>
        /// Maps a world height onto the squashed wall. Heights at or below AlpineBandLow are
        /// unchanged. Heights inside the band are compressed toward its bottom edge by 0.074592076.
        /// Heights above the band drop by a flat 198.5. For example, a point 10 units above
        /// AlpineBandLow lands about 0.75 units above it.
        /// </summary>
        internal static float AlpineSquash(float y)
        {
            if (y <= AlpineBandLow) return y;
            if (y <= AlpineBandHigh) return AlpineBandLow + (y - AlpineBandLow) * 0.074592076f;
            return y - 198.5f;
        }

        /// <summary>
        /// Squashes a vertical span by passing both of its ends through AlpineSquash. shift is how
        /// far the span's centre moves, passed through Round16. share is the new extent divided by
        /// the old one. keep scales count by share with Mathf.RoundToInt. A span wholly below the
        /// band gives share 1 and keep equal to count. A span wholly above it also keeps share 1
        /// and gets shift Round16(-198.5). A zero extent skips the division and reports share 1.
        /// </summary>
        internal static void AlpineSquashRectOf(float centre, float extent, int count, out float shift, out float share, out int keep)
        {
            float bottom = AlpineSquash(centre - extent * 0.5f);
            float top = AlpineSquash(centre + extent * 0.5f);
            shift = Round16((bottom + top) * 0.5f - centre);
            share = extent > 0f ? (top - bottom) / extent : 1f;
            keep = Mathf.RoundToInt(count * share);
        }

        internal static bool AlpineSquashFootOf(string parent, string name)
        {
            return parent == "WallProps/IcicleSpawners" && name == "Icicle (1)";
        }

        internal static bool AlpineTopOf(string parent, string name)
        {
            return parent == "Rocks" && (name == "End" || name == "End_R" || name == "End_L")
                || parent == "" && name == "LavaRivers (1)";
        }

        /// <summary>
        /// Splits an area of the given height into a top quarter and a lower three quarters, with
        /// shifts measured from the original centre. Example with height 40 and count 10: the top
        /// part is 10 high and shifted +15, so it spans 10..20 from the centre. The low part is 30
        /// high and shifted -5, so it spans -20..10. topCount is Mathf.RoundToInt(2.5) = 2 and
        /// lowCount is 8, so the two counts always add up to count.
        /// </summary>
        internal static void AlpineSplitOf(float height, int count, out float topHeight, out float topShift, out int topCount, out float lowHeight, out float lowShift, out int lowCount)
        {
            topHeight = height * 0.25f;
            topShift = height * 0.375f;
            topCount = Mathf.RoundToInt(count * 0.25f);
            lowHeight = height * 0.75f;
            lowShift = -height * 0.125f;
            lowCount = count - topCount;
        }

        /// <summary>
        /// Adds dH to the quad's Y scale and raises its centre by half of dH. When one unit of Y
        /// scale spans one world unit, the bottom edge stays in place and the top rises by dH. For
        /// example, scale 10 at centre 5 with dH 4 becomes scale 14 at centre 7, still starting at
        /// 0.
        /// </summary>
        internal static void AlpineQuadOf(float scaleY, float centreY, float dH, out float newScale, out float newCentre)
        {
            newScale = scaleY + dH;
            newCentre = centreY + dH * 0.5f;
        }

        /// <summary>
        /// Splits every wall chunk under bot at height 700 and moves everything above that line by
        /// up. Returns a job for AlpineWallWeave, or null when bot has no usable chunks. Triangles
        /// on each side of the cut are copied into job.Tris and job.Above before any chunk moves,
        /// so both lists use the original world positions; up is added to the upper copy
        /// explicitly.
        /// </summary>
        private static AlpineEndJob AlpineWallCut(ChainInstance place, Transform bot, Vector3 up, AlpineWallLog log)
        {
            List<MeshFilter> chunks = AlpineChunks(bot);
            if (!AlpineHasChunks(bot, chunks)) return null;
            PhysicsMaterial physics = AlpinePhysicsOf(bot);
            AlpineEndJob job = new AlpineEndJob { Bot = bot, Log = log, Chunks = chunks, Physics = physics };
            // The collider on bot itself is dropped first. Each kept or clipped chunk then gets
            // its own collider through AlpineCollider, whose 1 or 0 result is added into
            // log.Colliders.
            log.Dropped = DropCollider(bot.gameObject);
            List<CutPoint> cuts = new List<CutPoint>();
            foreach (MeshFilter chunk in chunks)
            {
                GrowMesh data = Read(chunk.sharedMesh);
                Matrix4x4 toWorld = chunk.transform.localToWorldMatrix;
                float low, high;
                if (data == null || !AlpineRangeOf(data, toWorld, out low, out high))
                {
                    log.Unread++;
                    continue;
                }
                // A triangle that crosses 700 passes both tests, so it is copied into both lists.
                if (low < 700f) AlpineKeep(data, toWorld, false, Vector3.zero, job.Tris);
                if (high > 700f) AlpineKeep(data, toWorld, true, up, job.Above);
                switch (AlpineSideOf(low, high, 700f))
                {
                    case AlpineSide.Below:
                        log.Colliders += AlpineCollider(chunk, physics);
                        log.Below++;
                        continue;
                    case AlpineSide.Above:
                        log.Colliders += AlpineCollider(chunk, physics);
                        ShiftWithColliders(chunk.transform, up);
                        log.Above++;
                        continue;
                }
                // A straddling chunk is cut at 700. clip.Made, when present, is the piece moved by
                // up together with its colliders, while the original chunk stays where it is. Each
                // cut adds its crossing points to cuts, which later become the contour.
                ClipResult clip = ClipChunk(chunk, 700f, false, null, cuts);
                log.Colliders += AlpineCollider(chunk, physics);
                if (clip != null && clip.Made != null)
                {
                    log.Colliders += AlpineCollider(clip.Made.GetComponent<MeshFilter>(), physics);
                    ShiftWithColliders(clip.Made.transform, up);
                }
                else if (clip == null)
                {
                    // Only a null result counts as unread. A result without Made does not, and the
                    // chunk is still counted as straddling either way.
                    log.Unread++;
                }
                log.Straddle++;
            }
            // The contour's main line becomes job.Line; AlpineWallWeave may replace it with the
            // stair shoulder.
            job.Contour = ContourOf(cuts, 700f);
            AlpineNote(job.Contour, log, false);
            job.Line = job.Contour.Main;
            return job;
        }

        /// <summary>
        /// Builds the fill between the cut wall and its lifted part. It uses stairs when a plan is
        /// given and the main contour has at least two points, and a ribbon along the contour
        /// otherwise. The style copies the chunks' materials and physics. The serac, colour and
        /// ribbon random streams are each salted separately from place, so they vary independently.
        /// The generated pieces are turned outward by AlpineFace, each counts as one collider, and
        /// the grid and style are stored on the job.
        /// </summary>
        private static void AlpineWallWeave(ChainInstance place, AlpineEndJob job, StairPlan stairs, float mirror)
        {
            AlpineWallLog log = job.Log;
            RibbonStyle style = AlpineStyle(job.Chunks, job.Physics);
            style.SeracSeed = SaltOf(place, "serac");
            style.ColourDrift = 45f;
            style.ColourJitter = AlpineColourJitter;
            style.ColourSeed = SaltOf(place, "colour");
            List<GameObject> pieces;
            RibbonGrid grid;
            List<CutPoint> main = job.Contour?.Main;
            if (stairs != null && main != null && main.Count >= 2)
            {
                style.LedgeRow = 3f;
                Contour shoulder = new Contour { Plane = job.Contour.Plane };
                // The stair contour holds only the single line that AlpineShoulderLast builds from
                // the main line and mirror, on the original contour's plane.
                shoulder.Lines.Add(AlpineShoulderLast(main, mirror));
                pieces = Stairs(shoulder, stairs, job.Bot, style, SaltOf(place, "ribbon"), out grid, out log.Ribbon, out log.Triangles);
                job.Line = shoulder.Main;
                // job.Stairs is kept only when Stairs produced a grid, so a stair build that
                // yields no grid leaves the job without a stair plan.
                job.Stairs = grid != null ? stairs : null;
            }
            else
            {
                pieces = Ribbon(job.Contour, place.Grow.y, job.Bot, style, SaltOf(place, "ribbon " + log.Side), out log.Ribbon, out log.Triangles, out grid);
            }
            AlpineFace(job.Bot, pieces);
            log.Colliders += pieces.Count;
            job.Grid = grid;
            job.Style = style;
        }

        /// <summary>
        /// Copies into the target list the world-space triangles of data that reach the chosen side
        /// of 700, three points per triangle, each offset by lift. The above case keeps triangles
        /// with any vertex over 700; the below case keeps those with any vertex under 700. A
        /// triangle whose highest or lowest vertex lies exactly on 700, with nothing beyond it,
        /// therefore goes to neither list. Trailing indices that do not make a full triangle are
        /// skipped by the i + 2 bound.
        /// </summary>
        private static void AlpineKeep(GrowMesh data, Matrix4x4 toWorld, bool above, Vector3 lift, List<Vector3> into)
        {
            foreach (int[] sub in data.Sub)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 p0 = toWorld.MultiplyPoint3x4(data.V[sub[i]]);
                    Vector3 p1 = toWorld.MultiplyPoint3x4(data.V[sub[i + 1]]);
                    Vector3 p2 = toWorld.MultiplyPoint3x4(data.V[sub[i + 2]]);
                    bool keep = above
                        ? Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y)) > 700f
                        : Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y)) < 700f;
                    if (keep)
                    {
                        into.Add(p0 + lift);
                        into.Add(p1 + lift);
                        into.Add(p2 + lift);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the band between AlpineBandLow and AlpineBandHigh from the wall under bot and
        /// moves everything above the band by shift. It then joins the two cut edges with a zipper
        /// mesh. Chunks wholly inside the band are deactivated. For chunks that cross an edge, the
        /// piece that ClipChunk returns as Made is deactivated through AlpineDrop. Cut points at
        /// each edge go into separate lists, so the low and high contours are built independently.
        /// </summary>
        private static void AlpineWallLow(ChainInstance place, Transform bot, Vector3 shift, AlpineWallLog log)
        {
            List<MeshFilter> chunks = AlpineChunks(bot);
            if (!AlpineHasChunks(bot, chunks)) return;
            PhysicsMaterial physics = AlpinePhysicsOf(bot);
            log.Dropped = DropCollider(bot.gameObject);
            List<CutPoint> lowCuts = new List<CutPoint>();
            List<CutPoint> highCuts = new List<CutPoint>();
            foreach (MeshFilter chunk in chunks)
            {
                GrowMesh data = Read(chunk.sharedMesh);
                float low, high;
                if (data == null || !AlpineRangeOf(data, chunk.transform.localToWorldMatrix, out low, out high))
                {
                    log.Unread++;
                    continue;
                }
                switch (AlpineBandOf(low, high, AlpineBandLow, AlpineBandHigh))
                {
                    case AlpineBand.Below:
                        log.Colliders += AlpineCollider(chunk, physics);
                        log.Below++;
                        continue;
                    case AlpineBand.Above:
                        log.Colliders += AlpineCollider(chunk, physics);
                        ShiftWithColliders(chunk.transform, shift);
                        log.Above++;
                        continue;
                    case AlpineBand.Inside:
                        Deactivate(chunk.gameObject);
                        log.Inside++;
                        continue;
                    case AlpineBand.StraddleLow:
                        AlpineDrop(ClipChunk(chunk, AlpineBandLow, false, null, lowCuts), log);
                        log.Colliders += AlpineCollider(chunk, physics);
                        log.Straddle++;
                        continue;
                    case AlpineBand.StraddleHigh:
                        AlpineDrop(ClipChunk(chunk, AlpineBandHigh, true, bot, highCuts), log);
                        log.Colliders += AlpineCollider(chunk, physics);
                        ShiftWithColliders(chunk.transform, shift);
                        log.Straddle++;
                        continue;
                }
                // The only case left here is Both. The chunk is cut at the low edge first, and the
                // piece above that cut is then cut again at the high edge: its Made part is
                // dropped and the rest is shifted. If the first clip yields no upper piece, the
                // chunk counts as unread.
                ClipResult clip = ClipChunk(chunk, AlpineBandLow, false, null, lowCuts);
                log.Colliders += AlpineCollider(chunk, physics);
                MeshFilter upper = clip != null && clip.Made != null ? clip.Made.GetComponent<MeshFilter>() : null;
                if (upper != null)
                {
                    AlpineDrop(ClipChunk(upper, AlpineBandHigh, true, bot, highCuts), log);
                    log.Colliders += AlpineCollider(upper, physics);
                    ShiftWithColliders(upper.transform, shift);
                }
                else
                {
                    log.Unread++;
                }
                log.Straddle++;
            }
            Contour lowLine = ContourOf(lowCuts, AlpineBandLow);
            Contour highLine = ContourOf(highCuts, AlpineBandHigh);
            AlpineNote(lowLine, log, false);
            AlpineNote(highLine, log, true);
            // Zipper joins the low and high contours using the same shift that was applied to the
            // upper chunks. When it returns an object, that object is faced outward, and its
            // triangle count and mesh print replace the log's ribbon fields.
            GameObject zip = Zipper(lowLine, highLine, shift, bot, AlpineStyle(chunks, physics), "0");
            if (zip != null)
            {
                AlpineFace(bot, new List<GameObject> { zip });
                Mesh mesh = zip.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh != null)
                {
                    log.Triangles = mesh.triangles.Length / 3;
                    log.Ribbon = Print(new object[] { log.Triangles, mesh.vertexCount, mesh.bounds.center, mesh.bounds.size });
                }
                log.Colliders++;
            }
        }

        /// <summary>
        /// Fits a prop spawner to the squashed wall. Its vertical extent is the area height times
        /// |up.y|. The spawner is moved by the shift from AlpineSquashRectOf, its transform is
        /// remapped through AlpineSquash, and its area height is scaled by share. The spawn count
        /// shrinks with the area unless keepCount is set. A spawner lying flat (up.y of 0) has zero
        /// extent and therefore keeps share 1.
        /// </summary>
        private static void AlpineSquashSpawner(ChainInstance place, PropSpawner spawner, bool keepCount)
        {
            Transform t = spawner.transform;
            float shift, share;
            int keep;
            AlpineSquashRectOf(t.position.y, spawner.area.y * Mathf.Abs(t.up.y), spawner.nrOfSpawns, out shift, out share, out keep);
            Move(place, t, new Vector3(0f, shift, 0f), false);
            Remap(t, AlpineSquash);
            spawner.area = new Vector2(spawner.area.x, spawner.area.y * share);
            if (!keepCount) SetCount(spawner, keep);
        }

        /// <summary>
        /// Deactivates the piece a clip split off; a null clip is counted as unread instead.
        /// </summary>
        private static void AlpineDrop(ClipResult clip, AlpineWallLog log)
        {
            if (clip == null)
            {
                log.Unread++;
                return;
            }
            if (clip.Made != null) Deactivate(clip.Made);
        }

        /// <summary>
        /// Records a contour's line count, main point count, main length and print. They go into
        /// the first set of log fields, or into the second set when second is true. An error is
        /// logged when there is not exactly one line, or when the main length is more than 15 units
        /// from AlpineContourLength; the values are recorded in either case.
        /// </summary>
        private static void AlpineNote(Contour contour, AlpineWallLog log, bool second)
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
            if (lines != 1 || Mathf.Abs(length - AlpineContourLength) > 15f)
            {
                Plugin.Log.LogError(
                    $"{Tag} Grow Alpine: wall {log.Side} contour at {contour.Plane.ToString("0.###", CultureInfo.InvariantCulture)} has {lines} lines, main "
                    + $"{length.ToString("0.0", CultureInfo.InvariantCulture)} u (plan: one chain of ~{AlpineContourLength} u).");
            }
        }

        /// <summary>
        /// Collects only the direct children of bot that carry a MeshFilter with a mesh; deeper
        /// descendants are not searched.
        /// </summary>
        private static List<MeshFilter> AlpineChunks(Transform bot)
        {
            List<MeshFilter> chunks = new List<MeshFilter>();
            for (int i = 0; i < bot.childCount; i++)
            {
                MeshFilter filter = bot.GetChild(i).GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) chunks.Add(filter);
            }
            return chunks;
        }

        private static bool AlpineHasChunks(Transform bot, List<MeshFilter> chunks)
        {
            if (chunks.Count > 0) return true;
            Plugin.Log.LogError(Tag + " Grow Alpine: '" + bot.name + "' has no wall chunks - left unscaled.");
            return false;
        }

        /// <summary>
        /// The wall's physics material comes from a MeshCollider on bot itself. Callers read it
        /// before they call DropCollider on bot.
        /// </summary>
        private static PhysicsMaterial AlpinePhysicsOf(Transform bot)
        {
            MeshCollider collider = bot.GetComponent<MeshCollider>();
            return collider != null ? collider.sharedMaterial : null;
        }

        /// <summary>
        /// Returns 1 when ColliderFor produces a collider for the piece and 0 otherwise, so callers
        /// can add the result straight into log.Colliders.
        /// </summary>
        private static int AlpineCollider(MeshFilter piece, PhysicsMaterial physics)
        {
            if (piece == null || piece.sharedMesh == null) return 0;
            MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
            return ColliderFor(piece.transform, piece.sharedMesh, renderer != null ? renderer.sharedMaterials : null, physics) != null ? 1 : 0;
        }

        /// <summary>
        /// The first chunk whose renderer has materials supplies the materials and shadow settings.
        /// If no chunk has any, the style keeps only the core values and physics.
        /// </summary>
        private static RibbonStyle AlpineStyle(List<MeshFilter> chunks, PhysicsMaterial physics)
        {
            RibbonStyle style = AlpineStyleCore();
            style.Physics = physics;
            foreach (MeshFilter chunk in chunks)
            {
                MeshRenderer renderer = chunk.GetComponent<MeshRenderer>();
                if (renderer != null && renderer.sharedMaterials.Length != 0)
                {
                    style.Materials = renderer.sharedMaterials;
                    style.Shadows = renderer.shadowCastingMode;
                    style.ReceiveShadows = renderer.receiveShadows;
                    break;
                }
            }
            return style;
        }

        internal static RibbonStyle AlpineStyleCore()
        {
            return new RibbonStyle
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
                SeracTop = 12f,
            };
        }

        /// <summary>
        /// Decides whether a mesh faces inward by letting each triangle vote. A triangle scores +1
        /// or -1 by the sign of the dot product between its winding normal (the cross product of
        /// two edges) and the sum of its vertex normals; a zero dot product scores nothing. The
        /// mesh counts as inside-out only on a net negative vote, so a tie stays as it is. Missing
        /// normals, or a normal count that differs from the vertex count, stop the loop at once and
        /// give false.
        /// </summary>
        internal static bool AlpineInsideOut(Vector3[] v, Vector3[] n, int[] tris)
        {
            int vote = 0;
            for (int i = 0; n != null && n.Length == v.Length && i + 2 < tris.Length; i += 3)
            {
                float facing = Vector3.Dot(
                    Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]),
                    n[tris[i]] + n[tris[i + 1]] + n[tris[i + 2]]);
                vote += facing > 0f ? 1 : facing < 0f ? -1 : 0;
            }
            return vote < 0;
        }

        private static void AlpineFace(Transform parent, List<GameObject> pieces)
        {
            if (parent == null || pieces == null) return;
            foreach (GameObject piece in pieces)
            {
                MeshFilter filter = piece != null ? piece.GetComponent<MeshFilter>() : null;
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || !AlpineInsideOut(mesh.vertices, mesh.normals, mesh.triangles)) continue;
                // Every triangle is reversed by swapping its second and third indices, so (0, 1,
                // 2) becomes (0, 2, 1). Normals are left unchanged, so after the swap the winding
                // and the normals agree. SetTriangles runs with calculateBounds false because only
                // the index order changes.
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int swap = tris[i + 1];
                        tris[i + 1] = tris[i + 2];
                        tris[i + 2] = swap;
                    }
                    mesh.SetTriangles(tris, sub, false);
                }
                // Tangents are rebuilt only when there is one UV per vertex, which
                // RecalculateTangents needs. Refit then runs for every flipped piece.
                if (mesh.uv != null && mesh.uv.Length == mesh.vertexCount) mesh.RecalculateTangents();
                Refit(piece.transform, mesh);
            }
        }

        /// <summary>
        /// Splits the group's "snow piles" spawner in two. A new tile covers the top quarter of its
        /// area and is then moved by shift, while the original shrinks to the lower three quarters.
        /// The copy is made before the original is resized or moved, and both are offset along the
        /// spawner's own up axis using the shifts from AlpineSplitOf. Their spawn counts add up to
        /// the original count.
        /// </summary>
        private static void AlpineSplitPiles(ChainInstance place, Transform root, Vector3 shift)
        {
            PropSpawner piles = AlpineAt(root, "snow piles")?.GetComponent<PropSpawner>();
            if (piles == null) return;
            float topHeight, topShift, lowHeight, lowShift;
            int topCount, lowCount;
            AlpineSplitOf(piles.area.y, piles.nrOfSpawns, out topHeight, out topShift, out topCount, out lowHeight, out lowShift, out lowCount);
            Vector3 up = piles.transform.up;
            PropSpawner top = MakeTile(place, piles, null).GetComponent<PropSpawner>();
            top.area = new Vector2(top.area.x, topHeight);
            top.transform.position += up * topShift;
            SetCount(top, topCount);
            piles.area = new Vector2(piles.area.x, lowHeight);
            piles.transform.position += up * lowShift;
            SetCount(piles, lowCount);
            Move(place, top.transform, shift, true);
        }

        /// <summary>
        /// Grows each quad listed in AlpineQuads that exists under segment by dH in height, keeping
        /// its bottom fixed as in AlpineQuadOf, and returns how many quads were found. With a
        /// positive run, AlpineQuadRunOf also pushes the quad along Z. When it asks for widening,
        /// the world width becomes local X scale by dividing by the parent's X scale, taken as
        /// lossyScale.x over localScale.x, and the scale keeps its sign. Example: run 4, a quad
        /// whose right axis lies along Z and a parent scale of 2 give a move of 2 along Z and a
        /// local X scale 2 larger.
        /// </summary>
        private static int AlpineGrowQuads(Transform segment, float dH, float run)
        {
            int grown = 0;
            foreach (string path in AlpineQuads)
            {
                Transform quad = AlpineAt(segment, path);
                if (quad == null) continue;
                float scaleY, centreY;
                AlpineQuadOf(quad.localScale.y, quad.position.y, dH, out scaleY, out centreY);
                quad.localScale = new Vector3(quad.localScale.x, scaleY, quad.localScale.z);
                quad.position = new Vector3(quad.position.x, centreY, quad.position.z);
                if (run > 0f)
                {
                    float widen;
                    quad.position += AlpineQuadRunOf(quad.right, run, out widen);
                    // A zero local X scale gives parentScale 0, which skips the widening instead
                    // of dividing by zero.
                    float parentScale = quad.localScale.x != 0f ? Mathf.Abs(quad.lossyScale.x / quad.localScale.x) : 0f;
                    if (widen > 0f && parentScale > 0f)
                    {
                        quad.localScale = new Vector3(quad.localScale.x + Mathf.Sign(quad.localScale.x) * widen / parentScale, quad.localScale.y, quad.localScale.z);
                    }
                }
                grown++;
            }
            return grown;
        }

        /// <summary>
        /// Walks a slash-separated path one child level per step, comparing each child's name after
        /// FinalAscentNames.Plain. The first match at each level is taken, and any step with no
        /// match gives null.
        /// </summary>
        private static Transform AlpineAt(Transform from, string path)
        {
            foreach (string step in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; from != null && i < from.childCount; i++)
                {
                    if (FinalAscentNames.Plain(from.GetChild(i).name) == step)
                    {
                        next = from.GetChild(i);
                        break;
                    }
                }
                from = next;
                if (from == null) return null;
            }
            return from;
        }

        /// <summary>
        /// Builds the slash-separated path of plain names from just below group down to part, in
        /// the form AlpineAt reads. It is empty when part is group. If group is not an ancestor of
        /// part, the path runs all the way up to the topmost transform.
        /// </summary>
        private static string AlpinePathBelow(Transform part, Transform group)
        {
            string path = "";
            for (Transform t = part; t != null && t != group; t = t.parent)
            {
                string name = FinalAscentNames.Plain(t.name);
                path = path.Length > 0 ? name + "/" + path : name;
            }
            return path;
        }

        /// <summary>
        /// True when part and every ancestor below group are active by their own flag; group and
        /// anything above it are not checked.
        /// </summary>
        private static bool AlpineLive(Transform part, Transform group)
        {
            for (Transform t = part; t != null && t != group; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a height above the stair base into a horizontal run. It is zero when there is no
        /// plan or the rise is not positive; NaN is included, because the comparison is negated. It
        /// is the full stairs.Run once the rise reaches stairs.Height, and stairs.FaceZ(rise) in
        /// between.
        /// </summary>
        internal static float AlpineStackRun(StairPlan stairs, float rise)
        {
            if (stairs == null || !(rise > 0f)) return 0f;
            return rise >= stairs.Height ? stairs.Run : stairs.FaceZ(rise);
        }

        /// <summary>
        /// Gives a fixed target height for the same props that AlpineLowCountOf lists, and NaN for
        /// all others. AlpineTileRise treats NaN as having no target.
        /// </summary>
        internal static float AlpineAimOf(string parent, string name)
        {
            if (parent == "WallProps")
            {
                switch (name)
                {
                    case "Pine":
                    case "DeadTree":
                        return 645f;
                    case "LuggageSpawner":
                        return 620f;
                    case "Bridges":
                        return 592f;
                }
            }
            return parent == "" && name == "LavaRivers" ? 658f : float.NaN;
        }

        /// <summary>
        /// Returns the height a stacked tile is measured from. That is the fixed aim when there is
        /// one. Otherwise it is the spawner's bottom edge when its right axis lies nearly along
        /// world X (|right.x| of at least 0.9), and its centre when it does not. The half height is
        /// the area height scaled by the tile's share and by |up.y|.
        /// </summary>
        private static float AlpineTileRise(PropSpawner spawner, float share, float aim)
        {
            if (!float.IsNaN(aim)) return aim;
            Transform t = spawner.transform;
            float half = 0.5f * spawner.area.y * share * Mathf.Abs(t.up.y);
            return Mathf.Abs(t.right.x) >= 0.9f ? t.position.y - half : t.position.y;
        }

        /// <summary>
        /// Without stairs, the stack is handed to TileStack straight up. With stairs, each planned
        /// tile with a positive count becomes a copy that moves up by its shift and along Z by the
        /// stair run at its rise above 700, so higher tiles follow the stair face. Each copy's area
        /// and count are then set, and it gets noise by tile index.
        /// </summary>
        private static void AlpineTileStack(ChainInstance place, PropSpawner spawner, float pitch, float dH, StairPlan stairs, float aim)
        {
            if (stairs == null)
            {
                TileStack(place, spawner, Vector3.up, pitch, dH, StackExtent.AreaY, 0f, 0f);
                return;
            }
            foreach (LineTile tile in StackPlan(pitch, dH, spawner.nrOfSpawns))
            {
                if (tile.Count <= 0) continue;
                float run = AlpineStackRun(stairs, AlpineTileRise(spawner, tile.Share, aim) + tile.Shift - 700f);
                PropSpawner copy = MakeTile(place, spawner, null).GetComponent<PropSpawner>();
                Move(place, copy.transform, new Vector3(0f, tile.Shift, run), true);
                Extend(copy, StackExtent.AreaY, tile.Share);
                SetCount(copy, tile.Count);
                Noise(copy, tile.Index, 0f, 0f);
            }
        }

        /// <summary>
        /// In every ledge row after the first, removes the quads whose centre lies on the other
        /// side of mirrorX from the sign of side, and returns how many were removed. A quad id
        /// keeps the first grid index above its low 12 bits and the second index in them, so id
        /// 8197 is p[2, 5]. With side 1 and mirrorX 0, a quad centred at x = -3 is removed and one
        /// centred at x = 0 stays. Emptied cells are deleted after the loop, because the dictionary
        /// cannot change while it is being enumerated.
        /// </summary>
        internal static int AlpineLedgesOwnSide(StairLedges ledges, float mirrorX, float side)
        {
            if (ledges?.Grid?.P == null) return 0;
            Vector3[,] p = ledges.Grid.P;

            float CentreX(int quad)
            {
                int x = quad >> 12;
                int y = quad & 4095;
                return 0.25f * (p[x, y].x + p[x + 1, y].x + p[x + 1, y + 1].x + p[x, y + 1].x);
            }

            int dropped = 0;
            for (int row = 1; row < ledges.Cells.Count; row++)
            {
                Dictionary<long, List<int>> cells = ledges.Cells[row];
                HashSet<int> gone = new HashSet<int>();
                HashSet<int> kept = new HashSet<int>();
                List<long> empty = new List<long>();
                foreach (KeyValuePair<long, List<int>> cell in cells)
                {
                    foreach (int quad in cell.Value)
                    {
                        if ((CentreX(quad) - mirrorX) * side < 0f) gone.Add(quad);
                        else kept.Add(quad);
                    }
                    // gone gathers quads for the whole row, so it also filters the cells that come
                    // later; each cell's list drops its quads by membership in gone.
                    cell.Value.RemoveAll(gone.Contains);
                    if (cell.Value.Count == 0) empty.Add(cell.Key);
                }
                foreach (long key in empty) cells.Remove(key);
                if (gone.Count == 0) continue;

                dropped += gone.Count;
                // Two faces are subtracted for each removed quad. The row's box is then rebuilt
                // from the corners of its kept quads; if none remain, or they span no X width, it
                // becomes an empty rect. Rows with nothing removed keep their old box.
                ledges.Faces -= 2 * gone.Count;
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                foreach (int quad in kept)
                {
                    int x = quad >> 12;
                    int y = quad & 4095;
                    foreach (Vector3 corner in new[] { p[x, y], p[x + 1, y], p[x + 1, y + 1], p[x, y + 1] })
                    {
                        minX = Mathf.Min(minX, corner.x);
                        maxX = Mathf.Max(maxX, corner.x);
                        minZ = Mathf.Min(minZ, corner.z);
                        maxZ = Mathf.Max(maxZ, corner.z);
                    }
                }
                ledges.Box[row] = maxX > minX ? Rect.MinMaxRect(minX, minZ, maxX, maxZ) : new Rect(0f, 0f, 0f, 0f);
            }
            return dropped;
        }

        /// <summary>
        /// A quad whose right axis points more along Z than along X moves half the run and is asked
        /// to widen by the full run. Otherwise it moves the whole run with no widening. For
        /// example, right (0, 0, 1) with run 6 gives an offset of (0, 0, 3) and a widen of 6.
        /// </summary>
        internal static Vector3 AlpineQuadRunOf(Vector3 right, float run, out float widen)
        {
            if (Mathf.Abs(right.z) > Mathf.Abs(right.x))
            {
                widen = run;
                return new Vector3(0f, 0f, run * 0.5f);
            }
            widen = 0f;
            return new Vector3(0f, 0f, run);
        }
    }
}
