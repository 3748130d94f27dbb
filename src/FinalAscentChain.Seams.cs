/*
 * Works out where each map of a chain is placed so that its start meets the previous map's
 * departure edge, and estimates the memory and lamp cost of a run. Seam, DomeSeam and
 * DescentOffset take a run and an index, ask EdgeAt, StartAt, FootEdge and TopSeam for the edges
 * that meet, and these fall back to the fixed per-kind tables in EdgeOf and StartOf. A descending
 * block is a half-turned copy, and Turn, TurnedWorld and TurnedLevel4 convert between its unturned
 * level coordinates and world space about its pivot. The int-indexed helpers read the shared
 * Instances list, return zero, null or false for an index outside it, and ForgetInstances empties
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentChain
    {
        /// <summary>
        /// Extra view ids for a block grown past 100%, rounded up: Percent 150 with 7 views per 100
        /// gives (7 * 50 + 99) / 100 = 4, the ceiling of 3.5. A modded block, or one at or below
        /// 100%, adds none.
        /// </summary>
        private static int GrownViewIds(ChainBlock block)
        {
            int extra = block.Percent - 100;
            if (extra <= 0 || block.Mod != null)
            {
                return 0;
            }
            // A flat grows by its plan's view count, every other block by its map's.
            return ((block.Flat ? FinalAscentGrow.PlanOf(block).ViewsPer100 : FinalAscentGrow.ViewsPer100Of(block.Kind, block.Variant)) * extra + 99) / 100;
        }

        /// <summary>Projected play memory for this run: the measured floor plus the harvester props, their brightness at DXR, the voxel packs, the soft-light spill off DXR and, only on the DXR bake, the fixed point-light bill and the lamp pass.</summary>
        internal static float RamMbOf(IList<ChainBlock> blocks, long voxels, bool dxr)
        {
            // Props are summed over every block, so an empty list yields only the fixed terms
            // below.
            float props = 0f;
            foreach (ChainBlock block in blocks)
            {
                props += PropsOf(block);
            }
            float propMb = props * PropMb + props * props * 0f;
            // Each voxel costs 8 bytes, converted to MB and doubled: 1,048,576 voxels give 8 MB,
            // doubled to 16 MB. The soft-light fixed cost applies only when the bake is not DXR.
            float litMb = (voxels * 8f) / (1024f * 1024f) * 2f + (dxr ? 0f : SoftLightFixedMb);
            // On DXR the per-prop brightness cost is capped at DxrMostMb, so very prop-heavy runs
            // stop growing this term.
            float dxrMb = dxr ? DxrFixedMb + Mathf.Min(props * DxrMbPerProp, DxrMostMb) : 0f;
            float lampPass = dxr ? LampPassMbOf(blocks) : 0f;
            // Every term, the measured floor included, is scaled by RamMargin at the end.
            return (BaseRamMb + propMb + litMb + dxrMb + lampPass) * RamMargin;
        }

        /// <summary>The DXR lamp pass: the most lamps any one block brings, capped per pass, at 8 MB each.</summary>
        internal static float LampPassMbOf(IList<ChainBlock> blocks)
        {
            // The lamp pass is sized by the single heaviest block, not by the sum, and an empty
            // list gives 0 MB.
            int lamps = 0;
            foreach (ChainBlock instance in blocks)
            {
                lamps = Mathf.Max(lamps, LampsOf(instance));
            }
            // Capping at MostLampsPerPass before multiplying bounds this term at MostLampsPerPass
            // * 8 MB.
            return Mathf.Min(lamps, FinalAscentLightRegions.MostLampsPerPass) * 8f;
        }

        /// <summary>The point lamps a block brings: Kiln and Citadel start higher, and every block gains more as it grows past 100%.</summary>
        internal static int LampsOf(ChainBlock block)
        {
            // Blocks at or below 100% clamp extra to 0 and get only their base count; the division
            // truncates, so Kiln at 150% gives 100 + 13500 / 100 = 235 lamps.
            int extra = Mathf.Max(0, block.Percent - 100);
            switch (block.Kind)
            {
                case ChainKind.Kiln:
                    return 100 + (270 * extra) / 100;
                case ChainKind.Citadel:
                    return 290 + (270 * extra) / 100;
                default:
                    return 40 + (AlpineRestLevel * extra) / 100;
            }
        }

        /// <summary>
        /// The soft bake whenever the configured lighting is not Auto, the system cannot ray-trace, or the DXR load would
        /// pass the warning share of the memory cap.
        /// </summary>
        internal static bool SoftBakeFor(float dxrMb)
        {
            // A null Lighting setting is read as "Auto"; any other value, or hardware without ray
            // tracing, forces the soft bake regardless of memory.
            if ((Plugin.Lighting != null ? Plugin.Lighting.Value : "Auto") != "Auto" || !SystemInfo.supportsRayTracing)
            {
                return true;
            }
            // Otherwise the soft bake is chosen only when the DXR estimate passes the warning
            // share of the cap.
            return RamOver(dxrMb, RamWarnShare);
        }

        /// <summary>The harvester props a block brings, per map, with a flat beach's and a grown map's extra on top; a modded block counts as the heaviest map.</summary>
        internal static int PropsOf(ChainBlock block)
        {
            // A modded block counts as 5300, the same as Roots, the highest stock count in the
            // switch below.
            if (block.Mod != null)
            {
                return 5300;
            }
            int extra = block.Percent - 100;
            if (extra > 0)
            {
                // A grown map adds to its stock count in proportion to how far it has grown.
                int peak = block.Flat ? FinalAscentGrow.PlanOf(block).PropsPer100 : FinalAscentGrow.PropsPer100Of(block.Kind, block.Variant);
                // The stock count comes from recursing on block.WithScale(100); the growth adds
                // peak * extra / 80, rounded to nearest, so peak 800 at 140% adds (800 * 40 * 5 +
                // 200) / 400 = 400, and 180% adds one full peak.
                return (PropsOf(block.WithScale(100)) + ((peak * extra * 5 + 200) / 400));
            }
            // Stock counts per kind; any kind not listed counts 3000.
            switch (block.Kind)
            {
                case ChainKind.Shore:
                    // A flat beach adds its plan's props to the stock 2700.
                    return block.Flat ? 2700 + FinalAscentGrow.PlanOf(block).PropsPer100 : 2700;
                case ChainKind.Tropics: return 4000;
                case ChainKind.Roots: return 5300;
                case ChainKind.Alpine: return 2100;
                case ChainKind.Mesa: return 4900;
                case ChainKind.Caldera: return 1500;
                case ChainKind.Kiln: return 400;
                case ChainKind.Gloom: return 2600;
                case ChainKind.Citadel: return 2100;
                default: return 3000;
            }
        }

        /// <summary>
        /// True for a modded block, when the Shore variants are unknown, when the variant number
        /// falls outside 1..Names.Length, or when the variant's name is "BlackSand"; variant
        /// numbers are 1-based indexes into Names.
        /// </summary>
        private static bool LavaVines(ChainBlock block)
        {
            FinalAscentSetup.BiomeVariants shore = VariantsOf(ChainKind.Shore);
            return block.Mod != null || shore == null || block.Variant <= 0 || block.Variant > shore.Names.Length || shore.Names[block.Variant - 1] == "BlackSand";
        }

        /// <summary>
        /// The Shore descends after every kind except Kiln, Citadel and Nadir.
        /// </summary>
        internal static bool ShoreDescends(ChainKind previous)
        {
            switch (previous)
            {
                case ChainKind.Kiln:
                case ChainKind.Citadel:
                    return false;
                default:
                    return previous != ChainKind.Nadir;
            }
        }

        /// <summary>The floor a camp sits on off its column's own point.</summary>
        internal static float CampFloorOf(ChainKind kind) { return CampFloor(kind); }

        /// <summary>The base's front edge: how far ahead of the entry the island front is met and how far below the camp floor it lies.</summary>
        internal static void NadirFootEdge(out float ahead, out float drop)
        {
            // IslandFront is asked for the island's front at the entry's x; its third output is
            // not used here.
            float nearZ;
            float nearY;
            float lowY;
            FinalAscentSolo.IslandFront(NadirEntry.x, out nearZ, out nearY, out lowY);
            // Ahead is measured back along z from the entry, and drop from the Nadir camp floor
            // down to the front's height.
            ahead = NadirEntry.z - nearZ;
            drop = (NadirEntry.y + CampFloor(ChainKind.Nadir)) - nearY;
        }

        /// <summary>
        /// Mirrors NadirWalkEnd.x across the pivot's x, the same flip Turn applies: pivot x 10 and
        /// walk end x 4 give 16.
        /// </summary>
        private static float NadirWalkLane { get { return (2f * PivotOf(ChainKind.Nadir).x) - NadirWalkEnd.x; } }

        /// <summary>
        /// Only Citadel and Kiln predecessors leave a gap before the next map; every other
        /// predecessor gives 0.
        /// </summary>
        private static float SummitGap(ChainKind previous, ChainKind kind)
        {
            if (previous == ChainKind.Citadel)
            {
                switch (kind)
                {
                    case ChainKind.Caldera: return AlpineRampAhead;
                    case ChainKind.Roots: return DomeFloorLength;
                    case ChainKind.Mesa: return AlpineRampAhead + 13f;
                    case ChainKind.Alpine: return AlpineRampAhead + 16f;
                    default: return 62f;
                }
            }
            if (previous == ChainKind.Kiln)
            {
                switch (kind)
                {
                    case ChainKind.Roots:
                    case ChainKind.Caldera: return 10f;
                    case ChainKind.Mesa: return 20f;
                    case ChainKind.Alpine: return 30f;
                    default: return 15f;
                }
            }
            return 0f;
        }

        /// <summary>Roots and Alpine camps sit off their column's point; every other map's camp stands on it.</summary>
        private static float CampFloor(ChainKind kind)
        {
            // Roots camps sit 5.3 below their column's point, Alpine camps 1.7 above it.
            switch (kind)
            {
                case ChainKind.Roots: return -5.3f;
                case ChainKind.Alpine: return 1.7f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Only the eight listed kinds are lifted; any other kind, such as Shore or Nadir, returns
        /// false.
        /// </summary>
        private static bool Lifted(ChainKind kind)
        {
            return kind == ChainKind.Tropics || kind == ChainKind.Roots || kind == ChainKind.Alpine || kind == ChainKind.Mesa || kind == ChainKind.Caldera || kind == ChainKind.Gloom || kind == ChainKind.Kiln || kind == ChainKind.Citadel;
        }

        /// <summary>The sideways shift reseating a draft's result, capped so a climb that drifted far off its lane still comes back on it.</summary>
        private static float Recenter(float drift)
        {
            // The shift moves back toward zero by at most 3; if what remains still lies beyond ±20
            // it is pulled to exactly ±20. Drift 30 gives toward -3, lateral 27, and a shift of
            // -10, landing at 20; drift 2 is shifted by -2 to 0; drift 10 is shifted by -3 to 7.
            float toward = -Mathf.Clamp(drift, -3f, 3f);
            float lateral = drift + toward;
            if (lateral > 20f)
            {
                return toward - (lateral - 20f);
            }
            if (lateral < -20f)
            {
                return toward - (lateral + 20f);
            }
            return toward;
        }

        /// <summary>
        /// The offset that lands this map's start where the previous map's departure edge is, from that edge and this map's start.
        /// Citadel on Caldera takes its own seam, and Kiln on Gloom is pushed further up and back.
        /// </summary>
        private static Vector3 Seam(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
        {
            // Reads run[i - 1], so i must be at least 1.
            ChainKind previous = run[i - 1].Kind;
            ChainKind kind = run[i].Kind;
            // Citadel directly on Caldera uses its own seam from Caldera's exit and skips the edge
            // arithmetic below.
            if (CitadelOnCaldera(run, i))
            {
                return FinalAscentSolo.CitadelOnCalderaSeam(ExitAt(run, i - 1, exits));
            }
            float departAhead;
            float departDrop;
            EdgeAt(run, i - 1, out departAhead, out departDrop);
            float arriveAhead;
            float arriveDepth;
            SeamStartAt(run, i, out arriveAhead, out arriveDepth);
            // The value named ahead goes into the y component and lateral into z; x stays 0. It
            // adds up the previous camp floor less its departure drop and 2, less the camp floor
            // of the map before this kind, plus this map's start depth.
            float ahead = CampFloor(previous) - departDrop - 2f - CampFloor(Before(kind)) + arriveDepth;
            float lateral = departAhead - arriveAhead;
            // Kiln on Gloom raises the seam by 13 and pulls it back by DescentFootReach.
            if (FinalAscentSolo.KilnOnGloom(run, i))
            {
                ahead += 13f;
                lateral -= DescentFootReach;
            }
            return new Vector3(0f, ahead, lateral);
        }

        /// <summary>Where this map's start is met, with Alpine's ramp held at its own fixed point.</summary>
        private static void SeamStartAt(IList<ChainBlock> run, int i, out float start, out float depth)
        {
            // Alpine's start is replaced by its fixed ramp point and a depth of 25, whatever
            // StartAt returns.
            StartAt(run, i, out start, out depth);
            if (run[i].Kind == ChainKind.Alpine)
            {
                start = AlpineRampAhead;
                depth = 25f;
            }
        }

        /// <summary>A map's departure edge, ahead of and below its exit: a descending map's foot, a solo map's own spec, or the map's table.</summary>
        private static void EdgeAt(IList<ChainBlock> run, int i, out float ahead, out float drop)
        {
            // The order matters: a descending block always takes its foot edge, even if solo,
            // before the solo spec is consulted.
            ChainKind kind = run[i].Kind;
            if (run[i].Down)
            {
                FootEdge(run, i, out ahead, out drop);
                return;
            }
            // Solo specs supply departure edges only for non-dome maps; a solo dome falls through
            // to the table in EdgeOf.
            if (!IsDome(kind) && IsSolo(run, i))
            {
                FinalAscentSolo.Spec standing = FinalAscentSolo.Of(kind);
                ahead = standing.EdgeAhead;
                drop = standing.EdgeDrop;
                return;
            }
            EdgeOf(kind, out ahead, out drop);
        }

        private static void StartAt(IList<ChainBlock> run, int i, out float start, out float depth)
        {
            ChainKind kind = run[i].Kind;
            // The reverse of EdgeAt: the solo spec supplies the start only for a dome, and every
            // other map uses StartOf.
            if (IsDome(kind) && IsSolo(run, i))
            {
                FinalAscentSolo.Spec standing = FinalAscentSolo.Of(kind);
                start = standing.Start;
                depth = standing.Depth;
                return;
            }
            StartOf(kind, out start, out depth);
        }

        private static void FootEdge(ChainKind kind, out float ahead, out float drop)
        {
            // A Shore foot uses its fixed sea edge; any other kind uses its table edge with the
            // drop halved, so Tropics gives ahead 64 and drop 15.5.
            if (kind == ChainKind.Shore)
            {
                ahead = ShoreSeaAhead;
                drop = 24f;
                return;
            }
            EdgeOf(kind, out ahead, out drop);
            drop *= 0.5f;
        }

        private static void FootEdge(IList<ChainBlock> run, int i, out float ahead, out float drop)
        {
            // The first matching case wins: a descending dome, then a descending Nadir, then a
            // summit foot, then the plain foot edge of the kind.
            if (DownDome(run, i))
            {
                DomeFootEdge(run[i].Kind, out ahead, out drop);
                return;
            }
            if (DownNadir(run, i))
            {
                NadirFootEdge(out ahead, out drop);
                // A Nadir foot that is also a summit foot is pulled back by NadirPeakOverlap.
                ahead -= SummitFoot(run, i) ? NadirPeakOverlap : 0f;
                return;
            }
            if (SummitFoot(run, i))
            {
                bool lastMap = run[i].Kind == ChainKind.Shore;
                ahead = lastMap ? 30f : 30f;
                drop = lastMap ? ShoreSummitDrop : 4f;
                return;
            }
            FootEdge(run[i].Kind, out ahead, out drop);
        }

        private static void DomeFootEdge(ChainKind kind, out float ahead, out float drop)
        {
            // The edge runs from the known exit of the map before this dome to the dome spec's
            // down arrival, with the drop taken from the camp floor down to 2 above the arrival.
            Vector3 crossed = KnownExit[Before(kind)];
            Vector3 arrival = FinalAscentSolo.Of(kind).DownArrival;
            ahead = crossed.z - arrival.z;
            drop = (crossed.y + CampFloor(kind)) - (arrival.y + 2f);
        }

        /// <summary>Each map's own departure edge: how far ahead of its exit it lies and how far below.</summary>
        private static void EdgeOf(ChainKind previous, out float ahead, out float drop)
        {
            // Any kind not listed departs 8 ahead with no drop; Nadir's edge comes from its walk
            // end relative to its camp.
            switch (previous)
            {
                case ChainKind.Shore:
                    ahead = AlpineRampAhead;
                    drop = ShorePadDrop;
                    return;
                case ChainKind.Tropics:
                    ahead = 64f;
                    drop = 31f;
                    return;
                case ChainKind.Roots:
                    ahead = AlpineRampAhead;
                    drop = 26f;
                    return;
                case ChainKind.Alpine:
                    ahead = AlpineRampAhead;
                    drop = 23f;
                    return;
                case ChainKind.Mesa:
                    ahead = 64f;
                    drop = ShorePadEdge;
                    return;
                case ChainKind.Nadir:
                    ahead = NadirWalkEnd.z - NadirCamp.z;
                    drop = NadirCamp.y - NadirWalkEnd.y;
                    return;
                default:
                    ahead = 8f;
                    drop = 0f;
                    return;
            }
        }

        /// <summary>Each map's own start: how far behind its entry it is met and how deep.</summary>
        private static void StartOf(ChainKind kind, out float start, out float depth)
        {
            // Any kind not listed starts at its entry with zero depth.
            switch (kind)
            {
                case ChainKind.Tropics:
                    start = 41f;
                    depth = 33f;
                    return;
                case ChainKind.Roots:
                    start = 6f;
                    depth = 61f;
                    return;
                case ChainKind.Alpine:
                    start = 64f;
                    depth = 97f;
                    return;
                case ChainKind.Mesa:
                    start = 40f;
                    depth = 49f;
                    return;
                case ChainKind.Caldera:
                    start = 50f;
                    depth = 31f;
                    return;
                case ChainKind.Gloom:
                    start = 50f;
                    depth = 27f;
                    return;
                default:
                    start = 0f;
                    depth = 0f;
                    return;
            }
        }

        /// <summary>The seam off a summit: the map's correction moved to the summit's gap, then lowered to the dome's own drop or to at least 40 below.</summary>
        private static Vector3 DomeSeam(IList<ChainBlock> run, int i)
        {
            ChainKind previous = run[i - 1].Kind;
            ChainKind kind = run[i].Kind;
            // The map's correction is moved along z by the dome gap, less the summit gap that the
            // correction presumably already holds.
            Vector3 seam = Correction(kind, previous) + new Vector3(0f, 0f, DomeGapAt(run, i) - SummitGap(previous, kind));
            float start;
            float depth;
            StartAt(run, i, out start, out depth);
            // The rise is the height the seam leaves between the previous camp floor and this
            // map's start.
            float rise = CampFloor(previous) - seam.y - CampFloor(Before(kind)) + depth;
            float domeDrop;
            // When the dome spec names a drop for this predecessor, seam.y shifts by domeDrop -
            // rise, which leaves the rise exactly equal to domeDrop.
            if (IsDome(kind) && FinalAscentSolo.Of(kind).DomeDrops.TryGetValue(previous, out domeDrop))
            {
                seam.y -= domeDrop - rise;
                return seam;
            }
            // Otherwise the seam is lowered only if the rise is under 40, bringing it to 40: a
            // rise of 25 lowers the seam by 15, and a rise of 50 leaves it unchanged.
            seam.y -= Mathf.Max(0f, 40f - rise);
            return seam;
        }

        private static float DomeGap(ChainKind previous, ChainKind kind)
        {
            // Between two domes the gap comes from the later dome's own table, keyed by its
            // predecessor, and falls back to SummitGap when the table has no entry.
            if (IsDome(previous) && IsDome(kind))
            {
                float gap;
                return FinalAscentSolo.Of(kind).DomeGaps.TryGetValue(previous, out gap) ? gap : SummitGap(previous, kind);
            }
            if (previous == ChainKind.Kiln)
            {
                switch (kind)
                {
                    case ChainKind.Tropics: return 1f;
                    case ChainKind.Alpine: return 22f;
                    case ChainKind.Mesa: return 2f;
                    case ChainKind.Caldera: return -8f;
                }
            }
            else if (previous == ChainKind.Citadel)
            {
                switch (kind)
                {
                    case ChainKind.Tropics: return 45f;
                    case ChainKind.Alpine: return 22f;
                    case ChainKind.Mesa: return 46f;
                    case ChainKind.Caldera:
                    case ChainKind.Gloom: return DescentFootReach;
                }
            }
            // Pairs not matched above, including Kiln or Citadel followed by a kind left out of
            // their switch, use SummitGap.
            return SummitGap(previous, kind);
        }

        private static float DomeGapAt(IList<ChainBlock> run, int i)
        {
            ChainKind previous = run[i - 1].Kind;
            ChainKind kind = run[i].Kind;
            // A solo Kiln overrides the usual gap before Alpine, and before an unmodded Caldera;
            // every other case goes to DomeGap.
            if (previous == ChainKind.Kiln && kind == ChainKind.Alpine && IsSolo(run, i - 1))
            {
                return -6f;
            }
            if (previous == ChainKind.Kiln && kind == ChainKind.Caldera && IsSolo(run, i - 1) && run[i].Mod == null)
            {
                return CalderaAfterSoloKiln;
            }
            return DomeGap(previous, kind);
        }

        internal static Vector3 PeakOffset { get; private set; }

        /// <summary>
        /// A half-turn about the vertical axis: x and z are negated and y kept, so turning twice
        /// gives back the input.
        /// </summary>
        internal static Vector3 Turn(Vector3 v)
        {
            return new Vector3(-v.x, v.y, -v.z);
        }

        /// <summary>
        /// TurnedWorld and TurnedLevel4 are exact inverses: turning a level point about the pivot
        /// and adding the offset, then subtracting the offset and turning again, returns the same
        /// point.
        /// </summary>
        internal static Vector3 TurnedWorld(Vector3 level4, Vector3 offset, Vector3 pivot)
        {
            return offset + pivot + Turn(level4 - pivot);
        }

        internal static Vector3 TurnedLevel4(Vector3 world, Vector3 offset, Vector3 pivot)
        {
            return pivot + Turn(world - offset - pivot);
        }

        /// <summary>The half-turn pivot of a map: midway between where it is entered and its exit, on the ground plane.</summary>
        internal static Vector3 PivotOf(ChainKind kind)
        {
            // The entry end is Nadir's entry for Nadir, the crash camp for Shore, and otherwise
            // the known exit of the map before; KnownExit must hold both kinds or the indexer
            // throws. The y is dropped so the pivot lies on the ground plane.
            Vector3 a = kind == ChainKind.Nadir ? NadirEntry : (kind == ChainKind.Shore ? ShoreCrashCamp : KnownExit[Before(kind)]);
            Vector3 b = KnownExit[kind];
            return new Vector3((a.x + b.x) * 0.5f, 0f, (a.z + b.z) * 0.5f);
        }

        private static Vector3 DownEntry(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
        {
            // A descending copy is walked in reverse, so its entry is its own exit turned about
            // the pivot, and its exit is its foot turned the same way.
            Vector3 pivot = PivotOf(run[i].Kind);
            return pivot + Turn(ExitAt(run, i, exits) - pivot);
        }

        private static Vector3 DownExit(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
        {
            Vector3 pivot = PivotOf(run[i].Kind);
            return pivot + Turn(FootOf(run, i, exits) - pivot);
        }

        /// <summary>How far a folded block's foot floor sits below its harvested entrance.</summary>
        internal static float FootFloorLift(ChainKind kind)
        {
            // Tropics, Alpine and Mesa feet sit below their entrance; every other kind sits level
            // with it.
            switch (kind)
            {
                case ChainKind.Tropics: return -31f;
                case ChainKind.Roots: return 0f;
                case ChainKind.Alpine: return -48f;
                case ChainKind.Mesa: return -30f;
                default: return 0f;
            }
        }

        /// <summary>
        /// The lateral value less twice the pivot's x, the x part of turning a point about that
        /// pivot.
        /// </summary>
        private static float DescentCentre(ChainKind kind, float lateral)
        {
            return lateral - 2f * PivotOf(kind).x;
        }

        /// <summary>The offset that puts a descending map's turned entry at the given point, its top seam ahead of it and below the floor.</summary>
        private static Vector3 DescentOffset(IList<ChainBlock> run, int i, Vector3 from, float floor, Dictionary<ChainKind, Vector3> exits)
        {
            // The offset lines x up with from, sets y so the turned entry sits the top seam's drop
            // and the block's camp floor below floor, and sets z so the entry lands ahead of from
            // by the seam's ahead.
            Vector3 entry = DownEntry(run, i, exits);
            float ahead;
            float drop;
            TopSeam(run, i, out ahead, out drop);
            return new Vector3(from.x - entry.x, floor - drop - CampFloor(run[i].Kind) - entry.y, from.z + ahead - entry.z);
        }

        /// <summary>How far ahead and below the previous map's hand-over a descending map's top is met.</summary>
        private static void TopSeam(IList<ChainBlock> run, int i, out float ahead, out float drop)
        {
            // The cases are checked in order and the first match wins, so a descending Nadir never
            // reaches the dome cases below it.
            if (DownNadir(run, i))
            {
                float walk = NadirWalkEnd.z - NadirCamp.z;
                // A descending Nadir right after a climbing Citadel is met at the point behind the
                // roof instead of at a hand-over edge.
                if (i > 0 && run[i - 1].Kind == ChainKind.Citadel && !run[i - 1].Down)
                {
                    ahead = NadirBehindRoof.z + walk;
                    drop = -NadirBehindRoof.y + NadirWalkEnd.y - NadirCamp.y;
                    return;
                }
                float handAhead = 0f;
                float handDrop = 0f;
                // At index 0 there is no hand-over, so it counts as zero.
                if (i > 0)
                {
                    HandOverBefore(run, i, out handAhead, out handDrop);
                }
                ahead = handAhead - 4f + walk;
                drop = handDrop + 2f + NadirWalkEnd.y - NadirCamp.y;
                return;
            }
            // After a descending Nadir, a block that is not a descending dome is met 2 past the
            // Nadir foot edge.
            if (i > 0 && DownNadir(run, i - 1) && !DownDome(run, i))
            {
                float footAhead;
                float footDrop;
                NadirFootEdge(out footAhead, out footDrop);
                ahead = footAhead + 2f;
                drop = footDrop;
                return;
            }
            // A descending dome after a climbing Nadir: a Citadel is met behind the roof, and any
            // other dome at its own table edge past the walk.
            if (DownDome(run, i) && UpNadir(run, i - 1))
            {
                float walk = NadirWalkEnd.z - NadirCamp.z;
                if (run[i].Kind == ChainKind.Citadel)
                {
                    ahead = walk + NadirBehindRoof.z;
                    drop = NadirBehindRoof.y;
                    return;
                }
                float edgeAhead;
                float edgeDrop;
                EdgeOf(run[i].Kind, out edgeAhead, out edgeDrop);
                ahead = walk - 4f + edgeAhead;
                drop = 2f - edgeDrop;
                return;
            }
            // A descending dome right after a climbing dome is met across the dome floor: both
            // specs' top gaps plus DomeFloorLength, matching the span laid by DomeFloorSpan.
            if (DownDome(run, i) && UpDomeBefore(run, i))
            {
                FinalAscentSolo.Spec up = FinalAscentSolo.Of(run[i - 1].Kind);
                FinalAscentSolo.Spec down = FinalAscentSolo.Of(run[i].Kind);
                ahead = up.DownTopGap + DomeFloorLength + down.DownTopGap;
                drop = up.DownTopRise - down.DownTopRise;
                return;
            }
            if (DownDome(run, i))
            {
                FinalAscentSolo.Spec down = FinalAscentSolo.Of(run[i].Kind);
                float handAhead = 0f;
                float handDrop = 0f;
                if (i > 0)
                {
                    HandOverBefore(run, i, out handAhead, out handDrop);
                }
                ahead = handAhead + down.DownTopGap;
                drop = handDrop - down.DownTopRise;
                return;
            }
            // A block after a descending dome is met where that dome's spec puts its foot top.
            if (i > 0 && DownDome(run, i - 1))
            {
                FinalAscentSolo.Spec foot = FinalAscentSolo.Of(run[i - 1].Kind);
                ahead = foot.DownFootTopAhead;
                drop = foot.DownFootTopDrop;
                return;
            }
            if (i > 0 && UpDomeBefore(run, i))
            {
                FinalAscentSolo.Spec up = FinalAscentSolo.Of(run[i - 1].Kind);
                float edgeAhead;
                float edgeDrop;
                EdgeOf(run[i].Kind, out edgeAhead, out edgeDrop);
                ahead = up.DownTopGap + edgeAhead;
                drop = up.DownTopRise - edgeDrop;
                return;
            }
            if (i > 0 && UpNadir(run, i - 1))
            {
                float departAhead;
                float departDrop;
                EdgeAt(run, i - 1, out departAhead, out departDrop);
                float edgeAhead;
                float edgeDrop;
                EdgeOf(run[i].Kind, out edgeAhead, out edgeDrop);
                ahead = departAhead + edgeAhead;
                drop = departDrop + 2f - edgeDrop;
                return;
            }
            // The first block, with nothing before it, is met a fixed 24 ahead with no drop.
            if (i == 0)
            {
                ahead = 24f;
                drop = 0f;
                return;
            }
            // After a descending Shore the next top is met 132 ahead and 24 below.
            if (i > 0 && run[i - 1].Down && run[i - 1].Kind == ChainKind.Shore)
            {
                ahead = 132f;
                drop = 24f;
                return;
            }
            ahead = DescentTopAhead;
            drop = 16f;
        }

        private static bool UpDomeBefore(IList<ChainBlock> run, int i)
        {
            // Also checks i against run.Count, so an index past the end returns false instead of
            // throwing.
            return i > 0 && i < run.Count && IsDome(run[i - 1].Kind) && !run[i - 1].Down;
        }

        private static void HandOverBefore(IList<ChainBlock> run, int i, out float ahead, out float drop)
        {
            ChainBlock before = run[i - 1];
            // A solo Gloom handing over to a descending Nadir uses ShorePadDrop as its ahead and
            // no drop; any other predecessor hands over at its departure edge.
            if (DownNadir(run, i) && before.Kind == ChainKind.Gloom && IsSolo(run, i - 1))
            {
                ahead = ShorePadDrop;
                drop = 0f;
                return;
            }
            EdgeAt(run, i - 1, out ahead, out drop);
        }

        /// <summary>The floor laid between a climbing dome's exit and the descending dome's top after it.</summary>
        internal static void DomeFloorSpan(int i, out Vector3 near, out Vector3 far)
        {
            // Reads Instances[i - 1], so i must be at least 1 and within the placed list; the Kiln
            // dome deviation of the climbing block raises or lowers the floor.
            DomeFloorSpan(Instances[i - 1].Kind, Instances[i - 1].Exit, Instances[i].Kind, Instances[i].Top, FinalAscentBuilder.KilnDomeDeviation(i - 1), out near, out far);
        }

        private static void DomeFloorSpan(ChainKind up, Vector3 upExit, ChainKind down, Vector3 downTop, float deviation, out Vector3 near, out Vector3 far)
        {
            FinalAscentSolo.Spec upSpec = FinalAscentSolo.Of(up);
            // The near end sits past the climbing exit by the spec's top gap, at its camp floor
            // less the spec's rise plus the deviation.
            near = upExit + new Vector3(0f, CampFloor(up) - upSpec.DownTopRise + deviation, upSpec.DownTopGap);
            // The far end keeps the near end's height, so the floor is level, and stops short of
            // the descending top by that dome's own top gap.
            far = new Vector3(downTop.x, near.y, downTop.z - FinalAscentSolo.Of(down).DownTopGap);
        }

        internal static bool DomeFloorAt(int i)
        {
            // True only for a descending dome placed directly after a climbing dome, the case
            // where DomeFloorSpan applies.
            return DownDomeAt(i) && i > 0 && IsDome(Instances[i - 1].Kind) && !Instances[i - 1].Down;
        }

        private static Vector3 FootOf(IList<ChainBlock> run, int i, Dictionary<ChainKind, Vector3> exits)
        {
            ChainKind kind = run[i].Kind;
            // The Shore's foot is its crash camp, a dome's foot is the exit of the map before it,
            // and Nadir's foot is its entry.
            if (kind == ChainKind.Shore)
            {
                return ShoreCrashCamp;
            }
            if (IsDome(kind))
            {
                return ExitOf(Before(kind), exits);
            }
            if (kind == ChainKind.Nadir)
            {
                return NadirEntry;
            }
            Vector3 entry = EntryAt(run, i, exits);
            float start;
            float depth;
            ArrivalOf(kind, out start, out depth);
            // Other maps put the foot below the entry by the arrival depth and foot lift,
            // corrected for the two camp floors, and 40 back from the arrival start;
            // FootJoinLevel4 adds the 40 and the lift back.
            return new Vector3(entry.x, entry.y + CampFloor(Before(kind)) - depth + FootFloorLift(kind) - CampFloor(kind), entry.z + start - 40f);
        }

        private static void ArrivalOf(ChainKind kind, out float start, out float depth)
        {
            // Same Alpine override as SeamStartAt, but built on StartOf, so a solo dome's spec is
            // not consulted.
            StartOf(kind, out start, out depth);
            if (kind == ChainKind.Alpine)
            {
                start = AlpineRampAhead;
                depth = 25f;
            }
        }

        internal static bool AfterDescentSeamed(IList<ChainBlock> run, int i)
        {
            // True only for an unmodded, lifted, climbing block right after a descending one that
            // does not share its root; a null run or an index outside 1..Count-1 gives false.
            return run != null && i > 0 && i < run.Count && run[i - 1].Down && !run[i].Down && run[i].Mod == null && Lifted(run[i].Kind) && !SharesRoot(run, i);
        }

        internal static float FootFloorAt(int i)
        {
            if (i < 0 || i >= Instances.Count)
            {
                return 0f;
            }
            // The exit height plus the block's camp floor; an index outside Instances gives 0.
            return Instances[i].Exit.y + CampFloor(Instances[i].Kind);
        }

        internal static float FloorBefore(int i)
        {
            // The first block's floor is the start entry's height; later blocks use the previous
            // exit plus its camp floor.
            if (i <= 0)
            {
                return StartEntry().y;
            }
            return ExitAt(i - 1).y + CampFloor(Instances[i - 1].Kind);
        }

        internal static bool IsFoot(int i)
        {
            return i >= 0 && i < Instances.Count && Instances[i].Down;
        }

        internal static bool FootFrame(int i, out Vector3 origin, out Quaternion rotation)
        {
            origin = Vector3.zero;
            rotation = Quaternion.identity;
            if (!IsFoot(i))
            {
                return false;
            }
            // For a foot, the origin is where the level's zero point lands after the half-turn,
            // and the rotation is HalfTurn.
            origin = TurnedWorld(Vector3.zero, Instances[i].Offset, Instances[i].Pivot);
            rotation = HalfTurn;
            return true;
        }

        internal static void FrameOf(ChainInstance place, out Vector3 origin, out Quaternion rotation)
        {
            // Climbing blocks use their offset with no rotation; descending ones use the same
            // turned origin as FootFrame.
            origin = place.Down ? TurnedWorld(Vector3.zero, place.Offset, place.Pivot) : place.Offset;
            rotation = place.Down ? HalfTurn : Quaternion.identity;
        }

        internal static void Repose(Transform part, ChainInstance place)
        {
            // Only descending places are moved; a null part or place, or a climbing place, is left
            // untouched.
            if (part == null || place == null || !place.Down)
            {
                return;
            }
            // The position goes through the place's ToWorld, and HalfTurn is applied on the left
            // so it turns the part's existing rotation in world space.
            part.SetPositionAndRotation(place.ToWorld(part.position), HalfTurn * part.rotation);
        }

        internal static Vector3 RootLocal(ChainInstance place, Vector3 world)
        {
            // The anchor is the root's position when a root exists, and otherwise the block's
            // offset.
            Vector3 anchor = place.Root != null ? place.Root.transform.position : place.Offset;
            if (!place.Down)
            {
                return world - anchor;
            }
            // For a descending block both points are turned back to level coordinates before
            // subtracting, so the local vector is measured in the unturned level's frame.
            return TurnedLevel4(world, place.Offset, place.Pivot) - TurnedLevel4(anchor, place.Offset, place.Pivot);
        }

        internal static Vector3 RootWorld(ChainInstance place, Vector3 local)
        {
            Vector3 anchor = place.Root != null ? place.Root.transform.position : place.Offset;
            if (!place.Down)
            {
                return anchor + local;
            }
            // The inverse of RootLocal: the local vector is added in level coordinates, then the
            // sum is turned back to world through ToWorld.
            return place.ToWorld(TurnedLevel4(anchor, place.Offset, place.Pivot) + local);
        }

        internal static Vector3 FootFloorPoint(int i)
        {
            if (!IsFoot(i))
            {
                return Vector3.zero;
            }
            // The foot floor lies at the exit's x and z at the foot floor height; a non-foot index
            // gives zero.
            return new Vector3(Instances[i].Exit.x, FootFloorAt(i), Instances[i].Exit.z);
        }

        internal static Vector3 FootFloorLevel4(int i)
        {
            if (!IsFoot(i))
            {
                return Vector3.zero;
            }
            return TurnedLevel4(FootFloorPoint(i), Instances[i].Offset, Instances[i].Pivot);
        }

        internal static Vector3 FootPlateauLevel4(int i, out float ahead, out float drop)
        {
            Vector3 floor = FootFloorLevel4(i);
            // A Shore foot's plateau lies 21 below and 98 back of its floor in level coordinates,
            // with its own edge; other feet use the floor and FootEdgeOf.
            if (IsFoot(i) && Instances[i].Kind == ChainKind.Shore)
            {
                ahead = ShorePadEdge;
                drop = 3f;
                return floor + new Vector3(0f, -21f, -98f);
            }
            FootEdgeOf(i, out ahead, out drop);
            return floor;
        }

        internal static Vector3 FootPlateauPoint(int i)
        {
            Vector3 floor = FootFloorPoint(i);
            if (!IsFoot(i) || Instances[i].Kind != ChainKind.Shore)
            {
                return floor;
            }
            // Only a Shore foot moves the plateau off the floor, 21 down and ShorePadAhead along z
            // in world space.
            return floor + new Vector3(0f, -21f, ShorePadAhead);
        }

        internal static Vector3 FootJoinLevel4(int i)
        {
            if (!IsFoot(i))
            {
                return Vector3.zero;
            }
            // Lifts the level-space foot floor by the foot lift and moves it 40 along z, undoing
            // those two terms of FootOf.
            return FootFloorLevel4(i) + new Vector3(0f, -FootFloorLift(Instances[i].Kind), 40f);
        }

        internal static void FootEdgeOf(int i, out float ahead, out float drop)
        {
            // Zeros are the result for an index that is not a foot.
            ahead = 0f;
            drop = 0f;
            // Follows the same case order as FootEdge for a run, but reads the placed Instances.
            if (DownDomeAt(i))
            {
                DomeFootEdge(Instances[i].Kind, out ahead, out drop);
                return;
            }
            if (DownNadirAt(i))
            {
                NadirFootEdge(out ahead, out drop);
                ahead -= SummitFoot(i) ? NadirPeakOverlap : 0f;
                return;
            }
            if (SummitFoot(i))
            {
                bool lastMap = Instances[i].Kind == ChainKind.Shore;
                ahead = lastMap ? 30f : 30f;
                drop = lastMap ? ShoreSummitDrop : 4f;
                return;
            }
            if (IsFoot(i))
            {
                FootEdge(Instances[i].Kind, out ahead, out drop);
            }
        }

        internal static Vector3 FootEdgePoint(int i)
        {
            float ahead;
            float drop;
            FootEdgeOf(i, out ahead, out drop);
            // The edge point lies drop below and ahead along z of the foot floor point.
            return FootFloorPoint(i) + new Vector3(0f, -drop, ahead);
        }

        /// <summary>Where the map after a descending foot is met, when that map is seamed onto the foot.</summary>
        internal static bool FootNextArrival(int i, out Vector3 arrival)
        {
            arrival = Vector3.zero;
            List<ChainBlock> run = Run;
            // Fails unless the block is a foot, Run is set and has exactly as many blocks as
            // Instances, and the next block is seamed onto this foot.
            if (!IsFoot(i) || run == null || run.Count != Instances.Count || !AfterDescentSeamed(run, i + 1))
            {
                return false;
            }
            ChainKind kind = run[i + 1].Kind;
            float start;
            float depth;
            SeamStartAt(run, i + 1, out start, out depth);
            // The next block's entry is taken from the vanilla exits and moved by that block's
            // placed offset.
            Vector3 entry = EntryAt(run, i + 1, VanillaExit) + Instances[i + 1].Offset;
            arrival = new Vector3(entry.x, entry.y + CampFloor(Before(kind)) - depth, entry.z + start);
            return true;
        }

        internal static bool HasCopies { get; private set; }

        internal static void ForgetInstances()
        {
            // Clears the placed list, the shore flat cache and the copies flag together, so later
            // index lookups return their defaults.
            Instances.Clear();
            FinalAscentShoreFlat.ForgetCached();
            HasCopies = false;
        }

        internal static Vector3 OffsetAt(int i)
        {
            return (i < 0 || i >= Instances.Count) ? Vector3.zero : Instances[i].Offset;
        }

        internal static Vector3 ExitAt(int i)
        {
            return (i < 0 || i >= Instances.Count) ? Vector3.zero : Instances[i].Exit;
        }

        internal static GameObject RootAt(int i)
        {
            return (i < 0 || i >= Instances.Count) ? null : Instances[i].Root;
        }

        internal static int CopyAt(int i)
        {
            return (i < 0 || i >= Instances.Count) ? 0 : Instances[i].Copy;
        }

        /// <summary>Every block that stands a summit of its own: descending domes past the first, every Kiln and each Citadel but the last.</summary>
        internal static List<int> SummitIndices()
        {
            List<int> result = new List<int>();
            foreach (ChainInstance placed in Instances)
            {
                // A descending dome counts whenever it is not at index 0, whatever its kind; any
                // other block counts if it is a Kiln, or a Citadel not in the chain's last slot.
                if ((placed.Down && IsDome(placed.Kind)) ? placed.Index > 0 : (placed.Kind == ChainKind.Kiln || (placed.Kind == ChainKind.Citadel && placed.Index < Instances.Count - 1)))
                {
                    result.Add(placed.Index);
                }
            }
            return result;
        }

        /// <summary>The index of every Kiln in the placed chain.</summary>
        internal static List<int> KilnIndices()
        {
            List<int> result = new List<int>();
            foreach (ChainInstance placed in Instances)
            {
                if (placed.Kind == ChainKind.Kiln)
                {
                    result.Add(placed.Index);
                }
            }
            return result;
        }

        /// <summary>A root is only trusted on a copy's owner: a fold hands it to its foot too.</summary>
        internal static bool TryOffsetOfRoot(GameObject root, out Vector3 offset)
        {
            // Only an owner entry (Owner equal to its own Index) matches, so a foot sharing the
            // same root is skipped; the first match wins, and no match gives a zero offset and
            // false.
            foreach (ChainInstance placed in Instances)
            {
                if (placed.Owner == placed.Index && placed.Root != null && placed.Root == root)
                {
                    offset = placed.Offset;
                    return true;
                }
            }
            offset = Vector3.zero;
            return false;
        }

        internal static ChainInstance DownOfRoot(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            foreach (ChainInstance placed in Instances)
            {
                // Returns the first owner entry that descends and has this root; a null root gives
                // null at once.
                if (placed.Down && placed.Owner == placed.Index && placed.Root == root)
                {
                    return placed;
                }
            }
            return null;
        }

        internal static ChainInstance FlatOfRoot(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            foreach (ChainInstance placed in Instances)
            {
                // Same search as DownOfRoot, but for the owner of a flat block.
                if (placed.Flat && placed.Owner == placed.Index && placed.Root == root)
                {
                    return placed;
                }
            }
            return null;
        }

        /// <summary>
        /// The chain as it actually resolved rather than as the player typed it, as a token for the log: each owner's chosen variant by its number, 0 where none is known.
        /// </summary>
        internal static string ChosenToken()
        {
            List<ChainBlock> resolved = new List<ChainBlock>();
            foreach (ChainInstance placed in Instances)
            {
                // Only owners look up their kind's variants; copies are logged with 0.
                FinalAscentSetup.BiomeVariants set = placed.Owner == placed.Index ? VariantsOf(placed.Kind) : null;
                // IndexOf returns -1 when the chosen name is not found, so adding 1 also gives 0
                // for an unknown name.
                int number = set != null && placed.Chosen != null ? System.Array.IndexOf(set.Names, placed.Chosen) + 1 : 0;
                resolved.Add(new ChainBlock(placed.Kind, number));
            }
            return Format(resolved);
        }
    }
}
