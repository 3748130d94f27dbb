/*
 * Hooks run per slot of the ascent chain, one set for each terrain kind. Each receives the slot's
 * ChainInstance, and most also read FinalAscentChain.Instances by index so they can reach the slot
 * that follows. The Gloom generation hook scatters rocks, reeds, cattails and leaves onto the exit
 * lip, then dresses the walkable surface. The pre-pack hooks delete the next slot's props that end
 * up buried or hidden, or trim, rebuild or remove Kiln lava falls. The remaining hooks set the cap
 * edge, regroup the Gloom lip with its camp, move the Caldera deck under a camp, and switch off
 * Kiln and Citadel head camps that are no longer entered.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        /// <summary>
        /// Does nothing unless the slot has a root with a lip child. Otherwise one height function,
        /// one ground predicate, one holder, one `placed` list and one `serial` are shared by every
        /// scatter pass and by the final Dressing call.
        /// </summary>
        private static void AfterGenerationGloom(ChainInstance place)
        {
            // Transform.Find takes a path below the root's direct children, so the lip must sit at
            // the path that GloomLipName returns.
            Transform lip = place.Root != null ? place.Root.transform.Find(GloomLipName(place)) : null;
            if (lip == null)
            {
                return;
            }
            // The ribbon is woven from the shape's column positions and row data, with the Column
            // method passed as a delegate so the ribbon follows each column's own shape.
            GloomShape shape = GloomShapeOf(place);
            FinalAscentExitLip.Ribbon water = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows,
                                                                       shape.Column);
            // A bank is laid only for shapes that ask for one; every later pass still reads the
            // same `water` ribbon either way.
            if (shape.LaysBank)
            {
                GloomLayBank(place, shape, lip, water);
            }
            uint seed = shape.Seed;
            // This single height function drives every placement, the steepness checks and the
            // surface dressing below.
            Func<float, float, float> height = FinalAscentExitLip.OnMesh(water, shape.Height);
            // Predicate over (x, z, radius), built from the shape and its free area. It is reused
            // in most Allow filters and as Dressing's Free test.
            Func<float, float, float, bool> ground = GloomUnderCone(shape, GloomFree(shape));
            List<FinalAscentSummitScree.Look> rocks = FinalAscentSummitScree.Rocks(place);
            // Each decor list is looked up by one name; reeds, cattails and leaves are kept apart
            // so each pass can have its own counts and sink depths.
            List<FinalAscentSummitScree.Look> reeds = FinalAscentSummitScree.Decor(place,
                                                                                   new[] { "Reed bundle" },
                                                                                   false);
            List<FinalAscentSummitScree.Look> cattails = FinalAscentSummitScree.Decor(place,
                                                                                      new[] { "Cattail Bunch" },
                                                                                      false);
            List<FinalAscentSummitScree.Look> leaves = FinalAscentSummitScree.Decor(place,
                                                                                    new[] { "VenusLeaves" },
                                                                                    false);
            // Holder for every scattered piece. It is switched on only after all passes, including
            // the cone or talus extras, have run.
            Transform hold = FinalAscentExitLip.Asleep(lip, "Dressing");
            // The position arguments are ignored, so every scatter pass places under the same
            // holder wherever the spot lies.
            Func<float, float, Transform> part = (x, z) => hold;
            Vector3 shift = FinalAscentGrow.Frame(place);
            // One list is handed to every Place call, to GloomConeTalus and to Dressing (as
            // Taken), so later passes receive the spots filled by earlier ones.
            List<FinalAscentExitLip.Spot> placed = new List<FinalAscentExitLip.Spot>();
            // Starts at a fixed value and passes by ref through every placement. Its final value
            // is logged as eight hex digits, the "print" of this dressing.
            uint serial = 2166136261u;
            float shelf = GloomShelf;
            float leafBack = GloomFire.z + 14f;
            // Crest pass: up to 12 rocks between the free x edges and z 1942 to 1970, with radius
            // from GloomRelief to 6. The result is the count actually placed, logged as crest
            // rocks.
            int gloomSettled = FinalAscentExitLip.Place(height, part, shift, rocks,
                                                       new FinalAscentExitLip.Scatter
                                                           {
                                                               Name = "FA_LipRock",
                                                               Salt = 790103u,
                                                               Want = 12,
                                                               XMin = GloomFreeLeft,
                                                               XMax = GloomFreeRight,
                                                               ZMin = 1942f,
                                                               ZMax = 1970f,
                                                               Allow = (x, z, r) => GloomIn(shape, x, z, 1, 0.75f, 2, 0.25f) &&
                                                                                    ground(x, z, r),
                                                               Rock = true,
                                                               RMin = GloomRelief,
                                                               RMax = 6f,
                                                               SinkMin = GloomGrain,
                                                               SinkMax = 0.55f
                                                           }, seed,
                                                       placed, ref serial);
            // Bank pass: rocks from the shelf back to z 1962, wanting KilnViewIds of them, with
            // radius 2 up to GloomNoseRun.
            int knoll = FinalAscentExitLip.Place(height, part, shift, rocks,
                                                 new FinalAscentExitLip.Scatter
                                                     {
                                                         Name = "FA_LipRock",
                                                         Salt = 64206u,
                                                         Want = KilnViewIds,
                                                         XMin = GloomFreeLeft,
                                                         XMax = GloomFreeRight,
                                                         ZMin = shelf,
                                                         ZMax = 1962f,
                                                         Allow = (x, z, r) => GloomIn(shape, x, z, 1, 0.15f, 1, 0.8f) &&
                                                                              ground(x, z, r),
                                                         Rock = true,
                                                         RMin = 2f,
                                                         RMax = GloomNoseRun,
                                                         SinkMin = CalderaLedgeShow,
                                                         SinkMax = 0.6f
                                                     }, seed,
                                                 placed, ref serial);
            // Reeds also need ReedLevelAt to accept the spot, on top of the band and ground tests.
            // They sink between 0.7 and 1.
            int reedClumps = FinalAscentExitLip.Place(height, part, shift, reeds,
                                                      new FinalAscentExitLip.Scatter
                                                          {
                                                              Name = "FA_LipReeds",
                                                              Salt = 12013u,
                                                              Want = 6,
                                                              XMin = -138f,
                                                              XMax = 138f,
                                                              ZMin = shelf,
                                                              ZMax = 1939f,
                                                              Allow = (x, z, r) => GloomIn(shape, x, z, 1, CalderaLedgeFall, 1, 0.4f) &&
                                                                                   ground(x, z, r) &&
                                                                                   FinalAscentStartGloom.ReedLevelAt(height, x, z, r),
                                                              Rock = false,
                                                              RMin = CalderaKnollHigh,
                                                              RMax = 1.2f,
                                                              SinkMin = 0.7f,
                                                              SinkMax = 1f
                                                          }, seed, placed,
                                                      ref serial);
            // Cattails share the reeds' name, area and radius range but use a different salt. They
            // skip the reed-level test and sink only 0.1 to 0.25.
            int cattailClumps = FinalAscentExitLip.Place(height, part, shift, cattails,
                                                         new FinalAscentExitLip.Scatter
                                                             {
                                                                 Name = "FA_LipReeds",
                                                                 Salt = 51831u,
                                                                 Want = 8,
                                                                 XMin = -138f,
                                                                 XMax = 138f,
                                                                 ZMin = shelf,
                                                                 ZMax = 1939f,
                                                                 Allow = (x, z, r) =>
                                                                         GloomIn(shape, x, z, 1, CalderaLedgeFall, 1, 0.4f) &&
                                                                         ground(x, z, r),
                                                                 Rock = false,
                                                                 RMin = CalderaKnollHigh,
                                                                 RMax = 1.2f,
                                                                 SinkMin = 0.1f,
                                                                 SinkMax = 0.25f
                                                             }, seed,
                                                         placed, ref serial);
            // Leaves run from z 1936 to 14 past the fire's z and only on ground no steeper than
            // 0.4. Both sink bounds are -0.05, so every leaf group gets the same offset.
            int leafGroups = FinalAscentExitLip.Place(height, part, shift, leaves,
                                                      new FinalAscentExitLip.Scatter
                                                          {
                                                              Name = "FA_LipLeaves",
                                                              Salt = 7855u,
                                                              Want = 6,
                                                              XMin = -138f,
                                                              XMax = 138f,
                                                              ZMin = 1936f,
                                                              ZMax = leafBack,
                                                              Allow = (x, z, r) => GloomIn(shape, x, z, 1, 0.6f, 2, 1f) &&
                                                                                   ground(x, z, r) &&
                                                                                   FinalAscentExitLip.Steepness(height, x, z) <= 0.4f,
                                                              Rock = false,
                                                              RMin = CalderaKnollHigh,
                                                              RMax = 1.2f,
                                                              SinkMin = -0.05f,
                                                              SinkMax = -0.05f
                                                          }, seed, placed,
                                                      ref serial);
            // Only the cone variant adds talus here. Its returned text is appended to the log
            // line, and other variants contribute an empty string.
            string buttress = shape.Variant == GloomVariant.Cone
                                  ? ", " + GloomConeTalus(place, shape, height, part, shift, rocks, placed,
                                                          ref serial)
                                  : "";
            // The talus variant scatters tail boulders behind the shape's back. It uses shape.Seed
            // directly and GloomTalusTailSalt.
            if (shape.Variant == GloomVariant.Talus)
            {
                int tail = FinalAscentExitLip.Place(height, part, shift, rocks,
                                                    new FinalAscentExitLip.Scatter
                                                        {
                                                            Name = "FA_LipTalus",
                                                            Salt = GloomTalusTailSalt,
                                                            Want = GloomTalusTailRocks,
                                                            XMin = GloomFreeLeft,
                                                            XMax = GloomFreeRight,
                                                            ZMin = shape.Back - 8f,
                                                            ZMax = shape.Back + 30f + 6f + 3f + 8f,
                                                            Allow = (x, z, r) =>
                                                                    x - r >= GloomFreeLeft && x + r <= GloomFreeRight &&
                                                                    Mathf.Abs(x - GloomFire.x) - r >= 18f &&
                                                                    GloomIn(shape, x, z, 4, 0.2f, 4, CalderaKnollHigh),
                                                            Rock = true,
                                                            RMin = 2f,
                                                            RMax = 5f,
                                                            SinkMin = 0.4f,
                                                            SinkMax = 0.6f
                                                        }, shape.Seed, placed,
                                                    ref serial);
                buttress += $", {tail} talus boulders on the tail";
            }
            // Switched on only now, after every scatter pass has finished.
            hold.gameObject.SetActive(true);
            // Dressing runs across x GloomLipX0 to 168 and z GloomFront to the shape's DressBack.
            // Walkable spots must lie in the band with steepness up to 0.84, a looser limit than
            // the leaves'. Parts here go under the lip itself rather than the holder.
            FinalAscentExitLip.Dressing(new FinalAscentExitLip.Surface
                                            {
                                                Place = place,
                                                Shift = shift,
                                                XMin = GloomLipX0,
                                                XMax = 168f,
                                                ZMin = GloomFront,
                                                ZMax = shape.DressBack,
                                                Height = height,
                                                Walkable = (x, z) =>
                                                               GloomIn(shape, x, z, 1, 0.5f, 3, 1f) &&
                                                               FinalAscentExitLip.Steepness(height, x, z) <= 0.84f,
                                                Free = ground,
                                                Part = (x, z) => lip,
                                                Seed = seed,
                                                Taken = placed
                                            });
            // Pushes the moved and placed transforms to the physics scene, so any later physics
            // query sees the dressing where it now stands.
            Physics.SyncTransforms();
            // The log reports the pass counts, the rock names, any cone or talus note and the
            // final serial.
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: lip dressing {gloomSettled} crest and {knoll} bank " +
                               $"rocks from " + $"{FinalAscentExitLip.Names(rocks)}, {reedClumps} reeds, {cattailClumps} cattails, {leafGroups} leaves" +
                               $"{buttress} print {serial:X8}{GloomBackNote(place)}");
        }

        /// <summary>
        /// An apron and a bridge are exclusive here: when the run puts a Citadel before this Kiln,
        /// only the apron is built, and the bridge check is never reached.
        /// </summary>
        private static void AfterModBiomesKiln(ChainInstance place)
        {
            if (FinalAscentChain.CitadelThenKiln(FinalAscentChain.Run, place.Index))
            {
                FinalAscentKilnApron.Build(place);
                return;
            }
            if (FinalAscentKilnBridge.Laid(FinalAscentChain.Run, place.Index))
            {
                FinalAscentKilnBridge.Build(place);
            }
        }

        /// <summary>
        /// Every Citadel slot gets its footing; there are no conditions.
        /// </summary>
        private static void AfterModBiomesCitadel(ChainInstance place)
        {
            FinalAscentCitadelFooting.Build(place);
        }

        /// <summary>
        /// Before the pack, on a ramp into the next slot: its props between the bridge end
        /// and z 2074 that lie buried under the ramp or on a hidden spot go.
        /// </summary>
        private static void HostBeforePackCaldera(ChainInstance place)
        {
            // Needs a following slot, since the props being removed belong to slot Index + 1.
            List<ChainInstance> live = FinalAscentChain.Instances;
            if (place.Root == null || place.Index + 1 >= live.Count)
            {
                return;
            }
            CalderaShape shape = CalderaShapeOf(place);
            GameObject next = live[place.Index + 1].Root;
            // Only a ramped Caldera reaches into the next slot, so non-ramp shapes leave its props
            // alone.
            if (!shape.Ramp || next == null)
            {
                return;
            }
            // Positions of the next slot's props are brought into this slot's frame by subtracting
            // this slot's shift. The z window and the shape tests work in that frame.
            Vector3 shift = FinalAscentGrow.Frame(place);
            // Hide boxes and swamp water height of the next slot, in the same frame, used by
            // CalderaOnHidden.
            List<Bounds> boxes = CalderaRampHideBoxes(next, shift);
            float water = CalderaSwampWater(next, shift);
            float zMin = CalderaBridgeEnd;
            float zMax = 2074f;
            List<KeyValuePair<PropSpawner, GameObject>> gone = new List<KeyValuePair<PropSpawner, GameObject>>();
            // Ordinal sorted keys keep the per-spawner counts in a stable order in the log.
            SortedDictionary<string, int> bySpawner = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int seen = 0;
            int onHidden = 0;
            // Inactive spawners are skipped (false), and inactive props are skipped again below.
            foreach (PropSpawner spawner in next.GetComponentsInChildren<PropSpawner>(false))
            {
                Transform parent = spawner.transform;
                // Props are only collected inside this loop. Destroying them here would shift the
                // child indices and skip the neighbour of each removed prop.
                for (int n = 0; n < parent.childCount; n++)
                {
                    GameObject prop = parent.GetChild(n).gameObject;
                    Vector3 local = prop.transform.position - shift;
                    if (!prop.activeInHierarchy || local.z < zMin || local.z > zMax)
                    {
                        continue;
                    }
                    seen++;
                    bool buried = CalderaBuried(shape, prop, shift, 2);
                    // The hidden test runs only for props that are not buried, so `onHidden`
                    // counts just the props removed for being hidden. Example: 3 buried plus 2
                    // hidden gives gone 5 and onHidden 2.
                    bool hidden = !buried && CalderaOnHidden(shape, local, boxes, water);
                    if (!buried && !hidden)
                    {
                        continue;
                    }
                    if (hidden)
                    {
                        onHidden++;
                    }
                    gone.Add(new KeyValuePair<PropSpawner, GameObject>(spawner, prop));
                    // When the name is missing, TryGetValue leaves count at 0, so the first prop
                    // from a spawner stores 1.
                    bySpawner.TryGetValue(spawner.name, out int count);
                    bySpawner[spawner.name] = count + 1;
                }
            }
            foreach (KeyValuePair<PropSpawner, GameObject> entry in gone)
            {
                // The spawner and prop are handed to Forget before the object is destroyed, while
                // both still exist.
                FinalAscentWaterfallStubs.Forget(entry.Key, entry.Value);
                UnityEngine.Object.DestroyImmediate(entry.Value);
            }
            List<string> counts = new List<string>();
            foreach (KeyValuePair<string, int> entry in bySpawner)
            {
                counts.Add($"{entry.Key} {entry.Value}");
            }
            Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: ramp into the Gloom - {gone.Count} of {seen} props of " +
                               $"slot {place.Index + 2} went, {onHidden} of them on the arrival rock or entry slope " +
                               $"({boxes.Count} boxes, water {water:F1})" +
                               (counts.Count > 0 ? " (" + string.Join(", ", counts) + ")." : "."));
        }

        /// <summary>
        /// Before the pack, on an ascending Kiln: each backdrop lava fall is cut to the
        /// rules, rebuilt when it still drops far enough, or removed.
        /// </summary>
        private static void HostBeforePackKiln(ChainInstance place)
        {
            // Only ascending Kilns with a backdrop are processed; a descending slot keeps its
            // falls as they are.
            GameObject backdrop = KilnBackdrop(place);
            if (backdrop == null || place.Down)
            {
                return;
            }
            // Includes inactive rivers. The array is a snapshot, so destroying props inside the
            // loop does not change what is iterated.
            LavaRiver[] rivers = backdrop.GetComponentsInChildren<LavaRiver>(true);
            Transform own = place.Root.transform;
            bool start = KilnStartKeepOut(place, out Vector3 low, out Vector3 high);
            bool apron = FinalAscentChain.CitadelThenKiln(FinalAscentChain.Run, place.Index);
            FinalAscentKilnBridge.Deck bridge = FinalAscentKilnBridge.DeckOf(place);
            Vector3 shift = KilnShift(place);
            // The lake level is a fixed local height raised by the slot's vertical shift.
            float lake = 779f + shift.y;
            int whole = 0;
            List<string> cut = new List<string>();
            List<string> removed = new List<string>();
            if (rivers.Length != 0)
            {
                // Transforms are synced first so the physics queries made while trimming see
                // current positions.
                Physics.SyncTransforms();
            }
            // The global random state is saved and then restored in finally, so any random draws
            // while trimming or growing falls leave the sequence unchanged for later code.
            UnityEngine.Random.State random = UnityEngine.Random.state;
            List<Collider> disabled = new List<Collider>();
            HashSet<LavaRiver> vanilla = new HashSet<LavaRiver>();
            List<KeyValuePair<LavaRiver, string>> kept = new List<KeyValuePair<LavaRiver, string>>();
            string grown = null;
            try
            {
                // Fills `disabled` with colliders and `vanilla` with the rivers taken from
                // vanilla's starts. Every collider in `disabled` is re-enabled in finally, even if
                // trimming throws.
                KilnVanillaStarts(place, rivers, shift, disabled, vanilla);
                foreach (LavaRiver river in rivers)
                {
                    // Unity's == treats destroyed objects as null, so a river whose prop was
                    // already destroyed earlier in this loop is skipped too.
                    if (river == null || UnderHidden(river.transform) || river.frames == null || river.frames.Count == 0)
                    {
                        continue;
                    }
                    PropSpawner spawner = river.GetComponentInParent<PropSpawner>(true);
                    Transform prop = spawner != null ? KilnPropOf(river.transform, spawner.transform) : null;
                    if (prop == null)
                    {
                        continue;
                    }
                    // A null result means the fall needs no cut. Otherwise it is the trimmed frame
                    // list, and `how` names the reason.
                    List<LavaRiver.LavaRiverFrame> frames = KilnTrimFall(river.frames, own, prop, lake, start, low, high,
                                                                         apron, bridge, shift, out string how);
                    bool untouched = frames == null;
                    if (untouched)
                    {
                        // An uncut fall that did not come from vanilla's starts is kept exactly as
                        // it is, with no rebuild.
                        if (!vanilla.Contains(river))
                        {
                            whole++;
                            kept.Add(new KeyValuePair<LavaRiver, string>(river, "whole"));
                            continue;
                        }
                        // An uncut vanilla fall is still rebuilt from its own frames, so it passes
                        // the same length and drop test.
                        frames = river.frames;
                        how = "whole";
                    }
                    // A fall survives only with at least 3 frames and a drop of at least 12.
                    // Example: 4 frames dropping 10 fails and the whole prop is destroyed.
                    if (frames.Count >= 3 && KilnDrop(frames) >= 12f)
                    {
                        if (untouched)
                        {
                            whole++;
                        }
                        else
                        {
                            // A cut fall is logged by its new last frame's position.
                            cut.Add(FinalAscentBuilder.Fmt(frames[frames.Count - 1].position) + " (" + how + ")");
                        }
                        KilnRebuildFall(river, frames);
                        kept.Add(new KeyValuePair<LavaRiver, string>(river, how));
                    }
                    else
                    {
                        // A removed fall is logged by its original first frame, since the trimmed
                        // list may be short or empty.
                        removed.Add(FinalAscentBuilder.Fmt(river.frames[0].position) + " (" + how + ")");
                        FinalAscentWaterfallStubs.Forget(spawner, prop.gameObject);
                        UnityEngine.Object.DestroyImmediate(prop.gameObject);
                    }
                }
                // Only slots grown upward extend their kept falls. The same keep-out rules used
                // for trimming go to KilnCascade.
                if (place.Grow.y > 0f)
                {
                    KilnFallRules rules = new KilnFallRules
                                              {
                                                  Own = own,
                                                  Lake = lake,
                                                  Start = start,
                                                  Low = low,
                                                  High = high,
                                                  Apron = apron,
                                                  Bridge = bridge,
                                                  Shift = shift
                                              };
                    grown = KilnCascade(kept, rules);
                }
            }
            finally
            {
                foreach (Collider collider in disabled)
                {
                    if (collider != null)
                    {
                        collider.enabled = true;
                    }
                }
                UnityEngine.Random.state = random;
            }
            // This only builds log text that restates the rules in force; nothing here changes the
            // falls.
            string rulesNote = $"lake y {lake:F1}" +
                               (start ? $", start keep-out x {low.x:F0}..{high.x:F0}, z {low.z:F0}..{high.z:F0}, " +
                                        $"up to y {high.y:F0}" : "") +
                               (apron ? $", apron below level4 y {824.6f:F1}" : "") +
                               (bridge != null ? $", {8f:0} over the bridge" + (bridge.AfterKiln ? " after the Kiln" : "") : "") +
                               (KilnOnGloom(FinalAscentChain.Run, place.Index) ? $", {8f:0} over the Gloom lip (ground)" : "");
            Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1}: lava falls {vanilla.Count} from vanilla's starts; {whole} whole, " +
                               $"{cut.Count} cut" + (cut.Count > 0 ? " (ends " + string.Join(", ", cut) + ")" : "") +
                               $", {removed.Count} removed" + (removed.Count > 0 ? " (from " + string.Join(", ", removed) + ")" : "") +
                               "; " + rulesNote + (grown != null ? "; grown: " + grown : "") + ".");
        }

        /// <summary>
        /// Before the pack, on a talus Gloom: the next slot's props that lie under the
        /// talus tail go.
        /// </summary>
        private static void HostBeforePackGloom(ChainInstance place)
        {
            // Only a talus Gloom followed by an unmodded slot with its own, different root is
            // processed. The tail reaches into that slot.
            List<ChainInstance> live = FinalAscentChain.Instances;
            if (place.Root == null || place.Index + 1 >= live.Count)
            {
                return;
            }
            ChainInstance next = live[place.Index + 1];
            GloomShape shape = GloomShapeOf(place);
            if (shape.Variant != GloomVariant.Talus || next.Root == null || next.ModId != null || next.Root == place.Root)
            {
                return;
            }
            Vector3 shift = FinalAscentGrow.Frame(place);
            // The tail's z extent is the smallest Bound[4] and the largest Bound[5] over all
            // columns.
            float[] columns = shape.Columns();
            float zMin = float.MaxValue;
            float zMax = float.MinValue;
            foreach (float x in columns)
            {
                GloomColumn column = shape.Column(x);
                zMin = Mathf.Min(zMin, column.Bound[4]);
                zMax = Mathf.Max(zMax, column.Bound[5]);
            }
            List<KeyValuePair<PropSpawner, GameObject>> gone = new List<KeyValuePair<PropSpawner, GameObject>>();
            SortedDictionary<string, int> bySpawner = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int seen = 0;
            foreach (PropSpawner spawner in next.Root.GetComponentsInChildren<PropSpawner>(false))
            {
                Transform parent = spawner.transform;
                for (int n = 0; n < parent.childCount; n++)
                {
                    GameObject prop = parent.GetChild(n).gameObject;
                    Vector3 local = prop.transform.position - shift;
                    // Cheap pre-filter: props more than 20 outside the first and last column x or
                    // the z extent are skipped before the detailed test.
                    if (!prop.activeInHierarchy ||
                        local.x < columns[0] - 20f || local.x > columns[columns.Length - 1] + 20f ||
                        local.z < zMin - 20f || local.z > zMax + 20f)
                    {
                        continue;
                    }
                    seen++;
                    // The detailed test gets the prop's box, this slot's shift, the columns and
                    // whether the next slot descends.
                    if (GloomUnderTalus(shape, local, CalderaBox(prop), shift, columns, next.Down))
                    {
                        gone.Add(new KeyValuePair<PropSpawner, GameObject>(spawner, prop));
                        bySpawner.TryGetValue(spawner.name, out int count);
                        bySpawner[spawner.name] = count + 1;
                    }
                }
            }
            // Removal happens after the loops for the same reason as in the Caldera hook: child
            // indices stay stable while iterating.
            foreach (KeyValuePair<PropSpawner, GameObject> entry in gone)
            {
                FinalAscentWaterfallStubs.Forget(entry.Key, entry.Value);
                UnityEngine.Object.DestroyImmediate(entry.Value);
            }
            List<string> counts = new List<string>();
            foreach (KeyValuePair<string, int> entry in bySpawner)
            {
                counts.Add($"{entry.Key} {entry.Value}");
            }
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: talus tail over slot {place.Index + 2} ({next.Kind}) - " +
                               $"{gone.Count} of {seen} props lay under it and went" +
                               (counts.Count > 0 ? " (" + string.Join(", ", counts) + ")." : "."));
        }

        private static void CapEdgeCaldera(ChainInstance place, ref Vector3? edge)
        {
            // The ground height 26 beyond the fire is read from a fresh shape built from the
            // slot's seed with both flags false. The edge is then that far ahead of the exit,
            // moved up or down by ground minus fire height. Example: fire y 100 and ground 103
            // give the exit plus (0, 3, 26).
            Vector3 fire = CalderaFire();
            float ground = new CalderaShape(CalderaSeed(place), false, false).Height(fire.x, fire.z + 26f);
            edge = place.Exit + new Vector3(0f, ground - fire.y, 26f);
        }

        private static void CapEdgeGloom(ChainInstance place, ref Vector3? edge)
        {
            // Only unmodded Gloom slots move the edge 20 ahead of the exit; modded ones leave the
            // incoming value as it is.
            if (place.ModId == null)
            {
                edge = place.Exit + new Vector3(0f, 0f, 20f);
            }
        }

        private static void ExitCampGloom(ChainInstance place, MapHandler map, ref GameObject camp)
        {
            // If the lip, camp or map is missing, the camp is left where it is and only a warning
            // is logged.
            Transform part = place.Root != null ? place.Root.transform.Find(GloomLipName(place)) : null;
            if (part == null || camp == null || map == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: no lip or camp - the camp stays in the root.");
                return;
            }
            Transform statue = place.Root.transform.Find("Gloom Temple/RespawnChest");
            // A new holder under the map takes the lip. SetParent with true keeps the world
            // positions of the lip, the camp and the statue as they move.
            GameObject holder = new GameObject(part.name + HolderSuffix);
            holder.transform.SetParent(map.transform, false);
            holder.transform.SetAsLastSibling();
            part.SetParent(holder.transform, true);
            camp.transform.SetParent(part, true);
            if (statue != null)
            {
                statue.SetParent(part, true);
            }
            else
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: statue 'Gloom Temple/RespawnChest' not found - the lip camp has none.");
            }
            int luggaged = 0;
            List<ChainInstance> live = FinalAscentChain.Instances;
            Vector3? fire = FinalAscentSegments.FireOf(camp);
            Transform ground = part.Find(GloomGroundName);
            // Luggage is added only when another slot follows and both a fire and a ground object
            // are found. The pool comes from the next slot's kind.
            if (place.Index < live.Count - 1 && fire != null && ground != null)
            {
                GameObject luggage = new GameObject(GloomLuggageName);
                // The container stays inactive while it is filled and is switched on once at the
                // end. Children added under an inactive parent do not run their enable callbacks
                // until then.
                luggage.SetActive(false);
                luggage.transform.SetParent(part, false);
                luggage.transform.SetAsLastSibling();
                luggaged = FinalAscentSegments.AddCampLuggage(luggage, ground.gameObject, fire.Value,
                                                              FinalAscentChain.
                                                                  LuggagePool(live[place.Index + 1].Kind));
                luggage.SetActive(true);
            }
            // The caller's camp reference now points at the whole lip group, not the original camp
            // object.
            camp = part.gameObject;
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: camp group '{holder.name}/{part.name}' with fire, " +
                               $"{(statue != null ? "statue" : "no statue")} and {luggaged} luggage.");
        }

        private static void AfterStagesCaldera(ChainInstance place, FinalAscentStage stage)
        {
            // Without a deck nothing moves; the rim is optional.
            Transform deck = place.Terrain != null ? place.Terrain.transform.Find(CalderaDeckName) : null;
            Transform rim = place.Terrain != null ? place.Terrain.transform.Find(CalderaRimName) : null;
            if (deck == null)
            {
                return;
            }
            // When the next slot has its own camp, the deck rides with the stage's dressing;
            // otherwise it rides with the stage's campfire.
            GameObject host = stage == null ? null : (stage.NextOwnCamp ? stage.Dressing : stage.Campfire);
            if (host == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no camp to carry the deck - it goes with the terrain.");
                return;
            }
            // The camp is cleared only for a footing shape, and only when the next slot has its
            // own camp.
            CalderaShape shape = stage.NextOwnCamp ? CalderaShapeOf(place) : null;
            if (shape != null && shape.Footing)
            {
                CalderaClearCamp(place, host, shape);
            }
            // Keeps world positions, so the deck and rim stay in place under their new parent.
            deck.SetParent(host.transform, true);
            if (rim != null)
            {
                rim.SetParent(host.transform, true);
            }
            Plugin.Detail($"{Tag} Solo Caldera slot {place.Index + 1}: deck{(rim != null ? " and rim" : "")} carried by camp '{host.name}'.");
        }

        private static void AfterWireKiln(ChainInstance place, FinalAscentStage stage)
        {
            // Watching from the start runs for the first dome, before any early return below, so
            // it also happens on descending slots.
            if (FirstDome(place))
            {
                KilnWatchFromStart(place);
            }
            GameObject own = place.HeadCamp;
            if (place.Down)
            {
                Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1} (descending): tunnel camp " +
                                   $"'{(own != null ? own.name : "-")}' at the foot, stage fire " +
                                   $"'{(stage != null && stage.Campfire != null ? stage.Campfire.name : "-")}'.");
                return;
            }
            // `dome` is non-null only when `stage` is, so reading stage.NextOwnCamp in the note is
            // reached only with a stage.
            System.Nullable<Vector3> dome = stage != null ? FinalAscentSegments.FireOf(stage.Exit) : null;
            string domeNote = dome != null ? "dome camp at " + FinalAscentBuilder.Fmt(dome.Value) +
                (stage.NextOwnCamp ? " (without fire)." : ".") : "no dome camp (summit).";
            if (own == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: no head camp - the old tunnel camp stays as " +
                                      $"it is.");
                return;
            }
            Campfire fire = own.GetComponentInChildren<Campfire>(true);
            // Falls back to the fixed tunnel fire position in this slot's frame when the camp has
            // no Campfire.
            Vector3 spot = fire != null ? fire.transform.position : CalderaTunnelFire + KilnShift(place);
            // A slot entered at its own tunnel camp keeps that camp on. The wall pair logged is
            // 100 + Index - 1, so Index 3 gives 102.
            if (EntersAtOwnCamp(place.Index))
            {
                Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1}: entered at its tunnel camp " +
                                   $"'{own.name}' {FinalAscentBuilder.Fmt(spot)} (ends slot {place.Index}, wall pair " +
                                   $"{100 + place.Index - 1}); {domeNote}");
                return;
            }
            // A head camp that is also the campfire of some slot is left on.
            foreach (ChainInstance other in FinalAscentChain.Instances)
            {
                if (other.Campfire == own)
                {
                    Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: head camp '{own.name}' is the camp of slot " +
                                          $"{other.Index + 1} - stays on.");
                    return;
                }
            }
            GateTitleAt(place, spot, "old tunnel camp");
            // Every campfire under the camp, inactive ones included, is noted as doused before the
            // camp is switched off.
            foreach (Campfire foodFire in own.GetComponentsInChildren<Campfire>(true))
            {
                FinalAscentCampfireFood.NoteDoused(foodFire.transform);
            }
            // Photon views are counted only for the log, before the camp is deactivated and marked
            // hidden.
            int inert = own.GetComponentsInChildren<PhotonView>(true).Length;
            own.SetActive(false);
            MarkHidden(own);
            Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1}: old tunnel camp '{own.name}' off with its food, {inert} view(s) " +
                               $"set aside; {domeNote}");
        }

        private static void AfterWireCitadel(ChainInstance place, FinalAscentStage stage)
        {
            GameObject hall = place.Root;
            if (hall == null)
            {
                return;
            }
            // `exitNote` is appended to every log line below.
            string exitNote = stage != null && stage.Exit != null
                ? ", exit camp '" + stage.Exit.name + "'" +
                  (stage.NextOwnCamp ? " without fire." : ".")
                : ", no exit camp (last block).";
            if (place.Down)
            {
                Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1} (descending): hall camp " +
                                   $"'{(place.HeadCamp != null ? place.HeadCamp.name : "-")}' " +
                                   $"and statue at the foot" + exitNote);
                return;
            }
            // The head camp is used only when it lies under the hall; a camp elsewhere is treated
            // as none.
            GameObject camp = place.HeadCamp != null && place.HeadCamp.transform.IsChildOf(hall.transform)
                ? place.HeadCamp : null;
            // A slot entered at its own hall camp keeps the camp. Only the statue is hidden, and
            // its object goes to HallLuggage.
            if (EntersAtOwnCamp(place.Index))
            {
                GameObject statue = HidePart(hall, "Gloom Temple/RespawnChest");
                string campName = camp != null ? camp.name : "-";
                Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: entered at its hall camp '{campName}' (ends slot " +
                                   $"{place.Index}, wall pair {100 + place.Index - 1}), hall statue off" +
                                   exitNote);
                HallLuggage(place, statue);
                return;
            }
            // Otherwise the hall camp is switched off like the Kiln's. Without such a camp, the
            // part at GloomCampPath is hidden instead.
            if (camp != null)
            {
                GateTitleAt(place, FinalAscentSegments.FireOf(camp), "hall camp");
                foreach (Campfire fire in camp.GetComponentsInChildren<Campfire>(true))
                {
                    FinalAscentCampfireFood.NoteDoused(fire.transform);
                }
                camp.SetActive(false);
                MarkHidden(camp);
            }
            else
            {
                HidePart(hall, GloomCampPath);
            }
            // The statue is hidden in both branches, and HallLuggage receives whatever HidePart
            // returns for it.
            GameObject idol = HidePart(hall, "Gloom Temple/RespawnChest");
            Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: hall camp with its food and statue off" + exitNote);
            HallLuggage(place, idol);
        }
    }
}
