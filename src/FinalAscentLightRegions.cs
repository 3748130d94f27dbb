/*
 * Splits a light volume into one coarse region per level block, plus 5 m regions for some block
 * kinds, bakes or loads them, and keeps only a set near the viewer on the GPU. Plan measures block
 * cores from renderers and lays out the lattices. Bake runs GPU passes through the game's volume
 * and falls back to a CPU bake, packing results on background tasks; TryLoad reads them from the
 * map cache instead. GoLive installs a first set, then each Tick picks a block, fills a new set on
 * a worker task and uploads it as a 3D texture. All state is static, so Plan must come before Bake
 * or TryLoad.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentLightRegions
    {
        const string Tag = "[FinalAscent]";
        /// <summary>
        /// World-unit padding added on every side of a block's core before its coarse lattice is
        /// laid out; Lattice subtracts it from min and adds it to max.
        /// </summary>
        internal const float Margin = 30f;
        /// <summary>
        /// Same padding for the 5 m lattices, wider than the coarse one.
        /// </summary>
        internal const float FineMargin = 40f;
        /// <summary>
        /// Cell size of every fine region; logs and labels call these the "5 m box".
        /// </summary>
        internal const float FineSpacing = 5f;
        /// <summary>
        /// In Pick, a held block stays chosen while the viewer is within its core grown by this. A
        /// new block is entered only when the viewer is inside its core shrunk by this, so small
        /// moves across a border do not flip blocks.
        /// </summary>
        const float Hysteresis = 20f;
        /// <summary>
        /// Hold distance used instead of Hysteresis for blocks that have a fine region; UseFine
        /// also keeps or grants a fine set only within the core grown by this.
        /// </summary>
        const float FineHysteresis = 15f;
        /// <summary>
        /// A block with a ready fine region wins Pick as soon as the viewer is within its core
        /// grown by this.
        /// </summary>
        const float FineEntry = 5f;
        /// <summary>
        /// While the viewer is within the current stage block's core grown by this, Pick keeps that
        /// block regardless of hysteresis, and also against a fine block that is its direct
        /// neighbour.
        /// </summary>
        const float StageHold = 60f;
        /// <summary>
        /// Seconds of unscaled time between block re-evaluations in Tick.
        /// </summary>
        const float CheckEvery = 0.25f;
        /// <summary>
        /// Seconds Tick waits before trying again after a set failed to fill, upload or land.
        /// </summary>
        const float FailPause = 5f;
        const float Slack = 500f;
        /// <summary>
        /// Loose renderers join the nearest block core only if their centre lies within this
        /// distance of it; Measure compares it squared.
        /// </summary>
        const float LooseReach = 200f;
        /// <summary>
        /// Renderers with no owning block are considered for joining only when their largest side
        /// is at most this; larger ones are left out.
        /// </summary>
        const float LooseMost = 600f;
        /// <summary>
        /// Upper clamp of Four, so no lattice axis exceeds this many cells; Fits also rejects sets
        /// with a larger axis.
        /// </summary>
        internal const int MostAxis = 2048;
        /// <summary>
        /// Byte cap (512 MiB at 8 bytes per cell) for a coarse active set; PartsFor drops
        /// neighbours until their union fits.
        /// </summary>
        const long MostSetBytes = 536870912L;
        /// <summary>
        /// GoLive limits the fine set budget to the reported GPU memory divided by this.
        /// </summary>
        const int FineSetVramShare = 16;
        /// <summary>
        /// The fine budget may be at most this many times the largest coarse set.
        /// </summary>
        const long FineOverCoarse = 3L;
        /// <summary>
        /// Absolute cap on the fine budget before the coarse-set floor applies.
        /// </summary>
        const long FineMostBytes = 268435456L;
        /// <summary>
        /// Seconds between logged set swaps; swaps in between are only counted in _quiet.
        /// </summary>
        const float LogEvery = 5f;
        /// <summary>
        /// Seconds a retired set stays in video memory for SwapBack.
        /// </summary>
        const float KeepPrevious = 30f;
        /// <summary>
        /// A retired set is kept only if old plus new set bytes, times this, fit in the reported
        /// GPU memory.
        /// </summary>
        const int KeepVramShare = 4;
        /// <summary>
        /// In scaled chain builds a middle block whose Percent is at least this gets a coarse
        /// spacing of at least StretchedSpacing.
        /// </summary>
        const int StretchedPercent = 200;
        const float StretchedSpacing = 10f;
        /// <summary>
        /// Most lamps a single GPU pass handles; boxes reached by more are split per region, into
        /// light groups or into Z chunks.
        /// </summary>
        internal const int MostLampsPerPass = 160;
        /// <summary>
        /// Share of a box's Z length added at both Z ends when counting the lamps that reach it.
        /// </summary>
        const float LampPadShare = 0.15f;
        /// <summary>
        /// Ceiling on Z chunks for a region with too many lamps that is not split into light
        /// groups.
        /// </summary>
        const int MostLampChunks = 16;
        /// <summary>
        /// Batches merges regions only while the merged box has at most this many times the cells
        /// of its parts.
        /// </summary>
        const float BatchWaste = 1.5f;
        /// <summary>
        /// Merged batches may not exceed this many bytes of baked output.
        /// </summary>
        const long MostBatchBytes = 268435456L;
        /// <summary>
        /// Sky passes leave out renderers lying more than this below the pass box (or below the
        /// lowest light reach); see Fence.
        /// </summary>
        const float SkyReach = 400f;
        /// <summary>
        /// Most packed segments Resample decompresses at once for one run of z planes.
        /// </summary>
        const int ResampleWindow = 4;

        /// <summary>
        /// Volume the regions were baked for and are installed into; Clear nulls it, and a
        /// Unity-null value makes Tick release everything.
        /// </summary>
        static LightVolume _volume;
        /// <summary>
        /// True once GoLive installed a set; Tick, TrySample and ShownLabel do nothing before that.
        /// </summary>
        static bool _live;
        /// <summary>
        /// Spacing passed to Plan, restored when a cache load fails.
        /// </summary>
        static float _base;
        /// <summary>
        /// Coarse spacing after Shape fitted the cell count to the budget.
        /// </summary>
        static float _spacing;
        /// <summary>
        /// Sky colour as half-float cells, copied over each set before its parts are written.
        /// </summary>
        static byte[] _skyFill;
        /// <summary>
        /// Set currently installed in the volume.
        /// </summary>
        static ActiveSet _shown;
        /// <summary>
        /// Set being filled by _job on a worker; Tick lands it once the task completes.
        /// </summary>
        static ActiveSet _pending;
        /// <summary>
        /// Last retired set still in video memory until _previousUntil, for SwapBack.
        /// </summary>
        static ActiveSet _previous;
        static float _previousUntil;
        /// <summary>
        /// Fill task of _pending; Clear waits on it before freeing sets.
        /// </summary>
        static Task _job;
        static float _jobStarted;
        static float _nextCheck;
        static int _quiet;
        /// <summary>
        /// Upload time of the last set and the highest since the last log line.
        /// </summary>
        static double _uploadMs;
        static double _uploadMax;
        /// <summary>
        /// Set whose pixels are copied but whose Apply waits for the next Tick (FinishLanding),
        /// spreading the upload over two frames.
        /// </summary>
        static ActiveSet _landing;
        static float _landingSeconds;
        /// <summary>
        /// Copy time of a split upload, added to the Apply time in FinishLanding.
        /// </summary>
        static double _copyMs;
        /// <summary>
        /// Texture the game's bake last produced; destroyed unless the volume still shows it.
        /// </summary>
        static Texture3D _spent;
        /// <summary>
        /// Host component that runs the bake coroutines.
        /// </summary>
        static FinalAscentLightRegionDriver _driver;
        /// <summary>
        /// Largest set bytes landed so far, for the logs.
        /// </summary>
        static long _most;
        /// <summary>
        /// Byte budget for a fine set with its neighbours, set in GoLive; while it is zero PartsFor
        /// skips fine clipping.
        /// </summary>
        static long _fineBudget;
        /// <summary>
        /// Map cache file at Plan time, used for saving and for discarding a damaged store.
        /// </summary>
        static string _file;
        /// <summary>
        /// Active scene handle at Plan time; Gone compares against it.
        /// </summary>
        static int _scene;
        /// <summary>
        /// Set once the damaged store was discarded, so it happens once per plan.
        /// </summary>
        static bool _dropped;
        /// <summary>
        /// Volume whose sky colour Fence blacked out, and the colour Unfence restores.
        /// </summary>
        static LightVolume _darkened;
        static Color _skyWas;

        /// <summary>
        /// Name prefixes of objects below a block root whose renderers still widen the block core
        /// but not the block's own 5 m core.
        /// </summary>
        static readonly string[] FineSkip = { "FA_CitadelFooting", "FA_SummitScree", "FA_StartCamp", "FA_KilnBridge" };
        /// <summary>
        /// Blocks in chain order, each Index equal to its position; Regions holds every region,
        /// coarse ones first in block order and fine ones after; Coarse holds only the coarse ones.
        /// </summary>
        static readonly List<Block> Blocks = new List<Block>();
        static readonly List<FinalAscentLightRegion> Regions = new List<FinalAscentLightRegion>();
        static readonly List<FinalAscentLightRegion> Coarse = new List<FinalAscentLightRegion>();
        /// <summary>
        /// Field behind the light map's Uncompressed property, looked up so Install can put a set
        /// texture into it; when not found it is null and Install only moves the grid.
        /// </summary>
        static readonly FieldInfo MapSlot = AccessTools.Field(typeof(Peak.CompressableLightMap), "<Uncompressed>k__BackingField");
        /// <summary>
        /// Pool of segment buffers of up to SegmentBytes, at most 16 kept per size bucket, shared
        /// by ScatterAll and Resample.
        /// </summary>
        static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Create(FinalAscentLightStore.SegmentBytes, 16);
        static Color _sky = Color.white;
        /// <summary>
        /// Block of the shown set, or -1; Pick treats it as the held block.
        /// </summary>
        static int _block = -1;
        static float _lastLog = -1000f;
        /// <summary>
        /// Scratch list filled by PartsFor with up to three neighbours, the block's coarse region
        /// and its fine region, so five slots suffice; SameParts, Fits, FineClipped, SetBytes and
        /// Compose read it right after on the calling thread.
        /// </summary>
        static readonly FinalAscentLightRegion[] Want = new FinalAscentLightRegion[5];
        /// <summary>
        /// Largest lamp reach of this bake, used by Fence for sky passes without a light list;
        /// infinity when no light list was built.
        /// </summary>
        static float _mostReach = float.PositiveInfinity;
        /// <summary>
        /// Per-region timing text collected during a bake for the summary line.
        /// </summary>
        static readonly StringBuilder _timings = new StringBuilder();
        /// <summary>
        /// Block+2 is listed first, then -1 and +1, and the own coarse region is appended after
        /// them. Since PartsFor drops from the front when a set does not fit, the block two ahead
        /// goes first, then the one behind.
        /// </summary>
        static readonly int[] NeighbourSteps = { 2, -1, 1 };
        /// <summary>
        /// Caps each parallel fill or resample loop at four workers.
        /// </summary>
        static readonly ParallelOptions Workers = new ParallelOptions { MaxDegreeOfParallelism = 4 };
        /// <summary>
        /// Lookup from every 16-bit half pattern to its float, so resampling avoids converting each
        /// sample.
        /// </summary>
        static readonly float[] Halves = HalfTable();

        /// <summary>
        /// True from Bake until BakeAll has finished, including the fallback and the install.
        /// </summary>
        internal static bool Busy { get; private set; }

        internal static bool Live => _live;

        /// <summary>
        /// Text for the current set: "-" when nothing is live, "open sky" for the void set,
        /// otherwise block kind and index, fine and clipped flags, part count, resolution and
        /// spacing.
        /// </summary>
        internal static string ShownLabel
        {
            get {
                ActiveSet shown = _shown;
                if (!_live || shown == null) return "-";
                if (shown.Parts.Length == 0) return "open sky";
                string kind = shown.Block >= 0 && shown.Block < Blocks.Count ? Blocks[shown.Block].Kind.ToString() : "?";
                return $"{kind} block {shown.Block}{(shown.Fine ? " 5 m box" : "")}{(shown.Clipped ? " clipped" : "")}, "
                    + $"{shown.Parts.Length} part(s), {shown.Res.x}x{shown.Res.y}x{shown.Res.z} at {shown.Spacing:0.#} m";
            }
        }

        /// <summary>
        /// Bytes of the largest GPU pass the current layout needs, at 8 bytes per cell, found by
        /// running the same batching the bake uses.
        /// </summary>
        internal static long LargestBytes
        {
            get {
                long largest = 0L;
                foreach (Batch batch in Batches())
                    largest = Math.Max(largest, batch.Cells * 8L);
                return largest;
            }
        }

        /// <summary>
        /// Stops every bake coroutine first so none touches state being cleared, then restores the
        /// sky and pass filters through Unfence before the sets are freed; textures still installed
        /// in the volume are left alive.
        /// </summary>
        internal static void Reset()
        {
            if (_driver != null) _driver.StopAllCoroutines();
            Busy = false;
            FinalAscentLightBake.Held = false;
            Unfence();
            FinalAscentLightLamps.End();
            FinalAscentLightRenderers.End();
            Clear(true);
            Blocks.Clear();
            Regions.Clear();
            Coarse.Clear();
            _dropped = false;
        }

        /// <summary>
        /// Waits for a running fill so its set is not freed under it, ignoring its failure. With
        /// keepInstalled, a set whose texture the volume shows only releases its pixel buffer, so
        /// the volume never points at a destroyed texture; the harvested texture is destroyed only
        /// when the volume does not show it.
        /// </summary>
        static void Clear(bool keepInstalled)
        {
            try {
                _job?.Wait();
            } catch (Exception) {
            }
            _job = null;
            _pending?.Free(false);
            _pending = null;
            _landing?.Free(false);
            _landing = null;
            if (_previous != null) {
                bool installed = keepInstalled && _volume != null && _previous.Tex != null && _volume.lightMapData.Uncompressed == _previous.Tex;
                _previous.Free(installed);
                _previous = null;
            }
            if (_shown != null) {
                bool installed = keepInstalled && _volume != null && _shown.Tex != null && _volume.lightMapData.Uncompressed == _shown.Tex;
                _shown.Free(installed);
                _shown = null;
            }
            if (_spent != null) {
                if (_volume == null || _volume.lightMapData.Uncompressed != _spent)
                    Object.Destroy(_spent);
            }
            _spent = null;
            _live = false;
            _block = -1;
            _most = 0L;
            _fineBudget = 0L;
            _volume = null;
        }

        /// <summary>
        /// Creates on first use a host object kept across scene loads, whose component runs the
        /// coroutines.
        /// </summary>
        static FinalAscentLightRegionDriver Driver()
        {
            if (_driver == null) {
                GameObject host = new GameObject("FA_LightRegions");
                Object.DontDestroyOnLoad(host);
                _driver = host.AddComponent<FinalAscentLightRegionDriver>();
            }
            return _driver;
        }

        /// <summary>
        /// True when the volume is Unity-null or the active scene differs from the one Plan
        /// recorded, so any bake or set for it must stop.
        /// </summary>
        static bool Gone(LightVolume volume)
        {
            if (volume != null)
                return (int)SceneManager.GetActiveScene().handle != _scene;
            return true;
        }

        /// <summary>
        /// Clears everything, records scene, cache file and sky colour, then builds blocks and lays
        /// out regions. Returns true only when at least one coarse region exists; an exception
        /// clears the lists and returns false.
        /// </summary>
        internal static bool Plan(LightVolume volume, float baseSpacing)
        {
            Reset();
            if (volume == null) return false;
            try {
                _file = FinalAscentMapCache.CurrentFile;
                _scene = (int)SceneManager.GetActiveScene().handle;
                _sky = volume.skyColor;
                _skyFill = SkyFill(_sky);
                if (!Measure(volume)) return false;
                _base = baseSpacing;
                Shape(baseSpacing, true);
                return Coarse.Count > 0;
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Light regions could not be planned (" + ex.Message + ").");
                Blocks.Clear();
                Regions.Clear();
                Coarse.Clear();
                return false;
            }
        }

        /// <summary>
        /// Sizes all lattices so their total bytes fit the budget, then builds the regions. Fine
        /// cells stay at 5 m and are counted once; coarse cells are recounted in up to three
        /// rounds, each asking FitTotal for a spacing, and the loop stops once the spacing no
        /// longer grows. Regions gets coarse regions first and fine ones after, an order Batches,
        /// BakeCpu and Audit walk in.
        /// </summary>
        static void Shape(float baseSpacing, bool tell)
        {
            float stripFrom = 0f;
            float stripTo = 0f;
            // When a chain build has a light strip, lattices are clamped along x to its range.
            if (FinalAscentBuilder.ChainBuild) FinalAscentLightStrip.Range(out stripFrom, out stripTo);
            float spacing = baseSpacing;
            long fineCells = 0L;
            int3 cell;
            foreach (Block block in Blocks) {
                if (HasFine(block.Kind))
                    fineCells += Volume(Lattice(FineOf(block), FineMargin, FineSpacing, stripFrom, stripTo, out cell));
            }
            // Repeated because a new spacing changes the coarse cell count, which can move the
            // fitted spacing again.
            for (int round = 0; round < 3; round++) {
                long cells = fineCells;
                foreach (Block block in Blocks)
                    cells += Volume(Lattice(block.Core, Margin, CoarseSpacing(block, spacing), stripFrom, stripTo, out cell));
                float fitted = FinalAscentLightBudget.FitTotal(cells * 8L, spacing, tell);
                if (fitted <= spacing) break;
                spacing = fitted;
            }
            _spacing = spacing;
            Regions.Clear();
            Coarse.Clear();
            foreach (Block block in Blocks) {
                block.Coarse = Region(block, false, CoarseSpacing(block, spacing), stripFrom, stripTo);
                Regions.Add(block.Coarse);
                Coarse.Add(block.Coarse);
            }
            // Runs after all coarse regions exist because Cover reads block.Coarse.
            foreach (Block block in Blocks) {
                block.Derived = false;
                block.Fine = HasFine(block.Kind) ? Region(block, true, FineSpacing, stripFrom, stripTo) : null;
                if (block.Fine != null) {
                    Regions.Add(block.Fine);
                    // In scaled chain builds a block without its own 5 m core gets its fine
                    // lattice grown over its coarse one, so the coarse region can be resampled
                    // from it instead of baked.
                    if (Scaled() && !block.OwnFine) Cover(block);
                }
            }
        }

        /// <summary>
        /// Keeps the fitted spacing for unscaled builds, fine-capable kinds, the first and last
        /// block and blocks stretched less than StretchedPercent; other stretched blocks get at
        /// least StretchedSpacing. Example: spacing 6 with Percent 250 gives 10, spacing 12 stays
        /// 12.
        /// </summary>
        static float CoarseSpacing(Block block, float spacing)
        {
            if (!Scaled() || HasFine(block.Kind) || block.Index <= 0 || block.Index >= Blocks.Count - 1)
                return spacing;
            List<ChainBlock> run = FinalAscentChain.Run;
            if (run == null || block.Index >= run.Count || run[block.Index].Percent < StretchedPercent)
                return spacing;
            return Mathf.Max(spacing, StretchedSpacing);
        }

        /// <summary>
        /// Grows the fine lattice, in fine cells, to cover the coarse region. Example: coarse
        /// spacing 10 over fine 5 gives scale 2, so coarse x cells 3..11 become fine cells 6..22;
        /// the epsilons keep exact products from rounding outward. If rounding to fours hit
        /// MostAxis and made the box too small, the block is left as it was and keeps its own
        /// coarse bake.
        /// </summary>
        static void Cover(Block block)
        {
            FinalAscentLightRegion coarse = block.Coarse;
            FinalAscentLightRegion fine = block.Fine;
            double scale = (double)coarse.Spacing / fine.Spacing;
            int3 low = new int3((int)Math.Floor(coarse.Cell.x * scale + 1e-06), (int)Math.Floor(coarse.Cell.y * scale + 1e-06), (int)Math.Floor(coarse.Cell.z * scale + 1e-06));
            int3 high = new int3((int)Math.Ceiling((coarse.Cell.x + coarse.Res.x) * scale - 1e-06), (int)Math.Ceiling((coarse.Cell.y + coarse.Res.y) * scale - 1e-06), (int)Math.Ceiling((coarse.Cell.z + coarse.Res.z) * scale - 1e-06));
            // Merged with the current fine range so no fine cell is lost.
            low = math.min(low, fine.Cell);
            int3 size = math.max(high, fine.Cell + fine.Res) - low;
            int3 res = new int3(Four(size.x), Four(size.y), Four(size.z));
            if (math.any(res < size)) return;
            fine.Cell = low;
            fine.Res = res;
            block.Derived = true;
        }

        static bool HasFine(ChainKind kind) => kind == ChainKind.Kiln || kind == ChainKind.Citadel;

        /// <summary>
        /// Uses the block's own 5 m core when it has one, otherwise the whole block core.
        /// </summary>
        static Bounds FineOf(Block block) => block.OwnFine ? block.FineCore : block.Core;

        static FinalAscentLightRegion Region(Block block, bool fine, float spacing, float from, float to)
        {
            int3 res = Lattice(fine ? FineOf(block) : block.Core, fine ? FineMargin : Margin, spacing, from, to, out int3 cell);
            return new FinalAscentLightRegion { Block = block.Index, Kind = block.Kind, Fine = fine, Spacing = spacing, Cell = cell, Res = res };
        }

        /// <summary>
        /// Pads the core by margin, clamps x to the strip when the two overlap, snaps outward to
        /// whole cells and rounds each axis up to a multiple of four. Example: x 100..200, margin
        /// 30, spacing 5: 70..230 gives cell 14, ceiling 46, size 32, resolution 32. The origin in
        /// cells goes to cell.
        /// </summary>
        internal static int3 Lattice(Bounds core, float margin, float spacing, float stripFrom, float stripTo, out int3 cell)
        {
            Vector3 min = core.min - Vector3.one * margin;
            Vector3 max = core.max + Vector3.one * margin;
            if (stripTo > stripFrom) {
                float from = Mathf.Max(min.x, stripFrom);
                float to = Mathf.Min(max.x, stripTo);
                if (to > from) {
                    min.x = from;
                    max.x = to;
                }
            }
            cell = new int3(Mathf.FloorToInt(min.x / spacing), Mathf.FloorToInt(min.y / spacing), Mathf.FloorToInt(min.z / spacing));
            int3 size = new int3(Mathf.CeilToInt(max.x / spacing), Mathf.CeilToInt(max.y / spacing), Mathf.CeilToInt(max.z / spacing)) - cell;
            return new int3(Four(size.x), Four(size.y), Four(size.z));
        }

        /// <summary>
        /// Rounds up to a multiple of four, at least 4 and at most MostAxis: 13 becomes 16, 0
        /// becomes 4, 3000 becomes 2048.
        /// </summary>
        static int Four(int value) => Mathf.Clamp((value + 3) / 4 * 4, 4, MostAxis);

        /// <summary>
        /// Multiplies in long so large lattices do not overflow int.
        /// </summary>
        internal static long Volume(int3 res) => (long)res.x * res.y * res.z;

        /// <summary>
        /// Builds the block list, assigns each bake-relevant mesh renderer to a block through its
        /// transform ancestors and grows that block's core, and its own 5 m core unless skipped, by
        /// the renderer bounds. Renderers far outside their block's static bounds count as strays;
        /// small unowned ones may join the nearest core; blocks without renderers use static
        /// bounds. Returns false when there are no blocks.
        /// </summary>
        static bool Measure(LightVolume volume)
        {
            Blocks.Clear();
            // Chain blocks are tried first; classic blocks only outside chain builds.
            if (!ChainBlocks() && !ClassicBlocks()) return false;
            int count = Blocks.Count;
            Bounds[] reach = new Bounds[count];
            for (int i = 0; i < count; i++) {
                reach[i] = Static(Blocks[i], i == count - 1);
                // Bounds.Expand grows the size, so each static box gains 500 on every side for the
                // stray test.
                reach[i].Expand(1000f);
            }
            // Non-partner block roots are registered first; terrains, the citadel's temple and
            // every peak handler are written after and override an equal key.
            Dictionary<Transform, int> owners = new Dictionary<Transform, int>();
            foreach (Block block in Blocks) {
                if (!block.Partner && block.Root != null)
                    owners[block.Root.transform] = block.Index;
            }
            foreach (Block block in Blocks) {
                if (block.Terrain != null)
                    owners[block.Terrain.transform] = block.Index;
                Transform temple = block.Kind == ChainKind.Citadel && block.Root != null ? block.Root.transform.Find("Gloom Temple") : null;
                if (temple != null)
                    owners[temple] = block.Index;
            }
            foreach (PeakHandler peak in Object.FindObjectsByType<PeakHandler>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
                if (peak != null)
                    owners[peak.transform] = count - 1;
            }
            LayerMask mask = volume.occluderMask;
            List<Transform> path = new List<Transform>();
            List<Bounds> loose = new List<Bounds>();
            int strays = 0;
            int measured = 0;
            MeshRenderer[] renderers = Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < renderers.Length; i++) {
                // Keeps the host responsive during a long scan, once every 1024 renderers.
                if ((i & 1023) == 0) FinalAscentKeepAlive.Tick();
                MeshRenderer renderer = renderers[i];
                if (!FinalAscentBakeFilter.Renderer(renderer, mask)) continue;
                Transform parent = renderer.transform.parent;
                if (parent != null) {
                    string parentName = parent.name;
                    // Water meshes are skipped so they widen no core.
                    if (parentName == "WaterMesh" || parentName == "Water") continue;
                }
                Bounds bounds = renderer.bounds;
                // -1 means no ancestor is a registered owner.
                int owner = OwnerOf(renderer.transform, owners, path);
                if (owner < 0) {
                    Vector3 size = bounds.size;
                    if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) <= LooseMost)
                        loose.Add(bounds);
                } else if (!reach[owner].Intersects(bounds)) {
                    strays++;
                } else {
                    Block block = Blocks[owner];
                    if (block.Measured) {
                        block.Core.Encapsulate(bounds);
                    } else {
                        block.Core = bounds;
                        block.Measured = true;
                    }
                    if (block.OwnFine && !FineSkipped(renderer.transform, block.Root)) {
                        if (block.FineMeasured) {
                            block.FineCore.Encapsulate(bounds);
                        } else {
                            block.FineCore = bounds;
                            block.FineMeasured = true;
                        }
                    }
                    measured++;
                }
            }
            int unmeasured = 0;
            foreach (Block block in Blocks) {
                if (!block.Measured) {
                    block.Core = Static(block, block.Index == count - 1);
                    unmeasured++;
                }
                if (block.OwnFine && !block.FineMeasured)
                    block.FineCore = block.FineStatic;
                Columned(block);
            }
            // Snapshot of the cores, so loose bounds that join do not change the distances seen by
            // later loose bounds.
            Bounds[] cores = new Bounds[count];
            for (int i = 0; i < count; i++)
                cores[i] = Blocks[i].Core;
            int joined = 0;
            foreach (Bounds bounds in loose) {
                int nearest = -1;
                // Example: a reach of 200 compares against 40000; a centre 150 from the nearest
                // core qualifies (22500), one at 250 does not.
                float nearestDistance = LooseReach * LooseReach;
                bool inside = false;
                for (int i = 0; i < count; i++) {
                    float distance = cores[i].SqrDistance(bounds.center);
                    // A zero distance means the centre already lies inside a core, so the bounds
                    // are not joined anywhere.
                    if (distance <= 0f) {
                        inside = true;
                        break;
                    }
                    if (distance < nearestDistance) {
                        nearestDistance = distance;
                        nearest = i;
                    }
                }
                if (!inside && nearest >= 0) {
                    Blocks[nearest].Core.Encapsulate(bounds);
                    joined++;
                }
            }
            Plugin.Log.LogInfo($"{Tag} Light regions: {count} blocks measured from {measured} renderers ({loose.Count} without a block, {joined} of "
                + $"them joined the nearest one, {strays} strays ignored"
                + (unmeasured > 0 ? $", {unmeasured} block(s) without renderers use their static bounds" : "") + ").");
            foreach (Block block in Blocks) {
                if (block.OwnFine)
                    Plugin.Detail($"{Tag}   Light regions: single {block.Kind} at slot {block.Index + 1}: 5 m core "
                        + FinalAscentBuilder.Fmt(block.FineCore.min) + ".." + FinalAscentBuilder.Fmt(block.FineCore.max)
                        + (block.FineMeasured ? "" : " (static)") + ", block core "
                        + FinalAscentBuilder.Fmt(block.Core.min) + ".." + FinalAscentBuilder.Fmt(block.Core.max) + ".");
            }
            return count > 0;
        }

        /// <summary>
        /// For a chain citadel stretched above 100 percent that has a temple model, replaces its 5
        /// m core with a column from FinalAscentGrow.CitadelColumn around the model position and
        /// marks it measured, so the log does not call it static.
        /// </summary>
        static void Columned(Block block)
        {
            List<ChainBlock> run = FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null;
            if (block.Kind != ChainKind.Citadel || run == null || block.Index >= run.Count || run[block.Index].Percent <= 100 || block.Root == null)
                return;
            Transform model = block.Root.transform.Find("Gloom Temple/Temple_Model");
            if (model == null) return;
            block.FineCore = FinalAscentGrow.CitadelColumn(FineOf(block), model.position);
            block.OwnFine = true;
            block.FineMeasured = true;
        }

        /// <summary>
        /// Walks from the renderer up to, but not including, the block root; any ancestor whose
        /// name starts with a FineSkip prefix excludes it. With no root the walk goes up to the
        /// scene root.
        /// </summary>
        static bool FineSkipped(Transform part, GameObject root)
        {
            Transform top = root != null ? root.transform : null;
            for (Transform at = part; at != null && at != top; at = at.parent) {
                foreach (string prefix in FineSkip) {
                    if (at.name.StartsWith(prefix, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Climbs parents until a known transform, then records its result, including -1, for every
        /// transform passed, so later renderers under the same parents resolve in one lookup. path
        /// is a reused scratch list.
        /// </summary>
        static int OwnerOf(Transform at, Dictionary<Transform, int> known, List<Transform> path)
        {
            path.Clear();
            int owner = -1;
            for (Transform step = at; step != null; step = step.parent) {
                if (known.TryGetValue(step, out int found)) {
                    owner = found;
                    break;
                }
                path.Add(step);
            }
            foreach (Transform step in path)
                known[step] = owner;
            return owner;
        }

        /// <summary>
        /// One block per chain instance, in order. An instance whose owner differs from its own
        /// index is a partner, so its root is not an owner key. Fine-capable kinds with fine bounds
        /// in the run get OwnFine and static 5 m bounds moved by the instance offset; on the last
        /// block those bounds also take in the peak.
        /// </summary>
        static bool ChainBlocks()
        {
            if (!FinalAscentBuilder.ChainBuild || FinalAscentChain.Instances.Count == 0) return false;
            List<ChainBlock> run = FinalAscentChain.Run;
            int last = FinalAscentChain.Instances.Count - 1;
            foreach (ChainInstance instance in FinalAscentChain.Instances) {
                Block block = new Block { Index = Blocks.Count, Kind = instance.Kind, Root = instance.Root, Terrain = instance.Terrain, Partner = instance.Owner != instance.Index, Offset = instance.Offset };
                if (HasFine(instance.Kind) && run != null && block.Index < run.Count && FinalAscentChain.FineBoundsOf(run, block.Index, out Vector3 min, out Vector3 max)) {
                    block.OwnFine = true;
                    block.FineStatic.SetMinMax(min + instance.Offset, max + instance.Offset);
                    if (block.Index == last) {
                        block.FineStatic.Encapsulate(FinalAscentChain.PeakMin + FinalAscentChain.PeakOffset);
                        block.FineStatic.Encapsulate(FinalAscentChain.PeakMax + FinalAscentChain.PeakOffset);
                    }
                }
                Blocks.Add(block);
            }
            return true;
        }

        /// <summary>
        /// Outside chain builds, one block per classic kind with its biome root, terrain and
        /// recorded offset (zero if none). Fine-capable kinds are marked partners, so only their
        /// terrains are owner keys. Fails when level generation or the map handler is missing.
        /// </summary>
        static bool ClassicBlocks()
        {
            if (FinalAscentBuilder.ChainBuild) return false;
            LevelGeneration level = Object.FindFirstObjectByType<LevelGeneration>();
            MapHandler map = Singleton<MapHandler>.Instance;
            if (level == null || map == null) return false;
            foreach (ChainKind kind in FinalAscentChain.Classic) {
                Biome.BiomeType biome = FinalAscentChain.RootType(kind);
                Blocks.Add(new Block {
                    Index = Blocks.Count,
                    Kind = kind,
                    Root = FinalAscentBuilder.FindBiomeRoot(level, biome),
                    Terrain = FinalAscentSegments.TerrainOf(FinalAscentChain.SegmentOf(map, kind)),
                    Partner = HasFine(kind),
                    Offset = FinalAscentBuilder.Offsets.TryGetValue(biome, out Vector3 offset) ? offset : Vector3.zero
                });
            }
            return true;
        }

        /// <summary>
        /// Bounds from the chain run by index, or from the block kind, moved by the block offset;
        /// for the last block the peak bounds, moved by the peak offset, are taken in as well.
        /// </summary>
        static Bounds Static(Block block, bool last)
        {
            List<ChainBlock> run = FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null;
            Vector3 min, max;
            if (run != null && block.Index < run.Count) {
                FinalAscentChain.BoundsOf(run, block.Index, out min, out max);
            } else {
                FinalAscentChain.BoundsOf(block.Kind, out min, out max);
            }
            Bounds bounds = default(Bounds);
            bounds.SetMinMax(min + block.Offset, max + block.Offset);
            if (last) {
                Vector3 peakOffset = FinalAscentBuilder.ChainBuild
                    ? FinalAscentChain.PeakOffset
                    : FinalAscentBuilder.Offsets.TryGetValue(Biome.BiomeType.Peak, out Vector3 offset) ? offset : Vector3.zero;
                bounds.Encapsulate(FinalAscentChain.PeakMin + peakOffset);
                bounds.Encapsulate(FinalAscentChain.PeakMax + peakOffset);
            }
            return bounds;
        }

        /// <summary>
        /// Sets Busy and runs BakeAll on the driver; done receives the final result, and gpuFailed
        /// is called when the GPU path failed and the CPU path takes over.
        /// </summary>
        internal static void Bake(LightVolume volume, bool gpu, FinalAscentLightBudget.Plan plan, Action gpuFailed, Action<bool> done)
        {
            Busy = true;
            _volume = volume;
            Driver().StartCoroutine(BakeAll(volume, gpu, plan, gpuFailed, done));
        }

        /// <summary>
        /// Tries the GPU path when asked; on failure in the same scene it drops the game's texture
        /// and any partial region data and calls gpuFailed. The CPU path then runs with a spacing
        /// of at least 8, reshaping the regions if needed. A scene change discards the result; on
        /// success GoLive stores and installs. Busy is cleared before done is invoked, so the
        /// callback sees the finished state.
        /// </summary>
        static IEnumerator BakeAll(LightVolume volume, bool gpu, FinalAscentLightBudget.Plan plan, Action gpuFailed, Action<bool> done)
        {
            float began = Time.realtimeSinceStartup;
            bool good = false;
            string how = "cpu";
            bool[] result;
            if (gpu) {
                result = new bool[1];
                yield return Driver().StartCoroutine(BakeGpu(volume, plan, result));
                good = result[0];
                if (good) {
                    how = "gpu";
                } else if (!Gone(volume)) {
                    Plugin.Log.LogWarning(Tag + " Light regions: vanilla's bake is DISCARDED - the own CPU bake takes over.");
                    DropSpent(volume);
                    Forget();
                    Guard(gpuFailed);
                }
            }
            if (!good && !Gone(volume)) {
                // Example: a fitted spacing of 5 is reshaped to 8 for the CPU bake, while 12
                // stays.
                if (_spacing < 8f) Shape(8f, true);
                result = new bool[1];
                yield return Driver().StartCoroutine(BakeCpu(volume, result));
                good = result[0];
            }
            if (Gone(volume)) {
                Plugin.Log.LogWarning(Tag + " Light regions: the scene changed during the bake - nothing stored or installed.");
                good = false;
            } else if (good) {
                good = GoLive(volume, how, Time.realtimeSinceStartup - began, true);
            }
            DropSpent(volume);
            if (!good) Forget();
            Busy = false;
            Guard(() => done?.Invoke(good));
        }

        /// <summary>
        /// Runs a callback and logs instead of throwing, so a failing caller cannot leave the
        /// coroutine half done.
        /// </summary>
        static void Guard(Action act)
        {
            try {
                act?.Invoke();
            } catch (Exception ex) {
                Plugin.Log.LogError($"{Tag} Light regions: callback failed - {ex}");
            }
        }

        /// <summary>
        /// Drops packed data, opacity and the packing job of every region after a failed bake or
        /// load.
        /// </summary>
        static void Forget()
        {
            foreach (FinalAscentLightRegion region in Regions) {
                region.Rgba = null;
                region.Alpha = null;
                region.Opacity = null;
                region.Job = null;
            }
        }

        /// <summary>
        /// Destroys the last harvested texture unless the given volume still shows it, and clears
        /// the reference either way.
        /// </summary>
        static void DropSpent(LightVolume volume)
        {
            if (_spent != null) {
                if (volume == null || volume.lightMapData.Uncompressed != _spent)
                    Object.Destroy(_spent);
            }
            _spent = null;
        }

        /// <summary>
        /// True only in chain builds whose run has a scale according to FinalAscentChain.HasScale.
        /// </summary>
        static bool Scaled() => FinalAscentBuilder.ChainBuild && FinalAscentChain.HasScale(FinalAscentChain.Run);

        /// <summary>
        /// Counts lamps whose reach cube touches the box of cells, padded in z by LampPadShare of
        /// the box's z length, and optionally collects them. Example: 100 z cells at 5 give 500, so
        /// 75 is added at each z end.
        /// </summary>
        static int LampsIn(List<FinalAscentLightLamps.Unit> lamps, int3 cell, int3 res, float spacing, List<FinalAscentLightLamps.Unit> into = null)
        {
            Vector3 min = new Vector3(cell.x * spacing, cell.y * spacing, cell.z * spacing);
            Vector3 max = new Vector3((cell.x + res.x) * spacing, (cell.y + res.y) * spacing, (cell.z + res.z) * spacing);
            float pad = res.z * spacing * LampPadShare;
            min.z -= pad;
            max.z += pad;
            int count = 0;
            foreach (FinalAscentLightLamps.Unit lamp in lamps) {
                Vector3 at = lamp.At;
                if (at.x + lamp.Reach >= min.x && at.x - lamp.Reach <= max.x && at.y + lamp.Reach >= min.y && at.y - lamp.Reach <= max.y && at.z + lamp.Reach >= min.z && at.z - lamp.Reach <= max.z) {
                    count++;
                    into?.Add(lamp);
                }
            }
            return count;
        }

        /// <summary>
        /// Keeps batches reached by at most MostLampsPerPass lamps. Others are broken into one
        /// batch per region; a region still over the limit is split into light groups when its y
        /// size is at least its z size, otherwise baked in Z chunks. Example: 500 lamps give
        /// ceil(500/160) = 4 chunks, never more than 16. split counts the regions over the limit.
        /// </summary>
        static List<Batch> Slabbed(List<Batch> batches, List<FinalAscentLightLamps.Unit> lamps, out int split)
        {
            split = 0;
            List<Batch> slabbed = new List<Batch>();
            foreach (Batch batch in batches) {
                if (LampsIn(lamps, batch.Cell, batch.Res, batch.Spacing) <= MostLampsPerPass) {
                    slabbed.Add(batch);
                    continue;
                }
                foreach (FinalAscentLightRegion region in batch.Parts) {
                    List<FinalAscentLightLamps.Unit> reach = new List<FinalAscentLightLamps.Unit>();
                    int count = LampsIn(lamps, region.Cell, region.Res, region.Spacing, reach);
                    if (count <= MostLampsPerPass || region.Res.y < region.Res.z) {
                        Batch single = new Batch { Cell = region.Cell, Res = region.Res, Spacing = region.Spacing };
                        single.Parts.Add(region);
                        if (count > MostLampsPerPass) {
                            single.Chunks = Mathf.Min(MostLampChunks, (count + MostLampsPerPass - 1) / MostLampsPerPass);
                            split++;
                        }
                        slabbed.Add(single);
                    } else {
                        split++;
                        slabbed.AddRange(Split(region, reach));
                    }
                }
            }
            return slabbed;
        }

        /// <summary>
        /// Makes ceil(lamps/160) passes over the same region, groups the lamp positions through
        /// FinalAscentLightSplit.Groups and gives each pass its group's lights, both of a bundled
        /// pair, plus the box they reach. Only part 0 keeps the sky; later parts bake with a black
        /// sky, so the sum holds the sky once. Example: 330 lamps give 3 passes.
        /// </summary>
        static List<Batch> Split(FinalAscentLightRegion region, List<FinalAscentLightLamps.Unit> reach)
        {
            int passes = (reach.Count + MostLampsPerPass - 1) / MostLampsPerPass;
            Vector3[] points = new Vector3[reach.Count];
            for (int i = 0; i < points.Length; i++)
                points[i] = reach[i].At;
            int[] groups = FinalAscentLightSplit.Groups(points, passes);
            SplitJob job = new SplitJob { Region = region, Passes = passes };
            List<Batch> batches = new List<Batch>();
            for (int part = 0; part < passes; part++) {
                Batch batch = new Batch {
                    Cell = region.Cell, Res = region.Res, Spacing = region.Spacing, Split = job, Part = part, Sky = part == 0,
                    Lights = new HashSet<BakedVolumeLight>(), LightMin = Vector3.positiveInfinity, LightMax = Vector3.negativeInfinity
                };
                batch.Parts.Add(region);
                batches.Add(batch);
            }
            for (int i = 0; i < reach.Count; i++) {
                Batch batch = batches[groups[i]];
                FinalAscentLightLamps.Unit lamp = reach[i];
                batch.Lights.Add(lamp.A);
                if (lamp.B != null) batch.Lights.Add(lamp.B);
                batch.LightMin = Vector3.Min(batch.LightMin, lamp.At - Vector3.one * lamp.Reach);
                batch.LightMax = Vector3.Max(batch.LightMax, lamp.At + Vector3.one * lamp.Reach);
            }
            return batches;
        }

        /// <summary>
        /// Walks Regions in order and merges consecutive coarse regions of equal spacing into one
        /// GPU pass while the merged box has at most 1.5 times their cells, stays under
        /// MostBatchBytes and was not cut by Four. Fine regions are never merged, and coarse
        /// regions of derived blocks are skipped since they come from their fine region. Example:
        /// parts of 1000 and 800 cells merge only into a box of at most 2700 cells.
        /// </summary>
        static List<Batch> Batches()
        {
            List<Batch> batches = new List<Batch>();
            Batch current = null;
            long used = 0L;
            foreach (FinalAscentLightRegion region in Regions) {
                if (!region.Fine && Blocks[region.Block].Derived) continue;
                if (current != null && !region.Fine && !current.Parts[0].Fine && Mathf.Abs(region.Spacing - current.Spacing) < 0.0001f) {
                    int3 low = math.min(current.Cell, region.Cell);
                    int3 high = math.max(current.Cell + current.Res, region.Cell + region.Res);
                    int3 res = new int3(Four(high.x - low.x), Four(high.y - low.y), Four(high.z - low.z));
                    long cells = Volume(res);
                    // The last test fails only when Four clamped an axis and the box would cut
                    // part of the union off.
                    if (cells <= (used + region.Cells) * BatchWaste && cells * 8L <= MostBatchBytes && math.all(low + res >= high)) {
                        current.Parts.Add(region);
                        current.Cell = low;
                        current.Res = res;
                        used += region.Cells;
                        continue;
                    }
                }
                current = new Batch { Cell = region.Cell, Res = region.Res, Spacing = region.Spacing };
                current.Parts.Add(region);
                used = region.Cells;
                batches.Add(current);
            }
            return batches;
        }

        /// <summary>
        /// Prepares occluder and light lists, groups regions into passes and, in scaled builds,
        /// splits passes by lamp count. Each pass arms the memory guard for a guarded plan, fences
        /// lights and renderers, starts the game's bake, waits frame by frame for its callback,
        /// then unfences and harvests. Afterwards it waits for packing, audits strictly and, for a
        /// good guarded plan, records the fewest rays reached as proven. The outcome goes to
        /// result[0].
        /// </summary>
        static IEnumerator BakeGpu(LightVolume volume, FinalAscentLightBudget.Plan plan, bool[] result)
        {
            bool good = true;
            float extent = 1f;
            float began = Time.realtimeSinceStartup;
            List<Batch> batches = null;
            bool slabs = Scaled();
            _timings.Length = 0;
            _mostReach = float.PositiveInfinity;
            try {
                FinalAscentSeaShade.Exclude(volume.occluderMask, _spacing);
                extent = ExtentZ();
                batches = Batches();
                FinalAscentLightRenderers.Begin(slabs);
                FinalAscentLightLamps.Begin(slabs);
                Plugin.Log.LogInfo($"{Tag} Light regions: {Regions.Count} regions in {batches.Count} GPU passes, {plan.Rays} rays"
                    + (plan.Chunked ? $", Z-narrowed (memory plan of {plan.Chunks} chunks)." : ", each pass Z-narrowed to its own span."));
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Light regions: preparing the GPU bake failed (" + ex.Message + ").");
                good = false;
            }
            // Lights are split only when preparation succeeded.
            slabs &= good;
            FinalAscentKeepAlive.Doing("light bake (GPU regions)");
            int units = 0;
            if (slabs) {
                try {
                    List<FinalAscentLightLamps.Unit> lamps = FinalAscentLightLamps.Units(volume);
                    units = lamps.Count;
                    float mostReach = 0f;
                    foreach (FinalAscentLightLamps.Unit lamp in lamps)
                        mostReach = Mathf.Max(mostReach, lamp.Reach);
                    _mostReach = mostReach;
                    int planned = batches.Count;
                    batches = Slabbed(batches, lamps, out int split);
                    Plugin.Log.LogInfo($"{Tag} Light regions: {lamps.Count} lights (bundled pairs as one), at most {MostLampsPerPass} "
                        + $"per pass (lights filtered by the pass box) - {split} region(s) split by lights or in Z chunks, {planned} -> "
                        + $"{batches.Count} GPU passes.");
                } catch (Exception ex) {
                    // Here batches is still the unsplit list, so the bake goes on with the planned
                    // passes.
                    Plugin.Log.LogWarning(Tag + " Light regions: splitting the lights failed (" + ex.Message + ") - passes as planned.");
                }
            }
            int fewest = plan.Rays;
            int regionIndex = 0;
            int passes = 0;
            for (int index = 0; good && index < batches.Count; index++) {
                if (Gone(volume)) {
                    good = false;
                    break;
                }
                Batch batch = batches[index];
                bool? done = null;
                float started = Time.realtimeSinceStartup;
                if (plan.Guarded)
                    FinalAscentLightBudget.Arm(new FinalAscentLightBudget.Plan { Chunks = plan.Chunks, Rays = plan.Rays, Hardware = plan.Hardware });
                FinalAscentKeepAlive.Flush();
                Fence(volume, batch, slabs);
                if (!StartGpu(volume, batch, plan, extent, ok => done = ok)) {
                    Unfence();
                    good = false;
                    break;
                }
                while (!done.HasValue) {
                    FinalAscentKeepAlive.Tick();
                    yield return null;
                }
                Unfence();
                if (plan.Guarded) FinalAscentLightBudget.Disarm();
                fewest = Mathf.Min(fewest, FinalAscentLightChunks.Achieved.Rays);
                good = done.Value && !Gone(volume) && Harvest(volume, batch, regionIndex, Time.realtimeSinceStartup - started);
                // Counts finished regions for the log: a plain batch adds its parts, a split
                // region counts once, on its last pass.
                regionIndex += batch.Split == null ? batch.Parts.Count : batch.Part == batch.Split.Passes - 1 ? 1 : 0;
                FinalAscentLightMeshGuard.Report();
                FinalAscentHardwareMeshGuardPatch.Report();
                passes++;
            }
            // Unfenced again so an early break does not leave the sky black or filters set.
            Unfence();
            if (good) {
                Plugin.Log.LogInfo($"{Tag} Light bake summary: {passes} GPU passes, {FinalAscentLightLamps.Calls} light calls in "
                    + $"{FinalAscentLightLamps.Passes} passes served from the light list"
                    + (slabs ? $" ({units} lights planned, {FinalAscentLightLamps.Bundles} lava pairs bundled)" : "")
                    + $", occluders {FinalAscentLightRenderers.Served} in trees"
                    + (slabs ? $" ({FinalAscentLightRenderers.Culled} outside the pass box, {FinalAscentLightRenderers.Thin} under half a cell left out)" : "")
                    + $", {Time.realtimeSinceStartup - began:F1}s; per region:{_timings}.");
            }
            FinalAscentLightLamps.End();
            FinalAscentLightRenderers.End();
            if (plan.Guarded) FinalAscentLightBudget.Disarm();
            // Waits for the background packing before the results are checked.
            while (good && Packing())
                yield return null;
            good = good && Packed() && Audit("GPU regions", true);
            if (good && plan.Guarded)
                FinalAscentLightBudget.Proven(new FinalAscentLightBudget.Plan { Chunks = plan.Chunks, Rays = fewest, Guarded = true, Hardware = plan.Hardware });
            result[0] = good;
        }

        /// <summary>
        /// Z span over all regions from their Offset.z and z length, at least 1, used to share the
        /// plan's chunks among passes.
        /// </summary>
        static float ExtentZ()
        {
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (FinalAscentLightRegion region in Regions) {
                min = Mathf.Min(min, region.Offset.z);
                max = Mathf.Max(max, region.Offset.z + region.Res.z * region.Spacing);
            }
            return Mathf.Max(1f, max - min);
        }

        /// <summary>
        /// Limits the next pass: the chunk code learns whether boxes apply and which lights it may
        /// use, where null means all. A non-sky pass blacks out the sky but keeps its alpha,
        /// remembering the colour for Unfence. In scaled builds a non-sky pass keeps renderers
        /// within its lights' reach box, and a sky pass keeps everything above a floor.
        /// </summary>
        static void Fence(LightVolume volume, Batch batch, bool scaled)
        {
            FinalAscentLightChunks.Boxed = scaled;
            FinalAscentLightChunks.Only = batch.Lights;
            if (!batch.Sky) {
                _darkened = volume;
                _skyWas = volume.skyColor;
                volume.skyColor = new Color(0f, 0f, 0f, _skyWas.a);
            }
            if (!scaled) return;
            if (!batch.Sky) {
                FinalAscentLightRenderers.Box(batch.LightMin, batch.LightMax);
                return;
            }
            // A batch without a light list reaches SkyReach or the largest lamp reach below its
            // box, whichever is more; a split sky part reaches SkyReach below, or lower to its
            // lowest light reach. Example: box bottom 1000 and lowest reach 550 give 550.
            float floor = batch.Lights != null
                ? batch.Lights.Count > 0 ? Mathf.Min(batch.Offset.y - SkyReach, batch.LightMin.y) : batch.Offset.y - SkyReach
                : batch.Offset.y - Mathf.Max(SkyReach, _mostReach);
            FinalAscentLightRenderers.Box(new Vector3(float.NegativeInfinity, floor, float.NegativeInfinity), Vector3.positiveInfinity);
        }

        /// <summary>
        /// Restores the sky of the darkened volume and clears every pass filter; with no darkened
        /// volume it leaves the sky alone, so it can run more than once.
        /// </summary>
        static void Unfence()
        {
            if (_darkened != null) {
                _darkened.skyColor = _skyWas;
                _darkened = null;
            }
            FinalAscentLightChunks.Boxed = false;
            FinalAscentLightChunks.Only = null;
            FinalAscentLightRenderers.Unbox();
        }

        /// <summary>
        /// Points the volume's grid at the batch box and starts a chunked run. A chunked plan gets
        /// chunks in proportion to the batch's z share of the whole extent: 8 chunks, a 500-long
        /// batch and a 2000 extent give 2, clamped to 1..8, and a batch needing lamp chunks raises
        /// that. Returns false if starting throws, which ends the GPU path.
        /// </summary>
        static bool StartGpu(LightVolume volume, Batch batch, FinalAscentLightBudget.Plan plan, float extent, Action<bool> done)
        {
            try {
                Vector3 offset = batch.Offset;
                volume.raySpacing = batch.Spacing;
                volume.gridRes = new uint3((uint)batch.Res.x, (uint)batch.Res.y, (uint)batch.Res.z);
                volume.gridOffset = offset;
                volume.gridCenter = offset + 0.5f * batch.Spacing * new Vector3(batch.Res.x, batch.Res.y, batch.Res.z);
                FinalAscentLightBudget.Plan passPlan = plan;
                passPlan.Guarded = false;
                passPlan.Chunks = plan.Chunked ? Mathf.Clamp(Mathf.CeilToInt(plan.Chunks * batch.Res.z * batch.Spacing / extent), 1, plan.Chunks) : 1;
                passPlan.Chunks = Mathf.Max(passPlan.Chunks, batch.Chunks);
                FinalAscentLightChunks.Run(volume, passPlan, done, true, false);
                return true;
            } catch (Exception ex) {
                Plugin.Log.LogError($"{Tag} Light region {batch.Parts[0].Key}: bake could not be started - {ex}");
                return false;
            }
        }

        /// <summary>
        /// Copies the volume's new texture, 8 bytes per cell, into a managed array and checks its
        /// length against the batch. The texture becomes the spent one, destroying an older spent
        /// texture. A split pass goes to Gather; otherwise each part is cut from the batch unless
        /// it alone fills it, and kept with an equal share of the pass time. Any failure returns
        /// false and stops the bake.
        /// </summary>
        static bool Harvest(LightVolume volume, Batch batch, int k, float seconds)
        {
            try {
                Texture3D tex = volume.lightMapData.Uncompressed;
                if (tex == null) {
                    Plugin.Log.LogWarning(Tag + " Light region " + batch.Parts[0].Key + ": the bake delivered no texture.");
                    return false;
                }
                NativeArray<byte> pixels = tex.GetPixelData<byte>(0);
                if (pixels.Length != batch.Cells * 8L) {
                    Plugin.Log.LogWarning($"{Tag} Light region {batch.Parts[0].Key}: {pixels.Length} bytes instead of {batch.Cells * 8L}.");
                    return false;
                }
                byte[] all = new byte[pixels.Length];
                pixels.CopyTo(all);
                if (_spent != null && _spent != tex) Object.Destroy(_spent);
                _spent = tex;
                if (batch.Split != null) {
                    Gather(batch, all, k, seconds);
                    return true;
                }
                foreach (FinalAscentLightRegion region in batch.Parts) {
                    byte[] raw = batch.Parts.Count == 1 && region.Cell.Equals(batch.Cell) && region.Res.Equals(batch.Res) ? all : Cut(all, batch, region);
                    Kept(region, raw, k++, seconds / batch.Parts.Count, null);
                }
                return true;
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Light region " + batch.Parts[0].Key + ": collecting failed (" + ex.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Sums the passes of a split region. Part 0's pixels become the accumulator; each later
        /// add is chained after the previous one on the thread pool, so adds run in order and an
        /// earlier failure resurfaces through GetResult. The last part waits for the chain and
        /// keeps the sum with the total time, so parts must arrive as 0..Passes-1, as Split orders
        /// them.
        /// </summary>
        static void Gather(Batch batch, byte[] all, int k, float seconds)
        {
            SplitJob job = batch.Split;
            job.Seconds += seconds;
            if (batch.Part == 0) {
                job.Into = all;
                job.Sum = Task.CompletedTask;
            } else {
                byte[] into = job.Into;
                job.Sum = job.Sum.ContinueWith(before => {
                    before.GetAwaiter().GetResult();
                    FinalAscentLightSplit.AddRgb(into, all);
                }, TaskScheduler.Default);
            }
            if (batch.Part < job.Passes - 1) return;
            job.Sum.GetAwaiter().GetResult();
            Kept(job.Region, job.Into, k, job.Seconds, $"{job.Passes} light passes summed");
            job.Into = null;
        }

        /// <summary>
        /// Packs the region; for the fine region of a derived block it also builds that block's
        /// coarse region from the same cells.
        /// </summary>
        static void Kept(FinalAscentLightRegion region, byte[] raw, int k, float seconds, string note)
        {
            Keep(region, raw, k, seconds, note);
            if (region.Fine && region.Block >= 0 && region.Block < Blocks.Count && Blocks[region.Block].Derived)
                Derive(region, raw, Blocks[region.Block].Coarse);
        }

        /// <summary>
        /// Downsamples the fine cells onto the coarse lattice and packs that on a background task,
        /// in place of a bake of its own.
        /// </summary>
        static void Derive(FinalAscentLightRegion fine, byte[] raw, FinalAscentLightRegion coarse)
        {
            Plugin.Log.LogInfo($"{Tag} Light region {coarse.Key}: {coarse.Res.x}x{coarse.Res.y}x{coarse.Res.z} cells at "
                + $"{coarse.Spacing:0.#} m resampled from its 5 m box instead of a bake of its own.");
            _timings.Append(' ').Append(coarse.Key).Append(" from 5 m");
            coarse.Job = Task.Run(() => FinalAscentLightStore.PackRegion(coarse,
                FinalAscentLightSplit.Downsample(raw, fine.Cell, fine.Res, fine.Spacing, coarse.Cell, coarse.Res, coarse.Spacing)));
        }

        /// <summary>
        /// Copies a part out of a merged batch row by row, both laid out x first, then y, then z,
        /// at 8 bytes per cell. Example: in a batch 16 cells wide, a part 8 wide shifted 4 in x
        /// copies 64 bytes from 32 bytes into each batch row.
        /// </summary>
        static byte[] Cut(byte[] all, Batch batch, FinalAscentLightRegion region)
        {
            byte[] cut = new byte[region.RawBytes];
            int rowBytes = region.Res.x * 8;
            int3 shift = region.Cell - batch.Cell;
            for (int z = 0; z < region.Res.z; z++) {
                for (int y = 0; y < region.Res.y; y++) {
                    long from = (((long)(z + shift.z) * batch.Res.y + (y + shift.y)) * batch.Res.x + shift.x) * 8L;
                    long to = ((long)z * region.Res.y + y) * rowBytes;
                    Buffer.BlockCopy(all, (int)from, cut, (int)to, rowBytes);
                }
            }
            return cut;
        }

        /// <summary>
        /// Runs the own bake over every region that is not resampled, in Regions order, waiting for
        /// each callback. Progress is the share of cells before and after the region: with 1000 in
        /// total, a 250-cell region after 250 done runs from 0.25 to 0.5. A null result or a scene
        /// change stops it; Held is set for the duration. Then packing is awaited and a lenient
        /// audit logs the outcome.
        /// </summary>
        static IEnumerator BakeCpu(LightVolume volume, bool[] result)
        {
            bool good = true;
            long total = 0L;
            foreach (FinalAscentLightRegion region in Regions)
                total += Baked(region) ? region.Cells : 0L;
            long doneCells = 0L;
            FinalAscentLightBake.Held = true;
            for (int k = 0; good && k < Regions.Count; k++) {
                if (Gone(volume)) {
                    good = false;
                    break;
                }
                FinalAscentLightRegion region = Regions[k];
                if (!Baked(region)) continue;
                byte[] raw = null;
                bool finished = false;
                float started = Time.realtimeSinceStartup;
                float from = (float)doneCells / Math.Max(1L, total);
                float to = (float)(doneCells + region.Cells) / Math.Max(1L, total);
                try {
                    FinalAscentLightBake.RunRegion(volume, region.Offset, region.Res, region.Spacing, from, to, data => {
                        raw = data;
                        finished = true;
                    });
                } catch (Exception ex) {
                    Plugin.Log.LogError($"{Tag} Light region {region.Key}: own bake could not be started - {ex}");
                    finished = true;
                }
                while (!finished)
                    yield return null;
                if (raw == null) {
                    good = false;
                    break;
                }
                Kept(region, raw, k, Time.realtimeSinceStartup - started, null);
                doneCells += region.Cells;
            }
            FinalAscentLightBake.Held = false;
            FinalAscentLightBake.Fraction = good ? 1f : 0f;
            while (good && Packing())
                yield return null;
            good = good && Packed();
            if (good) Audit("own regions", false);
            result[0] = good;
        }

        /// <summary>
        /// A region is baked unless it is the coarse region of a derived block; an out-of-range
        /// block index counts as baked.
        /// </summary>
        static bool Baked(FinalAscentLightRegion region) =>
            region.Fine || region.Block < 0 || region.Block >= Blocks.Count || !Blocks[region.Block].Derived;

        /// <summary>
        /// Logs the region with memory figures, adds its time to the summary and packs the raw
        /// cells on a thread pool task stored in region.Job.
        /// </summary>
        static void Keep(FinalAscentLightRegion region, byte[] raw, int k, float seconds, string note)
        {
            Plugin.Log.LogInfo($"{Tag} Light region {k + 1} of {Regions.Count}: {region.Kind} at slot {region.Block + 1}"
                + $"{(region.Fine ? " (5 m box)" : "")}, {region.Res.x}x{region.Res.y}x{region.Res.z} cells at {region.Spacing:0.#} m from "
                + $"{FinalAscentBuilder.Fmt(region.Offset)}, {region.RawBytes / 1048576.0:0.0} MB, {seconds:F1}s"
                + (note != null ? " (" + note + ")" : "") + "; Unity allocated "
                + $"{UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / 1048576L} MB, {FinalAscentMemory.Line()}.");
            _timings.Append(' ').Append(region.Key).Append(' ').Append(seconds.ToString("F1", CultureInfo.InvariantCulture)).Append('s');
            region.Job = Task.Run(() => FinalAscentLightStore.PackRegion(region, raw));
        }

        /// <summary>
        /// True while any packing job is still running.
        /// </summary>
        static bool Packing()
        {
            foreach (FinalAscentLightRegion region in Regions) {
                if (region.Job != null && !region.Job.IsCompleted) return true;
            }
            return false;
        }

        /// <summary>
        /// Fails on the first faulted job, or on a region not ready after packing; clears each job
        /// it passes.
        /// </summary>
        static bool Packed()
        {
            foreach (FinalAscentLightRegion region in Regions) {
                if (region.Job != null && region.Job.IsFaulted) {
                    Plugin.Log.LogWarning(Tag + " Light region " + region.Key + ": packing failed (" + region.Job.Exception?.GetBaseException().Message + ").");
                    return false;
                }
                region.Job = null;
                if (!region.Ready) return false;
            }
            return true;
        }

        /// <summary>
        /// Draws 20000 cells, each region chosen in proportion to its cell count, and sorts their
        /// opacity into ten buckets of 0.1 (0.37 lands in bucket 3, 1.0 is clamped to 9), with sum
        /// and peak, for FinalAscentLightAudit.Judge. The fixed seed draws the same cells every
        /// time. Non-strict callers always pass, and an exception counts as a pass.
        /// </summary>
        static bool Audit(string who, bool strict)
        {
            try {
                long total = 0L;
                foreach (FinalAscentLightRegion region in Regions)
                    total += region.Cells;
                int samples = 20000;
                int[] buckets = new int[10];
                float sum = 0f;
                float peak = 0f;
                System.Random random = new System.Random(12345);
                for (int i = 0; i < samples; i++) {
                    long index = (long)(random.NextDouble() * total);
                    FinalAscentLightRegion hit = Regions[0];
                    foreach (FinalAscentLightRegion region in Regions) {
                        if (index < region.Cells) {
                            hit = region;
                            break;
                        }
                        index -= region.Cells;
                    }
                    // Clamped to the opacity array in case it is shorter than the region's cell
                    // count.
                    float opacity = hit.Opacity[Math.Min(index, hit.Opacity.Length - 1L)] / 255f;
                    sum += opacity;
                    peak = Mathf.Max(peak, opacity);
                    buckets[Mathf.Clamp((int)(opacity * 10f), 0, 9)]++;
                }
                return FinalAscentLightAudit.Judge(who, $"{Regions.Count} regions", _spacing, buckets, sum, peak, samples, total) || !strict;
            } catch (Exception ex) {
                Plugin.Log.LogWarning(Tag + " Light probe (" + who + ") failed: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Reshapes to the stored spacing first so the lattices match the file, then loads. On
        /// failure it drops partial data and reshapes back to the planned spacing; on success
        /// GoLive installs without saving.
        /// </summary>
        internal static bool TryLoad(LightVolume volume, Dictionary<string, string> head)
        {
            float began = Time.realtimeSinceStartup;
            float stored = FinalAscentLightStore.StoredSpacing(head);
            if (stored > 0f && Mathf.Abs(stored - _spacing) > 0.0001f)
                Shape(stored, false);
            if (!FinalAscentLightStore.LoadRegions(Regions, out string how)) {
                Forget();
                Shape(_base, false);
                return false;
            }
            return GoLive(volume, how, Time.realtimeSinceStartup - began, false);
        }

        /// <summary>
        /// Logs totals, sets the fine budget, saves freshly baked regions and installs a first set
        /// for the viewer, filled synchronously and uploaded in one frame. _fineBudget must be set
        /// before fine sets are sized because Layout clips against it. An exception frees a first
        /// set that is not shown and leaves the regions not live.
        /// </summary>
        static bool GoLive(LightVolume volume, string how, float seconds, bool baked)
        {
            ActiveSet first = null;
            try {
                _volume = volume;
                Driver();
                long cells = 0L;
                long rawBytes = 0L;
                long packedBytes = 0L;
                int boxes = 0;
                foreach (FinalAscentLightRegion region in Regions) {
                    cells += region.Cells;
                    rawBytes += region.RawBytes;
                    packedBytes += region.PackedBytes;
                    if (region.Fine) boxes++;
                }
                long boxCells = BoxCells();
                long coarseSet = 0L;
                foreach (Block block in Blocks)
                    coarseSet = Math.Max(coarseSet, SetBytes(block.Index, false));
                long vramShare = Math.Max(0, SystemInfo.graphicsMemorySize) * 1048576L / FineSetVramShare;
                // Example: 8192 MB of GPU memory gives a 512 MiB share; with a largest coarse set
                // of 100 MiB the budget is max(100, min(256, 300, 512)) = 256 MiB. A reported size
                // of zero gives a zero share, so the budget falls to the coarse size.
                _fineBudget = Math.Max(coarseSet, Math.Min(Math.Min(FineMostBytes, FineOverCoarse * coarseSet), vramShare));
                long fineSet = 0L;
                foreach (Block block in Blocks) {
                    if (block.Fine != null)
                        fineSet = Math.Max(fineSet, SetBytes(block.Index, true));
                }
                Plugin.Log.LogInfo($"{Tag} Light regions {(baked ? "baked" : "loaded from the map cache")} ({how}) in {seconds:F1}s: "
                    + $"{Coarse.Count} block regions at {_spacing:0.#} m + {boxes} boxes at {FineSpacing:0} m, {cells} cells, "
                    + $"raw {rawBytes / 1048576.0:0.0} MB, packed {packedBytes / 1048576.0:0.0} MB in RAM, active set at most "
                    + $"{coarseSet / 1048576.0:0.0} MB on the GPU"
                    + (boxes > 0 ? $", 5 m sets with their neighbours at most {fineSet / 1048576.0:0.0} MB (limit " + $"{_fineBudget / 1048576L} MB)" : "")
                    + $". One box over the whole mountain at {_spacing:0.#} m would be "
                    + $"{boxCells} cells = {boxCells * 8L / 1048576.0:0.0} MB.");
                if (baked) {
                    string file = _file ?? FinalAscentMapCache.CurrentFile;
                    if (file == null)
                        Plugin.Log.LogWarning(Tag + " Light regions not saved: no map file for this build in the map cache.");
                    FinalAscentLightStore.SaveRegions(Regions, how, file);
                }
                Vector3 ear = FinalAscentViewer.Ear;
                // With no block found, the first set is composed for block 0 without its fine
                // region.
                int picked = Pick(ear, -1);
                first = Compose(picked < 0 ? 0 : picked, picked >= 0 && UseFine(picked, ear));
                if (first == null) return false;
                Fill(first);
                if (!Land(first, 0f, false)) {
                    first = null;
                    return false;
                }
                _live = true;
                return true;
            } catch (Exception ex) {
                Plugin.Log.LogError($"{Tag} Light regions could not be installed: {ex}");
                if (first != null && first != _shown) first.Free(false);
                _live = false;
                return false;
            }
        }

        /// <summary>
        /// Cells of one box covering every coarse region at the common spacing, only for comparison
        /// in the log.
        /// </summary>
        static long BoxCells()
        {
            if (Coarse.Count == 0) return 0L;
            Span(Coarse[0], _spacing, out int3 low, out int3 high);
            foreach (FinalAscentLightRegion region in Coarse) {
                Span(region, _spacing, out int3 regionLow, out int3 regionHigh);
                low = math.min(low, regionLow);
                high = math.max(high, regionHigh);
            }
            return Volume(high - low);
        }

        /// <summary>
        /// Each frame: releases everything when the volume is gone, finishes a deferred upload and
        /// returns, lands a completed fill or pauses after a failure, and expires the cached
        /// previous set. Then, every CheckEvery seconds and with nothing pending or landing, it
        /// picks a block and starts a fill. In the void biome an open-sky set replaces any block
        /// set; a set equal to the shown one is skipped, one equal to the cached set is swapped
        /// back without an upload.
        /// </summary>
        internal static void Tick()
        {
            if (!_live) return;
            if (_volume == null) {
                Plugin.Log.LogInfo(Tag + " Light regions: the light volume is gone (scene change) - regions released.");
                Clear(false);
                Blocks.Clear();
                Regions.Clear();
                Coarse.Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (_landing != null) {
                FinishLanding();
                return;
            }
            if (_pending != null && _job != null && _job.IsCompleted) {
                ActiveSet pending = _pending;
                Task job = _job;
                _pending = null;
                _job = null;
                // A damaged segment makes Unpack throw, which faults the task; Damaged then checks
                // for broken regions.
                if (job.IsFaulted || !pending.Filled) {
                    pending.Free(false);
                    Plugin.Log.LogWarning($"{Tag} Light set for slot {pending.Block + 1} failed ({job.Exception?.GetBaseException().Message}) - "
                        + $"the current one stays, next try in {FailPause:0} s.");
                    _nextCheck = now + FailPause;
                    Damaged();
                } else if (!Land(pending, Time.realtimeSinceStartup - _jobStarted, true)) {
                    _nextCheck = now + FailPause;
                }
            }
            if (_previous != null && now > _previousUntil) {
                _previous.Free(false);
                _previous = null;
            }
            if (now < _nextCheck || _pending != null || _landing != null) return;
            _nextCheck = now + CheckEvery;
            Vector3 ear = FinalAscentViewer.Ear;
            if (Peak.VoidBiome.VoidBiomeActive) {
                if (_shown == null || _shown.Parts.Length != 0) {
                    ActiveSet sky = OpenSky(ear);
                    Fill(sky);
                    if (!Land(sky, 0f, false)) _nextCheck = now + FailPause;
                }
                return;
            }
            int block = Pick(ear, _block);
            if (block < 0) return;
            _block = block;
            bool fine = UseFine(block, ear);
            // A fine set needs its region packed; without it the coarse set for the block is used.
            int count = PartsFor(block, fine, true);
            if (count == 0 && fine) {
                fine = false;
                count = PartsFor(block, false, true);
            }
            if (count == 0 || _shown != null && SameParts(_shown.Parts, count)) return;
            if (_previous != null && _previous.Fine == fine && SameParts(_previous.Parts, count) && SwapBack()) return;
            if (fine) {
                if (_shown == null || !_shown.Fine || _shown.Block != block)
                    TellFineEntry(block, ear);
            }
            ActiveSet next = Compose(block, fine);
            if (next == null) return;
            _pending = next;
            _jobStarted = Time.realtimeSinceStartup;
            // Fill runs on the thread pool; Tick touches only _pending and _job until the task has
            // completed.
            _job = Task.Run(() => Fill(next));
        }

        /// <summary>
        /// Once per plan, when any region was marked broken, discards the stored light file so the
        /// next load bakes again.
        /// </summary>
        static void Damaged()
        {
            bool broken = false;
            foreach (FinalAscentLightRegion region in Regions)
                broken |= region.Broken;
            if (!broken || _dropped) return;
            _dropped = true;
            Plugin.Log.LogWarning(Tag + " Light regions: a stored segment is damaged - that region stays out of the light sets, and the stored light file is dropped so the next load bakes it again.");
            FinalAscentLightStore.Discard(_file, "damaged region segment");
        }

        /// <summary>
        /// Compares against Want as left by the last PartsFor; order and identity must both match.
        /// </summary>
        static bool SameParts(FinalAscentLightRegion[] parts, int count)
        {
            if (parts == null || parts.Length != count) return false;
            for (int i = 0; i < count; i++) {
                if (parts[i] != Want[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses the viewer's block in priority order: the smallest block with a ready fine
        /// region within FineEntry of its core; the held block while within its hold distance or
        /// held by the stage; the smallest block whose core, shrunk by Hysteresis, contains the
        /// viewer; else the nearest core. A stage-held block only yields to a fine block that is
        /// not its direct neighbour.
        /// </summary>
        static int Pick(Vector3 at, int current)
        {
            if (Blocks.Count == 0) return -1;
            int stage = StageBlock();
            bool staged = current >= 0 && current < Blocks.Count && current == stage && Around(Blocks[current].Core, at, StageHold);
            int best = -1;
            float smallest = float.MaxValue;
            foreach (Block block in Blocks) {
                if (block.Fine != null && block.Fine.Ready && Around(block.Core, at, FineEntry) && Size(block.Core) < smallest) {
                    best = block.Index;
                    smallest = Size(block.Core);
                }
            }
            if (best >= 0) {
                // Example: holding stage block 4, a fine block 5 returns 4, while a fine block 6
                // returns 6.
                if (!staged || Math.Abs(best - current) != 1) return best;
                return current;
            }
            if (current >= 0 && current < Blocks.Count) {
                Block held = Blocks[current];
                if (staged || Around(held.Core, at, held.Fine != null ? FineHysteresis : Hysteresis)) return current;
            }
            foreach (Block block in Blocks) {
                if (Around(block.Core, at, -Hysteresis) && Size(block.Core) < smallest) {
                    best = block.Index;
                    smallest = Size(block.Core);
                }
            }
            if (best >= 0) return best;
            float nearest = float.MaxValue;
            foreach (Block block in Blocks) {
                float distance = block.Core.SqrDistance(at);
                if (distance < nearest) {
                    nearest = distance;
                    best = block.Index;
                }
            }
            return best;
        }

        /// <summary>
        /// Current stage ordinal in chain builds when it names a block, otherwise -1.
        /// </summary>
        static int StageBlock()
        {
            if (!FinalAscentBuilder.ChainBuild) return -1;
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage == null || stage.Ordinal < 0 || stage.Ordinal >= Blocks.Count) return -1;
            return stage.Ordinal;
        }

        /// <summary>
        /// Fine needs a ready region and the viewer within its core grown by FineHysteresis. An
        /// already shown fine set of this block is kept, or, if clipped, only while the viewer
        /// stays near the fine box and one cell inside the set. A new fine set needs the viewer one
        /// fine cell inside the fine box.
        /// </summary>
        static bool UseFine(int block, Vector3 at)
        {
            Block entry = Blocks[block];
            if (entry.Fine == null || !entry.Fine.Ready || !Around(entry.Core, at, FineHysteresis)) return false;
            ActiveSet shown = _shown;
            if (shown != null && shown.Fine && shown.Block == block) {
                if (!shown.Clipped || Around(entry.Fine.Box, at, FineHysteresis) && Holds(shown, at)) return true;
            }
            return Around(entry.Fine.Box, at, -entry.Fine.Spacing);
        }

        /// <summary>
        /// True when the point lies in the set's box shrunk by one cell on every side, the border
        /// Union adds.
        /// </summary>
        static bool Holds(ActiveSet activeSet, Vector3 at)
        {
            Vector3 min = new Vector3(activeSet.Cell.x + 1, activeSet.Cell.y + 1, activeSet.Cell.z + 1) * activeSet.Spacing;
            Vector3 max = new Vector3(activeSet.Cell.x + activeSet.Res.x - 1, activeSet.Cell.y + activeSet.Res.y - 1, activeSet.Cell.z + activeSet.Res.z - 1) * activeSet.Spacing;
            return at.x >= min.x && at.y >= min.y && at.z >= min.z && at.x <= max.x && at.y <= max.y && at.z <= max.z;
        }

        /// <summary>
        /// Logs how deep the viewer is inside the core, as the smallest distance to a face, and its
        /// height above the core floor.
        /// </summary>
        static void TellFineEntry(int block, Vector3 at)
        {
            Block entry = Blocks[block];
            Vector3 extents = entry.Core.extents;
            Vector3 offset = at - entry.Core.center;
            float depth = Mathf.Min(extents.x - Mathf.Abs(offset.x), Mathf.Min(extents.y - Mathf.Abs(offset.y), extents.z - Mathf.Abs(offset.z)));
            Plugin.Log.LogInfo($"{Tag} Light set: 5 m box of {entry.Kind} slot {block + 1} taken at {depth:F1} m into its core "
                + $"(entry from {-FineSpacing:F0}), viewer {at.y - entry.Core.min.y:F1} m above the core floor (y {at.y:F1}).");
        }

        /// <summary>
        /// Box test with each half extent grown by grow; a negative grow shrinks it, and a box
        /// shrunk past zero contains nothing. Example: an extent of 50 with grow -20 accepts
        /// offsets up to 30.
        /// </summary>
        static bool Around(Bounds box, Vector3 at, float grow)
        {
            Vector3 reach = box.extents + Vector3.one * grow;
            if (reach.x < 0f || reach.y < 0f || reach.z < 0f) return false;
            Vector3 offset = at - box.center;
            return Mathf.Abs(offset.x) <= reach.x && Mathf.Abs(offset.y) <= reach.y && Mathf.Abs(offset.z) <= reach.z;
        }

        /// <summary>
        /// Volume of a box, used to prefer the smallest enclosing block.
        /// </summary>
        static float Size(Bounds box) => box.size.x * box.size.y * box.size.z;

        /// <summary>
        /// Fills Want with neighbours block+2, block-1, block+1 and the block's own coarse region,
        /// drops from the front until the union fits MostSetBytes, and appends the fine region
        /// last. For a fine set that Layout would clip, block+2 is dropped too if still first.
        /// needReady leaves out regions not packed yet; false gives the full set for sizing.
        /// Returns 0 when a required fine region is missing.
        /// </summary>
        static int PartsFor(int block, bool fine, bool needReady)
        {
            Block entry = Blocks[block];
            if (fine) {
                if (entry.Fine == null || !entry.Fine.Ready && needReady) return 0;
            }
            int count = 0;
            foreach (int step in NeighbourSteps) {
                int neighbour = block + step;
                if (neighbour >= 0 && neighbour < Blocks.Count) {
                    if (Blocks[neighbour].Coarse.Ready || !needReady)
                        Want[count++] = Blocks[neighbour].Coarse;
                }
            }
            if (entry.Coarse.Ready || !needReady)
                Want[count++] = entry.Coarse;
            // Example: for block 3 Want starts as 5, 2, 4, 3; if too big, 5 goes, then 2, leaving
            // 4 and 3.
            while (count > 1 && !Fits(count)) {
                for (int i = 0; i < count - 1; i++)
                    Want[i] = Want[i + 1];
                count--;
            }
            if (fine) {
                Want[count++] = entry.Fine;
                if (_fineBudget > 0L && count > 2 && block + 2 < Blocks.Count && Want[0] == Blocks[block + 2].Coarse && FineClipped(count)) {
                    for (int i = 0; i < count - 1; i++)
                        Want[i] = Want[i + 1];
                    count--;
                }
            }
            return count;
        }

        /// <summary>
        /// Whether Layout would clip the current Want as a fine set.
        /// </summary>
        static bool FineClipped(int count)
        {
            Layout(Want, count, true, out float spacing, out int3 cell, out int3 res, out bool clipped);
            return clipped;
        }

        /// <summary>
        /// Measures Want's union at the spacing of its last entry, the block's own region.
        /// </summary>
        static bool Fits(int count)
        {
            Union(Want, count, Want[count - 1].Spacing, out int3 cell, out int3 res);
            return Fits(res, MostSetBytes);
        }

        /// <summary>
        /// The set's bytes at 8 per cell must fit, and no axis may pass MostAxis.
        /// </summary>
        static bool Fits(int3 res, long bytes) =>
            Volume(res) * 8L <= bytes && res.x <= MostAxis && res.y <= MostAxis && res.z <= MostAxis;

        /// <summary>
        /// Box around the parts in cells of the given spacing, padded by one cell on every side.
        /// Example: x spans 10..20 and 15..30 give cell 9 and resolution 22. Returns its cell
        /// count.
        /// </summary>
        static long Union(FinalAscentLightRegion[] parts, int count, float spacing, out int3 cell, out int3 res)
        {
            cell = int3.zero;
            res = int3.zero;
            if (count <= 0) return 0L;
            Span(parts[0], spacing, out int3 low, out int3 high);
            for (int i = 1; i < count; i++) {
                Span(parts[i], spacing, out int3 partLow, out int3 partHigh);
                low = math.min(low, partLow);
                high = math.max(high, partHigh);
            }
            cell = low - 1;
            res = high - low + 2;
            return Volume(res);
        }

        /// <summary>
        /// The set takes the last part's spacing. Coarse sets are a plain union; a fine set whose
        /// padded union exceeds _fineBudget is clipped around the fine region, which stays whole
        /// while the coarse neighbours are trimmed.
        /// </summary>
        static long Layout(FinalAscentLightRegion[] parts, int count, bool fine, out float spacing, out int3 cell, out int3 res, out bool clipped)
        {
            clipped = false;
            cell = int3.zero;
            res = int3.zero;
            spacing = count > 0 ? parts[count - 1].Spacing : FineSpacing;
            if (count <= 0) return 0L;
            if (!fine) return Union(parts, count, spacing, out cell, out res);
            Span(parts[0], spacing, out int3 low, out int3 high);
            for (int i = 1; i < count; i++) {
                Span(parts[i], spacing, out int3 partLow, out int3 partHigh);
                low = math.min(low, partLow);
                high = math.max(high, partHigh);
            }
            if (!Fits(high - low + 2, _fineBudget)) {
                clipped = true;
                Span(parts[count - 1], spacing, out int3 keepLow, out int3 keepHigh);
                Clip(ref low, ref high, keepLow, keepHigh, _fineBudget);
            }
            cell = low - 1;
            res = high - low + 2;
            return Volume(res);
        }

        /// <summary>
        /// Region edges in cells of another spacing, each rounded to the nearest cell with halves
        /// going down. Example: edge 3 at scale 2 gives 6; edge 3 at scale 0.5 gives 1; edge 5 at
        /// scale 0.5 gives 2.
        /// </summary>
        static void Span(FinalAscentLightRegion region, float spacing, out int3 low, out int3 high)
        {
            if (Mathf.Abs(region.Spacing - spacing) < 0.0001f) {
                low = region.Cell;
                high = region.Cell + region.Res;
                return;
            }
            double scale = (double)region.Spacing / spacing;
            low = new int3(First(region.Cell.x, scale), First(region.Cell.y, scale), First(region.Cell.z, scale));
            high = new int3(First(region.Cell.x + region.Res.x, scale), First(region.Cell.y + region.Res.y, scale), First(region.Cell.z + region.Res.z, scale));
        }

        static int First(int edge, double k) => (int)Math.Ceiling(edge * k - 0.5);

        /// <summary>
        /// Binary searches, over 20 halvings, the largest fraction t of the room between keep box
        /// and union that can stay on every side within bytes. t = 0 keeps just the keep box, which
        /// is returned even if it alone does not fit.
        /// </summary>
        static void Clip(ref int3 low, ref int3 high, int3 keepLow, int3 keepHigh, long bytes)
        {
            int3 lowRoom = math.max(keepLow - low, int3.zero);
            int3 highRoom = math.max(high - keepHigh, int3.zero);
            float fits = 0f;
            float fails = 1f;
            for (int i = 0; i < 20; i++) {
                float mid = 0.5f * (fits + fails);
                if (Fits(keepHigh + Share(highRoom, mid) - keepLow + Share(lowRoom, mid) + 2, bytes)) {
                    fits = mid;
                } else {
                    fails = mid;
                }
            }
            low = keepLow - Share(lowRoom, fits);
            high = keepHigh + Share(highRoom, fits);
        }

        /// <summary>
        /// Truncates toward zero, so a fraction keeps only whole cells.
        /// </summary>
        static int3 Share(int3 cells, float t) => new int3((int)(cells.x * t), (int)(cells.y * t), (int)(cells.z * t));

        /// <summary>
        /// Worst-case bytes of the block's set, counting regions that are not ready yet.
        /// </summary>
        static long SetBytes(int block, bool fine)
        {
            int count = PartsFor(block, fine, false);
            if (count <= 0) return 0L;
            return Layout(Want, count, fine, out float spacing, out int3 cell, out int3 res, out bool clipped) * 8L;
        }

        /// <summary>
        /// Builds a set from Want, falling back to coarse when the fine region is missing, with an
        /// uninitialised pixel buffer since Fill overwrites all of it. Sets over int.MaxValue bytes
        /// are refused because the native buffer takes an int length.
        /// </summary>
        static ActiveSet Compose(int block, bool fine)
        {
            int count = PartsFor(block, fine, true);
            if (count == 0 && fine) {
                fine = false;
                count = PartsFor(block, false, true);
            }
            if (count == 0) return null;
            FinalAscentLightRegion[] parts = new FinalAscentLightRegion[count];
            Array.Copy(Want, parts, count);
            long cells = Layout(parts, count, fine, out float spacing, out int3 cell, out int3 res, out bool clipped);
            if (cells * 8L > int.MaxValue) return null;
            return new ActiveSet {
                Block = block, Fine = fine, Clipped = clipped, Spacing = spacing, Cell = cell, Res = res, Parts = parts,
                Data = new NativeArray<byte>((int)(cells * 8L), Allocator.Persistent, NativeArrayOptions.UninitializedMemory)
            };
        }

        /// <summary>
        /// A 4x4x4 set with no parts around the viewer, starting two cells below its cell on each
        /// axis; Fill leaves it all sky.
        /// </summary>
        static ActiveSet OpenSky(Vector3 at)
        {
            float spacing = _spacing > 0f ? _spacing : FineSpacing;
            int3 res = new int3(4, 4, 4);
            return new ActiveSet {
                Block = -1,
                Spacing = spacing,
                Cell = new int3(Mathf.FloorToInt(at.x / spacing), Mathf.FloorToInt(at.y / spacing), Mathf.FloorToInt(at.z / spacing)) - 2,
                Res = res,
                Parts = new FinalAscentLightRegion[0],
                Data = new NativeArray<byte>((int)(Volume(res) * 8L), Allocator.Persistent, NativeArrayOptions.UninitializedMemory)
            };
        }

        /// <summary>
        /// Paints the whole set with the sky, then writes the parts in order so later ones win
        /// where they overlap, the fine region last. A part at the set's spacing lying fully inside
        /// is copied segment by segment; others are resampled, and in a fine set the coarse parts
        /// skip the fine region's box. Filled is set last, so Tick can tell a fill that completed.
        /// </summary>
        static void Fill(ActiveSet activeSet)
        {
            byte[] sky = _skyFill;
            int length = activeSet.Data.Length;
            for (int at = 0; at < length; at += sky.Length)
                NativeArray<byte>.Copy(sky, 0, activeSet.Data, at, Math.Min(sky.Length, length - at));
            FinalAscentLightRegion[] parts = activeSet.Parts;
            int3 keepLow = int3.zero;
            int3 keepHigh = int3.zero;
            if (activeSet.Fine && parts.Length != 0)
                Span(parts[parts.Length - 1], activeSet.Spacing, out keepLow, out keepHigh);
            for (int i = 0; i < parts.Length; i++) {
                FinalAscentLightRegion region = parts[i];
                if (Mathf.Abs(region.Spacing - activeSet.Spacing) < 0.0001f && math.all(region.Cell >= activeSet.Cell) && math.all(region.Cell + region.Res <= activeSet.Cell + activeSet.Res)) {
                    ScatterAll(activeSet, region);
                } else {
                    Resample(activeSet, region, activeSet.Fine && i < parts.Length - 1, keepLow, keepHigh);
                }
            }
            activeSet.Filled = true;
        }

        /// <summary>
        /// Decompresses each packed segment on up to four workers into a pooled buffer and copies
        /// it into the set; the last segment may be shorter.
        /// </summary>
        static void ScatterAll(ActiveSet activeSet, FinalAscentLightRegion region)
        {
            int segment = FinalAscentLightStore.SegmentBytes;
            Parallel.For(0, region.Rgba.Length, Workers, i => {
                int length = (int)Math.Min(segment, region.RawBytes - (long)i * segment);
                byte[] buffer = Pool.Rent(segment);
                try {
                    Unpack(region, i, buffer, length);
                    Scatter(activeSet, region, (long)i * segment, buffer, length);
                } finally {
                    Pool.Return(buffer);
                }
            });
        }

        /// <summary>
        /// Any failure or exception marks the region broken and throws, which faults the fill so
        /// Tick drops that set.
        /// </summary>
        static void Unpack(FinalAscentLightRegion region, int i, byte[] buffer, int want)
        {
            bool ok;
            try {
                ok = FinalAscentLightStore.Inflate(region.Rgba[i], buffer, 0, want);
            } catch (Exception) {
                ok = false;
            }
            if (!ok) {
                region.Broken = true;
                throw new InvalidOperationException($"segment {i} of region {region.Key} damaged");
            }
        }

        /// <summary>
        /// Converts every 16-bit pattern once, 65536 entries, for the Halves lookup.
        /// </summary>
        static float[] HalfTable()
        {
            float[] table = new float[65536];
            for (int i = 0; i < table.Length; i++)
                table[i] = math.f16tof32((uint)i);
            return table;
        }

        /// <summary>
        /// Clips the region's span to the set minus its border cell, builds per-axis index and
        /// weight tables, then walks z planes in runs whose source segments number at most
        /// ResampleWindow. Segments are decompressed in parallel into pooled buffers, released once
        /// behind the run and all returned at the end, even on failure. Example: 65536-byte
        /// segments give shift 16 and mask 65535.
        /// </summary>
        static void Resample(ActiveSet activeSet, FinalAscentLightRegion region, bool under, int3 keepLow, int3 keepHigh)
        {
            Span(region, activeSet.Spacing, out int3 low, out int3 high);
            low = math.max(low, activeSet.Cell + 1);
            high = math.min(high, activeSet.Cell + activeSet.Res - 1);
            if (math.any(high <= low)) return;
            double scale = (double)activeSet.Spacing / region.Spacing;
            Axis(low.y, high.y, scale, region.Cell.y, region.Res.y, out int[] y0, out int[] y1, out float[] wy);
            Axis(low.z, high.z, scale, region.Cell.z, region.Res.z, out int[] z0, out int[] z1, out float[] wz);
            Resampler read = new Resampler { Low = low.x };
            Axis(low.x, high.x, scale, region.Cell.x, region.Res.x, out read.X0, out read.X1, out read.Wx);
            int segment = FinalAscentLightStore.SegmentBytes;
            if (segment <= 0 || (segment & (segment - 1)) != 0)
                throw new InvalidOperationException($"light segment size {segment} is not a power of two");
            while (1 << read.Shift < segment)
                read.Shift++;
            read.Mask = segment - 1;
            long plane = (long)region.Res.x * region.Res.y * 8L;
            long rowBytes = region.Res.x * 8L;
            // First and last segment the whole clip touches; Segs is indexed relative to First.
            read.First = (int)(z0[0] * plane >> read.Shift);
            int last = (int)((z1[z1.Length - 1] + 1) * plane - 1L >> read.Shift);
            read.Segs = new byte[last - read.First + 1][];
            try {
                int released = read.First;
                int next;
                for (int z = low.z; z < high.z; z = next) {
                    int firstSeg = (int)(z0[z - low.z] * plane >> read.Shift);
                    int lastSeg = (int)((z1[z - low.z] + 1) * plane - 1L >> read.Shift);
                    // A run always takes at least one plane, even when that plane alone spans more
                    // than the window.
                    for (next = z + 1; next < high.z; next++) {
                        int reach = (int)((z1[next - low.z] + 1) * plane - 1L >> read.Shift);
                        if (reach - firstSeg + 1 > ResampleWindow) break;
                        lastSeg = reach;
                    }
                    // Source planes only move forward with z, so segments before this run's first
                    // are never read again.
                    for (; released < firstSeg; released++) {
                        byte[] old = read.Segs[released - read.First];
                        read.Segs[released - read.First] = null;
                        if (old != null) Pool.Return(old);
                    }
                    Parallel.For(firstSeg, lastSeg + 1, Workers, i => {
                        if (read.Segs[i - read.First] != null) return;
                        byte[] buffer = Pool.Rent(segment);
                        read.Segs[i - read.First] = buffer;
                        Unpack(region, i, buffer, (int)Math.Min(segment, region.RawBytes - (long)i * segment));
                    });
                    ResamplePlanes(activeSet, read, z, next, low, high, z0, z1, wz, y0, y1, wy, plane, rowBytes, under, keepLow, keepHigh);
                }
            } finally {
                foreach (byte[] buffer in read.Segs) {
                    if (buffer != null) Pool.Return(buffer);
                }
            }
        }

        /// <summary>
        /// Each z plane of the run goes to its own worker with its own row buffer; where a plane
        /// and row cross the keep box, only the x parts left and right of it are written.
        /// </summary>
        static void ResamplePlanes(ActiveSet activeSet, Resampler read, int start, int end, int3 low, int3 high, int[] z0, int[] z1, float[] wz, int[] y0, int[] y1, float[] wy, long plane, long rowBytes, bool under, int3 keepLow, int3 keepHigh)
        {
            Parallel.For(start, end, Workers, z => {
                int zi = z - low.z;
                long planeA = z0[zi] * plane;
                long planeB = z1[zi] * plane;
                bool keepPlane = under && z >= keepLow.z && z < keepHigh.z;
                byte[] row = new byte[(high.x - low.x) * 8];
                for (int y = low.y; y < high.y; y++) {
                    int yi = y - low.y;
                    long y0z0 = planeA + y0[yi] * rowBytes;
                    long y1z0 = planeA + y1[yi] * rowBytes;
                    long y0z1 = planeB + y0[yi] * rowBytes;
                    long y1z1 = planeB + y1[yi] * rowBytes;
                    if (keepPlane && y >= keepLow.y && y < keepHigh.y) {
                        Put(activeSet, read, y0z0, y1z0, y0z1, y1z1, wy[yi], wz[zi], low.x, Math.Min(high.x, keepLow.x), y, z, row);
                        Put(activeSet, read, y0z0, y1z0, y0z1, y1z1, wy[yi], wz[zi], Math.Max(low.x, keepHigh.x), high.x, y, z, row);
                    } else {
                        Put(activeSet, read, y0z0, y1z0, y0z1, y1z1, wy[yi], wz[zi], low.x, high.x, y, z, row);
                    }
                }
            });
        }

        /// <summary>
        /// Interpolates one x run and copies it to its place in the set, laid out x first, then y,
        /// then z.
        /// </summary>
        static void Put(ActiveSet activeSet, Resampler read, long y0z0, long y1z0, long y0z1, long y1z1, float fy, float fz, int from, int to, int y, int z, byte[] row)
        {
            if (to <= from) return;
            read.Row(y0z0, y1z0, y0z1, y1z1, fy, fz, from, to, row);
            long at = (((long)(z - activeSet.Cell.z) * activeSet.Res.y + (y - activeSet.Cell.y)) * activeSet.Res.x + (from - activeSet.Cell.x)) * 8L;
            NativeArray<byte>.Copy(row, 0, activeSet.Data, (int)at, (to - from) * 8);
        }

        /// <summary>
        /// For each set cell, the source position of its centre in region cells, the lower and
        /// upper neighbours clamped to the region, and the fraction between. Example: scale 2,
        /// region cell 0, set cell 3: 3.5*2-0.5 = 6.5, so 6 and 7 with weight 0.5. At an edge both
        /// indices clamp to the same cell and the weight no longer matters.
        /// </summary>
        static void Axis(int from, int to, double k, int cell, int res, out int[] lower, out int[] upper, out float[] weight)
        {
            int count = to - from;
            lower = new int[count];
            upper = new int[count];
            weight = new float[count];
            for (int i = 0; i < count; i++) {
                double source = (from + i + 0.5) * k - 0.5 - cell;
                int floor = (int)Math.Floor(source);
                lower[i] = Mathf.Clamp(floor, 0, res - 1);
                upper[i] = Mathf.Clamp(floor + 1, 0, res - 1);
                weight[i] = (float)(source - floor);
            }
        }

        /// <summary>
        /// Maps a byte range of the region's raw cells, which may start or end mid-row, onto rows
        /// of the set using the cell shifts; each row is contiguous in both.
        /// </summary>
        static void Scatter(ActiveSet activeSet, FinalAscentLightRegion region, long start, byte[] buffer, int length)
        {
            long rowBytes = region.Res.x * 8L;
            long end = start + length;
            long firstRow = start / rowBytes;
            long lastRow = (end - 1L) / rowBytes;
            int shiftX = region.Cell.x - activeSet.Cell.x;
            int shiftY = region.Cell.y - activeSet.Cell.y;
            int shiftZ = region.Cell.z - activeSet.Cell.z;
            for (long row = firstRow; row <= lastRow; row++) {
                long rowStart = row * rowBytes;
                long from = Math.Max(start, rowStart);
                long to = Math.Min(end, rowStart + rowBytes);
                int y = (int)(row % region.Res.y) + shiftY;
                long at = (((long)((int)(row / region.Res.y) + shiftZ) * activeSet.Res.y + y) * activeSet.Res.x + shiftX) * 8L + (from - rowStart);
                NativeArray<byte>.Copy(buffer, (int)(from - start), activeSet.Data, (int)at, (int)(to - from));
            }
        }

        /// <summary>
        /// Frees the cached previous set, creates a half-float texture, copies the set's pixels in
        /// and releases its buffer. With split, Apply waits for the next Tick through _landing;
        /// otherwise it uploads now, dropping the CPU copy, and installs. On an exception Failed
        /// decides whether the set still counts as landed.
        /// </summary>
        static bool Land(ActiveSet activeSet, float seconds, bool split = false)
        {
            if (_previous != null) {
                _previous.Free(false);
                _previous = null;
            }
            Stopwatch watch = Stopwatch.StartNew();
            _copyMs = 0d;
            try {
                Texture3D tex = NewSetTexture(activeSet.Res);
                tex.name = "FA_LightSet";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                activeSet.Tex = tex;
                tex.SetPixelData(activeSet.Data, 0, 0);
                activeSet.Data.Dispose();
                if (split) {
                    _copyMs = watch.Elapsed.TotalMilliseconds;
                    _landing = activeSet;
                    _landingSeconds = seconds;
                    return true;
                }
                tex.Apply(false, true);
                _uploadMs = watch.Elapsed.TotalMilliseconds;
                _uploadMax = Math.Max(_uploadMax, _uploadMs);
                Install(_volume, activeSet);
            } catch (Exception ex) {
                if (!Failed(activeSet, ex)) return false;
            }
            return Landed(activeSet, seconds);
        }

        /// <summary>
        /// Second half of a split upload: applies and installs the stored set; on failure or a
        /// refused landing Tick waits FailPause.
        /// </summary>
        static void FinishLanding()
        {
            ActiveSet landing = _landing;
            float seconds = _landingSeconds;
            _landing = null;
            Stopwatch watch = Stopwatch.StartNew();
            try {
                landing.Tex.Apply(false, true);
                _uploadMs = _copyMs + watch.Elapsed.TotalMilliseconds;
                _uploadMax = Math.Max(_uploadMax, _uploadMs);
                Install(_volume, landing);
            } catch (Exception ex) {
                if (!Failed(landing, ex)) {
                    _nextCheck = Time.unscaledTime + FailPause;
                    return;
                }
            }
            if (!Landed(landing, seconds))
                _nextCheck = Time.unscaledTime + FailPause;
        }

        /// <summary>
        /// Logs the failure; if the volume already shows this set's texture it counts as landed,
        /// otherwise the set is freed.
        /// </summary>
        static bool Failed(ActiveSet activeSet, Exception ex)
        {
            bool installed = _volume != null && activeSet.Tex != null && _volume.lightMapData.Uncompressed == activeSet.Tex;
            Plugin.Log.LogWarning($"{Tag} Light set for slot {activeSet.Block + 1} could not be uploaded ({ex.Message}) - "
                + (installed ? "kept as it is." : $"the current one stays, next try in {FailPause:0} s."));
            if (!installed) activeSet.Free(false);
            return installed;
        }

        /// <summary>
        /// Makes the set the shown one, retires the old one and logs at most once per LogEvery
        /// seconds, counting swaps in between; a void set always logs and resets the timer.
        /// </summary>
        static bool Landed(ActiveSet activeSet, float seconds)
        {
            ActiveSet old = _shown;
            _shown = activeSet;
            _block = activeSet.Block;
            Retire(old, activeSet);
            _most = Math.Max(_most, activeSet.Bytes);
            float now = Time.realtimeSinceStartup;
            if (activeSet.Block < 0) {
                Plugin.Log.LogInfo(Tag + " Light set: Void - open sky.");
                _lastLog = -1000f;
                return true;
            }
            if (now - _lastLog < LogEvery) {
                _quiet++;
                return true;
            }
            _lastLog = now;
            Block block = Blocks[activeSet.Block];
            Plugin.Log.LogInfo($"{Tag} Light set: {block.Kind} at slot {block.Index + 1} - "
                + (activeSet.Fine
                    ? $"its {FineSpacing:0} m box over {activeSet.Parts.Length - 1} region(s) resampled to {activeSet.Spacing:0.#} m" + (activeSet.Clipped ? " (clipped to the limit)" : "")
                    : $"{activeSet.Parts.Length} region(s) at {activeSet.Spacing:0.#} m")
                + $", {activeSet.Res.x}x{activeSet.Res.y}x{activeSet.Res.z} = {activeSet.Bytes / 1048576.0:0.0} MB on the GPU (largest so far "
                + $"{_most / 1048576.0:0.0} MB), ready after {seconds * 1000f:0} ms, upload {_uploadMs:0} ms"
                + (_copyMs > 0d ? $" (copy {_copyMs:0}, then upload in the next frame)" : "")
                + $" (max {_uploadMax:0} " + "since the last line)"
                + (_quiet > 0 ? $" ({_quiet} swap(s) since the last line)." : "."));
            _quiet = 0;
            _uploadMax = 0d;
            return true;
        }

        /// <summary>
        /// Creates an uninitialised, not yet uploaded RGBA half texture, falling back to the plain
        /// format constructor if that throws.
        /// </summary>
        static Texture3D NewSetTexture(int3 res)
        {
            try {
                return new Texture3D(res.x, res.y, res.z, GraphicsFormat.R16G16B16A16_SFloat, TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate);
            } catch (Exception) {
                return new Texture3D(res.x, res.y, res.z, TextureFormat.RGBAHalf, false);
            }
        }

        /// <summary>
        /// The old set stays in video memory as _previous for KeepPrevious seconds when it has a
        /// texture and parts and old plus new bytes, times four, fit the reported GPU memory;
        /// otherwise it is freed. Example: 4096 MB with sets of 300 and 400 MB gives 2800, so it is
        /// kept.
        /// </summary>
        static void Retire(ActiveSet old, ActiveSet now)
        {
            if (old == null || old == now) return;
            long vram = Math.Max(0, SystemInfo.graphicsMemorySize) * 1048576L;
            if (old.Tex != null && old.Parts.Length != 0 && (old.Bytes + now.Bytes) * KeepVramShare <= vram) {
                if (_previous != null && _previous != old) _previous.Free(false);
                _previous = old;
                _previousUntil = Time.unscaledTime + KeepPrevious;
                return;
            }
            old.Free(false);
        }

        /// <summary>
        /// Installs the cached previous set again without an upload. If installing throws, the
        /// cached set is freed, the shown set reinstalled, and false makes Tick compose the set
        /// anew.
        /// </summary>
        static bool SwapBack()
        {
            ActiveSet previous = _previous;
            try {
                Install(_volume, previous);
            } catch (Exception ex) {
                Plugin.Log.LogWarning($"{Tag} Light set for slot {previous.Block + 1} could not be swapped back ({ex.Message}) - it is rebuilt.");
                _previous = null;
                previous.Free(false);
                if (_shown != null) Install(_volume, _shown);
                return false;
            }
            ActiveSet old = _shown;
            _previous = null;
            _shown = previous;
            _block = previous.Block;
            Retire(old, previous);
            float now = Time.realtimeSinceStartup;
            if (now - _lastLog >= LogEvery) {
                _lastLog = now;
                Plugin.Log.LogInfo($"{Tag} Light set: slot {previous.Block + 1} swapped back from video memory (no upload)"
                    + (_quiet > 0 ? $" ({_quiet} swap(s) since the last line)." : "."));
                _quiet = 0;
            } else {
                _quiet++;
            }
            return true;
        }

        /// <summary>
        /// Puts the set's texture into the volume's light map and sets the grid and the global
        /// shader values describing it. The map is read into an object, the field set on it and the
        /// object assigned back, so the change reaches the volume whether the map is a class or a
        /// struct.
        /// </summary>
        static void Install(LightVolume volume, ActiveSet activeSet)
        {
            Vector3 offset = activeSet.Offset;
            if (MapSlot != null) {
                object map = volume.lightMapData;
                MapSlot.SetValue(map, activeSet.Tex);
                volume.lightMapData = (Peak.CompressableLightMap)map;
            }
            volume.gridRes = new uint3((uint)activeSet.Res.x, (uint)activeSet.Res.y, (uint)activeSet.Res.z);
            volume.gridOffset = offset;
            volume.gridCenter = offset + 0.5f * activeSet.Spacing * new Vector3(activeSet.Res.x, activeSet.Res.y, activeSet.Res.z);
            volume.raySpacing = activeSet.Spacing;
            Shader.SetGlobalVector("_GridRes", new Vector4(activeSet.Res.x, activeSet.Res.y, activeSet.Res.z));
            Shader.SetGlobalFloat("_RaySpacing", activeSet.Spacing);
            Shader.SetGlobalVector("_GridOffset", offset);
            Shader.SetGlobalTexture("_LightMap", activeSet.Tex);
        }

        /// <summary>
        /// Returns the sky scaled by opacity at a point: the shown set's parts are searched from
        /// the last, then every coarse region, and outside all of them, or in open sky, the full
        /// sky. False only when not live, nothing is shown or another volume asks.
        /// </summary>
        internal static bool TrySample(LightVolume volume, Vector3 at, out Color color)
        {
            color = default(Color);
            ActiveSet shown = _shown;
            if (!_live || shown == null || !ReferenceEquals(volume, _volume)) return false;
            FinalAscentLightRegion[] parts = shown.Parts;
            if (parts.Length == 0) {
                color = new Color(_sky.r, _sky.g, _sky.b, 1f);
                return true;
            }
            for (int i = parts.Length - 1; i >= 0; i--) {
                if (Opaque(parts[i], at, out color)) return true;
            }
            for (int i = Coarse.Count - 1; i >= 0; i--) {
                if (Opaque(Coarse[i], at, out color)) return true;
            }
            color = new Color(_sky.r, _sky.g, _sky.b, 1f);
            return true;
        }

        /// <summary>
        /// Maps the region's opacity byte from 0..255 to 0..1 and scales the sky colour by it;
        /// false when the region has no opacity or the point is outside it.
        /// </summary>
        static bool Opaque(FinalAscentLightRegion region, Vector3 at, out Color color)
        {
            byte[] opacity = region.Opacity;
            long index = opacity != null ? region.IndexOf(at) : -1L;
            if (index < 0L) {
                color = default(Color);
                return false;
            }
            float shade = opacity[index] / 255f;
            color = new Color(_sky.r * shade, _sky.g * shade, _sky.b * shade, shade);
            return true;
        }

        /// <summary>
        /// 65536 bytes of 8192 identical cells, each four little-endian half floats: sky red,
        /// green, blue and an alpha of 1.
        /// </summary>
        static byte[] SkyFill(Color sky)
        {
            byte[] fill = new byte[65536];
            uint r = math.f32tof16(sky.r);
            uint g = math.f32tof16(sky.g);
            uint b = math.f32tof16(sky.b);
            uint a = math.f32tof16(1f);
            for (int i = 0; i < fill.Length; i += 8) {
                fill[i] = (byte)r;
                fill[i + 1] = (byte)(r >> 8);
                fill[i + 2] = (byte)g;
                fill[i + 3] = (byte)(g >> 8);
                fill[i + 4] = (byte)b;
                fill[i + 5] = (byte)(b >> 8);
                fill[i + 6] = (byte)a;
                fill[i + 7] = (byte)(a >> 8);
            }
            return fill;
        }

        /// <summary>
        /// Per-block layout data. Core and FineCore are world bounds grown from renderers, with
        /// Measured and FineMeasured telling whether any did; FineStatic is the planned 5 m box. A
        /// partner block does not register its root as an owner, and Derived means its coarse
        /// region is resampled from the fine one.
        /// </summary>
        sealed class Block
        {
            internal int Index;
            internal ChainKind Kind;
            internal GameObject Root;
            internal GameObject Terrain;
            internal bool Partner;
            internal Vector3 Offset;
            internal Bounds Core;
            internal bool Measured;
            internal FinalAscentLightRegion Coarse;
            internal FinalAscentLightRegion Fine;
            internal bool OwnFine;
            internal Bounds FineStatic;
            internal Bounds FineCore;
            internal bool FineMeasured;
            internal bool Derived;
        }

        /// <summary>
        /// A union of regions on one lattice, filled on a worker into Data and then moved into Tex;
        /// for block sets Cell and Res include the one-cell border. Filled is volatile because the
        /// fill task writes it and Tick reads it.
        /// </summary>
        sealed class ActiveSet
        {
            internal int Block;
            internal bool Fine;
            internal bool Clipped;
            internal float Spacing;
            internal int3 Cell;
            internal int3 Res;
            internal FinalAscentLightRegion[] Parts;
            internal NativeArray<byte> Data;
            internal Texture3D Tex;
            internal volatile bool Filled;

            internal long Bytes => (long)Res.x * Res.y * Res.z * 8L;

            internal Vector3 Offset => new Vector3(Cell.x * Spacing, Cell.y * Spacing, Cell.z * Spacing);

            /// <summary>
            /// Disposes the native buffer if it still exists and destroys the texture unless
            /// keepTexture is set for a texture still in the volume.
            /// </summary>
            internal void Free(bool keepTexture)
            {
                if (Data.IsCreated) Data.Dispose();
                if (Tex != null && !keepTexture) Object.Destroy(Tex);
                Tex = null;
            }
        }

        /// <summary>
        /// One GPU pass: the box baked, the regions cut from it, Z chunks needed for the lamp
        /// count, and for a split region its job, part number, lights and their reach box. Sky
        /// false blacks out the sky for the pass.
        /// </summary>
        sealed class Batch
        {
            internal int3 Cell;
            internal int3 Res;
            internal float Spacing;
            internal int Chunks;
            internal SplitJob Split;
            internal int Part;
            internal HashSet<BakedVolumeLight> Lights;
            internal Vector3 LightMin;
            internal Vector3 LightMax;
            internal readonly List<FinalAscentLightRegion> Parts = new List<FinalAscentLightRegion>();
            internal bool Sky = true;

            internal long Cells => (long)Res.x * Res.y * Res.z;

            internal Vector3 Offset => new Vector3(Cell.x * Spacing, Cell.y * Spacing, Cell.z * Spacing);
        }

        /// <summary>
        /// Shared by all passes of one split region: the running sum, the chain of add tasks and
        /// the total time.
        /// </summary>
        sealed class SplitJob
        {
            internal FinalAscentLightRegion Region;
            internal int Passes;
            internal byte[] Into;
            internal Task Sum;
            internal float Seconds;
        }

        /// <summary>
        /// Reads half-float cells from a window of decompressed segments; Shift and Mask split a
        /// byte offset into segment index and offset within it, First is the index held in Segs[0],
        /// and Low is the set x where the x tables start.
        /// </summary>
        sealed class Resampler
        {
            internal byte[][] Segs;
            internal int First;
            internal int Shift;
            internal long Mask;
            internal int Low;
            internal int[] X0;
            internal int[] X1;
            internal float[] Wx;

            /// <summary>
            /// Trilinear interpolation per set cell: eight corner cells mixed in x, then y, then z,
            /// for each of four half-float channels. Cells start at multiples of 8 bytes, so with a
            /// power-of-two segment of at least 8 bytes each cell lies in one segment.
            /// </summary>
            internal void Row(long y0z0, long y1z0, long y0z1, long y1z1, float fy, float fz, int from, int to, byte[] row)
            {
                float[] halves = Halves;
                int at = 0;
                for (int x = from; x < to; x++) {
                    int xi = x - Low;
                    long x0 = X0[xi] * 8L;
                    long x1 = X1[xi] * 8L;
                    float fx = Wx[xi];
                    byte[] s000 = Seg(y0z0 + x0, out int o000);
                    byte[] s100 = Seg(y0z0 + x1, out int o100);
                    byte[] s010 = Seg(y1z0 + x0, out int o010);
                    byte[] s110 = Seg(y1z0 + x1, out int o110);
                    byte[] s001 = Seg(y0z1 + x0, out int o001);
                    byte[] s101 = Seg(y0z1 + x1, out int o101);
                    byte[] s011 = Seg(y1z1 + x0, out int o011);
                    byte[] s111 = Seg(y1z1 + x1, out int o111);
                    for (int c = 0; c < 8; c += 2) {
                        float near = Lerp(Lerp(H(halves, s000, o000 + c), H(halves, s100, o100 + c), fx), Lerp(H(halves, s010, o010 + c), H(halves, s110, o110 + c), fx), fy);
                        float far = Lerp(Lerp(H(halves, s001, o001 + c), H(halves, s101, o101 + c), fx), Lerp(H(halves, s011, o011 + c), H(halves, s111, o111 + c), fx), fy);
                        uint half = math.f32tof16(Lerp(near, far, fz));
                        row[at + c] = (byte)half;
                        row[at + c + 1] = (byte)(half >> 8);
                    }
                    at += 8;
                }
            }

            /// <summary>
            /// Splits a byte offset into its window segment and the offset inside it.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            byte[] Seg(long offset, out int within)
            {
                within = (int)(offset & Mask);
                return Segs[(int)(offset >> Shift) - First];
            }

            /// <summary>
            /// Reads a little-endian half and converts it through the table.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static float H(float[] halves, byte[] seg, int at) => halves[seg[at] | seg[at + 1] << 8];

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static float Lerp(float from, float to, float t) => from + (to - from) * t;
        }
    }
}
