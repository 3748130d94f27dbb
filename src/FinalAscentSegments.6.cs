/*
 * Turns a chain of blocks into linked stages on the map and rewires the map's segments, campfires
 * and walls to match. WireChain first collects terrain, camp, day-night profile and biome root for
 * each block, taking them from the assignment places when their count matches the run and from the
 * map segments otherwise. It then builds or swaps special camps, creates one FinalAscentStage per
 * block and links consecutive stages of the same segment. Later passes set each campfire's role,
 * hide later roots, write each segment's first stage into its fields, replace the stock walls with
 * built wall pairs, and log the result. The remaining helpers supply summit and foot camps, camp
 * seats, wall distances and the stripping of the final camp.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentSegments
{
    /// <summary>
    /// Expects at least one block, because the last stage is read directly after the loops. Arrays
    /// and stages are indexed by block position in the run.
    /// </summary>
    private static void WireChain(
        MapHandler map, BiomeSelector[] selectors, List<ChainBlock> run)
    {
        int n = run.Count;
        // segmentOf[i] is the segment of block i. ChainIndex later relies on the blocks of one
        // segment being consecutive in the run.
        int[] segmentOf = FinalAscentChain.Groups(run);
        // The build walks the assignment, its view of the place. A count that disagrees is the
        // first sign that copies and assignment drifted apart.
        var places = FinalAscentChain.Instances;
        if (places.Count != n)
            Plugin.Log.LogError(
                Tag + " Builder: " + places.Count + " places for " + n + " blocks - copies missing, " +
                "the originals apply.");
        // These four arrays run parallel to the run, so the same index refers to the same block in
        // each of them.
        var terrain = new GameObject[n];
        var camp = new GameObject[n];
        var profile = new DayNightProfile[n];
        var root = new GameObject[n];
        for (int i = 0; i < n; i++)
        {
            ChainKind kind = run[i].Kind;
            MapHandler.MapSegment segment = FinalAscentChain.SegmentOf(map, kind);
            // A place is used only when the counts agree; otherwise every value below falls back
            // to what the map segment holds.
            var place = places.Count == n ? places[i] : null;
            terrain[i] = place != null ? place.Terrain : TerrainOf(segment);
            // Kiln and Citadel blocks start with no camp; they only get one from the summit
            // campfire built in the stage loop, and only if they are not last.
            camp[i] = kind == ChainKind.Kiln || kind == ChainKind.Citadel ? null
                : place != null ? place.Campfire : CampfireOf(segment);
            profile[i] = place != null && place.Profile != null ? place.Profile : ProfileOf(segment);
            // The root is the Biome that owns the terrain, inactive parents included; only when no
            // such Biome exists does the selector lookup by root type decide.
            var biome = terrain[i] != null ? terrain[i].GetComponentInParent<Biome>(true) : null;
            root[i] = biome != null ? biome.gameObject : RootOf(selectors, FinalAscentChain.RootType(kind));
        }
        // Each limit in one pass, before any stage copies one (see FinalAscentSolo.ExitCamp).
        for (int i = 0; i < n; i++)
        {
            // ExitCamp may return a different camp. It is written back into the place as well, so
            // HeadOf and later readers of places see the same object.
            GameObject exit = FinalAscentSolo.ExitCamp(i, camp[i], map);
            if (exit != camp[i]) { camp[i] = exit; if (places.Count == n) places[i].Campfire = exit; }
        }
        // Template walls are captured here, before the wall references are cleared further down.
        // They are later passed to CreateStageWallPairAt and BackWall.
        GameObject wallAhead = map.segments[3].wallNext != null
            ? map.segments[3].wallNext : map.segments[4].wallPrevious;
        GameObject wallBehind = map.segments[4].wallPrevious;
        var wallPool = new List<GameObject>();
        // segments, not activeSegments: a sibling's walls must be gone on a later visit too.
        foreach (var set in new[] { map.segments, map.variantSegments })
        {
            // Only slots 0 to 4 of each set are collected, matching the slot range cleared after
            // the stages are wired.
            for (int i = 0; i < set.Length && i <= 4; i++)
                if (set[i] != null) { wallPool.Add(set[i].wallNext); wallPool.Add(set[i].wallPrevious); }
        }
        var stages = new FinalAscentStage[n];
        for (int i = 0; i < n; i++)
        {
            ChainKind kind = run[i].Kind;
            GameObject stageCamp = camp[i];
            // Island blocks (Kiln, Citadel and an ascending Nadir) get a seat for their summit
            // camp, but only when another block follows, because SeatOf reads root[i + 1].
            bool islands = kind == ChainKind.Kiln || kind == ChainKind.Citadel
                || kind == ChainKind.Nadir && !run[i].Down;
            var seat = islands && i < n - 1 ? SeatOf(run, root, i) : null;
            // The branches are tested in order and the first match wins. A descending dome is
            // therefore handled before any kind-based branch.
            if (FinalAscentChain.DownDome(run, i) && places.Count == n)
            {
                stageCamp = DomeFootCamp(map, places[i], i == n - 1);
                camp[i] = stageCamp;
                places[i].Campfire = stageCamp;
            }
            else if (kind == ChainKind.Kiln && i < n - 1)
            {
                // A copy index of 0 or less keeps the plain name. Copy 1 gives the suffix "~2".
                int copy = FinalAscentChain.CopyAt(i);
                stageCamp = CreateKilnSummitCampfire(
                    map, terrain[i], HeadOf(places, camp, i), FinalAscentChain.LuggagePool(run[i + 1].Kind), i,
                    copy <= 0 ? "FA_KilnSummitCampfire" : "FA_KilnSummitCampfire~" + (copy + 1), null, seat,
                    false);
            }
            else if (kind == ChainKind.Citadel && i < n - 1)
            {
                int copy = FinalAscentChain.CopyAt(i);
                stageCamp = CreateKilnSummitCampfire(
                    map, terrain[i], HeadOf(places, camp, i), FinalAscentChain.LuggagePool(run[i + 1].Kind), i,
                    copy <= 0 ? "FA_CitadelSummitCampfire" : "FA_CitadelSummitCampfire~" + (copy + 1), null, seat,
                    false);
            }
            else if (FinalAscentChain.DownNadir(run, i) && places.Count == n)
            {
                stageCamp = NadirFootCamp(
                    map, places[i], terrain[i], i < n - 1 ? root[i + 1] : null,
                    FinalAscentChain.LuggagePool(run[i < n - 1 ? i + 1 : i].Kind), i == n - 1);
                camp[i] = stageCamp;
                places[i].Campfire = stageCamp;
            }
            else if (kind == ChainKind.Nadir && !run[i].Down && i < n - 1)
            {
                // The Nadir name always carries a suffix, so copy 0 is named "FA_NadirCampfire~1".
                stageCamp = CreateKilnSummitCampfire(
                    map, terrain[i], NadirCampTemplate(), FinalAscentChain.LuggagePool(run[i + 1].Kind), i,
                    "FA_NadirCampfire~" + (FinalAscentChain.CopyAt(i) + 1), FinalAscentChain.ExitAt(i),
                    seat, false);
                // This runs after the camp exists, so the summit floor can be kept relative to the
                // new camp.
                FinalAscentNadirBlock.KeepSummitFloor(root[i], stageCamp);
                TellNadirSeat(stageCamp);
            }
            else if (run[i].Down && places.Count == n)
            {
                stageCamp = DescentCamps(map, places[i], terrain[i], stageCamp,
                    i < n - 1 ? root[i + 1] : null, FinalAscentChain.LuggagePool(run[i < n - 1 ? i + 1 : i].Kind));
                camp[i] = stageCamp;
                places[i].Campfire = stageCamp;
            }
            GameObject next = null;
            // When the next block has its own entry camp, that camp becomes this stage's campfire.
            // The camp built above moves to Dressing and is doused later.
            GameObject nextOwn = i < n - 1 ? FinalAscentSolo.OwnEntryCamp(i + 1) : null;
            // A Kiln that follows a descending block also gets a statue at its own entry camp.
            if (nextOwn != null && places.Count == n && places[i + 1].Kind == ChainKind.Kiln && places[i].Down)
                KilnOwnCampStatue(map, places[i + 1], nextOwn);
            // With no own entry camp, a descending dome in the next block still gets a camp at its
            // top, built with this block's root.
            if (nextOwn == null && i < n - 1 && places.Count == n && FinalAscentChain.DownDome(run, i + 1))
                nextOwn = DomeTopCamp(map, places[i + 1], terrain[i + 1], root[i]);
            if (nextOwn != null)
            {
                next = stageCamp;
                stageCamp = nextOwn;
                if (FinalAscentChain.RootType(kind) == Biome.BiomeType.Peak)
                    FinalAscentSolo.OwnHolder(nextOwn);
            }
            // Empty marker objects named per block, parented to the map. They are created only for
            // non-last descending Shore, dome and Nadir blocks and for Citadel blocks, and are
            // handed to the stage as Stays.
            GameObject stayStill = null;
            if (kind == ChainKind.Shore && run[i].Down && i < n - 1)
            {
                stayStill = new GameObject("FA_ShoreStays~" + (i + 1));
                stayStill.transform.SetParent(map.transform, false);
            }
            else if (FinalAscentChain.DownDome(run, i) && i < n - 1)
            {
                stayStill = new GameObject("FA_DomeStays~" + (i + 1));
                stayStill.transform.SetParent(map.transform, false);
            }
            else if (FinalAscentChain.DownNadir(run, i) && i < n - 1)
            {
                stayStill = new GameObject("FA_NadirStays~" + (i + 1));
                stayStill.transform.SetParent(map.transform, false);
            }
            else if (kind == ChainKind.Citadel && i < n - 1)
            {
                int copy = FinalAscentChain.CopyAt(i);
                stayStill = new GameObject(copy <= 0 ? "FA_CitadelStays" : "FA_CitadelStays~" + (copy + 1));
                stayStill.transform.SetParent(map.transform, false);
            }

            // ChainIndex is the position inside the segment: with segmentOf = [0, 1, 1, 2], block
            // 2 gets 2 - IndexOf(1) = 2 - 1 = 1.
            stages[i] = new FinalAscentStage
            {
                Kind = kind,
                Type = FinalAscentChain.StageType(kind),
                Presence = FinalAscentChain.RootType(kind),
                Title = FinalAscentChain.Title(kind),
                Root = root[i],
                Terrain = terrain[i],
                Campfire = stageCamp,
                NextOwnCamp = nextOwn != null,
                Dressing = next,
                Profile = profile[i],
                SegmentIndex = segmentOf[i],
                ChainIndex = i - System.Array.IndexOf(segmentOf, segmentOf[i]),
                TerrainOnly = FinalAscentChain.TerrainOnly(run, i),
                Ordinal = i,
                Copy = FinalAscentChain.CopyAt(i),
                Stays = stayStill,
                Solo = places.Count == n ? places[i].Solo : FinalAscentChain.IsSolo(run, i)
            };
        }

        // Stages of one segment follow each other; the first of a segment is what it shows.
        for (int i = 0; i < n; i++)
        {
            // Next is set only between neighbours in the same segment, so a null Next on a
            // non-last stage marks a segment boundary.
            if (i + 1 < n && segmentOf[i + 1] == segmentOf[i])
                stages[i].Next = stages[i + 1];
            if (stages[i].ChainIndex == 0)
            {
                // Both tables start at the segment's first stage; what the segment shows starts
                // with that stage too.
                FirstStage[segmentOf[i]] = stages[i];
                VisibleStage[segmentOf[i]] = stages[i];
            }
        }
        for (int i = 0; i < n; i++)
            if (stages[i].Dressing != null) FinalAscentSolo.Douse(stages[i].Dressing, i);
        FinalAscentSolo.AfterStages(stages);

        // Pass 2: wire each stage's campfire: within a segment it hands over to the next stage,
        // at a segment's end it advances the group, and the last one ends the chain.
        for (int i = 0; i < n; i++)
        {
            FinalAscentStage stage = stages[i];
            // Stages without a campfire are skipped here, so they get no role and are never moved
            // or hidden.
            if (stage.Campfire == null) continue;
            // Inactive child campfires are included, so fires that are currently switched off
            // still receive their role.
            var fires = stage.Campfire.GetComponentsInChildren<Campfire>(true);
            if (stage.Next != null)
                RegisterStageCampfires(stage.Campfire, stage);
            else if (i < n - 1)
            {
                ChainKind next = run[i + 1].Kind;
                // A last Kiln or Citadel after this stage jumps straight to TheKiln. Otherwise the
                // next segment is taken, capped at TheKiln; for example segmentOf[i] = 1 gives
                // (Segment)2.
                Segment advance = (next == ChainKind.Kiln || next == ChainKind.Citadel) && i + 1 == n - 1
                    ? Segment.TheKiln : (Segment)Mathf.Min(segmentOf[i] + 1, (int)Segment.TheKiln);
                foreach (var fire in fires)
                {
                    fire.advanceToSegment = advance;
                    GroupExitFires.Add(fire);
                }
            }
            else
            {
                // Fires of the final stage are collected as terminal; the camp they sit in is
                // stripped below.
                foreach (var fire in fires) TerminalFires.Add(fire);
            }

            // With an own camp, only the first stage of a segment keeps its campfire active. The
            // replaced dressing stays visible only for block 0.
            if (stage.NextOwnCamp)
            {
                if (stage.ChainIndex > 0) stage.Campfire.SetActive(false);
                if (i > 0 && stage.Dressing != null) stage.Dressing.SetActive(false);
            }
            else if (!stage.TerrainOnly && stage.Root != null && stage.Campfire.transform.IsChildOf(stage.Root.transform))
            {
                stage.Campfire.transform.SetParent(map.transform, true);
                if (stage.ChainIndex > 0) stage.Campfire.SetActive(false);
            }
            else if (stage.Solo && stage.ChainIndex > 0)
            {
                if (stage.Root == null || !stage.Campfire.transform.IsChildOf(stage.Root.transform))
                    stage.Campfire.SetActive(false);
            }
        }
        // Nothing continues behind the last stage.
        if (stages[n - 1].Campfire != null) StripLastCamp(stages[n - 1].Campfire);

        // Stages sharing the previous stage's root keep the terrain off; the rest get it switched
        // back on, and their roots are hidden until reached.
        var groupRoots = new List<GameObject>();
        // Stages that open a segment are left as they are. Only stages in the middle of a segment
        // are compared with their predecessor.
        for (int i = 1; i < n; i++)
        {
            FinalAscentStage stage = stages[i];
            if (stage.ChainIndex == 0) continue;
            // A shared root means the predecessor already shows this place, so the second terrain
            // stays off.
            if (stage.Root == stages[i - 1].Root && stage.Terrain != null) stage.Terrain.SetActive(false);
            else if (stage.Root != stages[i - 1].Root)
            {
                if (stage.Terrain != null) stage.Terrain.SetActive(true);
                groupRoots.Add(stage.Root);
            }
        }
        // Roots are hidden in one pass after the loop, so a root repeated in the list does no
        // harm.
        foreach (var hidden in groupRoots)
            if (hidden != null) hidden.SetActive(false);

        // The private _biome field is reached by reflection. If it is not found, the
        // null-conditional call below skips setting the biome.
        var biomeField = AccessTools.Field(typeof(MapHandler.MapSegment), "_biome");
        // One stage per occupied segment; the handler switches terrain from it.
        for (int i = 0; i < map.segments.Length && i <= 4; i++)
        {
            MapHandler.MapSegment s = map.segments[i];
            if (s == null) continue;
            FinalAscentStage first = Get(FirstStage, i);
            if (first != null)
            {
                SegmentParentField.SetValue(s, first.Terrain);
                SegmentCampfireField.SetValue(s, first.Campfire);
                DayNightProfileField.SetValue(s, first.Profile);
                biomeField?.SetValue(s, first.Presence);
            }
            else
            {
                // An unused slot: something must exist so nothing null-checks break.
                var dummy = new GameObject("FA_Seg" + i);
                dummy.transform.SetParent(map.transform, false);
                var terrainDummy = new GameObject("Terrain");
                terrainDummy.transform.SetParent(dummy.transform, false);
                SegmentParentField.SetValue(s, terrainDummy);
                SegmentCampfireField.SetValue(s, null);
            }
        }
        // Both segment sets' pooled walls are hidden. Only map.segments has its references
        // cleared, so the built pairs below can take their place.
        foreach (var w in wallPool) if (w != null) w.SetActive(false);
        for (int i = 0; i < map.segments.Length && i <= 4; i++)
            if (map.segments[i] != null) { map.segments[i].wallNext = null; map.segments[i].wallPrevious = null; }

        // The final stage gets no pair. Keys start at 100, so stage index 3 uses key 103.
        for (int i = 0; i < n - 1; i++)
        {
            Vector3? fire = FireOf(stages[i].Campfire);
            if (fire == null) continue;
            int key = 100 + i;
            float ahead = WallAheadAt(run, i);
            float behind = WallBehindAt(run, i);
            // Distances for an own camp come from the kind that Before gives for the next block,
            // not from this block.
            if (stages[i].NextOwnCamp)
            {
                var ownKind = FinalAscentChain.Before(run[i + 1].Kind);
                ahead = WallAhead(ownKind);
                behind = WallBehind(ownKind);
            }
            else if (run[i + 1].Kind == ChainKind.Shore && !run[i + 1].Down
                && FinalAscentChain.ShoreDescends(run[i].Kind))
            {
                // Behind is capped at 70.75 when an ascending Shore follows a block from which the
                // shore descends.
                behind = Mathf.Min(behind, 70.75f);
            }
            // DescentWalls adjusts both distances only for stages without an own camp.
            if (!stages[i].NextOwnCamp) DescentWalls(run, i, ref behind, ref ahead);
            // The behind distance is passed negated.
            FinalAscentBuilder.CreateStageWallPairAt(key, wallAhead, (Vector3)fire, ahead, -behind, wallBehind);
            FinalAscentBuilder.StageWallObjects(key, out var built, out var builtBehind);
            // The band gets a root only for copies of a Mesa block (copy index above 0); the first
            // Mesa gets null.
            if (run[i + 1].Kind == ChainKind.Mesa && run[i + 1].Mod == null)
                FinalAscentBuilder.MarkMesaBand(builtBehind, FinalAscentChain.CopyAt(i + 1) > 0 ? stages[i + 1].Root : null);
            // At a segment boundary the pair is dropped from the stage registry and becomes the
            // map's wall between the two segments. Inside a segment the stage keeps the key.
            if (stages[i].Next == null) { FinalAscentBuilder.ForgetStageWalls(key); map.segments[segmentOf[i]].wallNext = built; map.segments[segmentOf[i + 1]].wallPrevious = builtBehind; continue; }
            stages[i].WallKey = key;
        }
        FinalAscentStartCamp.BackWall(map, wallBehind);
        // If segment 0 has no wall ahead after this, an inactive placeholder fills wallNext so the
        // field is never null.
        if (map.segments.Length > 0 && map.segments[0] != null && map.segments[0].wallNext == null)
        {
            var parked = new GameObject("FA_NoWallNext");
            parked.transform.SetParent(map.transform, false);
            parked.SetActive(false);
            map.segments[0].wallNext = parked;
        }
        // The tomb gate is applied from the room only when the chain contains copies.
        if (FinalAscentChain.HasCopies) FinalAscentTombGate.ApplyFromRoom();

        for (int i = 0; i < n; i++)
        {
            FinalAscentStage stage = stages[i];
            // The labels follow the pass-2 cases: no fire, handing to the next stage, advancing
            // the group, and the final fire.
            string fireState = stage.Campfire == null ? "ohne Feuer"
                : stage.Next != null ? "Etappenfeuer"
                : i < n - 1 ? "Gruppenfeuer" : "letztes Feuer";
            Vector3? firePos = FireOf(stage.Campfire);
            Plugin.Log.LogInfo(Tag + " Builder stage " + (i + 1) + "/" + n + ": " + stage.Kind
                + (stage.Copy > 0 ? "~" + (stage.Copy + 1) : "")
                + " in segment " + stage.SegmentIndex + "." + stage.ChainIndex
                + " ('" + (stage.Terrain != null ? stage.Terrain.name : "-") + "'), " + fireState
                + (firePos != null ? " at " + FinalAscentBuilder.Fmt(firePos.Value) : "")
                + (stage.WallKey >= 0 ? ", wall pair " + stage.WallKey : "")
                + (stage.NextOwnCamp ? " (own camp '" + stage.Campfire.name + "' of slot " + (i + 2) + "; exit "
                    + (stage.Dressing != null ? "'" + stage.Dressing.name + "' without fire)" : "none)") : "")
                + ".");
        }
        FinalAscentSolo.AfterWire(stages);
    }

    /// <summary>The descent walk down Nadir slot <paramref name="place"/>: the island camp at the
    /// slab's foot. The LAST slot has no walk - there only an end marker at the exit is placed.
    /// The statue backs away from the slab's drop and the bags sit beside it; the next group's
    /// root is hidden until its own fire frees it.</summary>
    private static GameObject NadirFootCamp(
        MapHandler map, ChainInstance place, GameObject terrain, GameObject next, SpawnPool pool, bool last)
    {
        // The last slot gets only an empty marker at the exit point, and that marker is returned
        // in place of a camp.
        if (last)
        {
            var end = new GameObject("FA_DescentFootEnd~" + (place.Index + 1));
            end.transform.SetParent(map.transform, false);
            end.transform.position = place.Exit;
            Plugin.Log.LogInfo(Tag + " Builder descending Nadir slot " + (place.Index + 1)
                + " (last): no camp on its slab or island, the "
                + "stage ends at " + FinalAscentBuilder.Fmt(place.Exit) + " before the summit.");
            return end;
        }
        // Statue and bag offsets are given relative to the camp, with the statue on the opposite
        // side from the bags.
        var seat = new CampSeat
        {
            Statue = new Vector3(6f, 0f, -6f),
            Bags = [new Vector3(-6f, 0f, -3f), new Vector3(-3f, 0f, -8f)]
        };
        // The next group's root is hidden only if it differs from this slot's own root.
        if (next != null && next != place.Root) seat.Hidden = next.transform;
        var camp = CreateKilnSummitCampfire(
            map, terrain, NadirCampTemplate(), pool, place.Index, "FA_NadirFootCampfire~" + (place.Index + 1),
            place.Exit, seat, true);
        Plugin.Log.LogInfo(Tag + " Builder descending Nadir slot " + (place.Index + 1)
            + ": no camp on its slab (top " + FinalAscentBuilder.Fmt(place.Top) + "), island camp " + (camp != null
                ? "'" + camp.name + "' at " + FinalAscentBuilder.Fmt(FireOf(camp) ?? place.Exit) + " ends the stage" : "MISSING") + ".");
        return camp;
    }

    /// <summary>The camp a summit campfire copies from: a solo block's own head camp if it has
    /// one, else the previous stage's camp.</summary>
    private static GameObject HeadOf(List<ChainInstance> places, GameObject[] camp, int i)
    {
        // Places are trusted only when their count matches the camp array, as in WireChain.
        var me = places.Count == camp.Length ? places[i] : null;
        if (me != null && me.Solo && me.HeadCamp != null) return me.HeadCamp;
        // For block 0 without a head camp there is no previous camp, so null is returned.
        return i > 0 ? camp[i - 1] : null;
    }

    /// <summary>Where a summit camp's statue and bags sit, which following block it hides, and
    /// which standing objects it must be reconciled with afterwards.</summary>
    private static CampSeat SeatOf(
        List<ChainBlock> run, GameObject[] root, int i)
    {
        var seat = new CampSeat();
        ChainKind kind = run[i].Kind;
        // Callers pass only i < n - 1, so root[i + 1] exists.
        GameObject displaces = root[i + 1];
        // A following block that shares this root is not hidden.
        if (displaces != null && displaces != root[i]) seat.Hidden = displaces.transform;
        // Reconciling afterwards applies to a Nadir block and to a Kiln directly followed by a
        // Nadir.
        bool last = kind == ChainKind.Nadir || (kind == ChainKind.Kiln && run[i + 1].Kind == ChainKind.Nadir);
        if (kind == ChainKind.Nadir)
        {
            seat.Statue = new(4f, 0f, -5f);
            seat.Bags = [new(-6f, 0f, -2f), new(-3f, 0f, -7f)];
            // The Nadir summit floor is reconciled with the camp after it is placed.
            var floor = FinalAscentNadirBlock.SummitFloorOf(root[i]);
            if (floor != null) seat.After.Add(floor);
        }
        if (last)
        {
            // Only a following root that is active at wiring time is added; otherwise a warning is
            // logged instead.
            if (seat.Hidden != null && displaces.activeInHierarchy) seat.After.Add(displaces.transform);
            else if (seat.Hidden != null) Plugin.Log.LogWarning(Tag + " Builder: block after place " + (i + 1) + " is not standing during wiring - camp not reconciled with it afterwards.");
        }
        return seat;
    }

    /// <summary>Logs where the Nadir summit statue stands: its distance to the fire and the
    /// nearest drop around it.</summary>
    private static void TellNadirSeat(GameObject camp)
    {
        var seat = camp != null ? camp.GetComponentInChildren<RespawnChest>(true) : null;
        var fire = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
        // Nothing is logged unless both a statue chest and a campfire exist under the camp.
        if (seat == null || fire == null) return;
        Vector3 s = seat.transform.position, f = fire.transform.position;
        // The distance ignores height and uses only x and z.
        float distance = Vector2.Distance(new(s.x, s.z), new(f.x, f.z));
        Transform[] shallowExempt = [camp.transform];
        // A NaN height means no surface was found under the statue, and the drop scan is skipped.
        float top = FinalAscentBuilder.TopOf(shallowExempt, s, 6f);
        string blocked = "n/a";
        if (!float.IsNaN(top))
        {
            float nearest = float.PositiveInfinity;
            // Sixteen rays at 22.5° each cover the full circle. Each ray steps outward from 3 m in
            // 0.5 m steps and stops once it reaches the nearest drop already found.
            for (int k = 0; k < 16; k++)
            {
                float angle = k * 22.5f * Mathf.Deg2Rad;
                Vector3 step = new(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                for (float r = 3f; r <= BagTilt && r < nearest; r += 0.5f)
                {
                    Vector3 p = new Vector3(s.x, top, s.z) + step * r;
                    float up = FinalAscentBuilder.TopOf(shallowExempt, p, 3f);
                    // A drop is a missing surface or one more than 1.5 below the statue's top.
                    if (float.IsNaN(up) || up < top - 1.5f) nearest = r;
                }
            }
            // Infinity means no drop was found within the scanned range.
            blocked = float.IsPositiveInfinity(nearest) ? "> 20 m" : $"{nearest:F1} m";
        }
        Plugin.Log.LogInfo(Tag + " Builder: Nadir summit statue " + FinalAscentBuilder.Fmt(s)
            + $" stands {distance:F1} m from the fire " + FinalAscentBuilder.Fmt(f)
            + ", nearest drop " + blocked + ".");
    }

    /// <summary>How far the wall ahead of a stage's fire stands, by block kind.</summary>
    private static float WallAhead(ChainKind kind) => kind == ChainKind.Nadir
        ? FinalAscentChain.NadirWalkEnd.z + 4f - FinalAscentChain.NadirCamp.z
        : FinalAscentChain.Slot(kind) switch
        {
            0 => 44f,
            1 => 27f,
            2 => 64f,
            3 => 51f,
            _ => FootStatueNear
        };

    /// <summary>
    /// Nadir distances are derived from NadirCamp.z; all other kinds are chosen by their slot.
    /// </summary>
    private static float WallBehind(ChainKind kind) => kind == ChainKind.Nadir
        ? FinalAscentChain.NadirCamp.z - 389f
        : FinalAscentChain.Slot(kind) switch
        {
            0 => 150f,
            1 => 149f,
            2 => ShoreWallBehind,
            3 => 21f,
            _ => 30f
        };

    private static float WallAheadAt(List<ChainBlock> run, int i)
    {
        // A solo block's own value wins. NaN means it has none, and the value by kind is used
        // instead.
        float solo = FinalAscentChain.SoloAt(i) ? FinalAscentSolo.Of(run[i].Kind).WallAhead : float.NaN;
        if (!float.IsNaN(solo)) return solo;
        return WallAhead(run[i].Kind);
    }

    private static float WallBehindAt(List<ChainBlock> run, int i)
    {
        // The solo override is read from the block's instance, not from its kind.
        float solo = FinalAscentChain.SoloAt(i) ? FinalAscentSolo.WallBehindOf(FinalAscentChain.Instances[i]) : float.NaN;
        if (!float.IsNaN(solo)) return solo;
        return WallBehind(run[i].Kind);
    }

    /// <summary>The camp behind the final ascent fire: its fires are switched off or spent, its
    /// luggage and respawn statue are switched off.</summary>
    internal static GameObject StrippedCamp { get; private set; }

    /// <summary>
    /// This is true only during a chain build, and then only once a last camp was stripped or when
    /// the chain ends on a Nadir.
    /// </summary>
    internal static bool PeakAtLastCamp => FinalAscentBuilder.ChainBuild
        && (StrippedCamp != null || FinalAscentChain.Last == ChainKind.Nadir);

    private static void StripLastCamp(GameObject camp)
    {
        StrippedCamp = camp;
        int fires = 0, luggage = 0, chests = 0;
        foreach (var fire in camp.GetComponentsInChildren<Campfire>(true))
        {
            // Each fire is noted as doused before it is switched off or spent.
            FinalAscentCampfireFood.NoteDoused(fire.transform);
            // A fire on the camp object itself cannot be deactivated without deactivating the
            // whole camp.
            if (fire.gameObject == camp)
            {
                // The fire hangs directly on the stripped camp - disabling that would take the whole
                // camp down with it. Spent in place instead.
                Plugin.Log.LogWarning(Tag + " Builder: fire hangs directly on '" + camp.name + "' - spent instead of switched off.");
                FinalAscentSolo.Snuff(fire, camp);
            }
            else fire.gameObject.SetActive(false);
            fires++;
        }
        foreach (var ob in camp.GetComponentsInChildren<Luggage>(true)) { ob.gameObject.SetActive(false); luggage++; }
        foreach (var chest in camp.GetComponentsInChildren<RespawnChest>(true))
        { (chest.transform.parent != null && chest.transform.parent != camp.transform ? chest.transform.parent : chest.transform).gameObject.SetActive(false); chests++; }
        Plugin.Log.LogInfo(Tag + " Builder: last camp '" + camp.name + "' without fire (" + fires + "), luggage (" + luggage + ") and statue (" + chests + ").");
    }

    private static float? _campFogZ;
    internal static float? CampFogZ { get => _campFogZ; private set => _campFogZ = value; }
}
