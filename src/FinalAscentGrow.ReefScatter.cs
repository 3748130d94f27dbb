using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// The shell banks. Each bank gets 25-49 small shells, denser toward its middle, and one
    /// to three big ones where a big look exists. Each tide pool without a cabin mound gets
    /// four small shells. The first shell look found is handed out for the other dressings.
    /// </summary>
    private static string FlatBanks(FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, FlatCells cells, out Material shellLook, out List<FinalAscentFloorKit.Template> small, out List<FinalAscentFloorKit.Template> big)
    {
        // The shell props are sorted by name: anything with "Big" in it goes to the big group.
        var items = FlatShellProps(segment);
        small = [];
        big = [];
        foreach (var item in items)
        {
            var isBig = item.name.IndexOf("Big", StringComparison.OrdinalIgnoreCase) >= 0;

            // Big shells are read without their bandage child.
            var template = FinalAscentFloorKit.TemplateOf(item, isBig ? "HomeShell_NoBandage" : null);
            if (template != null)
            {
                (isBig ? big : small).Add(template);
            }
        }

        // The look is picked before the empty check, so it is null only when there are no
        // templates at all. Both lists are always assigned, even if empty.
        shellLook = small.Count > 0 ? small[0].Looks[0] : big.Count > 0 ? big[0].Looks[0] : null;
        if (small.Count + big.Count == 0)
        {
            return "no shell mesh - no shell banks";
        }

        // No small variant: the big ones stand in.
        if (small.Count == 0)
        {
            // This aliases the big list rather than copying it; big keeps its entries, so the big
            // shells below still run.
            small = big;
        }

        int pileParts = 0, largeParts = 0;
        foreach (var spot in plan.Banks)
        {
            // 25-49 small shells through the bank, denser toward the middle.
            var count = 25 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(spot.Seed, 1) * 25f);
            for (var i = 0; i < count; i++)
            {
                // Salts 1457, 1458 and 1459 keep the small, big and pool streams apart when they
                // share a seed.
                var r = FinalAscentSummitScree.Mix(spot.Seed, 1457, (uint)i);
                // An exponent of 0.8 crowds the middle more than an even spread over the area
                // would. A roll of 0.5 lands at about 0.57 R, where an even spread (square root)
                // would put it at about 0.71 R.
                var radius = spot.R * Mathf.Pow(FinalAscentSummitScree.Roll(r, 1), 0.8f);
                var angle = Mathf.PI * 2f * FinalAscentSummitScree.Roll(r, 2);
                pileParts += FlatShell(plan, o, cells, small, r, spot.X + (radius * Mathf.Cos(angle)), spot.Z + (radius * Mathf.Sin(angle)), Mathf.Lerp(0.8f, RestPondDip, FinalAscentSummitScree.Roll(r, 3)));
            }

            // One to three big shells across the same bank.
            var bigCount = big.Count > 0 ? 1 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(spot.Seed, 2) * 3f) : 0;
            for (var i = 0; i < bigCount; i++)
            {
                var r = FinalAscentSummitScree.Mix(spot.Seed, 1458, (uint)i);
                var radius = spot.R * FinalAscentSummitScree.Roll(r, 1);
                var angle = Mathf.PI * 2f * FinalAscentSummitScree.Roll(r, 2);
                largeParts += FlatShell(plan, o, cells, big, r, spot.X + (radius * Mathf.Cos(angle)), spot.Z + (radius * Mathf.Sin(angle)), Mathf.Lerp(0.9f, 1.2f, FinalAscentSummitScree.Roll(r, 3)));
            }
        }

        // Four small shells inside each tide pool's inner ring.
        var poolParts = 0;
        foreach (var index in plan.Pools)
        {
            // A pool that carries a cabin mound gets none.
            if (FlatPoolNest(plan, index))
            {
                continue;
            }

            var island = plan.Islands[index];
            const int Per = 4;
            for (var i = 0; i < Per; i++)
            {
                var r = FinalAscentSummitScree.Mix(island.Seed, 1459, (uint)i);
                // An even radius, so these cluster toward the pool's centre, inside 0.6 of its
                // radius.
                var radius = 0.6f * island.PoolR * FinalAscentSummitScree.Roll(r, 1);
                var angle = Mathf.PI * 2f * FinalAscentSummitScree.Roll(r, 2);
                poolParts += FlatShell(plan, o, cells, small, r, island.PoolX + (radius * Mathf.Cos(angle)), island.PoolZ + (radius * Mathf.Sin(angle)), 1f);
            }
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} shell bank(s): {1} shells, {2} snail shells; {3} shells in tide pools", plan.Banks.Count, pileParts, largeParts, poolParts);
    }

    /// <summary>Whether a cabin mound nest (look 2) sits on the given pool island.</summary>
    private static bool FlatPoolNest(FinalAscentShoreFlat.Layout plan, int island)
    {
        foreach (var nest in plan.Nests)
        {
            // Here a nest's Seed is compared with the island index.
            if (nest.Look == 2 && nest.Seed == island)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The props listed by the plateau's shell spawner, without duplicates.</summary>
    private static List<GameObject> FlatShellProps(Transform segment)
    {
        List<GameObject> props = [];
        var prop = ShoreFind(segment, "Default/PlateauProps/SeaShells");
        var spawner = prop == null ? null : prop.GetComponent<PropSpawner>();
        // The override list wins only when flagged and not null; otherwise the spawner's own props
        // are used.
        var pool = spawner == null ? null : spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
        // A missing segment, spawner or list gives an empty result.
        foreach (var item in pool ?? [])
        {
            // Duplicates are dropped so each distinct prop is equally likely in the draws.
            if (item != null && !props.Contains(item))
            {
                props.Add(item);
            }
        }

        return props;
    }

    /// <summary>One scattered shell, drawn from the given looks; returns the part count.</summary>
    private static int FlatShell(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, List<FinalAscentFloorKit.Template> looks, uint s, float x, float z, float scale)
    {
        var height = FinalAscentShoreFlat.Height(plan, x, z);
        // Min keeps the index in range should the roll reach 1.
        var look = looks[Mathf.Min(looks.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 4) * looks.Count))];
        // Up to ±10 degrees of tilt on x and z, any yaw.
        var turn = Quaternion.Euler(20f * FinalAscentSummitScree.Roll(s, 5) - 10f, 360f * FinalAscentSummitScree.Roll(s, 6), 20f * FinalAscentSummitScree.Roll(s, 7) - 10f);
        FlatVisual(cells.Small(x, z), "TFA_Shell", look, look.Looks, o + new Vector3(x, height - 0.03f, z), turn, scale);
        return 1;
    }

    /// <summary>
    /// Starfish: one per planned sand spot, up to two on each coral head, and one on top of
    /// some garden stones. All of them are tinted copies of the shell material.
    /// </summary>
    private static string FlatStars(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, FlatFloorBuilt fb, Material shell)
    {
        if (shell == null)
        {
            return "no shell material - no starfish";
        }

        var star = new FinalAscentFloorKit.Template { Mesh = FinalAscentFloorKit.StarMesh(), Local = Matrix4x4.identity };

        var onSand = 0;
        foreach (var spot in plan.Stars)
        {
            var height = FinalAscentShoreFlat.Ground(plan, spot.X, spot.Z);
            var look = FlatTinted(shell, FlatStarColours[Mathf.Clamp(spot.Look, 0, FlatStarColours.Length - 1)], GiantFrom + spot.Look);
            FlatVisual(cells.Small(spot.X, spot.Z), "TFA_Starfish", star, [look], o + new Vector3(spot.X, height + HullTeeReach, spot.Z), Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(spot.Seed, 1), 0f), Mathf.Lerp(CoralMute, 0.6f, FinalAscentSummitScree.Roll(spot.Seed, 2)));
            onSand++;
        }

        // Zero to two starfish per coral head, on its perches or at its foot, each in a
        // randomly picked band colour.
        var onCoral = 0;
        // Heads and corals are paired by index; the loop stops at the shorter list.
        for (var i = 0; fb != null && i < fb.Heads.Count && i < plan.Corals.Count; i++)
        {
            var r = FinalAscentSummitScree.Mix(plan.Corals[i].Seed, 1447, 0);
            var head = fb.Heads[i];
            var area = FinalAscentSummitScree.Roll(r, 1);
            // Roughly 40% get two, 40% one, 20% none.
            var count = area < 0.4f ? 2 : area < 0.8f ? 1 : 0;

            // A head without perches shows one at most.
            var perches = head.Perches.Count;
            count = perches > 0 ? count : Mathf.Min(count, 1);

            for (var k = 0; k < count; k++)
            {
                // Each further starfish reads band, offset, tilt, yaw and size from channels
                // shifted by ReefShells. The side roll (channel 3) is shared, and k steps on from
                // it instead.
                var r0 = ReefShells * k;
                var band = Mathf.Min(FlatStarColours.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 2 + r0) * FlatStarColours.Length));
                // Indices run over the perches plus one extra slot, where index == perches means
                // the foot. Example: 3 perches with a pick of 2 gives perch 2 for k = 0 and the
                // foot for k = 1. With no perches, side is 0, which is the foot.
                var side = perches > 0 ? (Mathf.Min(perches - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 3) * perches)) + k) % (perches + 1) : perches;
                var at = side < perches ? head.Perches[side] : head.Foot;
                // Jitter is only along x, ±0.2.
                at.x += 0.2f * (2f * FinalAscentSummitScree.Roll(r, 4 + r0) - 1f);
                // The target point is in world space, so o is subtracted before looking up the
                // cell.
                FlatVisual(cells.Small(at.x - o.x, at.z - o.z), "TFA_Starfish", star, [FlatTinted(shell, FlatStarColours[band], GiantFrom + band)], at, Quaternion.Euler(10f * FinalAscentSummitScree.Roll(r, 4 + r0) - 5f, 360f * FinalAscentSummitScree.Roll(r, 5 + r0), 0f), Mathf.Lerp(0.3f, 0.45f, FinalAscentSummitScree.Roll(r, 6 + r0)));
                onCoral++;
            }
        }

        // About 60% of the garden stones get one on their top surface, found by a downward
        // ray against the stone's own colliders after the transforms are synced.
        var onStones = 0;
        if (fb != null && fb.Stones.Count > 0)
        {
            // Stones placed earlier this frame must have their colliders moved before the ray is
            // cast, or it would miss them.
            Physics.SyncTransforms();
            for (var i = 0; i < fb.Stones.Count; i++)
            {
                var stone = fb.Stones[i];
                var r = FinalAscentSummitScree.Mix(plan.Seed, 1448, (uint)i);
                if (stone == null || FinalAscentSummitScree.Roll(r, 1) >= 0.6f || !FlatBounds(stone, out var bounds))
                {
                    continue;
                }

                // The ray starts 1 above the stone's top, within a quarter of its half-width from
                // the centre. With the length set to the stone's height plus 2, it reaches past
                // the bottom.
                var from = new Vector3(bounds.center.x + (0.25f * bounds.extents.x * (2f * FinalAscentSummitScree.Roll(r, 2) - 1f)), bounds.max.y + 1f, bounds.center.z + (0.25f * bounds.extents.z * (2f * FinalAscentSummitScree.Roll(r, 3) - 1f)));
                if (FlatTopOf(stone, from, bounds.size.y + 2f, out var at))
                {
                    var band = Mathf.Min(FlatStarColours.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 4) * FlatStarColours.Length));
                    // 0.02 down so the starfish sits into the surface.
                    FlatVisual(cells.Small(at.x - o.x, at.z - o.z), "TFA_Starfish", star, [FlatTinted(shell, FlatStarColours[band], GiantFrom + band)], at + (Vector3.down * 0.02f), Quaternion.Euler(10f * FinalAscentSummitScree.Roll(r, 5) - 5f, 360f * FinalAscentSummitScree.Roll(r, 6), 0f), Mathf.Lerp(0.3f, 0.5f, FinalAscentSummitScree.Roll(r, 7)));
                    onStones++;
                }
            }
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} starfish on the sand, {1} on coral heads, {2} on garden stones", onSand, onCoral, onStones);
    }

    /// <summary>
    /// The highest hit of <paramref name="solid"/>'s own enabled, active colliders along a
    /// downward ray from <paramref name="from"/>; other objects are never considered.
    /// </summary>
    private static bool FlatTopOf(GameObject solid, Vector3 from, float length, out Vector3 at)
    {
        at = from;
        var reached = false;
        var ray = new Ray(from, Vector3.down);
        // Inactive children are fetched too, then filtered by enabled and activeInHierarchy.
        foreach (var collider in solid.GetComponentsInChildren<Collider>(true))
        {
            // Only the highest hit across the colliders is kept.
            if (collider.enabled && collider.gameObject.activeInHierarchy && collider.Raycast(ray, out var hit, length) && (!reached || hit.point.y > at.y))
            {
                at = hit.point;
                reached = true;
            }
        }

        return reached;
    }

    /// <summary>
    /// Sea anemones: two to four on each coral head, on its perches or around its foot,
    /// drawn from the anemone templates and tinted from the anemone palette.
    /// </summary>
    private static string FlatAnemones(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, FlatFloorBuilt fb)
    {
        var models = FinalAscentFloorKit.Anemones;
        if (models.Count == 0)
        {
            return "no tropics template - no anemones";
        }

        var anemones = 0;
        for (var i = 0; fb != null && i < fb.Heads.Count && i < plan.Corals.Count; i++)
        {
            var r = FinalAscentSummitScree.Mix(plan.Corals[i].Seed, 42208, 0);
            var head = fb.Heads[i];
            var area = FinalAscentSummitScree.Roll(r, 1);
            // Roughly 20% get four, 40% three, 40% two.
            var count = area < 0.2f ? 4 : area < 0.6f ? 3 : 2;

            // On the perches when the head has any, otherwise ringed around its foot.
            var perches = head.Perches.Count;
            for (var k = 0; k < count; k++)
            {
                // Without perches, the first anemone sits at the foot. The others go 0.6 out at
                // compass indices stepped by 4 from a random base of 0-15. With perches, each
                // draws its own perch, and two may share one.
                var at = perches <= 0
                    ? head.Foot + (k > 0 ? FinalAscentShoreFlat.Compass(Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 2) * 16f) + (k * 4)) * 0.6f : Vector3.zero)
                    : head.Perches[Mathf.Min(perches - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 2 + k) * perches))];
                var look = models[Mathf.Min(models.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 4 + k) * models.Count))];
                var colour = Mathf.Min(FlatAnemoneColours.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(r, 6 + k) * FlatAnemoneColours.Length));
                // The height floor avoids dividing by zero; the scale then makes each anemone
                // 0.4-0.8 tall whatever its template height.
                var height = Mathf.Max(0.001f, look.Height);
                var scale = Mathf.Lerp(0.4f, 0.8f, FinalAscentSummitScree.Roll(r, 8 + k)) / height;

                // Sunk slightly into a perch, a touch less on bare ground.
                var place = at + new Vector3(0.2f * (2f * FinalAscentSummitScree.Roll(r, 10 + k) - 1f), perches > 0 ? -0.06f : -0.02f, 0.2f * (2f * FinalAscentSummitScree.Roll(r, 12 + k) - 1f));
                // Key 300 + colour shares one variant per colour and material.
                FlatVisual(cells.Small(place.x - o.x, place.z - o.z), "TFA_Anemone", look, FlatTintedAll(look.Looks, FlatAnemoneColours[colour], 300 + colour), place, Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(r, 14 + k), 0f), scale);
                anemones++;
            }
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} anemone(s) from {1} tropics template(s)", anemones, models.Count);
    }

    /// <summary>
    /// The loose scatter: a tinted starfish where the spot asks for one and a shell material
    /// exists, a big shell on wide spots and a small one elsewhere.
    /// </summary>
    private static string FlatScatter(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, Material shell, List<FinalAscentFloorKit.Template> small, List<FinalAscentFloorKit.Template> big)
    {
        if (plan.Scatter.Count == 0 || (small.Count + big.Count) == 0)
        {
            return plan.Scatter.Count == 0 ? "no scatter" : "no shell mesh - no scatter";
        }

        // Each group falls back to the other when empty; the early return guarantees at least one
        // has entries.
        var singles = small.Count > 0 ? small : big;
        var pairs = big.Count > 0 ? big : small;
        var star = new FinalAscentFloorKit.Template { Mesh = FinalAscentFloorKit.StarMesh(), Local = Matrix4x4.identity };
        var counts = new int[3];
        foreach (var spot in plan.Scatter)
        {
            var s = spot.Seed;
            // A starfish spot with no shell material falls through and gets a small shell instead.
            if (spot.Look == 1 && shell != null)
            {
                // A starfish on the sand in a random band colour.
                var height = FinalAscentShoreFlat.Height(plan, spot.X, spot.Z);
                var band = Mathf.Min(FlatStarColours.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 1) * FlatStarColours.Length));
                FlatVisual(cells.Small(spot.X, spot.Z), "TFA_Starfish", star, [FlatTinted(shell, FlatStarColours[band], GiantFrom + band)], o + new Vector3(spot.X, height + HullTeeReach, spot.Z), Quaternion.Euler(0f, 360f * FinalAscentSummitScree.Roll(s, 2), 0f), Mathf.Lerp(0.25f, 0.45f, FinalAscentSummitScree.Roll(s, 3)));
                counts[1]++;
                continue;
            }

            var wide = spot.Look == 2;
            FlatShell(plan, o, cells, wide ? pairs : singles, s, spot.X, spot.Z, wide ? Mathf.Lerp(0.9f, 1.2f, FinalAscentSummitScree.Roll(s, 8)) : Mathf.Lerp(0.9f, 1.4f, FinalAscentSummitScree.Roll(s, 8)));
            counts[wide ? 2 : 0]++;
        }

        return string.Format(CultureInfo.InvariantCulture, "scatter: {0} shells, {1} starfish, {2} snail shells", counts[0], counts[1], counts[2]);
    }

    /// <summary>
    /// One skull per planned spot, tilted 20 degrees toward a compass direction, turned in
    /// 22.5 degree steps by its look, and sunk partly into the ground.
    /// </summary>
    private static string FlatSkulls(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells)
    {
        if (plan.Skulls.Count == 0)
        {
            return "no skulls";
        }

        var skulls = FinalAscentFloorKit.SkullOf(place.Root.transform);
        if (skulls == null)
        {
            return "no skull mesh";
        }

        foreach (var spot in plan.Skulls)
        {
            var height = FinalAscentShoreFlat.Height(plan, spot.X, spot.Z);
            // The tilt multiplies on the left, so it happens about a world-space compass axis
            // after the yaw.
            var turn = Quaternion.AngleAxis(20f, FinalAscentShoreFlat.Compass(spot.Look + 4)) * Quaternion.Euler(0f, 22.5f * spot.Look, 0f);
            // 45% of the skull's height goes below the surface.
            FlatVisual(cells.At(spot.X, spot.Z), "TFA_Skull", skulls, skulls.Looks, o + new Vector3(spot.X, height - (0.45f * skulls.Height), spot.Z), turn, 1f);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} skull(s) beside floor luggage", plan.Skulls.Count);
    }

    /// <summary>Pieces copied from the parked wreck, stripped of children and colliders, placed on the flat and sunk.</summary>
    private static string FlatDebris(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells)
    {
        var wreck = FinalAscentStartCamp.Wreck;
        if (plan.Debris.Count == 0 || wreck == null)
        {
            return plan.Debris.Count == 0 ? "no debris" : "no parked wreck - no debris";
        }

        var written = 0;
        for (var k = 0; k < plan.Debris.Count; k++)
        {
            var piece = plan.Debris[k];
            var source = wreck.Find(FinalAscentShoreFlat.DebrisParts[piece.Part]);
            if (source == null)
            {
                continue;
            }

            // The copy keeps only its own mesh: children and colliders go.
            var made = FinalAscentSummitScree.Copy(source.gameObject, cells.At(piece.X, piece.Z), "TFA_Debris" + (k + 1).ToString(CultureInfo.InvariantCulture));
            // Removed back to front, since DestroyImmediate shifts the indices of the remaining
            // children.
            for (var i = made.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(made.transform.GetChild(i).gameObject);
            }

            // DestroyImmediate, since Destroy is deferred to the end of the frame and the
            // placement and bounds below run now.
            foreach (var collider in made.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // The copy is shown even if the parked source is inactive.
            made.SetActive(true);

            // World-space size and twist regardless of the parked wreck's own rotation.
            var yaw = Quaternion.AngleAxis(piece.Yaw, Vector3.up);
            var lean = Quaternion.AngleAxis(piece.Lean, Quaternion.AngleAxis(piece.LeanAxis, Vector3.up) * Vector3.forward);
            // Taking the source's rotation relative to the wreck cancels the wreck's own rotation;
            // the lean and yaw then act in world space.
            var twist = lean * yaw * (Quaternion.Inverse(wreck.rotation) * source.rotation);
            // Only the x of the world scale is used, applied uniformly.
            var size = source.lossyScale.x * piece.Scale;

            var height = o.y + FinalAscentShoreFlat.Height(plan, piece.X, piece.Z);
            if (!FlatPlace(made, twist, size, o, piece.X, piece.Z, height, false) || !FlatBounds(made, out var bounds))
            {
                continue;
            }

            // The sink is a fraction of the placed height: 0.3 on a 2-tall piece lowers it 0.6.
            made.transform.position += Vector3.down * (piece.Sink * bounds.size.y);
            foreach (var renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            written++;
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} debris piece(s)", written);
    }

    /// <summary>
    /// Tide pools: a water disc just under each pool island's top, drawn with the floor's
    /// water material and registered with the sea floor look.
    /// </summary>
    private static string FlatPools(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, FlatFloorBuilt fb, FinalAscentSeaFloorLook look)
    {
        if (plan.Pools.Count == 0)
        {
            return "no tide pools";
        }

        var sea = fb != null ? fb.Water : null;
        if (sea == null)
        {
            return plan.Pools.Count + " tide pool(s) without water (no pond material)";
        }

        var disc = new FinalAscentFloorKit.Template { Mesh = FinalAscentFloorKit.DiscMesh(), Local = Matrix4x4.identity };
        foreach (var index in plan.Pools)
        {
            var island = plan.Islands[index];
            // The water sits 0.1 below the island's top.
            var level = o.y + island.Top - 0.1f;
            var made = FlatVisual(cells.At(island.PoolX, island.PoolZ), "TFA_TidePool", disc, [sea], new Vector3(o.x + island.PoolX, level, o.z + island.PoolZ), Quaternion.identity, FinalAscentShoreFlat.PoolWater(island, 0.1f));
            // FlatVisual always adds a MeshRenderer, so this lookup finds it.
            look.AddPool(made.GetComponent<Renderer>(), level);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} tide pool(s) with '{1}'", plan.Pools.Count, sea.name);
    }

    /// <summary>
    /// The kelp forests: the clumps of each kelp spot, one template per blade count, all in
    /// the kelp tint of the shell material, each registered with the sea floor look as kelp
    /// and as coral.
    /// </summary>
    private static string FlatKelpForests(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, Material shell, FinalAscentSeaFloorLook look)
    {
        if (plan.Kelp.Count == 0 || shell == null)
        {
            return plan.Kelp.Count == 0 ? "no kelp" : "no shell material - no kelp";
        }

        // One template per blade count.
        var templates = new FinalAscentFloorKit.Template[FinalAscentShoreFlat.KelpClumpBlades.Length];
        for (var i = 0; i < templates.Length; i++)
        {
            templates[i] = new FinalAscentFloorKit.Template { Mesh = FinalAscentFloorKit.KelpClumpMesh(i, false), Local = Matrix4x4.identity };
        }

        // One tinted material (key 500) is shared by every kelp clump.
        var twins = new Material[] { FlatTinted(shell, FlatKelp, 500) };
        var clumps = 0;
        var blades = 0;
        foreach (var spot in plan.Kelp)
        {
            foreach (var clump in FinalAscentShoreFlat.KelpClumpsOf(plan, spot))
            {
                // Variant indexes the per-blade-count arrays, so it must stay below
                // KelpClumpBlades.Length.
                var template = templates[clump.Variant];
                var lean = Quaternion.AngleAxis(-FinalAscentShoreFlat.CanyonKelpLean(plan, clump.X, clump.Z), Vector3.forward);
                var rose = FlatVisual(cells.At(clump.X, clump.Z), "TFA_Kelp", template, twins, o + new Vector3(clump.X, clump.Y, clump.Z), lean * Quaternion.Euler(0f, clump.Yaw, 0f), 1f);
                look.AddKelp(rose.transform, o.y + clump.Y, clump.Share, clump.Width, clump.Phase);
                look.AddCoral(rose.GetComponent<MeshFilter>(), template.Mesh, FinalAscentFloorKit.KelpClumpMesh(clump.Variant, true), false);
                clumps++;
                blades += FinalAscentShoreFlat.KelpClumpBlades[clump.Variant];
            }
        }

        // Spot counts per density look, densest first.
        var tally = new int[4];
        foreach (var spot in plan.Kelp)
        {
            // Looks outside 0-3 count in the nearest end bin.
            tally[Mathf.Clamp(spot.Look, 0, 3)]++;
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} kelp forest(s): {1} clumps of {2} blades (dense to sparse {3})", plan.Kelp.Count, clumps, blades, string.Join("/", tally));
    }

    /// <summary>One static renderer without a collider at its exact world place; the local scale undoes the cell's own scale.</summary>
    private static GameObject FlatVisual(Transform cell, string name, FinalAscentFloorKit.Template look, Material[] looks, Vector3 at, Quaternion turn, float scale)
    {
        var made = new GameObject(name);
        // The parent is set first; the world pose below then fixes the final place regardless.
        made.transform.SetParent(cell, false);
        // The template's local matrix sits inside the placement, so its offset is scaled and
        // turned with the piece.
        var placed = Matrix4x4.TRS(at, turn, Vector3.one * scale) * look.Local;
        made.transform.SetPositionAndRotation(placed.GetColumn(3), placed.rotation);
        var intent = placed.lossyScale;
        var kept = cell.lossyScale;
        // Dividing by the cell's world scale gives the intended world size; a zero scale component
        // on the cell would give infinity.
        made.transform.localScale = new Vector3(intent.x / kept.x, intent.y / kept.y, intent.z / kept.z);
        made.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
        Renderer renderer = made.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = looks;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return made;
    }

    /// <summary>
    /// One colour variant of a material per source material and key. Each listed colour slot
    /// moves toward the target colour, scaled to keep the slot's own brightness, and the hue
    /// strength is capped. Equal calls share one variant; the first tint of each source
    /// material is logged with its shader and the slots it touched.
    /// </summary>
    private static Material FlatTinted(Material source, Color target, int key)
    {
        // The source's instance id fills the high bits and the key the low bits, so one key used
        // on two materials still gives two variants. Casting the key to uint widens it without
        // sign extension, so a negative key cannot flip the high bits.
        var id = ((long)source.GetInstanceID() << RestStepTemplates) ^ (uint)key;
        // A cached variant that has since been destroyed compares equal to null in Unity, so it is
        // rebuilt rather than handed out.
        if (FlatTints.TryGetValue(id, out var tinted) && tinted != null)
        {
            return tinted;
        }

        tinted = new Material(source) { name = source.name + " TFA_Sea" + key.ToString(CultureInfo.InvariantCulture) };
        // The 0.05 floor keeps the brightness ratio below finite for a black or near-black target.
        var targetBrightness = Mathf.Max(0.05f, (0.2126f * target.r) + (0.7152f * target.g) + (0.0722f * target.b));
        var painted = new List<string>();
        foreach (var slot in FlatTintSlots)
        {
            if (!tinted.HasProperty(slot))
            {
                continue;
            }

            var colour = tinted.GetColor(slot);
            var brightness = (0.2126f * colour.r) + (0.7152f * colour.g) + (0.0722f * colour.b);
            // The target is scaled toward the slot's own brightness, but only within 0.6-1.4.
            // Example: a slot at 0.3 against a target at 0.5 scales the target by 0.6; a slot at
            // 0.9 against a target at 0.3 would be 3, so it is held at 1.4.
            var target2 = target * Mathf.Clamp(brightness / targetBrightness, 0.6f, 1.4f);
            // The slot keeps its own alpha, so tinting never changes transparency.
            target2.a = colour.a;
            // 85% of the way to the target; 15% of the slot's own colour stays.
            tinted.SetColor(slot, Color.Lerp(colour, target2, 0.85f));
            painted.Add(slot);
        }

        if (tinted.HasProperty("_HueStr"))
        {
            tinted.SetFloat("_HueStr", Mathf.Min(tinted.GetFloat("_HueStr"), 0.05f));
        }

        FlatTints[id] = tinted;
        // HashSet.Add is false on a repeat, so only the first tint of each source name is logged,
        // whatever the key. Two materials with the same name log once.
        if (FlatTintLogged.Add(source.name))
        {
            Plugin.Log.LogInfo("[FinalAscent] Flat Shore sea floor tint: '" + source.name + "' (" + source.shader.name + ") slots " + (painted.Count > 0 ? string.Join("/", painted) : "none - stays as is") + ".");
        }

        return tinted;
    }

    /// <summary>The same toning over a looks array, slot for slot; empty slots stay empty.</summary>
    private static Material[] FlatTintedAll(Material[] looks, Color target, int key)
    {
        var tinted = new Material[looks.Length];
        for (var i = 0; i < looks.Length; i++)
        {
            // Null slots stay null, so indices still line up with the submeshes.
            tinted[i] = looks[i] != null ? FlatTinted(looks[i], target, key) : null;
        }

        return tinted;
    }

    /// <summary>The same toning over every renderer a piece carries.</summary>
    private static void FlatTint(GameObject made, Color target, int key)
    {
        foreach (var renderer in made.GetComponentsInChildren<Renderer>(true))
        {
            // Inactive renderers are included.
            renderer.sharedMaterials = FlatTintedAll(renderer.sharedMaterials, target, key);
        }
    }
}
