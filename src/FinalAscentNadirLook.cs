using UnityEngine;

namespace TrueFinalAscent;

// Holes are re-clad from the next chain. Which stone depends on that chain's kind.
internal static class FinalAscentNadirLook {
    /// <summary>
    /// Materials queued at 2450 or later are treated as not opaque. In Unity that is the AlphaTest
    /// queue and beyond, so cutout and transparent materials fail, while Geometry (2000) passes.
    /// </summary>
    private const int OpaqueBelow = 2450;

    private static string[] TopNames(ChainKind kind) {
        switch (kind) {
            case ChainKind.Tropics: return new[] { "M_Rock" };
            case ChainKind.Roots: return new[] { "M_Forest_rock", "M_Forest_rock_Bald" };
            case ChainKind.Alpine: return new[] { "M_Rock_ice" };
            case ChainKind.Mesa: return new[] { "M_DesertSand" };
            case ChainKind.Caldera: return new[] { "M_Rock_Volcano" };
            case ChainKind.Kiln: return new[] { "M_Rock_Volcano" };
            case ChainKind.Gloom: return new[] { "M_SwampRock_Swampy", "M_SwampRock_Swampy_1", "M_SwampRock_Swampy_2" };
            case ChainKind.Citadel: return new[] { "M_SwampRock_Swampy", "M_Petrified_Stone" };
            default: return null;
        }
    }

    private static string[] RockNames(ChainKind kind) {
        switch (kind) {
            case ChainKind.Roots: return new[] { "M_Forest_rock", "M_Forest_rock_Bald" };
            // The same names as TopNames, but in a different order, so the rock prefers _2 before
            // _1.
            case ChainKind.Gloom: return new[] { "M_SwampRock_Swampy", "M_SwampRock_Swampy_2", "M_SwampRock_Swampy_1" };
            default: return TopNames(kind);
        }
    }

    // Pick a surface at the end of the next chain. When it yields nothing opaque, take any surface instead
    // so a hole is never left without cover.
    internal static bool Pick(int i, ChainInstance next, out Material top, out Material rock, out string from) {
        top = null;
        rock = null;
        from = "ground";
        if (next == null || next.Root == null) {
            return false;
        }
        // A null ModId marks a stock chain, and only stock chains get the kind-specific choices
        // below.
        bool stock = next.ModId == null;

        // An inter-run pair stands on bare footing, which has no controllers or ground of its own to read.
        // Clad it in that footing so the plank reads as one place.
        if (stock && next.Kind == ChainKind.Citadel && FinalAscentSolo.BuildsFooting(i)) {
            foreach (MeshRenderer r in next.Root.GetComponentsInChildren<MeshRenderer>(true)) {
                // Only pieces named with the FA_CitadelFooting prefix are read, and the first
                // solid one wins.
                if (r.name.StartsWith("FA_CitadelFooting", System.StringComparison.Ordinal) && Solid(r.sharedMaterial)) {
                    top = r.sharedMaterial;
                    rock = top;
                    from = "footing";
                    break;
                }
            }
        }
        // A Nadir chain borrows its own stone.
        else if (stock && next.Kind == ChainKind.Nadir) {
            Material own = FinalAscentNadirBlock.StoneOf(next.Root);
            if (Solid(own)) {
                top = own;
                rock = own;
                from = "stone";
            }
        }
        // The Kiln throws its lids open and the hole above shows them from below. Clad the hole in that open
        // floor so the plank reads as the same place, not a hole cut in forest above a volcano.
        else if (stock && next.Kind == ChainKind.Kiln) {
            Transform model = next.Root.transform.Find("VolcanoModel");
            // If the model is absent, cone stays null and the general search below takes over.
            Material cone = model != null ? FinalAscentExitLip.Largest(model.gameObject) : null;
            if (Solid(cone)) {
                top = cone;
                rock = cone;
                from = "cone";
            }
        }

        // This is reached when none of the stock special cases found a solid material, or for
        // modded chains, which skip straight to the largest-surface search.
        if (top == null) {
            GameObject under = next.Terrain != null ? next.Terrain : next.Root;
            int terrain = 1 << FinalAscentGapFill.TerrainLayer;
            int map = 1 << FinalAscentGapFill.MapLayer;
            if (stock) {
                top = Named(under, next.Root, terrain | map, TopNames(next.Kind));
                rock = Named(under, next.Root, map | terrain, RockNames(next.Kind))
                    ?? top;
                from = "named";
            }
            // Judged over the whole chain as well, not the Terrain root alone, which may hold no mesh of its own.
            // Water, lava and anything inside a respawn chest are already excluded.
            if (top == null) {
                top = Largest(under, terrain) ?? Largest(next.Root, terrain);
                from = "largest";
            }
            if (rock == null) {
                // Rock falls back to the map layer, then the whole root, then top.
                rock = Largest(under, map) ?? Largest(next.Root, map) ?? top;
            }
            // Either stone serves the hole, so take whichever the chain has.
            top = top ?? rock;
            if (top == null) {
                // This last resort drops the opacity and exclusion filters, so some cover is still
                // returned.
                top = FinalAscentGapFill.GroundMaterial(under, FinalAscentGapFill.TerrainLayer)
                    ?? FinalAscentGapFill.GroundMaterial(next.Root, FinalAscentGapFill.TerrainLayer);
                rock = FinalAscentGapFill.GroundMaterial(under, FinalAscentGapFill.MapLayer)
                    ?? FinalAscentGapFill.GroundMaterial(next.Root, FinalAscentGapFill.MapLayer)
                    ?? top;
                top = top ?? rock;
                from = "unfiltered";
            }
        }
        // The Shore covers its holes with the top surface for the rock as well.
        if (stock && next.Kind == ChainKind.Shore) {
            // Top and rock are kept the same here, even if top came from a fallback.
            rock = top;
        }
        // False means either material is missing. The out values may still hold a partial pick.
        return top != null && rock != null;
    }

    // Something a hole can honestly mirror. Water, lava and the decals and clouds laid over it are never the
    // bed, and the render queue or the names give them away.
    internal static bool Solid(Material m) {
        if (m == null || m.renderQueue >= OpaqueBelow) {
            return false;
        }
        // With no shader, only the material name is checked.
        string shader = m.shader != null ? m.shader.name : "";
        foreach (string word in Unfit) {
            if (m.name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0
                || shader.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// These are matched as case-insensitive substrings of the material or shader name, so a name
    /// like "Waterfall" is excluded too.
    /// </summary>
    private static readonly string[] Unfit = {
        "Water", "Lava", "Magma", "Liquid", "Decal", "Fog", "Glow", "Fire", "Smoke", "Particle",
        "Cloud", "Foam", "Ghost", "Transparent", "Glass", "Sky",
    };

    // First known name that resolves, its home before the bare Map root.
    private static Material Named(GameObject under, GameObject root, int layers, string[] names) {
        if (names == null) {
            return null;
        }
        foreach (string want in names) {
            // A known name is looked for under the terrain first. The whole root is searched only
            // when it differs, so nothing is scanned twice.
            Material m = Scan(under, layers, want)
                ?? (root != under ? Scan(root, layers, want) : null);
            if (m != null) {
                return m;
            }
        }
        return null;
    }

    // The solid material of the biggest piece on these layers.
    private static Material Largest(GameObject under, int layers) {
        return Scan(under, layers, null);
    }

    // The material name argument makes the same test serve both the cover fallback and the named-rock hunt.
    private static Material Scan(GameObject under, int layers, string name) {
        if (under == null) {
            return null;
        }
        Material pick = null;
        float footprint = 0f;
        foreach (MeshRenderer r in under.GetComponentsInChildren<MeshRenderer>(true)) {
            // The layer is tested as a bit in the mask. For example, layer 8 needs bit 256 set.
            if ((layers & (1 << r.gameObject.layer)) == 0 || r.name.Contains("Wall")) {
                continue;
            }
            Material candidate = null;
            foreach (Material m in r.sharedMaterials) {
                // && binds tighter than ||, so a null slot is always skipped, and the name filter
                // applies only when a name is given.
                if (m == null || name != null && Plain(m.name) != name) {
                    continue;
                }
                if (!Solid(m)) {
                    continue;
                }
                candidate = m;
                break;
            }
            // The cheaper material test runs first. Respawn chests, lava, FA_ pieces, water and
            // hidden parts are then dropped.
            if (candidate == null || Skipped(r.transform, under.transform)
                || r.GetComponentInParent<RespawnChest>(true) != null
                || r.GetComponentInParent<Lava>(true) != null
                || FinalAscentSolo.UnderHidden(r.transform)) {
                continue;
            }
            Vector3 size = r.bounds.size;
            // Only the horizontal world-space extent counts, so a tall thin cliff does not beat a
            // broad floor. For example, 10 x 4 = 40 wins over 3 x 12 = 36, whatever the heights.
            // The comparison is strict, so the first of equal spans is kept.
            float span = size.x * size.z;
            if (span > footprint) {
                footprint = span;
                pick = candidate;
            }
        }
        return pick;
    }

    // Our own pieces are named FA and water is never ground, so neither masks the rock around them.
    private static bool Skipped(Transform part, Transform top) {
        // The walk stops at the scanned root, so FA_ or Water names above it never exclude
        // anything.
        for (Transform t = part; t != null && t != top; t = t.parent) {
            if (t.name.StartsWith("FA_", System.StringComparison.Ordinal)
                || t.name.IndexOf("Water", System.StringComparison.Ordinal) >= 0) {
                return true;
            }
        }
        return false;
    }

    private static string Plain(string name) {
        // Strips the " (Instance)" suffix, so "M_Rock (Instance)" compares equal to "M_Rock".
        return name.EndsWith(" (Instance)", System.StringComparison.Ordinal)
            ? name.Substring(0, name.Length - " (Instance)".Length)
            : name;
    }
}
