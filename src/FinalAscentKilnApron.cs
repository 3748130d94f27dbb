using System;
using TMPro;
using UnityEngine;
using BepInEx;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
///     Rock apron for a solo Kiln parked after the Citadel: a sampled height field laid over
///     a grid in front of the cone, level at its top near the lane and lifted by rock relief
///     away from it, skirted down where its edges open onto nothing, and dressed with decor.
/// </summary>
internal static class FinalAscentKilnApron
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Copies after the first get "~n" appended, for example copy 1 gives "FA_KilnApron~2".
    /// </summary>
    internal const string ApronName = "FA_KilnApron";

    /// <summary>
    /// Height of the apron where the relief is off, before the shift's y is added.
    /// </summary>
    private const float Top = 822.625f;

    /// <summary>Where the climber's lane crosses the apron.</summary>
    private const float LaneX = 2f;
    /// <summary>Distance from the front edge before the relief starts, and the run over which it grows in.</summary>
    private const float FrontCalm = 4f;
    private const float FrontGrow = 20f;
    /// <summary>Distance from the face before the relief starts, and the run over which it grows in.</summary>
    private const float FaceCalm = 3f;
    private const float FaceGrow = 10f;

    /// <summary>West edge.</summary>
    private const float X0 = -124f;
    /// <summary>Columns: -124 + 66 * 4 = 140.</summary>
    private const int Nx = 66;
    /// <summary>South edge.</summary>
    private const float Z0 = 1720f;
    /// <summary>Rows: 1720 + 28 * 4 = 1832.</summary>
    private const int Nz = 28;
    /// <summary>How far past the face line a cell still counts as inside.</summary>
    private const float IntoFace = 4f;
    /// <summary>Grid step in metres.</summary>
    private const float FaceStep = 4f;
    private const float SkirtFloor = 700f;
    private const float SkirtLeast = 12f;

    /// <summary>
    /// Just under two metres above Top: 824.6 − 822.625 = 1.975.
    /// </summary>
    internal const float FallsBelow = 824.6f;

    /// <summary>Decor keeps this far off the lane, further near the face.</summary>
    private const float DecorLaneX = 2f;
    private const float DecorLane = 14f;
    /// <summary>
    /// Applies when a decor item's far edge comes within DecorMouthRun of the face.
    /// </summary>
    private const float DecorLaneFree = 36f;
    /// <summary>Depth before the face within which the wider lane clearance applies.</summary>
    private const float DecorMouthRun = 16f;
    /// <summary>
    /// The 1728 in Decor's Free test is Z0 + DecorFrontGap = 1720 + 8.
    /// </summary>
    private const float DecorFrontGap = 8f;
    private const float DecorFaceGap = 1.5f;

    /// <summary>The apron's material, read off its first mesh renderer; null unless the place is a Kiln after the Citadel with an apron laid.</summary>
    internal static Material MaterialOf(ChainInstance place)
    {
        if (place == null || place.Kind != ChainKind.Kiln || place.Root == null || !FinalAscentChain.CitadelThenKiln(FinalAscentChain.Run, place.Index))
        {
            return null;
        }

        var parent = FinalAscentChain.AddOnParent(place);
        var child = parent.Find(NameOf(place));
        // Inactive renderers are included, so an apron whose renderers are disabled still yields
        // its material.
        var any = child != null ? child.GetComponentInChildren<MeshRenderer>(true) : null;
        return any != null ? any.sharedMaterial : null;
    }

    internal static void Build(ChainInstance place)
    {
        if (place.Root == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: no root - no apron after the Citadel.");
            return;
        }

        var material = Ground(place, out var from);
        if (material == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: no rock material - no apron after the Citadel.");
            return;
        }

        var shift = FinalAscentSolo.KilnShift(place);
        // The seed depends only on the run seed and the slot index, so the same run lays the same
        // apron. The cast wraps instead of throwing.
        var plan = new Plan(unchecked((uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash($"apron|{place.Index}|Kiln"))));
        var field = FinalAscentExitLip.Sample(plan.Profile());
        var print = FinalAscentExitLip.Print(field);
        // fold the shift into the print
        print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.x * DecorMouthRun));
        print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.y * DecorMouthRun));
        print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.z * DecorMouthRun));
        var holder = FinalAscentExitLip.Lay(field, FinalAscentChain.AddOnParent(place), NameOf(place), shift, material, null,
            Skirts, out var cells, out var triangles);
        // The grid is in level-4 coordinates and the Kiln already stands moved: the apron is set in the world at the shift.
        if (holder != null) holder.transform.SetPositionAndRotation(shift, Quaternion.identity);
        // Makes transforms set by Lay reach the physics scene before Decor runs.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1}: apron after the Citadel, {cells} cells, {triangles} triangles, " +
                           $"top {Top + shift.y:F1} with rock relief off the lane, front z {Z0 + shift.z:F1}, {from} '{material.name}', print {print:X8}.");
        if (holder != null)
        {
            Decor(place, plan, holder.transform, shift);
        }
    }

    /// <summary>
    ///     Decor on the apron's surface, kept inside the grid, clear of the face and clear of
    ///     the lane, with a wider clearance near the face.
    /// </summary>
    private static void Decor(ChainInstance place, Plan plan, Transform holder, Vector3 shift)
    {
        // X0 + Nx × 4 = 140, and ZMax 1832 is Z0 + Nz × 4.
        var right = 140f;
        FinalAscentLipDecor.Fill(new FinalAscentLipDecor.FillSurface
        {
            Name = "apron",
            Place = place,
            From = place,
            Shift = shift,
            XMin = -124f,
            XMax = right,
            ZMin = Z0,
            ZMax = 1832f,
            Height = plan.Height,
            Free = (x, z, r) => x - r >= -124f && x + r <= right && z - r >= 1728f && Covers(x, z)
                && z + r <= Mathf.Min(FaceAt(x - r), FaceAt(x + r)) - DecorFaceGap
                && Mathf.Abs(x - DecorLaneX) - r >= (z + r > Mathf.Min(FaceAt(x - r), FaceAt(x + r)) - DecorMouthRun ? DecorLaneFree : DecorLane),
            Holder = holder,
        });
    }

    /// <summary>The face line of the column holding x.</summary>
    private static float FaceAt(float x) => Face[Mathf.Clamp(Mathf.FloorToInt((x - -124f) / FaceStep), 0, Nx - 1)];

    /// <summary>The face line at x, interpolated between column centres.</summary>
    private static float FaceLine(float x)
    {
        // The 0.5 offset measures from column centres. Example: x = −122 gives Face[0], and x =
        // −120 gives the midpoint of Face[0] and Face[1].
        var t = (x - -124f) / FaceStep - 0.5f;
        // The clamp keeps i + 1 in range. Mathf.Lerp clamps its t, so past either end the end
        // column's value holds.
        var i = Mathf.Clamp(Mathf.FloorToInt(t), 0, Nx - 2);
        return Mathf.Lerp(Face[i], Face[i + 1], t - i);
    }

    /// <summary>Whether the grid cell holding a point lies inside the apron.</summary>
    internal static bool Covers(float x, float z)
    {
        // This column is not range-checked here. Inside rejects a column outside the grid.
        var w = Mathf.FloorToInt((x - -124f) / FaceStep);
        var i = Mathf.FloorToInt((z - 1720f) / FaceStep);
        return i >= 0 && i < Nz && Inside(-124f + (w + 0.5f) * FaceStep, 1720f + (i + 0.5f) * FaceStep);
    }

    private static string NameOf(ChainInstance place) =>
        ApronName + (place.Copy > 0 ? "~" + (place.Copy + 1) : "");

    private static Material Ground(ChainInstance place, out string from)
    {
        // The cone's material is preferred, then the root's ground. A lava-named result is
        // rejected both times, and null means no apron.
        var model = place.Root.transform.Find("VolcanoModel");
        var material = model != null ? FinalAscentExitLip.Largest(model.gameObject) : null;
        from = "cone rock";
        if (material == null || Lavaish(material))
        {
            material = FinalAscentGapFill.GroundMaterial(place.Root, FinalAscentGapFill.MapLayer);
            from = "root rock";
        }

        return material != null && !Lavaish(material) ? material : null;
    }

    private static bool Lavaish(Material material) =>
        material.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool Inside(float x, float z)
    {
        var column = Mathf.FloorToInt((x - -124f) / FaceStep);
        // Open from Z0 through the face line plus IntoFace, both ends inclusive.
        return column >= 0 && column < Nx && z >= Z0 && z <= Face[column] + IntoFace;
    }

    /// <summary>Edges that open onto nothing get a skirt down, except on side 3.</summary>
    private static FinalAscentExitLip.Skirt? Skirts(int x, int z, int side, FinalAscentExitLip.Beyond beyond) =>
        beyond == FinalAscentExitLip.Beyond.Void && side != 3 ? FinalAscentExitLip.Skirt.To(SkirtFloor, SkirtLeast) : null;

    /// <summary>The face line, one z per column of the grid.</summary>
    private static readonly short[] Face =
    {
        1827, 1826, 1824, 1822, 1819, 1814, 1811, 1809,
        1807, 1806, 1804, 1803, 1803, 1803, 1803, 1803,
        1804, 1804, 1804, 1805, 1804, 1803, 1803, 1803,
        1802, 1800, 1797, 1794, 1791, 1789, 1790, 1791,
        1791, 1792, 1794, 1795, 1797, 1799, 1801, 1802,
        1804, 1806, 1807, 1806, 1805, 1803, 1801, 1799,
        1797, 1796, 1793, 1791, 1790, 1788, 1788, 1791,
        1792, 1794, 1797, 1801, 1803, 1806, 1809, 1811,
        1813, 1818,
    };

    internal sealed class Plan
    {
        private readonly FinalAscentFillRelief _relief;
        private readonly uint _seed;
        /// <summary>
        /// Built once on the first Height call and reused after that.
        /// </summary>
        private Func<float, float, float> _corner;

        internal Plan(uint seed)
        {
            _seed = seed;
            _relief = new FinalAscentFillRelief(FinalAscentFillRelief.Ground.Rock, seed, 1f, 0f, 0f);
        }

        internal float Shape(float x, float z)
        {
            var lane = FinalAscentFillRelief.OffLane(x, z, LaneX, FaceGrow, FaceLine(LaneX), _seed);
            // On the lane, or when OffLane returns zero or less, the apron stays level at Top.
            if (lane <= 0f)
            {
                return Top;
            }

            // The argument runs from 0 at z = 1724 to 1 at z = 1744.
            var front = FinalAscentSummitScree.Smooth((z - Z0 - FrontCalm) / FrontGrow);
            // The argument runs from 0 at 3 m before the face line to 1 at 13 m before it.
            var face = FinalAscentSummitScree.Smooth((FaceLine(x) - z - FaceCalm) / FaceGrow);
            return Top + lane * front * face * _relief.At(x, z);
        }

        internal float Height(float x, float z)
        {
            _corner ??= (cornerX, cornerZ) =>
                FinalAscentExitLip.Snap(Shape(cornerX, cornerZ));
            // Decor heights go through snapped corners, while the laid field is sampled from Shape
            // directly.
            return FinalAscentFillRelief.OnGrid(_corner, -124f, Z0, x, z);
        }

        internal FinalAscentExitLip.Profile Profile()
        {
            return new FinalAscentExitLip.Profile
            {
                X0 = -124f,
                Z0 = Z0,
                Nx = Nx,
                Nz = Nz,
                Height = Shape,
                Inside = Inside,
            };
        }
    }
}
