using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

internal static partial class FinalAscentBuilder
{
    private static string PropsPerPlace()
    {
        // Outside a chain run the list is empty, so only the total and the outside count are
        // reported.
        List<ChainInstance> insts = _chainRun != null ? FinalAscentChain.Instances : new List<ChainInstance>();
        // One line per place: how many spawner props hang below it. Places sharing a root are
        // listed together under the first one.
        var rootAt = new Dictionary<Transform, int>();
        var kindAt = new string[insts.Count];
        for (int i = 0; i < insts.Count; i++)
        {
            ChainInstance inst = insts[i];
            string tag = inst.Kind + (inst.ModId != null ? "/" + inst.ModId : "");
            // A place without a root still gets a tag built above but keeps a null entry, so it
            // never shows up in the list.
            if (inst.Root == null)
                continue;
            // Several places sharing a root are counted once; the later tags are appended to the
            // first index's label.
            if (rootAt.TryGetValue(inst.Root.transform, out int other))
            {
                kindAt[other] += "+" + tag;
                continue;
            }
            rootAt[inst.Root.transform] = i;
            kindAt[i] = tag;
        }
        int[] perPlace = new int[insts.Count];
        int total = 0, inside = 0;
        // Spawners sit just below the owning generator; decor doesn't count. Don't assume a fixed
        // depth: the place is found by walking up the parents.
        var walked = new HashSet<Transform>();
        foreach (LevelGenStep step in Object.FindObjectsByType<LevelGenStep>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // The same transform is counted only once even if FindObjectsByType returns it twice.
            if (step == null || !walked.Add(step.transform))
                continue;
            Transform br = step.transform;
            int owned = 0;
            for (int k = 0; k < br.childCount; k++)
            {
                string cn = br.GetChild(k).name;
                // Only children named like clones or spawners count as spawner props.
                if (cn.EndsWith("(Clone)", System.StringComparison.Ordinal) || cn.EndsWith(" (spawner)", System.StringComparison.Ordinal))
                    owned++;
            }
            if (owned == 0)
                continue;
            total += owned;
            int placeIdx = -1;
            // The nearest ancestor that is a place root owns the props; if none is found they are
            // counted as outside all places.
            for (Transform t = br; t != null && placeIdx < 0; t = t.parent)
                if (rootAt.TryGetValue(t, out int j))
                    placeIdx = j;
            if (placeIdx >= 0)
                perPlace[placeIdx] += owned;
            else
                inside += owned;
        }
        var lines = new List<string>();
        for (int i = 0; i < insts.Count; i++)
        {
            // Only indices that are a root's first owner are printed; merged ones have their tags
            // on that line.
            if (kindAt[i] != null && rootAt.ContainsValue(i))
                lines.Add($"{i} {kindAt[i]} {perPlace[i]}");
        }
        return $"{total} spawner props (decor not counted), outside places {inside}" +
            (lines.Count > 0 ? "; per place: " + string.Join(", ", lines) : "") + ".";
    }

    // Height of 'probe' above the ground below it (its own colliders don't count), at most MesaLift.
    internal static float HeightAboveGround(GameObject probe)
    {
        if (probe == null)
            return 0f;
        // The ray starts 10 above the probe so the ground directly beneath is hit even when the
        // probe sits on it.
        RaycastHit[] hits = Physics.RaycastAll(probe.transform.position + Vector3.up * 10f, Vector3.down,
            300f, ~0, QueryTriggerInteraction.Ignore);
        float ground = float.NaN;
        for (int i = 0; i < hits.Length; i++)
        {
            Transform t = hits[i].collider != null ? hits[i].collider.transform : null;
            // Hits more than 0.5 above the probe are ceilings or overhangs, not the ground it
            // stands on.
            if (t == null || t.IsChildOf(probe.transform) || hits[i].point.y > probe.transform.position.y + 0.5f)
                continue;
            if (float.IsNaN(ground) || hits[i].point.y > ground)
                ground = hits[i].point.y;
        }
        // With no ground found the height is taken as 0, not as unknown.
        if (float.IsNaN(ground))
            return 0f;
        return Mathf.Clamp(probe.transform.position.y - ground, 0f, MesaLift);
    }

    // Stage wall pair around 'center': a top wall 'above' and a bottom wall 'below' along z, the
    // bottom one cloned from 'bottomTemplate' when given.
    internal static void CreateStageWallPairAt(int segmentIndex, GameObject source, Vector3 center,
        float above, float below, GameObject bottomTemplate = null)
    {
        if (source == null)
        {
            Plugin.Log.LogWarning($"{Tag}   Segment {segmentIndex}: no wall as template - no divider.");
            return;
        }

        Vector3 top = center + new Vector3(0f, 0f, above);
        Vector3 bottom = center + new Vector3(0f, 0f, below);

        StageWallPair pair = new StageWallPair
        {
            Top = CloneWall(source, top, $"FA_StageWallTop_{segmentIndex}"),
            Bottom = CloneWall(bottomTemplate != null ? bottomTemplate : source, bottom,
                $"FA_StageWallBottom_{segmentIndex}"),
        };
        StageWalls[segmentIndex] = pair;
        Plugin.Detail($"{Tag}   Divider pair {segmentIndex} around {Fmt(center)}: top {Fmt(top)} " +
            $"('{source.name}'), bottom {Fmt(bottom)} ('{(bottomTemplate != null ? bottomTemplate : source).name}').");
    }

    private static GameObject CloneWall(GameObject source, Vector3 position, string name, bool flip = false)
    {
        if (source == null)
            return null;
        // A flip turns the clone 180 degrees around its own up axis.
        Quaternion rot = flip ? source.transform.rotation * Quaternion.Euler(0f, 180f, 0f) : source.transform.rotation;
        GameObject clone = Object.Instantiate(source, position, rot);
        clone.name = name;
        // Photon views are taken off the clones so the local copies don't take part in network
        // sync.
        foreach (PhotonView view in clone.GetComponentsInChildren<PhotonView>(true))
            Object.Destroy(view);
        clone.transform.SetParent(WallHolder(), true);
        // Clones start switched off; the segment enter, advance and leave calls decide when they
        // show.
        clone.SetActive(false); // follows the switches from the first moment
        return clone;
    }

    // Nearest flat ground around 'center': the spot with the smallest height difference to the fire
    // and the shortest distance to the preferred spot wins.
    // When 'after' is set (the generators the stage switch activates), the spot must also carry
    // there. If nothing carries exactly, the spot with the smaller misfit between before/after wins;
    // if nothing carries at all, only the current ground counts.
    internal static Vector3 FindFlatSpot(GameObject terrain, Vector3 center, Vector3 preferred, List<Vector3> taken, float minGap, IList<Transform> after = null)
    {
        if (after != null && after.Count > 0)
        {
            Vector3? both = FlatSpot(terrain, center, preferred, taken, minGap, after, MaxMisfit);
            if (both != null)
                return both.Value;
            // Second pass with a 6-unit misfit allowance; past that only the current ground
            // counts.
            Vector3? compromise = FlatSpot(terrain, center, preferred, taken, minGap, after, 6f);
            if (compromise != null)
            {
                Plugin.Log.LogWarning($"{Tag}   Next to " + Fmt(center) + " nothing carries exactly before and after the stage switch - best compromise.");
                return compromise.Value;
            }
            Plugin.Log.LogWarning($"{Tag}   Next to " + Fmt(center) + " nothing carries before and after the stage switch - only the current ground counts.");
        }
        // With 'after' null, FlatSpot always returns a value (the preferred spot if nothing is
        // found), so .Value cannot throw here.
        return FlatSpot(terrain, center, preferred, taken, minGap, null, 0f).Value;
    }

    private static Vector3? FlatSpot(GameObject terrain, Vector3 center, Vector3 preferred, List<Vector3> taken, float minGap, IList<Transform> after, float maxMisfit)
    {
        // Only on the biome's own ground: a different level part close by must not be read as a
        // flat surface.
        GameObject zone = terrain;
        Biome zoneBiome = terrain != null ? terrain.GetComponentInParent<Biome>(true) : null;
        if (zoneBiome != null)
            zone = zoneBiome.gameObject;
        var offsets = new List<Vector3> { center + preferred };
        // Twelve directions 30 degrees apart on six rings from 2 to 8 units give 72 candidates
        // after the preferred spot; the preferred one comes first and wins ties.
        float[] ats = { 2f, 3f, 4f, 5f, 6.5f, 8f };
        foreach (float at in ats)
        {
            for (int k = 0; k < 12; k++)
            {
                float ang = k * 30f * Mathf.Deg2Rad;
                offsets.Add(center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * at);
            }
        }
        Vector3 prefPos = center + preferred;
        Vector3 best = prefPos;
        float bestScore = float.MaxValue;
        float bestDy = 0f;
        float bestMisfit = 0f;
        bool found = false;
        foreach (Vector3 offset in offsets)
        {
            bool blocked = false;
            foreach (Vector3 prev in taken)
            {
                // Squared distances are compared, which avoids a square root per candidate.
                if ((prev - offset).sqrMagnitude < minGap * minGap)
                {
                    blocked = true;
                    break;
                }
            }
            if (blocked)
                continue;
            Vector3 p = SnapToGround(zone, offset, 0f);
            // An unchanged height means SnapToGround found no ground and returned the point as it
            // was, so the spot is skipped.
            if (Mathf.Approximately(p.y, offset.y))
                continue;
            float misfit = 0f;
            if (after != null)
            {
                float higher = TopOf(after, p, 6f);
                // Only the generators in 'after' count here, so a spot whose ground vanishes after
                // the stage switch is dropped.
                if (float.IsNaN(higher)) continue; // hangs in the air after the switch
                misfit = Mathf.Abs(higher - p.y);
                if (misfit > maxMisfit) continue; // falls away after the switch
            }
            float dy = Mathf.Abs(p.y - center.y);
            float dist = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(prefPos.x, prefPos.z));
            // Misfit weighs eight times the height difference and distance a quarter, so one unit
            // of misfit costs as much as 32 units of sideways distance.
            float score = dy + dist * 0.25f + misfit * 8f;
            if (score < bestScore)
            {
                bestScore = score;
                best = p;
                bestDy = p.y - center.y;
                bestMisfit = misfit;
                found = true;
            }
        }
        if (!found && after != null)
            return null;
        if (!found)
            Plugin.Log.LogWarning($"{Tag}   No ground anywhere next to " + Fmt(center) + " - the fire's height applies.");
        else
            Plugin.Detail($"{Tag}   Spot {Fmt(best)}, {bestDy:F1} below the fire, " +
                $"{Vector2.Distance(new Vector2(best.x, best.z), new Vector2(center.x, center.z)):F1} to the side" +
                (after != null ? $", {bestMisfit:F1} from the ground after the switch." : "."));
        // The chosen spot is reserved even when nothing was found, so later calls keep 'minGap'
        // away from it.
        taken.Add(best);
        return best;
    }

    // Top face under a point: the highest collider hit in a vertical window of ±'window' around
    // the point, among the given roots' colliders only. NaN if nothing counts.
    internal static float TopOf(IList<Transform> roots, Vector3 point, float window)
    {
        float highest = float.NaN;
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * window, Vector3.down, window * 2f,
            ~0, QueryTriggerInteraction.Ignore);
        // Always the topmost face under the point - the order of the hits must not decide which
        // surface counts here.
        foreach (RaycastHit hit in hits)
        {
            Transform t = hit.collider != null ? hit.collider.transform : null;
            // A hit at or below the current best can be skipped before the root test, because only
            // a higher face can replace it.
            if (t == null || (!float.IsNaN(highest) && hit.point.y <= highest))
                continue;
            foreach (Transform r in roots)
            {
                // The first matching root is enough; the remaining roots are not checked.
                if (r != null && t.IsChildOf(r))
                {
                    highest = hit.point.y;
                    break;
                }
            }
        }
        return highest;
    }

    // The exact ground height under a point, measured on 'terrain' only (switched on for the
    // measurement if needed).
    internal static Vector3 SnapToGround(GameObject terrain, Vector3 point, float tolerance = 0f)
    {
        if (terrain == null)
            return point;
        bool wasActive = terrain.activeSelf;
        // Raycasts miss inactive colliders, so the terrain is switched on for the measurement and
        // then set back to its earlier state.
        terrain.SetActive(true);
        // Without the sync the raycast would still use the colliders' old positions after the
        // activation.
        Physics.SyncTransforms();
        // The ray starts 300 above the point and runs 900, covering ground up to 600 below it.
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 300f, Vector3.down, 900f, ~0,
            QueryTriggerInteraction.Ignore);
        float ground = float.NaN;
        for (int i = 0; i < hits.Length; i++)
        {
            Transform t = hits[i].collider != null ? hits[i].collider.transform : null;
            if (t != null && t.IsChildOf(terrain.transform) && (float.IsNaN(ground) || hits[i].point.y > ground))
                ground = hits[i].point.y;
        }
        // The earlier active state comes back even when nothing was hit.
        terrain.SetActive(wasActive);
        Physics.SyncTransforms();
        if (float.IsNaN(ground))
        {
            Plugin.Log.LogWarning($"{Tag}   No ground below " + Fmt(point) + " in '" + terrain.name + "' - point stays where it is.");
            return point;
        }
        // Ground further away than 'tolerance' is not the ground below the point: the point
        // stays where it is.
        if (tolerance > 0f && Mathf.Abs(ground - point.y) > tolerance)
        {
            Plugin.Detail($"{Tag}   Ground at {ground:F1} is {Mathf.Abs(ground - point.y):F0} away from " +
                $"{point.y:F1} - the measured height stays.");
            return point;
        }
        return new Vector3(point.x, ground, point.z);
    }

    internal static string Fmt(Vector3 v) => $"({v.x:F1} / {v.y:F1} / {v.z:F1})";

    // Switches off the bottom wall of a copied band (by its copy root); without a copy root the
    // Mesa band bottom itself.
    internal static void DropMesaBandBottom(string why, GameObject copyRoot)
    {
        if (copyRoot == null)
        {
            DropMesaBandBottom(why);
            return;
        }
        // An unregistered copy root switches nothing off.
        if (!CopyBands.TryGetValue(copyRoot, out GameObject bottom))
        {
            Plugin.Log.LogWarning($"{Tag} Tomb divider before '" + copyRoot.name + "' unknown (" + why + ") - nothing switched off.");
            return;
        }
        // Set.Add returns true only once per root, so the info line is logged once while repeated
        // calls still switch the wall off.
        bool first = CopyBandsDropped.Add(copyRoot);
        if (bottom != null)
            bottom.SetActive(false);
        if (first)
            Plugin.Log.LogInfo($"{Tag} Tomb divider before '" + copyRoot.name + "' switched off (" + why + ").");
    }

    internal static IEnumerable<GameObject> CopyBandRoots => CopyBands.Keys;

    private static bool DroppedBand(GameObject bottom)
    {
        if (bottom == null)
            return false;
        if (_mesaBandBottomDropped && bottom == _mesaBandBottom)
            return true;
        foreach (GameObject root in CopyBandsDropped)
            if (CopyBands.TryGetValue(root, out GameObject other) && other == bottom)
                return true;
        return false;
    }

    internal static void DropMesaBandBottom(string why)
    {
        // The Mesa band is dropped once; further calls do nothing and log nothing.
        if (_mesaBandBottomDropped)
            return;
        _mesaBandBottomDropped = true;
        if (_mesaBandBottom != null)
            _mesaBandBottom.SetActive(false);
        Plugin.Log.LogInfo($"{Tag} Tomb divider: 'FA_StageWallBottom_Alpine' switched off (" + why + "). The ramp, at a 20.6 degree slope, reaches into the tomb corridor - from now on nothing invisible blocks the way there.");
    }

    // Parent for all fog walls, created below the map on first use.
    private static Transform WallHolder()
    {
        if (_wallHolder != null)
            return _wallHolder;
        MapHandler map = Singleton<MapHandler>.Instance;
        var holder = new GameObject("FA_Walls");
        if (map != null)
            holder.transform.SetParent(map.transform, true);
        _wallHolder = holder.transform;
        return _wallHolder;
    }

    internal static bool IsFogWall(Transform member) =>
        _wallHolder != null && member != null && member.IsChildOf(_wallHolder);

    internal static void StageWallsOnSegmentEnter(int segmentIndex) =>
        SwitchStageWalls(segmentIndex, true, false, "Segment betreten");

    internal static void StageWallsOnStageAdvance(int segmentIndex) =>
        SwitchStageWalls(segmentIndex, false, true, "Etappenwechsel");

    internal static void StageWallsOnSegmentLeave(int segmentIndex) =>
        SwitchStageWalls(segmentIndex, false, false, "Segment verlassen");

    private static void SwitchStageWalls(int segmentIndex, bool top, bool bottom, string what)
    {
        // Segments without a recorded pair are left alone.
        if (!StageWalls.TryGetValue(segmentIndex, out StageWallPair pair) || pair == null)
            return;
        if (pair.Top != null)
            pair.Top.SetActive(top);
        if (pair.Bottom != null)
            pair.Bottom.SetActive(bottom && !DroppedBand(pair.Bottom)); // a dropped band stays off
        Plugin.Detail($"{Tag}   Trenner Segment {segmentIndex} ({what}): oben {(top ? "an" : "aus")}, " +
            "unten " + (bottom ? "an" : "aus") + ".");
    }

    // Records the segment walls with the biome whose offset moves them; starts the wall state over.
    private static List<WallAnchor> CaptureWalls()
    {
        var anchors = new List<WallAnchor>();
        // Every capture starts with empty wall state: holder, pairs and dropped bands are all
        // forgotten.
        StageWalls.Clear();
        // The holder reference is cleared, so WallHolder creates a new one on next use.
        _wallHolder = null;
        _mesaBandBottom = null;
        _mesaBandBottomDropped = false;
        CopyBands.Clear();
        CopyBandsDropped.Clear();
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null)
            return anchors;
        // Index i is the segment; each array gives the biome whose offset moves that segment's
        // previous or next wall.
        Biome.BiomeType[] previousTo =
        {
            Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine,
            Biome.BiomeType.Volcano, Biome.BiomeType.Volcano,
        };
        Biome.BiomeType[] nextTo =
        {
            Biome.BiomeType.Tropics, Biome.BiomeType.Roots, Biome.BiomeType.Mesa,
            Biome.BiomeType.Volcano, Biome.BiomeType.Volcano,
        };
        // The next wall of these segments also gets a classic stage wall pair.
        bool[] clone = { false, true, true, false, false };
        // Segments past the five listed entries are not captured.
        for (int i = 0; i < map.segments.Length && i < previousTo.Length; i++)
        {
            MapHandler.MapSegment seg = map.segments[i];
            if (seg == null)
                continue;
            if (seg.wallPrevious != null)
            {
                anchors.Add(new WallAnchor
                {
                    wall = seg.wallPrevious,
                    originalPosition = seg.wallPrevious.transform.position,
                    alignTo = previousTo[i],
                    label = $"seg{i}.wallPrevious",
                    segmentIndex = i,
                });
            }
            if (seg.wallNext != null)
            {
                anchors.Add(new WallAnchor
                {
                    wall = seg.wallNext,
                    originalPosition = seg.wallNext.transform.position,
                    alignTo = nextTo[i],
                    label = $"seg{i}.wallNext",
                    cloneFor = clone[i] ? previousTo[i] : (Biome.BiomeType?)null,
                    segmentIndex = i,
                });
            }
        }
        return anchors;
    }

    // Moves every captured wall by the offset of its biome (cloned segment walls also by the
    // classic rise) and hangs it under the wall holder.
    private static void RepositionWalls(List<WallAnchor> anchors, LevelGeneration levelGen)
    {
        foreach (WallAnchor anchor in anchors)
        {
            // Walls whose biome has no offset stay where they are and are not put under the
            // holder.
            if (anchor.wall == null || !Offsets.TryGetValue(anchor.alignTo, out Vector3 off))
                continue;
            Vector3 newPos = anchor.originalPosition + off;
            // Extra height: per CLONED segment wall only.
            if (anchor.cloneFor.HasValue)
            {
                int lift = ClassicRiseOf(anchor.alignTo);
                if (lift != 0)
                {
                    newPos.y += lift;
                    Plugin.Detail($"{Tag}   {anchor.label}: rise of {anchor.alignTo} {lift.ToString("+0;-0", CultureInfo.InvariantCulture)}.");
                }
            }
            anchor.wall.transform.SetParent(WallHolder(), true);
            anchor.wall.transform.position = newPos;
            Plugin.Detail($"{Tag}   {anchor.label} -> {Fmt(newPos)} (to {anchor.alignTo})");
        }

        // Classic stage walls clone AFTER the existing walls are moved.
        foreach (WallAnchor anchor in anchors)
            if (anchor.cloneFor.HasValue && _chainRun == null)
                CreateStageWallPair(anchor, anchors);

        FinalAscentTombGate.ApplyFromRoom();
    }

    // Rise of a CLASSIC clone wall: the configured rise of the biome, 0 in a chain run.
    private static int ClassicRiseOf(Biome.BiomeType type)
    {
        if (_chainRun != null)
            return 0; // no stage wall/FogSphere clones anyway (the chain has its own liftings)
        return FinalAscentModBiomes.RiseFor(type.ToString());
    }

    // Stage wall pair for a cloned wall: the top one cloned from the wall itself, the bottom one from
    // the next segment's previous wall, both moved with the biome offset + rise.
    private static void CreateStageWallPair(WallAnchor anchor, List<WallAnchor> anchors)
    {
        Biome.BiomeType type = anchor.cloneFor!.Value;
        if (!Offsets.TryGetValue(type, out Vector3 off))
            return;
        int lift = ClassicRiseOf(type);
        if (lift != 0)
        {
            off.y += lift;
            Plugin.Detail($"{Tag}   Divider pair segment {anchor.segmentIndex}: rise of {type} {lift.ToString("+0;-0", CultureInfo.InvariantCulture)}.");
        }

        StageWallPair pair = new StageWallPair
        {
            Top = CloneWall(anchor.wall, anchor.originalPosition + off, $"FA_StageWallTop_{type}", false),
        };
        // The bottom wall comes from the next segment's previous wall; if that is missing, the
        // pair has no bottom.
        string wanted = $"seg{anchor.segmentIndex + 1}.wallPrevious";
        foreach (WallAnchor other in anchors)
            if (other.label == wanted && other.wall != null)
            { pair.Bottom = CloneWall(other.wall, other.originalPosition + off, $"FA_StageWallBottom_{type}", false); break; }

        // Only the Alpine pair's bottom becomes the Mesa band bottom that DropMesaBandBottom
        // switches off.
        if (type == Biome.BiomeType.Alpine)
            _mesaBandBottom = pair.Bottom;
        // A later pair for the same segment replaces the earlier one.
        StageWalls[anchor.segmentIndex] = pair;
        Plugin.Detail($"{Tag}   Divider pair segment {anchor.segmentIndex} (after {type}): " +
            $"oben {(pair.Top != null ? Fmt(pair.Top.transform.position) : "-")}, " +
            $"unten {(pair.Bottom != null ? Fmt(pair.Bottom.transform.position) : "FEHLT")}.");
    }

    internal static List<string> HeightFogSelfTest()
    {
        var lines = new List<string>();
        float stored = 0f;
        // Self-check of HeightFog.Lifted: a first write of 5 with lift 100 must give 105; the same
        // 105 written back with lift 300 must give 305, not 405; a new game value of 7 must give
        // 307.
        float w1 = HeightFog.Lifted(5f, float.NaN, ref stored, 100f);
        lines.Add(w1 == 105f ? "ok height fog: first write is base + lift" : $"FAIL height fog: first write {w1}");
        float w2 = HeightFog.Lifted(105f, w1, ref stored, 300f); // game wrote same value + changed lift
        lines.Add(w2 == 305f ? "ok height fog: lift change does not stack on the old lift" : $"FAIL height fog: stacked {w2}");
        float w3 = HeightFog.Lifted(7f, w2, ref stored, 300f); // game wrote a new base
        lines.Add(w3 == 307f ? "ok height fog: a game write becomes the new base" : $"FAIL height fog: rebase {w3}");
        return lines;
    }

    internal static bool StageWallObjects(int key, out GameObject top, out GameObject bottom)
    {
        top = null;
        bottom = null;
        if (!StageWalls.TryGetValue(key, out StageWallPair? pair) || pair == null)
            return false;
        top = pair.Top;
        bottom = pair.Bottom;
        return true;
    }

    internal static void ForgetStageWalls(int key)
    {
        StageWalls.Remove(key);
    }

    // Switches dropped band bottoms off again if something turned them back on.
    internal static void ReapplyMesaBandDrop()
    {
        if (_mesaBandBottomDropped && _mesaBandBottom != null && _mesaBandBottom.activeSelf)
            _mesaBandBottom.SetActive(false);
        foreach (GameObject root in CopyBandsDropped)
            if (CopyBands.TryGetValue(root, out GameObject? bottom) && bottom != null && bottom.activeSelf)
                bottom.SetActive(false);
    }

    // Registers a band bottom: for a copy under its copy root, else as the Mesa band bottom (off at
    // once when that band was already dropped).
    internal static void MarkMesaBand(GameObject bottom, GameObject copyRoot)
    {
        if (copyRoot != null)
        {
            // A copy bottom is only registered here; it goes off when its copy root is dropped.
            CopyBands[copyRoot] = bottom;
            return;
        }
        _mesaBandBottom = bottom;
        // When the band was dropped before this bottom was registered, it goes off at once.
        if (_mesaBandBottomDropped && bottom != null)
            bottom.SetActive(false);
    }

    private static void MoveFogHelpers()
    {
        FinalAscentSegments.ForgetGrownFog();
        if (_chainRun != null)
        {
            MoveFogOriginsForChain();
            MoveCutoutsForChain();
            return;
        }
        MoveNamedChildren("FogOrigins");
        MoveNamedChildren("FogCutouts");
        if (FinalAscentModBiomes.AnyRise)
            LiftClassicFogOrigins();
    }

    // Lifts the classic fog origins by the rise of their biome.
    private static void LiftClassicFogOrigins()
    {
        // GameObject.Find finds active objects only, so an inactive holder is searched for in all
        // loaded transforms below.
        GameObject holder = GameObject.Find("FogOrigins");
        if (holder == null)
        {
            // GameObject.Find skips inactive objects.
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                // The scene check skips prefabs and assets, which FindObjectsOfTypeAll returns as
                // well.
                if (t.name == "FogOrigins" && t.gameObject.scene.IsValid())
                {
                    holder = t.gameObject;
                    break;
                }
            }
        }
        if (holder == null)
            return;
        foreach (Transform origin in holder.transform)
        {
            // The biome is the first space-separated word of the origin name; "Tundra" origins
            // rise with the Alpine biome.
            string biome = origin.name.Split(' ', StringSplitOptions.None)[0];
            int rise = biome == "Tropics" ? ClassicRiseOf(Biome.BiomeType.Tropics)
                : biome == "Tundra" ? ClassicRiseOf(Biome.BiomeType.Alpine) : 0;
            // Origins of other biomes, and any with a rise of 0, are not moved.
            if (rise != 0)
            {
                origin.position += new Vector3(0f, rise, 0f);
                Plugin.Detail($"{Tag}   FogOrigins/" + origin.name + ": Anhebung " +
                    rise.ToString("+0;-0", CultureInfo.InvariantCulture) + " -> " + Fmt(origin.position) + ".");
            }
        }
    }

    // Vanilla size of the fog sphere in 'slot', -1 if unknown.
    internal static float VanillaFogSize(int slot)
    {
        // Slots out of range, or no recorded sizes, give -1.
        if (_vanillaFogSize == null || slot < 0 || slot >= _vanillaFogSize.Length)
            return -1f;
        return _vanillaFogSize[slot];
    }

    // Keeps the vanilla sizes only once per set of origins.
    private static void RememberVanillaFogSizes(FogSphereOrigin[] origins, float[] size)
    {
        // Sizes are kept only for a new set of origins; the same instances in the same order keep
        // the first recorded sizes.
        bool same = _vanillaFogOf != null && _vanillaFogOf.Length == origins.Length;
        for (int i = 0; same && i < origins.Length; i++)
            same = ReferenceEquals(_vanillaFogOf[i], origins[i]);
        if (same)
            return;
        // Both arrays are copied, so later changes to the caller's arrays do not reach the stored
        // vanilla sizes.
        _vanillaFogOf = (FogSphereOrigin[])origins.Clone();
        _vanillaFogSize = (float[])size.Clone();
    }
}
