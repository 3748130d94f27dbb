using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// A mob owned by another client that has not moved since its last ground raycast skips
// the raycast and answers with the hitGround value already recorded. A position not seen
// the tick before always measures.
internal static class FinalAscentThriftMobs
{
    private const string Name = "mobs";

    // A mob that never moves is measured again after this many skipped raycasts.
    private const int Recheck = 8;

    private struct Stand
    {
        internal Vector3 At;
        internal int Skipped;
    }

    internal static AccessTools.FieldRef<Mob, Vector3> LastPos;
    internal static AccessTools.FieldRef<Mob, bool> HitGround;

    private static readonly Dictionary<Mob, Stand> Standing = new Dictionary<Mob, Stand>();
    private static readonly List<Mob> Dead = new List<Mob>();
    private static long _skips;

    internal static FinalAscentThrift.Part Fix;

    internal static bool Ready()
    {
        if (LastPos != null)
        {
            return true;
        }
        if (!FinalAscentThrift.Can(
                Name, typeof(Mob), "DoGroundRaycast",
                "lastPos", "hitGround"))
        {
            return false;
        }
        LastPos = AccessTools.FieldRefAccess<Mob, Vector3>("lastPos");
        HitGround = AccessTools.FieldRefAccess<Mob, bool>("hitGround");
        Fix = FinalAscentThrift.Join(Name, restore: Standing.Clear, frame: null, purge: Purge,
            census: Census);
        return true;
    }

    internal static bool Idle(Mob mob, ref bool result)
    {
        // Only mobs that another client owns are skipped.
        if (!FinalAscentThrift.Live(Fix) || mob.photonView == null || mob.photonView.IsMine)
        {
            return false;
        }
        Vector3 pos = mob.transform.position;
        // A mismatch with lastPos means the mob moved, so the recorded hitGround may be stale.
        if (!FinalAscentThrift.Same(LastPos(mob), pos))
        {
            Standing.Remove(mob);
            return false; // the tick measures and records this position
        }
        // Not seen standing here before, or due for a recheck: measure.
        if (!Standing.TryGetValue(mob, out Stand state) || !FinalAscentThrift.Same(state.At, pos)
            || state.Skipped >= Recheck)
        {
            // Recording here means only the next tick at the same spot can skip.
            Standing[mob] = new Stand { At = pos, Skipped = 0 };
            return false;
        }
        state.Skipped++;
        Standing[mob] = state;
        _skips++;
        // The prefix hands back the last measured value as the result of the skipped call.
        result = HitGround(mob);
        return true;
    }

    private static void Purge()
    {
        FinalAscentThrift.Purge(Standing, Dead);
    }

    private static string Census(float seconds)
    {
        string line = $"mobs standing {Standing.Count} (skipped ground rays {FinalAscentThrift.Rate(_skips, seconds)}/s)";
        _skips = 0L;
        return line;
    }
}

// Skips DoGroundRaycast under FinalAscentThriftMobs' rules, returning the recorded result.
[HarmonyPatch(typeof(Mob), "DoGroundRaycast")]
internal static class FinalAscentThriftMobGround
{
    private static bool Prepare(System.Reflection.MethodBase original)
        => original != null || FinalAscentThriftMobs.Ready();

    private static bool Prefix(Mob __instance, ref bool __result)
    {
        try
        {
            return !FinalAscentThriftMobs.Idle(__instance, ref __result);
        }
        catch (Exception error)
        {
            FinalAscentThrift.Fail(FinalAscentThriftMobs.Fix, error);
            return true;
        }
    }
}
