using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

// Logs how long after the transition started the fog begins closing in.
[HarmonyPatch(typeof(OrbFogHandler), "WaitForFogCatchUp")]
internal static class FinalAscentFogCatchUpTimingPatch
{
    /// <summary>
    /// Logs the moment the game's own fog catch-up wait begins for this transition.
    /// </summary>
    private static void Prefix()
    {
        LogElapsed("Fog starts closing in");
    }

    internal static void LogElapsed(string what)
    {
        // A negative start time means no transition is being timed, so nothing is logged.
        if (!FinalAscent.Active || FinalAscentGoToSegmentPatch.TransitionStart < 0f)
        {
            return;
        }

        // Real time rather than scaled time, so pauses and time scaling do not shorten the figure.
        float elapsed = Time.realtimeSinceStartup - FinalAscentGoToSegmentPatch.TransitionStart;
        Plugin.Log.LogInfo($"[FinalAscent]   +{elapsed:F1}s: {what}");
    }
}

// Closes the frame census window opened for the fog and logs when the reveal starts.
[HarmonyPatch(typeof(OrbFogHandler), "WaitForReveal")]
internal static class FinalAscentFogRevealTimingPatch
{
    private static void Prefix()
    {
        FinalAscentFrameStats.WindowEnd("between 'Fog closed' and 'Reveal starts'");
        FinalAscentFogCatchUpTimingPatch.LogElapsed("Reveal starts");
    }
}

// Sets the rise threshold of a new fog sphere relative to the group: a fraction of the way from
// the lowest and rearmost living player towards the origin, never below the lowest player.
[HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.InitNewSphere))]
internal static class FinalAscentFogThresholdPatch
{
    // Fraction of the way up from the lowest player towards the origin's height.
    private const float ShareAlong = 0.18f;

    // Fraction of the way forward from the rearmost player towards the origin.
    private const float ShareUp = 0.18f;

    /// <summary>
    /// Runs after the game has set its own threshold, so the values read here are the game's and
    /// are then overwritten.
    /// </summary>
    private static void Postfix(OrbFogHandler __instance, FogSphereOrigin newOrigin)
    {
        // Without a local character there is no group view to measure from.
        if (!FinalAscent.Active || Character.localCharacter == null || newOrigin == null)
        {
            return;
        }

        // Stages the mod leaves alone keep the game's own threshold.
        if (FinalAscentNever.Fog(newOrigin.moveOnHeight))
        {
            return;
        }

        // MaxValue is the marker for "no eligible player seen"; it stays unchanged only if every
        // character is skipped.
        float lowest = float.MaxValue;
        float trailing = float.MaxValue;
        foreach (Character c in Character.AllCharacters)
        {
            // Dead players, bots, zombies and the scoutmaster do not count towards the group's
            // rear.
            if (c == null || c.data.dead || c.isBot || c.isZombie || c.isScoutmaster)
            {
                continue;
            }
            // Height and depth are taken separately, so the lowest and the rearmost player may be
            // two different people.
            lowest = Mathf.Min(lowest, c.Center.y);
            trailing = Mathf.Min(trailing, c.Center.z);
        }

        // Nobody to measure from: leave the game's threshold as it is.
        if (lowest == float.MaxValue)
        {
            return;
        }

        Vector3 pos = newOrigin.transform.position;
        float previousAlong = __instance.currentStartHeight;
        float previousUp = __instance.currentStartForward;
        // Example: lowest player at y=100 and origin at y=600 gives 100 + 0.18 * 500 = 190.
        __instance.currentStartHeight = lowest + ShareAlong * (pos.y - lowest);
        // Never below the group.
        __instance.currentStartHeight = Mathf.Max(__instance.currentStartHeight, lowest);
        // Example: rearmost at z=-50 and origin at z=450 gives -50 + 0.18 * 500 = 40; unlike
        // height, this is not clamped.
        __instance.currentStartForward = trailing + ShareUp * (pos.z - trailing);
        Plugin.Log.LogInfo(
            $"[FinalAscent] Fog threshold '{newOrigin.name}' set to the running stage: "
            + $"y={previousAlong:F0} z={previousUp:F0} -> y={__instance.currentStartHeight:F0} "
            + $"z={__instance.currentStartForward:F0} (group at y={lowest:F0} z={trailing:F0}, "
            + $"target z={pos.z:F0}, {ShareAlong:P0} of the stage).");
    }
}

// Logs each fog origin the game switches to and enlarges a sphere that would not reach the player.
[HarmonyPatch(typeof(OrbFogHandler), "SetFogOrigin")]
internal static class FinalAscentFogOriginPatch
{
    private static void Postfix(OrbFogHandler __instance, int id)
    {
        if (!FinalAscent.Active)
        {
            return;
        }

        // The origins array is private, so it is read by reflection; null when the field is
        // missing.
        FogSphereOrigin[]? origins = AccessTools.Field(typeof(OrbFogHandler), "origins")?.GetValue(__instance) as FogSphereOrigin[];
        string described = "(out of range)";
        if (origins != null && id >= 0 && id < origins.Length && origins[id] != null)
        {
            FogSphereOrigin origin = origins[id];
            Vector3 pos = origin.transform.position;
            // -1 stands for "no local player" and never triggers enlarging.
            float distance = Character.localCharacter != null ? Vector3.Distance(pos, Character.localCharacter.Center) : -1f;
            // Enlarging only happens when the player is outside the sphere, so a sphere is never
            // shrunk here.
            if (distance > 0f && distance > origin.size)
            {
                float radius = FinalAscentSegments.RadiusForStage(distance);
                Plugin.Log.LogInfo(
                    $"[FinalAscent]   Fog sphere too small ({origin.size:F0}) for {distance:F0} "
                    + $"units of distance - enlarged to {radius:F0}.");
                origin.size = radius;
                // The handler's current size is updated too so that the running fog matches the
                // new origin size.
                __instance.currentSize = radius;
            }
            described = $"'{origin.name}' {FinalAscentBuilder.Fmt(pos)}, "
                + $"distance to player {distance:F0}, radius {origin.size:F0}";
        }

        Plugin.Log.LogInfo($"[FinalAscent] Fog origin {id}: {described}");
    }
}

// Logs where the fog starts rising from and how far that is from the local player.
[HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.StartMovingRPC))]
internal static class FinalAscentFogRisesPatch
{
    private static void Postfix(OrbFogHandler __instance)
    {
        if (!FinalAscent.Active)
        {
            return;
        }

        Vector3 at = Vector3.zero;
        // Read by reflection because the field is private; a missing field leaves the centre at
        // zero.
        FogSphere? sphere = AccessTools.Field(typeof(OrbFogHandler), "sphere")?.GetValue(__instance) as FogSphere;
        // The object cast compares references directly and skips Unity's overloaded null check.
        if ((object?)sphere != null)
        {
            at = sphere.fogPoint;
        }

        float distance = Character.localCharacter != null ? Vector3.Distance(at, Character.localCharacter.Center) : -1f;
        Plugin.Log.LogInfo(
            $"[FinalAscent] Fog rising: center {FinalAscentBuilder.Fmt(at)}, "
            + $"radius {__instance.currentSize:F0}, distance to player {distance:F0}, "
            + $"rise threshold y={__instance.currentStartHeight:F0} z={__instance.currentStartForward:F0}");
    }
}

// Points the biome title of a completed segment at the progress point that actually carries it.
[HarmonyPatch(typeof(MountainProgressHandler), "SetSegmentComplete")]
internal static class FinalAscentSegmentTitlePatch
{
    /// <summary>
    /// Changing segment by ref redirects the game's own call; returning false skips the original
    /// entirely.
    /// </summary>
    private static bool Prefix(MountainProgressHandler __instance, ref int segment)
    {
        if (!FinalAscent.Active || __instance.progressPoints == null)
        {
            return true;
        }

        if (FinalAscentBuilder.ChainBuild)
        {
            // In a chain, the title goes to the progress point that holds the segment's first
            // stage.
            FinalAscentStage first = FinalAscentSegments.FirstOf(segment);
            int index = FinalAscentProgress.IndexOfStage(__instance, first);
            if (index < 0)
            {
                Plugin.Log.LogInfo($"[FinalAscent] Biome title for segment {segment}: none in the chain.");
                // With no such stage in the chain, no title is shown at all rather than a wrong
                // one.
                return false;
            }
            segment = index;
            return true;
        }

        string title;
        switch (segment)
        {
            case 1:
                title = "TROPICS";
                break;
            case 2:
                title = "ALPINE";
                break;
            case 3:
                title = "CALDERA";
                break;
            case 4:
                title = "THE KILN";
                break;
            default:
                return true;
        }

        // Outside a chain, the point is found by its title text, so these strings have to match
        // the progress point titles exactly.
        int titleIndex = FinalAscentProgress.IndexOfTitle(__instance, title);
        // When no point has this title, or it already sits at this index, the game's call is left
        // unchanged.
        if (titleIndex < 0 || titleIndex == segment)
        {
            return true;
        }

        Plugin.Log.LogInfo($"[FinalAscent] Biome title for segment {segment}: index {segment} -> {titleIndex} ('{title}').");
        segment = titleIndex;
        return true;
    }
}

// In a chained build, redirects a progress jump to the point where the requested segment's first
// stage sits, or just past the last earlier stage that is present.
[HarmonyPatch(typeof(MountainProgressHandler), "JumpToSegment")]
internal static class FinalAscentChainJumpPatch
{
    /// <summary>
    /// Rewrites the requested segment before the game jumps, so the jump lands on the chain's own
    /// point indices.
    /// </summary>
    private static void Prefix(ref int segment)
    {
        MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild
            || ((object)handler != null ? handler.progressPoints : null) == null || handler.progressPoints.Length == 0)
        {
            return;
        }

        int requested = segment;
        // Only segments 0 to 4 have a first stage; any other value goes straight to clamping.
        FinalAscentStage first = segment >= 0 && segment <= 4 ? FinalAscentSegments.FirstOf(segment) : null;
        int index = FinalAscentProgress.IndexOfStage(handler, first);
        if (index < 0 && first != null)
        {
            int lastBefore = -1;
            // Stages are walked in chain order up to the requested one, keeping the last point
            // that is present.
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                if (ReferenceEquals(stage, first))
                {
                    break;
                }
                int at = FinalAscentProgress.IndexOfStage(handler, stage);
                if (at >= 0)
                {
                    lastBefore = at;
                }
            }
            if (lastBefore >= 0)
            {
                // One past the last earlier stage, capped at the final point so the index stays
                // valid.
                index = Mathf.Min(lastBefore + 1, handler.progressPoints.Length - 1);
            }
        }

        // With nothing found, the requested number is only clamped into the range of points.
        segment = index >= 0 ? index : Mathf.Clamp(segment, 0, handler.progressPoints.Length - 1);
        if (segment != requested)
        {
            Plugin.Log.LogInfo($"[FinalAscent] Builder: progress jumps to point {segment} instead of {requested}.");
        }
    }
}
