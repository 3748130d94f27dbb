/*
 * Moves the level's fog spheres, fog cutouts and named fog children onto the positions of the
 * chain of stages, then re-centres weather zones, wakes the planned map parts, opens Citadel
 * interiors and mutes prop constraints that could never be met. Fog placement reads a snapshot of
 * each origin's shipped values and rewrites spheres by fog index. Each sphere takes its position,
 * size and thresholds from the origin of its stage kind's slot, plus the stage's offset and growth
 * and the distance to the next block's camp. StageEnd and GroupFogEntry supply the camp positions
 * those steps measure from. Most methods also log what they changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentBuilder
    {
        /// <summary>
        /// Places one fog sphere per fog index the chain uses. Each index is matched to a chain
        /// place through the group table, and the sphere gets the shipped values of that place's
        /// kind slot, shifted by the place's offset, rise and growth, and stretched towards the
        /// next block's camp. Kinds outside the shipped slots, and Nadir, get a sphere at the stage
        /// end with thresholds off.
        /// </summary>
        private static void MoveFogOriginsForChain()
        {
            // the fog origins are moved onto the chain's stages; the first one stays on the
            // shore unless its stage grows or runs on past its exit camp
            FinalAscentStillFogOrigin.Forget();
            OrbFogHandler fogHandler = Singleton<OrbFogHandler>.Instance;
            // The handler's private "origins" array is read by reflection. When the handler or
            // field is missing or the array is empty, the spheres under the "FogOrigins" object
            // are used instead, inactive ones included. With neither, the array is empty and the
            // loop below does nothing.
            FogSphereOrigin[] origins = fogHandler != null
                ? AccessTools.Field(typeof(OrbFogHandler), "origins")?.GetValue(fogHandler) as FogSphereOrigin[] : null;
            if (origins == null || origins.Length == 0)
            {
                GameObject container = GameObject.Find("FogOrigins");
                origins = container != null ? container.GetComponentsInChildren<FogSphereOrigin>(true) : new FogSphereOrigin[0];
            }
            int count = origins.Length;
            // Shipped values are copied into arrays before any origin is rewritten. Origin fog
            // takes its values from origin slot, which may already have been moved earlier in this
            // loop, so reading the live components would compound offsets.
            var vanilla = new Vector3[count]; var origSize = new float[count];
            var origHeight = new float[count]; var origForward = new float[count];
            var origDisable = new bool[count];
            for (int i = 0; i < count; i++)
            {
                // Origins whose height threshold counts as switched off get both thresholds set to
                // positive infinity before the snapshot, so the snapshot holds them that way.
                if (FinalAscentNever.Above(origins[i].moveOnHeight))
                {
                    origins[i].moveOnHeight = float.PositiveInfinity;
                    origins[i].moveOnForward = float.PositiveInfinity;
                }
                vanilla[i] = origins[i].transform.position;
                origSize[i] = origins[i].size;
                origHeight[i] = origins[i].moveOnHeight;
                origForward[i] = origins[i].moveOnForward;
                origDisable[i] = origins[i].disableFog;
            }
            // The snapshot sizes are handed over before any sphere is resized.
            RememberVanillaFogSizes(origins, origSize);
            if (FinalAscentChain.HasScale(_chainRun) && Plugin.Diagnosing)
                foreach (string line in FinalAscentSegments.FogSelfTest())
                    Plugin.Detail(Tag + " Size self-test: " + line);

            // groupFirst holds a fog index per chain place. The loop runs up to the last entry's
            // value and never past the number of origins.
            int[] groupFirst = FinalAscentChain.Groups(_chainRun);
            int maxFog = groupFirst[groupFirst.Length - 1];
            for (int fog = 0; fog < count && fog <= maxFog; fog++)
            {
                // IndexOf returns the first place holding this fog index, so when several places
                // share an index only the first one sets the sphere. A result of -1 means no place
                // uses it.
                int instIndex = Array.IndexOf(groupFirst, fog);
                if (instIndex < 0)
                    continue;   // a fog biome nothing in the chain occupies
                bool shore = fog == 0 && !FinalAscentStartCamp.Active;
                // The shore sphere (fog 0 without a start camp) is left untouched only when the
                // first place has no growth and its stage end lies within 0.1 units of its exit
                // camp (squared distance 0.01). Otherwise it is moved like the others.
                if (shore && FinalAscentGrow.Back(FinalAscentChain.Instances.Count > 0 ? FinalAscentChain.Instances[0] : null) == Vector3.zero
                        && (StageEnd(instIndex) - FinalAscentChain.ExitAt(instIndex)).sqrMagnitude <= 0.01f)
                    continue;   // the shore's fog origin stays where it is

                ChainKind kind = _chainRun[instIndex].Kind;
                // The slot picks which snapshot supplies position, size and thresholds, while the
                // sphere written is still origins[fog]. For example, a place with slot 2 at fog 1
                // copies origin 2's snapshot into origin 1.
                int slot = FinalAscentChain.Slot(kind);
                FogSphereOrigin origin = origins[fog];
                string extra = "";
                // Only kinds whose slot is a real origin index, Nadir excluded, are placed from
                // the snapshot; the rest fall to the else branch.
                if (slot < count && kind != ChainKind.Nadir)
                {
                    // disableFog is set to false below in any case; this note only records that
                    // the shipped slot had its fog off.
                    extra = origDisable[slot]
                        ? ", fog on for later fog biomes (vanilla's slot is off)" : "";
                    Vector3 instOffset = FinalAscentChain.OffsetAt(instIndex);
                    Vector3 newPos = vanilla[slot] + instOffset;
                    int mRise = FinalAscentModBiomes.RiseFor(FinalAscentModBiomes.PlaceKey(instIndex));
                    // The rise lifts the centre only; the thresholds below use instOffset alone.
                    if (mRise != 0) { newPos.y += mRise; Plugin.Detail(Tag + $"   Fog origin {fog}: rise of place {instIndex + 1} " + mRise.ToString("+0;-0", CultureInfo.InvariantCulture) + "."); }
                    bool cliff = FinalAscentNever.Fog(origHeight[slot]);
                    // Thresholds move with the place. A shipped height of 400 and forward of 250
                    // under an offset of (0, 900, 1600) become 1300 and 1850. A slot whose height
                    // FinalAscentNever.Fog reports keeps both thresholds at infinity.
                    float fogHeight = cliff ? float.PositiveInfinity : origHeight[slot] + instOffset.y;
                    float fogForward = cliff ? float.PositiveInfinity : origForward[slot] + instOffset.z;

                    // a grown group's fog radius and thresholds follow its growth
                    ChainInstance groupInst = instIndex < FinalAscentChain.Instances.Count
                                              ? FinalAscentChain.Instances[instIndex] : null;
                    Vector3 back = FinalAscentGrow.Back(groupInst);
                    // A group counts as retiring when it has growth but its Percent is below 100.
                    // That flag changes how GroupFogRadius scales, the log wording, and whether
                    // AimFog receives the growth.
                    bool retiring = back != Vector3.zero && groupInst.Percent < 100;
                    float radius = origSize[slot];
                    if (back != Vector3.zero)
                    {
                        float factor;
                        // GroupFogRadius computes the new radius from the group's entry, exit camp
                        // and growth, may rewrite both thresholds through ref, and reports its
                        // scale factor. The centre then moves by the growth vector.
                        radius = FinalAscentSegments.GroupFogRadius(GroupFogEntry(instIndex), FinalAscentChain.ExitAt(instIndex),
                                                                    back, origSize[slot], retiring, ref fogHeight, ref fogForward, out factor);
                        newPos += back;
                        Plugin.Log.LogInfo($"{Tag} Fog origin {fog} for {kind} {(retiring ? "shrunk" : "grown")} {Fmt(back)} " +
                            $"factor {factor:F3}, radius {origSize[slot]:F0} -> {radius:F0}, " +
                            $"thresholds {(retiring ? "shrunk with the stage" : "at 100 %")}.");
                    }
                    // Called for every sphere placed in this branch, grown or not.
                    FinalAscentSegments.NoteGrownFog(origin, back, retiring);
                    // the next block's camp ends the stage: the fog moves there too and its
                    // radius grows with the distance from the group's entry
                    Vector3 along = StageEnd(instIndex) - FinalAscentChain.ExitAt(instIndex);
                    // Only a stage end more than 0.1 units from the exit camp moves the sphere
                    // further.
                    if (along.sqrMagnitude > 0.01f)
                    {
                        Vector3 entry = GroupFogEntry(instIndex);
                        float before = Vector3.Distance(entry, newPos);
                        newPos += along;
                        float after = Vector3.Distance(entry, newPos);
                        float beforeRadius = radius;
                        // The radius scales by the ratio of distances from the group entry and
                        // never shrinks here. It stays unchanged when the centre was within 1 unit
                        // of the entry. For example, 200 units before and 300 after turn a radius
                        // of 400 into 600.
                        if (before > 1f && after > before) radius *= after / before;
                        Plugin.Log.LogInfo($"{Tag} Fog origin {fog} for {kind}: the next block's camp ends the stage - centre moved " +
                            $"{Fmt(along)} ({along.magnitude:F1} u), radius {beforeRadius:F0} -> {radius:F0}.");
                    }
                    // A fog 0 that is not the shore means a start camp is active, and the start
                    // camp places the sphere itself. It receives the growth only when the group is
                    // not retiring. The continue skips the direct writes and the closing log line.
                    if (fog == 0 && !shore)
                    {
                        // with a start camp, the first fog is aimed by the start camp
                        FinalAscentStartCamp.AimFog(origin, newPos, radius, off: false,
                                                    fogHeight, fogForward, retiring ? Vector3.zero : back);
                        continue;
                    }
                    // Every sphere placed here is switched on, even where the shipped slot had its
                    // fog off.
                    origin.transform.position = newPos;
                    origin.size = radius;
                    origin.disableFog = false;
                    origin.moveOnHeight = fogHeight;
                    origin.moveOnForward = fogForward;
                    // For a moved shore sphere, RenewFirstSphere's note is appended to the log
                    // line.
                    if (shore)
                        extra += FinalAscentStartCamp.RenewFirstSphere(origin);
                }
                else
                {
                    // its sphere stands at the stage's exit camp with thresholds switched off
                    if (instIndex == 0)
                    {
                        // The first place's sphere is aimed by the start camp and centred on its
                        // stage end. Its radius is at least the snapshot size of origin 3 (or of
                        // the last origin when fewer exist), and at least RadiusForStage of the
                        // distance from the start anchor.
                        Vector3 tp = StageEnd(0);
                        FinalAscentStartCamp.AimFog(origin, tp, Mathf.Max(origSize[Mathf.Min(3, count - 1)],
                            FinalAscentSegments.RadiusForStage(Vector3.Distance(tp, FinalAscentStartCamp.Anchor))), off: false,
                            float.PositiveInfinity, float.PositiveInfinity, default);
                        continue;
                    }
                    // Later places size the sphere from the distance d between this stage end and
                    // the previous one: max(snapshot size of origin min(3, count - 1),
                    // RadiusForStage(d)). The thresholds are switched off.
                    Vector3 sp = StageEnd(instIndex);
                    Vector3 prev = StageEnd(instIndex - 1);
                    origin.transform.position = sp;
                    origin.size = Mathf.Max(origSize[Mathf.Min(3, count - 1)],
                        FinalAscentSegments.RadiusForStage(Vector3.Distance(sp, prev)));
                    origin.disableFog = false;
                    origin.moveOnHeight = float.PositiveInfinity;
                    origin.moveOnForward = float.PositiveInfinity;
                }
                Plugin.Log.LogInfo($"{Tag} Fog origin {fog} ({origin.name}) for {kind}: " +
                    $"{Fmt(origin.transform.position)}, radius {origin.size:F0}, threshold y={origin.moveOnHeight:F0} z={origin.moveOnForward:F0}" + extra + ".");
            }
        }

        // The end of stage i: the next block's entry camp, and on the last block the
        // layout's own exit camp.
        private static Vector3 StageEnd(int i)
        {
            // FireOf is given the next place's own entry camp, or null on the last place or for a
            // negative index. When it yields no position, the place's exit camp is used.
            return FinalAscentSegments.FireOf(i >= 0 && i + 1 < FinalAscentChain.Instances.Count
                                                 ? FinalAscentSolo.OwnEntryCamp(i + 1) : null) ?? FinalAscentChain.ExitAt(i);
        }

        // A fog group's own entry camp: the previous block's exit camp, or the new start's
        // first camp (the shipped shore site when no start camp was rebuilt).
        private static Vector3 GroupFogEntry(int first)
        {
            // For a later place, the entry is the previous place's stage end. For place 0, it is
            // the start camp's anchor when one is active, otherwise the shore crash site shifted
            // by place 0's offset.
            if (first > 0)
                return StageEnd(first - 1);
            return FinalAscentStartCamp.Active
                ? FinalAscentStartCamp.Anchor
                : FinalAscentGrow.ShoreCrashSite + FinalAscentChain.OffsetAt(0);
        }

        /// <summary>
        /// Places the fog cutouts. Each child of "FogCutouts" is matched by the first word of its
        /// name to a slot, moved onto the first chain place of that slot, and cloned for each
        /// further place when copies are allowed. Cutouts with no place are switched off, and new
        /// copies are then registered with the FogCutoutHandler.
        /// </summary>
        private static void MoveCutoutsForChain()
        {
            GameObject container = GameObject.Find("FogCutouts");
            // GameObject.Find sees only active objects, so an inactive container is looked up
            // among all loaded transforms. The scene check keeps out objects such as prefabs that
            // belong to no valid scene.
            if (container == null)
            {
                // an inactive group is not found by name: search all scene transforms
                foreach (Transform found in Resources.FindObjectsOfTypeAll<Transform>())
                {
                    if (found.name == "FogCutouts" && found.gameObject.scene.IsValid())
                    {
                        container = found.gameObject;
                        break;
                    }
                }
            }
            if (container == null)
            {
                Plugin.Log.LogWarning(Tag + " 'FogCutouts' not found.");
                return;
            }

            // A slot of -1 marks the Peak cutout, which follows the Peak offset instead of the
            // chain.
            Dictionary<string, int> cutoutSlots = new Dictionary<string, int>
            {
                { "Beach", 0 }, { "Tropics", 1 }, { "Glacier", 2 }, { "Volcano", 3 }, { "Peak", -1 }
            };

            // Children are listed before the loop because the copies made below are parented to
            // the same container and would otherwise shift the child indices.
            List<Transform> children = new List<Transform>();
            for (int i = 0; i < container.transform.childCount; i++)
                children.Add(container.transform.GetChild(i));
            List<FogCutoutZone> copiesAdded = new List<FogCutoutZone>();

            foreach (Transform child in children)
            {
                // Only the name's first word counts, so "Volcano 2" maps to slot 3, while a copy
                // named "Volcano~2" would match nothing.
                string part = child.name.Split(' ')[0];
                if (!cutoutSlots.TryGetValue(part, out int slot))
                    continue;
                if (slot < 0)
                {
                    // the Peak cutout moves with the Peak offset
                    if (Offsets.TryGetValue(Biome.BiomeType.Peak, out Vector3 peakOffset))
                    {
                        child.position = child.position + peakOffset;
                        Plugin.Detail(Tag + "   FogCutouts/" + child.name + " -> " + Fmt(child.position));
                    }
                    else
                    {
                        // Without a Peak offset, the Peak cutout is switched off.
                        child.gameObject.SetActive(false);
                    }
                    continue;
                }

                List<int> members = new List<int>();
                // Members are the chain places in this slot, Nadir excluded, in chain order.
                for (int i = 0; i < _chainRun.Count; i++)
                    if (FinalAscentChain.Slot(_chainRun[i].Kind) == slot && _chainRun[i].Kind != ChainKind.Nadir)
                        members.Add(i);
                if (members.Count == 0)
                {
                    child.gameObject.SetActive(false);
                    Plugin.Detail(Tag + "   FogCutouts/" + child.name + " off - no block in this slot.");
                    continue;
                }

                Vector3 original = child.position;
                // Only the Volcano cutout's planes are adjusted. Its shipped min and max are
                // captured before the first shift, because each clone inherits the already-grown
                // values and must be reset from the shipped ones.
                FogCutoutZone cutout = part == "Volcano" ? child.GetComponent<FogCutoutZone>() : null;
                float cutMin = cutout != null ? cutout.min : 0f, cutMax = cutout != null ? cutout.max : 0f;
                // The original object moves to the first member. Its earlier position is kept in
                // original so that copies are placed from it.
                child.position = original + FinalAscentChain.OffsetAt(members[0]) + VolcanoGrown(cutout, members[0], cutMin, cutMax);
                Plugin.Detail(Tag + "   FogCutouts/" + child.name + " -> " + Fmt(child.position));
                // Without HasCopies, only the first member of a slot gets a cutout.
                for (int k = 1; k < members.Count && FinalAscentChain.HasCopies; k++)
                {
                    GameObject copy = UnityEngine.Object.Instantiate(child.gameObject,
                        original + FinalAscentChain.OffsetAt(members[k]), child.rotation, container.transform);
                    copy.name = part + "~" + (k + 1);
                    var copyCutout = copy.GetComponent<FogCutoutZone>();
                    if (cutout != null) copy.transform.position += VolcanoGrown(copyCutout, members[k], cutMin, cutMax);
                    if (copyCutout != null) copiesAdded.Add(copyCutout);
                    Plugin.Detail(Tag + $"   FogCutouts/{copy.name} for place {members[k] + 1} -> " +
                        Fmt(copy.transform.position));
                }
            }

            // the copies are appended to the handler's cutout list
            FogCutoutHandler handler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>();
            if (handler != null && handler.cutoutZones != null && copiesAdded.Count > 0)
            {
                // The handler's array is rebuilt with the copies appended after the existing
                // zones. With no copies, it is left as it is.
                var list = new List<FogCutoutZone>(handler.cutoutZones);
                list.AddRange(copiesAdded);
                handler.cutoutZones = list.ToArray();
            }
        }

        // A volcano cutout's planes, shifted with the stage's growth (see FinalAscentGrow).
        private static Vector3 VolcanoGrown(FogCutoutZone zone, int i, float min, float max)
        {
            // Sets the zone's min and max to the given base values plus the growth from
            // VolcanoCutShift, and returns the positional shift that goes with it. A null zone
            // changes nothing and shifts by zero, which is how non-volcano cutouts pass through.
            if (zone == null)
                return Vector3.zero;
            float grow;
            Vector3 rise = FinalAscentGrow.VolcanoCutShift(i, out grow);
            zone.min = min + grow;
            zone.max = max + grow;
            return rise;
        }

        /// <summary>
        /// Moves each child of the named container by its biome's offset, found through
        /// FogChildNames from the first word of the child's name. Children with no mapped biome, no
        /// offset or a zero offset stay put. The container lookup works as in MoveCutoutsForChain.
        /// </summary>
        private static void MoveNamedChildren(string containerName)
        {
            GameObject container = GameObject.Find(containerName);
            if (container == null)
            {
                foreach (Transform found in Resources.FindObjectsOfTypeAll<Transform>())
                {
                    if (found.name == containerName && found.gameObject.scene.IsValid())
                    {
                        container = found.gameObject;
                        break;
                    }
                }
            }
            if (container == null)
            {
                Plugin.Log.LogWarning(Tag + " '" + containerName + "' not found.");
                return;
            }
            Transform t = container.transform;

            string listing = "";
            // The child names are joined into one comma-separated line, for the detail log only.
            for (int i = 0; i < t.childCount; i++)
                listing += (listing.Length > 0 ? ", " : "") + t.GetChild(i).name;
            Plugin.Detail(Tag + "   " + containerName + " contains: " + listing);

            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                string part = child.name.Split(' ')[0]; // "Peak 1" -> "Peak"
                if (FogChildNames.TryGetValue(part, out Biome.BiomeType bt) &&
                    Offsets.TryGetValue(bt, out Vector3 offset) && offset != Vector3.zero)
                {
                    child.position = child.position + offset;

                    // thresholds move along, unless they are switched off
                    FogSphereOrigin fog = child.GetComponent<FogSphereOrigin>();
                    // Thresholds that count as switched off stay as they are; the others shift by
                    // the offset's y and z. For example, a height of 300 and forward of 200 under
                    // an offset of (0, 800, 1500) become 1100 and 1700.
                    if (fog != null && !FinalAscentNever.Above(fog.moveOnHeight))
                    {
                        float oldHeight = fog.moveOnHeight, oldForward = fog.moveOnForward;
                        fog.moveOnHeight += offset.y;      // threshold stays relative
                        fog.moveOnForward += offset.z;
                        Plugin.Log.LogInfo($"{Tag} Fog threshold '{child.name}' moved with {bt}: " +
                            $"y={oldHeight:F0} z={oldForward:F0} -> y={fog.moveOnHeight:F0} " +
                            $"z={fog.moveOnForward:F0}.");
                    }
                    Plugin.Detail(Tag + $"   {containerName}/{child.name} -> {Fmt(child.position)} (to {bt})");
                }
            }
        }

        // Re-centres every wind chill zone's bounds on its own (moved) transform, then the
        // storm heights.
        internal static void RefreshWeatherBounds()
        {
            // Inactive zones are included. Only the centre changes, so each zone keeps its size.
            WindChillZone[] zones = UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (WindChillZone zone in zones)
            {
                Vector3 oldCenter = zone.windZoneBounds.center;
                zone.windZoneBounds.center = zone.transform.position;
                Plugin.Detail(Tag + "   Wetterzone '" + zone.name + "': Mitte " + Fmt(oldCenter) + " -> " + Fmt(zone.windZoneBounds.center) + ", size " + Fmt(zone.windZoneBounds.size));
            }
            // The warning does not stop the storm heights from being refreshed below.
            if (zones.Length == 0)
                Plugin.Log.LogWarning(Tag + " No WindChillZone found - weather stays as it is.");
            RefreshWindHeights();
        }

        // The storm's two heights are shifted by the vertical move of the root it sits under.
        private static void RefreshWindHeights()
        {
            foreach (WindHeightEffect e in UnityEngine.Object.FindObjectsByType<WindHeightEffect>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The first heights seen for each effect are cached in WindHeightOriginals, so
                // repeated calls add the lift to the shipped heights instead of to already-lifted
                // ones. For example, 100-300 under a lift of 900 gives 1000-1200 every time.
                if (!WindHeightOriginals.TryGetValue(e, out Vector2 orig))
                {
                    orig = new Vector2(e.fromHeight, e.toHeight);
                    WindHeightOriginals[e] = orig;
                }
                // Only the vertical part of the root's offset is used.
                float lift = RootOffset(e.transform).y;
                e.fromHeight = orig.x + lift;
                e.toHeight = orig.y + lift;
                Plugin.Detail(Tag + $"   Storm height '{e.name}': {orig.x:F0}-{orig.y:F0} -> " +
                    $"{e.fromHeight:F0}-{e.toHeight:F0}");
            }
        }

        // Switches on every planned part of the map (and its parents); unplanned or hidden
        // parts stay off.
        private static void WakeWholeMap()
        {
            MapHandler mapHandler = Singleton<MapHandler>.Instance;
            if (mapHandler == null || mapHandler.segments == null)
            {
                Plugin.Log.LogWarning(Tag + " No MapHandler - the world stays as it is.");
                return;
            }
            // The counters include only objects that WakeChain actually switched on; ones already
            // active are neither counted nor skipped.
            int segments = 0;
            int skipped = 0;
            // With a chain, only the chain places' terrains are woken, skipping those under a
            // hidden parent, and the shipped segment and variant lists are not walked. Without a
            // chain, segments and variant segments whose biome has an offset are woken.
            if (_chainRun != null)
            {
                foreach (ChainInstance inst in FinalAscentChain.Instances)
                {
                    if (inst.Terrain != null && FinalAscentSolo.UnderHidden(inst.Terrain.transform))
                        skipped++;
                    else if (WakeChain(inst.Terrain))
                        segments++;
                }
            }
            // When a chain is present, this loop iterates an empty array and does nothing.
            foreach (MapHandler.MapSegment segment in _chainRun != null ? new MapHandler.MapSegment[0] : mapHandler.segments)
            {
                if (segment == null)
                    continue;
                if (!Offsets.ContainsKey(segment.biome))
                    skipped++;
                else if (WakeChain(segment.segmentParent))
                    segments++;
            }
            int variants = 0;
            if (mapHandler.variantSegments != null && _chainRun == null)
            {
                foreach (MapHandler.MapSegment segment in mapHandler.variantSegments)
                {
                    if (segment == null)
                        continue;
                    if (!Offsets.ContainsKey(segment.biome))
                        skipped++;
                    else if (WakeChain(segment.segmentParent))
                        variants++;
                }
            }
            int substeps = 0;
            // A deferred part is woken only when it sits under a Biome that has an offset, is not
            // under a hidden parent, and is not reported by Razed. Every other part counts as
            // skipped.
            foreach (EnablingSubstep step in UnityEngine.Object.FindObjectsByType<EnablingSubstep>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (step == null)
                    continue;
                Biome biome = step.GetComponentInParent<Biome>(true);
                if (biome == null || !Offsets.ContainsKey(biome.biomeType) || FinalAscentSolo.UnderHidden(step.transform)
                    || FinalAscentStartCamp.Razed(step.transform))
                    skipped++;
                else if (WakeChain(step.gameObject))
                    substeps++;
            }
            // Transforms are synced so that physics queries after this see the moved and newly
            // enabled colliders.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"{Tag} World woken: {segments} segments, {variants} second stages and " +
                $"{substeps} deferred parts enabled; {skipped} unplanned " + "skipped (Void and the like stay off).");
        }

        // Activates an inactive object together with all its inactive parents, top down.
        private static bool WakeChain(GameObject of)
        {
            // Returns false when the object is null or already active in the hierarchy, and true
            // when it had to be woken.
            if (of == null || of.activeInHierarchy)
                return false;
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = of.transform; t != null; t = t.parent)
                chain.Add(t.gameObject);
            // Activation runs from the topmost ancestor down and switches on only the objects that
            // are off themselves. The target becomes active in the hierarchy at the last step.
            for (int i = chain.Count - 1; i >= 0; i--)
                if (!chain[i].activeSelf)
                    chain[i].SetActive(true);
            return true;
        }

        /// <summary>
        /// Logs each Biome, inactive ones included, with whether it is active in the hierarchy and
        /// how many of its colliders are enabled on active objects. The lines are sorted ordinally
        /// so the log order is stable.
        /// </summary>
        private static void ReportWorldBefore()
        {
            List<string> lines = new List<string>();
            foreach (Biome biome in UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (biome == null)
                    continue;
                int colliders = 0;
                foreach (Collider c in biome.GetComponentsInChildren<Collider>(true))
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                        colliders++;
                lines.Add($"{biome.biomeType}: {(biome.gameObject.activeInHierarchy ? "an " : "AUS")}, " + $"{colliders} Kollider");
            }
            lines.Sort(StringComparer.Ordinal);
            Plugin.Log.LogInfo($"{Tag} Initial state before the build ({lines.Count} landscapes):");
            foreach (string line in lines)
                Plugin.Log.LogInfo(Tag + "   " + line);
        }

        private static void OpenCitadelInterior(LevelGeneration levelGen)
        {
            // With a chain that holds no Citadel, nothing is opened. Without a chain, the first
            // Temple_Segment under the Citadel biome root is opened.
            if (_chainRun != null && !FinalAscentChain.Has(ChainKind.Citadel))
            {
                Plugin.Detail(Tag + "   No Citadel in the chain - interior stays shut.");
                return;
            }
            if (_chainRun == null)
            {
                GameObject root = FindBiomeRoot(levelGen, Biome.BiomeType.Citadel);
                Transform temple = root != null ? DeepFind(root.transform, "Temple_Segment") : null;
                if (temple == null)
                {
                    Plugin.Log.LogWarning(Tag + "   No Temple_Segment found.");
                    return;
                }
                OpenInterior(temple, null);
                return;
            }
            // The set stops a temple shared by several places from being opened twice. Temples
            // under a hidden parent are skipped. The log label is null for copy 0; other copies
            // use the root's name, or the temple's name when there is no root.
            HashSet<Transform> opened = new HashSet<Transform>();
            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                if (inst.Kind != ChainKind.Citadel)
                    continue;
                Transform temple = CitadelTemple(inst);
                if (temple == null)
                    Plugin.Log.LogWarning($"{Tag}   No Temple_Segment found for the Citadel at slot {inst.Index + 1}.");
                else if (!FinalAscentSolo.UnderHidden(temple) && opened.Add(temple))
                    OpenInterior(temple, inst.Copy == 0 ? null : inst.Root != null ? inst.Root.name : temple.name);
            }
        }

        internal static Transform CitadelTemple(ChainInstance inst)
        {
            if (inst == null)
                return null;
            // Copy 0's temple is searched for under its root, while for later copies the terrain
            // itself is taken as the temple. The result is null when the instance or the object it
            // needs is missing.
            if (inst.Copy == 0)
                return inst.Root != null ? DeepFind(inst.Root.transform, "Temple_Segment") : null;
            return inst.Terrain != null ? inst.Terrain.transform : null;
        }

        // Switches on the temple's inactive parts that hold prop spawners, except variants
        // and the parts that are dead in the shipped maps.
        private static void OpenInterior(Transform temple, string where)
        {
            int opened = 0;
            List<string> names = new List<string>();
            List<string> dead = new List<string>();
            // The list includes the temple itself and inactive objects, and is taken once, so
            // opening a parent does not change which children are visited. A child that is off
            // itself is still opened when it qualifies.
            foreach (Transform t in temple.GetComponentsInChildren<Transform>(true))
            {
                // A part qualifies only if it is off itself, has a PropSpawner in its own subtree,
                // is neither a variant nor a biome variant, and is not under a hidden parent.
                if (t.gameObject.activeSelf || t.GetComponentInChildren<PropSpawner>(true) == null
                    || t.GetComponent<VariantObject>() != null || t.GetComponent<BiomeVariant>() != null
                    || FinalAscentSolo.UnderHidden(t))
                    continue;
                if (Array.IndexOf(FinalAscentCitadel.DeadInVanilla, t.name) >= 0)
                {
                    dead.Add(t.name);
                    continue;
                }
                t.gameObject.SetActive(true);
                opened++;
                // Every qualifying part is opened, but only the first 12 names go into the log.
                if (names.Count < 12)
                    names.Add(t.name);
            }
            Plugin.Log.LogInfo($"{Tag}   {opened} interiors opened" + (where != null ? " ('" + where + "')" : "")
                + (names.Count > 0 ? ": " + string.Join(", ", names) : "")
                + (dead.Count > 0 ? $"; {dead.Count} dead ones stay shut ({string.Join(", ", dead)}) - " + "they are also off in the shipped maps and empty there." : "."));
        }

        // Proximity constraints whose wanted objects are missing from the scene would never
        // be met: they are muted.
        private static void MuteUnanswerableConstraints()
        {
            int muted = 0;
            List<string> examples = new List<string>();
            // Each PSC_NearObject that is neither muted nor inverted is checked. It counts as
            // answerable when any referenced object's name can be found with GameObject.Find,
            // which sees only active objects. A constraint whose objects are all null, inactive or
            // absent, or whose list is null, is therefore muted. Any active object bearing the
            // same name satisfies the check.
            foreach (PropSpawner spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (spawner.constraints == null)
                    continue;
                foreach (PropSpawnerConstraint constraint in spawner.constraints)
                {
                    PSC_NearObject near = constraint as PSC_NearObject;
                    if (near == null || near.mute || near.inverted)
                        continue;
                    bool exists = false;
                    string wanted = "";
                    if (near.objects != null)
                    {
                        foreach (GameObject obj in near.objects)
                        {
                            if (obj == null)
                                continue;
                            wanted += (wanted.Length > 0 ? "+" : "") + obj.name;
                            if (GameObject.Find(obj.name) != null)
                                exists = true;
                        }
                    }
                    if (!exists)
                    {
                        near.mute = true;
                        muted++;
                        // Every such constraint is muted, but at most ten examples are logged.
                        if (examples.Count < 10)
                            examples.Add(spawner.name + " sucht '" + wanted + "'");
                    }
                }
            }
            Plugin.Detail($"{Tag}   {muted} proximity constraints muted because the wanted " + "object does not exist in the scene"
                + (examples.Count > 0 ? ": " + string.Join(", ", examples) : "."));
        }

        /// <summary>
        /// Exposes DeepFind to other classes unchanged.
        /// </summary>
        internal static Transform DeepFindPublic(Transform root, string name)
        {
            return DeepFind(root, name);
        }

        /// <summary>
        /// Searches depth-first in pre-order: the root itself first, then each child's subtree in
        /// child order. The first match wins, and the result is null if none is found.
        /// </summary>
        private static Transform DeepFind(Transform root, string name)
        {
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = DeepFind(root.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static string Where(Transform of)
        {
            // Builds the slash-separated path from the topmost ancestor down to the object. For
            // example, a child C of B under root A gives "A/B/C".
            string path = of.name;
            for (Transform t = of.parent; t != null; t = t.parent)
                path = t.name + "/" + path;
            return path;
        }

        /// <summary>
        /// Logs each config step's type and the hierarchy path of its object, or "(no object)" when
        /// the step is not a component. For VariationSwapper steps, each variation that has a
        /// parent is listed with its on/off state and its chance.
        /// </summary>
        private static void ReportConfigSteps(IGenConfigStep[] steps)
        {
            Plugin.Log.LogInfo($"{Tag} {steps.Length} GenConfigSteps:");
            foreach (IGenConfigStep step in steps)
            {
                Component component = step as Component;
                Plugin.Log.LogInfo(Tag + "   " + step.GetType().Name + " on " + (component != null ? Where(component.transform) : "(no object)"));
                VariationSwapper swapper = step as VariationSwapper;
                if (swapper == null || swapper.Variations == null)
                    continue;
                foreach (VariationSwapper.Variation variation in swapper.Variations)
                {
                    if (variation == null || variation.parent == null)
                        continue;
                    Plugin.Log.LogInfo(Tag + "     " + (variation.parent.activeSelf ? "ON " : "off") + " " + $"{variation.parent.name} (weight {variation.chance:F1})");
                }
            }
        }
    }
}
