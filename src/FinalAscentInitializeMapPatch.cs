using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Takes the start of the game away from the game.
///
/// The finale is made before it runs. The mountain is built first, and only when that
/// is done is InitializeMap let through. Without an ascent the game's own start happens.
/// </summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
internal static class FinalAscentInitializeMapPatch
{
    /// <summary>
    /// Set only just before the mod itself calls InitializeMap, so the next Prefix lets that one
    /// call through and clears the flag again. Every path that sets it resets it in a finally
    /// block, so a throwing InitializeMap cannot leave later calls unguarded.
    /// </summary>
    private static bool _letThrough;

    /// <summary>
    /// Set while a coroutine is waiting for the room, so a further InitializeMap does not start a second one.
    /// </summary>
    private static bool _awaitingRoom;

    /// <summary>
    /// Set while the start is being taken away.
    /// </summary>
    internal static bool Suppressed { get; private set; }

    /// <summary>
    /// Runs ahead of other prefixes, so no other patch sees an InitializeMap that this one is about
    /// to hold back.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix()
    {
        if (_letThrough)
        {
            _letThrough = false;
            Suppressed  = false;
            return true;
        }

        // The room is adopted before Active is read, because Active depends on what the room says.
        FinalAscentRoom.Adopt();

        if (!FinalAscent.Active)
        {
            // The start is held only while connected but not yet in a room. Offline, or already in
            // a room without an ascent, the game starts as usual.
            if (Photon.Pun.PhotonNetwork.IsConnected && !Photon.Pun.PhotonNetwork.InRoom && Plugin.Instance != null)
            {
                if (_awaitingRoom)
                {
                    Suppressed = true;
                    return false;
                }
                // The room has not arrived yet. Hold the start and let it be decided
                // once the room is known, or at the latest when the wait runs out.
                Plugin.Log.LogInfo(
                    "[FinalAscent] Map is being set up, but the room is not ready yet - waiting before deciding.");
                // Expect is called before the coroutine starts, so the builder already counts as
                // pending while the room is awaited.
                FinalAscentBuilder.Expect();
                Suppressed = true;
                _awaitingRoom = true;
                Plugin.Instance.StartCoroutine(DecideWhenRoomIsKnown());
                return false;
            }

            return true;
        }

        // A build that never let go would otherwise leave the new scene waiting on it forever.
        if (FinalAscentBuilder.Stale && Plugin.Instance != null)
        {
            FinalAscentBuilder.Abort("new scene while the old build was still running");
            Suppressed = true;
            Plugin.Instance.StartCoroutine(AfterStale());
            return false;
        }

        // A second InitializeMap while building: without a guard another mountain is
        // built onto the first.
        if (FinalAscentBuilder.Building)
        {
            Plugin.Log.LogWarning(
                "[FinalAscent] InitializeMap came a second time while the mountain is still being built - the second call is discarded.");
            Suppressed = true;
            return false;
        }

        // No runner, no window: the mountain is built in between instead - at the price
        // that the window does not respond while the building lasts.
        if (Plugin.Instance == null)
        {
            Plugin.Log.LogWarning(
                "[FinalAscent] No runner for the coroutine - the mountain is built in one go. The window does not respond meanwhile.");
            FinalAscentBuilder.Expect();
            // This runs synchronously on the calling frame. Any yielded wait instruction that is
            // not an IEnumerator is skipped, not waited on.
            DrainDeep(FinalAscentBuilder.Build());
            FinalAscentBuilder.MarkReady();
            // Returning true lets the same InitializeMap call go on, with the mountain already
            // standing.
            return true;
        }

        FinalAscentBuilder.Expect();
        Suppressed = true;
        // Returning false cancels this call. The coroutine calls InitializeMap again after the
        // build, with _letThrough set.
        Plugin.Instance.StartCoroutine(BuildThenInitialize());
        return false;
    }

    // Drains nested coroutines without recursing: a DFS stack, so depth is heap
    // bounded.
    private static void DrainDeep(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        while (stack.Count > 0)
        {
            IEnumerator current = stack.Peek();
            if (!current.MoveNext())
            {
                stack.Pop();
                continue;
            }

            // A nested routine is driven to its end before its parent's next step. Other yielded
            // values are dropped.
            if (current.Current is IEnumerator child)
                stack.Push(child);
        }
    }

    /// <summary>
    /// Waits for the room to become known before the start is decided.
    /// On a timeout the game start goes through normally, so that the mod can never
    /// withhold a start once there is nothing left to wait for.
    /// </summary>
    private static IEnumerator DecideWhenRoomIsKnown()
    {
        float waited = 0f;
        while (waited < SettleLimit)
        {
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null)
            {
                _awaitingRoom = false;
                FinalAscentRoom.Adopt();
                if (FinalAscent.Active)
                {
                    Plugin.Log.LogInfo(
                        $"[FinalAscent] Room ready after {waited:F1}s - this IS a " +
                        "Final Ascent, the mountain is built.");
                    // The break and the fall-through are skipped here, so a built ascent never
                    // also reaches the plain InitializeMap below.
                    foreach (object step in FinalAscentFrames.Through(BuildThenInitialize()))
                        yield return step;
                }
                else
                {
                    Plugin.Log.LogInfo(
                        $"[FinalAscent] Room ready after {waited:F1}s - no ascent, " +
                        $"the map is set up normally ({FinalAscentRoom.Describe()}).");
                    // The break leaves the loop with waited under the limit, so the timeout
                    // warning stays quiet and the normal start follows.
                    break;
                }

                yield break;
            }

            // Unscaled time is used, so a paused or slowed timescale still lets the thirty seconds
            // run out.
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        _awaitingRoom = false;
        if (waited >= SettleLimit)
            Plugin.Log.LogWarning("[FinalAscent] Still no room after thirty seconds - the map is set up normally.");

        // The map start goes through now - from here the building would be pure waste.
        FinalAscentBuilder.Cancel();
        FinalAscentLoadHud.Hide();
        Suppressed = false;
        _letThrough = true;
        try
        {
            // With _letThrough set, Prefix returns true at once and the game's own start runs.
            MapHandler.InitializeMap();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[FinalAscent] InitializeMap throws: {e}");
            // If the game's start throws, the mod finishes the start in guarded steps instead.
            FinishStart();
        }
        finally
        {
            _letThrough = false;
        }
    }

    /// <summary>
    /// Makes sure the map ends up in a usable start state even when the game's start
    /// threw: spawn trackers, the beach's scout statue, the segments and the start flag
    /// are each set up in a step of their own.
    /// </summary>
    private static void FinishStart()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null)
        {
            Plugin.Log.LogError("[FinalAscent] Map start cannot be finished: no MapHandler.");
            return;
        }

        bool atStart = false;

        Guarded("spawn trackers", () => AccessTools
            .Method(typeof(MapHandler), "EnsureSpawnTrackersAttached")
            ?.Invoke(null, null));

        // Each step is guarded on its own, so one failing step does not stop the ones after it. If
        // the segment lookup throws, atStart stays false and the beach steps are skipped.
        Guarded("segment", () => atStart = map.GetCurrentSegment() == Segment.Beach);
        if (atStart)
        {
            Guarded("scout statue", () =>
            {
                RespawnChest statue = MapHandler.CurrentScoutStatue;
                if (statue == null)
                {
                    Plugin.Log.LogWarning("[FinalAscent]   Map start: the beach has no active scout statue.");
                    return;
                }

                statue.SegmentNumber = Segment.Beach;
                MethodInfo setter = AccessTools.PropertySetter(typeof(MapHandler), "LastRevivedSegment");
                // Reviving at this statue records its segment as the last revived one, through the
                // private setter. If that setter is not found, nothing is recorded.
                statue.ReviveUsed += used => setter?.Invoke(map, new object[] { (int)used.SegmentNumber });
            });

            Guarded("segments", () =>
            {
                // Starts at index one, so only the beach segment stays active, and its wall to the
                // next segment is switched on.
                for (int i = 1; i < map.segments.Length; i++)
                {
                    map.segments[i].segmentParent?.SetActive(false);
                    map.segments[i].segmentCampfire?.SetActive(false);
                }
                map.segments[0].wallNext?.SetActive(true);
            });
        }

        Guarded("start flag", () => AccessTools
            .Field(typeof(MapHandler), "hasFinishedStartRoutine")
            .SetValue(map, true));

        Plugin.Log.LogWarning($"[FinalAscent] Map start finished by the mod ({(atStart ? "at the beach" : "segments left as they are")}).");
    }

    private static void Guarded(string what, System.Action step)
    {
        try { step(); }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[FinalAscent]   Map start, step '{what}' failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Waits until the aborted build ends - 30s as a hard cap, since the game's start
    /// must not depend on the build.
    /// </summary>
    private static IEnumerator AfterStale()
    {
        float waited = 0f;
        // This loop never waits longer than thirty seconds, however long the aborted build takes.
        while (FinalAscentBuilder.Building && waited < 30f)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        // Suppressed is cleared before InitializeMap runs again, because Prefix may set it afresh,
        // for example when it starts a new build.
        Suppressed = false;
        if (FinalAscentBuilder.Building)
        {
            Plugin.Log.LogError("[FinalAscent] The aborted build does not end - the map is set up normally.");
            // This is set only when the build is still running, so the call below skips the mod.
            // Otherwise the call goes through Prefix, which can start a new build.
            _letThrough = true;
        }
        try
        {
            MapHandler.InitializeMap();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[FinalAscent] InitializeMap throws: {e}");
            // If Prefix set Suppressed again, a new build now owns the start, so it is not
            // finished here.
            if (!Suppressed) FinishStart();
        }
        finally
        {
            _letThrough = false;
        }
    }

    private static IEnumerator BuildThenInitialize()
    {
        IEnumerator inner = FinalAscentBuilder.Build();
        try
        {
            while (true)
            {
                object step;
                try
                {
                    // The abort check comes before every step, so an abort stops the build at the
                    // next frame.
                    if (FinalAscentBuilder.Aborted || !inner.MoveNext()) break;
                    step = inner.Current;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"[FinalAscent] The build threw and stopped early - the map is set up on what stands: {e}");
                    break;
                }

                // The yield sits outside the try, because C# forbids yield return inside a try
                // that has a catch.
                yield return step;
            }
        }
        finally
        {
            (inner as System.IDisposable)?.Dispose();
        }

        // An aborted build never calls InitializeMap itself. AfterStale or the next scene does
        // that instead.
        if (FinalAscentBuilder.Aborted)
        {
            Suppressed = false;
            yield break;
        }

        try
        {
            // Runs before the let-through InitializeMap, so that call sees the terrain as the
            // built mountain leaves it.
            FinalAscentTerrainRandomiser.StepAside();
            Suppressed = false;
            _letThrough = true;
            MapHandler.InitializeMap();
        }
        catch (System.Exception e)
        {
            // The game's start has to go through in all cases - a broken mountain
            // must never keep the menu from the player.
            Plugin.Log.LogError($"[FinalAscent] Something went wrong after the build: {e}");
            FinishStart();
        }
        finally
        {
            _letThrough = false;
        }

        // After InitializeMap, so the game's own switching has run before the governor
        // takes it over.
        try { FinalAscentAudioGovernor.HoldSleepers(); }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Holding the sleeping loops failed: {e}");
        }

        try
        {
            FinalAscentSoftLanding.Begin();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[FinalAscent] Soft landing could not start: {e}");
        }
        finally
        {
            // MarkBuilt is reached even when the soft landing throws.
            FinalAscentBuilder.MarkBuilt();
        }

        try
        {
            var handler = Singleton<MountainProgressHandler>.Instance;
            if (handler != null)
            {
                FinalAscentProgressOrderPatch.Rebuild(handler);
                FinalAscentContinue.BeforeReplay();
                FinalAscentJumpGate.ReplayIfStashed();
                // A negative stage means there is no stage state to restore from the room. Only
                // then, and only when nothing was restored from the room, does the start mood
                // apply.
                int entryStage = FinalAscentRoom.Stage;
                if (entryStage < 0 && !FinalAscentContinue.RoomRestored)
                {
                    FinalAscentSegments.ApplyStartMood();
                }

                if (entryStage >= 0 && !FinalAscentSegments.RestoreToStage(entryStage))
                {
                    Plugin.Log.LogError(
                        $"[FinalAscent] Stage state {entryStage} could " +
                        "NOT be restored after the build. The mountain is now fully visible and so differs from the group.");
                }

                FinalAscentCopies.PointVolcano(FinalAscentSegments.CurrentStage);
                FinalAscentSegments.MarkFogRevealed();
                FinalAscentContinue.LightEntry(entryStage);
            }
            else
            {
                Plugin.Log.LogWarning(
                    "[FinalAscent] Progress points could not be caught up - the biome titles stay incomplete.");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[FinalAscent] Progress points throw: {e}");
        }
        finally
        {
            // MarkReady is always reached, so waiters are released even when catching up the
            // progress points fails.
            FinalAscentBuilder.MarkReady();
        }
    }

    // Generous on purpose: how long the start waits for the room to be known.
    private const float SettleLimit = 30f;
}
