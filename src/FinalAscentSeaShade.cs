/*
 * Tags water tiles of each mid Shore chain instance DoNotBake when, in x and z, they come within a
 * few bake cells of an occluding renderer from another chain instance whose bottom lies below a
 * height just above the water. Exclude scales the reach and height margin from the bake spacing
 * into static fields, then calls Shade per qualifying chain, so Shade must only run after Exclude
 * has set them. Shade measures the tiles, gathers the other chains' roots, collects their filtered
 * renderer bounds, and tags every tile that overlaps one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // The Shore's sea tiles that hang over parts of other blocks are tagged DoNotBake, so
    // they do not darken what lies below them; the rest of the sea stays in the bake.
    internal static class FinalAscentSeaShade
    {
        private const string Tag = "[FinalAscent]";
        private const string SeaPath = "FA_ShoreSea/WaterMesh";
        private const string NoBake = "DoNotBake";
        private const float ReachCells = 3f;
        private const float AboveCells = 5f;

        private static float Reach;
        private static float Above;

        internal static void Exclude(LayerMask occluders, float spacing)
        {
            if (!FinalAscentChain.Active)
            {
                return;
            }

            // The cell is never below 7: spacing 4 gives Reach 21 and Above 35, spacing 10 gives
            // Reach 30 and Above 50.
            float cell = Mathf.Max(spacing, 7f);
            Reach = ReachCells * cell;
            Above = AboveCells * cell;

            foreach (ChainInstance chain in FinalAscentChain.Instances)
            {
                if (!FinalAscentShoreMid.IsMid(chain))
                {
                    continue;
                }

                // A failure on one Shore is logged and the loop moves on to the next chain.
                try
                {
                    Transform sea = FinalAscentChain.AddOnParent(chain).Find(SeaPath);
                    if (sea != null)
                    {
                        Shade(chain, sea, occluders);
                    }
                }
                catch (Exception failure)
                {
                    Plugin.Log.LogWarning($"{Tag} Light bake: sea of the Shore at slot {chain.Index + 1} not checked " +
                        $"({failure.Message}) - all its tiles stay in the bake.");
                }
            }
        }

        private static void Shade(ChainInstance shore, Transform sea, LayerMask occluders)
        {
            MeshRenderer[] tiles = sea.GetComponentsInChildren<MeshRenderer>(false);
            if (tiles.Length == 0)
            {
                return;
            }

            // The highest tile top becomes the sea level; area is the union of all tile boxes.
            float level = float.MinValue;
            Bounds area = tiles[0].bounds;
            foreach (MeshRenderer tile in tiles)
            {
                Bounds box = tile.bounds;
                level = Mathf.Max(level, box.max.y);
                area.Encapsulate(box);
            }

            // Expand adds the full amount to the size, so 2 * Reach widens each side by Reach in x
            // and z only.
            area.Expand(new Vector3(2f * Reach, 0f, 2f * Reach));

            var roots = new List<Transform>();
            foreach (ChainInstance other in FinalAscentChain.Instances)
            {
                if (!ReferenceEquals(other, shore))
                {
                    AddRoot(roots, other.Root);
                    AddRoot(roots, other.Terrain);
                }
            }

            Transform ownRoot = shore.Root.transform;
            Transform ownTerrain = shore.Terrain.transform;

            // Parts of other blocks below the sea surface and near the sea.
            var below = new List<Bounds>();
            foreach (Transform root in roots)
            {
                // A root nested under another collected root is skipped, since the ancestor's
                // child search already returns its renderers.
                if (roots.Exists(r => r != root && root.IsChildOf(r)))
                {
                    continue;
                }

                foreach (MeshRenderer part in root.GetComponentsInChildren<MeshRenderer>(false))
                {
                    Bounds box = part.bounds;
                    // With level 12 and Above 35, any part whose bottom is at 47 or higher is
                    // skipped, as is any part outside the widened area in x or z.
                    if (box.min.y >= level + Above || box.max.x < area.min.x || box.min.x > area.max.x ||
                        box.max.z < area.min.z || box.min.z > area.max.z)
                    {
                        continue;
                    }

                    Transform place = part.transform;
                    // Parts under this Shore's own root or terrain never count, nor do renderers
                    // the bake filter rejects.
                    if (!place.IsChildOf(ownRoot) && !place.IsChildOf(ownTerrain) && FinalAscentBakeFilter.Renderer(part, occluders))
                    {
                        below.Add(box);
                    }
                }

                FinalAscentKeepAlive.Tick();
            }

            int shaded = 0;
            foreach (MeshRenderer tile in tiles)
            {
                Bounds box = tile.bounds;
                // Each tile is widened by Reach on every side; boxes that merely touch the edge
                // still count.
                float fromX = box.min.x - Reach;
                float toX = box.max.x + Reach;
                float fromZ = box.min.z - Reach;
                float toZ = box.max.z + Reach;
                foreach (Bounds part in below)
                {
                    if (part.max.x >= fromX && part.min.x <= toX && part.max.z >= fromZ && part.min.z <= toZ)
                    {
                        // One overlapping part is enough, and the break keeps each tile counted
                        // once.
                        tile.gameObject.tag = NoBake;
                        shaded++;
                        break;
                    }
                }
            }

            Plugin.Log.LogInfo($"{Tag} Light bake: Shore at slot {shore.Index + 1} - {shaded} of {tiles.Length} sea tiles hang over " +
                $"other blocks ({below.Count} parts below sea level {level:F1} + {Above:0}) and stay out of the bake; the rest " +
                "keeps the water's vanilla light.");
        }

        private static void AddRoot(List<Transform> roots, GameObject root)
        {
            // Null objects and transforms already in the list are not added again.
            if (root != null && !roots.Contains(root.transform))
            {
                roots.Add(root.transform);
            }
        }
    }
}
