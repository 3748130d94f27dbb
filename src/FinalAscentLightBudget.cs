/*
 * Plans how the GPU light volume bake is split so that it fits in memory and a crash during it
 * leads to a more careful next start. Plot counts bakeable triangles and vertices, compares the
 * estimated video memory need with a third of the card's reported memory to pick a chunk count,
 * then lets Ladder apply a remembered proven level and any leftover crash breadcrumb, and Fit
 * trims voxels per dispatch or adds chunks on shared-memory adapters. Arm writes the breadcrumb
 * with the plan before a bake, and Disarm or a normal quit removes it, so a breadcrumb found at
 * the next planning means that bake never finished. Further helpers size the light map grid and
 * coarsen its spacing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Mathematics;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Memory budget for the light volume bake. The GPU bake is split into chunks, and rays and voxels per dispatch
/// are lowered when video or system memory is tight. A breadcrumb file marks a running bake; if the game dies
/// during the bake, the next start finds it and plans more carefully. A proven level of this machine is read
/// from the state folder and used as the starting point.
/// </summary>
internal static partial class FinalAscentLightBudget
{
    private const string Tag = "[FinalAscent]";

    // Bytes of acceleration structure, build scratch and positions per triangle or vertex.
    private const long BvhPerTriangle = 64;
    /// <summary>
    /// Counted only by the compute path; the hardware path on a shared adapter adds only BVH and
    /// position bytes.
    /// </summary>
    private const long ScratchPerTriangle = 20;
    private const long PositionPerVertex = 12;
    /// <summary>
    /// Fraction of reported video memory one chunk may use; an 8192 MB card allows (long)(8192 *
    /// 0.33) = 2703 MB per chunk.
    /// </summary>
    private const float Share = 0.33f;
    /// <summary>
    /// In MB; compared with triangles * 64 bytes converted to MB in Plot.
    /// </summary>
    private const long MostPerBuffer = 1_500;
    /// <summary>
    /// Upper clamp for every chunk count, including the doublings in Fit and Ladder.
    /// </summary>
    private const int MostChunks = 32;
    /// <summary>
    /// Chunk count forced when HardwareRisk returns a reason.
    /// </summary>
    private const int CarefulHardwareChunks = 4;
    /// <summary>
    /// Lower clamp when Ladder lowers rays from a proven level or after a crash.
    /// </summary>
    internal const int FewestRays = 16;
    /// <summary>
    /// System memory per voxel of a compute dispatch, counted in HostMb only on shared adapters.
    /// </summary>
    internal const long TraceScratchPerVoxel = 256;
    /// <summary>
    /// Starting voxels per dispatch on a shared adapter; a dedicated card starts at 500,000.
    /// </summary>
    private const int SharedVoxels = 125_000;
    /// <summary>
    /// Smallest voxels per dispatch that halving may reach, unless _plane is larger.
    /// </summary>
    private const int FewestVoxels = 15_625;
    /// <summary>
    /// Reserves in MB: Fit compares need plus the reserve with free commit, and on a shared adapter
    /// need plus 64 MB with free RAM.
    /// </summary>
    private const long SharedReserveMb = 1_024;
    private const long DedicatedReserveMb = 512;
    private const long SharedRamReserveMb = 64;
    private const long CpuReserveMb = 256;
    /// <summary>
    /// Ray cap applied whenever a plan runs in more than one chunk.
    /// </summary>
    internal const int CarefulRays = 64;
    private const string Breadcrumb = "lightbake.compute.attempt";
    private const string HardwareBreadcrumb = "lightbake.hardware.attempt";
    private const string ProvenFile = "lightbake.compute.works";
    private const string ProvenHardwareFile = "lightbake.hardware.works";
    private const int RelaxAfter = 3;
    private const int RelaxDoublings = 3;
    /// <summary>
    /// 512 MiB, the light map size above which FitSpacing and FitTotal coarsen the grid.
    /// </summary>
    internal const long MostMapBytes = 536_870_912;
    internal const float MostSpacing = 10f;
    /// <summary>
    /// Once any axis reaches this many cells, FitSpacing coarsens by at least a factor of 1.25.
    /// </summary>
    private const uint MostCells = 2040;
    /// <summary>
    /// Coarsened spacing is rounded up to a multiple of half a metre.
    /// </summary>
    private const float SpacingStep = 0.5f;
    /// <summary>
    /// Most SetSize repeats in the fit patch, since one coarsening may still leave the map too
    /// large.
    /// </summary>
    internal const int FitRounds = 3;

    // Whether a breadcrumb is currently written for a running bake.
    private static bool _armed;
    /// <summary>
    /// Which breadcrumb file, compute or hardware, the current arm refers to; Ladder sets it too,
    /// so Disarm deletes that path's file.
    /// </summary>
    private static bool _crumbHardware;
    /// <summary>
    /// Keeps the breadcrumb write warning to one per session.
    /// </summary>
    private static bool _armFailTold;
    /// <summary>
    /// In MB; a smaller card makes a single-piece hardware bake count as risky.
    /// </summary>
    private const int SmallVram = 7_500;

    // Voxels per dispatch never go below this (set per plan).
    private static long _plane;

    private const long CpuBytesPerCell = 32;
    /// <summary>
    /// A lean CPU bake counts ray flights at a quarter of their full size.
    /// </summary>
    internal const int CpuLeanDivisor = 4;
    internal static bool Armed => _armed;
    /// <summary>
    /// Removing the handler first keeps repeated Install calls from subscribing OnQuit twice.
    /// </summary>
    internal static void Install()
    {
        Application.quitting -= OnQuit;
        Application.quitting += OnQuit;
    }

    // A clean quit is no crash: remove the breadcrumb.
    private static void OnQuit()
    {
        if (_armed)
        {
            Disarm();
        }
    }

    /// <summary>
    /// Null when the state store throws; callers treat null as having no state folder and skip the
    /// file.
    /// </summary>
    private static string Where(string name)
    {
        try
        {
            return FinalAscentStore.State(name);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Separate files per path, so a crash in one path does not make the other one careful.
    /// </summary>
    private static string Crumb(bool hardware) => Where(hardware ? HardwareBreadcrumb : Breadcrumb);

    // Reads "key=value;key=value" with integer values.
    private static Dictionary<string, int> Fields(string path)
    {
        var fields = new Dictionary<string, int>();
        foreach (var part in File.ReadAllText(path).Split(';'))
        {
            var pair = part.Split('=');
            if (pair.Length == 2 && int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                fields[pair[0].Trim()] = value;
            }
        }

        return fields;
    }

    internal static void Arm(Plan plan)
    {
        // True when nothing is armed or the path changed; only then is the slower write-through
        // used, and later updates of the same bake (for example a new At) overwrite the file
        // plainly.
        var first = !_armed || _crumbHardware != plan.Hardware;
        // Set before the write, so Disarm and OnQuit still run even if the breadcrumb could not be
        // written.
        _armed = true;
        _crumbHardware = plan.Hardware;
        try
        {
            var breadcrumb = Crumb(plan.Hardware);
            if (breadcrumb == null)
            {
                throw new IOException("no state folder");
            }

            // Keys must match what Ladder reads back through Fields; turn is absent, so rearming
            // clears an earlier turn=1 marker.
            var text = $"chunks={plan.Chunks};rays={plan.Rays};voxels={plan.Voxels};at={plan.At}";
            if (first)
            {
                Write(breadcrumb, text);
            }
            else
            {
                File.WriteAllText(breadcrumb, text);
            }
        }
        catch (Exception failed)
        {
            if (!_armFailTold)
            {
                _armFailTold = true;
                Plugin.Log.LogWarning($"{Tag} Crash breadcrumb could not be written ({failed.Message}) - a crash in this bake will not make the next start more careful.");
            }
        }
    }

    // Written through to disk, so the breadcrumb survives a hard crash right after.
    private static void Write(string path, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        // FileMode.Create truncates an older breadcrumb; WriteThrough together with Flush(true)
        // pushes the bytes to disk before the bake starts.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
    }

    internal static void Disarm()
    {
        // Cleared first so OnQuit does not repeat the delete; a failed delete is ignored and only
        // makes the next start more careful.
        _armed = false;
        try
        {
            var breadcrumb = Crumb(_crumbHardware);
            if (breadcrumb != null && File.Exists(breadcrumb))
            {
                File.Delete(breadcrumb);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns false when the GPU bake should not run this time (counting failed, no video memory
    /// reported, the ladder chose the CPU, or shared memory cannot fit), and otherwise leaves the
    /// chosen chunks, rays and voxels in plan. regionBytes below zero means the light map size is
    /// unknown; plane raises the voxel floor.
    /// </summary>
    internal static bool Plot(LightVolume volume, bool hardware, out Plan plan, long regionBytes = -1, long plane = 0)
    {
        string shared = SharedAdapter();
        _plane = Math.Max(0, plane);
        // Hardware plans carry no voxels per dispatch; compute plans start at 125,000 voxels on
        // shared adapters and 500,000 on dedicated cards.
        plan             = new Plan { Chunks = 1, Rays = volume != null ? volume.rayCount : 128, Voxels = hardware ? 0 : shared != null ? SharedVoxels : 500_000, Guarded = true, Hardware = hardware };
        var lightMapBytes = Math.Max(0L, regionBytes);
        if (hardware)
        {
            string risk = HardwareRisk();
            if (risk != null)
            {
                plan.Chunks = CarefulHardwareChunks;
                // Halves rays but never below 64: 256 becomes 128, while 128 and 100 both become
                // 64.
                plan.Rays   = Mathf.Max(CarefulRays, plan.Rays / 2);
                Plugin.Log.LogInfo($"{Tag} Hardware bake on {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceVendor}, {SystemInfo.graphicsMemorySize} MB): " +
                    $"as a precaution in {plan.Chunks} chunks with {plan.Rays} rays - {risk}.");
            }

            Ladder(ref plan);
            // Ladder sets Chunks to 0 when the lowest level died and this run must use the CPU.
            if (plan.Chunks <= 0)
            {
                return false;
            }

            // On shared memory the acceleration structure also lives in system memory.
            long afford = 0;
            // On a dedicated card afford stays 0, so Fit only counts light map copies.
            if (shared != null && Count(volume, out long hardwareTriangles, out long hardwareVertices, out _, out _, out _))
            {
                afford = hardwareTriangles * BvhPerTriangle + hardwareVertices * PositionPerVertex;
            }

            return Fit(ref plan, afford, lightMapBytes, shared);
        }

        if (!Count(volume, out long triangles, out long vertices, out int unique, out int instances, out Bounds counted))
        {
            return false;
        }

        // A size given by the caller wins; otherwise a chain build estimates the map from the
        // counted extent.
        if (regionBytes >= 0)
        {
            lightMapBytes = regionBytes;
        }
        else if (FinalAscentBuilder.ChainBuild && counted.size.x > 0f)
        {
            // Estimate the light map the way the volume will size it: clipped to the strip and coarsened if too large.
            Bounds gel = FinalAscentLightStrip.Clip(counted, tell: false);
            // Uses the same clip and coarsening as the volume does, without logging, so the
            // estimate matches the size the volume will pick.
            float sound = FitSpacing(Cells(gel, 7f), 7f, tell: false);
            lightMapBytes = MapBytes(Cells(gel, sound));
        }

        // Integer MB; 2,000,000 triangles and 1,000,000 vertices without a map give (168,000,000 +
        // 12,000,000) / 1,048,576 = 171 MB.
        var need     = (triangles * (BvhPerTriangle + ScratchPerTriangle) + vertices * PositionPerVertex + lightMapBytes) / (1024 * 1024);
        var card     = SystemInfo.graphicsMemorySize;
        var allowed  = (long)(card * Share);
        Plugin.Log.LogInfo($"{Tag} Compute bake needs about {need} MB of video memory: " +
                           $"{unique} distinct meshes in {instances} instances, " +
                           $"{triangles} triangles (shared counted once)" +
                           (lightMapBytes > 0 ? $", light map {lightMapBytes / (1024 * 1024)} MB" : "") +
                           $". Card reports {card} MB, allowed per chunk {allowed} MB.");
        // Also guards the division below, since a card reporting 0 MB would make allowed 0.
        if (card <= 0)
        {
            Plugin.Log.LogWarning($"{Tag} The card reports no video memory - no number, no calculation, and no calculation, no risk. CPU this time.");
            return false;
        }

        // Ceiling division: need 5000 MB with 2703 MB allowed gives 7702 / 2703 = 2 chunks.
        var chunks = (int)((need + allowed - 1) / allowed);
        // A single buffer of node data must also stay below the per-buffer limit.
        var dataBytes = triangles * 64 / (1024 * 1024);
        if (dataBytes > MostPerBuffer)
        {
            chunks = Mathf.Max(chunks, (int)((dataBytes + MostPerBuffer - 1) / MostPerBuffer));
        }

        plan.Chunks = Mathf.Clamp(chunks, 1, MostChunks);
        if (plan.Chunked)
        {
            plan.Rays = Mathf.Min(plan.Rays, CarefulRays);
        }

        Ladder(ref plan);
        if (plan.Chunks == 0)
        {
            return false;
        }

        // Unlike the hardware path, the tree size passed here includes build scratch and is passed
        // for dedicated cards as well.
        if (!Fit(ref plan, triangles * (BvhPerTriangle + ScratchPerTriangle) + vertices * PositionPerVertex, lightMapBytes, shared))
        {
            return false;
        }

        if (plan.Chunked)
        {
            Plugin.Log.LogInfo($"{Tag} The bake runs in {plan.Chunks} chunks with " +
                               $"{plan.Rays} rays per voxel. The seam between two " +
                               "chunks is not quite exact - the terrain blends together there anyway.");
        }

        return true;
    }

    // Why a hardware bake in one piece is risky on this card, or null.
    private static string HardwareRisk()
    {
        // Checks run in order and the first match is the reason: vendor, then memory size, then a
        // GTX device name.
        if (SystemInfo.graphicsDeviceVendorID != 0x10DE)
        {
            return "not NVIDIA; an RX 6700 XT demonstrably hung when run in one piece (DEVICE_HUNG)";
        }

        var card = SystemInfo.graphicsMemorySize;
        if (card < SmallVram)
        {
            // A card reporting no memory also falls below SmallVram, so it gets its own reason
            // here.
            if (card <= 0)
            {
                return "the card reports no video memory";
            }

            return "less than 8 GB of video memory";
        }

        var name = SystemInfo.graphicsDeviceName ?? "";
        if (name.IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "GTX card, raytracing without RT cores";
        }

        return null;
    }

    /// <summary>
    /// The larger of FewestVoxels and _plane, but never above top: with top 125,000 it gives 15,625
    /// when _plane is 0, and 125,000 when _plane is 200,000.
    /// </summary>
    private static int VoxelFloor(int top) => (int)Math.Min((long)top, Math.Max(FewestVoxels, _plane));

    /// <summary>
    /// Null for a card with its own video memory, otherwise a description of the shared-memory adapter:
    /// integrated Intel or AMD graphics, or an unknown vendor.
    /// </summary>
    internal static string SharedAdapter()
    {
        // Vendor 0x10DE always counts as dedicated; only 0x8086 and 0x1002 are told apart by
        // device name, and any other vendor counts as shared.
        int vendor = SystemInfo.graphicsDeviceVendorID;
        string name = SystemInfo.graphicsDeviceName ?? "";
        if (vendor == 0x10DE)
        {
            return null;
        }

        if (vendor == 0x8086)
        {
            // Arc cards are discrete; everything else from Intel is integrated.
            if (!Regex.IsMatch(name, @"Arc(\(TM\))?\s+(Pro\s+)?[AB]\d{3}", RegexOptions.IgnoreCase))
            {
                return "Intel integrated graphics";
            }

            return null;
        }

        if (vendor == 0x1002)
        {
            // Discrete if the name has RX with 3 or 4 digits, "Pro W" or "Vega M", or lacks
            // "Graphics" altogether; a name with "Graphics" and none of these counts as
            // integrated.
            bool knownDiscrete = Regex.IsMatch(name, @"RX\s*\d{3,4}|Pro\s+W|Vega\s+M", RegexOptions.IgnoreCase)
                              || name.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) < 0;
            if (!knownDiscrete)
            {
                return "AMD integrated graphics (APU)";
            }

            return null;
        }

        return "unknown adapter vendor, treated as shared memory";
    }

    /// <summary>
    /// System memory in MB: two full light map copies plus one per-chunk slice, and on shared
    /// adapters also a slice of tree and map and, for compute, trace scratch. With a 512 MiB map
    /// and 4 chunks a dedicated card needs 1024 + 128 = 1152 MB.
    /// </summary>
    private static long HostMb(Plan plan, long treeBytes, long mapBytes, bool shared)
    {
        long chunks     = Math.Max(1, plan.Chunks);
        long commitment = mapBytes * 2 + mapBytes / chunks;
        if (shared)
        {
            // GPU buffers come out of system memory on a shared adapter.
            commitment += treeBytes / chunks + mapBytes / chunks;
            if (!plan.Hardware)
            {
                // At least FewestVoxels and _plane voxels are counted: 125,000 voxels add
                // 32,000,000 bytes, about 30 MB.
                commitment += Math.Max((long)Math.Max(plan.Voxels, FewestVoxels), _plane) * TraceScratchPerVoxel;
            }
        }

        return commitment / (1024 * 1024);
    }

    private static bool Fit(ref Plan plan, long treeBytes, long mapBytes, string shared)
    {
        // Resets this path's memo and keeps the plan as it was before any squeezing.
        int slot = plan.Hardware ? 1 : 0;
        Memos[slot].Squeezed = false;
        Memos[slot].Unsqueezed = plan;
        // When free memory cannot be read, the plan stays as it is and the bake goes ahead.
        if (!FinalAscentMemory.Room(out long ramFree, out long commitFree))
        {
            return true;
        }

        var dedicated = shared == null;
        var reserve   = dedicated ? DedicatedReserveMb : SharedReserveMb;
        var path      = plan.Hardware ? "hardware" : "compute";
        var need      = HostMb(plan, treeBytes, mapBytes, !dedicated);
        // On a dedicated card the plan is never changed; tight memory is only logged.
        if (dedicated)
        {
            if (need + reserve > commitFree)
            {
                Plugin.Log.LogWarning($"{Tag} Memory is tight for the {path} bake (commit free {commitFree} MB, RAM free {ramFree} MB): about {need} MB " +
                                      $"of light map copies plus {reserve} MB reserve. Dedicated card - baked as planned, the CPU bake would need more.");
            }
            else
            {
                Plugin.Log.LogInfo($"{Tag} Memory room for the {path} bake: commit free {commitFree} MB, RAM free {ramFree} MB, needs about " +
                                   $"{need} MB in system memory plus {reserve} MB reserve (dedicated card).");
            }

            return true;
        }

        // Shared memory: fewer voxels per dispatch first, then more chunks, else the CPU bake.
        var original = plan;
        int voxelFloor = VoxelFloor(plan.Voxels);
        // Each pass halves voxels down to the floor first (compute only), then doubles chunks up
        // to 32: from 1 chunk and 125,000 voxels it goes 62,500, 31,250, 15,625 voxels, then 2, 4,
        // 8, 16, 32 chunks.
        while (need + reserve > commitFree || need + SharedRamReserveMb > ramFree)
        {
            if (!plan.Hardware && plan.Voxels > voxelFloor)
            {
                plan.Voxels = Math.Max(voxelFloor, plan.Voxels / 2);
            }
            else if (plan.Chunks < MostChunks)
            {
                plan.Chunks = Math.Min(MostChunks, Math.Max(1, plan.Chunks) * 2);
            }
            else
            {
                Plugin.Log.LogWarning($"{Tag} Too little memory for the {path} bake: commit free {commitFree} MB, RAM free {ramFree} MB; even at " +
                                      $"{plan.Chunks} chunks" + (plan.Hardware ? "" : $" and {plan.Voxels} voxels per dispatch") +
                                      $" it needs about {need} MB plus {reserve} MB reserve ({shared}: GPU buffers come out of system memory). " +
                                      "THIS run uses the own CPU bake; the next start checks again.");
                plan = original;
                return false;
            }
            // Recomputed after each step, since chunks and voxels both change the system memory
            // share.
            need = HostMb(plan, treeBytes, mapBytes, shared: true);
        }

        if (plan.Chunks != original.Chunks || plan.Voxels != original.Voxels)
        {
            Memos[slot].Squeezed = true;
            // More chunks also cap rays, as Plot does for a chunked plan.
            if (plan.Chunks > original.Chunks)
            {
                plan.Rays = Math.Min(plan.Rays, CarefulRays);
            }

            Plugin.Log.LogWarning($"{Tag} Memory is tight for the {path} bake (commit free {commitFree} MB, RAM free {ramFree} MB, {shared}): " +
                                  $"{original.Chunks} -> {plan.Chunks} chunks" +
                                  (plan.Hardware ? "" : $", {original.Voxels} -> {plan.Voxels} voxels per dispatch") +
                                  $", {plan.Rays} rays - about {need} MB in system memory plus {reserve} MB reserve.");
        }
        else
        {
            Plugin.Log.LogInfo($"{Tag} Memory room for the {path} bake: commit free {commitFree} MB, RAM free {ramFree} MB, needs about " +
                               $"{need} MB in system memory plus {reserve} MB reserve ({shared}).");
        }

        return true;
    }

    // 0: CPU bake as planned, 1: lean ray flights, 2: not even lean fits.
    internal static int CpuLevel(long cells, long flightBytes, out string room)
    {
        room = "";
        // When free memory cannot be read, the CPU bake runs as planned and room stays empty.
        if (!FinalAscentMemory.Room(out long ramFree, out long commitFree))
        {
            return 0;
        }

        var        grid      = cells * CpuBytesPerCell / (1024 * 1024);
        var        flights   = flightBytes / (1024 * 1024);
        var        lean      = flightBytes / CpuLeanDivisor / (1024 * 1024);
        room = $"commit free {commitFree} MB, RAM free {ramFree} MB, grid {grid} MB, ray flights " +
                       $"{flights} MB, reserve {CpuReserveMb} MB";
        if (grid + flights + CpuReserveMb <= commitFree)
        {
            return 0;
        }

        if (grid + lean + CpuReserveMb <= commitFree)
        {
            return 1;
        }

        return 2;
    }

    // Applies the proven level of this machine and, after a crash, the next more careful rung.
    private static void Ladder(ref Plan plan)
    {
        int slot = plan.Hardware ? 1 : 0;
        // Points the breadcrumb at this path so a later Disarm deletes the right file.
        _crumbHardware = plan.Hardware;

        Dictionary<string, int> proven = null;
        try
        {
            var remembered = Where(plan.Hardware ? ProvenHardwareFile : ProvenFile);
            if (remembered != null && File.Exists(remembered))
            {
                proven = Fields(remembered);
            }
        }
        catch (Exception)
        {
        }

        // A proven file counts only with both chunks and rays; an unreadable file is treated as
        // absent.
        var levelKnown = proven != null && proven.ContainsKey("chunks") && proven.ContainsKey("rays");
        var crashed = false;
        try
        {
            var breadcrumb = Crumb(plan.Hardware);
            crashed = breadcrumb != null && File.Exists(breadcrumb);
        }
        catch (Exception)
        {
        }

        if (!levelKnown && !crashed)
        {
            Plugin.Log.LogInfo($"{Tag} Ladder: nothing remembered (neither a proven level nor a crash breadcrumb under {FinalAscentStore.Folder}) - this run starts at the planned level.");
        }

        // The memo starts from the plan as computed, so Floored below can tell whether the proven
        // level changed it.
        Memos[slot] = new Memo
        {
            PlanChunks = plan.Chunks,
            PlanRays   = plan.Rays,
            PlanVoxels = plan.Voxels
        };
        if (levelKnown)
        {
            // Chunks only go up from the proven level and rays only down: plan 1 chunk and 128
            // rays with proven chunks=4 and rays=64 gives 4 chunks and 64 rays.
            plan.Chunks = Mathf.Clamp(Mathf.Max(plan.Chunks, proven["chunks"]), 1, MostChunks);
            plan.Rays   = Mathf.Clamp(proven["rays"], FewestRays, plan.Rays);
            // Voxels apply only to compute plans, where Voxels is above 0, and stay between the
            // floor and the planned count.
            if (plan.Voxels > 0 && proven.TryGetValue("voxels", out int rememberedVoxels) && rememberedVoxels > 0)
            {
                plan.Voxels = Mathf.Clamp(rememberedVoxels, VoxelFloor(plan.Voxels), plan.Voxels);
            }

            Memos[slot].Floored = plan.Chunks > Memos[slot].PlanChunks || plan.Rays < Memos[slot].PlanRays || plan.Voxels < Memos[slot].PlanVoxels;
            Memos[slot].Chunks   = plan.Chunks;
            Memos[slot].Clean   = proven.ContainsKey("clean") ? proven["clean"] : 0;
            Memos[slot].Strikes = proven.ContainsKey("strikes") ? proven["strikes"] : 0;
            Plugin.Log.LogInfo($"{Tag} Proven level of this machine ({(plan.Hardware ? "hardware" : "compute")} path): " +
                               $"{proven["chunks"]} chunks, {proven["rays"]} rays - starting there.");
        }

        try
        {
            var breadcrumb = Crumb(plan.Hardware);
            if (breadcrumb != null && File.Exists(breadcrumb))
            {
                Dictionary<string, int> died;
                try
                {
                    // An unreadable breadcrumb still counts as a crash; missing keys fall back to
                    // the current plan.
                    died = Fields(breadcrumb);
                }
                catch (Exception)
                {
                    died = new Dictionary<string, int>();
                }

                Memos[slot].Died     = true;
                var whoDied    = died.ContainsKey("chunks") ? died["chunks"] : plan.Chunks;
                var whoRays    = died.ContainsKey("rays") ? died["rays"] : plan.Rays;
                var whoVoxels  = died.TryGetValue("voxels", out int whoVoxelsRecorded) && whoVoxelsRecorded > 0
                    ? whoVoxelsRecorded : plan.Voxels;
                var whenDied   = died.ContainsKey("at") ? died["at"] : 0;
                // Chunks double from the crashed count and rays halve: crashed at 2 chunks and 64
                // rays with plan 4 chunks and 64 rays gives 4 chunks and 32 rays.
                var nextChunks = Mathf.Clamp(Mathf.Max(plan.Chunks, whoDied * 2), 1, MostChunks);
                var nextRays   = Mathf.Clamp(Mathf.Min(plan.Rays, whoRays) / 2, FewestRays, plan.Rays);
                var nextVoxels = plan.Voxels > 0 ? Mathf.Clamp(Mathf.Min(plan.Voxels, whoVoxels) / 2, VoxelFloor(plan.Voxels), plan.Voxels) : 0;
                // Raised to the floor so it can equal nextVoxels, which never goes below the
                // floor, when both sit at the bottom.
                whoVoxels   = plan.Voxels > 0 ? Math.Max(whoVoxels, VoxelFloor(plan.Voxels)) : 0;
                // at holds the chunk that was running; 0 means the bake ran in one pass.
                var pass       = whenDied > 0 ? $"in chunk {whenDied} of {whoDied}" : "in a single pass";
                // Nothing could be made more careful, so the level that died is already the
                // lowest.
                if (nextChunks == whoDied && nextRays == whoRays && nextVoxels == whoVoxels)
                {
                    // The first time, this run goes to the CPU and the breadcrumb is rewritten
                    // with turn=1; the next start then finds turn=1 and retries the level. Arm
                    // writes no turn, so if that retry crashes, the next start goes to the CPU
                    // once more.
                    if (!(died.ContainsKey("turn") && died["turn"] == 1))
                    {
                        // The lowest level died: this run goes to the CPU, the next one tries the level again.
                        Plugin.Log.LogWarning($"{Tag} The last {(plan.Hardware ? "hardware" : "compute")} bake died on the " +
                                              $"LOWEST level ({whoDied} chunks, " +
                                              $"{whoRays} rays) {pass}. This " +
                                              "run is computed by the CPU; the next start checks the level again.");
                        plan.Chunks = 0;
                        var retry = Crumb(plan.Hardware);
                        if (retry != null)
                        {
                            Write(retry, $"chunks={whoDied};rays={whoRays};voxels={whoVoxels};turn=1");
                        }

                        return;
                    }

                    plan.Chunks = whoDied;
                    plan.Rays   = whoRays;
                    plan.Voxels = whoVoxels;
                    plan.Humbled = true;
                    Plugin.Log.LogWarning($"{Tag} The last run used the CPU after the lowest level died - it is now " +
                                          $"tried AGAIN ({whoDied} chunks, {whoRays} " +
                                          "rays). A crash does not make the CPU the default.");
                    return;
                }

                plan.Chunks = nextChunks;
                plan.Rays   = nextRays;
                plan.Voxels = nextVoxels;
                plan.Humbled = true;
                // Counts this crash in the memo on top of the strikes read from the proven file.
                Memos[slot].Strikes++;
                Plugin.Log.LogWarning($"{Tag} The last {(plan.Hardware ? "hardware" : "compute")} bake ({whoDied} chunks, " +
                                      $"{whoRays} rays" + (whoVoxels > 0 ? $", {whoVoxels} voxels per dispatch" : "") +
                                      $") never came back {pass} - the game went down with it. " +
                                      $"More careful this time: {plan.Chunks} chunks, {plan.Rays} rays" +
                                      (plan.Voxels > 0 ? $", {plan.Voxels} voxels per dispatch." : "."));
                // A value above 1 means earlier chunks of the same bake finished before the crash.
                if (whenDied > 1)
                {
                    Plugin.Log.LogWarning($"{Tag} WARNING: {whenDied - 1} chunks ran through before. " +
                                          "If a later one dies and the earlier ones do not, something builds up over the runs - then more chunks do not help.");
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The cast comes before the multiplications, so large grids multiply in long and do not
    /// overflow uint.
    /// </summary>
    internal static long MapBytes(uint3 res) => (long)res.x * res.y * res.z * Peak.CompressableLightMap.UncompressedBytesPerPixel;

    internal static uint3 Cells(Bounds all, float spacing)
    {
        // 1000 m at 7 m spacing gives 142.9, rounded up to 144 cells on that axis.
        return new uint3(Four(all.size.x / spacing), Four(all.size.y / spacing), Four(all.size.z / spacing));
    }

    // Rounded up to a multiple of 4, at least 4.
    private static uint Four(float value) => (uint)Mathf.Max(4, Mathf.CeilToInt(value / 4f) * 4);

    // Coarser spacing so that the light map stays within the limit and the cells per axis.
    internal static float FitSpacing(uint3 res, float spacing, bool tell)
    {
        if (!FinalAscentBuilder.ChainBuild)
        {
            return spacing;
        }

        long map = MapBytes(res);
        double step = Math.Pow((double)map / MostMapBytes, 1.0 / 3.0);
        if (Math.Max(res.x, Math.Max(res.y, res.z)) >= MostCells)
        {
            step = Math.Max(step, 1.25);
        }

        if (step <= 1)
        {
            return spacing;
        }

        if (spacing >= MostSpacing)
        {
            if (tell)
            {
                Plugin.Log.LogWarning($"{Tag} Light map of this chain stays at {res.x}x{res.y}x{res.z} = {map / (1024 * 1024)} MB even at the " +
                                      $"coarsest grid ({spacing:0.#} m).");
            }

            return spacing;
        }

        float result = Mathf.Min(MostSpacing, Mathf.Ceil((float)(spacing * step) / SpacingStep) * SpacingStep);
        if (tell)
        {
            Plugin.Log.LogWarning($"{Tag} Light map of this chain would be {res.x}x{res.y}x{res.z} = {map / (1024 * 1024)} MB at " +
                                  $"{spacing:0.#} m - grid coarsened to {result:0.#} m (limit {DedicatedReserveMb} MB, " +
                                  $"{MostCells} cells per axis).");
        }

        return result;
    }

    // Same for the total size of all light regions.
    internal static float FitTotal(long bytes, float spacing, bool tell)
    {
        double step  = Math.Pow((double)bytes / MostMapBytes, 1.0 / 3.0);
        if (step <= 1)
        {
            return spacing;
        }

        if (spacing >= MostSpacing)
        {
            if (tell)
            {
                Plugin.Log.LogWarning($"{Tag} Light regions stay at {bytes / (1024 * 1024)} MB even at the coarsest grid ({spacing:0.#} m).");
            }

            return spacing;
        }

        float result = Mathf.Min(MostSpacing, Mathf.Ceil((float)(spacing * step) / SpacingStep) * SpacingStep);
        if (tell)
        {
            Plugin.Log.LogWarning($"{Tag} Light regions would hold {bytes / (1024 * 1024)} MB at {spacing:0.#} m - grid coarsened to " +
                                  $"{result:0.#} m (limit {DedicatedReserveMb} MB).");
        }

        return result;
    }

    // Counts triangles and vertices of the bakeable meshes (shared meshes once) and the extent of the chain.
    private static bool Count(LightVolume volume, out long triangles, out long vertices, out int unique, out int instances, out Bounds extent)
    {
        triangles = vertices = 0;
        unique    = instances = 0;
        extent    = new Bounds();
        bool calledOld = FinalAscentBuilder.ChainBuild;
        bool anyAny    = true;
        var seen       = new HashSet<int>();

        try
        {
            // Without a volume, renderers on every layer pass the layer check.
            var noob = volume != null ? volume.occluderMask : (LayerMask)~0;
            foreach (var metter in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Called for every renderer, before the filter, to keep the process responsive
                // during a long scan.
                FinalAscentKeepAlive.Tick();
                if (!FinalAscentBakeFilter.Renderer(metter, noob))
                {
                    continue;
                }

                string parent = calledOld && metter.transform.parent != null ? metter.transform.parent.name : "";
                // The extent only grows in chain builds and leaves out renderers under a parent
                // named WaterMesh or Water; it is taken before the mesh check, so renderers whose
                // mesh fails that check still widen it.
                if (calledOld && parent != "WaterMesh" && parent != "Water")
                {
                    if (anyAny)
                    {
                        extent = metter.bounds;
                        anyAny = false;
                    }
                    else
                    {
                        extent.Encapsulate(metter.bounds);
                    }
                }

                var filter = metter.GetComponent<MeshFilter>();
                var kicker = filter != null ? filter.sharedMesh : null;
                if (!FinalAscentBakeFilter.Mesh(kicker))
                {
                    continue;
                }
                ++instances;
                if (!seen.Add(kicker.GetInstanceID()))
                {
                    continue;
                }
                ++unique;
                vertices += kicker.vertexCount;
                for (int box = 0; box < kicker.subMeshCount; ++box)
                {
                    triangles += (long)kicker.GetIndexCount(box) / 3;
                }
            }

            return true;
        }
        catch (Exception whizzed)
        {
            Plugin.Log.LogWarning($"{Tag} Memory calculation for the compute bake failed ({whizzed.Message}) - not risking it.");
            return false;
        }
    }

    // One memo per path: 0 compute, 1 hardware.
    private static readonly Memo[] Memos = new Memo[2];

    /// <summary>
    /// Chunks 0 means no GPU bake this run; At is the running chunk number Arm writes to the
    /// breadcrumb; hardware plans keep Voxels at 0.
    /// </summary>
    internal struct Plan
    {
        internal int Chunks;
        internal int Rays;
        internal int Voxels;
        internal int At;
        internal bool Guarded, Hardware, Humbled;

        internal bool Chunked => Chunks > 1;
    }

    /// <summary>
    /// What Ladder and Fit decided for one path: planned values, whether a proven level floored
    /// them, whether a crash was found, and the plan before squeezing.
    /// </summary>
    private struct Memo
    {
        internal bool Floored;
        internal bool Died;
        internal int Chunks;
        internal int PlanChunks;
        internal int PlanRays;
        internal int PlanVoxels;
        internal bool Squeezed;
        internal Plan Unsqueezed;
        internal int Clean;
        internal int Strikes;
    }
}
