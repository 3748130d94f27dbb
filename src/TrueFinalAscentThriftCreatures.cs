using System;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// The condor keeps scanning whether any character is within reach of it. This skips the
// scan on frames where no living character can be close enough for it to find anyone.
internal static class FinalAscentThriftCreatures
{
    private const string Name = "creatures";

    // Extra margin on top of the scan's own success distance.
    private const float ScanSlack = 5f;

    internal static AccessTools.FieldRef<Condor, Vector3> InitPos;
    private static long _scanSkips;

    internal static FinalAscentThrift.Part Fix;

    // Binds the scan's state. False if the condor's members are not as expected, in which
    // case this part does nothing and the rest of the mod is unaffected.
    internal static bool ReadyScan()
    {
        if (InitPos != null)
        {
            return true;
        }
        if (!FinalAscentThrift.Can(
            "condor scan",
            typeof(Condor), "Scan", "_initPos"))
        {
            return false;
        }
        InitPos = AccessTools.FieldRefAccess<Condor, Vector3>("_initPos");
        Fix = FinalAscentThrift.Join(Name, null, null, null, Census);
        return true;
    }

    // True when no living character is near the condor's starting point or the origin.
    // Every part is re-tested on each call; nothing is kept across frames.
    internal static bool ScanIdle(Condor condor)
    {
        if (!FinalAscentThrift.Live(Fix) || InitPos == null)
        {
            return false;
        }

        Vector3 birth = InitPos(condor);
        // Example: a success distance of 10 gives a reach of 10 + 1 + 5 = 16.
        float reach = condor.scanCharacterSuccessDistance + 1f + ScanSlack;
        // The reach widened by the condor's radius and noise strength.
        float covered = Mathf.Abs(condor.radius) + Mathf.Abs(condor.noiseStrength) + reach;
        // Both radii are squared once so each character is tested without a square root.
        float coveredSq = covered * covered;
        float reachSq = reach * reach;

        // Only x and z are compared below, so height never keeps the scan running.
        foreach (Character check in Character.AllCharacters)
        {
            if (check == null || check.data == null)
            {
                return false; // a broken entry: let the scan run
            }
            if (check.data.dead)
            {
                continue;
            }
            Vector3 at = check.Center;
            float dx = at.x - birth.x;
            float dz = at.z - birth.z;
            // Inside either circle, the scan might find someone.
            if (dx * dx + dz * dz < coveredSq || at.x * at.x + at.z * at.z < reachSq)
            {
                return false;
            }
        }
        // Counted only on skipped scans; Census reports and resets the count.
        _scanSkips++;
        return true;
    }

    private static string Census(float seconds)
    {
        string line = $"condor scans skipped {FinalAscentThrift.Rate(_scanSkips, seconds)}/s";
        _scanSkips = 0L;
        return line;
    }
}

[HarmonyPatch(typeof(Condor), "Scan")]
internal static class FinalAscentThriftCondorScan
{
    /// <summary>
    /// Harmony first calls Prepare with a null original, and ReadyScan binds the fields then; later
    /// calls with a real target just allow the patch.
    /// </summary>
    private static bool Prepare(System.Reflection.MethodBase original)
    {
        // A signature that does not match unpatches this; no copy of the method is carried.
        return original != null || FinalAscentThriftCreatures.ReadyScan();
    }

    private static bool Prefix(Condor __instance)
    {
        try
        {
            // Returning false from a Harmony prefix skips the original Scan.
            return !FinalAscentThriftCreatures.ScanIdle(__instance);
        }
        catch (Exception error)
        {
            FinalAscentThrift.Fail(FinalAscentThriftCreatures.Fix, error);
            return true; // the scan as written
        }
    }
}
