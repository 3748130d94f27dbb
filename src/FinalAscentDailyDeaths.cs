using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Every run's deaths, for the Death Map — seed, at what height, in what biome, and from what.
/// </summary>
internal static class FinalAscentDailyDeaths
{
    private const string Tag = "[FinalAscent]";

    [Serializable] internal sealed class Death
    {
        public int seed;
        public int gen;
        public string modVersion = "";
        public float x;
        public float y;
        public float progress = -1f;
        public float z;
        public double t;
        public int stage;
        public string biome = "";
        public int grade;
        public string cause = "";
        public string runId = "";
        public int group;
        public bool ranked;
    }

    [Serializable] internal sealed class Batch
    {
        public List<Death> deaths = new List<Death>();
        public List<Band> bands = new List<Band>();
        public string steamId = "";
        public string pass = "";
    }

    [Serializable] internal sealed class Band
    {
        public string biome = "";
        public float y0;
        public float y1;
    }

    // The measured bands, kept for a short while per scene, seed and stage count, so the
    // per-stage mesh scan is not paid again on every death.
    private static int _bandsFor = int.MinValue;
    private static List<Band> _measured;
    private static int _measuredScene;
    private static int _measuredSeed;
    private static int _measuredStages;
    private static float _measuredAt;
    private const float MeasuredFor = 30f;

    [Serializable] internal sealed class Result
    {
        public int accepted;
        public string reason;
    }

    internal static void Dying(Character who)
    {
        // Only the local player's own deaths are recorded, so each death is reported once, by the
        // client that owns the character.
        if (who == null || !who.IsLocal || !FinalAscentDaily.Running) return;
        if (!FinalAscentScoreboard.Allowed) return;
        FinalAscentTrace.Died(who, Cause(who));
        // A Nadir plunge is not a death that ends the run.
        if (MapHandler.Instance != null && MapHandler.Instance.inNadir) return;
        var start = FinalAscentDailyRun.Start;
        var stage = FinalAscentSegments.CurrentStage;
        var at = who.Center;
        string ground = FinalAscentApoDeaths.GroundBiome(at);
        // If no ground is found under the death, the current stage's biome is used. With no
        // current stage, the biome stays empty.
        if (ground.Length == 0) ground = stage == null ? "" : FinalAscentDailyRun.BiomeName(stage);
        var death = new Death
        {
            seed = FinalAscent.Seed,
            gen = 1,
            modVersion = "3.0.4",
            x = Round(at.x),
            y = Round(at.y),
            progress = FinalAscentApoDeaths.Progress(at, ground),
            z = Round(at.z),
            t = start.HasValue ? Math.Round(FinalAscentDailyRun.Between(start.Value, PhotonNetwork.Time), 1) : -1,
            stage = FinalAscentSegments.KeyOf(stage),
            biome = ground,
            grade = Ascents.currentAscent,
            cause = Cause(who),
            group = FinalAscentDailyRun.Players(),
            runId = FinalAscentRunIdKeep.Text,
            ranked = FinalAscentDailyRun.RankedRun(),
        };
        // The pass is tied to the run id, so it is derived after that id is set on the death.
        var batch = new Batch { deaths = { death }, steamId = AscentTitle.SteamId() ?? "", pass = FinalAscentRunPass.For(death.runId) };
        // Where this world's biomes stop being where they were asked: the same heights that put
        // the deaths below where the floor was drawn.
        if (_bandsFor != FinalAscent.Seed)
        {
            batch.bands = Bands();
            // The seed is marked as sent only when some bands were measured. An empty measurement
            // leaves it unmarked, so the next death tries again.
            if (batch.bands.Count > 0) _bandsFor = FinalAscent.Seed;
        }
        Send(batch);
    }

    // Where this stage's campfire sits, or the holder itself if it has none (null without a holder).
    internal static Vector3? CampfireAt(GameObject holder)
    {
        if (holder == null) return null;
        var fire = holder.GetComponentInChildren<Campfire>(true);
        return fire != null ? fire.transform.position : holder.transform.position;
    }

    // Where each biome's band actually is, by the measured heights of its stage; kept for a short while.
    internal static List<Band> Bands()
    {
        var stages = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
        // Caches are keyed by the scene handle, so a reloaded scene gets a fresh handle and is
        // measured again.
        int sceneKey = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        int seed = FinalAscent.Active ? FinalAscent.Seed : 0;
        // A cached measurement is reused only within 30 seconds of unscaled time, and only for the
        // same scene, seed and stage count.
        if (_measured != null && _measuredScene == sceneKey && _measuredSeed == seed
            && _measuredStages == stages.Count && Time.unscaledTime - _measuredAt < MeasuredFor)
            return CopyOf(_measured);
        var bands = MeasureBands(stages);
        // An empty measurement is never cached, so the next call measures again.
        if (bands.Count > 0)
        {
            _measured = CopyOf(bands);
            _measuredScene = sceneKey;
            _measuredSeed = seed;
            _measuredStages = stages.Count;
            _measuredAt = Time.unscaledTime;
        }
        return bands;
    }

    // The cache hands its band list back out: a caller editing it must not edit the measurement,
    // or the next death's comparison finds the picture broken out from under it.
    private static List<Band> CopyOf(List<Band> from)
    {
        var copy = new List<Band>(from.Count);
        // Every band is copied as a new object, so editing a returned band never changes the
        // cached one.
        foreach (var band in from) copy.Add(new Band { biome = band.biome, y0 = band.y0, y1 = band.y1 });
        return copy;
    }

    private static List<Band> MeasureBands(List<FinalAscentStage> stages)
    {
        var bands = new List<Band>();
        // The chain's world stacks distinct boxes of whatever material they are, and every one has to
        // keep its own band: the cave's mountain would otherwise merge into the overworld's before it.
        bool stacking = FinalAscentBuilder.ChainBuild && (FinalAscentChain.Repeating || FinalAscentChain.HasMods);
        float floor = float.NaN; // the levelled ground the next stage's box starts from
        for (int i = 0; i < stages.Count; i++)
        {
            var stage = stages[i];
            var span = Span(stage.Terrain != null ? stage.Terrain : stage.Root);
            // The first stage starts at the bottom of its own meshes, kept at 0 or above. Every
            // later stage starts where the previous band's top was set.
            float low = float.IsNaN(floor) ? Mathf.Max(span.x, 0f) : floor;
            Vector3? fire = CampfireAt(stage.Campfire);
            // If the stage has no campfire, the top of its meshes stands in.
            float high = fire.HasValue ? fire.Value.y : span.y; // the way back up, not the box's top
            string name = FinalAscentDailyRun.BiomeName(stage);
            if (float.IsNaN(low) || float.IsNaN(high))
            {
                // A stage with nothing to measure gets a narrow band of its own on top of the last one,
                // keeping the picture contiguous, but only where the stack was asked for.
                if (stacking && bands.Count > 0)
                {
                    float below = bands[bands.Count - 1].y1;
                    bands.Add(new Band { biome = name, y0 = below, y1 = below + 1f });
                }
                continue;
            }

            var last = bands.Count > 0 ? bands[bands.Count - 1] : null;
            if (last != null && last.biome == name && !stacking)
            {
                // With stacking off, consecutive stages of the same biome share one band. It grows
                // to the higher top and is never lowered.
                last.y1 = Round(Mathf.Max(last.y1, high));
            }
            else if (high > low)
            {
                bands.Add(new Band { biome = name, y0 = Round(low), y1 = Round(high) });
            }
            else if (last != null && (high + low) * 0.5f > last.y0)
            {
                // When a stage's top is no higher than its start, the two are split at their
                // midpoint. For example, low 120, high 100 and the last band's y0 50 give a split
                // at 110: the last band ends at 110 and this one spans 110..120. `floor` is left
                // unchanged.
                float split = Round((high + low) * 0.5f);
                last.y1 = split;
                bands.Add(new Band { biome = name, y0 = split, y1 = Round(low) });
                continue;
            }
            else
            {
                // With stacking on, a stage that cannot be placed still gets a 1-unit band at its
                // start, so every box keeps a band of its own.
                if (stacking)
                    bands.Add(new Band { biome = name, y0 = Round(low), y1 = Round(low) + 1f });
                continue;
            }
            // This is reached only after a band was merged or added. Skipped stages leave the
            // floor where it was.
            floor = high;
        }
        SplitPeak(bands);
        // A chain build whose top band is not the Peak gets one, up to the highest foothold.
        if (FinalAscentBuilder.ChainBuild && bands.Count > 0 && bands[bands.Count - 1].biome != "Peak")
        {
            float crest = FinalAscentHeights.HighestFoothold();
            var top = bands[bands.Count - 1];
            // A Peak band is added only when the highest foothold stands more than 1 unit above
            // the current top.
            if (crest > top.y1 + 1f)
                bands.Add(new Band { biome = "Peak", y0 = top.y1, y1 = Round(crest) });
        }
        return bands;
    }

    // Where the Peak stops being the top band's ground: the "PEAK" progress point splits the last band.
    private static void SplitPeak(List<Band> bands)
    {
        var last = bands.Count > 0 ? bands[bands.Count - 1] : null;
        var handler = Singleton<MountainProgressHandler>.Instance;
        var peaks = handler?.progressPoints;
        if (last == null || last.biome == "Peak" || peaks == null) return;
        foreach (var point in peaks)
        {
            if (point?.transform == null || point.title != "PEAK") continue;
            float seam = Round(point.transform.position.y);
            // The seam must lie more than 1 unit inside the last band, so neither piece is a
            // sliver. Only the first "PEAK" point found is used, whether or not it splits
            // anything.
            if (seam > last.y0 + 1f && seam < last.y1 - 1f)
            {
                bands.Add(new Band { biome = "Peak", y0 = seam, y1 = last.y1 });
                last.y1 = seam;
            }
            break;
        }
    }

    // The world's own top and bottom, measured from the meshes it is built from.
    internal static Vector2 Span(GameObject root) { return Measure(root, false, out _); }

    // The same measurement, plus the bounds of the centres of the same meshes.
    internal static Vector2 Span(GameObject root, out Bounds? centres) { return Measure(root, true, out centres); }

    private static Vector2 Measure(GameObject root, bool withCentres, out Bounds? centres)
    {
        float low = float.PositiveInfinity, high = float.NegativeInfinity;
        centres = null;
        Bounds middle = default;
        bool any = false;
        if (root != null)
        {
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                if (mesh == null) continue;
                var b = mesh.bounds;
                if (withCentres)
                {
                    var world = filter.transform.TransformPoint(b.center);
                    if (!any) { middle = new Bounds(world, Vector3.zero); any = true; }
                    else middle.Encapsulate(world);
                }
                // All eight corners are transformed, because a rotated or scaled object can put
                // any corner lowest or highest in world space.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    float y = filter.transform.TransformPoint(corner).y;
                    low = Mathf.Min(low, y);
                    high = Mathf.Max(high, y);
                }
            }
        }
        if (any) centres = middle;
        // No mesh at all leaves low infinite, and the result is then NaN. Callers use NaN to mean
        // "nothing to measure".
        return float.IsInfinity(low) ? new Vector2(float.NaN, float.NaN) : new Vector2(low, high);
    }

    // The cause is the affliction that stands highest at the moment of death.
    internal static string Cause(Character who)
    {
        var afflictions = who.refs == null ? null : who.refs.afflictions;
        if (afflictions == null || afflictions.currentStatuses == null) return "";
        // The avalanche's ice counts as cold.
        if (FinalAscentAvalancheIce.Is(who)) return CharacterAfflictions.STATUSTYPE.Cold.ToString();
        // If every status is 0, the cause stays Injury. The comparison is strict, so on a tie the
        // lower status index wins.
        float worst = 0f;
        string cause = CharacterAfflictions.STATUSTYPE.Injury.ToString();
        for (int i = 0; i < afflictions.currentStatuses.Length; i++)
            if (afflictions.currentStatuses[i] > worst)
            {
                worst = afflictions.currentStatuses[i];
                cause = ((CharacterAfflictions.STATUSTYPE)i).ToString();
            }
        // Petrification builds up on its own bar.
        if (who.data != null && who.data.petrifyAmount / 100f > worst) cause = ((CharacterAfflictions.STATUSTYPE)13).ToString();
        return cause;
    }

    /// <summary>
    /// This rounds to one decimal place, for example 12.34 becomes 12.3 and 12.35 becomes 12.4.
    /// </summary>
    private static float Round(float value) => Mathf.Round(value * 10f) / 10f;

    private static void Send(Batch batch)
    {
        FinalAscentScoreboard.Post<Result>("/v1/daily/deaths", batch, (result, error) =>
        {
            if (result == null) Plugin.Log.LogInfo($"{Tag} Death map: report failed ({error}).");
        }, true);
    }
}

/// <summary>Any death is recorded as it happens.</summary>
[HarmonyPatch(typeof(Character), "RPCA_Die")]
internal static class FinalAscentDailyDeathsDie
{
    private static void Prefix(Character __instance) => Record(__instance);

    // Also called from the zombification patch.
    internal static void Record(Character __instance)
    {
        // This runs as a prefix, before the game marks the character dead, so `dead` is still
        // false on a first death. A character already dead is skipped, which keeps a death from
        // being recorded twice when both patches run for the same character. Each recorder below
        // has its own try/catch, so one failing never stops the others.
        if (__instance == null || __instance.data == null || __instance.data.dead || FinalAscentArrivingDead.Now) return;
        try { FinalAscentDailyDeaths.Dying(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Death map: death not recorded ({e.Message})."); }
        try { FinalAscentApoDeaths.Dying(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Ladder death map: death not recorded ({e.Message})."); }
        try { FinalAscentVanillaDeaths.Dying(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Vanilla death map: death not recorded ({e.Message})."); }
        try { FinalAscentApoClimb.Died(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Apocalypse climb graph: death not recorded ({e.Message})."); }
        try { FinalAscentSummitClimb.Died(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Summit fire climb graph: death not recorded ({e.Message})."); }
    }
}

/// <summary>Zombification ends a run too: the death is recorded and, for the local player, the run's
/// stats are told it ended.</summary>
[HarmonyPatch(typeof(Character), "FinishZombifying")]
internal static class FinalAscentDailyDeathsZombie
{
    private static void Prefix(Character __instance, out bool __state)
    {
        // This is worked out before Record with the same test Record uses, so the postfix acts
        // only on a death that Record counted as new. Once the original method has run, `dead` may
        // already be true and could not tell this apart.
        __state = __instance != null && __instance.data != null && !__instance.data.dead && !FinalAscentArrivingDead.Now;
        FinalAscentDailyDeathsDie.Record(__instance);
    }

    private static void Postfix(Character __instance, bool __state)
    {
        try { if (__state && __instance.IsLocal) { FinalAscentDailyRun.Died(); FinalAscentApoStats.Died(); FinalAscentBadgeRun.Died(); } }
        catch (Exception) { }
    }
}

/// <summary>
/// KillImmediately is a character arriving elsewhere, not a death: while it runs, no death is recorded.
/// </summary>
[HarmonyPatch(typeof(CharacterSpawner), "KillImmediately")]
internal static class FinalAscentArrivingDead
{
    internal static bool Now;
    private static void Prefix() => Now = true;
    /// <summary>
    /// A finalizer runs even when KillImmediately throws, so the flag is always cleared and later
    /// real deaths are never silently dropped.
    /// </summary>
    private static void Finalizer() => Now = false;
}

/// <summary>Deaths outside the daily run, placed on the ladder of this world's levels.</summary>
internal static class FinalAscentApoDeaths
{
    private const string Tag = "[FinalAscent]";

    private sealed class Rung
    {
        internal string Biome;
        internal float Y0, Y1;
        internal Vector2 From, To; // the rung's own line, from its ground to its camp
    }

    private static List<Rung> _ladder;
    private static int _ladderScene = -1, _ladderSeed = -1;

    [Serializable] internal sealed class Death
    {
        // `kind` names the experience the row belongs to.
        public string kind = "apocalypse";
        // The whole Final Ascent run, not one level.
        public string runId = "";
        public string climb = "";    // the rope the row belongs on
        public string scene = "";    // and the world that rope is built from
        public int level;
        public int grade;
        public string biome = "";
        public string cause = "";
        public string weather = "";  // the standing overlay, on the apocalypse's ladder only (empty elsewhere)
        public float frac;
        // Distance along the rung's own line, level-normalised: frac counts the height, this counts the climb itself.
        public float along;
        public double t;
        public int group;
        public bool custom;
        public string modVersion = "";
    }

    [Serializable] internal sealed class Batch
    {
        public List<Death> deaths = new List<Death>();
        public string steamId = "";
        public List<FinalAscentDailyDeaths.Band> bands = new List<FinalAscentDailyDeaths.Band>();
        public string pass = "";
    }

    [Serializable] internal sealed class Result
    {
        public int accepted;
        public string reason;
    }

    internal static void Dying(Character who)
    {
        if (who == null || !who.IsLocal || !FinalAscent.Active || FinalAscentDaily.Running || FinalAscentChain.Active) return;
        if (!FinalAscentScoreboard.Allowed) return;
        // A Nadir plunge is not a death that ends the run.
        if (MapHandler.Instance != null && MapHandler.Instance.inNadir) return;
        var ladder = Ladder();
        if (ladder.Count == 0) return;
        var at = who.Center;
        var rung = ladder[ladder.Count - 1];
        // The chosen rung is the first one, in height order, whose top is at or above the death. A
        // death above every rung goes on the top rung.
        foreach (var candidate in ladder) if (at.y <= candidate.Y1) { rung = candidate; break; }
        // The ground under the death, where one is found, names the rung over the height.
        string ground = GroundBiome(at);
        var named = ground.Length > 0 ? ladder.Find((Rung r) => r.Biome == ground) : null;
        // A rung named by the ground under the death wins over the height match.
        if (named != null) rung = named;
        // Height fraction within the rung, clamped to 0..1. For example, y 30 in a rung from 20 to
        // 40 gives 0.5. The divisor is at least 1, so a flat rung cannot divide by zero.
        float frac = Mathf.Clamp01((at.y - rung.Y0) / Mathf.Max(1f, rung.Y1 - rung.Y0));
        // Progress along the rung's own line; the height fraction where the line is too short.
        var span = rung.To - rung.From;
        // Lines shorter than 1 unit fall back to the height fraction. Otherwise the projection
        // onto the line is clamped to -0.4..1.4, so a death a little before the start or past the
        // camp still shows as such.
        float along = span.sqrMagnitude < 1f
            ? frac
            : Mathf.Clamp(Vector2.Dot(new Vector2(at.x, at.z) - rung.From, span) / span.sqrMagnitude, -0.4f, 1.4f);
        bool gauntlet = FinalAscentApocalypse.Active;
        var death = new Death
        {
            kind = gauntlet ? "apocalypse" : "normal",
            runId = FinalAscentRunIdKeep.Text,
            climb = "finalascent",
            scene = SceneManager.GetActiveScene().name,
            level = gauntlet ? (int)FinalAscentApoLevel.Base : 0,
            grade = Ascents.currentAscent,
            custom = RunSettings.IsCustomRun,
            biome = rung.Biome,
            frac = Round(frac),
            along = Round(along),
            t = RunManager.Instance != null ? Math.Round(RunManager.Instance.TimeSinceRunStarted, 1) : -1,
            cause = FinalAscentDailyDeaths.Cause(who),
            weather = gauntlet ? (FinalAscentWeatherTally.Culprit() ?? "") : "",
            group = FinalAscentDailyRun.Players(),
            modVersion = "3.0.4",
        };
        var batch = new Batch { deaths = { death }, steamId = AscentTitle.SteamId() ?? "", pass = FinalAscentRunPass.For(death.runId) };
        if (_bandsFor != FinalAscent.Seed)
        {
            batch.bands = FinalAscentDailyDeaths.Bands();
            if (batch.bands.Count > 0) _bandsFor = FinalAscent.Seed;
        }
        Send(batch);
    }
    /// <summary>
    /// This is separate from the daily recorder's own marker. Each scoreboard gets the bands once
    /// per seed, on its first death of that world.
    /// </summary>
    private static int _bandsFor = -1; // the bands ride the first death of each world only

    // The biome whose own stage holds the ground the climber died on (terrain first, then the stage
    // root around it); empty where nothing is found.
    internal static string GroundBiome(Vector3 at)
    {
        if (!FinalAscent.Active || !Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 40f,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) return "";
        var surface = hit.transform;
        string far = "";
        foreach (var stage in FinalAscentSegments.AllStages())
        {
            if (stage.Terrain != null && surface.IsChildOf(stage.Terrain.transform))
                return FinalAscentDailyRun.BiomeName(stage);
            // Terrain-only stages are matched by their terrain alone.
            if (far.Length == 0 && !stage.TerrainOnly && stage.Root != null && surface.IsChildOf(stage.Root.transform))
                far = FinalAscentDailyRun.BiomeName(stage);
        }
        return far;
    }

    // Where along the run this world's ground stands: the distance already climbed (the worlds below this
    // one, measured along their own lines) plus how far down its own line the death was.
    internal static float Progress(Vector3 at, string biome)
    {
        var ladder = Ladder();
        if (ladder.Count == 0) return -1f;
        int index = string.IsNullOrEmpty(biome) ? -1 : ladder.FindIndex((Rung r) => r.Biome == biome);
        if (index < 0)
        {
            // No ground named under the death: the band it sits in, the top one past them all.
            index = ladder.FindIndex((Rung r) => at.y <= r.Y1);
            // When no rung is found, the top rung is used.
            index = index < 0 ? ladder.Count - 1 : index;
        }
        float climbed = 0f;
        // Full line lengths of every rung below the chosen one. For example, lines of 30 and 40
        // give 70 already climbed.
        for (int i = 0; i < index; i++) climbed += (ladder[i].To - ladder[i].From).magnitude;
        var rung = ladder[index];
        var span = rung.To - rung.From;
        float along = span.sqrMagnitude < 1f
            ? Mathf.Clamp01((at.y - rung.Y0) / Mathf.Max(1f, rung.Y1 - rung.Y0))
            : Mathf.Clamp01(Vector2.Dot(new Vector2(at.x, at.z) - rung.From, span) / span.sqrMagnitude);
        // For example, 70 already climbed plus 0.5 along a 20-unit line gives 80.0.
        return Mathf.Round((climbed + along * span.magnitude) * 10f) / 10f;
    }

    // One rung per level, in height order, kept per scene and seed.
    private static List<Rung> Ladder()
    {
        int sceneKey = (int)SceneManager.GetActiveScene().handle;
        int seed = FinalAscent.Active ? FinalAscent.Seed : 0;
        // An empty ladder is never reused, so it is rebuilt on the next call.
        if (_ladder != null && _ladder.Count > 0 && _ladderScene == sceneKey && _ladderSeed == seed) return _ladder;
        _ladder = FinalAscent.Active ? FromStages() : FromSegments();
        _ladderScene = sceneKey; _ladderSeed = seed;
        return _ladder;
    }

    // The ascent's stages, in order.
    private static List<Rung> FromStages()
    {
        var ladder = new List<Rung>();
        Vector3? below = null; // the ground the next world starts at
        foreach (var stage in FinalAscentSegments.AllStages())
            Add(ladder, FinalAscentDailyRun.BiomeName(stage), stage.Terrain != null ? stage.Terrain : stage.Root,
                FinalAscentDailyDeaths.CampfireAt(stage.Campfire), ref below);
        return ladder;
    }

    // the default world's own bands (biome key, measured y0/y1)
    internal static List<FinalAscentDailyDeaths.Band> VanillaBands()
    {
        var bands = new List<FinalAscentDailyDeaths.Band>();
        foreach (var rung in FromSegments())
            bands.Add(new FinalAscentDailyDeaths.Band { biome = rung.Biome, y0 = Mathf.Round(rung.Y0 * 10f) / 10f, y1 = Mathf.Round(rung.Y1 * 10f) / 10f });
        return bands;
    }

    // One biome name per vanilla segment slot (null where the slot has no segment).
    internal static List<string> SegmentNames()
    {
        var names = new List<string>();
        var map = Singleton<MapHandler>.Instance;
        if (map == null || map.segments == null) return names;
        for (int i = 0; i < map.segments.Length; i++)
        {
            var segment = map.segments[i];
            var biome = segment != null ? segment.biome : (Biome.BiomeType)(-1);
            string name = null;
            switch (i)
            {
                case 0: name = "Shore"; break;
                case 1: name = biome == Biome.BiomeType.Roots ? "Roots" : "Tropics"; break;
                case 2: name = biome == Biome.BiomeType.Mesa ? "Mesa" : "Alpine"; break;
                case 3: name = biome == (Biome.BiomeType)8 ? "Gloom" : "Caldera"; break;
                // Citadel is chosen when this slot's biome is type 9 or when an earlier slot was
                // already named Gloom.
                case 4: name = biome == (Biome.BiomeType)9 || names.Contains("Gloom") ? "Citadel" : "Kiln"; break;
                case 5: name = "Peak"; break;
            }
            names.Add(segment != null ? name : null); // no segment in this slot -> no rung
        }
        return names;
    }

    // Where the stand-in camp below the Peak sits under the Peak's base.
    private const float PeakBand = 25f;

    // The default world's segments; the Peak tops out at the highest foothold when one is known.
    private static List<Rung> FromSegments()
    {
        var ladder = new List<Rung>();
        var map = Singleton<MapHandler>.Instance;
        var names = SegmentNames();
        var own = FinalAscentHeights.HighestFootholdPoint();
        float peakBase = own.HasValue ? own.Value.y : 0f;
        Vector3? below = null;
        for (int i = 0; i < names.Count; i++)
        {
            if (names[i] == null) continue;
            var fire = FinalAscentDailyDeaths.CampfireAt(map.segments[i].segmentCampfire);
            if (names[i] == "Peak" && own.HasValue)
                fire = own.Value; // the drawn climb's own top, not the stock campfire
            else if (!fire.HasValue && own.HasValue)
            {
                // A segment without a camp just below the Peak ends a little under the Peak's base.
                int next = i + 1;
                if (next < names.Count && names[next] == "Peak")
                    fire = new Vector3(own.Value.x, peakBase - PeakBand, own.Value.z);
            }
            Add(ladder, names[i], map.segments[i].segmentParent, fire, ref below);
        }
        return ladder;
    }

    // One level's rung: the world's own ground band and the way up to its camp. A rung whose level
    // contributes no ground and no camp is left out.
    private static void Add(List<Rung> ladder, string biome, GameObject terrain, Vector3? campfire, ref Vector3? below)
    {
        var bounds = BoundsOf(terrain);
        if (bounds == null && campfire == null) return;
        // Without a camp, the top of the level's ground stands in for it; the ground starts where the
        // level below ended, or at its own box.
        var fire = campfire ?? new Vector3(bounds.Value.center.x, bounds.Value.max.y, bounds.Value.center.z);
        // A level without ground starts at its own camp, unless a level below has set a start.
        var under = below ?? (bounds != null ? new Vector3(bounds.Value.center.x, Mathf.Max(bounds.Value.min.y, 0f), bounds.Value.center.z) : fire);
        // `below` never drops: the next level starts at the higher of this camp and this level's
        // start.
        below = fire.y > under.y ? fire : new Vector3(fire.x, under.y, fire.z);
        var last = ladder.Count > 0 ? ladder[ladder.Count - 1] : null;
        if (last != null && last.Biome == biome)
        {
            // A level of the same biome as the rung below extends that rung. Its top only ever
            // rises, and its line now ends at the new camp.
            last.Y1 = Mathf.Max(last.Y1, fire.y);
            last.To = new Vector2(fire.x, fire.z);
            return;
        }
        // A camp that sits no higher than the rung below still gets a band above it.
        float floor = last != null ? last.Y1 : under.y, top = fire.y;
        if (last != null && top <= floor)
        {
            float split = (top + floor) * 0.5f;
            // When the camp is no higher than the rung below, both are split at the midpoint. For
            // example, a floor of 100, a top of 90 and the last rung's Y0 of 50 give 95: the last
            // rung ends at 95 and this one spans 95..100. If the midpoint is not above the last
            // rung's Y0, this rung gets 1 unit above the floor instead.
            if (split > last.Y0) { last.Y1 = split; top = floor; floor = split; }
            else top = floor + 1f;
        }
        ladder.Add(new Rung { Biome = biome, Y0 = floor, Y1 = top, From = new Vector2(under.x, under.z), To = new Vector2(fire.x, fire.z) });
    }

    private static Bounds? BoundsOf(GameObject root)
    {
        if (root == null) return null;
        var span = FinalAscentDailyDeaths.Span(root, out var middle);
        if (float.IsNaN(span.x) || middle == null) return null;
        var bounds = middle.Value;
        // Horizontally the box covers the mesh centres; vertically it runs from the lowest to the
        // highest transformed corner.
        bounds.SetMinMax(new Vector3(bounds.min.x, span.x, bounds.min.z), new Vector3(bounds.max.x, span.y, bounds.max.z));
        return bounds;
    }

    /// <summary>
    /// This rounds to three decimal places, for example 0.12345 becomes 0.123.
    /// </summary>
    private static float Round(float value) => Mathf.Round(value * 1000f) / 1000f;

    private static void Send(Batch batch)
    {
        FinalAscentScoreboard.Post<Result>("/v1/apocalypse/deaths", batch, (result, error) =>
        {
            if (result == null) Plugin.Log.LogInfo($"{Tag} Apocalypse death map: report failed ({error}).");
        }, true);
    }
}
