/*
 * Moves the summit cap onto the ground edge behind the last camp of the chain, fits the cap's
 * ambience zones to the bridge foot, removes props that other blocks spilled onto domes and
 * late-hidden parts, and measures each kiln dome so that the blocks behind it can be shifted by
 * how far the measured height differs from the computed one. The shared state is _chainRun,
 * _peakCap, BridgeFoot, _measuredSummit and MeasuredSummits. MeasureSummitAndFollow resets the
 * measurements and runs the clearing passes before it measures. SummitNote writes the measured
 * heights into a comma-separated string, and AdoptSummit reads such a string back and applies the
 * same shifts as a local measurement.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentBuilder
    {
        /// Hangs the summit cap on the edge behind the last camp: walks back from the camp while the ground goes on and moves
        ///     the cap's bridge foot onto the last ground found. False when no edge is found or it lies implausibly far.
        private static bool HangOnEdge(GameObject root, Vector3 camp, ChainKind last)
        {
            // Three sample lanes across x. LaneFloor needs hits in at least two of them, so a
            // single stray hit never counts as ground.
            float[] lanes = new[] { -6f, 0f, 6f };
            // The camp floor is sampled downward from EdgeRise above the camp over 23.125, with no
            // lower limit. It falls back to the camp's own height when fewer than two lanes hit.
            float camp2 = LaneFloor(root, camp, lanes, camp.y + EdgeRise, 23.125f, float.NegativeInfinity);
            if (float.IsNaN(camp2)) camp2 = camp.y;
            // Ground more than 5 below the camp floor is ignored, so a deep ledge further back
            // does not count as the ground going on.
            float junkFloor = camp2 - 5f;
            // who is the z of the last sample that still found ground and whoFloor is its height.
            // who starts as NaN, so a gap at the very first step leaves reached false.
            float who = float.NaN, whoFloor = camp2;
            bool reached = false;
            string why = $"no edge behind the last camp of {last} within {EdgeSearch:F0}";
            // Steps back in 2-unit strides toward +z. Example: ground is found at 2, 4 and 6 and
            // the sample at 8 is empty, so who = camp.z + 6. If ground goes on up to EdgeSearch,
            // the loop ends without a break, reached stays false and the "no edge" message is
            // kept.
            for (float back = 2f; back <= EdgeSearch; back += 2f)
            {
                Vector3 at = new Vector3(camp.x, camp2, camp.z + back);
                float ground = LaneFloor(root, at, lanes, camp2 + EdgeRise, 8.125f, junkFloor);
                if (!float.IsNaN(ground)) { who = at.z; whoFloor = ground; continue; }
                // A gap where the terrain rises into a wall is not an edge, so reached stays
                // false.
                if (Walled(root, at, lanes, camp2)) why = $"behind the last camp of {last} the terrain rises {back:F0} further back";
                else { reached = !float.IsNaN(who); why = $"no ground in the band behind the last camp of {last}"; }
                break;
            }
            if (!reached) { Plugin.Log.LogInfo($"{Tag} Builder: {why} - cap as before."); return false; }

            // The target for the foot is the camp's x, the edge's z and the edge floor lowered by
            // 0.3 plus PeakLower. PeakOffset is subtracted so that the offset from the foot to the
            // peak is kept.
            Vector3 delta = new Vector3(camp.x - BridgeFoot.x, whoFloor - BridgeFoot.y - 0.3f - PeakLower, who - BridgeFoot.z) - FinalAscentChain.PeakOffset;
            // Moves longer than 250 are refused and the cap stays where it was.
            if (delta.magnitude > 250f) { Plugin.Log.LogWarning($"{Tag} Builder: edge implausibly far ({Fmt(delta)}) - cap as before."); return false; }
            MoveCap(delta, $"hung on the end of {last} - bridge from {Fmt(new Vector3(camp.x, whoFloor, who))} " +
                $"({who - camp.z:F0} behind the camp, {whoFloor - camp2:F1} to camp floor {camp2:F1}, foot sunk {6.48f:F1} m)");
            return true;
        }

        /// The camp's ground under a few samples behind it.
        private static float LaneFloor(GameObject root, Vector3 at, float[] lanes, float top, float reach, float lowest)
        {
            // Each lane is cast straight down from height top over reach. Hits below lowest are
            // dropped.
            var floors = new List<float>();
            foreach (float x in lanes)
            {
                float f = FloorBelow(root, new Vector3(at.x + x, top, at.z), reach);
                if (!float.IsNaN(f) && f >= lowest) floors.Add(f);
            }
            if (floors.Count < 2) return float.NaN;
            // The median of the lane floors. With three values it is the middle one, for example
            // 10, 12 and 30 give 12. With two values it is the higher one, because the index is
            // Count / 2 = 1.
            floors.Sort();
            return floors[floors.Count / 2];
        }

        /// The terrain rises into a wall: at least two lanes find ground below a point 40 above the floor.
        private static bool Walled(GameObject root, Vector3 at, float[] lanes, float floor)
        {
            // The rays start 40 above the floor and reach 36.875 down, so they only hit ground
            // that stands more than 3.125 above the floor. For example, with a floor of 100 they
            // cover heights 140 down to 103.125.
            int found = 0;
            foreach (float x in lanes)
                if (!float.IsNaN(FloorBelow(root, new Vector3(at.x + x, floor + 40f, at.z), 36.875f))) found++;
            return found >= 2;
        }

        /// The block's highest ground hit under `from`; NaN when there is none.
        private static float FloorBelow(GameObject root, Vector3 from, float reach)
        {
            float best = float.NaN;
            // RaycastAll does not return hits in any order, so the highest point is picked by
            // comparison. Triggers are ignored and only the terrain and map mask is tested.
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, reach, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                // Only colliders under root count, so a neighbouring block's ground never answers
                // for this block.
                if (hit.collider == null || !hit.collider.transform.IsChildOf(root.transform)) continue;
                if (float.IsNaN(best) || hit.point.y > best) best = hit.point.y;
            }
            return best;
        }

        /// Fits the summit cap's ambience zones so they are full from the bridge foot up; a nadir end covers the peak instead.
        private static void FitPeakZone()
        {
            // Both registrations are cleared first, so they are set again only when a solo summit
            // zone is fitted below.
            FinalAscentZones.Summit = null;
            FinalAscentZones.SummitCap = null;
            // When the chain ends in a Nadir, CoverPeak handles the peak cap instead and no zone
            // is fitted here.
            if (FinalAscentChain.Last == ChainKind.Nadir)
            {
                FinalAscentNadirBlock.CoverPeak(_peakCap, FinalAscentChain.RootAt(_chainRun.Count - 1));
                return;
            }

            // The zones are cut so that they start at the height of the bridge foot moved by the
            // peak offset.
            float summitY = BridgeFoot.y + FinalAscentChain.PeakOffset.y;
            const float blendSize = 37.5f;
            bool solo = _chainRun != null && FinalAscentChain.IsSolo(_chainRun, _chainRun.Count - 1);
            foreach (SpecialDayZone zone in _peakCap.GetComponentsInChildren<SpecialDayZone>(true))
            {
                if (zone == null || zone.globalZone) continue;
                Vector3 center = zone.transform.position;
                float top = center.y + zone.bounds.size.y * 0.5f;
                // Skips zones that start at or above summitY, and zones that would keep less than
                // 10 of their height above it.
                if (summitY <= center.y - zone.bounds.size.y * 0.5f || top - summitY < 10f) continue;
                zone.blendSize = blendSize;
                // The bottom moves up to summitY while the top stays. Example: center 100 and
                // height 80 give top 140. With summitY 90 the center becomes 115 and the height
                // 50.
                zone.transform.position = new Vector3(center.x, (top + summitY) * 0.5f, center.z);
                zone.bounds.size = new Vector3(zone.bounds.size.x, top - summitY, zone.bounds.size.z);
                SyncZone(zone);
                Plugin.Log.LogInfo($"{Tag} Builder: summit ambience '{zone.name}' fades in from height {summitY - blendSize * 0.5f:F0} " +
                    $"and is full from {summitY:F0} (bridge foot), box {summitY:F0}-{top:F0}, blend {blendSize:F1}.");
                // Only a solo end cuts the zone's front and registers it as the summit zone
                // together with its cap.
                if (solo) { CutPeakFront(zone); FinalAscentZones.Summit = zone; FinalAscentZones.SummitCap = _peakCap.transform; }
            }
        }

        /// The zone's fade box: its bounds grown by its blend.
        private static Bounds OuterBox(SpecialDayZone zone)
        {
            // Centered on the transform and not on bounds.center. Each axis grows by blendSize in
            // total, which is half of it on each side.
            return new Bounds(zone.transform.position, zone.bounds.size + Vector3.one * zone.blendSize);
        }

        /// <summary>
        /// Keeps both boxes centered on the zone's transform after it moves, with the outer box
        /// larger than the inner one by blendSize. Run it after every change to the position or
        /// size.
        /// </summary>
        private static void SyncZone(SpecialDayZone zone)
        {
            zone.bounds.center = zone.transform.position;
            zone.outerBounds.center = zone.transform.position;
            zone.outerBounds.size = zone.bounds.size + Vector3.one * zone.blendSize;
        }

        /// When other ambience zones reach into the summit ambience, its front is cut back to the bridge foot,
        ///     unless that would leave less than 10 of it.
        private static void CutPeakFront(SpecialDayZone peak)
        {
            Bounds box = OuterBox(peak);
            var over = new List<string>();
            foreach (SpecialDayZone z in UnityEngine.Object.FindObjectsByType<SpecialDayZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Ignores the zone itself, global zones, zones whose own GameObject is inactive,
                // zones inside the summit cap, and zones under hidden parts.
                if (z == null || z == peak || z.globalZone || !z.gameObject.activeSelf || z.transform.IsChildOf(_peakCap.transform) || FinalAscentSolo.UnderHidden(z.transform)) continue;
                if (!box.Intersects(OuterBox(z))) continue;
                // The log names the zone by its grandparent when there is one, and otherwise by
                // itself.
                Transform block = z.transform.parent != null && z.transform.parent.parent != null ? z.transform.parent.parent : z.transform;
                over.Add(block.name + "/" + z.name);
            }
            if (over.Count == 0) return;

            float frontZ = BridgeFoot.z + FinalAscentChain.PeakOffset.z;
            Vector3 center = peak.transform.position;
            float oldFront = center.z - peak.bounds.size.z * 0.5f;
            float endZ = center.z + peak.bounds.size.z * 0.5f;
            // The front stays when the bridge foot lies at or before it, or when cutting would
            // leave less than 10 in depth.
            if (frontZ <= oldFront || endZ - frontZ < 10f)
            {
                Plugin.Log.LogInfo($"{Tag} Builder: summit ambience '{peak.name}' overlaps {string.Join(", ", over)}; " +
                    $"front z {oldFront:F0} stays (bridge foot z {frontZ:F0}), their sun gives way under it.");
                return;
            }
            // Moves the front up to frontZ and keeps the end. Example: center z 200 and depth 100
            // give a front at 150 and an end at 250. With frontZ 180 the center becomes 215 and
            // the depth 70.
            peak.transform.position = new Vector3(center.x, center.y, (frontZ + endZ) * 0.5f);
            peak.bounds.size = new Vector3(peak.bounds.size.x, peak.bounds.size.y, endZ - frontZ);
            SyncZone(peak);
            Plugin.Log.LogInfo($"{Tag} Builder: summit ambience '{peak.name}' overlapped {string.Join(", ", over)} - " +
                $"now starts at the bridge foot z {frontZ:F0} (was {oldFront:F0}), box z {frontZ:F0}-{endZ:F0}; their sun gives way under it.");
        }

        /// Clears one singleton's registered instance.
        private static void ReleaseSingleton<T>() where T : Singleton<T>
        {
            // Reads the static _instance field of Singleton<T> through reflection and sets it to
            // null. When the field cannot be found, the method logs a warning and changes nothing.
            FieldInfo field = AccessTools.Field(typeof(Singleton<T>), "_instance");
            if (field == null) { Plugin.Log.LogWarning($"{Tag}   Singleton field for {typeof(T).Name} not found."); return; }
            object old = field.GetValue(null);
            field.SetValue(null, null);
            UnityEngine.Object oldObject = old as UnityEngine.Object;
            Plugin.Detail($"{Tag}   Singleton {typeof(T).Name} freigegeben (vorher: {(oldObject != null ? oldObject.name : "keiner")}).");
        }

        /// Probes the two biome seams.
        private static void ProbeSeams(LevelGeneration levelGen)
        {
            ProbeSeam(levelGen, Biome.BiomeType.Tropics, Biome.BiomeType.Roots);
            ProbeSeam(levelGen, Biome.BiomeType.Alpine, Biome.BiomeType.Mesa);
        }

        internal static Vector3 KilnSummit()
        {
            // With a chain, the first kiln index is used. Without kilns, or without a chain, it
            // falls back to the single measurement and then to the nominal point for index -1.
            if (_chainRun != null)
            {
                List<int> kilns = FinalAscentChain.KilnIndices();
                if (kilns.Count > 0) return KilnSummit(kilns[0]);
            }
            return _measuredSummit ?? KilnSummitPoint(-1);
        }

        /// How far kiln k's measured dome stands above its computed nominal height; 0 when not measured.
        internal static float KilnDomeDeviation(int k)
        {
            return MeasuredSummits.TryGetValue(k, out Vector3 summit) ? summit.y - KilnSummitPoint(k).y : 0f;
        }

        internal static Vector3 KilnSummit(int k)
        {
            return MeasuredSummits.TryGetValue(k, out Vector3 summit) ? summit : KilnSummitPoint(k);
        }

        /// For every solo dome, and every paired dome whose owner comes before it, removes the props of the neighbouring
        ///     blocks that stand on the dome (a pair's own terrain excepted).
        private static void ClearDomeSpill()
        {
            List<ChainInstance> places = FinalAscentChain.Instances;
            // Transforms are synced before the ray probes, so that the colliders stand where the
            // blocks were moved.
            Physics.SyncTransforms();
            for (int i = 0; i < places.Count; i++)
            {
                ChainInstance dome = places[i];
                if (!FinalAscentChain.IsDome(dome.Kind) || dome.Root == null) continue;
                bool asSolo = dome.Solo;
                // A paired dome is handled only by the member whose owner index is lower than its
                // own, so each pair is cleared once.
                bool asMid = !dome.Solo && dome.Owner >= 0 && dome.Owner < i;
                if (!asSolo && !asMid) continue;
                // The owner's terrain is passed as aside, so props standing on the pair's own
                // ground are kept.
                GameObject modTerrain = asSolo ? null : places[dome.Owner].Terrain;
                Transform aside = modTerrain != null ? modTerrain.transform : null;
                string role = asSolo ? "Solo" : "Pair";
                // A solo dome checks both neighbours, i - 1 and i + 1. A paired dome starts at i +
                // 1, so it checks only the next slot.
                for (int n = asSolo ? i - 1 : i + 1; n <= i + 1; n += 2)
                {
                    // Skips slots out of range, slots without a root, slots that share the dome's
                    // root, and slots with a ModId.
                    if (n < 0 || n >= places.Count || places[n].Root == null || places[n].Root == dome.Root || places[n].ModId != null) continue;
                    // A failure on one neighbour is logged and the loop goes on to the rest.
                    try { Plugin.Log.LogInfo($"{Tag} {role} {dome.Kind} slot {i + 1}: {ClearOffDome(dome, places[n], aside)}"); }
                    catch (Exception e) { Plugin.Log.LogError($"{Tag} {role} {dome.Kind} slot {i + 1}: props of slot {n + 1} not cleared off the dome: {e}"); }
                }
            }
            // Synced again, because destroying the props changed the scene.
            Physics.SyncTransforms();
        }

        private static string ClearOffDome(ChainInstance dome, ChainInstance near, Transform aside)
        {
            Transform top = dome.Root.transform;
            // Props of a Kiln neighbour that hold a lava river are kept. A prop is doomed when its
            // support lies under the dome root and outside the excepted terrain.
            int cleared = ClearSupported(near.Root, near.Kind == ChainKind.Kiln, null,
                under => under.IsChildOf(top) && (aside == null || !under.IsChildOf(aside)), out int total, out string by);
            return cleared == 0
                ? $"no props of slot {near.Index + 1} ({near.Kind}) on the dome."
                : $"{cleared} of {total} props of slot {near.Index + 1} ({near.Kind}) stood on the dome and went ({by}).";
        }

        /// Removes the props under `holder`'s spawners that stand on a doomed support, or on a prop removed that way.
        ///     A prop's support is the collider its spawn data hit while it still stands there, otherwise (with `probe`) the
        ///     ground found under it. `within` limits the props examined, `skipFalls` keeps props that hold a lava river and
        ///     `skip` lists props to keep. Returns how many were removed; `total` counts the props examined, `by` the removals
        ///     per spawner.
        internal static int ClearSupported(GameObject holder, bool skipFalls, Bounds? within, Func<Transform, bool> doomed, out int total, out string by, bool probe = true, ICollection<Transform> skip = null)
        {
            // The support probe tests the terrain layer, the map layer and layer 0.
            int mask = (1 << FinalAscentGapFill.TerrainLayer) | (1 << FinalAscentGapFill.MapLayer) | (1 << 0);
            var spawnSupport = new Dictionary<GameObject, Collider>();
            var owners = new Dictionary<GameObject, PropSpawner>();
            var doomedParts = new List<Transform>();
            var checkedSpawners = new HashSet<Transform>();
            // Only active spawners are read. A spawner whose spawn data cannot be read adds
            // nothing to this map, and its props fall back to the probe below.
            foreach (PropSpawner spawner in holder.GetComponentsInChildren<PropSpawner>(false))
            {
                IDictionary dict = null;
                try
                {
                    object data = PropSpawnData?.GetValue(spawner);
                    dict = data != null ? AccessTools.Property(data.GetType(), "Dict")?.GetValue(data) as IDictionary : null;
                }
                catch (Exception e) { Plugin.Detail($"{Tag}   Spawn data of '{spawner.name}' unreadable, support probe only: {e.Message}"); }
                if (dict == null) continue;
                foreach (DictionaryEntry entry in dict)
                {
                    if (!(entry.Key is GameObject prop) || prop == null) continue;
                    if (!(entry.Value is PropSpawner.SpawnData spawn) || spawn == null) continue;
                    // 64 is 8 squared. A prop more than 8 away from its recorded spawn position
                    // has a stale hit, so it gets null and is probed instead.
                    bool here = (prop.transform.position - spawn.pos).sqrMagnitude <= 64f; // stale if it moved
                    spawnSupport[prop] = here ? spawn.hit.collider : null;
                    owners[prop] = spawner;
                }
            }
            foreach (PropSpawner s in holder.GetComponentsInChildren<PropSpawner>(false))
            {
                // The set makes sure each spawner's children are listed only once.
                if (!checkedSpawners.Add(s.transform)) continue;
                for (int c = 0; c < s.transform.childCount; c++)
                {
                    Transform prop = s.transform.GetChild(c);
                    // Inactive props count only when the spawn data holds them.
                    if (!prop.gameObject.activeInHierarchy && !spawnSupport.ContainsKey(prop.gameObject)) continue;
                    if (within is Bounds keepWithin && !keepWithin.Contains(prop.position)) continue;
                    if (skipFalls && prop.GetComponentInChildren<LavaRiver>(true) != null) continue;
                    if (skip != null && skip.Contains(prop)) continue;
                    doomedParts.Add(prop);
                    // Props that are missing from the spawn data are credited to the spawner they
                    // are found under.
                    if (!owners.ContainsKey(prop.gameObject)) owners[prop.gameObject] = s;
                }
            }

            var support = new Dictionary<Transform, Collider>(doomedParts.Count);
            // The support is the spawn hit while it is still valid. Otherwise it is the probed
            // support, or null when probe is false, and a prop with a null support is never
            // removed.
            foreach (Transform prop in doomedParts)
                support[prop] = spawnSupport.TryGetValue(prop.gameObject, out Collider spawned) && spawned != null
                    ? spawned
                    : (probe ? FinalAscentShoreMid.SupportOf(prop, mask) : null);

            var falls = new HashSet<Transform>();
            // Repeats until a pass removes nothing. A prop whose support lies under an already
            // fallen prop falls too. Example: a rock on the dome falls in the first pass, and a
            // bush on the rock falls in the same pass or the next one. Each pass that goes on adds
            // at least one prop, so the loop ends.
            for (bool removed = true; removed; )
            {
                removed = false;
                foreach (Transform prop in doomedParts)
                {
                    if (prop == null || falls.Contains(prop)) continue;
                    Collider sup = support[prop];
                    if (sup == null || !(doomed(sup.transform) || Among(sup.transform, falls))) continue;
                    falls.Add(prop);
                    removed = true;
                }
            }
            // total counts every prop examined, including the ones that are kept.
            total = doomedParts.Count;
            by = "";
            if (falls.Count == 0) return 0;
            var names = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The removals are counted per spawner name and sorted ordinally for the log. Each
            // prop is handed to FinalAscentWaterfallStubs.Forget before it is destroyed.
            foreach (Transform prop in new List<Transform>(falls))
            {
                if (prop == null) continue;
                PropSpawner s = owners[prop.gameObject];
                names[s.name] = names.TryGetValue(s.name, out int n) ? n + 1 : 1;
                FinalAscentWaterfallStubs.Forget(s, prop.gameObject);
                UnityEngine.Object.DestroyImmediate(prop.gameObject);
            }
            var parts = new List<string>();
            foreach (var kv in names) parts.Add($"{kv.Key} {kv.Value}");
            by = string.Join(", ", parts);
            return falls.Count;
        }

        private static bool Among(Transform part, HashSet<Transform> set)
        {
            // True when the transform or any of its parents is in the set.
            for (Transform t = part; t != null; t = t.parent) if (set.Contains(t)) return true;
            return false;
        }

        /// For every block, removes the props of other blocks that landed on its late-hidden parts, then clears what stands
        ///     under its caldera lip.
        private static void ClearLateHideSpill()
        {
            List<ChainInstance> places = FinalAscentChain.Instances;
            Physics.SyncTransforms();
            // The lip clearing runs per block. A failure there is logged, and the other blocks go
            // on.
            foreach (ChainInstance place in places)
            {
                ClearLateHideOnto(place, places);
                try
                {
                    string note = FinalAscentSolo.ClearUnderCalderaLip(place, _peakCap);
                    if (note != null) Plugin.Log.LogInfo($"{Tag} {note}");
                }
                catch (Exception e) { Plugin.Log.LogError($"{Tag} Solo {place.Kind} slot {place.Index + 1}: props under the lip not cleared: {e}"); }
            }
            Physics.SyncTransforms();
        }

        private static void ClearLateHideOnto(ChainInstance place, List<ChainInstance> places)
        {
            List<Transform> hides = FinalAscentSolo.LateHides(place);
            // Nothing is done when the block has no late-hidden parts or when they have no enabled
            // solid collider.
            if (hides.Count == 0 || !LateHideReachOf(hides, out Bounds reach)) return;
            var set = new HashSet<Transform>(hides);
            // The set starts with the block's own root, so its own props are kept. It also keeps a
            // root shared by several chain entries from being cleared twice.
            var came = new HashSet<GameObject> { place.Root };
            var hits = new List<string>();
            int cleared = 0;
            foreach (ChainInstance c in places)
            {
                // Slots with a ModId are left alone.
                if (c.Root == null || c.ModId != null || !came.Add(c.Root)) continue;
                cleared += ClearLateHideFrom(c.Root, $"slot {c.Index + 1} ({c.Kind})", set, reach, hits);
            }
            // The summit cap is checked as well, at most once.
            if (_peakCap != null && came.Add(_peakCap)) cleared += ClearLateHideFrom(_peakCap, "summit cap", set, reach, hits);

            string objects = string.Join(", ", hides.Select(t => $"'{t.name}'"));
            string tag = $"{Tag} Solo {place.Kind} slot {place.Index + 1}:";
            if (cleared == 0) { Plugin.Log.LogInfo($"{tag} safety net - no props of other blocks landed on {objects} (shielded during generation)."); return; }
            Plugin.Log.LogWarning($"{tag} safety net - {cleared} props of other blocks landed on {objects} despite the shield and went: {string.Join("; ", hits)}.");
        }

        private static int ClearLateHideFrom(GameObject holder, string label, HashSet<Transform> set, Bounds reach, List<string> hits)
        {
            try
            {
                // Props holding a lava river are kept. Only props inside reach are examined. probe
                // is false, so only props with a valid spawn hit on a late-hidden part can fall.
                int n = ClearSupported(holder, true, reach, under => Among(under, set), out int total, out string by, probe: false);
                if (n > 0) hits.Add($"{label} {n} of {total} ({by})");
                return n;
            }
            catch (Exception e) { Plugin.Log.LogError($"{Tag} Props of {label} not cleared off a late-hidden part: {e}"); return 0; }
        }

        /// The reach the safety net clears on: the box around the late-hidden parts' enabled solid colliders, grown by 8.
        private static bool LateHideReachOf(List<Transform> parts, out Bounds reach)
        {
            reach = default(Bounds);
            bool any = false;
            foreach (Transform part in parts) foreach (Collider col in part.GetComponentsInChildren<Collider>(false))
            {
                if (!col.enabled || col.isTrigger) continue;
                // The first collider's bounds start the box, so a default box at the origin is
                // never encapsulated into it.
                if (any) reach.Encapsulate(col.bounds); else { reach = col.bounds; any = true; }
            }
            // Bounds.Expand grows the size by 8, which is 4 on each side.
            reach.Expand(8f);
            return any;
        }

        /// Measures the summit of every kiln dome and, when it stands somewhere else than computed, shifts what follows
        ///     by the deviation.
        internal static void MeasureSummitAndFollow(LevelGeneration levelGen)
        {
            // Old measurements are dropped first, so a failed or skipped measurement leaves the
            // nominal heights.
            _measuredSummit = null;
            MeasuredSummits.Clear();
            // The late-hide pass runs only for chains with a solo block, and the dome pass for
            // chains with a solo block or a mid pair. Both run before the domes are measured.
            if (_chainRun != null && FinalAscentChain.HasSolo(_chainRun)) ClearLateHideSpill();
            if (_chainRun != null && (FinalAscentChain.HasSolo(_chainRun) || FinalAscentChain.HasMidPair(_chainRun))) ClearDomeSpill();

            if (_chainRun != null)
            {
                List<int> domes = FinalAscentChain.SummitIndices();
                if (domes.Count == 0) { Plugin.Log.LogInfo($"{Tag} No Kiln and no Citadel in the middle of the chain - no dome to measure."); return; }
                // The label reads " d/n" only when there is more than one dome.
                for (int d = 0; d < domes.Count; d++)
                    MeasureKiln(FinalAscentChain.RootAt(domes[d]), domes[d], domes.Count > 1 ? $" {d + 1}/{domes.Count}" : "");
                return;
            }
            // Without a chain, the Volcano biome root is measured under index -1.
            MeasureKiln(FindBiomeRoot(levelGen, Biome.BiomeType.Volcano), -1, "");
        }

        private static void MeasureKiln(GameObject calderaRoot, int k, string which)
        {
            if (calderaRoot == null) return;
            Vector3 nominal = KilnSummitPoint(k);
            var hits = new List<float>();
            // A 3 by 3 grid, with points 4 apart, around the nominal summit.
            float[] probes = { -4f, 0f, 4f };
            foreach (float sx in probes) foreach (float sz in probes)
            {
                float h = GroundHeight(calderaRoot, nominal + new Vector3(sx, 0f, sz));
                if (!float.IsNaN(h)) hits.Add(h);
            }
            // At least three hits are needed. Otherwise nothing is remembered and the nominal
            // height stays.
            if (hits.Count < 3) { Plugin.Log.LogWarning($"{Tag} Kiln dome{which} not measurable ({hits.Count} hits) - nominal height " + $"{nominal.y:F1} stays."); return; }
            hits.Sort();
            // The median hit. With 9 hits it is index 4. With an even count it is the upper middle
            // value.
            float measured = hits[hits.Count / 2];
            float deviation = measured - nominal.y;
            Plugin.Log.LogInfo($"{Tag} Kiln dome{which} measured at {measured:F1} ({hits.Count} hits), " +
                $"nominal {nominal.y:F1}, deviation {deviation:F1}.");
            // Deviations beyond 200 are not remembered and shift nothing.
            if (Mathf.Abs(deviation) > 200f)
            {
                Plugin.Log.LogWarning($"{Tag} Deviation {deviation:F1} is implausibly large - what lies behind stays where it is.");
                return;
            }
            // The measured height is remembered even when it is close to nominal. Only a deviation
            // of 0.5 or more shifts what follows, and the shift is vertical only.
            RememberSummit(k, new Vector3(nominal.x, measured, nominal.z));
            if (Mathf.Abs(deviation) < 0.5f) return;
            FollowSummit(k, new Vector3(0f, deviation, 0f));
        }

        private static void RememberSummit(int k, Vector3 at)
        {
            // k below 0 stands for the single measurement without a chain.
            if (k < 0) { _measuredSummit = at; return; }
            MeasuredSummits[k] = at;
        }

        private static void FollowSummit(int k, Vector3 shift)
        {
            // With a chain, the slots after kiln k are shifted. Without one, everything from the
            // Kiln biome on is shifted.
            if (_chainRun != null) { ShiftAfterKiln(k, shift); return; }
            ShiftFrom(Biome.BiomeType.Kiln, shift);
        }

        internal static string SummitNote()
        {
            if (_chainRun != null)
            {
                var parts = new List<string>();
                // One entry per summit index, in round-trip "R" format with the invariant culture,
                // or "x" when it was not measured. Example: "412.5,x". An empty list gives "x".
                foreach (int k in FinalAscentChain.SummitIndices())
                    parts.Add(MeasuredSummits.TryGetValue(k, out Vector3 s) ? s.y.ToString("R", CultureInfo.InvariantCulture) : "x");
                return parts.Count > 0 ? string.Join(",", parts) : "x";
            }
            return _measuredSummit.HasValue ? _measuredSummit.Value.y.ToString("R", CultureInfo.InvariantCulture) : "x";
        }

        /// A host that measured differently is corrected as if it had measured here; images without a value mean "nominal".
        internal static void AdoptSummit(string note)
        {
            _measuredSummit = null;
            MeasuredSummits.Clear();
            if (_chainRun != null)
            {
                List<int> domes = FinalAscentChain.SummitIndices();
                if (domes.Count == 0) return;
                // The note is split like SummitNote's output. Entries missing at the end are read
                // as "x", and a count mismatch is warned about.
                string[] parts = string.IsNullOrEmpty(note) ? new string[0] : note.Split(',');
                if (parts.Length != domes.Count && parts.Length > 0) Plugin.Log.LogWarning($"{Tag} Dome values '{note}' do not match {domes.Count} Kiln(s) - missing ones keep the nominal value.");
                for (int d = 0; d < domes.Count; d++)
                    AdoptKiln(domes[d], d < parts.Length ? parts[d] : "x", domes.Count > 1 ? $" {d + 1}/{domes.Count}" : "");
                return;
            }
            // Without a chain, the whole note is one value for index -1.
            AdoptKiln(-1, note, "");
        }

        private static void AdoptKiln(int k, string note, string which)
        {
            // An empty note or "x" keeps the nominal height.
            if (string.IsNullOrEmpty(note) || note == "x") { Plugin.Log.LogInfo($"{Tag} The manifest holds no dome measurement{which} - nominal height stays."); return; }
            // Parsed with the invariant culture to match SummitNote's format.
            if (!float.TryParse(note, NumberStyles.Float, CultureInfo.InvariantCulture, out float measured)) { Plugin.Log.LogWarning($"{Tag} Dome value '{note}' unreadable - nominal height stays."); return; }
            Vector3 nominal = KilnSummitPoint(k);
            // Unlike MeasureKiln, the host's value is remembered even beyond 200. It only leads to
            // a shift when it is 0.5 or more and at most 200 from nominal.
            RememberSummit(k, new Vector3(nominal.x, measured, nominal.z));
            float deviation = measured - nominal.y;
            Plugin.Log.LogInfo($"{Tag} Kiln dome{which} from the image: {measured:F1} (host measurement), nominal {nominal.y:F1}, deviation {deviation:F1}.");
            if (Mathf.Abs(deviation) < 0.5f || Mathf.Abs(deviation) > 200f) return;
            FollowSummit(k, new Vector3(0f, deviation, 0f));
        }
    }
}
