/*
 * Reshapes the outer lava falls of a solo or grown Kiln, hides its crater backdrop once the camera
 * is inside the cone, holds its rising lava at the start, and lists the Caldera cone for late
 * hiding. Falls are regenerated through LavaRiver's GenerateData, found by reflection. Each is
 * then trimmed by KilnTrimFall against keep-out volumes, foreign ground, the lake and hanging
 * tails, and rebuilt by KilnRebuildFall. Falls still ending in the air get chained copies from
 * KilnCascade and KilnLink. Physics.SyncTransforms follows every pose change so the overlap tests
 * in KilnTouch see current transforms. Static fields carry the backdrop coroutine generation and
 * the rising-lava hold state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Solo ascents: the Kiln's outer lava falls, its crater backdrop and its
    // rising-lava start, and the Caldera cone hidden late.
    internal static partial class FinalAscentSolo
    {
        // Moves the falls of a grown Kiln back to vanilla's starts and reruns them
        // there; a fall that does not run from its new start goes back where it was.
        private static void KilnVanillaStarts(ChainInstance place, LavaRiver[] rivers, Vector3 shift, List<Collider> off, HashSet<LavaRiver> rerun)
        {
            // If GenerateData cannot be found, the method warns and returns before it changes any
            // collider or pose, so the caller's off and rerun lists stay as they were.
            MethodInfo generate = AccessTools.Method(typeof(LavaRiver), "GenerateData");
            if (generate == null)
            {
                Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: LavaRiver.GenerateData not found - the falls keep ", Tag, place.Index + 1) + "their rolled starts.");
                return;
            }
            // Counts how many falls under each spawner have already claimed a start; the nth fall
            // takes starts[n]. With two starts and three falls, the first two move and the third
            // keeps its rolled pose.
            var used = new Dictionary<Transform, int>();
            var moved = new List<LavaRiver>();
            var notes = new List<string>();
            var before = new List<Pose>();
            foreach (LavaRiver river in rivers)
            {
                if (river == null || UnderHidden(river.transform))
                    continue;
                PropSpawner spawner = river.GetComponentInParent<PropSpawner>(true);
                // Only a fall that is itself the spawner's direct child, the prop root, is moved;
                // a LavaRiver nested deeper inside a prop is skipped.
                if (spawner == null || KilnPropOf(river.transform, spawner.transform) != river.transform)
                    continue;
                if (!KilnFallStarts.TryGetValue(spawner.name, out Pose[] starts))
                    continue;
                used.TryGetValue(spawner.transform, out int count);
                if (count >= starts.Length)
                    continue;
                used[spawner.transform] = count + 1;
                // The fall's extrude colliders and end rock colliders go off and are recorded in
                // the caller's off list; nothing here turns them back on.
                foreach (Collider collider in KilnFallColliders(river))
                {
                    if (collider.enabled)
                    {
                        collider.enabled = false;
                        off.Add(collider);
                    }
                }
                // before grows in step with moved, so before[n] always holds the old pose of
                // moved[n] for the restore below.
                before.Add(new Pose(river.transform.position, river.transform.rotation));
                Pose start = FinalAscentGrow.KilnFallStart(place, starts[count], shift, out string note);
                river.transform.SetPositionAndRotation(start.position, start.rotation);
                if (note != null)
                    notes.Add(FinalAscentBuilder.Fmt(start.position) + " (" + note + ")");
                moved.Add(river);
            }
            if (moved.Count == 0)
                return;
            if (notes.Count > 0)
                Plugin.Log.LogInfo(string.Format("{0} Solo Kiln slot {1}: grown Kiln, vanilla fall starts at {2}.", Tag, place.Index + 1, string.Join(", ", notes)));
            // Pushes the new transforms into the physics scene before any fall regenerates at its
            // new start.
            Physics.SyncTransforms();
            bool restored = false;
            for (int n = 0; n < moved.Count; n++)
            {
                LavaRiver river = moved[n];
                // Holds the current frames list so it can be reassigned if the rerun fails.
                List<LavaRiver.LavaRiverFrame> rolled = river.frames;
                bool failed = false;
                try
                {
                    // MethodInfo.Invoke wraps thrown errors in TargetInvocationException, which is
                    // why the message comes from GetBaseException.
                    generate.Invoke(river, null);
                }
                catch (Exception ex)
                {
                    failed = true;
                    Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: a fall did not run from vanilla's start ", Tag, place.Index + 1) + FinalAscentBuilder.Fmt(river.transform.position) + " (" + ex.GetBaseException().Message + ").");
                }
                // An exception or fewer than two frames counts as a failed run. The rolled frames
                // and the old pose come back.
                if (!failed && river.frames != null && river.frames.Count >= 2)
                {
                    // Only falls that regenerated are handed back through rerun.
                    rerun.Add(river);
                }
                else
                {
                    river.frames = rolled;
                    river.transform.SetPositionAndRotation(before[n].position, before[n].rotation);
                    restored = true;
                }
            }
            // A second sync is needed only when a pose was put back.
            if (restored)
                Physics.SyncTransforms();
        }

        /// <summary>
        /// Collects the colliders on every Behaviour, inactive ones included, whose runtime type
        /// name equals KilnExtrudeType, plus every collider under the end rock.
        /// </summary>
        private static List<Collider> KilnFallColliders(LavaRiver river)
        {
            var colliders = new List<Collider>();
            foreach (Behaviour behaviour in river.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour != null && behaviour.GetType().Name == KilnExtrudeType)
                    colliders.AddRange(behaviour.GetComponents<Collider>());
            }
            if (river.endRock != null)
                colliders.AddRange(river.endRock.GetComponentsInChildren<Collider>(true));
            return colliders;
        }

        // Cuts a fall where it enters the start keep-out, the apron, a bridge deck,
        // foreign ground or the lake, then drops its trailing frames in the air.
        // Null means the fall lands on its own ground whole.
        private static List<LavaRiver.LavaRiverFrame> KilnTrimFall(List<LavaRiver.LavaRiverFrame> frames, Transform own, Transform prop, float lake, bool start, Vector3 low, Vector3 high, bool apron, FinalAscentKilnBridge.Deck bridge, Vector3 shift, out string why)
        {
            // cut starts at the frame count, meaning keep everything. The tests run per frame in a
            // fixed order: start box, apron, bridge, foreign ground, lake. The first match sets
            // the reason and stops the scan.
            why = null;
            int cut = frames.Count;
            LavaRiver.LavaRiverFrame lakeEnd = null;
            for (int n = 0; n < frames.Count; n++)
            {
                LavaRiver.LavaRiverFrame frame = frames[n];
                if (frame == null)
                    continue;
                Vector3 at = frame.position;
                // The start box is checked against x and z on both sides but y only from above, so
                // it is open downward; KilnStartKeepOut gives it a low y of negative infinity.
                if (start && at.x >= low.x && at.x <= high.x && at.y <= high.y && at.z >= low.z && at.z <= high.z)
                {
                    cut = n;
                    why = "start";
                    break;
                }
                // The apron and bridge tests work in the unshifted Kiln frame, the frame position
                // minus shift. The apron counts only below y 824.6.
                Vector3 local = at - shift;
                if (apron && local.y < 824.6f && FinalAscentKilnApron.Covers(local.x, local.z))
                {
                    cut = n;
                    why = "apron";
                    break;
                }
                // TopAt gives NaN where no deck lies under the point; otherwise any frame below
                // the deck top plus 8 cuts.
                float deck = bridge != null ? bridge.TopAt(local.x, local.z) : float.NaN;
                if (!float.IsNaN(deck) && local.y < deck + 8f)
                {
                    cut = n;
                    why = "bridge";
                    break;
                }
                // Foreign ground does not cut at this frame. KilnAbove backs up to just after the
                // last earlier frame at least 8 above the contact. With contact y 100 and earlier
                // y values 120, 110, 105, the threshold is 108, index 1 qualifies, and cut becomes
                // 2.
                if (KilnTouch(at, own, prop, out bool foreign) && foreign)
                {
                    cut = KilnAbove(frames, n, at.y + 8f);
                    why = "ground";
                    break;
                }
                // Below the lake, the fall ends with an interpolated frame at lake level when the
                // previous frame is higher. With previous y 790, this y 770 and lake 779, t is
                // 11/20 = 0.55, and the new frame sits 55% of the way down at y 779.
                if (at.y < lake)
                {
                    cut = n;
                    why = "lake";
                    LavaRiver.LavaRiverFrame previous = n > 0 ? frames[n - 1] : null;
                    if (previous != null && previous.position.y > at.y)
                    {
                        float t = (previous.position.y - lake) / (previous.position.y - at.y);
                        lakeEnd = new LavaRiver.LavaRiverFrame
                        {
                            position = Vector3.Lerp(previous.position, at, t),
                            up = previous.up,
                            forward = previous.forward
                        };
                    }
                    break;
                }
            }
            // With no cut, a null last frame or one touching any ground besides the prop means the
            // fall is whole, and null is returned. Otherwise the reason is "air" and all frames go
            // on to the tail trim.
            if (why == null)
            {
                LavaRiver.LavaRiverFrame last = frames[frames.Count - 1];
                if (last == null || KilnTouch(last.position, own, prop, out _))
                    return null;
                why = "air";
            }
            // Frames before the cut are copied without nulls, so every entry of kept is non-null.
            var kept = new List<LavaRiver.LavaRiverFrame>();
            for (int n = 0; n < cut; n++)
            {
                if (frames[n] != null)
                    kept.Add(frames[n]);
            }
            if (lakeEnd != null)
                kept.Add(lakeEnd);
            int end = kept.Count;
            // Drops trailing frames that touch no ground, which can empty the list; the reason
            // then gains "+air", as in "lake+air".
            while (end > 0 && !KilnTouch(kept[end - 1].position, own, prop, out _))
                end--;
            if (end < kept.Count)
            {
                kept.RemoveRange(end, kept.Count - end);
                if (why != "air")
                    why += "+air";
            }
            return kept;
        }

        // Hangs up to six further falls below each fall that ends in the air.
        internal static string KilnCascade(List<KeyValuePair<LavaRiver, string>> ends, KilnFallRules rules)
        {
            // Returns a summary line for the log. Each chain starts from the fall's own reason;
            // the out reason of each KilnLink call becomes the reason judged for the next link. A
            // chain stops at six links, at a refused link, or when KilnLinkWanted declines.
            MethodInfo generate = AccessTools.Method(typeof(LavaRiver), "GenerateData");
            if (generate == null)
                return "no links (LavaRiver.GenerateData not found)";
            if (ends.Count == 0)
                return "no falls to link";
            int chains = 0;
            int links = 0;
            float lowest = float.MaxValue;
            var stopped = new List<string>();
            foreach (KeyValuePair<LavaRiver, string> end in ends)
            {
                LavaRiver river = end.Key;
                string why = end.Value;
                int count = 0;
                while (count < 6 && river != null && KilnLinkWanted(river, why, rules))
                {
                    LavaRiver link = KilnLink(river, rules, generate, out why);
                    if (link == null)
                    {
                        stopped.Add(why);
                        break;
                    }
                    count++;
                    river = link;
                }
                if (count > 0)
                {
                    chains++;
                    links += count;
                    // river is now the last link of this chain, so lowest tracks the deepest chain
                    // end.
                    lowest = Mathf.Min(lowest, river.frames[river.frames.Count - 1].position.y);
                }
            }
            if (links == 0)
                return "no fall needed a link";
            return string.Format("{0} links below {1} falls, lowest end y {2:F1}", links, chains, lowest)
                + (stopped.Count > 0 ? string.Format(", {0} chains stopped ({1})", stopped.Count, string.Join(", ", stopped)) : "");
        }

        private static bool KilnLinkWanted(LavaRiver river, string why, KilnFallRules rules)
        {
            // Only falls with at least three frames whose reason is "whole" or "air" can get a
            // link; any other cut reason ends the chain.
            if (river.frames == null || river.frames.Count < 3 || (why != "whole" && why != "air"))
                return false;
            Vector3 end = river.frames[river.frames.Count - 1].position;
            // The end must sit at least 20 above the lake and touch the Kiln's own ground, with no
            // foreign collider in the probe.
            if (end.y < rules.Lake + 20f || !KilnTouch(end, rules.Own, river.transform, out bool foreign) || foreign)
                return false;
            // Air falls always qualify. A whole fall qualifies only if its end lies at least 90%
            // of maxLength from its origin; with maxLength 100 that needs a straight distance of
            // 90.
            return why == "air" || Vector3.Distance(river.transform.position, end) >= river.maxLength * 0.9f;
        }

        private static LavaRiver KilnLink(LavaRiver above, KilnFallRules rules, MethodInfo generate, out string why)
        {
            // The reason stays "no prefab" when no matching prefab is found or when the fall above
            // is not itself a prop root.
            why = "no prefab";
            PropSpawner spawner = above.GetComponentInParent<PropSpawner>(true);
            Transform prop = spawner != null ? KilnPropOf(above.transform, spawner.transform) : null;
            GameObject prefab = null;
            if (prop != null && spawner.props != null)
            {
                // Strips the 7-character "(Clone)" suffix so the instance name matches a prefab in
                // spawner.props. The candidate must also contain a LavaRiver.
                string name = prop.name.EndsWith("(Clone)", StringComparison.Ordinal) ? prop.name.Substring(0, prop.name.Length - 7) : prop.name;
                foreach (GameObject candidate in spawner.props)
                {
                    if (candidate != null && candidate.name == name && candidate.GetComponentInChildren<LavaRiver>(true) != null)
                    {
                        prefab = candidate;
                        break;
                    }
                }
            }
            if (prefab == null || prop != above.transform)
                return null;
            LavaRiver.LavaRiverFrame last = above.frames[above.frames.Count - 1];
            // Projects straight down onto the plane of the last frame's up, so the link faces
            // downhill along that surface. When up is nearly vertical, the squared length is at
            // most 0.0001 and last.forward is used instead.
            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, last.up);
            Quaternion facing = Quaternion.LookRotation(down.sqrMagnitude > 0.0001f ? down.normalized : last.forward, last.up);
            // The end rock above stays hidden while the link exists; it comes back if the link is
            // refused.
            if (above.endRock != null)
                above.endRock.SetActive(false);
            // Parenting the copy to the spawner makes it a direct child, so KilnPropOf treats it
            // as its own prop root and it can carry a further link.
            GameObject copy = UnityEngine.Object.Instantiate(prefab, last.position, facing, spawner.transform);
            LavaRiver link = copy.GetComponent<LavaRiver>();
            KilnPaintLink(link, above, spawner, rules);
            var off = new List<Collider>();
            foreach (Collider collider in KilnFallColliders(link))
            {
                if (collider.enabled)
                {
                    collider.enabled = false;
                    off.Add(collider);
                }
            }
            // The link's own colliders stay off during generation. The finally block turns them
            // back on whether or not GenerateData throws.
            Physics.SyncTransforms();
            why = null;
            try
            {
                generate.Invoke(link, null);
            }
            catch (Exception ex)
            {
                why = ex.GetBaseException().Message;
            }
            finally
            {
                foreach (Collider collider in off)
                    collider.enabled = true;
            }
            List<LavaRiver.LavaRiverFrame> kept = null;
            if (why == null && link.frames != null && link.frames.Count > 0)
            {
                // A null trim result means the link is whole, so its full frames are kept with
                // reason "whole". Otherwise the trim's reason, such as "air" or "ground+air", is
                // passed on.
                kept = KilnTrimFall(link.frames, rules.Own, copy.transform, rules.Lake, rules.Start, rules.Low, rules.High, rules.Apron, rules.Bridge, rules.Shift, out why) ?? link.frames;
                why = why ?? "whole";
            }
            // A link with fewer than three frames or less than 12 units of vertical drop is
            // destroyed at once. The end rock above is shown again and the reason records where
            // the link would have hung.
            if (kept == null || kept.Count < 3 || KilnDrop(kept) < 12f)
            {
                why = "short below " + FinalAscentBuilder.Fmt(last.position);
                UnityEngine.Object.DestroyImmediate(copy);
                if (above.endRock != null)
                    above.endRock.SetActive(true);
                Physics.SyncTransforms();
                return null;
            }
            // After the rebuild, the link's start rock is turned off.
            KilnRebuildFall(link, kept);
            Transform rock = link.transform.Find(KilnStartRock);
            if (rock != null)
                rock.gameObject.SetActive(false);
            Physics.SyncTransforms();
            return link;
        }

        // Paints a link with the spawner's material modifiers, or else with the end
        // rock materials of the fall above it.
        private static void KilnPaintLink(LavaRiver link, LavaRiver above, PropSpawner spawner, KilnFallRules rules)
        {
            // Applies every unmuted modifier of the three set-material kinds to the link root; one
            // success counts as painted. _kilnPaintWarned limits the warning to the first failure
            // it sees.
            bool painted = false;
            foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (mod == null || mod.mute)
                    continue;
                if (!(mod is PSM_SetMaterial || mod is PSM_SetMaterialOnChild || mod is PSM_SetMaterialsOnChild))
                    continue;
                try
                {
                    mod.ModifyObject(link.gameObject, null);
                    painted = true;
                }
                catch (Exception ex)
                {
                    if (!_kilnPaintWarned)
                    {
                        _kilnPaintWarned = true;
                        Plugin.Log.LogWarning("[FinalAscent] Kiln link paint " + mod.GetType().Name + ": " + ex.GetBaseException().Message);
                    }
                }
            }
            if (painted || link.endRock == null)
                return;
            // Fallback for end rock renderers: materials are copied by index from the end rock
            // above. Only when the fall above has no renderers do all of them get the ground
            // material found under the Kiln root.
            Renderer[] from = above.endRock != null ? above.endRock.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            Renderer[] to = link.endRock.GetComponentsInChildren<Renderer>(true);
            Material ground = from.Length == 0 ? MaterialUnder(rules.Own.gameObject, KilnStartGround) : null;
            for (int n = 0; n < to.Length; n++)
            {
                if (n < from.Length)
                    to[n].sharedMaterials = from[n].sharedMaterials;
                else if (ground != null)
                    to[n].sharedMaterial = ground;
            }
        }

        /// <summary>
        /// Returns the index after the nearest earlier frame at or above y, or 0 when none is,
        /// which cuts the whole fall.
        /// </summary>
        private static int KilnAbove(List<LavaRiver.LavaRiverFrame> frames, int j, float y)
        {
            for (int n = j - 1; n >= 0; n--)
            {
                if (frames[n] != null && frames[n].position.y >= y)
                    return n + 1;
            }
            return 0;
        }

        /// <summary>
        /// Vertical span between the highest and lowest frame. Callers check for at least three
        /// frames first, so the list is never empty here.
        /// </summary>
        private static float KilnDrop(List<LavaRiver.LavaRiverFrame> frames)
        {
            float top = float.MinValue;
            float bottom = float.MaxValue;
            foreach (LavaRiver.LavaRiverFrame frame in frames)
            {
                top = Mathf.Max(top, frame.position.y);
                bottom = Mathf.Min(bottom, frame.position.y);
            }
            return top - bottom;
        }

        /// <summary>
        /// Probes a 1.5-radius sphere on the terrain map mask, ignoring triggers and colliders
        /// under prop. Any other hit counts as touching, and a hit outside own also sets foreign.
        /// </summary>
        private static bool KilnTouch(Vector3 p, Transform own, Transform prop, out bool foreign)
        {
            foreign = false;
            bool touched = false;
            foreach (Collider collider in Physics.OverlapSphere(p, 1.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                if (collider == null || collider.transform.IsChildOf(prop))
                    continue;
                touched = true;
                if (!collider.transform.IsChildOf(own))
                    foreign = true;
            }
            return touched;
        }

        internal static void KilnPairFalls(ChainInstance place)
        {
            // Lake level is 779 plus the Kiln's shift in y; a shift of 50 puts it at 829.
            Transform rivers = place.Root != null ? place.Root.transform.Find("Volcano/Caldera_Segment/LavaRivers") : null;
            if (rivers == null)
                return;
            var rules = new KilnFallRules
            {
                Own = place.Root.transform,
                Lake = 779f + KilnShift(place).y,
                Shift = KilnShift(place)
            };
            var kept = new List<KeyValuePair<LavaRiver, string>>();
            var cuts = new List<string>();
            int removed = 0;
            // The global Random state is saved and put back in finally, so the regeneration in
            // KilnCascade leaves the random sequence unchanged for later code.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            string links;
            try
            {
                Physics.SyncTransforms();
                foreach (LavaRiver river in rivers.GetComponentsInChildren<LavaRiver>(true))
                {
                    if (river == null || river.frames == null || river.frames.Count == 0 || UnderHidden(river.transform))
                        continue;
                    PropSpawner spawner = river.GetComponentInParent<PropSpawner>(true);
                    Transform prop = spawner != null ? KilnPropOf(river.transform, spawner.transform) : null;
                    if (prop == null)
                        continue;
                    // This pass uses only the ground, lake and air tests; the start box, apron and
                    // bridge are all turned off.
                    List<LavaRiver.LavaRiverFrame> trimmed = KilnTrimFall(river.frames, rules.Own, prop, rules.Lake, false, Vector3.zero, Vector3.zero, false, null, rules.Shift, out string why);
                    if (trimmed == null)
                    {
                        kept.Add(new KeyValuePair<LavaRiver, string>(river, "whole"));
                    }
                    else if (trimmed.Count >= 3 && KilnDrop(trimmed) >= 12f)
                    {
                        cuts.Add(why);
                        KilnRebuildFall(river, trimmed);
                        kept.Add(new KeyValuePair<LavaRiver, string>(river, why));
                    }
                    else
                    {
                        removed++;
                        FinalAscentWaterfallStubs.Forget(spawner, prop.gameObject);
                        UnityEngine.Object.DestroyImmediate(prop.gameObject);
                    }
                }
                links = KilnCascade(kept, rules);
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
            Plugin.Log.LogInfo(string.Format("{0} Grow Kiln slot {1}: outer lava falls {2} kept ({3} cut: ", Tag, place.Index + 1, kept.Count, cuts.Count)
                + string.Format("{0}), {1} removed, lake y {2:F1}; {3}.", cuts.Count > 0 ? string.Join(", ", cuts) : "none", removed, rules.Lake, links));
        }

        private static void KilnRebuildFall(LavaRiver river, List<LavaRiver.LavaRiverFrame> kept)
        {
            // The end rock's rotation is saved before Apply and set back afterwards. The private
            // steps are found by reflection and skipped if absent; SpawnItemsAlongSpline runs only
            // when spawnAlongSpline is set.
            Quaternion rockTurn = river.endRock != null ? river.endRock.transform.rotation : Quaternion.identity;
            river.frames = kept;
            river.Apply();
            AccessTools.Method(typeof(LavaRiver), "AddLights")?.Invoke(river, null);
            AccessTools.Method(typeof(LavaRiver), "addAlongSpline")?.Invoke(river, null);
            if (river.spawnAlongSpline != null)
                AccessTools.Method(typeof(LavaRiver), "SpawnItemsAlongSpline")?.Invoke(river, null);
            if (river.endRock != null)
                river.endRock.transform.rotation = rockTurn;
        }

        /// <summary>
        /// A box exists only for the first dome with a known start front. Its x range covers every
        /// builder offset's x, widened by the wall and side constants and rounded outward. It runs
        /// in z from 132 before the front to 40 past it and in y up to 40 above the front, with no
        /// lower bound.
        /// </summary>
        private static bool KilnStartKeepOut(ChainInstance place, out Vector3 low, out Vector3 high)
        {
            low = Vector3.zero;
            high = Vector3.zero;
            Vector3? front = Of(ChainKind.Kiln).StartFront;
            if (!FirstDome(place) || !front.HasValue)
                return false;
            float left = 0f;
            float right = 0f;
            // left and right start at 0, so 0 is always inside; offsets with x from -10 to 25 give
            // left -10 and right 25.
            foreach (Vector3 offset in FinalAscentBuilder.AllOffsets())
            {
                left = Mathf.Min(left, offset.x);
                right = Mathf.Max(right, offset.x);
            }
            Vector3 at = front.Value + place.Offset;
            low = new Vector3(Mathf.FloorToInt(-KilnKeepOutWall + left) - KilnKeepOutSide, float.NegativeInfinity, at.z - 132f);
            high = new Vector3(Mathf.CeilToInt(KilnKeepOutWall + right) + KilnKeepOutSide, at.y + 40f, at.z + 40f);
            return true;
        }

        private static Transform KilnPropOf(Transform at, Transform spawner)
        {
            // Walks up from at until it reaches the node whose parent is the spawner; returns null
            // when the spawner is not an ancestor.
            for (Transform step = at; step != null; step = step.parent)
            {
                if (step.parent == spawner)
                    return step;
            }
            return null;
        }

        private static void KilnWatchFromStart(ChainInstance place)
        {
            GameObject backdrop = KilnBackdrop(place);
            if (backdrop == null || !backdrop.activeSelf || Plugin.Instance == null)
                return;
            // Each call bumps _kilnEntries. Coroutines carry their entry number and quit once a
            // newer call has started.
            Plugin.Instance.StartCoroutine(KilnBackdropFromStart(place, backdrop, ++_kilnEntries));
        }

        private static IEnumerator KilnBackdropFromStart(ChainInstance place, GameObject backdrop, int entry)
        {
            var pause = new WaitForSecondsRealtime(0.25f);
            // Polls in real time every quarter second until the local character exists. It stops
            // early if the chain build ends, the backdrop is destroyed or a newer entry begins.
            while (entry == _kilnEntries && backdrop != null && FinalAscentBuilder.ChainBuild && Character.localCharacter == null)
                yield return pause;
            if (entry != _kilnEntries || backdrop == null || !FinalAscentBuilder.ChainBuild || Plugin.Instance == null)
                yield break;
            yield return Plugin.Instance.StartCoroutine(KilnBackdropLater(place, backdrop, entry));
        }

        private static IEnumerator KilnBackdropLater(ChainInstance place, GameObject backdrop, int entry)
        {
            var pause = new WaitForSecondsRealtime(0.25f);
            while (entry == _kilnEntries && backdrop != null && FinalAscentBuilder.ChainBuild && !KilnViewInside(place))
                yield return pause;
            if (entry != _kilnEntries || backdrop == null || !FinalAscentBuilder.ChainBuild)
                yield break;
            KilnShowBackdrop(place, backdrop, false, "view inside the cone");
        }

        private static bool KilnViewInside(ChainInstance place)
        {
            if (place.Terrain == null || !place.Terrain.activeInHierarchy)
                return false;
            // Missing camera or anchor counts as inside, so the backdrop gets hidden. An inactive
            // Kiln terrain counts as outside, so waiting continues.
            Transform view = MainCamera.instance != null ? MainCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
            Transform anchor = place.Root != null ? place.Root.transform.Find(KilnAnchorPath) : null;
            if (view == null || anchor == null)
                return true;
            return view.position.z >= anchor.position.z - KilnAnchor.z + KilnZoneFront;
        }

        private static void KilnShowBackdrop(ChainInstance place, GameObject backdrop, bool on, string why)
        {
            // Returns early when already in the requested state, so the log line appears only on a
            // real change.
            if (backdrop.activeSelf == on)
                return;
            backdrop.SetActive(on);
            Plugin.Detail(string.Format("{0} Solo Kiln slot {1}: lava falls and crater smoke {2} ({3}).", Tag, place.Index + 1, on ? "on" : "off", why));
        }

        private static GameObject KilnBackdrop(ChainInstance place)
        {
            Transform backdrop = place.Root != null ? place.Root.transform.Find(KilnBackdropPath) : null;
            return backdrop != null ? backdrop.gameObject : null;
        }

        // Holds the solo Kiln's rising lava until a live player passes the join row
        // into the groove in front of the start.
        internal static bool KilnStartHolds(LavaRising field)
        {
            // Returns true to hold. It can hold only a field of the default rising type under the
            // root of the first chain instance, and only when that instance is a solo Kiln, not
            // Down, with a known start front.
            if (field == null || field.risingFieldType != default(LavaRising.RisingFieldType) || !FinalAscentBuilder.ChainBuild || FinalAscentChain.Instances.Count == 0)
                return false;
            ChainInstance first = FinalAscentChain.Instances[0];
            Vector3? front = Of(ChainKind.Kiln).StartFront;
            if (first.Kind != ChainKind.Kiln || !first.Solo || first.Down || first.Root == null || !front.HasValue || !field.transform.IsChildOf(first.Root.transform))
                return false;
            // A different field restarts the hold state and the first-seen time.
            if (_kilnHeldField != field)
            {
                _kilnHeldField = field;
                _kilnHolding = false;
                _kilnFirstSeen = -1f;
            }
            Vector3 join = front.Value + first.Offset;
            float row = join.z;
            Character scout = null;
            Vector3 scoutAt = Vector3.zero;
            bool anyone = false;
            // Live, non-bot characters are scanned, and any whose Center throws is skipped. A
            // scout stands past the row in z, within 40 of the join in x and no more than 2 below
            // it. With join (10, 500, 200), a character at (30, 499, 201) qualifies.
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.isBot || character.data == null || character.data.dead)
                    continue;
                Vector3 center;
                try
                {
                    center = character.Center;
                }
                catch (Exception)
                {
                    continue;
                }
                anyone = true;
                if (center.z > row && Mathf.Abs(center.x - join.x) < 40f && center.y >= join.y - 2f)
                {
                    scout = character;
                    scoutAt = center;
                    break;
                }
            }
            if (anyone && _kilnFirstSeen < 0f)
                _kilnFirstSeen = Time.realtimeSinceStartup;
            // The hold is judged anew on every call, so it returns to true whenever no scout is
            // found. The hold and release lines log once per change of state.
            if (scout == null)
            {
                if (!_kilnHolding)
                {
                    _kilnHolding = true;
                    Plugin.Log.LogInfo(string.Format("{0} Kiln start: rising lava '{1}' held until a scout passes the join row at z {2:F1} ", Tag, field.name, row)
                        + string.Format("into the groove (x {0:F0}..{1:F0}, from y {2:F1}).", join.x - 40f, join.x + 40f, join.y - 2f));
                }
                return true;
            }
            if (_kilnHolding)
            {
                _kilnHolding = false;
                string since = _kilnFirstSeen >= 0f ? string.Format("{0:F1} s after the first spawn", Time.realtimeSinceStartup - _kilnFirstSeen) : "before any spawn";
                Plugin.Log.LogInfo("[FinalAscent] Kiln start: rising lava '" + field.name + "' released - '" + scout.characterName + "' entered the groove "
                    + string.Format("(at {0}, past z {1:F1}) {2}; vanilla's {3:F0} s lead runs from here.", FinalAscentBuilder.Fmt(scoutAt), row, since, field.initialWaitTime));
            }
            return false;
        }

        internal static List<Transform> LateHides(ChainInstance place)
        {
            // Only a solo place with a root can get hides; for the Caldera this is its cone when
            // it is active, and every other kind gets an empty list.
            var hides = new List<Transform>();
            if (place == null || !place.Solo || place.Root == null)
                return hides;
            if (place.Kind == ChainKind.Caldera)
            {
                Transform cone = place.Root.transform.Find(CalderaCone);
                if (cone != null && cone.gameObject.activeInHierarchy)
                    hides.Add(cone);
            }
            return hides;
        }
    }
}
