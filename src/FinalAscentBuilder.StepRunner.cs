/*
 * Rebuilds the island as a long coroutine of named steps, where each step is logged, timed and
 * wrapped so that a thrown exception is logged and the build goes on. BuildInner first resets
 * per-round state, then plans and moves the blocks and waits for the collider count to settle. It
 * then unpacks a stored map, generates one locally, or waits for a package, and afterwards re-fits
 * dependent systems in a fixed order, yielding a frame between groups of steps. Static flags
 * (Awaited, Ready, Aborted) track the build's lifecycle: Expect, MarkBuilt, MarkReady, Cancel and
 * Abort change them, and a scene watcher aborts a running build when the title or airport scene
 * loads. MoveRoots shifts block roots together with the loose ground items resting on them, and
 * the memory helpers log estimates and usage at fixed points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

// Bootstrap + step runner.
internal static partial class FinalAscentBuilder {

    // ── step runner ──────────────────────────────────────────────────
    private static void MoveRoots(List<Transform> movers, Vector3 shift) {
        // The decision is taken BEFORE the copy is placed: only items that still
        // rest on the block's ground are collected, then moved along with it.
        var loose = new List<Item>();
        // Only hosts may move loose gear; a guest would report the item with
        // this machine as owner.
        if (movers.Count > 0 && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
        {
            // Transforms moved earlier this frame are pushed into physics first, so the raycasts
            // in RestsOn test where the ground actually is now.
            Physics.SyncTransforms();
            int scanned = 0;
            // Inactive items are included, so gear under a disabled object is tested too.
            foreach (var item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The mask makes this true on every 64th item (64, 128, ...), so a large scene
                // keeps the keep-alive ticking during the scan.
                if ((++scanned & 63) == 0) FinalAscentKeepAlive.Tick();
                if (item != null
                    && item.itemState == ItemState.Ground    // not one lying in somebody's open backpack
                    && item.transform.parent == null         // carried or stored gear belongs to its owner
                    && RestsOn(item.transform.position, movers)) loose.Add(item);
            }
        }
        // The roots move only after the scan, so every ray above hit the ground at its old place.
        // The collected items then get the same shift, which keeps them where they lay relative to
        // the block.
        foreach (var m in movers) m.position += shift;
        int reportedLoose = 0;
        foreach (var item in loose)
        {
            var t = item.transform;
            t.position += shift;
            var body = item.GetComponent<Rigidbody>();
            // A dynamic body's position is written as well, so physics carries on from the shifted
            // spot and not from the old one.
            if (body != null && !body.isKinematic) body.position = t.position;
            // Items without a network view, or with view ID 0, are only moved locally and are not
            // counted as reported.
            if (PhotonNetwork.InRoom && item.photonView != null && item.photonView.ViewID != 0)
            {
                try
                {
                    // AllBuffered also reaches players who join later. The first argument is true
                    // when there is no body or the body is already kinematic, followed by the new
                    // pose.
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered,
                        body == null || body.isKinematic, t.position, t.rotation);
                    reportedLoose++;
                }
                catch (Exception e)
                {
                    // A failed report is logged and skipped, and the remaining items are still
                    // reported. The skipped item is left out of reportedLoose.
                    Plugin.Detail($"[FinalAscent]   '{item.name}' could not be reported: {e.Message}");
                }
            }
        }
        // Logged only when something moved. Outside a room the second count is 0, e.g. "3 loose
        // items ... 0 of them reported".
        if (loose.Count > 0) Plugin.Log.LogInfo(
            $"{Tag} {loose.Count} loose items rested on the block and moved with it by {Fmt(shift)}, " +
            $"{reportedLoose} of them reported to the other machines.");
        // Transplanted colliders are read lazily; a query later in the same
        // frame would miss them.
        Physics.SyncTransforms();
        // Weather bounds are re-measured after every move, once the second sync has run.
        RefreshWeatherBounds();
    }

    /// <summary>
    /// Casts from half a unit above the point straight down for 6 units against terrain colliders,
    /// ignoring triggers. An item at y = 10 is tested from 10.5 down to 4.5. Returns false when
    /// nothing is hit within that range.
    /// </summary>
    private static bool RestsOn(Vector3 at, List<Transform> movers) {
        // The ray starts just above the item, so it hits the ground the item
        // lies on rather than something further below.
        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 6f,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) == false) return false;
        if (hit.collider == null) return false;
        // IsChildOf is also true for the mover itself, so a collider on a root counts as well as
        // one on any descendant.
        foreach (var mv in movers) if (hit.collider.transform.IsChildOf(mv)) return true;
        return false;
    }

    /// <summary>
    /// Cleared at the start of every build, so a keeper from an earlier round is never handed out.
    /// </summary>
    internal static PeakHandler SummitKeeper { get; private set; }

    // ── building state ───────────────────────────────────────────────
    internal static bool ChainBuild => _chainRun != null && FinalAscent.Active; // a non-vanilla chain is live
    /// <summary>
    /// Clearing the run makes ChainBuild false until a new build latches a chain.
    /// </summary>
    internal static void ForgetChain() { _chainRun = null; FinalAscentChain.ForgetInstances(); }
    // A prop inside one of the build's copies rather than the shipped island.
    internal static bool IsCopy(Transform member) => _copyHolder != null && member != null && member.IsChildOf(_copyHolder.transform);
    // Where a block stands on the classic climb, kept apart from the live offsets
    // the chain's own blocks move to.
    internal static Vector3 ClassicOffset(Biome.BiomeType type)
        => (_pristineOffsets != null
            ? _pristineOffsets.TryGetValue(type, out var v) ? v : Vector3.zero
            : FinalAscentBuilder.Offsets.TryGetValue(type, out var o) ? o : Vector3.zero);
    internal static bool Done { get; private set; }
    internal static bool Building { get; private set; }
    internal static bool Awaited { get; private set; }
    /// <summary>
    /// Arms a new wait. Ready and Aborted are cleared together, so a previous round's result can't
    /// make the new one look finished or aborted.
    /// </summary>
    internal static void Expect() { Awaited = true; Ready = false; Aborted = false; }
    internal static bool Aborted { get; private set; }
    /// <summary>
    /// True while building if an abort was requested or the active scene is no longer the one the
    /// build began in. A reloaded scene gets a new handle, so it counts as different.
    /// </summary>
    internal static bool Stale => Building && (Aborted || SceneManager.GetActiveScene().handle != (SceneHandle)_buildScene);
    internal static void Abort(string why) {
        // Only the first reason is logged; later calls return at once.
        if (Aborted) return;
        Aborted = true;
        Plugin.Log.LogWarning($"[FinalAscent] Build aborted: {why}.");
        // Cancel sets Ready, so anything waiting for the build is released instead of blocking on
        // an aborted one.
        Cancel();
        FinalAscentLoadHud.Hide();
    }

    // Leaving for the title or the airport ends the round; a running build is aborted.
    internal static void WatchScenes() {
        // The handler is subscribed only once; without the guard, every call would add another
        // copy and each scene change would run them all.
        if (_watching) return;
        _watching = true;
        SceneManager.activeSceneChanged += delegate(Scene was, Scene now) {
            // Any scene other than Title or Airport leaves the build alone.
            if (now.name != "Title" && now.name != "Airport") return;
            // Only the title resets the round's switches. Loading the airport still aborts a
            // running build below, but keeps the round state.
            if (now.name == "Title") {
                FinalAscent.Active = false;
                FinalAscentRoom.ForgetLocal();
                FinalAscentContinue.Disarm();
                FinalAscentChain.Unlatch();
                ForgetChain();
                // A per-round switch dies with the round.
                FinalAscentModBiomes.ForgetRises();
            }
            // A running build is aborted. Otherwise only a leftover load screen is taken down.
            if (Building) Abort($"Scene '{now.name}' loaded");
            else {
                // A load screen left up after a build that is no longer running
                // would permanently hide the game behind itself.
                if (FinalAscentLoadHud.Up) FinalAscentLoadHud.Hide();
            }
        };
    }

    // Build complete. Start is refused until this is true.
    internal static bool Ready { get; private set; }
    /// <summary>
    /// Sets Ready and clears Awaited before running the after-build hooks, so they see a finished
    /// build.
    /// </summary>
    internal static void MarkReady() {
        Ready = true; Awaited = false;
        // The larder is warmed only in apocalypse mode or when the weather API asks for a full
        // warm-up, and its failure is logged without skipping the later hooks.
        if (FinalAscentApocalypse.Active || FinalAscentWeatherApi.WarmAll) {
            try { FinalAscentLarder.Warm(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Larder warm-up failed: {e.Message}"); }
        }
        FinalAscentRoster.Begin();
        // The resync listener is installed before the request is sent.
        FinalAscentItemResync.Listen();
        FinalAscentItemResync.AskWhenReady();
        FinalAscentCampfireFood.AfterBuild();
        // The map is new: a timer armed by an earlier arrival must not carry over.
        FinalAscentPeakGem.Rearm();
    }
    /// <summary>
    /// Clears the wait without touching Ready, unlike Cancel, which also sets Ready.
    /// </summary>
    internal static void MarkBuilt() => Awaited = false;
    // A new island load: the last run's mountain no longer counts as ready.
    internal static void Unready() => Ready = false;
    /// <summary>
    /// Sets Ready even though nothing was built.
    /// </summary>
    internal static void Cancel() { Awaited = false; Ready = true; } // nothing was cached: don't block on a package that will never come

    // ── step runner ──────────────────────────────────────────────────
    internal static IEnumerator BuildRoutine() { return BuildInner(); }

    /// <summary>
    /// All per-round state is reset before the level generator is even looked up, so a build that
    /// exits early still leaves no stale data behind.
    /// </summary>
    private static IEnumerator BuildInner() {
        StageMarkers.Clear();
        FinalAscentAmbience.Reset();
        FinalAscentBuilder.HeightFog.Reset();
        WindHeightOriginals.Clear();
        FinalAscentWorld.Clear();
        FinalAscentGrow.ResetEngines();
        FinalAscentLight.Reset();
        FinalAscentHeightmap.Reset();
        FinalAscentSummitScree.Reset();
        FinalAscentStartCamp.Reset();
        FinalAscentDescent.Reset();
        FinalAscentTombEntrance.Reset();
        FinalAscentHeights.Reset();
        FinalAscentScoutmaster.Raised = 0f;
        _measuredSummit = null;             // a new round measures itself
        MeasuredSummits.Clear();
        _copyHolder = null;
        ResetOffsets();
        FinalAscentSpawnZero.BuildStarts();
        FinalAscentChain.Latch();
        // Read after Latch; null means the classic climb, and many later steps run only when it is
        // non-null.
        _chainRun = FinalAscentChain.Active ? FinalAscentChain.Run : null;
        // The estimate reads _chainRun, so it must come after the line above.
        MemoryAtStart();
        _peakCap = null;
        FinalAscentZones.Summit = null; // a view left from a cancelled attempt points into a destroyed scene
        FinalAscentZones.SummitCap = null;
        SummitKeeper = null;
        FinalAscentSolo.ResetHidden();
        SeenHeights.Clear();
        FinalAscentModBiomes.Reset();
        FinalAscentNadirBlock.Reset();
        FinalAscentDelivery.BuildStarts();
        FinalAscentTerrainRandomiser.StepAside();
        FinalAscentEverest.StepAside();

        LevelGeneration levelGen = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
        // Without a level generator the coroutine ends here, after the resets but before anything
        // is moved.
        if (levelGen == null) {
            Plugin.Log.LogError("[FinalAscent] No LevelGeneration in the scene. Is the run on WilIsland?");
            yield break;
        }
        // Chain offsets are planned before any block moves, and the start camp is detached so it
        // doesn't travel with its block.
        if (_chainRun != null) {
            Step("Baukasten-Kette planen", delegate { _chainOffsets = true;
                FinalAscentChain.PlanOffsets(FinalAscentBuilder.Offsets); });
            Step("Absturzstelle loesen", delegate { FinalAscentStartCamp.Detach(levelGen); });
        }
        // Rise planning for mod biomes happens here only on the classic climb.
        if (_chainRun == null && FinalAscentModBiomes.AnyRise) Step("Mod-Biome: Anhebung einplanen", PlanClassicRise);

        // The walls cannot be re-found once the blocks settle.
        var walls = CaptureWalls();

        // ── deterministic generation ─────────────────────────────────
        UnityEngine.Random.InitState(FinalAscent.Seed);
        // Seeded right before the citadel step; the generator is reseeded again just before the
        // map is generated.
        Plugin.Log.LogInfo($"{Tag} Rebuild starts, seed={FinalAscent.Seed}.");
        FinalAscentSpawnSegmentPatch.Forget();

        // Each step group is followed by one yielded frame, which lets the engine process the
        // changes before the next group reads them.
        Step("Gipfel auf die Zitadelle legen", delegate { MovePeakToCitadel(levelGen); });
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        if (_chainRun != null) {
            // Every frame of the nested routine is passed up, so the routine runs inside this
            // coroutine instead of as a separate one.
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Baukasten-Wurzeln bereitstellen", ProvideRoots(levelGen))))
                yield return frame;
            FinalAscentFrames.Hold();
            yield return null;
            FinalAscentFrames.Resume();
            FinalAscentFrames.Mark();
            // Mid-chain citadel roofs are stripped only when the summit lies on a copy.
            if (FinalAscentChain.SummitOnCopy(_chainRun)) Step("Strip mid-chain Citadel roofs", FinalAscentBuilder.StripMidCitadels);
            Step("Startgrat abtragen", FinalAscentStartCamp.ClearRidge);
            Step("Save start templates", delegate { FinalAscentStartPool.Snapshot(); });
        }

        // ── build, activate, move ────────────────────────────────────
        Step("Biome aktivieren und versetzen", delegate { ActivateAndOffsetBiomes(levelGen); });
        // Camps are raised only if some mod biome rises, after the biomes have been moved.
        if (FinalAscentModBiomes.AnyRise) Step("Mod-Lager anheben", FinalAscentModBiomes.RaiseCamps);

        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        Step("Innenraum der Zitadelle aufschliessen", delegate { OpenCitadelInterior(levelGen); });
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        Step("Unbeantwortbare Bedingungen stummschalten", FinalAscentBuilder.MuteUnanswerableConstraints);
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        // Run as a named step so that the spawner height step below queries the moved colliders.
        Step("Physik abgleichen", Physics.SyncTransforms);

        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        Step("Hoehenschranken der Spawner nachziehen", delegate { FixAbsoluteHeights(levelGen); });
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        Step("Fassungen abgleichen", delegate { FinalAscentVersions.Announce("3.0.4"); FinalAscentVersions.ReportLater("3.0.4"); });
        Step("Welt vollstaendig anschalten", WakeWholeMap);
        // Waits until the number of active colliders stays the same for 20 straight frames, capped
        // at 600 frames. For counts 100, 120, 120, ... a change resets the streak, so it takes 21
        // equal readings in a row to leave. Inactive colliders are not counted.
        int last = -1, stable = 0, waited = 0;
        while (waited < 600) {
            int now = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Length;
            if (now == last) stable++; else { stable = 0; last = now; }
            if (stable >= 20) break;
            waited++;
            FinalAscentKeepAlive.Tick();
            FinalAscentFrames.Hold();
            yield return null;
            FinalAscentFrames.Resume();
        }
        FinalAscentFrames.Mark();
        // waited equals the frames yielded; reaching 600 means the count never held still.
        Plugin.Log.LogInfo($"{Tag} Setup of the woken world finished after {waited} " +
            $"frames: {last} active colliders, twenty frames unchanged." +
            (waited >= 600 ? " (ABORTED at the deadline - first lead for deviations.)" : ""));
        // The peak cap is fitted only if one was found and the chain doesn't end in a Kiln or
        // Citadel block.
        if (_peakCap != null && FinalAscentChain.Last != ChainKind.Kiln && FinalAscentChain.Last != ChainKind.Citadel) Step("Gipfel aufsetzen", delegate {
            SnapPeakCap(levelGen);
            FitPeakZone();
        });
        Step("Ausgangslage festhalten", delegate { ReportWorldBefore(); });

        // ── unpack the map or generate it ────────────────────────────
        Step("Wuerfel auf den Seed setzen", delegate { UnityEngine.Random.InitState(FinalAscent.Seed); FinalAscentFrames.Split();
            Plugin.Log.LogInfo($"{Tag} Random state set to seed {FinalAscent.Seed}."); });
        // Guests never read the cache. A host looks up a package by seed, room variants and the
        // lava note.
        var stored = FinalAscentDelivery.ClientMode ? null : FinalAscentMapCache.ForHost(FinalAscent.Seed, FinalAscentMapCache.RoomVariants(), FinalAscentDelivery.LavaNote());
        // A cached map whose block choices don't match the current chain is dropped, and the map
        // is generated instead.
        if (stored != null && !FinalAscentChain.Matches(stored.Choices)) {
            Plugin.Log.LogWarning("[FinalAscent] Stored map belongs to a different chain - rebuilding.");
            stored = null;
        }
        // packHere marks a machine that produced the map itself and must ship it. collectedEarly
        // stops the paint from being collected a second time before shipping.
        bool packHere = false;
        bool collectedEarly = false;
        // A stored map is unpacked and its cached package is shipped as is; packHere stays false,
        // so it is not packed again.
        if (stored != null) {
            FinalAscentLoadHud.Phase("load.stored", "Loading the saved map", true);
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Gespeicherte Karte auspacken", FinalAscentDelivery.ApplyPackage(stored.Packed, stored.Choices, stored.Summit, levelGen))))
                yield return frame;
            FinalAscentModBiomes.FromStored = true;
            Quiet("Ship island package", delegate { FinalAscentDelivery.ShipCached(stored); });
        } else if (!FinalAscentDelivery.ClientMode) {
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Generierung", RunGeneration(levelGen))))
                yield return frame;
            // Runs only on the machine that generated; a package already carries these results.
            AfterOwnGeneration(levelGen);
            packHere = true;
            // Host: pack early, so the guest can unpack while the rest of this build runs.
            if (FinalAscentModBiomes.AnyPlanned() || FinalAscentChain.HasSolo(_chainRun)) {
                for (int frame = 0; frame < 2; frame++) {
                    FinalAscentFrames.Hold();
                    yield return null;
                    FinalAscentFrames.Resume();
                    FinalAscentFrames.Mark();
                }
                Step("Anstrich der Fassungen einsammeln", FinalAscentPaint.Collect);
                Quiet("Pre-pack island package", FinalAscentDelivery.PackEarly);
                collectedEarly = true;
            }
        } else {
            // The guest waits for a package; FallbackGeneration is handed over in case none
            // arrives.
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Karte auspacken", FinalAscentDelivery.WaitAndApply(() => FallbackGeneration(levelGen), levelGen))))
                yield return frame;
            // The wait can span a scene change, so an abort ends the build here.
            if (Aborted) yield break;
            // If client mode has switched off during the wait, this machine packs and ships as a
            // host would.
            if (!FinalAscentDelivery.ClientMode) {
                packHere = true;
                // Identical pre-pack to the host path above.
                if (FinalAscentModBiomes.AnyPlanned() || FinalAscentChain.HasSolo(_chainRun)) {
                    for (int frame = 0; frame < 2; frame++) {
                        FinalAscentFrames.Hold();
                        yield return null;
                        FinalAscentFrames.Resume();
                        FinalAscentFrames.Mark();
                    }
                    Step("Anstrich der Fassungen einsammeln", FinalAscentPaint.Collect);
                    Quiet("Pre-pack island package", FinalAscentDelivery.PackEarly);
                    collectedEarly = true;
                }
            }
        }
        // The label follows packHere: it is true only when this machine generated the map.
        LogMemory(packHere ? "after generation" : "after unpacking");

        // Solo exits and post-generation growth run on every path, including after unpacking.
        if (_chainRun != null && FinalAscentChain.HasSolo(_chainRun)) Step("Solo exits", FinalAscentSolo.AfterGeneration);
        if (_chainRun != null && (FinalAscentChain.HasScale(_chainRun) || FinalAscentShoreFlat.Places.Count > 0)) Step("Grow after generation", FinalAscentGrow.AfterGeneration);

        // Mod biomes are built on every path, whether the map was generated or unpacked.
        foreach (var frame in FinalAscentFrames.Through(StepThrough("Mod-Biome bauen", FinalAscentModBiomes.BuildAll())))
            yield return frame;
        // These chain-only structures are built after the mod biomes and before saws, lava and
        // flowers are re-fitted.
        if (_chainRun != null) {
            if (FinalAscentChain.HasSolo(_chainRun)) Step("Solo footings", FinalAscentSolo.AfterModBiomes);
            Step("Startplatz bauen", FinalAscentStartCamp.Build);
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Build descent feet", FinalAscentStartCamp.BuildFeet())))
                yield return frame;
            Step("Lay dome floors", FinalAscentDescent.BuildDomeFloors);
            Step("Lay descent seams", FinalAscentDescent.BuildSeams);
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Gipfel-Umland bauen", FinalAscentSummitScree.BuildAll())))
                yield return frame;
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Luecken am Biom-Anfang schliessen", FinalAscentGapFill.BuildSteps())))
                yield return frame;
            Step("Build Nadir fronts", FinalAscentNadirFront.Build);
            Step("Build Nadir landings", FinalAscentNadirLanding.Build);
            Step("Dress Nadir lips", FinalAscentNadirLipDecor.Build);
        }
        Step("Saegen neu ankern", FinalAscentSaws.Reanchor);
        Step("Lava neu vermessen", FinalAscentLava.Remeasure);
        Step("Blumenfelder neu einsammeln", FinalAscentFlowers.Regather);
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        Step("Nebel-Ursprünge und -Aussparungen nachziehen", delegate { MoveFogHelpers(); });

        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        // Uses the walls captured before any block moved, because they can't be found again at
        // this point.
        Step("Nebelwaende nachziehen", delegate { RepositionWalls(walls, levelGen); });
        Step("Weltkanten nachziehen", FinalAscentEdgeWalls.Stretch);

        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        Step("Wetterzonen neu einmessen", RefreshWeatherBounds);
        Quiet("Re-punch fog chain", FinalAscentZones.RepunchCutouts);
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        Step("Lichtdaten neu backen", delegate { FinalAscentLight.StartBake(); }); // baked AFTER move, after the weather bounds
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        // Only a machine that generated the map ships it, collecting the paint first if the early
        // pass didn't.
        if (packHere) {
            if (!collectedEarly) {
                Step("Anstrich der Fassungen einsammeln", FinalAscentPaint.Collect);
                FinalAscentFrames.Hold();
                yield return null;
                FinalAscentFrames.Resume();
                FinalAscentFrames.Mark();
            }
            Quiet("Ship island package", FinalAscentDelivery.PackAndShip);
            // The paint is released only when delivery is still holding a package.
            if (FinalAscentDelivery.Holding) FinalAscentPaint.Release();
            FinalAscentFrames.Hold();
            yield return null;
            FinalAscentFrames.Resume();
            FinalAscentFrames.Mark();
        }
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        // Waits every frame until both bake flags clear, with no frame cap, unlike the collider
        // settle loop above.
        if (FinalAscentLightBake.Busy || FinalAscentLight.Baking) {
            FinalAscentFrames.Hold();
            while (FinalAscentLightBake.Busy || FinalAscentLight.Baking) yield return null;
            FinalAscentFrames.Resume();
            FinalAscentFrames.Mark();
        }
        LogMemory("after the light bake");

        // Seam probing runs only when diagnosing, and only on the classic climb.
        if (Plugin.Diagnosing && _chainRun == null) Step("Nahtstellen vermessen", delegate { ProbeSeams(levelGen); });

        Step("Kartengegenstaende absetzen", FinalAscentPropItems.Settle);
        Step("Segmente verdrahten", delegate { FinalAscentSegments.Wire(); });
        Step("Mod-Biome einhaengen", FinalAscentModBiomes.LabelStages);  // AFTER FinalAscentSegments.Wire
        Step("Verpasste Beitritts-Meldungen nachholen", FinalAscentJoinCatchup.Run);

        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        // View IDs are assigned before the start calls that follow are settled.
        Step("Rufnummern rechnen", FinalAscentViewIDs.Assign);
        Step("Start-Rufe nachreichen", FinalAscentStartRpcs.Settle);

        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        // Rising hazards, condors and arrow traps are re-fitted after the segments are wired and
        // the view IDs assigned.
        Step("Aufsteigende Gefahren nachziehen", FinalAscentRises.Recalibrate);
        Step("Condor-Aufsicht", FinalAscentCondors.Recentre);
        Step("Pfeilfallen neu ausrichten", FinalAscentArrows.ReaimAll);
        Step("Zitadelle nachzaehlen", FinalAscentCitadel.Check);
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        // The summit height is measured before the scoutmaster's reach is raised.
        Step("Gipfelhoehe fuer den Endscreen messen", FinalAscentHeights.Measure);
        Step("Scoutmaster-Reichweite anheben", FinalAscentScoutmaster.Raise);
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();

        Step("Statuen zaehlen", FinalAscentGeneration.CountStatues);
        Step("Beobachter abschalten", FinalAscentNoLookers.SilenceAll);
        Step("Vorlagen-Probe", FinalAscentPaint.ProbeVariantPrefabs);
        Step("Schaustueck-Nummern vergeben", FinalAscentFakeItems.Renumber);
        Step("Schwierigkeit setzen", FinalAscentDifficulty.Apply);
        Step("Bruecken entschaerfen", FinalAscentBridges.Disarm);
        FinalAscentFrames.Hold();
        yield return null;
        FinalAscentFrames.Resume();
        FinalAscentFrames.Mark();
        // The closing memory log runs before the build caches are released.
        MemoryAtEnd();
        Quiet("Release build caches", FinalAscentHeapTrim.AtBuildEnd);
    }

    /// <summary>
    /// Same announce, keep-alive and timing as Step, but for a routine spanning frames. It has no
    /// try/catch of its own, and the logged time includes every yielded frame.
    /// </summary>
    private static IEnumerator StepThrough(string name, IEnumerator inner) {
        Announce(name);
        FinalAscentKeepAlive.Doing(name);
        FinalAscentKeepAlive.Tick();
        float started = Time.realtimeSinceStartup;
        foreach (var frame in FinalAscentFrames.Through(inner))
            yield return frame;
        FinalAscentKeepAlive.Tick();
        Plugin.Log.LogInfo($"{Tag} OK: {name} ({Time.realtimeSinceStartup - started:F1}s)");
    }

    // Only the machine that generated the map runs these; a package carries their result.
    private static void AfterOwnGeneration(LevelGeneration levelGen) {
        // Kiln lava flows are cleared only when falling lava is off for this run.
        if (!FinalAscentDaily.LavaFallsOn()) Step("Lavafluesse im Kiln abraeumen", FinalAscentKilnLava.Clear);
        if (_chainRun != null && FinalAscentChain.HasSolo(_chainRun)) Step("Solo clean-up before packing", FinalAscentSolo.HostBeforePack);
        if (_chainRun != null && FinalAscentChain.HasScale(_chainRun)) Step("Grow Kiln falls before packing", FinalAscentGrow.KilnHostBeforePack);
        Step("Wasserfall-Stummel abraeumen", FinalAscentWaterfallStubs.Clear);
        Step("Clear Shore plants off other blocks", FinalAscentShoreMid.ClearSpill);
        if (_chainRun != null) Step("Clear Nadir podiums", FinalAscentNadirFront.ClearPodium);
        // The summit is measured last, after every clean-up above.
        Step("Kuppe des Kiln vermessen", delegate { MeasureSummitAndFollow(levelGen); });
    }

    // Generates locally when no package arrives; network messages wait meanwhile.
    private static IEnumerator FallbackGeneration(LevelGeneration levelGen) {
        // The message queue is paused only when connected and in a room, and it is resumed in
        // finally when generation ends or throws, provided the machine is still connected.
        bool paused = PhotonNetwork.IsConnected && PhotonNetwork.InRoom;
        if (paused) PhotonNetwork.IsMessageQueueRunning = false;
        try {
            foreach (var frame in FinalAscentFrames.Through(StepThrough("Generierung", RunGeneration(levelGen))))
                yield return frame;
            AfterOwnGeneration(levelGen);
        } finally {
            if (paused && PhotonNetwork.IsConnected) PhotonNetwork.IsMessageQueueRunning = true;
        }
    }

    /// <summary>
    /// An unknown step name leaves key null, and the HUD still shows the shared build text with the
    /// name as detail.
    /// </summary>
    private static void Announce(string name) {
        StepKeys.TryGetValue(name, out var key);
        FinalAscentLoadHud.Phase(key, FinalAscentText.Get("load.build"), true);
        FinalAscentLoadHud.Detail(name);
    }

    /// <summary>
    /// Like Step, but without a HUD entry, keep-alive label or timing. Errors are logged with the
    /// stack and the build goes on.
    /// </summary>
    private static void Quiet(string name, Action action) {
        try {
            FinalAscentKeepAlive.Tick();
            action();
            FinalAscentKeepAlive.Tick();
            Plugin.Log.LogInfo($"{Tag} OK: {name}");
        } catch (Exception e) {
            Plugin.Log.LogError($"{Tag} ERROR in '{name}': {e}");
        }
    }

    /// <summary>
    /// Any exception is logged with its full stack, and the coroutine moves on to the next step, so
    /// one failed step never stops the build.
    /// </summary>
    private static void Step(string name, Action action) {
        try {
            Announce(name);
            FinalAscentKeepAlive.Doing(name);
            FinalAscentKeepAlive.Tick();
            float started = Time.realtimeSinceStartup;
            action();
            FinalAscentKeepAlive.Tick();
            Plugin.Log.LogInfo($"{Tag} OK: {name} ({Time.realtimeSinceStartup - started:F1}s)");
        } catch (Exception e) {
            Plugin.Log.LogError($"{Tag} ERROR in '{name}': {e}");
        }
    }

    // ── memory ───────────────────────────────────────────────────────
    private static void MemoryAtStart() {
        // Passed to RamStops and printed as a percentage (85 %).
        const float stopAt = 0.85f;
        _ramEstimate = 0f;
        try {
            var blocks = _chainRun;
            // A classic build is estimated from the classic block kinds, each created with 0.
            if (blocks == null) {
                blocks = new List<ChainBlock>();
                foreach (ChainKind kind in FinalAscentChain.Classic) blocks.Add(new ChainBlock(kind, 0));
            }
            var cost = FinalAscentChain.CostOf(blocks);
            _ramEstimate = cost.RamMb;
            _ramSoft = cost.SoftBake;
        } catch (Exception e) {
            Plugin.Log.LogWarning($"{Tag} RAM estimate failed: {e.GetType().Name}: {e.Message}");
        }
        LogMemory("at build start");
        // The warning comes only for chains whose estimate trips the threshold, and the build runs
        // anyway. Guests additionally get a toast.
        if (_chainRun == null || !FinalAscentChain.RamStops(_ramEstimate, stopAt, _ramSoft)) return;
        Plugin.Log.LogWarning($"{Tag} This chain needs about {_ramEstimate:F0} MB of RAM, this PC has {FinalAscentChain.SystemRamMb:F0} MB " +
            $"(stop at {stopAt:P0}) - the build may swap or freeze. Building it anyway.");
        if (FinalAscentDelivery.ClientMode)
            FinalAscentRunToast.Warn("chain.ram.guest", new object[] { FinalAscentChain.Gb(_ramEstimate), FinalAscentChain.Gb(FinalAscentChain.SystemRamMb) });
    }

    private static void LogMemory(string when) {
        // Integer division truncates, so 1.9 MB is logged as 1.
        const long mb = 1024L * 1024L;
        try {
            Plugin.Log.LogInfo($"{Tag} Memory {when}: {FinalAscentMemory.Line()}, Unity allocated " +
                $"{Profiler.GetTotalAllocatedMemoryLong() / mb} MB (reserved " +
                $"{Profiler.GetTotalReservedMemoryLong() / mb} MB), Mono heap " +
                $"{Profiler.GetMonoUsedSizeLong() / mb}/" +
                $"{Profiler.GetMonoHeapSizeLong() / mb} MB, system RAM " +
                $"{SystemInfo.systemMemorySize} MB, estimated peak {_ramEstimate:F0} MB.");
        } catch (Exception e) {
            Plugin.Log.LogWarning($"{Tag} Memory {when}: not readable ({e.GetType().Name}: {e.Message}).");
        }
    }

    /// <summary>
    /// Each part is wrapped separately, so a failed prop count doesn't hide the memory line.
    /// </summary>
    private static void MemoryAtEnd() {
        LogMemory("at build end");
        try {
            Plugin.Log.LogInfo($"{Tag} Props at build end: {PropsPerPlace()}");
        } catch (Exception e) {
            Plugin.Log.LogWarning($"{Tag} Props at build end: not countable ({e.GetType().Name}: {e.Message}).");
        }
    }
}
