/*
 * Keeps two static collections: All, the distinct biome types read from MapHandler.biomes, and
 * Hidden, the types withheld for now. Apply writes All minus Hidden, in All's order, into the live
 * list, while the other methods edit only Hidden. Capture must run first, because Apply and
 * RestoreAll do nothing while All is empty. EnterStage, LeaveSegment and EnterGroup change Hidden
 * as play moves on, and RestoreTo rebuilds it by replaying the stage steps up to an index. No path
 * here adds Shore to Hidden, so a captured Shore stays listed.
 */
using System.Collections.Generic;
using System.Linq;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Keeps MapHandler's biome list to the biomes of the stages reached so far: all of the
/// run's biomes are captured, those not yet reached are hidden, and each is counted
/// again once its stage begins.
/// </summary>
internal static class FinalAscentBiomes
{
    private const string Tag = "[FinalAscent]";
    private static readonly List<Biome.BiomeType> All = new();
    private static readonly HashSet<Biome.BiomeType> Hidden = new();

    internal static void Capture(MapHandler map)
    {
        // Both sets are reset before the null check, so capturing a missing map leaves All empty
        // and turns later Apply and RestoreAll calls into no-ops.
        All.Clear();
        Hidden.Clear();
        if (map?.biomes == null)
        {
            return;
        }

        foreach (Biome.BiomeType b in map.biomes)
        {
            if (!All.Contains(b))
            {
                All.Add(b);
            }
        }

        HideAllButStart();
        Apply();
    }

    private static void HideAllButStart()
    {
        // Off a chain build, Shore and Tropics stay visible at the start; the loop below exempts
        // Shore on its own, whatever keep and keep2 hold.
        var keep = Biome.BiomeType.Shore;
        var keep2 = Biome.BiomeType.Tropics;
        if (FinalAscentBuilder.ChainBuild)
        {
            FinalAscentStage first = FinalAscentSegments.FirstOf(0);
            FinalAscentStage second = FinalAscentSegments.FirstOf(1);
            // A missing first or second stage falls back to Shore, which is kept anyway, so only
            // the stages present add to the visible set.
            keep = first != null ? first.Presence : Biome.BiomeType.Shore;
            keep2 = second != null ? second.Presence : Biome.BiomeType.Shore;
        }

        foreach (Biome.BiomeType t in All)
        {
            if (t != Biome.BiomeType.Shore && t != keep && t != keep2)
            {
                Hidden.Add(t);
            }
        }
    }

    internal static void EnterStage(Biome.BiomeType from, Biome.BiomeType to)
    {
        if (Step(from, to))
        {
            Apply();
        }
    }

    /// <summary>
    /// Shows the entered biome and hides the one left, unless that is Shore. Example: Tropics to
    /// Alpine shows Alpine and hides Tropics. Returns false when both are equal, so EnterStage
    /// skips the Apply.
    /// </summary>
    private static bool Step(Biome.BiomeType from, Biome.BiomeType to)
    {
        if (from == to)
        {
            return false;
        }

        Hidden.Remove(to);
        if (from != Biome.BiomeType.Shore)
        {
            Hidden.Add(from);
        }
        return true;
    }

    internal static void RestoreTo(List<FinalAscentStage> all, int target)
    {
        Hidden.Clear();
        HideAllButStart();
        // Replays the step into stage i for each i from 1 to target, clamped to the list length; a
        // target of 0 or less leaves only the start set. Example: target 2 replays 0 to 1, then 1
        // to 2.
        for (int i = 1; i <= target && i < all.Count; i++)
        {
            // When the segment index changes between neighbours, the segment rules run before the
            // stage step; on a chain build the group rules replace that step entirely, hence the
            // continue.
            if (all[i].SegmentIndex != all[i - 1].SegmentIndex)
            {
                if (FinalAscentBuilder.ChainBuild)
                {
                    LeaveGroup(all[i].SegmentIndex);
                    continue;
                }

                Leave((Segment)(byte)all[i].SegmentIndex);
            }

            Step(all[i - 1].Presence, all[i].Presence);
        }

        Apply();
    }

    internal static void LeaveSegment(Segment entering)
    {
        if (Leave(entering))
        {
            Apply();
        }
    }

    internal static void EnterGroup(int group)
    {
        LeaveGroup(group);
        Apply();
    }

    private static void LeaveGroup(int group)
    {
        // Hides the previous group's non-Shore biomes, walked through Next from its first stage,
        // except the new group's first biome, which is then shown; if the new group has no first
        // stage, all of them are hidden.
        FinalAscentStage first = FinalAscentSegments.FirstOf(group);
        for (FinalAscentStage s = FinalAscentSegments.FirstOf(group - 1); s != null; s = s.Next)
        {
            if (s.Presence == Biome.BiomeType.Shore)
            {
                continue;
            }

            if (first == null || s.Presence != first.Presence)
            {
                Hidden.Add(s.Presence);
            }
        }

        if (first != null)
        {
            Hidden.Remove(first.Presence);
        }
    }

    private static bool Leave(Segment entering)
    {
        // Unlisted segments return false, so LeaveSegment skips the Apply.
        switch (entering)
        {
            case Segment.Tropics:
                Hidden.Remove(Biome.BiomeType.Tropics);
                break;
            case Segment.Alpine:
                Hidden.Remove(Biome.BiomeType.Alpine);
                Hidden.Add(Biome.BiomeType.Tropics);
                Hidden.Add(Biome.BiomeType.Roots);
                break;
            case Segment.Caldera:
                Hidden.Remove(Biome.BiomeType.Volcano);
                Hidden.Add(Biome.BiomeType.Alpine);
                Hidden.Add(Biome.BiomeType.Mesa);
                break;
            case Segment.TheKiln:
                Hidden.Remove(Biome.BiomeType.Volcano);
                break;
            default:
                return false;
        }

        return true;
    }

    internal static void RestoreAll()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || All.Count == 0)
        {
            return;
        }

        // Hidden is left as it is, so the next Apply narrows the list again.
        map.biomes.Clear();
        map.biomes.AddRange(All);
    }

    internal static void Apply()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || All.Count == 0)
        {
            return;
        }

        map.biomes.Clear();
        foreach (Biome.BiomeType t in All)
        {
            if (!Hidden.Contains(t))
            {
                map.biomes.Add(t);
            }
        }

        Plugin.Detail($"{Tag}   Counts as present: {string.Join(", ", map.biomes)}");
    }
}
