/*
 * Lengthens or shortens a forest section of a chain by a vertical growth step dH, and stretches
 * individual tree trunks. GrowForest gathers the section's prop spawners and looks each one up by
 * its path key in the layout table. A positive dH goes to GrowForestUp, which splits the wall at
 * the cut height, rebuilds colliders, fills the gap with a ribbon or stairs, moves camp and
 * statue, then retiles or remaps spawners by role. A negative dH goes to SquashForest. StretchTree
 * builds stretched trunk meshes through StretchedMesh, which shares them across calls through the
 * caller's made dictionary, and slides the branches by their height along the trunk. ForestSquash,
 * ForestUnsquash and ForestMap convert heights between the old and new section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Compares the plain name against each candidate exactly and case-sensitively, after
        /// dropping everything from the first '~', trimming whitespace and stripping leading '-'
        /// and spaces; "-Oak~2" becomes "Oak".
        /// </summary>
        private static bool TreeSpawner(Transform spawner, string[] names)
        {
            string name = FinalAscentNames.Plain(spawner.name);
            int tilde = name.IndexOf('~');
            if (tilde >= 0)
            {
                name = name.Substring(0, tilde);
            }
            name = name.Trim().TrimStart(new char[] { '-', ' ' });
            foreach (string candidate in names)
            {
                if (name == candidate)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts at the tree's pivot height, so the result is never below it, and includes
        /// inactive children; meshes with no shared mesh add nothing.
        /// </summary>
        private static float TopOf(Transform tree)
        {
            float top = tree.position.y;
            foreach (MeshFilter filter in tree.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds bounds = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                // All eight corners of each local bounds box are transformed, because after
                // rotation or scaling any corner can be the highest in world space.
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick the sign on x, y and z; corner 5 (binary 101)
                    // is (+x, -y, +z).
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    top = Mathf.Max(top, toWorld.MultiplyPoint3x4(point).y);
                }
            }
            return top;
        }

        /// <summary>
        /// Uses the first MeshFilter whose mesh name exactly matches a trunk kind. Returns false
        /// with the tree unchanged when there is no trunk, the trunk axis is not mostly vertical,
        /// the stretch comes out zero, or any matching mesh cannot be stretched. No mesh is swapped
        /// until every stretched mesh has been built.
        /// </summary>
        private static bool StretchTree(Transform tree, float worldShift, Dictionary<string, Mesh> made, out uint print)
        {
            print = 0u;
            MeshFilter trunk = null;
            TrunkKind kind = null;
            foreach (MeshFilter filter in tree.GetComponentsInChildren<MeshFilter>(true))
            {
                kind = KindOf(filter.sharedMesh);
                if (kind != null)
                {
                    trunk = filter;
                    break;
                }
            }
            if (trunk == null)
            {
                return false;
            }
            Matrix4x4 trunkFrame = trunk.transform.localToWorldMatrix;
            Vector3 axis = trunkFrame.MultiplyVector(Axis(kind.Axis));
            float up = axis.y;
            // Requires the world axis to lie within 60 degrees of straight up (y above half the
            // length); the negated test also rejects NaN.
            if (!(up > 0.5f * axis.magnitude))
            {
                return false;
            }
            float units = TrunkUnits(worldShift, up);
            // A shrink may remove at most 90% of the stretch band; with Low 1 and High 6 the band
            // is 5, so units stays at or above -4.5.
            units = Mathf.Max(units, -0.9f * (kind.High - kind.Low));
            if (units == 0f)
            {
                return false;
            }
            // Node positions are measured in the trunk's local frame, so they can be compared with
            // the kind's Low and High.
            Matrix4x4 toTrunk = trunkFrame.inverse;

            List<KeyValuePair<Component, Mesh>> swaps = new List<KeyValuePair<Component, Mesh>>();
            // Picks up every filter and collider, inactive ones included, that carries this trunk
            // mesh or one of its "_LOD" variants in the same frame as the trunk, so LOD renderers
            // and colliders grow together.
            foreach (Component component in tree.GetComponentsInChildren<Component>(true))
            {
                Mesh mesh;
                MeshFilter filter = component as MeshFilter;
                if (filter == null)
                {
                    MeshCollider collider = component as MeshCollider;
                    mesh = collider != null ? collider.sharedMesh : null;
                }
                else
                {
                    mesh = filter.sharedMesh;
                }
                if (mesh == null || !SameTrunk(mesh.name, kind.Mesh) || !SameFrame(component.transform.localToWorldMatrix, trunkFrame))
                {
                    continue;
                }
                Mesh stretched = StretchedMesh(mesh, kind, units, made);
                if (stretched == null)
                {
                    return false;
                }
                swaps.Add(new KeyValuePair<Component, Mesh>(component, stretched));
            }

            HashSet<Transform> swapped = new HashSet<Transform>();
            foreach (KeyValuePair<Component, Mesh> swap in swaps)
            {
                MeshFilter filter = swap.Key as MeshFilter;
                if (filter != null)
                {
                    filter.sharedMesh = swap.Value;
                }
                else
                {
                    MeshCollider collider = swap.Key as MeshCollider;
                    if (collider != null)
                    {
                        collider.sharedMesh = null;
                        collider.sharedMesh = swap.Value;
                    }
                }
                swapped.Add(swap.Key.transform);
            }
            int replaced = swaps.Count;

            // The trunk and each ancestor up to and including the tree root are never moved, since
            // moving them would carry the already stretched trunk along with them.
            HashSet<Transform> keep = new HashSet<Transform>();
            for (Transform node = trunk.transform; node != null && node != tree.parent; node = node.parent)
            {
                keep.Add(node);
            }
            List<Transform> nodes = new List<Transform>();
            // PreOrder also adds to keep every node that holds a packed descendant.
            PreOrder(tree, tree, nodes, keep);
            // World positions are captured before anything moves. Each node is then set to its own
            // absolute target in pre-order, so a parent's move does not add on top of its
            // children's moves.
            Vector3[] positions = new Vector3[nodes.Count];
            for (int index = 0; index < nodes.Count; index++)
            {
                positions[index] = nodes[index].position;
            }
            int shifted = 0;
            for (int index = 0; index < nodes.Count; index++)
            {
                Transform node = nodes[index];
                if (keep.Contains(node))
                {
                    continue;
                }
                float along = toTrunk.MultiplyPoint3x4(positions[index])[kind.Axis];
                // Nodes that carry a stretched mesh stay put. Below Low nothing moves, above High
                // the shift is the full units, and in between it is linear. With Low 2, High 10,
                // units 4 and along 6, the shift is 4/8 × 4 = 2. The axis vector carries the
                // trunk's scale, so a local shift becomes the right world offset.
                float shift = swapped.Contains(node) ? 0f
                    : along <= kind.Low ? 0f
                    : along >= kind.High ? units
                    : (along - kind.Low) / (kind.High - kind.Low) * units;
                Vector3 target = positions[index] + axis * shift;
                if (node.position != target)
                {
                    node.position = target;
                }
                if (shift != 0f)
                {
                    shifted++;
                }
            }
            // Renderer meshes are now longer, so LOD bounds must be refit.
            foreach (LODGroup lod in tree.GetComponentsInChildren<LODGroup>(true))
            {
                lod.RecalculateBounds();
            }
            // The print mixes the mesh name, units in quarter steps (1.3 gives 5), swapped
            // components, moved nodes and visited nodes.
            print = Print(new object[] { kind.Mesh, Mathf.RoundToInt(units / 0.25f), replaced, shifted, nodes.Count });
            return true;
        }

        /// <summary>
        /// 0 maps to x, 1 to y, and any other value to z.
        /// </summary>
        private static Vector3 Axis(int axis)
        {
            switch (axis)
            {
                case 1:
                    return Vector3.up;
                case 0:
                    return Vector3.right;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// Exact name match, taking the first kind in TrunkKinds order. A stretched mesh carries
        /// the " TFA_Trunk" suffix, so an already stretched tree finds no trunk and is not
        /// stretched again.
        /// </summary>
        private static TrunkKind KindOf(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }
            foreach (TrunkKind kind in TrunkKinds)
            {
                if (mesh.name == kind.Mesh)
                {
                    return kind;
                }
            }
            return null;
        }

        /// <summary>
        /// Ordinal test: "Trunk_LOD1" matches "Trunk", while "TrunkB" does not.
        /// </summary>
        private static bool SameTrunk(string name, string trunk)
        {
            return name == trunk || name.StartsWith(trunk + "_LOD", StringComparison.Ordinal);
        }

        /// <summary>
        /// Each of the 16 entries may differ by 0.001 × (1 + |b|); an entry of 10 in b allows a gap
        /// of 0.011.
        /// </summary>
        private static bool SameFrame(Matrix4x4 a, Matrix4x4 b)
        {
            for (int index = 0; index < 16; index++)
            {
                if (Mathf.Abs(a[index] - b[index]) > 0.001f * (1f + Mathf.Abs(b[index])))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds a node before its children. A packed node below the root is left out together with
        /// its whole subtree, and every ancestor above it goes into keep. The root itself is always
        /// listed. Returns whether the subtree held a packed node.
        /// </summary>
        private static bool PreOrder(Transform node, Transform tree, List<Transform> into, HashSet<Transform> keep)
        {
            if (node != tree && Packed(node))
            {
                return true;
            }
            into.Add(node);
            bool holdsPacked = false;
            for (int child = 0; child < node.childCount; child++)
            {
                holdsPacked |= PreOrder(node.GetChild(child), tree, into, keep);
            }
            if (holdsPacked)
            {
                keep.Add(node);
            }
            return holdsPacked;
        }

        private static Mesh StretchedMesh(Mesh source, TrunkKind kind, float units, Dictionary<string, Mesh> made)
        {
            // The round-trip "R" format keeps slightly different unit values under separate keys.
            // A null result is cached too, so an unusable mesh is warned about once per key.
            string key = source.name + "|" + units.ToString("R", CultureInfo.InvariantCulture);
            Mesh cached;
            if (made.TryGetValue(key, out cached))
            {
                return cached;
            }
            // Unreadable meshes are loaded from disk, passing the kind's Known value only for the
            // exact base mesh and 0 for LOD variants.
            TreeMesh data = source.isReadable
                ? ReadTree(source)
                : DiskTree(source.name, source.name == kind.Mesh ? kind.Known : 0L);
            if (data == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow: trunk mesh '" + source.name + "' has no readable data - tree left as it is.");
                made[key] = null;
                return null;
            }
            TreeMesh stretched;
            TrunkStretch(data, kind.Axis, kind.Low, kind.High, units, out stretched);
            Mesh mesh = ToTreeMesh(stretched, source.name + " TFA_Trunk");
            made[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Copies normals, tangents, colors and UV channels 0 to 3 only when their length equals
        /// the vertex count, and sets them null otherwise. Returns null if any submesh is not
        /// triangles, which StretchedMesh reports as having no readable data.
        /// </summary>
        private static TreeMesh ReadTree(Mesh mesh)
        {
            TreeMesh data = new TreeMesh { Name = mesh.name, V = mesh.vertices };
            Vector3[] normals = mesh.normals;
            Vector4[] tangents = mesh.tangents;
            Color[] colors = mesh.colors;
            data.N = normals != null && normals.Length == data.V.Length ? normals : null;
            data.T = tangents != null && tangents.Length == data.V.Length ? tangents : null;
            data.C = colors != null && colors.Length == data.V.Length ? colors : null;
            List<Vector2> uvs = new List<Vector2>();
            for (int channel = 0; channel < 4; channel++)
            {
                uvs.Clear();
                mesh.GetUVs(channel, uvs);
                data.Uv[channel] = uvs.Count == data.V.Length ? uvs.ToArray() : null;
            }
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles)
                {
                    return null;
                }
                data.Sub.Add(mesh.GetTriangles(sub));
            }
            return data;
        }

        /// <summary>
        /// Returns null when there are no vertices or no submeshes. Above 65000 vertices it
        /// switches to 32-bit indices, since 16-bit indices stop at 65535. Triangles are set
        /// without per-submesh bounds; normals are rebuilt only when none were supplied, and bounds
        /// are computed once at the end.
        /// </summary>
        private static Mesh ToTreeMesh(TreeMesh d, string name)
        {
            if ((d != null ? d.V : null) == null || d.Sub.Count == 0)
            {
                return null;
            }
            Mesh mesh = new Mesh { name = name };
            if (d.V.Length > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.vertices = d.V;
            if (d.N != null)
            {
                mesh.normals = d.N;
            }
            if (d.T != null)
            {
                mesh.tangents = d.T;
            }
            if (d.C != null)
            {
                mesh.colors = d.C;
            }
            for (int channel = 0; channel < 4; channel++)
            {
                if (d.Uv[channel] != null)
                {
                    mesh.SetUVs(channel, d.Uv[channel]);
                }
            }
            mesh.subMeshCount = d.Sub.Count;
            for (int sub = 0; sub < d.Sub.Count; sub++)
            {
                mesh.SetTriangles(d.Sub[sub], sub, false);
            }
            if (d.N == null)
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Acts only for a negative dH and heights above ForestSliceLow. The band from Low to Low +
        /// (14 - dH) is compressed into 14 units, and everything above drops by -dH. With dH -6 the
        /// span is 20: Low+10 becomes Low+7, Low+20 becomes Low+14 (continuous), and Low+30 becomes
        /// Low+24.
        /// </summary>
        internal static float ForestSquash(float y, float dH)
        {
            if (!(dH < 0f) || y <= ForestSliceLow)
            {
                return y;
            }
            float span = 14f - dH;
            if (y <= ForestSliceLow + span)
            {
                return ForestSliceLow + (y - ForestSliceLow) * (14f / span);
            }
            return y + dH;
        }

        /// <summary>
        /// Expands heights from ForestSliceLow up to the fixed height 292 by span/14, and raises
        /// higher ones by -dH. With dH -6, Low+7 becomes Low+10.
        /// </summary>
        internal static float ForestUnsquash(float y, float dH)
        {
            if (!(dH < 0f) || y <= ForestSliceLow)
            {
                return y;
            }
            float span = 14f - dH;
            if (y <= 292f)
            {
                return ForestSliceLow + (y - ForestSliceLow) * (span / 14f);
            }
            return y - dH;
        }

        /// <summary>
        /// A negative or NaN dH goes to ForestSquash, which returns y unchanged for NaN. Otherwise
        /// only heights strictly above cut rise by dH.
        /// </summary>
        internal static float ForestMap(float y, float cut, float dH)
        {
            if (!(dH >= 0f))
            {
                return ForestSquash(y, dH);
            }
            if (!(y > cut))
            {
                return y;
            }
            return y + dH;
        }

        /// <summary>
        /// Keeps everything at the foot when at least 98% already lies below Fa or dH is not
        /// negative. Otherwise it counts the original, band and top shares and caps each at count.
        /// With count 40, Fa 0.25, Fb 0.75 and dH -74, the scale is 222/296 = 0.75, giving Original
        /// 10, Band 15 and Top 10. The band is set only when Y50 is a number.
        /// </summary>
        internal static SquashSplit SquashPlan(SpawnerRow row, int count, float dH)
        {
            SquashSplit split = new SquashSplit
            {
                BandMin = ForestBandLow,
                BandMax = ForestBandHigh + dH,
                TopMin = ForestBandHigh + dH
            };
            if (row.Fa >= 0.98f || !(dH < 0f))
            {
                split.Foot = true;
                return split;
            }
            float scale = (296f + dH) / 296f;
            split.Original = Mathf.Min(count, Mathf.RoundToInt(count * row.Fa));
            if (!float.IsNaN(row.Y50))
            {
                split.Band = Mathf.Min(count, Mathf.RoundToInt(count * scale * (row.Fb - row.Fa)));
                split.BandShift = Round16(ForestSquash(row.Y50, dH) - row.Y50);
            }
            if (row.Fb < 0.98f)
            {
                split.Top = Mathf.Min(count, Mathf.RoundToInt(count * (1f - row.Fb)));
            }
            return split;
        }

        /// <summary>
        /// Returns null when WindowPlan finds no split. Each band tile's count is capped at the
        /// spawner's count and written back into the list.
        /// </summary>
        internal static WindowSplit ForestWindow(SpawnerRow row, float cut, float dH, int count, StairPlan stairs = null)
        {
            WindowSplit split = WindowPlan(cut, dH, row.F, row.Rho, count, float.NaN, stairs != null ? stairs.Bound : null);
            if (split == null)
            {
                return null;
            }
            for (int index = 0; index < split.Bands.Count; index++)
            {
                BandTile tile = split.Bands[index];
                tile.Count = Mathf.Min(tile.Count, count);
                split.Bands[index] = tile;
            }
            return split;
        }

        /// <summary>
        /// Builds the path from just below `from` down to leaf, joining plain names with "/". A
        /// node whose earlier siblings share its plain name gets "#n", so three children named Pine
        /// become Pine, Pine#1 and Pine#2. If leaf is not under `from`, the walk runs to the scene
        /// root.
        /// </summary>
        internal static string ForestKey(Transform from, Transform leaf)
        {
            List<string> parts = new List<string>();
            for (Transform node = leaf; node != null && node != from; node = node.parent)
            {
                string name = FinalAscentNames.Plain(node.name);
                int twins = 0;
                Transform parent = node.parent;
                if (parent != null)
                {
                    for (int sibling = 0; sibling < node.GetSiblingIndex(); sibling++)
                    {
                        if (FinalAscentNames.Plain(parent.GetChild(sibling).name) == name)
                        {
                            twins++;
                        }
                    }
                }
                parts.Add(twins > 0 ? name + "#" + twins.ToString(CultureInfo.InvariantCulture) : name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        internal static void ForestLedges(ChainInstance place)
        {
            // Ledges are dressed only on a Tropics or Roots section that has a root and is above
            // 100 percent.
            if (place == null || place.Percent <= 100 || place.Root == null
                || place.Kind != ChainKind.Tropics && place.Kind != ChainKind.Roots)
            {
                return;
            }
            ForestLayout lay = place.Kind == ChainKind.Roots ? Roots : Tropics;
            Transform segment = place.Root.transform.Find(lay.Segment);
            if (segment == null)
            {
                return;
            }
            Plugin.Log.LogInfo(
                string.Format("{0} Grow {1} slot {2} p{3:000}: {4} kit on ", new object[] { Tag, place.Kind, place.Index + 1, place.Percent, place.Kind })
                + string.Format("{0} stair ledges.", DressLedges(place, segment)));
        }

        /// <summary>
        /// A zero step only logs. Segment, wall and camp must exist, or Need throws; the statue may
        /// be missing.
        /// </summary>
        private static void GrowForest(ChainInstance place, int percent, ForestLayout lay)
        {
            float dH = place.Grow.y;
            if (dH == 0f)
            {
                Plugin.Log.LogWarning(string.Format("{0} Grow {1} slot {2} p{3:000}: no growth step - unchanged.", new object[] { Tag, place.Kind, place.Index + 1, percent }));
                return;
            }
            Transform root = place.Root.transform;
            Transform segment = Need(root, lay.Segment);
            Transform wall = Need(root, lay.Wall);
            Transform camp = Need(root, lay.Camp);
            Transform statue = root.Find(lay.Statue);
            List<string> unknown;
            List<ForestSpawner> spawners = CollectForest(segment, statue, lay, out unknown);
            // Unmatched spawners stay in the list with a null row, so later role loops skip them;
            // at most six of their keys are logged.
            if (unknown.Count > 0)
            {
                Plugin.Log.LogWarning(
                    string.Format("{0} Grow {1} slot {2}: {3} spawner(s) not in the table stay ", new object[] { Tag, place.Kind, place.Index + 1, unknown.Count })
                    + "untouched: " + string.Join(", ", unknown.GetRange(0, Math.Min(6, unknown.Count))) + ".");
            }
            if (dH > 0f)
            {
                GrowForestUp(place, lay, root, wall, camp, statue, spawners, dH);
                return;
            }
            SquashForest(place, lay, root, wall, camp, statue, spawners, dH);
        }

        private static Transform Need(Transform root, string path)
        {
            Transform found = root.Find(path);
            if (found == null)
            {
                throw new InvalidOperationException("'" + path + "' not found under '" + root.name + "'");
            }
            return found;
        }

        /// <summary>
        /// Includes inactive spawners but skips those under the statue and those nested inside
        /// another spawner below the segment.
        /// </summary>
        private static List<ForestSpawner> CollectForest(Transform segment, Transform statue, ForestLayout lay, out List<string> unknown)
        {
            List<ForestSpawner> spawners = new List<ForestSpawner>();
            unknown = new List<string>();
            foreach (PropSpawner spawner in segment.GetComponentsInChildren<PropSpawner>(true))
            {
                if (statue != null && spawner.transform.IsChildOf(statue))
                {
                    continue;
                }
                if (InsideSpawner(spawner.transform, segment))
                {
                    continue;
                }
                string key = ForestKey(segment, spawner.transform);
                SpawnerRow row;
                if (lay.Rows.TryGetValue(key, out row))
                {
                    spawners.Add(new ForestSpawner { Spawner = spawner, Row = row });
                }
                else
                {
                    unknown.Add(key);
                    spawners.Add(new ForestSpawner { Spawner = spawner, Row = null });
                }
            }
            return spawners;
        }

        /// <summary>
        /// Looks from the spawner's parent up to, but not including, the segment.
        /// </summary>
        private static bool InsideSpawner(Transform spawner, Transform segment)
        {
            for (Transform node = spawner.parent; node != null && node != segment; node = node.parent)
            {
                if (node.GetComponent<PropSpawner>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the child count read before clearing, which feeds the cleared tally. Clear is
        /// called only when there are children.
        /// </summary>
        private static int ClearBaked(PropSpawner spawner)
        {
            int children = spawner.transform.childCount;
            if (children > 0)
            {
                ((LevelGenStep)spawner).Clear();
            }
            return children;
        }

        private static void GrowForestUp(ChainInstance place, ForestLayout lay, Transform root, Transform wall, Transform camp, Transform statue, List<ForestSpawner> spawners, float dH)
        {
            float cut = lay.Cut;
            StairPlan stairs = StairPlanOf(lay.Kind, place.Percent, SaltOf(place, "stairs"));
            // Everything above the cut moves up by dH and, with stairs, forward by the stair run.
            Vector3 shift = new Vector3(0f, dH, stairs != null ? stairs.Run : 0f);
            MeshCollider wallCollider = wall.GetComponent<MeshCollider>();
            PhysicsMaterial physics = wallCollider != null ? wallCollider.sharedMaterial : null;
            List<MeshFilter> chunks = ChunksOf(wall);
            List<CutPoint> cutPoints = new List<CutPoint>();
            List<Transform> solid = new List<Transform>();
            int clipped = 0;
            int raised = 0;
            int below = 0;
            Material[] materials = null;
            ShadowCastingMode shadows = ShadowCastingMode.On;

            // Chunks wholly at or below the cut stay, chunks wholly at or above it move by shift,
            // and straddling chunks are clipped. The first renderer found supplies materials and
            // shadow mode for the ribbon and for pieces without a renderer.
            foreach (MeshFilter chunk in chunks)
            {
                MeshRenderer renderer = chunk.GetComponent<MeshRenderer>();
                if (materials == null && renderer != null)
                {
                    materials = renderer.sharedMaterials;
                    shadows = renderer.shadowCastingMode;
                }
                float low, high;
                if (!HeightRange(chunk, out low, out high))
                {
                    continue;
                }
                if (high <= cut)
                {
                    below++;
                    solid.Add(chunk.transform);
                }
                else if (low >= cut)
                {
                    chunk.transform.position += shift;
                    raised++;
                    solid.Add(chunk.transform);
                }
                else
                {
                    // The clipped upper part, if any, is moved by shift. The original stays solid
                    // only while its object is still active.
                    ClipResult clip = ClipChunk(chunk, cut, false, null, cutPoints);
                    if (clip == null)
                    {
                        Plugin.Log.LogWarning(string.Format("{0} Grow {1}: chunk '{2}' straddles the cut but was not clipped.", Tag, place.Kind, chunk.name));
                        solid.Add(chunk.transform);
                    }
                    else
                    {
                        clipped++;
                        if (chunk.gameObject.activeSelf)
                        {
                            solid.Add(chunk.transform);
                        }
                        if (clip.Made != null)
                        {
                            clip.Made.transform.position += shift;
                            solid.Add(clip.Made.transform);
                        }
                    }
                }
            }

            Contour contour = ContourOf(cutPoints, cut);
            List<CutPoint> main = contour.Main;
            float length = LengthOf(main);
            int points = main == null ? 0 : main.Count;
            // Compares the cut contour with the layout's expected single line, point count and
            // length within 0.05. A mismatch is only logged, and growth goes on.
            if (contour.Lines.Count != 1 || points != lay.ContourPoints || Mathf.Abs(length - lay.ContourLength) > 0.05f)
            {
                Plugin.Log.LogError(
                    string.Format("{0} Grow {1} slot {2}: cut contour {3} line(s), ", new object[] { Tag, place.Kind, place.Index + 1, contour.Lines.Count })
                    + string.Format("{0} points, {1} u - expected 1/{2}/", points, length.ToString("F1", CultureInfo.InvariantCulture), lay.ContourPoints)
                    + lay.ContourLength.ToString("F1", CultureInfo.InvariantCulture) + ".");
            }

            // The wall's single collider is dropped, and each solid piece gets its own, since the
            // pieces now sit at different heights.
            DropCollider(wall.gameObject);
            foreach (Transform piece in solid)
            {
                MeshFilter filter = piece.GetComponent<MeshFilter>();
                MeshRenderer renderer = piece.GetComponent<MeshRenderer>();
                ColliderFor(piece, filter != null ? filter.sharedMesh : null, renderer != null ? renderer.sharedMaterials : materials, physics);
            }

            RibbonStyle style = new RibbonStyle
            {
                Materials = materials,
                Shadows = shadows,
                Physics = physics,
                Amplitude = 6f,
                Octave = 0.5f,
                Drift = 4f
            };
            uint ribbonPrint;
            int ribbonPieces;
            int ledges = 0;
            if (stairs != null)
            {
                RibbonGrid grid;
                Stairs(contour, stairs, wall, style, SaltOf(place, "ribbon"), out grid, out ribbonPrint, out ribbonPieces);
                StairLedges found = grid != null ? LedgesOf(grid, stairs, root.position) : null;
                KeepLedges(place, found);
                // Counts steps 1 through Steps whose ledge box has positive width; entry 0 is not
                // counted.
                for (int step = 1; found != null && step <= stairs.Steps; step++)
                {
                    ledges += found.Box[step].width > 0f ? 1 : 0;
                }
            }
            else
            {
                Ribbon(contour, dH, wall, style, SaltOf(place, "ribbon"), out ribbonPrint, out ribbonPieces);
            }

            Move(place, camp, shift, true);
            float statueLift = 0f;
            float statueRun = 0f;
            if (statue != null)
            {
                // The statue rises by its share of dH, rounded through Round16. With stairs it
                // also moves forward by the stair face depth at its median height above the cut.
                statueLift = Round16(lay.StatueShare * dH);
                statueRun = stairs != null ? stairs.FaceZ(lay.StatueMedian + statueLift - cut) : 0f;
                Move(place, statue, new Vector3(0f, statueLift, statueRun), true);
            }
            float stretched = StretchForestZone(root, lay, dH, shift.z);

            int tiled = 0;
            int moved = 0;
            int cleared = 0;
            // Body spawners with a split have baked children cleared and are retiled. Top spawners
            // move by the full shift and are remapped. Big spawners are only remapped. Foot
            // spawners are remapped only when the layout asks for it.
            Func<float, float> lift = Lift(cut, dH);
            foreach (ForestSpawner entry in spawners)
            {
                if (!entry.Row.HasValue)
                {
                    continue;
                }
                SpawnerRow row = entry.Row.Value;
                PropSpawner spawner = entry.Spawner;
                switch (row.Role)
                {
                    case ForestRole.Body:
                        WindowSplit split = ForestWindow(row, cut, dH, spawner.nrOfSpawns, stairs);
                        if (split == null)
                        {
                            break;
                        }
                        cleared += ClearBaked(spawner);
                        TileWindow(place, spawner, split, cut, dH, 0.2f, stairs);
                        tiled++;
                        break;
                    case ForestRole.Top:
                        Move(place, spawner.transform, shift, false);
                        Remap(spawner.transform, lift);
                        moved++;
                        break;
                    case ForestRole.Big:
                        Remap(spawner.transform, lift);
                        break;
                    case ForestRole.Foot:
                        if (lay.RemapFoot)
                        {
                            Remap(spawner.transform, lift);
                        }
                        break;
                }
            }

            int tiles = TileCountOf(place);
            // The print gathers the contour, ribbon, piece counts and offsets, and LogPrint writes
            // it with a readable summary.
            uint print = Print(new object[]
            {
                PrintOf(contour), ribbonPrint, ribbonPieces, clipped, raised, below, tiles,
                tiled, moved, statueLift, stretched, shift.z, statueRun, ledges
            });
            string stairText = stairs != null
                ? string.Format("dZ {0} stairs {1} steps depth {2} pitch {3} ", new object[] { ShoreNum(stairs.Run), stairs.Steps, ShoreNum(stairs.Depth), ShoreNum(stairs.Pitch) })
                  + string.Format("ledges {0} ", ledges)
                : "";
            LogPrint(place,
                "cut " + cut.ToString("F0", CultureInfo.InvariantCulture)
                + " dH " + dH.ToString("F0", CultureInfo.InvariantCulture) + " "
                + stairText
                + string.Format("contour {0}/{1} ribbon {2} pieces ", points, length.ToString("F1", CultureInfo.InvariantCulture), ribbonPieces)
                + string.Format("{0}/{1} tiles {2} spawners {3}+{4} cleared {5}", new object[] { clipped, raised, tiles, tiled, moved, cleared }),
                print);
        }
    }
}
