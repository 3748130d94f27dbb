using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// the roster: creatures of the tracked kinds, collected as they come to life
internal static class FinalAscentShockFrostLiving
{
    /// <summary>
    /// The first matching kind wins in both KindOf and Born, so a subclass listed after its base
    /// would be filed under the base. The order also indexes Lists.
    /// </summary>
    internal static readonly Type[] Kinds =
    {
        typeof(Mob), typeof(Antlion), typeof(Capybara), typeof(Condor),
        typeof(Spider), typeof(BeeSwarm), typeof(Peak.Island.VoiceThief),
    };

    internal static int KindCount => Kinds.Length;

    /// <summary>
    /// Returns -1 when no kind matches.
    /// </summary>
    internal static int KindOf(Type type)
    {
        for (int i = 0; i < Kinds.Length; i++)
            if (Kinds[i].IsAssignableFrom(type)) return i;
        return -1;
    }

    // one list per kind, indexed as Kinds
    static readonly List<Component>[] Lists = NewLists();

    static List<Component>[] NewLists()
    {
        var lists = new List<Component>[Kinds.Length];
        for (int i = 0; i < lists.Length; i++) lists[i] = new List<Component>();
        return lists;
    }

    internal static List<Component> Of(int kind) { return Lists[kind]; }

    static readonly HashSet<int> Known = new HashSet<int>();
    static int _pruneAt = 256;

    internal static void Born(Component one)
    {
        // Instance ids make a repeat call, such as an OnEnable running again, add nothing.
        if (one == null || !Known.Add(one.GetInstanceID())) return;
        for (int i = 0; i < Kinds.Length; i++)
            if (Kinds[i].IsInstanceOfType(one)) { Lists[i].Add(one); break; }
        if (Known.Count >= _pruneAt)
        {
            Prune();
            // a long level keeps instancing; pruning over a fixed bar re-scans
            // the whole list on every birth
            _pruneAt = Mathf.Max(256, Known.Count * 2);
        }
    }

    // destroyed entries are dropped so the Known set does not grow without bound
    internal static void Prune()
    {
        for (int k = 0; k < Lists.Length; k++)
        {
            var list = Lists[k];
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] == null) { Known.Remove(list[i].GetInstanceID()); list.RemoveAt(i); }
        }
    }
}

// every tracked creature is recorded as its own Start runs, or its OnEnable
// where the type declares no Start
[HarmonyPatch]
internal static class FinalAscentShockFrostLivingBorn
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var type in FinalAscentShockFrostLiving.Kinds)
        {
            // DeclaredMethod looks only at the type itself, so an inherited Start is not used. A
            // kind declaring neither method is not patched.
            var method = AccessTools.DeclaredMethod(type, "Start")
                      ?? AccessTools.DeclaredMethod(type, "OnEnable");
            if (method != null) yield return method;
        }
    }

    /// <summary>
    /// A prefix, so the creature is listed before its own Start or OnEnable body runs.
    /// </summary>
    static void Prefix(Component __instance) { FinalAscentShockFrostLiving.Born(__instance); }
}
