using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// === TrueFinalAscent: gimmicks that MoreAscents would get wrong here ===
// Three of them, kept in one optional module. It patches nothing when MoreAscents is absent.
internal static class FinalAscentMoreAscents
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Held as object because MoreAscents is not referenced at build time. Every access goes
    /// through the reflected members below.
    /// </summary>
    private static object _statues;             // MoreAscents.OccultStatueGimmick, used for Ascent 13 only.
    private static System.Reflection.FieldInfo _statuesActive;
    private static System.Reflection.FieldInfo _statuesQueue;
    private static System.Reflection.MethodInfo _statuesFeed;
    private static bool _statuesWarned;

    internal static void Install(Harmony harmony)
    {
        try
        {
            Type sun = FinalAscentModProbe.Find("MoreAscents.SunHotGimmick");
            System.Reflection.MethodInfo update = sun != null ? AccessTools.Method(sun, "OnUpdateNormalStatuses") : null;
            // Returning here also skips the luggage and statue bindings.
            if (update == null) return; // no MoreAscents, nothing to line up.
            // A Harmony prefix that returns false skips the original, so during our weather
            // OnUpdateNormalStatuses does not run at all.
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(FinalAscentMoreAscents), nameof(NoSunInWeather)),
                transpiler: new HarmonyMethod(typeof(FinalAscentMoreAscents), nameof(SunInSegments)));

            FindStatues();

            // Ascent 11: MoreAscents' luggage gimmick reads a spawner's name, which carries our "(Clone)" suffix.
            Type bag = FinalAscentModProbe.Find("MoreAscents.LuggageGimmick");
            System.Reflection.MethodInfo spawn = bag != null ? AccessTools.Method(bag, "SpawnerSpawnItems") : null;
            if (spawn != null) harmony.Patch(spawn, transpiler: new HarmonyMethod(typeof(FinalAscentMoreAscents), nameof(BagByBareName)));

            Plugin.Log.LogInfo(Tag + " MoreAscents found: Chaos 3 ends in Final Ascent before the Caldera and rests during our weather, Ascent 11 recognizes our luggage, Ascent 13 " + (_statuesFeed != null ? "connected" : "NOT found") + ".");
        }
        catch (Exception e) { Plugin.Log.LogWarning(Tag + " MoreAscents compatibility failed: " + e.Message); }
    }

    // No sun while any of our weather is applied.
    private static bool NoSunInWeather()
        => FinalAscentWeather.Applied.Length == 0 && FinalAscentWeather.AppliedApi.Length == 0;

    // === Ascent 13 gets its statues back ===
    // Binds MoreAscents' statue gimmick, its active flag, its despawn queue and its per-chest feed.
    private static void FindStatues()
    {
        Type handler = FinalAscentModProbe.Find("MoreAscents.AscentGimmickHandler");
        Type gimmick = FinalAscentModProbe.Find("MoreAscents.OccultStatueGimmick");
        // The gimmicks list is a static field, read with a null instance. If it is not an IList,
        // nothing is bound.
        IList all = handler != null ? AccessTools.Field(handler, "gimmicks")?.GetValue(null) as IList : null;
        if (all == null || gimmick == null) return;
        // Only an exact type match counts. If there are several, the last one is kept.
        foreach (object g in all) if (g != null && g.GetType() == gimmick) _statues = g;
        _statuesActive = AccessTools.Field(gimmick, "active");
        _statuesQueue = AccessTools.Field(gimmick, "despawnQueue");
        _statuesFeed = AccessTools.Method(gimmick, "RespawnChestExisted");
        // _statuesFeed is the single flag RequeueStatues checks, so it is cleared when any other
        // part is missing.
        if (_statues == null || _statuesActive == null || _statuesQueue == null) _statuesFeed = null;
    }

    // Clears the statue queue and, while the gimmick is active, feeds every plain respawn chest in the scene again.
    internal static void RequeueStatues()
    {
        if (_statuesFeed == null) return;
        try
        {
            // The queue is cleared before the active check, so it is emptied even when the gimmick
            // is off.
            _statuesQueue.SetValue(_statues, null);
            if (!(bool)_statuesActive.GetValue(_statues)) return;
            foreach (RespawnChest c in UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (c != null && c.GetType() == typeof(RespawnChest)) _statuesFeed.Invoke(_statues, new object[] { c });
        }
        catch (Exception e)
        {
            // Warns once. Later failures stay silent.
            if (!_statuesWarned) { _statuesWarned = true; Plugin.Log.LogWarning(Tag + " MoreAscents: statues for Ascent 13 not resubmitted: " + e.Message); }
        }
    }

    // === Chaos 3 ends in the Final Ascent ===
    // The gimmick's one read of MountainProgressHandler.maxProgressPointReached is swapped for our own progress; any other count leaves it unchanged.
    private static IEnumerable<CodeInstruction> SunInSegments(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(code);
        System.Reflection.MethodInfo maxProgress = AccessTools.PropertyGetter(typeof(MountainProgressHandler), nameof(MountainProgressHandler.maxProgressPointReached));
        System.Reflection.MethodInfo reached = AccessTools.Method(typeof(FinalAscentColdNight), nameof(FinalAscentColdNight.Reached));
        if (maxProgress == null || reached == null) return list; // no mod to line up here.
        List<CodeInstruction> output = new List<CodeInstruction>(list.Count);
        int swaps = 0;
        foreach (CodeInstruction instruction in list)
        {
            if (instruction.Calls(maxProgress))
            {
                swaps++;
                // Copied from the original instruction, so its labels and exception blocks stay
                // attached.
                output.Add(new CodeInstruction(instruction) { opcode = System.Reflection.Emit.OpCodes.Call, operand = reached }); // pops the handler, exactly as the getter does.
            }
            else output.Add(instruction);
        }
        // Zero or several matches mean the method does not have the expected shape, so the
        // untouched list is returned.
        if (swaps != 1) { Plugin.Log.LogWarning($"{Tag} MoreAscents: Chaos 3 queries progress {swaps}x instead of once - left unchanged."); return list; }
        return output;
    }

    // The spawner's one name read is swapped for BareName, which strips our "(Clone)" suffix in a Final Ascent run.
    private static IEnumerable<CodeInstruction> BagByBareName(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(code);
        System.Reflection.MethodInfo nameGetter = AccessTools.PropertyGetter(typeof(UnityEngine.Object), nameof(UnityEngine.Object.name));
        System.Reflection.MethodInfo bareName = AccessTools.Method(typeof(FinalAscentMoreAscents), nameof(BareName));
        if (nameGetter == null || bareName == null) return list;
        List<CodeInstruction> output = new List<CodeInstruction>(list.Count);
        int swaps = 0;
        foreach (CodeInstruction instruction in list)
        {
            if (instruction.Calls(nameGetter))
            {
                swaps++;
                output.Add(new CodeInstruction(instruction) { opcode = System.Reflection.Emit.OpCodes.Call, operand = bareName }); // pops the object, exactly as the getter does.
            }
            else output.Add(instruction);
        }
        // As with Chaos 3, anything but exactly one name read leaves the method unpatched.
        if (swaps != 1) { Plugin.Log.LogWarning($"{Tag} MoreAscents: Ascent 11 reads {swaps} names instead of one - left unchanged."); return list; }
        return output;
    }

    internal static string BareName(UnityEngine.Object thing)
    {
        string name = thing.name;
        // Only one trailing suffix is removed: "Bag(Clone)" gives "Bag", and "Bag(Clone)(Clone)"
        // gives "Bag(Clone)".
        if (!FinalAscent.Active || !name.EndsWith("(Clone)")) return name;
        return name.Substring(0, name.Length - "(Clone)".Length);
    }
}
