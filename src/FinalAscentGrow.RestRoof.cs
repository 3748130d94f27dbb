using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Log each colour, vector and texture property of a leaf material,
        /// once per material, so a canopy that is the wrong colour can be
        /// re-aimed from the log.
        /// </summary>
        private static void RestLogLeafLook(Material look)
        {
            // The set is keyed by name, so materials that share a name are logged only once.
            if (look == null || look.shader == null || !RestLeafLogged.Add(look.name))
            {
                return;
            }
            var sb = new System.Text.StringBuilder();
            var shader = look.shader;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                if (type == ShaderPropertyType.Color || type == ShaderPropertyType.Vector)
                {
                    // Colour properties read as vectors give r, g, b, a as x, y, z, w.
                    Vector4 v = look.GetVector(name);
                    sb.Append(string.Format(CultureInfo.InvariantCulture, " {0}=({1:0.###},{2:0.###},{3:0.###},{4:0.###})",
                        name, v.x, v.y, v.z, v.w));
                }
                else if (type == ShaderPropertyType.Texture)
                {
                    Texture t = look.GetTexture(name);
                    sb.Append(" " + name + "=" + (t != null ? t.name : "-"));
                }
            }
            Plugin.Log.LogInfo($"{Tag} Rest canopy leaf material '{look.name}' ({shader.name}):{sb}");
        }

        /// <summary>True if <paramref name="part"/> is under one of the leaf clumps.</summary>
        private static bool RestUnderLeaves(Transform part, Transform roof)
        {
            // The walk stops at the roof without testing it. A part outside the roof is walked up
            // to the scene root.
            for (Transform t = part; t != null && t != roof; t = t.parent)
            {
                if (t.name.StartsWith("TFA_RestLeaves", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>"#RRGGBB" of a colour whose RGB matters and whose alpha does not (the log).</summary>
        private static string RestRgb(Color c)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Our parts join the map's lighting: colliderless parts on the default
        /// layer go onto the Map layer, and all of them cast and receive shadows.
        /// </summary>
        private static string RestJoinLight(RestDecorPlan plan)
        {
            int layered = 0;
            int shadowed = 0;
            foreach (MeshRenderer r in plan.Holder.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only our own parts change, and never the holder itself.
                if (r.CompareTag("DoNotBake") || !RestOwnPart(r.transform, plan.Holder))
                {
                    continue;
                }
                // Parts that have a collider keep their layer.
                if (r.gameObject.layer == 0 && r.GetComponent<Collider>() == null)
                {
                    r.gameObject.layer = FinalAscentGapFill.MapLayer;
                    layered++;
                }
                if (r.shadowCastingMode != ShadowCastingMode.On || !r.receiveShadows)
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                    r.receiveShadows = true;
                    shadowed++;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "light: {0} own part(s) onto the Map layer, {1} set to cast shadows",
                layered, shadowed);
        }

        /// <summary>True if <paramref name="part"/> is inside our plotters.</summary>
        private static bool RestOwnPart(Transform part, Transform holder)
        {
            for (Transform t = part; t != null && t != holder; t = t.parent)
            {
                if (t.name.StartsWith(FinalAscentGrow.RestHolderName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A spring tile, by what the shaft calls it.</summary>
        private static bool RestSpringTile(PropSpawner tile)
        {
            string n = FinalAscentNames.Plain(tile.name);
            return n.StartsWith("Capybara", StringComparison.Ordinal)
                || n.StartsWith(FinalAscentGrow.RestOasisName, StringComparison.Ordinal);
        }

        /// <summary>How far the spring tiles' meshes reach above the roof's base.</summary>
        private static float RestSpringTop(RestDecorPlan plan)
        {
            // Starting at 0 means the result is never negative.
            float top = 0f;
            Matrix4x4 toHolder = plan.Holder.worldToLocalMatrix;
            // Inactive tiles are searched, but only their active meshes are measured.
            foreach (PropSpawner tile in plan.Holder.GetComponentsInChildren<PropSpawner>(true))
            {
                if (!FinalAscentGrow.RestSpringTile(tile))
                {
                    continue;
                }
                foreach (MeshFilter f in tile.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (f.sharedMesh == null || f.GetComponent<MeshRenderer>() == null)
                    {
                        continue;
                    }
                    Bounds w = FinalAscentGrow.RestWorldBounds(toHolder * f.transform.localToWorldMatrix, f.sharedMesh.bounds);
                    top = Mathf.Max(top, w.max.y - plan.Roof.y);
                }
            }
            return top;
        }

        /// <summary>
        /// How far the roof is lifted for a spring reaching <paramref name="top"/>
        /// above its base - never below 0 and never above 4.
        /// </summary>
        internal static float RestRoofLift(float top)
        {
            // This is the spring's top less 1.6, clamped. A top of 1 gives 0, a top of 3 gives
            // 1.4, and a top of 7 gives 5.4, which is capped to 4.
            return Mathf.Clamp(top + 4.5f - 6.1f, 0f, 4f);
        }

        /// <summary>Leaves over the canopy, wood to its edge.</summary>
        private static string RestLayRoof(RestDecorPlan plan)
        {
            // With no posts there is nothing to hold a roof, so none is built.
            if (plan.RoofRadius <= 0f || plan.Posts.Count == 0)
            {
                return "no roof";
            }
            Transform old = plan.Holder.Find("TFA_RestRoof");
            if (old != null)
            {
                // DestroyImmediate removes the old roof at once, so only one TFA_RestRoof is under
                // the holder afterwards.
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            var roof = new GameObject("TFA_RestRoof");
            roof.transform.SetParent(plan.Holder, false);

            // Over a spring, the cover is lifted past the top of its water.
            float topAbove = plan.Spring ? RestSpringTop(plan) : 0f;
            var c = new RestCanopy
            {
                Centre = plan.Roof,
                HalfX = plan.RoofRadius,
                HalfZ = plan.RoofOut,
                Seed  = plan.Seed,
                Lift  = FinalAscentGrow.RestRoofLift(topAbove),
            };

            // A leaf clump at each canopy spot, if there is a leaf source.
            GameObject leafSource = RestLeafSource();
            List<RestClump> spots = FinalAscentGrow.RestCanopySpots(c);
            int leafy = 0;
            // Without a leaf source, an empty list is iterated and leafy stays 0.
            foreach (RestClump spot in leafSource != null ? spots : new List<RestClump>())
            {
                if (RestClumpLay(roof.transform, leafSource, spot))
                {
                    leafy++;
                }
            }
            // Tinting runs after the clumps are laid, so it reaches all of them.
            string leafx = FinalAscentGrow.RestTintCanopy(roof.transform, plan.Place.Kind);
            bool leafBacked = RestLogLook(plan.Place, out Mesh logMesh, out Material[] logLooks);

            List<Vector3> tops = new List<Vector3>();
            foreach (Vector3 post in plan.Posts)
            {
                // From the rafter up to above the cover, leaves on the way.
                float under = RestCanopyUnder(c, RestCanopyShare(c, post.x, post.z)) + 0.45f;
                // The post runs from 0.3 below its foot up to exactly the lifted underside. For
                // example, a post at y 0 under an underside of 3 is 3.3 long, centred at 1.35, and
                // spans -0.3 to 3.0.
                float height = under - post.y + 0.3f;
                Vector3 pos = post + Vector3.up * (0.5f * height - 0.3f);
                tops.Add(new Vector3(post.x, under, post.z));
                if (leafBacked)
                {
                    RestLog(roof.transform, "TFA_RestPost", logMesh, logLooks, pos, Vector3.up,
                        height, 0.6f);
                }
                // The collider is made even without a log mesh, so the posts stay solid.
                var pc = new GameObject("TFA_RestPostCollider")
                {
                    layer = FinalAscentGapFill.MapLayer,
                };
                pc.transform.SetParent(roof.transform, false);
                pc.transform.localPosition = pos;
                CapsuleCollider cap = pc.AddComponent<CapsuleCollider>();
                // Direction 1 is the Y axis, so the capsule stands upright along the post.
                cap.direction = 1;
                cap.radius = 0.3f;
                cap.height = height;
            }
            // Rafters between neighbouring post tops, just under the cover.
            int rafters = 0;
            // The modulo joins the last top back to the first. With one post the span is zero and
            // the length check skips it.
            for (int i = 0; leafBacked && i < tops.Count; i++)
            {
                Vector3 a = tops[i];
                Vector3 b = tops[(i + 1) % tops.Count];
                Vector3 mid = (a + b) * 0.5f;
                // Each end top carries the post's 0.45 lift, so taking 0.65 off puts the rafter
                // 0.2 under the cover at the lower end. The midpoint underside has no lift, so the
                // rafter sits 0.65 under the cover there.
                float belowHere = Mathf.Min(Mathf.Min(a.y, b.y), FinalAscentGrow.RestCanopyUnder(c, RestCanopyShare(c, mid.x, mid.z))) - 0.45f - 0.2f;
                Vector3 span = new Vector3(b.x - a.x, 0f, b.z - a.z);
                // A rafter is counted only when RestLog returns one.
                if (span.magnitude > 0.5f && RestLog(roof.transform, "TFA_RestRafter", logMesh, logLooks,
                        new Vector3(mid.x, belowHere, mid.z), span,
                        span.magnitude + 0.5f, 0.4f) != null)
                {
                    rafters++;
                }
            }
            // Over a spring, a collider of its own under the cover.
            if (plan.Spring)
            {
                var rc = new GameObject("TFA_RestRoofCollider")
                {
                    layer = FinalAscentGapFill.MapLayer,
                };
                rc.transform.SetParent(roof.transform, false);
                // The collider sits 0.6 above the underside at the centre and covers 70% of the
                // roof's width on each axis. For example, HalfX 5 gives a 7-wide box.
                rc.transform.localPosition = new Vector3(c.Centre.x, RestCanopyUnder(c, 0f) + 0.6f, c.Centre.z);
                BoxCollider box = rc.AddComponent<BoxCollider>();
                box.size = new Vector3(1.4f * c.HalfX, 0.3f, 1.4f * c.HalfZ);
            }
            return string.Format(CultureInfo.InvariantCulture,
                "roof {0:0} x {1:0} underside {2:0.0}-{3:0.0}{4} on {5} posts with {6} rafters ({7})",
                2f * c.HalfX, 2f * c.HalfZ,
                RestCanopyUnder(c, 1f) - c.Centre.y, RestCanopyUnder(c, 0f) - c.Centre.y,
                plan.Spring ? string.Format(CultureInfo.InvariantCulture, " over a spring {0:0.0} high", topAbove) : "",
                plan.Posts.Count, rafters,
                leafSource != null ? $"{leafy}/{spots.Count} leaf clumps, {leafx}" : "NO LEAVES");
        }

        /// <summary>
        /// Wings of vertical quads rising from the beam's foot: three narrow,
        /// brighter ones and three wide, fainter ones, each fading with height
        /// and towards its side edges.
        /// </summary>
        internal static FinalAscentGrow.GrowMesh RestLightMesh()
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var u = new List<Vector2>();
            var t = new List<int>();
            int rings = RestBeamRings.Length;
            for (int wing = 0; wing < 6; wing++)
            {
                bool main  = wing < 3;
                // Only three directions are used, so each wide, faint wing shares its direction
                // with a narrow, bright one.
                Vector2 dir = RestDir(4 * (wing % 3));
                float half = 0.5f * (main ? 2.4f : 7.0f);
                Vector3 across = new Vector3(dir.x, 0f, dir.y) * half;
                float peak = main ? 0.85f : 0.25f;

                int start = v.Count;
                for (int r = 0; r < rings; r++)
                {
                    // Fade with height; the foot ring is muted.
                    float h = RestBeamRings[r];
                    // The fade is quadratic and reaches zero at RestBeamHeight. Halfway up, a
                    // narrow wing has 0.85 x 0.25 = 0.21 alpha.
                    float f = 1f - (h / RestBeamHeight);
                    float alpha = peak * f * f * (r == 0 ? CoralMute : 1f);
                    for (int edge = -1; edge <= 1; edge++)
                    {
                        // Each ring holds three vertices (left edge, centre, right edge), so a
                        // ring's vertex for a given edge is at start + r*3 + edge + 1.
                        v.Add(across * edge + Vector3.up * h);
                        Color col = RestBeamTint;
                        // The edge vertices have zero alpha, so each wing fades sideways from its
                        // centre line.
                        col.a = edge == 0 ? alpha : 0f; // soft edges
                        c.Add(col);
                        u.Add(new Vector2(0.5f + 0.5f * edge, h / RestBeamHeight));
                    }
                }
                for (int r = 0; r + 1 < rings; r++)
                {
                    for (int e = 0; e < 2; e++)
                    {
                        int i = start + (r * 3) + e;
                        int j = i + 3;
                        // Each ring pair gives two quads, centre to each edge, and each quad is
                        // two triangles. Fewer than two rings produce no triangles.
                        t.Add(i); t.Add(j); t.Add(j + 1);
                        t.Add(i); t.Add(j + 1); t.Add(i + 1);
                    }
                }
            }
            var mesh = new FinalAscentGrow.GrowMesh
            {
                V = v.ToArray(), C = c.ToArray(), U = u.ToArray(), Sub = { t.ToArray() },
            };
            return mesh;
        }

        private static Material RestBeamMaterial()
        {
            if (_beamSought)
            {
                return _beamMaterial;
            }
            // This is set before the search, so a failed search is not repeated and the null
            // result stays cached.
            _beamSought = true;
            // A plain unlit shader renders the same from every angle, WITHOUT backface
            // culling - procedural mesh can't be relied on to point a certain way.
            foreach (string name in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive",
                                            "Sprites/Default", "UI/Default" })
            {
                Shader sh = Shader.Find(name);
                if (sh == null)
                {
                    continue;
                }
                _beamMaterial = new Material(sh)
                {
                    name = "TFA_RestBeam",
                };
                if (_beamMaterial.HasProperty("_TintColor"))
                {
                    // A mid-grey tint lets the vertex colours and alphas set the beam's colour and
                    // fade.
                    _beamMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                }
                Plugin.Log.LogInfo("[FinalAscent] Rest: light beam drawn with '" + name + "'.");
                return _beamMaterial;
            }
            Plugin.Log.LogWarning("[FinalAscent] Rest: no unlit shader for the light beam - rests stand without it.");
            return null;
        }

        private static string RestLayBeam(RestDecorPlan plan)
        {
            if (!plan.Beamed)
            {
                return "no beam in the shaft";
            }
            Material mat = RestBeamMaterial();
            if (mat == null)
            {
                return "NO BEAM";
            }
            if (_beamMesh == null)
            {
                // The mesh is built once and shared by every beam.
                int[] elimination;
                _beamMesh = ToMesh(RestLightMesh(), "TFA_RestBeam", out elimination);
                _beamMesh.RecalculateBounds();
            }
            var beam = new GameObject("TFA_RestBeam")
            {
                tag = "DoNotBake",
            };
            beam.transform.SetParent(plan.Holder, false);
            beam.transform.localPosition = plan.Beam;
            // The world rotation is reset so the beam stands upright however the holder is turned.
            beam.transform.rotation = Quaternion.identity;
            beam.AddComponent<MeshFilter>().sharedMesh = _beamMesh;
            MeshRenderer r = beam.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return string.Format(CultureInfo.InvariantCulture, "yellow beam {0:0} high",
                FinalAscentGrow.RestBeamHeight);
        }

        /// <summary>
        /// True if a prop with bounds <paramref name="whole"/> stands in the rest's way.
        /// On a floor, only what touches the top and lies wholly within the disc; elsewhere,
        /// what touches the top, or anything in the area that is no more than 40 across.
        /// </summary>
        internal static bool RestBlocks(Bounds whole, bool onTop, float radius, float above, bool floor)
        {
            if (floor)
            {
                // The tongue's ground: only what sits on it stands in the way.
                return onTop && FinalAscentGrow.RestWithinArea(whole, radius);
            }
            // A prop much larger than a pile of boxes is a pad or a wall that just
            // happens to sit near the spot, so it is not pulled off.
            return onTop || (FinalAscentGrow.RestInArea(whole, radius, above) && Mathf.Max(whole.size.x, Mathf.Max(whole.size.y, whole.size.z)) <= 40f);
        }

        /// <summary>
        /// The holder-space bounds of all the prop's meshes, whether any of them touches
        /// <paramref name="top"/>, and each mesh's bounds if <paramref name="each"/> is given.
        /// </summary>
        internal static bool RestPropBounds(Transform prop, Matrix4x4 toHolder, Bounds top, out Bounds whole, out bool onTop, List<Bounds> each = null)
        {
            // When no mesh is found, this default stays and the method returns false.
            whole = default(Bounds);
            onTop = false;
            bool any = false;
            // Inactive children are measured too.
            foreach (MeshFilter f in prop.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null)
                {
                    continue;
                }
                Bounds w = FinalAscentGrow.RestWorldBounds(toHolder * f.transform.localToWorldMatrix, f.sharedMesh.bounds);
                each?.Add(w);
                onTop |= w.Intersects(top);
                if (!any)
                {
                    whole = w;
                    any = true;
                }
                else
                {
                    whole.Encapsulate(w);
                }
            }
            return any;
        }

        /// <summary>Whether the prop has meshes and stands in the rest's way.</summary>
        internal static bool RestIntrudes(Transform prop, Matrix4x4 toHolder, Bounds top, float radius, float above, bool floor, out bool onTop)
        {
            return FinalAscentGrow.RestPropBounds(prop, toHolder, top, out Bounds whole, out onTop) && FinalAscentGrow.RestBlocks(whole, onTop, radius, above, floor);
        }

        private static string RestClear(RestDecorPlan plan)
        {
            if (!plan.Clear.HasValue)
            {
                return "view not cleared";
            }
            Bounds vicinity = plan.Clear.Value;
            Matrix4x4 toHolder = plan.Holder.worldToLocalMatrix;
            // This is a coarse cut on each prop's pivot before its bounds are measured. With
            // extents of length 10 and a radius of 15, the reach is 75.
            float reach = Mathf.Max(vicinity.extents.magnitude, plan.Radius) + 60f;
            var found = new List<Transform>();
            var boxes = new List<Bounds>();
            var tongue = new List<List<Bounds>>();
            var physical = new List<bool>();
            var merges = new List<bool>();
            int onSides = 0;
            int onHere = 0;
            int norths = 0;
            Bounds[] parts = FinalAscentGrow.TongueWalkParts(plan.Place);
            foreach (Transform spawner in FinalAscentGrow.RestSpawners(new[] { plan.Place.Root.transform }))
            {
                if (spawner.IsChildOf(plan.Holder))
                {
                    continue;
                }
                // Props of a Foundation spawner are judged in floor mode.
                bool pad = FinalAscentNames.Plain(spawner.name).StartsWith("Foundation", StringComparison.Ordinal);
                foreach (Transform prop in spawner)
                {
                    // Props that are already inactive are skipped, so a second run does not count
                    // them again.
                    if (!prop.gameObject.activeSelf)
                    {
                        continue; // already hidden
                    }
                    if ((toHolder.MultiplyPoint3x4(prop.position) - vicinity.center).sqrMagnitude > reach * reach)
                    {
                        continue;
                    }
                    var partsList = new List<Bounds>();
                    if (!RestPropBounds(prop, toHolder, vicinity, out Bounds whole, out bool onTop, partsList))
                    {
                        continue;
                    }
                    // Props with a PhotonView or an Item are never hidden here. They are also
                    // marked as not physical, so nothing is hidden for standing near them.
                    bool none = prop.GetComponentInChildren<PhotonView>(true) == null && prop.GetComponentInChildren<Item>(true) == null;
                    // When the tongue's walk parts are known, they decide alone and RestBlocks is
                    // not consulted.
                    bool pull = none && (parts != null ? RestMeetsParts(prop, toHolder, parts) : FinalAscentGrow.RestBlocks(whole, onTop, plan.Radius, plan.Above, pad));
                    onTop |= parts != null && pull; // the tongue's floor is its top
                    found.Add(prop);
                    boxes.Add(whole);
                    tongue.Add(partsList);
                    physical.Add(none);
                    merges.Add(pull);
                    if (pull)
                    {
                        // The prop is hidden rather than destroyed, so it can be shown again.
                        prop.gameObject.SetActive(false);
                        onSides += onTop ? 1 : 0;
                        onHere += onTop ? 0 : 1;
                    }
                }
            }
            // Whatever stands on a pulled prop goes with it.
            for (int pass = 0; pass < 2; pass++)
            {
                int taken = 0;
                for (int i = 0; i < found.Count; i++)
                {
                    if (merges[i] || !physical[i])
                    {
                        continue;
                    }
                    // A prop wider or taller than 12 is never taken for standing on another.
                    if (Mathf.Max(boxes[i].size.x, Mathf.Max(boxes[i].size.y, boxes[i].size.z)) > 12f)
                    {
                        // Far too large to be standing on a prop.
                        continue;
                    }
                    Vector3 foot = new Vector3(boxes[i].center.x, boxes[i].min.y, boxes[i].center.z);
                    // The inner loop stops as soon as this prop is taken.
                    for (int j = 0; j < found.Count && !merges[i]; j++)
                    {
                        if (!merges[j] || j == i)
                        {
                            continue;
                        }
                        // Each mesh's own bounds are tested, not the whole prop's, so a foot over
                        // a gap between parts does not count.
                        foreach (Bounds under in tongue[j])
                        {
                            if (RestStandsOn(foot, under))
                            {
                                merges[i] = true;
                                found[i].gameObject.SetActive(false);
                                taken++;
                                break;
                            }
                        }
                    }
                }
                norths += taken;
                if (taken == 0)
                {
                    break;
                }
            }
            return string.Format("{0} prop(s) cleared off the top, {1} more in the pause area, {2} standing on them",
                onSides, onHere, norths);
        }

        /// <summary>True if <paramref name="foot"/> is inside the footprint of <paramref name="under"/>, off its rim, and
        /// in the upper part of its height, up to a little above its top.</summary>
        internal static bool RestStandsOn(Vector3 foot, Bounds under)
        {
            Vector3 lo = under.min, hi = under.max;
            Vector3 skirt = under.extents * 0.1f;
            // The skirt keeps the foot 5% of the width in from each rim. For a box with bottom 0
            // and height 2, the foot must lie between 1.2 and 2.3.
            return foot.x >= lo.x + skirt.x && foot.x <= hi.x - skirt.x
                && foot.z >= lo.z + skirt.z && foot.z <= hi.z - skirt.z
                && foot.y >= lo.y + under.size.y * 0.6f && foot.y <= hi.y + 0.3f;
        }

        /// <summary>True if any part of the box is at or above ground and closer than <paramref name="radius"/> (and below <paramref name="above"/> up).</summary>
        internal static bool RestInArea(Bounds b, float radius, float above)
        {
            if (b.max.y < -0.5f || b.min.y > above)
            {
                return false;
            }
            // Clamping 0 into each span gives the box's nearest x and z to the holder's vertical
            // axis, which is 0 where the box straddles it. A box over x 3..5 and z -1..1 is 3
            // away.
            float dx = Mathf.Clamp(0f, b.min.x, b.max.x);
            float dz = Mathf.Clamp(0f, b.min.z, b.max.z);
            return (dx * dx) + (dz * dz) <= radius * radius;
        }

        /// <summary>True if every part of the box is within the disc at any height - the cylinder's footprint.</summary>
        internal static bool RestWithinArea(Bounds b, float radius)
        {
            // This measures the box's farthest corner from the axis. A box over x -2..3 and z 1..4
            // reaches 5, so it passes only with a radius of at least 5.
            float dx = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x));
            float dz = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z));
            return (dx * dx) + (dz * dz) <= radius * radius;
        }
    }
}
