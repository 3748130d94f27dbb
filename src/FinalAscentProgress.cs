/*
 * Adjusts MountainProgressHandler's progress points to the built layout. Rebuild restores the full
 * trigger list, gives four titles a trigger object of their own, then shifts each point's
 * transform by its biome's block offset. LinkStagePoints binds each stage to a point: the first
 * stage of a title reuses the stock point, and later ones get cloned points under one holder
 * object; the handler's array is then reordered to follow the stages. The Clones, LateShore and
 * Moved registries are refilled on each LinkStagePoints call and read back through HeldBy, while
 * FirstShift remembers how far each stock trigger was already moved.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Moves the progress points' triggers by the block offsets and splits shared triggers,
/// so that the biome titles and segment changes line up with the built mountains.
/// </summary>
internal static class FinalAscentProgress
{
    private const string Tag = "[FinalAscent]";

    /// <summary>Cloned progress points of repeated stages.</summary>
    internal static readonly Dictionary<MountainProgressHandler.ProgressPoint, FinalAscentStage> Clones = new();

    /// <summary>Progress points of shore stages that are not the first of the run.</summary>
    internal static readonly Dictionary<MountainProgressHandler.ProgressPoint, FinalAscentStage> LateShore =
        new();

    /// <summary>Progress points moved into a single block's or grown row's place.</summary>
    internal static readonly Dictionary<MountainProgressHandler.ProgressPoint, FinalAscentStage> Moved = new();

    /// <summary>
    /// Per trigger transform, the net shift last applied by MoveFirst; a later MoveFirst moves only
    /// by the difference, and Rebuild forgets all of them.
    /// </summary>
    private static readonly Dictionary<Transform, Vector3> FirstShift = new();
    /// <summary>
    /// Parent of every cloned trigger object, so destroying it removes all clones at once.
    /// </summary>
    private static GameObject _cloneHolder;

    internal static void Rebuild()
    {
        FirstShift.Clear();
        MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
        if (progress == null || progress.progressPoints == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] No ProgressPoints present.");
            return;
        }

        // The full list is put back first, so the split and shift below see every point, not a
        // filtered copy.
        FinalAscentProgressOrderPatch.RestoreFull(progress);

        // Fewer than ten points is only reported; the steps below still run on whatever is there.
        if (progress.progressPoints.Length < 10)
        {
            Plugin.Log.LogWarning(
                $"{Tag} Only {progress.progressPoints.Length} ProgressPoints - the list was already " +
                "filtered, so the biome titles stay incomplete.");
        }

        // Each of these titles gets a fresh GameObject at the same position as its trigger, so the
        // shift below moves the new object instead of the original transform.
        SplitSharedTrigger(progress, "ROOTS");
        SplitSharedTrigger(progress, "MESA");
        SplitSharedTrigger(progress, "GLOOM");
        SplitSharedTrigger(progress, "THE CITADEL");

        foreach (MountainProgressHandler.ProgressPoint pp in progress.progressPoints)
        {
            if (pp?.transform == null)
            {
                continue;
            }

            // Biomes without an offset, or with a zero offset, keep their trigger where it is.
            if (!FinalAscentBuilder.Offsets.TryGetValue(pp.biome, out Vector3 o) || o == Vector3.zero)
            {
                continue;
            }

            pp.transform.position += o;
            Plugin.Detail($"{Tag}   Trigger '{pp.title}' -> {FinalAscentBuilder.Fmt(pp.transform.position)}");
        }

        if (FinalAscentSegments.PeakAtLastCamp)
        {
            FinalAscentSegments.NotePeakApproach(progress);
        }
    }

    /// <summary>
    /// Returns the index of the first exact title match, or -1 for a missing handler, list or
    /// title.
    /// </summary>
    internal static int IndexOfTitle(MountainProgressHandler progress, string title)
    {
        if (progress?.progressPoints == null)
        {
            return -1;
        }

        for (int i = 0; i < progress.progressPoints.Length; i++)
        {
            if (progress.progressPoints[i]?.title == title)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Where a stage's progress point sits in the list: looked up by the stage's own
    /// point first, and by its title when that point is not in the list.
    /// </summary>
    internal static int IndexOfStage(MountainProgressHandler progress, FinalAscentStage stage)
    {
        if (progress?.progressPoints == null || stage == null)
        {
            return -1;
        }

        // The stage's own point wins; the title fallback finds only the first point with that
        // title, which for a repeated stage can be an earlier stage's point.
        int byMarker = stage.Point != null
            ? System.Array.IndexOf(progress.progressPoints, stage.Point)
            : -1;
        return byMarker >= 0 ? byMarker : IndexOfTitle(progress, stage.Title);
    }

    /// <summary>
    /// Marks the first unreached point of a stage's title (its own point, if it has one)
    /// as reached and shows the title; the hero title follows a moment later.
    /// </summary>
    internal static void ShowStageTitle(FinalAscentStage stage)
    {
        MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
        string title = stage != null ? stage.Title : null;
        if (progress?.progressPoints == null || string.IsNullOrEmpty(title))
        {
            return;
        }

        // Points already reached are skipped, so each point shows its title once; a stage with its
        // own point accepts only that point, otherwise the first unreached point with the title is
        // used.
        foreach (MountainProgressHandler.ProgressPoint pp in progress.progressPoints)
        {
            if (pp == null || pp.title != title || pp.Reached)
            {
                continue;
            }

            if (stage.Point != null && pp != stage.Point)
            {
                continue;
            }

            pp.Reached = true;
            // The first call passes false; with a plugin instance the hero title comes from
            // TitleLater after 0.25 s, and without one TriggerReached runs again at once with
            // true.
            progress.TriggerReached(pp, false);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(TitleLater(pp));
                Plugin.Detail($"{Tag}   Title '{pp.title}' follows shortly (curtain has cleared).");
                return;
            }

            progress.TriggerReached(pp, true);
            Plugin.Detail($"{Tag}   Title '{pp.title}' shown.");
            return;
        }
    }

    private static System.Collections.IEnumerator TitleLater(MountainProgressHandler.ProgressPoint point)
    {
        // GUIManager and the point are checked after the wait, since either may be gone by then.
        yield return new WaitForSeconds(0.25f);
        if (GUIManager.instance != null && point != null)
        {
            GUIManager.instance.SetHeroTitle(point.localizedTitle, point.clip, false);
        }
    }

    /// <summary>The stage a progress point was registered for, if any.</summary>
    internal static FinalAscentStage HeldBy(MountainProgressHandler.ProgressPoint point)
    {
        // Registries are searched in the order Clones, LateShore, Moved; a point in none of them
        // gives null.
        return Clones.TryGetValue(point, out FinalAscentStage stage)
            || LateShore.TryGetValue(point, out stage)
            || Moved.TryGetValue(point, out stage)
            ? stage
            : null;
    }

    /// <summary>
    /// Moves a stage's own trigger transform to the stage's offset, counting the block
    /// offset and any earlier move; returns whether it ends up shifted.
    /// </summary>
    private static bool MoveFirst(FinalAscentStage stage, MountainProgressHandler.ProgressPoint template)
    {
        if (template.transform == null)
        {
            return false;
        }

        // Example: stage offset (0,0,300) and a block offset of (0,0,100) already added by Rebuild
        // give a target of (0,0,200); if an earlier call had moved the transform by (0,0,50), it
        // now moves a further 150 and FirstShift records 200.
        Vector3 target = stage.Offset -
            (FinalAscentBuilder.Offsets.TryGetValue(template.biome, out Vector3 have) ? have : Vector3.zero);
        FirstShift.TryGetValue(template.transform, out Vector3 already);
        template.transform.position += target - already;
        FirstShift[template.transform] = target;
        // A net target of zero returns false, so a stage sitting exactly at its block offset is
        // not registered as moved.
        return target != Vector3.zero;
    }

    /// <summary>
    /// Gives every stage a progress point of its own on a chain run: the first stage of a
    /// title takes the stock point, later ones get a clone placed at their offset. The
    /// list is then put in stage order, with the remaining points after them and the
    /// peak last.
    /// </summary>
    internal static void LinkStagePoints(MountainProgressHandler handler,
        List<string> dropped = null)
    {
        // Registries and earlier clones are discarded first, so a repeat call keeps nothing from
        // the previous linking.
        Clones.Clear();
        LateShore.Clear();
        Moved.Clear();
        if (_cloneHolder != null)
        {
            Object.Destroy(_cloneHolder);
            _cloneHolder = null;
        }

        if (handler?.progressPoints == null)
        {
            return;
        }

        // Only the first point of each title serves as a template; later points with that title
        // are never cloned from.
        var byTitle = new Dictionary<string, MountainProgressHandler.ProgressPoint>();
        foreach (MountainProgressHandler.ProgressPoint pp in handler.progressPoints)
        {
            if (pp != null && !byTitle.ContainsKey(pp.title))
            {
                byTitle[pp.title] = pp;
            }
        }

        var firstStage = new Dictionary<string, FinalAscentStage>();
        var mainPoints = new List<MountainProgressHandler.ProgressPoint>();
        // Stock points are moved only on a chain build whose run has single blocks or grown rows.
        bool moveSolos = FinalAscentBuilder.ChainBuild
            && FinalAscentChain.HasSolo(FinalAscentChain.Run);
        bool moveScaled = FinalAscentBuilder.ChainBuild
            && FinalAscentChain.HasScale(FinalAscentChain.Run);
        var movedList = new List<string>();
        foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
        {
            // Every stage loses its old point first; a stage whose title has no stock point stays
            // without one and takes no place in the new order.
            stage.Point = null;
            if (stage.Title == null || !byTitle.TryGetValue(stage.Title, out var template))
            {
                continue;
            }

            if (!firstStage.TryGetValue(stage.Title, out var firstUse))
            {
                firstStage[stage.Title] = stage;
                stage.Point = template;
                // A shore stage with Ordinal above 0 that is still the first to use its title is
                // recorded in LateShore.
                if (stage.Kind == ChainKind.Shore && stage.Ordinal > 0)
                {
                    LateShore[template] = stage;
                }

                if ((moveSolos || moveScaled) && MoveFirst(stage, template))
                {
                    Moved[template] = stage;
                    movedList.Add($"{template.title} to place {stage.Ordinal + 1}");
                }
            }
            else if (template.transform != null)
            {
                _cloneHolder ??= new GameObject("FA_StagePoints");
                var clone = new GameObject($"FA_Trigger_{template.title}~{stage.Ordinal + 1}");
                clone.transform.SetParent(_cloneHolder.transform, false);
                // The clone sits at the template's current position plus the offset difference to
                // the first stage of the title. Example: template at z=500, first stage offset
                // z=0, this stage z=1200: clone at z=1700.
                clone.transform.position = template.transform.position + (stage.Offset - firstUse.Offset);
                // The clone copies title, clip and biome but gets a default achievement.
                stage.Point = new MountainProgressHandler.ProgressPoint
                {
                    transform = clone.transform,
                    title = template.title,
                    clip = template.clip,
                    achievement = default,
                    biome = template.biome
                };
                Clones[stage.Point] = stage;
            }

            if (stage.Point != null)
            {
                mainPoints.Add(stage.Point);
            }
        }

        if (moveSolos || moveScaled)
        {
            Plugin.Log.LogInfo(
                $"{Tag} Builder: progress points for " +
                (moveSolos ? moveScaled ? "single blocks and grown rows: " : "single blocks: " : "grown rows: ") +
                (movedList.Count > 0 ? $"moved {string.Join(", ", movedList)} (held until their stage)" : "none moved") +
                (dropped != null && dropped.Count > 0
                    ? $"; dropped {string.Join(", ", dropped)}" : "; none dropped") +
                ".");
        }

        // With no clones and no moves, the array keeps the order the caller left.
        if (Clones.Count == 0 && !moveSolos && !moveScaled)
        {
            return;
        }

        // Stage points come first in stage order, then the other non-peak points in their current
        // order, then the peak points; the Contains checks keep each point once.
        var ordered = new List<MountainProgressHandler.ProgressPoint>(mainPoints);
        foreach (MountainProgressHandler.ProgressPoint pp in handler.progressPoints)
        {
            if (pp != null && pp.biome != Biome.BiomeType.Peak && !ordered.Contains(pp))
            {
                ordered.Add(pp);
            }
        }

        foreach (MountainProgressHandler.ProgressPoint pp in handler.progressPoints)
        {
            if (pp != null && pp.biome == Biome.BiomeType.Peak && !ordered.Contains(pp))
            {
                ordered.Add(pp);
            }
        }

        handler.progressPoints = ordered.ToArray();
        if (Clones.Count > 0)
        {
            Plugin.Log.LogInfo($"{Tag} Builder: {Clones.Count} progress point(s) for repeated stages.");
        }
    }

    /// <summary>
    /// Only the first point with the title is split; the new object sits at the scene root with
    /// just a Transform.
    /// </summary>
    private static void SplitSharedTrigger(MountainProgressHandler progress, string title)
    {
        foreach (MountainProgressHandler.ProgressPoint pp in progress.progressPoints)
        {
            if (pp == null || pp.title != title || pp.transform == null)
            {
                continue;
            }

            var own = new GameObject("FA_Trigger_" + title);
            own.transform.position = pp.transform.position;
            pp.transform = own.transform;
            Plugin.Detail($"{Tag}   '{title}' now has its own trigger.");
            break;
        }
    }
}
