/*
 * Reshapes two level segments in place: for the Caldera it lays out lava tiles, stretches the
 * eruption strip, zones and ambience, and audits which parts belong to which move set; for the
 * Citadel it stretches hull meshes across height bands, adds tower floors and lifts the other
 * parts by a height offset. Each Caldera step takes the segment root and, in most cases, a
 * CalderaLayout plan, and returns a short summary string for the log. When a node it needs is
 * missing, the step logs a warning and leaves the vanilla setup in place. The Citadel steps write
 * their counts into a shared CitadelReport, including the Print list, which grows in a fixed
 * order. SpansBands decides both which detail tiles CitadelStretchHull reshapes and which ones
 * CitadelLiftParts skips, so each detail tile is either stretched or lifted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Replaces the single River lava strip with one tile per z span in plan.Lava, and folds
        /// each tile into the running print value. Every tile copies the River mesh, materials,
        /// heat settings and collider box, and is rescaled along z to cover its span. Returns a
        /// summary and makes no tiles if any of the four River parts is missing.
        /// </summary>
        private static string CalderaLava(ChainInstance place, Transform root, CalderaLayout plan, ref uint print)
        {
            var nodePath = CalderaRiverPath;
            var node = root.Find(nodePath);
            var mesh = node != null ? node.GetComponent<MeshFilter>() : null;
            var visual = node != null ? node.GetComponent<MeshRenderer>() : null;
            var lava = node != null ? node.GetComponent<Lava>() : null;
            var girth = node != null ? node.Find("Coll") : null;
            var box = girth != null ? girth.GetComponent<BoxCollider>() : null;
            // All four parts are needed, because every tile copies values from each of them.
            if (mesh == null || visual == null || lava == null || box == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": River, its face, heat or box not found - no lava tiles.");
                return "no lava tiles";
            }

            var prism = mesh.sharedMesh;
            if (prism != null)
            {
                var bounds = prism.bounds;
                var near = node.TransformPoint(bounds.min).z - root.position.z;
                var far = node.TransformPoint(bounds.max).z - root.position.z;
                // The mesh bounds are only checked against the table edges, with a tolerance of 1
                // unit either way, and a mismatch is logged, not corrected.
                if (Mathf.Abs(Mathf.Min(near, far) - CalderaRiverFront) > 1f || Mathf.Abs(Mathf.Max(near, far) - CalderaRiverBack) > 1f)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": River spans z " + Mathf.Min(near, far).ToString("F1")
                        + "-" + Mathf.Max(near, far).ToString("F1") + ", table " + CalderaRiverFront.ToString("F1") + "-" + CalderaRiverBack.ToString("F1") + ".");
                }
            }

            // With a negative delta the original River is switched off but kept in the scene. The
            // tiles below still use it as the source of their mesh, materials, heat values and
            // follow target.
            if (plan.Delta < 0f)
            {
                visual.enabled = false;
                lava.enabled = false;
                box.enabled = false;
            }

            var parent = node.parent;
            var centre = 1579.1f;
            var pitch = CalderaLavaPitch;
            for (var k = 0; k < plan.Lava.Count; k++)
            {
                var span = plan.Lava[k];
                var tile = new GameObject(CalderaLavaName + (k + 1).ToString(CultureInfo.InvariantCulture));
                tile.layer = node.gameObject.layer;
                tile.transform.SetParent(parent, false);
                tile.transform.SetAsLastSibling();
                // The tile sits at the River's local position, shifted along world z by the span
                // midpoint minus centre. InverseTransformVector turns that world offset into the
                // parent's local space, including its scale. For example, span 1600-1640 has
                // midpoint 1620, which gives a world z offset of 40.9.
                var lowered = node.localPosition + parent.InverseTransformVector(new Vector3(0f, 0f, (span.x + span.y) * 0.5f - centre));
                // Only the height is overridden. The x and z come from the shifted River position.
                tile.transform.localPosition = new Vector3(lowered.x, CalderaLowTide, lowered.z);
                tile.transform.localRotation = node.localRotation;
                var local = node.localScale;
                // The z scale grows in proportion to span length over pitch. For example, a span
                // 80 long with a pitch of 40 doubles the River's z scale, and a span equal to the
                // pitch keeps it.
                tile.transform.localScale = new Vector3(local.x, local.y, local.z * (span.y - span.x) / pitch);
                tile.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                var render = tile.AddComponent<MeshRenderer>();
                render.sharedMaterials = visual.sharedMaterials;
                render.shadowCastingMode = visual.shadowCastingMode;
                render.receiveShadows = visual.receiveShadows;
                var own = tile.AddComponent<Lava>();
                own.heatRate = lava.heatRate;
                own.heat = lava.heat;
                own.height = lava.height;
                // Copies of the heat component are always marked as not a kiln, whatever the
                // source had.
                own.isKiln = false;
                // The collider child is rebuilt by hand under the tile, with the same name, layer,
                // tag, local transform and box values. The tile's own scale then stretches the box
                // along z with the mesh.
                var girthCopy = new GameObject(girth.name) { layer = girth.gameObject.layer, tag = girth.gameObject.tag };
                girthCopy.transform.SetParent(tile.transform, false);
                girthCopy.transform.localPosition = girth.localPosition;
                girthCopy.transform.localRotation = girth.localRotation;
                girthCopy.transform.localScale = girth.localScale;
                var ownBox = girthCopy.AddComponent<BoxCollider>();
                ownBox.center = box.center;
                ownBox.size = box.size;
                ownBox.isTrigger = box.isTrigger;
                ownBox.sharedMaterial = box.sharedMaterial;
                // The follower is bound to the original River node and to the low tide height, so
                // tiles track the River even when it is switched off.
                tile.AddComponent<FinalAscentLavaFollow>().Hold(node, CalderaLowTide);
                // The print value changes with each tile's name, span and final scale, in tile
                // order.
                print = Print(print, tile.name, span, tile.transform.localScale);
            }

            var zones = new List<string>();
            foreach (var lane in plan.Lava)
            {
                zones.Add(lane.x.ToString("F0") + "-" + lane.y.ToString("F0"));
            }
            // Spans are reported rounded to whole units, and the note about the River being off
            // appears only on the negative-delta path.
            return plan.Lava.Count + " lava tile(s) z " + string.Join(", ", zones.ToArray()) + (plan.Delta < 0f ? " (River face, heat and box off)" : "");
        }


        /// <summary>
        /// Moves the eruption strip so it spans from the first window's start to the last window's
        /// end. Offsets are measured from the table position CalderaEruptAt, not from where the
        /// spawner actually sits. When the plan has a rest point, eruptions near it are also
        /// hushed. Returns a summary, or leaves eruptions vanilla if the spawner is missing or
        /// there are no windows.
        /// </summary>
        private static string CalderaErupt(ChainInstance place, Transform root, CalderaLayout plan)
        {
            var node = root.Find(CalderaEruptionPath);
            var eruptions = node != null ? node.GetComponent<EruptionSpawner>() : null;
            if (eruptions == null || plan.Windows.Count == 0)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": eruption spawner not found - vanilla strip.");
                return "eruptions vanilla";
            }
            var origin = node.position.z - root.position.z;
            // A spawner more than 1 unit away from the table position is only logged. The offsets
            // below still use the table value.
            if (Mathf.Abs(origin - CalderaEruptAt) > 1f)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": eruption spawner at z " + origin.ToString("F1") + ", table " + CalderaEruptAt.ToString("F1") + ".");
            }
            // For example, windows 500-520 and 560-600 with a table position of 480 give near 20
            // and far 120.
            var near = plan.Windows[0].x - CalderaEruptAt;
            var far = plan.Windows[plan.Windows.Count - 1].y - CalderaEruptAt;
            // The value Stretch returns is what the summary reports as the number of eruption
            // windows.
            var minutes = FinalAscentStartEruptions.Stretch(eruptions, near, far);
            var rest = "";
            if (plan.Rest != null)
            {
                // The hushed radius is the rest's own reach widened by 45.
                var reach = plan.Rest.Reach + 45f;
                // The vector packs three values: the rest's x relative to the spawner, its z
                // relative to the spawner, and the hush radius in the z slot. For example, a rest
                // at x 12 with the spawner at x 2 gives 10 in the first slot.
                FinalAscentStartEruptions.Hush(eruptions, new Vector3(plan.Rest.X - (node.position.x - root.position.x), plan.Rest.Z - origin, reach));
                rest = ", none within " + reach.ToString("F0") + " of the rest";
            }
            return minutes + " eruption window(s) z " + plan.Windows[0].x.ToString("F1") + "-" + plan.Windows[plan.Windows.Count - 1].y.ToString("F1") + rest;
        }

        /// <summary>
        /// Stretches the zone, ash and bubble volumes along world z by delta and counts the parts
        /// StretchZone reports. A missing volume is counted and keeps its size.
        /// </summary>
        private static string CalderaZones(ChainInstance place, Transform root, float delta)
        {
            var stretched = 0;
            var missing = 0;
            foreach (var path in new[] { CalderaZonePath, CalderaAshPath, CalderaBubblesPath })
            {
                var zone = root.Find(path);
                if (zone == null)
                {
                    missing++;
                    continue;
                }
                var effects = new List<Transform>();
                foreach (var tracker in zone.GetComponents<PlayerTrackParticles>())
                {
                    // Only particle objects that sit under the zone itself are handed to
                    // StretchZone, so that they are handled with the volume. Effects parented
                    // elsewhere are left out.
                    if (tracker.fx != null && tracker.fx.transform.IsChildOf(zone)) effects.Add(tracker.fx.transform);
                    // The tracker flag is set only when the zone grows. A shrink or a zero delta
                    // leaves it as it was.
                    if (delta > 0f) tracker.z = true;
                }
                stretched += StretchZone(zone, Vector3.forward, delta, effects.ToArray());
            }
            if (missing > 0)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": " + missing + " zone(s) not found - they keep their size.");
            }
            return stretched + " zone part(s) stretched";
        }

        /// <summary>
        /// On growth, copies every ambience loop in the triplet z range once for each offset in
        /// plan.Sound. On shrink, it hands off to CalderaSquashSound instead. A zero delta with an
        /// empty plan.Sound makes no copies.
        /// </summary>
        private static string CalderaSound(ChainInstance place, Transform root, CalderaLayout plan)
        {
            if (plan.Delta < 0f)
            {
                return CalderaSquashSound(place, root, plan.Delta);
            }
            if (plan.Sound.Count == 0)
            {
                return "no sound copies";
            }
            var folder = root.Find(CalderaAmbiencePath);
            if (folder == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": ambience holder not found - no sound copies.");
                return "no sound copies";
            }
            var triplet = new List<Transform>();
            for (var i = 0; i < folder.childCount; i++)
            {
                var child = folder.GetChild(i);
                var z = child.position.z - root.position.z;
                // A loop qualifies only if its z, measured from the root, lies within the
                // inclusive triplet range and it carries an AudioLoop. The triplet may therefore
                // hold any number of loops, including none.
                if (z >= CalderaTripletLow && z <= CalderaTripletHigh && child.GetComponent<AudioLoop>() != null) triplet.Add(child);
            }
            var loops = 0;
            for (var i = 0; i < plan.Sound.Count; i++)
            {
                for (var j = 0; j < triplet.Count; j++)
                {
                    // The triplet list is collected before copying starts, so fresh copies that
                    // land in the range are never copied again. Passing false keeps the source's
                    // local values under the same folder.
                    var copy = UnityEngine.Object.Instantiate(triplet[j].gameObject, folder, false);
                    copy.name = "TFA_Ambience~" + (i + 1) + "." + (j + 1);
                    copy.transform.SetAsLastSibling();
                    // The offset is applied in world z. For example, two offsets over a three-loop
                    // triplet make six copies, named ~1.1 through ~2.3.
                    copy.transform.position += new Vector3(0f, 0f, plan.Sound[i]);
                    loops++;
                }
            }
            return plan.Sound.Count + " sound triplet(s) of " + triplet.Count + " (" + loops + " loops)";
        }


        /// <summary>
        /// Pulls the lake ambience loops toward RiverFront when the level shrinks. Each loop
        /// between RiverFront and RuinFront has its distance from RiverFront scaled by one common
        /// ratio and then rounded by Round16.
        /// </summary>
        private static string CalderaSquashSound(ChainInstance place, Transform root, float delta)
        {
            var folder = root.Find(CalderaAmbiencePath);
            if (folder == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": ambience holder not found - lake sound stays.");
                return "lake sound stays";
            }
            // The ratio shrinks as delta goes more negative, and it is the same factor for every
            // loop.
            var ratio = (CalderaRuinFront + delta - CalderaRiverFront) / 366.6f;
            var moved = 0;
            for (var i = 0; i < folder.childCount; i++)
            {
                var child = folder.GetChild(i);
                var z = child.position.z - root.position.z;
                // Bounds are exclusive, so loops exactly at either front stay where they are.
                if (z <= CalderaRiverFront || z >= CalderaRuinFront || child.GetComponent<AudioLoop>() == null) continue;
                // For example, a loop 100 past RiverFront with a ratio of 0.5 is sent to
                // RiverFront plus 50, before rounding.
                var target = Round16(CalderaRiverFront + (z - CalderaRiverFront) * ratio);
                child.position += new Vector3(0f, 0f, target - z);
                moved++;
            }
            return moved + " lake loop(s) squeezed x" + ratio.ToString("F2");
        }

        /// <summary>
        /// Audits the Caldera layout without moving anything. It labels each listed path with its
        /// set, walks the tree, and reports back-set parts that reach in front of the cut and
        /// unassigned parts behind it. It also checks whether the bridge sits under a back-set
        /// part.
        /// </summary>
        private static string CalderaCheckBackSet(ChainInstance place, Transform root)
        {
            var assign = new Dictionary<string, string>(StringComparer.Ordinal);
            // Later loops overwrite earlier ones, so a path listed twice ends up in the last set
            // that names it. Priority runs back, then stretch, front, tiles, and statue last.
            foreach (var p in CalderaBackSet) assign[p] = "back";
            foreach (var p in CalderaStretchSet) assign[p] = "stretch";
            foreach (var p in CalderaFrontSet) assign[p] = "front";
            foreach (var f in CalderaFields) assign[f.Path] = "tiles";
            assign[CalderaStatuePath] = "statue";
            var early = new List<string>();
            var loose = new List<string>();
            var seen = 0;
            CalderaVisit(place, root, "", root.position.z, assign, early, loose, ref seen);
            var bridge = root.Find(CalderaBridgePath);
            var verdict = "bridge not found";
            if (bridge != null)
            {
                float top;
                // The bridge's top is measured but only reported, and it plays no part in the
                // verdict.
                var span = CalderaZOf(bridge, root.position.z, out top);
                var named = false;
                foreach (var p in CalderaBackSet)
                {
                    var part = root.Find(p);
                    // The bridge counts as moving with the back set if it is, or sits under, any
                    // back-set part that exists.
                    if (part != null && bridge.IsChildOf(part)) named = true;
                }
                verdict = "bridge '" + bridge.name + "' z " + span.x.ToString("F1") + "-" + span.y.ToString("F1") + " top " + top.ToString("F1") + " " + (named ? "moves with the back set" : "NOT in the back set");
                if (!named) Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": " + verdict + ".");
            }
            if (loose.Count > 0) Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": parts behind the cut outside every set: " + string.Join(", ", loose.ToArray()) + ".");
            return "back-set check: " + seen + " part(s) listed, " + early.Count + " back part(s) reaching in front of the cut"
                + (early.Count > 0 ? " (" + string.Join(", ", early.ToArray()) + ")" : "")
                + ", " + loose.Count + " unassigned behind it, " + verdict + ".";
        }

        /// <summary>
        /// Lists the parts under a node recursively. An unclaimed group is opened rather than
        /// listed, unless it is a LevelGenStep or would be four path segments deep. Each listed
        /// part increments seen and is logged with its set and z span.
        /// </summary>
        private static void CalderaVisit(ChainInstance place, Transform node, string path, float originZ, Dictionary<string, string> sets, List<string> early, List<string> loose, ref int seen)
        {
            for (var i = 0; i < node.childCount; i++)
            {
                var child = node.GetChild(i);
                var childPath = path.Length == 0 ? child.name : path + "/" + child.name;
                string set;
                var claimed = sets.TryGetValue(childPath, out set);
                // For example, an unclaimed child at "A/B/C" is still opened, but one at "A/B/C/D"
                // is listed as a whole. Claimed paths are never opened, so their children are
                // never visited.
                if (!claimed && child.childCount > 0 && child.GetComponent<LevelGenStep>() == null && childPath.Split('/').Length < 4)
                {
                    CalderaVisit(place, child, childPath, originZ, sets, early, loose, ref seen);
                    continue;
                }
                seen++;
                float top;
                var span = CalderaZOf(child, originZ, out top);
                var span2 = childPath + " z " + span.x.ToString("F1") + "-" + span.y.ToString("F1");
                Plugin.Detail(Tag + "   Grow Caldera slot " + (place.Index + 1) + ": " + (claimed ? set : "unassigned") + " " + span2 + (child.gameObject.activeSelf ? "" : " (off)") + ".");
                // For an unclaimed part set is null, so only claimed back parts reach early. A
                // part exactly at the cut counts as behind it.
                if (set == "back" && span.x < CalderaCut) early.Add(span2);
                else if (!claimed && span.x >= CalderaCut) loose.Add(span2);
            }
        }

        /// <summary>
        /// Returns the z range a part covers, measured from originZ, and gives its highest y
        /// through top. It walks the part's subtree, using mesh bounds where they exist and pivots
        /// elsewhere.
        /// </summary>
        private static Vector2 CalderaZOf(Transform part, float originZ, out float top)
        {
            var low = float.MaxValue;
            var high = float.MinValue;
            top = float.MinValue;
            var stack = new Stack<Transform>();
            stack.Push(part);
            // At most 6000 transforms are looked at, so a larger subtree is measured only partly.
            var budget = 6000;
            while (stack.Count > 0 && budget-- > 0)
            {
                var node = stack.Pop();
                var mesh = node.GetComponent<MeshFilter>();
                // A LevelGenStep below the part counts as a single point at its pivot, unless it
                // has a mesh, and its children are not walked.
                var group = node != part && node.GetComponent<LevelGenStep>() != null;
                if (mesh != null && mesh.sharedMesh != null)
                {
                    var box = mesh.sharedMesh.bounds;
                    var to = node.localToWorldMatrix;
                    for (var corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of corner choose the minus or plus side for x, y and z.
                        // Together they enumerate all eight corners of the local bounds box before
                        // it is transformed to world space.
                        var point = to.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
                        low = Mathf.Min(low, point.z);
                        high = Mathf.Max(high, point.z);
                        top = Mathf.Max(top, point.y);
                    }
                }
                else if (node.childCount == 0 || group || node.GetComponent<LevelGenStep>() != null)
                {
                    low = Mathf.Min(low, node.position.z);
                    high = Mathf.Max(high, node.position.z);
                    top = Mathf.Max(top, node.position.y);
                }
                if (group) continue;
                for (var child = 0; child < node.childCount; child++) stack.Push(node.GetChild(child));
            }
            // If nothing was measured, low stays above high, and the part's own pivot becomes a
            // zero-length range.
            if (low > high)
            {
                low = high = part.position.z;
                top = part.position.y;
            }
            return new Vector2(low - originZ, high - originZ);
        }

        /// <summary>
        /// Stretches the temple model's meshes across the height bands by dH. Children with an
        /// identity local transform are stretched together in one batch, and their skin is recorded
        /// first. Other children are stretched one by one. Of the detail tiles, only those whose
        /// bounds cross the bands are stretched.
        /// </summary>
        private static void CitadelStretchHull(Transform root, float[] bands, float dH, float rootY, CitadelReport report)
        {
            var temple = root.Find(CitadelModelPath);
            if (temple == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: 'Gloom Temple/Temple_Model' missing - hull not stretched (PEAK update?).");
                return;
            }
            var parts = new List<MeshFilter>();
            for (var i = 0; i < temple.childCount; i++)
            {
                MeshFilter subject = temple.GetChild(i).GetComponent<MeshFilter>();
                if (subject == null || subject.sharedMesh == null) continue;
                // An identity local transform means the child shares the temple's world matrix,
                // which is what lets these children share the single frame StretchSoup builds from
                // its first mesh.
                if (subject.transform.localPosition.sqrMagnitude <= 0.000001f && subject.transform.localRotation == Quaternion.identity && subject.transform.localScale == Vector3.one)
                {
                    parts.Add(subject);
                }
                else StretchSoup(new List<MeshFilter> { subject }, bands, dH, rootY, report);
            }
            // The skin is computed before the batch is stretched, so it reads the meshes as they
            // were.
            report.Skin = CitadelSkinOf(parts, temple, bands, rootY);
            StretchSoup(parts, bands, dH, rootY, report);
            var details = root.Find(CitadelDetailsPath);
            for (var i = 0; details != null && i < details.childCount; i++)
            {
                var tile = details.GetChild(i).GetComponent<MeshFilter>();
                if (tile != null && SpansBands(tile, bands, rootY)) StretchSoup(new List<MeshFilter> { tile }, bands, dH, rootY, report);
            }
        }

        /// <summary>
        /// Tests whether a mesh's world bounds overlap the band range. Heights are measured from
        /// rootY and compared with the first and last entries of bands. For example, with bands 10
        /// and 30, a mesh from 25 to 40 overlaps, but one from 35 to 40 does not.
        /// </summary>
        private static bool SpansBands(MeshFilter filter, float[] bands, float rootY)
        {
            if (filter.sharedMesh == null) return false;
            var box = filter.sharedMesh.bounds;
            var to = filter.transform.localToWorldMatrix;
            var lowest = float.PositiveInfinity;
            var highest = float.NegativeInfinity;
            for (var corner = 0; corner < 8; corner++)
            {
                var point = box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                var height = to.MultiplyPoint3x4(point).y - rootY;
                lowest = Mathf.Min(lowest, height);
                highest = Mathf.Max(highest, height);
            }
            return lowest < bands[bands.Length - 1] && highest > bands[0];
        }

        /// <summary>
        /// Stretches a group of meshes in one frame taken from the first readable one, and swaps in
        /// the rebuilt meshes. A collider that shared the source mesh gets the new mesh. A collider
        /// with another readable mesh gets its own stretched copy. Colliders are cooked before they
        /// are assigned, and the counts go into report.
        /// </summary>
        private static void StretchSoup(List<MeshFilter> filters, float[] bands, float dH, float rootY, CitadelReport report)
        {
            var sound = new List<MeshFilter>();
            var tiles = new List<KilnPart>();
            foreach (var filter in filters)
            {
                var mesh = filter.sharedMesh;
                // Unreadable meshes are logged and skipped, so they drop out of every parallel
                // list below.
                if (mesh == null || !mesh.isReadable)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: mesh of '" + filter.name + "' unreadable - left as is.");
                    continue;
                }
                sound.Add(filter);
                tiles.Add(KilnPart.Read(mesh));
            }
            if (sound.Count == 0) return;
            var to = sound[0].transform.localToWorldMatrix;
            // Up is the second row of the local-to-world matrix, so dotting a local point with Up
            // and adding Y0 gives its height above rootY. Lift is world up in local space, so the
            // frame only fits filters that share the first one's transform.
            var frame = new HullFrame
            {
                Up = new Vector3(to.m10, to.m11, to.m12),
                Y0 = to.m13 - rootY,
                Lift = sound[0].transform.worldToLocalMatrix.MultiplyVector(Vector3.up),
            };
            var made = CitadelHullCore(tiles, frame, bands, dH, false);
            report.Tees += made.Tees;
            report.Hosts += made.Hosts;
            report.TrianglesBefore += made.TrianglesBefore;
            report.TrianglesAfter += made.TrianglesAfter;
            // Rows keeps the largest value seen across calls, while the other counters add up.
            report.Rows = Math.Max(report.Rows, made.Rows);
            var rebuilt = new List<KeyValuePair<MeshCollider, Mesh>>();
            for (var t = 0; t < sound.Count; t++)
            {
                var filter = sound[t];
                var source = filter.sharedMesh;
                var mesh = tiles[t].ToMesh(source.name);
                filter.sharedMesh = mesh;
                foreach (var collider in filter.GetComponents<MeshCollider>())
                {
                    if (collider.sharedMesh == source)
                    {
                        rebuilt.Add(new KeyValuePair<MeshCollider, Mesh>(collider, mesh));
                        continue;
                    }
                    if (collider.sharedMesh == null || !collider.sharedMesh.isReadable) continue;
                    var other = KilnPart.Read(collider.sharedMesh);
                    CitadelHullCore(new List<KilnPart> { other }, frame, bands, dH, false);
                    rebuilt.Add(new KeyValuePair<MeshCollider, Mesh>(collider, other.ToMesh(collider.sharedMesh.name)));
                }
                report.Meshes += 1;
                report.Vertices += tiles[t].P.Count;
                report.Print.Add(tiles[t].P.Count);
                // For each mesh, the Print list gets two entries: its vertex count, then the print
                // from the core at the same index.
                report.Print.Add(made.Prints[t]);
            }
            if (rebuilt.Count > 0)
            {
                var cook = CitadelBake(rebuilt);
                // Once any batch has fallen back to cooking on assignment, the report keeps saying
                // so.
                report.Cook = report.Cook == "on assignment" ? report.Cook : cook;
            }
            foreach (var pair in rebuilt)
            {
                pair.Key.sharedMesh = null;
                pair.Key.sharedMesh = pair.Value;
                report.Colliders += 1;
            }
        }

        // Colliders are cooked in parallel: the ids and options are copied up front because the
        // property accessors are main-thread only.
        private static string CitadelBake(List<KeyValuePair<MeshCollider, Mesh>> walls)
        {
            // Every array lines up with walls by index.
            var ids = new int[walls.Count];
            var cooking = new MeshColliderCookingOptions[walls.Count];
            var convex = new bool[walls.Count];
            for (var i = 0; i < walls.Count; i++)
            {
                ids[i] = walls[i].Value.GetInstanceID();
                cooking[i] = walls[i].Key.cookingOptions;
                convex[i] = walls[i].Key.convex;
            }
            try
            {
                // Each mesh is cooked with the options of the collider it will be given to, so
                // that assigning it afterwards can reuse the cooked data.
                System.Threading.Tasks.Parallel.For(0, ids.Length, i => Physics.BakeMesh(ids[i], convex[i], cooking[i]));
                return "parallel";
            }
            catch (Exception error)
            {
                // If any bake fails, nothing is retried, and the colliders are cooked when the
                // meshes are assigned in StretchSoup.
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: parallel collider cooking failed (" + error.GetBaseException().Message + ") - cooked on assignment.");
                return "on assignment";
            }
        }

        /// <summary>
        /// Sends UV data to the mesh using the narrowest vector type that fits the given size, so a
        /// size of 2 or less keeps only x and y, and a size of 3 drops w.
        /// </summary>
        private static void SetUvs(Mesh mesh, int channel, List<Vector4> uv, int size)
        {
            if (size <= 2)
            {
                var list = new List<Vector2>(uv.Count);
                foreach (var v in uv) list.Add(new Vector2(v.x, v.y));
                mesh.SetUVs(channel, list);
                return;
            }
            if (size == 3)
            {
                var list = new List<Vector3>(uv.Count);
                foreach (var v in uv) list.Add(new Vector3(v.x, v.y, v.z));
                mesh.SetUVs(channel, list);
                return;
            }
            mesh.SetUVs(channel, uv);
        }

        /// <summary>
        /// Adds floors to each named tower stacker so its top rises by about dH, and records the
        /// stacker's name and new stack height in the Print list. Stackers that are missing, have
        /// no positive offset or do not point straight up are skipped with a warning.
        /// </summary>
        private static void CitadelStackFloors(Transform root, float dH, CitadelReport report)
        {
            var segment = root.Find(CitadelSegmentPath);
            var raised = new List<string>();
            foreach (var stackName in CitadelStackers)
            {
                var child = segment != null ? segment.Find(stackName) : null;
                var stacker = child != null ? child.GetComponent<Peak.TowerStacker>() : null;
                // Writing the offset check as a negation also rejects a NaN offset.
                if (stacker == null || !(stacker.offset > 0f) || stacker.direction.y < 0.999f)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: stacker '" + stackName + "' missing or not upright - no floors added (PEAK update?).");
                    continue;
                }
                // For example, dH 30 with an offset of 8 rounds 3.75 to 4 floors, which rises 32.
                // That misses dH by 2, and the miss is logged if it is more than HullTeeReach.
                var floor = Mathf.RoundToInt(dH / stacker.offset);
                if (Mathf.Abs(floor * stacker.offset - dH) > HullTeeReach)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Citadel: '" + stackName + "' floor height " + stacker.offset + " does not divide the growth " + dH + " - "
                        + "the tower top misses the roof.");
                }
                var before = stacker.stackHeight;
                FinalAscentTowerStackerPatch.Grow(stacker, floor);
                raised.Add("'" + stackName + "' " + before + "+" + floor);
                report.Print.Add(stackName);
                report.Print.Add(stacker.stackHeight);
            }
            report.Floors = "floors " + (raised.Count > 0 ? string.Join(", ", raised.ToArray()) : "-");
        }

        /// <summary>
        /// Lifts the parts of the Citadel that are not stretched. The summit part rises by the full
        /// dH, and the other segment and temple children rise by whatever PivotLift gives for their
        /// pivot. Spawners, the gloom part, stackers, the model and the day zone are left out.
        /// </summary>
        private static void CitadelLiftParts(ChainInstance place, Transform root, float[] bands, float dH, float rootY, CitadelReport report)
        {
            var segment = root.Find(CitadelSegmentPath);
            for (var i = 0; segment != null && i < segment.childCount; i++)
            {
                var child = segment.GetChild(i);
                var key = FinalAscentNames.Plain(child.name);
                // Stackers are skipped here because CitadelStackFloors grows them instead.
                if (key == CitadelSpawnerGroup || key == CitadelGloomPart || Array.IndexOf(CitadelStackers, key) >= 0) continue;
                LiftPart(place, child, key == CitadelSummitPart ? dH : PivotLift(child, bands, dH, rootY), report);
            }
            var templeRoot = root.Find(CitadelTemplePath);
            for (var i = 0; templeRoot != null && i < templeRoot.childCount; i++)
            {
                var child = templeRoot.GetChild(i);
                var key = FinalAscentNames.Plain(child.name);
                if (key == CitadelModelPart || key == CitadelDayZonePart) continue;
                // Detail tiles are handled one at a time instead of as one group, because tiles
                // that cross the bands were already stretched.
                if (child == root.Find(CitadelDetailsPath))
                {
                    for (var leaf = 0; leaf < child.childCount; leaf++)
                    {
                        var next = child.GetChild(leaf);
                        var moves = next.GetComponent<MeshFilter>();
                        // This uses the same SpansBands test as CitadelStretchHull, so a tile is
                        // either stretched or lifted, never both. A tile without a mesh is always
                        // lifted.
                        if (moves != null && SpansBands(moves, bands, rootY)) continue;
                        LiftPart(place, next, PivotLift(next, bands, dH, rootY), report);
                    }
                    continue;
                }
                LiftPart(place, child, PivotLift(child, bands, dH, rootY), report);
            }
        }
    }
}
