/*
 * Builds a rock deck mesh joining a solo Kiln's mouth to the neighbouring block in the chain: the
 * block before it or, for a descending copy, the block after it. Wanted and Laid decide from the
 * chain run whether a slot gets a deck, and DeckOf picks its shape. A ground deck sized by
 * GroundFace is used for a non-Kiln or descending neighbour. A wider rock deck whose near edge
 * follows KilnNear is used for a Kiln after a Kiln. Build samples the deck's height into a field,
 * lays it under the Kiln's root at the Kiln's shift, takes a ground material from the neighbour,
 * scatters rocks and decor clear of the walking lane, logs a summary and, for a descending copy,
 * turns the result into place with Repose. Deck seeds come from the world seed and the slot index,
 * so a slot rebuilds the same deck.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace TrueFinalAscent;

// A rock deck joining the block before a solo Kiln to the Kiln's mouth, or, on a
// descending copy, the mouth to the block that follows it.
internal static class FinalAscentKilnBridge
{
    private const string Tag = "[FinalAscent]";
    internal const string BridgeName = "FA_KilnBridge";
    /// <summary>
    /// Crown height of the deck before the side drop, the near dip and the relief are subtracted or
    /// added in Deck.Shape.
    /// </summary>
    private const float Top = 826f;
    private const float CoreLeft = -52f;
    private const float CoreRight = 64f;
    /// <summary>
    /// The lane is the strip around x = LaneX that rocks keep LaneFree units clear of, measured
    /// from the rock's edge rather than its centre.
    /// </summary>
    private const float LaneX = 2f;
    private const float LaneFree = 36f;
    private const float NearRun = 8f;
    private const float NearDrop = 4f;
    private const float DeckGrowFrom = 2f;
    private const float DeckGrow = 14f;
    private const float DeckFaceCalm = 9f;
    private const float IntoFace = 4f;
    private const float SkirtFloor = 760f;
    private const float SkirtLeast = 16f;
    private const float RockRMin = 1.5f;
    /// <summary>
    /// Salt for the rock scatter, also mixed into the second noise octave of DownNear.
    /// </summary>
    private const uint RockSalt = 11804014u;
    private const float DownLane = 12f;
    private const float DownLaneBlend = 16f;
    private const float DownNearDrop = 16f;
    private const float DownNearRun = 20f;
    private const float DownSideDrop = 28f;
    private const float DownShoulder = 24f;
    private const float DownNearIn = 12f;
    private const float DownEndIn = 12f;
    private const uint DownSalt = 6098554u;
    private const float GroundShoulder = 18f;
    private const float GroundDrop = 12f;
    private const float GroundX0 = -72f;
    private const int GroundNz = 12;
    private const float GroundZ0 = 1766f;
    /// <summary>
    /// Used only in Deck.Rough, where it holds dips in the relief back until past this z on decks
    /// that do not follow a Kiln.
    /// </summary>
    private const float GroundEdge = 1790f;
    private const int GroundRockWant = 12;
    private const float GroundRockRMax = 3.5f;
    private const float GroundRockFrom = 1784f;
    private const float KilnShoulder = 40f;
    private const float KilnDrop = 44f;
    private const float KilnX0 = -92f;
    private const float KilnZ0 = 1722f;
    private const int KilnNz = 23;
    private const int KilnRockWant = 20;
    private const float KilnRockRMax = 4.5f;
    private const float DecorLane = 14f;
    private const float DecorMouthRun = 16f;
    private const float DecorFaceGap = 1.5f;

    /// <summary>
    /// True when slot i should carry a bridge. This holds for a descending dome Kiln copy, or for a
    /// solo Kiln that is not the first block, does not sit on Gloom, and follows a block the bridge
    /// can join.
    /// </summary>
    internal static bool Wanted(IList<ChainBlock> run, int i)
    {
        // A descending dome Kiln qualifies here before any of the solo and neighbour checks below.
        if (FinalAscentChain.DownDome(run, i) && run[i].Kind == ChainKind.Kiln)
        {
            return true;
        }
        if (run == null || i <= 0 || i >= run.Count || run[i].Kind != ChainKind.Kiln
            || !FinalAscentChain.IsSolo(run, i) || FinalAscentSolo.KilnOnGloom(run, i))
        {
            return false;
        }
        // After a Citadel or Nadir, the slot qualifies only when that previous block is itself
        // descending.
        ChainKind previous = run[i - 1].Kind;
        return (previous != ChainKind.Citadel && previous != ChainKind.Nadir) || run[i - 1].Down;
    }

    /// <summary>
    /// A descending dome Kiln at the end of the run is Wanted but never Laid, so DeckOf and Build
    /// make nothing for it.
    /// </summary>
    internal static bool Laid(IList<ChainBlock> run, int i)
    {
        return Wanted(run, i) && (!FinalAscentChain.DownDome(run, i) || i != run.Count - 1);
    }

    /// <summary>
    /// Returns the deck shape for a slot, or null when the slot is not laid or has no neighbouring
    /// instance.
    /// </summary>
    internal static Deck DeckOf(ChainInstance place)
    {
        if (place == null || !Laid(FinalAscentChain.Run, place.Index) || place.Index >= FinalAscentChain.Instances.Count)
        {
            return null;
        }
        ChainInstance across = Across(place);
        if (across == null)
        {
            return null;
        }
        // The "deck|" key keeps this seed apart from the "bridge|" seed Dress uses for rocks, so
        // the relief and the rock scatter draw from different noise.
        uint seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("deck|" + place.Index.ToString() + "|Kiln"));
        // Everything except a rising Kiln that follows a rising Kiln takes the narrower ground
        // deck.
        if (across.Kind != ChainKind.Kiln || across.Down || place.Down)
        {
            // A dome neighbour lends its own style only when this copy descends toward it; a
            // rising deck after a dome is styled as a Kiln.
            ChainKind style = FinalAscentChain.IsDome(across.Kind)
                ? (place.Down ? across.Kind : ChainKind.Kiln)
                : across.Kind;
            StartRelief relief = FinalAscentStartStyles.Of(style).Relief;
            // Neighbours with a ModId always get hilly relief, whatever their style.
            FinalAscentFillRelief.Ground ground = across.ModId != null
                ? FinalAscentFillRelief.Ground.Hills
                : FinalAscentFillRelief.GroundOf(style);
            // A descending deck has steeper sides, a wider shoulder and a noisy near edge, while a
            // rising ground deck has a straight near edge at Z0, because NearAt falls back to Z0
            // when Near is null.
            bool down = place.Down;
            return new Deck
            {
                Down = down,
                X0 = GroundX0,
                Z0 = GroundZ0,
                Nz = GroundNz,
                Shoulder = down ? DownShoulder : GroundShoulder,
                Drop = down ? DownSideDrop : GroundDrop,
                Face = GroundFace,
                Near = down ? DownNear(seed) : null,
                Relief = new FinalAscentFillRelief(ground, seed, 1f, relief.Hill, relief.Rough),
                Seed = seed
            };
        }
        // KilnNear is measured against the previous Kiln's shift. Subtracting the z difference of
        // the two shifts moves a point at world z KilnNear + across.z into this Kiln's frame.
        float offset = FinalAscentExitLip.Snap(FinalAscentSolo.KilnShift(place).z - FinalAscentSolo.KilnShift(across).z);
        float[] near = new float[KilnNear.Length];
        for (int i = 0; i < near.Length; i++)
        {
            near[i] = KilnNear[i] - offset;
        }
        // Kiln-after-Kiln decks use flat rock relief (hill and roughness 0), so Rough still runs
        // but only with the rock ground's own variation.
        return new Deck
        {
            AfterKiln = true,
            X0 = KilnX0,
            Z0 = KilnZ0,
            Nz = KilnNz,
            Shoulder = KilnShoulder,
            Drop = KilnDrop,
            Face = KilnFace,
            Near = near,
            Relief = new FinalAscentFillRelief(FinalAscentFillRelief.Ground.Rock, seed, 1f, 0f, 0f),
            Seed = seed
        };
    }

    /// <summary>
    /// Builds one near-edge z per GroundFace column. On the lane the edge stays at GroundZ0, and
    /// beyond it the edge wanders inward by up to DownNearIn times the noise.
    /// </summary>
    private static float[] DownNear(uint seed)
    {
        float[] near = new float[GroundFace.Length];
        for (int i = 0; i < near.Length; i++)
        {
            // Column centre: column 0 is at -72 + 0.5 * 4 = -70.
            float x = GroundX0 + (i + 0.5f) * 4f;
            // Lane weight rises with distance from LaneX past DownLane, blended over DownLaneBlend
            // units, so columns near x = 2 keep a straight edge.
            float lane = FinalAscentExitLip.Smooth((Mathf.Abs(x - LaneX) - DownLane) / DownLaneBlend);
            // Two octaves, 70% broad waves over 29 units and 30% short ones over 9, with different
            // salts so they do not line up.
            float wave = 0.7f * FinalAscentSummitScree.Noise(x / 29f, 0.43f, seed ^ DownSalt)
                + 0.3f * FinalAscentSummitScree.Noise(x / 9f, 0.17f, seed ^ DownSalt ^ RockSalt);
            near[i] = FinalAscentExitLip.Snap(GroundZ0 + DownNearIn * lane * wave);
        }
        return near;
    }

    /// <summary>
    /// Picks the block the deck reaches toward: the next instance for a descending copy, the
    /// previous one otherwise. It returns null at either end of the instance list.
    /// </summary>
    private static ChainInstance Across(ChainInstance place)
    {
        List<ChainInstance> instances = FinalAscentChain.Instances;
        if (place.Down)
        {
            if (place.Index + 1 >= instances.Count)
            {
                return null;
            }
            return instances[place.Index + 1];
        }
        // The second test also rejects an index that runs past the instance list, since Index - 1
        // >= Count only when Index is beyond it.
        if (place.Index <= 0 || place.Index - 1 >= instances.Count)
        {
            return null;
        }
        return instances[place.Index - 1];
    }

    /// <summary>
    /// Lays the deck mesh, rocks and decor for one Kiln slot and logs what it built. Every failure
    /// is logged as a warning and leaves no bridge.
    /// </summary>
    internal static void Build(ChainInstance place)
    {
        // A descending copy at index 0 can go on, because it looks forward rather than back. Slots
        // are logged 1-based.
        if (place.Root == null || (place.Index <= 0 && !place.Down) || place.Index >= FinalAscentChain.Instances.Count)
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: no root or no previous block - no bridge.", Tag, place.Index + 1));
            return;
        }
        ChainInstance across = Across(place);
        Deck deck = DeckOf(place);
        string source = "";
        // The material is only looked up once a deck exists, so a null deck or a null material
        // both stop before any mesh is laid.
        Material material = deck != null ? Ground(across, place, deck, out source) : null;
        if (material == null)
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: no deck or no ground material - no bridge.", Tag, place.Index + 1));
            return;
        }
        // The deck's points are in level-4 coordinates, and the Kiln's root already stands moved: the bridge is
        // set in the world at the Kiln's shift, a descending one at level-4 zero and turned by Repose at the end.
        Vector3 shift = place.Down ? Vector3.zero : FinalAscentSolo.KilnShift(place);
        // The field samples Deck.Shape and Deck.Inside through Profile. Its print is a fingerprint
        // of the sampled shape, and the shift is folded in at 1/16-unit resolution (shift.x 3.1
        // folds as 50).
        FinalAscentExitLip.Field field = FinalAscentExitLip.Sample(deck.Profile());
        uint print = FinalAscentExitLip.Print(field);
        print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.x * 16f));
        print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.y * 16f));
        print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.z * 16f));
        // Skirts hangs walls off every mesh side except side 3.
        GameObject bridge = FinalAscentExitLip.Lay(field, place.Root.transform, NameOf(place), shift, material,
            null, Skirts, out int cells, out int triangles);
        // Puts the bridge root at the shift with no rotation, so deck-space points map to the
        // world by adding the shift.
        bridge.transform.SetPositionAndRotation(shift, Quaternion.identity);
        string rocks;
        // A failure in the rock scatter is kept in the log line instead of aborting, so the deck
        // mesh stays even without rocks.
        try
        {
            rocks = Dress(across, place, deck, bridge.transform, shift, ref print);
        }
        catch (Exception e)
        {
            rocks = "no rocks (" + e.Message + ")";
        }
        // Refreshes physics after the mesh and rocks are placed so that colliders stand where
        // their transforms now are.
        Physics.SyncTransforms();
        // Only a Kiln-after-Kiln deck fits its near edge to the previous dome, so only then is
        // that dome's measured deviation checked. More than 1 unit either way warns.
        float deviation = deck.AfterKiln ? FinalAscentBuilder.KilnDomeDeviation(across.Index) : 0f;
        if (Mathf.Abs(deviation) > 1f)
        {
            Plugin.Log.LogWarning(string.Format("{0} Solo Kiln slot {1}: the previous dome measured {2:F1} off its plan - the ", Tag, place.Index + 1, deviation)
                + "bridge's near edge may stand " + (deviation > 0f ? "above" : "deeper under") + " that dome's flank.");
        }
        // A descending deck's near values are left in deck space because it is turned later; a
        // rising one's are shifted into the world by shift.z.
        string edge = deck.Down
            ? string.Format("outer end z {0:F1}..{1:F1} falling {2:F0} and the sides {3:F0} off the lane",
                Lowest(deck.Near), Highest(deck.Near), DownNearDrop, DownSideDrop)
            : deck.Near != null
                ? string.Format("near edge z {0:F1}..{1:F1} under the dome flank", Lowest(deck.Near) + shift.z, Highest(deck.Near) + shift.z)
                : string.Format("z {0:F1}", deck.Z0 + shift.z);
        string span = place.Down
            ? string.Format("the mouth to the {0} arrival", across.Kind)
            : string.Format("the {0} exit to the mouth", across.Kind);
        string relief = deck.Relief?.Kind.ToString().ToLowerInvariant() ?? "no";
        Plugin.Log.LogInfo(
            string.Format("{0} Solo Kiln slot {1}: bridge from {2}, {3} cells, ", Tag, place.Index + 1, span, cells)
            + string.Format("{0} triangles, top {1:F1} with {2} relief off the lane, ", triangles, Top + shift.y, relief)
            + string.Format("x {0:F1}..{1:F1}, {2} to the cone, {3} '{4}', {5}, print {6:X8}.",
                deck.X0 + shift.x, deck.Right + shift.x, edge, source, material.name, rocks, print));
        // Decor runs after Dress so it can find the "Dressing" holder as Existing and keep clear
        // of the rocks already there.
        Decor(across ?? place, place, deck, bridge.transform, shift);
        // The rocks and decor were parented under the bridge, so turning the bridge with Repose
        // carries them along. Physics is synced again after the turn.
        if (place.Down)
        {
            FinalAscentChain.Repose(bridge.transform, place);
            Physics.SyncTransforms();
            Plugin.Log.LogInfo(string.Format("{0} Solo Kiln slot {1}: descending bridge turned into its frame, outer end at ", Tag, place.Index + 1)
                + FinalAscentBuilder.Fmt(place.ToWorld(new Vector3(LaneX, Top, deck.Z0))) + ".");
        }
    }

    /// <summary>
    /// The first copy keeps the plain name, and copy 1 becomes "FA_KilnBridge~2".
    /// </summary>
    private static string NameOf(ChainInstance place)
    {
        return BridgeName + (place.Copy > 0 ? "~" + (place.Copy + 1).ToString() : "");
    }

    /// <summary>
    /// Returns float.MaxValue for an empty array. Highest below likewise returns float.MinValue.
    /// </summary>
    private static float Lowest(float[] values)
    {
        float lowest = float.MaxValue;
        foreach (float value in values)
        {
            lowest = Mathf.Min(lowest, value);
        }
        return lowest;
    }

    private static float Highest(float[] values)
    {
        float highest = float.MinValue;
        foreach (float value in values)
        {
            highest = Mathf.Max(highest, value);
        }
        return highest;
    }

    /// <summary>
    /// Side 3 gets no skirt; every other open side is skirted down to SkirtFloor with at least
    /// SkirtLeast of drop.
    /// </summary>
    private static FinalAscentExitLip.Skirt? Skirts(int x, int z, int side, FinalAscentExitLip.Beyond beyond)
    {
        if (side == 3)
        {
            return null;
        }
        return FinalAscentExitLip.Skirt.To(SkirtFloor, SkirtLeast);
    }

    /// <summary>
    /// Chooses the deck material by priority and reports its origin in from. It tries cone rock
    /// when there is no neighbour, then a dome's follower floor when either end descends, then cone
    /// rock for Kiln decks. After that come Gloom's own material, a descending neighbour's foot
    /// plateau, the neighbour's largest terrain material, and last the Kiln's VolcanoModel.
    /// </summary>
    private static Material Ground(ChainInstance before, ChainInstance place, Deck deck, out string from)
    {
        if (before == null)
        {
            from = "cone rock";
            Transform model = place.Root.transform.Find("VolcanoModel");
            return FinalAscentSummitScree.ConeRock(place)
                ?? (model != null ? Largest(model.gameObject, -1) : null);
        }
        // For a descending copy the follower floor is looked up on the neighbour, otherwise on
        // this Kiln.
        if (FinalAscentChain.IsDome(before.Kind) && (before.Down || place.Down))
        {
            Material follower = FinalAscentSummitScree.FollowerFloor(place.Down ? before : place);
            if (follower != null)
            {
                from = "follower floor";
                return follower;
            }
        }
        // The cone rock of the neighbour is preferred when it has a root, and this Kiln's own cone
        // rock otherwise. If both are null the chain below continues.
        if (deck.AfterKiln || before.Kind == ChainKind.Kiln)
        {
            from = "cone rock";
            Material cone = (before.Root != null ? FinalAscentSummitScree.ConeRock(before) : null)
                ?? FinalAscentSummitScree.ConeRock(place);
            if (cone != null)
            {
                return cone;
            }
        }
        from = string.Format("{0} ground", before.Kind);
        Material material = before.Kind == ChainKind.Gloom ? FinalAscentExitLip.MaterialOf(before) : null;
        if (material == null && before.Down && !deck.AfterKiln)
        {
            material = FinalAscentDescent.FootGround(before);
            from = string.Format("{0} foot plateau", before.Kind);
        }
        // Kiln-after-Kiln decks skip the terrain search and fall straight through to the volcano
        // model.
        if (material == null && !deck.AfterKiln)
        {
            material = Largest(before.Terrain, FinalAscentGapFill.TerrainLayer)
                ?? Largest(before.Terrain, FinalAscentGapFill.MapLayer)
                ?? Largest(before.Root, FinalAscentGapFill.TerrainLayer);
        }
        if (material == null)
        {
            Transform model = place.Root.transform.Find("VolcanoModel");
            material = model != null ? Largest(model.gameObject, -1) : null;
            from = "cone rock";
        }
        return material;
    }

    /// <summary>
    /// Returns the material of the renderer with the largest horizontal footprint (bounds x times
    /// z) under the given object. A layer of -1 accepts every layer. Ties keep the first renderer
    /// found, and zero-area renderers are never chosen.
    /// </summary>
    private static Material Largest(GameObject under, int layer)
    {
        if (under == null)
        {
            return null;
        }
        Material best = null;
        float bestArea = 0f;
        foreach (MeshRenderer renderer in under.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material material = renderer.sharedMaterial;
            if (layer >= 0 && renderer.gameObject.layer != layer)
            {
                continue;
            }
            // Walls, lava, water, respawn chests and hidden parts are left out so that only ground
            // surfaces compete. The "Wall" test on the renderer name is case-sensitive.
            if (material == null
                || renderer.name.Contains("Wall")
                || material.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0
                || material.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0
                || renderer.GetComponentInParent<RespawnChest>(true) != null
                || FinalAscentSolo.UnderHidden(renderer.transform))
            {
                continue;
            }
            Vector3 size = renderer.bounds.size;
            float area = size.x * size.z;
            if (area > bestArea)
            {
                bestArea = area;
                best = material;
            }
        }
        return best;
    }

    /// <summary>
    /// Scatters rocks borrowed from the neighbour's looks over the deck and returns a summary for
    /// the log. The print is passed on so that each placement changes the fingerprint.
    /// </summary>
    private static string Dress(ChainInstance before, ChainInstance place, Deck deck, Transform holder, Vector3 shift, ref uint print)
    {
        List<FinalAscentSummitScree.Look> looks = before == null
            ? FinalAscentSummitScree.ConeRocks(place)
            : deck.AfterKiln || before.Kind == ChainKind.Kiln
                ? FinalAscentSummitScree.ConeRocks(before.Root != null ? before : place)
                : FinalAscentSummitScree.Rocks(before);
        uint seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("bridge|" + place.Index.ToString() + "|Kiln"));
        // Rocks go under a "Dressing" child that is switched active only after the scatter is
        // done.
        Transform hold = FinalAscentExitLip.Asleep(holder, "Dressing");
        List<FinalAscentExitLip.Spot> spots = new List<FinalAscentExitLip.Spot>();
        float left = deck.X0;
        float right = deck.Right;
        // Rocks must clear the lane by LaneFree from their edge, stay within the x span and the
        // deck outline, sit at least NearRun past the near edge, and not pass the face. For a
        // ground deck the band runs from 1784 to 1766 + 12 * 4 = 1814.
        int placed = FinalAscentExitLip.Place(deck.Height, (x, z) => hold, shift, looks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_BridgeRock",
            Salt = RockSalt,
            Want = deck.AfterKiln ? KilnRockWant : GroundRockWant,
            XMin = left,
            XMax = right,
            ZMin = deck.AfterKiln ? deck.Z0 : GroundRockFrom,
            ZMax = deck.Z0 + deck.Nz * 4f,
            Allow = (x, z, r) => Mathf.Abs(x - LaneX) - r >= LaneFree
                && x - r >= left && x + r <= right
                && deck.Inside(x, z)
                && z - r >= deck.NearAt(x) + NearRun
                && z + r <= deck.FaceAt(x),
            Rock = true,
            RMin = RockRMin,
            RMax = deck.AfterKiln ? KilnRockRMax : GroundRockRMax,
            SinkMin = 0.35f,
            SinkMax = 0.5f
        }, seed, spots, ref print);
        hold.gameObject.SetActive(true);
        return string.Format("{0} rocks from {1}", placed, FinalAscentExitLip.Names(looks));
    }

    /// <summary>
    /// The lane clearance widens near the mouth. With a face at 1804, a piece at z 1790 with r 2
    /// reaches 1792, which is past 1804 - 16 = 1788, so it needs 36 units of clearance rather than
    /// 14.
    /// </summary>
    private static bool OffLane(float x, float z, float r, float face)
    {
        return Mathf.Abs(x - LaneX) - r >= (z + r > face - DecorMouthRun ? LaneFree : DecorLane);
    }

    /// <summary>
    /// Fills the deck with decor pieces under the same bounds as the rocks. Free tests the near
    /// edge and the face at both x - r and x + r and keeps DecorFaceGap back from the face.
    /// </summary>
    private static void Decor(ChainInstance before, ChainInstance place, Deck deck, Transform holder, Vector3 shift)
    {
        float left = deck.X0;
        float right = deck.Right;
        float from = deck.AfterKiln ? deck.Z0 : GroundRockFrom;
        // For a Kiln-after-Kiln deck whose neighbour has no root, the decor looks are taken from
        // this Kiln.
        FinalAscentLipDecor.Fill(new FinalAscentLipDecor.FillSurface
        {
            Name = "bridge deck",
            Place = place,
            From = deck.AfterKiln && before.Root == null ? place : before,
            Shift = shift,
            XMin = left,
            XMax = right,
            ZMin = from,
            ZMax = deck.Z0 + deck.Nz * 4f,
            Height = deck.Height,
            Free = (x, z, r) => x - r >= left && x + r <= right && z - r >= from
                && deck.Inside(x, z)
                && z - r >= Mathf.Max(deck.NearAt(x - r), deck.NearAt(x + r)) + NearRun
                && z + r <= Mathf.Min(deck.FaceAt(x - r), deck.FaceAt(x + r)) - DecorFaceGap
                && OffLane(x, z, r, deck.FaceAt(x)),
            Holder = holder,
            Existing = holder.Find("Dressing")
        });
    }

    /// <summary>
    /// One z limit per 4-unit column for the far edge of a ground deck. Its 39 columns give x from
    /// -72 to 84.
    /// </summary>
    private static readonly short[] GroundFace = new short[]
    {
        1804, 1804, 1804, 1804, 1804, 1804, 1804, 1804, 1803, 1804, 1804, 1803, 1803, 1801, 1798, 1795,
        1793, 1797, 1798, 1799, 1799, 1797, 1797, 1799, 1801, 1803, 1805, 1806, 1807, 1807, 1807, 1806,
        1805, 1803, 1800, 1798, 1795, 1791, 1788
    };

    /// <summary>
    /// Near-edge z per column for a Kiln-after-Kiln deck, measured against the previous Kiln's
    /// shift. It has the same 49 columns as KilnFace.
    /// </summary>
    private static readonly short[] KilnNear = new short[]
    {
        2121, 2124, 2124, 2120, 2116, 2113, 2110, 2109, 2108, 2108, 2108, 2108, 2108, 2108, 2108, 2110,
        2113, 2115, 2117, 2120, 2122, 2125, 2124, 2123, 2122, 2122, 2122, 2122, 2122, 2123, 2124, 2122,
        2119, 2117, 2114, 2111, 2108, 2106, 2104, 2103, 2102, 2101, 2101, 2103, 2111, 2119, 2127, 2130,
        2126
    };

    /// <summary>
    /// Far-edge z per column for a Kiln-after-Kiln deck, whose 49 columns span x -92 to 104.
    /// </summary>
    private static readonly short[] KilnFace = new short[]
    {
        1802, 1799, 1800, 1801, 1802, 1803, 1804, 1804, 1804, 1804, 1804, 1804, 1804, 1803, 1804, 1804,
        1803, 1803, 1801, 1798, 1795, 1793, 1797, 1798, 1799, 1799, 1797, 1797, 1799, 1801, 1803, 1805,
        1806, 1807, 1807, 1807, 1806, 1805, 1803, 1800, 1798, 1796, 1791, 1786, 1785, 1787, 1787, 1790,
        1791
    };

    /// <summary>
    /// Shape of one deck on a 4-unit grid starting at X0, Z0. The column count comes from Face, and
    /// Near, when set, must hold at least as many entries.
    /// </summary>
    internal sealed class Deck
    {
        internal bool AfterKiln;
        internal bool Down;
        internal float X0;
        internal float Z0;
        internal int Nz;
        internal float Shoulder;
        internal float Drop;
        internal short[] Face;
        internal float[] Near;
        internal FinalAscentFillRelief Relief;
        internal uint Seed;
        /// <summary>
        /// Cached corner function built once by Height and reused by every later call.
        /// </summary>
        private Func<float, float, float> _corner;

        internal int Nx => Face.Length;

        internal float Right => X0 + Nx * 4f;

        /// <summary>
        /// Unsnapped surface height in level-4 coordinates. The side drop grows once x leaves the
        /// core range from -52 to 64 (x = 80 gives outside 16, eased over Shoulder). The near dip
        /// eases out over NearRun past the near edge.
        /// </summary>
        internal float Shape(float x, float z)
        {
            float outside = Mathf.Max(Mathf.Max(CoreLeft - x, x - CoreRight), 0f);
            float side = Drop * FinalAscentExitLip.Smooth(outside / Shoulder);
            float near = NearDrop * (1f - FinalAscentExitLip.Smooth((z - NearAt(x)) / NearRun));
            // On a descending deck the near fall deepens toward DownNearDrop off the lane. Taking
            // the larger of the two falls, weighted by lane, leaves the lane with only the shallow
            // NearDrop dip.
            if (Down)
            {
                float lane = FinalAscentExitLip.Smooth((Mathf.Abs(x - LaneX) - DownLane) / DownLaneBlend);
                float fall = DownNearDrop * (1f - FinalAscentExitLip.Smooth((z - NearAt(x)) / DownNearRun));
                near += lane * Mathf.Max(0f, fall - near);
            }
            return Top - side - near + Rough(x, z);
        }

        /// <summary>
        /// Relief added to the surface: none on the lane or without a Relief. Bumps grow in past
        /// the near edge and calm toward the face line. Dips use that same growth only on
        /// Kiln-after-Kiln decks, and on other decks they start beyond GroundEdge + 3.
        /// </summary>
        private float Rough(float x, float z)
        {
            if (Relief == null)
            {
                return 0f;
            }
            float weight = FinalAscentFillRelief.OffLane(x, z, LaneX, 10f, FaceLine(LaneX), Seed);
            if (weight <= 0f)
            {
                return 0f;
            }
            float rough = weight * Relief.At(x, z);
            // With a near edge at 1766 the growth starts at 1766 + 8 + 2 = 1776 and ramps over 14
            // units.
            float grow = FinalAscentExitLip.Smooth((z - NearAt(x) - NearRun - DeckGrowFrom) / DeckGrow);
            if (rough > 0f)
            {
                return rough * grow * FinalAscentExitLip.Smooth((FaceLine(x) - z - 1f) / DeckFaceCalm);
            }
            return rough * (AfterKiln ? grow : FinalAscentExitLip.Smooth((z - GroundEdge - 3f) / 10f));
        }

        /// <summary>
        /// Height used by the scatter and decor: Shape is snapped at grid corners and OnGrid
        /// interpolates between them, so placed pieces follow those snapped corner heights rather
        /// than the raw shape.
        /// </summary>
        internal float Height(float x, float z)
        {
            _corner = _corner ?? ((cx, cz) => FinalAscentExitLip.Snap(Shape(cx, cz)));
            return FinalAscentFillRelief.OnGrid(_corner, X0, Z0, x, z);
        }

        /// <summary>
        /// A point is on the deck when its column exists, it lies between the near edge and the
        /// face (plus IntoFace), and for a descending deck it also lies within the noisy inset at
        /// both ends.
        /// </summary>
        internal bool Inside(float x, float z)
        {
            int column = Mathf.FloorToInt((x - X0) / 4f);
            return column >= 0 && column < Nx
                && z >= Z0 && z >= NearAt(x) && z <= Face[column] + IntoFace
                && (!Down || (x >= X0 + EndIn(z, 0.29f) && x <= Right - EndIn(z, 0.71f)));
        }

        /// <summary>
        /// Per-z inset of up to DownEndIn at one end. The side values 0.29 and 0.71 give the left
        /// and right ends separate noise.
        /// </summary>
        private float EndIn(float z, float side)
        {
            return DownEndIn * FinalAscentExitLip.Smooth(FinalAscentSummitScree.Noise(z / 23f, side, Seed ^ DownSalt));
        }

        /// <summary>
        /// Near edge interpolated between column centres and held at the end values outside them.
        /// For example x = X0 + 4 gives at = 0.5, halfway between Near[0] and Near[1]. Without Near
        /// the edge is Z0.
        /// </summary>
        internal float NearAt(float x)
        {
            if (Near == null)
            {
                return Z0;
            }
            float at = (x - X0) / 4f - 0.5f;
            int column = Mathf.FloorToInt(at);
            if (column < 0)
            {
                return Near[0];
            }
            if (column >= Nx - 1)
            {
                return Near[Nx - 1];
            }
            return Mathf.Lerp(Near[column], Near[column + 1], at - column);
        }

        internal float FaceAt(float x)
        {
            return Face[Mathf.Clamp(Mathf.FloorToInt((x - X0) / 4f), 0, Nx - 1)];
        }

        /// <summary>
        /// Face z interpolated between column centres. The clamp to Nx - 2 together with
        /// Mathf.Lerp's clamped t holds the end values beyond the first and last centres.
        /// </summary>
        internal float FaceLine(float x)
        {
            float at = (x - X0) / 4f - 0.5f;
            int column = Mathf.Clamp(Mathf.FloorToInt(at), 0, Nx - 2);
            return Mathf.Lerp(Face[column], Face[column + 1], at - column);
        }

        /// <summary>
        /// Returns NaN outside the grid or when the cell's centre is outside the deck, so a whole
        /// cell counts as on or off by its centre.
        /// </summary>
        internal float TopAt(float x, float z)
        {
            int column = Mathf.FloorToInt((x - X0) / 4f);
            int row = Mathf.FloorToInt((z - Z0) / 4f);
            if (row < 0 || row >= Nz || column < 0 || column >= Nx
                || !Inside(X0 + (column + 0.5f) * 4f, Z0 + (row + 0.5f) * 4f))
            {
                return float.NaN;
            }
            return Height(x, z);
        }

        /// <summary>
        /// Profile hands the unsnapped Shape and Inside to FinalAscentExitLip.Sample, which Build
        /// uses to make the mesh field.
        /// </summary>
        internal FinalAscentExitLip.Profile Profile()
        {
            return new FinalAscentExitLip.Profile
            {
                X0 = X0,
                Z0 = Z0,
                Nx = Nx,
                Nz = Nz,
                Height = Shape,
                Inside = Inside
            };
        }
    }
}
