using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Peak;
using Peak.Island;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// During a run only one fog-height marker per fog type is live each frame: the one nearest
/// to the player's height, with the current stage's own markers taking precedence over
/// foreign ones of the same type.
/// </summary>
[HarmonyPatch(typeof(ForceFogShaderHeight), "Update")]
internal static class FinalAscentFogHeightPatch
{
    private static int _frame = -1;
    private static readonly Dictionary<int, ForceFogShaderHeight> Chosen = new Dictionary<int, ForceFogShaderHeight>();
    private static ForceFogShaderHeight[] _markers = Array.Empty<ForceFogShaderHeight>();
    private static readonly HashSet<ForceFogShaderHeight> Known = new HashSet<ForceFogShaderHeight>();
    private static readonly Dictionary<int, float> Best = new();
    private static float _nextScan = -1f;
    private static bool _settled;

    private const float Growing = 1f;

    // The fog type a repeating stage claims for itself.
    private const ForceFogShaderHeight.FogTypes HomeFog = default;

    private static bool Prefix(ForceFogShaderHeight __instance)
    {
        if (!FinalAscent.Active) return true;
        Character player = Character.localCharacter;
        if (player == null) return true;

        // One choice per frame; a marker not seen before forces a fresh one.
        bool newcomer = !FinalAscentBuilder.Building && !Known.Contains(__instance);
        // A newcomer forces a second choice within the same frame, so markers updated before it
        // may have acted on the older choice.
        if (_frame != Time.frameCount || newcomer)
        {
            _frame = Time.frameCount;
            Choose(player.Center.y, newcomer);
            if (newcomer) Known.Add(__instance);
        }

        int type = (int)__instance.fogType;
        bool mine = Chosen.TryGetValue(type, out ForceFogShaderHeight owner) && owner == __instance;
        if (mine && FinalAscentBuilder.ChainBuild)
        {
            // In chain slots from 3 on the chosen marker writes the height itself - a Gloom
            // marker only while the void is active or on Nadir. PEAK's own update is skipped.
            ChainKind? kind = FinalAscentChain.CurrentKind;
            // Outside slots from 3 on, the chosen marker writes nothing itself and PEAK's update
            // is still skipped.
            if (kind != null && FinalAscentChain.Slot(kind.Value) >= 3
                && (__instance.fogType != ForceFogShaderHeight.FogTypes.Gloom
                    || Peak.VoidBiome.VoidBiomeActive || kind.Value == ChainKind.Nadir))
            {
                FinalAscentBuilder.HeightFog.MarkerWrote(__instance.transform.position.y);
                Shader.SetGlobalFloat("HeightFogHeight", __instance.transform.position.y);
            }
            return false;
        }

        // Outside a chain build the chosen marker runs PEAK's own update; every other marker is
        // skipped.
        if (mine) FinalAscentBuilder.HeightFog.MarkerWrote(__instance.transform.position.y);
        return mine;
    }

    private static void Choose(float playerHeight, bool force)
    {
        Refresh(force);
        Chosen.Clear();
        var best = Best; best.Clear();
        bool chainGloom = false;

        // A repeating stage claims its home fog type: the nearest of its own markers of
        // that type is chosen first.
        Transform home = StageHome();
        if (home != null)
        {
            for (int i = 0; i < _markers.Length; i++)
            {
                var marker = _markers[i];
                if (marker == null || !marker.isActiveAndEnabled || marker.fogType != HomeFog
                    || !marker.transform.IsChildOf(home)) continue;
                float distance = Mathf.Abs(marker.transform.position.y - playerHeight);
                // The home type's choice is kept under index 0, which stands for HomeFog's value,
                // the default.
                if (!best.TryGetValue(0, out float held) || distance < held)
                {
                    best[0] = distance;
                    Chosen[0] = marker;
                    chainGloom = true;
                }
            }
        }

        // The current stage's own markers compete alone for every fog type the stage has.
        Transform ownRoot = ChainBuildOwnRoot();
        int owned = ownRoot != null ? OwnedKinds(ownRoot) : 0;

        for (int i = 0; i < _markers.Length; i++)
        {
            var marker = _markers[i];
            if (marker == null || !marker.isActiveAndEnabled) continue;
            int type = (int)marker.fogType;
            // A type the stage owns takes only the stage's markers; the home fog type claimed
            // above takes no other marker.
            if ((owned & (1 << type)) != 0)
            {
                if (!marker.transform.IsChildOf(ownRoot)) continue;
            }
            else if (chainGloom && marker.fogType == HomeFog) continue;
            float distance = Mathf.Abs(marker.transform.position.y - playerHeight);
            if (!best.TryGetValue(type, out float previous) || distance < previous)
            {
                best[type] = distance;
                Chosen[type] = marker;
            }
        }
    }

    /// <summary>
    /// The current stage's root during a chain build inside a run.
    /// </summary>
    private static Transform ChainBuildOwnRoot()
    {
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentPlace.InRun()) return null;
        FinalAscentStage stage = FinalAscentSegments.CurrentStage;
        return stage != null && stage.Root != null ? stage.Root.transform : null;
    }

    /// <summary>One bit per fog type this chain instance owns - index = <see cref="ForceFogShaderHeight.FogTypes"/> value.</summary>
    private static int OwnedKinds(Transform root)
    {
        int kinds = 0;
        for (int i = 0; i < _markers.Length; i++)
        {
            var marker = _markers[i];
            if (marker != null && marker.isActiveAndEnabled && marker.transform.IsChildOf(root))
                kinds |= 1 << (int)marker.fogType;
        }
        return kinds;
    }

    /// <summary>
    /// The current stage's root while the chain repeats its gloom stage inside a run.
    /// </summary>
    private static Transform StageHome()
    {
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.RepeatingGloom || !FinalAscentPlace.InRun()) return null;
        FinalAscentStage stage = FinalAscentSegments.CurrentStage;
        return stage != null && stage.Root != null ? stage.Root.transform : null;
    }

    private static void Refresh(bool force)
    {
        // Rescans when forced, once a second during the build, once after it, and whenever
        // a known marker was destroyed.
        bool building = FinalAscentBuilder.Building;
        // During the build a rescan happens at most once a second; after it exactly one rescan
        // follows, then only a destroyed marker or a forced call triggers one.
        bool rescan = force || (building ? Time.time >= _nextScan : !_settled);
        if (!rescan)
        {
            for (int i = 0; i < _markers.Length; i++)
            {
                if (_markers[i] == null) { rescan = true; break; }
            }
        }
        if (!rescan) return;

        _markers = UnityEngine.Object.FindObjectsByType<ForceFogShaderHeight>(FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        // Known is rebuilt from the scan, so markers that got destroyed drop out and every found
        // marker counts as seen.
        Known.Clear();
        for (int i = 0; i < _markers.Length; i++) Known.Add(_markers[i]);
        _settled = !building;
        _nextScan = Time.time + 1f;
    }
}

/// <summary>
/// Fog rise announcement: replays the sounds remembered for its banner.
/// </summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheFogRises))]
internal static class FinalAscentFogRisesSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.fogRises);
}

/// <summary>Lava rise announcement; see <see cref="FinalAscentFogRisesSoundPatch"/>.</summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheLavaRises))]
internal static class FinalAscentLavaRisesSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.lavaRises);
}

/// <summary>Gloom rise announcement; see <see cref="FinalAscentFogRisesSoundPatch"/>.</summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheGloomRises))]
internal static class FinalAscentGloomRisesSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.gloomRises);
}

/// <summary>Ghost rise announcement; see <see cref="FinalAscentFogRisesSoundPatch"/>.</summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheGhostsRise))]
internal static class FinalAscentGhostsRiseSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.ghostsRise);
}
