/*
 * Picks and drives the bake of the scene's LightVolume grid: from the map store, as partitioned
 * regions, through the game's own bake via FinalAscentLightChunks, or through FinalAscentLightBake
 * on the CPU. StartBake reads the Lighting setting and tries the store first; Attempt then decides
 * whether the vanilla bake may run, and a rejected or discarded vanilla bake falls through to Own.
 * Keep snapshots spacing, offset, center, resolution and light map before anything changes, and
 * each path later either drops that snapshot (ReleaseKept) or restores it (Rollback). Baked and
 * Baking are the state other code reads; Reset clears them between runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    // Where the grid gets baked: PEAK's GPU bake or our own CPU baker.
    // A good bake is saved, so the next run of the same map loads it from the store.
    internal static class FinalAscentLight
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Spacing forced onto the volume before a store load or a full-grid vanilla bake, followed
        /// by SetSize so the grid is rebuilt at this spacing.
        /// </summary>
        internal const float BakeSpacing = 7f;

        /// <summary>
        /// Set after an accepted vanilla bake, a store load, a finished region bake, or a CPU bake
        /// through MarkAligned; cleared only by Reset.
        /// </summary>
        internal static bool Baked { get; private set; }

        // TRUE while our own grid bake runs, or while the region bake is busy.
        // Cleared in every completion AND in Reset.
        internal static bool Baking
        {
            get { return _baking || FinalAscentLightRegions.Busy; }
            private set { _baking = value; }
        }

        private static bool _baking;
        /// <summary>
        /// Filled by FinalAscentLightBudget.Plot inside Attempt and passed on to the chunk or
        /// region bake; Accept reads Guarded to decide whether to disarm the budget.
        /// </summary>
        private static FinalAscentLightBudget.Plan _plan;

        // --- The discard rollback ---
        private static bool _kept;
        private static float _wasSpacing;
        private static Vector3 _wasOffset;
        private static Vector3 _wasCenter;
        /// <summary>
        /// Held as object because it is read and written through reflection only.
        /// </summary>
        private static object _wasRes;          // Vector3Int
        private static Texture3D _wasMap;
        /// <summary>
        /// Both reflection handles may be null, and every use checks them before reading or
        /// writing.
        /// </summary>
        private static FieldInfo GridRes = AccessTools.Field(typeof(LightVolume), "gridRes");
        /// <summary>
        /// The compiler backing field of the Uncompressed property, which lets Rollback swap the
        /// texture in without a setter.
        /// </summary>
        private static FieldInfo MapSlot = AccessTools.Field(typeof(CompressableLightMap), "<Uncompressed>k__BackingField");

        /// <summary>
        /// Stores a reference to the live texture, not a copy of it, so the map must not be
        /// destroyed while it is kept. Call this before raySpacing or SetSize change the grid.
        /// </summary>
        private static void Keep(LightVolume volume)
        {
            _wasMap = volume.lightMapData.Uncompressed;
            _wasSpacing = volume.raySpacing;
            _wasOffset = volume.gridOffset;
            _wasCenter = volume.gridCenter;
            _wasRes = GridRes != null ? GridRes.GetValue(volume) : null;
            _kept = true;
        }

        /// <summary>
        /// The kept map is destroyed only if the volume no longer shows it, because destroying the
        /// live texture would blank the lighting. Helper states and the log hook are cleared as
        /// well.
        /// </summary>
        internal static void Reset()
        {
            var lv = LightVolume.Instance();
            if (_wasMap != null && (lv == null || lv.lightMapData.Uncompressed != _wasMap))
                UnityEngine.Object.Destroy(_wasMap);
            _wasMap = null;
            Baked = false;
            Baking = false;
            FinalAscentLightMeshGuard.Reset();
            FinalAscentLightBake.Reset();
            FinalAscentLightRegions.Reset();
            Application.logMessageReceived -= OnBakeLog;
        }
        // The store bake replaced the map - drop the one the discard fallback kept.
        private static void ReleaseKept(LightVolume volume)
        {
            if (_wasMap != null && (volume == null || volume.lightMapData.Uncompressed != _wasMap))
                UnityEngine.Object.Destroy(_wasMap);
            _wasMap = null;
        }

        // Puts back the grid and the light map that Keep() held.
        private static void Rollback(LightVolume volume)
        {
            // Without a snapshot or a volume there is nothing to restore, so the reference is
            // forgotten rather than destroyed.
            if (!_kept || volume == null)
            {
                _wasMap = null;
                return;
            }
            _kept = false;
            volume.raySpacing = _wasSpacing;
            volume.gridOffset = _wasOffset;
            volume.gridCenter = _wasCenter;
            if (GridRes != null && _wasRes != null)
                GridRes.SetValue(volume, _wasRes);
            var current = volume.lightMapData.Uncompressed;
            // The swap happens only when the bake actually replaced the texture. Writing through a
            // boxed object and casting it back makes the change land whether CompressableLightMap
            // is a struct or a class.
            if (_wasMap != null && current != _wasMap && MapSlot != null)
            {
                object data = volume.lightMapData;
                MapSlot.SetValue(data, _wasMap);
                volume.lightMapData = (CompressableLightMap)data;
                // Shaders are pointed at the restored texture and the volume's shader variables
                // are re-sent. Only then is the bake's texture destroyed, since nothing uses it
                // any more.
                Shader.SetGlobalTexture("_LightMap", _wasMap);
                AccessTools.Method(typeof(LightVolume), "SetShaderVars")?.Invoke(volume, null);
                if (current != null)
                    UnityEngine.Object.Destroy(current);
            }
            _wasMap = null;
            Plugin.Log.LogWarning($"{Tag} Light grid rolled back: origin " + FinalAscentBuilder.Fmt(volume.gridOffset)
                + $", raster spacing {volume.raySpacing:F1}. Without this the storm's cover query "
                + "would be off by hundreds of meters - in the Alpine there would be no shelter anywhere.");
        }

        /// <summary>
        /// A bake counts as good only if the runner reports success and the audit survey passes. On
        /// success the achieved chunk level is recorded, the snapshot is released and the map is
        /// saved as "gpu". Otherwise the rollback must come before Own, so that the CPU bake starts
        /// from the original grid.
        /// </summary>
        private static void Accept(LightVolume volume, float started, bool good)
        {
            if (_plan.Guarded) FinalAscentLightBudget.Disarm();
            Plugin.Log.LogInfo($"{Tag} Light bake finished after {Time.realtimeSinceStartup - started:F1}s.");
            FinalAscentLightMeshGuard.Report();
            FinalAscentHardwareMeshGuardPatch.Report();
            if (good && FinalAscentLightAudit.Survey("Vanilla-Bake"))
            {
                FinalAscentLightBudget.Proven(FinalAscentLightChunks.Achieved);
                Baked = true;
                _kept = false;
                ReleaseKept(volume);
                FinalAscentLightStore.Save(volume, "gpu");
                return;
            }
            Plugin.Log.LogWarning($"{Tag} Vanilla's bake is DISCARDED - the own CPU bake takes over.");
            Rollback(volume);
            Own(volume);
        }

        // Loads the full map from the store; on failure the grid is put back as it was.
        private static bool Stored(LightVolume volume)
        {
            // With an empty store the volume is left untouched.
            if (!FinalAscentLightStore.Available())
                return false;
            var started = Time.realtimeSinceStartup;
            // The grid is resized at BakeSpacing before installing, so the install sees the same
            // layout the full-grid bake uses.
            Keep(volume);
            volume.raySpacing = BakeSpacing;
            volume.SetSize();
            if (FinalAscentLightStore.TryInstall(volume))
            {
                _kept = false;
                ReleaseKept(volume);
                Baked = true;
                FinalAscentLightAudit.Survey("Kartenspeicher");
                Plugin.Log.LogInfo($"{Tag} Light bake finished after {Time.realtimeSinceStartup - started:F1}s (from the map store).");
                return true;
            }
            // Only the grid layout is put back here, not the light map. The kept reference is
            // forgotten rather than destroyed.
            volume.raySpacing = _wasSpacing;
            volume.gridOffset = _wasOffset;
            volume.gridCenter = _wasCenter;
            if (GridRes != null && _wasRes != null)
                GridRes.SetValue(volume, _wasRes);
            _kept = false;
            _wasMap = null;
            return false;
        }

        /// <summary>
        /// True for any setting other than Auto, or when StartBake switched Auto to software for
        /// the current chain.
        /// </summary>
        internal static bool PretendNoDxr
        {
            get { return Entry >= 1 || _autoSoft; }
        }

        private static bool _autoSoft;

        // The Lighting setting: 0 Auto, 1 GPU Fallback, 2 CPU, 3 None.
        private static int Entry
        {
            get
            {
                string mode = Plugin.Lighting != null ? Plugin.Lighting.Value : "Auto";
                if (mode == "GPU Fallback") return 1;
                if (mode == "CPU") return 2;
                if (mode == "None") return 3;
                return 0;
            }
        }

        internal static void StartBake()
        {
            int entry = Entry;

            // Auto and a chain that would need more RAM with hardware ray tracing
            // than the PC has: software from the start.
            _autoSoft = false;
            if (entry == 0 && FinalAscentBuilder.ChainBuild && FinalAscentChain.Run != null)
            {
                var cost = FinalAscentChain.CostOf(FinalAscentChain.Run);
                if (cost.SoftBake && SystemInfo.supportsRayTracing)
                {
                    _autoSoft = true;
                    // Treats this run like GPU Fallback, so Attempt takes the compute path even
                    // though the card reports ray tracing.
                    entry = 1;
                    Plugin.Log.LogInfo($"{Tag} Light bake in software for this chain: with hardware ray tracing it would need about {cost.RamMbDxr:F0} MB of RAM, this PC has {FinalAscentChain.SystemRamMb:F0} MB.");
                }
            }

            if (entry >= 3)
            {
                Plugin.Log.LogWarning($"{Tag} Lighting is set to 'None' - NOTHING will be baked at all. The grid stays as it came; storm cover falls back to the sky probe.");
                return;
            }
            var volume = LightVolume.Instance();
            if (volume == null)
            {
                Plugin.Log.LogWarning($"{Tag} No LightVolume - lighting stays as baked.");
                return;
            }

            // Partitioned bake: regions first, from the store when it holds them.
            if (FinalAscentLightRegions.Plan(volume, entry >= 2 ? 8f : 7f))
            {
                // The store's header decides which path is used: a region file goes to
                // StoredRegions, anything else to a full-map load. Either success ends the start.
                var head = FinalAscentLightStore.Peek();
                if (FinalAscentLightStore.IsRegionFile(head)
                    ? StoredRegions(volume, head) : head != null && Stored(volume))
                    return;
                BakeRegions(volume, entry);
                return;
            }
            Plugin.Log.LogWarning($"{Tag} Light regions: no block to measure - one grid over the whole mountain as before.");

            // The CPU setting goes straight to the own bake here, without checking the store.
            if (entry >= 2)
            {
                Plugin.Log.LogWarning($"{Tag} Lighting is set to 'CPU' - vanilla's bake is skipped.");
                Own(volume);
                return;
            }

            if (Stored(volume))
                return;

            // -1L passes no region size to the budget, because this is the whole grid.
            if (!Attempt(volume, entry, -1L))
            {
                Own(volume);
                return;
            }
            var started = Time.realtimeSinceStartup;
            try
            {
                // Order matters: the snapshot is taken before the resize, and the log hook and
                // Baking are set before the run. This lets the completion or catch undo each step.
                FinalAscentKeepAlive.Flush();
                Keep(volume);
                volume.raySpacing = BakeSpacing;
                volume.SetSize();
                Plugin.Log.LogInfo($"{Tag} Light bake starting: origin " + FinalAscentBuilder.Fmt(volume.gridOffset) + $", raster spacing {volume.raySpacing:F1}.");
                Application.logMessageReceived += OnBakeLog;
                Baking = true;
                FinalAscentLightChunks.Run(volume, _plan, (bool good) =>
                {
                    Application.logMessageReceived -= OnBakeLog;
                    Baking = false;
                    Accept(volume, started, good);
                }, false, true);
            }
            catch (Exception e)
            {
                Application.logMessageReceived -= OnBakeLog;
                Plugin.Log.LogError($"{Tag} Light bake could not be started: {e}");
                Baking = false;
                FinalAscentLightBudget.Disarm();
                Rollback(volume);
                Own(volume);
            }
        }

        /// <summary>
        /// head is the header dictionary that Peek returned. On failure the snapshot is forgotten
        /// and the current map is left alone.
        /// </summary>
        private static bool StoredRegions(LightVolume volume,
                                          System.Collections.Generic.Dictionary<string, string> head)
        {
            Keep(volume);
            if (FinalAscentLightRegions.TryLoad(volume, head))
            {
                _kept = false;
                ReleaseKept(volume);
                Baked = true;
                return true;
            }
            _kept = false;
            _wasMap = null;
            return false;
        }

        private static void BakeRegions(LightVolume volume, int entry)
        {
            if (entry >= 2) Plugin.Log.LogWarning($"{Tag} Lighting is set to 'CPU' - vanilla's bake is skipped.");

            // The && short-circuits, so under CPU Attempt is never called. LargestBytes lets the
            // budget size the plan for the biggest region.
            bool gd = entry < 2 && Attempt(volume, entry, FinalAscentLightRegions.LargestBytes);
            var started = Time.realtimeSinceStartup;
            try
            {
                FinalAscentKeepAlive.Flush();
                Keep(volume);
                Application.logMessageReceived += OnBakeLog;
                // The first callback restores the original grid and takes a fresh snapshot.
                // Rollback clears _kept and Keep sets it again, so each later attempt still has
                // the original to return to.
                FinalAscentLightRegions.Bake(volume, gd, _plan,
                    () => { Rollback(volume); Keep(volume); },
                    (bool good) =>
                {
                    Application.logMessageReceived -= OnBakeLog;
                    if (good)
                    {
                        _kept = false;
                        ReleaseKept(volume);
                        Baked = true;
                        Plugin.Log.LogInfo($"{Tag} Light bake finished after {Time.realtimeSinceStartup - started:F1}s.");
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"{Tag} Light regions failed on every backend - the grid stays as it came.");
                        Rollback(volume);
                    }
                });
            }
            catch (Exception e)
            {
                Application.logMessageReceived -= OnBakeLog;
                Plugin.Log.LogError($"{Tag} Light regions could not be started: {e}");
                FinalAscentLightBudget.Disarm();
                Rollback(volume);
            }
        }

        // The GPU-or-nothing decision, shared by the full grid and every partition.
        // False means: vanilla's bake is not attempted.
        private static bool Attempt(LightVolume volume, int entry, long regionBytes)
        {
            // Software is used when the card lacks ray tracing or the setting is anything but
            // Auto.
            bool software = !SystemInfo.supportsRayTracing || entry >= 1;
            if (!software && !FinalAscentLightBudget.Plot(volume, true, out _plan, -1L))
            {
                Plugin.Log.LogWarning($"{Tag} Even the lowest hardware tier died last time - THIS run uses the own CPU bake, the next start checks again.");
                return false;
            }

            MeshFilter[] scene;
            int period, sampled, readable;
            if (software)
            {
                if (entry >= 1 && SystemInfo.supportsRayTracing)
                    Plugin.Log.LogWarning($"{Tag} Lighting is set to 'GPU Fallback' - the card could do hardware ray tracing but takes the compute path. If that fails too, it continues with the CPU bake.");
                // The compute path needs the kernel bundle, compute-shader support and a budget
                // plan. Without any one of them vanilla is skipped.
                bool rtSoftware = FinalAscentLightKernels.Ready && SystemInfo.supportsComputeShaders;
                if (!rtSoftware || !FinalAscentLightBudget.Plot(volume, false, out _plan, regionBytes))
                {
                    if (!rtSoftware)
                        Plugin.Log.LogWarning($"{Tag} No hardware ray tracing " +
                            $"({SystemInfo.graphicsDeviceType}), and the " +
                            "kernel bundle is not included - Unity's RadeonRays fallback would die on its missing compute shaders.");
                    Plugin.Log.LogWarning($"{Tag} Vanilla's bake is NOT attempted this run - the own CPU bake takes over. The next start checks again.");
                    return false;
                }
                Plugin.Log.LogInfo($"{Tag} " + (PretendNoDxr ? "DXR is hidden" : "No DXR") + " "
                    + $"({SystemInfo.graphicsDeviceType}), but the kernel bundle "
                    + "is included - vanilla's compute bake is attempted.");
            }

            scene = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // Caps the sample at about 20000 filters. For example, 45000 filters give a period of
            // (45000+19999)/20000 = 3, so indices 0, 3, 6 and so on are checked, about 15000 in
            // all.
            period = Mathf.Max(1, (scene.Length + 20000 - 1) / 20000);
            readable = 0;
            sampled = 0;
            for (int i = 0; i < scene.Length; i += period)
            {
                var m = scene[i];
                // Filters with no mesh are skipped and do not count toward sampled.
                if (m == null || m.sharedMesh == null) continue;
                sampled++;
                if (m.sharedMesh.isReadable) readable++;
                FinalAscentKeepAlive.Tick();
            }
            Plugin.Log.LogInfo($"{Tag} Light bake pre-check: {readable} of {sampled} sampled meshes are readable ({(sampled > 0 ? readable * 100 / sampled : 0)}%, {scene.Length} mesh filters in the scene).");
            // 4x fewer readable meshes than sampled means no shading
            if (sampled > 0 && readable * 4 < sampled)
            {
                Plugin.Log.LogWarning($"{Tag} Too few readable meshes - a bake would have no shading and would turn every cave bright as day. Baking on its own instead.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A failed CPU bake leaves Baked false and saves nothing. A start that throws is only
        /// logged.
        /// </summary>
        private static void Own(LightVolume volume)
        {
            try
            {
                FinalAscentLightBake.Run(volume, (bool ok) =>
                {
                    if (ok)
                    {
                        MarkAligned();
                        FinalAscentLightStore.Save(volume, "cpu");
                    }
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} Light bake (own) could not be started: {e}");
            }
        }

        internal static void MarkAligned() { Baked = true; }

        // Only the bake's own progress lines.
        private static void OnBakeLog(string condition, string stackTrace, LogType type)
        {
            if (string.IsNullOrEmpty(condition)) return;
            if (condition.IndexOf("Light Volume", StringComparison.OrdinalIgnoreCase) < 0) return;
            Plugin.Detail($"{Tag}   Baker: " + condition.Replace(Environment.NewLine, " "));
        }
    }
}
