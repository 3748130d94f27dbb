using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        private static GameObject FlatAnchor(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.SeaFind one, Vector3 o,
            Transform reef, Material stone, int map, string id, out int links)
        {
            links = 0;
            uint seed = one.Seed;
            Vector3 lean = FinalAscentShoreFlat.Compass(one.Dir);
            float tilt = Mathf.Lerp(14f, 24f, FinalAscentSummitScree.Roll(seed, 1)) * Mathf.Deg2Rad;
            float turn = Mathf.Lerp(-24f, 24f, FinalAscentSummitScree.Roll(seed, 2));
            // The shaft leans out along the compass direction and rises by tilt. Example: roll 0.5
            // gives 19°, so the shaft is about 0.95 out and 0.33 up.
            Vector3 shaft = (lean * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt)).normalized;
            // This is the part of world up perpendicular to the shaft, and it is the base for the
            // anchor's turn about its shaft.
            Vector3 side = (Vector3.up - shaft * Vector3.Dot(Vector3.up, shaft)).normalized;
            // The anchor's local up runs along the shaft, and it is turned by turn degrees (±24°)
            // about it.
            Quaternion rot = Quaternion.LookRotation(Vector3.Cross(Quaternion.AngleAxis(turn, shaft) * side, shaft), shaft);
            float h = FinalAscentShoreFlat.Height(plan, one.X, one.Z);
            // The anchor is sunk 0.3 m and set back 1.5 m against the lean.
            Vector3 pos = o + new Vector3(one.X, h - 0.3f, one.Z) - lean * 1.5f;
            var flat = new[] { FlatTinted(stone, FindRust, 900) };
            var anchor = FlatFindObject(reef, "TFA_FindAnchor" + id, null, null, NadirRound16(pos), rot, map);
            var mesh = FinalAscentFindKit.Anchor();
            anchor.AddComponent<MeshCollider>().sharedMesh = mesh;
            anchor.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = anchor.AddComponent<MeshRenderer>();
            r.sharedMaterials = flat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The chain starts at the anchor's ring in world space, then follows the planned
            // points 0.05 m above ground. A null chain leaves only the ring.
            var links3 = new List<Vector3> { anchor.transform.TransformPoint(FinalAscentFindKit.AnchorRing) };
            foreach (var p in one.Chain ?? new Vector2[0])
            {
                links3.Add(o + new Vector3(p.x, FinalAscentShoreFlat.Height(plan, p.x, p.y) + 0.05f, p.y));
            }
            // links is set by Chain, and when Chain returns no mesh, no chain object is made.
            var links2 = FinalAscentFindKit.Chain(links3, links3[0], out links);
            if (links2 != null)
            {
                FlatFindObject(reef, "TFA_FindChain" + id, links2, flat, links3[0], Quaternion.identity, -1);
            }
            return anchor;
        }

        private static GameObject FlatBarrels(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.SeaFind one, Vector3 o,
            Transform reef, Material wood, Material stone, int map, string id, FlatFindsBuilt built)
        {
            var stack = FlatFindObject(reef, "TFA_FindBarrels" + id, null, null,
                o + new Vector3(one.X, FinalAscentShoreFlat.Height(plan, one.X, one.Z), one.Z), Quaternion.identity, -1);
            // At least one piece is built even when Look is zero or negative.
            int look = Mathf.Max(1, one.Look);
            float turn = 6.2832f * FinalAscentSummitScree.Roll(one.Seed, 1);
            for (int i = 0; i < look; i++)
            {
                uint seed = FinalAscentSummitScree.Mix(one.Seed, 2977, (uint)i);
                // The first piece sits within 0.3 m of the centre, and the rest sit 0.9 m to
                // m out.
                float r = i == 0 ? 0.3f * FinalAscentSummitScree.Roll(seed, 1) : Mathf.Lerp(0.9f, one.R - 0.9f, FinalAscentSummitScree.Roll(seed, 1));
                // A step of 2.4 rad is close to the golden angle (about 137.5°), so successive
                // pieces spread around the centre instead of lining up.
                float at = turn + 2.4f * i;
                float x = one.X + r * Mathf.Cos(at);
                float z = one.Z + r * Mathf.Sin(at);
                float h = FinalAscentShoreFlat.Height(plan, x, z);
                // About 62% of pieces are barrels and the rest crates. Of the barrels, 60% lie on
                // their side.
                bool barrel = FinalAscentSummitScree.Roll(seed, 2) < 0.62f;
                // The Min keeps a roll of 1 from indexing past the last colour.
                Color wash = FindWood[Mathf.Min(FindWood.Length - 1,
                    Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 3) * FindWood.Length))];
                // The tint key follows the colour's first index in FindWood, so equal colours
                // share one key.
                int washAt = 910 + Array.IndexOf(FindWood, wash);
                Quaternion yaw = Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(seed, 4), 0f);
                if (barrel)
                {
                    bool beam = FinalAscentSummitScree.Roll(seed, 5) < 0.6f;
                    const float radius = 0.3f;
                    const float halfLength = 0.375f;
                    Quaternion rot = beam
                        ? yaw * Quaternion.Euler(0f, 0f, RestBeamHeight + Mathf.Lerp(-8f, 8f, FinalAscentSummitScree.Roll(seed, 6)))
                        : yaw * Quaternion.Euler(Mathf.Lerp(-22f, 22f, FinalAscentSummitScree.Roll(seed, 6)), 0f,
                            Mathf.Lerp(-12f, 12f, FinalAscentSummitScree.Roll(seed, 7)));
                    float sink = Mathf.Lerp(0.3f, 0.5f, FinalAscentSummitScree.Roll(seed, 8));
                    // Each barrel sinks 30–50% of its diameter when lying or of its length when
                    // upright. Example: a lying barrel with sink 0.4 puts the pivot at h + 0.3 -
                    // 0.24 = h + 0.06.
                    float pivotY = beam ? h + radius - sink * 2f * radius : h + halfLength - sink * 2f * halfLength;
                    var post = FlatFindObject(stack.transform, "TFA_FindBarrel", FinalAscentFindKit.Barrel(),
                        new Material[] { FlatTinted(wood, wash, washAt), FlatTinted(stone, FindRust, 900) },
                        o + new Vector3(x, pivotY, z), rot, map);
                    CapsuleCollider cap = post.AddComponent<CapsuleCollider>();
                    cap.direction = 1; // along the barrel
                    cap.radius = radius;
                    cap.height = 2f * halfLength;
                    built.Pieces.Add(post);
                }
                else
                {
                    float scale = Mathf.Lerp(0.75f, SpringMoundFoot, FinalAscentSummitScree.Roll(seed, 5));
                    Quaternion rot = Quaternion.AngleAxis(Mathf.Lerp(5f, 20f, FinalAscentSummitScree.Roll(seed, 6)),
                        FinalAscentShoreFlat.Compass(Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 7) * 16f))) * yaw;
                    float sink = Mathf.Lerp(0.25f, 0.45f, FinalAscentSummitScree.Roll(seed, 8));
                    // The crate's pivot is its centre, raised half its scaled height and lowered
                    // by the sunk 25–45% of that height.
                    var crate = FlatFindObject(stack.transform, "TFA_FindCrate", FinalAscentFindKit.Crate(),
                        new Material[] { FlatTinted(wood, wash, washAt), FlatTinted(wood, FindWoodDark, 914) },
                        o + new Vector3(x, h + 0.5f * scale - sink * scale, z), rot, map);
                    crate.transform.localScale = Vector3.one * scale;
                    // Size one is in local units, so the collider follows localScale.
                    crate.AddComponent<BoxCollider>().size = Vector3.one;
                    built.Pieces.Add(crate);
                }
            }
            return stack;
        }

        private static GameObject FlatNet(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.SeaFind one, Vector3 o,
            FlatFloorBuilt fb, List<GameObject> big, string id, FlatFindsBuilt built)
        {
            if (big == null || big.Count == 0)
            {
                return null;
            }
            uint seed = one.Seed;
            var rock = FinalAscentSummitScree.Copy(big[Mathf.Min(big.Count - 1,
                Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * big.Count))], fb.Reef, "TFA_FindNetRock" + id);
            if (!rock.activeSelf)
            {
                rock.SetActive(true);
            }
            Bounds box;
            if (!FlatLocalBounds(rock, out box))
            {
                // A copy with no bounds cannot be sized, so it is removed rather than left at the
                // source's pose.
                Object.DestroyImmediate(rock);
                return null;
            }
            // Scales the rock so its wider horizontal side comes to 2–2.6 m. The scale is capped
            // so the three quarters left above ground (a quarter is sunk at placement) stay 0.5 m
            // under one.Top. Example: a 1 m cube with roll 0.5, ground 0 and Top 2 gives 2.3,
            // capped to 1.5/0.75 = 2.
            float want = Mathf.Lerp(2f, 2.6f, FinalAscentSummitScree.Roll(seed, 2))
                / Mathf.Max(0.001f, Mathf.Max(box.size.x, box.size.z));
            float ground = FinalAscentShoreFlat.Height(plan, one.X, one.Z);
            float ceiling = one.Top - 0.5f - ground;
            want = Mathf.Min(want, ceiling / Mathf.Max(0.001f, 0.75f * box.size.y));
            Quaternion spin = Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(seed, 3), 0f);
            if (!FlatPlace(rock, spin, want, o, one.X, one.Z, o.y + ground - 0.25f * box.size.y * want, false))
            {
                return null;
            }
            FlatSolid(rock);
            fb.Stones.Add(rock);
            built.NetRocks.Add(new KeyValuePair<GameObject, FinalAscentShoreFlat.SeaFind>(rock, one));
            return rock;
        }

        private static void FlatNetDrape(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.SeaFind one, GameObject rock,
            Vector3 o, FlatCells cells, Material shell, FlatFindsBuilt built)
        {
            uint seed = one.Seed;
            if (rock == null)
            {
                return;
            }
            // Pushes transform changes made earlier in this frame, such as the rock's placement,
            // to the physics scene so the bounds and casts below see the rock where it now stands.
            Physics.SyncTransforms();
            Bounds box;
            if (!FlatBounds(rock, out box))
            {
                return;
            }
            Vector3 facing = FinalAscentShoreFlat.Compass(one.Dir);
            Vector3 cross = Vector3.Cross(facing, Vector3.up);
            float span = 1.5f * Mathf.Max(box.size.x, box.size.z);
            var under = new Vector3[TongueUnder, TongueUnder];
            var below = new Vector3(box.center.x, 0f, box.center.z);
            for (int x = 0; x < TongueUnder; x++)
            {
                for (int z = 0; z < TongueUnder; z++)
                {
                    // Samples are spaced span/12 apart around the rock's centre, so index 12 lands
                    // on the far edge at +span/2. The grid covers 1.5 times the rock's wider side,
                    // so the net reaches past it.
                    float a = span * (x / 12f - 0.5f);
                    float b = span * (z / 12f - 0.5f);
                    Vector3 shot = below + facing * a + cross * b;
                    // Points that hit the rock get a ±0.04 m ripple on top of a 0.05 m lift.
                    float brim = 0.04f * Mathf.Sin(RestPondDip * x + RestOasisCapyLeast * z + one.Dir);
                    Vector3 hit;
                    // The cast starts 1 m above the rock's top and ends 2 m below its bounds. A
                    // miss drapes the point on the ground instead, and Height takes layout-local x
                    // and z, hence the minus o.
                    under[x, z] = FlatTopOf(rock, new Vector3(shot.x, box.max.y + 1f, shot.z), box.size.y + 3f, out hit)
                        ? hit + Vector3.up * (0.05f + brim)
                        : new Vector3(shot.x, o.y + FinalAscentShoreFlat.Height(plan, shot.x - o.x, shot.z - o.z) + 0.04f, shot.z);
                }
            }
            Vector3 hub = new Vector3(box.center.x, box.max.y, box.center.z);
            var floats = new[] { FlatTinted(shell, FindRope, 920), FlatTinted(shell, FindFloats[0], 921), FlatTinted(shell, FindFloats[1], 922) };
            var mesh = FinalAscentFindKit.Net(under, hub, seed);
            var net = FlatFindObject(cells.At(hub.x - o.x, hub.z - o.z), "TFA_FindNet", mesh, floats, hub, Quaternion.identity, -1);
            built.Nets.Add(net.transform);
            // There are two to four weeds while the roll stays below 1.
            int kelps = 2 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 4) * 3f);
            for (int i = 0; i < kelps; i++)
            {
                uint at = FinalAscentSummitScree.Mix(seed, 1255, (uint)i);
                // Each weed hangs from the grid's first or last row or column, and the % keeps a
                // roll of 1 in range.
                int edge = FinalAscentSummitScree.Roll(at, 1) < 0.5f ? 0 : TongueUnder - 1;
                int across = Mathf.FloorToInt(FinalAscentSummitScree.Roll(at, 2) * TongueUnder) % TongueUnder;
                Vector3 p = FinalAscentSummitScree.Roll(at, 3) < 0.5f ? under[edge, across] : under[across, edge];
                var kelp = FlatFindObject(net.transform, "TFA_FindNetKelp", FinalAscentFloorKit.KelpMesh(), null,
                    p - Vector3.up * 0.05f, Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(at, 4), 0f), -1);
                kelp.transform.localScale = new Vector3(0.8f, Mathf.Lerp(1.2f, 2.4f, FinalAscentSummitScree.Roll(at, 5)), 0.8f);
                kelp.GetComponent<MeshRenderer>().sharedMaterials = new[] { FlatTinted(shell, FlatKelp, 500) };
                built.NetKelp.Add(kelp.transform);
            }
        }

        private static bool FlatOverhang(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.Overhang one, Vector3 o,
            FlatFloorBuilt fb, List<GameObject> big, List<GameObject> flats, string id)
        {
            // The slab prefers the flat stones and falls back to the big ones, but the posts
            // always come from big, so big must be non-empty either way.
            var stones = flats != null && flats.Count > 0 ? flats : big;
            if (stones == null || stones.Count == 0 || big == null || big.Count == 0)
            {
                return false;
            }
            uint seed = one.Seed;
            Vector3 along = FinalAscentShoreFlat.Compass(one.Dir);
            Vector3 cross = Vector3.Cross(along, Vector3.up);
            float grade = float.NegativeInfinity;
            // Takes the highest ground of nine points: the centre, the side midpoints and the
            // corners of the Long by Wide footprint (i%3-1 steps along, i/3-1 across). This lets
            // the slab clear the whole patch.
            for (int i = 0; i < 9; i++)
            {
                Vector3 at = new Vector3(one.X, 0f, one.Z) + along * (one.Long * (i % 3 - 1)) + cross * (one.Wide * (i / 3 - 1));
                grade = Mathf.Max(grade, FinalAscentShoreFlat.Height(plan, at.x, at.z));
            }
            // roof is the world height of the slab's underside.
            float roof = o.y + grade + one.Clear;

            var slab = FinalAscentSummitScree.Copy(stones[Mathf.Min(stones.Count - 1,
                Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * stones.Count))], fb.Reef, "TFA_FindOverhang" + id);
            if (!slab.activeSelf)
            {
                slab.SetActive(true);
            }
            Bounds box;
            if (!FlatLocalBounds(slab, out box))
            {
                Object.DestroyImmediate(slab);
                return false;
            }
            // LookRotation(cross) points the slab's local z across the overhang, which is why
            // want.z is the width and want.x the length.
            Quaternion rot = Quaternion.LookRotation(cross, Vector3.up)
                * Quaternion.Euler(Mathf.Lerp(-3f, 3f, FinalAscentSummitScree.Roll(seed, 2)), 0f,
                    Mathf.Lerp(-3f, 3f, FinalAscentSummitScree.Roll(seed, 3)));
            slab.transform.rotation = rot;
            // Local scale is divided by the parent's lossy scale so the slab's world size comes
            // out as want. Example: bounds 2×1×1, Long 3, Wide 1.5 and an unscaled parent give
            // want 6.4×0.8×3 and local scale 3.2×0.8×3.
            Vector3 lossy = slab.transform.parent.lossyScale;
            var want = new Vector3(2f * one.Long + 0.4f, 0.8f, 2f * one.Wide);
            slab.transform.localScale = new Vector3(
                want.x / Mathf.Max(0.001f, box.size.x) / lossy.x,
                want.y / Mathf.Max(0.001f, box.size.y) / lossy.y,
                want.z / Mathf.Max(0.001f, box.size.z) / lossy.z);
            // The slab is set down once to measure its world bounds, then shifted so their centre
            // sits over (X, Z) and their bottom sits at roof.
            slab.transform.position = o + new Vector3(one.X, 0f, one.Z);
            Bounds sat;
            if (!FlatBounds(slab, out sat))
            {
                Object.DestroyImmediate(slab);
                return false;
            }
            slab.transform.position = NadirRound16(slab.transform.position + new Vector3(
                o.x + one.X - sat.center.x, roof - sat.min.y, o.z + one.Z - sat.center.z));
            FlatSolid(slab);
            foreach (Renderer r in slab.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            fb.Stones.Add(slab);

            // A post whose bounds fail is destroyed and skipped, and the overhang still counts as
            // built.
            for (int i = 0; i < 2; i++)
            {
                uint at = FinalAscentSummitScree.Mix(seed, 225, (uint)i);
                var post = FinalAscentSummitScree.Copy(big[Mathf.Min(big.Count - 1,
                    Mathf.FloorToInt(FinalAscentSummitScree.Roll(at, 1) * big.Count))], fb.Reef, "TFA_FindOverhangPost" + id + (i == 0 ? "a" : "b"));
                if (!post.activeSelf)
                {
                    post.SetActive(true);
                }
                Bounds pbox;
                if (!FlatLocalBounds(post, out pbox))
                {
                    Object.DestroyImmediate(post);
                    continue;
                }
                // Posts stand 0.65 m in from each end of the long axis.
                Vector3 site = new Vector3(one.X, 0f, one.Z) + along * ((i == 0 ? -1f : 1f) * (one.Long - 0.65f));
                float ground = o.y + FinalAscentShoreFlat.Height(plan, site.x, site.z);
                // Each post reaches from 0.4 m below its own ground up to roof plus CoralMute.
                // Example: roof 3 and ground 1 give 2.4 m plus CoralMute.
                float least = roof + CoralMute - (ground - 0.4f);
                post.transform.rotation = Quaternion.LookRotation(cross, Vector3.up)
                    * Quaternion.Euler(0f, FinalAscentSummitScree.Roll(at, 2) < 0.5f ? 0f : FlatGrowthCull, 0f);
                Vector3 scale = post.transform.parent.lossyScale;
                post.transform.localScale = new Vector3(
                    1.56f / Mathf.Max(0.001f, pbox.size.x) / scale.x,
                    least / Mathf.Max(0.001f, pbox.size.y) / scale.y,
                    1.6f * one.Wide * Mathf.Lerp(0.7f, 0.95f, FinalAscentSummitScree.Roll(at, 3))
                        / Mathf.Max(0.001f, pbox.size.z) / scale.z);
                post.transform.position = o + site;
                Bounds wat;
                if (!FlatBounds(post, out wat))
                {
                    Object.DestroyImmediate(post);
                    continue;
                }
                post.transform.position = NadirRound16(post.transform.position + new Vector3(
                    o.x + site.x - wat.center.x, ground - 0.4f - wat.min.y, o.z + site.z - wat.center.z));
                FlatSolid(post);
                fb.Stones.Add(post);
            }
            return true;
        }

        private static GameObject FlatGiantClam(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.SeaFind one, Vector3 o,
            Transform reef, Material shell, FlatFindsBuilt built, int map, string id, int snapPlace = -1, int find = 0)
        {
            // A non-negative snapPlace makes this a snap clam, with its own mantle and glow
            // materials and a record in FinalAscentSnapClams. find is used only in that case.
            bool snap = snapPlace >= 0;
            uint seed = one.Seed;
            float wide = FinalAscentShoreFlat.ClamWide(one);
            float ground = FinalAscentShoreFlat.Height(plan, one.X, one.Z);
            // Compass steps are 22.5°, as in the loot rotation, so Dir+4 is a quarter turn. The
            // 0–7° tip is therefore about the horizontal axis square to the facing.
            Quaternion rot = Quaternion.AngleAxis(Mathf.Lerp(0f, 7f, FinalAscentSummitScree.Roll(seed, 1)),
                FinalAscentShoreFlat.Compass(one.Dir + 4))
                * Quaternion.LookRotation(FinalAscentShoreFlat.Compass(one.Dir), Vector3.up);
            // The clam is sunk by 0.231 of its width, so the depth grows with the clam.
            Vector3 sand = o + new Vector3(one.X, ground - 0.231f * wide, one.Z);
            var shellMat = FlatTinted(shell, FindClamShell, 930);
            var mantleMat = snap ? FlatTinted(shell, FindSnapMantle, 935) : FlatTinted(shell, FindMantle, 931);
            var clam = FlatFindObject(reef, "TFA_FindGiantClam" + id, FinalAscentFindKit.ClamLower(), new[] { shellMat, mantleMat }, NadirRound16(sand), rot, map);
            clam.transform.localScale = Vector3.one * wide;
            // The collider is in local units, so it scales with wide.
            var track = clam.AddComponent<BoxCollider>();
            track.center = new Vector3(0f, -0.27f, 0f);
            track.size = new Vector3(1.8f, 0.3f, 1.116f);
            var glow = snap ? built.SnapGlow : built.Glow;
            if (glow != null)
            {
                var lining = FlatFindObject(clam.transform, "TFA_FindClamGlow", FinalAscentFindKit.ClamGlow(), new[] { glow },
                    clam.transform.position, clam.transform.rotation, -1);
                lining.tag = "DoNotBake";
                lining.GetComponent<MeshRenderer>().receiveShadows = false;
            }
            var lid = FlatFindObject(clam.transform, "TFA_FindClamLid", FinalAscentFindKit.ClamLid(), new[] { shellMat }, clam.transform.TransformPoint(FinalAscentFindKit.ClamHinge), clam.transform.rotation, -1);
            if (snap)
            {
                var record = new FinalAscentSnapClams.Clam
                {
                    Find = find,
                    Shell = clam.transform,
                    Lid = lid.transform,
                    Rest = lid.transform.localRotation,
                    Open = Mathf.Lerp(40f, ClampSnapOpenMax, FinalAscentSummitScree.Roll(seed, 2)),
                    Wide = wide,
                    Phase = 6.2832f * FinalAscentSummitScree.Roll(seed, 4),
                };
                // Rest is taken before opening, so the record keeps the pose the lid was built in.
                // The lid then starts open by Open degrees about its local X.
                lid.transform.localRotation = record.Rest * Quaternion.Euler(-record.Open, 0f, 0f);
                FinalAscentSnapClams.Add(snapPlace, record);
                return clam;
            }
            // A non-snap lid is stored as (open angle, a value from 14 to 22, phase as a 0..1
            // fraction). Snap clams return earlier and never appear in built.Lids.
            built.Lids.Add(new KeyValuePair<Transform, Vector3>(lid.transform, new Vector3(
                Mathf.Lerp(ClampOpenMin, ClampOpenMax, FinalAscentSummitScree.Roll(seed, 2)),
                Mathf.Lerp(14f, 22f, FinalAscentSummitScree.Roll(seed, 3)),
                FinalAscentSummitScree.Roll(seed, 4))));
            return clam;
        }

        /// <summary>
        /// The finds' and overhangs' footprints as discs (x, z, radius) for the floor's exclusions.
        /// </summary>
        private static float[] FlatFindDiscs(FinalAscentShoreFlat.Layout plan)
        {
            // Builds flat triples of x, z and radius padded by 0.3 m. Empty find and overhang
            // lists give an empty array.
            var discs = new List<float>();
            foreach (FinalAscentShoreFlat.SeaFind one in plan.Finds)
            {
                discs.Add(one.X);
                discs.Add(one.Z);
                discs.Add(one.R + 0.3f);
            }
            foreach (FinalAscentShoreFlat.Overhang one in plan.Overhangs)
            {
                discs.Add(one.X);
                discs.Add(one.Z);
                discs.Add(one.R + 0.3f);
            }
            return discs.ToArray();
        }

        /// <summary>
        /// Places the layer's loot spots under one root: one per bottle find and per single clam-bank find, and the
        /// pearl inside the giant clam when <see cref="FinalAscentShoreFlat.PearlPlace"/> says this place holds it.
        /// Returns a one-line summary for the build log.
        /// </summary>
        private static string FlatFindLoot(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
            FlatFindsBuilt built)
        {
            var canvas = new GameObject(FlatFindLootName);
            canvas.transform.SetParent(segment, false);
            canvas.transform.SetAsLastSibling();
            bool pearl = FinalAscentShoreFlat.PearlPlace(place.Index);
            int bottles = 0;
            int loose = 0;
            int pearls = 0;
            for (int i = 0; i < plan.Finds.Count; i++)
            {
                FinalAscentShoreFlat.SeaFind one = plan.Finds[i];
                Vector3 spot;
                string kind;
                bool giant = false;
                // Bottles (Kind 5) and single clam banks (Kind 4, Look 1) get a spot over the
                // find, raised 0.12 m and 0.18 m respectively.
                if (one.Kind == 5 || (one.Kind == 4 && one.Look == 1))
                {
                    spot = o + FinalAscentShoreFlat.FindLootSpot(plan, one) + Vector3.up * (one.Kind == 4 ? 0.18f : 0.12f);
                    kind = one.Kind == 5 ? "TFA_Bottle" : "TFA_ClamBank";
                    if (one.Kind == 5) bottles++; else loose++;
                }
                else if (one.Kind == 3 && one.Look == 1 && pearl)
                {
                    // The giant clam is looked up by name, so it must have been built under
                    // TFA_ShoreFlatReef with an id equal to the find's one-based index in
                    // plan.Finds, formatted with the invariant culture. If it is missing, the spot
                    // is skipped and no pearl is counted.
                    var clamShell = segment.Find("TFA_ShoreFlatReef/TFA_FindGiantClam" + (i + 1).ToString(CultureInfo.InvariantCulture));
                    if (clamShell == null) continue;
                    spot = clamShell.TransformPoint(FinalAscentFindKit.ClamPearl);
                    kind = "TFA_GiantClam";
                    giant = true;
                    pearls++;
                }
                else continue;
                // Names use the one-based find index, the same numbering as the find objects.
                var root = new GameObject("TFA_FindLoot" + (i + 1).ToString(CultureInfo.InvariantCulture));
                root.transform.SetParent(canvas.transform, false);
                root.transform.SetPositionAndRotation(NadirRound16(spot), Quaternion.Euler(0f, 22.5f * one.Dir, 0f));
                FinalAscentSeaFindLoot add = root.AddComponent<FinalAscentSeaFindLoot>();
                add.Kind = kind;
                add.Pearl = giant;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "loot spots: {0} bottle(s), {1} clam bank item(s), {2} pearl(s){3}",
                bottles, loose, pearls,
                plan.Finds.Exists(f => f.Kind == 3 && f.Look == 1) && !pearl
                    ? " (pearl clam empty: an earlier place holds the clams' pearl)"
                    : "");
        }
    }
}
