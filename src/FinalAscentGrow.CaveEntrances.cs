using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        private static string FlatCaveGlowMesh(Transform holder, string name, FinalAscentShoreFlat.CaveGlow glow)
        {
            FlatCaveGlowLooks();
            // Without the spot look, or with no vertices, no mesh or child is made.
            if (_flatCaveGlow == null || glow.V.Count == 0) return "none (no unlit shader)";

            // 32-bit indices allow more than 65535 vertices.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(glow.V);
            mesh.SetColors(glow.C);
            var subs = new List<List<int>>();
            var mats = new List<Material>();
            // Only non-empty lists become submeshes, and the material list stays parallel to them,
            // so the spots are submesh 0 whenever they exist.
            if (glow.Spots.Count > 0) { subs.Add(glow.Spots); mats.Add(_flatCaveGlow); }
            if (glow.Shafts.Count > 0) { subs.Add(glow.Shafts); mats.Add(_flatCaveShaft); }
            if (subs.Count == 0) return "none";
            // The submesh count must be set before triangles are given per index.
            mesh.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i], i);
            mesh.RecalculateBounds();

            // On its own child, tagged so the baker leaves it alone.
            var child = new GameObject(name) { tag = "DoNotBake" };
            child.transform.SetParent(holder, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer mrr = child.AddComponent<MeshRenderer>();
            mrr.sharedMaterials = mats.ToArray();
            mrr.shadowCastingMode = ShadowCastingMode.Off;
            mrr.receiveShadows = false;
            return string.Format(CultureInfo.InvariantCulture, "{0} spots, {1} halos, {2} shafts",
                glow.SpotCount, glow.Halos, glow.ShaftCount);
        }

        /// <summary>The two looks, copies of the beam material with the fog glow: one for the spots, one for the shafts.
        /// Made again only when the beam material changes; nothing when it is missing.</summary>
        private static void FlatCaveGlowLooks()
        {
            Material src = RestBeamMaterial();
            // Rebuilt only when no look exists yet or the beam material is a different one;
            // without a beam material the old looks stay.
            if (src == null || (_flatCaveGlow != null && _flatCaveGlowFrom == src)) return;
            _flatCaveGlow = FinalAscentFlood.FogGlow(new Material(src) { name = "TFA_CaveGlow", renderQueue = FlatCaveBeamQueue });
            _flatCaveShaft = FinalAscentFlood.FogGlow(new Material(src) { name = "TFA_CaveShaft", renderQueue = FlatCaveBeamQueue });
            _flatCaveGlowFrom = src;
            FlatGlowStrength(_flatCaveGlow, 1f);
            FlatGlowStrength(_flatCaveShaft, 1f);
        }

        /// <summary>Sets the look's strength to <paramref name="k"/>: through <c>_TintColor</c> when it has one, else through <c>_Color</c>.</summary>
        private static void FlatGlowStrength(Material look, float k)
        {
            if (look == null) return;
            // On the _TintColor path 0.5 grey is full strength and alpha stays 0.5; on the _Color
            // path full strength is white with alpha 1. A look with neither property is left as it
            // is.
            if (look.HasProperty("_TintColor")) look.SetColor("_TintColor", new Color(0.5f * k, 0.5f * k, 0.5f * k, 0.5f));
            else if (look.HasProperty("_Color")) look.SetColor("_Color", new Color(k, k, k, 1f));
        }

        /// <summary>Per tick: the spots breathe on a seven-second beat, the shafts follow the daylight and go dark without it.</summary>
        internal static void FlatCaveGlowTick(double now, float daylight)
        {
            if (_flatCaveGlow == null) return;
            // The beat is the fractional part of now / 7, in [0, 1), taken in double before the
            // cast; at now = 10.5 it is 1.5 - 1 = 0.5.
            float beat = (float)(now / 7d - Math.Floor(now / 7d));
            // The strength stays between 0.85 and 1: at beat 0.25 the sine is 1, giving 0.85; at
            // beat 0.75 it is -1, giving 1.
            FlatGlowStrength(_flatCaveGlow, 1f - 0.15f * (0.5f + 0.5f * Mathf.Sin(beat * 2f * Mathf.PI)));
            float sun = Mathf.Clamp01(daylight);
            // Any daylight above 0.001 gives at least 0.12, so the shafts never fade to black
            // gradually; at 0.5 daylight the strength is 0.56.
            FlatGlowStrength(_flatCaveShaft, sun > 0.001f ? Mathf.Lerp(0.12f, 1f, sun) : 0f);
        }

        /// <summary>The chamber's own warm point light, on the holder so it goes with the cave, registered as a self-lit lamp.</summary>
        private static bool FlatChamberLight(Transform holder, Vector3 centre, float radius)
        {
            if (holder == null) return false;
            var gameObject = new GameObject("FA_CaveChamberLight");
            gameObject.transform.SetParent(holder, false);
            // The light sits 0.3 above the centre and reaches 1.5 past the radius: radius 4 gives
            // range 5.5.
            gameObject.transform.position = centre + Vector3.up * 0.3f;
            Light light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = FlatChamberTint;
            light.intensity = 0.55f;
            light.range = radius + 1.5f;
            light.shadows = LightShadows.None;
            FinalAscentSelfLitLamp.Put(light);
            return true;
        }

        /// <summary>
        /// Keeps the tile's spawner off the chamber's footprint with an inverted circle mask.
        /// </summary>
        private static void FlatKeepCircle(PropSpawner tile, Vector3 centre, float radius)
        {
            if (tile == null) return;
            // The constraint list may be null and is created before adding.
            tile.constraints = tile.constraints ?? new List<PropSpawnerConstraint>();
            // The mask offset is relative to the spawner, with height dropped.
            Vector3 offset = centre - tile.transform.position;
            tile.constraints.Add(new PSC_CircleMask
            {
                circleSize = radius,
                offset = new Vector3(Round16(offset.x), 0f, Round16(offset.z)),
                inverted = true,
                drawGizmos = false
            });
        }

        private static string FlatCavesAfter(ChainInstance place, FlatBuilt built)
        {
            FlatCaveBuilt caves;
            // Nothing is done when no caves were kept for this place.
            if (!FlatCaveKept.TryGetValue(place.Index, out caves) || caves == null) return "nothing built";
            var smoke = new List<string> { FlatStatueSmoke(caves.Statue) };
            // Smoke goes off on every side; the probe and landing counts are reported only outside
            // client mode.
            if (!FinalAscentDelivery.ClientMode)
            {
                smoke.Add(FlatStatueProbe(place, built, caves.Statue));
                smoke.Add(string.Format(CultureInfo.InvariantCulture,
                    "cave landing rule so far: {0} landing(s) inside a cave and {1} body(s) over a crater or tunnel refused",
                    FinalAscentFlatCaveKeep.Refused, FinalAscentFlatCaveBody.Refused));
            }
            if (caves.Holder != null)
            {
                // The live rock material is read once and shared by the paint and the decor.
                var timer = Stopwatch.StartNew();
                Material palette = FlatLiveRock(built.Segment);
                smoke.Add(FlatCavePaint(caves, palette));
                // The paint time is read before the keep-alive tick, so the decor figure also
                // counts the tick.
                long painted = timer.ElapsedMilliseconds;
                FinalAscentKeepAlive.Tick();
                smoke.Add(FlatCaveDecor(place, built, caves, palette));
                smoke.Add(string.Format(CultureInfo.InvariantCulture, "paint {0} ms, decor {1} ms",
                    painted, timer.ElapsedMilliseconds - painted));
                // Entrances are swept after paint and decor.
                smoke.Add(FlatCaveEntrances(place, built, caves));
            }
            return string.Join("; ", smoke);
        }

        /// <summary>
        /// Sweeps each cave's way in: small pieces of the segment whose colliders lie on the path are cleared,
        /// big solids and dynamic things are left and the big ones named in the report.
        /// </summary>
        private static string FlatCaveEntrances(ChainInstance place, FlatBuilt built, FlatCaveBuilt caves)
        {
            FinalAscentShoreFlat.Layout lay = built.Plan;
            if (lay.Caves.Count == 0) return "entrances: no caves";
            Vector3 org = place.Root.transform.position;
            // The first bore, the entry and a short lead into the next bore stretch, as world points with a padded box.
            var paths = new List<Vector3[]>();
            var boxes = new List<Bounds>();
            foreach (FinalAscentShoreFlat.Cave cave in lay.Caves)
            {
                // Uses the first bore of each cave.
                var pts = FinalAscentShoreFlat.BoreSamples(cave.Bores[0], 0, 2, 0.5f);
                pts.AddRange(FinalAscentShoreFlat.EntrySamples(cave));
                var pt = cave.Bores[0];
                // The lead is taken only when the first bore has a fourth point. It runs at most 6
                // units from the third point toward the fourth: with 10 units between them it
                // stops at 0.6 of the way, with 4 units it reaches the fourth point.
                if (pt.Length > 3)
                {
                    float next = Vector3.Distance(pt[2], pt[3]);
                    Vector3 reach = next > 6f
                        ? Vector3.Lerp(pt[2], pt[3], 6f / next) : pt[3];
                    pts.AddRange(FinalAscentShoreFlat.BoreSamples(new[] { pt[2], reach }, 0, 1, 0.5f));
                }
                var world = new Vector3[pts.Count];
                // The box starts as a point at the first sample, so each cave needs at least one
                // sample.
                var box = new Bounds(org + pts[0], Vector3.zero);
                for (int i = 0; i < pts.Count; i++) { world[i] = org + pts[i]; box.Encapsulate(world[i]); }
                // Expand grows the size by 1.8 on each axis, 0.9 per side, which is more than the
                // 0.85 touch distance used below, so the box test never rejects a collider the
                // path test would accept.
                box.Expand(1.8000001f);
                paths.Add(world);
                boxes.Add(box);
            }
            int cleared = 0;
            var outside = new List<string>();
            // Pieces already handled: too big to clear, or cleared or dynamic.
            var solids = new HashSet<Transform>();
            var released = new HashSet<Transform>();
            var bulky = new List<string>();
            FinalAscentSeaFloorLook look = built.Segment.GetComponentInChildren<FinalAscentSeaFloorLook>(true);
            foreach (Collider one in built.Segment.GetComponentsInChildren<Collider>(true))
            {
                if (one == null || one.isTrigger) continue;
                // Cave rock and the flat's own ground are never cleared.
                if (FlatCaveOwn(one.transform, caves) || FlatEntranceGround(one.transform)) continue;
                // Colliders other than mesh, box, sphere or capsule are passed over.
                if (!FlatColliderBounds(one, out Bounds cb)) continue;
                int near = -1;
                // The first cave whose path touches the collider wins; near is zero-based and
                // shown as near + 1.
                for (int c = 0; c < boxes.Count && near < 0; c++)
                    if (boxes[c].Intersects(cb) && FlatPathTouches(paths[c], cb, 0.85f)) near = c;
                if (near < 0) continue;
                // Dynamic things (physics props, items, characters) are never cleared.
                if (FlatEntranceDynamic(one)) continue;
                Transform piece = FlatEntrancePieceOf(one.transform, built.Segment);
                // A piece is judged only once, however many of its colliders lie on a path.
                if (released.Contains(piece) || solids.Contains(piece)) continue;
                // A piece holding anything dynamic anywhere inside is marked handled and never
                // cleared, even when this collider itself passed the dynamic test.
                if (FlatPieceLive(piece)) { released.Add(piece); continue; }
                // A piece bigger than eight units is left standing and named.
                Bounds pb = FlatPieceBounds(piece, cb);
                // The largest axis decides: a 2 x 9 x 3 box measures 9 and stays.
                float size = Mathf.Max(pb.size.x, Mathf.Max(pb.size.y, pb.size.z));
                if (size > 8f)
                {
                    solids.Add(piece);
                    // Only the first eight big pieces are named; the solids count still covers
                    // them all.
                    if (bulky.Count < 8)
                    {
                        Vector3 oc = pb.center - org;
                        bulky.Add(string.Format(CultureInfo.InvariantCulture, "'{0}' at cave {1} ({2:0.#} / {3:0.#} / {4:0.#}, {5:0.#} u)",
                            FinalAscentNames.Plain(piece.name), near + 1, oc.x, oc.y, oc.z, size));
                    }
                    continue;
                }
                released.Add(piece);
                // Colliders are destroyed, but renderers are only switched off and hidden from the
                // sea-floor look, so the piece's objects remain.
                foreach (Collider part in piece.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(part);
                foreach (Renderer part in piece.GetComponentsInChildren<Renderer>(true))
                {
                    part.forceRenderingOff = true;
                    if (look != null) look.Hide(part);
                }
                cleared++;
                // The cleared count covers every piece, but only the first eight are named, each
                // at its collider's centre rather than the piece's.
                if (outside.Count < 8)
                {
                    Vector3 oc = cb.center - org;
                    outside.Add(string.Format(CultureInfo.InvariantCulture, "'{0}' at cave {1} ({2:0.#} / {3:0.#} / {4:0.#})",
                        FinalAscentNames.Plain(piece.name), near + 1, oc.x, oc.y, oc.z));
                }
            }
            // The touch check runs after clearing, so it reports only what is left.
            string touching = FlatEntranceTouches(paths, caves);
            string frees = solids.Count > 0 ? string.Format(CultureInfo.InvariantCulture,
                "; {0} big solid(s) in the way: {1}", solids.Count, string.Join(", ", bulky)) : "";
            return string.Format(CultureInfo.InvariantCulture, "entrances: {0} swept, {1} piece(s) cleared{2}{3}; {4}",
                paths.Count, cleared, outside.Count > 0 ? " (" + string.Join(", ", outside) + ")" : "", frees, touching);
        }

        /// <summary>One of ours: under the cave holder or under the cave floors.</summary>
        private static bool FlatCaveOwn(Transform t, FlatCaveBuilt caves)
        {
            return (caves.Holder != null && t.IsChildOf(caves.Holder)) || (caves.Floors != null && t.IsChildOf(caves.Floors));
        }

        /// <summary>
        /// The flat's own ground: the shore flat and canyon pieces by name, and anything under one of the
        /// ground holders or the reef bed.
        /// </summary>
        private static bool FlatEntranceGround(Transform t)
        {
            string name = t.name;
            // Ground by name is checked on the collider's own object only; the holders are looked
            // for up the whole parent chain.
            if (name.StartsWith(FlatFieldName, StringComparison.Ordinal) || name.StartsWith("TFA_Canyon", StringComparison.Ordinal)) return true;
            for (Transform p = t; p != null; p = p.parent)
                if (FlatGroundHolders.Contains(p.name) || p.name.StartsWith("TFA_ReefBed", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The piece's world box: the seed grown by all its colliders and all its renderers' meshes
        /// (or their render bounds where there is no mesh).
        /// </summary>
        private static Bounds FlatPieceBounds(Transform piece, Bounds seed)
        {
            Bounds b = seed;
            foreach (Collider c in piece.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && FlatColliderBounds(c, out Bounds cb)) b.Encapsulate(cb);
            }
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
            {
                // Mesh bounds go through the renderer's matrix; renderer bounds of zero size are
                // skipped so an empty renderer does not widen the box.
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.TryGetComponent<MeshFilter>(out MeshFilter filter) ? filter.sharedMesh : null;
                if (mesh != null) b.Encapsulate(RestWorldBounds(r.transform.localToWorldMatrix, mesh.bounds));
                else if (r.bounds.size.sqrMagnitude > 0f) b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>True when a dynamic thing stands in the piece: a non-kinematic rigidbody, a photon view, an item or a character.</summary>
        private static bool FlatPieceLive(Transform piece)
        {
            // Kinematic rigidbodies do not count as dynamic.
            foreach (Rigidbody r in piece.GetComponentsInChildren<Rigidbody>(true))
                if (r != null && !r.isKinematic) return true;
            return piece.GetComponentInChildren<PhotonView>(true) != null
                   || piece.GetComponentInChildren<Item>(true) != null
                   || piece.GetComponentInChildren<Character>(true) != null;
        }

        /// <summary>True when the collider belongs to something dynamic: a non-kinematic rigidbody, a photon view,
        /// an item or a character above it.</summary>
        private static bool FlatEntranceDynamic(Collider one)
        {
            // The parent lookups include the collider's own object and inactive ones.
            var rb = one.GetComponentInParent<Rigidbody>(true);
            return (rb != null && !rb.isKinematic)
                   || one.GetComponentInParent<PhotonView>(true) != null
                   || one.GetComponentInParent<Item>(true) != null
                   || one.GetComponentInParent<Character>(true) != null;
        }

        /// <summary>
        /// The piece directly under a prop spawner that the collider stands in, up to the segment; the collider's
        /// own transform when there is none.
        /// </summary>
        private static Transform FlatEntrancePieceOf(Transform t, Transform segment)
        {
            // The walk stops before the segment, so the segment itself is never returned as a
            // piece.
            for (Transform p = t; p != null && p != segment; p = p.parent)
                if (p.parent != null && p.parent.GetComponent<PropSpawner>() != null) return p;
            return t;
        }

        /// <summary>
        /// The collider's world box, from its mesh or its box, sphere or capsule shape; false for other kinds.
        /// </summary>
        private static bool FlatColliderBounds(Collider one, out Bounds b)
        {
            Matrix4x4 m = one.transform.localToWorldMatrix;
            if (one is MeshCollider mc && mc.sharedMesh != null) { b = RestWorldBounds(m, mc.sharedMesh.bounds); return true; }
            if (one is BoxCollider bo) { b = RestWorldBounds(m, new Bounds(bo.center, bo.size)); return true; }
            if (one is SphereCollider so) { b = RestWorldBounds(m, new Bounds(so.center, Vector3.one * (2f * so.radius))); return true; }
            if (one is CapsuleCollider ca)
            {
                var size = Vector3.one * (2f * ca.radius);
                // The long axis index is clamped to 0..2 and is never shorter than the diameter:
                // radius 0.5 with height 0.6 gives 1.0.
                size[Mathf.Clamp(ca.direction, 0, 2)] = Mathf.Max(ca.height, 2f * ca.radius);
                b = RestWorldBounds(m, new Bounds(ca.center, size));
                return true;
            }
            b = default(Bounds);
            return false;
        }

        private static bool FlatPathTouches(Vector3[] path, Bounds b, float r)
        {
            float r2 = r * r;
            // True at the first sample within r of the box; a sample inside it has distance zero.
            foreach (Vector3 p in path) if (b.SqrDistance(p) <= r2) return true;
            return false;
        }

        /// <summary>
        /// Counts how often the swept paths still touch cave rock or the flat's ground, and warns in the log when they do.
        /// </summary>
        private static string FlatEntranceTouches(List<Vector3[]> paths, FlatCaveBuilt caves)
        {
            // Colliders changed this frame must be known to the physics queries.
            Physics.SyncTransforms();
            // Only the first 32 overlaps at each sample point are seen.
            var hit = new Collider[32];
            int inCave = 0, onGround = 0;
            string first = null;
            for (int c = 0; c < paths.Count; c++)
            {
                foreach (Vector3 p in paths[c])
                {
                    // The probe radius is slightly under the 0.85 used in the sweep, and only cave
                    // rock and the flat's ground are counted.
                    int n = Physics.OverlapSphereNonAlloc(p, 0.765f, hit,
                        ~0, QueryTriggerInteraction.Ignore);
                    for (int j = 0; j < n; j++)
                    {
                        Collider q = hit[j];
                        // Counts are per collider per sample, so one rock near several samples is
                        // counted several times.
                        bool own = FlatCaveOwn(q.transform, caves);
                        if (!own && !FlatEntranceGround(q.transform)) continue;
                        if (own) inCave++; else onGround++;
                        first = first ?? string.Format(CultureInfo.InvariantCulture, "first '{0}' at cave {1} {2}", q.name, c + 1, p);
                    }
                }
            }
            if (inCave + onGround > 0)
            {
                Plugin.Log.LogWarning(string.Format(
                    "{0} Flat caves: a way in touches cave rock {1}x and ground {2}x within the bore - {3}.", Tag, inCave, onGround, first));
            }
            return string.Format(CultureInfo.InvariantCulture, "bore touches cave rock {0}x, ground {1}x", inCave, onGround);
        }

        /// <summary>
        /// Switches off the statue spawner's smoke emitters and nothing else. A particle system counts as smoke when
        /// a name on its path up to the spawner says so; it is stopped and cleared, its emission and renderer turned off.
        /// </summary>
        private static string FlatStatueSmoke(Peak.PropSpawner_AmuletStatues spawner)
        {
            if (spawner == null) return "no statue";
            var off = new List<string>();
            var kept = new List<string>();
            foreach (ParticleSystem ps in spawner.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool smoke = false;
                // The walk includes the particle system's own object and stops before the spawner,
                // so the spawner's own name never marks smoke.
                for (Transform t = ps.transform; t != null && t != spawner.transform; t = t.parent)
                    smoke |= t.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!smoke) { kept.Add(FinalAscentNames.Plain(ps.name)); continue; }
                // Emission and the renderer are switched off as well as stopping, so a later Play
                // shows nothing.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
                if (ps.TryGetComponent<ParticleSystemRenderer>(out ParticleSystemRenderer psr)) psr.enabled = false;
                off.Add(FinalAscentNames.Plain(ps.name));
            }
            return string.Format(CultureInfo.InvariantCulture, "statue smoke off: {0}; other particles kept: {1}",
                off.Count > 0 ? string.Join(", ", off) : "none found", kept.Count > 0 ? string.Join(", ", kept) : "none");
        }

        /// <summary>
        /// Where the statue actually stands, against the planned ground and the tide: its position, its top
        /// against low and high tide, its amulet's height and its material.
        /// </summary>
        private static string FlatStatueProbe(ChainInstance place, FlatBuilt built, Peak.PropSpawner_AmuletStatues spawner)
        {
            if (spawner == null) return "statue probe: no spawner";
            var C = System.Globalization.CultureInfo.InvariantCulture;
            Vector3 org = place.Root.transform.position;
            FinalAscentShoreFlat.Layout lay = built.Plan;
            // The planned ground height at the statue spot, lifted by the root's height.
            float ground = org.y + FinalAscentShoreFlat.Height(lay, lay.Statue.x, lay.Statue.y);
            if (spawner.transform.childCount == 0)
                return string.Format(C, "STATUE PROBE: the re-aimed spawner placed nothing (ground {0:0.##})", ground);
            // Only the first child of the spawner is probed.
            Transform t = spawner.transform.GetChild(0);
            Transform eye = null;
            foreach (Transform c in t.GetComponentsInChildren<Transform>(true))
                eye = eye ?? (FinalAscentNames.Plain(c.name).StartsWith("FakeAmulet", StringComparison.Ordinal) ? c : null);
            Renderer r = t.GetComponentInChildren<Renderer>(true);
            // With only particle renderers the top stays negative infinity and the tide figures
            // show as such.
            float top = float.NegativeInfinity;
            foreach (Renderer mr in t.GetComponentsInChildren<Renderer>(true))
            {
                // Particles don't count toward the top.
                if (mr is ParticleSystemRenderer) continue;
                top = Mathf.Max(top, mr.bounds.max.y);
            }
            // Both tide levels are measured from the root's height; high tide is 6.25 above low.
            float seaLow = org.y + 0.5f + 6.25f;
            float seaHigh = org.y + 0.5f + 12.5f;
            return string.Format(C, "statue probe: '{0}' at {1} ({2:+0.00;-0.00} to the planned ground, {3:0.0} from the spot), top {4:+0.00;-0.00} to low tide ({5:+0.00;-0.00} to high), amulet {6}, material '{7}'",
                t.name, FinalAscentBuilder.Fmt(t.position), t.position.y - ground,
                Vector2.Distance(new Vector2(t.position.x - org.x, t.position.z - org.z), lay.Statue),
                top - seaLow, top - seaHigh,
                eye != null ? string.Format(C, "{0:+0.00;-0.00} to low tide", eye.position.y - seaLow) : "not found",
                r != null && r.sharedMaterial != null ? r.sharedMaterial.name : "-");
        }

        /// <summary>
        /// Paints the cave walls with the segment's live rock material (or, without one, each wall's own),
        /// dyed per slot by the wall's strata, and lets the painter forget each painted renderer.
        /// </summary>
        private static string FlatCavePaint(Transform segment, FlatCaveBuilt caves)
        {
            return FlatCavePaint(caves, FlatLiveRock(segment));
        }

        private static string FlatCavePaint(FlatCaveBuilt caves, Material paint)
        {
            int n = 0;
            string last = "-";
            for (int lane = 0; lane < caves.Walls.Count; lane++)
            {
                MeshRenderer arch = caves.Walls[lane];
                // The live rock material wins over the wall's own.
                Material m = paint ?? (arch != null ? arch.sharedMaterial : null);
                if (arch == null || m == null) continue;
                int[] strata = caves.Strata[lane];
                Material[] mats = new Material[arch.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = FlatCaveStratum(m, strata != null && i < strata.Length ? strata[i] : 0);
                arch.sharedMaterials = mats;
                FinalAscentPaint.Forget(arch);
                // Only the last painted wall's first material is named in the report.
                last = mats[0].name;
                n++;
            }
            // The lift shown is the fixed doubling applied in FlatCaveStratum.
            return string.Format(CultureInfo.InvariantCulture, "cave walls '{0}' and strata ({1} renderer(s), lift {2:0.#}){3}",
                last, n, 2f, paint == null ? ", no live rock painter" : "");
        }

        /// <summary>
        /// The shade of one stratum: a copy of the material with its tint multiplied by twice the stratum's colour,
        /// cached by material and stratum. A material with none of the tint properties stays undyed.
        /// </summary>
        private static Material FlatCaveStratum(Material source, int stratum)
        {
            // Out-of-range strata are clamped: -1 becomes slot 0.
            int slot = Mathf.Clamp(stratum, 0, FlatCaveStrata.Length - 1);
            // The key packs the source material's instance id above four bits and the clamped slot
            // into those four bits, so it stays distinct only while there are at most sixteen
            // strata.
            long key = ((long)source.GetInstanceID() << 4) | (uint)slot;
            Material cached;
            // A cached copy that has since been destroyed compares as null and is built again.
            if (FlatCaveShades.TryGetValue(key, out cached) && cached != null) return cached;
            cached = new Material(source) { name = source.name + " TFA_Cave" + slot.ToString(CultureInfo.InvariantCulture) };
            // Doubling makes a stratum colour of 0.5 leave the tint unchanged; 0.6 multiplies it
            // by 1.2.
            Color by = FlatCaveStrata[slot] * 2f;
            // _Tint alone is dyed when present; otherwise every listed tint slot the material has.
            string[] slots = cached.HasProperty("_Tint") ? new[] { "_Tint" } : FlatTintSlots;
            foreach (string s in slots)
            {
                if (!cached.HasProperty(s)) continue;
                Color c = cached.GetColor(s);
                cached.SetColor(s, new Color(c.r * by.r, c.g * by.g, c.b * by.b, c.a));
            }
            FlatCaveShades[key] = cached;
            return cached;
        }

    }
}
