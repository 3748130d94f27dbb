/*
 * Dresses a rest spot inside its decor holder and reports each step as a one-line status string.
 * It hides static props that block the spot and small props standing on them, lays a leafy roof on
 * log posts with rafters and colliders, stands an additive light beam, and puts the holder's own
 * parts on the Map layer with shadows on. Positions are worked in decor-holder space, with the
 * pause area measured around the holder origin. The beam material and beam mesh are built once and
 * shared through cached fields. A self test runs the tongue, layout, beam-mesh and seat-ground
 * helpers on built cases and returns ok/FAIL lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;
using Zorro.Core;
using Zorro.Core.CLI;
using System.Globalization;
using Photon.Realtime;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Random = UnityEngine.Random;
using Steamworks;
using Photon.Pun.UtilityScripts;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // Own parts without a layer or collider go onto the Map layer, and every own part casts and
        // receives shadows.
        private static string RestJoinLight(RestDecorPlan plan)
        {
            // Counts for the status line; a renderer that needed both shadow settings changed is
            // still counted once in cast.
            int laid = 0;
            int cast = 0;
            // Passing true includes inactive children, so parts hidden at this moment are also set
            // up.
            MeshRenderer[] renderers = plan.Holder.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer r in renderers)
            {
                // The beam is tagged DoNotBake, so it is skipped here: it stays off the Map layer
                // and keeps its shadows off. Parts not under a RestHolderName-prefixed transform
                // are also left alone.
                if (r.CompareTag("DoNotBake") || !RestOwnPart(r.transform, plan.Holder)) continue;
                // Layer 0 is Unity's Default layer. Only a collider on the renderer's own
                // GameObject counts, so a part with its collider on a child is still moved.
                if (r.gameObject.layer == 0 && r.GetComponent<Collider>() == null)
                {
                    r.gameObject.layer = FinalAscentGapFill.MapLayer;
                    laid++;
                }
                if (r.shadowCastingMode != ShadowCastingMode.On || !r.receiveShadows)
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                    r.receiveShadows = true;
                    cast++;
                }
            }
            return string.Format(CultureInfo.InvariantCulture,
                "light: {0} own part(s) onto the Map layer, {1} set to cast shadows", laid, cast);
        }
        /// <summary>
        /// Walks from the part up through its parents, stopping before the holder, and says yes
        /// when any transform on that path, the part included, has a name beginning with
        /// RestHolderName. The holder's own name is never tested. A part outside the holder walks
        /// to the scene root.
        /// </summary>
        private static bool RestOwnPart(Transform part, Transform holder)
        {
            for (Transform t = part; t != null && t != holder; t = t.parent)
                if (t.name.StartsWith(RestHolderName, StringComparison.Ordinal)) return true;
            return false;
        }
        // Two tiles carry springs: the capybara pool and the oasis.
        private static bool RestSpringTile(PropSpawner tile)
        {
            // Both prefixes are matched ordinally against the name returned by
            // FinalAscentNames.Plain, not the raw object name.
            string name = FinalAscentNames.Plain(tile.name);
            return name.StartsWith("Capybara", StringComparison.Ordinal) || name.StartsWith(RestOasisName, StringComparison.Ordinal);
        }

        // The top, in decor-holder space above the roof centre, of what the cap will cover: the spring tiles' rendered meshes.
        private static float RestSpringTop(RestDecorPlan plan)
        {
            // Starting at zero means the result is never negative, and a plan with no spring tile
            // or no rendered spring mesh gives 0.
            float top = 0f;
            // Each mesh's local-to-world matrix is multiplied by this, so its bounds land in
            // holder space, the same space as plan.Roof.
            Matrix4x4 toHolder = plan.Holder.worldToLocalMatrix;
            foreach (PropSpawner tile in plan.Holder.GetComponentsInChildren<PropSpawner>(true))
            {
                if (!RestSpringTile(tile)) continue;
                // Passing false reads only active meshes, so hidden parts of a spring tile do not
                // raise the cap.
                foreach (MeshFilter mf in tile.GetComponentsInChildren<MeshFilter>(false))
                {
                    // A mesh needs both a shared mesh and a renderer on the same object to count
                    // as drawn.
                    if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                    Bounds b = RestWorldBounds(toHolder * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds);
                    // The height is taken relative to the roof centre's y, not the holder origin.
                    top = Mathf.Max(top, b.max.y - plan.Roof.y);
                }
            }
            return top;
        }
        internal static float RestRoofLift(float top)
        {
            // Works out to top minus 1.6, held between 0 and 4. A spring 3 m high lifts the roof
            // 1.4 m, one 1 m high or lower lifts it 0, and one 7 m high gives 5.4, clamped to 4.
            return Mathf.Clamp(top + 4.5f - 6.1f, 0f, 4f);
        }
        // Lays the canopy's leaf clumps, log posts with colliders, rafters between neighbouring post tops,
        // and over a spring a roof collider.
        private static string RestLayRoof(RestDecorPlan plan)
        {
            // Nothing is built without a positive roof radius and at least one post.
            if (plan.RoofRadius <= 0f || plan.Posts.Count == 0) return "no roof";
            // Removes a roof left from an earlier run, so calling this again replaces the roof
            // instead of stacking a second one.
            Transform stale = plan.Holder.Find("TFA_RestRoof");
            if (stale != null) UnityEngine.Object.DestroyImmediate(stale.gameObject);
            GameObject roof = new GameObject("TFA_RestRoof");
            // With worldPositionStays false, every child position set below is read in holder
            // space.
            roof.transform.SetParent(plan.Holder, false);
            float springTop = plan.Spring ? RestSpringTop(plan) : 0f;
            // HalfX comes from RoofRadius and HalfZ from RoofOut, so the canopy can be longer on
            // one axis. The lift raises it to clear a spring.
            RestCanopy meas = new RestCanopy
            {
                Centre = plan.Roof, HalfX = plan.RoofRadius, HalfZ = plan.RoofOut, Seed = plan.Seed,
                Lift = RestRoofLift(springTop),
            };
            // When no leaf source is found, no clumps are laid and the status ends in NO LEAVES;
            // posts, colliders and rafters are still built.
            GameObject leaf = RestLeafSource();
            List<RestClump> clumps = RestCanopySpots(meas);
            int lumped = 0;
            if (leaf != null) foreach (RestClump c in clumps) if (RestClumpLay(roof.transform, leaf, c)) lumped++;
            string leafNote = RestTintCanopy(roof.transform, plan.Place.Kind);
            // If no log look is found, no post or rafter meshes are made, but the post colliders
            // below are still added.
            bool log = RestLogLook(plan.Place, out Mesh logMesh, out Material[] logMats);
            List<Vector3> tops = new List<Vector3>();
            for (int i = 0; i < plan.Posts.Count; i++)
            {
                Vector3 post = plan.Posts[i];
                // The underside of the canopy above this post, plus 0.45 m, becomes the post's
                // top.
                float under = RestCanopyUnder(meas, RestCanopyShare(meas, post.x, post.z)) + 0.45f;
                // The post runs from 0.3 m below its foot up to the underside. For a foot at y 0
                // and an underside of 5, the height is 5.3, the centre sits at 0.5 × 5.3 − 0.3 =
                // 2.35, and the log spans −0.3 to 5.0.
                float height = under - post.y + 0.3f;
                Vector3 centre = post + Vector3.up * (0.5f * height - 0.3f);
                // The post tops are kept in post order, since the rafters join each post to the
                // next one in this list.
                tops.Add(new Vector3(post.x, under, post.z));
                if (log)
                {
                    RestLog(roof.transform, "TFA_RestPost", logMesh, logMats, centre, Vector3.up, height, 0.6f);
                }
                // Every post gets a collider on the Map layer, whether or not a log mesh was laid.
                GameObject col = new GameObject("TFA_RestPostCollider") { layer = FinalAscentGapFill.MapLayer };
                col.transform.SetParent(roof.transform, false);
                col.transform.localPosition = centre;
                CapsuleCollider cc = col.AddComponent<CapsuleCollider>();
                // Direction 1 is the Y axis. The capsule takes the same centre and height as the
                // log, so players collide with the post as drawn.
                cc.direction = 1; cc.radius = 0.3f; cc.height = height;
            }
            int rafters = 0;
            // The loop runs only when a log look was found. The index wraps from the last top back
            // to the first, so four posts give at most four rafters in a closed ring.
            for (int i = 0; log && i < tops.Count; i++)
            {
                Vector3 p1 = tops[i], p2 = tops[(i + 1) % tops.Count];
                Vector3 mid = (p1 + p2) * 0.5f;
                // Each rafter sits 0.65 m below the lower of its two post tops or the canopy
                // underside at its midpoint, whichever is lower, so it stays under the leaves.
                float lift = Mathf.Min(Mathf.Min(p1.y, p2.y), RestCanopyUnder(meas, RestCanopyShare(meas, mid.x, mid.z)))
                    - 0.45f - 0.2f;
                // The run is horizontal only, so each rafter lies level even when its two posts
                // differ in height.
                Vector3 run = new Vector3(p2.x - p1.x, 0f, p2.z - p1.z);
                // Runs of 0.5 m or less are skipped. A lone post paired with itself gives a run of
                // 0.
                if (run.magnitude <= 0.5f) continue;
                // The length adds 0.5 m to the run. Since the rafter is centred on the midpoint,
                // it overhangs each post by 0.25 m.
                if (RestLog(roof.transform, "TFA_RestRafter", logMesh, logMats,
                    new Vector3(mid.x, lift, mid.z), run, run.magnitude + 0.5f, 0.4f)) rafters++;
            }
            if (plan.Spring)
            {
                GameObject col = new GameObject("TFA_RestRoofCollider") { layer = FinalAscentGapFill.MapLayer };
                col.transform.SetParent(roof.transform, false);
                // The box sits 0.6 m above the canopy underside at the roof centre, where the
                // share is 0.
                col.transform.localPosition = new Vector3(meas.Centre.x, RestCanopyUnder(meas, 0f) + 0.6f, meas.Centre.z);
                // The box covers 1.4 times each half-extent, which is 70% of the canopy's span. A
                // canopy with HalfX 5 gets a box 7 m wide on a 10 m roof.
                col.AddComponent<BoxCollider>().size = new Vector3(
                    1.4f * meas.HalfX, 0.3f, 1.4f * meas.HalfZ);
            }
            // The underside range runs from share 1 to share 0, measured from the roof centre's
            // height.
            return string.Format(CultureInfo.InvariantCulture,
                "roof {0:0} x {1:0} underside {2:0.0}-{3:0.0}{4} on {5} posts with {6} rafters ({7})",
                2 * meas.HalfX, 2 * meas.HalfZ, RestCanopyUnder(meas, 1f) - meas.Centre.y, RestCanopyUnder(meas, 0f) - meas.Centre.y,
                plan.Spring ? string.Format(CultureInfo.InvariantCulture, " over a spring {0:0.0} high", springTop) : "",
                plan.Posts.Count, rafters, leaf != null
                    ? string.Format(CultureInfo.InvariantCulture, "{0}/{1} leaf clumps, {2}", lumped, clumps.Count, leafNote)
                    : "NO LEAVES");
        }
        // The beam's mesh: six ribbons of three-vertex rings (side, core, side) up the beam rings, three
        // narrow bright ones and three wide faint ones; only the core column carries alpha, fading with height.
        internal static GrowMesh RestLightMesh()
        {
            List<Vector3> verts = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> indices = new List<int>();
            int nRings = RestBeamRings.Length;
            // Ribbons 0 to 2 are the narrow bright core ones and 3 to 5 the wide faint ones.
            // Ribbon o and ribbon o+3 share a direction, from RestDir(4 × (o % 3)).
            for (int o = 0; o < 6; o++)
            {
                bool core = o < 3;
                Vector2 dir = RestDir(4 * (o % 3));
                // This is the half-width vector: RestBeamCore wide for core ribbons and 7 m wide
                // for the others.
                Vector3 tdir = new Vector3(dir.x, 0f, dir.y) * (0.5f * (core ? RestBeamCore : 7f));
                float over = core ? 0.85f : 0.25f;
                // start is the index of this ribbon's first vertex, which the triangle indices
                // below build on.
                int start = verts.Count;
                for (int ri = 0; ri < nRings; ri++)
                {
                    float y = RestBeamRings[ri];
                    // t falls from 1 at the base to 0 at RestBeamHeight.
                    float t = 1f - y / RestBeamHeight;
                    // Alpha falls with the square of t, and the bottom ring is cut to 35%. A core
                    // ribbon at half height gets 0.85 × 0.5 × 0.5 = 0.2125.
                    float ring = over * t * t * (ri == 0 ? 0.35f : 1f);
                    for (int wi = -1; wi <= 1; wi++)
                    {
                        verts.Add(tdir * wi + Vector3.up * y);
                        // Only the middle vertex of each ring (wi == 0) is lit, so each ribbon
                        // fades to nothing at both edges.
                        Color c = RestBeamTint; c.a = wi == 0 ? ring : 0f;
                        // u runs 0, 0.5, 1 across the ring and v is the height fraction.
                        colors.Add(c); uvs.Add(new Vector2(0.5f + 0.5f * wi, y / RestBeamHeight));
                    }
                }
                // Each pair of neighbouring rings is joined by two quads, s = 0 for the left half
                // and s = 1 for the right, and each quad makes two triangles.
                for (int ri = 0; ri + 1 < nRings; ri++)
                    for (int s = 0; s < 2; s++)
                    {
                        // Vertex a is column s on ring ri and b is the same column on the next
                        // ring, three vertices on.
                        int a = start + ri * 3 + s, b = a + 3;
                        indices.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
                    }
            }
            // All six ribbons share one submesh, so the beam is drawn with a single material.
            GrowMesh m = new GrowMesh { V = verts.ToArray(), C = colors.ToArray(), U = uvs.ToArray() };
            m.Sub.Add(indices.ToArray());
            return m;
        }
        private static Material RestBeamMaterial()
        {
            // The search runs only once. A failed search also stays cached as null, so the warning
            // is logged once and later beams are skipped.
            if (_beamSought) return _beamMaterial;
            _beamSought = true;
            // The shaders are tried in this order and the first one Shader.Find returns is used.
            string[] tries = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default", "UI/Default" };
            foreach (string name in tries)
            {
                Shader sh = Shader.Find(name);
                if (sh == null) continue;
                _beamMaterial = new Material(sh) { name = "TFA_RestBeam" };
                // Only shaders with a _TintColor property get the mid-grey, half-alpha tint.
                if (_beamMaterial.HasProperty("_TintColor")) _beamMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                Plugin.Log.LogInfo("[FinalAscent] Rest: light beam drawn with '" + name + "'.");
                return _beamMaterial;
            }
            Plugin.Log.LogWarning("[FinalAscent] Rest: no unlit shader for the light beam - rests stand without it.");
            return null;
        }
        private static string RestLayBeam(RestDecorPlan plan)
        {
            if (!plan.Beamed) return "no beam in the shaft";
            Material mat = RestBeamMaterial();
            if (mat == null) return "NO BEAM";
            // The beam mesh is built on first use and then shared by every beam laid after it.
            if (_beamMesh == null)
            {
                int[] them;
                _beamMesh = ToMesh(RestLightMesh(), "TFA_RestBeam", out them);
                _beamMesh.RecalculateBounds();
            }
            // The DoNotBake tag keeps RestJoinLight from moving the beam onto the Map layer or
            // turning its shadows on.
            GameObject g = new GameObject("TFA_RestBeam") { tag = "DoNotBake" };
            g.transform.SetParent(plan.Holder, false);
            g.transform.localPosition = plan.Beam;
            // The rotation is set in world space, so the beam stands straight up even when the
            // holder is turned.
            g.transform.rotation = Quaternion.identity;
            g.AddComponent<MeshFilter>().sharedMesh = _beamMesh;
            Renderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return string.Format(CultureInfo.InvariantCulture, "yellow beam {0:0} high", RestBeamHeight);
        }
        // What the spot must clear, from the part's bounds in decor-holder space: anything meeting the top,
        // or a part no larger than 40 m reaching into the pause area.
        internal static bool RestBlocks(Bounds whole, bool onTop, float radius, float above, bool floor)
        {
            // On a floor only parts on the top that lie wholly inside the pause area block.
            if (floor) return onTop && RestWithinArea(whole, radius);
            // Away from a floor, any part touching the top blocks. Otherwise a part blocks only
            // when it reaches the pause area and no side of its box is longer than 40 m.
            return onTop || (RestInArea(whole, radius, above)
                && Mathf.Max(whole.size.x, Mathf.Max(whole.size.y, whole.size.z)) <= 40f);
        }
        // The decor-holder-space bounds of a prop's meshes, and whether any of them meets the top.
        internal static bool RestPropBounds(Transform prop, Matrix4x4 toHolder, Bounds top,
            out Bounds whole, out bool onTop, List<Bounds> each = null)
        {
            // If the prop has no mesh, whole stays default, onTop stays false and the method
            // returns false.
            whole = default; onTop = false; bool any = false;
            // Passing true includes inactive children, so parts hidden at this moment still add to
            // the bounds.
            foreach (MeshFilter mf in prop.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b = RestWorldBounds(toHolder * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds);
                each?.Add(b);
                // onTop turns true as soon as any one mesh box touches the top box, even when the
                // combined box is much larger.
                onTop |= b.Intersects(top);
                if (!any) { whole = b; any = true; } else whole.Encapsulate(b);
            }
            return any;
        }
        // Whether a spawner's pose intrudes on the spot (or, gently, its approach), in decor-holder space.
        internal static bool RestIntrudes(Transform prop, Matrix4x4 toHolder, Bounds top, float radius, float above, bool floor, out bool onTop)
        {
            // A prop without meshes never intrudes. Its onTop is false in that case.
            return RestPropBounds(prop, toHolder, top, out Bounds whole, out onTop) && RestBlocks(whole, onTop, radius, above, floor);
        }
        // Hides the static props near the spot that block it, then, over up to two passes, the small
        // static props standing on anything hidden.
        private static string RestClear(RestDecorPlan plan)
        {
            // Nothing is hidden when the plan has no box to clear.
            if (!plan.Clear.HasValue) return "view not cleared";
            Bounds top = plan.Clear.Value;
            Matrix4x4 toHolder = plan.Holder.worldToLocalMatrix;
            // Only props whose pivot lies within reach of the top's centre are looked at. With
            // extents of length 10 and a radius of 15, reach is 75 m.
            float reach = Mathf.Max(top.extents.magnitude, plan.Radius) + 60f;
            List<Transform> props = new List<Transform>();
            List<Bounds> wholes = new List<Bounds>();
            // These five lists are kept in step: index i in each one describes the same prop.
            List<List<Bounds>> parts = new List<List<Bounds>>();
            List<bool> still = new List<bool>();
            List<bool> gone = new List<bool>();
            int offTop = 0, inArea = 0, standing = 0;
            Bounds[] walk = TongueWalkParts(plan.Place);
            foreach (Transform spawner in RestSpawners(new[] { plan.Place.Root.transform }))
            {
                // Spawners inside the decor holder are the rest's own decor and are never cleared.
                if (spawner.IsChildOf(plan.Holder)) continue;
                bool floor = FinalAscentNames.Plain(spawner.name).StartsWith("Foundation", StringComparison.Ordinal);
                // Only the spawner's direct children are treated as props.
                foreach (Transform prop in spawner)
                {
                    // Props that are already inactive are passed over, so they are neither counted
                    // nor touched.
                    if (!prop.gameObject.activeSelf) continue;
                    if ((toHolder.MultiplyPoint3x4(prop.position) - top.center).sqrMagnitude > reach * reach) continue;
                    List<Bounds> each = new List<Bounds>();
                    if (!RestPropBounds(prop, toHolder, top, out Bounds whole, out bool onTop, each)) continue;
                    // Props with a PhotonView or an Item anywhere under them are never hidden,
                    // neither here nor in the passes below.
                    bool fixedProp = prop.GetComponentInChildren<PhotonView>(true) == null && prop.GetComponentInChildren<Item>(true) == null;
                    // When walk parts exist, the prop is hidden only by RestMeetsParts against
                    // them. The area rules in RestBlocks are used only when walk is null.
                    bool hide = fixedProp && (walk != null ? RestMeetsParts(prop, toHolder, walk) : RestBlocks(whole, onTop, plan.Radius, plan.Above, floor));
                    // With walk parts, every hidden prop is counted as cleared off the top.
                    onTop |= walk != null && hide;
                    props.Add(prop);
                    wholes.Add(whole);
                    parts.Add(each);
                    still.Add(fixedProp);
                    gone.Add(hide);
                    if (hide)
                    {
                        prop.gameObject.SetActive(false);
                        if (onTop) offTop++; else inArea++;
                    }
                }
            }
            // Up to two passes. The second catches props standing on a prop that was hidden later
            // in the first pass. Once a pass hides nothing, the loop stops early.
            for (int pass = 0; pass < 2; pass++)
            {
                int found = 0;
                for (int i = 0; i < props.Count; i++)
                {
                    if (gone[i] || !still[i]) continue;
                    Bounds b = wholes[i];
                    // Only props no larger than 12 m on any side can be hidden for standing on
                    // something.
                    if (Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) > 12f) continue;
                    // The foot is the centre of the bottom face of the prop's combined box.
                    Vector3 foot = new Vector3(b.center.x, b.min.y, b.center.z);
                    for (int k = 0; k < props.Count && !gone[i]; k++)
                    {
                        if (!gone[k] || k == i) continue;
                        // The test uses each hidden prop's separate mesh boxes, not its combined
                        // box, so a prop beside a hidden one is not hidden just for being near it.
                        foreach (Bounds under in parts[k])
                        {
                            if (RestStandsOn(foot, under))
                            {
                                gone[i] = true;
                                props[i].gameObject.SetActive(false);
                                found++;
                                break;
                            }
                        }
                    }
                }
                standing += found;
                if (found == 0) break;
            }
            return string.Format("{0} prop(s) cleared off the top, {1} more in the pause area, {2} standing on them", offTop, inArea, standing);
        }
        // True when the foot lies over the box's inner footprint, no lower than 60% up its height and at
        // most 0.3 m above its top.
        internal static bool RestStandsOn(Vector3 foot, Bounds under)
        {
            Vector3 min = under.min, max = under.max;
            // The footprint is shrunk on every side by TrunkKeep times the half-size, so a foot
            // near an edge does not count.
            Vector3 trim = under.extents * TrunkKeep;
            // For a box spanning y 0 to 10, a foot counts between 6 and 10.3 m, as long as it is
            // also inside the trimmed footprint.
            return foot.x >= min.x + trim.x && foot.x <= max.x - trim.x
                && foot.z >= min.z + trim.z && foot.z <= max.z - trim.z
                && foot.y >= min.y + under.size.y * 0.6f && foot.y <= max.y + 0.3f;
        }

        internal static bool RestInArea(Bounds b, float radius, float above)
        {
            // The box must reach above −0.5 m and must start no higher than above.
            if (b.max.y < -0.5f || b.min.y > above) return false;
            // Nearest horizontal point of the box's footprint to the centre: a part off to the side stays out.
            float nx = Mathf.Clamp(0f, b.min.x, b.max.x), nz = Mathf.Clamp(0f, b.min.z, b.max.z);
            // The area is a disc around the holder origin. A box spanning x 3 to 5 and z −1 to 1
            // has its nearest point at (3, 0), 3 m out.
            return nx * nx + nz * nz <= radius * radius;
        }
        // True when the whole box lies inside the disc.
        internal static bool RestWithinArea(Bounds b, float radius)
        {
            // The box's farthest corner from the origin on the horizontal plane is tested. For x
            // −2 to 3 and z −1 to 4 that corner is (3, 4), at 5 m.
            float x = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x));
            float z = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z));
            return x * x + z * z <= radius * radius;
        }

        internal static List<string> RestDecorSelfTest()
        {
            List<string> lines = new List<string>();
            // A flat ledge at height ex, face up, running depth metres back along -z.
            Vector3[] Ledge(float ex, float depth) => TongueQuad(
                new Vector3(-200f, ex, 0f), new Vector3(200f, ex, 0f), new Vector3(200f, ex, -depth), new Vector3(-200f, ex, -depth),
                Vector3.up);
            // Each check adds one line starting with ok or FAIL, followed by the details when a
            // detail string is given.
            void Check(string what, bool ok, string got) => lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : ""));
            CultureInfo inv = CultureInfo.InvariantCulture;
            RestSite flat = TongueLayout(false);
            // A wall at z 0 facing −z, rising from 800 to 1200 m, forms the cliff the tongue is
            // fitted against.
            Vector3[] plane = TongueQuad(new Vector3(-200f, 800f, 0f), new Vector3(200f, 800f, 0f), new Vector3(200f, 1200f, 0f), new Vector3(-200f, 1200f, 0f), Vector3.back);
            Vector3 tongue = new Vector3(0f, TongueLoose, 0f);
            bool bestOk = TongueFit(TongueSoup(new[] { plane }), tongue, Vector3.back, 1400f, flat, 7u,
                out RestTongue tBest, out string whyB, float.NaN, 2, 50f, 8f);
            bool ladderOk = TongueFit(TongueSoup(new[] { plane, Ledge(980f, 41f) }), tongue, Vector3.back, 1400f, flat, 7u,
                out RestTongue tLadder, out string whyL, float.NaN, 2, 50f, 8f); // 20 m below, 41 m deep
            bool wallOk = TongueFit(TongueSoup(new[] { plane, Ledge(940f, 41f) }), tongue, Vector3.back, 1400f, flat, 7u,
                out RestTongue tWall, out string whyW, float.NaN, 2, 50f, 8f); // 60 m below
            // A ledge 10 m below reaching 96 m back is refused.
            bool farOk = TongueFit(TongueSoup(new[] { plane, Ledge(990f, 96f) }), tongue, Vector3.back, 1400f, flat, 7u,
                out _, out string whyF, float.NaN, 2, 50f, 8f);
            // The plane and the 60 m-below cases must reach exactly 50. The ladder case must land
            // within HullTeeReach of KilnRimInner. The far case must fail. The detail shows the
            // first failure reason among the three fits.
            Check(string.Format(inv,
                "tongue reach adapts: plane {0:0}, ledge 20 below to 40 out {1:0}, ledge 60 below {2:0}, ledge 10 below to 95 out refused ({3})",
                bestOk ? tBest.Reach : 0f, ladderOk ? tLadder.Reach : 0f, wallOk ? tWall.Reach : 0f, whyF),
                bestOk && ladderOk && wallOk && !farOk && tBest.Reach == 50f
                && Mathf.Abs(tLadder.Reach - KilnRimInner) < HullTeeReach && tWall.Reach == 50f, whyB ?? whyL ?? whyW);
            // whyC is filled by the two spot checks but is not shown; when the ladder fit itself
            // fails, whyL is shown.
            bool coverId = ladderOk && TongueSpotsFit(tLadder, TongueLayout(true), out string whyC)
                && TongueSpotsFit(tLadder, TongueLayout(false), out whyC);
            Check("long tongue: every spot of both layouts on its flat top", coverId, ladderOk ? null : whyL);
            // The same soup is fitted twice, once at the tongue and once 24 m higher, and each
            // result is scored with its own offset.
            RestSoup withKiln = TongueSoup(new[] { plane, Ledge(980f, 41f) });
            bool shieldPick = TongueFit(withKiln, tongue, Vector3.back, 1400f, flat, 7u, out RestTongue tNoReq, out _, float.NaN, 2, 50f, 8f);
            bool reqPick = TongueFit(withKiln, tongue + Vector3.up * 24f, Vector3.back, 1400f, flat, 7u, out RestTongue tReq, out _, float.NaN, 2, 50f, 8f);
            // A failed fit scores float.MaxValue, which makes the comparison below fail.
            float scoreNoReq = shieldPick ? TongueScore(tNoReq, 0f, 0f) : float.MaxValue;
            float scoreReq = reqPick ? TongueScore(tReq, 0f, 24f) : float.MaxValue;
            Check(string.Format(inv, "tongue score prefers the candidate above the ledge ({0:0.0} at the middle, {1:0.0} 24 higher)", scoreNoReq, scoreReq), shieldPick && reqPick && scoreReq < scoreNoReq, null);
            foreach (ChainKind kind in new[] { ChainKind.Shore, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Nadir })
            {
                RestSite site = RestLayout(kind);
                List<RestFoot> feet = RestFootprints(site);
                string clash = null;
                // Two footprints clash when their centres are closer than the sum of their
                // half-sizes. Each footprint must also keep a square margin of 4.5 m plus its
                // half-size from the spring.
                for (int i = 0; i < feet.Count && clash == null; i++)
                {
                    for (int j = i + 1; j < feet.Count && clash == null; j++)
                        if ((feet[i].At - feet[j].At).magnitude < feet[i].Half + feet[j].Half) clash = feet[i].Name + " and " + feet[j].Name;
                    if (site.Onsen.HasValue && clash == null)
                    {
                        Vector2 gap = feet[i].At - site.Onsen.Value;
                        if (Mathf.Abs(gap.x) < 4.5f + feet[i].Half && Mathf.Abs(gap.y) < 4.5f + feet[i].Half) clash = feet[i].Name + " and the spring";
                    }
                }
                float lox = Mathf.Min(site.FlagA.x, site.FlagB.x), hix = Mathf.Max(site.FlagA.x, site.FlagB.x);
                // The camp must lie strictly between the two flags on x, and the grill must stand
                // exactly on the camp.
                bool camp = site.Camp.x > lox && site.Camp.x < hix && site.Grill == site.Camp;
                // The roof needs positive radii and exactly four posts, centred on the spring when
                // the site has one and on the statue otherwise.
                bool crownOk = site.RoofRadius > 0f && site.RoofOut > 0f && site.Posts().Count == 4 && site.Roof == (site.Onsen ?? site.Statue);
                List<Vector3> rear = new List<Vector3>();
                // Every footprint except the camp is passed to RestSeatTurn as (x, y, half-size),
                // plus the spring with RestSpringReach. At least two seats must stay clear.
                foreach (RestFoot f in feet) if (f.Name != "camp") rear.Add(new Vector3(f.At.x, f.At.y, f.Half));
                if (site.Onsen.HasValue) rear.Add(new Vector3(site.Onsen.Value.x, site.Onsen.Value.y, RestSpringReach));
                RestSeatTurn(site.Camp, rear, 0, out int backSeats);
                // Both bags must sit at RestRing from the statue, to within 0.001 m.
                bool packed = Mathf.Abs((site.Bag1 - site.Statue).magnitude - RestRing) < 0.001f
                           && Mathf.Abs((site.Bag2 - site.Statue).magnitude - RestRing) < 0.001f;
                // The gap between the bags, less 2 m, is capped at 0.60000014 and must be at least
                // 0.5.
                float slack = Mathf.Min(0.60000014f, (site.Bag1 - site.Bag2).magnitude - 2f);
                Check(string.Format(inv, "rest {0} layout: spots apart, luggage r {1:0.0} around the statue (least gap {2:0.0}), grill camp between the flags with {3} clear seat(s), roof {4:0} x {5:0} over the {6}",
                    kind, RestRing, slack, backSeats, 2 * site.RoofRadius, 2 * site.RoofOut, site.Onsen.HasValue ? "spring" : "statue"),
                    clash == null && camp && crownOk && backSeats >= 2 && packed && slack >= 0.5f, clash);
            }
            GrowMesh beam = RestLightMesh();
            bool coldOk = true, ceilOk = true;
            float peakY = 0f, hottest = 0f;
            for (int i = 0; i < beam.V.Length; i++)
            {
                peakY = Mathf.Max(peakY, beam.V[i].y); hottest = Mathf.Max(hottest, beam.C[i].a);
                // This test depends on RestLightMesh adding each ring's vertices in the order
                // side, core, side.
                bool edge = i % 3 != 1; // 3-vertex rings: side, core, side
                coldOk &= !edge || beam.C[i].a == 0f;
                // Any vertex at 89.99 m or higher must have alpha 0, so the beam's top ring is
                // fully faded.
                ceilOk &= beam.V[i].y < 89.99f || beam.C[i].a == 0f;
            }
            Check(string.Format(inv,
                "rest beam: {0} vertices, {1} triangles, {2:0} high (half the old 180), alpha 0 at the edges and the top, core {3:0.00}",
                beam.V.Length, beam.Triangles, peakY, hottest),
                beam.V.Length == 6 * 3 * RestBeamRings.Length && beam.Triangles == RestLinkSamples * (RestBeamRings.Length - 1)
                && coldOk && ceilOk && Mathf.Abs(peakY - RestBeamHeight) < HullTeeReach && hottest > 0.5f, null);
            // The slope ground rises by TrunkKeep per metre along x. The cross bar has ground at
            // 0.2 only where x ≤ 0 and none past that, marked by NaN.
            Func<float, float, float> slope = (x, z) => TrunkKeep * x;
            Func<float, float, float> crossBar = (x, z) => x > 0f ? float.NaN : 0.2f;
            float along = RestSeatGround(slope, new Vector3(2f, 0f, 0f), Vector3.right, 9f);
            float across = RestSeatGround(slope, new Vector3(2f, 0f, 0f), Vector3.forward, 9f);
            // RestSeatGround must give 0.11 along the slope and 0.2 across it. It must give the
            // plan height of 9 when there is no ground function or when the whole log is past the
            // bar, and 0.2 when the log starts on the bar.
            Check("rest seats: on the lowest ground under the log, the plan height without a ground or off it",
                Mathf.Abs(along - 0.11f) < 0.00001f && Mathf.Abs(across - 0.2f) < 0.00001f
                && RestSeatGround(null, Vector3.zero, Vector3.right, 9f) == 9f
                && Mathf.Abs(RestSeatGround(crossBar, Vector3.zero, Vector3.right, 9f) - 0.2f) < 0.00001f
                && RestSeatGround(crossBar, new Vector3(5f, 0f, 0f), Vector3.right, 9f) == 9f,
                string.Format(inv, "slope {0:0.000} across {1:0.000}", along, across));
            return lines;
        }
    }
}
