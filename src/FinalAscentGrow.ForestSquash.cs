/*
 * Squashes a forest section's wall and camp-wall meshes along the ForestSquash height curve,
 * rebuilds their colliders, and shifts the camp, the statue and the weathering zones to match.
 * Prop spawners are then remapped or split into layers, and a fingerprint of the whole run is
 * logged. SquashForest drives the run. ChunksOf supplies the meshes, StretchForestZone moves the
 * zone ceilings, and HeightRange measures a chunk's world height span.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        static void SquashForest(ChainInstance place, ForestLayout lay,
            Transform root, Transform wall, Transform camp, Transform statue,
            List<ForestSpawner> spawners, float dH)
        {
            Vector3 up = new Vector3(0f, dH, 0f);
            // The closure binds dH, so helpers like Remap and Squash can take a one-argument
            // height map.
            Func<float, float> squash = y => ForestSquash(y, dH);

            Transform extra = Need(root, lay.CampWall);

            MeshCollider wallCol = wall.GetComponent<MeshCollider>();
            PhysicsMaterial wallMat = wallCol != null ? wallCol.sharedMaterial : null;

            List<MeshFilter> wallChunks = ChunksOf(wall);
            List<MeshFilter> extraChunks = ChunksOf(extra);
            var chunks = new List<MeshFilter>(wallChunks);
            chunks.AddRange(extraChunks);

            // The seam report is taken over wall and camp-wall chunks together before either set
            // is reshaped, and it only feeds the log line.
            string seams = SquashSeams(chunks, squash, ForestSliceLow);

            // Wall chunks get a zero offset, while camp-wall chunks are also given the full dH
            // lift, the same as the camp itself further down.
            uint wallPrint = Squash(wallChunks, squash, default(Vector3));
            uint campPrint = Squash(extraChunks, squash, up);

            // Moving a chunk does not move its collider, and the
            // collider is what a body lands on.
            DropCollider(wall.gameObject);
            // Both old colliders go before any new one is built, so only the reshaped meshes
            // remain as surfaces.
            DropCollider(extra.gameObject);

            foreach (MeshFilter chunk in wallChunks)
            {
                MeshRenderer r = chunk.GetComponent<MeshRenderer>();
                // Each chunk gets a collider built from its current mesh and renderer materials.
                // Camp-wall chunks also take the wall's physics material, which is null if the
                // wall had no MeshCollider.
                ColliderFor(chunk.transform, chunk.sharedMesh,
                    r != null ? r.sharedMaterials : null, wallMat);
            }
            foreach (MeshFilter chunk in extraChunks)
            {
                MeshRenderer r = chunk.GetComponent<MeshRenderer>();
                ColliderFor(chunk.transform, chunk.sharedMesh,
                    r != null ? r.sharedMaterials : null, wallMat);
            }

            Move(place, camp, up, true);

            float stepShift = 0f;
            if (statue != null)
            {
                // The statue moves by as much as the curve moves its median height, rounded by
                // Round16. The same value goes into the fingerprint.
                stepShift = Round16(ForestSquash(lay.StatueMedian, dH) - lay.StatueMedian);
                Move(place, statue, new Vector3(0f, stepShift, 0f), true);
            }

            float zoneShift = StretchForestZone(root, lay, dH, 0f);

            int spawnersMoved = 0, spawnersCleared = 0;
            foreach (ForestSpawner f in spawners)
            {
                // Spawners with no row are left untouched and are not counted.
                if (f.Row == null) continue;
                ForestRole role = f.Row.Value.Role;

                PropSpawner sp = f.Spawner;
                SquashSplit q = SquashPlan(f.Row.Value, sp.nrOfSpawns, dH);

                bool foot = q.Foot;

                // A null Canopy list counts as empty, so only Big spawners are canopy then.
                bool canopy = role == ForestRole.Big
                    || Array.IndexOf(lay.Canopy ?? new string[0], f.Row.Value.Path) >= 0;

                // Foot and canopy spawners keep their baked instances and counts and are only
                // remapped. They don't count toward spawnersMoved.
                if (foot || canopy)
                {
                    Remap(sp.transform, squash);
                    continue;
                }

                // Clear the baked instances before adding the layers.
                spawnersCleared += ClearBaked(sp);

                // The band layer is a copy tagged "s". It is shifted by BandShift and limited to
                // BandMin to BandMax, with q.Band spawns.
                if (q.Band > 0)
                {
                    PropSpawner sp2 = MakeTile(place, sp, "s")
                        .GetComponent<PropSpawner>();
                    Move(place, sp2.transform, new Vector3(0f, q.BandShift, 0f), false);
                    Remap(sp2.transform, squash);
                    Window(sp2, q.BandMin, q.BandMax);
                    SetCount(sp2, q.Band);
                    Noise(sp2, 1, 0f, 0f);
                }
                // The top layer is a copy tagged "t". It is lifted by the full dH and windowed
                // from TopMin upward with no ceiling.
                if (q.Top > 0)
                {
                    PropSpawner sp3 = MakeTile(place, sp, "t")
                        .GetComponent<PropSpawner>();
                    Move(place, sp3.transform, up, false);
                    Remap(sp3.transform, squash);
                    Window(sp3, q.TopMin, float.PositiveInfinity);
                    SetCount(sp3, q.Top);
                }

                // The original spawner keeps only what lies below ForestBandLow, with q.Original
                // spawns.
                Remap(sp.transform, squash);
                Window(sp, float.NegativeInfinity, ForestBandLow);
                SetCount(sp, q.Original);
                spawnersMoved++;
            }

            int tiles = TileCountOf(place);

            uint print = Print(wallPrint, campPrint,
                wallChunks.Count, extraChunks.Count,
                tiles, spawnersMoved,
                stepShift, zoneShift);

            LogPrint(place, "squash [" + ForestBandLow.ToString("F0", CultureInfo.InvariantCulture)
                + ", " + ForestBandHigh.ToString("F0", CultureInfo.InvariantCulture) + "] dH " + dH.ToString("F0", CultureInfo.InvariantCulture)
                + " " + string.Format("chunks {0}/{1} tiles {2} spawners {3} cleared {4} {5}",
                    wallChunks.Count, extraChunks.Count, tiles, spawnersMoved, spawnersCleared, seams),
                print);
        }

        // Widen a weathering zone the squash has not taken. Its ceiling
        // moves like the world beneath it.
        static float StretchForestZone(Transform root, ForestLayout lay,
            float dH, float run)
        {
            Transform zoneTr = root.Find(lay.Zone);
            WindChillZone wind = zoneTr != null
                ? zoneTr.GetComponent<WindChillZone>() : null;
            if (wind == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow " + lay.Kind
                    + ": zone '" + lay.Zone + "' not found - left as it is.");
                return 0f;
            }

            // extents.y is half the zone height, so this is the world height of the zone's top.
            float top = zoneTr.position.y + wind.windZoneBounds.extents.y;
            // The ceiling moves by however far ForestMap carries the top. For example, if the top
            // is 100 and it maps to 130, up is 30 after rounding.
            float up = Round16(ForestMap(top, lay.Cut, dH) - top);

            var kids = new List<Transform>();
            // Children are collected into a list first and passed as an array to every StretchZone
            // call.
            foreach (Transform c in zoneTr) kids.Add(c);

            StretchZone(zoneTr, Vector3.up, up, kids.ToArray());
            // SquashForest passes run 0, so the forward stretch is skipped on that path.
            if (run > 0f) StretchZone(zoneTr, Vector3.forward, run, kids.ToArray());

            // Extra zones are stretched only when dH is positive. Each one gets the same up shift,
            // and missing ones are warned about and skipped.
            for (int g = 0; dH > 0f && lay.MoreZones != null && g < lay.MoreZones.Length; g++)
            {
                Transform more = root.Find(lay.MoreZones[g]);
                if (more == null)
                {
                    Plugin.Log.LogWarning(Tag + " Grow " + lay.Kind
                        + ": zone '" + lay.MoreZones[g] + "' not found - left as it is.");
                    continue;
                }
                var moreKids = new List<Transform>();
                foreach (Transform c in more) moreKids.Add(c);
                StretchZone(more, Vector3.up, up, moreKids.ToArray());
                if (run > 0f) StretchZone(more, Vector3.forward, run, moreKids.ToArray());
            }
            return up;
        }

        // Every direct child with a mesh, leaving out the pieces this mod
        // added itself.
        static List<MeshFilter> ChunksOf(Transform wall)
        {
            var chunks = new List<MeshFilter>();
            foreach (Transform c in wall)
            {
                MeshFilter mf = c.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null
                    && !c.name.StartsWith("TFA_", StringComparison.Ordinal))
                    chunks.Add(mf);
            }
            return chunks;
        }

        // A chunk's world height span: by its vertices when the mesh can
        // be read, else by the eight corners of its bounds.
        static bool HeightRange(MeshFilter chunk, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            Mesh mesh = chunk.sharedMesh;
            Matrix4x4 toWorld = chunk.transform.localToWorldMatrix;

            if (mesh.isReadable)
            {
                foreach (Vector3 v in mesh.vertices)
                {
                    float y = toWorld.MultiplyPoint3x4(v).y;
                    min = Mathf.Min(min, y);
                    max = Mathf.Max(max, y);
                }
                // An empty vertex array leaves min at MaxValue and max at MinValue, so the method
                // reports failure.
                return max >= min;
            }

            Bounds box = mesh.bounds;
            for (int k = 0; k < 8; k++)
            {
                // Each of the three low bits of k picks the sign on one axis. For example, k = 5
                // (binary 101) gives the corner at +x, -y, +z.
                Vector3 corner = box.center + Vector3.Scale(box.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                float y = toWorld.MultiplyPoint3x4(corner).y;
                min = Mathf.Min(min, y);
                max = Mathf.Max(max, y);
            }
            // Bounds always give eight corners, so this path never fails.
            return true;
        }
    }
}
