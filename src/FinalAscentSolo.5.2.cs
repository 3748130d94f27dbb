/*
 * Host-side hooks for the solo chain, each named for the place kind it serves: they trim or remove
 * Kiln lava falls and Gloom-covered props before packing, set exit edges and exit camps, hand
 * decks and head camps over once stages are wired, and toggle backdrops and fog as stages are
 * entered or left. Most of them read the chain through FinalAscentChain.Instances and
 * FinalAscentChain.Run and look up a place's neighbour by Index + 1. The Gloom helpers lower down
 * build the lip's path and talus-tail shape from smooth blends of x and z, and GloomTailSelfTest
 * checks that shape over three fixed seeds. Static state shared here is the Kiln entry counter and
 * the cached Gloom fire template.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentSolo
{
    // Kiln lava falls: each one starts where vanilla's did, is cut at the lake and the keep-outs,
    // and a fall too short to read after the cut goes with its prop.
    private static void HostBeforePackKiln(ChainInstance place)
    {
        // Without a backdrop there are no falls to trim, and no log line is written.
        GameObject backdrop = KilnBackdrop(place);
        if (backdrop == null) return;
        LavaRiver[] rivers = backdrop.GetComponentsInChildren<LavaRiver>(true);
        Transform own = place.Root.transform;
        // low and high are only meaningful when this returns true; the trim and the log both check
        // start first.
        bool start = KilnStartKeepOut(place, out Vector3 low, out Vector3 high);
        bool apron = FinalAscentChain.CitadelThenKiln(FinalAscentChain.Run, place.Index);
        FinalAscentKilnBridge.Deck bridge = FinalAscentKilnBridge.DeckOf(place);
        Vector3 shift = KilnShift(place);
        // The lake surface sits at vanilla height 779 moved by the Kiln's vertical shift, e.g. a
        // shift.y of -40 puts the cut at 739.
        float lake = 779f + shift.y;
        int whole = 0;
        var cut = new List<string>();
        var removed = new List<string>();
        // Physics.SyncTransforms pushes pending transform moves to the physics scene, so any
        // physics queries made while trimming see current positions.
        if (rivers.Length != 0) Physics.SyncTransforms();
        // The global random state is saved here and restored in the finally block, so the work
        // below leaves later random draws unchanged.
        Random.State randomState = Random.state;
        // KilnVanillaStarts fills this list with colliders it switches off; they are switched back
        // on in the finally block, even when trimming throws.
        var disabled = new List<Collider>();
        var started = new HashSet<LavaRiver>();
        var kept = new List<KeyValuePair<LavaRiver, string>>();
        string grown = null;
        try
        {
            // Rivers whose start was reset to vanilla's are added to started; only those can be
            // rebuilt while otherwise left whole.
            KilnVanillaStarts(place, rivers, shift, disabled, started);
            foreach (LavaRiver river in rivers)
            {
                // Hidden or frameless rivers are skipped and appear in no count.
                if (river == null || UnderHidden(river.transform) || river.frames == null || river.frames.Count == 0) continue;
                PropSpawner spawner = river.GetComponentInParent<PropSpawner>(true);
                Transform prop = spawner != null ? KilnPropOf(river.transform, spawner.transform) : null;
                // A fall not under a spawner's prop cannot be removed with its prop, so it is left
                // as it is and not counted.
                if (prop == null) continue;
                List<LavaRiver.LavaRiverFrame> frames = KilnTrimFall(river.frames, own, prop, lake, start, low, high, apron, bridge, shift, out string how);
                // A null result means the trim found nothing to cut.
                bool untrimmed = frames == null;
                if (untrimmed)
                {
                    // An uncut fall that was not restarted needs no rebuild; it is counted whole
                    // and still offered to the cascade.
                    if (!started.Contains(river))
                    {
                        whole++;
                        kept.Add(new KeyValuePair<LavaRiver, string>(river, "whole"));
                        continue;
                    }
                    // A restarted but uncut fall goes through the same length check as a cut one.
                    frames = river.frames;
                    how = "whole";
                }
                // A fall is kept only with at least three frames and a drop of 12 or more; two
                // frames fail however far they fall.
                if (frames.Count >= 3 && KilnDrop(frames) >= 12f)
                {
                    if (untrimmed) whole++;
                    else cut.Add(FinalAscentBuilder.Fmt(frames[frames.Count - 1].position) + " (" + how + ")");
                    KilnRebuildFall(river, frames);
                    kept.Add(new KeyValuePair<LavaRiver, string>(river, how));
                }
                else
                {
                    // Removed falls are logged by their first vanilla frame, since the trimmed
                    // list may be short or empty.
                    removed.Add(FinalAscentBuilder.Fmt(river.frames[0].position) + " (" + how + ")");
                    // The stub record forgets the prop before it is destroyed, so it keeps no
                    // reference to a destroyed object.
                    FinalAscentWaterfallStubs.Forget(spawner, prop.gameObject);
                    Object.DestroyImmediate(prop.gameObject);
                }
            }
            // Only a place grown upward gets the cascade, which reuses the same cut rules on the
            // kept falls.
            if (place.Grow.y > 0f)
            {
                var rules = new KilnFallRules { Own = own, Lake = lake, Start = start, Low = low, High = high, Apron = apron, Bridge = bridge, Shift = shift };
                grown = KilnCascade(kept, rules);
            }
        }
        finally
        {
            foreach (Collider collider in disabled)
            {
                if (collider != null) collider.enabled = true;
            }
            Random.state = randomState;
        }
        // The limits text only feeds the log line below.
        string limits = string.Format("lake y {0:F1}", lake)
            + (start ? string.Format(", start keep-out x {0:F0}..{1:F0}, z {2:F0}..{3:F0}, ", low.x, high.x, low.z, high.z) + string.Format("up to y {0:F0}", high.y) : "")
            + (apron ? string.Format(", apron below level4 y {0:F1}", 824.6f) : "")
            + (bridge != null ? string.Format(", {0:0} over the bridge", 8f) + (bridge.AfterKiln ? " after the Kiln" : "") : "")
            + (KilnOnGloom(FinalAscentChain.Run, place.Index) ? string.Format(", {0:0} over the Gloom lip (ground)", 8f) : "");
        Plugin.Log.LogInfo(string.Format("{0} Solo Kiln slot {1}: lava falls {2} from vanilla's starts; {3} whole, ", Tag, place.Index + 1, started.Count, whole)
            + string.Format("{0} cut", cut.Count) + (cut.Count > 0 ? " (ends " + string.Join(", ", cut) + ")" : "")
            + string.Format(", {0} removed", removed.Count) + (removed.Count > 0 ? " (from " + string.Join(", ", removed) + ")" : "")
            + "; " + limits + (grown != null ? "; grown: " + grown : "") + ".");
    }

    // The talus tail reaches over the next place: its props that would lie under it are removed.
    private static void HostBeforePackGloom(ChainInstance place)
    {
        List<ChainInstance> instances = FinalAscentChain.Instances;
        // A Gloom in the last slot has no next place for its tail to reach.
        if (place.Root == null || place.Index + 1 >= instances.Count) return;
        ChainInstance next = instances[place.Index + 1];
        GloomShape shape = GloomShapeOf(place);
        // Only a talus tail over a vanilla next place with its own root is checked; a modded or
        // shared root is left alone.
        if (shape.Variant != GloomVariant.Talus || next.Root == null || next.ModId != null || next.Root == place.Root) return;
        // Prop positions below are taken relative to this frame, the same space the shape's
        // columns use.
        Vector3 frame = FinalAscentGrow.Frame(place);
        float[] columns = shape.Columns();
        float zMin = float.MaxValue;
        float zMax = float.MinValue;
        // The tail's z span is the union over all columns of Bound[4]..Bound[5], the segment the
        // self-test treats as the tail.
        foreach (float x in columns)
        {
            GloomColumn column = shape.Column(x);
            zMin = Mathf.Min(zMin, column.Bound[4]);
            zMax = Mathf.Max(zMax, column.Bound[5]);
        }
        // Props are collected first and destroyed after both loops, because destroying a child
        // while walking holder.GetChild would shift the indices.
        var doomed = new List<KeyValuePair<PropSpawner, GameObject>>();
        // Ordinal sorting keeps the per-spawner counts in a stable order in the log.
        var bySpawner = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
        int looked = 0;
        foreach (PropSpawner spawner in next.Root.GetComponentsInChildren<PropSpawner>(false))
        {
            Transform holder = spawner.transform;
            for (int c = 0; c < holder.childCount; c++)
            {
                GameObject prop = holder.GetChild(c).gameObject;
                Vector3 local = prop.transform.position - frame;
                // A 20-unit margin around the column x range and tail z span is a cheap box test
                // before the exact check; props outside it are not counted as looked at.
                if (!prop.activeInHierarchy || local.x < columns[0] - 20f || local.x > columns[columns.Length - 1] + 20f
                    || local.z < zMin - 20f || local.z > zMax + 20f) continue;
                looked++;
                if (GloomUnderTalus(shape, local, CalderaBox(prop), frame, columns))
                {
                    doomed.Add(new KeyValuePair<PropSpawner, GameObject>(spawner, prop));
                    bySpawner[spawner.name] = (bySpawner.TryGetValue(spawner.name, out int count) ? count : 0) + 1;
                }
            }
        }
        foreach (KeyValuePair<PropSpawner, GameObject> entry in doomed)
        {
            FinalAscentWaterfallStubs.Forget(entry.Key, entry.Value);
            Object.DestroyImmediate(entry.Value);
        }
        var counts = new List<string>();
        foreach (KeyValuePair<string, int> entry in bySpawner)
        {
            counts.Add(string.Format("{0} {1}", entry.Key, entry.Value));
        }
        Plugin.Log.LogInfo(string.Format("{0} Solo Gloom slot {1}: talus tail over slot {2} ({3}) - ", Tag, place.Index + 1, place.Index + 2, next.Kind)
            + string.Format("{0} of {1} props lay under it and went", doomed.Count, looked)
            + (counts.Count > 0 ? " (" + string.Join(", ", counts) + ")." : "."));
    }

    /// <summary>
    /// The edge sits 26 ahead of the exit, raised by the caldera ground 26 ahead of the fire minus
    /// the fire's height; ground 10 and fire.y 14 give Exit + (0, -4, 26).
    /// </summary>
    private static void CapEdgeCaldera(ChainInstance place, ref Vector3? edge)
    {
        Vector3 fire = CalderaFire();
        float ground = new CalderaShape(CalderaSeed(place), false, false).Height(fire.x, fire.z + 26f);
        edge = place.Exit + new Vector3(0f, ground - fire.y, 26f);
    }

    /// <summary>
    /// A modded Gloom leaves edge as the caller passed it; a vanilla one gets a point 20 ahead of
    /// the exit.
    /// </summary>
    private static void CapEdgeGloom(ChainInstance place, ref Vector3? edge)
    {
        if (place.ModId == null)
        {
            edge = place.Exit + new Vector3(0f, 0f, 20f);
        }
    }

    // The lip, its camp and the statue go into one holder under the map, so they travel as the exit camp.
    private static void ExitCampGloom(ChainInstance place, MapHandler map, ref GameObject camp)
    {
        Transform lip = place.Root != null ? place.Root.transform.Find(GloomLipName(place)) : null;
        if (lip == null || camp == null || map == null)
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Gloom slot {1}: no lip or camp - the camp stays in the root.", Tag, place.Index + 1));
            return;
        }
        Transform statue = place.Root.transform.Find("Gloom Temple/RespawnChest");
        // The holder is parented to the map and placed last among its siblings; the lip, camp and
        // statue keep their world positions as they move.
        var holder = new GameObject(lip.name + HolderSuffix);
        holder.transform.SetParent(map.transform, false);
        holder.transform.SetAsLastSibling();
        lip.SetParent(holder.transform, true);
        camp.transform.SetParent(lip, true);
        if (statue != null)
        {
            statue.SetParent(lip, true);
        }
        else
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Gloom slot {1}: statue '{2}' not found - the lip camp has none.", Tag, place.Index + 1, "Gloom Temple/RespawnChest"));
        }
        int luggage = 0;
        List<ChainInstance> instances = FinalAscentChain.Instances;
        Vector3? fire = FinalAscentSegments.FireOf(camp);
        Transform ground = lip.Find(GloomGroundName);
        // Luggage is only added when there is a next place to pick its pool from, the camp has a
        // fire and the lip has its ground.
        if (place.Index < instances.Count - 1 && fire.HasValue && ground != null)
        {
            var group = new GameObject(GloomLuggageName);
            // The group stays inactive while it is filled and is switched on once AddCampLuggage
            // has returned.
            group.SetActive(false);
            group.transform.SetParent(lip, false);
            group.transform.SetAsLastSibling();
            luggage = FinalAscentSegments.AddCampLuggage(group, ground.gameObject, fire.Value, FinalAscentChain.LuggagePool(instances[place.Index + 1].Kind));
            group.SetActive(true);
        }
        // The caller's camp now refers to the whole lip, so the lip travels as the exit camp.
        camp = lip.gameObject;
        Plugin.Log.LogInfo(string.Format("{0} Solo Gloom slot {1}: camp group '{2}/{3}' with fire, ", Tag, place.Index + 1, holder.name, lip.name)
            + string.Format("{0} and {1} luggage.", statue != null ? "statue" : "no statue", luggage));
    }

    // The caldera's deck and rim are carried by the camp that stands on them.
    private static void AfterStagesCaldera(ChainInstance place, FinalAscentStage stage)
    {
        Transform deck = place.Terrain != null ? place.Terrain.transform.Find(CalderaDeckName) : null;
        Transform rim = place.Terrain != null ? place.Terrain.transform.Find(CalderaRimName) : null;
        // Without a deck there is nothing to carry, and the rim is not moved on its own either.
        if (deck == null) return;
        // When the next stage has its own camp the dressing carries the deck, otherwise the
        // campfire does.
        GameObject carrier = stage == null ? null : stage.NextOwnCamp ? stage.Dressing : stage.Campfire;
        if (carrier == null)
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Caldera slot {1}: no camp to carry the deck - it goes with the terrain.", Tag, place.Index + 1));
            return;
        }
        // The camp is only cleared against the shape when the dressing carries it and the shape
        // has footing.
        CalderaShape shape = stage.NextOwnCamp ? CalderaShapeOf(place) : null;
        if (shape != null && shape.Footing)
        {
            CalderaClearCamp(place, carrier, shape);
        }
        // Reparenting keeps world positions, so the deck and rim stay where the terrain put them.
        deck.SetParent(carrier.transform, true);
        if (rim != null)
        {
            rim.SetParent(carrier.transform, true);
        }
        Plugin.Detail(string.Format("{0} Solo Caldera slot {1}: deck{2} carried by camp '{3}'.", Tag, place.Index + 1, rim != null ? " and rim" : "", carrier.name));
    }

    private static void AfterWireKiln(ChainInstance place, FinalAscentStage stage)
    {
        if (FirstDome(place))
        {
            KilnWatchFromStart(place);
        }
        GameObject headCamp = place.HeadCamp;
        // With no stage there is no dome camp, and the note reads as the summit; NextOwnCamp is
        // only read when a fire was found.
        Vector3? domeFire = stage == null ? null : FinalAscentSegments.FireOf(stage.Exit);
        string domeNote = domeFire.HasValue
            ? "dome camp at " + FinalAscentBuilder.Fmt(domeFire.Value) + (stage.NextOwnCamp ? " (without fire)." : ".")
            : "no dome camp (summit).";
        if (headCamp == null)
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: no head camp - the old tunnel camp stays as it is.", Tag, place.Index + 1));
            return;
        }
        Campfire campfire = headCamp.GetComponentInChildren<Campfire>(true);
        // Without a Campfire component the fire is taken as the tunnel fire moved by the Kiln's
        // shift.
        Vector3 fire = campfire != null ? campfire.transform.position : CalderaTunnelFire + KilnShift(place);
        // A Kiln entered at its own tunnel camp keeps that camp; the wall pair is 100 + Index - 1,
        // e.g. 102 for index 3.
        if (EntersAtOwnCamp(place.Index))
        {
            Plugin.Log.LogInfo(string.Format("{0} Solo Kiln slot {1}: entered at its tunnel camp '{2}' ", Tag, place.Index + 1, headCamp.name)
                + string.Format("{0} (ends slot {1}, wall pair {2}); {3}", FinalAscentBuilder.Fmt(fire), place.Index, 100 + place.Index - 1, domeNote));
            return;
        }
        // A head camp that is also another place's campfire stays on.
        foreach (ChainInstance other in FinalAscentChain.Instances)
        {
            if (other.Campfire == headCamp)
            {
                Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: head camp '{2}' is the camp of slot {3} - stays on.", Tag, place.Index + 1, headCamp.name, other.Index + 1));
                return;
            }
        }
        // The gate title is placed at the fire before the camp is switched off.
        GateTitleAt(place, fire, "old tunnel camp");
        // Each campfire under the camp is noted as doused, so its food goes with it.
        foreach (Campfire doused in headCamp.GetComponentsInChildren<Campfire>(true))
        {
            FinalAscentCampfireFood.NoteDoused(doused.transform);
        }
        // Views are counted before deactivation, only for the log.
        int views = headCamp.GetComponentsInChildren<PhotonView>(true).Length;
        headCamp.SetActive(false);
        MarkHidden(headCamp);
        Plugin.Log.LogInfo(string.Format("{0} Solo Kiln slot {1}: old tunnel camp '{2}' off with its food, {3} view(s) ", Tag, place.Index + 1, headCamp.name, views)
            + "set aside; " + domeNote);
    }

    private static void AfterWireCitadel(ChainInstance place, FinalAscentStage stage)
    {
        GameObject root = place.Root;
        if (root == null) return;
        string exitNote = stage != null && stage.Exit != null
            ? ", exit camp '" + stage.Exit.name + "'" + (stage.NextOwnCamp ? " without fire." : ".")
            : ", no exit camp (last block).";
        // A head camp outside this root is not treated as the hall camp.
        GameObject hallCamp = place.HeadCamp != null && place.HeadCamp.transform.IsChildOf(root.transform) ? place.HeadCamp : null;
        // Entered at its own hall camp, the Citadel keeps the camp and only hides its statue,
        // which is passed on to HallLuggage.
        if (EntersAtOwnCamp(place.Index))
        {
            GameObject ownStatue = HidePart(root, "Gloom Temple/RespawnChest");
            string campName = hallCamp != null ? hallCamp.name : "-";
            Plugin.Log.LogInfo(string.Format("{0} Solo Citadel slot {1}: entered at its hall camp '{2}' (ends slot {3}, ", Tag, place.Index + 1, campName, place.Index)
                + string.Format("wall pair {0}), hall statue off{1}", 100 + place.Index - 1, exitNote));
            HallLuggage(place, ownStatue);
            return;
        }
        if (hallCamp != null)
        {
            GateTitleAt(place, FinalAscentSegments.FireOf(hallCamp), "hall camp");
            foreach (Campfire doused in hallCamp.GetComponentsInChildren<Campfire>(true))
            {
                FinalAscentCampfireFood.NoteDoused(doused.transform);
            }
            hallCamp.SetActive(false);
            MarkHidden(hallCamp);
        }
        else
        {
            // With no hall camp found, the Gloom camp path under the root is hidden instead.
            HidePart(root, GloomCampPath);
        }
        GameObject statue = HidePart(root, "Gloom Temple/RespawnChest");
        Plugin.Log.LogInfo(string.Format("{0} Solo Citadel slot {1}: hall camp with its food and statue off{2}", Tag, place.Index + 1, exitNote));
        HallLuggage(place, statue);
    }

    private static void OnEnterStageKiln(FinalAscentStage stage)
    {
        // Negative ordinals are ignored.
        if (stage.Ordinal < 0) return;
        // Each entry gets a fresh number, which is handed to the delayed backdrop coroutine.
        int entry = ++_kilnEntries;
        foreach (ChainInstance place in Places())
        {
            if (place.Kind != ChainKind.Kiln) continue;
            ShowHullAhead(place, stage);
            GameObject backdrop = KilnBackdrop(place);
            if (backdrop == null) continue;
            // Backdrops of Kilns still ahead are shown; already hidden ones of passed Kilns are
            // left as they are.
            if (stage.Ordinal < place.Index)
            {
                KilnShowBackdrop(place, backdrop, true, "its stage lies ahead");
            }
            else if (backdrop.activeSelf)
            {
                // At the Kiln's own stage with the view outside the cone, hiding is left to a
                // coroutine; otherwise the backdrop goes at once.
                if (stage.Ordinal == place.Index && !KilnViewInside(place) && Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(KilnBackdropLater(place, backdrop, entry));
                }
                else
                {
                    KilnShowBackdrop(place, backdrop, false, stage.Ordinal == place.Index ? "view inside the cone" : "its stage passed");
                }
            }
        }
    }

    private static void OnEnterStageCitadel(FinalAscentStage stage)
    {
        if (stage.Ordinal < 0) return;
        foreach (ChainInstance place in Places())
        {
            if (place.Kind == ChainKind.Citadel)
            {
                ShowHullAhead(place, stage);
            }
        }
    }

    private static void OnLeaveStageGloom(FinalAscentStage stage)
    {
        // Leaving the Gloom sets both global shader floats to zero.
        Shader.SetGlobalFloat("HeightFogAmount", 0f);
        Shader.SetGlobalFloat("GloomSoften", 0f);
    }

    private static void FootingKiln(int i, ref bool own, ref int ground)
    {
        // A Kiln has its own footing when a bridge is wanted or it stands on a Gloom; ground is
        // left as passed in.
        own = FinalAscentKilnBridge.Wanted(FinalAscentChain.Run, i) || KilnOnGloom(FinalAscentChain.Run, i);
    }

    private static void FootingCitadel(int i, ref bool own, ref int ground)
    {
        own = true;
        // A Citadel always has its own footing, grounded on the previous slot, or slot 0 when it
        // is first.
        ground = i > 0 ? i - 1 : i;
    }

    /// <summary>
    /// The argument is 0 at 9 units from the fire's x and 1 at 21; the seat and nose shares below
    /// fade over 3 units and over GloomNoseReach instead.
    /// </summary>
    private static float GloomCapShare(float x) => 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / 12f);

    private static float GloomSeatShare(float x) => 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / 3f);

    private static float GloomNoseShare(float x) => 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / GloomNoseReach);

    /// <summary>
    /// The argument is 0 at GloomShelf and 1 at 35 units beyond it.
    /// </summary>
    private static float GloomFrontRise(float z) => FinalAscentExitLip.Smooth((z - GloomShelf) / 35f);

    // The climbing path across the lip: it moves from x 2 to the fire's x and widens as the front rises.
    private static void GloomPath(float z, out float centre, out float core, out float blend)
    {
        // Mathf.Lerp clamps its factor, so at rise 0 the path is centred at x 2 with core 6 and
        // blend 10, and at rise 1 at the fire's x with core 12 and blend 20.
        float rise = GloomFrontRise(z);
        centre = Mathf.Lerp(2f, GloomFire.x, rise);
        core = Mathf.Lerp(6f, 12f, rise);
        blend = Mathf.Lerp(10f, 20f, rise);
    }

    private static float GloomPathShare(float x, float z)
    {
        GloomPath(z, out float centre, out float core, out float blend);
        // The argument is 0 at the core's edge and 1 at the blend's; with core 6 and blend 10, x 8
        // from the centre gives 0.5.
        return 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - centre) - core) / (blend - core));
    }

    private static float GloomFoot(float x, float z) => Mathf.Lerp(GloomFootLow, GloomFootPath, GloomPathShare(x, z));

    private static void GloomTalusTail(GloomShape shape, float x, out float run, out float drop)
    {
        // The ridge term blends a ridged noise over x between 0.6 and 1.0, which adds up to 3 to
        // run and 4 to drop.
        float ridge = FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / GloomLastEdge, 1.7f, shape.Seed ^ GloomTalusTailSalt ^ 3u) - 0.6f) / 0.4f);
        // With both signed terms and the ridge at 0, run is 30 and drop is 46.
        run = 30f + 6f * shape.Signed(x / 33f, 0.9f, 31248u) + 3f * ridge;
        drop = 46f + 8f * shape.Signed(x / 41f, 2.2f, 31251u) + 4f * ridge;
    }

    private static bool GloomIn(GloomShape shape, float x, float z, int fromK, float fromT, int toK, float toT)
    {
        GloomColumn column = shape.Column(x);
        // Segment indices are clamped to the last segment, so a larger k reads the final bound
        // pair.
        int last = column.Bound.Length - 2;
        fromK = Mathf.Min(fromK, last);
        toK = Mathf.Min(toK, last);
        // Each bound is interpolated inside its segment, e.g. Bound[2] 10, Bound[3] 20 and t 0.5
        // give 15.
        float from = column.Bound[fromK] + (column.Bound[fromK + 1] - column.Bound[fromK]) * fromT;
        float to = column.Bound[toK] + (column.Bound[toK + 1] - column.Bound[toK]) * toT;
        // An empty or reversed range never contains z.
        return z >= from && z <= to && to > from;
    }

    internal static List<string> GloomTailSelfTest()
    {
        var lines = new List<string>();
        void Check(string what, bool ok)
        {
            lines.Add((ok ? "ok   " : "FAIL ") + what);
        }
        bool sameAtTrim = true;
        bool startsAtEdge = true;
        bool keepsHandOver = true;
        float maxLip = 0f;
        float minDrop = float.MaxValue;
        float maxDrop = float.MinValue;
        // Three fixed seeds build the slope and talus variants over the same lip xs.
        foreach (uint seed in new uint[] { 1u, 48879u, 31319u })
        {
            var slope = new GloomShape(seed, GloomVariant.Slope, 0f, default(Vector3));
            var talus = new GloomShape(seed, GloomVariant.Talus, 0f, default(Vector3));
            foreach (float x in GloomLipXs())
            {
                GloomColumn slopeColumn = slope.Column(x);
                GloomColumn talusColumn = talus.Column(x);
                // The first four segments must match exactly between the variants, in bounds and
                // in heights sampled at t 0, 0.25, 0.5, 0.75 and 1.
                for (int k = 0; k < 4; k++)
                {
                    sameAtTrim &= slopeColumn.Bound[k] == talusColumn.Bound[k] && slopeColumn.Bound[k + 1] == talusColumn.Bound[k + 1];
                    for (float t = 0f; t <= 1f; t += 0.25f)
                    {
                        sameAtTrim &= slopeColumn.Y(k, t) == talusColumn.Y(k, t);
                    }
                }
                float top = talusColumn.Y(3, 1f);
                float previous = talusColumn.Y(4, 0f);
                // The tail must start at the height where segment 3 ends and span at least 24 in
                // z.
                startsAtEdge &= Mathf.Abs(previous - top) < 0.001f && talusColumn.Bound[5] - talusColumn.Bound[4] >= 23.99f;
                // Stepping by CalderaLedgeFall tracks the largest rise between samples, which must
                // stay at most 0.75.
                for (float t = CalderaLedgeFall; t <= 1.001f; t += CalderaLedgeFall)
                {
                    float y = talusColumn.Y(4, Mathf.Min(t, 1f));
                    maxLip = Mathf.Max(maxLip, y - previous);
                    previous = y;
                }
                float drop = top - talusColumn.Y(4, 1f);
                minDrop = Mathf.Min(minDrop, drop);
                maxDrop = Mathf.Max(maxDrop, drop);
            }
            // The fire's column index assumes lip xs spaced 2 apart from GloomLipX0, so a fire 10
            // past it reads column 5.
            GloomColumn fireColumn = talus.Column(GloomLipXs()[Mathf.RoundToInt((GloomFire.x - GloomLipX0) / 2f)]);
            keepsHandOver &= Mathf.Abs(fireColumn.Bound[4] - talus.Back) < 0.6f;
        }
        Check("Gloom talus tail: lip at trim identical to the slope variant", sameAtTrim);
        Check(string.Format("Gloom talus tail starts at the edge, drops {0:F1}..{1:F1}, terrace lips at most {2:F2} high", minDrop, maxDrop, maxLip),
              startsAtEdge && minDrop >= 37.99f && maxDrop <= 58.01f && maxLip <= 0.75f);
        Check("Gloom talus tail keeps the lane's hand-over edge", keepsHandOver);
        return lines;
    }

    private static GloomVariant GloomVariantOf(ChainInstance place)
    {
        var next = FinalAscentChain.Instances;
        // The order decides ties: a last slot wins first, then a vanilla Caldera bank, then a Kiln
        // on Gloom, then a Nadir, and only then talus or slope.
        if (place.Index >= next.Count - 1) return GloomVariant.Last;
        var across = next[place.Index + 1];
        if (across.Kind == ChainKind.Caldera && across.ModId == null) return GloomVariant.Bank;
        if (KilnOnGloom(FinalAscentChain.Run, across.Index)) return GloomVariant.Cone;
        if (across.Kind == ChainKind.Nadir) return GloomVariant.Nadir;
        return GloomTalusBefore(across) ? GloomVariant.Talus : GloomVariant.Slope;
    }

    private static bool GloomTalusBefore(ChainInstance next)
    {
        // No talus goes before a Shore or a place with its own footing, and before an Alpine only
        // when that Alpine is modded.
        if (next.Kind == ChainKind.Shore || OwnFooting(next.Index)) return false;
        return next.Kind != ChainKind.Alpine || next.ModId != null;
    }

    internal static string GloomLipName(ChainInstance place)
        => place.Copy <= 0 ? "FA_GloomLip" : FinalAscentChain.CloneName("FA_GloomLip", place.Copy);

    // Camp and statue still at their vanilla height are lowered with the exit.
    private static string GloomLowerCamp(ChainInstance place)
    {
        int found = 0;
        float rootY = place.Root.transform.position.y;
        foreach (string path in new string[] { GloomCampPath, "Gloom Temple/RespawnChest" })
        {
            Transform part = place.Root.transform.Find(path);
            if (part == null)
            {
                Plugin.Log.LogWarning(string.Format("{0} Solo Gloom slot {1}: '{2}' not found - it keeps the vanilla height.", Tag, place.Index + 1, path));
                continue;
            }
            float vanillaY = path == GloomCampPath ? GloomFire.y : GloomStatuePivot;
            // A part still above vanilla height minus 6 relative to the root counts as not yet
            // lowered, e.g. vanilla 30 and a part at 28 is shifted, one at 18 is not.
            if (part.position.y - rootY > vanillaY - 6f)
            {
                part.position += GloomExitShift;
            }
            // found counts parts that exist, whether they were shifted or not.
            found++;
        }
        return string.Format("camp and statue {0:F0} lower ({1}/2)", 12f, found);
    }

    private static void GloomForgetTemplate()
    {
        // Clearing both fields makes the next use scan for the fire template again.
        _gloomFireTemplate = null;
        _gloomFireScanned = false;
    }
}
