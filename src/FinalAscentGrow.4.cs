/*
 * Grows the caldera along z, each step returning a summary line and logging a warning, with a
 * fallback result, when a part it needs is missing. Lava tiles are built as copies of the river
 * for each window in the plan. The eruption window is stretched over the plan's windows, the zones
 * are stretched by the growth, and the ambience loops are copied for growth or squeezed for a
 * negative delta. CalderaCheckBackSet walks the hierarchy through CalderaVisit and measures each
 * part with CalderaZOf. It reports back-set parts that reach in front of the cut, unassigned parts
 * behind it, and whether the bridge sits under a back-set path. Positions are z offsets from the
 * root compared with the table constants, within 1 unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // --- Caldera -------------------------------------------------------------------------

        private static string CalderaLava(ChainInstance place, Transform root, CalderaLayout plan, ref uint print)
        {
            // Each piece is looked up only if the river exists; if any piece is missing, no tile
            // is built.
            Transform river = root.Find(CalderaRiverPath);
            MeshFilter filter = river != null ? river.GetComponent<MeshFilter>() : null;
            MeshRenderer face = river != null ? river.GetComponent<MeshRenderer>() : null;
            Lava vanilla = river != null ? river.GetComponent<Lava>() : null;
            Transform trigger = river != null ? river.Find("Coll") : null;
            var box = trigger != null ? trigger.GetComponent<BoxCollider>() : null;
            if (filter == null || face == null || vanilla == null || box == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                    + ": River, its face, heat or box not found - no lava tiles.");
                return "no lava tiles";
            }

            // The river's mesh should span the table's front and back; warn otherwise.
            if (filter.sharedMesh != null)
            {
                Bounds b = filter.sharedMesh.bounds;
                // Only the min and max bounds corners are transformed, and a rotation can swap
                // them, hence the Min/Max below. A difference of more than 1 unit only logs a
                // warning and work continues.
                float zmin = river.TransformPoint(b.min).z - root.position.z;
                float zmax = river.TransformPoint(b.max).z - root.position.z;
                if (Mathf.Abs(Mathf.Min(zmin, zmax) - CalderaRiverFront) > 1f
                    || Mathf.Abs(Mathf.Max(zmin, zmax) - CalderaRiverBack) > 1f)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                        + ": River spans z " + Mathf.Min(zmin, zmax).ToString("F1")
                        + "-" + Mathf.Max(zmin, zmax).ToString("F1")
                        + ", table " + CalderaRiverFront.ToString("F1") + "-" + CalderaRiverBack.ToString("F1") + ".");
                }
            }

            // With a negative delta the vanilla lava's face, heat and box are switched off.
            if (plan.Delta < 0f)
            {
                face.enabled = false;
                vanilla.enabled = false;
                box.enabled = false;
            }

            Transform holder = river.parent;
            const float orig = 1579.1f;
            float pitch = CalderaLavaPitch;

            for (int i = 0; i < plan.Lava.Count; i++)
            {
                Vector2 win = plan.Lava[i];
                var lava = new GameObject(CalderaLavaName + (i + 1).ToString(CultureInfo.InvariantCulture));
                lava.layer = river.gameObject.layer;
                lava.transform.SetParent(holder, false);
                lava.transform.SetAsLastSibling();

                // Same cube, same rotation, same scale across the flow - only the length
                // changes. The position is composed in the holder's space and the lift is
                // forced to the low tide.
                Vector3 center = new Vector3(0f, 0f, (win.x + win.y) * 0.5f - orig);
                // The centre is a world-axis offset from orig to the window's midpoint.
                // InverseTransformVector brings it into the holder's axes before it is added to
                // the river's local position. Then y is replaced by CalderaLowTide.
                Vector3 br = river.localPosition + holder.InverseTransformVector(center);
                lava.transform.localPosition = new Vector3(br.x, CalderaLowTide, br.z);
                lava.transform.localRotation = river.localRotation;
                Vector3 sc = river.localScale;
                // Only z is scaled, by the window length over the pitch. For example, a window 100
                // long with a pitch of 50 doubles the river's z scale.
                lava.transform.localScale = new Vector3(sc.x, sc.y, sc.z * (win.y - win.x) / pitch);

                // The river's own mesh and materials.
                var tablePart = lava.AddComponent<MeshFilter>();
                // The tile points at the river's mesh and material array instead of building its
                // own.
                tablePart.sharedMesh = filter.sharedMesh;
                var faceChild = lava.AddComponent<MeshRenderer>();
                faceChild.sharedMaterials = face.sharedMaterials;
                faceChild.shadowCastingMode = face.shadowCastingMode;
                faceChild.receiveShadows = face.receiveShadows;

                var stream = lava.AddComponent<Lava>();
                stream.heatRate = vanilla.heatRate;
                stream.heat = vanilla.heat;
                stream.height = vanilla.height;
                stream.isKiln = false;

                // The box follows the tile.
                var boxChild = new GameObject(trigger.name);
                boxChild.layer = trigger.gameObject.layer;
                boxChild.tag = trigger.gameObject.tag;
                boxChild.transform.SetParent(lava.transform, false);
                boxChild.transform.localPosition = trigger.localPosition;
                boxChild.transform.localRotation = trigger.localRotation;
                boxChild.transform.localScale = trigger.localScale;
                var childBox = boxChild.AddComponent<BoxCollider>();
                childBox.center = box.center;
                childBox.size = box.size;
                childBox.isTrigger = box.isTrigger;
                childBox.sharedMaterial = box.sharedMaterial;

                var follow = lava.AddComponent<FinalAscentLavaFollow>();
                // The follow component is given the river and the low-tide height.
                follow.Hold(river, CalderaLowTide);

                // print is passed on through each tile's name, window and scale.
                print = Print(print, lava.name, win, lava.transform.localScale);
            }

            var spans = new List<string>();
            foreach (Vector2 win in plan.Lava) spans.Add(win.x.ToString("F0") + "-" + win.y.ToString("F0"));
            return plan.Lava.Count + " lava tile(s) z " + string.Join(", ", spans.ToArray())
                + (plan.Delta < 0f ? " (River face, heat and box off)" : "");
        }

        private static string CalderaErupt(ChainInstance place, Transform root, CalderaLayout plan)
        {
            Transform source = root.Find(CalderaEruptionPath);
            var spawner = source != null ? source.GetComponent<EruptionSpawner>() : null;
            // This branch is also taken when the plan has no windows, even though the message
            // names only the spawner.
            if (spawner == null || plan.Windows.Count == 0)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                    + ": eruption spawner not found - vanilla strip.");
                return "eruptions vanilla";
            }

            float z = source.position.z - root.position.z;
            if (Mathf.Abs(z - CalderaEruptAt) > 1f)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": eruption spawner at z "
                    + z.ToString("F1") + ", table " + CalderaEruptAt.ToString("F1") + ".");
            }

            // One window from the first window's start to the last window's end, relative
            // to the spawner.
            float windowStart = plan.Windows[0].x - CalderaEruptAt;
            float windowEnd = plan.Windows[plan.Windows.Count - 1].y - CalderaEruptAt;
            int grown = FinalAscentStartEruptions.Stretch(spawner, windowStart, windowEnd);

            // No eruptions within the rest's reach.
            string hush = "";
            if (plan.Rest != null)
            {
                // The Vector3 is used as a record: x and y hold the rest's offset from the spawner
                // in x and z, and z holds the radius, the rest's reach plus 45.
                float reach = plan.Rest.Reach + 45f;
                var burst = new Vector3(plan.Rest.X - (source.position.x - root.position.x),
                                        plan.Rest.Z - z, reach);
                FinalAscentStartEruptions.Hush(spawner, burst);
                hush = ", none within " + reach.ToString("F0") + " of the rest";
            }

            return grown + " eruption window(s) z " + plan.Windows[0].x.ToString("F1")
                + "-" + plan.Windows[plan.Windows.Count - 1].y.ToString("F1") + hush;
        }

        private static string CalderaZones(ChainInstance place, Transform root, float d)
        {
            int n = 0, missed = 0;
            // Each missing zone is counted once, and the rest are still stretched.
            foreach (string path in new[] { CalderaZonePath, CalderaAshPath, CalderaBubblesPath })
            {
                Transform zone = root.Find(path);
                if (zone == null) { missed++; continue; }

                var owned = new List<Transform>();
                foreach (var handler in zone.GetComponents<PlayerTrackParticles>())
                {
                    // Only particle objects under this zone are passed to StretchZone as owned.
                    if (handler.fx != null && handler.fx.transform.IsChildOf(zone)) owned.Add(handler.fx.transform);
                    // The z flag is set only for growth; a shrink leaves it as it was.
                    if (d > 0f) handler.z = true;
                }
                n += StretchZone(zone, global::UnityEngine.Vector3.forward, d, owned.ToArray());
            }
            if (missed > 0)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": " + missed
                    + " zone(s) not found - they keep their size.");
            }
            return n + " zone part(s) stretched";
        }

        private static string CalderaSound(ChainInstance place, Transform root, CalderaLayout plan)
        {
            // A negative delta squeezes the lake loops instead of copying any.
            if (plan.Delta < 0f)
            {
                // The squeeze path takes the place of copying, whatever plan.Sound holds.
                return CalderaSquashSound(place, root, plan.Delta);
            }
            if (plan.Sound.Count == 0) return "no sound copies";

            Transform holder = root.Find(CalderaAmbiencePath);
            if (holder == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                    + ": ambience holder not found - no sound copies.");
                return "no sound copies";
            }

            // The loops inside the triplet band are the ones copied.
            var triplet = new List<Transform>();
            for (int i = 0; i < holder.childCount; i++)
            {
                Transform child = holder.GetChild(i);
                float z = child.position.z - root.position.z;
                // The band is inclusive at both ends, and only children with an AudioLoop are
                // counted.
                if (z >= CalderaTripletLow && z <= CalderaTripletHigh
                    && child.GetComponent<AudioLoop>() != null)
                {
                    triplet.Add(child);
                }
            }

            int made = 0;
            for (int c = 0; c < plan.Sound.Count; c++)
            {
                for (int k = 0; k < triplet.Count; k++)
                {
                    // One copy of each triplet loop for each sound offset, so 2 offsets and 3
                    // loops make 6 copies. Names are 1-based, as in TFA_Ambience~2.3.
                    GameObject copy = UnityEngine.Object.Instantiate(triplet[k].gameObject, holder, false);
                    copy.name = "TFA_Ambience~" + (c + 1) + "." + (k + 1);

                    // Each copy is shifted along z by its sound offset.
                    copy.transform.SetAsLastSibling();
                    // The shift is along world z, after the copy is placed with its local pose
                    // under the holder.
                    copy.transform.position += new global::UnityEngine.Vector3(0f, 0f, plan.Sound[c]);
                    made++;
                }
            }
            return plan.Sound.Count + " sound triplet(s) of " + triplet.Count + " (" + made + " loops)";
        }

        private static string CalderaSquashSound(ChainInstance place, Transform root, float delta)
        {
            Transform holder = root.Find(CalderaAmbiencePath);
            if (holder == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                    + ": ambience holder not found - lake sound stays.");
                return "lake sound stays";
            }
            // Loops between the river front and the ruin front keep their fraction of the
            // shortened span.
            float k = (CalderaRuinFront + delta - CalderaRiverFront) / 366.6f;
            int moved = 0;
            for (int i = 0; i < holder.childCount; i++)
            {
                Transform child = holder.GetChild(i);
                float z = child.position.z - root.position.z;
                // Loops exactly on either front, and children without an AudioLoop, do not move.
                if (z <= CalderaRiverFront || z >= CalderaRuinFront
                    || child.GetComponent<AudioLoop>() == null) continue;

                float scaled = Round16(CalderaRiverFront + (z - CalderaRiverFront) * k);
                child.position += new UnityEngine.Vector3(0f, 0f, scaled - z);
                moved++;
            }
            return moved + " lake loop(s) squeezed x" + k.ToString("F2");
        }

        private static string CalderaCheckBackSet(ChainInstance place, Transform root)
        {
            // Later sets overwrite earlier ones, so a path listed as both back and stretch counts
            // as stretch, and the statue path always ends as "statue".
            var sets = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string p in CalderaBackSet) sets[p] = "back";
            foreach (string p in CalderaStretchSet) sets[p] = "stretch";
            foreach (string p in CalderaFrontSet) sets[p] = "front";
            foreach (CalderaField f in CalderaFields) sets[f.Path] = "tiles";
            sets[CalderaStatuePath] = "statue";

            var early = new List<string>();
            var loose = new List<string>();
            int seen = 0;
            CalderaVisit(place, root, "", root.position.z, sets, early, loose, ref seen);

            // The bridge must sit under one of the back paths to move with them.
            Transform bridge = root.Find(CalderaBridgePath);
            string bridgeNote = "bridge not found";
            if (bridge != null)
            {
                float top;
                Vector2 span = CalderaZOf(bridge, root.position.z, out top);
                bool carried = false;
                foreach (string p in CalderaBackSet)
                {
                    Transform back = root.Find(p);
                    // The bridge counts as carried if any back path exists and is the bridge or
                    // one of its ancestors.
                    carried |= back != null && bridge.IsChildOf(back);
                }
                bridgeNote = "bridge '" + bridge.name + "' z " + span.x.ToString("F1")
                    + "-" + span.y.ToString("F1") + " top " + top.ToString("F1")
                    + (carried ? " moves with the back set" : " NOT in the back set");
                if (!carried)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1) + ": " + bridgeNote + ".");
                }
            }
            if (loose.Count > 0)
            {
                Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                    + ": parts behind the cut outside every set: " + string.Join(", ", loose.ToArray()) + ".");
            }
            // seen counts the nodes listed by CalderaVisit, not the descended holders.
            return "back-set check: " + seen + " part(s) listed, " + early.Count + " back part(s) reaching in front of the cut"
                + (early.Count > 0 ? " (" + string.Join(", ", early.ToArray()) + ")" : "") + ", " + loose.Count + " unassigned behind it, " + bridgeNote + ".";
        }

        // An unassigned plain holder is descended (down to three levels); an assigned node,
        // a leaf or a generation step is listed with its whole subtree.
        private static void CalderaVisit(ChainInstance place, Transform node, string path, float originZ,
            Dictionary<string, string> sets, List<string> early, List<string> loose, ref int seen)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                // Paths are built from child names below the root, so they must match the set keys
                // exactly (ordinal comparison).
                string childPath = path.Length == 0 ? child.name : path + "/" + child.name;
                string set;
                bool assigned = sets.TryGetValue(childPath, out set);
                // A holder is descended only if it has no set, has children, is not a
                // LevelGenStep, and has fewer than four path segments. "a/b/c" is descended;
                // "a/b/c/d" is listed as a whole.
                if (!assigned && child.childCount > 0 && child.GetComponent<LevelGenStep>() == null
                    && childPath.Split('/').Length < 4)
                {
                    CalderaVisit(place, child, childPath, originZ, sets, early, loose, ref seen);
                    continue;
                }

                seen++;
                float top;
                Vector2 span = CalderaZOf(child, originZ, out top);
                string note = childPath + " z " + span.x.ToString("F1") + "-" + span.y.ToString("F1");
                Plugin.Detail(Tag + "   Grow Caldera slot " + (place.Index + 1) + ": "
                    + (assigned ? set : "unassigned") + " " + note + (child.gameObject.activeSelf ? "" : " (off)") + ".");

                // A back part whose near end lies before the cut is early. An unassigned part
                // starting at or behind the cut is loose. Other assigned parts are only logged.
                if (set == "back" && span.x < CalderaCut) { early.Add(note); continue; }
                if (!assigned && span.x >= CalderaCut) loose.Add(note);
            }
        }

        private static Vector2 CalderaZOf(Transform part, float originZ, out float top)
        {
            // Walks the subtree depth-first with a stack, stopping after 6000 nodes. A node with a
            // mesh adds its eight world bounds corners. A node without a mesh adds its pivot if it
            // is a leaf or a LevelGenStep.
            float a = float.MaxValue, b = float.MinValue;
            top = float.MinValue;
            var stack = new Stack<Transform>();
            stack.Push(part);
            int guard = 6000;
            while (stack.Count > 0 && guard-- > 0)
            {
                Transform t = stack.Pop();
                MeshFilter filter = t.GetComponent<MeshFilter>();
                // A nested LevelGenStep is measured by its pivot only, and its children are not
                // visited.
                bool sub = t != part && t.GetComponent<LevelGenStep>() != null;
                if (filter != null && filter.sharedMesh != null)
                {
                    Bounds bd = filter.sharedMesh.bounds;
                    Matrix4x4 m = t.localToWorldMatrix;
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 c = m.MultiplyPoint3x4(bd.center + Vector3.Scale(bd.extents,
                            new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f)));
                        a = Mathf.Min(a, c.z);
                        b = Mathf.Max(b, c.z);
                        top = Mathf.Max(top, c.y);
                    }
                }
                else if (t.childCount == 0 || sub || t.GetComponent<LevelGenStep>() != null)
                {
                    a = Mathf.Min(a, t.position.z);
                    b = Mathf.Max(b, t.position.z);
                    top = Mathf.Max(top, t.position.y);
                }
                if (sub) continue;
                for (int k = 0; k < t.childCount; k++) stack.Push(t.GetChild(k));
            }
            // If nothing was measured, the part's own pivot is used. The z span is returned
            // relative to originZ, but top stays an absolute world height.
            if (a > b) { a = b = part.position.z; top = part.position.y; }
            return new Vector2(a - originZ, b - originZ);
        }
    }
}
