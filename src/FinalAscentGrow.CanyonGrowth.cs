/*
 * Builds the flat canyon's set pieces under a segment: per-tile boulder rock, a whale skeleton
 * with capsule colliders, a hull half copied from the parked wreck, an anchor chain with its
 * anchor, tile-merged growth meshes culled by LODGroups, and luggage bags. Each builder reads the
 * planned Canyon or Layout, places objects relative to the root offset o, records what it made on
 * a CanyonDecorBuilt and returns a one-line report. Growth items are split by Kind: boulders go to
 * FlatCanyonBoulders and every other kind to FlatCanyonGrowth, and both group items by tile in
 * first-seen order. The growth report prints built.RockTris, which FlatCanyonBoulders adds to, so
 * its rock count reflects the boulder builds that ran before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    ///     The flat canyon's boulders: one rock mesh per growth tile, built from the tile's planned
    ///     boulders on the cave's stone.
    /// </summary>
    private static string FlatCanyonBoulders(
        FinalAscentShoreFlat.Canyon c, Vector3 o, Transform holder, Material stone, FlatCaveBuilt walls, CanyonDecorBuilt built)
    {
        // Boulders grouped by tile; the separate tiles list keeps first-seen order, so meshes are
        // built and named in plan order rather than in dictionary order.
        Dictionary<int, List<FinalAscentShoreFlat.Growth>> perTile = [];
        List<int> tiles = [];
        foreach (FinalAscentShoreFlat.Growth g in built.Growth.Items)
        {
            if (g.Kind == FinalAscentShoreFlat.GrowthKind.Boulder)
            {
                if (!perTile.TryGetValue(g.Tile, out List<FinalAscentShoreFlat.Growth>? list))
                {
                    // The tile's list is created on its first boulder, and the tile is recorded
                    // only then, so each tile appears once in tiles.
                    perTile[g.Tile] = list = [];
                    tiles.Add(g.Tile);
                }

                list.Add(g);
            }
        }

        // Totals count only tiles whose rock was built; part.T holds three indices per triangle,
        // so 36 indices add 12 tris.
        int meshes = 0, count = 0, tris = 0;
        foreach (int tile in tiles)
        {
            // All of a tile's boulders go into one part, and so into one mesh.
            FinalAscentShoreFlat.CavePart part = FinalAscentShoreFlat.CanyonBoulderPart(c, perTile[tile]);
            if (FlatCanyonRock(holder, "TFA_CanyonBoulders " + tile.ToString(CultureInfo.InvariantCulture), part, stone, walls,
                    true, false)
                != null)
            {
                meshes++;
                count += perTile[tile].Count;
                tris += part.T.Count / 3;
            }
        }

        // Adds rather than assigns, so RockTris sums over every call on this built record.
        built.RockTris += tris;
        return string.Format(CultureInfo.InvariantCulture, "{0} boulders in {1} tile mesh(es), {2} tris", count, meshes, tris);
    }

    /// <summary>
    ///     The flat canyon's whale skeleton: one bone mesh at the planned spot, with a capsule collider on
    ///     the terrain layer for every bone long enough to stand on.
    /// </summary>
    private static string FlatCanyonWhale(ChainInstance place, FinalAscentShoreFlat.Canyon c, Vector3 o, Transform holder,
        Material stone, CanyonDecorBuilt built, ref uint print)
    {
        // With no whale planned, nothing is built and the built record stays untouched.
        if (c.Whale == null)
        {
            return "no whale planned";
        }

        List<FinalAscentShoreFlat.BoneCapsule> bones = [];
        // CanyonWhaleBones fills bones with the collider capsules and returns the render mesh
        // data.
        FinalAscentShoreFlat.GrowthProto proto = FinalAscentShoreFlat.CanyonWhaleBones(c, c.Whale, bones);
        Material look = FlatBoneLook(place, stone, out string from);
        Vector3 mid = o + c.Whale.Mid;
        // The DoNotBake tag is set on the body and on the growth and chain meshes.
        GameObject body = new("TFA_CanyonWhale") { tag = "DoNotBake" };
        body.transform.SetParent(holder, false);
        body.transform.SetPositionAndRotation(mid, Quaternion.identity);
        // 32-bit indices allow the skeleton to exceed 65535 vertices in one mesh.
        Mesh mesh = new() { name = "TFA_CanyonWhale", indexFormat = IndexFormat.UInt32 };
        // Vertices are shifted by -Mid so the mesh sits around the body's pivot: a proto vertex at
        // Mid + (1, 0, 0) becomes local (1, 0, 0) and lands at mid + (1, 0, 0) in the world.
        List<Vector3> vs = new(proto.V.Count);
        foreach (Vector3 v in proto.V)
        {
            vs.Add(v - c.Whale.Mid);
        }

        // T and T2 are merged into one submesh, so the whole skeleton draws with one material.
        List<int> tris = new(proto.T);
        tris.AddRange(proto.T2);
        mesh.SetVertices(vs);
        mesh.SetNormals(proto.N);
        mesh.SetUVs(0, proto.U);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        // Uploading with true drops the CPU-side copy, so the mesh is not readable from script
        // afterwards.
        mesh.UploadMeshData(true);
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer ren = body.AddComponent<MeshRenderer>();
        ren.sharedMaterial = look;
        ren.shadowCastingMode = ShadowCastingMode.Off;
        int layer = FinalAscentGapFill.TerrainLayer;
        foreach (FinalAscentShoreFlat.BoneCapsule b in bones)
        {
            Vector3 seg = b.B - b.A;
            // Bones whose ends coincide (length under 0.001) are skipped, since they give no
            // direction to align a capsule with.
            if (seg.sqrMagnitude < 1e-6f)
            {
                continue;
            }

            GameObject col = new("TFA_CanyonWhaleBone") { layer = layer };
            col.transform.SetParent(body.transform, false);
            // Capsule centred at the bone's midpoint, with local up turned onto the bone; A and B
            // are root-relative like Mid, hence the added o.
            col.transform.SetPositionAndRotation(o + 0.5f * (b.A + b.B), Quaternion.FromToRotation(Vector3.up, seg.normalized));
            CapsuleCollider cap = col.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis, the axis the rotation above aligned with the bone.
            cap.direction = 1;
            cap.radius = b.R;
            // Height includes both caps: a bone 3 long with radius 0.5 gets height 4, putting the
            // cap centres at A and B.
            cap.height = seg.magnitude + 2f * b.R;
        }

        built.Whale = true;
        built.WhaleAt = mid;
        // The print value is folded with the whale's name, root position, yaw, length and vertex
        // count.
        print = Print(print, body.name, c.Whale.Mid, c.Whale.Yaw, c.Whale.Length, proto.V.Count);
        return string.Format(CultureInfo.InvariantCulture,
            "whale skeleton {0:0.#} u at {1} (root), {2} tris, {3} collider capsules, bones look {4}",
            c.Whale.Length, FinalAscentBuilder.Fmt(c.Whale.Mid), proto.Tris, bones.Count, from);
    }

    /// <summary>
    ///     The whale's bone look: the skull template's first look when the map ships one, else the rock
    ///     tinted bone.
    /// </summary>
    private static Material FlatBoneLook(ChainInstance place, Material stone, out string from)
    {
        FinalAscentFloorKit.Template? tpl = FinalAscentFloorKit.SkullOf(place.Root.transform);
        // Falls back when no template is found, it has no looks, or its first look is null.
        if (tpl?.Looks is { Length: > 0 } && tpl.Looks[0] != null)
        {
            from = "'" + tpl.Looks[0].name + "'";
            return tpl.Looks[0];
        }

        from = "the rock tinted bone";
        // The fallback is the stone material tinted with CoralBone.
        return FlatTinted(stone, CoralBone, 760);
    }

    /// <summary>
    ///     Half a shipwreck on the floor of a flat canyon: a copy of one part of the parked wreck, without
    ///     its children, given the planned yaw and lean and settled into the floor at the planned spot.
    /// </summary>
    private static string FlatCanyonHull(FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
        CanyonDecorBuilt built, ref uint print)
    {
        // The plan is checked before the wreck, so an unplanned hull reports that even when no
        // wreck is parked.
        FinalAscentShoreFlat.CanyonHull? hull = plan.Canyon.Hull;
        Transform? wreck = FinalAscentStartCamp.Wreck;
        if (hull == null)
        {
            return "no hull half planned";
        }

        if (wreck == null)
        {
            return "no parked wreck to copy - no hull half";
        }

        // The planned part index picks a child name from WreckParts, looked up under the parked
        // wreck.
        Transform? part = wreck.Find(FinalAscentShoreFlat.WreckParts[hull.Part]);
        if (part == null)
        {
            return "wreck part '" + FinalAscentShoreFlat.WreckParts[hull.Part] + "' missing - no hull half";
        }

        // The holder stays inactive while the copy is stripped, turned and settled, and is
        // activated only once placed.
        GameObject grow = new("TFA_ShoreFlatCanyonHull");
        grow.SetActive(false);
        grow.transform.SetParent(segment, false);
        grow.transform.SetAsLastSibling();
        GameObject piece = FinalAscentSummitScree.Copy(part.gameObject, grow.transform, "TFA_CanyonHull");
        // Children are destroyed from the last index down, since each DestroyImmediate shifts the
        // indices of later children.
        for (int i = piece.transform.childCount - 1; i >= 0; i--)
        {
            Object.DestroyImmediate(piece.transform.GetChild(i).gameObject);
        }

        // Yaw and lean, then the part's own rotation relative to the parked wreck, and its scale.
        Quaternion yaw = Quaternion.AngleAxis(hull.Yaw, Vector3.up);
        // The lean axis is forward turned LeanAxis degrees about up: LeanAxis 90 tilts about the x
        // axis, 0 about z.
        Quaternion lean = Quaternion.AngleAxis(hull.Lean, Quaternion.AngleAxis(hull.LeanAxis, Vector3.up) * Vector3.forward);
        // Applied right to left: the part's rotation relative to the wreck first, then the yaw
        // about up, then the lean.
        piece.transform.rotation = lean * yaw * (Quaternion.Inverse(wreck.rotation) * part.rotation);
        Vector3 s = part.lossyScale;
        Vector3 ps = grow.transform.lossyScale;
        // Dividing by the holder's world scale keeps the copy at the part's world size: a part at
        // world scale 2 under a holder at 0.5 gets local scale 4.
        piece.transform.localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        piece.transform.position = o + hull.At;
        // The pivot is not the hull: centre its box on the spot and sink it into the floor by 15% of its height.
        if (!FlatBounds(piece, out Bounds b))
        {
            // Destroying the holder also removes the copied piece beneath it.
            Object.DestroyImmediate(grow);
            return "hull part without a mesh - no hull half";
        }

        float floor = o.y + hull.At.y;
        // Moves the box centre horizontally onto the spot and its bottom to 15% of its height
        // below the floor: box min y 10, height 8, floor 12 gives a y shift of 12 - 1.2 - 10 =
        // 0.8, leaving the bottom at 10.8.
        Vector3 settle = new(o.x + hull.At.x - b.center.x, floor - 0.15f * b.size.y - b.min.y, o.z + hull.At.z - b.center.z);
        piece.transform.position = NadirRound16(piece.transform.position + settle);
        grow.SetActive(true);
        // Bounds are read again after the move; the earlier call already proved the piece has a
        // mesh.
        FlatBounds(piece, out b); // the settled box
        built.Hull = true;
        built.HullAt = b.center;
        print = Print(print, piece.name, piece.transform.position - o, hull.Part);
        return string.Format(CultureInfo.InvariantCulture,
            "'{0}' on the floor at {1} (root), {2:0.#} x {3:0.#} x {4:0.#} u, planned reach {5:0.#}",
            FinalAscentNames.Plain(part.name), FinalAscentBuilder.Fmt(piece.transform.position - o),
            b.size.x, b.size.y, b.size.z, hull.Reach);
    }

    /// <summary>
    ///     The canyon's anchor chain: a link mesh down the planned path from the lip, and at its ring an
    ///     anchor with a mesh collider on the terrain layer, both in the rock tinted rust.
    /// </summary>
    private static string FlatCanyonChain(FinalAscentShoreFlat.Canyon c, Vector3 o, Transform holder,
        Material stone, CanyonDecorBuilt built, ref uint print)
    {
        FinalAscentShoreFlat.CanyonChain? ch = c.Chain;
        // A chain needs at least two path points; a null chain or a shorter path builds nothing.
        if (ch is not { Path.Count: > 1 })
        {
            return "no anchor chain planned";
        }

        // One rust-tinted material, shared by the chain and the anchor.
        Material[] looks = [FlatTinted(stone, FindRust, 900)];
        Vector3 top = o + ch.Path[0];
        List<Vector3> links = [];
        foreach (Vector3 l in ch.Path)
        {
            // Each link point is moved halfway toward the top: top (0, 10, 0) and point (4, 0, 0)
            // give (2, 5, 0), which the 2x scale about top below puts back at (4, 0, 0).
            links.Add(top + (o + l - top) / 2f); // the baked mesh data sits at half the size its transform positions it at
        }

        // When no chain mesh comes back, the chain object is skipped but the anchor is still built
        // and the chain still flagged as built.
        Mesh? mesh = FinalAscentFindKit.Chain(links, top, out int count);
        if (mesh != null)
        {
            GameObject run = new("TFA_CanyonChain") { tag = "DoNotBake" };
            run.transform.SetParent(holder, false);
            run.transform.SetPositionAndRotation(top, Quaternion.identity);
            run.transform.localScale = Vector3.one * 2f;
            run.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = run.AddComponent<MeshRenderer>();
            r.sharedMaterials = looks;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        Vector3 ring = o + ch.Ring;
        // A horizontal direction perpendicular to the chain's outward direction, used as the
        // anchor's facing.
        Vector3 side = Vector3.Cross(Vector3.up, ch.Out).normalized;
        GameObject anc = new("TFA_CanyonAnchor") { layer = FinalAscentGapFill.TerrainLayer };
        anc.transform.SetParent(holder, false);
        // The anchor is lowered by twice AnchorRing.y to match its 2x scale, so mesh height
        // AnchorRing.y ends level with the planned ring.
        anc.transform.SetPositionAndRotation(ring - Vector3.up * (FinalAscentFindKit.AnchorRing.y * 2f),
            Quaternion.LookRotation(side, Vector3.up));
        anc.transform.localScale = Vector3.one * 2f;
        Mesh am = FinalAscentFindKit.Anchor();
        anc.AddComponent<MeshFilter>().sharedMesh = am;
        Renderer ar = anc.AddComponent<MeshRenderer>();
        ar.sharedMaterials = looks;
        ar.shadowCastingMode = ShadowCastingMode.Off;
        // The collider shares the render mesh and picks up the same 2x scale.
        anc.AddComponent<MeshCollider>().sharedMesh = am;
        built.Chain = true;
        built.ChainTop = top;
        built.ChainRing = ring;
        print = Print(print, "TFA_CanyonChain", ch.Path.Count, ch.Ring);
        return string.Format(CultureInfo.InvariantCulture,
            "anchor chain of {0} links from the {1} lip at x {2:0.#} down to {3:0} u under the flats",
            count, ch.Wall == 0 ? "near" : "far", ch.X, ch.Depth);
    }

    /// <summary>
    ///     The flat canyon's growth: per plan tile, one merged mesh of its skins and one of its glow spots,
    ///     both under one LODGroup per tile that culls them together at FlatGrowthCull. The skins take the
    ///     floor's shade. Boulders are built apart.
    /// </summary>
    private static string FlatCanyonGrowth(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment)
    {
        // With no built record or no planned growth, nothing is built.
        CanyonDecorBuilt? built = CanyonDecorOf(place.Index);
        if (built?.Growth == null)
        {
            return "no growth planned";
        }

        // The coral kit is warmed before FlatGrowthMesh reads its LOD1 data.
        FinalAscentCoralKit.Warm();
        Material[] looks = FlatGrowthLooks(place, segment, out string from);
        // Same grouping as the boulders but inverted: every kind except Boulder, keyed by tile in
        // first-seen order.
        Dictionary<int, List<FinalAscentShoreFlat.Growth>> perTile = [];
        List<int> tiles = [];
        foreach (FinalAscentShoreFlat.Growth g in built.Growth.Items)
        {
            if (g.Kind != FinalAscentShoreFlat.GrowthKind.Boulder)
            {
                if (!perTile.TryGetValue(g.Tile, out List<FinalAscentShoreFlat.Growth>? list))
                {
                    perTile[g.Tile] = list = [];
                    tiles.Add(g.Tile);
                }

                list.Add(g);
            }
        }

        // The growth parent sits at o, so tile objects below are placed in world terms at o +
        // centre.
        GameObject parent = new(FlatCanyonGrowthName);
        parent.transform.SetParent(segment, false);
        parent.transform.SetPositionAndRotation(o, Quaternion.identity);
        Transform? floorTr = segment.Find(FlatFloorName);
        // The floor's shade component is optional; without it no skins are registered and shades
        // stays 0.
        FinalAscentSeaFloorLook? shade = floorTr != null ? floorTr.GetComponent<FinalAscentSeaFloorLook>() : null;

        // Each tile stages its growth twice: the skin mesh and its glow twin, both under one LODGroup
        // per tile, so everything on a tile takes one cull decision.
        float screen = Mathf.Tan(Mathf.Deg2Rad * 35f);
        int draws = 0, shades = 0;
        long tris = 0;
        foreach (int tile in tiles)
        {
            List<FinalAscentShoreFlat.Growth> grown = perTile[tile];
            Vector3 centre = Vector3.zero;
            foreach (FinalAscentShoreFlat.Growth g in grown)
            {
                centre += g.At;
            }

            // The tile centre is the mean of its growth positions: (0, 0, 0), (3, 0, 0) and (0, 3,
            // 0) average to (1, 1, 0), then go through NadirRound16.
            centre = NadirRound16(centre / grown.Count);
            List<Renderer> modules = [];
            // Starts as a unit box about the centre, so the LOD bounds always include the centre
            // even for a tiny mesh.
            Bounds all = new(centre, Vector3.one);
            bool isShadow = false;
            // isShadow is false on the first pass (skins) and true on the second (glow spots); the
            // loop breaks after the glow pass.
            while (true) // two passes: the skin, then the glow
            {
                long tileTris;
                Mesh? mesh = FlatGrowthMesh(grown, centre, isShadow, looks, out Material[] used, out tileTris);
                if (mesh != null)
                {
                    GameObject tg = new((isShadow ? "TFA_CanyonGlow " : "TFA_CanyonGrowth ")
                                        + tile.ToString(CultureInfo.InvariantCulture)) { tag = "DoNotBake" };
                    tg.transform.SetParent(parent.transform, false);
                    tg.transform.SetPositionAndRotation(o + centre, Quaternion.identity);
                    tg.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer mr = tg.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = used;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    // Glow spots do not receive shadows; skins do.
                    mr.receiveShadows = !isShadow;
                    modules.Add(mr);
                    // Draw calls are counted per material, one per submesh in the merged mesh.
                    draws += used.Length;
                    tris += tileTris;
                    Bounds bb = mesh.bounds;
                    // Mesh bounds are local to the tile centre, so adding centre keeps all in
                    // root-relative terms.
                    all.Encapsulate(centre + bb.min);
                    all.Encapsulate(centre + bb.max);
                    if (!isShadow && shade != null) // the skin takes the floor's shade
                    {
                        shade.AddShade(mr);
                        shades++;
                    }
                }

                if (isShadow)
                {
                    break;
                }

                isShadow = true;
            }

            // One LOD level per tile: its meshes cull together at FlatGrowthCull.
            if (modules.Count > 0)
            {
                // The largest side of the tile's box, not its true diagonal, sets the LOD size.
                float diag = Mathf.Max(all.size.x, Mathf.Max(all.size.y, all.size.z));
                GameObject tGo = new("TFA_CanyonGrowthLod " + tile.ToString(CultureInfo.InvariantCulture));
                tGo.transform.SetParent(parent.transform, false);
                // The LODGroup sits at the box centre and uses its own origin as reference point.
                tGo.transform.SetPositionAndRotation(o + all.center, Quaternion.identity);
                LODGroup lg = tGo.AddComponent<LODGroup>();
                lg.fadeMode = LODFadeMode.None;
                lg.localReferencePoint = Vector3.zero;
                lg.size = diag;
                // The transition height is 0.5 * diag / (FlatGrowthCull * tan 35°): diag 10 with
                // FlatGrowthCull 100 gives about 0.071, below which both meshes of the tile cull
                // together.
                lg.SetLODs([new LOD(0.5f * diag / (FlatGrowthCull * screen), [.. modules])]);
                // Tiles only grows here, so repeated calls on the same record add up.
                built.Tiles++;
            }
        }

        // Draws and Tris are assigned rather than added, unlike Tiles and RockTris.
        built.Draws = draws;
        built.Tris = tris;
        // PerKind is read at indexes 0 to 14, in the order of the report's labels.
        int[] perKind = built.Growth.PerKind;
        return string.Format(CultureInfo.InvariantCulture,
            "{0} growth tiles, {1} draw calls, {2} tris ({3} with near shadows), skins from {4}; "
            + "sponges {5}, fans {6}, anemones {7}, crusts {8}, curtains {9}, pale corals {10}, glow spots {11}, weeds {12}, sea pens {13}, "
            + "boulders {14} ({15} rock tris), bones {16}, debris {17}, brittle stars {18}, cucumbers {19}, crown corals {20}",
            built.Tiles, draws, tris, shades, from,
            perKind[0], perKind[1], perKind[2], perKind[3], perKind[4],
            perKind[5], perKind[6], perKind[7], perKind[8], perKind[9],
            built.RockTris,
            perKind[10], perKind[11], perKind[12], perKind[13], perKind[14]);
    }

    /// <summary>
    ///     The growth meshes' looks, one per GrowthLook rank (the FlatGrowthMesh submesh order): the kelp
    ///     look, the tinted rest beam glow, the bone look, the rock tinted wood, and pale-coral skins on
    ///     the floor's stone and polyp looks.
    /// </summary>
    private static Material[] FlatGrowthLooks(ChainInstance place, Transform segment, out string from)
    {
        // A missing floor or canyon record leaves the out value null, and the fallbacks below take
        // over.
        FlatFloorKept.TryGetValue(place.Index, out FlatFloorBuilt? floor);
        FlatCanyonKept.TryGetValue(place.Index, out FlatCaveBuilt? walls);
        Material? stone = FlatCanyonStone(segment, walls);

        // tint prefers the floor's polyp look, else the canyon stone; rock prefers the floor's
        // stone look, else tint.
        Material? tint = floor != null && floor.Polyp != null ? floor.Polyp : stone;
        Material? rock = floor != null && floor.Stone != null ? floor.Stone : tint;
        Material? kelp = FlatCanyonKelpLook(segment, out string kelpFrom);
        // The array index is the GrowthLook rank that each growth item's Look selects.
        Material[] materials = new Material[15]; // GrowthLook's order, the mesh's submesh ranks
        for (int r = 0; r < materials.Length; r++)
        {
            FinalAscentShoreFlat.GrowthLook rank = (FinalAscentShoreFlat.GrowthLook)r;
            switch (rank)
            {
                case FinalAscentShoreFlat.GrowthLook.Kelp:
                    // Kelp falls back to the tint when no kelp look is found.
                    materials[r] = kelp ?? tint!;
                    break;
                case FinalAscentShoreFlat.GrowthLook.Glow:
                    // May be null with no rest beam; FlatGrowthMesh skips items whose look is
                    // null.
                    materials[r] = FlatGrowthGlow()!;
                    break;
                case FinalAscentShoreFlat.GrowthLook.Bone:
                    materials[r] = FlatBoneLook(place, rock ?? stone!, out _);
                    break;
                case FinalAscentShoreFlat.GrowthLook.Wood:
                    // Wood is left null when there is no rock material.
                    materials[r] = rock != null ? FlatTinted(rock, FindWood[0], 910) : null!;
                    break;
                case FinalAscentShoreFlat.GrowthLook.Crust:
                    materials[r] = rock != null
                        ? CoralSkin(rock, rock != tint, FlatGrowthSkins[r, 0], FlatGrowthSkins[r, 1])!
                        : null!;
                    break;
                default:
                    // Every other rank is a skin on the tint, from its own FlatGrowthSkins row.
                    materials[r] = tint != null ? CoralSkin(tint, false, FlatGrowthSkins[r, 0], FlatGrowthSkins[r, 1])! : null!;
                    break;
            }
        }

        from = string.Format(CultureInfo.InvariantCulture, "'{0}' / '{1}', kelp from {2}",
            tint != null ? tint.name : "-", rock != null ? rock.name : "-", kelpFrom);
        return materials;
    }

    /// <summary>
    ///     The glow spot material: a fogged copy of the rest beam on the beam queue, tinted ruby; made anew
    ///     when the rest beam changes.
    /// </summary>
    private static Material? FlatGrowthGlow()
    {
        Material? beam = RestBeamMaterial();
        if (beam == null)
        {
            return null;
        }

        // The glow material is cached and rebuilt only when RestBeamMaterial returns a different
        // material.
        if (_flatGrowthGlow == null || _flatGrowthGlowFrom != beam)
        {
            _flatGrowthGlow = FinalAscentFlood.FogGlow(new Material(beam) { name = "TFA_CanyonGlow", renderQueue = FlatCaveBeamQueue });
            _flatGrowthGlowFrom = beam;
            // The tint is applied after FogGlow, on the cached copy.
            FinalAscentSeaFloorLook.GlowTint(_flatGrowthGlow, FlatGlowTint, 1f);
        }

        return _flatGrowthGlow;
    }

    /// <summary>
    ///     One merged mesh of a tile's growth, either its glow spots or the rest: one submesh per look
    ///     rank, every piece placed about the centre from the coral kit's LOD1 data or the growth proto.
    ///     Returns null with nothing placed.
    /// </summary>
    private static Mesh? FlatGrowthMesh(List<FinalAscentShoreFlat.Growth> list, Vector3 centre, bool glow,
        Material[] looks, out Material[] used, out long tris)
    {
        // used stays null whenever the method returns null.
        used = null!;
        tris = 0;
        List<Vector3> vs = [];
        List<Vector3> ns = [];
        List<Vector2> us = [];
        // Triangles are kept per look; offs records looks in first-seen order, and that order
        // becomes the submesh order and the order of used.
        Dictionary<int, List<int>> subs = [];
        List<int> offs = [];
        foreach (FinalAscentShoreFlat.Growth g in list)
        {
            bool isGlow = g.Kind == FinalAscentShoreFlat.GrowthKind.Glow;
            // Skips items from the other pass and items whose look index is out of range or has a
            // null material.
            if (isGlow != glow || g.Look < 0 || g.Look >= looks.Length || looks[g.Look] == null)
            {
                continue; // the glow spots and the rest go in separate passes
            }

            if (!subs.TryGetValue(g.Look, out List<int>? tris2))
            {
                subs[g.Look] = tris2 = [];
                offs.Add(g.Look);
            }

            // e, Up and Fwd form the item's frame: proto x maps to e, y to Up, z to Fwd.
            Vector3 e = Vector3.Cross(g.Up, g.Fwd);
            // Length-only kinds stretch along Up alone: Scale 2 gives (1, 2, 1); the rest scale
            // evenly.
            Vector3 s = FinalAscentShoreFlat.GrowthLengthOnly(g.Kind) ? new Vector3(1f, g.Scale, 1f) : Vector3.one * g.Scale;
            Vector3 off = g.At - centre;
            int start = vs.Count;
            if (FinalAscentShoreFlat.GrowthKit(g.Kind))
            {
                FinalAscentCoralKit.Baked? fb = FinalAscentCoralKit.Lod1Data(FinalAscentShoreFlat.KitKind(g.Variant), FinalAscentShoreFlat.KitVariant(g.Variant));
                if (fb != null)
                {
                    for (int k = 0; k < fb.V.Length; k++)
                    {
                        Vector3 p = fb.V[k];
                        Vector3 n = fb.N[k];
                        // A kit vertex at (1, 1, 0) with scale 2 lands at off + 2e + 2Up.
                        vs.Add(off + e * (p.x * s.x) + g.Up * (p.y * s.y) + g.Fwd * (p.z * s.z));
                        // Kit normals are rotated into the frame without scale correction.
                        ns.Add((e * n.x + g.Up * n.y + g.Fwd * n.z).normalized);
                        us.Add(fb.U[k]);
                    }

                    // Every kit submesh is merged into the one submesh of the item's look.
                    foreach (int[] part in fb.Sub)
                    {
                        foreach (int x in part)
                        {
                            tris2.Add(start + x);
                        }

                        tris += part.Length / 3;
                    }
                }

                // Kit kinds never fall through to the proto path, even when the kit has no LOD1
                // data.
                continue;
            }

            FinalAscentShoreFlat.GrowthProto? proto = FinalAscentShoreFlat.GrowthProtoOf(g.Kind, g.Variant);
            if (proto == null)
            {
                continue;
            }

            for (int k = 0; k < proto.V.Count; k++)
            {
                Vector3 p = proto.V[k];
                Vector3 n = proto.N[k];
                vs.Add(off + e * (p.x * s.x) + g.Up * (p.y * s.y) + g.Fwd * (p.z * s.z));
                // Normals divide by the scale before normalising: with scale (1, 2, 1), a normal
                // along (1, 1, 0) becomes (1, 0.5, 0) and tilts toward e, staying perpendicular to
                // the stretched surface.
                ns.Add((e * (n.x / s.x) + g.Up * (n.y / s.y) + g.Fwd * (n.z / s.z)).normalized);
                us.Add(proto.U[k]);
            }

            foreach (int x in proto.T)
            {
                tris2.Add(start + x);
            }

            foreach (int x in proto.T2)
            {
                tris2.Add(start + x);
            }

            tris += proto.Tris;
        }

        // Nothing placed for this pass returns null, and the tile gets no object for it.
        if (offs.Count == 0 || vs.Count == 0)
        {
            return null;
        }

        // 16-bit indices suffice up to 65000 vertices; larger tiles switch to 32-bit.
        Mesh mesh = new() { name = glow ? "TFA_CanyonGlow" : "TFA_CanyonGrowth", indexFormat = vs.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(vs);
        mesh.SetNormals(ns);
        mesh.SetUVs(0, us);
        // Every vertex gets opaque white vertex colour.
        Color32[] open = new Color32[vs.Count];
        for (int i = 0; i < open.Length; i++)
        {
            open[i] = new Color32(255, 255, 255, 255);
        }

        mesh.colors32 = open;
        mesh.subMeshCount = offs.Count;
        used = new Material[offs.Count];
        for (int i = 0; i < offs.Count; i++)
        {
            // Submesh i takes the triangles of the i-th look seen, and used[i] its material.
            mesh.SetTriangles(subs[offs[i]], i);
            used[i] = looks[offs[i]];
        }

        mesh.RecalculateBounds();
        mesh.UploadMeshData(true);
        return mesh;
    }

    internal static CanyonOxyBuilt? CanyonOxyOf(int place)
    {
        // Returns the kept oxygen record for the place, or null when none was stored.
        return !FlatCanyonOxyKept.TryGetValue(place, out CanyonOxyBuilt? b) ? null : b;
    }

    /// <summary>
    ///     The flat canyon's luggage, copied off the rest's luggage spawner: a bag on every planned luggage
    ///     slot (the big bag on the large ones) and a small one in every cave chamber planned with a bag.
    /// </summary>
    private static string FlatCanyonBags(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment,
        Transform holder, ref uint print)
    {
        // Without the rest's luggage spawner no bags are made at all.
        PropSpawner? spawner = RestLuggageOf(segment);
        if (spawner == null)
        {
            return "no luggage spawner to copy - no canyon bags";
        }

        MapHandler? map = Singleton<MapHandler>.Instance;
        // The small bag is searched on the segment, then the map, first by name and then as a
        // plain bag; it may stay null.
        GameObject? small = FlatBag(segment, "LuggageSmall")
                            ?? (map != null ? FlatBag(map.transform, "LuggageSmall") : null)
                            ?? FlatPlainBag(segment)
                            ?? (map != null ? FlatPlainBag(map.transform) : null);
        // The big bag falls back to the small one when no big bag is found.
        GameObject? big = FlatBag(segment, "LuggageBig")
                          ?? (map != null ? FlatBag(map.transform, "LuggageBig") : null)
                          ?? small;
        FinalAscentShoreFlat.Canyon c = plan.Canyon;
        int bags = 0, ledges = 0, caves = 0;
        foreach (FinalAscentShoreFlat.CanyonSlot slot in FinalAscentShoreFlat.CanyonSlotsOf(plan, FinalAscentShoreFlat.CanyonSlotKind.Luggage))
        {
            if (FlatCanyonBag(place, spawner, holder, o + slot.At, slot.Out,
                    "canyon" + (bags + 1).ToString(CultureInfo.InvariantCulture), slot.Size >= 2f ? big : small, o, ref print))
            {
                bags++;
                ledges++;
            }
        }

        foreach (FinalAscentShoreFlat.CanyonCave cave in c.Caves)
        {
            if (!cave.HasBag)
            {
                continue;
            }

            Vector3 spot = FinalAscentShoreFlat.CanyonCaveBagSpot(cave);
            // The bag faces outward, from the chamber centre toward its spot.
            Vector3 outward = spot - cave.Chamber;
            if (FlatCanyonBag(place, spawner, holder, o + spot, outward,
                    "canyon" + (bags + 1).ToString(CultureInfo.InvariantCulture), small, o, ref print))
            {
                bags++;
                caves++;
            }
        }

        return string.Format(CultureInfo.InvariantCulture,
            "{0} bag tile(s) ({1} on ledges and overhangs, {2} in cave chambers; '{3}'/'{4}' from '{5}')",
            bags, ledges, caves, small != null ? small.name : "own list", big != null ? big.name : "own list",
            FinalAscentNames.Plain(spawner.name));
    }
}
