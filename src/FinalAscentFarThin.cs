using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

/// <summary>
/// Thins far scenery: the renderers of the live stages are gathered into
/// cells, and a cell lying beyond the drawn distance (the fog's reach or
/// the camera's far plane, whichever is nearer, plus a margin) has its
/// renderers switched off, and back on when the camera comes near again.
/// Each renderer is owned by one stage's gathering only, and dropping a
/// gathering puts everything it hid back on.
/// </summary>
internal static class FinalAscentFarThin
{
    private const string Tag = "[FinalAscent]";

    /// <summary>Metres beyond the limit inside which an off cell comes back on.</summary>
    internal const float OnMargin = 200f;

    /// <summary>Metres beyond the limit past which an on cell goes off; the gap to <see cref="OnMargin"/> keeps a cell from flickering.</summary>
    internal const float OffMargin = 260f;

    private const float CellSize = 128f;

    private const float SunkCell = 64f;

    /// <summary>Slack under a sunken cell's low point before the tide's height is believed.</summary>
    private const float SunkSlack = 0.1f;

    /// <summary>Widest (in x or z) one sunken renderer may be to count as a small prop.</summary>
    private const float SunkWidest = 16f;

    /// <summary>Row key below every grid row, so sunken cells never share a key with ordinary ones.</summary>
    private const int SunkRow = int.MinValue >> 1;

    /// <summary>Shadow casters taller than this are left alone.</summary>
    private const float TallShadow = 50f;

    /// <summary>Materials at or above this render queue are not thinned.</summary>
    private const int FoggedQueue = 2998;

    private static readonly Dictionary<int, Unit> Units = new Dictionary<int, Unit>();
    private static readonly List<Cell> Live = new List<Cell>();
    private static readonly List<Cell> Pending = new List<Cell>();

    /// <summary>Every renderer claimed by a gathering right now.</summary>
    private static readonly HashSet<Renderer> Managed = new HashSet<Renderer>();

    private static readonly List<Component> Parts = new List<Component>();
    private static readonly List<Material> Mats = new List<Material>();
    private static readonly Dictionary<Material, bool> Fogged = new Dictionary<Material, bool>();

    /// <summary>What one cell holds: where it lies and what it may do.</summary>
    private sealed class Cell
    {
        internal Renderer[] Looks;

        /// <summary>Which of the looks are switched off by our hand right now.</summary>
        internal bool[] Mine;
        internal Vector3 Min;
        internal Vector3 Max;
        internal bool Off;
        internal bool Queued;
        internal float Near;
        internal bool Must;

        /// <summary>Set when its stage's gathering is dropped, so it leaves the live and pending lists.</summary>
        internal bool Dropped;
        internal int Hidden;

        /// <summary>Every renderer here lies under a lagoon's low table; such a cell may be judged by the tide's horizon.</summary>
        internal bool Sunk;

        /// <summary>The cell's centre, where the tide's height is read.</summary>
        internal Vector3 Probe;

        /// <summary>The lagoon table its renderers lie under.</summary>
        internal float Low;
        internal int Cursor = -1;
    }

    /// <summary>What one stage's gathering keeps across frames.</summary>
    private sealed class Unit
    {
        internal int Stage;
        internal GameObject Root;
        internal bool Ready;
        internal int Renderers;
        internal readonly List<Cell> Cells = new List<Cell>();
        internal readonly List<Renderer> Claimed = new List<Renderer>();
    }

    /// <summary>A cell under construction.</summary>
    private sealed class Builder
    {
        internal Vector3 Min;
        internal Vector3 Max;
        internal bool Sunk;
        internal float Low;
        internal readonly List<Renderer> Looks = new List<Renderer>();
    }

    /// <summary>Whether a box lies wholly under one lagoon's table and inside its area; gives that table's height.</summary>
    private static bool Sunken(Bounds box, List<Lagoon> lagoons, out float low)
    {
        low = 0f;
        foreach (Lagoon one in lagoons)
        {
            // Strict comparisons: a box touching a lagoon's edge or table is not sunken.
            if (box.max.y < one.Low && box.min.x > one.X.x && box.max.x < one.X.y && box.min.z > one.Z.x && box.max.z < one.Z.y)
            {
                low = one.Low;
                return true;
            }
        }

        return false;
    }

    /// <summary>Renderers switched off by this thinning across all cells.</summary>
    internal static int HiddenNow { get; private set; }

    /// <summary>Renderers claimed by the gatherings, for the diagnostic.</summary>
    internal static int ManagedNow => Managed.Count;

    /// <summary>Cells gathered, for the diagnostic.</summary>
    internal static int CellsNow => Live.Count;

    /// <summary>The limit the last tick computed.</summary>
    internal static float LimitNow { get; private set; } = float.PositiveInfinity;

    /// <summary>The fog's reach on its own (infinity when the screen fog is not in use).</summary>
    internal static float FogNow { get; private set; } = float.PositiveInfinity;

    /// <summary>The camera's far plane on its own.</summary>
    internal static float FarNow { get; private set; } = float.PositiveInfinity;

    /// <summary>Whether any stage is being thinned.</summary>
    internal static bool ActiveNow => Units.Count > 0;

    /// <summary>Whether a verdict is still waiting on the frame budget or a gathering is unfinished.</summary>
    internal static bool Settling
    {
        get
        {
            if (Pending.Count > 0)
            {
                return true;
            }

            foreach (Unit one in Units.Values)
            {
                if (!one.Ready)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Drops every hiding and every gathering.</summary>
    internal static void Reset()
    {
        // Bumping the generation stops every gathering in flight.
        _generation++;
        try
        {
            RestoreAll();
        }
        catch (Exception failure)
        {
            Plugin.Log.LogWarning($"{Tag} Far thinning: restore on reset failed: {failure.Message}");
        }

        Fogged.Clear();
        _fogQuad = null;
        _hasEye = false;
    }

    /// <summary>
    /// Forgets every gathering without switching anything back on; returns
    /// how many gatherings and material verdicts were dropped.
    /// </summary>
    internal static int Forget()
    {
        _generation++;
        // Counted before the collections are cleared.
        int dropped = Units.Count + Fogged.Count;
        foreach (Unit one in Units.Values)
        {
            one.Claimed.Clear();
            one.Cells.Clear();
        }

        // Renderers hidden so far keep forceRenderingOff, and the hidden count is zeroed without
        // touching them.
        Units.Clear();
        Live.Clear();
        Pending.Clear();
        Managed.Clear();
        Fogged.Clear();
        Mats.Clear();
        Parts.Clear();
        HiddenNow = 0;
        _cursor = 0;
        _carry = 0f;
        _fogQuad = null;
        _owner = null;
        _camera = null;
        _hasEye = false;
        return dropped;
    }

    private static int _generation;
    private static bool _looping;
    private static bool _failed;
    private static int _cursor;
    private static float _carry;
    private static Renderer _fogQuad;

    /// <summary>The screen fog quad's shader.</summary>
    private const string FogShaderName = "GD/ScreenFog";

    private static readonly int MaxFogId = Shader.PropertyToID("MAXFOG");
    private static readonly int UseFogId = Shader.PropertyToID("USEFOG");
    private static readonly int InSpaceId = Shader.PropertyToID("InSpace");
    private static readonly int WeatherId = Shader.PropertyToID("_WeatherBlend");
    private static readonly int WindFogId = Shader.PropertyToID("WindFogDensity");
    private static readonly int CutAmountId = Shader.PropertyToID("FogCutoutAmount");
    private static readonly int CutPositionId = Shader.PropertyToID("FogCutoutPosition");
    private static readonly int CutMaxId = Shader.PropertyToID("FogCutoutMax");
    private static readonly AccessTools.FieldRef<SpecialDayManager, float> StartFog = StartFogField();

    /// <summary>The widest fog reach factor among the live span's stages from the current one on.</summary>
    private static float _windowFactor = 1f;

    private static Camera _camera;
    private static MainCamera _owner;
    private static Vector3 _eye;
    private static Vector3 _lastEye;
    private static bool _hasEye;
    private static float _lastLimit;
    private static bool _resort;

    /// <summary>
    /// Regathers around a new current stage: gatherings outside the live
    /// span (or all of them when the span holds no giant stage) are
    /// dropped, then the span's missing stages are gathered, the current
    /// one first, then forward, then backward.
    /// </summary>
    internal static void StageChanged(FinalAscentStage current, string why)
    {
        if (_failed || current == null || Plugin.Instance == null || !FinalAscent.Active)
        {
            return;
        }

        // The copy is needed for IndexOf and indexed access.
        List<FinalAscentStage> all = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
        int at = all.IndexOf(current);
        if (at < 0)
        {
            return;
        }

        int from = FinalAscentParking.FirstLive(all, at);
        int to = FinalAscentParking.LastLive(all, at);
        from = Mathf.Max(0, from);
        to = Mathf.Min(all.Count - 1, to);
        bool giant = false;

        _windowFactor = 1f;
        List<int> keep;
        for (int i = from; i <= to; i++)
        {
            giant |= FinalAscentParking.Giant(all[i]);
            if (i >= at)
            {
                // Only stages from the current one onward widen the reach factor.
                _windowFactor = Mathf.Max(_windowFactor, FinalAscentFogReach.FactorFor(PercentOf(all[i])));
            }
        }

        // Bumping the generation ends every running collection at its next frame check.
        _generation++;
        keep = new List<int>();
        foreach (KeyValuePair<int, Unit> pair in Units)
        {
            // These are the gatherings to drop: all of them when the span holds no giant stage,
            // those outside the span, and the current stage's own. Unfinished ones are dropped
            // too, because the generation bump just above ends their collection, so they could
            // never become ready.
            if (!giant || pair.Key < from || pair.Key > to || pair.Key == at || !pair.Value.Ready)
            {
                keep.Add(pair.Key);
            }
        }

        // Dropping goes through a separate key list because removing from Units while enumerating
        // it would throw.
        foreach (int key in keep)
        {
            Drop(Units[key]);
            Units.Remove(key);
        }

        FindFogQuad();
        if (!giant || FinalAscentLight.Baking)
        {
            return;
        }

        // Gathering order: the current stage, then forward to the span's end, then backward to its
        // start.
        List<int> order = new List<int>();
        for (int i = at; i <= to; i++)
        {
            order.Add(i);
        }

        for (int i = at - 1; i >= from; i--)
        {
            order.Add(i);
        }

        List<Unit> fresh = new List<Unit>();
        foreach (int i in order)
        {
            if (Units.ContainsKey(i))
            {
                continue;
            }

            FinalAscentStage stage = all[i];
            // A terrain-only stage is gathered from its terrain object alone.
            Unit unit = new Unit { Stage = i, Root = stage.TerrainOnly ? stage.Terrain : stage.Root };
            Units[i] = unit;
            fresh.Add(unit);
        }

        if (fresh.Count > 0)
        {
            Plugin.Instance.StartCoroutine(CollectAll(fresh, all, at, why, _generation));
        }

        // Only one loop runs at a time.
        if (!_looping)
        {
            _looping = true;
            Plugin.Instance.StartCoroutine(Loop());
        }
    }

    /// <summary>A stage's chain percentage; 100 when it has no chain instance.</summary>
    private static int PercentOf(FinalAscentStage stage)
    {
        IReadOnlyList<ChainInstance> roots = FinalAscentChain.Instances;
        return stage == null || stage.Ordinal < 0 || stage.Ordinal >= roots.Count || roots[stage.Ordinal] == null ? 100 : roots[stage.Ordinal].Percent;
    }

    private static IEnumerator CollectAll(List<Unit> units, List<FinalAscentStage> all, int k, string why, int generation)
    {
        // Gathering starts on the next frame, not inside the stage change.
        yield return null;
        foreach (Unit unit in units)
        {
            if (generation != _generation)
            {
                break;
            }

            IEnumerator walk = Collect(unit, all[unit.Stage], k, why, generation);
            while (true)
            {
                bool next;
                // MoveNext is called by hand because a yield cannot sit inside a try with a catch.
                // Any failure in a gathering turns the whole thinning off.
                try
                {
                    next = walk.MoveNext();
                }
                catch (Exception failure)
                {
                    Fail(failure);
                    yield break;
                }

                if (!next)
                {
                    break;
                }

                yield return null;
            }
        }
    }

    private sealed class Stats
    {
        internal int Nodes;
        internal int Blocked;
        internal int Scripted;
        internal int Shadowless;
        internal int Tall;
        internal int Clear;
        internal int Off;
        internal int Shared;
        internal int Sunk;
        internal List<Renderer> Claimed;
        internal readonly List<Lagoon> Lagoons = new List<Lagoon>();
    }

    private struct Lagoon
    {
        internal float Low;
        internal Vector2 X;
        internal Vector2 Z;
    }

    /// <summary>Time a gathering may spend in one frame, in milliseconds.</summary>
    private const double CollectMs = 2.5;

    /// <summary>Walks a stage's hierarchy a few milliseconds per frame and sorts its renderers into cells.</summary>
    private static IEnumerator Collect(Unit unit, FinalAscentStage stage, int k, string why, int generation)
    {
        GameObject root = unit.Root;
        Stats stats = new Stats { Claimed = unit.Claimed };
        foreach (int place in FinalAscentShoreFlat.Places)
        {
            if (!FinalAscentShoreFlat.Floor(place, out float floor, out Vector2 xs, out Vector2 zs))
            {
                continue;
            }

            stats.Lagoons.Add(new Lagoon { Low = floor + 6.25f, X = xs, Z = zs });
        }

        Dictionary<Vector3Int, Builder> grid = new Dictionary<Vector3Int, Builder>();
        Stack<Transform> todo = new Stack<Transform>();
        if (root != null && root.activeInHierarchy)
        {
            todo.Push(root.transform);
        }

        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        double work = 0;
        int frames = 1;
        while (todo.Count > 0)
        {
            // The clock is checked before each node, so one node's work may run past the budget.
            if (clock.Elapsed.TotalMilliseconds > CollectMs)
            {
                work += clock.Elapsed.TotalMilliseconds;
                yield return null;
                frames++;
                clock.Restart();
                // After resuming, a newer generation or a destroyed root abandons the walk, and
                // the unit never becomes ready.
                if (generation != _generation || root == null)
                {
                    yield break;
                }
            }

            Transform node = todo.Pop();
            // An inactive node is skipped with its whole subtree.
            if (node == null || !node.gameObject.activeSelf)
            {
                continue;
            }

            stats.Nodes++;
            // Parts is a shared buffer. It is filled and used only between yields, so no other
            // gathering sees it half-full.
            Parts.Clear();
            node.GetComponents(Parts);
            bool blocked = false;
            bool scripted = false;
            foreach (Component one in Parts)
            {
                // A missing script reads as a null component and counts as scripted.
                if (one == null)
                {
                    scripted = true;
                    continue;
                }

                if (one is Rigidbody || one is Animator || one is Animation)
                {
                    blocked = true;
                    continue;
                }

                if (one is MonoBehaviour single)
                {
                    if (Blocks(single))
                    {
                        blocked = true;
                    }
                    else if (!Harmless(single))
                    {
                        scripted = true;
                    }
                }
            }

            // A blocked node is skipped with everything beneath it.
            if (blocked)
            {
                stats.Blocked++;
                continue;
            }

            // A scripted node's own renderers are left out; its children
            // are still walked.
            if (scripted)
            {
                stats.Scripted++;
            }
            else
            {
                foreach (Component one in Parts)
                {
                    if (one is Renderer look)
                    {
                        Consider(look, grid, stats);
                    }
                }
            }

            // Children are pushed in reverse so they pop in hierarchy order.
            for (int i = node.childCount - 1; i >= 0; i--)
            {
                todo.Push(node.GetChild(i));
            }
        }

        Parts.Clear();

        work += clock.Elapsed.TotalMilliseconds;
        foreach (Builder built in grid.Values)
        {
            Cell cell = new Cell { Looks = built.Looks.ToArray(), Min = built.Min, Max = built.Max, Sunk = built.Sunk, Probe = 0.5f * (built.Min + built.Max), Low = built.Low };
            cell.Mine = new bool[cell.Looks.Length];
            unit.Cells.Add(cell);
            unit.Renderers += cell.Looks.Length;
            Live.Add(cell);
        }

        unit.Ready = true;
        Plugin.Log.LogInfo(
            $"{Tag} Far thinning ({why}, group at stage {k + 1}): stage {unit.Stage + 1} {stage.Kind} at {PercentOf(stage)} % - " +
            $"{unit.Renderers} renderers in {unit.Cells.Count} cells of {CellSize:F0} m managed from '{(root != null ? root.name : "-")}' " +
            $"({stats.Nodes} objects; left out: {stats.Blocked} subtrees with views, items, bodies, animators or our parts, " +
            $"{stats.Scripted} scripted objects' own renderers, {stats.Clear} transparent, {stats.Shadowless} shadow-only, " +
            $"{stats.Tall} tall shadow casters, {stats.Off} already off, {stats.Shared} managed by another stage; {stats.Sunk} sunk under a " +
            $"low tide); {work:F0} ms over {frames} frames; {(_fogQuad != null ? "screen fog found" : "no screen fog quad - far clip only")}.");
    }

    /// <summary>
    /// Sorts one renderer into the grid: mesh and skinned renderers that
    /// are on, not shadow-only, not tall shadow casters, opaque and not
    /// yet claimed by another stage. Small spawner props under a lagoon's
    /// table go into the sunken cells.
    /// </summary>
    private static void Consider(Renderer look, Dictionary<Vector3Int, Builder> grid, Stats stats)
    {
        if (!(look is MeshRenderer || look is SkinnedMeshRenderer))
        {
            return;
        }

        // A renderer already off is not claimed, so it is never switched on later.
        if (!look.enabled || look.forceRenderingOff)
        {
            stats.Off++;
            return;
        }

        // A shadow-only renderer is left alone.
        ShadowCastingMode mode = look.shadowCastingMode;
        if (mode == ShadowCastingMode.ShadowsOnly)
        {
            stats.Shadowless++;
            return;
        }

        // A tall shadow caster is left alone.
        Bounds box = look.bounds;
        if (mode != ShadowCastingMode.Off && box.size.y > TallShadow)
        {
            stats.Tall++;
            return;
        }

        // Every material must be opaque and outside the fogged queues.
        if (!Opaque(look))
        {
            stats.Clear++;
            return;
        }

        // The first stage to gather a renderer owns it.
        if (!Managed.Add(look))
        {
            stats.Shared++;
            return;
        }

        stats.Claimed.Add(look);

        Vector3 mid = box.center;
        bool sunk;
        float surface;
        // A prop counts as sunk only if its box lies under a lagoon table, is narrower than
        // SunkWidest and has a PropSpawner above it. The parent search runs only when the first
        // two pass.
        sunk = Sunken(box, stats.Lagoons, out surface) && Mathf.Max(box.size.x, box.size.z) < SunkWidest && look.GetComponentInParent<PropSpawner>(true) != null;
        // Sunken props share 64 m columns with a fixed row key, while ordinary renderers use 128 m
        // cubes. A centre at (300, -20, 130) keys to (2, -1, 1) ordinary or to (4, SunkRow, 2)
        // sunk.
        Vector3Int key = sunk
            ? new Vector3Int(Mathf.FloorToInt(mid.x / SunkCell), SunkRow, Mathf.FloorToInt(mid.z / SunkCell))
            : new Vector3Int(Mathf.FloorToInt(mid.x / CellSize), Mathf.FloorToInt(mid.y / CellSize), Mathf.FloorToInt(mid.z / CellSize));
        if (!grid.TryGetValue(key, out Builder builder))
        {
            builder = new Builder { Min = box.min, Max = box.max, Sunk = sunk, Low = surface };
            grid[key] = builder;
        }

        if (sunk)
        {
            stats.Sunk++;
        }

        builder.Looks.Add(look);
        builder.Min = Vector3.Min(builder.Min, box.min);
        builder.Max = Vector3.Max(builder.Max, box.max);
    }

    /// <summary>
    /// Whether every material of a renderer sits below the fogged queues
    /// and is no water, lava or decal.
    /// </summary>
    private static bool Opaque(Renderer look)
    {
        Mats.Clear();
        look.GetSharedMaterials(Mats);
        // A renderer with no materials is not thinned.
        if (Mats.Count == 0)
        {
            return false;
        }

        foreach (Material material in Mats)
        {
            if (material == null)
            {
                Mats.Clear();
                return false;
            }

            // Verdicts are cached per material until Reset or Forget.
            if (!Fogged.TryGetValue(material, out bool thin))
            {
                // A missing shader reads as an empty name, so only the queue and material name
                // decide.
                string shader = material.shader != null ? material.shader.name : "";
                string mat = material.name;
                thin = material.renderQueue < FoggedQueue && shader.IndexOf("Water", StringComparison.OrdinalIgnoreCase) < 0 &&
                       shader.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) < 0 && shader.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) < 0 &&
                       mat.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) < 0;
                Fogged[material] = thin;
            }

            if (!thin)
            {
                Mats.Clear();
                return false;
            }
        }

        Mats.Clear();
        return true;
    }

    /// <summary>
    /// Parts whose subtree is never thinned: network objects and
    /// callbacks, spawners, campfires, characters, items and this
    /// plugin's own parts.
    /// </summary>
    private static bool Blocks(MonoBehaviour one)
    {
        return one is PhotonView || one is MonoBehaviourPun || one is IPunObservable || one is IOnEventCallback || one is IInRoomCallbacks || one is IMatchmakingCallbacks || one is IConnectionCallbacks || one is IPunOwnershipCallbacks || one is IPunInstantiateMagicCallback ||
               one is ISpawner || one is Campfire || one is Character || one is Item || one.GetType().Assembly == typeof(FinalAscentFarThin).Assembly;
    }

    /// <summary>Scripts known not to touch their own renderers.</summary>
    private static bool Harmless(MonoBehaviour one)
    {
        return one is LevelGenStep || one is EnablingSubstep || one is RockMaterialSwapper;
    }

    /// <summary>Finds the screen's fog quad by its shader, until found.</summary>
    private static void FindFogQuad()
    {
        if (_fogQuad != null)
        {
            return;
        }

        foreach (CameraQuad one in UnityEngine.Object.FindObjectsByType<CameraQuad>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Renderer look = one != null ? one.GetComponent<Renderer>() : null;
            Material material = look != null ? look.sharedMaterial : null;
            if (material != null && material.shader != null && material.shader.name == FogShaderName)
            {
                _fogQuad = look;
                return;
            }
        }
    }

    /// <summary>Most renderer switches per frame.</summary>
    private const int FlipsPerFrame = 1500;

    /// <summary>How many times a second every cell is judged.</summary>
    private const float ChecksPerSecond = 4f;

    /// <summary>A camera move this far in one tick judges every cell at once.</summary>
    private const float JumpMetres = 60f;

    /// <summary>A limit growing this much in one tick judges every cell at once.</summary>
    private const float LimitJump = 25f;

    /// <summary>The day fog distance used when none can be read.</summary>
    private const float OpenSkyFallback = 850f;

    private static IEnumerator Loop()
    {
        // The loop runs while any gathering or queued cell remains, and clears _looping on exit so
        // a later stage change can start it again.
        while (!_failed && (Units.Count > 0 || Pending.Count > 0))
        {
            yield return null;
            // The frame timing is closed even when the tick fails.
            long tick = FinalAscentLagoonFrames.Begin();
            try
            {
                Tick();
            }
            catch (Exception failure)
            {
                Fail(failure);
            }

            FinalAscentLagoonFrames.End(FinalAscentLagoonFrames.Part.FarThin, tick);
        }

        _looping = false;
    }

    /// <summary>
    /// One tick: refind the camera, measure the limit, judge a share of
    /// the cells (all of them after a jump of the camera or the limit)
    /// and spend the frame's flip budget. Everything is put back on while
    /// the chain is not built or is being baked.
    /// </summary>
    private static void Tick()
    {
        // Dropping everything also empties Units, so the loop ends on its next check.
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || !FinalAscentBuilder.Ready || FinalAscentBuilder.Building || FinalAscentLight.Baking)
        {
            RestoreAll();
            return;
        }

        if (!Eyed())
        {
            return;
        }

        float limit = Limit();
        float on = limit + OnMargin;
        float off = limit + OffMargin;
        // Only a growing limit counts as a jump, since a shrinking one only hides more and can
        // wait for the round. The first tick after a reset cannot jump by camera move because no
        // previous eye is known.
        bool jump = limit > _lastLimit + LimitJump || (_hasEye && (_eye - _lastEye).sqrMagnitude > JumpMetres * JumpMetres);
        _lastLimit = limit;
        _lastEye = _eye;
        _hasEye = true;

        // When the sea floor's sight widened this frame, the sunken cells
        // are judged at once.
        FinalAscentSeaFloorLook.SightTick(_camera);
        // A jump already judges every cell, so the separate sunken pass runs only without one.
        bool sight = !jump && FinalAscentSeaFloorLook.SightWidened == Time.frameCount;

        // The fog cutout, read once: a cell inside its reach is kept on.
        bool cut = Shader.GetGlobalFloat(CutAmountId) > 0.001f;
        Vector3 cutAt = cut ? (Vector3)Shader.GetGlobalVector(CutPositionId) : Vector3.zero;
        // The cutout's reach gets the same on margin as the limit.
        float cutReach = cut ? Shader.GetGlobalFloat(CutMaxId) + OnMargin : 0f;

        if (Live.Count > 0)
        {
            int turn;
            if (jump)
            {
                turn = Live.Count;
                _carry = 0f;
            }
            else
            {
                if (sight)
                {
                    foreach (Cell cell in Live)
                    {
                        if (cell.Sunk)
                        {
                            Judge(cell, limit, on, off, cut, cutAt, cutReach);
                        }
                    }
                }

                // Fractional cells carry over between ticks. With 400 cells at 4 checks a second
                // and a 0.016 s frame, 25.6 cells are due: 25 are judged now and 0.6 carries. The
                // cap means a long frame judges each cell at most once.
                _carry = Mathf.Min(_carry + Live.Count * ChecksPerSecond * Time.unscaledDeltaTime, Live.Count);
                turn = (int)_carry;
                _carry -= turn;
            }

            for (int pass = 0; pass < turn; pass++)
            {
                // The cursor is advanced before use and wraps, so successive ticks walk the list
                // round.
                _cursor = (_cursor + 1) % Live.Count;
                Judge(Live[_cursor], limit, on, off, cut, cutAt, cutReach);
            }
        }

        Work(jump);
    }

    /// <summary>Refinds the main camera; false when there is none.</summary>
    private static bool Eyed()
    {
        MainCamera main = MainCamera.instance;
        if (main != _owner)
        {
            _owner = main;
            // The camera is looked up again only when the main camera instance changes.
            _camera = main != null ? main.GetComponent<Camera>() : null;
        }

        if (_camera == null)
        {
            return false;
        }

        _eye = _camera.transform.position;
        return true;
    }

    /// <summary>
    /// The drawn distance: the fog's reach (day and night fog scaled by
    /// the reach factor, the shader's max fog and the weather's fog), but
    /// only while the screen fog quad is on and in use, and the camera's
    /// far plane, whichever is nearer.
    /// </summary>
    private static float Limit()
    {
        SpecialDayManager doppel = SpecialDayManager.instance;
        float day = doppel != null && StartFog != null ? StartFog(doppel) : OpenSkyFallback;
        // Also catches NaN.
        if (!(day > 1f))
        {
            day = OpenSkyFallback;
        }

        AmbienceManager ambience = AmbienceManager.instance;
        float night = ambience != null ? ambience.maxFog : 0f;
        float reach = Mathf.Max(_windowFactor, FinalAscentFogReach.FactorNow);
        // The shader's max fog can raise the reach but never lower it.
        float fog = Mathf.Max(Mathf.Max(day, night) * reach, Shader.GetGlobalFloat(MaxFogId));
        if (Shader.GetGlobalFloat(WeatherId) > 0.001f)
        {
            fog = Mathf.Max(fog, Shader.GetGlobalFloat(WindFogId));
        }

        // Fog counts only while the quad is on, fog is in use and the camera is not in space.
        // Otherwise the limit is the far plane alone.
        FogNow = _fogQuad != null && _fogQuad.enabled && _fogQuad.gameObject.activeInHierarchy && Shader.GetGlobalFloat(UseFogId) > 0.999f && Shader.GetGlobalFloat(InSpaceId) < 0.05f ? fog : float.PositiveInfinity;
        FarNow = _camera != null ? _camera.farClipPlane : float.PositiveInfinity;
        LimitNow = Mathf.Min(FogNow, FarNow);
        return LimitNow;
    }

    /// <summary>
    /// One cell's judgement; a sunken cell under a standing tide is judged
    /// by the tide's horizon where that is nearer. A cell inside the fog
    /// cutout is never switched off.
    /// </summary>
    private static void Judge(Cell cell, float sight, float on, float off, bool cut, Vector3 cutAt, float cutReach)
    {
        float nearest = FinalAscentStandingThin.BoxSqr(cell.Min, cell.Max, _eye);
        // A sunken cell whose tide stands at or above its lagoon table, less the slack, may use
        // the tide's horizon instead.
        if (cell.Sunk && FinalAscentFlood.TideBoxAt(cell.Probe, out float tideHigh) && tideHigh >= cell.Low - SunkSlack)
        {
            float horizon = FinalAscentSeaFloorLook.SunkView(_camera, tideHigh, cell.Max.y, cell.Probe);
            // The horizon replaces the limits only when nearer. The off side then sits 32 m beyond
            // it, and the must-show test uses it too.
            if (on > horizon)
            {
                on = horizon;
                off = horizon + 32f;
                sight = horizon;
            }
        }

        cell.Near = nearest;
        // Must compares with the sight itself, not the margins. It marks cells that have to come
        // back at once after a jump.
        cell.Must = nearest < sight * sight;

        bool wanted = NextOff(cell.Off, nearest, on, off);
        if (wanted && cut && FinalAscentStandingThin.BoxSqr(cell.Min, cell.Max, cutAt) <= cutReach * cutReach)
        {
            wanted = false;
        }

        if (wanted == cell.Off)
        {
            return;
        }

        cell.Off = wanted;
        // A verdict that flips while the cell is partly switched restarts the pass from the first
        // look. The Mine flags make revisiting a finished look cost nothing.
        cell.Cursor = 0;
        _resort = true;
        // Queued keeps a cell in Pending only once, however often its verdict flips before it is
        // worked.
        if (!cell.Queued)
        {
            cell.Queued = true;
            Pending.Add(cell);
        }
    }

    internal static bool NextOff(bool isOff, float nearestSqr, float on, float off)
    {
        // Hysteresis on squared distances: an on cell goes off only past off², and an off cell
        // comes back only inside on². Between the two it keeps its state. With a limit of 1700, on
        // is 1900 and off is 1960, so a cell 1930 m away stays as it is. An infinite on keeps
        // every cell on.
        return float.IsInfinity(on) ? false : (isOff ? !(nearestSqr < on * on) : nearestSqr > off * off);
    }

    /// <summary>Queue order: cells coming back on first, nearest first; then cells going off, farthest first.</summary>
    private static readonly Predicate<Cell> IsSettled = cell => !cell.Queued;
    /// <summary>
    /// Cells coming back on (Off false) sort before cells going off. Among the former the nearest
    /// go first, among the latter the farthest.
    /// </summary>
    private static readonly Comparison<Cell> ByUrgency = (a, b) => a.Off != b.Off ? (a.Off ? 1 : -1) : (a.Off ? b.Near.CompareTo(a.Near) : a.Near.CompareTo(b.Near));

    /// <summary>
    /// Spends the frame's flip budget on the queue; after a jump, cells
    /// coming back on inside the sight are finished whatever the budget.
    /// </summary>
    private static void Work(bool jump)
    {
        if (Pending.Count == 0)
        {
            return;
        }

        if (_resort)
        {
            _resort = false;
            // The queue is sorted only when some verdict changed since the last sort.
            Pending.Sort(ByUrgency);
        }

        int budget = FlipsPerFrame;
        bool cleared = false;
        for (int i = 0; i < Pending.Count; i++)
        {
            Cell cell = Pending[i];
            // After a jump, a cell coming back on with a box inside the plain sight is owed. It is
            // switched in full this frame whatever the budget, so nothing visible stays missing.
            bool owed = jump && !cell.Off && cell.Must;
            if (budget <= 0 && !owed)
            {
                // On a jump the scan goes on past the spent budget to reach owed cells further
                // down the queue. Otherwise it stops at the first cell it cannot afford.
                if (jump)
                {
                    continue;
                }

                break;
            }

            int cap = owed ? int.MaxValue : budget;
            int before = cap;
            if (Step(cell, ref cap))
            {
                cell.Queued = false;
                cell.Cursor = -1;
                cleared = true;
            }

            // Flips spent are before minus cap. An owed cell can spend more than the budget holds,
            // so the result is clamped at zero.
            budget = Mathf.Max(0, budget - (before - cap));
        }

        if (cleared)
        {
            // Settled cells are removed after the loop, so indices stay valid while it runs.
            Pending.RemoveAll(IsSettled);
        }
    }

    /// <summary>
    /// Switches a cell's looks to its verdict from <see cref="Cell.Cursor"/>
    /// on, one budget unit per flip; true when the cell is done. Only looks
    /// whose <see cref="Cell.Mine"/> flag is set are switched back on.
    /// </summary>
    private static bool Step(Cell cell, ref int budget)
    {
        // A cursor of -1 means a fresh pass from the first look.
        for (int i = Mathf.Max(0, cell.Cursor); i < cell.Looks.Length; i++)
        {
            if (budget <= 0)
            {
                cell.Cursor = i;
                return false;
            }

            Renderer look = cell.Looks[i];
            // Unity's null check is true for a destroyed renderer. Its flag and counts are
            // released without a flip.
            if (look == null)
            {
                // Destroyed: nothing left to switch.
                if (cell.Mine[i])
                {
                    cell.Mine[i] = false;
                    cell.Hidden--;
                    HiddenNow--;
                }
            }
            else if (cell.Off)
            {
                // A look already forced off by someone else is neither claimed nor counted.
                // Restoring therefore never switches on something this thinning did not hide.
                if (!cell.Mine[i] && !look.forceRenderingOff)
                {
                    look.forceRenderingOff = true;
                    cell.Mine[i] = true;
                    cell.Hidden++;
                    HiddenNow++;
                    budget = budget - 1;
                    FinalAscentLagoonFrames.Note(FinalAscentLagoonFrames.What.Far, 1);
                }
            }
            else if (cell.Mine[i])
            {
                // Mine is cleared even when someone else has switched the look back on already, so
                // Hidden stays in step with the flags.
                if (look.forceRenderingOff)
                {
                    look.forceRenderingOff = false;
                }

                cell.Mine[i] = false;
                cell.Hidden--;
                HiddenNow--;
                budget = budget - 1;
                FinalAscentLagoonFrames.Note(FinalAscentLagoonFrames.What.Far, 1);
            }
        }

        return true;
    }

    /// <summary>Puts back on the looks this thinning hid in a cell.</summary>
    private static void Restore(Cell cell)
    {
        for (int i = 0; i < cell.Looks.Length; i++)
        {
            if (cell.Mine[i])
            {
                Renderer look = cell.Looks[i];
                if (look != null && look.forceRenderingOff)
                {
                    look.forceRenderingOff = false;
                }

                cell.Mine[i] = false;
            }
        }

        // The loop clears flags without counting. The cell's whole Hidden count comes off the
        // total here, once.
        HiddenNow -= cell.Hidden;
        cell.Hidden = 0;
        cell.Off = false;
        cell.Cursor = -1;
    }

    /// <summary>Puts back on everything one stage's gathering hid and releases its renderers.</summary>
    private static void Drop(Unit unit)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        int released = 0;
        foreach (Cell cell in unit.Cells)
        {
            // Read before Restore, which zeroes Hidden.
            released += cell.Hidden;
            Restore(cell);
            cell.Queued = false;
            cell.Dropped = true;
        }

        // Dropped cells leave both lists. The cursor is reset because Live's indices have shifted.
        Live.RemoveAll(IsDropped);
        Pending.RemoveAll(IsDropped);
        foreach (Renderer look in unit.Claimed)
        {
            Managed.Remove(look);
        }

        unit.Claimed.Clear();

        unit.Cells.Clear();
        _cursor = 0;
        if (released > 0)
        {
            Plugin.Log.LogInfo($"{Tag} Far thinning: stage {unit.Stage + 1} released, {released} renderers back on ({clock.Elapsed.TotalMilliseconds:F0} ms).");
        }
    }

    private static readonly Predicate<Cell> IsDropped = cell => cell.Dropped;

    /// <summary>Drops every gathering, putting everything back on.</summary>
    private static void RestoreAll()
    {
        foreach (Unit unit in new List<Unit>(Units.Values))
        {
            Drop(unit);
        }

        Units.Clear();
        Live.Clear();
        Pending.Clear();
        Managed.Clear();
        HiddenNow = 0;
        _cursor = 0;
        _carry = 0f;
    }

    /// <summary>A failure stays quiet after its one warning: the baked layout keeps playing, just without the thinning.</summary>
    private static void Fail(Exception ex)
    {
        if (_failed)
        {
            return;
        }

        _failed = true;
        _generation++;
        Plugin.Log.LogWarning($"{Tag} Far thinning failed and stays off for this session: {ex}");
        try
        {
            RestoreAll();
        }
        catch (Exception restore)
        {
            Plugin.Log.LogWarning($"{Tag} Far thinning: restoring the renderers failed: {restore.Message}");
        }
    }

    /// <summary>
    /// SpecialDayManager.startFog, resolved once; a missing field gives
    /// null and the fallback distance is used instead.
    /// </summary>
    private static AccessTools.FieldRef<SpecialDayManager, float> StartFogField()
    {
        try
        {
            // The field is checked before the accessor is built, so a missing field gives null
            // rather than an exception.
            return AccessTools.Field(typeof(SpecialDayManager), "startFog") != null ? AccessTools.FieldRefAccess<SpecialDayManager, float>("startFog") : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Logic checks: the switch's hysteresis band works on squared
    /// metres, both sides (a cell standing inside the margins keeps its
    /// state), and an infinite limit keeps every cell on.
    /// </summary>
    internal static List<string> SelfTest()
    {
        List<string> lines = new List<string>();
        void Check(string what, bool ok)
        {
            lines.Add((ok ? "ok" : "FAIL") + " far thin: " + what);
        }

        // Limit 1700 gives on 1900 and off 1960. The squares are compared, so these distances are
        // squared too.
        Check("on cell stays on between the margins", !NextOff(false, 1930f * 1930f, 1900f, 1960f));
        Check("on cell goes off beyond the off margin", NextOff(false, 1961f * 1961f, 1900f, 1960f));
        Check("off cell stays off between the margins", NextOff(true, 1930f * 1930f, 1900f, 1960f));
        Check("off cell comes back within the on margin", !NextOff(true, 1899f * 1899f, 1900f, 1960f));
        Check("no sight limit keeps everything on", !NextOff(true, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity));
        return lines;
    }
}
