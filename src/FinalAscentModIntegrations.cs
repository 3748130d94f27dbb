using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>Finds a type by its full name in any loaded assembly, so other mods can be
    /// probed without referencing them.</summary>
    internal static class FinalAscentModProbe
    {
        internal static Type Find(string fullName)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                try
                {
                    // GetType is called with throwOnError false, but some assemblies still throw;
                    // those are skipped so the search can go on.
                    Type t = loaded[i].GetType(fullName, false);
                    if (t != null) return t;
                }
                catch (Exception) { }
            }
            return null;
        }
    }

    // More Ascents — three gimmicks, three seams. Chaos 3's sun rests during our weather and
    // reads its progress through our own count; Ascent 11's luggage reads item names, which
    // in here carry the clone suffix; Ascent 13's statues can be fed again on a later visit.
    // Each hook is only installed when the mod's types are found.
    internal static class FinalAscentMoreAscents
    {
        private const string Tag = "[FinalAscent]";
        private static object _statues;
        private static FieldInfo _statuesActive;
        private static FieldInfo _statuesQueue;
        private static MethodInfo _statuesFeed;
        private static bool _statuesWarned;

        internal static void Install(Harmony harmony)
        {
            try
            {
                Type gimmick = FinalAscentModProbe.Find("MoreAscents.SunHotGimmick");
                MethodInfo gimmickUpdate = gimmick != null
                    ? AccessTools.Method(gimmick, "OnUpdateNormalStatuses") : null;
                // Without the sun gimmick none of the other hooks are installed, not even the
                // statues or luggage.
                if (gimmickUpdate == null) return;
                harmony.Patch(gimmickUpdate,
                    prefix: new HarmonyMethod(typeof(FinalAscentMoreAscents),
                        nameof(NoSunInWeather)),
                    transpiler: new HarmonyMethod(typeof(FinalAscentMoreAscents),
                        nameof(SunInSegments)));
                FindStatues();

                // Luggage by cleaned name: a clone answers everything with its suffix.
                Type luggage = FinalAscentModProbe.Find("MoreAscents.LuggageGimmick");
                MethodInfo spawn = luggage != null
                    ? AccessTools.Method(luggage, "SpawnerSpawnItems") : null;
                if (spawn != null)
                    harmony.Patch(spawn, transpiler: new HarmonyMethod(
                        typeof(FinalAscentMoreAscents), nameof(BagByBareName)));

                Plugin.Log.LogInfo(Tag + " MoreAscents found: Chaos 3 ends in Final Ascent " +
                    "before the Caldera and rests during our weather, Ascent 11 recognizes " +
                    "our luggage, Ascent 13 " + (_statuesFeed != null ? "connected" : "NOT found") + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " MoreAscents compatibility failed: " + e.Message);
            }
        }

        // The sun's gimmick waits while any of our weather is applied.
        private static bool NoSunInWeather()
        {
            // Returning false from this prefix skips the gimmick's update for that frame.
            return FinalAscentWeather.Applied.Length == 0
                && FinalAscentWeather.AppliedApi.Length == 0;
        }

        private static void FindStatues()
        {
            Type handler = FinalAscentModProbe.Find("MoreAscents.AscentGimmickHandler");
            Type statues = FinalAscentModProbe.Find("MoreAscents.OccultStatueGimmick");
            System.Collections.IList all = handler != null
                ? AccessTools.Field(handler, "gimmicks")?.GetValue(null)
                  as System.Collections.IList : null;
            if (all == null || statues == null) return;

            // Their own 'gimmicks' list holds the statue gimmick's instance.
            foreach (object g in all)
                if (g != null && g.GetType() == statues) _statues = g;
            _statuesActive = AccessTools.Field(statues, "active");
            _statuesQueue = AccessTools.Field(statues, "despawnQueue");
            _statuesFeed = AccessTools.Method(statues, "RespawnChestExisted");
            // A missing statues object or field clears the feed method, and that is the only flag
            // RequeueStatues checks.
            if (_statues == null || _statuesActive == null || _statuesQueue == null) _statuesFeed = null;
        }

        // Ascent 13's statues are fed again: the queue is dropped, and while the gimmick is
        // active every plain respawn chest, inactive ones included, is handed over once more.
        internal static void RequeueStatues()
        {
            if (_statuesFeed == null) return;
            try
            {
                _statuesQueue.SetValue(_statues, null);
                if (!(bool)_statuesActive.GetValue(_statues)) return;
                // Only the exact RespawnChest type is fed, so derived chest types are left out.
                foreach (RespawnChest chest in UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (chest != null && chest.GetType() == typeof(RespawnChest))
                        _statuesFeed.Invoke(_statues, new object[] { chest });
            }
            catch (Exception e)
            {
                // The warning is logged only once, however often the requeue fails.
                if (!_statuesWarned)
                {
                    _statuesWarned = true;
                    Plugin.Log.LogWarning(Tag + " MoreAscents: statues for Ascent 13 not resubmitted: " + e.Message);
                }
            }
        }

        // Chaos 3's one read of the highest progress point goes through
        // FinalAscentColdNight.Reached instead.
        private static IEnumerable<CodeInstruction> SunInSegments(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            MethodInfo progress = AccessTools.PropertyGetter(typeof(MountainProgressHandler), nameof(MountainProgressHandler.maxProgressPointReached));
            MethodInfo folded = AccessTools.Method(typeof(FinalAscentColdNight), nameof(FinalAscentColdNight.Reached));
            if (progress == null || folded == null) return list;
            var rest = new List<CodeInstruction>(list.Count);
            int swapped = 0;
            foreach (CodeInstruction ins in list)
            {
                if (ins.Calls(progress))
                {
                    swapped++;
                    // The copy keeps the original instruction's labels and exception blocks while
                    // swapping what it calls.
                    rest.Add(new CodeInstruction(ins) { opcode = OpCodes.Call, operand = folded });
                }
                else rest.Add(ins);
            }
            // Like the other patches, anything but exactly one match leaves the method untouched.
            if (swapped != 1)
            {
                Plugin.Log.LogWarning(Tag + " MoreAscents: Chaos 3 queries progress " + swapped + "x instead of once - left unchanged.");
                return list;
            }
            return rest;
        }

        // Ascent 11's one name read goes through BareName, which drops the clone suffix.
        private static IEnumerable<CodeInstruction> BagByBareName(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            MethodInfo nameGetter = AccessTools.PropertyGetter(typeof(UnityEngine.Object), nameof(UnityEngine.Object.name));
            MethodInfo bare = AccessTools.Method(typeof(FinalAscentMoreAscents),
                nameof(BareName));
            if (nameGetter == null || bare == null) return list;
            var rest = new List<CodeInstruction>(list.Count);
            int swapped = 0;
            foreach (CodeInstruction ins in list)
            {
                if (ins.Calls(nameGetter))
                {
                    swapped++;
                    rest.Add(new CodeInstruction(ins) { opcode = OpCodes.Call, operand = bare });
                }
                else rest.Add(ins);
            }
            if (swapped != 1)
            {
                Plugin.Log.LogWarning(Tag + " MoreAscents: Ascent 11 reads " + swapped + " names instead of one - left unchanged.");
                return list;
            }
            return rest;
        }

        internal static string BareName(UnityEngine.Object thing)
        {
            string name = thing.name;
            // Outside the Final Ascent the name is returned unchanged, suffix and all.
            if (!FinalAscent.Active || !name.EndsWith("(Clone)")) return name;
            return name.Substring(0, name.Length - "(Clone)".Length);
        }
    }

    // The Leveling mod awards experience through 'AddExperience', which withholds it unless
    // its flag allows; a prefix raises that flag in the Final Ascent's scene.
    internal static class FinalAscentLeveling
    {
        private const string Tag = "[FinalAscent]";

        internal static void Install(Harmony harmony)
        {
            try
            {
                Type api = FinalAscentModProbe.Find("Leveling.LevelingAPI");
                MethodInfo award = api != null
                    ? AccessTools.Method(api, "AddExperience") : null;
                if (award == null)
                {
                    Plugin.Detail("[FinalAscent] Leveling mod not found - nothing to hook.");
                    return;
                }
                harmony.Patch(award, prefix: new HarmonyMethod(typeof(FinalAscentLeveling),
                    nameof(LetItThrough)));
                Plugin.Log.LogInfo(Tag + " Leveling mod found: experience is credited " +
                    "in the Final Ascent. Its guard hangs on the scene name, and our " +
                    "scene is called 'WilIsland' - hence this workaround.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Leveling compatibility failed: " + e.Message);
            }
        }

        // Experience is let through only while the Final Ascent is active in its own scene.
        private static void LetItThrough(ref bool allowAwardInAirport)
        {
            // An award already allowed is left alone, so this prefix never turns one off.
            if (allowAwardInAirport || !FinalAscent.Active) return;
            if (SceneManager.GetActiveScene().name != "WilIsland") return;
            allowAwardInAirport = true;
        }
    }
}
