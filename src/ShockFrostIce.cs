using System;
using System.Collections;
using System.Diagnostics;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// <summary>
/// Turns the scene's lava and water into ice sheets while the flash freeze holds and
/// melts them again at the thaw. The lava and water are gathered ahead of the freeze,
/// spread over frames within a small budget. A gather made on a settled world is kept
/// per scene, so a later round restores it instead of searching again. Once a
/// spread-out gather lands, the sheet pool is prebuilt over the following frames.
/// </summary>
internal static class FinalAscentShockFrostIce {
    /// <summary>Every log line of this system opens with this, so one grep finds the lot.</summary>
    internal const string Tag = "[FinalAscent] Flash Freeze:";

    /// <summary>
    /// Per-frame budget for gather and prebuild slices. It is checked before each step, so one long
    /// step can run past it.
    /// </summary>
    private const double BudgetMs = 2.5;
    /// <summary>
    /// Seconds between the sync ticks handed to lava and water while the ice is solid.
    /// </summary>
    private const float SyncEvery = 2f;

    /// <summary>
    /// Shared by Step, StepPrebuild and Freeze. Each restarts it before use, and no two of them run
    /// at once.
    /// </summary>
    private static readonly Stopwatch Clock = new Stopwatch();

    private static bool _wired;
    /// <summary>
    /// True from Freeze until Melt. While it holds, Drop keeps the lava and water seeds.
    /// </summary>
    private static bool _solid;
    /// <summary>
    /// Set when a gather lands and cleared by Drop. Freeze gathers first only when this is false.
    /// </summary>
    private static bool _gathered;
    private static IEnumerator _gather;
    private static IEnumerator _prebuild;

    /// <summary>The per-frame driver while a gather, prebuild or freeze is alive - disabled otherwise.</summary>
    private static FinalAscentShockFrostIceDriver _driver;

    private static double _gatherMs;
    private static int _gatherFrames;
    private static double _prebuildMs;
    private static int _prebuildFrames;
    private static float _nextSync;
    /// <summary>
    /// The scene the current gather began in. A prebuild running in any other scene is abandoned.
    /// </summary>
    private static int _gatherScene = -1;

    /// <summary>The scene whose lava and water gather was last kept, so a later
    /// gather there can restore it instead of searching.</summary>
    private static int _cacheScene = -1;

    /// <summary>The segment build generation of that kept gather - it only counts
    /// while the generation is unchanged.</summary>
    private static int _cacheBuild = -1;

    /// <summary>
    /// Set only by a successful restore. It feeds nothing but the gather log line.
    /// </summary>
    private static bool _fromCache;
    /// <summary>
    /// True when the next slice starts a search and so must wait for the scene scan to be spare.
    /// StartGather sets it, so the first slice waits too.
    /// </summary>
    private static bool _searchNext;
    private static bool _noLookLogged;
    /// <summary>
    /// A sentinel a job yields to end this frame's slice early. It is compared by reference.
    /// </summary>
    internal static readonly object EndFrame = new object();

    internal static bool Solid => _solid;

    /// <summary>
    /// Hooks the freeze's preparing and phase events once, and forgets the kept
    /// gather, the sheet pool and the tides at every scene change.
    /// </summary>
    internal static void Wire() {
        // A second subscription would run every handler twice.
        if (_wired) return;
        _wired = true;
        FinalAscentShockFrost.Preparing += OnPreparing;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
        // This handler is never removed; the _wired guard keeps it to one.
        SceneManager.activeSceneChanged += (_, _) => {
            ForgetSeeds();
            FinalAscentFrostSheet.ForgetPool();
            FinalAscentShockFrostWater.ForgetTides();
        };
    }

    /// <summary>
    /// Gathers the lava and water at load in one go and, when that gather was kept,
    /// runs the sheet prebuild to its end. Returns a one-line result and leaves
    /// nothing gathered behind.
    /// </summary>
    internal static string PrewarmAtLoad() {
        // Drop below would throw away live work, so a running gather, freeze or solid coat refuses
        // the prewarm.
        if (_solid || _gather != null || FinalAscentShockFrost.On) return "ice skipped (busy)";
        // Drop on both sides, so the call starts clean and leaves nothing gathered.
        Drop();
        try {
            StartGather();
            Step(all: true);   // lava + water in one frame - a load, no player to hitch
            // This scene is kept only when Gathering restored it or snapshotted a settled search.
            bool kept = _cacheScene == SceneNow;
            int spare = 0;
            if (kept) {
                int estimate;
                IEnumerator prebuild = FinalAscentFrostSheet.Prebuild(FinalAscentShockFrostWater.SheetEstimate(out estimate), estimate);
                while (prebuild.MoveNext()) spare++;
            }
            return kept
                ? $"lava and water kept, {spare} spare sheet step(s)"
                : "lava and water not kept (world not settled)";
        } finally { Drop(); }
    }

    /// <summary>
    /// Drops the kept gather - one lava, one tide.
    /// </summary>
    private static void ForgetSeeds() {
        // With the scene mark cleared, the next Gathering searches. _cacheBuild only counts
        // alongside it.
        _cacheScene = -1;
        FinalAscentShockFrostLava.ForgetSeeds();
        FinalAscentShockFrostWater.ForgetSeeds();
    }

    private static void OnPreparing(bool on) {
        if (_solid) return;
        if (on) {
            // A repeated lead in the same scene keeps the running gather instead of starting over.
            if (_gather != null && _gatherScene == SceneNow) {
                Plugin.Log.LogInfo("[FinalAscent] Flash Freeze: silent lead again - the running lava and water gather goes on.");
                return;
            }
            BeginGather();
            return;
        }
        // The lead ended without a freeze, so the gather goes.
        if (!FinalAscentShockFrost.On) Drop();
    }

    private static void OnPhase(FrostPhase from, FrostPhase to) {
        switch (to) {
            // Gathers here only when no lead started one.
            case FrostPhase.Intro when !_gathered && _gather == null:
                BeginGather();
                return;
            // Cracking freezes too, so a client that first sees Cracking still freezes. The guard
            // keeps it to once.
            case FrostPhase.Frozen or FrostPhase.Cracking when !_solid:
                Freeze();
                return;
            // A thaw with Crack01 at 0 matches no case and leaves the ice for Off to melt.
            case FrostPhase.Thaw when _solid && FinalAscentShockFrost.Crack01 > 0f:
                Melt("thaw");
                return;
            case FrostPhase.Thaw when !_solid:
                Drop(); // round over unfrozen: never gather
                return;
            case FrostPhase.Off:
                if (_solid) Melt("off");
                FinalAscentFrostSheet.BuryRetired();
                Drop();
                return;
        }
    }

    private static void BeginGather() {
        // Drop first, so a new gather never overlaps an old gather or its prebuild.
        Drop();
        StartGather();
        Wake();
    }

    private static void StartGather() {
        _gather = Gathering();
        _gatherScene = SceneNow;
        _gatherMs = 0d;
        _gatherFrames = 0;
        _searchNext = true;
    }

    private static int SceneNow => SceneManager.GetActiveScene().handle;

    /// <summary>
    /// While the builder is building or awaited, the world may still change under a search.
    /// </summary>
    private static bool WorldSettled =>
        !FinalAscentBuilder.Building && !FinalAscentBuilder.Awaited;

    /// <summary>
    /// Gathers the lava, then the water, with one EndFrame between them. A scene
    /// whose gather was kept at the same build restores it instead of searching;
    /// a search run on a settled, unchanged world is kept for later rounds.
    /// </summary>
    private static IEnumerator Gathering() {
        // Taken at the start so the final check can catch a scene change mid-gather.
        int scene = SceneNow;
        _fromCache = false;
        // A solid coat still holds its seeds, so nothing is regathered under it.
        if (_solid) yield break;
        FinalAscentShockFrostLava.Forget();
        FinalAscentShockFrostWater.Forget();
        // A restore needs the same scene, the same build generation and a world settled now.
        if (_cacheScene == scene
            && _cacheBuild == FinalAscentSegments.BuildGeneration
            && WorldSettled) {
            // Both must restore. If either fails, the whole gather is searched again.
            if (FinalAscentShockFrostLava.Restore() && FinalAscentShockFrostWater.Restore()) {
                _fromCache = true;
                yield break;
            }
            Plugin.Log.LogInfo("[FinalAscent] Flash Freeze: kept lava and water gather no longer matches the scene - searching again.");
            FinalAscentShockFrostLava.Forget(); // drop any half-applied filter
            FinalAscentShockFrostWater.Forget();
        }
        // The stale keep is dropped before the search, so a search that is not kept leaves nothing
        // kept.
        ForgetSeeds();
        // Snapshot only a settled world: keeping a gather made while the world
        // changed would hand later rounds a stale list.
        bool settled = WorldSettled;
        // Taken before searching. A build that changes during the search stops the result from
        // being kept.
        int build = FinalAscentSegments.BuildGeneration;
        IEnumerator lava = FinalAscentShockFrostLava.Gather();
        while (lava.MoveNext()) yield return lava.Current;
        // Keeps the lava and water searches on separate frames.
        yield return EndFrame;
        IEnumerator tide = FinalAscentShockFrostWater.Gather();
        while (tide.MoveNext()) yield return tide.Current;
        // Kept only if the world was settled at both ends, in the same scene and build.
        if (settled && WorldSettled && SceneNow == scene
            && FinalAscentSegments.BuildGeneration == build) {
            FinalAscentShockFrostLava.Snapshot();
            FinalAscentShockFrostWater.Snapshot();
            _cacheScene = scene;
            _cacheBuild = build;
        }
    }

    /// <summary>
    /// Runs a job until it ends, the frame budget runs out or it asks for a new
    /// frame with EndFrame; with all set it runs to the end. Shared by the gather
    /// and the prebuild.
    /// </summary>
    private static bool Slice(IEnumerator job, bool all) {
        bool alive = true;
        // With all set the clock is ignored. Otherwise a freshly restarted clock still lets at
        // least one step run.
        while (alive && (all || Clock.Elapsed.TotalMilliseconds < BudgetMs)) {
            alive = job.MoveNext();
            // EndFrame ends the slice even with budget left. With all set it is simply stepped
            // past.
            if (alive && !all && job.Current == EndFrame) break;
        }
        return alive;
    }

    private static void Step(bool all) {
        if (_gather == null) return;
        // The tending search needs the world to itself: a registered scene scan
        // already running means this frame belongs to that job - hold until it lands.
        if (!all && _searchNext && !FinalAscentSceneScan.Spare) return;
        Clock.Restart();
        bool alive = Slice(_gather, all);
        Clock.Stop();
        _gatherMs += Clock.Elapsed.TotalMilliseconds;
        _gatherFrames++;
        // True only when the slice stopped at EndFrame, so the next frame begins a search.
        _searchNext = alive && _gather.Current == EndFrame;
        if (_searchNext) FinalAscentSceneScan.Took();
        if (alive) return;
        // The gather has finished.
        _gather = null;
        _gathered = true;
        Plugin.Log.LogInfo(Tag + $" lava and water gathered in {_gatherMs:F1} ms over " +
                           $"{_gatherFrames} frames" + (all ? " (finished at once)" : "") +
                           (_fromCache ? " (kept from an earlier round)" : "") +
                           ": " + FinalAscentShockFrostLava.Count + "; " + FinalAscentShockFrostWater.Count + ".");
        // Once a gather spread over frames lands, prebuild the sheet pool over the
        // following frames.
        if (!all && !_solid) {
            _prebuild = FinalAscentFrostSheet.Prebuild(
                FinalAscentShockFrostWater.SheetEstimate(out int nearby), nearby);
            _prebuildMs = 0d; _prebuildFrames = 0;
        }
    }

    // ----------------------------------------------- background sheet prebuild ---
    /// <summary>
    /// Runs the sheet prebuild within the frame budget; a scene change drops it.
    /// </summary>
    private static void StepPrebuild() {
        if (SceneNow != _gatherScene) { _prebuild = null; return; }
        Clock.Restart();
        bool alive = Slice(_prebuild, all: false);
        Clock.Stop();
        _prebuildMs += Clock.Elapsed.TotalMilliseconds;
        _prebuildFrames++;
        if (alive) return;
        _prebuild = null;
        Plugin.Log.LogInfo(Tag + $" ice sheets ready ahead: {FinalAscentFrostSheet.PooledLooks} water sheets and " +
                           $"{FinalAscentFrostSheet.PooledVeils} veils in the pool " +
                           $"({_prebuildMs:F1} ms over {_prebuildFrames} frames).");
    }

    /// <summary>
    /// Freezes the lava, then the water, finishing any gather first, and logs
    /// how long each took and how much of the sheet pool was reused.
    /// </summary>
    private static void Freeze() {
        // Throws are logged, not rethrown, so the phase handler carries on.
        try {
            // a prebuild still running is cut short by the freeze
            if (_prebuild != null) {
                Plugin.Log.LogInfo(Tag + $" sheet prebuild cut short by the freeze ({FinalAscentFrostSheet.PooledLooks} water sheets, " +
                                   $"{FinalAscentFrostSheet.PooledVeils} veils ready, " +
                                   $"{_prebuildMs:F1} ms over {_prebuildFrames} frames).");
                _prebuild = null;
            }
            // A gather that has not finished yet - a late joiner's, say - is
            // completed in this frame.
            if (!_gathered) {
                // A freeze with no gather at all starts one here and finishes it in this frame.
                if (_gather == null) StartGather();
                Step(all: true);
            }
            // Set before lava and water freeze. If either throws, this stays true, so the thaw or
            // Off still melts.
            _solid     = true;
            // The first sync comes SyncEvery seconds after the freeze.
            _nextSync  = UnityEngine.Time.time + SyncEvery;

            // pool counters are counted per freeze
            FinalAscentFrostSheet.Reused = FinalAscentFrostSheet.Built = 0;
            FinalAscentFrostSheet.VeilsReused = FinalAscentFrostSheet.VeilsBuilt = 0;
            Clock.Restart();
            FinalAscentShockFrostLava.Freeze();
            // Lava's share is read mid-run, and water's is the total minus it. For example, 3.0 ms
            // total with 1.2 ms lava gives water 1.8 ms.
            double lavaMs = Clock.Elapsed.TotalMilliseconds;
            FinalAscentShockFrostWater.Freeze();
            Clock.Stop();
            Plugin.Log.LogInfo(Tag + $" lava and water frozen in {Clock.Elapsed.TotalMilliseconds:F1} ms" +
                               (FinalAscentShockFrost.LateJoin ? " (late join)" : "") +
                               ": " + FinalAscentShockFrostLava.Count + "; " + FinalAscentShockFrostWater.Count + ".");
            Plugin.Log.LogInfo(Tag + $" freeze detail: lava {lavaMs:F1} ms, water {Clock.Elapsed.TotalMilliseconds - lavaMs:F1} ms; " +
                               $"sheets {FinalAscentFrostSheet.Reused} from the pool, {FinalAscentFrostSheet.Built} built; " +
                               $"veils {FinalAscentFrostSheet.VeilsReused} from the pool, {FinalAscentFrostSheet.VeilsBuilt} built.");
            // Keeps the driver running to tend the ice while solid.
            Wake();
        } catch (Exception e) {
            Plugin.Log.LogWarning(Tag + $" freezing lava and water threw: {e}");
        }
    }

    private static void Melt(string why) {
        // Cleared first, so a throwing melt cannot leave the ice marked solid or still tended.
        _solid = false;
        // Each melt has its own try, so one failing still lets the other run. Water melts before
        // lava.
        try { FinalAscentShockFrostWater.Melt(); } catch (Exception e) { Plugin.Log.LogWarning(Tag + $" melting water threw: {e}"); }
        try { FinalAscentShockFrostLava.Melt(); }  catch (Exception e) { Plugin.Log.LogWarning(Tag + $" melting lava threw: {e}"); }
        // spare coats go at once
        FinalAscentFrostSheet.Unghost(true);
        Plugin.Log.LogInfo(Tag + $" lava and water melted ({why}).");
    }

    private static void Drop() {
        _gather = null;
        _prebuild = null;
        _gathered = false;
        // a solid coat keeps its seeds until the melt hands them back - the reverse
        // pass still needs each splash's handles
        if (!_solid) {
            FinalAscentShockFrostLava.Forget();
            FinalAscentShockFrostWater.Forget();
        }
    }

    // ------------------------------------------------------------- tending ---
    /// <summary>
    /// Creates the driver on first use, kept across scenes, and enables it.
    /// </summary>
    private static void Wake() {
        if (_driver == null) {
            // The FA_ prefix makes Ours skip this host.
            GameObject host = new GameObject("FA_ShockFrostIce");
            // Survives scene loads; only the static reference holds it.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _driver = host.AddComponent<FinalAscentShockFrostIceDriver>();
        }
        _driver.enabled = true;
    }

    internal static void Tick() {
        // Protected by design: this is the rig's per-frame work for the rest of the
        // run, so a throw here would repeat every frame with nothing upstream.
        if (_gather != null) {
            try { Step(all: false); } catch (Exception e) {
                // A throwing gather is dropped so it cannot throw every frame. _gathered stays
                // false, so Freeze starts afresh.
                _gather = null;
                Plugin.Log.LogWarning(Tag + $" gathering lava and water threw: {e}");
            }
        } else if (_prebuild != null && !_solid) {
            try { StepPrebuild(); } catch (Exception e) {
                _prebuild = null;
                Plugin.Log.LogWarning(Tag + $" prebuilding ice sheets threw: {e}");
            }
        }
        if (_solid) {
            try {
                // True at most once per SyncEvery seconds.
                bool sync = UnityEngine.Time.time >= _nextSync;
                if (sync) _nextSync = UnityEngine.Time.time + SyncEvery;
                FinalAscentShockFrostLava.Tick(sync);
                FinalAscentShockFrostWater.Tick(sync);
                if (FinalAscentFrostSheet.AnyGhosts)
                    FinalAscentFrostSheet.Unghost(false);
            } catch (Exception e) {
                // This path clears no state, so the same throw can recur every frame.
                Plugin.Log.LogWarning(Tag + $" ice tick threw: {e.Message}");
            }
        }
        // The rig goes back to sleep between freezes.
        if (_gather == null && _prebuild == null && !_solid && _driver != null)
            _driver.enabled = false;
    }

    /// <summary>
    /// True when the transform or any of its parents is one of our own objects,
    /// which are all named FA_*.
    /// </summary>
    internal static bool Ours(Transform t) {
        // A null transform returns false. The walk goes up to the root.
        for (Transform cur = t; cur != null; cur = cur.parent)
            if (cur.name.StartsWith("FA_", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The waterfall material when there is one, else the sheet look.
    /// </summary>
    internal static UnityEngine.Material FallLook() {
        return FinalAscentShockFrost.FallMaterial != null
            ? FinalAscentShockFrost.FallMaterial : Look();
    }

    /// <summary>
    /// The ice material to wear: the frost bundle's own once it lands, M_Rock_ice
    /// until then, null with a single warning if neither is there.
    /// </summary>
    internal static UnityEngine.Material Look() {
        if (FinalAscentShockFrost.SheetMaterial != null) return FinalAscentShockFrost.SheetMaterial;
        UnityEngine.Material rock = FinalAscentLarder.ByName("M_Rock_ice");
        // Warns once per run; the flag is never reset.
        if (rock == null && !_noLookLogged) {
            _noLookLogged = true;
            Plugin.Log.LogWarning(Tag + " no ice material (frost bundle or M_Rock_ice) - lava and water freeze without a new look.");
        }
        return rock;
    }
}

/// <summary>
/// The ice's per-frame driver; it disables itself while there is nothing to
/// gather, prebuild or tend.
/// </summary>
internal sealed class FinalAscentShockFrostIceDriver : UnityEngine.MonoBehaviour {
    private void Update() {
        long t = FinalAscentShockFrostProbe.Now;
        FinalAscentShockFrostIce.Tick();
        FinalAscentShockFrostProbe.Add(2, t);
    }
}
