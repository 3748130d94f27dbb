using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace TrueFinalAscent
{
    /// Frame-spike mitigation: caps the time one frame's physics catch-up
    /// may cover, and asks the garbage collector for incremental 3 ms slices
    /// so long collection pauses break up.
    internal static class FinalAscentSmoothGC
    {
        const string Tag = "[FinalAscent]";

        // Incremental collection slice: 3 ms.
        const ulong Slice = 3000000UL;

        // The longest frame time the physics catch-up may cover.
        const float CatchUp = 0.05f;

        static bool _done;

        internal static void Arm()
        {
            // Runs once per session. Later calls return at once.
            if (_done) return;
            _done = true;
            FinalAscentSafeGc.Install();
            float before = Time.maximumDeltaTime;
            // Min only ever lowers the limit. Example: 0.1 s becomes 0.05 s, while 0.02 s stays.
            Time.maximumDeltaTime = Mathf.Min(before, CatchUp);
            Plugin.Log.LogInfo($"{Tag} Physics catch-up limit: {before * 1000f:0} ms -> "
                + $"{Time.maximumDeltaTime * 1000f:0} ms per frame.");
            try
            {
                bool wasIncremental = GarbageCollector.isIncremental;
                ulong previous = GarbageCollector.incrementalTimeSliceNanoseconds;
                GarbageCollector.incrementalTimeSliceNanoseconds = Slice;
                // Read again after setting the slice, to report whether this build runs
                // incremental collection.
                bool incremental = GarbageCollector.isIncremental;
                Plugin.Log.LogInfo($"{Tag} GC pauses: incremental was {(wasIncremental ? "on" : "OFF")} "
                    + $"(slice {previous / 1000f:0} us), requested {3f:0} ms per frame - "
                    + "now " + (incremental ? "ON: the 150 ms pauses break into fractions"
                        : "still OFF, the build does not allow it") + ". "
                    + $"Mode {GarbageCollector.GCMode}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} GC pauses: cannot be switched ({e.GetType().Name}) "
                    + "- staying with the full pauses.");
            }
        }
    }

    /// While in a room, the player list is handed out from the vanilla cache
    /// when that cache was filled this frame, instead of being rebuilt for
    /// every caller.
    [HarmonyPatch(typeof(PlayerHandler), "GetAllPlayerCharacters")]
    internal static class FinalAscentPlayerListMemo
    {
        static AccessTools.FieldRef<List<Character>> Cache;
        static AccessTools.FieldRef<int> CachedAt;

        // Without the vanilla cache fields the patch is left out.
        static bool Prepare()
        {
            try
            {
                Cache = AccessTools.StaticFieldRefAccess<List<Character>>(
                    AccessTools.Field(typeof(PlayerHandler), "s_CharacterCache"));
                CachedAt = AccessTools.StaticFieldRefAccess<int>(
                    AccessTools.Field(typeof(PlayerHandler), "s_FrameCharactersLastCached"));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Player list memo dropped - vanilla field missing: "
                    + e.Message);
                return false;
            }
        }

        static bool Prefix(ref List<Character> __result)
        {
            // Outside a room, or when the cache is from an earlier frame, the vanilla method runs
            // and refreshes the cache.
            if (!PhotonNetwork.InRoom || CachedAt() != Time.frameCount) return true;
            List<Character> cached = Cache();
            if (cached == null) return true;
            // Callers receive the cached list itself, not a copy.
            __result = cached;
            return false;
        }
    }
}
