/*
 * Hooks MountainProgressHandler.InitProgressPoints. The prefix snapshots the point array the first
 * time it sees a handler, skips the stock body while the builder is still awaited, and otherwise
 * restores the full biome list before the stock code runs. The postfix narrows the biome list
 * again through FinalAscentBiomes.Apply and sorts the points: by stage type rank, or on a chain
 * build through OrderForChain, which also links stages to points. RestoreFull and Rebuild put the
 * snapshot back and set the handler's private _isInitialized field to false, and Rebuild then
 * invokes InitProgressPoints itself.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Keeps a copy of the untouched progress points, holds their creation back while the
/// mountain is being built, and orders the points by the stages afterwards.
/// </summary>
[HarmonyPatch(typeof(MountainProgressHandler), "InitProgressPoints")]
internal static class FinalAscentProgressOrderPatch
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Array.Clone is shallow: reassigning or sorting the handler's array leaves this copy alone,
    /// but the ProgressPoint objects are shared, so changes to their fields, such as moved
    /// transforms, show here too.
    /// </summary>
    private static MountainProgressHandler.ProgressPoint[] _untouched;
    private static MountainProgressHandler _owner;

    private static bool Prefix(MountainProgressHandler __instance)
    {
        // Taken only on the first call for each handler instance and before any early return, so
        // it holds the list as it was before this patch sorted it.
        if (__instance != null && !ReferenceEquals(_owner, __instance) && __instance.progressPoints != null)
        {
            _owner = __instance;
            _untouched = (MountainProgressHandler.ProgressPoint[])__instance.progressPoints.Clone();
        }

        if (!FinalAscent.Active)
        {
            return true;
        }

        // Returning false skips the stock method body for this call.
        if (FinalAscentBuilder.Awaited)
        {
            Plugin.Log.LogInfo(
                "[FinalAscent] Progress points waiting - the mountain is still being built. " +
                "They are created once it stands.");
            return false;
        }

        // The stock code sees the whole captured biome list; the Postfix narrows it again.
        FinalAscentBiomes.RestoreAll();
        return true;
    }

    /// <summary>
    /// Gives back the trigger list the mountain was built with, if a pass cut it down.
    /// </summary>
    internal static void RestoreFull(MountainProgressHandler handler)
    {
        // Acts only for the handler the snapshot came from, and only when its array is missing or
        // shorter than the snapshot; an equal or longer array stays as it is.
        if (handler == null || _untouched == null || !ReferenceEquals(_owner, handler)
            || (handler.progressPoints != null && handler.progressPoints.Length >= _untouched.Length))
        {
            return;
        }

        handler.progressPoints = (MountainProgressHandler.ProgressPoint[])_untouched.Clone();
        AccessTools.Field(typeof(MountainProgressHandler), "_isInitialized")?.SetValue(handler, false);
    }

    /// <summary>
    /// Puts the untouched list back and runs InitProgressPoints again.
    /// </summary>
    internal static void Rebuild(MountainProgressHandler handler)
    {
        if (handler == null)
        {
            return;
        }

        // Counted only for the log line.
        int constructed = handler.progressPoints != null ? handler.progressPoints.Length : 0;
        if (_untouched != null && ReferenceEquals(_owner, handler))
        {
            handler.progressPoints = (MountainProgressHandler.ProgressPoint[])_untouched.Clone();
            AccessTools.Field(typeof(MountainProgressHandler), "_isInitialized")?.SetValue(handler, false);
        }

        // Invoked through reflection on the patched method, so this class's Prefix and Postfix run
        // for this call as well.
        AccessTools.Method(typeof(MountainProgressHandler), "InitProgressPoints")?.Invoke(handler, null);
        int points = handler.progressPoints != null ? handler.progressPoints.Length : 0;
        Plugin.Log.LogInfo(
            $"{Tag} Progress points rebuilt: {constructed} -> {points} " +
            $"(original list {(_untouched != null ? _untouched.Length.ToString() : "missing")}).");
    }

    private static void Postfix(MountainProgressHandler __instance)
    {
        if (!FinalAscent.Active || __instance.progressPoints == null)
        {
            return;
        }

        FinalAscentBiomes.Apply();

        if (FinalAscentBuilder.ChainBuild)
        {
            OrderForChain(__instance);
            return;
        }

        // rank maps each stage type to the index of its first stage in AllStages; order only
        // gathers titles for the log.
        var rank = new Dictionary<Biome.BiomeType, int>();
        var order = new List<string>();
        int r = 0;
        foreach (FinalAscentStage st in FinalAscentSegments.AllStages())
        {
            if (!rank.ContainsKey(st.Type))
            {
                rank[st.Type] = r;
            }

            order.Add(st.Title);
            r++;
        }

        // Points with a missing transform tie, the peak goes last, ranked biomes go by rank and
        // before unranked ones, and the rest by z. Example: Mesa at rank 2 sorts before Alpine at
        // rank 3. Array.Sort is not stable, so ties may swap places.
        System.Array.Sort(__instance.progressPoints, (a, b) =>
        {
            if (a?.transform == null || b?.transform == null)
            {
                return 0;
            }

            if (a.biome == Biome.BiomeType.Peak)
            {
                return 1;
            }

            if (b.biome == Biome.BiomeType.Peak)
            {
                return -1;
            }

            bool hasA = rank.TryGetValue(a.biome, out int ra);
            bool hasB = rank.TryGetValue(b.biome, out int rb);
            if (hasA && hasB && ra != rb)
            {
                return ra.CompareTo(rb);
            }

            if (hasA != hasB)
            {
                return hasA ? -1 : 1;
            }

            return a.transform.position.z.CompareTo(b.transform.position.z);
        });

        string titles = "";
        foreach (MountainProgressHandler.ProgressPoint pp in __instance.progressPoints)
        {
            titles += (titles.Length > 0 ? " -> " : "") + pp.title;
        }

        Plugin.Log.LogInfo($"[FinalAscent] Stage order: {titles}");
        if (order.Count > 0)
        {
            Plugin.Log.LogInfo($"[FinalAscent]   Ordered by chain: {string.Join(" -> ", order)}");
        }
    }

    /// <summary>
    /// On a chain run, drops the classic titles the plan has no stage of, orders the rest
    /// by stage rank with the peak last, and links the stages to their points.
    /// </summary>
    private static void OrderForChain(MountainProgressHandler handler)
    {
        // Only titles of the classic kinds can be dropped; any other title is always kept.
        var withStage = new HashSet<string>();
        foreach (ChainKind k in FinalAscentChain.Classic)
        {
            withStage.Add(FinalAscentChain.Title(k));
        }

        // Each title ranks by the index of the first stage that carries it.
        var rank = new Dictionary<string, int>();
        int r = 0;
        foreach (FinalAscentStage st in FinalAscentSegments.AllStages())
        {
            if (!rank.ContainsKey(st.Title))
            {
                rank[st.Title] = r;
            }

            r++;
        }

        var ordered = new List<MountainProgressHandler.ProgressPoint>();
        var droppedTitles = new List<string>();
        foreach (MountainProgressHandler.ProgressPoint pp in handler.progressPoints)
        {
            if (pp == null)
            {
                continue;
            }

            // Kept: the peak, titles outside the classic set, and classic titles some stage uses;
            // the other classic titles are dropped and passed on for the log.
            if (pp.biome == Biome.BiomeType.Peak || !withStage.Contains(pp.title) || rank.ContainsKey(pp.title))
            {
                ordered.Add(pp);
            }
            else
            {
                droppedTitles.Add(pp.title);
            }
        }

        // Same rule as the non-chain sort but keyed by title, with the peak tested on both sides,
        // and a missing transform counting as z=0 instead of forcing a tie.
        ordered.Sort((a, b) =>
        {
            bool pa = a.biome == Biome.BiomeType.Peak;
            bool pb = b.biome == Biome.BiomeType.Peak;
            if (pa != pb)
            {
                return pa ? 1 : -1;
            }

            bool hasA = rank.TryGetValue(a.title, out int ra);
            bool hasB = rank.TryGetValue(b.title, out int rb);
            if (hasA && hasB && ra != rb)
            {
                return ra.CompareTo(rb);
            }

            if (hasA != hasB)
            {
                return hasA ? -1 : 1;
            }

            float za = a.transform != null ? a.transform.position.z : 0f;
            float zb = b.transform != null ? b.transform.position.z : 0f;
            return za.CompareTo(zb);
        });

        handler.progressPoints = ordered.ToArray();
        // Linking can replace the array again with clones and a new order, so the titles are read
        // only afterwards.
        FinalAscentProgress.LinkStagePoints(handler, droppedTitles);
        var titles = new List<string>();
        foreach (MountainProgressHandler.ProgressPoint o in handler.progressPoints)
        {
            titles.Add(o.title);
        }

        Plugin.Log.LogInfo(
            $"{Tag} Builder stage order: {string.Join(" -> ", titles)}" +
            (droppedTitles.Count > 0 ? $" (without {string.Join(", ", droppedTitles)})." : "."));
    }
}
